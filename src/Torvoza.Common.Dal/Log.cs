using System;
using System.IO;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// Writes one timestamped line per call to Log/yyyyMMdd.log beside the application. Calls from
    /// several threads are written one at a time.
    /// </summary>
    public class Log
    {
        public static readonly Log Instance = new Log();

        private readonly object sync = new object();

        private Log()
        {
        }

        public void SaveLog(string title, string message)
        {
            DateTime now = DateTime.Now;
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", now, title, message).Replace("\r", " ").Replace("\n", " ");
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
            lock (sync)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, now.ToString("yyyyMMdd") + ".log"), line + Environment.NewLine);
            }
        }

        public void SaveLog(string title, Exception ex)
        {
            SaveLog(title, ex.ToString());
        }
    }
}
