/*
 * Plain record of an instrument's strings; VersionControl shows each property's name and value by
 * reflection, so renaming one changes that display.
 */
namespace USBBootloaderHost
{
    public class Rpm3
    {
        /// <summary>
        /// Port name VersionControl.SerialPortController reconnects through.
        /// </summary>
        public string Com { get; set; }
        public string Device { get; set; }
        public string Address { get; set; }
        public string Id { get; set; }
        public string Marca { get; set; }
        public string Modello { get; set; }
        public string NumeroOmologazione { get; set; }
        public string NumeroSerie { get; set; }
        public string DataScadenza { get; set; }
        public string NumeroVersione { get; set; }
        public string VersioneMctcNet { get; set; }
    }//Fine di Rpm3

}
