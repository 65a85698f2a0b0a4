/*
 * Indexes a flat list of update rules by version, keeping updater rules and instance rules in
 * separate dictionaries. Rules of the same kind and version are grouped, and the last one in list
 * order wins, so a later duplicate overrides an earlier one. Instance entries keep only the SDK
 * version, preview and deprecated flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Data.Enums;

namespace Data.DTOs
{
    /// <summary>
    /// Одно правило обновления
    /// </summary>
    public class PluginUpdateRuleInfo
    {
        public PluginKind Kind { get; set; }
        public Version Version { get; set; }
        public string SdkVersion { get; set; }
        public Version MinMainPluginVersion { get; set; }
        public Version MaxMainPluginVersion { get; set; }
        public bool IsPreview { get; set; }
        public bool Depricated { get; set; }
    }

    /// <summary>
    /// Правило обновления инстанса
    /// </summary>
    public class InstancePluginRuleInfo
    {
        public string SdkVersion { get; set; }
        public bool IsPreview { get; set; }
        public bool Depricated { get; set; }
    }

    /// <summary>
    /// Правила обновления по версиям
    /// </summary>
    public class UpdateRulesInfo
    {
        public Dictionary<Version, PluginUpdateRuleInfo> Updater { get; }
        public Dictionary<Version, InstancePluginRuleInfo> Instance { get; }

        public UpdateRulesInfo(List<PluginUpdateRuleInfo> rules)
        {
            Updater = rules.Where(x => x.Kind == PluginKind.Updater).GroupBy(x => x.Version).ToDictionary(x => x.Key, x => x.Last());
            // Last is taken per group, so all three copied fields come from the same final rule
            // for that version.
            Instance = rules.Where(x => x.Kind == PluginKind.Instance).GroupBy(x => x.Version)
                .ToDictionary(x => x.Key, x => new InstancePluginRuleInfo { SdkVersion = x.Last().SdkVersion, IsPreview = x.Last().IsPreview, Depricated = x.Last().Depricated });
        }
    }
}
