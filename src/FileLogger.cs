namespace GallaTor.Adapter
{
    using System;
    using System.IO;

    /// <summary>
    /// Logs the messages at or above the configured level, appended to the configured log file.
    /// </summary>
    public class FileLogger : ConsoleLogger
    {
        private readonly string logFile;

        public FileLogger(Configuration configuration)
            : base(configuration)
        {
            this.logFile = configuration.LogFile;
        }

        protected override void Write(string line)
        {
            lock (this)
            {
                File.AppendAllText(this.logFile, line + Environment.NewLine);
            }
        }
    }
}
