/*
 * Progress page whose public bar and labels the updater sets directly while programming.
 */
using System.Windows.Forms;

namespace USBBootloaderHost
{
    public partial class Avvertenze : UserControl
    {
        public Avvertenze()
        {
            InitializeComponent();
        }
    }
}
