/*
 * Fetches firmware files over HTTP into a local folder, in one of two modes chosen by the
 * constructor. The parameterless constructor reads USB and RS-232 links from a downloaded INI, and
 * DownloadFile(type_port) saves the chosen one. The Uri constructor downloads a hex-encoded,
 * RC4-encrypted JSON list of Prt entries and accepts it only if its CRC32 matches a separately
 * downloaded signature. DownloadFile() then saves each entry whose content CRC32 matches its
 * listed value. Both download methods first delete old .cyacd files from download_path, which
 * SetDownloadPath can change beforehand.
 */
using DownloadFw.Models;
using Force.Crc32;
using IniParser;
using IniParser.Exceptions;
using IniParser.Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Ralrovik;

namespace DownloadFw
{
    public class Download
    {
        /// <summary>
        /// Selectors for DownloadFile(UInt16): 0 picks link_usb and 1 picks link_rs232; any other
        /// value throws ArgumentException.
        /// </summary>
        public const UInt16 USB = 0;
        public const UInt16 RS_232 = 1;
        private const string INI_URL = "http://www.update-server.example/DOWNLOAD/UPDATE.ini";
        private const string DAT_URL = "http://www.firmware-server.example/prt/ListaFw.dat";
        private const string SIGN_URL = "http://www.firmware-server.example/prt/sign.dat";
        private const string CYACD_EXTENSION = ".cyacd";
        /// <summary>
        /// RemoveMoreFileCyacd keeps any file whose name contains this text; the match is
        /// case-sensitive.
        /// </summary>
        private const string AGGIORNAMENTO = "aggiornamento";

        //PRT
        private string link_usb;
        private string link_rs232;
        /// <summary>
        /// Holds the raw downloaded text: the INI in the first constructor, the hex-encoded DAT in
        /// the second.
        /// </summary>
        private string ini_file;

        /// <summary>
        /// Defaults to the application base directory plus "Upgrade"; file paths are built as
        /// download_path, a backslash, then the file name.
        /// </summary>
        private string download_path;
        private WebClient webClient;
        /// <summary>
        /// Starts empty, so DownloadFile() does nothing unless the Uri constructor accepted a
        /// non-empty list.
        /// </summary>
        private List<Prt> ParAna = new List<Prt>();

        public Download()
        {
            download_path = string.Format(@"{0}Upgrade", AppDomain.CurrentDomain.BaseDirectory);

            #region Download INI file
            webClient = new WebClient();
            ini_file = webClient.DownloadString(INI_URL);
            var parser = new StringIniParser();
            IniData data = parser.ParseString(ini_file);
            // Each link is set only when the PRT section gives a non-empty value. Otherwise the
            // field stays null, and the matching DownloadFile(type_port) call returns false.
            if (!string.IsNullOrEmpty(data["PRT"]["LinkUSB"]))
            {
                link_usb = data["PRT"]["LinkUSB"];
            }
            if (!string.IsNullOrEmpty(data["PRT"]["LinkRS232"]))
            {
                link_rs232 = data["PRT"]["LinkRS232"];
            }
            webClient.Dispose();
            #endregion
        }
        public Download(Uri dat_uri)
        {
            #region Tento il download della firma del file .dat in STRING
            webClient = new WebClient();
            // This text is compared with the uppercase hex CRC32 that CriptareCrc32 computes over
            // the decrypted JSON.
            string firmaDat = webClient.DownloadString(SIGN_URL);
            webClient.Dispose();
            #endregion

            dat_uri = string.IsNullOrEmpty(dat_uri.AbsoluteUri) ? new Uri(DAT_URL) : dat_uri;

            download_path = string.Format(@"{0}Upgrade", AppDomain.CurrentDomain.BaseDirectory);

            #region Download DAT file - Lista PRT - DAT STRING
            webClient = new WebClient();
            ini_file = webClient.DownloadString(dat_uri);

            List<Prt> parAna = EstraePrtList(ini_file, "DAT_PASSWORD_PLACEHOLDER", firmaDat);
            // The list is replaced only when decryption, the signature check and parsing produced
            // at least one entry; otherwise ParAna stays empty.
            if (parAna != null && parAna.Count > 0)
            {
                link_usb = "";
                ParAna = parAna;
            }
            webClient.Dispose();
            #endregion
        }

        public List<Prt> GetPrtList()
        {
            // Returns the same list instance this object holds, so changes made by the caller
            // affect later DownloadFile() calls.
            return ParAna;
        }

        #region Metodi dello stato della classe "costruito con paramatro DAT"
        /// <param name="file_dat">DAT in Stringa</param>
        private List<Prt> EstraePrtList(string file_dat, string pw, string sign)
        {
            // Steps: hex text to bytes, bytes to UTF-8 text, RC4 with pw, CRC32 of the result
            // compared with sign, then JSON parsing. A signature mismatch or any exception
            // (odd-length or non-hex input, bad JSON) returns an empty list rather than null.
            List<Prt> parAna = new List<Prt>();
            try
            {
                //La stringa va convertita prima da HEX a ByteStream 
                string dataDecifrato = Encoding.UTF8.GetString(HexStringToBytes(file_dat));
                Rc4 decript = new Rc4();
                //Decifro il contenuto del DAT che dovrebbe contenere il Json della lista PRT
                string jsonPrtFromDat = new string(decript.CriptaDecripta(dataDecifrato.ToCharArray(), pw.ToCharArray()));
                //Calcolo la fima del Json, per verificare l'autenticità del contenuto DAT
                string dataJsonCrc32 = CriptareCrc32(jsonPrtFromDat);
                //Controllo la firma del Json con la firma ricevuta
                if (dataJsonCrc32 == sign)
                {
                    parAna = JsonConvert.DeserializeObject<List<Prt>>(jsonPrtFromDat);

                }
            }
            catch
            {
                //error
            }

            return parAna;
        }

        /// <summary>
        /// Returns true only when the CRC32 text of the content equals sign. With a null or empty
        /// pw the content is hashed as given; otherwise it is first hex-decoded and RC4-decrypted
        /// like the DAT list. Any exception yields false.
        /// </summary>
        private bool VerificaFw(string file, string pw, string sign)
        {
            bool bRet = false;
            try
            {
                string dataDecifrato;
                if (!string.IsNullOrEmpty(pw))
                {
                    //La stringa va convertita prima da HEX a ByteStream 
                    string file_string = Encoding.UTF8.GetString(HexStringToBytes(file));
                    Rc4 decript = new Rc4();
                    dataDecifrato = new string(decript.CriptaDecripta(file_string.ToCharArray(), pw.ToCharArray()));
                }
                else
                {
                    dataDecifrato = file;
                }
                string dataCrc32 = CriptareCrc32(dataDecifrato);
                bRet = dataCrc32 == sign;
            }
            catch
            {
                //error
            }

            return bRet;
        }
        #endregion


        #region Metodi sia Ana che Ptr
        /// <summary>
        /// Computes CRC32 over the UTF-8 bytes of v and returns uppercase hex without leading
        /// zeros, so signatures must use the same form: a CRC of 0x0012ABCD gives "12ABCD". The
        /// buffer has four spare bytes because ComputeAndWriteToEnd hashes all but the last four
        /// and writes the CRC into them.
        /// </summary>
        private string CriptareCrc32(string v)
        {
            byte[] dataToCheckByte = Encoding.UTF8.GetBytes(v);
            byte[] dataRisultantByte = new byte[dataToCheckByte.Length + 4];
            dataToCheckByte.CopyTo(dataRisultantByte, 0);
            string crc32 = Crc32Algorithm.ComputeAndWriteToEnd(dataRisultantByte).ToString("X");
            // Re-checks the CRC just written at the end of the buffer; a failure raises an
            // exception that the callers' catch blocks turn into an empty list or false.
            if (!Crc32Algorithm.IsValidWithCrcAtEnd(dataRisultantByte))
            {
                throw new InvalidOperationException("I dati sono stati manomessi");
            }
            return crc32;

        }

        /// <summary>
        /// Turns each pair of hex digits into one byte, so "0A1F" becomes {0x0A, 0x1F}. Null or
        /// odd-length input throws here, and a non-hex pair makes Convert.ToByte throw.
        /// </summary>
        private byte[] HexStringToBytes(string hexString)
        {
            if (hexString == null)
            {
                throw new ArgumentNullException("hexString");
            }
            else if (hexString.Length % 2 != 0)
            {
                throw new ArgumentException("hexString must have an even length", "hexString");
            }
            byte[] bytes = new byte[hexString.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                string currentHex = hexString.Substring(i * 2, 2);
                bytes[i] = Convert.ToByte(currentHex, 16);
            }
            return bytes;
        }
        #endregion


        /// <summary>
        /// Saves every listed firmware whose content passes its CRC32 check and is not already in
        /// download_path. An entry that fails the check is skipped without changing the result;
        /// false means at least one save threw. The first DownloadString of each entry is outside
        /// the try, so its failure reaches the caller.
        /// </summary>
        public bool DownloadFile()
        {
            bool bRet = true;
            string[] urlAndName = null;
            webClient = webClient ?? new WebClient();
            // Runs before the existence checks, so .cyacd files already present (except
            // aggiornamento ones) are deleted and then downloaded again.
            RemoveMoreFileCyacd();

            foreach (var item in ParAna) 
            {
                string dataPrt = webClient.DownloadString(item.LinkUsb);
                webClient.Dispose();

                //Controllo la firma del Prt con la firma del PRT nel DAT
                if (VerificaFw(dataPrt, null, item.Crc32))
                {
                    try
                    {
                        urlAndName = GetFileNameAndUrl(item.LinkUsb);
                        // A file that already exists under the same name is left as it is and not
                        // downloaded again; a new one is created empty and then overwritten by the
                        // download.
                        if (!File.Exists(string.Format(@"{0}\{1}", download_path, urlAndName[1])))
                        {
                            using (File.Create(string.Format(@"{0}\{1}", download_path, urlAndName[1])))
                            {
                            }
                            webClient.DownloadFile(string.Format(@"http://{0}", urlAndName[0].Replace("http://","")), string.Format(@"{0}\{1}", download_path, urlAndName[1]));
                            webClient.Dispose();
                        }
                    }
                    catch(Exception){
                      //error
                      bRet = false;
                    }

                }
            }

            return bRet;
        }


        /// <summary>
        /// Downloads the single firmware named by the INI link for the chosen port and always
        /// overwrites the local copy, with no CRC check. Returns false when the link is missing;
        /// network or file errors after that reach the caller.
        /// </summary>
        public bool DownloadFile(UInt16 type_port)
        {
            string[] urlAndName = null;
            webClient = webClient ?? new WebClient();
            switch (type_port)
            {
                case USB:
                    try 
                    {
                        // An empty link becomes null so that GetFileNameAndUrl throws and the
                        // method returns false instead of requesting an empty address.
                        link_usb = string.IsNullOrEmpty(link_usb) ? null : link_usb;
                        urlAndName = GetFileNameAndUrl(link_usb);
                    }
                    catch(Exception) {
                        return false;
                    }
                    break;
                case RS_232:
                    try
                    {
                        urlAndName = GetFileNameAndUrl(link_rs232);
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                    break;
                default:
                    throw new ArgumentException("Errore 48DWL: index out of the range.");

            }
            // Deletion happens only after the link is resolved, so a missing link leaves the
            // folder untouched.
            RemoveMoreFileCyacd();
            
            if (!File.Exists(string.Format(@"{0}\{1}", download_path, urlAndName[1])))
            {
                using (File.Create(string.Format(@"{0}\{1}", download_path, urlAndName[1])))
                {
                }
            }
            webClient.DownloadFile(string.Format(@"http://{0}", urlAndName[0].Replace("http://", "")), string.Format(@"{0}\{1}", download_path, urlAndName[1]));
            webClient.Dispose();

            return true;
        }

        private string[] GetFileNameAndUrl(string link)
        {
            string[] split_url = link.Split('/');

            return new string[] { link, split_url[split_url.Length - 1] };
        }

        /// <summary>
        /// Takes effect only for later DownloadFile calls; File.Create throws if this folder does
        /// not exist.
        /// </summary>
        public void SetDownloadPath(string download_path)
        {
            this.download_path = download_path;
        }

        /// <summary>
        /// Deletes every file in download_path whose name ends with .cyacd and does not contain
        /// aggiornamento; both matches are case-sensitive. A missing folder or a failed delete is
        /// ignored, and the loop stops at the first error.
        /// </summary>
        private void RemoveMoreFileCyacd()
        {
            try
            {
                DirectoryInfo dir = new DirectoryInfo(download_path);
                foreach (FileInfo f in dir.GetFiles())
                {
                    if (!f.Name.Contains(AGGIORNAMENTO) && f.Name.EndsWith(CYACD_EXTENSION))
                        File.Delete(dir.FullName + @"\" + f.Name);
                }
            }
            catch (Exception) { }
        }



    }
}
