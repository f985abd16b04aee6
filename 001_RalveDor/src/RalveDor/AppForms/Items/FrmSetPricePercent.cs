/*
 * Builds a fixed dialog of four two-decimal numeric inputs, each seeded from the matching
 * PercentSale setting and labelled 1 to 4 in a two-column table, with OK and Cancel in the fifth
 * row. The buttons' DialogResult closes the form, and Enter and Escape reach them through
 * AcceptButton and CancelButton. PercentSale1..4 read the inputs directly.
 */
using System.Windows.Forms;

namespace RalveDor
{
    /// <summary>Asks for the four sale-price percentages (item card, quick add); written from its callers,
    /// which read PercentSale1..4 after OK and store them in the settings themselves.</summary>
    public class FrmSetPricePercent : Form
    {
        private readonly NumericUpDown[] _inputs = new NumericUpDown[4];

        public decimal PercentSale1 => _inputs[0].Value;
        public decimal PercentSale2 => _inputs[1].Value;
        public decimal PercentSale3 => _inputs[2].Value;
        public decimal PercentSale4 => _inputs[3].Value;

        public FrmSetPricePercent()
        {
            var settings = App.AppSettings2.Default;
            decimal[] current = { settings.PercentSale1, settings.PercentSale2, settings.PercentSale3, settings.PercentSale4 };
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true };
            for (int i = 0; i < 4; i++)
            {
                // Minimum and Maximum are assigned before Value because object initializers run in
                // written order. A stored setting outside -1000..100000 would still make the Value
                // assignment throw.
                _inputs[i] = new NumericUpDown { Minimum = -1000, Maximum = 100000, DecimalPlaces = 2, Value = current[i], Width = 120 };
                layout.Controls.Add(new Label { Text = (i + 1).ToString(), AutoSize = true }, 0, i);
                layout.Controls.Add(_inputs[i], 1, i);
            }
            var ok = new Button { Text = Localization2.UiStrings.Ok(), DialogResult = DialogResult.OK };
            var cancel = new Button { Text = Localization2.UiStrings.CancelButton(), DialogResult = DialogResult.Cancel };
            layout.Controls.Add(ok, 0, 4);
            layout.Controls.Add(cancel, 1, 4);
            Controls.Add(layout);
            AcceptButton = ok;
            CancelButton = cancel;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            MinimizeBox = MaximizeBox = false;
        }
    }
}
