/*
 * ECU helpers. EcuUiText holds compiled regular expressions over UI text, and EcuBackgroundService
 * keeps static pool, workspace and preparation state behind one gate. EcuComponentPackage defines
 * a size limit and signature for a package format.
 */
using System;
using System.Data.SQLite;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace T_prog.J2534
{
    public static class EcuUiText
    {
        private static readonly Regex Brands = new Regex("OPEN ADMIN J2534 SIMULATE|OpenADMIN|openADMIN", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// The labels are joined by &lt;BR&gt; into one pattern with no alternation, so it matches
        /// a single contiguous run, not any one label.
        /// </summary>
        private static readonly Regex OriginalHeader = new Regex("Save and retrieve<BR>Vehicle Info<BR>Initial Setup<BR>Perform Adjustments<BR>Perform Component Test<BR>Adaptive Channels Active<BR>Erase Adaptive Memory<BR>Read Trouble Codes<BR>Read Freeze Frame Data<BR>View IPT Data<BR>View Actions<BR>Clear Codes<BR>Power Balance Test<BR>Real Time Data Parameters<BR>Real Time Graphing Parameters<BR>Real Time Data (Quick List)<BR>Snapshot Mode<BR>Program Module<BR>Check PCM status<BR>Check PCM programming failure reason", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    }
    public static class EcuBackgroundService
    {
        private static readonly object gate=new object();
        private static PcmResidentPool pool;
        private static PcmComponentWorkspace components;
        /// <summary>
        /// Read once during type initialization; as static readonly it does not change for the rest
        /// of the process.
        /// </summary>
        private static readonly bool componentMode=EcuComponentPackage.RequestedByEnvironment();
        private static Action<Action> componentTransition;
        private static PcmOriginalUi componentOriginal;
        private static Task preparation;
        private static bool stopping;
        private static int workspace;
        private static bool workspaceEverRequested;
    }
    public static class EcuComponentPackage
    {
        /// <summary>
        /// 64 × 1024 × 1024 = 67,108,864 bytes.
        /// </summary>
        private const int MaximumBytes=64*1024*1024;
        /// <summary>
        /// An eight-byte signature: four ASCII letters followed by four bytes.
        /// </summary>
        private static readonly byte[] Magic={(byte)'O',(byte)'A',(byte)'C',(byte)'P',0,2,0,0};
        /// <summary>
        /// True when the process environment sets ECU_COMPONENT_PACKAGE to 1.
        /// </summary>
        internal static bool RequestedByEnvironment()
        {
            return Environment.GetEnvironmentVariable("ECU_COMPONENT_PACKAGE")=="1";
        }
    }
}
