/*
 * Plugin entry point exported through MEF as IPluginInstance, plus a holder of names and paths
 * taken from the executing assembly. Init builds the DI container, asks the host for configuration
 * through OnNeedConfigInstance and writes it to the config file. It then creates the buttons and
 * initializes the config service, so the file is written before the ConfigManager is created over
 * its path. Dispose releases the buttons.
 */
using Get.Front.SamplePlugin.Abstractions;
using Get.Front.SamplePlugin.Dtos;
using Get.Front.SamplePlugin.EventArguments;
using PluginInstance.Abstractions;
using PluginInstance.Helpers;
using PluginInstance.Handlers;
using PluginInstance.Properties;
using Resto.Front.Api;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using Get.Component.PluginConfigManager.Events;
using Get.Component.PluginConfigManager;

namespace PluginInstance
{
	internal class StaticDataHelper
	{
		internal static string InstanceName => System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
		internal static string InstancePath => System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
		internal static string Version => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
		internal static string DefaultPin => "12344321";

		#region param names
		/// <summary>
		/// The parameter keys are the PluginSettingsHelper property names, so renaming a property
		/// renames its stored key.
		/// </summary>
		internal static string PinParamName => nameof(PluginSettingsHelper.Pin);
		internal static string FullLogParamName => nameof(PluginSettingsHelper.FullLog);
		internal static string MainTerminalParamName => nameof(PluginSettingsHelper.IsMainTerminal);
		#endregion
		#region config

		internal static string ConfigName => $"{InstanceName}.Config";
		/// <summary>
		/// For an assembly named PluginInstance this gives PluginInstance.Config.json inside the
		/// host's configs directory.
		/// </summary>
		internal static string ConfigPath => Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), $"{ConfigName}.json");
		#endregion
	}

	[Export(typeof(IPluginInstance))]
	[Serializable]
	public class PluginInstance : IPluginInstance, IDisposable
	{
		public string Name => StaticDataHelper.InstanceName;
		public string InstancePath => StaticDataHelper.InstancePath;
		public string Version => StaticDataHelper.Version;
		public string FullName => $"{Name}[{Version}]";

		public bool IsInitialized { get; private set; }

		/// <summary>
		/// Starts true, is cleared by Init and is set again by BeforeReboot.
		/// </summary>
		public bool IsStoped { get; private set; } = true;

		public event EventHandler<bool> OnRequestRebootFromInstance;
		public event EventHandler<InstanceConfigurations> OnConfigChangedFromInstance;
		public event EventHandler<ConfigInstanceEventArgs> OnNeedConfigInstance;
		private readonly List<IDisposable> _subscriptions = new List<IDisposable>();

		public void Init()
		{
			PluginContext.Log.Info($"{FullName}_Init from path '{InstancePath}'.");

			IsInitialized = true;
			IsStoped = false;

			#region init di
			DependencyInjectionHelper.Initialize();
			#endregion
			#region update plugin config settings
			var evnt = new ConfigInstanceEventArgs();
			// Handlers fill evnt.Config; with no handler attached, the args are passed on as
			// constructed.
			OnNeedConfigInstance?.Invoke(this, evnt);
			PluginSettingsHelper.UpdateConfigFile(evnt.Config);
			#endregion
			#region init buttons and config
			var buttons = DependencyInjectionHelper.GetService<IButtonsController>();
			buttons.CreateButtons();
			_subscriptions.Add(buttons);
			// This creates the ConfigManager that FullLog, Pin and the settings editor later read
			// from.
			DependencyInjectionHelper.GetService<IPluginConfig>().Initialize();
			#endregion
		}

		public void Execute()
		{
			PluginContext.Log.Info($"{Name}_Execute");
		}
		public void BeforeReboot(string sender)
		{
			PluginContext.Log.Info($"{Name}_{sender}_Reboot");
			PluginContext.Operations.AddWarningMessage(Resources.PluginRebooting, StaticDataHelper.InstanceName);
			IsStoped = true;
		}

		public void UpdateConfig(InstanceConfigurations newConfig)
		{
			// Configurations pushed by the host are only written to the file; the running
			// ConfigManager is not rebuilt here.
			PluginSettingsHelper.UpdateConfigFile(newConfig);
		}
		public void Dispose()
		{
			// Disposes what is in _subscriptions: the buttons service, which removes its menu button.
			_subscriptions.ForEach(s => s?.Dispose());
		}
	}
}
