/*
 * Checks VersionControl against the sample firmware tree served by UpdateServer and the stored and
 * Upgrade locations prepared through Ui. The first test walks through DownloadFile's choices. It
 * returns empty when nothing is available, the server's listed file, the stored file once that
 * exists, and an explicit path unchanged. It returns empty again when the served file has been
 * altered, and the wizard then reports corruption. The second test covers the device info label,
 * SerialPortController matching the instrument file's Com entry, and the firmware status label
 * with and without a server.
 */
using System.IO;
using System.Windows.Forms;
using USBBootloaderHost;
using Xunit;

namespace Tests
{
    public class VersionControlTests
    {
        [Fact]
        public void DownloadFileTakesTheGivenTheStoredOrTheVerifiedFirmware()
        {
            VersionControl ver = Ui.Run(() => new VersionControl());
            string listed = Path.Combine(Ui.Sample, "prt/RPM3.cyacd");
            Ui.CleanUpgrade();
            // With the upgrade folder cleaned and no server running, nothing can be fetched, so
            // the result is an empty string.
            Assert.Equal("", ver.DownloadFile(null));
            using (new UpdateServer(Ui.Sample))
                Assert.Equal(File.ReadAllText(listed), File.ReadAllText(ver.DownloadFile(null)));

            File.Copy(Path.Combine(Ui.Sample, "DOWNLOAD/RPM3_usb.cyacd"), Ui.Stored);
            // Once the stored file exists it is preferred over fetching, so its content comes back
            // even with no server running.
            Assert.Equal(File.ReadAllText(Ui.Stored), File.ReadAllText(ver.DownloadFile(null)));
            Assert.Equal(listed, ver.DownloadFile(listed));

            string corrupted = UpdateServer.Copy();
            // Appending an extra record to the served copy makes its content differ from the
            // listed sample, so the download is expected to be refused.
            File.AppendAllText(Path.Combine(corrupted, "prt/RPM3.cyacd"), ":00");
            Directory.Delete(Ui.Upgrade, true);
            using (new UpdateServer(corrupted))
            {
                Assert.Equal("", ver.DownloadFile(null));
                // The wizard stops there and gives ABORT back.
                BootLoaderUsb form = WizardTests.Open(true);
                Ui.Start(() => form.AggiornaFw());
                Ui.CloseMessage("FW corrupted.", 30);
                Ui.WaitFor(() => Ui.Field<Button>(form, "button2").Enabled, 10);
                WizardTests.Close(form);
            }
            // The Upgrade folder deleted above exists again after the refused download and the
            // aborted wizard run.
            Assert.True(Directory.Exists(Ui.Upgrade));
        }

        [Fact]
        public void VersionPageShowsTheInstrumentItsAnswerAndItsFirmware()
        {
            VersionControl ver = Ui.Run(() => new VersionControl());
            Ui.Run(() => ver.SetDeviceInfo(new Rpm3 { Com = "COM7", Marca = "Ralrovik", NumeroSerie = "S-42" }));
            string info = Ui.Run(() => Ui.Field<Label>(ver, "info").Text);
            Assert.Contains("Marca: Ralrovik", info);
            Assert.Contains("NumeroSerie: S-42", info);

            string instrument = Path.Combine(Ui.Folder, "instrument");
            File.WriteAllText(instrument, "Com=COM7\n");
            Assert.True(ver.SerialPortController());
            File.WriteAllText(instrument, "Com=COM8\n");
            // A different Com value in the instrument file must not match the device set earlier
            // with COM7.
            Assert.False(ver.SerialPortController());

            Label firmware = Ui.Field<Label>(ver, "firmware");
            Ui.CleanUpgrade();
            Ui.Run(() => ver.DownloadVersionMicroUsb(true));
            Assert.Equal("New firmware not available.", Ui.Run(() => firmware.Text));
            using (new UpdateServer(Ui.Sample))
            {
                Ui.Run(() => ver.DownloadVersionMicroUsb(true));
                Assert.Equal("New firmware downloaded.", Ui.Run(() => firmware.Text));
                Assert.True(File.Exists(Path.Combine(Ui.Upgrade, "RPM3_usb.cyacd")));
                Ui.Run(() => ver.DownloadVersionMicroUsb(false));
                Assert.True(File.Exists(Path.Combine(Ui.Upgrade, "RPM3_rs232.cyacd")));
            }
        }
    }
}
