/*
 * Downloads files listed in JSON manifests from an update server and writes them under the
 * application directory. CheckForUpdates and CheckForUpdatesEx get a file list, confirm with the
 * user through lmg.lm, then DownloadAndUpdateFiles fetches up to five files at a time with three
 * tries each; a file is rewritten only when its MD5 differs from the local copy. HasUpdate
 * compares version strings from version_app.json and the resource manifests, and CheckServerRes
 * uses it to run an update and queue InitMethodExePostUpdat for the SYS_INIT_OVER message.
 * updateInProgress keeps the interactive and forced paths from overlapping, and a once-per-process
 * background task deletes leftover update files. Every HTTP client comes from CreateHttpClient.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using prog.DLL;
using T_prog.AcmRecovery;
using T_prog.BLL;
using T_prog.USL;
using static Newtonsoft.Json.Formatting;

namespace T_prog
{
    public partial class UpdateManager
    {
        /// <summary>
        /// Stays 0 until the first UpdateManager is built; Interlocked.Exchange in
        /// StartupResourceMaintenance sets it to 1, so cleanup is queued once per process however
        /// many instances exist.
        /// </summary>
        private static int oldBackupCleanupQueued;
        /// <summary>
        /// Passed when the cleanup task is queued; a token stops Task.Run only if it is signalled
        /// before the task starts.
        /// </summary>
        private static readonly CancellationTokenSource startupMaintenanceStop = new CancellationTokenSource();
        private static bool tlsInitialized;
        private readonly string baseUrl; //更新服务器URL
        private readonly string baseDir; //相对路径
        private readonly string versionFileName; //代表版本文件名
        /// <summary>
        /// Used as the semaphore size in DownloadAndUpdateFiles, so at most this many file
        /// downloads run at once.
        /// </summary>
        private readonly int maxConcurrentDownloads; //最大并行下载数
        /// <summary>
        /// Total tries per file in DownloadFile, counting the first.
        /// </summary>
        private readonly int retryCount; //重试次数
        /// <summary>
        /// Re-entry guard shared by CheckForUpdatesEx, CheckForUpdates and ForceUpdateApplication.
        /// Each path clears it on its return paths; the forced path clears it in
        /// DownloadForceUpdate's finally.
        /// </summary>
        private bool updateInProgress = false;


        public mainUI_msg mMainUI_Msg;

        /// <summary>
        /// Progress of the current DownloadAndUpdateFiles run, reset to the file count and 0 when
        /// it starts.
        /// </summary>
        public int TotalCount { get; private set; }
        public int CompletedCount { get; private set; }

        /// <summary>
        /// Listens for UI_COM_INT1 messages on a channel named UpdataCfgInfo; UpdataCfgMsg acts
        /// only on SYS_INIT_OVER.
        /// </summary>
        private void initMsg()
        {
            mMainUI_Msg = new mainUI_msg("UpdataCfgInfo");
            mMainUI_Msg.addMsg(mainUI_msg.MSG_TYPE.UI_COM_INT1);
            mMainUI_Msg.onMsg += UpdataCfgMsg;
        }

        /// <summary>
        /// Run on SYS_INIT_OVER. setCfgCompleteCallback replaces it outright, while CheckServerRes
        /// adds InitMethodExePostUpdat to it, so a later call to the setter drops that addition.
        /// </summary>
        private updataCfgCallback mUpdataCfgCallback;
        private bool? _downloadBypassProxy;

        /// <summary>
        /// Builds a client with gzip/deflate decompression, no proxy and the given timeout;
        /// AccountSession adds a Bearer header when a valid token is held. The cookie container
        /// gets the token only when host is given, and every call in this class passes only a
        /// timeout.
        /// </summary>
        private static HttpClient CreateHttpClient(TimeSpan timeout, string host = null)
        {
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                UseCookies = false,
                CookieContainer = AccountSession.CreateCookieContainer(host),
                UseProxy = false
            };

            var client = new HttpClient(handler)
            {
                Timeout = timeout
            };
            AccountSession.Attach(client);
            return client;
        }

        /// <summary>
        /// 更新管理类
        /// </summary>
        public UpdateManager()
        {
            // The server root comes from the updateServer app setting, with a built-in default if
            // the key is missing. Manifest and file addresses are built from it after trimming a
            // trailing slash.
            baseUrl = System.Configuration.ConfigurationManager.AppSettings["updateServer"] ?? "https://service.example";
            baseDir = AppDomain.CurrentDomain.BaseDirectory;
            initMsg();

            versionFileName = "version.txt";
            maxConcurrentDownloads = 5;
            retryCount = 3;
            // Queues background cleanup of update leftovers; only the first instance in a process
            // actually queues it.
            StartupResourceMaintenance();
        }

        private void UpdataCfgMsg(mainUI_msg.MSG_TYPE type, int data)
        {
            // Only SYS_INIT_OVER on UI_COM_INT1 fires mUpdataCfgCallback, through SafeInvoke;
            // other commands and message types are ignored.
            if (type == mainUI_msg.MSG_TYPE.UI_COM_INT1)
            {
                mainUI_msg.UI_COM_INT command = (mainUI_msg.UI_COM_INT)data;
                switch (command)
                {
                    case mainUI_msg.UI_COM_INT.SYS_INIT_OVER:
                        SafeInvoke(() =>
                        {
                            mUpdataCfgCallback?.Invoke();
                        });
                        break;

                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// A null action is dropped. When UIMessageDispatcher.TryInvoke returns false, the action
        /// runs directly on the calling thread.
        /// </summary>
        private void SafeInvoke(Action action)
        {
            if (action == null)
                return;

            if (UIMessageDispatcher.TryInvoke(action))
                return;

            action();
        }

        public delegate void updataCfgCallback();


        public void setCfgCompleteCallback(updataCfgCallback cb)
        {
            mUpdataCfgCallback = cb;
        }

        //$Begin Old updata method, will discard.

        /// <summary>
        /// 检查由服务器告知的 文件更新 并且进行 升级动作
        /// </summary>
        /// <param name="listBox">用于显示升级过程的信息</param>
        /// <param name="proRes">进度条的实例</param>
        /// <param name="lblTotal">标签, 用于显示总进度和当前进度数</param>
        public async Task CheckForUpdatesEx(ListBox listBox, ProgressBar proRes, Label pro_num, ProgressBarEx pbar, Label picLab, PictureBox picBox)
        {
            // A second call while any update path is running shows a message and returns without
            // touching the flag.
            if (updateInProgress)
            {
                lmg.lm.showMessageBox(848, 1);
                return;
            }

            updateInProgress = true;

            List<FileInfo> updateFiles;
            try
            {
                // Uses the flat version.json list. GetUpdateFilesFromServer turns its own failures
                // into an empty list, which lands in the no-update branch below.
                updateFiles = await GetUpdateFilesFromServer(); //从服务器获取升级文件
            }
            catch (HttpRequestException httpEx)
            {
                string msg = "检查更新文件错误:\r\n" + httpEx.Message;
                lmg.lm.showMessageBox(849, msg);
                updateInProgress = false;
                return;
            }
            catch (Exception ex)
            {
                string msg = "检查更新文件错误:\r\n" + ex.Message;
                lmg.lm.showMessageBox(849, msg);
                updateInProgress = false;
                return;
            }

            // An empty list, whether from no files or a failed fetch, ends with the no-update
            // message and clears the flag.
            if (updateFiles.Count == 0)
            {
                lmg.lm.showMessageBox(45,-2);
                listBox.Items.Add(lmg.lm.get(45) + "\r\n");
                updateInProgress = false;
                return;
            }

            //升级过程
            var confirmationResult = lmg.lm.showMessageBox(850, updateFiles.Count);

            listBox.Items.Add(lmg.lm.get(850) + updateFiles.Count.ToString() + "\r\n");
            // Only an explicit Yes starts downloading; any other dialog result is logged, and the
            // method falls through to clear the flag.
            if (confirmationResult == DialogResult.Yes)
            {
                await DownloadAndUpdateFiles(updateFiles, listBox, proRes,pro_num,pbar);
            }
            else
            {
                Debug.WriteLine("用户取消了更新。");
            }

            updateInProgress = false;
        }

        







        //$End   Old updata method, will discard.



        //$Begin Auto-detect version comprehensive update method.

        /// <summary>
        /// 检查由服务器告知的 文件更新(主资源文件...) 并且进行 升级动作
        /// </summary>
        /// <param name="listBox">用于显示升级过程的信息</param>
        /// <param name="proRes">进度条的实例</param>
        /// <param name="lblTotal">标签, 用于显示总进度和当前进度数</param>
        public async Task CheckServerRes(ListBox listBox, ProgressBar proRes, Label pro_num, ProgressBarEx pbar, Label picLab, PictureBox picBox)
        {
            // Runs the interactive update only when HasUpdate reports matching versions. After it,
            // whether or not the user accepted, InitMethodExePostUpdat is subscribed so the local
            // updater starts on SYS_INIT_OVER; each pass here adds another subscription.
            if (await HasUpdate() == true)
            {
                await CheckForUpdates(listBox, proRes, pro_num, pbar, picLab, picBox);
                mUpdataCfgCallback += InitMethodExePostUpdat;
            }
        }

        /// <summary>
        /// 检查由服务器告知的 文件更新 并且进行 升级动作
        /// </summary>
        /// <param name="listBox">用于显示升级过程的信息</param>
        /// <param name="proRes">进度条的实例</param>
        /// <param name="lblTotal">标签, 用于显示总进度和当前进度数</param>
        public async Task CheckForUpdates(ListBox listBox, ProgressBar proRes, Label pro_num, ProgressBarEx pbar, Label picLab, PictureBox picBox)
        {
            if (updateInProgress)
            {
                lmg.lm.showMessageBox(848, 1);
                return;
            }

            updateInProgress = true;

            List<FileInfo> updateFiles;
            try
            {
                // Unlike CheckForUpdatesEx, this uses GetManifestUpdateFilesFromServer, whose
                // fetch and parse errors are not caught inside it and surface in the catches
                // below.
                updateFiles = await GetManifestUpdateFilesFromServer(); //从服务器获取升级文件
            }
            catch (HttpRequestException httpEx)
            {
                string msg = "检查更新文件错误:\r\n" + httpEx.Message;
                lmg.lm.showMessageBox(849, msg);
                updateInProgress = false;
                return;
            }
            catch (Exception ex)
            {
                string msg = "检查更新文件错误:\r\n" + ex.Message;
                lmg.lm.showMessageBox(849, msg);
                updateInProgress = false;
                return;
            }

            string serverAppVersion = await GetVersionStringFromServer("version_app.json");
            string serverResVersion = await GetVersionStringFromServer("version_res.json");

            if (updateFiles.Count == 0)
            {
                lmg.lm.showMessageBox(45, -2);
                listBox.Items.Add(lmg.lm.get(45));
                updateInProgress = false;
                return;
            }

            //升级过程
            var confirmationResult = lmg.lm.showMessageBox(850, updateFiles.Count);

            listBox.Items.Add(lmg.lm.get(850) + updateFiles.Count.ToString());
            if (confirmationResult == DialogResult.Yes)
            {
                await DownloadAndUpdateFiles(updateFiles, listBox, proRes, pro_num, pbar);
            }
            else
            {
                Debug.WriteLine("用户取消了更新。");
            }

            updateInProgress = false;
        }

        /// <summary>
        /// Takes the version from version.json, falls back to version_res.json when that yields an
        /// empty string, and returns true only when version_app.json reports exactly the same
        /// string. Example: res 2.1 with app 2.1 gives true; app 2.2 gives false.
        /// </summary>
        public async Task<bool> HasUpdate()
        {
            //递归调用获取升级资源文件
            string versionJsonUrl = $"{baseUrl.TrimEnd('/')}/api/updates/version.json";
            string resJsonUrl = $"{baseUrl.TrimEnd('/')}/api/updates/version_res.json";
            string appJsonUrl = $"{baseUrl.TrimEnd('/')}/api/updates/version_app.json";

            string resVersion = await CheckForUpdatesRecur(versionJsonUrl);
            if (resVersion.Length == 0)
            {
                resVersion = await CheckForUpdatesRecur(resJsonUrl);
            }
            if (await CheckForUpdatesRecur(appJsonUrl) == resVersion)  //返回整个资源清单 只会影响升级动作流程后续的步骤, 因此返回能够代表整个资源的任何一个文件即可
            {
                //递归成功
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the manifest's top-level version as text. A non-success status gives an empty
        /// string, and so does any exception, including a missing files array or version field,
        /// which throws on use and is caught below.
        /// </summary>
        public async Task<string> CheckForUpdatesRecur(string updateUrl)
        {
            try
            {
                // Each call creates and disposes its own client with a 10-second timeout.
                using (var client = CreateHttpClient(TimeSpan.FromSeconds(10)))
                {
                    var response = await client.GetAsync(updateUrl);
                    if (response.IsSuccessStatusCode)
                    {
                        string jsonContent = await response.Content.ReadAsStringAsync();

                        JObject compObj = JObject.Parse(jsonContent);

                        JArray files = (JArray)compObj["files"];
                        List<string> urls = new List<string>();
                        foreach (var file in files)
                        {
                            urls.Add(file["url"].ToString());
                        }

                        return compObj["version"].ToString();    //返回整个资源清单 只会影响升级动作流程后续的步骤, 因此返回能够代表整个资源的任何一个文件即可
                    }
                    return "";
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"获取更新文件失败: {ex.Message}");
                return "";
            }
        }
        //$End   Auto-detect version comprehensive update method.






        //$Begin Common method.

        /// <summary>
        /// 获取更新文件
        /// </summary>
        /// <param name="jsonUrl"></param>
        /// <returns></returns>
        private async Task<List<FileInfo>> GetUpdateFilesFromServer(string jsonUrl = "")
        {
            //递归调用获取升级资源文件
            if (jsonUrl.Length == 0)
            {
                // The default manifest is version.json at the server root's updates path.
                jsonUrl = $"{baseUrl.TrimEnd('/')}/api/updates/version.json";
            }

            try
            {
                using (var client = CreateHttpClient(TimeSpan.FromSeconds(10)))
                {
                    var response = await client.GetAsync(jsonUrl);
                    if (response.IsSuccessStatusCode)
                    {
                        string jsonContent = await response.Content.ReadAsStringAsync();

                        JObject compObj = JObject.Parse(jsonContent);

                        // The code field must exist: a manifest without it throws at ToString and
                        // the catch returns an empty list. A code containing code:401 also counts
                        // as failure.
                        string code = compObj["code"].ToString();

                        if (code.Contains("code:401"))
                        {
                            return GetUpdateFilesFromServerFailed();
                        }

                        if (compObj["files"] != null)
                        {
                            // Each DestinationPath is made absolute under baseDir, and entries
                            // that land outside it are dropped. Example: with baseDir C:\App\,
                            // res\a.bin becomes C:\App\res\a.bin and stays, while ..\x.dll becomes
                            // C:\x.dll and is removed. An absolute DestinationPath replaces
                            // baseDir in Path.Combine and stays only if it is already inside; a
                            // null one throws and the catch returns an empty list.
                            var files = compObj["files"].ToObject<List<FileInfo>>();
                            foreach (var file in files)
                                file.DestinationPath = Path.GetFullPath(Path.Combine(baseDir, file.DestinationPath));
                            files.RemoveAll(file => !IsInsideBaseDir(file.DestinationPath));

                            return files;
                        }
                        else
                        {
                            return GetUpdateFilesFromServerFailed();
                        }
                    }
                    else
                    {
                        return GetUpdateFilesFromServerFailed();
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"获取更新文件失败: {ex.Message}");
                return GetUpdateFilesFromServerFailed();
            }
        }

        /// <summary>
        /// A fresh list each time, so callers can add to the result.
        /// </summary>
        private static List<FileInfo> GetUpdateFilesFromServerFailed() => new List<FileInfo>();

        /// <summary>
        /// Appending the separator makes the prefix test match whole directory names. With base
        /// C:\App, C:\App2\f.dll fails because it does not start with C:\App\. The comparison
        /// ignores case.
        /// </summary>
        private bool IsInsideBaseDir(string fullPath)
        {
            string root = Path.GetFullPath(baseDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 获取记录了更新文件的 Manifest 文件
        /// </summary>
        /// <param name="jsonUrl"></param>
        /// <returns></returns>
        private async Task<List<FileInfo>> GetManifestUpdateFilesFromServer(string jsonUrl = "")
        {
            if (jsonUrl.Length == 0)
            {
                jsonUrl = $"{baseUrl.TrimEnd('/')}/api/updates/version.json";
            }

            // The probe passes only for a success status whose JSON has a code field without
            // code:401, so a manifest with no code field counts as absent and goes to the fallback
            // below.
            bool manifestExists = await CheckUrlExit(jsonUrl);
            JObject compObj;
            List<FileInfo> total_updateFiles = new List<FileInfo>();

            if (manifestExists == true)
            {
                if (jsonUrl.IndexOf("version_res.json") >= 0)
                {
                    // The resource manifest is fetched with flags 0x200 and all others with 0; the
                    // same URL test also decides whether the recursion below runs.
                    compObj = await GetJsonFile(jsonUrl, 0x200);
                }
                else
                {
                    compObj = await GetJsonFile(jsonUrl, 0);
                }

                // files must be a JSON array. If it is missing, ToObject is called on null and
                // throws NullReferenceException; any other type throws InvalidCastException.
                // Either way the exception reaches the caller.
                var files = ((JArray)compObj["files"]).ToObject<List<FileInfo>>();
                foreach (var file in files)
                    file.DestinationPath = Path.GetFullPath(Path.Combine(baseDir, file.DestinationPath));
                files.RemoveAll(file => !IsInsideBaseDir(file.DestinationPath));

                total_updateFiles.AddRange(files);
                //递归查找其他的 version.json 
                if (jsonUrl.IndexOf("version_res.json") >= 0)   //如果是资源更新文件 则继续查找剩余所有资源文件
                {
                    // The app manifest is fetched by recursion with its own URL. That URL is not
                    // version_res.json, so the recursion stops after one level.
                    string appJsonUrl = $"{baseUrl.TrimEnd('/')}/api/updates/version_app.json";
                    total_updateFiles.AddRange(await GetManifestUpdateFilesFromServer(appJsonUrl));
                }

                return total_updateFiles;
            }

            //检查 触发 流程
            jsonUrl = $"{baseUrl.TrimEnd('/')}/api/updates/version.json";
            // Used when the requested manifest fails the probe. If version.json passes, the flat
            // lists from version.json, version_app.json and version_res.json are joined in that
            // order, each fetched by GetUpdateFilesFromServer, whose failures add nothing.
            if (await CheckUrlExit(jsonUrl) == true)
            {
                total_updateFiles.AddRange(await GetUpdateFilesFromServer(jsonUrl));
                jsonUrl = $"{baseUrl.TrimEnd('/')}/api/updates/version_app.json";

                total_updateFiles.AddRange(await GetUpdateFilesFromServer(jsonUrl));
                jsonUrl = $"{baseUrl.TrimEnd('/')}/api/updates/version_res.json";

                total_updateFiles.AddRange(await GetUpdateFilesFromServer(jsonUrl));
            }

            //升级触发逻辑运行成功
            return total_updateFiles;
        }

        /// <summary>
        /// 校验 服务器 Url
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public async Task<bool> CheckUrlExit(string url)
        {
            // True only for a success status whose body parses as a JSON object with a code field
            // lacking code:401. A non-success status reaches the final false. Network errors,
            // timeouts, non-JSON bodies and a missing code field throw and give false through the
            // catch.
            try
            {
                using (var client = CreateHttpClient(TimeSpan.FromSeconds(10)))
                {
                    var response = await client.GetAsync(url);
                    if (response.IsSuccessStatusCode)
                    {
                        string jsonContent = await response.Content.ReadAsStringAsync();

                        JObject compObj = JObject.Parse(jsonContent);

                        string code = compObj["code"].ToString();

                        if (code.Contains("code:401"))
                        {
                            return false;
                        }

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"获取更新文件失败: {ex.Message}");
                return false;
            }

            return false;
        }



        /// <summary>
        /// 获取服务器 资源文件 -- 版本号
        /// </summary>
        /// <param name="jsonUrl"></param>
        /// <returns></returns>
        private async Task<string> GetVersionStringFromServer(string jsonFileName = "version.json")
        {
            //递归调用获取升级资源文件
            string jsonUrl = $"{baseUrl.TrimEnd('/')}/api/updates/" + jsonFileName;

            // The probe and the fetch are separate requests to the same URL, so the manifest is
            // downloaded twice; either one failing gives the empty string.
            if (await CheckUrlExit(jsonUrl) == false)
            {
                return "";
            }

            try
            {
                //获取 正确的version.json 结果
                using (var client = CreateHttpClient(TimeSpan.FromSeconds(10)))
                {
                    var response = await client.GetAsync(jsonUrl);
                    if (response.IsSuccessStatusCode)
                    {
                        string jsonContent = await response.Content.ReadAsStringAsync();

                        JObject compObj = JObject.Parse(jsonContent);
                        return GetVersionStringFromJson(compObj);
                    }
                    else
                    {
                        return GetVersionStringFromServerFailed();
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"获取更新文件失败: {ex.Message}");
                return GetVersionStringFromServerFailed();
            }
        }


        /// <summary>
        /// 获取 版本号 默认情况下 代表 version.json 这个 版本 默认为 V0 起步的 robot-mes-res 版本系列
        /// </summary>
        /// <param name="compObj"></param>
        /// <returns></returns>
        private static string GetVersionStringFromJson(JObject compObj)
        {
            // Support both version.json (version/name) and
            // version_res.json (taskInfo.version/packageInfo.name).
            string version = (compObj["version"] ?? compObj["taskInfo"]?["version"])?.ToString();
            string name = (compObj["name"] ?? compObj["packageInfo"]?["name"])?.ToString();
            // With a version or a name present, the result is version|name, with 0 for a missing
            // version and empty for a missing name. Example: {"version":"5"} gives 5|, and
            // {"packageInfo":{"name":"r"}} gives 0|r.
            if (!string.IsNullOrWhiteSpace(version) || !string.IsNullOrWhiteSpace(name))
                return $"{version ?? "0"}|{name ?? ""}";

            // With neither present, the result comes from the listed paths: backslashes become
            // slashes, leading slashes are trimmed, duplicates are removed ignoring case, and the
            // rest is sorted.
            var relativePaths = new List<string>();
            if (compObj["entries"] is JArray entries)
            {
                foreach (JToken entry in entries)
                {
                    if (!(entry is JObject file))
                        continue;

                    string relativePath = (file["relativePath"] ?? file["rel"] ?? file["path"])?.ToString();
                    if (!string.IsNullOrWhiteSpace(relativePath))
                        relativePaths.Add(relativePath.Replace('\\', '/').TrimStart('/'));
                }
            }

            if (compObj["files"] is JArray files)
            {
                foreach (JToken entry in files)
                {
                    if (!(entry is JObject file))
                        continue;

                    // Field preference per file entry: relativePath, then rel, savePath, path, and
                    // finally fileName when all of those are empty.
                    string relativePath = (file["relativePath"] ?? file["rel"] ?? file["savePath"] ?? file["path"])?.ToString();
                    if (string.IsNullOrWhiteSpace(relativePath))
                    {
                        relativePath = file["fileName"]?.ToString();
                    }

                    if (!string.IsNullOrWhiteSpace(relativePath))
                        relativePaths.Add(relativePath.Replace('\\', '/').TrimStart('/'));
                }
            }

            relativePaths = relativePaths.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList();
            // A path list counts only if some path lies under acm-recovery/smart/, giving smart|
            // plus the sorted paths joined by newlines. Example: rel \acm-recovery\smart\b.bin and
            // path a.txt give smart|a.txt, then a newline, then acm-recovery/smart/b.bin, since
            // '.' sorts before 'c'.
            if (relativePaths.Any(path => path.StartsWith("acm-recovery/smart/", StringComparison.OrdinalIgnoreCase)))
                return "smart|" + string.Join("\n", relativePaths);

            // Any other manifest gives the empty string, the same as a failed fetch.
            return GetVersionStringFromServerFailed();
        }

        /// <summary>
        /// 获取并解析清单文件. flags: 调用处对 version_res.json 传 0x200, 代码中看不出它的含义, 此处不读取
        /// </summary>
        private async Task<JObject> GetJsonFile(string jsonUrl, int flags)
        {
            // GetStringAsync throws on a non-success status, and JObject.Parse throws on a body
            // that is not a JSON object; neither is caught here.
            using (var client = CreateHttpClient(TimeSpan.FromSeconds(10)))
                return JObject.Parse(await client.GetStringAsync(jsonUrl));
        }

        //每个进程一次: 在后台清理本地升级残留
        private void StartupResourceMaintenance()
        {
            if (Interlocked.Exchange(ref oldBackupCleanupQueued, 1) != 0)
                return;
            // Runs on the thread pool, so the constructor does not wait for the disk work.
            Task.Run(CleanLocalUpdateArtifacts, startupMaintenanceStop.Token);
        }

        private async Task CleanLocalUpdateArtifacts()
        {
            try
            {
                string updateWorkDir = Path.Combine(baseDir, "bin", "update");
                if (Directory.Exists(updateWorkDir))
                {
                    await Task.Run(() => Directory.Delete(updateWorkDir, true));
                }

                string binDir = Path.Combine(baseDir, "bin");
                if (Directory.Exists(binDir))
                {
                    foreach (string file in Directory.EnumerateFiles(binDir, "upd_*.log.gz"))
                    {
                        await Task.Run(() => File.Delete(file));
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"清理更新本地缓存失败: {ex.Message}");
            }
        }

        private static string GetVersionStringFromServerFailed()
        {
            return ""; //获取失败 返回空 但是不为NULL
        }

        //$End   Common method.









        /// <summary>
        /// 添加强制更新方法 -- 通常在 有新的版本 但是 升级包 更是 资源时相对稳妥的方法, 尤其是 老用户大概率地区不会升级资源文件或程序
        /// 时使用高概率的 下属手段, 作为兜底策略 保证升级包可升级成功
        /// </summary>
        public async void ForceUpdateApplication()
        {
            // Acts only when HasUpdate returns false. The method is async void, so callers cannot
            // await it or observe when it finishes.
            if (await HasUpdate() == false)
            {
                //没有升级文件, 自动推动升级
                //自动也需要守卫守护方法 防止 在强制更新之前 手动 升级导致的冲突事件
                if (updateInProgress)
                {
                    lmg.lm.showMessageBox(848, 1);
                    return;
                }

                updateInProgress = true;

                //正常强制升级动作
                //利用 服务器域名 主体规则 服务器名后添加上应用程序名+应用程序文件格式 得到服务器端应用程序完整路径名
                string serverFilePath = $"{baseUrl.TrimEnd('/')}/downloadProgram?path=/home/application/VELLEVIKProg.exe";

                await DownloadForceUpdate(serverFilePath);
            }
        }

        /// <summary>
        /// Reads the whole program into memory with a two-minute timeout and writes it into the
        /// base directory under a name built from ConstStr.appName. Its MD5, a bad status or an
        /// exception message is appended to ConstStr.debugLog, and the guard flag is cleared in
        /// finally in every case.
        /// </summary>
        private async Task DownloadForceUpdate(string serverFilePath)
        {
            //从升级平台下载应用程序文件  要确认是否存在 缺少 android 平台下载保证功能
            using (var client = CreateHttpClient(TimeSpan.FromMinutes(2)))
            {
                try
                {
                    var response = await client.GetAsync(serverFilePath);
                    if (response.IsSuccessStatusCode)
                    {
                        var fileBytes = await response.Content.ReadAsByteArrayAsync();
                        string md5Hash = CalculateMD5(fileBytes);

                        var localFile = baseDir + $@"VELLEVIK_Programme{ConstStr.appName}.exe";
                        File.WriteAllBytes(localFile, fileBytes);

                        File.AppendAllText(ConstStr.debugLog, $"下载 VELLEVIKProg 完成, MD5: {md5Hash}\r\n");
                        // The discarded task lets cleanup run without being awaited while this
                        // method finishes.
                        _ = CleanLocalUpdateArtifacts();
                    }
                    else
                    {
                        File.AppendAllText(ConstStr.debugLog, $"下载 VELLEVIKProg 失败, 状态码: {response.StatusCode}\r\n");
                    }
                }
                catch (Exception ex)
                {
                    File.AppendAllText(ConstStr.debugLog, $"下载 VELLEVIKProg 时发生错误: {ex.Message}\r\n");
                }
                finally
                {
                    updateInProgress = false;
                }
            }
        }

        /// <summary>
        /// 巨型的 文件校验规则 -- 采用 bin + 资源文件地址  只有匹配才会 开始 启动 服务器请求 明确 匹配相对应的文件地址中是否存在服务器 应用文件
        /// 这个应用文件是否满足 更新的 要求。
        /// 
        /// 更新动作流程： 前动作： 启动文本服务器 请求匹配文件 -- 后动作 下载匹配文件 -- 安装 文件 覆盖
        /// </summary>
        /// <returns></returns>
        public bool webCheckFileExit_Cpy(out string mUpdaterPath)
        {
            // Assigned first because an out parameter must be set on every path, including the one
            // through the catch.
            mUpdaterPath = ConstStr.vellevikUpdate_fileName;

            try
            {
                //  version.txt 用于保存信任  -- 仅在 服务器 上下载的 需要信任 
                var outVersionFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.txt");

                mUpdaterPath = AppDomain.CurrentDomain.BaseDirectory + mUpdaterPath;

                // True only when the updater file exists and version.txt in the base directory
                // holds exactly 1, with no whitespace or newline. If the updater is missing,
                // version.txt is not read; a missing version.txt throws, is logged, and gives
                // false.
                if (File.Exists(mUpdaterPath) && File.ReadAllText(outVersionFilePath).Equals("1"))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"GetLatestVersion: {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// 系统初始化完成消息之后: 启动 webCheckFileExit_Cpy 找到的升级程序, 找不到则不做任何事
        /// </summary>
        private void InitMethodExePostUpdat()
        {
            // Runs on SYS_INIT_OVER when CheckServerRes has subscribed it; it does nothing if the
            // check fails.
            if (webCheckFileExit_Cpy(out string updaterPath))
                Process.Start(updaterPath);
        }











        // $Begin Auto-updata mode

        /// <summary>
        /// 下载每个文件的 Url 到其 DestinationPath: 最多 maxConcurrentDownloads 个同时进行, 每个最多试 retryCount 次;
        /// 进度显示在进度条和标签上, 每个文件在 listBox 中记一行
        /// </summary>
        private async Task DownloadAndUpdateFiles(List<FileInfo> files, ListBox listBox, ProgressBar proRes, Label pro_num, ProgressBarEx pbar)
        {
            TotalCount = files.Count;
            CompletedCount = 0;
            SafeInvoke(() =>
            {
                proRes.Maximum = pbar.Maximum = TotalCount;
                proRes.Value = pbar.Value = 0;
                pro_num.Text = $"0/{TotalCount}";
            });

            // At most maxConcurrentDownloads downloads hold the semaphore at once, and all tasks
            // share one client with a five-minute timeout. Both are disposed only after
            // Task.WhenAll has finished.
            using (var gate = new SemaphoreSlim(maxConcurrentDownloads))
            using (var client = CreateHttpClient(TimeSpan.FromMinutes(5)))
            {
                await Task.WhenAll(files.Select(async file =>
                {
                    string line;
                    // The wait comes before the try, so Release in finally runs only for a slot
                    // that was actually taken.
                    await gate.WaitAsync();
                    try
                    {
                        DownloadResult result = await DownloadFile(client, file);
                        // The increment happens under a lock on the list. Only successful files
                        // are counted, so after a failure the bar stops short of TotalCount.
                        lock (files)
                            CompletedCount++;
                        line = (result.Updated ? "已更新: " : "无变化: ") + file.DestinationPath;
                    }
                    catch (Exception ex)
                    {
                        // A file that fails every try is logged with its URL, and the other
                        // downloads go on.
                        line = $"下载失败: {file.Url} {ex.Message}";
                    }
                    finally
                    {
                        gate.Release();
                    }

                    // Progress and the log line are pushed after the slot is released.
                    SafeInvoke(() =>
                    {
                        proRes.Value = pbar.Value = CompletedCount;
                        pro_num.Text = $"{CompletedCount}/{TotalCount}";
                        listBox.Items.Add(line);
                    });
                }));
            }
        }

        //下载一个文件 (相对 Url 按 baseUrl 解析), 内容与本地不同时写入
        private async Task<DownloadResult> DownloadFile(HttpClient client, FileInfo file)
        {
            // A relative Url is resolved against baseUrl by Uri rules; an absolute Url is used as
            // given. Up to retryCount tries are made, waiting 500 ms times the try number between
            // them. With 3 tries the waits are 500 and 1000 ms, and the third failure reaches the
            // caller because the filter no longer matches.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    byte[] data = await client.GetByteArrayAsync(new Uri(new Uri(baseUrl), file.Url));
                    // A file is written only if it is missing or its MD5 differs from the
                    // download, so unchanged files keep their timestamps and are reported as
                    // unchanged.
                    bool updated = !File.Exists(file.DestinationPath) || CalculateMD5(File.ReadAllBytes(file.DestinationPath)) != CalculateMD5(data);
                    if (updated)
                    {
                        // Creates any missing parent folders; DestinationPath is already absolute
                        // and inside baseDir from the manifest step.
                        Directory.CreateDirectory(Path.GetDirectoryName(file.DestinationPath));
                        File.WriteAllBytes(file.DestinationPath, data);
                    }
                    return new DownloadResult { FileInfo = file, Updated = updated };
                }
                catch (Exception ex) when (attempt < retryCount)
                {
                    Debug.WriteLine($"下载 {file.Url} 第 {attempt} 次失败: {ex.Message}");
                    await Task.Delay(500 * attempt);
                }
            }
        }

        /// <summary>
        /// Returns the MD5 as 32 lowercase hex digits. If the platform MD5 cannot initialise under
        /// a FIPS policy, Md5Fallback computes it instead.
        /// </summary>
        private static string CalculateMD5(byte[] data)
        {
            try
            {
                using (var md5 = MD5.Create())
                {
                    var hash = md5.ComputeHash(data);
                    return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                }
            }
            catch (TypeInitializationException ex) when (IsCryptoPolicyTypeInitialization(ex))
            {
                return BitConverter.ToString(Md5Fallback.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Walks the exception and its inner chain looking for an InvalidOperationException whose
        /// message contains FIPS, ignoring case. Other type-initialization failures make the when
        /// filter false and are not caught.
        /// </summary>
        private static bool IsCryptoPolicyTypeInitialization(TypeInitializationException ex)
        {
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                if (current is InvalidOperationException && current.Message != null && current.Message.IndexOf("FIPS", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }



        public delegate void ProgressCallback(string message, int allCnt, int cnt);
        public delegate void LogCallback(string message);

        /// <summary>
        /// A manifest entry read from JSON. Url may be relative to baseUrl. DestinationPath arrives
        /// relative and is replaced by an absolute path inside baseDir before any download. Inside
        /// UpdateManager this name hides System.IO.FileInfo.
        /// </summary>
        public class FileInfo
        {
            public string Url { get; set; }
            public string DestinationPath { get; set; }
        }

        private class DownloadResult
        {
            public FileInfo FileInfo { get; set; }
            /// <summary>
            /// False when the local file already matched the downloaded bytes.
            /// </summary>
            public bool Updated { get; set; }
        }
        // $End Auto-updata mode 
    }
}
