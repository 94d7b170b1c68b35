using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using T_prog.DLL;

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
    }
}
