/*
 * Update service that fetches everything over HTTP from the monitoring service and checks for
 * updates on a timer. Repository URLs, update rules and the started-instance version report each
 * use a fresh scoped IExternalServiceClient. Each URL is built from MonitoringServiceUrl and
 * SamplePlugin.PluginId, so PluginId must already be set when these run. TryInitExtended starts
 * the periodic timer that drives UpdateTimerEvent.
 */
using Data.Abstractions;
using Data.DTOs;
using Get.Front.SamplePlugin.Abstractions;
using Get.Front.SamplePlugin.Dtos;
using Get.Front.SamplePlugin.Helpers;
using System.Threading.Tasks;

namespace Get.Front.SamplePlugin.Services.Updaters;

/// <summary>
/// Сервис обновления методом автообновления через репозиторий
/// </summary>
internal class RepositoryAutoUpdateService : AbstractUpdateService, IUpdateService
{
    /// <summary>
    /// Starts as true, since this service waits for no connection event before use.
    /// </summary>
    public bool IsInitialized { get; set; } = true;

    public RepositoryAutoUpdateService(IPluginLogger logger, IConsoleAppHandler consoleHandler) : base(logger, consoleHandler) { }

    protected override async Task GetPluginsRepoUrls()
    {
        using var externalServiceClient = DependencyInjectionHelper.GetScopedService<IExternalServiceClient>();
        var url = $"{SettingsHelper.MonitoringServiceUrl}/api/v1/plugins/{SamplePlugin.PluginId}/repo/get";

        var response = await externalServiceClient.Get<PluginsRepoUrlsInfo>(url);

        // Both repository URLs are stored in the static SettingsHelper, where later download steps
        // read them.
        SettingsHelper.PluginRepoPathUrl = response.DownloadPluginUrl;
        SettingsHelper.UpdaterRepoPathUrl = response.DownloadUpdaterUrl;
    }

    protected override async Task<UpdateRulesInfo> GetUpdateRules()
    {
        using var externalServiceClient = DependencyInjectionHelper.GetScopedService<IExternalServiceClient>();
        var url = $"{SettingsHelper.MonitoringServiceUrl}/api/v1/plugins/{SamplePlugin.PluginId}/rules/get";
        var rulesResponse = await externalServiceClient.Get<System.Collections.Generic.List<PluginUpdateRuleInfo>>(url);
        // A null reply yields null, not an empty rule set.
        return rulesResponse == null ? null : new UpdateRulesInfo(rulesResponse);
    }

    protected override async Task<SetStartedInstanceResponse> SendStartedInstanceVersionAsync()
    {
        using var externalServiceClient = DependencyInjectionHelper.GetScopedService<IExternalServiceClient>();
        var url = $"{SettingsHelper.MonitoringServiceUrl}/api/v1/plugins/{SamplePlugin.PluginId}/version/set/{_pluginInstanceHandler.InstanceVersion}";
        return await externalServiceClient.Get<SetStartedInstanceResponse>(url);
    }

    protected override void TryInitExtended()
    {
        // The first tick comes after one UpdatePeriodTime and then every UpdatePeriodTime, with
        // "CheckSettings" passed to UpdateTimerEvent as its state.
        _checkUpdateTimer = new System.Threading.Timer(UpdateTimerEvent, "CheckSettings", SettingsHelper.UpdatePeriodTime, SettingsHelper.UpdatePeriodTime);
    }
}
