/*
 * Settings for resource packing. They hold an on/off switch and path for the pack, plus store-wide
 * compression, encryption and hash-check options with a key. Mappings link source folders to
 * target pack files, each with its own compression level and subfolder flag, and two extension
 * lists exclude or force-include files. The manager keeps one shared copy and its path, with a
 * private lock.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace T_prog.Config
{
    /// <summary>
    /// 资源包配置类
    /// </summary>
    [Serializable]
    public class ResourcePackConfig
    {
        /// <summary>
        /// 是否启用资源包
        /// </summary>
        public bool EnableResourcePack { get; set; }
        
        /// <summary>
        /// 资源包路径
        /// </summary>
        public string ResourcePackPath { get; set; }
        
        /// <summary>
        /// 是否启用压缩
        /// </summary>
        public bool EnableCompression { get; set; }
        
        /// <summary>
        /// 压缩级别 (1-9, 9为最高压缩)
        /// </summary>
        public int CompressionLevel { get; set; }
        
        /// <summary>
        /// 是否启用加密
        /// </summary>
        public bool EnableEncryption { get; set; }
        
        /// <summary>
        /// 是否启用哈希校验
        /// </summary>
        public bool EnableHashCheck { get; set; }

        /// <summary>
        /// 加密密钥
        /// </summary>
        public string EncryptionKey { get; set; }
        
        /// <summary>
        /// 资源包映射配置
        /// </summary>
        public List<ResourcePackMapping> ResourcePackMappings { get; set; }
        
        /// <summary>
        /// 排除的文件扩展名（不打包）
        /// </summary>
        public List<string> ExcludeExtensions { get; set; }
        
        /// <summary>
        /// 强制打包的文件扩展名
        /// </summary>
        public List<string> ForceIncludeExtensions { get; set; }
    }

    /// <summary>
    /// 资源包映射配置
    /// </summary>
    [Serializable]
    public class ResourcePackMapping
    {
        /// <summary>
        /// 源文件夹路径（相对于应用程序根目录）
        /// </summary>
        public string SourcePath { get; set; }
        
        /// <summary>
        /// 目标包路径（相对于应用程序根目录）
        /// </summary>
        public string TargetPackPath { get; set; }
        
        /// <summary>
        /// 压缩级别（0-9，0为不压缩，9为最高压缩）
        /// </summary>
        public int CompressionLevel { get; set; }
        
        /// <summary>
        /// 是否递归包含子文件夹
        /// </summary>
        public bool IncludeSubfolders { get; set; }
    }

    /// <summary>
    /// 资源包配置管理器
    /// </summary>
    public static class ResourcePackConfigManager
    {
        /// <summary>
        /// The one shared configuration instance; as a static reference it is null until something
        /// assigns it.
        /// </summary>
        private static ResourcePackConfig _config;
        /// <summary>
        /// Private and readonly, so no outside code can take the same lock and the lock object
        /// never changes.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Path string held beside _config; like it, null until assigned.
        /// </summary>
        private static string _configPath;

    }
}
