/*
 * Stores status flags as integers under one current-user registry key, opened writable in the
 * constructor and reused by every method. Each setter except FlagHeartBeat also resets the
 * heartbeat value to 0.
 */
using Microsoft.Win32;
namespace USBBootloaderHost
{
    class EndProcess
    {

        public EndProcess()
        {

            regedit = Registry.CurrentUser;

            regedit = regedit.OpenSubKey(@"Software\Ralrovik\VERIFICARS", true);
            // Retries with the path in upper case; if both opens fail the field stays null and
            // later calls throw.
            if (regedit == null)
                regedit = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\RALROVIK\VERIFICARS", true);
        }
        public void FlagAttivazione(bool on)
        {
            regedit.SetValue("flagAttesa", on ? 1 : 0);
            FlagHeartBeat(false);

        }
        public void FlagAttivazioneAbort()
        {

            regedit.SetValue("flagAttesa", 2);
            FlagHeartBeat(false);

        }


        public void FlagHeartBeat(bool on)
        {
            regedit.SetValue("flagAttesaInstallazione", on ? 1 : 0);
        }


        public void FlagWindows7(bool on)
        {
            regedit.SetValue("flagReboot", on ? 1 : 0);
            FlagHeartBeat(false);
        }

        public bool FlagWindows7On()
        {
            // A missing value reads as false, and only a stored 1 counts as on.
            object value = regedit.GetValue("flagReboot");
            if (value != null)
                return value.ToString() == "1";
            return false;
        }
        private RegistryKey regedit;
    }
}
