// Stand-in for the serial line: the RS-232 cable and the instrument's bootloader behind it (a
// BootloaderDevice). socat makes a pseudo-terminal pair; the wizard's serial port points at one
// end, this program serves the other:
//   socat pty,raw,echo=0,link=COM11 pty,raw,echo=0,link=/tmp/dev-end &
//   mono SerialLine.exe /tmp/dev-end bootloader-device
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Stubs;

namespace SerialLine
{
    static class Program
    {
        static void Main(string[] args)
        {
            BootloaderDevice device = new BootloaderDevice(args[1]);
            List<byte> received = new List<byte>();
            byte[] buffer = new byte[256];
            using (FileStream line = new FileStream(args[0], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1))
            {
                int count;
                while ((count = line.Read(buffer, 0, buffer.Length)) > 0)
                {
                    received.AddRange(buffer.Take(count));
                    while (true)
                    {
                        int skip = received.IndexOf(BootloaderDevice.STX);
                        received.RemoveRange(0, skip < 0 ? received.Count : skip);
                        int length = BootloaderDevice.PacketLength(received);
                        if (length == 0 || received.Count < length)
                            break;
                        byte[] reply = device.Answer(received.Take(length).ToArray());
                        received.RemoveRange(0, length);
                        if (reply != null)
                            line.Write(reply, 0, reply.Length);
                    }
                }
            }
        }
    }
}
