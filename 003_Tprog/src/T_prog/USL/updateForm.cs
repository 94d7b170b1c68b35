/*
 * Builds a fixed 480 by 340 window of six controls and passes them to an UpdateManager, either for
 * an update check or for a server resource check. Each run method shows the window, then returns
 * the manager's task unawaited, so the caller decides how to wait for it.
 */
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace T_prog.USL
{
    /// <summary>
    /// 更新窗口: 放置 UpdateManager 升级过程所用的六个控件
    /// </summary>
    public class updateForm : Form
    {
        /// <summary>
        /// Positions are fixed pixels: pb_res and lb_proNum share the row at y 220, and lb_pic and
        /// pic_box share the row at y 280.
        /// </summary>
        public readonly ListBox lb_info = new ListBox { Location = new Point(10, 10), Size = new Size(460, 200) };
        public readonly ProgressBar pb_res = new ProgressBar { Location = new Point(10, 220), Size = new Size(380, 20) };
        public readonly Label lb_proNum = new Label { Location = new Point(400, 220), Size = new Size(70, 20) };
        public readonly ProgressBarEx pb_total = new ProgressBarEx { Location = new Point(10, 250), Size = new Size(460, 20) };
        public readonly Label lb_pic = new Label { Location = new Point(10, 280), Size = new Size(380, 20) };
        public readonly PictureBox pic_box = new PictureBox { Location = new Point(400, 280), Size = new Size(70, 50) };

        public updateForm()
        {
            Text = "更新";
            ClientSize = new Size(480, 340);
            // Field initializers run before this constructor body, so every control exists when
            // AddRange adds it.
            Controls.AddRange(new Control[] { lb_info, pb_res, lb_proNum, pb_total, lb_pic, pic_box });
        }

        //菜单 检查更新
        public Task runCheckUpdates(UpdateManager updater)
        {
            // Show is modeless and returns at once, so the update starts while the window stays on
            // screen.
            Show();
            return updater.CheckForUpdates(lb_info, pb_res, lb_proNum, pb_total, lb_pic, pic_box);
        }

        //菜单 更新资源
        public Task runServerRes(UpdateManager updater)
        {
            Show();
            return updater.CheckServerRes(lb_info, pb_res, lb_proNum, pb_total, lb_pic, pic_box);
        }
    }
}
