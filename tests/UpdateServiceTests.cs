/*
 * xUnit tests that start an update service through TestHost helpers, give it updater and instance
 * rules, and place zip packages where it downloads from. Each test then calls TryInit,
 * CheckUpdates, ForceUpdate or the private timer handler. It checks the results on disk under
 * SettingsHelper.LocalPath, in SettingsHelper flags, and in the fake front's log lines, buttons
 * and messages. The tests read and write static SettingsHelper properties that the service also
 * uses, so settings made mid-test take effect on the service's next call.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Get.Front.SamplePlugin.Abstractions;
using Get.Front.SamplePlugin.Helpers;
using Xunit;
using static SamplePlugin.Tests.TestHost;

namespace SamplePlugin.Tests
{
    public class UpdateServiceTests
    {
        [Fact]
        public async Task TryInitDownloadsHighestAllowedUpdater()
        {
            using var updateService = StartUpdateService(UpdaterRule("1.0.0.0"), UpdaterRule("1.0.0.1"), UpdaterRule("1.0.0.2", depricated: true),
                UpdaterRule("1.0.0.3", isPreview: true), UpdaterRule("2.0.0.0", minMain: "9.0.0.0"));
            AddUpdaterZip("1.0.0.1");

            Assert.True(await updateService.TryInit());

            Assert.True(File.Exists(SettingsHelper.UpdaterFileFullName));
            Assert.Equal("1.0.0.1", File.ReadAllText(Path.Combine(SettingsHelper.LocalPath, "Updater", "version.txt")));
        }

        [Fact]
        public async Task UpdaterRulesAndSdkCheck()
        {
            using (var updateService = StartUpdateService(UpdaterRule("1.0.0.2", depricated: true), UpdaterRule("1.0.0.4", maxMain: "0.9.0.0"), UpdaterRule("1.0.0.3", isPreview: true),
                InstanceRule("1.0.0.0", "V8"), InstanceRule("1.0.0.1", "v7")))
            {
                Assert.False(await updateService.TryInit());
                Assert.Contains("[ERROR] Could not find current version of Updater", Front.Log.Lines);

                Assert.True(updateService.IsSupportCurrentSDK(new Version(1, 0, 0, 0)));
                Assert.False(updateService.IsSupportCurrentSDK(new Version(1, 0, 0, 1)));
                Assert.False(updateService.IsSupportCurrentSDK(new Version(9, 0, 0, 0)));
            }

            using (var updateService = StartUpdateService(UpdaterRule("1.0.0.2", depricated: true), UpdaterRule("1.0.0.3", isPreview: true)))
            {
                AddUpdaterZip("1.0.0.3");
                SettingsHelper.AllowPreview = true;
                Assert.True(await updateService.TryInit());
                Assert.Equal("1.0.0.3", File.ReadAllText(Path.Combine(SettingsHelper.LocalPath, "Updater", "version.txt")));
            }
        }

        [Fact]
        public async Task CheckUpdatesFetchesNewerInstance()
        {
            using var updateService = await StartWithUpdater();
            Get.Front.SamplePlugin.SamplePlugin.InstancePluginVersion = new Version(1, 0, 0, 0);
            AddZip("plugin", "Instance_1_0_0_1.zip", "PluginInstance.txt");

            // With a false argument the service logs the unlicensed message and extracts nothing.
            // The same call with true then downloads and extracts the package.
            await updateService.CheckUpdates(false);
            Assert.Contains("[INFO] Cannot CheckAndUpdate - unlicensed", Front.Log.Lines);
            Assert.False(Directory.Exists(Path.Combine(SettingsHelper.LocalPath, "Instance_1_0_0_1")));

            await updateService.CheckUpdates(true);
            Assert.True(File.Exists(Path.Combine(SettingsHelper.LocalPath, "Instance_1_0_0_1", "PluginInstance.txt")));
            Assert.True(SettingsHelper.IsNeedUpdateInstance);
            Assert.Contains("SamplePlugin: Force update", Front.Operations.Buttons);
            Assert.Contains("NOTIFICATION: New instance version 1.0.0.1 is downloaded", Front.Operations.Messages);
            Assert.Contains(Front.Log.Lines, x => x.StartsWith("[INFO] CheckUpdate of 'SamplePlugin'"));

            // The reboot flag is captured first because the check below asserts only that it
            // changed, not which value it took.
            var isNeedReboot = SettingsHelper.IsNeedReboot;
            SettingsHelper.IsNeedForceUpdate = true;
            AddZip("plugin", "Instance_1_0_0_2.zip", "PluginInstance.txt");
            await updateService.CheckUpdates(true);
            Assert.True(Directory.Exists(Path.Combine(SettingsHelper.LocalPath, "Instance_1_0_0_2")));
            Assert.NotEqual(isNeedReboot, SettingsHelper.IsNeedReboot);
        }

        [Fact]
        public async Task CheckUpdatesFetchesNewerMainAndUpdaterThenButtonUpdatesMain()
        {
            using var updateService = await StartWithUpdater();
            AddUpdaterZip("1.0.0.1");
            AddZip("plugin", "Main_1_0_0_1.zip", "MainUpdate.txt");

            await updateService.CheckUpdates(true);
            Assert.Equal("1.0.0.1", File.ReadAllText(Path.Combine(SettingsHelper.LocalPath, "Updater", "version.txt")));
            // The updater zip must not remain in LocalPath once its contents are installed.
            Assert.False(File.Exists(Path.Combine(SettingsHelper.LocalPath, "Updater_1_0_0_1.zip")));
            Assert.True(SettingsHelper.IsNeedUpdateMainPlugin);

            // Pressing the button that CheckUpdates registered runs the main plugin update. That
            // update extracts MainUpdate.txt into LocalPath, removes the Update directory and
            // clears IsNeedUpdateMainPlugin.
            Front.Operations.Press("SamplePlugin: Force update");
            var updatedFile = Path.Combine(SettingsHelper.LocalPath, "MainUpdate.txt");
            Assert.True(File.Exists(updatedFile));
            File.Delete(updatedFile);
            Assert.False(Directory.Exists(Path.Combine(SettingsHelper.LocalPath, "Update")));
            Assert.False(SettingsHelper.IsNeedUpdateMainPlugin);
            Assert.Contains("[INFO] StartUpdateMainPlugin result 'True'", Front.Log.Lines);
        }

        [Fact]
        public async Task ForceUpdateFetchesOnlySupportedInstance()
        {
            using var updateService = await StartWithUpdater(InstanceRule("1.0.0.2", "v8"));
            AddZip("plugin", "Instance_1_0_0_2.zip", "PluginInstance.txt");
            AddZip("plugin", "Instance_1_0_0_3.zip", "PluginInstance.txt");
            var isNeedReboot = SettingsHelper.IsNeedReboot;

            updateService.ForceUpdate(new Version(1, 0, 0, 3));
            Assert.False(Directory.Exists(Path.Combine(SettingsHelper.LocalPath, "Instance_1_0_0_3")));
            Assert.Equal(isNeedReboot, SettingsHelper.IsNeedReboot);

            updateService.ForceUpdate(new Version(1, 0, 0, 2));
            Assert.True(Directory.Exists(Path.Combine(SettingsHelper.LocalPath, "Instance_1_0_0_2")));
            Assert.NotEqual(isNeedReboot, SettingsHelper.IsNeedReboot);
        }

        [Fact]
        public void TimersActAtSetTimeAndWhenCafeSessionsAreClosed()
        {
            using var updateService = StartUpdateService(UpdaterRule("1.0.0.0"));
            // UpdateTimerEvent is non-public and static, so it is found by reflection and invoked
            // with a null target and a string tag.
            var timerEvent = typeof(AbstractUpdateService).GetMethod("UpdateTimerEvent", BindingFlags.NonPublic | BindingFlags.Static);
            SettingsHelper.IsNeedUpdateInstance = true;
            var isNeedReboot = SettingsHelper.IsNeedReboot;

            // An update time one hour ahead leaves IsNeedReboot unchanged. Setting the time to now
            // makes the "InTime" event act on the pending instance update.
            SettingsHelper.UpdateInTime = DateTime.Now.AddHours(1);
            timerEvent.Invoke(null, new object[] { "InTime" });
            Assert.Equal(isNeedReboot, SettingsHelper.IsNeedReboot);
            SettingsHelper.UpdateInTime = DateTime.Now;
            timerEvent.Invoke(null, new object[] { "InTime" });
            Assert.NotEqual(isNeedReboot, SettingsHelper.IsNeedReboot);

            isNeedReboot = SettingsHelper.IsNeedReboot;
            // While the fake front's cafe session is still open, the "CafeSessionClosed" event
            // changes nothing. After CloseCafeSession it changes IsNeedReboot.
            timerEvent.Invoke(null, new object[] { "CafeSessionClosed" });
            Assert.Equal(isNeedReboot, SettingsHelper.IsNeedReboot);
            Front.Operations.CloseCafeSession();
            timerEvent.Invoke(null, new object[] { "CafeSessionClosed" });
            Assert.NotEqual(isNeedReboot, SettingsHelper.IsNeedReboot);
        }

        private static async Task<IUpdateService> StartWithUpdater(params string[] rules)
        {
            var updateService = StartUpdateService(new[] { UpdaterRule("1.0.0.0") }.Concat(rules).ToArray());
            AddUpdaterZip("1.0.0.0");
            Assert.True(await updateService.TryInit());
            return updateService;
        }
    }
}
