/*
 * Shared fixed values: the application name, the update executable's file name, and the debug log
 * path.
 */
namespace prog.DLL
{
    public class ConstStr
    {
        public const string appName = "cc-prog";
        /// <summary>
        /// Built from the application's base directory rather than the current directory.
        /// </summary>
        public static readonly string debugLog = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "debug.log");
        public const string vellevikUpdate_fileName = "Update.exe";

        public static class GLS_TYPE_FID
        {
            public static readonly int[] RFID_SIZE = new int[0];
        }
    }
}
