/*
 * Data for key creation. mBinFileSize has one slot for each entry of GLS_TYPE_FID.RFID_SIZE.
 * m_selFuns maps names to chipT values, and SUB_CMD_CreateKey lists the device command codes from
 * init through setPsw.
 */
using System.Collections.Generic;
using T_prog.DAL;
using System.Security.Cryptography; // 添加这个命名空间
using prog.DAL;
using prog.DLL;
using static T_prog.BLL.BLL_RFID;
using static T_prog.BLL.BLL_EEPROM;
using static T_prog.DAL.DAL_rfid;
using static prog.DLL.ConstStr;
using T_prog.USL;

namespace T_prog.BLL
{
    public class BLL_CreateKey
    {
        /// <summary>
        /// The length comes from GLS_TYPE_FID.RFID_SIZE when the object is built, so index i pairs
        /// with RFID_SIZE[i].
        /// </summary>
        public int[] mBinFileSize = new int[GLS_TYPE_FID.RFID_SIZE.Length];
        public byte m_chipType = 0;
        Dictionary<string, chipT> m_selFuns;
        /// <summary>
        /// Both fields are private and unset here, so outside code cannot read a value from this
        /// struct.
        /// </summary>
        public struct ImmoChipType
        {
            string Schip;
            chipT Ichip;
        };

        public enum SUB_CMD_CreateKey : int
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
        }
    }
}
