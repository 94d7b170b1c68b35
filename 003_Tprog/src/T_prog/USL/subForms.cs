/*
 * Declares eleven Form subclasses with no members, so each behaves as a plain empty Form.
 */
using System.Windows.Forms;

namespace T_prog.USL
{
    //mainForm 的子界面
    public class dataGridEditForm : Form { }
    public class waveForm : Form { }
    public class keyImmoForm : Form { }
    public class keyCreateForm : Form { }
    public class keyInfoForm : Form { }
    public class keyWriteOnForm : Form { }
    public class nfc_15639Form : Form { }
    public class nfc_14443aForm : Form { }
    public class testFunsForm : Form { }
    public class langHelpsForm : Form { }
    public class helpsForm : Form { }
}
