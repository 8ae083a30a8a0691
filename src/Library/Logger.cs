using System.IO;

namespace QuateRix.Library
{
    internal static class Logger
    {
        private static StreamWriter logWriter;

        /// <summary>
        /// Relative folder, so logs land under the current working directory; each launch writes a
        /// new file named by its start time. Where that folder cannot be written, nothing is logged.
        /// </summary>
        static Logger()
        {
            var folderPath = "launcher logs";
            try
            {
                Directory.CreateDirectory(folderPath);

                logWriter = File.AppendText(Path.Combine(folderPath, string.Format("{0:yyyy-MM-dd HH-mm-ss} - launcher.log", System.DateTime.Now)));
            }
            catch { }
        }

        public static void Log(string message)
        {
            try
            {
                var msg = $"{message}";

                logWriter.WriteLine(msg);
                // Flushing each line keeps the log complete even if the process dies without
                // calling Close.
                logWriter.Flush();
            }
            catch { }
        }

        public static void Close()
        {
            logWriter?.Close();
        }
    }
}
