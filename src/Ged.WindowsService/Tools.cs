/*
 * Appends timestamped lines to LogFile.txt in the application's base directory. It empties the
 * file first once it grows past 10,000,000 bytes.
 */
using System;
using System.IO;

namespace Ged.WindowsService
{
    public class Tools
    {
        static string appPath = AppDomain.CurrentDomain.BaseDirectory;
        static string logFile = "LogFile.txt";

        public void LogMessageToFile(string msg)
        {
            string fileName = Path.Combine(appPath, logFile);

            FileInfo fi = new System.IO.FileInfo(fileName);

            // File.Exists is checked first because FileInfo.Length throws for a missing file.
            if (File.Exists(fileName) && fi.Length > 10000000)
            {
                File.WriteAllText(fileName, String.Empty);
            }

            StreamWriter sw = File.AppendText(fileName);
            try
            {
                // "G" formats the date and time in the current culture's general pattern, and a
                // period ends each line.
                string logLine = System.String.Format("{0:G}: {1}.", System.DateTime.Now, msg);
                sw.WriteLine(logLine);
            }
            finally
            {
                sw.Close();
            }
        }
    }
}
