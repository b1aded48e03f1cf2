using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The program's folder, the repository's stand-ins, and the one UI thread of the test run:
    /// under Mono every WinForms SynchronizationContext posts to the first UI thread, so all forms
    /// live on this one. Its loop starts again after Application.Exit.
    /// </summary>
    static class Ui
    {
        public static readonly string Folder = Path.GetDirectoryName(typeof(Ui).Assembly.Location) + "/";
        public static readonly string Repo = Path.GetFullPath(Path.Combine(Folder, "../../../.."));
        public static readonly string Upgrade = Path.Combine(Folder, "Upgrade");
        public static readonly string Stored = Path.Combine(Upgrade, "aggiornamento.cyacd");
        public static readonly string Sample = Path.Combine(Repo, "stubs/update-server/www");
        static readonly AutoResetEvent ready = new AutoResetEvent(false);
        static Form host;

        static Ui()
        {
            // The program's folder ends with a separator, as the code's paths expect; xunit's
            // application base has none.
            AppDomainSetup setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(AppDomain.CurrentDomain);
            setup.ApplicationBase = Folder;
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", FreePort());
        }

        static Form Host()
        {
            lock (ready)
            {
                if (host == null)
                {
                    Thread thread = new Thread(() =>
                    {
                        while (true)
                        {
                            Form form = new Form { ShowInTaskbar = false, Opacity = 0 };
                            form.Load += (s, e) => ready.Set();
                            host = form;
                            Application.Run(form);
                        }
                    });
                    thread.IsBackground = true;
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                    ready.WaitOne();
                }
                return host;
            }
        }

        /// <summary>Runs f on the UI thread, waiting while the loop starts again after an exit.</summary>
        public static T Run<T>(Func<T> f)
        {
            for (int i = 0; ; i++)
            {
                Form current = Host();
                try
                {
                    return (T)current.Invoke(f);
                }
                catch (InvalidOperationException) when (!current.IsHandleCreated && i < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public static void Run(Action a)
        {
            Run<object>(() =>
            {
                a();
                return null;
            });
        }

        /// <summary>Runs a on the UI thread without waiting, for a step that blocks it.</summary>
        public static void Start(Action a)
        {
            Host().BeginInvoke(a);
        }

        public static void WaitFor(Func<bool> condition, int seconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!Run(condition))
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
                Thread.Sleep(100);
            }
        }

        /// <summary>Waits for the loop that Application.Exit ended to start again.</summary>
        public static void WaitForExit()
        {
            Assert.True(ready.WaitOne(10000));
        }

        /// <summary>
        /// Waits for the message box that shows text, on whichever thread it runs, and closes it;
        /// the UI thread may be busy meanwhile.
        /// </summary>
        public static void CloseMessage(string text, int seconds)
        {
            FieldInfo message = typeof(MessageBox).GetNestedType("MessageBoxForm", BindingFlags.NonPublic).GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            Stopwatch watch = Stopwatch.StartNew();
            Form box = null;
            while (box == null)
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
                Thread.Sleep(100);
                try
                {
                    box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => message.DeclaringType.IsInstanceOfType(f) && (string)message.GetValue(f) == text);
                }
                catch (InvalidOperationException)
                {
                }
            }
            box.BeginInvoke(new Action(box.Close));
        }

        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
        }

        public static void CleanUpgrade()
        {
            if (Directory.Exists(Upgrade))
                Directory.Delete(Upgrade, true);
            Directory.CreateDirectory(Upgrade);
        }

        /// <summary>Plugs the bootloader device stand-in in (null unplugs it); its rows go to rows.</summary>
        public static void Device(string settings, string rows = "device-rows")
        {
            string file = Path.Combine(Folder, "bootloader-device");
            File.Delete(Path.Combine(Folder, rows));
            if (settings == null)
                File.Delete(file);
            else
                File.WriteAllText(file, settings + "\nRows=" + rows + "\n");
        }

        public const string DEVICE = "SiliconId=0A0B0C0D\nSiliconRev=01";

        /// <summary>
        /// Whether the device stand-in wrote exactly the firmware's rows (the serial line's device
        /// writes them from its own process, after the wizard is done).
        /// </summary>
        public static bool Holds(string rows, string firmware)
        {
            return File.Exists(rows) && File.ReadAllLines(rows).SequenceEqual(File.ReadAllLines(firmware).Skip(1));
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static Process Launch(string file, string arguments)
        {
            return Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false });
        }
    }

    /// <summary>The update server stand-in on a folder, reached through the default proxy.</summary>
    sealed class UpdateServer : IDisposable
    {
        readonly Process process;

        public UpdateServer(string folder)
        {
            int port = Ui.FreePort();
            process = Ui.Launch("python3", string.Format("\"{0}\" \"{1}\" {2}", Path.Combine(Ui.Repo, "stubs/update-server/server.py"), folder, port));
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>A copy of the sample folder that a test may change.</summary>
        public static string Copy()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            foreach (string file in Directory.GetFiles(Ui.Sample, "*", SearchOption.AllDirectories))
            {
                string target = folder + file.Substring(Ui.Sample.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return folder;
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", Ui.FreePort());
        }
    }

    /// <summary>The serial line stand-in: socat's pty pair, port at one end, SerialLine.exe at the other.</summary>
    sealed class SerialLine : IDisposable
    {
        readonly Process socat, line;

        public SerialLine(string port, string settings)
        {
            string end = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string settingsFile = end + ".settings";
            File.WriteAllText(settingsFile, settings);
            socat = Ui.Launch("socat", string.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", port, end));
            for (int i = 0; i < 50 && !(File.Exists(port) && File.Exists(end)); i++)
                Thread.Sleep(100);
            line = Ui.Launch("mono", string.Format("\"{0}\" {1} {2}", Path.Combine(Ui.Folder, "SerialLine.exe"), end, settingsFile));
            Thread.Sleep(1000);
        }

        public void Dispose()
        {
            line.Kill();
            socat.Kill();
            socat.WaitForExit();
        }
    }
}
