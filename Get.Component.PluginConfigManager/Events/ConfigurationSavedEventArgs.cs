/*
 * Carries the parameters changed by one save in the editor, each with its name, previous value and
 * new value.
 */
using System;
using System.Collections.Generic;

namespace Get.Component.PluginConfigManager.Events
{
    /// <summary>
    /// The parameters that a save in the editor changed.
    /// </summary>
    public class ConfigurationSavedEventArgs : EventArgs
    {
        public ConfigurationSavedEventArgs(List<ModifiedParameter> modifiedParameters)
        {
            ModifiedParameters = modifiedParameters;
        }

        public List<ModifiedParameter> ModifiedParameters { get; }
    }

    public class ModifiedParameter
    {
        public ModifiedParameter(string name, object oldValue, object newValue)
        {
            Name = name;
            OldValue = oldValue;
            NewValue = newValue;
        }

        public string Name { get; }
        public object OldValue { get; }
        public object NewValue { get; }

        /// <summary>
        /// Example: "Port: '80' -&gt; '8080'"; a null value prints as nothing between its quotes.
        /// </summary>
        public override string ToString() => $"{Name}: '{OldValue}' -> '{NewValue}'";
    }
}
