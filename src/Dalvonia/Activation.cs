// Missing from the first commit: the edition modes of the AppConfig:EditionMode setting (0 in config/Settings.xml;
// 1 hides the subscription link, as SimpleErrorMessage reads it).
namespace Dalvonia
{
    public static class Activation
    {
        public enum EditionModeEnum
        {
            HOME_EDITION = 0,
            BUSINESS_EDITION = 1
        }
    }
}
