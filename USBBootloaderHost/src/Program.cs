using System;
using System.Windows.Forms;

namespace USBBootloaderHost
{
    static class Program
    {
        /// <summary>
        /// Starts the wizard in USB mode, or in RS-232 mode with the argument "rs232".
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            BootLoaderUsb bootLoader = new BootLoaderUsb();
            bootLoader.usbVersion = Array.IndexOf(args, "rs232") < 0;
            Application.Run(bootLoader);
        }
    }
}
