/*
 * Extension methods on the terminal's ILog that tag messages with a source and log an exception
 * either in full or as its message alone. The choice is made on each call from FullLog, which
 * reads the DI-resolved config service, so DI and that service must be initialized first.
 */
using PluginInstance.Helpers;
using PluginInstance.Properties;
using Resto.Front.Api;
using System;

namespace PluginInstance.Extensions
{
    internal static class LogExtension
    {
        internal static void Info(this ILog log, string source, string message)
        {
            log.Info($"[{source}] - {message}");
        }
        /// <summary>
        /// A call with one string argument binds here rather than to the source overload, because
        /// C# prefers the overload that leaves no optional parameter to a default.
        /// </summary>
        internal static void Error(this ILog log, Exception ex, string message = "")
        {
            if (!string.IsNullOrEmpty(message))
            {
                log.Error(message);
            }
            // Each inner exception of an AggregateException is logged on its own, one level deep.
            if (ex is AggregateException innersEx)
            {
                foreach (var item in innersEx.InnerExceptions)
                {
                    PrintError(log, item);
                }
            }
            else
            {
                PrintError(log, ex);
            }
        }
        private static void PrintError(ILog log, Exception ex)
        {
            if (PluginSettingsHelper.FullLog)
            {
                log.Error($"{ex}");
            }
            else
            {
                log.Error(ex.Message);
            }
        }

        internal static void Error(this ILog log, Exception ex, string source, string message = "")
        {
            if (!string.IsNullOrEmpty(message))
            {
                log.Error($"[{source}] - {message}");
            }
            log.Error(PluginSettingsHelper.FullLog ? $"[{source}] - {ex}" : $"[{source}] - {ex.Message}");
        }
    }
}
