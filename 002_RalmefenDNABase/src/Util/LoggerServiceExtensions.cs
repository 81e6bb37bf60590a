using Ralmefen.DNA.Common.Interfaces;

namespace Ralmefen.DNA.Base
{
    /// <summary>
    /// The other forms in which the view models call the logger; each goes to ILoggerService.
    /// </summary>
    public static class LoggerServiceExtensions
    {
        public static void Info(this ILoggerService loggerService, string key, string message)
            => loggerService.Info((int)LogLevel.Info, key, message);

        public static void Info(this ILoggerService loggerService, LogLevel level, string key, string message)
            => loggerService.Info((int)level, key, message);

        public static void Info(this ILoggerService loggerService, Entities.Log.LogSeverity severity, string key, string message)
            => loggerService.Info((int)severity, key, message);

        public static void Trace(this ILoggerService loggerService, Entities.Log.LogSeverity severity, string key, string message)
            => loggerService.Info((int)severity, key, message);

        public static void DebugDna(this ILoggerService loggerService, string key, string message)
            => loggerService.Debug(key, message);
    }
}
