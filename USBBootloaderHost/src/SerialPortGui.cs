using System.IO.Ports;
using System.Windows.Forms;

namespace USBBootloaderHost
{
    public partial class SerialPortGui : UserControl
    {
        public SerialPortGui()
        {
            InitializeComponent();
            comboBox1.Items.AddRange(SerialPort.GetPortNames());
        }

        /// <summary>
        /// The COM port the user chose, null while none is chosen.
        /// </summary>
        public string ComSelected()
        {
            return (string)comboBox1.SelectedItem;
        }
    }
}
