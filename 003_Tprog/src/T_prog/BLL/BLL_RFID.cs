/*
 * RFID command codes in SUB_CMD_RFID, numbered like the EEPROM set from init through
 * exe_other_fun. A static this_size is shared across all instances.
 */
using T_prog.DAL;
using prog.DLL;
using prog.DAL;
using static T_prog.BLL.BLL_RFID;
using static T_prog.BLL.BLL_EEPROM;
using static T_prog.DAL.DAL_rfid;

namespace T_prog.BLL
{
    /// <summary>
    /// Shared by every BLL_RFID instance because it is static.
    /// </summary>
    public class BLL_RFID
    {
        private static int this_size = 0;

        public enum SUB_CMD_RFID : int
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
            setPsw = 11,     //设置密码
            get_other_fun = 12,   //读取其他功能列表
            exe_other_fun = 13,   //执行其他功能
        }
    }
}
