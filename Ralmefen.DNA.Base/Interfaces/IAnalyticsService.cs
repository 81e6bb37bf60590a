/*
 * Crash and event reporting, plus a call that raises a test crash.
 */
using System;

namespace Ralmefen.DNA.Base.Interfaces
{
    public interface IAnalyticsService
    {
        void LogCrash(Exception exception, string method);
        void LogEvent(string name, string value);
        void TestCrash();
    }
}
