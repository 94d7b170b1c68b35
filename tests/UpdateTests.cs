/*
 * Drives UpdateManager end to end against a local update server process. Each test seeds the
 * server's folder with JSON manifests and files, then runs the code under test in a fresh
 * application domain whose config points the updateServer setting at that process. It then checks
 * the files written under the app folder, the window's list lines, the debug log and the requests
 * the server printed. Server owns the process, its temporary folder and the rewritten config.
 * RunInWindow hosts the update window and clicks through message boxes on a timer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using prog.DLL;
using T_prog;
using T_prog.USL;
using Xunit;

// UpdateManager against the update-server stand-in (stubs/update-server), reached through the
// "updateServer" setting. Needs a display (xvfb-run): the update window and the message boxes are forms.
[Collection("WinForms")]
public class UpdateTests
{
    /// <summary>
    /// Resolves against the test's application base, where downloads land and where
    /// update-server.exe and the shipped config are looked up.
    /// </summary>
    internal static string InApp(string path) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);

    /// <summary>
    /// Builds the JSON by pasting strings, so values must not contain quotes or backslashes;
    /// urlDest alternates url and destination. Manifest("200","7","/f/a.txt","upd_t/a.txt") gives
    /// {"code":"200","version":"7","files":[{"url":"/f/a.txt","destinationPath":"upd_t/a.txt"}]};
    /// with no pairs files is [], and an odd trailing element is dropped by the integer division.
    /// </summary>
    internal static string Manifest(string code, string version, params string[] urlDest) =>
        $"{{\"code\":\"{code}\",\"version\":\"{version}\",\"files\":[" +
        string.Join(",", Enumerable.Range(0, urlDest.Length / 2).Select(i => $"{{\"url\":\"{urlDest[2 * i]}\",\"destinationPath\":\"{urlDest[2 * i + 1]}\"}}")) + "]}";

    // Runs the stand-in on a free port over a temporary folder.
    internal sealed class Server : IDisposable
    {
        /// <summary>
        /// A random GUID gives each server its own folder; the domain config is written beside it
        /// as Root + ".config", not inside it.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "upd_srv_" + Guid.NewGuid().ToString("N"));
        readonly Process proc;

        public Server(params string[] pathText)
        {
            // Arguments alternate relative path and file text; an odd count throws
            // IndexOutOfRangeException when pathText[i + 1] is read.
            for (int i = 0; i < pathText.Length; i += 2)
                Put(pathText[i], pathText[i + 1]);
            // Binding port 0 lets the OS pick a free loopback port; the listener is stopped at
            // once so the server process can bind that number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            proc = Process.Start(new ProcessStartInfo("mono", $"\"{InApp("update-server.exe")}\" {port} \"{Root}\"")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the first output line, so no request is sent before the server listens.
            proc.StandardOutput.ReadLine(); // "serving ..." once it listens
            // The shipped config with its service base replaced by this server's loopback address.
            config = File.ReadAllText(InApp("cc-prog.exe.config")).Replace("https://service.example", $"http://127.0.0.1:{port}");
        }

        readonly string config;

        public void Put(string path, string text)
        {
            string p = Path.Combine(Root, path.TrimStart('/'));
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, text);
        }

        // Runs job in an application domain configured by the shipped cc-prog.exe.config with its
        // updateServer setting pointed at this stand-in; returns what the job stored as "result".
        public string[] Run(CrossAppDomainDelegate job)
        {
            // Fails early if the replacement matched nothing, since the job would otherwise talk
            // to the configured service instead of this process.
            Assert.Contains("\"updateServer\" value=\"http://127.0.0.1:", config);
            File.WriteAllText(Root + ".config", config);
            // The base ends with a separator, as a started program's does: the program appends file names to it.
            AppDomain domain = AppDomain.CreateDomain("update", null, new AppDomainSetup
            { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, ConfigurationFile = Root + ".config" });
            try
            {
                // A new domain per call reads the config afresh and starts with fresh statics, so
                // one run's cached settings can't leak into the next; the result comes back
                // through the domain's data slot and is null if the job stored none.
                domain.DoCallBack(job);
                return (string[])domain.GetData("result");
            }
            finally
            {
                // Running in finally, this cleanup happens even when the job throws, and that
                // exception still propagates out of DoCallBack.
                AppDomain.Unload(domain);
                File.Delete(Root + ".config");
            }
        }

        // The first line the stand-in printed for a request (status and raw URL) that contains text.
        public string Saw(string text)
        {
            string line;
            // Consumes stdout, so lines read here are gone for later calls; it blocks until a
            // matching line arrives.
            while (!(line = proc.StandardOutput.ReadLine()).Contains(text))
            {
            }
            return line;
        }

        public void Dispose()
        {
            proc.Kill();
            proc.Dispose();
            Directory.Delete(Root, true);
            // upd_t is removed because tests download into the app base's upd_t folder, not into
            // Root.
            if (Directory.Exists(InApp("upd_t")))
                Directory.Delete(InApp("upd_t"), true);
        }
    }

    // A timer's tick: answers every open message box as a user would (Yes, or OK where it only informs).
    internal static void AnswerDialogs(object sender, EventArgs e)
    {
        // ToArray snapshots the list, since clicking closes a box and changes OpenForms; & is
        // stripped because a Yes button's text may carry an accelerator mark. First throws if a
        // box has neither button.
        foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToArray())
            box.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == "Yes" || b.Text == "OK").PerformClick();
    }

    // Opens the update window, runs the job in it and answers its message boxes. Returns the window's list lines.
    static string[] RunInWindow(Func<updateForm, Task> job)
    {
        lmg.lm = new LanguageManager();
        Exception error = null;
        using (var form = new updateForm())
        using (var answer = new System.Windows.Forms.Timer { Interval = 100 })
        {
            // A WinForms timer ticks on the UI thread and keeps ticking while a modal box pumps
            // messages, so boxes the job waits on still get answered.
            answer.Tick += AnswerDialogs;
            // The job starts once the window is shown and the loop runs; its exception is held and
            // rethrown after Application.Run returns rather than escaping inside the message loop.
            form.Shown += async (s, e) =>
            {
                answer.Start();
                try { await job(form); }
                catch (Exception ex) { error = ex; }
                // Closing the main form ends Application.Run.
                form.Close();
            };
            Application.Run(form);
            if (error != null)
                throw error;
            // Read after the loop ends but before the using block disposes the window.
            return form.lb_info.Items.Cast<object>().Select(o => o.ToString()).ToArray();
        }
    }

    [Fact]
    public void UpdateResourcesMenuDownloadsListedFilesIntoAppFolder()
    {
        // version.json lists three files: one url with a leading slash, one without, and one
        // destination climbing out of the app folder, which must not be written.
        using (var srv = new Server(
            "api/updates/version.json", Manifest("200", "7", "/f/a.txt", "upd_t/a.txt", "f/b.bin", "upd_t/sub/b.bin", "/f/a.txt", "../upd_outside.txt"),
            "api/updates/version_app.json", Manifest("200", "7"),
            "api/updates/version_res.json", Manifest("200", "7"),
            "f/a.txt", "alpha", "f/b.bin", "beta"))
        {
            string[] result = srv.Run(() =>
            {
                var mgr = new UpdateManager();
                updateForm window = null;
                string[] lines = RunInWindow(f => (window = f).runServerRes(mgr));
                // CompletedCount and the total bar's value travel back as "done/total" text.
                AppDomain.CurrentDomain.SetData("result", lines.Append($"{mgr.CompletedCount}/{window.pb_total.Value}").ToArray());
            });

            Assert.Equal("alpha", File.ReadAllText(InApp("upd_t/a.txt")));
            Assert.Equal("beta", File.ReadAllText(InApp("upd_t/sub/b.bin")));
            Assert.False(File.Exists(InApp("../upd_outside.txt")));
            // The number after language text 850 is 2, the destinations kept out of three listed.
            Assert.Equal(new LanguageManager().get(850) + "2", result[0]);
            Assert.Equal(4, result.Length); // the confirmation, a line per file, the counts
            Assert.Equal("2/2", result[3]);
        }
    }

    [Fact]
    public void LegacyCheckReadsVersionJsonAndDropsOutsideDestinations()
    {
        // version.json (version 1) and version_app.json (version 2) list different files;
        // CheckForUpdatesEx is expected to use only version.json.
        using (var srv = new Server(
            "api/updates/version.json", Manifest("200", "1", "/f/a.txt", "upd_t/a.txt", "/f/a.txt", "../upd_outside.txt"),
            "api/updates/version_app.json", Manifest("200", "2", "/f/a.txt", "upd_t/app.txt"),
            "f/a.txt", "alpha"))
        {
            string[] lines = srv.Run(() =>
            {
                var mgr = new UpdateManager();
                AppDomain.CurrentDomain.SetData("result",
                    RunInWindow(f => mgr.CheckForUpdatesEx(f.lb_info, f.pb_res, f.lb_proNum, f.pb_total, f.lb_pic, f.pic_box)));
            });

            // Here one destination is kept, and this path ends the line with CRLF.
            Assert.Equal(new LanguageManager().get(850) + "1\r\n", lines[0]);
            Assert.Equal("alpha", File.ReadAllText(InApp("upd_t/a.txt")));
            Assert.False(File.Exists(InApp("upd_t/app.txt")));
            Assert.False(File.Exists(InApp("../upd_outside.txt")));
        }
    }

    [Fact]
    public void Code401AnswerMeansNoUpdate()
    {
        // Only version.json exists and its code is "code:401"; both check methods should add just
        // the no-update line, the Ex variant with CRLF, and download nothing.
        using (var srv = new Server(
            "api/updates/version.json", Manifest("code:401", "1", "/f/a.txt", "upd_t/a.txt"),
            "f/a.txt", "alpha"))
        {
            string[] lines = srv.Run(() =>
            {
                var mgr = new UpdateManager();
                AppDomain.CurrentDomain.SetData("result", RunInWindow(async f =>
                {
                    await mgr.CheckForUpdates(f.lb_info, f.pb_res, f.lb_proNum, f.pb_total, f.lb_pic, f.pic_box);
                    await mgr.CheckForUpdatesEx(f.lb_info, f.pb_res, f.lb_proNum, f.pb_total, f.lb_pic, f.pic_box);
                }));
            });

            string noUpdate = new LanguageManager().get(45);
            Assert.Equal(new[] { noUpdate, noUpdate + "\r\n" }, lines);
            Assert.False(File.Exists(InApp("upd_t/a.txt")));
        }
    }

    [Fact]
    public void ForceUpdateWritesProgramFileAndLogLine()
    {
        string pattern = "*_Programme" + ConstStr.appName + ".exe"; // as DownloadForceUpdate names it
        CrossAppDomainDelegate force = () =>
        {
            // Deleting the log first means the wait ends only on this run's line; polling runs up
            // to 200 × 100 ms, 20 seconds, because the line may be written after
            // ForceUpdateApplication returns.
            File.Delete(ConstStr.debugLog);
            new UpdateManager().ForceUpdateApplication();
            for (int i = 0; i < 200 && !(File.Exists(ConstStr.debugLog) && File.ReadAllText(ConstStr.debugLog).EndsWith("\n")); i++)
                Thread.Sleep(100);
        };
        // the versions differ, so HasUpdate is false and the forced download runs
        using (var srv = new Server(
            "api/updates/version.json", Manifest("200", "1"),
            "api/updates/version_app.json", Manifest("200", "2")))
        {
            srv.Run(force);
            // The printed line starts with the status, then the raw URL; the text after "path=" is
            // where the program file is requested.
            string asked = srv.Saw("/downloadProgram?path=");
            string path = asked.Substring(asked.IndexOf("path=") + 5), name = Path.GetFileNameWithoutExtension(path);
            Assert.StartsWith("404 ", asked);
            Assert.Equal($"下载 {name} 失败, 状态码: NotFound\r\n", File.ReadAllText(ConstStr.debugLog));
            Assert.Empty(Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, pattern));

            // Serving that path turns the second run's 404 into a download.
            srv.Put(path, "program bytes");
            srv.Run(force);
            string program = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, pattern).Single();
            Assert.Equal("program bytes", File.ReadAllText(program));
            // BitConverter gives dash-separated uppercase hex such as "0A-FF"; stripping dashes
            // and lowering gives "0aff", the form the log line should carry.
            string md5 = BitConverter.ToString(MD5.Create().ComputeHash(File.ReadAllBytes(program))).Replace("-", "").ToLowerInvariant();
            Assert.Equal($"下载 {name} 完成, MD5: {md5}\r\n", File.ReadAllText(ConstStr.debugLog));
            File.Delete(program);
            File.Delete(ConstStr.debugLog);
        }
    }

    [Fact]
    public void HasUpdateComparesResourceManifestWhenVersionJsonIsMissing()
    {
        // version.json is absent and gets a 404; the res and app manifests both say version 7, and
        // True is expected.
        using (var srv = new Server(
            "api/updates/version_res.json", Manifest("200", "7"),
            "api/updates/version_app.json", Manifest("200", "7")))
        {
            // DoCallBack can't await, so Result blocks this domain's thread until HasUpdate
            // finishes on the pool.
            string[] result = srv.Run(() => AppDomain.CurrentDomain.SetData("result",
                new[] { Task.Run(() => new UpdateManager().HasUpdate()).Result.ToString() }));
            Assert.Equal("True", result[0]);
        }
    }

    [Fact]
    public void Md5FallbackDigestEqualsMd5()
    {
        // ComputeHash is invoked with a null target, so it must be static.
        MethodInfo compute = typeof(UpdateManager).GetNestedType("Md5Fallback", BindingFlags.NonPublic).GetMethod("ComputeHash");
        var random = new Random(6);
        // Up to 55 bytes, MD5's 0x80 marker and 8-byte length fit in one 64-byte block; 56 forces
        // a second, and 63, 64, 65 cross the block size. The fixed seed keeps the data repeatable.
        foreach (int length in new[] { 0, 3, 55, 56, 63, 64, 65, 119, 1000 })
        {
            var data = new byte[length];
            random.NextBytes(data);
            Assert.Equal(MD5.Create().ComputeHash(data), (byte[])compute.Invoke(null, new object[] { data }));
        }
    }
}
