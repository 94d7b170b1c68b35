/*
 * One shared manager: loaded packs by key, a resource-path-to-pack map, and a lock.
 */
using System.Collections.Generic;

namespace T_prog.DAL
{
    public class ResourcePackManager
    {
        private static ResourcePackManager _instance;
        private Dictionary<string, ResourcePack> _loadedPacks;
        public Dictionary<string, string> _pathToPackMap; // 路径到资源包的映射
        private readonly object _lockObject;
    }
}
