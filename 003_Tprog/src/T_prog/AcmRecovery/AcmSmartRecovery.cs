/*
 * Constants and enums for a serial firmware-install exchange, plus the fields of the transport
 * object that carries it. PreparedSha, OrdinarySha and N32Sha are 64-digit hex digests kept as
 * text. MAIN_CMD, SUB_CMD_SYS and proSt give the command and status codes as int-backed enums.
 * N32InstallTransport holds a SerialPort, a command list, offsets, lengths and state flags, and
 * Tooldal.com keeps one shared instance of it.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Security.Cryptography;
using prog.DLL;
using prog.DAL;
using T_prog.DAL;

namespace T_prog.AcmRecovery
{
    internal static class AcmSmartRecovery
    {
        internal const string PreparedSha = "39E9D43D7E1D1234A411AB53EB7E38591B5585EA0EC5C60A5A61A601FE7A5F86";
        private const int PreparedBytes = 668832;
        private const string PreparedVersion = "10206";
        internal const string OrdinarySha = "228962C05D59F445C5804942E517F4DAD7206712D3B7A01B46052EBD43B06B70";
        private const string N32Sha = "D32F49314DE4965ECAF208E4F6C61A778421A059DBABC605E6A09E7C99534752";
    }

    internal enum MAIN_CMD : int
    {
        /// <summary>
        /// Every SUB_CMD_SYS code sits under this one main command; update init, data and end are
        /// numbered 2, 3 and 4.
        /// </summary>
        sys =   0x01,   //系统类交互命令
    }

    internal enum SUB_CMD_SYS : int
    {
        updata_app_init = 0x02,
        updata_app_data = 0x03,
        updata_app_end = 0x04,
    }

    internal enum proSt : int
    {
        COM_OK                  = 0,
        COM_ERR_WRITE           = 8,
        COM_ERR_TIME_OUT        = 0xFF,
    }

    internal static class Tooldal
    {
        /// <summary>
        /// A single static slot, so every reader gets whatever instance was assigned last, or null
        /// before any assignment.
        /// </summary>
        internal static N32InstallTransport com;
    }

    internal sealed partial class N32InstallTransport : IDisposable
    {
        private readonly SerialPort port;
        internal readonly List<object> Commands;
        private readonly int expectedImageLength;
        private readonly bool mainUpdateMode;
        private int nextOffset;
        private int imageLength;
        private bool initialized;
        private bool ended;
        /// <summary>
        /// The flags are separate bools, so more than one can be set at once.
        /// </summary>
        private bool faulted;
        internal bool MutationAttempted;
    }
}
