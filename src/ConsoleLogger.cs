/*
 * Keeps the messages whose level reaches the configured one. Each kept message is written as one
 * line: UTC round-trip time, level, context and message. Subclasses such as FileLogger replace
 * only Write.
 */
namespace GallaTor.Adapter
{
    using System;
    using Base;

    /// <summary>
    /// Logs the messages at or above the configured level to standard output.
    /// </summary>
    public class ConsoleLogger : ILogger
    {
        private readonly Configuration configuration;

        public ConsoleLogger(Configuration configuration)
        {
            this.configuration = configuration;
        }

        /// <summary>
        /// Reads the level on every call, so a later change to the configuration applies at once;
        /// with Info set, Debug is dropped while Info and Error pass.
        /// </summary>
        public bool ShouldLog(LogLevel logLevel, LogOptions logOptions) => logLevel >= this.configuration.LogLevel;

        public void LogMessage(string context, string message, LogLevel logLevel, LogOptions logOptions)
        {
            this.Write($"{DateTime.UtcNow:o} {logLevel} [{context}] {message}");
        }

        protected virtual void Write(string line) => Console.WriteLine(line);
    }
}
