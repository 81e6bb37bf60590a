namespace Ralmefen.DNA.Base
{
    /// <summary>
    /// Log level names the view models pass to ILoggerService.Info.
    /// </summary>
    public enum LogLevel
    {
        Verbose,
        Debug,
        Info,
        Warning,
        Error
    }

    public static class LogConstants
    {
        public enum Level
        {
            VERBOSE,
            DEBUG,
            INFO,
            WARNING,
            ERROR
        }
    }
}

namespace Ralmefen.DNA.Base.Entities.Log
{
    public enum LogSeverity
    {
        info,
        report,
        error
    }
}
