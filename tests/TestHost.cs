using System;
using System.IO;
using FrontHost;
using Get.Front.SamplePlugin.Helpers;
using MonitoringServer;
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

        /// <summary>
        /// Sets PluginContext with FrontHost's services and starts MonitoringServer on the port of Settings.json.
        /// </summary>
        public static FrontContext StartFront()
        {
            var dataFolder = Path.Combine(Path.GetTempPath(), "SamplePluginTests");
            var front = new FrontContext(dataFolder, "Get.Front.SamplePlugin");
            SettingsHelper.CheckAndOverrideSettings();
            if (_server == null)
            {
                _server = new Server(new Uri(SettingsHelper.MonitoringServiceUrl).Port, Path.Combine(dataFolder, "Server"));
                _server.Start();
            }
            return front;
        }
    }
}
