/*
 * Managed mirror of the transponder data exchanged with funRFID. Each chip family has a Pack = 1
 * sequential struct whose byte and page arrays have fixed marshalled lengths, so field order and
 * SizeConst values fix every byte offset on both sides. The info struct carries a chip type byte
 * and id, then overlays every family's struct at offset 2, so the chip type decides which view is
 * meaningful. DAL_rfid holds one field per family alongside a chipT value.
 */
using System.Runtime.InteropServices;

namespace T_prog.DAL
{
    /// <summary>
    /// 结构布局必须保持与 C++ 侧一致；字节数组长度是为 Marshal 固定的。
    /// </summary>
    public class DAL_rfid
    {
        /// <summary>
        /// An enum here, while info.chipType is a single byte; every chipT value, up to 0xF0, fits
        /// in that byte when converted.
        /// </summary>
        public chipT chipType;
        public byte[] chipid;
        public s_48Info info48;
        public s_46Info info46;
        public s_4dInfo info4D;
        public s_8AInfo info8A;
        public s_8EInfo info8E;
        public s_13Info info13;
        public s_7935XInfo info7935X;
        public s_47Info info47;
        public s_hitagProInfo info49;
        public s_hitagAESInfo info4A;
        public s_5cInfo info5C;

        /// <summary>
        /// Values 0x01 to 0x12 are consecutive; CHIPTYPE48_8E at 0xF0 stands apart from them.
        /// </summary>
        public enum chipT
        {
            CHIPTYPE46 = 0x1,
            CHIPTYPE48 = 0x2,
            CHIPTYPE4D = 0x3,
            CHIPTYPE8A = 0x4,
            CHIPTYPE8C = 0x5,
            CHIPTYPE13 = 0x6,
            CHIPTYPE8E = 0x7,
            CHIPTYPET5 = 0x8,
            CHIPTYPE4A = 0x9,
            CHIPTYPEVW5 = 0x0a,
            CHIPTYPE47 = 0x0b,
            CHIPTYPE4C = 0x0c,
            CHIPTYPE6A = 0x0d,
            CHIPTYPE11 = 0x0e,

            CHIPTYPE12 = 0x0f,//Renault 4D70

            CHIPTYPE7935X = 0x10,//7935X

            CHIPTYPE49 = 0x11,//HITAG
            CHIPTYPE5C = 0x12,
            CHIPTYPE48_8E = 0xf0
        }

        /// <summary>
        /// Explicit layout lets all per-chip structs share offset 2, so writing one view overwrites
        /// the others; read only the one that matches chipType.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 1)]
        public struct info
        {
            [FieldOffset(0)]
            public byte chipType;
            /// <summary>
            /// 16 bytes are marshalled in place here, not as a pointer to an array.
            /// </summary>
            [FieldOffset(1), MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] chipid;

            /// <summary>
            /// All overlay fields from here on are private, so they are reachable only from code
            /// inside the struct.
            /// </summary>
            [FieldOffset(2)]
            private s_48Info info48;
            [FieldOffset(2)]
            private s_46Info info46;
            [FieldOffset(2)]
            private s_4dInfo info4D;
            [FieldOffset(2)]
            private s_8AInfo info8A;
            [FieldOffset(2)]
            private s_8EInfo info8E;
            [FieldOffset(2)]
            private s_13Info info13;
            [FieldOffset(2)]
            private s_7935XInfo info7935X;
            [FieldOffset(2)]
            private s_47Info info47;
            [FieldOffset(2)]
            private s_hitagProInfo info49;
            [FieldOffset(2)]
            private s_hitagAESInfo info4A;//hitag aes
            [FieldOffset(2)]
            private s_5cInfo info5C;
        };

        /* 读逻辑加密 */
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct s_13Info
        {
            public byte type;//0:非特殊锁芯 1：129EU车型加密
            /// <summary>
            /// 8-byte id; with the type byte the struct marshals to 9 bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] id;
        }

        //46
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct s_46Info
        {
            /// <summary>
            /// Marshalled size: 4 id bytes, six one-byte flags, then 8 pages of 5 bytes each, so 4
            /// + 6 + 40 = 50 bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] id;
            public byte type;
            public byte isPswLock;
            public byte isP3Lock;
            public byte isP4P5Lock;
            public byte isP6P7Lock;
            public byte isProChip;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public s_46Page[] page;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct s_46Page
        {
            /// <summary>
            /// One valid byte followed by 4 data bytes, 5 bytes per page.
            /// </summary>
            public byte valid;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] data;
        };

        //47
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct s_47Info
        {
            /// <summary>
            /// Same shape as s_46Info with one more flag and a 12-byte psw after the pages: 4 + 7 +
            /// 8 × 5 + 12 = 63 bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] id;
            public byte type;
            public byte isLock;
            public byte isPswLock;
            public byte isP4Lock;
            public byte isP5Lock;
            public byte isP6P7Lock;
            public byte isProChip;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public s_47Page[] page;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
            public byte[] psw;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct s_47Page
        {
            public byte valid;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] data;
        };

        //48
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct s_48Info
        {
            /// <summary>
            /// Marshalled size traced in order: id 4, four flags 4, um1 5, um2 9, key 12, psw 4,
            /// data 32, new48Info 27, giving 97 bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] id;
            public byte isLock;
            public byte isMQB;
            public byte isDEPO;
            public byte canCopy;
            /// <summary>
            /// Nested structs are laid out inline, not by reference, so um1 starts directly after
            /// canCopy and um2 directly after um1.
            /// </summary>
            public s_48um1 um1;
            public s_48um2 um2;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
            public byte[] key;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] psw;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] data;
            public s_new48Info new48Info;
        };

        /* 48读逻辑加密 */
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct s_48um1
        {
            public byte valid;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] data;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct s_48um2
        {
            /// <summary>
            /// Like s_48um1 but with 8 data bytes, 9 bytes in total.
            /// </summary>
            public byte valid;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] data;
        };

        //4d
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct s_4dInfo
        {
            /// <summary>
            /// A 21-byte header (three bytes, 3-byte sign, four bytes, 6-byte id, 5-byte random)
            /// precedes 33 pages of 13 bytes. The struct therefore marshals to 21 + 429 = 450
            /// bytes, the largest family here.
            /// </summary>
            public byte addr;
            public byte type;
            public byte userData;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public byte[] sign;
            public byte fcode;
            public byte codeStyle;
            public byte dst;
            public byte isBigCa;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] id;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
            public byte[] random;
            /// <summary>
            /// A managed array of any other length fails to marshal, so exactly 33 page entries
            /// must be allocated; the same holds for every SizeConst array in this file.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
            public s_4dPage[] page;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct s_4dPage
        {
            /// <summary>
            /// 13 bytes per page: valid, islock and pageSize, then a 10-byte data area.
            /// </summary>
            public byte valid;
            public byte islock;
            public byte pageSize;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public byte[] data;
        };

        //8a
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct s_8AInfo
        {
            /// <summary>
            /// 4 id bytes + 3 flag bytes + 32 pages of 9 bytes = 295 bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] id;
            public byte type;
            public byte canCpy;
            public byte isSmart;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public s_8APage[] page;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct s_8APage
        {
            /// <summary>
            /// 9 bytes: valid and islock flags, then 7 data bytes.
            /// </summary>
            public byte valid;
            public byte islock;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
            public byte[] data;
        };

        ///8e
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct s_8EInfo
        {
            /// <summary>
            /// 4 + 1 + 16 pages of 3 bytes = 53 bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] id;
            public byte isLock;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public s_8EPage[] page;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct s_8EPage
        {
            /// <summary>
            /// Pages here hold only 2 data bytes each, 3 bytes with the valid flag.
            /// </summary>
            public byte valid;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] data;
        };

        //7935x
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct s_7935XInfo
        {
            /// <summary>
            /// 1 + 16 = 17 bytes.
            /// </summary>
            public byte type;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] id;//0x08test,0xxx:msb lsb 
        }

        //hitag_pro
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct s_hitagProInfo
        {
            /// <summary>
            /// 4 + 16 + 8 × 5 + 1 = 61 bytes; isLock comes after the pages here, not before them as
            /// in most other families.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] id;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] psw;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public s_hitagProPage[] page;
            public byte isLock;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct s_hitagProPage
        {
            public byte valid;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] data;
        };

        //hitag_aes
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct s_hitagAESInfo
        {
            /// <summary>
            /// 4 + 2 flags + 16 + 8 × 5 = 62 bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] id;
            public byte isLock;
            public byte isPswValid;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] psw;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public s_hitagAESPage[] page;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct s_hitagAESPage
        {
            public byte valid;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] data;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct s_new48Info
        {
            /// <summary>
            /// Embedded at the end of s_48Info: 4 + 12 + 9 + 2 flags = 27 bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] id;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
            public byte[] pNum;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
            public byte[] ver;
            public byte isSmart;
            public byte isLock;
        };

        ///5c
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct s_5cInfo
        {
            /// <summary>
            /// 4 + 12 + 16 + 3 × 10 + 10 pages of 5 + 1 = 113 bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] id;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
            public byte[] partNo;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] psw;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public byte[] keytype;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public byte[] chipModel;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public byte[] ver;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public s_5cPage[] page;
            public byte isLock;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct s_5cPage
        {
            /// <summary>
            /// 5 bytes per page, the same shape as the other 4-byte-data pages.
            /// </summary>
            public byte valid;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] data;
        };
    }

}
