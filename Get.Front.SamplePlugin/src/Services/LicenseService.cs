/*
 * Checks the plugin's license against a remote endpoint and records the outcome in the static
 * SamplePlugin.LicenseType. TryCheckLicense gathers host, restaurant, group, terminal, plugin,
 * system and user-association details into one LicenseRequest, posts it, and maps the HTTP status
 * to a LicenseType. Accepted takes the type and plugin id from the response body, Forbidden shuts
 * the plugin down, and any other status falls back to unknown.
 */
using Data.Abstractions;
using Data.DTOs;
using Data.Enums;
using Get.Front.SamplePlugin.Abstractions;
using Get.Front.SamplePlugin.Helpers;
using Get.Front.SamplePlugin.Properties;
using Resto.Front.Api;
using System;
using System.Net;
using System.Threading.Tasks;

namespace Get.Front.SamplePlugin.Services;

public class LicenseService : ILicenseService
{
    private readonly ILoggerService _logger;
    private readonly IExternalServiceClient _externalServiceClient;
    private readonly ISystemHandler _systemHandler;

    public LicenseService(ILoggerService logger, IExternalServiceClient externalServiceClient, ISystemHandler systemHandler)
    {
        _logger = logger;
        _externalServiceClient = externalServiceClient;
        _systemHandler = systemHandler;
    }

    public async Task<LicenseType> TryCheckLicense(Version updaterVersion)
    {
        // The fluent chain builds the request body; updaterVersion and the instance version may be
        // null, and the ?. operator then passes null instead of a version string.
        var rmsInfo = new LicenseRequest()
            .AddRmsInfo(IikoHelper.CrmId, IikoHelper.IikoUid, IikoHelper.IikoVersion.ToString(), IikoHelper.CompanyName, IikoHelper.DealerName, IikoHelper.Hwid)
            .AddRestourantInfo(IikoHelper.RestaurantId, IikoHelper.RestaurantName, IikoHelper.DepartmentCode, IikoHelper.LegalName, IikoHelper.Currency, IikoHelper.IikoServerUrl)
            .AddGroupInfo(IikoHelper.GroupId, IikoHelper.GroupName, IikoHelper.GroupServiceMode)
            .AddTerminalInfo(IikoHelper.TerminalId, IikoHelper.TerminalName, IikoHelper.IsMainTerminal, IikoHelper.CultureName)
            .AddPluginInfo(SettingsHelper.PluginName, 36031418, IikoHelper.CurrentSdkVersion, SettingsHelper.MainPluginVersion.ToString(), updaterVersion?.ToString(), SamplePlugin.InstancePluginVersion?.ToString())
            .AddAdditionalInfo(SettingsHelper.AdditionalInfo)
            .AddSystemInfo(_systemHandler.GetSystemInfo())
            .AddUsersAssotiations(SettingsHelper.UsersAssotiations);

        var resp = await _externalServiceClient.Post<LicenseRequest, LicenseResponse>(SettingsHelper.CheckLicenseUrl, rmsInfo);
        var postStatus = resp.Item1;

        // Only an Accepted reply has its body in resp.Item2 read.
        if (postStatus != HttpStatusCode.Accepted)
        {
            if (postStatus == HttpStatusCode.Forbidden)
            {
                // Forbidden records the unlicensed state, shows an error to the user and asks the
                // host to shut the plugin down, all before returning.
                SamplePlugin.LicenseType = LicenseType.unlicensed;
                PluginContext.Operations.AddErrorMessage(Resource.UnlicensedError, SettingsHelper.PluginName);
                PluginContext.Shutdown("Unlicensed");
                return LicenseType.unlicensed;
            }
        }
        else
        {
            var licenseResp = resp.Item2;
            // The PluginId stored here is what the update services insert into their monitoring
            // URLs.
            SamplePlugin.PluginId = licenseResp.PluginId;
            SamplePlugin.LicenseType = licenseResp.Type;
            return licenseResp.Type;
        }

        // Reached for every status other than Accepted and Forbidden, for example 500 or 401. That
        // leaves the type unknown without stopping the plugin.
        _logger.Warn($"Update service not started LicenseType is '{postStatus}'");
        SamplePlugin.LicenseType = LicenseType.unknown;
        return LicenseType.unknown;
    }
}
