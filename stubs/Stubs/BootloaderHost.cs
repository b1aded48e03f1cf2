// Stand-in for Cypress's BootLoader_Utils.dll, the bootloader host library, with the two wrappers
// the wizard calls: Bootloader_Utils (USB) and Bootload_Utils_Rs_232 (RS-232), one implementation
// behind both. It programs a .cyacd file (a header line: silicon ID, revision, checksum type; then
// rows ':' array, row, length, data, checksum, in hex) through the caller's callbacks with the
// bootloader packets that BootloaderDevice answers.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Stubs;

namespace USBBootloaderHost.Load_Bootloader
{
    /// <summary>Bit values, so that a result can be told apart with a bit test.</summary>
    public enum ReturnCodes
    {
        CYRET_SUCCESS = 0,
        CYRET_ERR_DEVICE = 0x01,
        CYRET_ERR_LENGTH = 0x02,
        CYRET_ERR_DATA = 0x04,
        CYRET_ERR_CHECKSUM = 0x08,
        CYRET_ERR_COMM = 0x2000,
    }

    /// <summary>
    /// The callbacks and their table, the same for both wrappers.
    /// </summary>
    public abstract class BootloaderCallbacks
    {
        public delegate int OpenConnection_USB();
        public delegate int CloseConnection_USB();
        public delegate int ReadData_USB(IntPtr buffer, int size);
        public delegate int WriteData_USB(IntPtr buffer, int size);
        public delegate void CyBtldr_ProgressUpdate(byte arrayID, ushort rowNum);

        public struct CyBtldr_CommunicationsData
        {
            public OpenConnection_USB OpenConnection;
            public CloseConnection_USB CloseConnection;
            public ReadData_USB ReadData;
            public WriteData_USB WriteData;
            public int MaxTransferSize;
        }
    }

    public abstract class Bootloader_Utils : BootloaderCallbacks
    {
        public const int CYRET_SUCCESS = 0;

        /// <summary>
        /// This stub ignores appId and always programs the single application in the file, while
        /// the real CyBtldr_Program passes appId to the bootloader to choose between applications
        /// on a multi-application device.
        /// </summary>
        public static int CyBtldr_Program(string file, byte[] securityKey, byte appId, ref CyBtldr_CommunicationsData comm, CyBtldr_ProgressUpdate update)
        {
            return new BootloaderHost(comm).Program(file, securityKey, update);
        }
    }

    class BootloaderHost
    {
        class Failure : Exception
        {
            public readonly ReturnCodes Code;
            public Failure(ReturnCodes code) { Code = code; }
        }

        readonly BootloaderCallbacks.CyBtldr_CommunicationsData comm;

        public BootloaderHost(BootloaderCallbacks.CyBtldr_CommunicationsData comm)
        {
            this.comm = comm;
        }

        public int Program(string file, byte[] securityKey, BootloaderCallbacks.CyBtldr_ProgressUpdate update)
        {
            // A missing or unreadable file throws here in this stub, while the real library
            // reports it as an error code.
            string[] lines = File.ReadAllLines(file);
            try
            {
                if (comm.OpenConnection() != 0)
                    return (int)ReturnCodes.CYRET_ERR_COMM;
                byte[] reply = Send(0x38, securityKey == null ? new byte[0] : securityKey.Take(6).ToArray(), 8);
                if (reply[1] != 0)
                    return (int)ReturnCodes.CYRET_ERR_LENGTH;
                // This stub checks only the header's silicon ID and revision and always uses the
                // sum checksum, while the real host reads the checksum type from the header and
                // uses a CRC when it is set.
                if (BitConverter.ToUInt32(reply, 4) != Convert.ToUInt32(lines[0].Substring(0, 8), 16) || reply[8] != Convert.ToByte(lines[0].Substring(8, 2), 16))
                    return (int)ReturnCodes.CYRET_ERR_DEVICE;
                foreach (string line in lines.Skip(1).Where(l => l.StartsWith(":")))
                {
                    byte[] record = BootloaderDevice.Hex(line.Substring(1));
                    byte[] row = { record[0], record[2], record[1] };
                    byte[] data = record.Skip(5).Take((record[3] << 8) + record[4]).ToArray();
                    int sent = 0;
                    while (data.Length - sent > comm.MaxTransferSize - 10)
                    {
                        int size = Math.Min(comm.MaxTransferSize - 7, data.Length - sent);
                        Command(0x37, data.Skip(sent).Take(size).ToArray(), 0);
                        sent += size;
                    }
                    Command(0x39, row.Concat(data.Skip(sent)).ToArray(), 0);
                    if (Command(0x3A, row, 1)[4] != BootloaderDevice.Checksum(data))
                        return (int)ReturnCodes.CYRET_ERR_CHECKSUM;
                    update(record[0], (ushort)((record[1] << 8) + record[2]));
                }
                if (Command(0x31, new byte[0], 1)[4] == 0)
                    return (int)ReturnCodes.CYRET_ERR_CHECKSUM;
                Send(0x3B, new byte[0], -1);
                return (int)ReturnCodes.CYRET_SUCCESS;
            }
            catch (Failure failure)
            {
                return (int)failure.Code;
            }
            finally
            {
                comm.CloseConnection();
            }
        }

        byte[] Command(byte command, byte[] data, int replyData)
        {
            byte[] reply = Send(command, data, replyData);
            if (reply[1] != 0)
                throw new Failure(ReturnCodes.CYRET_ERR_DATA);
            return reply;
        }

        /// <summary>Sends a packet and reads its reply, of replyData data bytes; none when it is -1.</summary>
        byte[] Send(byte command, byte[] data, int replyData)
        {
            byte[] packet = BootloaderDevice.Packet(command, data);
            byte[] reply = new byte[7 + Math.Max(replyData, 0)];
            IntPtr buffer = Marshal.AllocHGlobal(Math.Max(packet.Length, reply.Length));
            try
            {
                Marshal.Copy(packet, 0, buffer, packet.Length);
                if (comm.WriteData(buffer, packet.Length) != 0)
                    throw new Failure(ReturnCodes.CYRET_ERR_COMM);
                if (replyData < 0)
                    return null;
                if (comm.ReadData(buffer, reply.Length) != 0)
                    throw new Failure(ReturnCodes.CYRET_ERR_COMM);
                Marshal.Copy(buffer, reply, 0, reply.Length);
                return reply;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}

namespace UARTBootloaderHost
{
    using USBBootloaderHost.Load_Bootloader;

    public abstract class Bootload_Utils_Rs_232 : BootloaderCallbacks
    {
        public static int CyBtldr_Program(string file, ref CyBtldr_CommunicationsData comm, CyBtldr_ProgressUpdate update)
        {
            return new BootloaderHost(comm).Program(file, null, update);
        }
    }
}
