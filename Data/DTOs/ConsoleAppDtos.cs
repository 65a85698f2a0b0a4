/*
 * Defines the message envelope passed between the plugin and the plugin updater application, plus
 * the request and response bodies it carries. ConsoleAppMessageInfo pairs a direction (SET or GET)
 * and a method with an untyped Data object. A receiver reads Data as the body type that matches
 * the method, for example with the Deserialize<V> extension, which re-reads a JsonElement's raw
 * text. Force-update requests extend update-main requests, and check-update responses extend the
 * success response, so a reader of the base type still sees the shared fields.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Data.Abstractions;
using Data.Enums;

namespace Data.DTOs
{
    /// <summary>
    /// Сообщение между плагином и приложением обновления плагинов
    /// </summary>
    public class ConsoleAppMessageInfo
    {
        /// <summary>
        /// System.Text.Json fills the get-only properties only through this constructor, so its
        /// parameter names must keep matching the property names.
        /// </summary>
        [JsonConstructor]
        public ConsoleAppMessageInfo(ConsoleAppMessageType type, ConsoleAppMethod method, object data)
        {
            Type = type;
            Method = method;
            Data = data;
        }

        public ConsoleAppMessageType Type { get; }
        public ConsoleAppMethod Method { get; }
        /// <summary>
        /// After JSON deserialization this holds a JsonElement rather than a body type, because it
        /// is declared as object.
        /// </summary>
        public object Data { get; }
    }

    public class ConsoleAppDataCheckUpdateRequest : IConsoleAppMessageData
    {
        public string Culture { get; set; }
        public bool AllowPreview { get; set; }
        public string CurrentSdkVersion { get; set; }
        public Version IikoFrontVersion { get; set; }
        public Version InstancePluginVersion { get; set; }
        public string LocalPath { get; set; }
        public Version MainPluginVersion { get; set; }
        public string UpdaterPathUrl { get; set; }
        public Version UpdaterPluginVersion { get; set; }
        public string PluginName { get; set; }
        public string PluginPathUrl { get; set; }
        public List<string> SupportedSdkVersions { get; set; }
        public string TerminalId { get; set; }
        public List<string> Tag { get; set; }
        public bool UseTerminalId { get; set; }
    }

    /// <summary>
    /// A reader that deserializes this as ConsoleAppDataSuccesResponse still gets Success; the
    /// three flags say separately whether the updater, the main plugin and the instance need an
    /// update.
    /// </summary>
    public class ConsoleAppDataCheckUpdateResponse : ConsoleAppDataSuccesResponse
    {
        public bool IsNeedUpdateUpdater { get; set; }
        public bool IsNeedUpdateMainPlugin { get; set; }
        public bool IsNeedUpdateInstance { get; set; }
    }

    public class ConsoleAppDataUpdateMainRequest : IConsoleAppMessageData
    {
        public string Culture { get; set; }
        public int FrontProcessId { get; set; }
        public string LocalPath { get; set; }
        public string PluginName { get; set; }
        public bool RestartAfterUpdate { get; set; }
    }

    /// <summary>
    /// Adds target versions, the preview flag and source URLs to the update-main fields, so a
    /// force-update body can also be read as a plain update-main request.
    /// </summary>
    public class ConsoleAppDataForceUpdateRequest : ConsoleAppDataUpdateMainRequest
    {
        public Version Version { get; set; }
        public Version InstancePluginVersion { get; set; }
        public Version MainPluginVersion { get; set; }
        public Version UpdaterPluginVersion { get; set; }
        public bool AllowPreview { get; set; }
        public string PluginPathUrl { get; set; }
        public string UpdaterPathUrl { get; set; }
    }

    public class ConsoleAppDataSuccesResponse : IConsoleAppMessageData
    {
        public bool Success { get; set; }
    }
}
