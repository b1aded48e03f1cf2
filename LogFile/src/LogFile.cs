/*
 * Writes text entries to a file under the application's base directory, reads its lines back and
 * deletes it. WriteLogFile, ReadLog and EraseFile each add a day-month-year suffix to the file
 * name the first time one of them runs on an instance. AddLog queues Log objects in a static list
 * and starts one background thread, which counts FrequencyTime down a second at a time and then
 * appends every queued entry in one pass. The list and the countdown are static, so all instances
 * share them and each constructor resets them.
 */
using System;
using System.Threading;
using System.IO;
using System.Collections.Generic;

namespace LogFile
{
    public class LogFile
    {
        private const int SECOND = 1000;
        private String Path;
        private String NameFile;
        private String NameExtensionFile;
        /// <summary>
        /// Seconds left before the queued entries are flushed; static, so every instance's thread
        /// decrements the same counter.
        /// </summary>
        private static int FrequencyTime;
        private static List<Log> logs;
        private Thread timeout;
        /// <summary>
        /// Set once the suffix is added, so the name does not grow on later calls; "log" becomes
        /// "log_" plus two digits each of day, month and year.
        /// </summary>
        private Boolean dateInName;

        public LogFile()
        {
            Path = @".";
            NameFile = @"log";
            NameExtensionFile = @"log";
            logs = new List<Log>();
            FrequencyTime = 3600;
            timeout = null;
            dateInName = false;
        }

        public LogFile(String path, String name, String extension, int f)
        {
            Path = path;
            NameFile = name;
            NameExtensionFile = extension;
            logs = new List<Log>();
            // Counted down once per second, so f = 2 waits 2 seconds.
            FrequencyTime = f;
            timeout = null;
            dateInName = false;
        }

        /// <summary>
        /// Appends a blank line, a "Log Entry :" line with the current time and date, a " :" line,
        /// the message and a dashed separator, then returns true.
        /// </summary>
        public Boolean WriteLogFile(String message)
        {
            DateTime today = new DateTime();
            
            try
            {
                today = new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day);

                // TimeOut does not apply this suffix, so its file carries the date only if one of
                // these three methods ran earlier on the instance.
                NameFile = (!dateInName)?NameFile+"_"+ today.ToString("ddMMyy"):NameFile;
                dateInName = true;

                using (StreamWriter sw = File.AppendText(AppDomain.CurrentDomain.BaseDirectory + Path + @"\" + NameFile + @"." + NameExtensionFile))
                {
                    sw.Write("\r\n");

                    sw.Write("Log Entry : ");
                    sw.WriteLine("{0} {1}", DateTime.Now.ToLongTimeString(), DateTime.Now.ToLongDateString());
                    sw.WriteLine(" :");

                    sw.WriteLine(" :{0}", message);
                    sw.WriteLine("--------------------------------------");
                }
            }
            catch (FileNotFoundException)
            {
                if (Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + Path))
                {
                    File.Create(AppDomain.CurrentDomain.BaseDirectory + Path + @"\" + NameFile + @"." + NameExtensionFile).Close();
                }
                else
                {
                    Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + Path);
                    File.Create(AppDomain.CurrentDomain.BaseDirectory + Path + @"\" + NameFile + @"." + NameExtensionFile).Close();
                }

                // After the file is created, the call retries itself and returns that retry's
                // result.
                return this.WriteLogFile(message);
            }
            catch(Exception)
            {
                // A missing directory raises DirectoryNotFoundException, which lands here rather
                // than in the FileNotFoundException handler: the directory and an empty file are
                // created, but the message is not written and false is returned.
                try
                {
                    if (Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + Path))
                    {
                        File.Create(AppDomain.CurrentDomain.BaseDirectory + Path + @"\" + NameFile + @"." + NameExtensionFile).Close();
                    }
                    else
                    {
                        Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + Path);
                        File.Create(AppDomain.CurrentDomain.BaseDirectory + Path + @"\" + NameFile + @"." + NameExtensionFile).Close();
                    }
                }
                catch(Exception)
                {
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the file's lines as a List&lt;String&gt; boxed in Object, an empty list for an
        /// empty file, or null if opening or reading throws.
        /// </summary>
        public Object ReadLog()
        {
            DateTime today = new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day);

            NameFile = (!dateInName) ? NameFile + "_" + today.ToString("ddMMyy") : NameFile;
            dateInName = true;
                List<String> contentLog = new List<String>();
            try
            {
                using (StreamReader sr = new StreamReader(AppDomain.CurrentDomain.BaseDirectory + Path + @"\" + NameFile + @"." + NameExtensionFile))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                        contentLog.Add(line);
                }
            }
            catch(Exception){
                return null;
            }
            return contentLog;
        }

        /// <summary>
        /// File.Delete does not throw when the file is absent, so that case also returns true; any
        /// exception returns false.
        /// </summary>
        public Boolean EraseFile()
        {
            DateTime today = new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day);

            NameFile = (!dateInName) ? NameFile + "_" + today.ToString("ddMMyy") : NameFile;
            dateInName = true;
            Boolean flag = false;
            try
            {
                File.Delete(AppDomain.CurrentDomain.BaseDirectory + Path + @"\" + NameFile + @"." + NameExtensionFile);
                flag = !flag;
            }
                catch(Exception)
            {
                flag = false;
            }
            return flag;
        }


        public void AddLog(Log log)
        {
            if (logs == null)
            {
                logs = new List<Log>();
            }
            logs.Add(log);
            // Only the first call creates and starts the thread.
            if (this.timeout == null) (this.timeout = new Thread(TimeOut)).Start();
        }

        /// <summary>
        /// Runs once per instance; because FrequencyTime is static and left at zero, a thread
        /// started later skips the wait. With the default 3600 it sleeps about an hour before
        /// writing.
        /// </summary>
        private void TimeOut() {
            while (LogFile.FrequencyTime > 0) {
                LogFile.FrequencyTime--;
                Thread.Sleep(SECOND);
            }
            try
            {
                using (StreamWriter sw = File.AppendText(AppDomain.CurrentDomain.BaseDirectory + Path + @"\" + NameFile + @"." + NameExtensionFile))
                {
                    // Written entries are removed after the loop, because removing from logs
                    // inside its own foreach would throw InvalidOperationException.
                    List<Log> buffer = new List<Log>();
                    foreach (Log l in logs)
                    {
                        sw.Write("\r\n");

                        sw.Write("Log Entry : ");
                        sw.WriteLine("{0} {1}", DateTime.Now.ToLongTimeString(), DateTime.Now.ToLongDateString());
                        sw.WriteLine(" :");

                        sw.WriteLine(" :{0}", l.GetLog());
                        sw.WriteLine("--------------------------------------");

                        buffer.Add(l);
                    }
                    foreach(Log b in buffer)
                    {
                        logs.Remove(b);
                    }
                }
            }
            catch (FileNotFoundException)
            {
                // Unlike the try block, this branch checks and creates Path relative to the
                // process working directory, not the base directory.
                if (Directory.Exists(Path))
                {
                    File.Create(Path + @"\" + NameFile + @"." + NameExtensionFile).Close();
                }
                else
                {
                    Directory.CreateDirectory(Path);
                    File.Create(Path + @"\" + NameFile + @"." + NameExtensionFile).Close();
                }
                using (StreamWriter sw = File.AppendText(AppDomain.CurrentDomain.BaseDirectory + Path + @"\" + NameFile + @"." + NameExtensionFile))
                {
                    sw.Write("\r\n");

                    sw.Write("Log Entry : ");
                    sw.WriteLine("{0} {1}", DateTime.Now.ToLongTimeString(), DateTime.Now.ToLongDateString());

                    // Here each entry is written as one GetLog line with no per-entry header, and
                    // the entries stay in logs.
                    foreach(Log l in logs)
                    {
                        sw.WriteLine(l.GetLog());
                    }
                }
            }
            catch (Exception)
            {
                // Any other failure ends the thread without writing, and the queued entries stay
                // in the list.
                return;
            }

        }
    }
}
