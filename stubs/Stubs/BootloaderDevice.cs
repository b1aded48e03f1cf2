// Stand-in for the instrument's bootloader (a device, not rebuilt), behind the CyUSB stand-in and
// the serial line stand-in. It answers the bootloader packets: STX, command, length (low, high),
// data, checksum (low, high: the two's complement of the sum of the bytes before it), ETX; a reply
// has a status byte (0 for success) where the command stands. It holds the rows it is given and on
// exit writes them, in the .cyacd row form, to the file its settings name.
// Settings, one "Name=value" a line: SiliconId (8 hex digits), SiliconRev (2 hex digits),
// Key (12 hex digits, optional: the security key that enter bootloader must carry),
// Rows (the file the rows are written to, relative to the settings file's folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Stubs
{
    public class BootloaderDevice
    {
        public const byte STX = 0x01, ETX = 0x17;
        const byte ERR_CHECKSUM = 1, ERR_COMMAND = 2, ERR_KEY = 3;
        const ushort FIRST_ROW = 0, LAST_ROW = 0x3FF;
        readonly uint siliconId;
        readonly byte siliconRev;
        readonly byte[] key;
        readonly string rowsFile;
        readonly List<byte> buffer = new List<byte>();
        readonly SortedDictionary<int, byte[]> rows = new SortedDictionary<int, byte[]>();

        public BootloaderDevice(string settingsFile)
        {
            Dictionary<string, string> settings = Settings.Read(settingsFile);
            siliconId = Convert.ToUInt32(settings["SiliconId"], 16);
            siliconRev = Convert.ToByte(settings["SiliconRev"], 16);
            key = settings.ContainsKey("Key") ? Hex(settings["Key"]) : null;
            rowsFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(settingsFile)), settings["Rows"]);
        }

        /// <summary>The length of the packet that data starts with, 0 while its header is incomplete.</summary>
        public static int PacketLength(IList<byte> data)
        {
            return data.Count < 4 ? 0 : 7 + data[2] + (data[3] << 8);
        }

        public static byte[] Packet(byte code, byte[] data)
        {
            List<byte> packet = new List<byte> { STX, code, (byte)data.Length, (byte)(data.Length >> 8) };
            packet.AddRange(data);
            int checksum = -packet.Sum(b => b);
            packet.AddRange(new[] { (byte)checksum, (byte)(checksum >> 8), ETX });
            return packet.ToArray();
        }

        public static byte Checksum(IEnumerable<byte> data)
        {
            return (byte)-data.Sum(b => b);
        }

        public static byte[] Hex(string text)
        {
            return Enumerable.Range(0, text.Length / 2).Select(i => Convert.ToByte(text.Substring(i * 2, 2), 16)).ToArray();
        }

        /// <summary>Answers one packet (anything after it is ignored); null for a command with no reply.</summary>
        public byte[] Answer(byte[] packet)
        {
            int length = PacketLength(packet);
            if (length == 0 || packet.Length < length || packet[0] != STX || packet[length - 1] != ETX
                || (ushort)(packet.Take(length - 3).Sum(b => b) + packet[length - 3] + (packet[length - 2] << 8)) != 0)
                return Packet(ERR_CHECKSUM, new byte[0]);
            byte[] data = packet.Skip(4).Take(length - 7).ToArray();
            byte[] row;
            switch (packet[1])
            {
                case 0x38: // enter bootloader
                    if (key != null && !data.SequenceEqual(key))
                        return Packet(ERR_KEY, new byte[0]);
                    buffer.Clear();
                    return Packet(0, BitConverter.GetBytes(siliconId).Concat(new byte[] { siliconRev, 1, 0, 0 }).ToArray());
                case 0x32: // flash size
                    return Packet(0, BitConverter.GetBytes(FIRST_ROW).Concat(BitConverter.GetBytes(LAST_ROW)).ToArray());
                case 0x37: // send data
                    buffer.AddRange(data);
                    return Packet(0, new byte[0]);
                case 0x39: // program row
                    buffer.AddRange(data.Skip(3));
                    rows[RowKey(data)] = buffer.ToArray();
                    buffer.Clear();
                    return Packet(0, new byte[0]);
                case 0x34: // erase row
                    rows.Remove(RowKey(data));
                    return Packet(0, new byte[0]);
                case 0x3A: // verify row
                    rows.TryGetValue(RowKey(data), out row);
                    return Packet(0, new[] { Checksum(row ?? new byte[0]) });
                case 0x31: // verify checksum
                    return Packet(0, new[] { (byte)(rows.Count > 0 ? 1 : 0) });
                case 0x35: // sync
                    buffer.Clear();
                    return null;
                case 0x3B: // exit
                    File.WriteAllLines(rowsFile, rows.Select(r => RowLine(r.Key, r.Value)));
                    return null;
                default:
                    return Packet(ERR_COMMAND, new byte[0]);
            }
        }

        static int RowKey(byte[] data)
        {
            return (data[0] << 16) + data[1] + (data[2] << 8);
        }

        static string RowLine(int rowKey, byte[] data)
        {
            byte[] record = new[] { (byte)(rowKey >> 16), (byte)(rowKey >> 8), (byte)rowKey, (byte)(data.Length >> 8), (byte)data.Length }
                .Concat(data).ToArray();
            return ":" + BitConverter.ToString(record).Replace("-", "") + Checksum(record).ToString("X2");
        }
    }
}
