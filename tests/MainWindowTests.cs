using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Job 4: Program.Main starts the main application and opens its main window (needs a display: xvfb-run).
[Collection("WinForms")]
public class MainWindowTests
{
    [Fact]
    public void MainOpensMainWindowWithUpdateItemsAndCloses()
    {
        string[] items = null;
        string log = null;
        Exception error = null;
        EventHandler idle = null;
        idle = (s, e) =>
        {
            var form = Application.OpenForms.OfType<T_prog.mainForm>().FirstOrDefault(f => f.Visible);
            if (form == null)
            {
                return;
            }
            Application.Idle -= idle;
            var help = form.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Name == "tm_help");
            items = help.DropDownItems.Cast<ToolStripItem>().Select(i => i.Name).ToArray();
            log = form.Controls.Find("rtb_log", false).Single().Text;
            form.Close();
        };
        var thread = new Thread(() =>
        {
            try
            {
                Application.Idle += idle;
                T_prog.Program.Main();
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
        Assert.Equal(new[] { "tm_checkUpdata", "tm_updataRes", "tm_updatasApp" }, items);
        Assert.Contains("UI_COM_INT1: SYS_INIT_OVER", log);
    }
}
