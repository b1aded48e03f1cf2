// Stand-in for Form7VersionRpm.exe, the separate version tool that ThreadVersion.VersionUsb starts
// from the program's folder: it only shows that it was started, on its console and in
// Form7VersionRpm.log beside it.
using System;
using System.IO;

namespace Form7VersionRpm
{
    static class Program
    {
        static void Main()
        {
            string message = "Form7VersionRpm started " + DateTime.Now;
            Console.WriteLine(message);
            File.AppendAllText(AppDomain.CurrentDomain.BaseDirectory + "Form7VersionRpm.log", message + Environment.NewLine);
        }
    }
}
