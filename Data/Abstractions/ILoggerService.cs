/*
 * Declares the logging contract that shared services use for info, warning and error messages,
 * with errors optionally carrying an exception.
 */
using System;

namespace Data.Abstractions
{
    /// <summary>
    /// Логгер общих сервисов
    /// </summary>
    public interface ILoggerService
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(Exception exception);
        void Error(string message, Exception exception);
    }
}
