/*
 * Endpoint constants for syncing a personal database, with manifest, download and upload built
 * from one base path, plus a UTF-8 encoding without BOM.
 */
using System.Net.Http;
using System.Text;
using System.Windows.Forms;

namespace T_prog.BLL
{
    public static class BLL_PersonalDbSync
    {
        private const string PERSONAL_DB_BASE_URL = "https://service.example/api/market/personal-db";
        private const string PERSONAL_DB_MANIFEST_URL = PERSONAL_DB_BASE_URL + "/manifest";
        private const string PERSONAL_DB_DOWNLOAD_URL = PERSONAL_DB_BASE_URL + "/download";
        private const string PERSONAL_DB_UPLOAD_URL = PERSONAL_DB_BASE_URL + "/upload";

        private static readonly Encoding UTF8_NO_BOM = new UTF8Encoding(false);
    }
}
