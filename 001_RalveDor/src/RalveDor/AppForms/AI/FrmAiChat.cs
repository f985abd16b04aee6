/*
 * A WinForms window that hosts a WPF chat surface in an ElementHost filling the client area. The
 * surface is created in the constructor but initialized only in OnShown, where failures are logged
 * instead of raised. When the form closes, the host is detached from the surface and disposed.
 */
using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraLayout;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using Localization2;

namespace RalveDor.AppForms.AI
{
    public class FrmAiChat : DevExpress.XtraEditors.XtraForm
    {
        private System.Windows.Forms.Integration.ElementHost _host;
        private AiChatWpfSurface _surface;
        private System.ComponentModel.IContainer components;

        public FrmAiChat()
        {
            InitializeComponent();
            // InitializeComponent sets CenterScreen, and this later assignment replaces it with
            // Manual.
            WindowState = FormWindowState.Normal;
            StartPosition = FormStartPosition.Manual;
            
            _surface = new AiChatWpfSurface();

            _host = new System.Windows.Forms.Integration.ElementHost
            {
                Dock = DockStyle.Fill,
                Child = _surface
            };
            Controls.Add(_host);
            FormClosed += OnFormClosed;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                // Clears both the WinForms and the WPF wait cursors before the surface starts
                // loading.
                UseWaitCursor = false;
                System.Windows.Input.Mouse.OverrideCursor = null;
                _surface.InitializeSurface();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "FrmAiChat.OnShown", Name, null, UiStrings.AiChatLoadFailedMessage(), null, null, null, MelroliaErrorSeverity.Error);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1200, 720);
            this.Name = "FrmAiChat";
            this.Text = "المساعد الذكي — منصة نموذج";
            this.StartPosition = FormStartPosition.CenterScreen;
            
            // Native WinForms Form configurations
            this.RightToLeft = RightToLeft.Yes;
            this.RightToLeftLayout = true;
        }
        
        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            // The surface is detached before the host is disposed. _host is nulled so a repeated
            // call skips this block.
            if (_host != null)
            {
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }
    }   
}
