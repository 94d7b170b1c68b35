/*
 * Constants and a DTO for sharing personal database packages. The inbox endpoint extends the base
 * share path. Packages are capped at 20 MiB, and ShareBindingDetail describes one node binding
 * with relative paths and file names.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using prog.DAL;
using T_prog.USL;

namespace T_prog.BLL
{
    public static class BLL_PersonalDbShare
    {
        private const string SHARE_BASE_URL = "https://service.example/api/market/personal-db/shares";
        private const string SHARE_INBOX_URL = SHARE_BASE_URL + "/inbox";
        /// <summary>
        /// 20 * 1024 * 1024 = 20,971,520 bytes.
        /// </summary>
        private const int MAX_PACKAGE_BYTES = 20 * 1024 * 1024;

        private static readonly Encoding UTF8_NO_BOM = new UTF8Encoding(false);
        private sealed class ShareBindingDetail {public string nodeId {get;set;}public string type {get;set;}public List<string> rel {get;set;}public List<string> fileName {get;set;}}
    }
}
