namespace prog.DAL
{
    public class Tooldal
    {
        /// <summary>
        /// The USB link to the device: sendRev writes tx and returns the count of bytes received into rx. The
        /// program's start assigns it.
        /// </summary>
        public static ICom com;

        public interface ICom
        {
            int sendRev(byte[] tx, uint length, byte[] rx, int timeout, object state);
            bool isClose();
        }

        public struct s_appCfgInfo
        {
        }
    }
}
