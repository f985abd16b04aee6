/*
 * Shows a small modal dialog with one text box, filled with the text the caller had typed, plus OK
 * and Cancel buttons. The two public subclasses differ only in the name of their result property.
 * Each has a static OpenQuickAdd that builds its dialog and hands it to the shared Open, which
 * shows it, disposes it and returns whether OK was pressed along with the trimmed text.
 */
using System.Windows.Forms;

namespace RalveDor.AppForms.Partner
{
    /// <summary>Asks for one name (a new unit or item category typed into a lookup); written from the
    /// callers of FrmUnitQuickAdd and FrmItemCatQuickAdd, which store the name themselves.</summary>
    public class FrmNameQuickAdd : Form
    {
        private readonly TextBox _txtName;

        protected string EnteredName => _txtName.Text;

        /// <summary>
        /// Null typed text gives an empty box. Enter maps to OK and Escape to Cancel through
        /// AcceptButton and CancelButton.
        /// </summary>
        protected FrmNameQuickAdd(string typed)
        {
            _txtName = new TextBox { Text = typed ?? string.Empty, Width = 260 };
            var ok = new Button { Text = Localization2.UiStrings.Ok(), DialogResult = DialogResult.OK };
            var cancel = new Button { Text = Localization2.UiStrings.CancelButton(), DialogResult = DialogResult.Cancel };
            var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
            layout.Controls.AddRange(new Control[] { _txtName, ok, cancel });
            Controls.Add(layout);
            AcceptButton = ok;
            CancelButton = cancel;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            MinimizeBox = MaximizeBox = false;
        }

        /// <summary>
        /// The text is read before the using block disposes the form. Cancel or closing the window
        /// returns (false, null). OK returns true with the trimmed text, which can still be empty,
        /// so callers must check it.
        /// </summary>
        protected static (bool, string) Open(FrmNameQuickAdd frm, IWin32Window owner)
        {
            using (frm)
            {
                if (frm.ShowDialog(owner) != DialogResult.OK) return (false, null);
                return (true, (frm.EnteredName ?? string.Empty).Trim());
            }
        }
    }

    public class FrmUnitQuickAdd : FrmNameQuickAdd
    {
        public FrmUnitQuickAdd(string typed) : base(typed) { }

        public string UnitName => EnteredName;

        public static (bool, string) OpenQuickAdd(IWin32Window owner, string text) => Open(new FrmUnitQuickAdd(text), owner);
    }

    public class FrmItemCatQuickAdd : FrmNameQuickAdd
    {
        public FrmItemCatQuickAdd(string typed) : base(typed) { }

        public string CategoryName => EnteredName;

        public static (bool, string) OpenQuickAdd(IWin32Window owner, string text) => Open(new FrmItemCatQuickAdd(text), owner);
    }
}
