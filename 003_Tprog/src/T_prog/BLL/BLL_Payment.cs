/*
 * Payment data. A concurrent cache maps string keys to byte arrays. Two private DTOs give the
 * charge and query JSON replies; the charge reply types money as decimal and the query reply types
 * it as string.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Web;
using System.Windows.Forms;
using Newtonsoft.Json;
using QRCoder;
using T_prog.USL;

namespace T_prog.BLL
{
    public static class BLL_Payment
    {
        /// <summary>
        /// ConcurrentDictionary supports reads and writes from several threads without an outside
        /// lock.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte[]> AuthKeyCache = new ConcurrentDictionary<string, byte[]>();
        private class ICanPayChargeResponse {public string url {get;set;}public string out_trade_no {get;set;}public string status {get;set;}public string status_msg {get;set;}public decimal money {get;set;}public string trade_no {get;set;}public int expires_in {get;set;}public int product_id {get;set;}}
        private class ICanPayQueryResponse {public string status {get;set;}public string money {get;set;}public string input_charset {get;set;}}
    }
}
