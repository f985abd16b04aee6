/*
 * An item editing window that hosts an ItemEditorControl WPF surface in an ElementHost. The
 * constructor builds the host; if that fails, it logs and shows an error. It also wires keyboard
 * shortcuts, a close guard based on the surface's change tracker, and cleanup on close. The view
 * permission is checked in OnShown: without it the form warns and closes, otherwise the surface is
 * reset and the requested item loaded. Ctrl+Q toggles a help flyout that is created on first use.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using DevExpress.XtraEditors;
using ItemEditor;
using Localization2;

namespace RalveDor.AppForms.Items
{
    public class FrmItemsAddWpf : XtraForm
    {
        private global::System.Windows.Forms.Integration.ElementHost _host;
        private ItemEditorControl _surface;
        private PermissionRecord _pr;
        /// <summary>
        /// 0 opens the form for a new item, and a positive id is loaded for editing in OnShown.
        /// </summary>
        private readonly int _requestedItemId;
        private FormHelpFlyoutService _helpFlyout;

        private const string PermissionKey = "FrmItemsAdd";

        /// <summary>
        /// Fetches the permission record on first access and caches it in _pr.
        /// </summary>
        private PermissionRecord PR => _pr ?? (_pr = PermissionService.For(UiStrings.ItemsFormName()));

        public FrmItemsAddWpf(int itemId = 0)
        {
            _requestedItemId = itemId;
            Name = UiStrings.ItemsFormName();
            Text = "الاصناف";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new System.Drawing.Size(1280, 760);
            WindowState = FormWindowState.Normal;
            MelroliaAppIcon.Apply(this);
            // If building the surface fails, _surface can stay null, and the later shortcut and
            // close-guard code checks for that.
            try
            {
                _surface = new ItemEditorControl();
                // A close request from the surface goes through Close, so the close guard still
                // applies.
                _surface.CloseRequested += (s, e) => Close();
                _host = new System.Windows.Forms.Integration.ElementHost
                {
                    Dock = DockStyle.Fill,
                    Child = _surface
                };
                Controls.Add(_host);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "FrmItemsAddWpf.Init", UiStrings.ItemsFormName(), null, "ط­ط¯ط« ط®ط·ط£ ط£ط«ظ†ط§ط،طŒ ظٹط±ط¬ظ‰ ط¥ط¹ط§ط¯ط© ط§ظ„ظ…ط­ط§ظˆظ„ط©", null, null, null, MelroliaErrorSeverity.Error);
                ClsMain.Instance.ShowErrorAlert("ط­ط¯ط« ط®ط·ط£ ط£ط«ظ†ط§ط،طŒ ظٹط±ط¬ظ‰ ط¥ط¹ط§ط¯ط© ط§ظ„ظ…ط­ط§ظˆظ„ط©");
            }
            // KeyPreview lets the form's KeyDown handler see keys before the focused control.
            KeyPreview = true;
            KeyDown += FrmItemsAddWpf_KeyDown;
            
            // The guard is wired only when a surface exists, because CanClose dereferences
            // _surface without a null check.
            if (_surface != null)
                FormKit.WireCloseGuard(this, _surface.Tracker, CanClose);
            FormClosed += FrmItemsAddWpf_FormClosed;
        }

        private void ShowContextualHelp()
        {
            try
            {
                // The flyout is created once and reused, and Toggle shows or hides it on each
                // Ctrl+Q.
                if (_helpFlyout == null)
                    _helpFlyout = new FormHelpFlyoutService(this);
                _helpFlyout.Toggle(new HelpFlyoutContent
                {
                    Title = UiStrings.ItemsHelpTitle(),
                    Intro = "ط§ط³طھط®ط¯ظ… ظ‡ط°ظ‡ ط§ظ„ط´ط§ط´ط© ظ„طھط¹ط±ظٹظپ طµظ†ظپ ط¬ط¯ظٹط¯ ظˆط±ط¨ط·ظ‡ ط¨ط§ظ„ظ…ط­ط¯ط¯ط§طھ ط§ظ„ظپظ†ظٹط© ظ‚ط¨ظ„ طµط±ظپه ط£ظˆ طھظˆط±ظٹط¯ظ‡.",
                    Topics = new List<HelpTopicItem>
                    {
                        new HelpTopicItem(UiStrings.ItemsHelpTopic1Title(),
                            "ط§ط®طھط± ظ…ط¬ظ…ظˆط¹ط© ط§ظ„طµظ†ظپ، ط«ظ… ط£ط¯ط®ظ„ ظƒظˆط¯ ط§ظ„طµظ†ظپ ظˆط§ظ„ط§ط³ظ… طھظڈط¨ط­ط« ط£ظ„ظٹظ‹ط§ ظ„ظ…ظ†ط¹ ط§ظ„طھظƒط±ط§ط± ظ‚ط¨ظ„ ط§ظ„ط­ظپط¸."),
                        new HelpTopicItem(UiStrings.ItemsHelpTopic2Title(),
                            "ظٹط®طµطµ 10 ظ‚ظٹظ… ظ…ظ† ط±ظپظˆظپ ظˆط£ط¹ظ…ط¯ط© ط§ظ„ظ…ط³طھظˆط¯ط¹ط§طھ ظ„طھط­ط¯ظٹط¯ ط§ظ„ظ…ظˆط§ظ‚ط¹ ط§ظ„ط§ط¹طھظٹط§ط¯ظٹط© ظپظٹ ط§ظ„ط¥ط¯ط®ط§ظ„ ظˆط§ظ„طµط±ظپ."),
                        new HelpTopicItem(UiStrings.ItemsHelpTopic3Title(),
                            "ظٹظڈظپط¹ظ„ ط§ظ„طµظ†ظپ ظ„طھطھظˆظپط± ط¹ظ†ط¯ ط¨ظ†ط§ط، ط§ظ„ط¥ط´ط¹ط§ط±طŒ ظٹظڈظ„ط؛ظ‰ طھظپط¹ظٹظ„ظ‡ ظ…ط¤ظ‚طھظ‹ط§ ظ„ط¥ظٹظ‚ط§ظپ ط§ظ„طھط¹ط§ظ…ظ„ ظ…ط¹ظ‡ ط¯ظˆظ† ط­ط°ظپ ط­ط±ظƒظڈط§طھظ‡."),
                        new HelpTopicItem(UiStrings.ItemsHelpTopic4Title(),
                            "ظٹظڈط­ظپط¸ ط§ظ„طµظ†ظپ ظƒط±ظ‚ظ… ظ‚ط§ط¦ظ…ط© ظ…ظˆط­ط¯ ظˆظٹظڈط³طھط®ط¯ظ… ظ…ط¹ ظƒظ„ ظپظˆط§طھظٹط± ط§ظ„طھظˆط±ظٹط¯ ظˆط§ظ„طµط±ظپ."),
                        new HelpTopicItem(UiStrings.ItemsHelpTopic5Title(),
                            "ط§ظ„ظ…ظ‚ط§ظٹظٹط³ ظ‡ظٹ ظˆط­ط¯ط§طھ ط§ظ„ظ‚ظٹط§ط³ ط§ظ„طھط´ط؛ظٹظ„ظٹط© ظ„ظ„طµظ†ظپ طŒظ…ط«ظ„: ظƒط±طھظˆظ†طŒ ظƒظٹط³طŒ ظ„طھط±طŒ ظƒظٹظ„ظˆطŒ ط­ط¨ظ‘ط© $..طھظڈط­ط¯ط¯ ظ…ظ† ظ‚ط¨ظ„ ط§ظ„ظ…ط®ط²ظ† ظ„طھط­ط¯ظٹط¯ ظ…ظˆط§ط²ظ†طھظ‡ط› ظ…ط«ط§ظ„ سكر سعر الطن 200 دولار"),
                    }
                });
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "FrmItemsAddWpf.Help", UiStrings.ItemsFormName(), null, null, null, null, null, MelroliaErrorSeverity.Warning);
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                // Permissions are re-read each time the form is shown, which replaces any cached
                // record PR would return.
                _pr = PermissionService.For(UiStrings.ItemsFormName());
                if (PR == null || !PR.CanView)
                {
                    MelroliaDialogs.Warn(this, UiStrings.WarningCaption(), "ط§ظ„ظ…ط¹ط°ط±ط©: ظ„ط§ طھظ…طھظ„ظƒ طµظ„ط§ط­ظٹط© ط¹ط±ط¶ ط§ظ„ظ…ظˆط§ط¯ ظˆط§ظ„طµظ†ظپ ط› ظٹط±ط¬ظ‰ ط§ظ„طھظˆط¬ظ‡ ط§ظ„ظ‰ ظ…ط³طھظˆظ„ ط§ظ„ط¨ط±ظ†ط§ظ…ط¬", null);
                    Close();
                    return;
                }
                // Editability is applied before the reset, and the requested item is loaded only
                // after ResetAll.
                _surface?.UpdateEditability();
                _surface?.ResetAll();
                if (_requestedItemId > 0)
                    _surface?.LoadItemForEditing(_requestedItemId);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "FrmItemsAddWpf.Shown", UiStrings.ItemsFormName(), null, UiStrings.ItemsLoadFailedMessage(), null, null, null, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// The shortcuts are F3 or Ctrl+S to save, F2 for a new item, Esc to close and Ctrl+Q for
        /// help. Each needs exactly those modifiers, so Ctrl+Shift+S does nothing. A handled key is
        /// suppressed so it goes no further.
        /// </summary>
        private void FrmItemsAddWpf_KeyDown(object sender, KeyEventArgs e)
        {
            if (_surface == null)
                return;
            if ((e.KeyCode == Keys.F3 && !e.Control && !e.Alt && !e.Shift)
                || (e.KeyCode == Keys.S && e.Control && !e.Alt && !e.Shift))
            {
                _surface.Save();
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode == Keys.F2 && !e.Control && !e.Alt && !e.Shift)
            {
                _surface.StartNewItem();
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode == Keys.Escape && !e.Control && !e.Alt && !e.Shift)
            {
                // Closing goes through the close guard, so unsaved changes can stop it.
                Close();
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode == Keys.Q && e.Control && !e.Alt && !e.Shift)
            {
                ShowContextualHelp();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        /// <summary>
        /// Returns true only when the surface reports no unsaved changes, and the close guard uses
        /// it to decide whether closing may go ahead.
        /// </summary>
        private bool CanClose()
        {
            return _surface.HasNoUnsavedChanges();
        }

        /// <summary>
        /// Disposes the help flyout and the host and nulls both, and the surface is detached from
        /// the host before the host is disposed.
        /// </summary>
        private void FrmItemsAddWpf_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (_helpFlyout != null)
            {
                _helpFlyout.Dispose();
                _helpFlyout = null;
            }
            if (_host != null)
            {
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }
    }
}
