namespace T_prog.BLL
{
    public class BLL_SYS
    {
        public delegate void math_reconnectCom();

        public class connDev
        {
        }

        public struct s_pidInfo
        {
        }
    }
}
