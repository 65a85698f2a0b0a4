/*
 * Stores parameter values in a JSON file of name-to-value pairs and lets the user edit them in a
 * dialog. The constructor clones each definition through its type's (name, value) constructor. It
 * then either loads stored values into the clones or, when no file exists, writes their defaults.
 * OpenEditorView shows ConfigEditorForm, applies the changes, saves the whole set and raises
 * ConfigurationChanged. The constructor logs the load or save before any handler can be attached,
 * so that message never reaches LogMessage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Get.Component.PluginConfigManager.Events;

namespace Get.Component.PluginConfigManager
{
    /// <summary>
    /// Keeps the values of the parameters in a JSON file (name → value) and edits them in a dialog.
    /// The definitions handed in keep their defaults; the manager holds copies with the stored values.
    /// </summary>
    public class ConfigManager
    {
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions { WriteIndented = true };
        private readonly string _configPath;
        private readonly string _name;
        private readonly List<IBaseParameter> _parameters;

        public event EventHandler<(LogLevel level, string message, Exception exception)> LogMessage;
        public event EventHandler<ConfigurationSavedEventArgs> ConfigurationChanged;

        public ConfigManager(string configPath, string name, List<IBaseParameter> parameters)
        {
            _configPath = configPath;
            _name = name;
            // The parameter type needs a public (name, value) constructor. SelectionOptions is not
            // passed along, so the copies start without drop-down choices.
            _parameters = parameters.Select(x => (IBaseParameter)Activator.CreateInstance(x.GetType(), x.Name, x.Value)).ToList();

            if (File.Exists(_configPath))
                Load();
            else
                Save();
        }

        public List<T> GetAllParameters<T>()
        {
            return _parameters.OfType<T>().ToList();
        }

        public ConfigParameter<T> GetParameter<T>(string name)
        {
            // Matches on the exact type ConfigParameter<T> and the name; asking with a different T
            // returns null.
            return _parameters.OfType<ConfigParameter<T>>().FirstOrDefault(x => x.Name == name);
        }

        /// <summary>
        /// Opens the modal editor. Save stores the changed values and raises ConfigurationChanged;
        /// Cancel changes nothing.
        /// </summary>
        public void OpenEditorView(List<IBaseParameter> parameters)
        {
            // The list passed in is what gets edited and changed. Save writes _parameters, so
            // edits reach the file only when these are the manager's own objects, such as those
            // from GetAllParameters<IBaseParameter>().
            using var form = new ConfigEditorForm(_name, parameters);
            if (form.ShowDialog() != DialogResult.OK)
                return;

            var modified = new List<ModifiedParameter>();
            foreach (var (parameter, value) in form.GetChanges())
            {
                // Records the old value before the assignment below overwrites it.
                modified.Add(new ModifiedParameter(parameter.Name, parameter.Value, value));
                // Assigns through IBaseParameter, whose setter casts the editor's value (a string
                // or ConfigOption) to T.
                parameter.Value = value;
            }
            // Runs after any OK, so a save with no edits still rewrites the file and raises the
            // event with an empty list.
            Save();
            ConfigurationChanged?.Invoke(this, new ConfigurationSavedEventArgs(modified));
        }

        private void Load()
        {
            try
            {
                // Names must match the file's keys exactly. Parameters missing from the file keep
                // their values, and file keys with no parameter are ignored.
                var values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(_configPath));
                foreach (var parameter in _parameters.Where(x => values.ContainsKey(x.Name)))
                {
                    // The target type is the first generic argument of the parameter's type, so
                    // for ConfigParameter<int> the element is read as int.
                    parameter.Value = values[parameter.Name].Deserialize(parameter.GetType().GetGenericArguments()[0]);
                }
                LogMessage?.Invoke(this, (LogLevel.Info, $"Config '{_name}' is loaded", null));
            }
            catch (Exception ex)
            {
                // A failure stops the loop: parameters loaded before it keep their new values, the
                // rest keep their defaults, and the error is only logged.
                LogMessage?.Invoke(this, (LogLevel.Error, $"Config '{_name}' could not be loaded", ex));
            }
        }

        private void Save()
        {
            // Creates the target folder so the first save into a missing folder succeeds.
            Directory.CreateDirectory(Path.GetDirectoryName(_configPath));
            // Writes every parameter, not just the changed ones; two parameters with the same name
            // make ToDictionary throw.
            File.WriteAllText(_configPath, JsonSerializer.Serialize(_parameters.ToDictionary(x => x.Name, x => x.Value), _jsonOptions));
            LogMessage?.Invoke(this, (LogLevel.Info, $"Config '{_name}' is saved", null));
        }
    }
}
