/*
 * One DAT list entry: Fw, the download link and the expected CRC32 text.
 */
namespace DownloadFw.Models
{
    public class Prt
    {
        public string Fw { get; set; }
        public string LinkUsb { get; set; }
        public string Crc32 { get; set; }
    }//Fine di Prt

}
