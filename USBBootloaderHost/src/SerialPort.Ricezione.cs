using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace USBBootloaderHost
{
    public partial class R232
    {
        /// <summary>
        /// Opens portaCom and starts the thread that reads the replies, since Mono never raises
        /// DataReceived. A port that cannot be opened stays closed.
        /// </summary>
        void Open()
        {
            try
            {
                portaCom.ReadTimeout = TIMEOUT;
                portaCom.Open();
                new Thread(Ricezione) { IsBackground = true }.Start();
            }
            catch (Exception)
            {
            }
        }

        public void Disconnect()
        {
            try
            {
                portaCom.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads the replies: STX, status, length (low, high), data, checksum (low, high), ETX. A
        /// complete reply sets pacchettoCompleto; one with a good checksum and status 0 also hands
        /// its data to the command in bootCommand and sets elaborazioneDati.
        /// </summary>
        void Ricezione()
        {
            System.IO.Ports.SerialPort porta = portaCom;
            List<byte> pacchetto = new List<byte>();
            while (porta.IsOpen)
            {
                int dato;
                try
                {
                    dato = porta.ReadByte();
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception)
                {
                    return;
                }
                if (pacchetto.Count == 0 && dato != STX)
                    continue;
                pacchetto.Add((byte)dato);
                inizioPacchetto = true;
                if (pacchetto.Count < 4 || pacchetto.Count < 7 + pacchetto[2] + (pacchetto[3] << 8))
                    continue;
                elaborazioneDati = Elabora(pacchetto.ToArray());
                pacchettoCompleto = true;
                pacchetto.Clear();
            }
        }

        bool Elabora(byte[] pacchetto)
        {
            int n = pacchetto.Length;
            if (pacchetto[1] != 0 || ((pacchetto.Take(n - 3).Sum(b => b) + pacchetto[n - 3] + (pacchetto[n - 2] << 8)) & 0xFFFF) != 0)
                return false;
            switch (bootCommand)
            {
                case GETFLASHSIZE:
                    startFlash = pacchetto[4] + (pacchetto[5] << 8);
                    endFlash = pacchetto[6] + (pacchetto[7] << 8);
                    break;
                case VERIFYROW:
                    rowCheckSum = pacchetto[4];
                    break;
                case VERIFYCHECKSUM:
                    applicationCheckSum = pacchetto[4];
                    break;
            }
            return true;
        }
    }
}
