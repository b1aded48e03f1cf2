using Microsoft.Win32;
namespace USBBootloaderHost
{
    class EndProcess
    {

        public EndProcess()
        {

            regedit = Registry.CurrentUser;

            regedit = regedit.OpenSubKey(@"Software\Ralrovik\VERIFICARS", true);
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
            object Tmp;
            Tmp = regedit.GetValue("flagReboot");
            if (Tmp != null)
                return Tmp.ToString() == "1" ? true : false;
            return false;
        }
        private RegistryKey regedit;
    }
}
