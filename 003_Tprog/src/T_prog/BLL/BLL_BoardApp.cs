/*
 * Command and size constants for a board application. SUB_CMD_BoardApp gives the sub-command codes
 * for init, read, write, close and shared-buffer write. The const fields give 20 and 12 as the
 * shared-buffer info length (the second named as legacy) and 4096-byte chunks for reads and
 * writes.
 */
using T_prog.DAL;
using prog.DLL;
using T_prog.AcmRecovery;
using static T_prog.BLL.BLL_BoardApp;
using static T_prog.BLL.BLL_CreateKey;
using static T_prog.BLL.BLL_EEPROM;
using static T_prog.BLL.BLL_RFID;
using static T_prog.BLL.BLL_MCU;
using static T_prog.BLL.BLL_FREQ;
using static prog.DLL.ConstStr;


namespace T_prog.BLL
{
    public class BLL_BoardApp
    {
        private bool hostResourceInit = false;
        private bool discoveryInit = false;
        string mResId { get; set; }
        const int SharedBufferInfoAddr = -1;
        const int SharedBufferInfoLen = 20;
        const int SharedBufferInfoLenLegacy = 12;
        /// <summary>
        /// Transfers split at this size: 10000 bytes go out as chunks of 4096, 4096 and 1808.
        /// </summary>
        const int SharedBufferReadChunk = 4096;
        const int SharedBufferWriteChunk = 4096;

        /// <summary>
        /// Numbering skips 2, which the other SUB_CMD enums use for isConn.
        /// </summary>
        public enum SUB_CMD_BoardApp : int
        {
            init = 1,             //初始化板卡 加载 Firmware 的算法
            read = 3,           //读取EEPROM 数据
            write = 4,         //写入EEPROM
            close = 5,           //关闭当前的EEPROM 释放资源
            writeSharedBuffer = 6,
        }
    }

}
