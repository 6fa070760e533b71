using System;
using System.IO;

namespace ElveRix
{
    /// <summary>
    /// A log file in the program folder, a dated line for each entry. Past maxSize the file becomes
    /// oldFileName, replacing it, and a new one starts. A log that can't be written is skipped.
    /// </summary>
    class Log
    {
        private string FileName;
        private string OldFileName;
        private long MaxSize;

        public Log(string fileName, string oldFileName, long maxSize)
        {
            string folder = Path.GetDirectoryName(typeof(Log).Assembly.Location);
            FileName = Path.Combine(folder, fileName);
            OldFileName = Path.Combine(folder, oldFileName);
            MaxSize = maxSize;
        }

        public void WriteLog(string text)
        {
            lock (this)
            {
                try
                {
                    if (File.Exists(FileName) && new FileInfo(FileName).Length > MaxSize)
                    {
                        File.Delete(OldFileName);
                        File.Move(FileName, OldFileName);
                    }
                    File.AppendAllText(FileName, DateTime.Now.ToString() + " " + text + Environment.NewLine);
                }
                catch (Exception ex)
                {
                }
            }
        }
    }
}
