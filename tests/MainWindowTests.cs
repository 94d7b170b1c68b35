using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.CSharp;
using prog.DLL;
using Xunit;

// Program.Main starts the main application and opens its main window (needs a display: xvfb-run).
// While it starts, the window runs the resource check against the update-server stand-in and then
// sends SYS_INIT_OVER, on which the post-update start launches the updater that the check downloaded.
[Collection("WinForms")]
public class MainWindowTests
{
    // Runs Program.Main on a window thread, answers its dialogs, and once SYS_INIT_OVER is logged returns the
    // help menu's items and the log, then closes the main window.
    static string[] RunMain()
    {
        string[] seen = null;
        Exception error = null;
        EventHandler idle = null;
        idle = (s, e) =>
        {
            var form = Application.OpenForms.OfType<T_prog.mainForm>().FirstOrDefault(f => f.Visible);
            string log = form?.Controls.Find("rtb_log", false).Single().Text;
            if (log == null || !log.Contains("SYS_INIT_OVER"))
            {
                return;
            }
            Application.Idle -= idle;
            var help = form.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Name == "tm_help");
            seen = help.DropDownItems.Cast<ToolStripItem>().Select(i => i.Name).Append(log).ToArray();
            form.Close();
        };
        var thread = new Thread(() =>
        {
            try
            {
                using (var answer = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    answer.Tick += UpdateTests.AnswerDialogs;
                    answer.Start();
                    Application.Idle += idle;
                    T_prog.Program.Main();
                }
            }
            catch (Exception e)
            {
                error = e;
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(thread.Join(60000));
        Assert.Null(error);
        return seen;
    }

    [Fact]
    public void StartChecksResourcesThenLaunchesDownloadedUpdater()
    {
        string[] inApp = { ConstStr.vellevikUpdate_fileName, "version.txt", "updater.mark" };
        using (var srv = new UpdateTests.Server(
            "api/updates/version.json", UpdateTests.Manifest("200", "3", "/f/updater.exe", inApp[0], "/f/version.txt", inApp[1]),
            "api/updates/version_app.json", UpdateTests.Manifest("200", "3"),
            "f/version.txt", "1"))
        {
            // a tiny updater that leaves a mark beside itself when run
            CompilerResults built = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(srv.Root, "f", "updater.exe") },
                "class U { static void Main() { System.IO.File.WriteAllText(System.AppDomain.CurrentDomain.BaseDirectory + \"updater.mark\", \"run\"); } }");
            Assert.Empty(built.Errors);
            try
            {
                string[] seen = srv.Run(() => AppDomain.CurrentDomain.SetData("result", RunMain()));
                Assert.Equal(new[] { "tm_checkUpdata", "tm_updataRes", "tm_updatasApp" }, seen.Take(3));
                Assert.Contains("UI_COM_INT1: SYS_INIT_OVER", seen[3]);
                for (int i = 0; i < 100 && !File.Exists(UpdateTests.InApp(inApp[2])); i++)
                {
                    Thread.Sleep(100);
                }
                Assert.Equal("run", File.ReadAllText(UpdateTests.InApp(inApp[2])));
            }
            finally
            {
                foreach (string file in inApp)
                {
                    File.Delete(UpdateTests.InApp(file));
                }
            }
        }
    }
}
