/*
 * Decides when the plugin and its instance are updated, and hands the actual work to an external
 * console updater through IConsoleAppHandler. TryInit must run first: it hooks instance starts and
 * cafe session closing, lets the subclass set itself up, loads repository URLs and rules through
 * the abstract methods, and downloads the updater archive if its file is missing. CheckUpdates
 * reloads the rules and checks the license, asks the updater what is outdated, and turns the
 * answer into settings flags and plugins-menu buttons. A static timer callback gets the service
 * from the DI helper and runs a pending update at a configured minute or once all cafe sessions
 * are closed. Timers, the notification subscription and the menu buttons are collected in one list
 * that Dispose releases.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Data.Abstractions;
using Data.DTOs;
using Data.Enums;
using Data.Extentions;
using Data.Helpers;

using Get.Front.SamplePlugin.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.UI;

using Resources = Get.Front.SamplePlugin.Properties.Resource;

namespace Get.Front.SamplePlugin.Abstractions
{
    /// <summary>
    /// Класс для работы с обновлением файлов плагина
    /// </summary>
    internal abstract class AbstractUpdateService : IDisposable
    {
        /// <summary>
        /// Обработчик плагина
        /// </summary>
        protected IPluginInstanceHandler _pluginInstanceHandler;

        /// <summary>
        /// Обработчик приложения обновления плагинов
        /// </summary>
        protected IConsoleAppHandler _consoleHandler;

        /// <summary>
        /// Логгер
        /// </summary>
        protected static IPluginLogger _logger;

        /// <summary>
        /// Правила обновления
        /// </summary>
        protected UpdateRulesInfo _rulesInfo;

        /// <summary>
        /// Версия приложения обновления плагинов
        /// </summary>
        protected Version _updaterVersion;

        /// <summary>
        /// Таймер проверки обновлений по таймеру
        /// </summary>
        protected Timer _checkUpdateTimer;

        /// <summary>
        /// Коллекция объектов для освобождения
        /// </summary>
        protected readonly List<IDisposable> _subscriptions = new List<IDisposable>();

        /// <summary>
        /// Starts ticking once a minute as soon as the object is constructed, before TryInit runs.
        /// It is added to the dispose list only inside TryInit.
        /// </summary>
        private Timer _inTimeUpdateTimer = new Timer(UpdateTimerEvent, "InTime", TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        /// <summary>
        /// Stays null until the first check that reports an instance update, so the menu button is
        /// added at most once.
        /// </summary>
        private IDisposable _updateInstancePluginButton;
        /// <summary>
        /// Stays null until the first check that reports a main plugin update; the null check adds
        /// the button at most once.
        /// </summary>
        private IDisposable _updateMainPluginButton;
        /// <summary>
        /// Created anew on each cafe session closing and disposed by the timer callback once every
        /// session is closed.
        /// </summary>
        private Timer _cafeSessionCloseUpdateTimer;

        /// <summary>
        /// Инициализация сервиса
        /// </summary>
        /// <param name="logger">Логгер</param>
        /// <param name="consoleHandler">Обработчик приложения обновления плагинов</param>
        public AbstractUpdateService(IPluginLogger logger, IConsoleAppHandler consoleHandler)
        {
            // The field is static, so each construction replaces the logger that the static timer
            // callback also uses.
            _logger = logger;
            _consoleHandler = consoleHandler;
        }

        /// <summary>
        /// Попытка инициализировать и проверить условия для корректной работы сервиса
        /// </summary>
        /// <returns>Возможность инициализировать сервис</returns>
        public async Task<bool> TryInit()
        {
            // TryInit must run before anything that reads _pluginInstanceHandler, since it is only
            // assigned here.
            _pluginInstanceHandler = DependencyInjectionHelper.GetService<IPluginInstanceHandler>();
            // Each instance start makes the service report the started version and recheck the
            // license type.
            _pluginInstanceHandler.OnInstanceStarted += OnInstanceStartedAsync;

            _subscriptions.Add(PluginContext.Notifications.CafeSessionClosing.Subscribe(CafeSessionClosing));
            // TryInitExtended runs first, so a check timer it creates is in the list and Dispose stops
            // it. Null entries are skipped on dispose.
            TryInitExtended();

            _subscriptions.Add(_checkUpdateTimer);
            _subscriptions.Add(_inTimeUpdateTimer);

            // The scoped client is disposed when TryInit returns, whichever branch returns,
            // including the early false return.
            using var externalServiceClient = DependencyInjectionHelper.GetScopedService<IExternalServiceClient>();

            // Without update rules the service cannot work, so initialization fails here before
            // any download.
            if (!await TryCheckConditions())
                return false;

            // When the updater file exists, TryCheckConditions has already read _updaterVersion
            // from its file metadata, so nothing is downloaded.
            if (!File.Exists(SettingsHelper.UpdaterFileFullName))
            {
                // Takes the highest updater version that is not deprecated, whose main plugin
                // range holds the current main plugin version (a null maximum means no upper
                // bound), and that is not a preview unless previews are allowed. Example: entries
                // 1.0 (min 1.0) and 1.2 (min 2.0) with main plugin 1.5 give 1.0. Max over Version
                // keys returns null when nothing matches.
                _updaterVersion = _rulesInfo.Updater
                    .Where(x => !x.Value.Depricated
                    && x.Value.MinMainPluginVersion <= SettingsHelper.MainPluginVersion
                    && (x.Value.MaxMainPluginVersion == null || SettingsHelper.MainPluginVersion <= x.Value.MaxMainPluginVersion)
                    && (!x.Value.IsPreview || SettingsHelper.AllowPreview))
                    .Max(x => x.Key);
                // Null here means no rule entry passed the filter.
                if (_updaterVersion == null)
                {
                    _logger.Error($"Could not find current version of Updater");
                    return false;
                }

                // Downloads "Updater_" plus the transformed version plus ".zip" from the updater
                // repository into LocalPath; the download result becomes the result of
                // initialization.
                return await externalServiceClient.TryGetZipFile(SettingsHelper.UpdaterRepoPathUrl,
                                                    "Updater_" + _updaterVersion.TransformVersion() + ".zip",
                                                    SettingsHelper.LocalPath,
                                                    SettingsHelper.LocalPath);
            }

            return true;
        }

        /// <summary>
        /// Проверка обновлений основного плагина и его инстанса
        /// </summary>
        /// <param name="isPluginStarted">Флаг запуска плагина</param>
        /// <returns>Результат проверки обновления</returns>
        public async Task CheckUpdates(bool isPluginStarted = false)
        {
            try
            {
                _logger.Info("CheckAndUpdate");

                // When true, rules, license and updater version are not reloaded, and the updater
                // is asked with the values already in the fields.
                if (!isPluginStarted)
                {
                    if (!await TryCheckConditions())
                    {
                        _logger.Info($"Cannot CheckAndUpdate - cannot get rules");
                        return;
                    }

                    var licenseType = SamplePlugin.LicenseType;
                    // The license is checked with the updater version from the rules or the
                    // updater file, and compared with the type recorded in SamplePlugin.
                    var checkLicense = await DependencyInjectionHelper.GetScopedService<ILicenseService>().TryCheckLicense(_updaterVersion);

                    if (checkLicense.Equals(LicenseType.unlicensed))
                    {
                        _logger.Info($"Cannot CheckAndUpdate - unlicensed");
                        return;
                    }

                    // A changed license type requests a restart instead of checking updates, so
                    // the check is left to the restarted plugin.
                    if (checkLicense != licenseType)
                    {
                        _logger.Warn($"Restarting plugin, because license type is '{checkLicense}'");
                        SettingsHelper.ChangeIsNeedRebootProp();
                        return;
                    }
                }

                // TerminalId is sent only when UseTerminalId is on, otherwise null; Tag is always
                // an empty list.
                var request = new ConsoleAppDataCheckUpdateRequest()
                {
                    Culture = IikoHelper.Culture,
                    AllowPreview = SettingsHelper.AllowPreview,
                    CurrentSdkVersion = IikoHelper.CurrentSdkVersion,
                    IikoFrontVersion = IikoHelper.IikoVersion,
                    InstancePluginVersion = SamplePlugin.InstancePluginVersion,
                    LocalPath = SettingsHelper.LocalPath,
                    MainPluginVersion = SettingsHelper.MainPluginVersion,
                    UpdaterPathUrl = SettingsHelper.UpdaterRepoPathUrl,
                    UpdaterPluginVersion = _updaterVersion,
                    PluginName = SettingsHelper.PluginName,
                    PluginPathUrl = SettingsHelper.PluginRepoPathUrl,
                    SupportedSdkVersions = IikoHelper.SupportedSdkVersion.ToList(),
                    TerminalId = SettingsHelper.UseTerminalId ? SettingsHelper.TerminalId : null,
                    Tag = new List<string>(),
                    UseTerminalId = SettingsHelper.UseTerminalId,
                };

                // The updater is called synchronously; a null response means no usable answer, and
                // the method returns without a log entry.
                var result = _consoleHandler.LaunchConsoleAppUpdater<ConsoleAppDataCheckUpdateResponse>(ConsoleAppMethod.CheckUpdate, request);

                if (result == null)
                    return;

                _logger.Info($"CheckAndUpdate result '{result.Success}'");

                // Only a successful response changes flags or adds buttons.
                if (result.Success)
                {
                    ProcessCheckUpdatesSuccesResult(result);
                }
            }
            catch (Exception e)
            {
                // Every exception is logged and the task completes normally, so timer and other
                // callers never observe a failure.
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Обновление основного плагина
        /// </summary>
        /// <param name="restartAfterUpdate">Флаг перезагрузки плагина после обновления</param>
        public void StartUpdateMainPlugin(bool restartAfterUpdate)
        {
            try
            {
                _logger.Info("SartUpdateMainPlugin");

                var request = new ConsoleAppDataUpdateMainRequest()
                {
                    Culture = IikoHelper.Culture,
                    FrontProcessId = IikoHelper.FrontProcessId,
                    LocalPath = SettingsHelper.LocalPath,
                    PluginName = SettingsHelper.PluginName,
                    RestartAfterUpdate = restartAfterUpdate
                };

                // The updater gets the front process ID and the restart flag with the UpdateMain
                // method.
                var result = _consoleHandler.LaunchConsoleAppUpdater<ConsoleAppDataSuccesResponse>(ConsoleAppMethod.UpdateMain, request);

                // The flag is cleared whatever the result, including a null response, so the timer
                // does not start this update again.
                SettingsHelper.IsNeedUpdateMainPlugin = false;

                _logger.Info($"StartUpdateMainPlugin result '{result?.Success}'");
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Проверка совместимости версии плагина с текущим СДК
        /// </summary>
        /// <param name="instancePluginVersion">Версия плагина</param>
        /// <returns>Результат проверки совместимости</returns>
        public bool IsSupportCurrentSDK(Version instancePluginVersion)
        {
            // Without loaded rules every version counts as unsupported.
            if (_rulesInfo == null)
                return false;

            // The rule is looked up by the exact Version key.
            var isContainsSdk = _rulesInfo.Instance.TryGetValue(instancePluginVersion, out InstancePluginRuleInfo pluginRuleInfo);
            // Only the rule's SDK string is lowercased, so a match also needs CurrentSdkVersion to
            // be lowercase: rule "V8" matches "v8" but not "V8". A missing rule leaves the
            // nullable result null.
            var isSupportCurrentSDK = pluginRuleInfo?.SdkVersion.ToLower().Equals(IikoHelper.CurrentSdkVersion);

            // Both the rule and a matching SDK are needed; null counts as false.
            if (isContainsSdk && isSupportCurrentSDK == true)
                return true;

            // The same warning covers a missing rule and a mismatched SDK.
            _logger.Warn($"[{instancePluginVersion}] unsupport current version SDK '{IikoHelper.CurrentSdkVersion}'");

            return false;
        }

        /// <summary>
        /// Принудительное обновление до указанной версии
        /// </summary>
        /// <param name="version">Версия инстанса</param>
        public void ForceUpdate(Version version)
        {
            // Versions unsupported by the current SDK are ignored, with only the warning logged.
            if (IsSupportCurrentSDK(version))
            {
                var request = new ConsoleAppDataForceUpdateRequest()
                {
                    Culture = IikoHelper.Culture,
                    LocalPath = SettingsHelper.LocalPath,
                    RestartAfterUpdate = true,
                    Version = version,
                    InstancePluginVersion = SamplePlugin.InstancePluginVersion,
                    MainPluginVersion = SettingsHelper.MainPluginVersion,
                    UpdaterPluginVersion = _updaterVersion,
                    AllowPreview = SettingsHelper.AllowPreview,
                    PluginPathUrl = SettingsHelper.PluginRepoPathUrl,
                    UpdaterPathUrl = SettingsHelper.UpdaterRepoPathUrl,
                    PluginName = SettingsHelper.PluginName,
                    FrontProcessId = IikoHelper.FrontProcessId
                };

                // The response is ignored; the restart request below follows even if the updater
                // failed.
                _consoleHandler.LaunchConsoleAppUpdater<ConsoleAppDataSuccesResponse>(ConsoleAppMethod.ForceUpdate, request);

                // The same call is made where the code logs that the plugin is restarting.
                SettingsHelper.ChangeIsNeedRebootProp();
            }
        }

        /// <summary>
        /// Обработчик срабатывания таймера
        /// </summary>
        /// <param name="state">Состояние таймера</param>
        protected static async void UpdateTimerEvent(object state)
        {
            // This is an async void timer callback, so an exception escaping it would go
            // unobserved to the thread pool; the whole body is wrapped.
            try
            {
                // The state is the string given when the timer was created; any other state is
                // ignored.
                var stateStr = state as string;

                if (stateStr == null)
                    return;

                // The callback is static, so it works on the service registered in DI rather than
                // on a particular instance.
                var updateService = DependencyInjectionHelper.GetService<IUpdateService>();

                switch (stateStr)
                {
                    // Runs a full check with rules and license reload, and returns without the
                    // update step below.
                    case "CheckSettings":
                        {
                            await updateService.CheckUpdates();
                            return;
                        }
                    // Keeps polling every 30 seconds until all cafe sessions are closed, then
                    // stops the timer and falls through to the update step below.
                    case "CafeSessionClosed":
                        {
                            if (PluginContext.Operations.IsAllCafeSessionsClosed())
                            {
                                (updateService as AbstractUpdateService)?._cafeSessionCloseUpdateTimer?.Dispose();
                                break;
                            }

                            return;
                        }
                    // Fires every minute and matches only on hour and minute of local time.
                    // Example: UpdateInTime 03:30 matches a tick at 03:30:40 but not one at
                    // 03:31:05.
                    case "InTime":
                        {
                            // With no configured time this timer does nothing.
                            if (!SettingsHelper.UpdateInTime.HasValue)
                                return;

                            var now = DateTime.Now;
                            var checkValue = SettingsHelper.UpdateInTime.Value;

                            if (now.Hour != checkValue.Hour || now.Minute != checkValue.Minute)
                                return;

                            break;
                        }
                    default:
                        return;
                }

                // Reached only from a closed cafe session or a matching time. A pending main
                // plugin update goes first; a pending instance update only requests a restart.
                if (SettingsHelper.IsNeedUpdateMainPlugin)
                    updateService.StartUpdateMainPlugin(true);
                else if (SettingsHelper.IsNeedUpdateInstance)
                    SettingsHelper.ChangeIsNeedRebootProp();
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Попытка проверить условия для корректной работы сервиса
        /// </summary>
        /// <returns>Возможность работы сервиса</returns>
        protected async Task<bool> TryCheckConditions()
        {
            await GetPluginsRepoUrls();
            var rulesInfo = await GetUpdateRules();
            // A null result from the rules source keeps the rules loaded earlier, so a failed
            // refresh after a success still passes.
            if (rulesInfo != null)
                _rulesInfo = rulesInfo;
            if (_rulesInfo == null)
                return false;

            if (File.Exists(SettingsHelper.UpdaterFileFullName))
            {
                var fileInfo = FileVersionInfo.GetVersionInfo(SettingsHelper.UpdaterFileFullName);

                // Version.Parse throws on a missing or malformed FileVersion, and the exception
                // leaves this method.
                _updaterVersion = Version.Parse(fileInfo.FileVersion);
            }

            await IikoHelper.SetProps();
            return true;
        }

        /// <summary>
        /// Обработчик события закрытия старой сессии
        /// </summary>
        /// <param name="tuple">Принтер или менеджер вьюх из верхнего контекста</param>
        private void CafeSessionClosing((IReceiptPrinter receiptPrinter, IViewManager viewManager) tuple)
        {
            // With the setting off, closing a session never schedules an update.
            if (!SettingsHelper.UpdateWhenCafeSassionClosed)
                return;

            // A 30-second timer from an earlier closing is stopped before the new one starts.
            _cafeSessionCloseUpdateTimer?.Dispose();
            // The first check runs thirty seconds after the closing event.
            _subscriptions.Add(_cafeSessionCloseUpdateTimer =
                new Timer(UpdateTimerEvent, "CafeSessionClosed", TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30)));
        }

        /// <summary>
        /// Обновление главного плагина
        /// </summary>
        /// <param name="tuple">Принтер или менеджер вьюх из верхнего контекста</param>
        private void UpdateMainPlugin((IViewManager viewManager, IReceiptPrinter receiptPrinter) tuple)
        {
            try
            {
                // Menu button handler: the flag is cleared before the update starts; the button
                // itself stays in the menu.
                SettingsHelper.IsNeedUpdateMainPlugin = false;
                StartUpdateMainPlugin(true);
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Обновление инстанса плагина
        /// </summary>
        /// <param name="tuple">Принтер или менеджер вьюх из верхнего контекста</param>
        private void UpdateInstancePlugin((IViewManager viewManager, IReceiptPrinter receiptPrinter) tuple)
        {
            try
            {
                // Updating the instance means restarting the plugin; the popup tells the user it
                // succeeded.
                SettingsHelper.ChangeIsNeedRebootProp();
                tuple.viewManager.ShowOkPopup(Resources.Restart, Resources.Success, null);
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Обработчик события запуска версии инстанса плагина
        /// </summary>
        /// <param name="sender">Источник события</param>
        /// <param name="e">Данные события</param>
        private async void OnInstanceStartedAsync(object sender, EventArgs e)
        {
            // The subclass reports the started instance version; a null or unsuccessful response
            // changes nothing.
            var response = await SendStartedInstanceVersionAsync();
            if (response != null && response.Success)
            {
                // A license type differing from the one the plugin started with needs a reload to
                // take effect.
                if (!SamplePlugin.LicenseType.Equals(response.LicenseType))
                {
                    _logger.Warn($"Changed license type from '{SamplePlugin.LicenseType}' to '{response.LicenseType}'. The plugin will be reloaded.");
                    SettingsHelper.ChangeIsNeedRebootProp();
                }
            }
        }

        /// <summary>
        /// Обработка удачного получения информации о наличии обновлений
        /// </summary>
        /// <param name="result">Результат обработки обновлений</param>
        private void ProcessCheckUpdatesSuccesResult(ConsoleAppDataCheckUpdateResponse result)
        {
            if (result.IsNeedUpdateUpdater)
            {
                // Blocks the calling thread for five seconds, then gives the extraction call
                // LocalPath as both source and target with the name Updater and the flag true.
                Thread.Sleep(5000);
                ZipFileHalper.ExtractToDirectory(SettingsHelper.LocalPath, new List<string> { "Updater" }, SettingsHelper.LocalPath, true);
            }

            // A main plugin update takes precedence: the instance flag is not set in that case,
            // even if also reported.
            if (result.IsNeedUpdateMainPlugin)
            {
                // The flag is set only with the first button; later checks leave both unchanged.
                if (_updateMainPluginButton == null)
                {
                    SettingsHelper.IsNeedUpdateMainPlugin = result.IsNeedUpdateMainPlugin;
                    _updateMainPluginButton = PluginContext.Operations.AddButtonToPluginsMenu($"{SettingsHelper.PluginName}: {Resources.ForceUpdate}", UpdateMainPlugin);
                    _subscriptions.Add(_updateMainPluginButton);
                }
            }
            else if (result.IsNeedUpdateInstance)
            {
                SettingsHelper.IsNeedUpdateInstance = result.IsNeedUpdateInstance;
                // With forced updates the plugin restarts at once instead of offering a menu
                // button.
                if (SettingsHelper.IsNeedForceUpdate)
                {
                    SettingsHelper.ChangeIsNeedRebootProp();
                    return;
                }

                // Added once, so repeated checks do not duplicate the button.
                if (_updateInstancePluginButton == null)
                {
                    _updateInstancePluginButton = PluginContext.Operations.AddButtonToPluginsMenu($"{SettingsHelper.PluginName}: {Resources.ForceUpdate}", UpdateInstancePlugin);
                    _subscriptions.Add(_updateInstancePluginButton);
                }
            }
        }

        #region Методы для переопределения в дочерних классах
        /// <summary>
        /// Попытка провести дополнительную инициализация сервиса в дочернем классе
        /// </summary>
        protected abstract void TryInitExtended();

        /// <summary>
        /// Отправка сообщение о запуске версии инстанса плагина
        /// </summary>
        /// <returns>Результат отправки сообщения</returns>
        protected abstract Task<SetStartedInstanceResponse> SendStartedInstanceVersionAsync();

        /// <summary>
        /// Получение адресов репозиториев плагинов
        /// </summary>
        protected abstract Task GetPluginsRepoUrls();

        /// <summary>
        /// Получение правил обновлений плагинов
        /// </summary>
        /// <returns>Правила обновлений плагинов</returns>
        protected abstract Task<UpdateRulesInfo> GetUpdateRules();
        #endregion Методы для переопределения в дочерних классах

        /// <summary>
        /// Освобождение занятых ресурсов
        /// </summary>
        public void Dispose()
        {
            // Disposes in the order added and skips null entries such as a check timer the
            // subclass never created.
            _subscriptions?.ForEach(s => s?.Dispose());
        }
    }
}
