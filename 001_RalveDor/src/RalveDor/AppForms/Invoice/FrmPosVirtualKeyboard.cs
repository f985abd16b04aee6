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
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            TopMost = topMost;
            Width = 560;
            Height = 200;
            var keys = new FlowLayoutPanel { Dock = DockStyle.Fill };
            foreach (char c in Keys)
            {
                var key = new Button { Text = c.ToString(), Width = 48, Height = 36 };
                key.Click += (s, e) => OnKeyStroke?.Invoke(((Button)s).Text);
                keys.Controls.Add(key);
            }
            Controls.Add(keys);
        }

        public Action<string> OnKeyStroke { get; set; }
    }
}
