namespace Dalvonia
{
    /// <summary>
    /// The all-users folders XmlProfileDataSource.GetAllUsersFolder resolves (their CSIDL numbers).
    /// </summary>
    public enum PROFILE_UNIQUE_FOLDER
    {
        MusicFolder = 0x0035,
        PicturesFolder = 0x0036,
        VideosFolder = 0x0037
    }
}
