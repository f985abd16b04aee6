/*
 * Builds a resizable right-to-left DevExpress XtraForm whose whole client area is a WPF
 * CompanyInfoControl, hosted through an ElementHost docked to fill the window. The hosted control
 * talks back to the form in two ways: its CloseRequested event closes the form, and its Tracker is
 * passed with the form to FormKit.WireCloseGuard. When the form closes, OnFormClosedCleanup
 * detaches the control from the host and disposes the host. A static CompanyInfoSaved event is
 * raised through RaiseCompanyInfoSaved, which catches any exception a handler throws and logs it.
 * SetupUi and its field set describe a DevExpress layout of header, company fields, logo card,
 * buttons and two background workers.
 */
using RalveDor;
using RalveDor.Models;
using DevExpress.XtraEditors;
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Button = System.Windows.Controls.Button;
using Cursors = System.Windows.Input.Cursors;
using DialogResult = System.Windows.Forms.DialogResult;
using Form = System.Windows.Forms.Form;
using MessageBox = DevExpress.XtraEditors.XtraMessageBox;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using FormClosedEventArgs = System.Windows.Forms.FormClosedEventArgs;

namespace RalveDor
{
    /// <summary>
    /// A WinForms shell around a WPF surface: the form supplies the window, caption, size limits,
    /// right-to-left setting and close path. The hosted control supplies everything the user sees
    /// and clicks.
    /// </summary>
    public class FrmComInFo : DevExpress.XtraEditors.XtraForm
    {
        #region Embedded WPF hosting — MelroliaDesign premium shell

        /// <summary>
        /// The bridge control that owns the WPF surface inside the WinForms control tree. It is
        /// nulled after cleanup, so OnFormClosedCleanup can run more than once without touching a
        /// disposed host.
        /// </summary>
        private ElementHost _host;
        /// <summary>
        /// global:: makes the compiler resolve App from the root namespace rather than relative to
        /// RalveDor. The control is kept in a field after construction so its Tracker can be handed
        /// to the close guard.
        /// </summary>
        private global::App.CompanyInfoControl _surface;

        /// <summary>
        /// Order matters here: window properties first, then the WPF control, then the host that
        /// wraps it, then the close guard that reads _surface.Tracker, and finally the FormClosed
        /// cleanup.
        /// </summary>
        public FrmComInFo()
        {
            // Native Form — chrome + interaction
            // This native form creates a window only. SetupUi() remains intentionally
            // inactive so that no legacy DevExpress child controls are added — the WPF
            // surface hosted below is the only visible UI.
            this.Text = Localization2.UiStrings.Iw();
            // The caption and Name come from the same UiStrings accessors that SetupUi assigns to
            // this.Text and this.Name, so both paths give the form the same identifiers.
            Name = Localization2.UiStrings.It();
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            // MinimumSize limits the outer window, border and title bar included, while ClientSize
            // below sets the inner area. So the 1120x720 client area starts well above the 900x600
            // floor the user can shrink to.
            MinimumSize = new System.Drawing.Size(900, 600);
            // RightToLeftLayout only mirrors the form when RightToLeft is Yes. Both settings are
            // needed to flip the title-bar buttons and the layout origin.
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            // A DevExpress skin ignores Appearance.BackColor unless UseBackColor is true. The
            // plain BackColor is also set so that WinForms painting outside the skin uses the same
            // white.
            Appearance.BackColor = System.Drawing.Color.White;
            Appearance.Options.UseBackColor = true;
            BackColor = System.Drawing.Color.White;
            // ClientSize is set after the size limits. The host fills exactly this 1120x720 area
            // until the user resizes the window.
            ClientSize = new System.Drawing.Size(1120, 720);
MelroliaAppIcon.Apply(this);

            // WPF content — composite premium design
            _surface = new global::App.CompanyInfoControl(this, false);
            // The lambda captures this form, so a request from the WPF control goes through
            // Close(). The request therefore runs every FormClosing and FormClosed handler, as a
            // click on the title-bar close button would.
            _surface.CloseRequested += () => Close();

            // ElementHost — the only bridge WPF <-> WinForms
            _host = new ElementHost
            {
                Dock = DockStyle.Fill,
                Child = _surface,
            };
            // The host is the only control added to Controls here, and with DockStyle.Fill it
            // takes the whole client area and follows every resize.
            Controls.Add(_host);

            // This call needs _surface to exist already, because it reads _surface.Tracker. The
            // third argument is passed as null.
            RalveDor.AppForms.WpfNative.FormKit.WireCloseGuard(this, _surface.Tracker, null);

            // Release the hosted WPF surface when the form closes
            FormClosed += OnFormClosedCleanup;
        }

        // Clear any wait cursor left over while the WPF surface was loading
        protected override void OnShown(EventArgs e)
        {
            // The base call runs first, so any Shown subscribers run before the cursors are reset.
            base.OnShown(e);
            // UseWaitCursor is the WinForms wait cursor and applies to this form and its child
            // controls.
            UseWaitCursor = false;
            // Mouse.OverrideCursor is the WPF application-wide override. While it is set, it wins
            // over every element's own Cursor, so the WPF content inside the host would keep
            // showing it even after the WinForms cursor is reset.
            System.Windows.Input.Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Runs once FormClosed fires, after any FormClosing handler has let the close go ahead.
        /// The null check makes a second run a no-op.
        /// </summary>
        private void OnFormClosedCleanup(object sender, FormClosedEventArgs e)
        {
            if (_host != null)
            {
                // The WPF control is unhooked from the host before the host is disposed, so the
                // host is torn down without a live child. _surface still refers to the control
                // afterwards.
                _host.Child = null;
                _host.Dispose();
                // Clearing the field is what makes a second run skip the whole block.
                _host = null;
            }
        }

        #endregion

        /// <summary>
        /// The event is static, so it is shared by all instances of this form: a handler added once
        /// stays attached until removed with -=, however many forms open or close.
        /// </summary>
        public static event Action CompanyInfoSaved;

        /// <summary>
        /// Internal, so any code in the same assembly can raise the event without holding a form
        /// instance. Handler failures are turned into a log entry here instead of being passed to
        /// the caller.
        /// </summary>
        internal static void RaiseCompanyInfoSaved()
        {
            try
            {
                // With no subscribers the event field is null and ?. skips the call. With several,
                // they run in the order added, and if one throws, the handlers after it in the
                // list do not run before control moves to the catch.
                CompanyInfoSaved?.Invoke();
            }
            catch (Exception ex)
            {
                // The exception is logged under the Ui category with Error severity, and is not
                // rethrown. The It() accessor passed here is the same one used for the form's
                // Name, so the entry can be matched to this form.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Ui,
                    Localization2.UiStrings.JW(),
                    Localization2.UiStrings.It(),
                    null,
                    Localization2.UiStrings.Jw(),
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Attached to BgwSave.DoWork inside SetupUi. A BackgroundWorker runs DoWork on a
        /// thread-pool thread, so anything placed here must not touch controls directly and should
        /// pass its output through e.Result.
        /// </summary>
        private void BgwSave_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
        }

        /// <summary>
        /// Attached to BgwSave.RunWorkerCompleted inside SetupUi. It runs on the thread that called
        /// RunWorkerAsync when that thread has a synchronization context, such as the UI thread,
        /// and e.Error carries any exception thrown in DoWork.
        /// </summary>
        private void BgwSave_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
        }

        /// <summary>
        /// Attached to BgwLoad.DoWork inside SetupUi. Like the save handler, it runs off the UI
        /// thread.
        /// </summary>
        private void BgwLoad_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
        }

        /// <summary>
        /// Attached to BgwLoad.RunWorkerCompleted inside SetupUi. Results from BgwLoad_DoWork
        /// arrive here through e.Result, or as e.Error if DoWork threw.
        /// </summary>
        private void BgwLoad_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
        }

        /// <summary>
        /// Only the components container is released here. base.Dispose then disposes whatever
        /// child controls are still in Controls, and the ElementHost is normally released earlier
        /// by OnFormClosedCleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components can be null, so the check guards the call. Managed objects are released
            // only when disposing is true, not when called from a finalizer.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            // The base call must still run in both cases, so the form's handle and child controls
            // are released.
            base.Dispose(disposing);
        }

        #region Full original designer code preserved

        /// <summary>
        /// The container Dispose(bool) releases when it is not null.
        /// </summary>
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// The fields below are the controls SetupUi creates and wires. None is assigned anywhere
        /// else in this class.
        /// </summary>
        private DevExpress.XtraEditors.PanelControl pnlHeader;
        private DevExpress.XtraEditors.LabelControl lblSub;
        private DevExpress.XtraEditors.LabelControl lblTitle;
        private DevExpress.XtraEditors.PanelControl pnlBody;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        /// <summary>
        /// The company text editors. Each is placed in a layout row by one of the layoutControlItem
        /// fields through its Control property.
        /// </summary>
        private DevExpress.XtraEditors.TextEdit TxtComName;
        private DevExpress.XtraEditors.TextEdit TxtComPhone;
        private DevExpress.XtraEditors.TextEdit TxtComAddress;
        private DevExpress.XtraEditors.TextEdit TxtComEmail;
        private DevExpress.XtraEditors.TextEdit TxtCurrName;
        /// <summary>
        /// A grid-style dropdown whose popup is viewBaseCurrency.
        /// </summary>
        private DevExpress.XtraEditors.GridLookUpEdit LkpBaseCurrency;
        private DevExpress.XtraGrid.Views.Grid.GridView viewBaseCurrency;
        private DevExpress.XtraEditors.CheckEdit ChkAllowMultiCurrency;
        private DevExpress.XtraEditors.MemoEdit TxtComActivity;
        private DevExpress.XtraEditors.PanelControl pnlLogoCard;
        private DevExpress.XtraEditors.LabelControl lblLogoHint;
        private DevExpress.XtraEditors.SimpleButton BtnClearLogo;
        private DevExpress.XtraEditors.SimpleButton BtnBrowseLogo;
        private DevExpress.XtraEditors.PictureEdit PicLogo;
        private DevExpress.XtraEditors.SimpleButton BtnSave;
        private DevExpress.XtraEditors.SimpleButton BtnCancel;
        /// <summary>
        /// Root is the top group of layoutControl1. It contains layoutControlGroup1 and the two
        /// empty-space items.
        /// </summary>
        private DevExpress.XtraLayout.LayoutControlGroup Root;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem2;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem3;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem4;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem5;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemBaseCurrency;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemAllowMultiCurrency;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem7;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem8;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem9;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem10;
        private DevExpress.XtraEditors.PanelControl pnlFooterHint;
        private DevExpress.XtraEditors.LabelControl lblFooterHint;
        /// <summary>
        /// Two workers whose DoWork and RunWorkerCompleted events are bound to the handler pairs
        /// above inside SetupUi.
        /// </summary>
        private System.ComponentModel.BackgroundWorker BgwSave;
        private System.ComponentModel.BackgroundWorker BgwLoad;
        private DevExpress.XtraLayout.EmptySpaceItem emptySpaceItem2;
        private DevExpress.XtraLayout.EmptySpaceItem emptySpaceItem1;

        /// <summary>
        /// Builds the DevExpress layout: a header panel on top with title and subtitle, and a body
        /// panel holding layoutControl1 and a footer hint. layoutControl1 places the company
        /// fields, the base-currency lookup, a multi-currency check box, the activity memo, a logo
        /// card and Save/Cancel buttons. Every control is created first, then every initializable
        /// part gets BeginInit and SuspendLayout, then properties are set, then the same parts get
        /// EndInit and ResumeLayout in matching order.
        /// </summary>
        private void SetupUi()
        {
            this.pnlHeader = new DevExpress.XtraEditors.PanelControl();
            this.lblSub = new DevExpress.XtraEditors.LabelControl();
            this.lblTitle = new DevExpress.XtraEditors.LabelControl();
            this.pnlBody = new DevExpress.XtraEditors.PanelControl();
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.TxtComName = new DevExpress.XtraEditors.TextEdit();
            this.TxtComPhone = new DevExpress.XtraEditors.TextEdit();
            this.TxtComAddress = new DevExpress.XtraEditors.TextEdit();
            this.TxtComEmail = new DevExpress.XtraEditors.TextEdit();
            this.TxtCurrName = new DevExpress.XtraEditors.TextEdit();
            this.LkpBaseCurrency = new DevExpress.XtraEditors.GridLookUpEdit();
            this.viewBaseCurrency = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.ChkAllowMultiCurrency = new DevExpress.XtraEditors.CheckEdit();
            this.TxtComActivity = new DevExpress.XtraEditors.MemoEdit();
            this.pnlLogoCard = new DevExpress.XtraEditors.PanelControl();
            this.lblLogoHint = new DevExpress.XtraEditors.LabelControl();
            this.BtnClearLogo = new DevExpress.XtraEditors.SimpleButton();
            this.BtnBrowseLogo = new DevExpress.XtraEditors.SimpleButton();
            this.PicLogo = new DevExpress.XtraEditors.PictureEdit();
            this.BtnSave = new DevExpress.XtraEditors.SimpleButton();
            this.BtnCancel = new DevExpress.XtraEditors.SimpleButton();
            this.Root = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem2 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem3 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem4 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem5 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemBaseCurrency = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemAllowMultiCurrency = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem7 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem8 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem9 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem10 = new DevExpress.XtraLayout.LayoutControlItem();
            this.emptySpaceItem2 = new DevExpress.XtraLayout.EmptySpaceItem();
            this.emptySpaceItem1 = new DevExpress.XtraLayout.EmptySpaceItem();
            this.pnlFooterHint = new DevExpress.XtraEditors.PanelControl();
            this.lblFooterHint = new DevExpress.XtraEditors.LabelControl();
            this.BgwSave = new System.ComponentModel.BackgroundWorker();
            this.BgwLoad = new System.ComponentModel.BackgroundWorker();

            ((System.ComponentModel.ISupportInitialize)(this.pnlHeader)).BeginInit();
            // BeginInit on each ISupportInitialize part delays property processing until the
            // matching EndInit near the end. SuspendLayout on each container stops layout passes
            // while dozens of sizes and locations change, and each has a matching
            // ResumeLayout(false) below.
            this.pnlHeader.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pnlBody)).BeginInit();
            this.pnlBody.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.TxtComName.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtComPhone.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtComAddress.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtComEmail.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtCurrName.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpBaseCurrency.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewBaseCurrency)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ChkAllowMultiCurrency.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtComActivity.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pnlLogoCard)).BeginInit();
            this.pnlLogoCard.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.PicLogo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem5)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemBaseCurrency)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemAllowMultiCurrency)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem7)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem8)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem9)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem10)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.emptySpaceItem2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.emptySpaceItem1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pnlFooterHint)).BeginInit();
            this.pnlFooterHint.SuspendLayout();
            // The form is suspended last and resumed last, at the final ResumeLayout(false), so no
            // child layout reaches the form before every child is configured.
            this.SuspendLayout();

            this.pnlHeader.Appearance.BackColor = System.Drawing.Color.FromArgb(248, 250, 252);
            this.pnlHeader.Appearance.Options.UseBackColor = true;
            this.pnlHeader.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            // Docking is applied from the last-added control backwards, so lblTitle, added second,
            // takes the top 31 pixels first. lblSub then fills the rest: it sits at y 31 with
            // height 37, and 31 + 37 = 68, the header height.
            this.pnlHeader.Controls.Add(this.lblSub);
            this.pnlHeader.Controls.Add(this.lblTitle);
            // The form adds pnlBody before pnlHeader, so the header is docked first on top. The
            // body then fills the remaining 620 - 68 = 552 pixels, matching its Location of y 68
            // and its height of 552.
            this.pnlHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlHeader.Location = new System.Drawing.Point(0, 0);
            this.pnlHeader.Name = Localization2.UiStrings.JX();
            this.pnlHeader.Size = new System.Drawing.Size(1046, 68);
            this.pnlHeader.TabIndex = 0;

            // The subtitle uses a 9.25-point font from the shared default family, smaller and grey
            // next to the 13-point bold title, and is vertically centered in its 37-pixel band.
            this.lblSub.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9.25F);
            this.lblSub.Appearance.ForeColor = System.Drawing.Color.FromArgb(107, 114, 128);
            this.lblSub.Appearance.Options.UseFont = true;
            this.lblSub.Appearance.Options.UseForeColor = true;
            this.lblSub.Appearance.Options.UseTextOptions = true;
            this.lblSub.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            this.lblSub.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            // With AutoSizeMode None the label does not size itself to its text, so its Dock
            // setting decides its bounds.
            this.lblSub.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblSub.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblSub.Location = new System.Drawing.Point(0, 31);
            this.lblSub.Name = Localization2.UiStrings.Jx();
            // The 18-pixel side padding matches the title's, so the two lines start at the same
            // edge. The bottom 7 mirrors the title's top 7.
            this.lblSub.Padding = new System.Windows.Forms.Padding(18, 0, 18, 7);
            this.lblSub.Size = new System.Drawing.Size(1046, 37);
            this.lblSub.TabIndex = 1;
            this.lblSub.Text = Localization2.UiStrings.IX();

            this.lblTitle.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 13F, System.Drawing.FontStyle.Bold);
            this.lblTitle.Appearance.ForeColor = System.Drawing.Color.FromArgb(31, 41, 55);
            this.lblTitle.Appearance.Options.UseFont = true;
            this.lblTitle.Appearance.Options.UseForeColor = true;
            this.lblTitle.Appearance.Options.UseTextOptions = true;
            this.lblTitle.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            this.lblTitle.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblTitle.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblTitle.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTitle.Location = new System.Drawing.Point(0, 0);
            this.lblTitle.Name = Localization2.UiStrings.JY();
            this.lblTitle.Padding = new System.Windows.Forms.Padding(18, 7, 18, 0);
            this.lblTitle.Size = new System.Drawing.Size(1046, 31);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Text = Localization2.UiStrings.Iw();

            this.pnlBody.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            // The footer panel is added after layoutControl1, so its Bottom dock is applied first.
            // Body height 552 less padding 3 top and 3 bottom gives 546, and 546 - 32 footer gives
            // 514, layoutControl1's height. Its width is 1046 - 6 = 1040.
            this.pnlBody.Controls.Add(this.layoutControl1);
            this.pnlBody.Controls.Add(this.pnlFooterHint);
            this.pnlBody.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlBody.Location = new System.Drawing.Point(0, 68);
            this.pnlBody.Name = Localization2.UiStrings.Jy();
            this.pnlBody.Padding = new System.Windows.Forms.Padding(3);
            this.pnlBody.Size = new System.Drawing.Size(1046, 552);
            this.pnlBody.TabIndex = 1;

            // Each editor is first added as a child control here, and one layout item later claims
            // it through its Control property. Only then does the layout control position and size
            // it.
            this.layoutControl1.Controls.Add(this.TxtComName);
            this.layoutControl1.Controls.Add(this.TxtComPhone);
            this.layoutControl1.Controls.Add(this.TxtComAddress);
            this.layoutControl1.Controls.Add(this.TxtComEmail);
            this.layoutControl1.Controls.Add(this.TxtCurrName);
            this.layoutControl1.Controls.Add(this.LkpBaseCurrency);
            this.layoutControl1.Controls.Add(this.ChkAllowMultiCurrency);
            this.layoutControl1.Controls.Add(this.TxtComActivity);
            this.layoutControl1.Controls.Add(this.pnlLogoCard);
            this.layoutControl1.Controls.Add(this.BtnSave);
            this.layoutControl1.Controls.Add(this.BtnCancel);
            this.layoutControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layoutControl1.Location = new System.Drawing.Point(3, 3);
            this.layoutControl1.Name = Localization2.UiStrings.Hr();
            // The layout control is given right-to-left mirroring to match the form's RightToLeft
            // setting.
            this.layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutControl1.Root = this.Root;
            this.layoutControl1.Size = new System.Drawing.Size(1040, 514);
            this.layoutControl1.TabIndex = 0;
            this.layoutControl1.Text = Localization2.UiStrings.Hr();

            this.TxtComName.Location = new System.Drawing.Point(518, 46);
            this.TxtComName.Name = Localization2.UiStrings.JZ();
            this.TxtComName.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F);
            this.TxtComName.Properties.Appearance.Options.UseFont = true;
            // Each editor's 381x38 size follows from its row: 44 high less 3 + 3 padding gives 38.
            // Its 509-pixel width less 4 + 4 padding gives 501, and the remaining 120 pixels go to
            // the caption.
            this.TxtComName.Size = new System.Drawing.Size(381, 38);
            this.TxtComName.StyleController = this.layoutControl1;
            this.TxtComName.TabIndex = 0;

            // Rows are 44 pixels apart: name at y 46, phone at 90, address at 134, email at 178.
            // The base-currency lookup follows at 222, then the currency-name editor at 266.
            this.TxtComPhone.Location = new System.Drawing.Point(518, 90);
            this.TxtComPhone.Name = Localization2.UiStrings.Jz();
            this.TxtComPhone.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F);
            this.TxtComPhone.Properties.Appearance.Options.UseFont = true;
            this.TxtComPhone.Size = new System.Drawing.Size(381, 38);
            this.TxtComPhone.StyleController = this.layoutControl1;
            this.TxtComPhone.TabIndex = 1;

            this.TxtComAddress.Location = new System.Drawing.Point(518, 134);
            this.TxtComAddress.Name = Localization2.UiStrings.jA();
            this.TxtComAddress.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F);
            this.TxtComAddress.Properties.Appearance.Options.UseFont = true;
            this.TxtComAddress.Size = new System.Drawing.Size(381, 38);
            this.TxtComAddress.StyleController = this.layoutControl1;
            this.TxtComAddress.TabIndex = 2;

            this.TxtComEmail.Location = new System.Drawing.Point(518, 178);
            this.TxtComEmail.Name = Localization2.UiStrings.ja();
            this.TxtComEmail.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F);
            this.TxtComEmail.Properties.Appearance.Options.UseFont = true;
            this.TxtComEmail.Size = new System.Drawing.Size(381, 38);
            this.TxtComEmail.StyleController = this.layoutControl1;
            this.TxtComEmail.TabIndex = 3;

            this.TxtCurrName.Location = new System.Drawing.Point(518, 266);
            this.TxtCurrName.Name = Localization2.UiStrings.jB();
            this.TxtCurrName.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F);
            this.TxtCurrName.Properties.Appearance.Options.UseFont = true;
            this.TxtCurrName.Size = new System.Drawing.Size(381, 38);
            this.TxtCurrName.StyleController = this.layoutControl1;
            // TabIndex 5 follows the lookup's 4 because the lookup's row sits above this one, so
            // Tab moves through the fields from top to bottom.
            this.TxtCurrName.TabIndex = 5;

            this.LkpBaseCurrency.Location = new System.Drawing.Point(518, 222);
            this.LkpBaseCurrency.Name = Localization2.UiStrings.jb();
            this.LkpBaseCurrency.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F);
            this.LkpBaseCurrency.Properties.Appearance.Options.UseFont = true;
            // The Combo button is the arrow that opens the popup grid.
            this.LkpBaseCurrency.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            // NullText is what the lookup shows while its EditValue is null.
            this.LkpBaseCurrency.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            // The popup list of the lookup is drawn by viewBaseCurrency, configured just below.
            this.LkpBaseCurrency.Properties.PopupView = this.viewBaseCurrency;
            this.LkpBaseCurrency.Size = new System.Drawing.Size(381, 38);
            this.LkpBaseCurrency.StyleController = this.layoutControl1;
            this.LkpBaseCurrency.TabIndex = 4;

            this.viewBaseCurrency.DetailHeight = 306;
            // Row-focus drawing, together with turning off the focused-cell appearance, highlights
            // the whole popup row instead of one cell. ShowGroupPanel false removes the grouping
            // strip above the columns.
            this.viewBaseCurrency.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.viewBaseCurrency.Name = Localization2.UiStrings.jC();
            this.viewBaseCurrency.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.viewBaseCurrency.OptionsView.ShowGroupPanel = false;

            this.ChkAllowMultiCurrency.Location = new System.Drawing.Point(518, 310);
            this.ChkAllowMultiCurrency.Name = Localization2.UiStrings.jc();
            this.ChkAllowMultiCurrency.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F);
            this.ChkAllowMultiCurrency.Properties.Appearance.Options.UseFont = true;
            this.ChkAllowMultiCurrency.Properties.Caption = Localization2.UiStrings.iJ();
            // The check box is 501 wide, not 381, because its row shows no caption: the full
            // 509-pixel item less 4 + 4 padding. Its row is 36 high, less 3 + 3 padding, giving
            // 30.
            this.ChkAllowMultiCurrency.Size = new System.Drawing.Size(501, 30);
            this.ChkAllowMultiCurrency.StyleController = this.layoutControl1;
            this.ChkAllowMultiCurrency.TabIndex = 6;

            this.TxtComActivity.Location = new System.Drawing.Point(518, 346);
            this.TxtComActivity.Name = Localization2.UiStrings.jD();
            this.TxtComActivity.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F);
            this.TxtComActivity.Properties.Appearance.Options.UseFont = true;
            // Although a MemoEdit, it gets a single-row 38-pixel height because its layout row is
            // fixed at 44 like the text editors.
            this.TxtComActivity.Size = new System.Drawing.Size(381, 38);
            this.TxtComActivity.StyleController = this.layoutControl1;
            this.TxtComActivity.TabIndex = 7;

            this.pnlLogoCard.Appearance.BackColor = System.Drawing.Color.FromArgb(248, 250, 252);
            this.pnlLogoCard.Appearance.Options.UseBackColor = true;
            this.pnlLogoCard.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            this.pnlLogoCard.Controls.Add(this.lblLogoHint);
            this.pnlLogoCard.Controls.Add(this.BtnClearLogo);
            this.pnlLogoCard.Controls.Add(this.BtnBrowseLogo);
            this.pnlLogoCard.Controls.Add(this.PicLogo);
            // The card spans the same 46 to 384 vertical range as the field rows beside it. Its
            // 389x338 size is the item's 397x344 size constraint less 4 + 4 and 3 + 3 padding.
            this.pnlLogoCard.Location = new System.Drawing.Point(121, 46);
            this.pnlLogoCard.Name = Localization2.UiStrings.jd();
            this.pnlLogoCard.Size = new System.Drawing.Size(389, 338);
            this.pnlLogoCard.TabIndex = 8;

            this.lblLogoHint.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.5F);
            this.lblLogoHint.Appearance.ForeColor = System.Drawing.Color.FromArgb(107, 114, 128);
            this.lblLogoHint.Appearance.Options.UseFont = true;
            this.lblLogoHint.Appearance.Options.UseForeColor = true;
            this.lblLogoHint.Appearance.Options.UseTextOptions = true;
            this.lblLogoHint.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblLogoHint.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            // The hint sits under the buttons: 243 + 32 button height + 6 gap gives 281. With
            // AutoSizeMode None and word wrapping on, long text wraps inside a fixed 338x46 box
            // instead of widening it.
            this.lblLogoHint.Location = new System.Drawing.Point(23, 281);
            this.lblLogoHint.Name = Localization2.UiStrings.jE();
            this.lblLogoHint.Size = new System.Drawing.Size(338, 46);
            this.lblLogoHint.TabIndex = 3;
            this.lblLogoHint.Text = Localization2.UiStrings.Iz();

            this.BtnClearLogo.Appearance.BackColor = System.Drawing.Color.White;
            this.BtnClearLogo.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9.5F, System.Drawing.FontStyle.Bold);
            this.BtnClearLogo.Appearance.ForeColor = System.Drawing.Color.FromArgb(55, 65, 81);
            this.BtnClearLogo.Appearance.Options.UseBackColor = true;
            this.BtnClearLogo.Appearance.Options.UseFont = true;
            this.BtnClearLogo.Appearance.Options.UseForeColor = true;
            // The buttons sit under the picture, which ends at y 10 + 226 = 236, leaving a 7-pixel
            // gap. They split its width: Clear covers x 12 to 185, Browse covers 191 to 361, and
            // the picture also ends at 12 + 349 = 361.
            this.BtnClearLogo.Location = new System.Drawing.Point(12, 243);
            this.BtnClearLogo.Name = Localization2.UiStrings.je();
            this.BtnClearLogo.Size = new System.Drawing.Size(173, 32);
            this.BtnClearLogo.TabIndex = 2;
            this.BtnClearLogo.Text = Localization2.UiStrings.Iq();

            // Browse uses the same blue fill and white text as Save, while Clear and Cancel share
            // the white fill with dark text.
            this.BtnBrowseLogo.Appearance.BackColor = System.Drawing.Color.FromArgb(37, 99, 235);
            this.BtnBrowseLogo.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9.5F, System.Drawing.FontStyle.Bold);
            this.BtnBrowseLogo.Appearance.ForeColor = System.Drawing.Color.White;
            this.BtnBrowseLogo.Appearance.Options.UseBackColor = true;
            this.BtnBrowseLogo.Appearance.Options.UseFont = true;
            this.BtnBrowseLogo.Appearance.Options.UseForeColor = true;
            this.BtnBrowseLogo.Location = new System.Drawing.Point(191, 243);
            this.BtnBrowseLogo.Name = Localization2.UiStrings.jF();
            this.BtnBrowseLogo.Size = new System.Drawing.Size(170, 32);
            this.BtnBrowseLogo.TabIndex = 1;
            this.BtnBrowseLogo.Text = Localization2.UiStrings.IZ();

            this.PicLogo.Location = new System.Drawing.Point(12, 10);
            this.PicLogo.Name = Localization2.UiStrings.CompanyLogoPictureName();
            this.PicLogo.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F);
            this.PicLogo.Properties.Appearance.Options.UseFont = true;
            // NullText is shown in the picture area while no image is loaded.
            this.PicLogo.Properties.NullText = Localization2.UiStrings.Iy();
            this.PicLogo.Properties.ShowCameraMenuItem = DevExpress.XtraEditors.Controls.CameraMenuItemVisibility.Auto;
            // Zoom scales the image to fit the 349x226 area while keeping its aspect ratio, so
            // wide and tall logos both fit without cropping.
            this.PicLogo.Properties.SizeMode = DevExpress.XtraEditors.Controls.PictureSizeMode.Zoom;
            this.PicLogo.Size = new System.Drawing.Size(349, 226);
            this.PicLogo.TabIndex = 0;

            this.BtnSave.Appearance.BackColor = System.Drawing.Color.FromArgb(37, 99, 235);
            this.BtnSave.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F, System.Drawing.FontStyle.Bold);
            this.BtnSave.Appearance.ForeColor = System.Drawing.Color.White;
            this.BtnSave.Appearance.Options.UseBackColor = true;
            this.BtnSave.Appearance.Options.UseFont = true;
            this.BtnSave.Appearance.Options.UseForeColor = true;
            this.BtnSave.Location = new System.Drawing.Point(518, 390);
            this.BtnSave.Name = Localization2.UiStrings.jG();
            // Save spans the same 501 pixels as the check box because its row also hides the
            // caption. Its row is 39 high, and 39 - 6 = 33.
            this.BtnSave.Size = new System.Drawing.Size(501, 33);
            this.BtnSave.StyleController = this.layoutControl1;
            this.BtnSave.TabIndex = 9;
            this.BtnSave.Text = Localization2.UiStrings.HW();

            this.BtnCancel.Appearance.BackColor = System.Drawing.Color.White;
            this.BtnCancel.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F, System.Drawing.FontStyle.Bold);
            this.BtnCancel.Appearance.ForeColor = System.Drawing.Color.FromArgb(55, 65, 81);
            this.BtnCancel.Appearance.Options.UseBackColor = true;
            this.BtnCancel.Appearance.Options.UseFont = true;
            this.BtnCancel.Appearance.Options.UseForeColor = true;
            // With DialogResult set, a click sets the form's DialogResult to Cancel, which closes
            // the form when it was opened with ShowDialog.
            this.BtnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.BtnCancel.Location = new System.Drawing.Point(111, 390);
            this.BtnCancel.Name = Localization2.UiStrings.jg();
            // 399 is the 407-pixel width of the Cancel row less 4 + 4 padding. This puts Cancel
            // under the logo card and Save under the field column.
            this.BtnCancel.Size = new System.Drawing.Size(399, 33);
            this.BtnCancel.StyleController = this.layoutControl1;
            this.BtnCancel.TabIndex = 10;
            this.BtnCancel.Text = Localization2.UiStrings.il();

            // The root draws no group border or caption, but with indents enabled its 5-pixel
            // padding still applies. That leaves 1040 - 10 = 1030 by 514 - 10 = 504 for its three
            // items.
            this.Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.Root.GroupBordersVisible = false;
            this.Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlGroup1,
            this.emptySpaceItem2,
            this.emptySpaceItem1});
            this.Root.Name = Localization2.UiStrings.hb();
            this.Root.Padding = new DevExpress.XtraLayout.Utils.Padding(5, 5, 5, 5);
            this.Root.Size = new System.Drawing.Size(1040, 514);
            this.Root.TextVisible = false;

            this.layoutControlGroup1.AppearanceGroup.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F, System.Drawing.FontStyle.Bold);
            this.layoutControlGroup1.AppearanceGroup.Options.UseFont = true;
            this.layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlItem1,
            this.layoutControlItem2,
            this.layoutControlItem3,
            this.layoutControlItem4,
            this.layoutControlItem5,
            this.layoutControlItemBaseCurrency,
            this.layoutControlItemAllowMultiCurrency,
            this.layoutControlItem7,
            this.layoutControlItem8,
            this.layoutControlItem9,
            this.layoutControlItem10});
            // The group starts at x 90, right after emptySpaceItem1, and 90 + 940 = 1030 fills the
            // root's inner width. Its 432-pixel height plus emptySpaceItem2's 72 gives the 504
            // inner height.
            this.layoutControlGroup1.Location = new System.Drawing.Point(90, 0);
            this.layoutControlGroup1.Name = Localization2.UiStrings.jH();
            this.layoutControlGroup1.Padding = new DevExpress.XtraLayout.Utils.Padding(8, 8, 7, 7);
            this.layoutControlGroup1.Size = new System.Drawing.Size(940, 432);
            // Unlike Root, this group keeps its caption text, which is why the editor rows inside
            // start lower, at y 46.
            this.layoutControlGroup1.Text = Localization2.UiStrings.Iv();

            this.layoutControlItem1.AppearanceItemCaption.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F, System.Drawing.FontStyle.Bold);
            this.layoutControlItem1.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem1.Control = this.TxtComName;
            // Field rows start at x 407, just after the 407-pixel logo column, and are 509 wide,
            // so the two columns take 916 of the group's 940 pixels. The rest goes to the group's
            // padding and border.
            this.layoutControlItem1.Location = new System.Drawing.Point(407, 0);
            this.layoutControlItem1.MaxSize = new System.Drawing.Size(509, 44);
            this.layoutControlItem1.MinSize = new System.Drawing.Size(509, 44);
            this.layoutControlItem1.Name = Localization2.UiStrings.hC();
            this.layoutControlItem1.Padding = new DevExpress.XtraLayout.Utils.Padding(4, 4, 3, 3);
            this.layoutControlItem1.Size = new System.Drawing.Size(509, 44);
            // Custom constraints with MinSize equal to MaxSize fix each row at 509x44, so resizing
            // the layout never stretches or squeezes the fields.
            this.layoutControlItem1.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem1.Text = Localization2.UiStrings.jh();

            this.layoutControlItem2.AppearanceItemCaption.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F, System.Drawing.FontStyle.Bold);
            this.layoutControlItem2.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem2.Control = this.TxtComPhone;
            this.layoutControlItem2.Location = new System.Drawing.Point(407, 44);
            this.layoutControlItem2.MaxSize = new System.Drawing.Size(509, 44);
            this.layoutControlItem2.MinSize = new System.Drawing.Size(509, 44);
            this.layoutControlItem2.Name = Localization2.UiStrings.hE();
            this.layoutControlItem2.Padding = new DevExpress.XtraLayout.Utils.Padding(4, 4, 3, 3);
            this.layoutControlItem2.Size = new System.Drawing.Size(509, 44);
            this.layoutControlItem2.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem2.Text = Localization2.UiStrings.aD();

            this.layoutControlItem3.AppearanceItemCaption.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F, System.Drawing.FontStyle.Bold);
            this.layoutControlItem3.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem3.Control = this.TxtComAddress;
            this.layoutControlItem3.Location = new System.Drawing.Point(407, 88);
            this.layoutControlItem3.MaxSize = new System.Drawing.Size(509, 44);
            this.layoutControlItem3.MinSize = new System.Drawing.Size(509, 44);
            this.layoutControlItem3.Name = Localization2.UiStrings.hf();
            this.layoutControlItem3.Padding = new DevExpress.XtraLayout.Utils.Padding(4, 4, 3, 3);
            this.layoutControlItem3.Size = new System.Drawing.Size(509, 44);
            this.layoutControlItem3.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem3.Text = Localization2.UiStrings.ib();

            this.layoutControlItem4.AppearanceItemCaption.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F, System.Drawing.FontStyle.Bold);
            this.layoutControlItem4.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem4.Control = this.TxtComEmail;
            this.layoutControlItem4.Location = new System.Drawing.Point(407, 132);
            this.layoutControlItem4.MaxSize = new System.Drawing.Size(509, 44);
            this.layoutControlItem4.MinSize = new System.Drawing.Size(509, 44);
            this.layoutControlItem4.Name = Localization2.UiStrings.he();
            this.layoutControlItem4.Padding = new DevExpress.XtraLayout.Utils.Padding(4, 4, 3, 3);
            this.layoutControlItem4.Size = new System.Drawing.Size(509, 44);
            this.layoutControlItem4.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem4.Text = Localization2.UiStrings.iB();

            this.layoutControlItem5.AppearanceItemCaption.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F, System.Drawing.FontStyle.Bold);
            this.layoutControlItem5.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem5.Control = this.TxtCurrName;
            // This row sits at y 220, after the base-currency row at 176.
            this.layoutControlItem5.Location = new System.Drawing.Point(407, 220);
            this.layoutControlItem5.MaxSize = new System.Drawing.Size(509, 44);
            this.layoutControlItem5.MinSize = new System.Drawing.Size(509, 44);
            this.layoutControlItem5.Name = Localization2.UiStrings.hc();
            this.layoutControlItem5.Padding = new DevExpress.XtraLayout.Utils.Padding(4, 4, 3, 3);
            this.layoutControlItem5.Size = new System.Drawing.Size(509, 44);
            this.layoutControlItem5.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem5.Text = Localization2.UiStrings.ii();
            // Visibility Never keeps the row and its editor out of the displayed layout, although
            // TxtCurrName is still created, parented and tab-indexed above.
            this.layoutControlItem5.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Never;

            this.layoutControlItemBaseCurrency.AppearanceItemCaption.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F, System.Drawing.FontStyle.Bold);
            this.layoutControlItemBaseCurrency.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItemBaseCurrency.Control = this.LkpBaseCurrency;
            this.layoutControlItemBaseCurrency.Location = new System.Drawing.Point(407, 176);
            this.layoutControlItemBaseCurrency.MaxSize = new System.Drawing.Size(509, 44);
            this.layoutControlItemBaseCurrency.MinSize = new System.Drawing.Size(509, 44);
            this.layoutControlItemBaseCurrency.Name = Localization2.UiStrings.jI();
            this.layoutControlItemBaseCurrency.Padding = new DevExpress.XtraLayout.Utils.Padding(4, 4, 3, 3);
            this.layoutControlItemBaseCurrency.Size = new System.Drawing.Size(509, 44);
            this.layoutControlItemBaseCurrency.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItemBaseCurrency.Text = Localization2.UiStrings.iI();

            this.layoutControlItemAllowMultiCurrency.Control = this.ChkAllowMultiCurrency;
            this.layoutControlItemAllowMultiCurrency.Location = new System.Drawing.Point(407, 264);
            this.layoutControlItemAllowMultiCurrency.MaxSize = new System.Drawing.Size(509, 36);
            this.layoutControlItemAllowMultiCurrency.MinSize = new System.Drawing.Size(509, 36);
            this.layoutControlItemAllowMultiCurrency.Name = Localization2.UiStrings.ji();
            this.layoutControlItemAllowMultiCurrency.Padding = new DevExpress.XtraLayout.Utils.Padding(4, 4, 3, 3);
            this.layoutControlItemAllowMultiCurrency.Size = new System.Drawing.Size(509, 36);
            this.layoutControlItemAllowMultiCurrency.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            // No caption is drawn for this row, so the check box uses the item's full width and
            // shows its own Caption text instead.
            this.layoutControlItemAllowMultiCurrency.TextVisible = false;

            this.layoutControlItem7.AppearanceItemCaption.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 10F, System.Drawing.FontStyle.Bold);
            this.layoutControlItem7.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem7.Control = this.TxtComActivity;
            this.layoutControlItem7.Location = new System.Drawing.Point(407, 300);
            this.layoutControlItem7.MaxSize = new System.Drawing.Size(509, 44);
            this.layoutControlItem7.MinSize = new System.Drawing.Size(509, 44);
            this.layoutControlItem7.Name = Localization2.UiStrings.hg();
            this.layoutControlItem7.Padding = new DevExpress.XtraLayout.Utils.Padding(4, 4, 3, 3);
            this.layoutControlItem7.Size = new System.Drawing.Size(509, 44);
            this.layoutControlItem7.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem7.Text = Localization2.UiStrings.ik();

            this.layoutControlItem8.Control = this.pnlLogoCard;
            this.layoutControlItem8.Location = new System.Drawing.Point(0, 0);
            // The logo item's Size says 407 wide while its Min and Max constraints say 397. The
            // card control itself is sized from 397, at 389 wide.
            this.layoutControlItem8.MaxSize = new System.Drawing.Size(397, 344);
            this.layoutControlItem8.MinSize = new System.Drawing.Size(397, 344);
            this.layoutControlItem8.Name = Localization2.UiStrings.hH();
            this.layoutControlItem8.Padding = new DevExpress.XtraLayout.Utils.Padding(4, 4, 3, 3);
            // At 344 high, the logo item covers the same span as the seven field rows beside it: 0
            // to 344.
            this.layoutControlItem8.Size = new System.Drawing.Size(407, 344);
            this.layoutControlItem8.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem8.TextVisible = false;

            this.layoutControlItem9.Control = this.BtnSave;
            // Save's row starts at y 344, right under the activity row (300 + 44), and ends at
            // 383. The fixed 39-pixel height keeps the button from growing with the form.
            this.layoutControlItem9.Location = new System.Drawing.Point(407, 344);
            this.layoutControlItem9.MaxSize = new System.Drawing.Size(509, 39);
            this.layoutControlItem9.MinSize = new System.Drawing.Size(509, 39);
            this.layoutControlItem9.Name = Localization2.UiStrings.hh();
            this.layoutControlItem9.Padding = new DevExpress.XtraLayout.Utils.Padding(4, 4, 3, 3);
            this.layoutControlItem9.Size = new System.Drawing.Size(509, 39);
            this.layoutControlItem9.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem9.TextVisible = false;

            this.layoutControlItem10.Control = this.BtnCancel;
            // Cancel starts at x 0 and y 344, so it sits under the logo card. With Save at x 407,
            // the two buttons form one bottom row.
            this.layoutControlItem10.Location = new System.Drawing.Point(0, 344);
            this.layoutControlItem10.MaxSize = new System.Drawing.Size(407, 39);
            this.layoutControlItem10.MinSize = new System.Drawing.Size(407, 39);
            this.layoutControlItem10.Name = Localization2.UiStrings.hD();
            this.layoutControlItem10.Padding = new DevExpress.XtraLayout.Utils.Padding(4, 4, 3, 3);
            this.layoutControlItem10.Size = new System.Drawing.Size(407, 39);
            this.layoutControlItem10.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem10.TextVisible = false;

            // Fills the space below the group: y 432 to 504, the root's full inner height.
            this.emptySpaceItem2.Location = new System.Drawing.Point(90, 432);
            this.emptySpaceItem2.MinSize = new System.Drawing.Size(106, 26);
            this.emptySpaceItem2.Name = Localization2.UiStrings.jJ();
            this.emptySpaceItem2.Size = new System.Drawing.Size(940, 72);
            this.emptySpaceItem2.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;

            // A 90-pixel spacer on the left for the full 504-pixel height, which pushes the whole
            // group to x 90.
            this.emptySpaceItem1.Location = new System.Drawing.Point(0, 0);
            this.emptySpaceItem1.Name = Localization2.UiStrings.jj();
            this.emptySpaceItem1.Size = new System.Drawing.Size(90, 504);

            this.pnlFooterHint.Appearance.BackColor = System.Drawing.Color.White;
            this.pnlFooterHint.Appearance.Options.UseBackColor = true;
            this.pnlFooterHint.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.pnlFooterHint.Controls.Add(this.lblFooterHint);
            // Docked to the bottom of pnlBody, so the footer keeps its 32-pixel height and the
            // layout control above it takes every resize.
            this.pnlFooterHint.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlFooterHint.Location = new System.Drawing.Point(3, 517);
            this.pnlFooterHint.Name = Localization2.UiStrings.jK();
            this.pnlFooterHint.Size = new System.Drawing.Size(1040, 32);
            this.pnlFooterHint.TabIndex = 1;

            this.lblFooterHint.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.lblFooterHint.Appearance.ForeColor = System.Drawing.Color.FromArgb(107, 114, 128);
            this.lblFooterHint.Appearance.Options.UseFont = true;
            this.lblFooterHint.Appearance.Options.UseForeColor = true;
            this.lblFooterHint.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblFooterHint.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblFooterHint.Location = new System.Drawing.Point(0, 0);
            this.lblFooterHint.Name = Localization2.UiStrings.jk();
            this.lblFooterHint.Padding = new System.Windows.Forms.Padding(6, 3, 6, 3);
            this.lblFooterHint.Size = new System.Drawing.Size(1040, 32);
            this.lblFooterHint.TabIndex = 0;
            this.lblFooterHint.Text = Localization2.UiStrings.iL();

            // The workers are created in this method, so their handlers are attached only when it
            // runs, and each handler runs once per RunWorkerAsync call.
            this.BgwSave.DoWork += new System.ComponentModel.DoWorkEventHandler(this.BgwSave_DoWork);
            this.BgwSave.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.BgwSave_RunWorkerCompleted);
            this.BgwLoad.DoWork += new System.ComponentModel.DoWorkEventHandler(this.BgwLoad_DoWork);
            this.BgwLoad.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.BgwLoad_RunWorkerCompleted);

            // With AcceptButton set, Enter triggers BtnSave's click from any control that does not
            // consume the key itself.
            this.AcceptButton = this.BtnSave;
            this.Appearance.BackColor = System.Drawing.Color.White;
            this.Appearance.Options.UseBackColor = true;
            // AutoScaleMode.Font compares the font size at run time with the 7x14 base recorded
            // here and scales every size and location in this method by that ratio.
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            // These form-level values differ from the constructor's: 1046x620 instead of 1120x720,
            // and MaximizeBox false instead of true. Whichever runs last sets the final value.
            this.ClientSize = new System.Drawing.Size(1046, 620);
            // The body is added before the header. Docking applies from the last-added control, so
            // the header claims the top 68 pixels before the body fills the remainder.
            this.Controls.Add(this.pnlBody);
            this.Controls.Add(this.pnlHeader);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = Localization2.UiStrings.It();
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = Localization2.UiStrings.Iw();

            ((System.ComponentModel.ISupportInitialize)(this.pnlHeader)).EndInit();
            // ResumeLayout(false) turns layout back on without forcing an immediate pass. Each
            // child is resumed before the form, so the single pass that follows lays everything
            // out in one go.
            this.pnlHeader.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pnlBody)).EndInit();
            this.pnlBody.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.TxtComName.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtComPhone.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtComAddress.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtComEmail.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtCurrName.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpBaseCurrency.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewBaseCurrency)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ChkAllowMultiCurrency.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtComActivity.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pnlLogoCard)).EndInit();
            this.pnlLogoCard.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.PicLogo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem5)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemBaseCurrency)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemAllowMultiCurrency)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem7)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem8)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem9)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem10)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.emptySpaceItem2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.emptySpaceItem1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pnlFooterHint)).EndInit();
            this.pnlFooterHint.ResumeLayout(false);
            // After this final resume, the form's first real layout pass happens when it is next
            // shown or resized, with every EndInit already done.
            this.ResumeLayout(false);
        }

        #endregion
    }
}
