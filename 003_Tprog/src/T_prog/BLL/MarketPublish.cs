/*
 * Plain data records with public get/set properties and no behaviour of their own. Because no
 * attributes rename them, Newtonsoft.Json uses the lowercase property names as the JSON keys. Most
 * result types follow one pattern: a success flag plus an error string. Catalog nodes nest through
 * children to form a tree. serviceId, providerEntryId and providerAreaId tie catalog nodes to
 * author entries and their areas, while entryNo and areaNo identify what ended up installed.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace T_prog.BLL
{
    /// <summary>
    /// One area inside an author entry. providerAreaId is a string both here and on
    /// MarketCatalogNode, so the two can be matched by plain string comparison.
    /// </summary>
    public class MarketAuthorAreaInfo
    {
        public string providerAreaId { get; set; }
        public string areaName { get; set; }
        public string areaVersion { get; set; }
        public string areaPath { get; set; }
        /// <summary>
        /// Held only as text; nothing in these records computes or compares it.
        /// </summary>
        public string sha256 { get; set; }
    }

    public class MarketAuthorEntry
    {
        /// <summary>
        /// providerEntryId is an int here but a string on MarketCatalogNode, so matching a node to
        /// its entry needs a conversion on one side.
        /// </summary>
        public int providerEntryId { get; set; }
        public int serviceId { get; set; }
        public string entryType { get; set; }
        public string mode { get; set; }
        public string name { get; set; }
        public string partitionInfo { get; set; }
        public string minAppVersion { get; set; }
        public string maxAppVersion { get; set; }
        /// <summary>
        /// Stays null unless assigned or present in the JSON, so readers must allow for null as
        /// well as an empty list.
        /// </summary>
        public List<MarketAuthorAreaInfo> areas { get; set; }
    }

    /// <summary>
    /// A catalog tree node whose children are nodes of the same type, so the tree has no fixed
    /// depth and walking it needs recursion or a stack. nodeType and visibility are free strings;
    /// no set of allowed values is fixed here.
    /// </summary>
    public class MarketCatalogNode
    {
        public string nodeType { get; set; }
        public string nodeKey { get; set; }
        public int serviceId { get; set; }
        public string providerEntryId { get; set; }
        public string providerAreaId { get; set; }
        public string title { get; set; }
        public string subtitle { get; set; }
        public string platform { get; set; }
        public string category { get; set; }
        public string description { get; set; }
        public string visibility { get; set; }
        public string version { get; set; }
        public string installError { get; set; }
        /// <summary>
        /// Defaults to false when the JSON omits it, which reads the same as not installed.
        /// </summary>
        public bool isInstalled { get; set; }
        public List<MarketCatalogNode> children { get; set; }
    }

    /// <summary>
    /// roots and installedRoots are two separate trees, and installedItems is a separate flat list.
    /// supportMachineCount and publishedAt are kept as text, while fetchedAt stays null until
    /// assigned.
    /// </summary>
    public class MarketCatalogResult
    {
        public bool success { get; set; }
        public int authorCount { get; set; }
        public string supportMachineCount { get; set; }
        public string publishedAt { get; set; }
        public DateTime? fetchedAt { get; set; }
        public List<MarketCatalogNode> roots { get; set; }
        public List<MarketCatalogNode> installedRoots { get; set; }
        public string error { get; set; }
        public List<MarketAssetItem> installedItems { get; set; }
    }

    public class MarketAssetItem
    {
    }

    /// <summary>
    /// downloaded and replacedExisting are independent flags, so any combination can be set
    /// alongside success.
    /// </summary>
    public class MarketFreeMarkSyncResult
    {
        public bool success { get; set; }
        public string areaNo { get; set; }
        public string message { get; set; }
        public bool downloaded { get; set; }
        public bool replacedExisting { get; set; }
        public string localPath { get; set; }
    }

    public class MarketPackageDownloadResult
    {
        public bool success { get; set; }
        public string tempDirectory { get; set; }
        public string installerPath { get; set; }
    }

    public class MarketInstallResult
    {
        public bool success { get; set; }
        public string output { get; set; }
        public List<MarketInstalledEntry> installedEntries { get; set; }
        public string error { get; set; }
    }

    public class MarketInstalledArea
    {
        public string areaNo { get; set; }
        public string areaName { get; set; }
        public string file { get; set; }
    }

    /// <summary>
    /// Carries both a numeric entryNo and a string key; neither is derived from the other here.
    /// </summary>
    public class MarketInstalledEntry
    {
        public int entryNo { get; set; }
        public string key { get; set; }
        public string name { get; set; }
        public string editionId { get; set; }
        public string editionTitle { get; set; }
        public string modelId { get; set; }
        public List<MarketInstalledArea> areas { get; set; }
    }

    /// <summary>
    /// schemaVersion reads as 0 when the JSON omits it, and installTime stays null, so a missing
    /// value can't be told apart from a real zero by type alone.
    /// </summary>
    public class MarketInstalledPackage
    {
        public int schemaVersion { get; set; }
        public string packageId { get; set; }
        public string packageName { get; set; }
        public string version { get; set; }
        public string project { get; set; }
        public string sku { get; set; }
        public string sourceId { get; set; }
        public string authorId { get; set; }
        public string authorName { get; set; }
        public DateTime? installTime { get; set; }
        public List<MarketInstalledEntry> entries { get; set; }
        public string error { get; set; }
    }

    public class MarketSubmissionBuildResult
    {
        public bool success { get; set; }
        public string packagePath { get; set; }
        public int entryCount { get; set; }
        public int areaCount { get; set; }
        public string error { get; set; }
    }

    /// <summary>
    /// applicationId is a string here but an int on MarketSubmissionListItem, so moving a value
    /// between the two needs parsing. supportedChips is one string, not a list.
    /// </summary>
    public class MarketSubmissionDraft
    {
        public string applicationId { get; set; }
        public string registrationId { get; set; }
        public string authorId { get; set; }
        public string authorName { get; set; }
        public string project { get; set; }
        public string sku { get; set; }
        public string name { get; set; }
        public string targetRole { get; set; }
        public string category { get; set; }
        public string description { get; set; }
        public string visibility { get; set; }
        public string accessCode { get; set; }
        public string supportedChips { get; set; }
    }

    public class MarketSubmissionListItem
    {
        public int applicationId { get; set; }
        public string registrationId { get; set; }
        public string packageId { get; set; }
        public string version { get; set; }
        public string status { get; set; }
        public string authorId { get; set; }
        public string authorName { get; set; }
        public string project { get; set; }
        public string sku { get; set; }
        public string packageName { get; set; }
        public string targetRole { get; set; }
        public string category { get; set; }
        public string description { get; set; }
        public string visibility { get; set; }
        public string supportedChips { get; set; }
        /// <summary>
        /// As an int, sizeBytes tops out near 2 GB; Newtonsoft.Json fails to read a larger JSON
        /// number into this property.
        /// </summary>
        public int sizeBytes { get; set; }
        public DateTime? submittedAt { get; set; }
        public DateTime? updatedAt { get; set; }
    }

    public class MarketSubmissionListResult
    {
        public bool success { get; set; }
        public List<MarketSubmissionListItem> items { get; set; }
        public string error { get; set; }
    }

    public class MarketSubmissionUploadResult
    {
        public bool success { get; set; }
        /// <summary>
        /// Stays 0 when never assigned, which can't be confused with a real HTTP status code.
        /// </summary>
        public int statusCode { get; set; }
        public string responseText { get; set; }
        public string error { get; set; }
        public string assetUrl { get; set; }
    }
}
