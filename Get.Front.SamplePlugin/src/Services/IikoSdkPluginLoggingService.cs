/*
 * Adapts the SDK log to both logging interfaces the plugin uses, so one instance can serve each of
 * them. Every method forwards its arguments unchanged to the log read from PluginContext.Log, and
 * the format overloads do no formatting of their own.
 */
using Data.Abstractions;
using Get.Front.SamplePlugin.Abstractions;
using Resto.Front.Api;
using System;

namespace Get.Front.SamplePlugin.Services
{
    internal sealed class IikoSdkPluginLoggingService : IPluginLogger, ILoggerService
    {
        public void Info(string message)
        {
            _log.Info(message);
        }

        public void InfoFormat(string format, object arg)
        {
            _log.InfoFormat(format, arg);
        }

        public void InfoFormat(string format, object arg0, object arg1)
        {
            _log.InfoFormat(format, arg0, arg1);
        }

        public void InfoFormat(string format, object arg0, object arg1, object arg2)
        {
            _log.InfoFormat(format, arg0, arg1, arg2);
        }

        public void InfoFormat(string format, params object[] args)
        {
            _log.InfoFormat(format, args);
        }

        public void Warn(string message)
        {
            _log.Warn(message);
        }

        public void WarnFormat(string format, object arg)
        {
            _log.WarnFormat(format, arg);
        }

        public void WarnFormat(string format, object arg0, object arg1)
        {
            _log.WarnFormat(format, arg0, arg1);
        }

        public void WarnFormat(string format, object arg0, object arg1, object arg2)
        {
            _log.WarnFormat(format, arg0, arg1, arg2);
        }

        public void WarnFormat(string format, params object[] args)
        {
            _log.WarnFormat(format, args);
        }

        public void Error(string message)
        {
            _log.Error(message);
        }

        /// <summary>
        /// Logs the exception's ToString text, which covers type, message, inner exceptions and
        /// stack trace, through the message-only overload.
        /// </summary>
        public void Error(Exception exception)
        {
            _log.Error($"{exception}");
        }

        /// <summary>
        /// Unlike the overload above, this hands the exception object itself to the SDK log
        /// together with the message.
        /// </summary>
        public void Error(string message, Exception exception)
        {
            _log.Error(message, exception);
        }

        public void ErrorFormat(string format, object arg)
        {
            _log.ErrorFormat(format, arg);
        }

        public void ErrorFormat(string format, object arg0, object arg1)
        {
            _log.ErrorFormat(format, arg0, arg1);
        }

        public void ErrorFormat(string format, object arg0, object arg1, object arg2)
        {
            _log.ErrorFormat(format, arg0, arg1, arg2);
        }

        public void ErrorFormat(string format, params object[] args)
        {
            _log.ErrorFormat(format, args);
        }

        /// <summary>
        /// Read from PluginContext.Log once, when the instance is created, before any method can
        /// run; every call on this instance then uses that same log object.
        /// </summary>
        private readonly ILog _log = PluginContext.Log;
    }
}
