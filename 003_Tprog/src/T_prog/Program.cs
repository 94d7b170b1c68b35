using System;
using System.Windows.Forms;
using prog.DAL;
using T_prog.BLL;
using T_prog.USL;

namespace T_prog
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点
        /// </summary>
        [STAThread]
        internal static void Main()
        {
            Tooldal.com = new DeviceStandIn();     //设备连接: 本机无 USB 设备, 用 stubs/device 的替身
            Toolbll.sys = new BLL_SYS();
            lmg.lm = new LanguageManager();
            new PassThruHost().Start();            //J2534 服务在后台任务中运行
            Application.EnableVisualStyles();
            Application.Run(new mainForm());
        }
    }
}
