/*
 * Watches internet reachability in the background. A task requests a fixed web address with a
 * ten-second timeout and keeps the previous and current result in static fields. It raises
 * StatoInternetEventoRaggiunto only when the result changes, then waits two seconds and starts a
 * fresh task, so checks repeat one after another.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace USBBootloaderHost
{
    public class StatoInternet
    {
        /// <summary>
        /// Static, so every instance reads and writes the same pair of values.
        /// </summary>
        private static Boolean StatoConnessioneNuova;
        private static Boolean StatoConnessioneVecchia;


        public StatoInternet()
        {
            // Both start false: a first successful check reports true, while a failing first check
            // raises nothing.
            StatoConnessioneNuova = false;
            StatoConnessioneVecchia = false;

            AvviaProcessoStatoConnessione();
        }

        private void AvviaProcessoStatoConnessione()
        {
            //--Task
            Task t = new Task(() => 
            {
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://www.connection-check.example/");
                    request.KeepAlive = false;
                    request.Timeout = 10000;

                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        // The old value is saved before the new one is written, so the comparison
                        // in the finally block sees both.
                        StatoConnessioneVecchia = StatoConnessioneNuova;
                    }

                    StatoConnessioneNuova = true;
                }
                catch
                {
                    StatoConnessioneVecchia = StatoConnessioneNuova;
                    StatoConnessioneNuova = false;
                }
                finally
                {
                    if (StatoConnessioneNuova != StatoConnessioneVecchia)
                    {
                        StatoInternetEvento args = new StatoInternetEvento();
                        args.StatoConnessione = StatoConnessioneNuova;
                        OnStatoInternetEvento(args);
                    }

                    // Each cycle starts a new task after this pause rather than looping inside
                    // this one.
                    Thread.Sleep(2000);
                    AvviaProcessoStatoConnessione();
                }
            });

            //--Avvio del task
            t.Start();
        }

        protected virtual void OnStatoInternetEvento(StatoInternetEvento args)
        {
            // The local copy keeps a subscriber removed between the null check and the call from
            // causing a failure.
            EventHandler<StatoInternetEvento> handler = StatoInternetEventoRaggiunto;
            if (handler != null)
            {
                // Handlers run on the polling task's thread, not the thread that created this
                // object.
                handler(this, args);
            }
        }

        public event EventHandler<StatoInternetEvento> StatoInternetEventoRaggiunto;
    }

    public class StatoInternetEvento : EventArgs
    {
        public Boolean StatoConnessione { get; set; }

        public StatoInternetEvento()
        {

        }
    }
}
