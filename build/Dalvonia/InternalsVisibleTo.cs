// DalvoniaCore.exe's Program (002_Core/src/AutomatedBackup) uses the library's internal FirstRunHandler and
// CPUModesHandler: it was built with them in one assembly.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("DalvoniaCore")]
