/*
 * Update service driven by a server connector. Rule changes pushed by the connector trigger an
 * update check, and repository URLs, rules, config and version reports all go through
 * IServerConnector. The constructor subscribes to the connector's events, and TryInitExtended lets
 * instances request their config. Sending the started version also begins forwarding config
 * changes from instances back to the connector.
 */
using Data.DTOs;
using Get.Front.SamplePlugin.Abstractions;
using Get.Front.SamplePlugin.Dtos;
using Get.Front.SamplePlugin.EventArguments;
using System;
using System.Threading.Tasks;

namespace Get.Front.SamplePlugin.Services.Updaters;

/// <summary>
/// Сервис обновления методом сообщений от сервера
/// </summary>
internal class ServerUpdateService : AbstractUpdateService, IUpdateService
{
    private readonly IServerConnector _serverConnector;
    /// <summary>
    /// Remains false until the connector raises Initialized.
    /// </summary>
    public bool IsInitialized { get; set; }

    public ServerUpdateService(IPluginLogger logger, 
                               IConsoleAppHandler consoleHandler, 
                               IServerConnector serverConnector) : base(logger, consoleHandler)
    {
        _serverConnector = serverConnector;

        _serverConnector.UpdateRulesChanged += UpdateRulesChanged;
        _serverConnector.Initialized += OnInitialized;
    }

    protected override void TryInitExtended()
    {
        _pluginInstanceHandler.OnNeedConfigInstance += OnNeedConfigInstance;
    }

    protected override Task<SetStartedInstanceResponse> SendStartedInstanceVersionAsync()
    {
        // Config forwarding from instances begins only once a started version is reported.
        _pluginInstanceHandler.OnConfigChangedFromInstance += OnConfigChangedFromInstance;
        return _serverConnector.SendStartedInstanceVersion(_pluginInstanceHandler.InstanceVersion);
    }

    protected override Task GetPluginsRepoUrls()
    {
        return _serverConnector.GetPluginsRepoUrls();
    }

    protected override Task<UpdateRulesInfo> GetUpdateRules()
    {
        return _serverConnector.GetUpdateRules();
    }

    private void OnInitialized(object sender, EventArgs e)
    {
        IsInitialized = true;
    }

    private async void UpdateRulesChanged(object sender, EventArgs e)
    {
        try
        {
            // This runs from an event handler, so failures are caught and logged here rather than
            // reaching the connector.
            await CheckUpdates(false);
        }
        catch (Exception ex)
        {
            _logger.Info($"{ex}");
        }
    }

    private void OnNeedConfigInstance(object sender, ConfigInstanceEventArgs e)
    {
        // The fetch runs on the thread pool and the raising thread blocks until it ends, so the
        // instance finds e.Config filled when the event call returns.
        e.Config = Task.Run(_serverConnector.GetConfig).GetAwaiter().GetResult();
    }

    /// <summary>
    /// async void as well: a failed send is caught and logged here.
    /// </summary>
    private async void OnConfigChangedFromInstance(object sender, InstanceConfigurations newConfig)
    {
        try
        {
            await _serverConnector.SendUpdatedConfig(newConfig);
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
    }
}
