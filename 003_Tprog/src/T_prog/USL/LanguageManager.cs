using System;
using System.IO;
using System.Windows.Forms;
using prog.DLL;
using T_prog.DAL;

namespace T_prog.USL
{
    /// <summary>
    /// 界面文字: 取自随程序发布的明文语言文件 lang/zh.json
    /// </summary>
    public class LanguageManager
    {
        private readonly DAL_langRes mLangRes;

        public LanguageManager()
        {
            mLangRes = new DAL_langRes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lang", "zh.json"));
        }

        public string get(int id)
        {
            return mLangRes.getText(id) ?? "";
        }

        /// <summary>
        /// 显示 get(id) 后接 arg; 文字是问句 (含 ?) 时以 是/否 询问, 否则只有 确定
        /// </summary>
        public DialogResult showMessageBox(int id, object arg)
        {
            string text = get(id) + arg;
            bool ask = text.IndexOf('?') >= 0 || text.IndexOf('？') >= 0;
            return MessageBox.Show(text, ConstStr.appName, ask ? MessageBoxButtons.YesNo : MessageBoxButtons.OK);
        }
    }
}
