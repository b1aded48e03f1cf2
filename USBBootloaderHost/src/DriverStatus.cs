using System.Runtime.InteropServices; // attiva accessi a codice unmanaged

namespace USBBootloaderHost
{
    public class DriverStatus
    // driver status detect installation driver process
    {
        [DllImport("setupapi.dll", EntryPoint = "CMP_WaitNoPendingInstallEvents", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern uint pCMP_WaitNoPendingInstallEvents(uint TimeOut);

        public bool IsDeviceInstallInProgress()
        {
            return (pCMP_WaitNoPendingInstallEvents(1000) != 0);

        }
    }

}
