/*
 * Result and payload types for sharing and moving personal databases. Each result pairs a Success
 * flag and a Message with its share or manifest info. The subtree package carries a tree node,
 * string maps of node keys and node files, and a source path.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace T_prog.BLL
{
    public class PersonalDbShareResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public PersonalDbShareInfo Share { get; set; }
    }

    public class PersonalDbSubtreePackage
    {
        public TreeNode RootNode { get; set; }
        public Dictionary<string, string> NodeKeys { get; set; }
        public Dictionary<string, string> NodeFiles { get; set; }
        public string SourcePath { get; set; }
    }

    public class PersonalDbTransferResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public PersonalDbManifestInfo Manifest { get; set; }
    }
}
