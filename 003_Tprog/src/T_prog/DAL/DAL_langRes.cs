/*
 * Language text access: a list of items, each pairing an item number with its text, plus a public
 * path and plain and encrypted path variants.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;
using T_prog.LOG;
using T_prog.Config;

namespace T_prog.DAL
{
    public class DAL_langRes
    {
        private List<langItem> mItems;
        public string mPath;
        
        private string mPathOriginal;
        
        private string mPathEncrypted;

    public class langItem
    {
        public int item { get; set; }
        public string text { get; set; }
    };

}
}
