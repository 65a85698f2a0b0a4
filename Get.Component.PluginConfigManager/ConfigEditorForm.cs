/*
 * Builds a modal dialog with one labelled editor per parameter and reports which values the user
 * changed. The constructor lays the controls out in a two-column table and remembers each editor
 * by its parameter. GetChanges reads those editors back and compares their text with each
 * parameter's current value. Values come back as a ConfigOption from a drop-down or a string from
 * a text box, without conversion to the parameter's type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Get.Component.PluginConfigManager
{
    /// <summary>
    /// The editor: one row a parameter (a drop-down of its choices, else a text box), Save and Cancel.
    /// Each editor is named after its parameter.
    /// </summary>
    internal class ConfigEditorForm : Form
    {
        /// <summary>
        /// Keyed by the parameter object, so GetChanges pairs each value with the exact parameter
        /// it edits.
        /// </summary>
        private readonly Dictionary<IBaseParameter, Control> _editors = new Dictionary<IBaseParameter, Control>();

        public ConfigEditorForm(string name, List<IBaseParameter> parameters)
        {
            Text = name;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            var table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };

            foreach (var parameter in parameters)
            {
                Control editor;
                if (parameter.SelectionOptions?.Count > 0)
                {
                    var comboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
                    comboBox.Items.AddRange(parameter.SelectionOptions.ToArray());
                    // Selects the option whose Text equals the current value's text; with no match
                    // FirstOrDefault gives null and nothing is preselected.
                    comboBox.SelectedItem = parameter.SelectionOptions.FirstOrDefault(x => x.ToString() == parameter.Value?.ToString());
                    editor = comboBox;
                }
                else
                {
                    editor = new TextBox { Text = parameter.Value?.ToString(), Width = 200 };
                }
                editor.Name = parameter.Name;
                _editors[parameter] = editor;
                table.Controls.Add(new Label { Text = parameter.Name, AutoSize = true });
                table.Controls.Add(editor);
            }

            // DialogResult on the buttons closes the modal dialog with OK or Cancel, and
            // AcceptButton and CancelButton tie Enter and Esc to them.
            var save = new Button { Name = "Save", Text = "Save", DialogResult = DialogResult.OK };
            var cancel = new Button { Name = "Cancel", Text = "Cancel", DialogResult = DialogResult.Cancel };
            table.Controls.Add(save);
            table.Controls.Add(cancel);
            AcceptButton = save;
            CancelButton = cancel;
            Controls.Add(table);
        }

        /// <summary>
        /// The parameters whose editor holds another value, with that value.
        /// </summary>
        public List<(IBaseParameter, object)> GetChanges()
        {
            // The comparison is textual: an option counts as changed unless its Text equals the
            // old value's text. An unselected drop-down (null) is never reported. An empty text
            // box for a null value is reported, with "" as the new value.
            return _editors
                .Select(x => (x.Key, x.Value is ComboBox comboBox ? comboBox.SelectedItem : x.Value.Text))
                .Where(x => x.Item2 != null && x.Item2.ToString() != x.Key.Value?.ToString())
                .ToList();
        }
    }
}
