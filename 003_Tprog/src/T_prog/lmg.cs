/*
 * Holds the shared LanguageManager in lmg.lm and defines the main window. The constructor builds a
 * menu with three update commands, a read-only log box and a device status label, registers for
 * UI_COM_INT0 and UI_COM_INT1 messages, and creates the UpdateManager. On Load it awaits a
 * resource check through updateForm, marks the check done and sends SYS_INIT_OVER, which
 * UpdateManager turns into its completion callback. Incoming messages are appended to the log box
 * through the captured UI synchronization context.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using T_prog.BLL;
using T_prog.DAL;
using T_prog.USL;
using static prog.DLL.ConstStr;
using prog.DLL;
using prog.DAL;
using System.Drawing;
using static T_prog.BLL.BLL_BoardApp;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;

namespace T_prog
{
    public class lmg
    {
        /// <summary>
        /// Static and not assigned here, so it must be set before any showMessageBox or get call,
        /// including those in UpdateManager.
        /// </summary>
        public static LanguageManager lm;
    }

    public class mainForm : Form
    {
        private SynchronizationContext mSynchronizationContext = null;
        // 延迟显示资源路径（菜单、图片等），避免阻塞 InitializeComponent
        public string resPath;
        public string menusPath;
        public string appsPath;
        public string dataBasePath;
        public string helpsPath;
        public string appName = "L";

        string mainMenuFile = ".menu";
        string mainAdjustGLS = string.Empty;        //指向GLS校准程序apk
        string mainRepairAirbag = string.Empty;     //指向安全气囊数据校正迁移程序apk
        DAL_xml m_mainXml;
        DAL_xml m_subXml;
        public DAL_xml m_modelXml;
        System.Drawing.Point[] m_Funs_btLocation;

        bool m_InitDone = false;
        bool m_isReadSuss = false;
        string m_pswStr = "";
        int m_lastDevSel = 0;

        public prog.DAL.Tooldal.s_appCfgInfo m_appCfg;

        public ui_handle mUi_handle;

        public mainUI_msg mMainUI_Msg;
        UpdateManager mUpdateManager;

        public mainForm()
        {
            InitializeComponent();
            // Captured after InitializeComponent; by then creating the first controls has
            // installed WinForms' UI context on this thread, and mainMsg posts to it.
            mSynchronizationContext = SynchronizationContext.Current;
            // Set once at construction from the connection's isClose result.
            lb_deviceStatus.Text = Tooldal.com.isClose() ? "设备未连接" : "设备已连接";
            initMsg();
            // Built after initMsg; its constructor queues the once-per-process cleanup of update
            // leftovers.
            mUpdateManager = new UpdateManager();
        }

        private void initMsg()
        {
            mMainUI_Msg = new mainUI_msg("mainForm");
            mMainUI_Msg.addMsg(mainUI_msg.MSG_TYPE.UI_COM_INT1);
            mMainUI_Msg.addMsg(mainUI_msg.MSG_TYPE.UI_COM_INT0);
            mMainUI_Msg.onMsg += mainMsg;
        }

        //界面消息记入 rtb_log
        private void mainMsg(mainUI_msg.MSG_TYPE type, int data)
        {
            // UI_COM_INT1 data is shown by its UI_COM_INT name, such as SYS_INIT_OVER; any other
            // type is shown as the raw number.
            string text = type == mainUI_msg.MSG_TYPE.UI_COM_INT1 ? ((mainUI_msg.UI_COM_INT)data).ToString() : data.ToString();
            // Post returns at once, and the append runs later on the captured context, so rtb_log
            // is only touched there.
            mSynchronizationContext.Post(o => rtb_log.AppendText(type + ": " + text + "\r\n"), null);
        }

        private async void mainForm_Load(object sender, EventArgs e)
        {
            // Set before the await, so it is already true while the resource check runs;
            // m_checkUpdataIsDone becomes true only afterwards.
            m_InitDone = true;
            await new updateForm().runServerRes(mUpdateManager);    //启动时先检查资源更新, 完成后再发送 SYS_INIT_OVER
            m_checkUpdataIsDone = true;
            mainUI_msg.sendMsg(mainUI_msg.MSG_TYPE.UI_COM_INT1, (int)mainUI_msg.UI_COM_INT.SYS_INIT_OVER);
        }

        private void tm_checkUpdata_Click(object sender, EventArgs e)
        {
            new updateForm().runCheckUpdates(mUpdateManager);
        }

        private void tm_updataRes_Click(object sender, EventArgs e)
        {
            // Unlike in Load, runServerRes is not awaited here, so the click handler returns while
            // the check is still running.
            new updateForm().runServerRes(mUpdateManager);
        }

        private void tm_updatasApp_Click(object sender, EventArgs e)
        {
            // ForceUpdateApplication is async void, so the handler returns at once and the
            // download goes on in the background.
            mUpdateManager.ForceUpdateApplication();
        }


        public BLL_SYS.connDev m_connDev;//连接设备
        Thread m_ConnThread;

        //子界面
        dataGridEditForm m_dgEditView;
        waveForm mWaveForm;
        keyImmoForm mKeyScanWin;
        keyCreateForm mkeyCreateWin;
        keyInfoForm mkeyInfoWin;
        keyWriteOnForm mWriteOnWin;
        nfc_15639Form mNFC_15693Win;
        nfc_14443aForm mNFC_14443aWin;
        testFunsForm mTestFunsWin;

        langHelpsForm mlangHelpsWin;
        helpsForm mhelps;
        Thread mHelpThread;
        List<Object> mWindows;

        /// <summary>
        /// byte[] arguments go to native code as pointers to the array data, so anything the native
        /// side writes ends up in the caller's arrays.
        /// </summary>
        [DllImport("calculation.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int calcByScript(int fid, byte[] result, byte[] formula, byte[] data, int pos, int valid);

        [DllImport("glsCalc.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ReadGLS(int type, byte[] buf, int size, out int gls, out int unkown);

        [DllImport("glsCalc.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int AdjustGLS(int type, int gls, byte[] inbuf, int size, byte[] outbuf, out int outSize);

        [DllImport("glsCalc.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ReadGLS_ex(int type, byte[] buf, int size, out int gls);

        [DllImport("glsCalc.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int AdjustGLS_ex(int type, int gls, byte[] inbuf, int size, byte[] outbuf);

        /// <summary>
        /// The Win32 values of WM_DEVICECHANGE and its device arrival and removal-complete events.
        /// </summary>
        public const int WM_DEVICE_CHANGE = 0x0219; // WM_DEVICECHANGE message code
        public const int DBT_DEVICEARRIVAL = 0x8000;
        public const int DBT_DEVICE_REMOVE_COMPLETE = 0x8004;
        private static Mutex mutex;

        string[] m_modeStrs;
        public bool isRepairDatas = false;

        #region 频率读取 -- 当前为非阻塞 -- 优化软件等待
        //频率读取线程
        Thread mFreqGetThread;
        //频率读取

        #endregion



        #region 气囊数据迁移算法相关
        [DllImport("airbagCalc.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SelAirRepairALG(int typeID, byte[] inBuff, UInt32 size, byte[] inOutBuff);
        #endregion


        #region 异步读取程序 -- 当前为非阻塞
        #endregion


        /// <summary>
        /// Becomes true only after Load's resource check has finished, just before SYS_INIT_OVER is
        /// sent.
        /// </summary>
        bool m_checkUpdataIsDone = false;
        string m_appBin;
        string m_acmBin;
        string m_dropFilePath;

        public delegate int CallbackDelegate(IntPtr value1, int value2);

        private IContainer components;

        /// <summary>
        /// Creates only the menu, the log box and the status label; the other control fields
        /// declared below are not created here. rtb_log is added first so it docks last: the menu
        /// strip takes the top, the label the bottom, and the Fill box the rest.
        /// Suspend/ResumeLayout groups these changes into one layout pass.
        /// </summary>
        private void InitializeComponent()
        {
            this.menuStrip2 = new MenuStrip();
            this.tm_help = new ToolStripMenuItem();
            this.tm_checkUpdata = new ToolStripMenuItem();
            this.tm_updataRes = new ToolStripMenuItem();
            this.tm_updatasApp = new ToolStripMenuItem();
            this.rtb_log = new RichTextBox();
            this.lb_deviceStatus = new Label();
            this.menuStrip2.SuspendLayout();
            this.SuspendLayout();
            // menuStrip2
            this.menuStrip2.Items.AddRange(new ToolStripItem[] { this.tm_help });
            this.menuStrip2.Name = "menuStrip2";
            // tm_help
            this.tm_help.DropDownItems.AddRange(new ToolStripItem[] { this.tm_checkUpdata, this.tm_updataRes, this.tm_updatasApp });
            this.tm_help.Name = "tm_help";
            this.tm_help.Text = "帮助";
            // tm_checkUpdata
            this.tm_checkUpdata.Name = "tm_checkUpdata";
            this.tm_checkUpdata.Text = "检查更新";
            this.tm_checkUpdata.Click += new EventHandler(this.tm_checkUpdata_Click);
            // tm_updataRes
            this.tm_updataRes.Name = "tm_updataRes";
            this.tm_updataRes.Text = "更新资源";
            this.tm_updataRes.Click += new EventHandler(this.tm_updataRes_Click);
            // tm_updatasApp
            this.tm_updatasApp.Name = "tm_updatasApp";
            this.tm_updatasApp.Text = "更新程序";
            this.tm_updatasApp.Click += new EventHandler(this.tm_updatasApp_Click);
            // rtb_log
            this.rtb_log.Dock = DockStyle.Fill;
            this.rtb_log.Name = "rtb_log";
            this.rtb_log.ReadOnly = true;
            // lb_deviceStatus
            this.lb_deviceStatus.Dock = DockStyle.Bottom;
            this.lb_deviceStatus.Name = "lb_deviceStatus";
            // mainForm
            this.ClientSize = new Size(800, 500);
            this.Controls.Add(this.rtb_log);
            this.Controls.Add(this.lb_deviceStatus);
            this.Controls.Add(this.menuStrip2);
            this.MainMenuStrip = this.menuStrip2;
            this.Name = "mainForm";
            this.Text = ConstStr.appName;
            this.Load += new EventHandler(this.mainForm_Load);
            this.menuStrip2.ResumeLayout(false);
            this.menuStrip2.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private TabControl tb_mainCtrl;

        private TabPage tb_m1;
        private TabPage tb_m2;
        private MenuStrip menuStrip2;
        private ToolStripMenuItem toolStripMenuItem1;
        private ToolStripMenuItem toolStripMenuItem2;
        private ToolStripMenuItem toolStripMenuItem3;
        private ToolStripMenuItem toolStripMenuItem4;
        private ToolStripMenuItem toolStripMenuItem5;
        private ToolStripMenuItem toolStripMenuItem6;
        private ToolStripMenuItem 设置ToolStripMenuItem;
        private ToolStripMenuItem tm_help;
        private Label lb_deviceStatus;



        private ComboBox cbb_model;
        private Label label3;
        private ComboBox cbb_sub;
        private Label label2;
        private Label label1;
        private ComboBox cbb_main;
        private TabPage tb_m3;

        private RichTextBox rtb_log;





        private Label label4;

        private Label label5;

        private ComboBox cbb_area;
        private Button bt_checkBlank;
        private Button bt_erase;
        private Button bt_check;
        private Button bt_write;
        private Button bt_read;
        private Button bt_saveFile;
        private Button bt_openFile;
        private Button bt_newFile;
        private Button bt_clearLog;
        private Button bt_repair;
        private TabPage tb_m4;
        private Panel pn_wave;
        private Panel pn_key;
        private ListBox lb_keyFuns;
        private ToolStripMenuItem tm_help_updata;
        private TabPage tb_m5;
        private Label lb_psw;
        private RichTextBox rtb_psw;

        private Label label6;

        private ToolStripMenuItem tm_help_updataBLE;
        private ToolStripMenuItem tm_help_updataACM;
        private ToolStripMenuItem tm_help_updataACMboot;

        private Panel pn_writeOn;
        private Panel pn_dataGridView;
        private Panel pn_modeSel;
        private Label label7;
        private ComboBox cb_modeSel;
        private Button bt_adjustGLS;

        private ComboBox cb_devSel;

        private Label label8;

        private Panel pn_devSel;
        private ToolStripMenuItem tm_help_updata29A1;
        private ToolStripMenuItem tm_help_enDog;
        private Panel pn_otherFuns;
        private Label label9;
        private Button bt_otherExe;
        private ComboBox cb_otherFun;
        private ToolStripMenuItem tm_checkUpdata;
        private ToolStripMenuItem tm_updatasApp;
        private Button bt_helps;
        private ToolStripMenuItem tm_updataRes;
        private ToolStripMenuItem tm_turnToUdisk;
        private ToolStripMenuItem 语言ToolStripMenuItem;
        private ToolStripMenuItem 英文ToolStripMenuItem;
        private ToolStripMenuItem 中文ToolStripMenuItem;
        private Panel pn_spcFuns;
        private ListBox lb_spcFuns;
    }
}
