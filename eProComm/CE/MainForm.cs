/*
 * Hosts one MainControl that fills the borderless 640×480 form, and exposes it publicly so other
 * code can reach its screens.
 */
using System.Windows.Forms;

namespace eProComm.CE
{
    public partial class MainForm : Form
    {
        public MainControl mainControl;
        public MainForm()
        {
            InitializeComponent();
            mainControl = new MainControl();
            mainControl.Dock = DockStyle.Fill;
            Controls.Add(mainControl);
            mainControl.Visible = true;
        }
    }
}
