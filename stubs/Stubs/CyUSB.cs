// Stand-in for Cypress's CyUSB.dll (Windows only): only what the wizard calls. The bootloader
// device (VID 0x04B4, PID 0xB71D), a BootloaderDevice, is plugged in while the file
// "bootloader-device" exists in the program's folder; its text holds the device's settings. Every
// list with a handler raises DeviceAttached or DeviceRemoved when that file appears or goes, on the
// thread that made the list, as CyUSB does through window messages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Stubs;

namespace CyUSB
{
    public static class CyConst
    {
        public const byte DEVICES_HID = 0x08;
    }

    public class USBDevice
    {
    }

    public class CyHidReport
    {
        public byte ID;
        public byte[] DataBuf = new byte[65];
    }

    public class CyHidDevice : USBDevice
    {
        public CyHidReport Outputs = new CyHidReport();
        public CyHidReport Inputs = new CyHidReport();
        readonly BootloaderDevice device;

        internal CyHidDevice(BootloaderDevice device)
        {
            this.device = device;
        }

        public bool WriteOutput()
        {
            USBDeviceList.reply = device.Answer(Outputs.DataBuf.Skip(1).ToArray());
            return true;
        }

        public bool ReadInput()
        {
            if (USBDeviceList.reply == null)
                return false;
            Inputs.DataBuf[0] = Inputs.ID;
            USBDeviceList.reply.CopyTo(Inputs.DataBuf, 1);
            USBDeviceList.reply = null;
            return true;
        }
    }

    public class USBDeviceList
    {
        const int VID = 0x04B4, PID = 0xB71D;
        static readonly string file = AppDomain.CurrentDomain.BaseDirectory + "bootloader-device";
        static readonly List<USBDeviceList> watched = new List<USBDeviceList>();
        static Timer timer;
        static bool present;
        static string settings;
        static BootloaderDevice device;
        internal static byte[] reply;
        readonly SynchronizationContext context = SynchronizationContext.Current;
        EventHandler attached, removed;

        /// <summary>
        /// The mask is ignored here: in CyUSB the list holds only devices of the classes the mask
        /// names, while this indexer finds the bootloader device whatever mask was passed.
        /// </summary>
        public USBDeviceList(byte deviceMask)
        {
        }

        public USBDevice this[int vid, int pid]
        {
            get
            {
                if (vid != VID || pid != PID || !File.Exists(file))
                    return null;
                string text = File.ReadAllText(file);
                if (text != settings)
                {
                    device = new BootloaderDevice(file);
                    settings = text;
                }
                return new CyHidDevice(device);
            }
        }

        public event EventHandler DeviceAttached
        {
            add { attached += value; Watch(); }
            remove { attached -= value; }
        }

        public event EventHandler DeviceRemoved
        {
            add { removed += value; Watch(); }
            remove { removed -= value; }
        }

        void Watch()
        {
            lock (watched)
            {
                if (!watched.Contains(this))
                    watched.Add(this);
                if (timer == null)
                {
                    present = File.Exists(file);
                    timer = new Timer(Poll, null, 200, 200);
                }
            }
        }

        static void Poll(object state)
        {
            lock (watched)
            {
                if (File.Exists(file) == present)
                    return;
                present = !present;
                foreach (USBDeviceList list in watched)
                    list.Raise(present ? list.attached : list.removed);
            }
        }

        void Raise(EventHandler handler)
        {
            if (handler == null)
                return;
            if (context != null)
                context.Post(state => handler(this, EventArgs.Empty), null);
            else
                handler(this, EventArgs.Empty);
        }
    }
}
