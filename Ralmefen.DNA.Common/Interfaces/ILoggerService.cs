/*
 * Logging contract with keyed entries at debug, error, failure, info, success and warning levels.
 * Info also takes a numeric level, and DirectoryPath exposes a directory path.
 */
using System;

namespace Ralmefen.DNA.Common.Interfaces
{
    public interface ILoggerService
    {
        void Debug(string key, string message);
        void Error(string key, string message);
        void Error(string key, Exception exception);
        void Failure(string key, string message);
        void Info(int level, string key, string message);
        void Success(string key, string message);
        void Warn(string key, string message);

        string DirectoryPath { get; }
    }
}
