/*
 * Frequency-device commands. SUB_CMD_FREQ uses the same codes as the other device enums from init
 * to size. freqInfo carries one reading: a public float frequency plus private mode and ssi bytes.
 */
using T_prog.DAL;
using T_prog.USL;
using System.Windows.Forms;
using prog.DLL;
using static T_prog.BLL.BLL_FREQ;
using static T_prog.BLL.BLL_MCU;


namespace T_prog.BLL
{
    public class BLL_FREQ
    {
        public enum SUB_CMD_FREQ : int
        {
            init = 1,             //初始化设备
            isConn = 2,          //设备是否存在
            read = 3,           //读数据
            write = 4,         //写数据
            close = 5,           //关闭设备
            erase = 6,       //擦除是 -- 置为 0xFF
            status = 7,         //获取状态
            isLock = 8,       //是否锁定
            crack = 9,       //解锁
            size = 10,        //读取大小
        }
        /// <summary>
        /// Only freq is public; mode and ssi cannot be read or set from outside this class.
        /// </summary>
        public class freqInfo
        {
            public float freq = 0;
            byte mode = 0;
            byte ssi = 0;
        }
    }
}
