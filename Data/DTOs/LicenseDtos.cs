/*
 * Defines the licence-check request and the replies from the licensing and repository services.
 * LicenseRequest is filled through chained Add methods. Each one replaces one whole section and
 * returns the same instance, so calls can come in any order, and a repeated call overwrites the
 * earlier section instead of merging with it. Non-string inputs are converted to text before they
 * are stored, so every section is a plain string-to-string dictionary ready for JSON.
 */
using System;
using System.Collections.Generic;
using Data.Enums;

namespace Data.DTOs
{
    /// <summary>
    /// Запрос проверки лицензии
    /// </summary>
    public class LicenseRequest
    {
        public Dictionary<string, string> RmsInfo { get; set; }
        public Dictionary<string, string> RestourantInfo { get; set; }
        public Dictionary<string, string> GroupInfo { get; set; }
        public Dictionary<string, string> TerminalInfo { get; set; }
        public Dictionary<string, string> PluginInfo { get; set; }
        public string AdditionalInfo { get; set; }
        public string MachineName { get; set; }
        public Dictionary<string, string> SystemInfo { get; set; }
        public Dictionary<string, string> UsersAssotiations { get; set; }

        /// <summary>
        /// Values are stored exactly as given; a null argument becomes a null value under its key
        /// rather than a missing key.
        /// </summary>
        public LicenseRequest AddRmsInfo(string crmId, string uid, string version, string companyName, string dealerName, string hwid)
        {
            RmsInfo = new Dictionary<string, string>
            {
                { "CrmId", crmId }, { "Uid", uid }, { "Version", version }, { "CompanyName", companyName }, { "DealerName", dealerName }, { "Hwid", hwid }
            };
            return this;
        }

        /// <summary>
        /// Guid.ToString uses the default hyphenated form, for example
        /// "0f8fad5b-d9cb-4980-91d0-c2b6d4c1fd04".
        /// </summary>
        public LicenseRequest AddRestourantInfo(Guid id, string name, string departmentCode, string legalName, string currency, string serverUrl)
        {
            RestourantInfo = new Dictionary<string, string>
            {
                { "Id", id.ToString() }, { "Name", name }, { "DepartmentCode", departmentCode }, { "LegalName", legalName }, { "Currency", currency }, { "ServerUrl", serverUrl }
            };
            return this;
        }

        public LicenseRequest AddGroupInfo(Guid id, string name, string serviceMode)
        {
            // Builds a fresh three-key section each call; like the other Add methods it replaces
            // any earlier GroupInfo.
            GroupInfo = new Dictionary<string, string> { { "Id", id.ToString() }, { "Name", name }, { "ServiceMode", serviceMode } };
            return this;
        }

        /// <summary>
        /// bool.ToString writes the flag as "True" or "False", capitalised.
        /// </summary>
        public LicenseRequest AddTerminalInfo(Guid id, string name, bool isMainTerminal, string cultureName)
        {
            TerminalInfo = new Dictionary<string, string>
            {
                { "Id", id.ToString() }, { "Name", name }, { "IsMainTerminal", isMainTerminal.ToString() }, { "CultureName", cultureName }
            };
            return this;
        }

        /// <summary>
        /// moduleId is written as decimal text, so 42 becomes "42"; the version strings are passed
        /// through unchanged.
        /// </summary>
        public LicenseRequest AddPluginInfo(string name, int moduleId, string sdkVersion, string mainVersion, string updaterVersion, string instanceVersion)
        {
            PluginInfo = new Dictionary<string, string>
            {
                { "Name", name }, { "ModuleId", moduleId.ToString() }, { "SdkVersion", sdkVersion }, { "MainVersion", mainVersion }, { "UpdaterVersion", updaterVersion }, { "InstanceVersion", instanceVersion }
            };
            return this;
        }

        public LicenseRequest AddAdditionalInfo(string additionalInfo)
        {
            AdditionalInfo = additionalInfo;
            return this;
        }

        /// <summary>
        /// Splits the tuple so the machine name gets its own property; the parameter dictionary is
        /// stored by reference, not copied.
        /// </summary>
        public LicenseRequest AddSystemInfo((string MachineName, Dictionary<string, string> Params) systemInfo)
        {
            MachineName = systemInfo.MachineName;
            SystemInfo = systemInfo.Params;
            return this;
        }

        /// <summary>
        /// Stores the caller's dictionary itself, so changes made to it later still show in this
        /// request until it is serialized.
        /// </summary>
        public LicenseRequest AddUsersAssotiations(Dictionary<string, string> usersAssotiations)
        {
            UsersAssotiations = usersAssotiations;
            return this;
        }
    }

    /// <summary>
    /// Ответ проверки лицензии
    /// </summary>
    public class LicenseResponse
    {
        /// <summary>
        /// With JsonHelper options the licence type travels as its enum name, such as "extended".
        /// </summary>
        public Guid PluginId { get; set; }
        public LicenseType Type { get; set; }
    }

    /// <summary>
    /// Ответ на сообщение о запуске версии инстанса
    /// </summary>
    public class SetStartedInstanceResponse
    {
        /// <summary>
        /// Reply to reporting a started instance version: whether the report succeeded and which
        /// licence type applies.
        /// </summary>
        public bool Success { get; set; }
        public LicenseType LicenseType { get; set; }
    }

    /// <summary>
    /// Адреса репозиториев плагинов
    /// </summary>
    public class PluginsRepoUrlsInfo
    {
        /// <summary>
        /// Base URLs of the plugin and updater repositories; ExternalServiceClient.TryGetZipFile
        /// appends a file name to a URL like these.
        /// </summary>
        public string DownloadPluginUrl { get; set; }
        public string DownloadUpdaterUrl { get; set; }
    }
}
