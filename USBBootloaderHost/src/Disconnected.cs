/*
 * User control whose single docked label reports that the instrument was disconnected.
 */
using System.Windows.Forms;

namespace USBBootloaderHost
{
    public partial class Disconnected : UserControl
    {
        public Disconnected()
        {
            InitializeComponent();
        }
    }
}
