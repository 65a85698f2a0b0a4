/*
 * Holds the plugin's settings and update state as static properties that the whole plugin shares.
 * The settings start at defaults: a one-hour period, with every other setting null or false.
 * OverrideSettings then replaces all of them at once from a JSON text. That text is either
 * Settings.json from the DLL's folder, read by CheckAndOverrideSettings, or one passed in by a
 * caller such as ServerConnector with the server's settings. The JSON is first read into the
 * private SettingsFile shape, where the period and the time of day are strings, and those are then
 * parsed into TimeSpan and DateTime. The derived paths and the version are worked out again from
 * the assembly's location and the Front's configs directory on each read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Data.Helpers.V1;
using Resto.Front.Api;

namespace Get.Front.SamplePlugin.Helpers
{
    /// <summary>
    /// Settings of the plugin, read from Settings.json beside the plugin's DLL, and its update state.
    /// </summary>
    internal static class SettingsHelper
    {
        /// <summary>
        /// Joined with LocalPath in CheckAndOverrideSettings, so the file is looked for beside the
        /// DLL and not in the working directory.
        /// </summary>
        private const string SettingsFileName = "Settings.json";

        #region settings
        public static string MonitoringServiceUrl { get; set; }
        public static string CheckLicenseUrl { get; set; }
        /// <summary>
        /// Kept until OverrideSettings runs; ServerConnector reads it once for its rules timer, so
        /// if fetching the server's settings fails the rules are checked hourly.
        /// </summary>
        public static TimeSpan UpdatePeriodTime { get; set; } = TimeSpan.FromHours(1);
        /// <summary>
        /// Only the time of day matters: "HH:mm" carries no date, so ParseExact fills in the
        /// current date, e.g. "03:30" gives today at 03:30; null when the setting is empty or
        /// absent.
        /// </summary>
        public static DateTime? UpdateInTime { get; set; }
        public static bool UpdateWhenCafeSassionClosed { get; set; }
        public static bool AllowPreview { get; set; }
        public static bool IsNeedForceUpdate { get; set; }
        public static bool UseTerminalId { get; set; }
        public static string TerminalId { get; set; }
        public static string AdditionalInfo { get; set; }
        public static Dictionary<string, string> UsersAssotiations { get; set; }
        #endregion settings

        #region derived
        /// <summary>
        /// Folder of the plugin's DLL; Settings.json and the Updater folder are both looked up
        /// here.
        /// </summary>
        public static string LocalPath => Path.GetDirectoryName(typeof(SettingsHelper).Assembly.Location);
        /// <summary>
        /// Always the text "SamplePlugin", since nameof yields the identifier written in the code,
        /// not a name found at run time.
        /// </summary>
        public static string PluginName => nameof(SamplePlugin);
        /// <summary>
        /// Name of the plugin's folder among the Front's plugin configs.
        /// </summary>
        public static string FullPluginName => Path.GetFileName(PluginContext.Integration.GetConfigsDirectoryPath());
        public static Version MainPluginVersion => Version.Parse(FileVersionInfo.GetVersionInfo(typeof(SettingsHelper).Assembly.Location).FileVersion);
        public static string UpdaterFileFullName => Path.Combine(LocalPath, "Updater", "Updater.exe");
        /// <summary>
        /// The Front keeps plugin configs in &lt;cash server&gt;/PluginConfigs/&lt;plugin&gt;.
        /// </summary>
        public static string СashServerPath => Path.GetDirectoryName(Path.GetDirectoryName(PluginContext.Integration.GetConfigsDirectoryPath()));
        #endregion derived

        #region state
        /// <summary>
        /// Changed only by ChangeIsNeedRebootProp.
        /// </summary>
        public static bool IsNeedReboot { get; private set; }
        public static bool IsNeedUpdateMainPlugin { get; set; }
        public static bool IsNeedUpdateInstance { get; set; }
        public static string PluginRepoPathUrl { get; set; }
        public static string UpdaterRepoPathUrl { get; set; }
        #endregion state

        /// <summary>
        /// Toggles rather than sets, so two calls undo each other: from false, one call gives true
        /// and a second gives false again.
        /// </summary>
        public static void ChangeIsNeedRebootProp()
        {
            IsNeedReboot = !IsNeedReboot;
        }

        /// <summary>
        /// Re-reads Settings.json and overrides the settings with its values.
        /// </summary>
        public static void CheckAndOverrideSettings()
        {
            // If the file is missing or unreadable this throws before anything is assigned, so all
            // settings keep their values.
            OverrideSettings(File.ReadAllText(Path.Combine(LocalPath, SettingsFileName)));
        }

        /// <summary>
        /// Overrides the settings with the values of a JSON text of Settings.json's keys.
        /// </summary>
        public static void OverrideSettings(string json)
        {
            var settings = JsonSerializer.Deserialize<SettingsFile>(json, JsonHelper.JsonSerializerOptions);

            MonitoringServiceUrl = settings.MonitoringServiceUrl;
            CheckLicenseUrl = settings.CheckLicenseUrl;
            // The period is invariant-culture TimeSpan text, e.g. "01:00:00" is one hour and
            // "1.00:00:00" one day; a null or malformed value throws here, after the two URLs
            // above have already been replaced.
            UpdatePeriodTime = TimeSpan.Parse(settings.UpdatePeriodTime, CultureInfo.InvariantCulture);
            // 24-hour text such as "23:15"; a value like "11:15 PM" throws.
            UpdateInTime = string.IsNullOrEmpty(settings.UpdateInTime) ? null : DateTime.ParseExact(settings.UpdateInTime, "HH:mm", CultureInfo.InvariantCulture);
            // Keys absent from the JSON keep System.Text.Json's defaults in SettingsFile, so the
            // booleans below become false and the strings and the dictionary null.
            UpdateWhenCafeSassionClosed = settings.UpdateWhenCafeSassionClosed;
            AllowPreview = settings.AllowPreview;
            IsNeedForceUpdate = settings.IsNeedForceUpdate;
            UseTerminalId = settings.UseTerminalId;
            TerminalId = settings.TerminalId;
            AdditionalInfo = settings.AdditionalInfo;
            UsersAssotiations = settings.UsersAssotiations;
        }

        /// <summary>
        /// Settings.json as it is stored.
        /// </summary>
        private class SettingsFile
        {
            public string MonitoringServiceUrl { get; set; }
            public string CheckLicenseUrl { get; set; }
            /// <summary>
            /// Stored as text, e.g. "01:00:00", and turned into a TimeSpan by OverrideSettings.
            /// </summary>
            public string UpdatePeriodTime { get; set; }
            public string UpdateInTime { get; set; }
            public bool UpdateWhenCafeSassionClosed { get; set; }
            public bool AllowPreview { get; set; }
            public bool IsNeedForceUpdate { get; set; }
            public bool UseTerminalId { get; set; }
            public string TerminalId { get; set; }
            public string AdditionalInfo { get; set; }
            public Dictionary<string, string> UsersAssotiations { get; set; }
        }
    }
}
