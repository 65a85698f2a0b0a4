/*
 * Tests the file repository service and the system handler as the dependency container provides
 * them. Each test calls TestHost.StartFront, then DependencyInjectionHelper.Initialize, then
 * GetService; StartFront must come first because the test body reads the PluginContext it sets.
 * Paths are a root name ("pluginPath" or "cashServer") followed by sub-folders. Uploads are
 * checked in the server replacement's DataFolder/uploads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Get.Front.SamplePlugin.Abstractions;
using Get.Front.SamplePlugin.Dtos;
using Get.Front.SamplePlugin.Helpers;
using Resto.Front.Api;
using Xunit;
using static SamplePlugin.Tests.TestHost;

namespace SamplePlugin.Tests
{
    public class FileRepositoryTests
    {
        /// <summary>
        /// One binary megabyte, 1,048,576 bytes, so 21 * MegaByte is 22,020,096 bytes.
        /// </summary>
        private const long MegaByte = 1024 * 1024;

        [Fact]
        public void ListsRootsWithReadOnlyFlags()
        {
            StartFront();
            DependencyInjectionHelper.Initialize();
            var repository = DependencyInjectionHelper.GetService<IFileRepositoryService>();
            // Writes a three-byte file into the plug-in's configs folder; the
            // "cashServer/PluginConfigs/Get.Front.SamplePlugin" listing below must report it as "3
            // B".
            File.WriteAllText(Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), "a.txt"), "abc");

            var plugin = repository.GetDirectoryInfo("pluginPath");
            // The first entry of the pluginPath root must be a folder, and Settings.json there
            // must be writable, with a size ending in " B" and a last-update time.
            Assert.Equal(PathItemType.FOLDER, plugin.Items.First().Type);
            var settings = plugin.Items.Single(x => x.Name == "Settings.json");
            Assert.False(settings.IsReadonly);
            Assert.EndsWith(" B", settings.Size);
            Assert.NotNull(settings.LastUpdate);

            var configs = repository.GetDirectoryInfo("cashServer/PluginConfigs/Get.Front.SamplePlugin");
            Assert.Equal("3 B", configs.Items.Single(x => x.Name == "a.txt").Size);
            Assert.All(configs.Items, x => Assert.False(x.IsReadonly));
            // The shared PluginConfigs folder is read-only, while the plug-in's own folder inside
            // it, checked just above, is not.
            Assert.True(repository.GetDirectoryInfo("cashServer").Items.Single(x => x.Name == "PluginConfigs").IsReadonly);
            // Creates the plug-in's EntitiesStorage folder with exactly one sub-folder, so Single
            // finds one entry, and that entry must be writable.
            Directory.CreateDirectory(Path.Combine(SettingsHelper.СashServerPath, "EntitiesStorage", "Plugins", "Get.Front.SamplePlugin", "Orders"));
            Assert.False(repository.GetDirectoryInfo("cashServer/EntitiesStorage/Plugins/Get.Front.SamplePlugin").Items.Single().IsReadonly);
        }

        [Fact]
        public void BadPathsAreRefused()
        {
            StartFront();
            DependencyInjectionHelper.Initialize();
            var repository = DependencyInjectionHelper.GetService<IFileRepositoryService>();

            // Each path must throw ArgumentException: an empty path, an unknown root, a path that
            // climbs above its root with "..", and a folder that does not exist.
            foreach (var path in new[] { "", "unknown/Logs", "pluginPath/../..", "cashServer/Missing" })
                Assert.Throws<ArgumentException>(() => repository.GetDirectoryInfo(path));
        }

        [Fact]
        public async Task SendsFilesAsTheyAreOrZipped()
        {
            StartFront();
            DependencyInjectionHelper.Initialize();
            var repository = DependencyInjectionHelper.GetService<IFileRepositoryService>();
            var logs = Directory.CreateDirectory(Path.Combine(SettingsHelper.СashServerPath, "Logs")).FullName;
            // The uploads folder is removed first so the checks below, especially the count of
            // Files_*.zip, see only this test's uploads.
            var uploads = Path.Combine(Server.DataFolder, "uploads");
            if (Directory.Exists(uploads))
                Directory.Delete(uploads, true);
            try
            {
                File.WriteAllText(Path.Combine(logs, "small.txt"), "small");
                CreateSparse(Path.Combine(logs, "large.log"), 21 * MegaByte);
                CreateSparse(Path.Combine(logs, "huge.log"), 201 * MegaByte);

                // File size decides the form of the upload: the 5-byte file arrives under its own
                // name, the 21 MB log arrives as large.zip, and the 201 MB log is refused with
                // false.
                Assert.True(await repository.SendFileAsync(Server.Url + "/upload", "cashServer/Logs/small.txt"));
                Assert.Equal("small", File.ReadAllText(Path.Combine(uploads, "small.txt")));
                Assert.True(await repository.SendFileAsync(Server.Url + "/upload", "cashServer/Logs/large.log"));
                Assert.True(File.Exists(Path.Combine(uploads, "large.zip")));
                Assert.False(await repository.SendFileAsync(Server.Url + "/upload", "cashServer/Logs/huge.log"));

                // Two 101 MB logs, small.txt and a name that does not exist; the batch must still
                // succeed and arrive as exactly two Files_*.zip archives. Sending to an address
                // the server does not serve gives false.
                CreateSparse(Path.Combine(logs, "first.log"), 101 * MegaByte);
                CreateSparse(Path.Combine(logs, "second.log"), 101 * MegaByte);
                var files = new List<string> { "cashServer/Logs/first.log", "cashServer/Logs/second.log", "cashServer/Logs/small.txt", "cashServer/Logs/gone.txt" };
                Assert.True(await repository.SendFilesAsync(Server.Url + "/upload", files));
                Assert.Equal(2, Directory.GetFiles(uploads, "Files_*.zip").Length);
                Assert.False(await repository.SendFilesAsync(Server.Url + "/missing", files));
            }
            finally
            {
                // Removes the hundreds of megabytes of test logs even when an assertion fails.
                Directory.Delete(logs, true);
            }
        }

        [Fact]
        public void SystemInfoHasStaticAndUsageEntries()
        {
            StartFront();
            DependencyInjectionHelper.Initialize();
            var systemHandler = DependencyInjectionHelper.GetService<ISystemHandler>();

            var (caption, info) = systemHandler.GetSystemInfo();
            Assert.Equal(Environment.MachineName, caption);
            Assert.Equal("N/A", info["Bios"]);
            Assert.Contains("Network[0]", info.Keys);
            // Assert.Subset takes the superset first, so this checks that all five fixed keys are
            // among the returned keys.
            Assert.Subset(new HashSet<string>(info.Keys), new HashSet<string> { "Processor", "RAM", "OS", "VideoController", "Motherboard" });

            Assert.Subset(new HashSet<string>(systemHandler.GetCurrentSystemInfo().Keys), new HashSet<string> { "CpuUsage", "RamUsage", "Temperature" });
        }

        /// <summary>
        /// Gives the file the requested length through SetLength alone, without writing any
        /// content.
        /// </summary>
        private static void CreateSparse(string path, long length)
        {
            using var file = File.Create(path);
            file.SetLength(length);
        }
    }
}
