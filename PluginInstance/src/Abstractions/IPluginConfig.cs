/*
 * Configuration service contract: Initialize prepares it, and two handlers take config-manager log
 * messages and saved-configuration events.
 */
using Get.Component.PluginConfigManager;
using Get.Component.PluginConfigManager.Events;
using System;

namespace PluginInstance.Abstractions
{
    public interface IPluginConfig
    {
        void Initialize();
        void OnLogMessagePrint(object sender, (LogLevel level, string message, Exception exception) e);
        void OnConfigurationChanged(object sender, ConfigurationSavedEventArgs e);
    }
}
