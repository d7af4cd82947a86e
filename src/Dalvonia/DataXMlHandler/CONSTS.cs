namespace Dalvonia.DataXMlHandler
{
    /// <summary>
    /// Separators of the rules XML lists.
    /// </summary>
    static class CONSTS
    {
        public static class XML
        {
            public static readonly char[] CONST_CHAR_SEMICOLON = { ';' };
        }

        public static class EXTENSIONS
        {
            public static readonly char[] CONST_CHAR_DOT = { '.' };
            public static readonly char[] CONST_CHAR_SEMICOLON = { ';' };
        }
    }

    /// <summary>
    /// The masktype of a data XML item: Include/IncludeNotAll list extensions left out of an included folder,
    /// Exclude lists the only extensions taken.
    /// </summary>
    public enum FilterTypes
    {
        None = 0,
        Exclude = 1,
        Include = 2,
        IncludeNotAll = 3
    }
}
