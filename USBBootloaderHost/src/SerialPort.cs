/*
 * Flashes a device over a serial port from a text file of hex rows, using a packet-based
 * bootloader protocol. SendData enters the bootloader and reads the flash size, then parses each
 * row after the first. For each row it sends the data in chunks with SendDataCommand, sends the
 * last chunk with ProgramRowCommand, then checks the row with VerifyRowCommand and retries the row
 * when needed. Every command method builds one packet: STX, command code, little-endian length,
 * payload, a 16-bit two's-complement checksum of the earlier bytes, and ETX. It sends the packet
 * one byte at a time through SendByte and judges the reply only by the shared flags
 * inizioPacchetto, pacchettoCompleto and elaborazioneDati. All instances share the static
 * portaCom, which Connected creates and opens on first use.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.IO.Ports;

namespace USBBootloaderHost
{
    public partial class R232
    {
        #region costant
        /// <summary>
        /// Command codes; each command method writes its code into packet[1] and into bootCommand
        /// before sending.
        /// </summary>
        const Int32 VERIFYCHECKSUM = 49;
        const Int32 GETFLASHSIZE = 50;
        const Int32 ERASEROW = 52;
        const Int32 SYNCBOOTLOADER = 53;
        const Int32 SENDDATA = 55;
        const Int32 ENTERBOOTLOADER = 56;
        const Int32 PROGRAMROW = 57;
        const Int32 VERIFYROW = 58;
        const Int32 EXITBOOTLOADER = 59;
        /// <summary>
        /// STX is packet[0] of every packet built here, and ETX is always the last byte, placed
        /// right after the two checksum bytes.
        /// </summary>
        const Int32 STX = 1;
        const Int32 ETX = 23; // Last byte of each packet
        /// <summary>
        /// Used twice per command: as the write timeout for each single byte in SendByte, and as
        /// the one wait after sending before the reply flags are read a second time.
        /// </summary>
        private const int TIMEOUT = 500; //in ms
        #endregion
        #region data
        /// <summary>
        /// In this file endFlash and startFlash are only read, in the free-space check in SendData
        /// that runs after GetFlashSizeCommand.
        /// </summary>
        int endFlash;
        int startFlash;
        /// <summary>
        /// SendData accepts a row only when this equals the low checksum byte it computed from the
        /// row's data, and only after VerifyRowCommand returned true.
        /// </summary>
        int rowCheckSum;
        int applicationCheckSum;
        /// <summary>
        /// The finally block of SendData spins in an empty loop for as long as this is true.
        /// </summary>
        bool checkSumRicevuta;
        
        public string Port;
        public int BaudRate;

        /// <summary>
        /// Every command method sets these three flags to false before it sends. It returns true
        /// only when pacchettoCompleto and elaborazioneDati are both true after the send, with at
        /// most one TIMEOUT wait in between.
        /// </summary>
        public bool inizioPacchetto;
        public bool pacchettoCompleto;
        public bool elaborazioneDati;

        /// <summary>
        /// Holds the code of the last command sent; each command method assigns it before the first
        /// byte goes out.
        /// </summary>
        public Byte bootCommand;

        /// <summary>
        /// SendData throws "Spazio non sufficiente" when endFlash − startFlash is not larger than
        /// this value.
        /// </summary>
        public int numeroRigheEdit;
        public string FileName;

        /// <summary>
        /// Static, so every R232 instance writes to the same port object; Connected creates it once
        /// from the Port and BaudRate of the instance that first calls it.
        /// </summary>
        public static System.IO.Ports.SerialPort portaCom;
        #endregion
        /// <summary>
        /// Defaults: port COM11 at 9600 baud, and a file name that SendData joins to the
        /// application base directory.
        /// </summary>
        public R232()
        {
            Port = "COM11";
            BaudRate = 9600;
            FileName = @"aggiornamento.cyacd";
        }
        /// <summary>
        /// The file name is taken as relative: SendData prefixes it with
        /// AppDomain.CurrentDomain.BaseDirectory.
        /// </summary>
        public R232(string port, Int32 baudrate, string fileName)
        {
            Port = port;
            BaudRate = baudrate;
            FileName = fileName;
        }
        /// <summary>
        /// Returns true once every row has been programmed and verified. It returns false when one
        /// row still fails on its fourth attempt. It throws when the device does not answer
        /// EnterBootloaderCommand, when flash space is too small, or when the port is closed. Rows
        /// are parsed from hex text: characters 1–2 hold the array id, 3–6 the row number, 7–10 the
        /// data byte count, then the data, and the last two characters hold a further hex byte.
        /// </summary>
        public Boolean SendData()
        {
            int contRighe = 0;
            int fileLenght, loopCounter;
            int errorCounter, chunkCounter;
            long loopCounter2;
            string line, strTempData, strRowData, checkSumType;
            long lngAux1, lngAux2, lngSumOfData, lngAux3;
            long HexRow;
            long HexArray;
            int myCounter;
            string szTempSubstring;
            Byte TempHexByte;
            Boolean blnSentProgram;
            long lngDataLenght;
            long lngRowLenght;
            int sector;

            // The bootloader must acknowledge entry before anything else is sent; the 50 ms pauses
            // space out the next command and the flash-size request.
            if (EnterBootloaderCommand())
            {
                Thread.Sleep(50);
                GetFlashSizeCommand(0);
                Thread.Sleep(50);

                // Example: with endFlash 255, startFlash 30 and numeroRigheEdit 225, 225 <= 225,
                // so the port is disconnected and the method throws before any row is sent.
                if (endFlash - startFlash<=numeroRigheEdit)
                {
                    Disconnect();
                    throw new System.Exception("Spazio non sufficiente");
                }
                if (Connected())
                {
                    // The file is opened here only to read its length in bytes; the rows are read
                    // again below through a StreamReader on the same path.
                    using (FileStream fsSource = new FileStream(String.Format("{0}{1}", AppDomain.CurrentDomain.BaseDirectory, FileName), FileMode.Open, FileAccess.Read))
                    {
                        fsSource.Seek(0, SeekOrigin.Begin);
                        fileLenght = (Int32)fsSource.Length;
                        fsSource.Close();
                        fsSource.Dispose();
                    }
                    // Integer division, e.g. a 1186-byte file gives (1186 − 6) / 590 = 2.
                    sector = (fileLenght - 6) / 590;
                    // The finally block runs on every way out of this try: after the last row,
                    // after the return false below, and when a parse or send throws. So the
                    // checksum request, bootloader exit and disconnect happen in each case.
                    try
                    {

                        using (var sr = new StreamReader(String.Format("{0}{1}", AppDomain.CurrentDomain.BaseDirectory, FileName)))
                        {

                            // The first line is read and discarded, so the header is never parsed
                            // as a row.
                            line = sr.ReadLine();//lette la prima riga
                            while ((line = sr.ReadLine()) != null)
                            {
                                // The fields are hex. A line too short for these offsets throws
                                // ArgumentOutOfRangeException, which leaves through the finally
                                // block.
                                strTempData = line.Substring(1, 2);
                                // Convert.ToInt64 with base 16 throws FormatException on a non-hex
                                // character, which also leaves through the finally block.
                                HexArray = Convert.ToInt64(strTempData, 16);
                                strTempData = line.Substring(3, 2);
                                string strTemp2 = line.Substring(5, 2);
                                lngAux1 = Convert.ToInt64(strTempData, 16);
                                lngAux2 = Convert.ToInt64(strTemp2, 16);
                                // Row number is big-endian in the file: "00" and "05" give (0 <<
                                // 8) + 5 = 5.
                                HexRow = (lngAux1 << 8) + lngAux2;
                                strTempData = line.Substring(7, 2);
                                string strTemp3 = line.Substring(9, 2);
                                lngAux1 = Convert.ToInt64(strTempData, 16);
                                lngAux2 = Convert.ToInt64(strTemp3, 16);
                                lngRowLenght = (lngAux1 << 8) + lngAux2;
                                // Integer division: a row length of 128 gives 16, and a row length
                                // of 130 also gives 16.
                                lngDataLenght = lngRowLenght / 8;
                                // Two hex characters per data byte, so a row length of 128 takes
                                // 256 characters starting at index 11.
                                strRowData = line.Substring(11, (Int32)lngRowLenght * 2);
                                strTempData = line.Substring((Int32)(line.Length - 2), 2);
                                // The last two characters are parsed as hex and kept as a decimal
                                // string, e.g. "1F" becomes "31".
                                checkSumType = Convert.ToInt64(strTempData, 16).ToString();
                                lngSumOfData = 0;
                                // Each step adds two data bytes. With 256 characters the last step
                                // starts at 252 (252 < 254), so all 128 bytes are summed.
                                for (loopCounter = 0; loopCounter < strRowData.Length - 2; loopCounter = loopCounter + 4)
                                {
                                    strTempData = strRowData.Substring(loopCounter, 2);
                                    string strTemp1 = strRowData.Substring(loopCounter + 2, 2);
                                    lngAux1 = Convert.ToInt64(strTempData, 16);
                                    lngAux2 = Convert.ToInt64(strTemp1, 16);
                                    lngSumOfData = lngSumOfData + lngAux1 + lngAux2;
                                }
                                // Two's complement of the sum, keeping the low byte. Example: a
                                // data sum of 0x1234 gives −0x1234, whose low byte is 0xCC; that
                                // byte is the expected row checksum.
                                lngAux1 = ~lngSumOfData + 1;
                                TempHexByte = Convert.ToByte(lngAux1 & 0xFF);
                                lngAux3 = TempHexByte;
                                contRighe++;

                                myCounter = 0;
                                // One pass is one attempt at the whole row. myCounter counts
                                // attempts, and the loop stops after success or after the fourth
                                // attempt.
                                do
                                {
                                    myCounter++;
                                    blnSentProgram = false;
                                    errorCounter = 1;
                                    chunkCounter = 1;
                                    // Sends chunks 1 to 7 in order. A failed send does not advance
                                    // chunkCounter, so the same chunk is resent. The loop ends
                                    // after seven successes or when errorCounter passes 5, i.e.
                                    // after five failures in total for this attempt.
                                    do
                                    {
                                        // Chunk n starts at character 2 × lngDataLenght × (n − 1).
                                        // With lngDataLenght 16, chunk 1 starts at 0 and chunk 2
                                        // at 32, and each chunk is 32 characters long.
                                        loopCounter2 = lngDataLenght * 2 * (chunkCounter - 1);
                                        szTempSubstring = strRowData.Substring((Int32)(loopCounter2), ((Int32)lngDataLenght) * 2);
                                        if (SendDataCommand(szTempSubstring))
                                        {
                                            chunkCounter++;
                                        }
                                        else
                                        {
                                            errorCounter++;
                                        }
                                        // A 15 ms pause follows every chunk send, whether it
                                        // succeeded or not.
                                        Thread.Sleep(15);
                                    } while (chunkCounter <= 7 && errorCounter <= 5);

                                    if (errorCounter > 5)
                                    {
                                        // Too many chunk failures: the bootloader is resynced and
                                        // the outer loop restarts the row from chunk 1, with
                                        // blnSentProgram still false.
                                        SyncBootloaderCommand();
                                    }
                                    else
                                    {
                                        // chunkCounter is 8 here, so the eighth chunk (offset 224
                                        // for 16-byte chunks) travels inside the ProgramRow
                                        // packet. The row is therefore sent as 8 × lngDataLenght
                                        // bytes: all 128 bytes of a 128-byte row.
                                        loopCounter2 = lngDataLenght * 2 * (chunkCounter - 1);
                                        szTempSubstring = strRowData.Substring((Int32)(loopCounter2), ((Int32)lngDataLenght) * 2);

                                        ProgramRowCommand(HexArray, HexRow, szTempSubstring);
                                        Thread.Sleep(15); //15ms è il tempo che bisogna attendere dopo un Program Row Command
                                        // A row counts as written only if the verify command
                                        // succeeds and rowCheckSum matches lngAux3. A mismatch
                                        // with a successful verify just starts another attempt,
                                        // without erasing.
                                        if (VerifyRowCommand(HexArray, HexRow))
                                        {
                                            if (rowCheckSum == lngAux3)
                                            {
                                                blnSentProgram = true;
                                            }
                                        }
                                        else
                                        {
                                            // When the verify command itself fails, the row is
                                            // erased and the bootloader resynced before the next
                                            // attempt.
                                            EraseRowCommand(HexArray, HexRow);
                                            SyncBootloaderCommand();
                                        }
                                    }
                                } while (!blnSentProgram && myCounter <= 3);
                                // This check runs after the attempt loop ends, so reaching a
                                // fourth attempt leads here. ExitBootloaderCommand is sent, and
                                // the finally block then sends its own checksum request, exit and
                                // disconnect.
                                if (myCounter > 3)
                                {
                                    ExitBootloaderCommand();
                                    return false;
                                }
                            }
                        }
                    }
                    finally
                    {
                        // The result of the checksum request is not checked; the loop below waits
                        // only on checkSumRicevuta, which this method never changes.
                        VerifyChecksumCommand();
                        do
                        {
                        } while (checkSumRicevuta);
                        ExitBootloaderCommand();
                        Disconnect();
                    }
                    return true;
                }
                else
                {
                    // Reached when EnterBootloaderCommand succeeded but the port is no longer open
                    // by the time of the row transfer.
                    throw new System.Exception("Porta chiusa");
                }
            }
            else
            {
                Disconnect();
                throw new System.Exception("Strumento non in bootload mode");
            }
            return false;
        }

        /// <summary>
        /// Sends the no-payload checksum request: 7 bytes, with length 0. Example: STX 1 + code 49
        /// = 50, so the checksum bytes are 0xCE and 0xFF (low byte first), then ETX. Returns true
        /// only if the reply flags are both set within one TIMEOUT wait. Throws on a closed port or
        /// a failed byte send.
        /// </summary>
        bool VerifyChecksumCommand()
        {
            long i, j, lngSumOfData, lngAux1;
            Byte[] packet;
            long lngDataLenght = 0;
            inizioPacchetto = false;
            pacchettoCompleto = false;
            elaborazioneDati = false;
            if (Connected())
            {
                bootCommand = VERIFYCHECKSUM; //setto il tipo di comando da inviare
                i = 7;
                packet = new byte[i];
                packet[0] = STX;
                packet[1] = VERIFYCHECKSUM;
                packet[2] = Convert.ToByte(lngDataLenght & 0xFF);
                packet[3] = Convert.ToByte((lngDataLenght >> 8) & 0xFF);
                lngSumOfData = 0;
                for (j = 0; j < 4; j++)
                {
                    lngSumOfData = lngSumOfData + packet[j];
                }
                // Two's complement of the byte sum. The shift binds tighter than the mask, so
                // packet[5] is (lngAux1 >> 8) & 0xFF; for any sum from 1 to 256 that high byte is
                // 0xFF.
                lngAux1 = ~lngSumOfData + 1;
                packet[4] = Convert.ToByte(lngAux1 & 0xFF);
                packet[5] = Convert.ToByte(lngAux1 >> 8 & 0xFF);
                packet[6] = ETX;
                for (j = 0; j < i; j++)
                {
                    if (!SendByte(packet[j]))
                    {
                        throw new System.Exception("Errore 231 in SerialPort"); //errore nell'invio di un pacchetto, verificare la connessione, scollegare e ricollegare il cavo
                    }
                }
                // One wait only: if the reply has not completed after TIMEOUT ms, the check below
                // fails and the method returns false.
                if (!pacchettoCompleto || !elaborazioneDati) //se non ho ricevuto l'intero pacchetto aspetto
                {
                    Thread.Sleep(TIMEOUT);
                }
                if (pacchettoCompleto && elaborazioneDati)
                {
                    return true;
                }
            }
            else
            {
                throw new System.Exception("Porta chiusa");//la porta COM è chiusa
            }
            return false;
        }
        /// <summary>
        /// Same 7-byte, no-payload layout as the checksum request, with code 59. Checksum example:
        /// 1 + 59 = 60 gives 0xC4 then 0xFF. SendData calls this at the end of every run, and twice
        /// when a row fails for good.
        /// </summary>
        bool ExitBootloaderCommand()
        {
            long i, j, lngSumOfData, lngAux1;
            Byte[] packet;
            inizioPacchetto = false;
            pacchettoCompleto = false;
            elaborazioneDati = false;
            long lngDataLenght = 0;
            if (Connected())
            {
                bootCommand = EXITBOOTLOADER;
                i = 7;
                packet = new byte[i];
                packet[0] = STX;
                packet[1] = EXITBOOTLOADER;
                packet[2] = Convert.ToByte(lngDataLenght & 0xFF);
                packet[3] = Convert.ToByte((lngDataLenght >> 8) & 0xFF);
                lngSumOfData = 0;
                for (j = 0; j < 4; j++)
                {
                    lngSumOfData = lngSumOfData + packet[j];
                }
                lngAux1 = ~lngSumOfData + 1;
                packet[4] = Convert.ToByte(lngAux1 & 0xFF);
                packet[5] = Convert.ToByte(lngAux1 >> 8 & 0xFF);
                packet[6] = ETX;
                for (j = 0; j < i; j++)
                {
                    if (!SendByte(packet[j]))
                    {
                        throw new System.Exception("Errore 231 in SerialPort"); //errore nell'invio di un pacchetto, verificare la connessione, scollegare e ricollegare il cavo
                    }
                }
                if (!pacchettoCompleto || !elaborazioneDati) //se non ho ricevuto l'intero pacchetto aspetto
                {
                    Thread.Sleep(TIMEOUT);
                }
                if (pacchettoCompleto && elaborazioneDati)
                {
                    return true;
                }
            }
            else
            {
                throw new System.Exception("Porta chiusa");//la porta COM è chiusa
            }
            return false;
        }
        /// <summary>
        /// Builds a 10-byte packet with a 3-byte payload: the array id, then the row number low
        /// byte first. Convert.ToByte throws OverflowException for an array id outside 0–255. The
        /// checksum covers bytes 0 to 6, and the high bits of a row number above 0xFFFF are masked
        /// off.
        /// </summary>
        bool EraseRowCommand(long flashArrayID, long flashRowNumber)
        {
            long i, j, lngSumOfData, lngAux1;
            Byte[] packet;
            inizioPacchetto = false;
            pacchettoCompleto = false;
            elaborazioneDati = false;
            long lngDataLenght = 3;
            if (Connected())
            {
                bootCommand = ERASEROW;
                i = 10;
                packet = new byte[i];
                packet[0] = STX;
                packet[1] = ERASEROW;
                packet[2] = Convert.ToByte(lngDataLenght & 0xFF);
                packet[3] = Convert.ToByte((lngDataLenght >> 8) & 0xFF);
                packet[4] = Convert.ToByte(flashArrayID);
                // Row 0x0105 goes out as 0x05 then 0x01, the reverse of the big-endian order in
                // the source file.
                packet[5] = Convert.ToByte((flashRowNumber) & 0xFF);
                packet[6] = Convert.ToByte((flashRowNumber >> 8) & 0xFF);
                lngSumOfData = 0;
                for (j = 0; j < 7; j++)
                {
                    lngSumOfData = lngSumOfData + packet[j];
                }
                lngAux1 = ~lngSumOfData + 1;
                packet[7] = Convert.ToByte(lngAux1 & 0xFF);
                packet[8] = Convert.ToByte(lngAux1 >> 8 & 0xFF);
                packet[9] = ETX;
                for (j = 0; j < i; j++)
                {
                    if (!SendByte(packet[j]))
                    {
                        throw new System.Exception("Errore 231 in SerialPort"); //errore nell'invio di un pacchetto, verificare la connessione, scollegare e ricollegare il cavo
                    }
                }
                if (!pacchettoCompleto || !elaborazioneDati) //se non ho ricevuto l'intero pacchetto aspetto
                {
                    Thread.Sleep(TIMEOUT);
                }
                if (pacchettoCompleto && elaborazioneDati)
                {
                    return true;
                }
            }
            else
            {
                throw new System.Exception("Porta chiusa");//la porta COM è chiusa
            }
            return false;
        }
        /// <summary>
        /// Same 10-byte layout and checksum as EraseRowCommand, with code 58. Its true result is
        /// only the first half of row acceptance in SendData; rowCheckSum must also match.
        /// </summary>
        bool VerifyRowCommand(long flashArrayID, long flashRowNumber)
        {
            long i, j, lngSumOfData, lngAux1;
            Byte[] packet;
            inizioPacchetto = false;
            pacchettoCompleto = false;
            elaborazioneDati = false;
            long lngDataLenght = 3;
            if (Connected())
            {
                bootCommand = VERIFYROW;
                i = 10;
                packet = new byte[i];
                packet[0] = STX;
                packet[1] = VERIFYROW;
                packet[2] = Convert.ToByte(lngDataLenght & 0xFF);
                packet[3] = Convert.ToByte((lngDataLenght >> 8) & 0xFF);
                packet[4] = Convert.ToByte(flashArrayID);
                packet[5] = Convert.ToByte((flashRowNumber) & 0xFF);
                packet[6] = Convert.ToByte((flashRowNumber >> 8) & 0xFF);
                lngSumOfData = 0;
                for (j = 0; j < 7; j++)
                {
                    lngSumOfData = lngSumOfData + packet[j];
                }
                lngAux1 = ~lngSumOfData + 1;
                packet[7] = Convert.ToByte(lngAux1 & 0xFF);
                packet[8] = Convert.ToByte(lngAux1 >> 8 & 0xFF);
                packet[9] = ETX;
                for (j = 0; j < i; j++)
                {
                    if (!SendByte(packet[j]))
                    {
                        throw new System.Exception("Errore 231 in SerialPort"); //errore nell'invio di un pacchetto, verificare la connessione, scollegare e ricollegare il cavo
                    }
                }
                if (!pacchettoCompleto || !elaborazioneDati) //se non ho ricevuto l'intero pacchetto aspetto
                {
                    Thread.Sleep(TIMEOUT);
                }
                if (pacchettoCompleto && elaborazioneDati)
                {
                    return true;
                }
            }
            else
            {
                throw new System.Exception("Porta chiusa");//la porta COM è chiusa
            }
            return false;
        }
        /// <summary>
        /// Builds a packet of 10 + n bytes for n data bytes: header, array id, two row-number
        /// bytes, data, two checksum bytes, ETX. Example: a 32-character chunk gives n = 16, a
        /// length field of 19 and a 26-byte packet. The data fills indexes 7 to 22, the checksum 23
        /// and 24, and ETX 25. SendData passes the row's final chunk here.
        /// </summary>
        bool ProgramRowCommand(long flashArrayID, long flashRowNumber, string chunkData)
        {
            inizioPacchetto = false;
            pacchettoCompleto = false;
            elaborazioneDati = false;
            long i, j, lngSumOfData, lngAux1;
            
            Byte[] packet;
            string jStr;
            long loopCounter5;

            // Integer division: 32 characters give 16 data bytes, and an odd character count drops
            // the last character.
            long lngDataLenght = chunkData.Length / 2;
            long length = lngDataLenght + 3;//la lunghezza dei dati + 3 byte come richiesto dal DOC
            if (Connected())
            {
                bootCommand = PROGRAMROW;
                i = 7 + length;
                packet = new byte[i];
                packet[0] = STX;
                packet[1] = PROGRAMROW;
                packet[2] = Convert.ToByte(length & 0xFF); //lunghezza byte meno significativo dell data byte count
                packet[3] = Convert.ToByte((length >> 8) & 0xFF); //lunghezza byte più significativo del data byte count
                packet[4] = Convert.ToByte(flashArrayID);
                packet[5] = Convert.ToByte((flashRowNumber) & 0xFF);
                packet[6] = Convert.ToByte((flashRowNumber >> 8) & 0xFF);
                j = 7;
                // Each step reads four characters and writes two bytes. The step pattern assumes
                // an even byte count, so j ends at 7 + n and points at the first checksum slot.
                for (loopCounter5 = 0; loopCounter5 < lngDataLenght * 2; loopCounter5 = loopCounter5 + 4)
                {
                    jStr = chunkData.Substring((int)(loopCounter5), 2);
                    long lngAux = Convert.ToInt64(chunkData.Substring((int)(loopCounter5) + 2, 2), 16);
                    packet[j] = Convert.ToByte(jStr, 16);
                    j++;
                    packet[j] = Convert.ToByte(lngAux);
                    j++;
                }
                lngSumOfData = 0;
                // The checksum covers everything before j: the header, the id, the row bytes and
                // all data bytes.
                for (loopCounter5 = 0; loopCounter5 < j; loopCounter5++)
                {
                    lngSumOfData += packet[loopCounter5];
                }
                lngAux1 = ~lngSumOfData + 1;
                packet[j] = Convert.ToByte(lngAux1 & 0xFF);
                packet[j + 1] = Convert.ToByte(lngAux1 >> 8 & 0xFF);
                packet[j + 2] = ETX;
                for (j = 0; j < i; j++)
                {
                    if (!SendByte(packet[j]))
                    {
                        throw new System.Exception("Errore 266 in SerialPort"); //errore nell'invio di un pacchetto, verificare la connessione, scollegare e ricollegare il cavo
                    }
                }
                if (!pacchettoCompleto || !elaborazioneDati) //se non ho ricevuto l'intero pacchetto aspetto
                {
                    Thread.Sleep(TIMEOUT);
                }
                if (pacchettoCompleto && elaborazioneDati)
                {
                    return true;
                }
            }
            else
            {
                throw new System.Exception("Porta chiusa");//la porta COM è chiusa
            }
            return false;
        }
        /// <summary>
        /// Same 7-byte, no-payload layout, with code 53; checksum example: 1 + 53 = 54 gives 0xCA
        /// then 0xFF. SendData uses it to recover after repeated chunk failures or a failed row
        /// verify.
        /// </summary>
        bool SyncBootloaderCommand()
        {
            inizioPacchetto = false;
            pacchettoCompleto = false;
            elaborazioneDati = false;
            long i, j, lngSumOfData, lngAux1;
            Byte[] packet;
            long lngDataLenght = 0;
            if (Connected())
            {
                bootCommand = SYNCBOOTLOADER;
                i = 7;
                packet = new byte[i];
                packet[0] = STX;
                packet[1] = SYNCBOOTLOADER;
                packet[2] = Convert.ToByte(lngDataLenght & 0xFF);
                packet[3] = Convert.ToByte((lngDataLenght >> 8) & 0xFF);
                lngSumOfData = 0;
                for (j = 0; j < 4; j++)
                {
                    lngSumOfData = lngSumOfData + packet[j];
                }
                lngAux1 = ~lngSumOfData + 1;
                packet[4] = Convert.ToByte(lngAux1 & 0xFF);
                packet[5] = Convert.ToByte(lngAux1 >> 8 & 0xFF);
                // After the checksum loop j is 4, so j + 2 is index 6, the last slot of the 7-byte
                // packet.
                packet[j + 2] = ETX;
                for (j = 0; j < i; j++)
                {
                    if (!SendByte(packet[j]))
                    {
                        throw new System.Exception("Errore 231 in SerialPort"); //errore nell'invio di un pacchetto, verificare la connessione, scollegare e ricollegare il cavo
                    }
                }
                if (!pacchettoCompleto || !elaborazioneDati) //se non ho ricevuto l'intero pacchetto aspetto
                {
                    Thread.Sleep(TIMEOUT);
                }
                if (pacchettoCompleto && elaborazioneDati)
                {
                    return true;
                }
            }
            else
            {
                throw new System.Exception("Porta chiusa");//la porta COM è chiusa
            }
            return false;
        }
        /// <summary>
        /// Sends one chunk without programming it. The packet is 7 + n bytes for n data bytes:
        /// header, data from index 4, two checksum bytes, ETX. A 32-character chunk gives n = 16
        /// and a 23-byte packet. Returns false on a missing or late reply, which SendData counts in
        /// errorCounter.
        /// </summary>
        bool SendDataCommand(string chunkData)
        {
            inizioPacchetto = false;
            pacchettoCompleto = false;
            elaborazioneDati = false;
            long i, j, lngSumOfData, lngAux1;
            long loopCounter2;
            Byte[] packet;
            long lngDataLenght = chunkData.Length / 2;
            if (Connected())
            {
                bootCommand = SENDDATA;
                i = 7 + lngDataLenght;
                packet = new byte[i];
                packet[0] = STX;
                packet[1] = SENDDATA;
                packet[2] = Convert.ToByte(lngDataLenght & 0xFF);
                // Shifting left by eight leaves the low byte zero, so this length byte is always
                // 0; only packet[2] carries the length, which fits for chunks up to 255 bytes.
                packet[3] = Convert.ToByte(lngDataLenght << 8 & 0xFF);
                j = 4;
                // Two bytes per four characters, the same pairing as in ProgramRowCommand, so j
                // ends at 4 + n, the first checksum slot.
                for (loopCounter2 = 0; loopCounter2 < lngDataLenght * 2; loopCounter2 = loopCounter2 + 4)
                {
                    string szAux1 = chunkData.Substring((Int32)(loopCounter2), 2);
                    lngAux1 = Convert.ToInt64(chunkData.Substring((Int32)(loopCounter2) + 2, 2), 16);
                    Int64 lngAux2 = Convert.ToInt64(szAux1, 16);
                    packet[j] = Convert.ToByte(lngAux2);
                    j++;
                    packet[j] = Convert.ToByte(lngAux1);
                    j++;
                }
                lngSumOfData = 0;
                for (loopCounter2 = 0; loopCounter2 < j; loopCounter2++)
                {
                    lngSumOfData += packet[loopCounter2];
                }
                lngAux1 = ~lngSumOfData + 1;
                packet[j] = Convert.ToByte(lngAux1 & 0xFF);
                packet[j + 1]= Convert.ToByte(lngAux1 >> 8 & 0xFF);
                packet[j + 2] = ETX;
                for (j = 0; j < i; j++)
                {
                    if (!SendByte(packet[j]))
                    {
                        throw new System.Exception("Errore 227 in SerialPort"); //errore nell'invio di un pacchetto, verificare la connessione, scollegare e ricollegare il cavo
                    }
                }
                if (!pacchettoCompleto || !elaborazioneDati) //se non ho ricevuto l'intero pacchetto aspetto
                {
                    Thread.Sleep(TIMEOUT);
                }
                if (pacchettoCompleto && elaborazioneDati)
                {
                    return true;
                }
            }
            else
            {
                throw new System.Exception("Porta chiusa");//la porta COM è chiusa
            }
            return false;
        }
        /// <summary>
        /// Sends an 8-byte request with a 1-byte payload, the array id, whose low byte only is
        /// kept. Only the low checksum byte is computed, e.g. 1 + 50 + 1 + 0 = 52 for array 0 gives
        /// 0xCC. The high byte is fixed at 0xFF. SendData calls it with array 0 right before the
        /// free-space check.
        /// </summary>
        public Boolean GetFlashSizeCommand(Int32 flashArrayID)
        {
            inizioPacchetto = false;
            pacchettoCompleto = false;
            elaborazioneDati = false;
            if (Connected())
            {
                Int32 i, j, lngSumOfData, lngAux1;
                Byte[] packet;
                bootCommand = GETFLASHSIZE;
                i = 8;
                packet = new byte[i];
                packet[0] = STX;
                packet[1] = GETFLASHSIZE;
                // Length field of 1, little-endian, matching the single payload byte at index 4.
                packet[2] = 1;
                packet[3] = 0;
                packet[4] = Convert.ToByte(flashArrayID & 0xFF);
                lngSumOfData = 0;
                for (j = 0; j < 5; j++)
                {
                    lngSumOfData += packet[j];
                }
                lngAux1 = ~lngSumOfData + 1;
                packet[5] = Convert.ToByte(lngAux1 & 0xFF);
                // Fixed 0xFF equals the computed high byte whenever the byte sum is between 1 and
                // 256, which holds here because STX and the code alone sum to 51.
                packet[6] = 0xFF;
                packet[7] = ETX;
                for (j = 0; j < i; j++)
                {
                    if (!SendByte(packet[j]))
                    {
                        throw new System.Exception("Errore 93 in SerialPort"); //errore nell'invio di un pacchetto, verificare la connessione, scollegare e ricollegare il cavo
                    }
                }
                if (!pacchettoCompleto || !elaborazioneDati) //se non ho ricevuto l'intero pacchetto aspetto
                {
                    Thread.Sleep(TIMEOUT);
                }
                if (pacchettoCompleto && elaborazioneDati)
                {
                    return true;
                }
            }
            else
            {
                throw new System.Exception("Porta chiusa");//la porta COM è chiusa
            }
            return false;
        }
        /// <summary>
        /// Sends the 7-byte entry packet with no payload. The checksum low byte is 1 + 56 = 57,
        /// which gives 0xC7, and the high byte is fixed at 0xFF. SendData goes on only when this
        /// returns true; otherwise it disconnects and throws "Strumento non in bootload mode".
        /// </summary>
        public Boolean EnterBootloaderCommand()
        {
            inizioPacchetto = false;
            pacchettoCompleto = false;
            elaborazioneDati = false;
            if (Connected())
            {
                Int32 i, j, lngSumOfData, lngAux1;
                Byte[] packet;
                bootCommand = ENTERBOOTLOADER;
                i = 7;
                packet = new byte[i];
                packet[0] = STX;
                packet[1] = ENTERBOOTLOADER;
                packet[2] = 0;
                packet[3] = 0;
                lngSumOfData = 0;
                for (j = 0; j < 4; j++)
                {
                    lngSumOfData += packet[j];
                }
                lngAux1 = ~lngSumOfData + 1;
                packet[4] = Convert.ToByte(lngAux1 & 0xFF);
                packet[5] = 0xFF;
                packet[6] = ETX;
                for (j = 0; j < i; j++)
                {
                    if (!SendByte(packet[j]))
                    {
                        throw new System.Exception("Errore 82 in SerialPort"); //errore nell'invio di un pacchetto, verificare la connessione, scollegare e ricollegare il cavo
                    }
                }
                // Entry is judged like every other command: one TIMEOUT wait, then both reply
                // flags must be true.
                if (!pacchettoCompleto || !elaborazioneDati) //se non ho ricevuto l'intero pacchetto aspetto
                {
                    Thread.Sleep(TIMEOUT);
                }
                if (pacchettoCompleto && elaborazioneDati)
                {
                    return true;
                }
            }
            else
            {
                throw new System.Exception("Porta chiusa");//la porta COM è chiusa
            }
            return false;
        }
        /// <summary>
        /// Writes a single byte. WriteTimeout is set again on every call, and any exception from
        /// the write, including a timeout, becomes false. The calling command methods turn that
        /// false into their own exception, so a partly sent packet is never retried here.
        /// </summary>
        Boolean SendByte(byte packet)
        {
            byte[] buffer = new byte[] { packet };
            try
            {
                portaCom.WriteTimeout = TIMEOUT;
                portaCom.Write(buffer, 0, buffer.Length);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Every command method calls this first and throws "Porta chiusa" when it returns false,
        /// so no packet bytes are sent on a closed port.
        /// </summary>
        Boolean Connected()
        {
            // portaCom is static, so the first instance that calls this fixes the port name and
            // baud rate for every later instance. The port is created and opened here; one that
            // cannot be opened stays closed.
            portaCom = portaCom ?? new System.IO.Ports.SerialPort(Port, BaudRate);
            if (!portaCom.IsOpen)
                Open();
            return portaCom.IsOpen;
        }
    }
}
