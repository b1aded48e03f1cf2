/*
 * Exercises four separate pieces of the bootloader host. It sends a firmware file through R232 to
 * a SerialLine opened on a temporary path and checks the rows that arrive. It also checks that
 * StatoInternet raises nothing while the default proxy points at an unused local port, asks
 * DriverStatus whether a device install is pending, and checks that ThreadVersion.VersionUsb leads
 * to the version tool's log.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using USBBootloaderHost;
using Xunit;

namespace Tests
{
    public class PartsTests
    {
        [Fact]
        public void R232ProgramsTheFileOverTheSerialLine()
        {
            string port = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string rows = port + ".rows";
            File.Copy(Path.Combine(Ui.Sample, "DOWNLOAD/RPM3_rs232.cyacd"), Path.Combine(Ui.Folder, "r232.cyacd"), true);
            using (new SerialLine(port, Ui.DEVICE + "\nRows=" + rows))
                Assert.True(new R232(port, 9600, "r232.cyacd").SendData());
            // The rows file can still be filling after SendData returns, so the test polls, with a
            // limit of 10, until the file holds the copied firmware.
            Ui.WaitFor(() => Ui.Holds(rows, Path.Combine(Ui.Folder, "r232.cyacd")), 10);
        }

        [Fact]
        public void StatoInternetRaisesNothingWhileOffline()
        {
            // Pointing the default proxy at a free local port leaves requests that use it nowhere
            // to connect, which forces the offline case.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", Ui.FreePort());
            bool raised = false;
            new StatoInternet().StatoInternetEventoRaggiunto += (s, e) => raised = true;
            Thread.Sleep(3000);
            Assert.False(raised);
        }

        [Fact]
        public void NoDeviceInstallIsPending()
        {
            Assert.False(new DriverStatus().IsDeviceInstallInProgress());
        }

        [Fact]
        public void VersionUsbStartsTheVersionTool()
        {
            string log = Path.Combine(Ui.Folder, "Form7VersionRpm.log");
            File.Delete(log);
            ThreadVersion.VersionUsb();
            for (int i = 0; i < 100 && !File.Exists(log); i++)
                Thread.Sleep(100);
            Assert.Contains("Form7VersionRpm started", File.ReadAllText(log));
        }
    }
}
