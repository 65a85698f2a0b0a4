/*
 * Runs as a Front plugin whose constructor, called by Front at startup, hooks global exception
 * logging, adds three plugins-menu buttons, prepares settings and dependency injection, checks the
 * license and then, through the update service, initialises, checks for updates and starts the
 * plugin instance with a five-second timer. Every disposable it acquires goes into one list, which
 * is disposed both when Front unloads the plugin and just before a requested reboot. A reboot
 * works like this: a menu button changes a flag in SettingsHelper, the timer sees it and throws an
 * InvalidOperationException whose message the two global exception handlers recognise and leave
 * unlogged. Startup failures are logged and make the plugin shut itself down through
 * PluginContext.Shutdown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Data;
using Data.Enums;
using Get.Front.SamplePlugin.Abstractions;
using Get.Front.SamplePlugin.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.UI;

namespace Get.Front.SamplePlugin
{
    /// <summary>
    /// This is a plugin which starts when Front is loaded, runs along with it and unloads whan Front is shutting down.
    /// </summary>
    [Serializable]
    [PluginLicenseModuleId(36031418)]
    public class SamplePlugin : IFrontPlugin
    {
        /// <summary>
        /// Version plugin
        /// </summary>
        public static Version InstancePluginVersion { get; internal set; }

        /// <summary>
        /// Unique ID plugin
        /// </summary>
        public static Guid PluginId { get; internal set; }

        public static LicenseType LicenseType { get; internal set; }

        /// <summary>
        /// Both disposal sites call Dispose on every non-null entry in list order, so anything
        /// added here shares the plugin's lifetime.
        /// </summary>
        private readonly List<IDisposable> _subscriptions;
        private readonly IUpdateService _updater;
        private readonly IPluginInstanceHandler _pluginInstanceHandler;
        /// <summary>
        /// Assigned only after dependency injection is initialised; the global exception handlers
        /// use ?. because they are hooked before this point.
        /// </summary>
        private readonly IPluginLogger _logger;

        /// <summary>
        /// Menu action that re-runs the settings check and override used at startup, then confirms
        /// with a popup through the view manager in the tuple; a failure is logged, not shown.
        /// </summary>
        private void UpdateSettings((IViewManager, IReceiptPrinter) tuple)
        {
            try
            {
                SettingsHelper.CheckAndOverrideSettings();

                tuple.Item1.ShowOkPopup(Properties.Resource.Restart, Properties.Resource.Success);
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        private void CheckUpdates((IViewManager, IReceiptPrinter) tuple)
        {
            try
            {
                // Blocks the menu handler until the check finishes, so the popup appears only
                // afterwards; a fault in the task arrives wrapped in an AggregateException and is
                // logged by the catch below.
                _updater.CheckUpdates(false).Wait();
                tuple.Item1.ShowOkPopup(Properties.Resource.CheckUpdates, Properties.Resource.Success);
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Constructor. Called by Front when the plugin has to be started.
        /// </summary>
        public SamplePlugin()
        {
            try
            {
                // Hooked before anything else, so exceptions raised later in the plugin's life,
                // including the deliberate reboot exception, reach the filtering handlers.
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

                // The buttons are registered before any service exists, so they stay available
                // even when the license check ends startup early.
                _subscriptions =
                [
                    PluginContext.Operations.AddButtonToPluginsMenu($"{SettingsHelper.PluginName}: {Properties.Resource.Restart}", SetIsNeedReboot),
                    PluginContext.Operations.AddButtonToPluginsMenu($"{SettingsHelper.PluginName}: {Properties.Resource.CheckUpdates}", CheckUpdates),
                    PluginContext.Operations.AddButtonToPluginsMenu($"{SettingsHelper.PluginName}: {Properties.Resource.UpdateSettings}", UpdateSettings),
                ];

                DependencyInjectionHelper.Initialize(); // Необходимо для старта сервисов разрешения зависимостей. (Делается тут и переодически в самих UpdateManager и PluginInstanceHandler).
                SettingsHelper.CheckAndOverrideSettings();
                IikoHelper.SetProps().Wait();

                _logger = DependencyInjectionHelper.GetService<IPluginLogger>();
                // Stays null when the updater executable is absent, and the license check then
                // receives null.
                Version updaterVersion = null;
                if(File.Exists(SettingsHelper.UpdaterFileFullName))
                {
                    updaterVersion = Version.Parse(FileVersionInfo.GetVersionInfo(SettingsHelper.UpdaterFileFullName).FileVersion);
                }
                // Blocks the constructor on the asynchronous check; an unlicensed result returns
                // before any service or timer is created, leaving only the menu buttons.
                LicenseType licenseType = DependencyInjectionHelper.GetService<ILicenseService>().TryCheckLicense(updaterVersion).GetAwaiter().GetResult();
                if (licenseType == LicenseType.unlicensed)
                {
                    _logger.Info("Cannot start plugin - unlicensed");
                    return;
                }
                DependencyInjectionHelper.ReInitialize(licenseType);

                _updater = DependencyInjectionHelper.GetService<IUpdateService>();
                _subscriptions.Add(_updater);

                while (!_updater.IsInitialized) // Проверка здесь скорее всего излишняя, но порядок иницилизации нигде не был нарушен и это проверено, но код в апдейтере может меняться, позже в Main будет проверено не требуется ли рестарт плагина, что малоценно в случае первого (DLL) запуска. Оставляем контроль для надёжности. 
                {
                    // Polls every 300 ms, holding up the constructor and with it the plugin's
                    // startup until the updater reports that it is initialised.
                    Thread.Sleep(300);
                }

                // The update check and the instance start run only when TryInit succeeds;
                // otherwise the constructor ends with the updater subscribed and no timer.
                if (_updater.TryInit().GetAwaiter().GetResult())
                {
                    _updater.CheckUpdates(true).GetAwaiter().GetResult();

                    _pluginInstanceHandler = DependencyInjectionHelper.GetService<IPluginInstanceHandler>();
                    _subscriptions.Add(_pluginInstanceHandler);

                    if (_pluginInstanceHandler.TryStartInstance())
                    {
                        // First fires after 5 seconds and then every 5 seconds on a thread-pool
                        // thread; keeping it in the subscriptions lets disposal stop it.
                        _subscriptions.Add(new Timer(TimerEvent, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5)));
                        PluginContext.Operations.AddNotificationMessage($"{SettingsHelper.PluginName} {Properties.Resource.Started}!", SettingsHelper.PluginName);
                    }
                }
            }
            catch (ReflectionTypeLoadException ex)
                {
                    // The outer exception and each loader exception are logged separately before
                    // the error message is shown and the plugin shuts down.
                    PluginContext.Log.Error($"{ex}");
                    foreach (Exception exSub in ex.LoaderExceptions)
                    {
                        PluginContext.Log.Error($"{exSub}");
                    }

                    PluginContext.Operations.AddErrorMessage(Properties.Resource.DllLoadException, SettingsHelper.PluginName);
                    PluginContext.Shutdown();
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error($"{e}");
                    PluginContext.Shutdown(e.Message);
                }
            }

        private void TimerEvent(object state)
        {
            // When the flag is set, ChangeIsNeedRebootProp is called again, the instance handler
            // is told, and every subscription is disposed, this timer included. The exception is
            // thrown only after that cleanup. The instance handler cannot be null here, because
            // the timer exists only when the instance started.
            if (SettingsHelper.IsNeedReboot)
            {
                SettingsHelper.ChangeIsNeedRebootProp();
                _pluginInstanceHandler.BeforeReboot(nameof(TimerEvent));
                _subscriptions?.ForEach(x => x?.Dispose());
                throw new InvalidOperationException("REBOOT!"); // Исключение с типом InvalidOperationException критично для этого сценария - при его возникновении Front делает рестарт
            }
        }

        /// <summary>
        /// Only changes the flag. The reboot itself happens on the next TimerEvent tick, which runs
        /// only when the plugin instance started.
        /// </summary>
        private void SetIsNeedReboot((IViewManager, IReceiptPrinter) tuple)
        {
            try
            {
                SettingsHelper.ChangeIsNeedRebootProp();

                tuple.Item1.ShowOkPopup(Properties.Resource.Restart, Properties.Resource.Success);
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Task exceptions whose message contains the reboot marker are skipped; all others are
        /// logged once the logger exists.
        /// </summary>
        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            if(!e.Exception.Message.Contains("REBOOT!"))
            {
                _logger?.Error("Unobserver exception in task scheduler", e.Exception);
            }
            return;
        }

         /// <summary>
         /// The reboot exception thrown from the timer callback surfaces here as an unhandled
         /// thread-pool exception and is recognised by its message; anything else is logged.
         /// </summary>
         private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (!((Exception)e.ExceptionObject).Message.Contains("REBOOT!"))
            {
                _logger?.Error("Unhandled exception in app domain", (Exception)e.ExceptionObject);
            }
            return;
        }

        /// <summary>
        /// Called by Front when the plugin should be turned off.
        /// </summary>
        public void Dispose()
        {
            // The main plugin update is started before the subscriptions are disposed because the
            // update service is itself one of them.
            _logger?.Warn($"Dispose plugin{(SettingsHelper.IsNeedUpdateMainPlugin ? " - main plugin update started." : ".")}");
            
            if (SettingsHelper.IsNeedUpdateMainPlugin)
            {
                _updater.StartUpdateMainPlugin(false);
            }
            _subscriptions?.ForEach(x => x?.Dispose());
        }
    }
}
