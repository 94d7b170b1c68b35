/*
 * Static state for one socket connection and one device identity, with a lock object kept
 * alongside them.
 */
using prog.DLL;
using T_prog.USL;

namespace T_prog.BLL
{
    internal static class AirbagCloudClient
    {
        private static readonly object Gate = new object();
        private static System.Net.Sockets.Socket connection;
        private static BLL_SYS.s_pidInfo identity;
    }
}
