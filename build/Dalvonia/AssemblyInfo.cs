// The first commit declares FirstRunHandler, CPUModesHandler and the handlers internal: DalvoniaCore.exe's Program
// (src/DalvoniaCore, built with them in one assembly at first) and the tests reach them.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("DalvoniaCore")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Dalvonia.Tests")]
