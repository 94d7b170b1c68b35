namespace T_prog.BLL
{
    public class BLL_SYS
    {
        public enum SUB_CMD_SYS : int
        {
            get_sApp_info = 5,      //读取独立应用信息
        }

        /// <summary>
        /// Asks the device which independent application is installed; the reply is a status byte and the
        /// two ids.
        /// </summary>
        public Toolbll.proSt get_sApp_info(out int primary, out int secondary)
        {
            byte[] rx = new byte[8];
            int n = prog.DAL.Tooldal.com.sendRev(new byte[] { (byte)Toolbll.MAIN_CMD.sys, (byte)SUB_CMD_SYS.get_sApp_info }, 2, rx, 3000, null);
            primary = rx[1];
            secondary = rx[2];
            if (n != 3)
                return n <= 0 ? Toolbll.proSt.COM_ERR_TIME_OUT : Toolbll.proSt.COM_ERR_LEN;
            return rx[0] != 0 ? (Toolbll.proSt)rx[0] : Toolbll.proSt.sPrctWell;
        }

        public delegate void math_reconnectCom();

        public class connDev
        {
        }

        public struct s_pidInfo
        {
        }
    }
}
