/*
 * Keeps the plugin in touch with the monitoring server. Construction starts background work in
 * three steps. It first fetches the server's settings into SettingsHelper, then starts a timer
 * that fetches the update rules again each UpdatePeriodTime, and finally marks the connector
 * initialized and raises Initialized. UpdateRulesChanged fires when the serialized rules differ
 * from the previous fetch. Each request takes its own scoped IExternalServiceClient and builds its
 * URL from SettingsHelper.MonitoringServiceUrl on every call, so a service URL that arrives with
 * the server's settings is used by all later requests. Dispose stops the timer.
 */
using Data.Abstractions;
using Data.DTOs;
using Get.Front.SamplePlugin.Abstractions;
using Get.Front.SamplePlugin.Dtos;
using Get.Front.SamplePlugin.Helpers;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Get.Front.SamplePlugin.Services;

/// <summary>
/// Talks to the monitoring server for the server update mode: its settings, the update rules, the
/// instance's configuration and the started instance version.
/// </summary>
internal class ServerConnector : IServerConnector
{
    private readonly IPluginLogger _logger;
    /// <summary>
    /// Guards the Initialized handler list and the initialized flag together, so adding a handler
    /// and setting the flag do not interleave.
    /// </summary>
    private readonly object _lock = new object();
    private EventHandler _initialized;
    private bool _isInitialized;
    /// <summary>
    /// JSON text of the last rules fetched; it stays null until a fetch returns rules, so the first
    /// fetch is never reported as a change.
    /// </summary>
    private string _lastRules;
    /// <summary>
    /// Null until the settings fetch completes; the null-conditional call in Dispose covers a
    /// dispose that comes before then.
    /// </summary>
    private Timer _rulesTimer;

    public event EventHandler UpdateRulesChanged;

    /// <summary>
    /// A handler attached after the initialization is called at once.
    /// </summary>
    public event EventHandler Initialized
    {
        add
        {
            lock (_lock)
            {
                _initialized += value;
                // Before initialization the handler waits for the constructor's Invoke; afterwards
                // it is also called at once below.
                if (!_isInitialized)
                    return;
            }
            // Runs on the subscriber's thread, outside the lock.
            value(this, EventArgs.Empty);
        }
        remove
        {
            lock (_lock)
                _initialized -= value;
        }
    }

    public ServerConnector(IPluginLogger logger)
    {
        _logger = logger;
        // Off the caller's thread: the settings first, then the rules timer with the period they give.
        Task.Run(async () =>
        {
            await GetUpdateSettings();
            // The period is read once here: the first check comes one period after initialization,
            // e.g. one hour for "01:00:00", and a later change to UpdatePeriodTime does not
            // reschedule the timer.
            _rulesTimer = new Timer(CheckRules, null, SettingsHelper.UpdatePeriodTime, SettingsHelper.UpdatePeriodTime);
            lock (_lock)
                _isInitialized = true;
            // Raised outside the lock on the Task.Run thread; handlers added from this point on
            // are called by the add accessor instead.
            _initialized?.Invoke(this, EventArgs.Empty);
        });
    }

    /// <summary>
    /// Errors are logged and swallowed, so initialization goes on with the current settings; a null
    /// answer also leaves them unchanged.
    /// </summary>
    public async Task GetUpdateSettings()
    {
        try
        {
            using var externalServiceClient = DependencyInjectionHelper.GetScopedService<IExternalServiceClient>();
            // Taken as a raw JsonElement so OverrideSettings can parse it with the same shape as
            // Settings.json.
            var settings = await externalServiceClient.Get<JsonElement?>(Url("settings/get"));
            if (settings.HasValue)
                SettingsHelper.OverrideSettings(settings.Value.GetRawText());
        }
        catch (Exception e)
        {
            _logger.Error("Could not get update settings", e);
        }
    }

    public async Task<UpdateRulesInfo> GetUpdateRules()
    {
        using var externalServiceClient = DependencyInjectionHelper.GetScopedService<IExternalServiceClient>();
        // There is no try here, so request errors reach the caller; CheckRules catches them. A
        // null answer returns null and keeps _lastRules.
        var rules = await externalServiceClient.Get<List<PluginUpdateRuleInfo>>(Url("rules/get"));
        if (rules == null)
            return null;

        // The rules are compared as serialized text, so the same rules in another order count as a
        // change.
        _lastRules = JsonSerializer.Serialize(rules);
        return new UpdateRulesInfo(rules);
    }

    public void ChangedRulesMethod()
    {
        _logger.Info("Update rules changed");
        UpdateRulesChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task GetPluginsRepoUrls()
    {
        using var externalServiceClient = DependencyInjectionHelper.GetScopedService<IExternalServiceClient>();
        var response = await externalServiceClient.Get<PluginsRepoUrlsInfo>(Url("repo/get"));

        // Stored in SettingsHelper for other code to read, not returned.
        SettingsHelper.PluginRepoPathUrl = response.DownloadPluginUrl;
        SettingsHelper.UpdaterRepoPathUrl = response.DownloadUpdaterUrl;
    }

    public async Task<InstanceConfigurations> GetConfig()
    {
        using var externalServiceClient = DependencyInjectionHelper.GetScopedService<IExternalServiceClient>();
        return await externalServiceClient.Get<InstanceConfigurations>(Url("config/get"));
    }

    public async Task SendUpdatedConfig(InstanceConfigurations newConfig)
    {
        using var externalServiceClient = DependencyInjectionHelper.GetScopedService<IExternalServiceClient>();
        var (status, _) = await externalServiceClient.Post<InstanceConfigurations, object>(Url("config/set"), newConfig);
        // Only 200 counts as sent; any other status, e.g. 204, gives just a warning and no
        // exception.
        if (status != HttpStatusCode.OK)
            _logger.Warn($"Config is not sent: '{status}'");
    }

    public async Task<SetStartedInstanceResponse> SendStartedInstanceVersion(Version pluginInstanceVersion)
    {
        using var externalServiceClient = DependencyInjectionHelper.GetScopedService<IExternalServiceClient>();
        return await externalServiceClient.Get<SetStartedInstanceResponse>(Url($"version/set/{pluginInstanceVersion}"));
    }

    /// <summary>
    /// Fetches the rules; rules that differ from the last ones fetched raise UpdateRulesChanged.
    /// </summary>
    private async void CheckRules(object state)
    {
        // CheckRules is async void and runs from the timer, so an exception leaving it would be
        // raised on a thread-pool thread; catching it here keeps the timer firing.
        try
        {
            // Copied before the fetch because GetUpdateRules overwrites _lastRules.
            var lastRules = _lastRules;
            await GetUpdateRules();
            // No event when there was no earlier text, or when the fetch returned null and so left
            // _lastRules as it was.
            if (lastRules != null && lastRules != _lastRules)
                ChangedRulesMethod();
        }
        catch (Exception e)
        {
            _logger.Error(e);
        }
    }

    /// <summary>
    /// With service URL U and action "rules/get" this gives
    /// "U/api/v1/plugins/{PluginId}/rules/get"; a trailing slash on U would give a double slash.
    /// </summary>
    private static string Url(string action) => $"{SettingsHelper.MonitoringServiceUrl}/api/v1/plugins/{SamplePlugin.PluginId}/{action}";

    public void Dispose()
    {
        _rulesTimer?.Dispose();
    }
}
