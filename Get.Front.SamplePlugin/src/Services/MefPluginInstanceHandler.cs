/*
 * Finds the newest supported plugin instance assembly on disk, loads it through MEF, and relays
 * calls and events between the host and the loaded instances. TryStartInstance first calls
 * GetMaxVersionInstanceInfo, which also fills InstancePath and InstanceVersion. LoadPlugin then
 * composes Instances from that folder and wires their events, and finally a plugins-menu button is
 * added that calls Execute. Everything to undo goes into _subscriptions: the container, the
 * catalog, the assembly resolver and the menu button. Dispose releases them after asking running
 * instances to prepare for reboot.
 */
using Data.Abstractions;
using Data.Helpers;
using Get.Front.SamplePlugin.Abstractions;
using Get.Front.SamplePlugin.Dtos;
using Get.Front.SamplePlugin.EventArguments;
using Get.Front.SamplePlugin.Helpers;
using Get.Front.SamplePlugin.Properties;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reflection;

namespace Get.Front.SamplePlugin.Services;

[Serializable]
internal class MefPluginInstanceHandler : IPluginInstanceHandler, IDisposable
{
    private readonly IPluginLogger _logger;
    private readonly IUpdateService _updateService;
    /// <summary>
    /// Disposed in the order the items were added, by Dispose.
    /// </summary>
    private readonly List<IDisposable> _subscriptions;

    private AggregateCatalog _catalog;
    private CompositionContainer _container;
    
    /// <summary>
    /// Filled by ComposeParts in LoadPlugin and null until then, so every method checks it before
    /// use.
    /// </summary>
    [ImportMany]
    public IEnumerable<IPluginInstance> Instances { get; set; }
    public string InstancePath { get; set; }
    public Version InstanceVersion { get; set; }
    public event EventHandler OnInstanceStarted;
    public event EventHandler<InstanceConfigurations> OnConfigChangedFromInstance;
    public event EventHandler<ConfigInstanceEventArgs> OnNeedConfigInstance;

    public MefPluginInstanceHandler(IPluginLogger logger, IUpdateService updateService)
    {
        _logger = logger;
        _updateService = updateService;
        _subscriptions = new List<IDisposable>();
    }

    public bool TryStartInstance()
    {
        var instanceMaxVersionInfo = GetMaxVersionInstanceInfo();
        if (instanceMaxVersionInfo == null)
        {
            // Throwing here, before LoadPlugin, leaves no menu button and no subscriptions behind.
            throw new InvalidOperationException("Instance is null. REBOOT!");
        }

        LoadPlugin(instanceMaxVersionInfo.Value);
        
        // Raised only after instances are composed and initialized; the sender is a fixed string
        // rather than this object.
        OnInstanceStarted?.Invoke("IPluginInstanceHandler", null);
        _subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu($"{SettingsHelper.PluginName}: {Resource.Execute}", Execute));

        return true;
    }

    public KeyValuePair<string, Version>? GetMaxVersionInstanceInfo()
    {
        KeyValuePair<string, Version>? maxVersionAssembly = null;
        var dllFiles = new List<string>();

        // Only direct subdirectories of LocalPath whose name contains "instance", in any letter
        // case, are searched.
        var folders = Directory.GetDirectories(SettingsHelper.LocalPath).Where(x => x.ToLower().Contains("instance"));
        if (folders == null || !folders.Any())
        {
            return null;
        }

        foreach (var folder in folders)
        {
            dllFiles.AddRange(Directory.GetFiles(folder, "*.dll"));
        }

        foreach (var assembly in dllFiles)
        {
            try
            {
                var versionInfo = FileVersionInfo.GetVersionInfo(assembly);
                var version = Version.Parse(VersionHelper.EnsureFullVersionFormat(versionInfo.FileVersion));

                var folder = Path.GetDirectoryName(assembly);
                var folderName = Path.GetFileName(folder);
                _logger.Warn($"Folder '{folderName}' contains assembly '{versionInfo.InternalName}' ({versionInfo.ProductName})[{version}]");

                // Files whose ProductName lacks "instance" are logged but never chosen; a file
                // whose version cannot be read or parsed throws, and is logged and skipped.
                if (versionInfo.ProductName.ToLower().Contains("instance"))
                {
                    if (maxVersionAssembly == null || maxVersionAssembly.Value.Value < version)
                    {
                        if (_updateService.IsSupportCurrentSDK(version))
                        {
                            // These are written only when a higher supported version is taken, so
                            // after the loop they match the returned pair.
                            InstanceVersion = version;
                            SamplePlugin.InstancePluginVersion = version;
                            InstancePath = folder;
                            maxVersionAssembly = new KeyValuePair<string, Version>(folder, version);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error check assembly {assembly}: {ex.Message}");
            }
        }

        return maxVersionAssembly;
    }

    private void LoadPlugin(KeyValuePair<string, Version> maxVersionAssembly)
    {
        // Each dependency the instance references is looked up by simple name as a .dll in
        // InstancePath; returning null leaves the load to fail in the usual way.
        ResolveEventHandler assemblyResolve = (sender, args) =>
        {
            var assemblyName = new AssemblyName(args.Name);
            var path = Path.Combine(InstancePath, assemblyName.Name + ".dll");
            if (!File.Exists(path))
            {
                return null;
            }
            return Assembly.LoadFile(path);
        };
        AppDomain.CurrentDomain.AssemblyResolve += assemblyResolve;
        _logger.Info($"Using instsnce[{maxVersionAssembly.Value}] from '{Path.GetFileName(InstancePath)}'");

        // Only the chosen folder is cataloged, so assemblies in other instance folders are not
        // composed.
        _catalog = new AggregateCatalog(new DirectoryCatalog(maxVersionAssembly.Key));
        _container = new CompositionContainer(_catalog);
        AttributedModelServices.ComposeParts(_container, this);
        // Container and catalog are disposed with the handler, then the resolver is detached.
        _subscriptions.Add(_container);
        _subscriptions.Add(_catalog);
        _subscriptions.Add(Disposable.Create(() => AppDomain.CurrentDomain.AssemblyResolve -= assemblyResolve));

        if (Instances == null)
        {
            return;
        }

        // Handlers are attached before Init, so events raised during Init reach their subscribers.
        foreach (var instance in Instances)
        {
            instance.OnRequestRebootFromInstance += OnRequestRebootFromInstance;
            instance.OnConfigChangedFromInstance += OnConfigChangedFromInstance;
            instance.OnNeedConfigInstance += OnNeedConfigInstance;
            instance.Init();
        }
    }

    /// <summary>
    /// Any reboot request from an instance only flips the setting through
    /// SettingsHelper.ChangeIsNeedRebootProp; the bool argument is ignored.
    /// </summary>
    private void OnRequestRebootFromInstance(object sender, bool e)
    {
        SettingsHelper.ChangeIsNeedRebootProp();
    }

    public void Execute((IViewManager, IReceiptPrinter) tuple)
    {
        // An exception from one instance is logged and ends the loop, so later instances are not
        // executed in that call; the tuple passed by the menu is unused.
        try
        {
            if (Instances == null)
            {
                return;
            }

            foreach (var instance in Instances)
            {
                instance.Execute();
            }
        }
        catch (Exception e)
        {
            _logger.Error(e);
        }
    }

    /// <summary>
    /// Unlike Execute, this does not catch, so an exception from any instance reaches the caller.
    /// </summary>
    public void UpdateConfig(InstanceConfigurations newConfig)
    {
        if (Instances == null)
        {
            return;
        }
        foreach (var instance in Instances)
        {
            instance.UpdateConfig(newConfig);
        }
    }

    /// <summary>
    /// Only the config-changed handler is detached here; the reboot and need-config handlers stay
    /// attached, and stopped instances get no BeforeReboot call.
    /// </summary>
    public void BeforeReboot(string sender)
    {
        if (Instances != null && Instances.Any())
        {
            foreach (var instance in Instances)
            {
                instance.OnConfigChangedFromInstance -= OnConfigChangedFromInstance;
                if (!instance.IsStoped)
                {
                    instance.BeforeReboot(sender);
                }
            }
        }
    }

    public void Dispose()
    {
        // Instances get their BeforeReboot call while the container and catalog still exist, since
        // those are disposed only afterwards.
        BeforeReboot(nameof(Dispose));
        _subscriptions?.ForEach(s => s?.Dispose());
    }
}
