/*
 * A ProgressBar subclass that adds no members of its own.
 */
using System.Windows.Forms;

namespace T_prog.USL
{
    public class ProgressBarEx : ProgressBar
    {
    }
}
