using System;
using System.IO;
using ReaderUtils;

namespace BLSoft
{
    /// <summary>
    /// Writes dated log lines to the console and to a log file in Globals.dataDir.
    /// </summary>
    public static class ErrorLog
    {
        public const string FILE_NAME = "StatsBoxscores.log";

        public static void Log(string message)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}", DateTime.Now, message);
            Console.WriteLine(line);

            Directory.CreateDirectory(Globals.dataDir);
            File.AppendAllText(Path.Combine(Globals.dataDir, FILE_NAME), line + Environment.NewLine);
        }
    }
}
