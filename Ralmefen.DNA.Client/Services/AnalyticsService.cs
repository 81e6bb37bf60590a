using System;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Common.Interfaces;

namespace Ralmefen.DNA.Client.Services
{
    /// <summary>
    /// Analytics events and crashes go to the app's log (there is no analytics backend here).
    /// </summary>
    public class AnalyticsService : IAnalyticsService
    {
        private const string Tag = "Analytics";
        private readonly ILoggerService _loggerService;

        public AnalyticsService(ILoggerService loggerService)
        {
            _loggerService = loggerService;
        }

        public void LogCrash(Exception exception, string method)
        {
            _loggerService.Error(Tag, $"{method}: {exception}");
        }

        public void LogEvent(string name, string value)
        {
            _loggerService.Info(1, Tag, $"{name}: {value}");
        }

        /// <summary>
        /// The test-crash button of the developer page: throws on purpose.
        /// </summary>
        public void TestCrash()
        {
            throw new InvalidOperationException("Test crash");
        }
    }
}
