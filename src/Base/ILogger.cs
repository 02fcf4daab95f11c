/*
 * Leaves level filtering to the logger itself: the extension methods ask ShouldLog first and call
 * LogMessage only when it agrees. The caller still builds the message string, even when it is
 * dropped. Levels compare in declaration order, Debug 0 up to Error 2. LogOptions has only None,
 * which the extensions always pass. Since the extensions call the logger directly, callers use
 * logger?. when it may be null.
 */
namespace GallaTor.Adapter.Base
{
    public enum LogLevel
    {
        Debug,
        Info,
        Error,
    }

    public enum LogOptions
    {
        None,
    }

    public interface ILogger
    {
        bool ShouldLog(LogLevel logLevel, LogOptions logOptions);

        void LogMessage(string context, string message, LogLevel logLevel, LogOptions logOptions);
    }

    public static class LoggerExtensions
    {
        public static void LogDebugMessage(this ILogger logger, string context, string message) => Log(logger, context, message, LogLevel.Debug);

        public static void LogInfoMessage(this ILogger logger, string context, string message) => Log(logger, context, message, LogLevel.Info);

        public static void LogErrorMessage(this ILogger logger, string context, string message) => Log(logger, context, message, LogLevel.Error);

        private static void Log(ILogger logger, string context, string message, LogLevel logLevel)
        {
            if (logger.ShouldLog(logLevel, LogOptions.None))
            {
                logger.LogMessage(context, message, logLevel, LogOptions.None);
            }
        }
    }
}
