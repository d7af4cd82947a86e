namespace LanreNor
{
    public static partial class SharedWin32
    {
        // a UNC path: \\server\share...
        public static bool PathIsUNC(string path)
        {
            return !string.IsNullOrEmpty(path) && path.Replace('/', '\\').StartsWith(@"\\");
        }
    }
}
