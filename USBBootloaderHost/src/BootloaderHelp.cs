/*
 * User control whose single docked label asks for bootloader mode, then NEXT.
 */
using System.Windows.Forms;

namespace USBBootloaderHost
{
    public partial class BootloaderHelp : UserControl
    {
        public BootloaderHelp()
        {
            InitializeComponent();
        }
    }
}
