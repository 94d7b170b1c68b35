/*
 * Help data access: a list of help items plus a path and its plain and encrypted variants. Each
 * item holds an item number, column selections and numbers, column names, texts and a location.
 */
using System.Collections.Generic;
using T_prog.Config;

namespace T_prog.DAL
{
    public class DAL_helps
    {
        private List<helpsItems> mItems;
        private string mPath;

        private string mPathOriginal;

        private string mPathEncrypted;

    public class helpsItems
        {
            public int item { get; set; }
            public int[] selCol { get; set; }
            public int[] colNum { get; set; }
            public string[] col { get; set; }
            public string[] text { get; set; }
            public int locate { get; set; }
        };

    }
}
