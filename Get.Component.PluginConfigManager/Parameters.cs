using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Get.Component.PluginConfigManager
{
    public enum LogLevel
    {
        Info,
        Warn,
        Error
    }

    /// <summary>
    /// A parameter of the configuration, as the editor shows it.
    /// </summary>
    public interface IBaseParameter
    {
        string Name { get; }

        /// <summary>
        /// Choices of a drop-down; without them the editor shows a text box.
        /// </summary>
        List<ConfigOption> SelectionOptions { get; set; }

        object Value { get; set; }
    }

    public class ConfigParameter<T> : IBaseParameter
    {
        public ConfigParameter(string name, T value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public List<ConfigOption> SelectionOptions { get; set; }
        public T Value { get; set; }

        object IBaseParameter.Value
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// <summary>
    /// A choice of a drop-down: the text shown and its key.
    /// </summary>
    public class ConfigOption
    {
        [JsonConstructor]
        public ConfigOption(string text, string key)
        {
            Text = text;
            Key = key;
        }

        public string Text { get; }
        public string Key { get; }

        public override string ToString() => Text;
    }
}
