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
}
