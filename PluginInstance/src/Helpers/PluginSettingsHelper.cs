/*
 * Static accessors over the configuration. FullLog, IsMainTerminal and Pin each resolve the
 * singleton ConfigService and read its ConfigManager on every access, so ConfigService.Initialize
 * must have run first. ModifiedParameters carries the parameters of the last save from
 * ConfigService.OnConfigurationChanged to CheckModifiedParams, which re-checks authentication when
 * the PIN changed and then empties the list.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Get.Component.PluginConfigManager;
using Get.Component.PluginConfigManager.Events;
using Get.Front.SamplePlugin.Dtos;
using PluginInstance.Abstractions;
using PluginInstance.Handlers;
using PluginInstance.Properties;
using PluginInstance.Services;
using Resto.Front.Api;

namespace PluginInstance.Helpers
{
    internal class PluginSettingsHelper
    {
        /// <summary>
        /// Expression-bodied, so each access builds a new list: the entry built from true comes
        /// first and the one from false comes last, and ConfigService takes the last one as its
        /// default.
        /// </summary>
        internal static List<ConfigOption> DefaultChooserForBoolean => new List<ConfigOption>
        {
            new ConfigOption(true.ToString(), "0"),
            new ConfigOption(false.ToString(), "1"),
        };

        internal static bool FullLog
        {
            get
            {
                var res = ((ConfigService)DependencyInjectionHelper.GetService<IPluginConfig>()).ConfigManager.GetParameter<ConfigOption>(StaticDataHelper.FullLogParamName);
                // A missing parameter reads as false, and bool.Parse throws unless the option
                // value's text is a boolean.
                return res != null && bool.Parse(res.Value.ToString());
            }
        }

        internal static List<ModifiedParameter> ModifiedParameters { get; set; } = new List<ModifiedParameter>();

        internal static bool IsMainTerminal
        {
            get
            {
                var res = ((ConfigService)DependencyInjectionHelper.GetService<IPluginConfig>()).ConfigManager.GetParameter<ConfigOption>(StaticDataHelper.MainTerminalParamName);
                return res != null && bool.Parse(res.Value.ToString());
            }
        }
        internal static string Pin
        {
            get
            {
                var cfg = (ConfigService)DependencyInjectionHelper.GetService<IPluginConfig>();

                var res = cfg.ConfigManager.GetParameter<string>(StaticDataHelper.PinParamName);
                // A PIN with any non-digit character is reported to the operator and replaced by
                // the Value of ConfigService's own Pin parameter.
                if (!res.Value.All(char.IsDigit))
                {
                    PluginContext.Operations.AddErrorMessage(Resources.IncorrectPimImConfigSetDefault, StaticDataHelper.InstanceName);
                    return cfg.Pin.Value;
                }
                return res.Value;
            }
        }

        internal static void CheckModifiedParams()
        {
            try
            {
                foreach(var item in ModifiedParameters)
                {
                    if (item.Name.Equals(StaticDataHelper.PinParamName) &&
                        PluginContext.Operations.TryGetCredentials() == null)
                    {
                        PluginContext.Log.Error($"Incorrect authorization data after updating data in configuration settings.");
                    }
                }
            }
            catch (System.Exception ex)
            {
                PluginContext.Log.Error($"Error in CheckModifiedParams", ex);
            }
            finally
            {
                // Clearing in finally means each saved batch is checked once, even when a check
                // throws.
                ModifiedParameters.Clear();
            }
        }
        /// <summary>
        /// Writes this instance's entry of the configurations, when present, to its config file.
        /// </summary>
        internal static void UpdateConfigFile(InstanceConfigurations updatedConfig)
        {
            PluginContext.Log.Info("UpdateConfigFile");
            // Only this assembly's entry is written; a null collection or a missing entry leaves
            // the file untouched.
            if (updatedConfig != null && updatedConfig.TryGetValue(StaticDataHelper.InstanceName, out var config))
            {
                File.WriteAllText(StaticDataHelper.ConfigPath, config);
            }
        }
    }
}
