/*
 * Implements IPluginLogger by passing each call to PluginContext.Log: Info puts
 * StaticDataHelper.InstanceName first, and the Error overloads pass their arguments through
 * unchanged.
 */
using System;
using PluginInstance.Abstractions;
using PluginInstance.Extensions;
using Resto.Front.Api;

namespace PluginInstance.Services
{
    /// <summary>
    /// Forwards to the Front's plugin log.
    /// </summary>
    internal class LoggingService : IPluginLogger
    {
        public void Info(string message)
        {
            PluginContext.Log.Info(StaticDataHelper.InstanceName, message);
        }

        public void Error(Exception ex, string message = "")
        {
            PluginContext.Log.Error(ex, message);
        }

        public void Error(Exception ex, string source, string message = "")
        {
            PluginContext.Log.Error(ex, source, message);
        }
    }
}
