/*
 * Holds byte-array resource data blocks and a separate list of integer item counts.
 */
using System.Collections.Generic;

namespace T_prog.DAL
{
    public class DAL_stringRes
    {
        private List<byte[]> mResDatasList;
        private List<int> mItemNumList;
    }
}
