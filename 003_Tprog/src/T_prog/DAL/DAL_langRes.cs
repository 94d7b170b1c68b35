/*
 * Language text access: a list of items, each pairing an item number with its text, plus a public
 * path and plain and encrypted path variants.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using T_prog.Config;

namespace T_prog.DAL
{
    public class DAL_langRes
    {
        private List<langItem> mItems;
        public string mPath;
        
        private string mPathOriginal;
        
        private string mPathEncrypted;

        /// <summary>
        /// 读取明文语言文件: JSON 数组, 每项 {"item": 编号, "text": 文本}
        /// </summary>
        public DAL_langRes(string path)
        {
            mPath = path;
            mItems = new JavaScriptSerializer().Deserialize<List<langItem>>(File.ReadAllText(path, Encoding.UTF8));
        }

        public string getText(int item)
        {
            return mItems.Find(x => x.item == item)?.text;
        }

    public class langItem
    {
        public int item { get; set; }
        public string text { get; set; }
    };

}
}
