using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// On-screen keyboard of the point of sale, the journal sheet, the home page and the sign-in
    /// window. A key goes to OnKeyStroke when it is set, else into the WPF text box or the control
    /// it was opened for.
    /// </summary>
    public class FrmPosVirtualKeyboard : XtraForm
    {
        [ThreadStatic]
        private static FrmPosVirtualKeyboard _shown;

        private readonly Control _target;
        private readonly bool _keyStrokesOnly;

        public Action<string> OnKeyStroke { get; set; }

        public System.Windows.Controls.Control WpfTargetControl { get; set; }

        public FrmPosVirtualKeyboard(Control target, bool keyStrokesOnly)
        {
            _target = target;
            _keyStrokesOnly = keyStrokesOnly;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            TopMost = true;
            Width = 640;
            Height = 220;
            var keys = new FlowLayoutPanel { Dock = DockStyle.Fill };
            foreach (char c in "1234567890QWERTYUIOPASDFGHJKLZXCVBNM")
                keys.Controls.Add(KeyButton(c.ToString(), c.ToString()));
            keys.Controls.Add(KeyButton(" ", " "));
            keys.Controls.Add(KeyButton("<-", Keys.Back.ToString()));
            Controls.Add(keys);
        }

        /// <summary>Shows the keyboard for the editor, or closes it when it is already shown.</summary>
        public static FrmPosVirtualKeyboard Toggle(Form owner, Control editor, bool keyStrokesOnly)
        {
            if (_shown != null && !_shown.IsDisposed)
            {
                _shown.Close();
                _shown = null;
                return null;
            }

            _shown = new FrmPosVirtualKeyboard(editor, keyStrokesOnly);
            _shown.FormClosed += (s, e) => ((Form)s).Dispose();
            if (owner != null) _shown.Show(owner); else _shown.Show();
            return _shown;
        }

        private Button KeyButton(string text, string key)
        {
            var b = new Button { Text = text, Width = 52, Height = 40, TabStop = false };
            b.Click += (s, e) => Press(key);
            return b;
        }

        private void Press(string key)
        {
            OnKeyStroke?.Invoke(key);
            if (_keyStrokesOnly) return;

            bool back = key == Keys.Back.ToString();
            if (WpfTargetControl is System.Windows.Controls.TextBox box)
            {
                box.Text = back ? (box.Text.Length > 0 ? box.Text.Substring(0, box.Text.Length - 1) : box.Text) : box.Text + key;
                box.CaretIndex = box.Text.Length;
            }
            else if (_target != null && OnKeyStroke == null)
            {
                _target.Text = back ? (_target.Text.Length > 0 ? _target.Text.Substring(0, _target.Text.Length - 1) : _target.Text) : _target.Text + key;
            }
        }
    }
}
