using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DownloadFw;

namespace USBBootloaderHost
{
    public partial class VersionControl : UserControl
    {
        private const string LISTA_FW = "http://www.firmware-server.example/prt/ListaFw.dat";
        private Rpm3 rpm3;

        public VersionControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The program's Upgrade folder, created when it is missing.
        /// </summary>
        private static string Upgrade()
        {
            string upgrade = AppDomain.CurrentDomain.BaseDirectory + "Upgrade";
            Directory.CreateDirectory(upgrade);
            return upgrade;
        }

        public void SetDeviceInfo(Rpm3 rpm3)
        {
            this.rpm3 = rpm3;
            info.Text = string.Join(Environment.NewLine, typeof(Rpm3).GetProperties().Select(p => p.Name + ": " + p.GetValue(rpm3)));
        }

        /// <summary>
        /// Fetches the firmware of UPDATE.ini for the connection in use into the Upgrade folder.
        /// </summary>
        public void DownloadVersionMicroUsb(bool usb)
        {
            bool downloaded;
            try
            {
                Download download = new Download();
                download.SetDownloadPath(Upgrade());
                downloaded = download.DownloadFile(usb ? Download.USB : Download.RS_232);
            }
            catch (Exception)
            {
                downloaded = false;
            }
            firmware.Text = downloaded ? "New firmware downloaded." : "New firmware not available.";
        }

        /// <summary>
        /// The firmware file to program: the given one, else the stored Upgrade\aggiornamento.cyacd,
        /// else the first file of the signed PRT list, downloaded and verified; "" when there is none.
        /// </summary>
        public string DownloadFile(string fileSelezionato)
        {
            string upgrade = Upgrade();
            if (!string.IsNullOrEmpty(fileSelezionato) && File.Exists(fileSelezionato))
                return fileSelezionato;
            string stored = upgrade + @"\aggiornamento.cyacd";
            if (File.Exists(stored))
                return stored;
            try
            {
                Download download = new Download(new Uri(LISTA_FW));
                download.SetDownloadPath(upgrade);
                bool downloaded = download.DownloadFile();
                string file = upgrade + @"\" + download.GetPrtList()[0].LinkUsb.Split('/').Last();
                if (downloaded && File.Exists(file))
                    return file;
            }
            catch (Exception)
            {
            }
            return "";
        }

        /// <summary>
        /// True when the instrument given to SetDeviceInfo answers again on its port.
        /// </summary>
        public bool SerialPortController()
        {
            int status;
            IntPtr datiStrumento;
            LibMctcNet.ConnettiStrumento(rpm3.Com, 9600, "1", "RPM", 1, 1000, 2000, out status, out datiStrumento);
            if (status <= 0)
                return false;
            LibMctcNet.InviaComando("ID", out status, out datiStrumento);
            return status > 0;
        }
    }
}
