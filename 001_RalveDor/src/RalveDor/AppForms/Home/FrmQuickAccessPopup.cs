/*
 * Shows a borderless popup of quick-action tiles and lets the user run, page through or customize
 * them. At most five of the user's chosen keys are shown at a time. The constructor filters the
 * supplied actions by permission through NormalizeActions, keeps the chosen key list, and builds
 * the first window with RefreshTiles. The paging buttons and the customize dialog change
 * _currentKeys or _currentIndex and then call RefreshTiles again. Clicking a tile raises
 * QuickActionRequested with its key and closes the popup, and a customized list is saved to
 * application settings as a prefixed, comma-separated string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RalveDor.Localization;

namespace RalveDor.AppForms.Home
{
    public class FrmQuickAccessPopup : DevExpress.XtraEditors.XtraForm
    {
        private IContainer components;
        private DevExpress.XtraEditors.TileControl tileControlQuick;
        private DevExpress.XtraEditors.SimpleButton btnCustomize;
        private DevExpress.XtraEditors.SimpleButton btnPrev;
        private DevExpress.XtraEditors.SimpleButton btnNext;
        private DevExpress.XtraEditors.TileGroup tileGroupQuick;
        private Panel panelBottom;

        /// <summary>
        /// Actions the current user may use; any chosen key with no match here is never shown as a
        /// tile.
        /// </summary>
        private List<FrmHomeTab.QuickActionDef> _allActions;
        private List<string> _currentKeys;
        /// <summary>
        /// Index of the first key in the visible window; Prev and Next move it by one key, not by a
        /// whole page.
        /// </summary>
        private int _currentIndex = 0;
        private const int PAGE_SIZE = 5;
        private const string QUICK_ACTIONS_CUSTOM_PREFIX = "custom:";

        public event Action<string> QuickActionRequested;

        public FrmQuickAccessPopup(List<FrmHomeTab.QuickActionDef> allActions, List<string> currentKeys)
        {
            // Must run before RefreshTiles, which uses tileGroupQuick and the paging buttons
            // created here.
            InitializeComponent();
            _allActions = NormalizeActions(allActions);
            _currentKeys = currentKeys ?? new List<string>();
            RefreshTiles();
        }

        /// <summary>
        /// Keeps non-null actions that need no permission or whose permission the user holds. If a
        /// permission check throws, the error is logged and shown, and only actions without a
        /// permission key are returned, so the popup still opens with that unrestricted subset.
        /// </summary>
        internal static List<FrmHomeTab.QuickActionDef> NormalizeActions(List<FrmHomeTab.QuickActionDef> source)
        {
            List<FrmHomeTab.QuickActionDef> normalizedActions = source ?? new List<FrmHomeTab.QuickActionDef>();

            try
            {
                return normalizedActions.Where(action => action != null
                    && (string.IsNullOrWhiteSpace(action.PermissionKey) || RalveDor.Permission.PermissionUI.CheckUserPermission(action.PermissionKey))).ToList();
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Security,
                    RalveDor.Localization.DaqiqCodeLabels.Label("ErrorAccessRightsCheckFailed"), DaqiqCodeLabels.Label("ControlNameFrmQuickAccessPopup"), null,
                    DaqiqCodeLabels.Label("FunctionNameRefreshTiles"), null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                RalveDor.Classes.ClsMain.Instance.ShowErrorAlert(
                    RalveDor.Localization.DaqiqCodeLabels.Label("MsgFilterQuickActionsFailed") + RalveDor.Localization.DaqiqCodeLabels.Label("MsgModifyingQuickAccessContent"));
                return normalizedActions.Where(action => action != null && string.IsNullOrWhiteSpace(action.PermissionKey)).ToList();
            }
        }

        private void RefreshTiles()
        {
            tileGroupQuick.Items.Clear();

            // For example, with 7 keys and _currentIndex 2, Skip and Take give keys 2 to 6; Prev
            // is enabled because 2 > 0, and Next is disabled because 2 + 5 is not below 7.
            var pageKeys = _currentKeys.Skip(_currentIndex).Take(PAGE_SIZE).ToList();
            foreach (var key in pageKeys)
            {
                var action = _allActions.FirstOrDefault(item => item.Key == key);
                // Keys with no matching permitted action are skipped, so a window can hold fewer
                // than five tiles.
                if (action != null)
                {
                    // The key is stored in Tag so the click handler can read it back.
                    var tileItem = new DevExpress.XtraEditors.TileItem { Tag = action.Key, ItemSize = DevExpress.XtraEditors.TileItemSize.Medium };
                    Color bg = GetButtonColor(action.Key);
                    tileItem.AppearanceItem.Normal.BackColor = bg;
                    tileItem.AppearanceItem.Normal.BorderColor = Color.Transparent;
                    tileItem.AppearanceItem.Normal.Options.UseBackColor = true;
                    // Hover colour is a lightened form of the base colour.
                    tileItem.AppearanceItem.Hovered.BackColor = ControlPaint.Light(bg);
                    tileItem.AppearanceItem.Hovered.Options.UseBackColor = true;

                    // ShortCaption is preferred unless it is blank.
                    string displayName = string.IsNullOrWhiteSpace(action.ShortCaption) ? action.Caption : action.ShortCaption;
                    var tileElement = new DevExpress.XtraEditors.TileItemElement { Text = displayName, TextAlignment = DevExpress.XtraEditors.TileItemContentAlignment.BottomCenter };
                    tileElement.Appearance.Normal.Font = new Font("Segoe UI", 11, FontStyle.Bold);
                    tileElement.Appearance.Normal.ForeColor = Color.White;
                    tileElement.Appearance.Normal.Options.UseFont = true;
                    tileElement.Appearance.Normal.Options.UseForeColor = true;
                    if (action.Icon != null)
                    {
                        tileElement.ImageOptions.SvgImage = action.Icon;
                        tileElement.ImageOptions.SvgImageSize = new Size(32, 32);
                        tileElement.ImageAlignment = DevExpress.XtraEditors.TileItemContentAlignment.TopCenter;
                    }
                    tileItem.Elements.Add(tileElement);
                    tileGroupQuick.Items.Add(tileItem);
                }
            }
            btnPrev.Enabled = _currentIndex > 0;
            btnNext.Enabled = (_currentIndex + PAGE_SIZE) < _currentKeys.Count;
        }

        private Color GetButtonColor(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return Color.FromArgb(82, 113, 255);
            }

            if (key == DaqiqCodeLabels.Label("QuickActionOpenRequest")
                || key == DaqiqCodeLabels.Label("QuickActionNewRequest")
                || key == DaqiqCodeLabels.Label("QuickActionOpenClaim")
                || key == DaqiqCodeLabels.Label("QuickActionNewClaim")
                || key == DaqiqCodeLabels.Label("QuickActionOpenRefund")
                || key == DaqiqCodeLabels.Label("QuickActionNewRefund")
                || key == DaqiqCodeLabels.Label("QuickActionOpenPayBank")
                || key == DaqiqCodeLabels.Label("QuickActionNewPayBank"))
            {
                return Color.FromArgb(82, 113, 255);
            }

            return Color.FromArgb(82, 113, 255);
        }

        private void tileControlQuick_ItemClick(object sender, DevExpress.XtraEditors.TileItemEventArgs e)
        {
            // Tiles without a usable Tag key are ignored and the popup stays open; otherwise
            // subscribers get the key before the form closes.
            var clickedItem = e.Item as DevExpress.XtraEditors.TileItem;
            string key = clickedItem?.Tag?.ToString();
            if (!string.IsNullOrWhiteSpace(key)) { QuickActionRequested?.Invoke(key); this.Close(); }
        }

        private void btnPrev_Click(object sender, EventArgs e)
        {
            if (_currentIndex > 0) { _currentIndex--; RefreshTiles(); }
        }

        private void btnNext_Click(object sender, EventArgs e)
        {
            // Same bound as the Next button's Enabled state, checked again so the window never
            // slides past the point where its last slot holds the last key.
            if ((_currentIndex + PAGE_SIZE) < _currentKeys.Count) { _currentIndex++; RefreshTiles(); }
        }

        /// <summary>
        /// Blank keys are dropped, and the rest are trimmed and de-duplicated ignoring case,
        /// keeping the first spelling. For example, " a ", "A", "" and "b" give "custom:a,b".
        /// </summary>
        private string SerializeQuickActions(IEnumerable<string> keys)
        {
            List<string> normalizedKeys = (keys ?? Enumerable.Empty<string>())
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .Select(key => key.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            return QUICK_ACTIONS_CUSTOM_PREFIX + string.Join(",", normalizedKeys);
        }

        private void btnCustomize_Click(object sender, EventArgs e)
        {
            using (var picker = new FrmQuickAccessPicker(_allActions, _currentKeys))
            {
                // Only an OK result changes anything; a cancelled picker leaves the keys and the
                // window untouched.
                if (picker.ShowDialog(this) == DialogResult.OK)
                {
                    _currentKeys = picker.SelectedKeys ?? new List<string>();
                    // Reset to the first window, since the old index may lie beyond the end of the
                    // new list.
                    _currentIndex = 0;
                    RefreshTiles();
                    try
                    {
                        // If saving throws, the new keys stay in use for this popup, and the error
                        // is logged and shown.
                        global::App.AppSettings2.Default.QuickActions = SerializeQuickActions(_currentKeys);
                        global::App.AppSettings2.Default.Save();
                    }
                    catch (Exception ex)
                    {
                        RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Ui,
                            RalveDor.Localization.DaqiqCodeLabels.Label("ErrorSavingQuickAccessFailed"), DaqiqCodeLabels.Label("ControlNameFrmQuickAccessPopup"), null,
                            DaqiqCodeLabels.Label("FunctionNameClickQuickActions"), null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                        RalveDor.Classes.ClsMain.Instance.ShowErrorAlert(
                            RalveDor.Localization.DaqiqCodeLabels.Label("MsgSaveQuickAccessFailed") + RalveDor.Localization.DaqiqCodeLabels.Label("MsgModifyingQuickAccessContent"));
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out a borderless right-to-left form: the tile control fills the top and a bottom
        /// panel holds the customize and paging buttons. StartPosition is Manual, so the caller
        /// sets where the popup appears.
        /// </summary>
        private void InitializeComponent()
        {
            this.tileControlQuick = new DevExpress.XtraEditors.TileControl();
            this.tileGroupQuick = new DevExpress.XtraEditors.TileGroup();
            this.btnCustomize = new DevExpress.XtraEditors.SimpleButton();
            this.btnPrev = new DevExpress.XtraEditors.SimpleButton();
            this.btnNext = new DevExpress.XtraEditors.SimpleButton();
            this.panelBottom = new System.Windows.Forms.Panel();
            this.panelBottom.SuspendLayout();
            this.SuspendLayout();

            // 
            // tileControlQuick
            // 
            this.tileControlQuick.AllowDrag = false;
            this.tileControlQuick.AppearanceItem.Normal.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.tileControlQuick.AppearanceItem.Normal.Options.UseFont = true;
            this.tileControlQuick.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tileControlQuick.Groups.Add(this.tileGroupQuick);
            this.tileControlQuick.IndentBetweenGroups = 0;
            this.tileControlQuick.IndentBetweenItems = 10;
            this.tileControlQuick.ItemBorderVisibility = DevExpress.XtraEditors.TileItemBorderVisibility.Never;
            this.tileControlQuick.ItemSize = 110;
            this.tileControlQuick.Location = new System.Drawing.Point(0, 0);
            this.tileControlQuick.Name = DaqiqCodeLabels.Label("ControlNameTileControlQuick");
            this.tileControlQuick.Padding = new System.Windows.Forms.Padding(5);
            this.tileControlQuick.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.tileControlQuick.Size = new System.Drawing.Size(450, 205);
            this.tileControlQuick.TabIndex = 0;
            this.tileControlQuick.ItemClick += new DevExpress.XtraEditors.TileItemClickEventHandler(this.tileControlQuick_ItemClick);
            // 
            // tileGroupQuick
            // 
            this.tileGroupQuick.Name = DaqiqCodeLabels.Label("TileGroupNameGroupQuick");

            // 
            // btnCustomize
            // 
            this.btnCustomize.Appearance.BackColor = System.Drawing.Color.FromArgb(82, 113, 255);
            this.btnCustomize.Appearance.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.btnCustomize.Appearance.ForeColor = System.Drawing.Color.White;
            this.btnCustomize.Appearance.Options.UseBackColor = true;
            this.btnCustomize.Appearance.Options.UseFont = true;
            this.btnCustomize.Appearance.Options.UseForeColor = true;
            this.btnCustomize.ButtonStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            this.btnCustomize.Location = new System.Drawing.Point(10, 7);
            this.btnCustomize.Name = DaqiqCodeLabels.Label("ControlNameBtnCustomize");
            this.btnCustomize.Size = new System.Drawing.Size(40, 30);
            this.btnCustomize.TabIndex = 1;
            this.btnCustomize.Text = "⚙️";
            this.btnCustomize.Click += new System.EventHandler(this.btnCustomize_Click);

            // 
            // btnPrev
            // 
            this.btnPrev.Appearance.BackColor = System.Drawing.Color.FromArgb(82, 113, 255);
            this.btnPrev.Appearance.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.btnPrev.Appearance.ForeColor = System.Drawing.Color.White;
            this.btnPrev.Appearance.Options.UseBackColor = true;
            this.btnPrev.Appearance.Options.UseFont = true;
            this.btnPrev.Appearance.Options.UseForeColor = true;
            this.btnPrev.ButtonStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            this.btnPrev.Location = new System.Drawing.Point(398, 7);
            this.btnPrev.Name = DaqiqCodeLabels.Label("ControlNameBtnPrev");
            this.btnPrev.Size = new System.Drawing.Size(40, 30);
            this.btnPrev.TabIndex = 2;
            this.btnPrev.Text = "\u27f6";
            this.btnPrev.Click += new System.EventHandler(this.btnPrev_Click);

            // 
            // btnNext
            // 
            this.btnNext.Appearance.BackColor = System.Drawing.Color.FromArgb(82, 113, 255);
            this.btnNext.Appearance.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.btnNext.Appearance.ForeColor = System.Drawing.Color.White;
            this.btnNext.Appearance.Options.UseBackColor = true;
            this.btnNext.Appearance.Options.UseFont = true;
            this.btnNext.Appearance.Options.UseForeColor = true;
            this.btnNext.ButtonStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            this.btnNext.Location = new System.Drawing.Point(352, 7);
            this.btnNext.Name = DaqiqCodeLabels.Label("ControlNameBtnNext");
            this.btnNext.Size = new System.Drawing.Size(40, 30);
            this.btnNext.TabIndex = 3;
            this.btnNext.Text = "\u27f5";
            this.btnNext.Click += new System.EventHandler(this.btnNext_Click);

            // 
            // panelBottom
            // 
            this.panelBottom.Controls.Add(this.btnNext);
            this.panelBottom.Controls.Add(this.btnPrev);
            this.panelBottom.Controls.Add(this.btnCustomize);
            this.panelBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelBottom.Location = new System.Drawing.Point(0, 205);
            this.panelBottom.Name = DaqiqCodeLabels.Label("ControlNamePanelBottom");
            this.panelBottom.Size = new System.Drawing.Size(450, 45);
            this.panelBottom.TabIndex = 4;

            // 
            // FrmQuickAccessPopup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(450, 250);
            this.Controls.Add(this.tileControlQuick);
            this.Controls.Add(this.panelBottom);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = DaqiqCodeLabels.Label("ControlNameFrmQuickAccessPopup");
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = DaqiqCodeLabels.Label("UiQuickAccess");
            this.panelBottom.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
