/*
 * Holds shared constant strings: company and product names, plus file names for logon failures,
 * session info and credentials.
 */
namespace PritaFen
{
    static class Defs
    {
        public const string COMPANY_NAME = "Zenmevio";
        public const string PRODUCT_NAME = "Dalvonia";
        public const string LOG_ON_FAILURE_FILE = "logonfail";
        public const string SESSION_INFO_FILE_NAME = "_sinf.xml";
        public const string SERVER_CRED_NAME = "params.genc";

    }
}
