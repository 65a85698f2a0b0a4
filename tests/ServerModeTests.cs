/*
 * Runs the update service and the instance handler under the extended licence, where settings,
 * update rules and instance configs come from the monitoring server replacement. SetServerSettings
 * writes the server's settings.json as a copy of the plug-in's Settings.json with one value
 * swapped, before the service starts. Rules and configs are changed by rewriting rules.json and
 * config.json in the server's data folder.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Data.Enums;
using Get.Front.SamplePlugin.Abstractions;
using Get.Front.SamplePlugin.Dtos;
using Get.Front.SamplePlugin.Helpers;
using Xunit;
using static SamplePlugin.Tests.TestHost;

namespace SamplePlugin.Tests
{
    public class ServerModeTests
    {
        [Fact]
        public void ConnectorAppliesServerSettings()
        {
            // The server copy says 04:30 where the local file says 03:00, so a time of 04:30 shows
            // that the server's value was applied.
            SetServerSettings("\"UpdateInTime\": \"03:00\"", "\"UpdateInTime\": \"04:30\"");

            using var updateService = StartUpdateService(LicenseType.extended, UpdaterRule("1.0.0.0"));

            Assert.True(updateService.IsInitialized);
            Assert.Equal(new TimeSpan(4, 30, 0), SettingsHelper.UpdateInTime.Value.TimeOfDay);
        }

        [Fact]
        public async Task UpdatesRunThroughConnector()
        {
            SetServerSettings();
            using var updateService = StartUpdateService(LicenseType.extended, UpdaterRule("1.0.0.0"));
            AddUpdaterZip("1.0.0.0");
            // The version is written in the zip name with underscores, 1_0_0_1 for 1.0.0.1.
            // CheckUpdates must unpack the zip into a folder of the same name.
            AddZip("plugin", "Instance_1_0_0_1.zip", "PluginInstance.txt");

            Assert.True(await updateService.TryInit());
            await updateService.CheckUpdates(true);

            Assert.True(File.Exists(SettingsHelper.UpdaterFileFullName));
            Assert.True(Directory.Exists(Path.Combine(SettingsHelper.LocalPath, "Instance_1_0_0_1")));
        }

        [Fact]
        public async Task InstanceTakesConfigFromServer()
        {
            SetServerSettings();
            // config.json maps the instance name to its config as a JSON string, so the inner
            // quotes are escaped twice; the instance file must receive the unescaped text.
            File.WriteAllText(Path.Combine(Server.DataFolder, "config.json"), "{\"PluginInstance\":\"{\\\"Pin\\\":\\\"1111\\\"}\"}");
            using var handler = await StartInstanceHandler(LicenseType.extended, InstanceRule("1.0.0.0", "v8"));

            handler.TryStartInstance();

            Assert.Equal("{\"Pin\":\"1111\"}", File.ReadAllText(InstanceConfigPath));
            Assert.Equal("1111", ReadInstanceSetting(handler, "Pin"));
        }

        [Fact]
        public async Task RulesChangeRunsCheckAndConfigIsStored()
        {
            // A one-second update period lets the check run soon after the rules change.
            SetServerSettings("\"UpdatePeriodTime\": \"01:00:00\"", "\"UpdatePeriodTime\": \"00:00:01\"");
            using var updateService = StartUpdateService(LicenseType.extended, UpdaterRule("1.0.0.0"));
            using var connector = DependencyInjectionHelper.GetService<IServerConnector>();
            var rulesChanged = false;
            connector.UpdateRulesChanged += (sender, e) => rulesChanged = true;
            AddUpdaterZip("1.0.0.0");
            Assert.True(await updateService.TryInit());

            File.WriteAllText(Path.Combine(Server.DataFolder, "rules.json"), $"[{UpdaterRule("1.0.0.0")},{UpdaterRule("1.0.0.1")}]");
            for (int i = 0; i < 50 && !(rulesChanged && Front.Log.Lines.Contains("[INFO] CheckAndUpdate")); i++)
                Thread.Sleep(100);
            Assert.True(rulesChanged);
            Assert.Contains("[INFO] CheckAndUpdate", Front.Log.Lines);

            // A config sent to the server must come back from GetConfig under the same key.
            await connector.SendUpdatedConfig(new InstanceConfigurations { { "PluginInstance", "{\"Pin\":\"2222\"}" } });
            Assert.Equal("{\"Pin\":\"2222\"}", (await connector.GetConfig())["PluginInstance"]);
        }
    }
}
