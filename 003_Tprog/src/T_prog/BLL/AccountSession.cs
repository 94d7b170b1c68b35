/*
 * Holds a session token and hands it to HTTP clients only while it is still valid. HeldToken
 * returns the checked token only if the current time is before checkedUntil. CreateCookieContainer
 * and Attach both call it and put the token into a host-scoped cookie or a Bearer header. When no
 * valid token is held, both leave the request unchanged.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace T_prog.BLL
{
    internal static class AccountSession
    {
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        private static readonly object CredentialsLock = new object();
        private static byte[] passwordBytes;
        private static string credentialAccount = string.Empty;
        private static string credentialName = string.Empty;
        private static string checkedToken;
        private static string failedToken;
        private static DateTime checkedUntil = DateTime.MinValue;
        private static DateTime failedUntil = DateTime.MinValue;

        internal static Func<Task<bool>> RequestLogin;
        internal static Action<string> StatusChanged;

        /// <summary>
        /// 会话持有已校验且未过期的 token 时返回它, 否则 null (本程序没有登录流程)
        /// </summary>
        private static string HeldToken()
        {
            // The token and its expiry are read inside one lock, so a writer holding
            // CredentialsLock cannot change one between the two reads.
            lock (CredentialsLock)
                return !string.IsNullOrEmpty(checkedToken) && DateTime.Now < checkedUntil ? checkedToken : null;
        }

        /// <summary>
        /// Returns an empty container when no valid token is held or when host is null or empty;
        /// otherwise the cookie is scoped to that host with path "/".
        /// </summary>
        internal static CookieContainer CreateCookieContainer(string host)
        {
            var container = new CookieContainer();
            string token = HeldToken();
            if (token != null && !string.IsNullOrEmpty(host))
                container.Add(new Cookie("token", token, "/", host));
            return container;
        }

        /// <summary>
        /// This sets the client's default headers, so every later request from this client carries
        /// the Bearer token; with no token the existing header is left alone.
        /// </summary>
        internal static void Attach(HttpClient client)
        {
            string token = HeldToken();
            if (token != null)
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
    }
}
