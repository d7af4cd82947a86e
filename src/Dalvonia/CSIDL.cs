namespace Dalvonia
{
    /// <summary>
    /// The shell folder ids (CSIDL) the token activation sends the paths of (SHGetFolderPath, XmlProfileDataSource.GetAllUsersFolder).
    /// </summary>
    public enum CSIDL
    {
        PERSONAL_MYVIDEO = 0x000e,
        COMMON_MUSIC = 0x0035,
        COMMON_PICTURES = 0x0036,
        COMMON_VIDEO = 0x0037
    }
}
