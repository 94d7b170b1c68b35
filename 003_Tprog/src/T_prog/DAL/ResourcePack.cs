/*
 * Describes and reads a packed resource file. A header holds a format signature, version, file
 * count, index table location and size, and compression and encryption flags. Each index entry
 * gives a relative path, an offset, original and compressed sizes, a hash and a modification time.
 * A ResourcePack keeps its file stream and reader open until disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace T_prog.DAL
{
    /// <summary>
    /// 资源文件条目
    /// </summary>
    public struct ResourceFileEntry
    {
        /// <summary>
        /// 相对路径
        /// </summary>
        public string RelativePath;
        
        /// <summary>
        /// 资源内数据偏移量
        /// </summary>
        public long Offset;
        
        /// <summary>
        /// 原始文件大小
        /// </summary>
        public int Size;
        
        /// <summary>
        /// 压缩后的大小
        /// </summary>
        public int CompressedSize;
        
        /// <summary>
        /// 文件哈希值
        /// </summary>
        public string Hash;
        
        /// <summary>
        /// 文件最后修改时间
        /// </summary>
        public DateTime LastModified;
    }
    
    /// <summary>
    /// 资源包文件头信息
    /// </summary>
    public struct ResourcePackHeader
    {
        /// <summary>
        /// 魔术字（用于验证文件格式）
        /// </summary>
        public byte[] Magic;
        
        /// <summary>
        /// 版本号
        /// </summary>
        public int Version;
        
        /// <summary>
        /// 文件数量
        /// </summary>
        public int FileCount;
        
        /// <summary>
        /// 索引表偏移量
        /// </summary>
        public long IndexOffset;
        
        /// <summary>
        /// 索引表大小
        /// </summary>
        public int IndexSize;
        
        /// <summary>
        /// 是否启用压缩
        /// </summary>
        public bool IsCompressed;
        
        /// <summary>
        /// 是否启用加密
        /// </summary>
        public bool IsEncrypted;
    }

    /// <summary>
    /// 资源包
    /// </summary>
    public partial class ResourcePack : IDisposable
    {
        private string _packPath;
        private FileStream _fileStream;
        private BinaryReader _reader;
        private ResourcePackHeader _header;
        private Dictionary<string, ResourceFileEntry> _entries;
        private byte[] _encryptionKey;
        private bool _disposed;
        /// <summary>
        /// One FileStream has a single position, so a seek followed by a read must not interleave
        /// with another thread's; this lock exists for that shared stream and reader.
        /// </summary>
        private readonly object _ioLock = new object();
    }
}
