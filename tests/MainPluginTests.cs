using System;
using System.IO;
using Data;
using Data.Enums;
using Get.Front.SamplePlugin.Helpers;
using Get.Front.SamplePlugin.Services;
using Xunit;

namespace SamplePlugin.Tests
{
    public class MainPluginTests
    {
        [Fact]
        public void StartWithoutLicenceAddsButtonsAndShutsDown()
        {
            var front = TestHost.StartFront();

            using var plugin = new Get.Front.SamplePlugin.SamplePlugin();

            Assert.Equal(new[] { "SamplePlugin: Restart", "SamplePlugin: Check updates", "SamplePlugin: Update settings" }, front.Operations.Buttons);
            Assert.Contains("ERROR: Unlicensed", front.Operations.Messages);
            Assert.True(front.IsShutdownRequested);
            Assert.Equal("Unlicensed", front.ShutdownReason);
        }

        [Fact]
        public async System.Threading.Tasks.Task LicenceRefusedIsUnlicensedAndOtherStatusIsUnknown()
        {
            var front = TestHost.StartFront();
            var logger = new IikoSdkPluginLoggingService();
            var licenseService = new LicenseService(logger, new ExternalServiceClient(), new SystemHandler());
            await IikoHelper.SetProps();

            // The server replacement refuses this licence, which gives unlicensed. An address it
            // does not serve gives unknown, plus a log line naming the status NotFound.
            Assert.Equal(LicenseType.unlicensed, await licenseService.TryCheckLicense(null));
            Assert.Equal(LicenseType.unlicensed, Get.Front.SamplePlugin.SamplePlugin.LicenseType);

            SettingsHelper.CheckLicenseUrl = SettingsHelper.MonitoringServiceUrl + "/api/v1/license/missing";
            Assert.Equal(LicenseType.unknown, await licenseService.TryCheckLicense(null));
            Assert.Equal(LicenseType.unknown, Get.Front.SamplePlugin.SamplePlugin.LicenseType);
            Assert.Contains(front.Log.Lines, x => x.Contains("LicenseType is 'NotFound'"));
        }

        [Fact]
        public void RestartButtonFlipsRebootFlag()
        {
            var front = TestHost.StartFront();
            using var plugin = new Get.Front.SamplePlugin.SamplePlugin();
            // The flag's starting value is left over from earlier tests; the Restart button only
            // has to invert it.
            var isNeedReboot = SettingsHelper.IsNeedReboot;

            front.Operations.Press("SamplePlugin: Restart");

            Assert.NotEqual(isNeedReboot, SettingsHelper.IsNeedReboot);
            Assert.Contains("Restart: Success", front.Operations.ViewManager.Popups);
        }

        [Fact]
        public void UpdateSettingsButtonRereadsSettingsFile()
        {
            var front = TestHost.StartFront();
            using var plugin = new Get.Front.SamplePlugin.SamplePlugin();
            var settingsFile = Path.Combine(SettingsHelper.LocalPath, "Settings.json");
            var settings = File.ReadAllText(settingsFile);
            try
            {
                // This works only while Settings.json contains exactly "UpdatePeriodTime":
                // "01:00:00". Otherwise Replace changes nothing and the five-minute check fails.
                // The finally block restores the original text.
                File.WriteAllText(settingsFile, settings.Replace("\"UpdatePeriodTime\": \"01:00:00\"", "\"UpdatePeriodTime\": \"00:05:00\""));

                front.Operations.Press("SamplePlugin: Update settings");

                Assert.Equal(TimeSpan.FromMinutes(5), SettingsHelper.UpdatePeriodTime);
                Assert.Contains("Restart: Success", front.Operations.ViewManager.Popups);
            }
            finally
            {
                File.WriteAllText(settingsFile, settings);
            }
        }
    }
}
