using System.Windows.Forms;

namespace USBBootloaderHost
{
    public partial class UsbConnect : UserControl
    {
        public UsbConnect()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The cable the page asks for: the USB cable when true, the RS 232 cable when false.
        /// </summary>
        public bool usbConnection
        {
            get { return connection; }
            set
            {
                connection = value;
                label1.Text = string.Format("Connect the {0} cable to the instrument.", value ? "USB" : "RS 232");
            }
        }
        private bool connection = true;
    }
}
