using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DownloadFw;
using LogFile;
using Xunit;

namespace Tests
{
    public class LibraryTests
    {
        const string LIST = "http://www.firmware-server.example/prt/ListaFw.dat";

        /// <summary>
        /// Each call gives a new empty folder under the temp directory, so one test's downloads
        /// never show up in another's.
        /// </summary>
        static string Temp()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        [Fact]
        public void UpdateIniFirmwareIsSavedForEitherPort()
        {
            string path = Temp();
            // The unrelated file checks that downloading into the folder leaves files that were
            // already there in place.
            File.WriteAllText(Path.Combine(path, "notes.txt"), "kept");
            using (new UpdateServer(Ui.Sample))
            {
                Download download = new Download();
                download.SetDownloadPath(path);
                Assert.True(download.DownloadFile(Download.USB));
                Assert.True(File.Exists(Path.Combine(path, "notes.txt")));
                // The saved firmware must match the server's file byte for byte and keep the
                // server file's name.
                Assert.Equal(File.ReadAllText(Path.Combine(Ui.Sample, "DOWNLOAD/RPM3_usb.cyacd")), File.ReadAllText(Path.Combine(path, "RPM3_usb.cyacd")));
                Assert.True(download.DownloadFile(Download.RS_232));
                Assert.Equal(File.ReadAllText(Path.Combine(Ui.Sample, "DOWNLOAD/RPM3_rs232.cyacd")), File.ReadAllText(Path.Combine(path, "RPM3_rs232.cyacd")));
            }
            string usbOnly = UpdateServer.Copy();
            // An UPDATE.ini with only a LinkUSB entry must make the RS-232 download fail.
            File.WriteAllText(Path.Combine(usbOnly, "DOWNLOAD/UPDATE.ini"), "[PRT]\nLinkUSB=http://www.update-server.example/DOWNLOAD/RPM3_usb.cyacd\n");
            using (new UpdateServer(usbOnly))
                Assert.False(new Download().DownloadFile(Download.RS_232));
        }

        [Fact]
        public void SignedListIsVerifiedAndOnlyMatchingFilesAreSaved()
        {
            string path = Temp();
            using (new UpdateServer(Ui.Sample))
            {
                // Given a list address, the signed list on the sample server must yield exactly
                // one entry, and its Fw must be RPM3.
                Download download = new Download(new Uri(LIST));
                Assert.Equal("RPM3", download.GetPrtList().Single().Fw);
                download.SetDownloadPath(path);
                Assert.True(download.DownloadFile());
                Assert.Equal(File.ReadAllText(Path.Combine(Ui.Sample, "prt/RPM3.cyacd")), File.ReadAllText(Path.Combine(path, "RPM3.cyacd")));
                // A download path that does not exist must make DownloadFile report failure.
                download.SetDownloadPath(Path.Combine(path, "missing"));
                Assert.False(download.DownloadFile());
            }

            string wrongSign = UpdateServer.Copy();
            // A sign.dat that does not match the list must leave the list empty. A Download built
            // without a list address must still succeed.
            File.WriteAllText(Path.Combine(wrongSign, "prt/sign.dat"), "1234ABCD");
            using (new UpdateServer(wrongSign))
            {
                Assert.Empty(new Download(new Uri(LIST)).GetPrtList());
                Assert.True(new Download().DownloadFile());
            }

            string corrupted = UpdateServer.Copy();
            // The stray row corrupts the firmware. DownloadFile's result is not checked; the test
            // only requires that nothing is saved.
            File.AppendAllText(Path.Combine(corrupted, "prt/RPM3.cyacd"), ":00");
            path = Temp();
            using (new UpdateServer(corrupted))
            {
                Download download = new Download(new Uri(LIST));
                download.SetDownloadPath(path);
                download.DownloadFile();
            }
            Assert.Empty(Directory.GetFiles(path));
        }

        [Fact]
        public void LogFileWritesReadsErasesAndWritesTheQueueLater()
        {
            LogFile.LogFile logFile = new LogFile.LogFile(Guid.NewGuid().ToString(), "test", "log", 1);
            // On a new file the first write is expected to return false and the second true, so
            // the order of these two calls matters.
            Assert.False(logFile.WriteLogFile("first"));
            Assert.True(logFile.WriteLogFile("second"));
            // ReadLog must give a list in which one entry is exactly " :" followed by the message.
            Assert.Contains(" :second", (List<string>)logFile.ReadLog());

            Log log = new Log("ID");
            log.SetSection("USB");
            log.SetMessage("queued", Log.WARNING);
            logFile.AddLog(log);
            // AddLog only queues the log. The entry must be absent right after the call and
            // present after three seconds, so this sleep sets the test's tolerance.
            Assert.DoesNotContain(" :" + log.GetLog(), (List<string>)logFile.ReadLog());
            Thread.Sleep(3000);
            Assert.Contains(" :" + log.GetLog(), (List<string>)logFile.ReadLog());

            Assert.True(logFile.EraseFile());
            // After EraseFile, ReadLog gives null, not an empty list.
            Assert.Null(logFile.ReadLog());
        }

        [Fact]
        public void LogLabelsItsMessage()
        {
            Log log = new Log();
            // A Log made without an id is named LOG_ followed by GetToDay's date in ddMMyyyy form.
            Assert.Equal("LOG_" + log.GetToDay().ToString("ddMMyyyy"), log.GetId());
            log.SetMessage("m", Log.INFO);
            Assert.Equal("m [INFO]", log.GetMessage());
            log.SetMessage("m", Log.WARNING);
            Assert.Equal("m [WARNING]", log.GetMessage());
            log.SetSection("USB");
            // A level other than INFO or WARNING, 7 here, is labelled ERRORE. With a section set,
            // GetLog puts the timestamp and the bracketed section before the message.
            log.SetMessage("m", 7);
            Assert.Equal(log.GetToDay().ToString("(dd/MM/yy HH:mm:ss)") + " [USB]: m [ERRORE]", log.GetLog());
        }

        [Fact]
        public void BothRc4EncryptAndDecrypt()
        {
            char[] key = "Key".ToCharArray(), text = "Plaintext".ToCharArray();
            char[] cipher = new Ralrovik.Rc4().CriptaDecripta(text, key);
            // The expected characters fix the output for this key and text. Running the cipher
            // back through with the same key must restore the text.
            Assert.Equal(new[] { 0xBB, 0xF3, 0x16, 0xE8, 0xD9, 0x40, 0xAF, 0x0A, 0xD3 }, cipher.Select(c => (int)c));
            Assert.Equal(text, new Ralrovik.Rc4().CriptaDecripta(cipher, key));
            // The two Rc4 classes must produce the same cipher and the same decryption.
            Assert.Equal(cipher, new USBBootloaderHost.Rc4().CriptaDecripta(text, key));
            Assert.Equal(text, new USBBootloaderHost.Rc4().CriptaDecripta(cipher, key));
        }
    }
}
