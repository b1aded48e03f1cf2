/*
 * Drives the BootLoaderUsb wizard form end to end. Tests open it in USB or RS-232 mode, call
 * AggiornaFw or send clicks and key releases, and then read its header label, page panel, buttons
 * and progress through Ui.Field. Ui.Device sets what the USB device reports, and SerialLine
 * provides the serial line. A successful run must leave the received rows equal to the firmware
 * and the stored file deleted. Failure paths are checked by closing the expected message box and
 * waiting for the wizard either to exit or to re-enable button2.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using USBBootloaderHost;
using Xunit;

namespace Tests
{
    public class WizardTests
    {
        /// <summary>
        /// Ctrl+Alt+Shift together, which the last test combines with D or F.
        /// </summary>
        const Keys SPECIAL = Keys.Control | Keys.Alt | Keys.Shift;

        internal static BootLoaderUsb Open(bool usb)
        {
            return Ui.Run(() =>
            {
                // usbVersion is set in the initializer, before Show, so the form is already in the
                // requested mode when it appears.
                BootLoaderUsb form = new BootLoaderUsb { usbVersion = usb };
                form.Show();
                return form;
            });
        }

        /// <summary>Closes the form; its USB handlers, which the stand-in keeps, stop answering.</summary>
        internal static void Close(BootLoaderUsb form)
        {
            Ui.Run(() =>
            {
                // semaphore is cleared before Close; the refusal test clears it in the same way on
                // forms it does not close.
                form.semaphore = false;
                form.Close();
            });
        }

        static string Header(BootLoaderUsb form)
        {
            return Ui.Run(() => Ui.Field<Label>(form, "label1").Text);
        }

        static Control Page(BootLoaderUsb form)
        {
            // Single fails unless the panel holds exactly one control, so this returns the one
            // page currently shown.
            return Ui.Run(() => Ui.Field<Panel>(form, "panelPage").Controls.Cast<Control>().Single());
        }

        static void Key(BootLoaderUsb form, Keys keys)
        {
            // OnKeyUp is protected, so reflection calls it directly, giving the form a key release
            // without needing focus or a real keyboard.
            typeof(Control).GetMethod("OnKeyUp", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { new KeyEventArgs(keys) });
        }

        static void Completed(BootLoaderUsb form, string firmware, string rows)
        {
            Assert.Equal("Update completed", Header(form));
            Assert.Equal("&Close", Ui.Run(() => Ui.Field<Button>(form, "button2").Text));
            // The progress bar belongs to the Avvertenze page held in field avv and must have
            // reached 100.
            Assert.Equal(100, Ui.Run(() => Ui.Field<Avvertenze>(form, "avv").progressBar1.Value));
            Ui.WaitFor(() => Ui.Holds(rows, firmware), 10);
            // A completed update removes the stored firmware, while the refusal cases below expect
            // it to remain.
            Assert.False(File.Exists(Ui.Stored));
        }

        [Fact]
        public void StartOpensTheStepsPageInEitherMode()
        {
            // An empty argument must give usbVersion true and "rs232" must give false, as the
            // assertion below checks.
            foreach (string mode in new[] { "", "rs232" })
            {
                // Forms already open are recorded so that the new wizard can be singled out with
                // Except.
                BootLoaderUsb[] before = Ui.Run(() => Application.OpenForms.OfType<BootLoaderUsb>().ToArray());
                // The entry point is invoked through Ui.Start rather than Run, and the test then
                // polls for the new form to appear.
                Ui.Start(() => typeof(BootLoaderUsb).Assembly.EntryPoint.Invoke(null, new object[] { new[] { mode } }));
                Ui.WaitFor(() => Application.OpenForms.OfType<BootLoaderUsb>().Except(before).Any(), 10);
                BootLoaderUsb form = Ui.Run(() => Application.OpenForms.OfType<BootLoaderUsb>().Except(before).Single());
                Assert.Equal(mode == "", form.usbVersion);
                Assert.Equal("FW update", Ui.Run(() => form.Text));
                Assert.Equal("Connect the power cable and click \"NEXT\".", Header(form));
                Assert.IsType<Steps>(Page(form));
                Assert.Equal("&ABORT", Ui.Run(() => Ui.Field<Button>(form, "button2").Text));
                Assert.Equal("&NEXT", Ui.Run(() => Ui.Field<Button>(form, "button1").Text));
                Close(form);
            }
            // An assembly that is neither found nor embedded stays not found.
            Assert.Throws<FileNotFoundException>(() => Assembly.Load("USBBootloaderHost.resources, Culture=it"));
        }

        [Fact]
        public void UsbUpdateProgramsThePluggedDevice()
        {
            string firmware = Path.Combine(Ui.Sample, "DOWNLOAD/RPM3_usb.cyacd");
            Ui.CleanUpgrade();
            File.Copy(firmware, Ui.Stored);
            Ui.Device(Ui.DEVICE);
            BootLoaderUsb form = Open(true);
            Ui.Run(() => form.AggiornaFw());
            Completed(form, firmware, Path.Combine(Ui.Folder, "device-rows"));
            Close(form);
        }

        [Fact]
        public void UsbUpdateWaitsForTheDeviceToBePlugged()
        {
            string firmware = Path.Combine(Ui.Sample, "DOWNLOAD/RPM3_usb.cyacd");
            Ui.CleanUpgrade();
            File.Copy(firmware, Ui.Stored);
            // With no device answering, AggiornaFw stops on the UsbConnect page; plugging the
            // device in afterwards lets the update finish by itself within the limit of 60.
            Ui.Device(null);
            BootLoaderUsb form = Open(true);
            Ui.Run(() => form.AggiornaFw());
            Assert.Equal("Plugin the USB cable.", Header(form));
            Assert.IsType<UsbConnect>(Page(form));
            Ui.Device(Ui.DEVICE);
            Ui.WaitFor(() => Ui.Field<Label>(form, "label1").Text == "Update completed", 60);
            Completed(form, firmware, Path.Combine(Ui.Folder, "device-rows"));
            Close(form);
        }

        [Fact]
        public void DevicesThatRefuseKeepTheFile()
        {
            Ui.CleanUpgrade();
            File.Copy(Path.Combine(Ui.Sample, "DOWNLOAD/RPM3_usb.cyacd"), Ui.Stored);
            // The device reports a different Key entry, so the update ends with error 2821, and
            // the stored file must survive.
            Ui.Device(Ui.DEVICE + "\nKey=000000000001");
            BootLoaderUsb form = Open(true);
            Ui.Start(() => form.AggiornaFw());
            Ui.CloseMessage("Error 2821: Wrong S.K.", 30);
            Ui.WaitFor(() => Ui.Field<Button>(form, "button2").Enabled, 10);
            Assert.True(File.Exists(Ui.Stored));
            Assert.NotEqual("Update completed", Header(form));
            Close(form);

            // Different silicon values make the form set deviceRefused; no rows are written, the
            // stored file stays, and a communication message follows before exit.
            Ui.Device("SiliconId=0A0B0C0E\nSiliconRev=01");
            form = Open(true);
            Ui.Run(() => form.AggiornaFw());
            form.semaphore = false;
            Assert.True(form.deviceRefused);
            Assert.True(File.Exists(Ui.Stored));
            Assert.False(File.Exists(Path.Combine(Ui.Folder, "device-rows")));
            Assert.NotEqual("Update completed", Header(form));
            Ui.CloseMessage("Impossibile comunicare con lo strumento RPM-3.", 40);
            Ui.WaitForExit();
        }

        [Fact]
        public void Rs232UpdateProgramsThroughTheSerialLine()
        {
            string firmware = Path.Combine(Ui.Sample, "DOWNLOAD/RPM3_rs232.cyacd");
            // A fresh temporary path keeps rows from other runs out of this check.
            string rows = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Ui.CleanUpgrade();
            File.Copy(firmware, Ui.Stored);
            Ui.Device(null);
            using (new SerialLine(Path.Combine(Environment.CurrentDirectory, "COM11"), Ui.DEVICE + "\nRows=" + rows))
            {
                BootLoaderUsb form = Open(false);
                Ui.Run(() => form.AggiornaFw());
                Completed(form, firmware, rows);
                Close(form);
            }

            // With no line the wizard retries, then gives up and exits.
            File.Copy(firmware, Ui.Stored);
            BootLoaderUsb alone = Open(false);
            Ui.Start(() => alone.AggiornaFw());
            Ui.CloseMessage("Wait finished.\n\nRestart the wizard.", 120);
            Ui.WaitForExit();
            alone.semaphore = false;
        }

        [Fact]
        public void AbortAndEscapeExitAndWriteTheWaitFlags()
        {
            const string KEY = @"Software\Ralrovik\VERIFICARS";
            // Setting flagAttesaInstallazione to 1 beforehand shows that ABORT resets it to 0
            // along with flagAttesa.
            Registry.CurrentUser.CreateSubKey(KEY).SetValue("flagAttesaInstallazione", 1);
            BootLoaderUsb form = Open(true);
            Ui.Start(() => Ui.Field<Button>(form, "button2").PerformClick());
            Ui.WaitForExit();
            Assert.DoesNotContain(form, Ui.Run(() => Application.OpenForms.Cast<Form>().ToArray()));
            Assert.Equal(0, Registry.CurrentUser.OpenSubKey(KEY).GetValue("flagAttesa"));
            Assert.Equal(0, Registry.CurrentUser.OpenSubKey(KEY).GetValue("flagAttesaInstallazione"));

            form = Open(true);
            // With button2 relabelled &Annulla, Escape is expected to exit and write flagAttesa as
            // 2 rather than 0.
            Ui.Run(() => Ui.Field<Button>(form, "button2").Text = "&Annulla");
            Ui.Start(() => Key(form, Keys.Escape));
            Ui.WaitForExit();
            Assert.DoesNotContain(form, Ui.Run(() => Application.OpenForms.Cast<Form>().ToArray()));
            Assert.Equal(2, Registry.CurrentUser.OpenSubKey(KEY).GetValue("flagAttesa"));
            // Removing the whole key tree lets later runs start without the flags.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Ralrovik");
        }

        [Fact]
        public void SpecialKeysToggleTheBugAndWarnWithoutUpgradeFolder()
        {
            BootLoaderUsb form = Open(true);
            PictureBox bug = Ui.Field<PictureBox>(form, "bugPic");
            // Each SPECIAL plus D release toggles bugPic, so two presses return it to hidden.
            Ui.Run(() => Key(form, SPECIAL | Keys.D));
            Assert.True(Ui.Run(() => bug.Visible));
            Ui.Run(() => Key(form, SPECIAL | Keys.D));
            Assert.False(Ui.Run(() => bug.Visible));

            // With the Upgrade folder removed, SPECIAL plus F is expected only to show the warning
            // that Upgrade is missing.
            if (Directory.Exists(Ui.Upgrade))
                Directory.Delete(Ui.Upgrade, true);
            Ui.Start(() => Key(form, SPECIAL | Keys.F));
            Ui.CloseMessage("Spiacente Upgrade non presente.", 10);
            Close(form);
        }
    }
}
