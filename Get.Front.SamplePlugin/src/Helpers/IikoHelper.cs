/*
 * Caches data about the host venue, terminal group, terminal and Front process in static
 * properties read through the Front API. SetProps fills them all on a thread-pool task. Until that
 * task completes, the properties hold defaults: empty Guids, null strings, false and zero. The SDK
 * version properties are computed from the Front API assembly each time and are not cached.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Threading.Tasks;
using Resto.Front.Api;

namespace Get.Front.SamplePlugin.Helpers
{
    /// <summary>
    /// Data of the Front, its venue, group and terminal, read through the Front API.
    /// </summary>
    internal static class IikoHelper
    {
        #region restaurant
        public static Guid RestaurantId { get; private set; }
        public static string RestaurantName { get; private set; }
        public static string CrmId { get; private set; }
        public static string IikoUid { get; private set; }
        public static string CompanyName { get; private set; }
        public static string DealerName { get; private set; }
        public static string Hwid { get; private set; }
        public static string DepartmentCode { get; private set; }
        public static string LegalName { get; private set; }
        public static string Currency { get; private set; }
        public static string IikoServerUrl { get; private set; }
        #endregion restaurant

        #region group and terminal
        public static Guid GroupId { get; private set; }
        public static string GroupName { get; private set; }
        public static string GroupServiceMode { get; private set; }
        public static Guid TerminalId { get; private set; }
        public static string TerminalName { get; private set; }
        public static bool IsMainTerminal { get; private set; }
        #endregion group and terminal

        #region process
        public static int FrontProcessId { get; private set; }
        public static Version IikoVersion { get; private set; }
        public static string Culture { get; private set; }
        public static string CultureName { get; private set; }
        #endregion process

        /// <summary>
        /// SDK version of the Front API this plugin runs with, e.g. "v8".
        /// </summary>
        public static string CurrentSdkVersion => $"v{typeof(IFrontPlugin).Assembly.GetName().Version.Major}".ToLower();

        /// <summary>
        /// SDK versions this build supports.
        /// </summary>
        public static string[] SupportedSdkVersion => new[] { CurrentSdkVersion };

        /// <summary>
        /// Callers must await the returned task before reading the properties. If an API call
        /// throws, the task faults; properties set before that call keep their new values and later
        /// ones stay at their defaults.
        /// </summary>
        public static Task SetProps()
        {
            return Task.Run(() =>
            {
                // Venue data feeds the RMS and restaurant sections of the licence request.
                var restaurant = PluginContext.Operations.GetHostRestaurant();
                RestaurantId = restaurant.Id;
                RestaurantName = restaurant.Name;
                CrmId = restaurant.CrmId;
                IikoUid = restaurant.Uid;
                CompanyName = restaurant.CompanyName;
                DealerName = restaurant.DealerName;
                Hwid = restaurant.Hwid;
                DepartmentCode = restaurant.DepartmentCode;
                LegalName = restaurant.LegalName;
                Currency = restaurant.Currency;
                IikoServerUrl = restaurant.ServerUrl;

                var group = PluginContext.Operations.GetHostTerminalsGroup();
                GroupId = group.Id;
                GroupName = group.Name;
                GroupServiceMode = group.ServiceMode;

                // TerminalId and IsMainTerminal identify this terminal, for example in licence
                // requests.
                var terminal = PluginContext.Operations.GetHostTerminal();
                TerminalId = terminal.Id;
                TerminalName = terminal.Name;
                IsMainTerminal = terminal.IsMainTerminal;

                // The Id of the process running this code.
                FrontProcessId = Process.GetCurrentProcess().Id;
                // Falls back to 0.0 when there is no managed entry assembly, so IikoVersion is
                // never null after SetProps.
                IikoVersion = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
                // Name is a culture tag such as "ru-RU"; EnglishName is the readable form, such as
                // "Russian (Russia)".
                Culture = CultureInfo.CurrentUICulture.Name;
                CultureName = CultureInfo.CurrentUICulture.EnglishName;
            });
        }
    }
}
