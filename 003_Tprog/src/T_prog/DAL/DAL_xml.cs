/*
 * Reads menu XML files into menu text and charge-id arrays. Decrypted file contents, parse indexes
 * and parse results are cached in static dictionaries that all instances share under cacheLock.
 * CachedResult records a menu count, contents, charge ids and a return byte.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace T_prog.DAL
{
    public class DAL_xml
    {
        /// <summary>
        /// Upper bound of 10000 menu entries, also used by MenuFileParseIndex as MaxMenu.
        /// </summary>
        public const int XML_MAXMENU=10000;

        public int[] menuSels;//所选接口
        public byte levelSel;
        public ushort menuNum;
        public string[] curMenus;//所有信息??
        public string[] curChargeIds;//收费id用于连同Menu一起传给web，让web查询是否需收费

        public byte fg;

        private char[] xmlFileAllDatas;
        private byte[] treenameBuf;
        private char[] online;
        


        private char[] ntext;
        private  char[] charbuf;
        private int bufpos;
        private int buflen;
        /// <summary>
        /// bufpos and buflen go with this 1024-char buffer.
        /// </summary>
        private const int CHARBUF_SIZE = 1024;
        private bool isXmlFileOpen = false;//判断菜单文件是否打开
        private long g_curFptr;
        public string g_fileName = "";

        // 缓存加密解密后的XML文件内容
        private static Dictionary<string, char[]> xmlFileCache = new Dictionary<string, char[]>();
        // 缓存解析好的菜单数据
        private static Dictionary<string, MenuFileParseIndex> fileParseIndexCache = new Dictionary<string, MenuFileParseIndex>();
        private static Dictionary<string, CachedResult> parseResultCache = new Dictionary<string, CachedResult>();
        private static object cacheLock = new object();
        /// <summary>
        /// Static like the caches, so its value applies to every DAL_xml instance.
        /// </summary>
        private static bool _parseCacheDisabled = false;

        [Serializable]
        public class CachedResult
        {
            public ushort MenuNum;
            public string[] Content;
            public string[] ChargeIds;
            public byte ReturnValue;
        }
    }

    internal sealed class MenuFileParseIndex
    {
        private const int MaxMenu = DAL_xml.XML_MAXMENU;
        private readonly List<LineEntry> _lines;

        private sealed class LineEntry
        {
            public int Level;
            public string Text;
            public string ChargeId;
            public bool IsLeafTag;
        }
    }
}
