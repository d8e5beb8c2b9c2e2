/*
 * Asynchronous file logger. Static methods filter by the current level and enqueue prefixed text.
 * One background thread, started by the singleton's static constructor, drains the queue once a
 * second into a logs folder beside the executable. Each entry gets a UTC timestamp and goes to a
 * file named by the UTC date, and a file at or over 4 MiB is renamed to the first free "date
 * (n).txt" before appending. If writing throws IOException, the entry and the error go to a
 * date-named .logFail.txt file instead, and a failure there is dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Calvirel.McQueenUpdater.Windows.UI
{
    public class Log
    {
        /// <summary>
        /// Created once by the static constructor, so the writer thread starts on the first use of
        /// any Log member.
        /// </summary>
        private static Log instance;

        ConcurrentQueue<string> logQueue;

        string logPath;

        /// <summary>
        /// Verbose by default; each method queues only when this compares at or above its own
        /// level, and Debug needs All.
        /// </summary>
        LogLevels logLevel = LogLevels.Verbose;

        Thread writeLogThread;

        /// <summary>
        /// Cleared by Stop; the writer then exits after its current drain and sleep, so entries
        /// queued after its last drain are not written.
        /// </summary>
        bool isRunning = true;

        private Log()
        {
            this.logQueue = new ConcurrentQueue<string>();
            this.logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs").Replace("/", "\\");
            this.writeLogThread = new Thread(this.writeFile);
            this.writeLogThread.IsBackground = true;
            this.writeLogThread.Start();
        }

        static Log()
        {
            Log.instance = new Log();
        }

        public static void Stop()
        {
            Log.instance.isRunning = false;
        }

        private void writeFile()
        {
            while (isRunning)
            {
                // Drains fully before each 1 s sleep, so entries land in batches; this thread is
                // the only consumer, so TryDequeue after Any succeeds.
                while (this.logQueue.Any())
                {
                    string log;
                    this.logQueue.TryDequeue(out log);
                    try
                    {
                        if (!Directory.Exists(this.logPath))
                        {
                            Directory.CreateDirectory(this.logPath);
                        }

                        var path = this.logPath + "/" + DateTime.UtcNow.ToString("yyyy-MM-dd") + ".txt";

                        if (File.Exists(path) && new FileInfo(path).Length >= 4 * 1024 * 1024)
                        {
                            // Over 4MB
                            File.Move(path, this.getBackupFileName());
                        }

                        var time = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");

                        var msg = time + " " + log + "\r\n";

                        File.AppendAllText(path, msg);
                    }
                    catch (IOException ex)
                    {
                        try
                        {
                            var path = this.logPath + "/" + DateTime.UtcNow.ToString("yyyy-MM-dd") + ".logFail.txt";

                            var time = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");

                            var msg = time + " Write Log Fail " + "\r\n" + Log.DumpException(ex) + "\r\n" + log + "\r\n";

                            File.AppendAllText(path, msg);
                        }
                        catch { }
                    }
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Tries " (1)", " (2)" and so on until a name is free, so earlier backups from the same
        /// day are kept.
        /// </summary>
        private string getBackupFileName()
        {
            int i = 1;
            while (true)
            {
                string result = string.Concat(this.logPath, "/", DateTime.UtcNow.ToString("yyyy-MM-dd"), " (", i, ").txt");
                if (!File.Exists(result))
                {
                    return result;
                }
                i++;
            }
        }

        public static void ChangeLogLevel(LogLevels logLevel)
        {
            Log.instance.logLevel = logLevel;
        }

        public static void Error(string msg)
        {
            if (Log.instance.logLevel >= LogLevels.Error)
            {
                Log.instance.logQueue.Enqueue("ERROR " + msg);
            }
        }

        public static void Error(string type, string msg)
        {
            if (Log.instance.logLevel >= LogLevels.Error)
            {
                Log.instance.logQueue.Enqueue("ERROR " + type + ":" + msg);
            }
        }

        /// <summary>
        /// Appends the message and stack trace of the exception and of each inner one, then logs
        /// the whole text as a single ERROR entry; Error(string) checks the level again.
        /// </summary>
        public static void Error(string message, Exception exception)
        {
            if (Log.instance.logLevel >= LogLevels.Error)
            {
                string msg = message + ": ";
                while (exception != null)
                {
                    msg = msg + exception.Message + "\r\n"
                         + exception.StackTrace + "\r\n";
                    exception = exception.InnerException;
                }
                Log.Error(msg);
            }
        }

        /// <summary>
        /// Uses an empty prefix, so the entry text starts with ": ".
        /// </summary>
        public static void Error(Exception exception)
        {
            if (Log.instance.logLevel >= LogLevels.Error)
            {
                Log.Error("", exception);
            }
        }

        public static void Debug(string msg)
        {
            if (Log.instance.logLevel >= LogLevels.All)
            {
                Log.instance.logQueue.Enqueue("DEBUG " + msg);
            }
        }

        public static void Info(string msg)
        {
            if (Log.instance.logLevel >= LogLevels.Info)
            {
                Log.instance.logQueue.Enqueue("INFO " + msg);
            }
        }

        public static void Warn(string msg)
        {
            if (Log.instance.logLevel >= LogLevels.Warn)
            {
                Log.instance.logQueue.Enqueue("WARNING " + msg);
            }
        }

        /// <summary>
        /// Walks the chain like Error does, but puts no separator after each stack trace.
        /// </summary>
        private static string DumpException(Exception exception)
        {
            string result = "";
            while (exception != null)
            {
                result += exception.Message + "\r\n" + exception.StackTrace;
                exception = exception.InnerException;
            }
            return result;
        }
    }
}
