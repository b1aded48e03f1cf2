/*
 * Represents one log entry: an id, the moment it was created, a section name and a message tagged
 * with a severity level, which GetLog joins into one line of text.
 */
namespace LogFile
{
    public class Log
    {
        private const string LOG_ID = "LOG_";
        public const int INFO = 0;
        public const int WARNING = 1;
        public const int ERROR = 2;
        private string Id;
        private System.DateTime ToDay;
        private string Section;
        private string Message;
        public Log()
        {
           ToDay = System.DateTime.Now;
           // The default id is the prefix followed by the creation day as two-digit day, two-digit
           // month and four-digit year.
           Id = LOG_ID+ToDay.ToString("ddMMyyyy");
           Section = Message = null;
        }
        public Log(string id)
        {
            ToDay = System.DateTime.Now;
            Id = id;
            Section = Message = null; 
        }


        public void SetSection(string section)
        {
            this.Section = section;
        }

        /// <summary>
        /// Any typeAlert other than WARNING or INFO, ERROR included, gets the default tag; for
        /// example ("disk full", 1) stores "disk full [WARNING]".
        /// </summary>
        public void SetMessage(string message,int typeAlert)
        {
            string alert;
            
            switch (typeAlert)
            {
                case Log.WARNING:
                    alert = "WARNING]";
                    break;
                case Log.INFO:
                    alert = "INFO]";
                    break;
                default:
                    alert = "ERRORE]";
                    break;
            }

            this.Message = message + " [" + alert;
        }

        public string GetId()
        {
            return Id;
        }

        public System.DateTime GetToDay()
        {
            return ToDay;
        }

        public string GetSection()
        {
            return Section;
        }

        public string GetMessage()
        {
            return Message;
        }

        /// <summary>
        /// A null section or message is concatenated as empty text, so an entry never given a
        /// section shows "[]: ".
        /// </summary>
        public string GetLog()
        {
            return ToDay.ToString("(dd/MM/yy HH:mm:ss)") + " [" + Section + "]: " + Message;
        }
    }
}
