/*
 * Waits two seconds, then launches an executable from the application's base directory.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace USBBootloaderHost
{
    class ThreadVersion
    {
        public static void VersionUsb()
        {
            Thread.Sleep(2000);
            Process.Start(AppDomain.CurrentDomain.BaseDirectory + "Form7VersionRpm.exe");
        }
    }
}
