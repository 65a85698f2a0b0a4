/*
 * Adds one plugin-menu button whose click opens the configuration editor over all parameters and
 * then checks the modified parameters. The button's registration is held in a CompositeDisposable
 * that Dispose releases.
 */
using System;
using PluginInstance.Abstractions;
using PluginInstance.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using System.Reactive.Disposables;
using System.Linq;
using PluginInstance.Properties;
using PluginInstance.Helpers;
using Get.Component.PluginConfigManager;

namespace PluginInstance.Services
{
    public class ButtonsService : IButtonsController
    {
        private IPluginLogger _logger;
        private CompositeDisposable _subs;
        public ButtonsService(IPluginLogger log)
        {
            this._logger = log;
        }
        public void CreateButtons()
        {
            this._subs = new CompositeDisposable
            {
                PluginContext.Operations.AddButtonToPluginsMenu($"{ StaticDataHelper.InstanceName}: {Resources.Settings}", ShowPluginSettings)
            };
        }

        public void ShowPluginSettings((IViewManager viewManager, IReceiptPrinter) tuple)
        {
            try
            {
                var configService = (ConfigService)DependencyInjectionHelper.GetService<IPluginConfig>();

                // Before each opening, the two boolean parameters get the true/false option list,
                // each from a fresh list.
                var booleanParameters = configService.ConfigManager.GetAllParameters<IBaseParameter>().Where(x => x.Name.Equals(StaticDataHelper.FullLogParamName) || x.Name.Equals(StaticDataHelper.MainTerminalParamName)).ToList();
                booleanParameters.ForEach(x => x.SelectionOptions = PluginSettingsHelper.DefaultChooserForBoolean);

                configService.ConfigManager.OpenEditorView(configService.ConfigManager.GetAllParameters<IBaseParameter>());
                // Runs after OpenEditorView returns and consumes the list that
                // ConfigService.OnConfigurationChanged last stored.
                PluginSettingsHelper.CheckModifiedParams();
            }
            catch (Exception ex)
            {
                this._logger.Error(ex);
                // Any failure, including an uninitialized DI container or ConfigManager, is logged
                // and shown as an error popup.
                tuple.viewManager.ShowErrorPopup(Resources.SettingsOpenEditError);
            }
        }
        public void Dispose()
        {
            this._subs?.Dispose();
        }
    }
}
