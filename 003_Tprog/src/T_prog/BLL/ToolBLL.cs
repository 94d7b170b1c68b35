/*
 * Shared state and code tables for programmer operations. Everything in Toolbll is static, so the
 * current operation's type, chip settings, help and algorithm data, per-area logic objects and UI
 * hooks are visible process-wide. Whichever code sets them last decides what other code reads. The
 * serializable ticket classes hold offline tickets per device under one store-wide flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using T_prog.DAL;
using T_prog.Config;

namespace T_prog.BLL
{
    public class Toolbll
    {
        public enum MAIN_CMD
        {
            sys = 0x1,
            eeprom = 0x02,
            mcu = 0x3,
            freq = 0x4,
            rfid = 0x5,
            creatKey = 0x6,
            writeOn = 0x7,
            /// <summary>
            /// Decimal 60, unlike the small hexadecimal codes above it.
            /// </summary>
            calc1 = 60,
        }
        /// <summary>
        /// Status codes: zero is success, 0x01 to 0x0F are general chip and command errors, 0xE0 to
        /// 0xE8 are CAN wiring faults, and 0xFF is a timeout.
        /// </summary>
        public enum proSt
        {
            COM_OK = 0,		//成功
            COM_ERR_CHIP_DISCNN = 0x01,		//芯片连接失败
            COM_ERR_TYPE = 0x02,		//芯片型号不对
            COM_ERR_SIZE = 0x03,
            COM_ERR_UNSPORT_TYPE = 0x04,		//不支持的功能
            COM_ERR_PARA = 0x05,		//命令参数错
            COM_ERR_CRACK_FAIL = 0x06,		//解密失败
            COM_ERR_READ = 0x07,		//读出错
            COM_ERR_WRITE = 0x08,		//写出错
            COM_ERR_ERASE = 0x09,		//擦除出错
            COM_ERR_GET_SIZE = 0x0A,		//获取大小出错
            COM_ERR_EXE = 0x0B,		//执行命令失败
            COM_ERR_LEN = 0x0C,		//长度错误
            COM_ERR_INIT = 0x0D,		//初始化失败
            COM_ERR_PID_NOT_SUPORT = 0x0E,//ECU不支持PID后缀
            COM_ERR_ECU_ADAPTER = 0x0F,		//适配器信号异常
            sPrctWell = 0x10,		//独立应用已安装

            COM_ERR_WIRE_00 = 0xe0,		//canl canh兑换错误
            COM_ERR_WIRE_01 = 0xe1,		//canl canh 都接在canl上
            COM_ERR_WIRE_02 = 0xe2,		//canl canh 都接在canh上
            COM_ERR_WIRE_03 = 0xe3,		//canl canh 接反
            COM_ERR_WIRE_04 = 0xe4,		//canl 接K
            COM_ERR_WIRE_05 = 0xe5,		//canh 接地
            COM_ERR_WIRE_06 = 0xe6,		//canl 接地
            COM_ERR_WIRE_07 = 0xe7,		//canh 接L
            COM_ERR_WIRE_08 = 0xe8,		//canh canl 互相干扰

            COM_ERR_TIME_OUT = 0xff//通讯超时
        }

        public enum proType
        {
            EEPROM = 0x1,
            MCU = 0x2,
            RFID = 0x3,
            CREATEKEY = 0x4,
            WRITEON = 0x5,
            FIND_BYTES = 0x6,
            C_APP = 0x7,
            C_BoardAPP = 0x8,
            /// <summary>
            /// 0xF0 sits well apart from the consecutive 0x1 to 0x8 values.
            /// </summary>
            APP_EXE = 0xf0,
        }

        /// <summary>
        /// 30000 ms, that is 30 seconds.
        /// </summary>
        public const int CgWebCalcTimeoutMs = 30000;
        /// <summary>
        /// 8192 is 0x2000, a single bit (1 &lt;&lt; 13), so it can be tested or combined with other
        /// bits without touching them.
        /// </summary>
        public const int PROPERTY_BOARDAPP_FILE_IO = 8192;
        public static proType m_proType;
        public static int m_property;
        public static Byte m_type;
        public static Byte m_area;
        public static int m_size;
        public static byte m_vcc;
        public static int m_packSize;
        public static byte[] m_pinCfg;
        public static byte[] m_chipCfg;
        public static byte[] txtHelpID;
        public static int calcId;
        public static Byte[] picHelpID;
        public static int helpID;
        public static bool isHaveHelp;
        public static int algoFileID;
        public static byte[] algoFileDatas;
        public static string algoFilePath;
        public static int m_sAppId;
        public static prog.DAL.Tooldal.s_appCfgInfo m_appCfg;
        public static BLL_SYS sys;
        public static BLL_EEPROM eeprom;
        public static BLL_MCU mcu;
        public static BLL_FREQ freq;
        public static BLL_RFID rfid;
        public static BLL_CreateKey createKey;
        public static BLL_BoardApp boardApp;
        public static Form uiForm;
        public static BLL_SYS.math_reconnectCom uiReconnectCom;
        public static string appsPath;
        /// <summary>
        /// Hidden from debugger variable windows; the field is private and holds a single Action.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private static Action bft;
    }

    [Serializable]
    public class s_deviceOfflineTicketEntry
    {
        /// <summary>
        /// Each entry pairs a device pid and sn with the ticket bytes.
        /// </summary>
        public ushort pid;
        public uint sn;
        public byte[] ticket;
    }

    [Serializable]
    public class s_deviceOfflineTicketStore
    {
        /// <summary>
        /// A store-wide flag kept next to the entry list and serialized with it.
        /// </summary>
        public bool allowOfflineBasic;
        public List<s_deviceOfflineTicketEntry> entries;
    }
}
