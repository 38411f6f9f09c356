using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace BelteNex.Laboratorio {
    /// <summary>
    /// The docker control CorelDRAW creates with its application object (AppUI.xslt names it).
    /// It lists the tools, shows the chosen tool's parameters and runs it through the worker.
    /// </summary>
    public sealed class LabDocker : UserControl {
        static readonly CultureInfo Pt = new CultureInfo("pt-BR");
        // Flags the worker reads from every request, with their captions.
        static readonly string[][] FlagFields = { new[] { "ExportAfterCreation", "Exportar ao concluir" }, new[] { "TileExportAfterCreation", "Exportar em partes" }, new[] { "Nesting", "Encaixar na mídia" }, new[] { "RegistrationMarks", "Marcas de registro" }, new[] { "DimensionsEnabled", "Mostrar medidas" }, new[] { "RemnantAddCutLine", "Linha de corte na sobra" }, new[] { "RemnantDynamicOrderNumber", "Número do pedido na sobra" } };
        readonly object host;
        readonly Dictionary<string, object> settings;
        readonly FlowLayoutPanel parameters = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true };
        internal readonly ListBox Tools = new ListBox { Width = 260, Height = 110 };
        internal readonly Dictionary<string, Control> Inputs = new Dictionary<string, Control>();
        internal readonly TextBox Order = new TextBox { Width = 260 }, Material = new TextBox { Width = 260 }, Folder = new TextBox { Width = 260 };
        internal readonly NumericUpDown Quantity = new NumericUpDown { Minimum = 1, Maximum = 10000, Width = 100 }, Dpi = new NumericUpDown { Minimum = 36, Maximum = 1200, Width = 100 };
        internal readonly Dictionary<string, CheckBox> Flags = new Dictionary<string, CheckBox>();
        internal readonly Label Status = new Label { AutoSize = true, MaximumSize = new Size(260, 0) };
        internal readonly Button Run = new Button { Text = "Executar", Width = 260 };

        public LabDocker(object app) {
            host = app;
            settings = LabStore.Load();
            // Imports the older equipment profiles once; they persist with the next save.
            LabStore.Profiles(settings);
            object names; settings.TryGetValue("ToolNames", out names);
            ToolDefinitions.ApplyNames(names as IDictionary);
            Order.Text = Setting("OrderNumber", ""); Material.Text = Setting("MaterialName", ""); Folder.Text = Setting("ExportFolder", "");
            Quantity.Value = Math.Max(1, Math.Min(10000, Convert.ToInt32(Setting("Quantity", "1"))));
            Dpi.Value = Math.Max(36, Math.Min(1200, Convert.ToInt32(Setting("Dpi", "150"))));
            var page = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            page.Controls.Add(new Label { Text = "Ferramenta", AutoSize = true });
            page.Controls.Add(Tools);
            page.Controls.Add(parameters);
            foreach (var field in new Control[] { Order, Material, Quantity, Dpi, Folder }) {
                page.Controls.Add(new Label { Text = field == Order ? "Pedido" : field == Material ? "Mídia" : field == Quantity ? "Quantidade" : field == Dpi ? "Resolução (DPI)" : "Pasta de exportação", AutoSize = true });
                page.Controls.Add(field);
            }
            foreach (var flag in FlagFields) { var box = new CheckBox { Text = flag[1], AutoSize = true, Checked = Setting(flag[0], "False") == "True" }; Flags[flag[0]] = box; page.Controls.Add(box); }
            page.Controls.Add(Run);
            page.Controls.Add(Status);
            Controls.Add(page);
            Tools.Items.AddRange(ToolDefinitions.All);
            Tools.SelectedIndexChanged += (s, e) => ShowParameters();
            Tools.SelectedItem = ToolDefinitions.All.FirstOrDefault(t => t.Id == Setting("Tool", "")) ?? ToolDefinitions.All[0];
            Run.Click += async (s, e) => {
                Run.Enabled = false; Status.Text = "Executando…";
                try {
                    var options = Options();
                    Keep();
                    using (var client = new WorkerClient(host, LabStore.Root)) {
                        var response = await client.Run("create", options);
                        object message; Status.Text = response.TryGetValue("Message", out message) ? Convert.ToString(message) : "Concluído.";
                    }
                }
                catch (Exception error) { Status.Text = error.Message; }
                finally { Run.Enabled = true; }
            };
        }

        string Setting(string key, string fallback) { object value; return settings.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : fallback; }

        /// <summary>Shows the chosen tool's parameters, one input per kind, at their defaults.</summary>
        void ShowParameters() {
            parameters.Controls.Clear(); Inputs.Clear();
            foreach (var p in ((ToolDefinition)Tools.SelectedItem).Parameters) {
                Control input;
                if (p.Type == "flag") input = new CheckBox { Text = p.Label, AutoSize = true, Checked = p.Default != 0 };
                else if (p.Type == "choice") { var list = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 }; list.Items.AddRange(p.Choices); list.SelectedIndex = (int)p.Default; input = list; }
                else if (p.Type == "color") { var rgb = p.TextDefault.Split(','); var button = new Button { Text = p.TextDefault, Width = 260, BackColor = Color.FromArgb(int.Parse(rgb[0]), int.Parse(rgb[1]), int.Parse(rgb[2])) }; button.Click += (s, e) => { using (var dialog = new ColorDialog { Color = button.BackColor }) if (dialog.ShowDialog(this) == DialogResult.OK) { button.BackColor = dialog.Color; button.Text = dialog.Color.R + "," + dialog.Color.G + "," + dialog.Color.B; } }; input = button; }
                else input = new TextBox { Width = 260, Text = p.Type == "number" ? p.Default.ToString(Pt) : p.TextDefault };
                if (p.Type != "flag") parameters.Controls.Add(new Label { Text = p.Label, AutoSize = true });
                parameters.Controls.Add(input); Inputs[p.Key] = input;
            }
        }

        /// <summary>
        /// The request options: the tool's product code and parameter values over the fields the worker
        /// requires. A number outside its parameter's bounds is refused.
        /// </summary>
        internal Dictionary<string, object> Options() {
            var tool = (ToolDefinition)Tools.SelectedItem;
            var options = new Dictionary<string, object> {
                ["Product"] = tool.Product, ["OrderNumber"] = Order.Text.Trim(), ["MaterialName"] = Material.Text.Trim(), ["Quantity"] = (int)Quantity.Value, ["Dpi"] = (int)Dpi.Value, ["ExportFolder"] = Folder.Text.Trim(),
                // Required by the worker with no input here: no bleed unless the tool has one, no fabric
                // (the worker rejects it), grommets for "lona" and panels for "panels" (the feature
                // the licence checks for a lona depends on it).
                ["BleedCentimeters"] = 0.0, ["FabricUseAi"] = false, ["FabricShrinkCompensation"] = false, ["FabricExtraCentimeters"] = 0.0, ["FabricSideExtraCentimeters"] = 0.0,
                ["LonaAddIlhos"] = tool.Id == "lona", ["LonaPanelize"] = tool.Id == "panels", ["LonaPanelSizeCentimeters"] = 100.0, ["LonaPanelOverlapCentimeters"] = 5.0,
                ["DimensionsPosition"] = "Inferior", ["DimensionsColor"] = "Preto" };
            foreach (var flag in Flags) options[flag.Key] = flag.Value.Checked;
            foreach (var p in tool.Parameters) {
                var input = Inputs[p.Key];
                if (p.Type == "flag") options[p.Key] = ((CheckBox)input).Checked;
                else if (p.Type == "choice") options[p.Key] = ((ComboBox)input).SelectedIndex;
                else if (p.Type != "number") options[p.Key] = input.Text;
                else {
                    double value;
                    if (!double.TryParse(input.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) || value < p.Min || value > p.Max)
                        throw new InvalidOperationException(p.Label + ": informe um número entre " + p.Min.ToString(Pt) + " e " + p.Max.ToString(Pt) + ".");
                    options[p.Key] = value;
                }
            }
            return options;
        }

        /// <summary>Keeps the chosen tool and the common fields in the settings file.</summary>
        void Keep() {
            settings["Tool"] = ((ToolDefinition)Tools.SelectedItem).Id;
            settings["OrderNumber"] = Order.Text.Trim(); settings["MaterialName"] = Material.Text.Trim(); settings["ExportFolder"] = Folder.Text.Trim();
            settings["Quantity"] = (int)Quantity.Value; settings["Dpi"] = (int)Dpi.Value;
            foreach (var flag in Flags) settings[flag.Key] = flag.Value.Checked;
            LabStore.Save(settings);
        }
    }
}
