using System;

namespace PluginInstance.Abstractions
{
    /// <summary>
    /// Logger of the instance; errors are written in full or as their message as FullLog says.
    /// </summary>
    public interface IPluginLogger
    {
        void Info(string message);
        void Error(Exception ex, string message = "");
        void Error(Exception ex, string source, string message = "");
    }
}
