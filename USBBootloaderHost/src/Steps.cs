/*
 * User control whose single docked label lists the power and cable steps before NEXT.
 */
using System.Windows.Forms;

namespace USBBootloaderHost
{
    public partial class Steps : UserControl
    {
        public Steps()
        {
            InitializeComponent();
        }
    }
}
