/*
 * A WinForms settings window that hosts a WPF print-appearance surface inside an ElementHost
 * filling the form. The constructor applies the designer layout and then, unless IsActive(this)
 * returns true, builds the surface with an edit flag taken from the user's permission and a
 * callback for opening related settings sections. The surface can ask the form to close through
 * its CloseRequested event, and closing asks for confirmation while it reports unsaved changes.
 * Disposal detaches the surface from the host before disposing the host.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.Settings
{
    public class FrmSystemPrintAppearanceSettings : MelroliaFormBase
    {
        /// <summary>
        /// Both fields stay null until InitializeForm succeeds and are cleared again by
        /// DisposeWpfSurface, so every use goes through a null check.
        /// </summary>
        private ElementHost? _wpfHost;
        private PrintCenterWpfSurface? _surface;

        public FrmSystemPrintAppearanceSettings()
        {
            InitializeComponent();
            Text = I18n.FrmSettingTitle;
            // When this returns early no surface is built, and SelectRestaurantTab and the closing
            // prompt then do nothing.
            if (IsActive(this))
            {
                return;
            }

            InitializeForm();
        }

        private void InitializeForm()
        {
            try
            {
                var permission = PermissionService.For(PermissionKeys.SystemPrintAppearanceSettings);
                // Editing is allowed only when a permission object is returned and its CanEdit is
                // true; a null permission gives a read-only surface.
                _surface = new PrintCenterWpfSurface(permission != null && permission.CanEdit, OpenSettingsSection, false);
                _surface.CloseRequested += OnSurfaceCloseRequested;
                _surface.InitializeSurface();

                _wpfHost = new ElementHost
                {
                    Dock = DockStyle.Fill,
                    Child = _surface
                };

                Controls.Add(_wpfHost);
            }
            catch (Exception ex)
            {
                // The failure is logged and the form stays open with no hosted content.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Printing, "frm_system_print_open_failed",
                    PermissionKeys.SystemPrintAppearanceSettings, null, I18n.FrmSystemPrintOpenFailed,
                    severity: MelroliaErrorSeverity.Error);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The base call runs first, so a cancellation made there is already in e.Cancel and
            // suppresses the prompt.
            base.OnFormClosing(e);
            try
            {
                // Button2 (No) is the default, so pressing Enter keeps the form open; only an
                // explicit Yes lets it close with changes unsaved.
                if (!e.Cancel &&
                    _surface?.HasUnsavedChanges == true &&
                    MessageBox.Show(this, 
                        I18n.FrmUnsavedChangesPrompt + Environment.NewLine + I18n.FrmSettingSaveBeforeCloseWarning,
                        I18n.FrmSettingTitle,
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Exclamation,
                        MessageBoxDefaultButton.Button2,
                        MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading) != DialogResult.Yes)
                {
                    e.Cancel = true;
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "frm_system_print_closing_failed",
                    PermissionKeys.SystemPrintAppearanceSettings, null, I18n.FrmSystemPrintClosingFailed,
                    severity: MelroliaErrorSeverity.Error);
                // If the check itself throws, the user decides; the default answer again keeps the
                // form open.
                if (MessageBox.Show(this, I18n.FrmSettingCloseFailedKeepOpen + Environment.NewLine + I18n.FrmSettingCloseRecommended,
                    I18n.FrmSettingTitle,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Exclamation,
                    MessageBoxDefaultButton.Button2,
                    MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading) != DialogResult.Yes)
                {
                    e.Cancel = true;
                }
            }
        }

        public void SelectRestaurantTab()
        {
            _surface?.SelectRestaurantTab();
        }

        private void OpenSettingsSection(string key)
        {
            // Restaurant details are shown as a tab of the surface itself, without the
            // view-permission check used for the other keys.
            if (string.Equals(key, PermissionKeys.SystemRestaurantDetailsSettings, StringComparison.OrdinalIgnoreCase))
            {
                _surface?.SelectRestaurantTab();
                return;
            }

            // A key that passes this check but matches none of the cases below opens nothing.
            if (!PermissionUI.EnsureCanView(key, this))
            {
                return;
            }

            // Keys compare case-insensitively; each match opens a modal dialog owned by this form,
            // disposed by the using declaration once it closes.
            if (string.Equals(key, PermissionKeys.InvoiceSettings, StringComparison.OrdinalIgnoreCase))
            {
                using var frm = new FrmSettingInvoice();
                frm.ShowDialog(this);
            }
            else if (string.Equals(key, PermissionKeys.GeneralCompanySettings, StringComparison.OrdinalIgnoreCase))
            {
                using var frm = new FrmComInFo();
                frm.StartPosition = FormStartPosition.CenterParent;
                frm.ShowDialog(this);
            }
            else if (string.Equals(key, PermissionKeys.SystemPosSettings, StringComparison.OrdinalIgnoreCase))
            {
                using var frm = new FrmPosTerminalsWpfHost();
                frm.StartPosition = FormStartPosition.CenterParent;
                frm.ShowDialog(this);
            }
            else if (string.Equals(key, PermissionKeys.SystemSettings, StringComparison.OrdinalIgnoreCase))
            {
                using var frm = new FrmSystemSettingsWpf();
                frm.StartPosition = FormStartPosition.CenterParent;
                frm.ShowDialog(this);
            }
        }

        private void DisposeWpfSurface()
        {
            try
            {
                if (_wpfHost != null)
                {
                    // The child is detached before the host is disposed.
                    _wpfHost.Child = null;
                    _wpfHost.Dispose();
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            finally
            {
                // The fields are cleared even when disposal throws one of the two ignored
                // exception types.
                _wpfHost = null;
                _surface = null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the managed disposal path releases the host and the designer components.
                DisposeWpfSurface();
                components?.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer? components = null;

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            SuspendLayout();
            // 
            // FrmSystemPrintAppearanceSettings
            // 
            AutoScaleDimensions = new SizeF(7F, 14F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1440, 649);
            Margin = new Padding(4, 2, 4, 2);
            MinimumSize = new Size(900, 560);
            Name = "FrmSystemPrintAppearanceSettings";
            RightToLeft = RightToLeft.Yes;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "تنظیمات";
            ResumeLayout(false);
        }

        #endregion

        /// <summary>
        /// Close raises OnFormClosing, so a close asked for by the surface still goes through the
        /// unsaved-changes prompt.
        /// </summary>
        private void OnSurfaceCloseRequested()
        {
            Close();
        }
    }
}
