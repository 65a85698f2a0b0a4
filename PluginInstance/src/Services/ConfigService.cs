/*
 * Owns the three plugin parameters and the ConfigManager built over the config file path. The
 * constructor creates the parameters with their defaults, and Initialize wraps them in a
 * ConfigManager and subscribes to its log and change events. Log messages go to the injected
 * logger, and changes are recorded in PluginSettingsHelper.ModifiedParameters for later checks.
 */
using System.Collections.Generic;
using System.Linq;
using Get.Component.PluginConfigManager;
using Get.Component.PluginConfigManager.Events;
using PluginInstance.Abstractions;
using PluginInstance.Extensions;
using PluginInstance.Helpers;
using Resto.Front.Api;

namespace PluginInstance.Services
{
    internal class ConfigService : IPluginConfig
    {
        private IPluginLogger _logger;
        internal readonly ConfigParameter<string> Pin;
        internal readonly ConfigParameter<ConfigOption> FullLog;
        internal readonly ConfigParameter<ConfigOption> IsMainTerminal;
        public ConfigManager ConfigManager;
        public List<IBaseParameter> BaseParameters;
        public ConfigService(IPluginLogger log)
        {
            this._logger = log;
            this.Pin = new ConfigParameter<string>(StaticDataHelper.PinParamName, StaticDataHelper.DefaultPin);
            // Last() selects the option built from false, so full logging and main-terminal mode
            // default to that option.
            this.FullLog = new ConfigParameter<ConfigOption>(StaticDataHelper.FullLogParamName, PluginSettingsHelper.DefaultChooserForBoolean.Last());
            this.IsMainTerminal = new ConfigParameter<ConfigOption>(StaticDataHelper.MainTerminalParamName, PluginSettingsHelper.DefaultChooserForBoolean.Last());
        }
        public void Initialize()
        {
            this.BaseParameters = new List<IBaseParameter>() { Pin, FullLog, IsMainTerminal };
            // ConfigManager stays null until this runs, and every reader of ConfigManager depends
            // on it.
            this.ConfigManager = new ConfigManager(StaticDataHelper.ConfigPath, StaticDataHelper.InstanceName, BaseParameters);
            this.ConfigManager.LogMessage += OnLogMessagePrint;
            this.ConfigManager.ConfigurationChanged += OnConfigurationChanged;
        }

        public void OnLogMessagePrint(object sender, (LogLevel level, string message, System.Exception exception) e)
        {
            if (e.level == LogLevel.Info)
            {
                _logger.Info($"[{nameof(ConfigService)}] - {e.message}");
            }
            else
            {
                // Every level other than Info goes to the error path along with the exception and
                // the message.
                _logger.Error(e.exception, nameof(ConfigService), e.message);
            }
        }

        public void OnConfigurationChanged(object sender, ConfigurationSavedEventArgs e)
        {
            e.ModifiedParameters.ForEach(item =>
            {
                PluginContext.Log.Warn($"[{nameof(ConfigService)}] - " + $"Update parametr {item}");
            });

            // The list is replaced by a copy rather than appended to, so only the latest save is
            // checked.
            PluginSettingsHelper.ModifiedParameters = e.ModifiedParameters.ToList();
        }
    }
}
