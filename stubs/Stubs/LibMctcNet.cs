// Stand-in for LibMctcNet, the instrument's communication library (a native DLL that talks to the
// instrument, a device: not rebuilt). The instrument is the file "instrument" in the program's
// folder, one "Name=value" a line: Com, the port it answers on, and its ten identity fields Device,
// Address, Id, Marca, Modello, NumeroOmologazione, NumeroSerie, DataScadenza, NumeroVersione,
// VersioneMctcNet, which LeggiCampo gives by position in that order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Stubs;

namespace USBBootloaderHost
{
    public static class LibMctcNet
    {
        static readonly string[] fields = { "Device", "Address", "Id", "Marca", "Modello", "NumeroOmologazione", "NumeroSerie", "DataScadenza", "NumeroVersione", "VersioneMctcNet" };
        static Dictionary<string, string> connected;

        public static void ConnettiStrumento(string port, int baudRate, string address, string device, int retries, int readTimeout, int writeTimeout, out int status, out IntPtr datiStrumento)
        {
            string file = AppDomain.CurrentDomain.BaseDirectory + "instrument";
            Dictionary<string, string> instrument = File.Exists(file) ? Settings.Read(file) : null;
            connected = instrument != null && instrument["Com"] == port ? instrument : null;
            status = connected != null ? 1 : -1;
            datiStrumento = IntPtr.Zero;
        }

        public static void InviaComando(string command, out int status, out IntPtr datiStrumento)
        {
            status = connected != null && command == "ID" ? 1 : -1;
            datiStrumento = IntPtr.Zero;
        }

        public static void LeggiCampo(int pos, out IntPtr campo, out IntPtr datiStrumento)
        {
            campo = Marshal.StringToHGlobalAuto(connected[fields[pos]]);
            datiStrumento = IntPtr.Zero;
        }

        public static void destroy()
        {
            connected = null;
        }
    }
}
