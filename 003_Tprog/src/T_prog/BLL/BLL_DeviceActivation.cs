/*
 * Two constant endpoints, activation status and bind, plus a UTF-8 encoding that writes no
 * byte-order mark.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using T_prog.USL;
using static T_prog.BLL.BLL_SYS;

namespace T_prog.BLL
{
    public static class BLL_DeviceActivation
    {
        private const string STATUS_URL = "https://service.example/api/devices/activation/status";
        private const string BIND_URL = "https://service.example/api/devices/activation/bind";
        private static readonly Encoding UTF8_NO_BOM = new UTF8Encoding(false);
    }
}
