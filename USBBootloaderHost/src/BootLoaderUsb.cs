/*
 * Runs a firmware-update wizard for an instrument. AggiornaFw reads the wizard state in
 * statusSystem on each NEXT click and picks what to show or do next. Firmware goes over one of two
 * transports: with usbVersion true it is written to a HID bootloader device found by VID and PID,
 * otherwise over the serial port. loader (HID) and the RS-232 branch of UpdateRpm both pass
 * OpenConnection, CloseConnection, ReadData and WriteData as callbacks to a bootloader library,
 * and each callback checks usbVersion itself. HID attach and removal events, the background worker
 * and short tasks share flags such as semaphore, deviceRefused, waitReebot and numberProg with the
 * UI thread, and row progress reaches the Avvertenze page through ProgressUpdate.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using USBBootloaderHost.Load_Bootloader;
using USBBootloaderHost.Properties;
using static System.Windows.Forms.Cursors;
using CyUSB;
using LogFile;

namespace USBBootloaderHost
{
    public partial class BootLoaderUsb : Form
    {
        #region Declaration

        /// <summary>
        /// Status codes returned by the HID branches of OpenConnection, ReadData and WriteData. The
        /// serial branches of those callbacks return 0 or 0x2000 instead.
        /// </summary>
        internal const int ERR_SUCCESS = 0x00;
        /* required by API calls */
        internal const int ERR_OPEN = 0x01;
        /* open failure */
        internal const int ERR_CLOSE = 0x02;
        /* close failure */
        internal const int ERR_READ = 0x03;
        /* read failure */
        internal const int ERR_WRITE = 0x04;


        /// <summary>
        /// Values of statusSystem. AggiornaFw chooses its branch from them, and the HID attach and
        /// removal handlers act only in IDLE and UPDATE.
        /// </summary>
        private const ushort IDLE = 0;
        private R232 r232 = null;
        /// <summary>
        /// Wizard state. It is -1 until the first AggiornaFw call, which turns any negative value
        /// into UPDATE.
        /// </summary>
        private int statusSystem = -1;
        /// <summary>
        /// Counts 5 s periods of serial failure, and also gates the panel rebuild, the
        /// LibMctcNet.destroy call and the serial retries in UpdateRpm.
        /// </summary>
        private int numberProg = 0;
        /// <summary>
        /// Set by LoopStates when SerialPortController reports a device, which ends LoopStates'
        /// polling loop.
        /// </summary>
        private const ushort ID = 1;
        private const ushort VERSION = 2;
        private const ushort UPDATE = 3;
        private const ushort END = 4;
        /// <summary>
        /// LoopStates keeps polling while the state is IDLE, END or this value.
        /// </summary>
        private const ushort END_WINDOWS7 = 5;
        /// <summary>
        /// Chosen when the firmware file already exists in serial mode. From MANUAL, the next click
        /// shows the COM port picker.
        /// </summary>
        private const ushort MANUAL = 6;


        /// <summary>
        /// Identity of the instrument, filled by SerialPortController or SearchPort. Null means no
        /// instrument has answered, and both AggiornaFw and UpdateRpm branch on it.
        /// </summary>
        private Rpm3 rpm3 = null;
        /// <summary>
        /// Pages are created once through ?? and then reused. clearPanel only removes them, so the
        /// same instance can be added again later.
        /// </summary>
        private UsbConnect usb = null;
        private BootloaderHelp bootLd = null;
        private SerialPortGui Spgui = null;
        /// <summary>
        /// Path handed to the bootloader programmer. UpdateRpm copies it from FileName just before
        /// programming.
        /// </summary>
        public string Chosen_File_Cyacd = "";
        /// <summary>
        /// Default firmware path under Upgrade. UpdateRpm replaces it with whatever DownloadFile
        /// returns, and whether the file exists decides between the manual serial path and the
        /// search path.
        /// </summary>
        private string FileName = AppDomain.CurrentDomain.BaseDirectory + @"Upgrade\aggiornamento.cyacd";


        #region VARIABLE
        public string ComPort = null;

        public Load load;
        /// <summary>
        /// loader throws "File not found" when this is false.
        /// </summary>
        public bool Cyacd_found = true;
        /// <summary>
        /// Result of the last StatusDevice call: true when the HID bootloader device is in the
        /// current device list.
        /// </summary>
        public bool statusRpm = false;
        public bool verUi = false;
        /// <summary>
        /// Set by loader on a device error. While it stays true, CountDownRpm keeps counting and
        /// UpdateRpm skips its completion steps. A HID attach during UPDATE clears it again.
        /// </summary>
        public bool deviceRefused = false;
        /// <summary>
        /// While true, the HID attach and removal handlers neither start an update nor show the
        /// cable page.
        /// </summary>
        public bool waitReebot = true;
        /// <summary>
        /// Set once UpdateRpm starts programming. After that, a failed serial check in UpdateRpm
        /// shows the cable page instead of resetting the wizard to IDLE.
        /// </summary>
        public bool bootloaderStatus = false;
        /// <summary>
        /// Cleared for 10 s by SemaphoreManager. During that time both HID event handlers return
        /// without doing anything.
        /// </summary>
        public bool semaphore = true;
        /// <summary>
        /// Cleared on each serial programming failure and set again when a retry starts.
        /// </summary>
        public bool serialAttemptRunning = true;
        /// <summary>
        /// Toggled with Ctrl+Alt+Shift+D. When true, the discovery and connection code shows extra
        /// message boxes.
        /// </summary>
        public bool debugMode = false;
        /// <summary>
        /// Cleared by AggiornaFw's fallback path. EndStatus then shows "Update completed." without
        /// its retry count.
        /// </summary>
        public bool showVersion = true;
        /// <summary>
        /// Set once the user reaches the COM port picker. UpdateRpm then skips the VersionControl
        /// serial check and the LibMctcNet.destroy call.
        /// </summary>
        public bool manualCom = false;
       
        private double progressBarProgress = 0;
        private double progressBarStepSize = 1;
        /// <summary>
        /// Callbacks and transfer size for the HID programmer, filled in loader before each run.
        /// </summary>
        private Bootloader_Utils.CyBtldr_CommunicationsData comm_data;
        /// <summary>
        /// Hex text that loader parses into the key bytes passed to the programmer.
        /// </summary>
        private string secur = "406A2345333F";

        /// <summary>
        /// Countdown budget in ms for CountDownRpm. loader sets it to 30000, and the driver-wait
        /// loops set it to 0.
        /// </summary>
        private int timeOut = 0;
        /// <summary>
        /// Seconds between the last two ProgressUpdate calls. tempo holds the tick count of the
        /// previous call.
        /// </summary>
        private double interval = 0;
        private double tempo = 0;
        /// <summary>
        /// Shared by ProgressUpdate, which counts reported rows, and EndStatus, which counts
        /// attempts. UpdateRpm sets it to 0 right before calling EndStatus.
        /// </summary>
        private int count = 0;
        private Disconnected dis = null;
        private Steps step = null;
        /// <summary>
        /// Last remaining-time estimate computed by ProgressUpdate, in minutes or seconds depending
        /// on its size.
        /// </summary>
        private double tmpSec = 0;
        /// <summary>
        /// Row count of the .cyacd file minus one, used for the progress step and the time
        /// estimate.
        /// </summary>
        private int lines = 0;
        /// <summary>
        /// HID device list that GetHidDevice searches. StatusDevice replaces it with a fresh list.
        /// </summary>
        public USBDeviceList usbHIDDevices;
        /// <summary>
        /// Set by GetHidDevice on each lookup and cleared by CloseConnection.
        /// </summary>
        public CyHidDevice BootloaderHIDDevice;
        /// <summary>
        /// Vendor and product IDs GetHidDevice uses to index usbHIDDevices.
        /// </summary>
        private int VID = 0x04B4;
        private int PID = 0xB71D;

        /// <summary>
        /// Version page. UpdateRpm also calls its SerialPortController to check the link before
        /// programming.
        /// </summary>
        public VersionControl ver;
        /// <summary>
        /// Selects the transport in every connection callback and picks the cable name in several
        /// labels.
        /// </summary>
        public bool usbVersion = true;

        // Database comandi Bootloader con RS-232
        private UARTBootloaderHost.Bootload_Utils_Rs_232.CyBtldr_CommunicationsData comm_data_rs_232;
        //comportamento porta rs-232
        private bool ConnectionStatus = false;
        /// <summary>
        /// Progress page with progressBar1, label2 (percent) and label3 (time), which
        /// ProgressUpdate and the completion loops update.
        /// </summary>
        private Avvertenze avv = null;

        #endregion VARIABLE

        #endregion Declaration

        #region Constructor
        /// <summary>
        /// Sets up the form with statusSystem at -1, registers the HID attach and removal handlers,
        /// and shows the Steps page for the first NEXT click.
        /// </summary>
        public BootLoaderUsb()
        {
            // Must run first, since every control used below, such as panelPage and label1, is
            // created there.
            InitializeComponent();
            // Assemblies that fail normal loading are taken from the manifest resources. A
            // resource matches when its name ends with "<simple name>.dll"; with none, the
            // assembly stays not found.
            AppDomain.CurrentDomain.AssemblyResolve += (object sender, ResolveEventArgs args) =>
            {
                string dllName = new AssemblyName(args.Name).Name + ".dll";
                var resources = GetType().Assembly.GetManifestResourceNames();
                var res = Array.Find(resources, element => element.EndsWith(dllName));
                if (res == null)
                    return null;
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(res))
                {
                    Byte[] assemblyData = new Byte[stream.Length];
                    stream.Read(assemblyData, 0, assemblyData.Length);
                    return Assembly.Load(assemblyData);
                }
            };
            // KeyPreview is set on the form, so these keys reach SpecialKeys even when a button
            // has focus.
            KeyUp += SpecialKeys;
            load = new Load();
            timeOut = 0;
            deviceRefused = false;
            waitReebot = true;
            Cursor.Current = WaitCursor;
            //Init status...

            rpm3 = null;
            dis = null;
            interval = 0;
            count = 0;
            tmpSec = 0;
            Cyacd_found = true;
            secur = "406A2345333F";
            statusSystem = -1;
            // Attach and removal events of this list drive the wizard once an update is running.
            usbHIDDevices = new USBDeviceList(CyConst.DEVICES_HID);
            usbHIDDevices.DeviceAttached += USBHIDDevices_DeviceCheckerConnect;
            usbHIDDevices.DeviceRemoved += USBHIDDevices_DeviceCheckerDisconnect;
            r232 = new R232();

            // The panel is emptied before the Steps page is docked so it fills panelPage alone.
            clearPanel();
            step = step ?? new Steps();
            try
            {
                panelPage.Controls.Add(step);
                step.Dock = DockStyle.Fill;
            }
            catch(Exception e)
            {
                // A failure to show the first page is logged with its stack trace, and then the
                // application exits.
                LogFile.LogFile logFile = new LogFile.LogFile("Log", "LogBl", "log", 1);
                logFile.WriteLogFile(e.Message);
                logFile.WriteLogFile(e.StackTrace);
                CloseMe();
            }
            label1.Text = "Connect the power cable and click \"NEXT\".";
            Cursor.Current = Default;
           
        }
        #endregion Constructor
        /// <summary>
        /// Escape closes the wizard. Ctrl+Alt+Shift+D toggles debug mode and its icon, and
        /// Ctrl+Alt+Shift+F opens the Upgrade folder or warns that it is missing.
        /// </summary>
        private void SpecialKeys(object sender, KeyEventArgs e)
        {
            if (e.KeyCode.Equals(Keys.Escape))
            {
                CloseMe();
                return;
            }
            if (e.Alt && e.Control && e.Shift)
            {
                if (e.KeyCode.Equals(Keys.D))
                {
                    debugMode = !debugMode;
                    bugPic.Visible = debugMode;
                }
            }
            if (e.Alt && e.Control && e.Shift)
            {
                if (e.KeyCode.Equals(Keys.F))
                {
                    var dir = AppDomain.CurrentDomain.BaseDirectory + @"Upgrade";
                    if (Directory.Exists(dir))
                    {
                        Process.Start(dir);
                    }
                    else
                    {
                        MessageBox.Show("Spiacente Upgrade non presente.", "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// Records the end of the run through EndProcess, then exits the application. Any exception
        /// from EndProcess is swallowed, so the exit always happens.
        /// </summary>
        private void CloseMe()
        {
            try
            {
                EndProcess attivazione = new EndProcess();
                // The caption of the cancel button decides between the abort flag and a normal
                // end.
                if (button2.Text.ToLower().Contains("annulla"))
                {
                    attivazione.FlagAttivazioneAbort();
                }
                else
                {
                    attivazione.FlagAttivazione(false);
                }
            }
            catch (Exception)
            {
            }
            Application.Exit();
        }

        #region USB Checker
        /// <summary>
        /// When a device goes away during an active update, shows the cable page so the user plugs
        /// the instrument back in. Events are ignored while semaphore is false.
        /// </summary>
        private void USBHIDDevices_DeviceCheckerDisconnect(object sender, EventArgs e)
        {
            if(!semaphore)
            {
                return;
            }
            if (statusSystem.Equals(UPDATE) && !waitReebot)
            {
                label1.Text = String.Format("Plugin the {0} cable.", usbVersion ? "USB" : "RS 232");
                usb = usb ?? new UsbConnect();
                usb.usbConnection = usbVersion;
                clearPanel();
                usb.Dock = DockStyle.Fill;
                panelPage.Controls.Add(usb);
            }
        }
        #region COUNTDOWN TIMER
        /// <summary>
        /// Starts a task that checks deviceRefused once a second and subtracts 1000 from timeOut
        /// each time. If deviceRefused is cleared first, the loop breaks with time left and nothing
        /// happens. Otherwise, after 30 checks starting from loader's 30000 ms, timeOut reaches 0
        /// and the wizard closes with a message.
        /// </summary>
        private void CountDownRpm()
        {
            Task t = new Task(() =>{
                do
                {
                    Thread.Sleep(1000);
                    if (!deviceRefused)
                        break;
                    timeOut -= 1000;
                } while (timeOut > 0);
                // This check tells a countdown that ran out apart from one ended early by a
                // reconnect.
                if (timeOut <= 0)
                {
                    MessageBox.Show("Impossibile comunicare con lo strumento RPM-3.");
                    CloseMe();
                }
            });
                t.Start();
        }
        #endregion
        #endregion USB Checker

        #region Clear Panel
        //Method Utile
        private void clearPanel()
        {
            // ToList takes a copy so controls can be removed while iterating. The controls are not
            // disposed, so the cached pages stay usable.
            foreach (Control c in panelPage.Controls.OfType<Control>().ToList())
                panelPage.Controls.Remove(c);
        }
        #endregion Clear Panel

        /// <summary>
        /// In IDLE, a newly attached HID bootloader device moves the wizard to UPDATE. During
        /// UPDATE, once reboot waiting is off, the attach clears deviceRefused, which also ends a
        /// running CountDownRpm without closing, and calls UpdateRpm again.
        /// </summary>
        void USBHIDDevices_DeviceCheckerConnect(object sender, EventArgs e)
        {
            if (!semaphore)
            {
                return;
            }
            if (statusSystem.Equals(IDLE))
            {
                StatusDevice();
                if (statusRpm)
                {
                    statusSystem = UPDATE;
                    waitReebot = false;
                    button1.Visible = false;
                    label1.Text = "Aggiornamento in corso";
                }
            }
            if (statusSystem.Equals(UPDATE) && !waitReebot)
            {
                deviceRefused = false;
                UpdateRpm();
            }
        }

        private void button2_Click(object sender, EventArgs e)
        {
            CloseMe();
        }
        private void button1_Click(object sender, EventArgs e)
        {
            AggiornaFw();
        }
        /// <summary>
        /// Advances the wizard by one step per call, based on statusSystem. IDLE searches for the
        /// instrument and shows the version page or starts a serial update. MANUAL shows the port
        /// picker. VERSION, UPDATE and the remaining states run the update with the optional chosen
        /// file.
        /// </summary>
        public void AggiornaFw(string fileSelezionato = null)
        {
            Cursor.Current = WaitCursor;
            // A negative state becomes UPDATE here, before the branches below are tested.
            if (statusSystem < 0)
            {
                statusSystem = UPDATE;
            }

            if (statusSystem.Equals(IDLE))
            {
                clearPanel();
                label1.Text = "Searching for the device ...";
                button1.Enabled = false;
                try
                {
                    // In serial mode with a firmware file already present the search is skipped,
                    // so rpm3 stays as it was and the update may start directly below.
                    if (!File.Exists(FileName) || usbVersion)
                    {
                        LoopStates();
                    }
                    if (rpm3 != null)
                    {
                        Cursor.Current = WaitCursor;

                        label1.Text = "Version";
                        //Compare Version Firmware whit Server
                        VersionDevice();
                        Cursor.Current = Default;
                    }
                    else
                    {
                        if (!usbVersion && File.Exists(FileName))
                        {
                            button1.Visible = false;
                            label1.Text = "Update in progress...";
                            statusSystem = UPDATE;
                            UpdateRpm();
                        }
                    }

                }
                catch (Exception e)
                {
                    // LoopStates throws "Particle analyzer not found." after its polling budget,
                    // and that message lands here. The first file in Upgrade is then moved to
                    // FileName, the help page is shown, and the state becomes VERSION so the next
                    // click runs the update.
                    if (e.Message.ToLower().Contains("not found"))
                    {
                        clearPanel();
                        #region Copy FW
                        string[] dirs;
                        try
                        {
                            // A missing or unreadable Upgrade folder is rethrown as
                            // ArgumentNullException, which leaves AggiornaFw.
                            dirs = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory + @"Upgrade");
                        }
                        catch (Exception)
                        {
                            throw new ArgumentNullException("Upgrade directory not found");
                        }
                        if (dirs.Length != 0)
                        {
                            try
                            {
                                // File.Copy does not overwrite. If FileName already exists, the
                                // copy throws, the error is swallowed, and the source file stays
                                // in place.
                                File.Copy(dirs[0], FileName);
                                File.Delete(dirs[0]);
                            }
                            catch (Exception)
                            {
                                
                            }
                        }
                        else
                        {
                            // An empty Upgrade folder throws out of AggiornaFw, since this is
                            // inside the catch block.
                            throw new FileNotFoundException("FW not found.");
                        }
                        #endregion
                        bootLd = bootLd ?? new BootloaderHelp();
                        button1.Enabled = true;
                        bootLd.Dock = DockStyle.Fill;
                        panelPage.Controls.Add(bootLd);
                        waitReebot = false;
                        StatusDevice();
                        statusSystem = VERSION;
                        // With showVersion false, EndStatus later shows "Update completed."
                        // without retrying.
                        showVersion = false;
                        // Blocks the calling thread for 10 s before NEXT is enabled again.
                        Thread.Sleep(10000);
                        button1.Enabled = true;
                    }
                    else
                    {
                        // Any other search failure only shows the bootloader help page and leaves
                        // the state at IDLE.
                        clearPanel();
                        bootLd = bootLd ?? new BootloaderHelp();
                        button1.Enabled = true;
                        bootLd.Dock = DockStyle.Fill;
                        panelPage.Controls.Add(bootLd);
                    }
                }
            }
            else if (statusSystem < 0)
            {
                label1.Text = String.Format("Plugin the {0} cable and click \"NEXT\".", usbVersion ? "USB" : "RS 232");
                usb = usb ?? new UsbConnect();
                usb.usbConnection = usbVersion;
                clearPanel();
                usb.Dock = DockStyle.Fill;
                panelPage.Controls.Add(usb);
                // MANUAL when a firmware file exists in serial mode, otherwise IDLE, which decides
                // what the next click does.
                statusSystem = File.Exists(FileName) && !usbVersion ? MANUAL : IDLE;
                // Paints the cable page before WindowForWait starts its task.
                Application.DoEvents();
                WindowForWait(5000); // timeout = 5s
            }
            else if (statusSystem.Equals(MANUAL))
            {
                clearPanel();
                manualCom = true;
                label1.Text = "Select the COM port";
                // The picker is reused on later visits. UpdateRpm reads its ComSelected when rpm3
                // has no port.
                Spgui = Spgui ?? new SerialPortGui();
                button1.Enabled = true;
                button1.Text = "UPDATE";
                Spgui.Top = 100;
                Spgui.Left = 120;
                panelPage.Controls.Add(Spgui);
                // From VERSION the next click takes the update branch.
                statusSystem = VERSION;
            }
            else
            {
                // Hides NEXT, shows a label for 1.5 s, refreshes HID presence, then hands the
                // chosen file to UpdateRpm.
                button1.Visible = false;

                label1.Text = "Update in progress...";
                if (!usbVersion)
                {
                    Label l = new Label
                    {
                        Text = "",
                        ForeColor = Color.Gray,
                        BackColor = Color.Transparent,
                        AutoSize = this.AutoSize,
                        Font = new Font(FontFamily.GenericSansSerif, 24.0F, FontStyle.Bold),
                        Dock = DockStyle.Fill,
                        TextAlign = ContentAlignment.MiddleCenter,
                    };
                    clearPanel();
                    panelPage.Controls.Add(l);
                    Application.DoEvents();
                    Thread.Sleep(1500);
                }
                else
                {
                    Label l = new Label
                    {
                        Text = "Check bootloader mode...",
                        ForeColor = Color.Gray,
                        BackColor = Color.Transparent,
                        AutoSize = this.AutoSize,
                        Font = new Font(FontFamily.GenericSansSerif, 24.0F, FontStyle.Bold),
                        Dock = DockStyle.Fill,
                        TextAlign = ContentAlignment.MiddleCenter,
                    };
                    clearPanel();
                    panelPage.Controls.Add(l);
                    Application.DoEvents();
                    Thread.Sleep(1500);
                }
                
                statusSystem = UPDATE;
                StatusDevice();
                // An empty file name is passed on as null, the same as no file at all.
                UpdateRpm(string.IsNullOrEmpty(fileSelezionato) ? null : fileSelezionato);
            }
            Cursor.Current = Default;
        }
        /// <summary>
        /// Runs on a task: it disables NEXT, waits for any driver install to finish, then enables
        /// NEXT again. With no install reported, each pass subtracts 500 and sleeps 500 ms, so 5000
        /// gives ten passes of about 5 s in total. While an install is in progress the budget does
        /// not drop. Once an install has been seen, later passes subtract without sleeping and
        /// finish quickly.
        /// </summary>
        void WindowForWait(int timeout_ms)
        {
            Task t = new Task(() =>
            {
                bool connecting = false;
                DriverStatus stato= new DriverStatus();
                Cursor.Current = WaitCursor;
                // Invoke is needed because this code runs off the UI thread.
                button1.Invoke(new MethodInvoker(() =>
                {
                    button1.Enabled = false;
                    return;
                }));

                do
                {
                    if (!stato.IsDeviceInstallInProgress())
                    {
                        timeout_ms -= 500;
                        if (connecting)
                        {
                            // After an install has been seen, each pass also zeroes timeOut, the
                            // CountDownRpm budget.
                            timeOut = 0;
                        }
                        else
                        {
                            Thread.Sleep(500);
                        }
                    }
                    else
                    {
                        connecting = true;
                    }
                }
                while (timeout_ms > 0);

                button1.Invoke(new MethodInvoker(() =>
                {
                    button1.Enabled = true;
                    return;
                }));

                Cursor.Current = Default;
            });
            t.Start();
        }

        #region Bootloader Init
        /// <summary>
        /// Obtains the firmware path and, when the instrument is known, checks its link. It then
        /// programs over HID through loader if the bootloader device is present, or over RS-232
        /// with retries. Otherwise it asks for the cable, and if the file cannot be read it moves a
        /// file from Upgrade and calls itself again. ABORT stays disabled until the method returns.
        /// </summary>
        private void UpdateRpm(string fileSelezionato = null)
        {
            bool flagUpdate = true;
            Cursor.Current = WaitCursor;
            button2.Enabled = false;
            // An empty path from DownloadFile stops the update before anything is sent to the
            // instrument, and gives ABORT back.
            FileName = new VersionControl().DownloadFile(fileSelezionato);
            if (string.IsNullOrEmpty(FileName))
            {
                MessageBox.Show("FW corrupted.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                button2.Enabled = true;
                return;
            }

            // For a known instrument, HID events are muted for 10 s so the reboot into the
            // bootloader does not re-enter this method.
            if (rpm3 != null)
            {
                //Entra ogni qual volta che viene connesso lo strummento
                SemaphoreManager();
                // If VersionControl's serial check fails before programming has ever started, the
                // wizard goes back to IDLE with the cable page. flagUpdate false then skips
                // programming and lifts the event mute at the end.
                if (!manualCom && !ver.SerialPortController())
                {
                    if (!bootloaderStatus)
                    {
                        rpm3 = null;
                        label1.Text = "Plugin the USB cable.";
                        usb = usb ?? new UsbConnect();
                        usb.usbConnection = usbVersion;
                        clearPanel();
                        usb.Dock = DockStyle.Fill;
                        panelPage.Controls.Add(usb);
                        statusSystem = IDLE;
                        flagUpdate = false;
                        button1.Visible = true;
                        button1.Text = "NEXT";
                        button1.Enabled = true;
                    }
                    else if (usbVersion)
                    {
                        label1.Text = String.Format("Plugin the {0} cable.", usbVersion ? "USB" : "RS 232");
                        clearPanel();
                        usb = usb ?? new UsbConnect();
                        usb.Dock = DockStyle.Fill;
                        panelPage.Controls.Add(usb);
                    }
                }
                else
                {
                    // Blocks behind a message box and the driver wait, then looks for the HID
                    // device again.
                    WindowForWait2(5000); // timeout = 5s 
                    StatusDevice();
                }
            }
            if (flagUpdate)
            {
                bootloaderStatus = true;
                // Pause before the file is read and HID presence is checked again.
                Thread.Sleep(3000);
                waitReebot = false;
                Chosen_File_Cyacd = FileName;
                try
                {
                    //Conto il numero di righe del file .cyacd
                    lines = File.ReadAllLines(Chosen_File_Cyacd).Length - 1;
                    progressBarStepSize = 100.0 / lines;
                }
                catch (Exception) { flagUpdate = false; }

                StatusDevice();
                // HID bootloader present: program through loader with the comm_data callbacks.
                if (statusRpm && flagUpdate)
                {
                    label1.Text = "Update in progress...";
                    Refresh();
                    clearPanel();
                    avv = avv ?? new Avvertenze();
                    step = null;
                    panelPage.Controls.Add(avv);
                    // Centers the page horizontally and puts its top at half the client height
                    // minus its own height. With the 689×302 client, that is x = 344 − width/2 and
                    // y = 151 − height.
                    avv.Location = new System.Drawing.Point(
    ClientSize.Width / 2 - avv.Size.Width / 2,
    ClientSize.Height / 2 - avv.Size.Height);
                    avv.Anchor = AnchorStyles.None;
                    Application.DoEvents();
                    // deviceRefused is checked as well, so a device error that started the
                    // countdown does not count as completion.
                    if (loader() && !deviceRefused)
                    {
                        statusSystem = END;
                        waitReebot = true;
                        // Fills the rest of the bar at one percent per second. From 97: n runs 98,
                        // 99, 100 while the label shows 2, 1, 0 seconds.
                        int n = avv.progressBar1.Value;
                        int m = 100 - n;
                        while (n < 100)
                        {
                            n++;
                            m--;
                            avv.progressBar1.Value = n;
                            avv.label2.Text = String.Format("{0}%", n);
                            avv.label3.Text = String.Format("Estimated time: {0}s", m);
                            Thread.Sleep(1000);
                        }
                        // The firmware file is deleted only after a successful run.
                        File.Delete(FileName);
                        button1.Enabled = false;
                        button2.Text = "&Close";
                        statusSystem = END;
                        clearPanel();
                        // EndStatus counts its retries in count, so it must start from 0.
                        count = 0;
                        EndStatus();
                    }
                    
                }
                else if (!usbVersion && flagUpdate)
                {
                    //rp232
                    if(!manualCom && numberProg < 1)
                    {
                        // Called only before the first failure period is counted, so retries do
                        // not repeat it.
                        LibMctcNet.destroy();
                    }
                    // The port found during discovery wins. Otherwise the picker's choice is used,
                    // and if the picker is missing or fails, the port keeps its previous name.
                    if (rpm3 != null && !String.IsNullOrEmpty(rpm3.Com))
                    {
                        if (!ConnectionStatus)
                        {
                            serialPort.PortName = rpm3.Com;
                        }
                    }
                    else
                    {
                        if (!ConnectionStatus)
                        {
                            try
                            {
                                serialPort.PortName = Spgui.ComSelected();
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    //inizializzo porta seriale
                    if (!ConnectionStatus)
                    {
                        serialPort.BaudRate = 9600;
                        serialPort.DataBits = 8;
                        serialPort.StopBits = StopBits.One;
                        serialPort.Parity = Parity.None;
                        serialPort.Handshake = Handshake.None;
                        comm_data_rs_232.OpenConnection =
                            new UARTBootloaderHost.Bootload_Utils_Rs_232.OpenConnection_USB
                                (OpenConnection);
                        comm_data_rs_232.CloseConnection =
                            new UARTBootloaderHost.Bootload_Utils_Rs_232.CloseConnection_USB
                                (CloseConnection);
                        comm_data_rs_232.ReadData =
                            new UARTBootloaderHost.Bootload_Utils_Rs_232.ReadData_USB
                                (ReadData);
                        comm_data_rs_232.WriteData =
                            new UARTBootloaderHost.Bootload_Utils_Rs_232.WriteData_USB
                                (WriteData);
                        // Bytes per transfer the programmer hands to WriteData and ReadData.
                        comm_data_rs_232.MaxTransferSize = 64;
                    }
                    label1.Text = "Update in progress...";
                    // The panel is built only before the first failure period counted by the
                    // worker. Later retries only set serialAttemptRunning again, which pauses that
                    // count while the retry runs.
                    if (numberProg < 1)
                    {
                        clearPanel();
                        avv = avv ?? new Avvertenze();
                        step = null;
                        panelPage.Controls.Add(avv);
                        avv.Location = new System.Drawing.Point(
        ClientSize.Width / 2 - avv.Size.Width / 2,
        ClientSize.Height / 2 - avv.Size.Height);
                        avv.Anchor = AnchorStyles.None;
                        Application.DoEvents();
                    }
                    else
                    {
                        serialAttemptRunning = true;
                    }
                    UARTBootloaderHost.Bootload_Utils_Rs_232.CyBtldr_ProgressUpdate
                            progressUpdate = new UARTBootloaderHost.Bootload_Utils_Rs_232.CyBtldr_ProgressUpdate(ProgressUpdate);
                    // Returns 0 on success. A serial failure inside the callbacks comes back as
                    // 0x2000.
                    int result = UARTBootloaderHost.Bootload_Utils_Rs_232.CyBtldr_Program(Chosen_File_Cyacd, ref comm_data_rs_232, progressUpdate);
                    // OpenConnection, ReadData and WriteData return 0x2000 on a serial failure.
                    // Both failure branches close the port, start the watchdog worker if it is
                    // idle, and queue UpdateRpm again on the form's message loop, so the form still
                    // answers between attempts. The retries end when programming succeeds or the
                    // worker has counted its 10 periods and closes the wizard.
                    if (result.Equals(0x2000))
                    {
                        //Open port Error NOT CONNECT RS232
                        serialAttemptRunning = false;
                        // Painted only for the moment of this Refresh before the label is replaced
                        // below.
                        avv.label1.Text = "Plugin the cable USB.";
                        this.Refresh();
                        if(!backgroundWorker.IsBusy)
                            backgroundWorker.RunWorkerAsync();
                        try
                        {
                            serialPort.Close();
                            ConnectionStatus = false;
                        }
                        catch
                        {

                        }
                        avv.label1.Text = "Do not disconnect the particle analyzer.";
                        // BeginInvoke queues the retry until after this call returns, instead of
                        // nesting it. Once the worker has counted 10 periods, no retry is queued.
                        if (numberProg < 10)
                            BeginInvoke(new MethodInvoker(() => UpdateRpm()));
                    }
                    else if(!result.Equals(0))
                    {
                        serialAttemptRunning = false;
                        if (!backgroundWorker.IsBusy)
                            backgroundWorker.RunWorkerAsync();
                        try
                        {
                            serialPort.Close();
                            ConnectionStatus = false;
                        }
                        catch
                        {

                        }
                        avv.label1.Text = "Do not disconnect the particle analyzer.";
                        if (numberProg < 10)
                            BeginInvoke(new MethodInvoker(() => UpdateRpm()));
                    }
                    else if (!deviceRefused)
                    {
                        statusSystem = END;
                        waitReebot = true;
                        int n = avv.progressBar1.Value;
                        int m = 100 - n;
                        while (n < 100)
                        {
                            n++;
                            m--;
                            avv.progressBar1.Value = n;
                            avv.label2.Text = String.Format("{0}%", n);
                            avv.label3.Text = String.Format("Estimated time: {0}s", m);
                            Thread.Sleep(1000);
                        }
                        File.Delete(FileName);
                        button1.Enabled = false;
                        button2.Text = "&Close";
                        statusSystem = END;
                        clearPanel();
                        count = 0;
                        EndStatus();
                    }
                }
                else if (flagUpdate)
                {
                    label1.Text = String.Format("Plugin the {0} cable.", usbVersion ? "USB" : "RS 232");
                    clearPanel();
                    usb = usb ?? new UsbConnect();
                    usb.Dock = DockStyle.Fill;
                    panelPage.Controls.Add(usb);
                }
                else
                {
                    try
                    {
                        string[] dirs = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory + @"Upgrade");
                        if (dirs.Length != 0)
                        {
                            File.Copy(dirs[0], AppDomain.CurrentDomain.BaseDirectory + @"Upgrade\aggiornamento.cyacd");
                            File.Delete(dirs[0]);
                            UpdateRpm();
                        }
                        else
                        {
                            throw new FileNotFoundException("FW not found.");
                        }
                    }
                    catch (Exception e)
                    {
                        // Also reports an empty or missing Upgrade folder, and any copy error.
                        MessageBox.Show("ERRORE 717BLU: " + e.Message,"Error",MessageBoxButtons.OK,MessageBoxIcon.Hand);
                    }
                }
            }
            else
            {
                // A skipped update lifts SemaphoreManager's mute at once instead of after 10 s.
                semaphore = true;
            }
            Cursor.Current = Default;
            button2.Enabled = true;
        }
        /// <summary>
        /// Same wait as WindowForWait, but synchronous on the calling thread and preceded by a
        /// warning box, so the caller continues only after the driver wait ends.
        /// </summary>
        void WindowForWait2(int timeout_ms)
        {
            bool connecting = false;
            DriverStatus stato = new DriverStatus();
            Cursor.Current = WaitCursor;
            MessageBox.Show("Do not disconnect the particle analyzer...","Warning",MessageBoxButtons.OK,MessageBoxIcon.Information);
            do
            {
                if (!stato.IsDeviceInstallInProgress())
                {
                    timeout_ms -= 500;
                    if (connecting)
                    {
                        timeOut = 0;
                    }
                    else
                    {
                        Thread.Sleep(500);
                    }
                }
                else
                {
                    connecting = true;
                }
            }
            while (timeout_ms > 0);

            Cursor.Current = Default;
        }

        /// <summary>
        /// Runs on a worker thread. UpdateRpm starts it only when it is not busy, so only one count
        /// runs at a time.
        /// </summary>
        private void backgroundWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            if(numberProg < 10)
            {               
                // While the state stays UPDATE, each 5 s period with serialAttemptRunning false adds
                // one to numberProg. After 10 such periods, at least 50 s of failure, the wizard
                // closes. Periods with serialAttemptRunning true are not counted, so numberProg
                // measures failed time rather than total time.
                while (numberProg < 10 && statusSystem.Equals(UPDATE))
                {
                    numberProg = !serialAttemptRunning ? numberProg + 1 : numberProg;
                    Thread.Sleep(5000);
                }
                // Leaving the loop while still in UPDATE means ten failed periods. After a success
                // the state is END and the worker ends without a message.
                if (statusSystem.Equals(UPDATE))
                {
                    MessageBox.Show("Wait finished.\n\nRestart the wizard.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    CloseMe();
                }
            }
            else
            {
                MessageBox.Show("Wait finished.\n\nRestart the wizard.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                CloseMe();
            }
        }

        /// <summary>
        /// Mutes both HID event handlers for 10 s on a task, then unmutes them.
        /// </summary>
        private void SemaphoreManager()
        {
            Task t = new Task(() =>
            {
                semaphore = false;
                Thread.Sleep(10000); //10s
                semaphore = true;

            });
            t.Start();
        }
        #endregion Bootloader Init

        //Method EndBootloader...
        #region EndBootloader

        private void EndStatus()
        {
            // UpdateRpm resets count, so the first pass normally shows "Update completed" and
            // stops. Only if setting the labels throws does it show a hint and retry after 5 s.
            // After three tries it shows "Particle analyzer not found.". With showVersion false it
            // goes straight to a "Update completed." page.
            if (count < 3 && showVersion)
            {
                count++;
                try
                {
                    label1.Text = "Update completed";
                    button1.Visible = false;
                }
                catch (Exception)
                {
                    Label l = new Label
                    {
                        Text = "Check that the device is on ON.",
                        ForeColor = Color.Gray,
                        BackColor = Color.Transparent,
                        AutoSize = this.AutoSize,
                        Font = new Font(FontFamily.GenericSansSerif, 24.0F, FontStyle.Bold),
                        Dock = DockStyle.Fill,
                        TextAlign = ContentAlignment.MiddleCenter,
                    };
                    clearPanel();
                    panelPage.Controls.Add(l);
                    Application.DoEvents();
                    Thread.Sleep(5000);
                    // Recursion bounded by count, which rises by one on each pass.
                    EndStatus();
                }
            }
            else
            {
                if (showVersion)
                {
                    Label p = new Label
                    {
                        Text = "Particle analyzer not found.",
                        ForeColor = Color.Gray,
                        BackColor = Color.Transparent,
                        AutoSize = this.AutoSize,
                        Font = new Font(FontFamily.GenericSansSerif, 24.0F, FontStyle.Bold),
                        Dock = DockStyle.Fill,
                        TextAlign = ContentAlignment.MiddleCenter,
                    };
                    clearPanel();
                    panelPage.Controls.Add(p);
                }
                else
                {
                    Label l = new Label
                    {
                        Text = "Update completed.",
                        ForeColor = Color.Gray,
                        BackColor = Color.Transparent,
                        AutoSize = this.AutoSize,
                        Font = new Font(FontFamily.GenericSansSerif, 24.0F, FontStyle.Bold),
                        Dock = DockStyle.Fill,
                        TextAlign = ContentAlignment.MiddleCenter,
                    };
                    clearPanel();
                    panelPage.Controls.Add(l);
                }

            }
        }
        #endregion

        #region Version Device
        /// <summary>
        /// Fills the version page from rpm3 and marks the active transport green. State VERSION
        /// makes the next NEXT run the update.
        /// </summary>
        private void VersionDevice()
        {
            clearPanel();
            ver = ver ?? new VersionControl();
            ver.SetDeviceInfo(rpm3);
            ver.DownloadVersionMicroUsb(usbVersion);
            button1.Enabled = true;
            button1.Text = "UPDATE";
            panelPage.Controls.Add(ver);
            ver.Dock = DockStyle.Fill;
            if (!usbVersion)
            {
                ver.rs232.BackColor = Color.Green;
            }
            else
            {
                ver.microUsb.BackColor = Color.Green;
            }
            statusSystem = VERSION;
        }
        #endregion

        #region Method LoopStates
        /// <summary>
        /// Shows a hint for 4 s and waits 6 s more, then polls every 200 ms. progress reaches 200,
        /// 400, 600, 800 and 1000 on the first five passes, each of which searches. On the sixth
        /// pass it reaches 1200 and throws before searching. AggiornaFw recognizes that exception
        /// by its "not found" text.
        /// </summary>
        private void LoopStates()
        {
            int progress = 0;
            ushort pollInterval = 200; // 200 ms intervallo ciclo di lettura
            Label lbl = null;

            if (debugMode)
            {
                // Shows the state by name for IDLE, ID and END, and as a number otherwise.
                MessageBox.Show("statusSystem: " + (statusSystem.Equals(IDLE) ? "IDLE" : statusSystem.Equals(ID) ? "ID" : statusSystem.Equals(END) ? "END" : statusSystem.ToString()),"Debug Message");
            }

            if(usbVersion)
            {
                if (progress < 1)
                {
                    lbl = new Label
                    {
                        Text = "Check bootloader mode...",
                        ForeColor = Color.Gray,
                        BackColor = Color.Transparent,
                        AutoSize = this.AutoSize,
                        Font = new Font(FontFamily.GenericSansSerif, 24.0F, FontStyle.Bold),
                        Dock = DockStyle.Fill,
                        TextAlign = ContentAlignment.MiddleCenter,
                    };
                    clearPanel();
                    panelPage.Controls.Add(lbl);
                    Application.DoEvents();
                    Thread.Sleep(4000);
                    Application.DoEvents();
                }
            }
            else
            {
                lbl = new Label
                {
                    Text = "Check that the device is on ON.",
                    ForeColor = Color.White,
                    BackColor = Color.Transparent,
                    AutoSize = this.AutoSize,
                    Font = new Font(FontFamily.GenericSansSerif, 24.0F, FontStyle.Bold),
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                };
                clearPanel();
                panelPage.Controls.Add(lbl);
                Application.DoEvents();
                Thread.Sleep(4000);
                lbl.Text = "Check that the device is on ON.";
                Application.DoEvents();
            }
            Thread.Sleep(6000);
            do
            {
                lbl = lbl ?? new Label
                {
                    Text = "Wait please...",
                    ForeColor = Color.Gray,
                    BackColor = Color.Transparent,
                    AutoSize = this.AutoSize,
                    Font = new Font(FontFamily.GenericSansSerif, 24.0F, FontStyle.Bold),
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                };
                lbl.Text = "Wait please...";
                Application.DoEvents();
                Thread.Sleep(pollInterval);
                progress += pollInterval;
                if(progress > 1000)
                {
                    throw new Exception("Particle analyzer not found.");
                }
                lbl.Text = "Searching for the device...";
                Cursor.Current = WaitCursor;
                // Cleared on each pass so only a device found in this pass counts.
                rpm3 = null;
                if (!File.Exists(FileName) || usbVersion)
                {
                    // A true result sets ID, which ends the loop.
                    if (SerialPortController())
                    {
                        statusSystem = ID;
                    }
                }
                // END starts ThreadVersion.VersionUsb on its own thread and exits the application.
                if (statusSystem.Equals(END))
                {
                    Thread t = new Thread(new ThreadStart(ThreadVersion.VersionUsb));
                    t.Start();
                    Application.Exit();
                    return;
                }
                Cursor.Current = Default;
            } while (statusSystem.Equals(IDLE) || statusSystem.Equals(END) || statusSystem.Equals(END_WINDOWS7));
        }
        #endregion Method LoopStates

        #region METHOD STATUSDEVICE
        /// <summary>
        /// A new list is built so GetHidDevice sees the devices present now.
        /// </summary>
        private void StatusDevice()
        {
            usbHIDDevices = new USBDeviceList(CyConst.DEVICES_HID);
            statusRpm = GetHidDevice();
        }

        #endregion METHOD  STATUSDEVICE

        #region Application Loader
        /// <summary>
        /// Finds the instrument by scanning USB enumeration keys in the registry and probing each
        /// instance's PortName with LibMctcNet. It fills rpm3 on success. The return value is true
        /// once a port accepted the connection, even if the ID command failed. Serial mode tries
        /// SearchPort over all COM ports first.
        /// </summary>
        private bool SerialPortController()
        {
            int found = 0;
            string vidPid = string.Format(@"^VID_{0}.PID_{1}", "04B4", "F232");
            string vidPidRpm3 = string.Format(@"^VID_{0}.PID_{1}", "067B", "2303");
            // Matches key names such as "VID_067B&PID_2303", ignoring case. The '.' matches the
            // separator between the two parts.
            Regex search = new Regex(vidPid, RegexOptions.IgnoreCase);
            Regex searchRpm3 = new Regex(vidPidRpm3, RegexOptions.IgnoreCase);
            RegistryKey key;
            string portName = string.Empty;
            RegistryKey rk = Registry.LocalMachine;
            try
            {
                key = rk.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");
            }
            catch (Exception e)
            {
                // The original exception text is kept inside the new message.
                throw new ArgumentException(String.Format("Errore 1164BLU: key not found\n\n[{0}]", e));
            }
            if (!usbVersion)
            {
                SearchPort();
                if (rpm3 != null)
                {
                    return true;
                }

            }
            foreach (string k in key.GetSubKeyNames())
            {
                // USB mode matches the first pattern. Serial mode matches the second, and only
                // while no instrument has been found.
                if ((usbVersion && search.Match(k).Success) || (!usbVersion && searchRpm3.Match(k).Success && rpm3 == null))
                {
                    found++;
                    if (debugMode)
                    {
                        MessageBox.Show("Debug 925 BLU: " + k, "Debug", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }

                    RegistryKey parameter = key.OpenSubKey(k);

                    foreach (string z in parameter.GetSubKeyNames())
                    {
                        // Each instance subkey under the device key gives its COM port through
                        // Device Parameters\PortName.
                        portName = (string)parameter.OpenSubKey(z).OpenSubKey("Device Parameters").GetValue("PortName");
                        if (debugMode)
                        {
                            MessageBox.Show("Debug 938 BLU: " + portName, "Debug", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        try
                        {
                            int statusUsb;
                            IntPtr DatiStrumento;

                            // Connects at 9600 baud. A positive statusUsb from this call and from
                            // the ID command means the instrument answered.
                            LibMctcNet.ConnettiStrumento(portName, 9600, "1", "RPM", 1, 1000, 2000, out statusUsb, out DatiStrumento);
                            if (debugMode)
                            {
                                MessageBox.Show(string.Format("Debug 946 BLU: statusUsb -> {0}",statusUsb), "Debug", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                            if (statusUsb > 0)
                            {
                                LibMctcNet.InviaComando("ID", out statusUsb, out DatiStrumento);
                                if (debugMode)
                                {
                                    MessageBox.Show(string.Format("Debug 955 BLU: statusUsb -> {0}", statusUsb), "Debug", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                }
                                if (statusUsb > 0)
                                {
                                    rpm3 = rpm3 ?? new Rpm3();
                                    rpm3.Com = portName;
                                    // Ten fields are read by index, and each one is mapped to an
                                    // rpm3 property.
                                    for (int pos = 0; pos < 10; pos++)
                                    {
                                        IntPtr Dati;
                                        LibMctcNet.LeggiCampo(pos, out Dati, out DatiStrumento);
                                        switch (pos)
                                        {
                                            case 0: rpm3.Device = Marshal.PtrToStringAuto(Dati); break;
                                            case 1: rpm3.Address = Marshal.PtrToStringAuto(Dati); break;
                                            case 2: rpm3.Id = Marshal.PtrToStringAuto(Dati); break;
                                            case 3: rpm3.Marca = Marshal.PtrToStringAuto(Dati); break;
                                            case 4: rpm3.Modello = Marshal.PtrToStringAuto(Dati); break;
                                            case 5: rpm3.NumeroOmologazione = Marshal.PtrToStringAuto(Dati); break;
                                            case 6: rpm3.NumeroSerie = Marshal.PtrToStringAuto(Dati); break;
                                            case 7: rpm3.DataScadenza = Marshal.PtrToStringAuto(Dati); break;
                                            case 8: rpm3.NumeroVersione = Marshal.PtrToStringAuto(Dati); break;
                                            case 9: rpm3.VersioneMctcNet = Marshal.PtrToStringAuto(Dati); break;
                                        }
                                    }
                                    return true;
                                }
                                else
                                {
                                    // The port connected but did not answer ID. The help page is
                                    // shown, and true is returned either way.
                                    if(rpm3 == null)
                                    {
                                        clearPanel();
                                        bootLd = bootLd ?? new BootloaderHelp();
                                        button1.Enabled = true;
                                        bootLd.Dock = DockStyle.Fill;
                                        panelPage.Controls.Add(bootLd);
                                        return true;
                                    }
                                    return true;
                                }
                            }
                            else
                            {
                                // A second matching device that fails to connect, with nothing
                                // found yet, shows the cable page and resets the match count.
                                if (found > 1 && rpm3 == null)
                                {
                                    clearPanel();
                                    usb = usb ?? new UsbConnect();
                                    usb.Dock = DockStyle.Fill;
                                    panelPage.Controls.Add(usb);
                                    found = 0;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Errors on one port are swallowed, so the scan goes on with the next
                            // instance.
                            if (debugMode)
                            {
                                MessageBox.Show("Debug 1042 BLU: " + e.Message, "Debug - Error", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                        }
                    }

                }
                else if (rpm3 != null)
                {
                    break;
                }
            }
            return false;
        }

        /// <summary>
        /// Probes each COM port that is not registered as a Bluetooth virtual port, as long as no
        /// firmware file exists. The first port that answers connect and ID fills rpm3 and ends the
        /// scan. With a firmware file present, unmatched ports only set statusSystem to 100 and
        /// nothing is probed.
        /// </summary>
        private void SearchPort()
        {
            string virtualPort;
            RegistryKey rk = Registry.LocalMachine;
            // BTH is read only when BTHENUM is missing. With neither key present, no port is
            // treated as Bluetooth.
            RegistryKey parameter = rk.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\BTHENUM");
            if (parameter == null)
            {
                parameter = rk.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\BTH");
            }
            string[] ports = SerialPort.GetPortNames();
            List<string> configuratePort;
            configuratePort = new List<string>();
            clearPanel();
            bool found;
            Label lbl = new Label
            {
                Text = "Ricerca dello strumento RPM-3...",
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                AutoSize = this.AutoSize,
                Font = new Font(FontFamily.GenericSansSerif, 24.0F, FontStyle.Bold),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
            };
            panelPage.Controls.Add(lbl);
            foreach (string p in ports)
            {
                found = false;
                lbl.Text = string.Format("Ricerca dello strumento RPM-3 in {0}", p);
                Application.DoEvents();
                foreach (string k in parameter == null ? new string[0] : parameter.GetSubKeyNames())
                {
                    RegistryKey key = parameter.OpenSubKey(k);
                    foreach (string z in key.GetSubKeyNames())
                    {
                        RegistryKey deviceParameters = key.OpenSubKey(z).OpenSubKey("Device Parameters");
                        virtualPort = deviceParameters == null ? null : (string)deviceParameters.GetValue("PortName");
                        // The inner loop stops at the first instance without a PortName and moves
                        // on to the next device key.
                        if (virtualPort == null)
                            break;

                        if (virtualPort.Equals(p))
                        {
                            configuratePort.Add(p);
                            found = true;
                            break;
                        }
                    }
                    if (found)
                        break;
                }
                if (!found)
                {
                    try
                    {
                        if (!File.Exists(FileName))
                        {
                            int statusUsb;
                            IntPtr datiStrumento;
                            LibMctcNet.ConnettiStrumento(p, 9600, "1", "RPM", 1, 1000, 2000, out statusUsb, out datiStrumento);
                            // A port that fails to connect or to answer ID is skipped.
                            if (statusUsb <= 0)
                                continue;
                            LibMctcNet.InviaComando("ID", out statusUsb, out datiStrumento);
                            if (statusUsb <= 0)
                                continue;
                            rpm3 = rpm3 ?? new Rpm3();
                            rpm3.Com = p;

                            for (int pos = 0; pos < 10; pos++)
                            {
                                IntPtr Dati;
                                LibMctcNet.LeggiCampo(pos, out Dati, out datiStrumento);
                                switch (pos)
                                {
                                    case 0: rpm3.Device = Marshal.PtrToStringAuto(Dati); break;
                                    case 1: rpm3.Address = Marshal.PtrToStringAuto(Dati); break;
                                    case 2: rpm3.Id = Marshal.PtrToStringAuto(Dati); break;
                                    case 3: rpm3.Marca = Marshal.PtrToStringAuto(Dati); break;
                                    case 4: rpm3.Modello = Marshal.PtrToStringAuto(Dati); break;
                                    case 5: rpm3.NumeroOmologazione = Marshal.PtrToStringAuto(Dati); break;
                                    case 6: rpm3.NumeroSerie = Marshal.PtrToStringAuto(Dati); break;
                                    case 7: rpm3.DataScadenza = Marshal.PtrToStringAuto(Dati); break;
                                    case 8: rpm3.NumeroVersione = Marshal.PtrToStringAuto(Dati); break;
                                    case 9: rpm3.VersioneMctcNet = Marshal.PtrToStringAuto(Dati); break;
                                }
                            }
                            if (rpm3 == null)
                                continue;

                            break;
                        }
                        else
                        {
                            statusSystem = 100;
                        }
                    }
                    catch (Exception e)
                    {
                        // Any probe error ends the whole scan, with the message prefixed.
                        throw new Exception("ERRORE 1152BLU: " + e.Message);
                    }
                }
            }
        }
        #region Rpm3Disconnected

        /// <summary>
        /// Adds the Disconnected page to the panel without clearing what is already there.
        /// </summary>
        private void RpmDisconnected()
        {
            dis = dis ?? new Disconnected();
            dis.Dock = DockStyle.Fill;
            panelPage.Controls.Add(dis);
        }
        #endregion
        #endregion


        #region Method Loader

        /// <summary>
        /// Programs the instrument over the bootloader HID device using the comm_data callbacks.
        /// Progress is reported through ProgressUpdate. True only when programming succeeded.
        /// </summary>
        bool loader()
        {
            ReturnCodes ret;
            byte typeLog;
            Bootloader_Utils.CyBtldr_ProgressUpdate Handler_CyBtldr_ProgressUpdate;

            //SECURIES KEY
            Int64 keyValue = Int64.Parse(secur, System.Globalization.NumberStyles.HexNumber);
            // On little-endian Windows BitConverter gives the low byte first, so after the reverse
            // below the array is big-endian: bytes[0] holds the top byte of keyValue and bytes[7]
            // the lowest. A 12-digit hex secur fills only the low six bytes, so bytes[0] and
            // bytes[1] come out zero.
            Byte[] bytes = BitConverter.GetBytes(keyValue);
            // Reversed here so the key bytes come out in big-endian order.
            Array.Reverse(bytes);
            if (keyValue == 0)
            {
                bytes = null;
            }
            else
            {
                // Moves the six low key bytes to the front, while bytes[6] and bytes[7] keep their
                // old values. For example, 0x0000112233445566 becomes {00,00,11,22,33,44,55,66}
                // after the reverse, then {11,22,33,44,55,66,55,66}.
                for (int i = 0; i < 6; i++)
                {
                    bytes[i] = bytes[i + 2];
                }
            }

            typeLog = 1;
            // The same form methods serve both transports. Here they run their HID branches, since
            // loader is called only when the bootloader device is present.
            comm_data.OpenConnection = new Bootloader_Utils.OpenConnection_USB(this.OpenConnection);
            comm_data.CloseConnection = new Bootloader_Utils.CloseConnection_USB(this.CloseConnection);
            comm_data.ReadData = new Bootloader_Utils.ReadData_USB(this.ReadData);
            comm_data.WriteData = new Bootloader_Utils.WriteData_USB(this.WriteData);
            comm_data.MaxTransferSize = 64;

            ret = ReturnCodes.CYRET_SUCCESS;

            // Resets the progress accumulator so ProgressUpdate counts from zero for this run.
            progressBarProgress = 0;
            avv.progressBar1.Value = 0;

            Handler_CyBtldr_ProgressUpdate =
               new Bootloader_Utils.CyBtldr_ProgressUpdate(ProgressUpdate);

            if (Cyacd_found)
            {
                if (GetHidDevice())
                {
                    try
                    {
                        // If the call throws, it is tried once more. A second exception goes up to
                        // UpdateRpm's caller.
                        ret = (ReturnCodes)Bootloader_Utils.CyBtldr_Program(Chosen_File_Cyacd, bytes, typeLog, ref comm_data, Handler_CyBtldr_ProgressUpdate);
                    }
                    catch (Exception)
                    {
                        ret = (ReturnCodes)Bootloader_Utils.CyBtldr_Program(Chosen_File_Cyacd, bytes, typeLog, ref comm_data, Handler_CyBtldr_ProgressUpdate);
                    }
                    if (ret == ReturnCodes.CYRET_SUCCESS)
                    {
                        clearPanel();
                        Label l = new Label {
                            Text = "Operation completed successfully",
                            ForeColor = Color.Gray,
                            BackColor = Color.Transparent,
                            AutoSize = this.AutoSize,
                            Font = new Font(FontFamily.GenericSansSerif, 24.0F, FontStyle.Bold),
                            Dock = DockStyle.Fill,
                            TextAlign = ContentAlignment.MiddleCenter,
                        };
                        panelPage.Controls.Add(l);
                        return true;
                    }
                    else if ((ReturnCodes.CYRET_ERR_DEVICE & ret) == ReturnCodes.CYRET_ERR_DEVICE)
                    {
                        // Setting deviceRefused here makes UpdateRpm skip its completion steps, so
                        // the firmware file is kept and no end page is shown. The countdown starts
                        // from 30000 ms.
                        if (!deviceRefused)
                        {
                            deviceRefused = true;
                            timeOut = 30000;
                            CountDownRpm(); //start countdown...
                            return false;
                        }
                    }
                    else if ((ReturnCodes.CYRET_ERR_LENGTH & ret) == ReturnCodes.CYRET_ERR_LENGTH)
                    {
                        MessageBox.Show("Error 2821: Wrong S.K.");
                        return false;
                    }
                }
                else
                {
                    label1.Text = "DEVICE NOT FOUND.";
                    return false;
                }
            }
            else
            {
                throw new Exception("ERROR 1289BLU: File not found.");
            }
            // Other codes, or a repeated device error while deviceRefused is already set, end here
            // with false.
            return false;
        }

        public void ProgressUpdate(byte arrayID, UInt16 rowNum)
        {
            interval = (Environment.TickCount - tempo) / 1000;
            double m = ((lines - count) * interval);
            if (m > 60)
            {
                m /= 60;
                avv.label3.Text = string.Format("Estimated time: {0} min", (int)Math.Ceiling(m)); //Show Delta T
            }
            else
            {
                avv.label3.Text = string.Format("Estimated time: {0} s", (int)Math.Ceiling(m)); //Show Delta T
            }
            tmpSec = m;
            count++;
            tempo = Environment.TickCount;
            //  Do some work here to update your progress bar
            progressBarProgress += progressBarStepSize;
            // The percentage is cut to an integer, so 37.8 shows as 37%.
            avv.label2.Text = String.Format("{0}%", (int)progressBarProgress);
            //Update the progress bar as well
            try
            {
                // ProgressBar.Value throws outside 0 to 100. That exception is swallowed, and the
                // labels keep the last update.
                avv.progressBar1.Value = (int)progressBarProgress;
                avv.Refresh();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Serial: copies the unmanaged buffer into an array and writes it, returning 0 on success
        /// or 0x2000 if anything throws. HID: copies the data into the output report and sends it.
        /// </summary>
        public Int32 WriteData(IntPtr buffer, int size)
        {
            Int32 _out;
            if (!usbVersion)
            {
                _out = 0;
                try
                {
                    byte[] buffer2 = new byte[size];
                    Marshal.Copy(buffer, buffer2, 0, size);

                    serialPort.Write(buffer2,0,size);
                }
                catch (Exception)
                {
                    _out = 0x2000;
                }
                return _out;
            }
            //sTRUMENTO MICROUSB
            byte[] TmpBuffer = new byte[64];

            Marshal.Copy(buffer, TmpBuffer, 0, size);

            if (GetHidDevice())
            {
                // Prepare buffers for pinging the target
                BootloaderHIDDevice.Outputs.DataBuf[0] = BootloaderHIDDevice.Outputs.ID;

                // Byte 0 of the report holds the report ID, so data byte i goes to DataBuf[i + 1].
                // A 64-byte transfer fills DataBuf[1..64].
                for (int i = 1; i <= size; i++)
                {
                    BootloaderHIDDevice.Outputs.DataBuf[i] = TmpBuffer[i - 1];
                }
                if (BootloaderHIDDevice.WriteOutput())
                    return Bootloader_Utils.CYRET_SUCCESS;
                else
                    return ERR_WRITE;
            }
            else
            {
                return ERR_WRITE;
            }
        }

        /// <summary>
        /// Serial: reads until size bytes have arrived or the retries run out. RETRIES is (100 + 5
        /// − 1) / 5 = 20, and retry++ &lt;= 20 allows 21 reads with a 5 ms pause after each one. A
        /// short read or an exception returns 0x2000. HID: reads one input report and skips its
        /// report ID byte.
        /// </summary>
        public Int32 ReadData(IntPtr buffer, int size)
        {
            Int32 _out;
            if (!usbVersion)
            {
                _out = 0;
                int SLEEP = 5;
                int RETRIES = (100 + SLEEP - 1) / SLEEP;
                int retry = 0;
                int offset = 0;
                try
                {
                    byte[] buffer2 = new byte[size];
                    while (offset < size && (retry++ <= RETRIES))
                    {
                        offset += serialPort.Read(buffer2, offset, size - offset);
                        Thread.Sleep(SLEEP);
                    }
                    // A short read still copies the partial buffer, but the caller gets 0x2000.
                    if (offset != size)
                        _out = 0x2000;

                    Marshal.Copy(buffer2, 0, buffer, size);
                }
                catch (Exception)
                {
                    _out = 0x2000;
                }
                return _out;
            }
            Int32 st;
            byte[] TmpBuffer = new byte[size];

            if (GetHidDevice())
            {
                bool success = BootloaderHIDDevice.ReadInput();
                TmpBuffer = BootloaderHIDDevice.Inputs.DataBuf;

                // Starts at index 1 to skip the report ID byte.
                Marshal.Copy(TmpBuffer, 1, buffer, Math.Min(size, TmpBuffer.Length));
                if (success)
                    st=Bootloader_Utils.CYRET_SUCCESS;
                else
                    st=ERR_READ;
            }
            else
            {
                st=ERR_READ;
            }
            return st;
        }

        /// <summary>
        /// Serial: closes the port only if OpenConnection opened it, and returns 0. HID: drops the
        /// device reference, so the next OpenConnection, ReadData or WriteData looks the device up
        /// again.
        /// </summary>
        public Int32 CloseConnection()
        {
            if (debugMode)
            {
                MessageBox.Show(string.Format("usbVersion: {0}", usbVersion), "Debug", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            if(!usbVersion)
            {
                if(ConnectionStatus)
                {
                    try
                    {
                        serialPort.Close();
                    }
                    catch (Exception)
                    {
                        
                    }
                    ConnectionStatus = false;
                }
                return 0;
            }
            Int32 USBStatus = Bootloader_Utils.CYRET_SUCCESS;
            BootloaderHIDDevice = null;
            return USBStatus;
        }

        /// <summary>
        /// Serial: opens the port once and keeps it open across calls through ConnectionStatus. A
        /// failure closes it and returns 0x2000. HID: returns ERR_OPEN when the bootloader device
        /// is not in the current list.
        /// </summary>
        public int OpenConnection()
        {
            if(!usbVersion)
            {
                int _out = 0;
                if(!ConnectionStatus)
                {
                    try
                    {
                        serialPort.Open();
                        ConnectionStatus = true;
                    }
                    catch (Exception)
                    {
                        ConnectionStatus = false;
                        _out = 0x2000;
                        try
                        {
                            serialPort.Close();
                        }
                        catch
                        {

                        }
                    }
                }
                return _out;
            }
            if (!GetHidDevice())
                return ERR_OPEN;
            return ERR_SUCCESS;
        }

        /// <summary>
        /// Looks up the bootloader device by VID and PID in the current list. A device of another
        /// type gives null through as, and any exception from the lookup also yields false.
        /// </summary>
        public bool GetHidDevice()
        {
            bool success = false;
            try
            {
                BootloaderHIDDevice = usbHIDDevices[VID, PID] as CyHidDevice;
                if (BootloaderHIDDevice != null)
                    success = true;
                else
                    success = false;
                return success;
            }
            catch { return success; }
        }

        #endregion Method Loader

    }
}
