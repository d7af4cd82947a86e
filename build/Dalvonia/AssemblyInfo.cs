// Dalvonia.dll lets its tests reach the handlers and FirstRunHandler, which the first commit declares internal.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Dalvonia.Tests")]
