using System;
using System.Windows.Forms;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// The on-screen keyboard, written from its callers (the sign-in window, the home screen):
    /// a tool window of key buttons that hands each pressed key to OnKeyStroke.
    /// </summary>
    public class FrmPosVirtualKeyboard : Form
    {
        private const string Keys = "1234567890QWERTYUIOPASDFGHJKLZXCVBNM";

        public FrmPosVirtualKeyboard(Control targetControl, bool topMost)
        {
            _target = targetControl;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            TopMost = topMost;
            Width = 560;
            Height = 200;
            var keys = new FlowLayoutPanel { Dock = DockStyle.Fill };
            foreach (char c in Keys)
            {
                var key = new Button { Text = c.ToString(), Width = 48, Height = 36 };
                key.Click += (s, e) => { string text = ((Button)s).Text; OnKeyStroke?.Invoke(text); Type(text); };
                keys.Controls.Add(key);
            }
            Controls.Add(keys);
        }

        public Action<string> OnKeyStroke { get; set; }

        private readonly Control _target;

        /// <summary>A WPF box the keys go to instead of the WinForms target.</summary>
        public System.Windows.Controls.TextBox WpfTargetControl { get; set; }

        private void Type(string text)
        {
            if (WpfTargetControl != null) { WpfTargetControl.SelectedText = text; WpfTargetControl.CaretIndex += text.Length; return; }
            if (_target is TextBoxBase box) box.SelectedText = text;
            else if (_target != null) _target.Text += text;
        }

        private static FrmPosVirtualKeyboard _shown;

        /// <summary>
        /// Shows the keyboard for the target, or closes it when it is already shown (the journal and
        /// the invoice's keyboard buttons); returns the keyboard shown, or null when it was closed.
        /// </summary>
        public static FrmPosVirtualKeyboard Toggle(IWin32Window owner, Control targetControl, bool topMost)
        {
            if (_shown != null && !_shown.IsDisposed)
            {
                _shown.Close();
                _shown = null;
                return null;
            }
            var keyboard = new FrmPosVirtualKeyboard(targetControl, topMost);
            keyboard.FormClosed += (s, e) => { if (_shown == keyboard) _shown = null; };
            _shown = keyboard;
            keyboard.Show(owner);
            return keyboard;
        }
    }
}
