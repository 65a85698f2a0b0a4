// Replacement of the maker's updater program (not the real one): started by the plug-in with
// "--data <json>" (a SET message), it does CheckUpdate, ForceUpdate and UpdateMain against the plug-in
// and updater repositories, writes log lines tagged [INFO] / [WARN] / [ERROR] (and *_MESSAGE for the
// Front's messages) and, last, one line: the GET message of the same method with its reply.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using Data;
using Data.Abstractions;
using Data.DTOs;
using Data.Enums;
using Data.Extentions;
using Data.Helpers.V1;

namespace Updater
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var index = Array.IndexOf(args, "--data");
            if (index < 0 || index + 1 >= args.Length)
            {
                Console.WriteLine("[ERROR] Usage: Updater.exe --data <json>");
                return 1;
            }

            var message = JsonSerializer.Deserialize<ConsoleAppMessageInfo>(args[index + 1], JsonHelper.JsonSerializerOptions);
            IConsoleAppMessageData reply;
            try
            {
                reply = message.Method switch
                {
                    ConsoleAppMethod.CheckUpdate => CheckUpdate(message.Data.Deserialize<ConsoleAppDataCheckUpdateRequest>()),
                    ConsoleAppMethod.ForceUpdate => ForceUpdate(message.Data.Deserialize<ConsoleAppDataForceUpdateRequest>()),
                    _ => UpdateMain(message.Data.Deserialize<ConsoleAppDataUpdateMainRequest>()),
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] {message.Method} failed: {ex.Message}");
                reply = new ConsoleAppDataSuccesResponse();
            }

            Console.WriteLine(JsonSerializer.Serialize(new ConsoleAppMessageInfo(ConsoleAppMessageType.GET, message.Method, reply), JsonHelper.JsonSerializerOptions));
            return 0;
        }

        /// <summary>
        /// Fetches what is newer in the repositories: an instance into LocalPath/Instance_&lt;v&gt;, the main
        /// plug-in into LocalPath/Update, the updater's zip into LocalPath (the plug-in extracts it).
        /// </summary>
        private static ConsoleAppDataCheckUpdateResponse CheckUpdate(ConsoleAppDataCheckUpdateRequest request)
        {
            Console.WriteLine($"[INFO] CheckUpdate of '{request.PluginName}' in '{request.LocalPath}'");
            using var client = new ExternalServiceClient();
            var pluginZips = client.Get<List<string>>(request.PluginPathUrl).Result ?? new List<string>();
            var updaterZips = client.Get<List<string>>(request.UpdaterPathUrl).Result ?? new List<string>();
            var response = new ConsoleAppDataCheckUpdateResponse { Success = true };

            var instance = FindNewer(pluginZips, "Instance_", request.InstancePluginVersion);
            if (instance != null)
            {
                response.IsNeedUpdateInstance = response.Success = Fetch(client, request.PluginPathUrl, "Instance_", instance, request.LocalPath);
                Console.WriteLine($"[INFO_MESSAGE] New instance version {instance} is downloaded");
            }

            var main = FindNewer(pluginZips, "Main_", request.MainPluginVersion);
            if (main != null)
            {
                response.IsNeedUpdateMainPlugin = client.TryGetZipFile(request.PluginPathUrl, ZipName("Main_", main), request.LocalPath, Path.Combine(request.LocalPath, "Update")).Result;
                response.Success &= response.IsNeedUpdateMainPlugin;
                Console.WriteLine($"[INFO_MESSAGE] New main plug-in version {main} is downloaded");
            }

            var updater = FindNewer(updaterZips, "Updater_", request.UpdaterPluginVersion);
            if (updater != null)
            {
                using var webClient = new WebClient();
                webClient.DownloadFile($"{request.UpdaterPathUrl}/{ZipName("Updater_", updater)}", Path.Combine(request.LocalPath, ZipName("Updater_", updater)));
                response.IsNeedUpdateUpdater = true;
                Console.WriteLine($"[INFO] New updater version {updater} is downloaded");
            }
            return response;
        }

        private static ConsoleAppDataSuccesResponse ForceUpdate(ConsoleAppDataForceUpdateRequest request)
        {
            Console.WriteLine($"[INFO] ForceUpdate to instance version {request.Version}");
            using var client = new ExternalServiceClient();
            return new ConsoleAppDataSuccesResponse { Success = Fetch(client, request.PluginPathUrl, "Instance_", request.Version, request.LocalPath) };
        }

        /// <summary>
        /// Copies LocalPath/Update over LocalPath. Restarting the Front is only logged.
        /// </summary>
        private static ConsoleAppDataSuccesResponse UpdateMain(ConsoleAppDataUpdateMainRequest request)
        {
            var updatePath = Path.Combine(request.LocalPath, "Update");
            if (!Directory.Exists(updatePath))
            {
                Console.WriteLine($"[WARN] Nothing to update: '{updatePath}' does not exist");
                return new ConsoleAppDataSuccesResponse();
            }

            foreach (var file in Directory.GetFiles(updatePath, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(request.LocalPath, file.Substring(updatePath.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Deleted first: a loaded file is replaced, not written over.
                File.Delete(target);
                File.Copy(file, target);
                Console.WriteLine($"[INFO] Updated '{target}'");
            }
            Directory.Delete(updatePath, true);

            if (request.RestartAfterUpdate)
                Console.WriteLine($"[INFO] Restart of the Front (process {request.FrontProcessId}) is requested");
            Console.WriteLine($"[INFO_MESSAGE] {request.PluginName} is updated");
            return new ConsoleAppDataSuccesResponse { Success = true };
        }

        private static bool Fetch(ExternalServiceClient client, string url, string prefix, Version version, string localPath)
        {
            return client.TryGetZipFile(url, ZipName(prefix, version), localPath, Path.Combine(localPath, prefix + version.TransformVersion())).Result;
        }

        /// <summary>
        /// The highest version among the zips named &lt;prefix&gt;&lt;v&gt;.zip, when it is above the current one.
        /// </summary>
        private static Version FindNewer(List<string> zipNames, string prefix, Version current)
        {
            var newest = zipNames
                .Where(x => x.StartsWith(prefix) && x.EndsWith(".zip"))
                .Select(x => Version.TryParse(x.Substring(prefix.Length, x.Length - prefix.Length - 4).Replace('_', '.'), out var version) ? version : null)
                .Max();
            return newest != null && (current == null || newest > current) ? newest : null;
        }

        private static string ZipName(string prefix, Version version) => $"{prefix}{version.TransformVersion()}.zip";
    }
}
