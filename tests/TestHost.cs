using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Data.Enums;
using FrontHost;
using Get.Front.SamplePlugin.Abstractions;
using Get.Front.SamplePlugin.Helpers;
using Get.Front.SamplePlugin.Services;
using MonitoringServer;
using Resto.Front.Api;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SamplePlugin.Tests
{
    /// <summary>
    /// The Front stand-in's services and the server replacement, as the tests share them.
    /// </summary>
    internal static class TestHost
    {
        private static Server _server;

        public static FrontContext Front { get; private set; }
        public static Server Server => _server;
        public static string InstanceConfigPath => Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), "PluginInstance.Config.json");

        /// <summary>
        /// Sets PluginContext with FrontHost's services and starts MonitoringServer on the port of Settings.json.
        /// </summary>
        public static FrontContext StartFront()
        {
            var dataFolder = Path.Combine(Path.GetTempPath(), "SamplePluginTests");
            Front = new FrontContext(dataFolder, "Get.Front.SamplePlugin");
            SettingsHelper.CheckAndOverrideSettings();
            if (_server == null)
            {
                _server = new Server(new Uri(SettingsHelper.MonitoringServiceUrl).Port, Path.Combine(dataFolder, "Server"));
                _server.Start();
            }
            return Front;
        }

        /// <summary>
        /// Writes the server's settings: Settings.json, with one value replaced when given.
        /// </summary>
        public static void SetServerSettings(string oldValue = "{", string newValue = "{")
        {
            StartFront();
            var settings = File.ReadAllText(Path.Combine(SettingsHelper.LocalPath, "Settings.json"));
            File.WriteAllText(Path.Combine(_server.DataFolder, "settings.json"), settings.Replace(oldValue, newValue));
        }

        /// <summary>
        /// Behind the licence: the update service as ReInitialize(standard) joins it, with the given rules,
        /// an empty repository and a plug-in folder without updater, instances or updates.
        /// </summary>
        public static IUpdateService StartUpdateService(params string[] rules) => StartUpdateService(LicenseType.standard, rules);

        public static IUpdateService StartUpdateService(LicenseType licenseType, params string[] rules)
        {
            StartFront();
            foreach (var folder in Directory.GetDirectories(SettingsHelper.LocalPath).Where(x => Path.GetFileName(x).StartsWith("Update") || Path.GetFileName(x).StartsWith("Instance_")))
                Directory.Delete(folder, true);
            if (Directory.Exists(Path.Combine(_server.DataFolder, "repo")))
                Directory.Delete(Path.Combine(_server.DataFolder, "repo"), true);
            File.WriteAllText(Path.Combine(_server.DataFolder, "rules.json"), $"[{string.Join(",", rules)}]");

            Get.Front.SamplePlugin.SamplePlugin.PluginId = Guid.NewGuid();
            Get.Front.SamplePlugin.SamplePlugin.LicenseType = licenseType;
            Get.Front.SamplePlugin.SamplePlugin.InstancePluginVersion = null;
            SettingsHelper.IsNeedUpdateInstance = SettingsHelper.IsNeedUpdateMainPlugin = false;
            DependencyInjectionHelper.ReInitialize(licenseType);
            var updateService = DependencyInjectionHelper.GetService<IUpdateService>();
            for (int i = 0; i < 100 && !updateService.IsInitialized; i++)
                System.Threading.Thread.Sleep(50);
            return updateService;
        }

        /// <summary>
        /// Behind the licence, with TryInit done: puts the built instance into the plug-in folder's Instance
        /// sub-folder and gives the instance handler as ReInitialize joins it.
        /// </summary>
        public static Task<IPluginInstanceHandler> StartInstanceHandler(params string[] rules) => StartInstanceHandler(LicenseType.standard, rules);

        public static async Task<IPluginInstanceHandler> StartInstanceHandler(LicenseType licenseType, params string[] rules)
        {
            var updateService = StartUpdateService(licenseType, new[] { UpdaterRule("1.0.0.0") }.Concat(rules).ToArray());
            var build = Path.Combine(RootPath, "Get.Front.SamplePlugin", "bin", "Debug", "net48", "Instance");
            var instanceFolder = Directory.CreateDirectory(Path.Combine(SettingsHelper.LocalPath, "Instance")).FullName;
            foreach (var file in Directory.GetFiles(build))
            {
                // Deleted first: a loaded file is replaced, not written over.
                File.Delete(Path.Combine(instanceFolder, Path.GetFileName(file)));
                File.Copy(file, Path.Combine(instanceFolder, Path.GetFileName(file)));
            }
            File.Delete(InstanceConfigPath);
            AddUpdaterZip("1.0.0.0");
            Assert.True(await updateService.TryInit());
            return DependencyInjectionHelper.GetService<IPluginInstanceHandler>();
        }

        /// <summary>
        /// Reads a setting of the loaded instance (its PluginSettingsHelper) as the instance reads it.
        /// </summary>
        public static object ReadInstanceSetting(IPluginInstanceHandler handler, string name)
        {
            var settings = ((MefPluginInstanceHandler)handler).Instances.Single().GetType().Assembly.GetType("PluginInstance.Helpers.PluginSettingsHelper");
            return settings.GetProperty(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
        }

        public static string UpdaterRule(string version, string minMain = "1.0.0.0", string maxMain = null, bool isPreview = false, bool depricated = false)
        {
            return $"{{\"Kind\":\"Updater\",\"Version\":\"{version}\",\"MinMainPluginVersion\":\"{minMain}\",\"MaxMainPluginVersion\":{(maxMain == null ? "null" : $"\"{maxMain}\"")},\"IsPreview\":{isPreview.ToString().ToLower()},\"Depricated\":{depricated.ToString().ToLower()}}}";
        }

        public static string InstanceRule(string version, string sdkVersion)
        {
            return $"{{\"Kind\":\"Instance\",\"Version\":\"{version}\",\"SdkVersion\":\"{sdkVersion}\"}}";
        }

        /// <summary>
        /// Puts Updater_&lt;version&gt;.zip, made from the Updater build and a version.txt, into the repository.
        /// </summary>
        public static void AddUpdaterZip(string version)
        {
            var build = Path.Combine(RootPath, "stubs", "Updater", "bin", "Debug", "net48");
            using var zip = CreateZip("updater", $"Updater_{version.Replace('.', '_')}.zip");
            foreach (var file in Directory.GetFiles(build))
                zip.CreateEntryFromFile(file, "Updater/" + Path.GetFileName(file));
            using var writer = new StreamWriter(zip.CreateEntry("Updater/version.txt").Open());
            writer.Write(version);
        }

        /// <summary>
        /// Puts a zip into the repository (plugin or updater) with one text file of that name.
        /// </summary>
        public static void AddZip(string repository, string zipName, string fileName)
        {
            using var zip = CreateZip(repository, zipName);
            using var writer = new StreamWriter(zip.CreateEntry(fileName).Open());
            writer.Write(zipName);
        }

        public static ZipArchive CreateZip(string repository, string zipName)
        {
            var folder = Path.Combine(_server.DataFolder, "repo", repository);
            Directory.CreateDirectory(folder);
            return ZipFile.Open(Path.Combine(folder, zipName), ZipArchiveMode.Create);
        }

        public static string RootPath
        {
            get
            {
                var path = SettingsHelper.LocalPath;
                while (!File.Exists(Path.Combine(path, "Get.Front.SamplePlugin.sln")))
                    path = Path.GetDirectoryName(path);
                return path;
            }
        }
    }
}
