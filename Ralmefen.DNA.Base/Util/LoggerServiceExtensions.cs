using Ralmefen.DNA.Common.Interfaces;

namespace Ralmefen.DNA.Base
{
    /// <summary>
    /// The other form in which the view models call the logger; each goes to ILoggerService.
    /// </summary>
    public static class LoggerServiceExtensions
    {
        public static void Info(this ILoggerService loggerService, LogLevel level, string key, string message)
            => loggerService.Info((int)level, key, message);
    }
}
