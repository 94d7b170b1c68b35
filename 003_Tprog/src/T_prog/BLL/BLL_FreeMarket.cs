/*
 * Data types and constants for a resource market. Constant endpoints cover submissions, catalog
 * manifest, free-mark, author map, usage reports and item packages. Private DTOs give the JSON
 * shapes for areas, manifests, node bindings and a folder tree. MarketPackageContext collects the
 * staging folders, lookup maps and node counters used while a package is assembled.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using prog.DAL;
using T_prog.USL;

namespace T_prog.BLL
{
    public static class BLL_FreeMarket
    {
        private const string MARKET_BASE_URL = "https://service.example";
        private const string MARKET_SUBMIT_URL = "https://service.example/api/market/submissions";
        private const string MARKET_MY_SUBMISSIONS_URL = "https://service.example/api/market/submissions/mine";
        private const string MARKET_LATEST_CATALOG_URL = "https://service.example/api/market/catalog/latest/manifest";
        private const string MARKET_LATEST_FREE_MARK_URL = "https://service.example/api/market/catalog/latest/free-mark";
        private const string MARKET_LATEST_AUTHOR_MAP_URL = "https://service.example/api/market/catalog/latest/author-map";
        private const string MARKET_USAGE_SUCCESS_URL = "https://service.example/api/market/usage/report-success";
        /// <summary>
        /// A format string whose {0} slot takes the item identifier, via string.Format.
        /// </summary>
        private const string MARKET_ITEM_PACKAGE_URL_FMT = "https://service.example/api/market/items/{0}/package";

        /// <summary>
        /// new UTF8Encoding(false) writes no byte-order mark, so encoded text starts with the first
        /// character's bytes.
        /// </summary>
        private static readonly System.Text.Encoding UTF8_NO_BOM = new System.Text.UTF8Encoding(false);

        private sealed class MarketAreaDto {public string mMarketLatestAuthorMapUrl {get;set;}public string name {get;set;}public string val {get;set;}}
        /// <summary>
        /// Json.NET matches property names ignoring case but not underscores, so download_url and
        /// downloadUrl bind two separate JSON keys; url is a third.
        /// </summary>
        private sealed class MarketManifestDto {public int packageTypeInt {get;set;}public string resourceType {get;set;}public string scpUrl {get;set;}public string repairScpUrl {get;set;}public string futureScpUrl {get;set;}public string download_url {get;set;}public string downloadUrl {get;set;}public string url {get;set;}public string rootPackage {get;set;}public string indexFile {get;set;}public string companies {get;set;}public string fixModel {get;set;}public string fixArea {get;set;}public string name {get;set;}public string version {get;set;}public string author {get;set;}public string remark {get;set;}}
        private sealed class MarketNodeBindingDto {public string nodeId {get;set;}public string type {get;set;}public List<string> rel {get;set;}public List<string> fileName {get;set;}}
        /// <summary>
        /// The initializers stay in place when the JSON leaves out name or type, so an unnamed node
        /// becomes 根目录 of type folder. children nests the same type to form a tree.
        /// </summary>
        private sealed class MarketNodeDto { public string name {get;set;}="根目录";public string type {get;set;}="folder";public object actions {get;set;}public List<BLL_FreeMarket.MarketNodeDto> children {get;set;}}

        /// <summary>
        /// Being const, its false value is copied into each use at compile time, so changing it
        /// needs the users recompiled.
        /// </summary>
        public const bool RequireLocalRewardValidationBeforeReport = false;
        /// <summary>
        /// Mutable staging state: folder paths, maps from names to copied files, the binding list,
        /// and NodeCounter next to NodeCount.
        /// </summary>
        private sealed class MarketPackageContext {public string StageRoot;public string PackagesDir;public string ImagesDir;public string BinFilesDir;public Dictionary<string,string> NodeProjectBindings;public Dictionary<string,string> CopiedProjectMap;public Dictionary<string,string> CopiedImageMap;public Dictionary<string,string> CopiedDataFileMap;public List<BLL_FreeMarket.MarketNodeBindingDto> Bindings;public int NodeCounter;public int NodeCount;}
    }
}
