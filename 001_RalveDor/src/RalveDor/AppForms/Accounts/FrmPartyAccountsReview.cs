/*
 * Shows a person-accounts review screen by hosting a WPF surface inside a WinForms form, after
 * checking that the user may view it. OnLoad calls PrepareForShellHosting. That method reads the
 * permission record, builds the surface, wires its help and close events, and docks it in an
 * ElementHost. If viewing is denied, nothing is built, and OnShown warns the user and then closes
 * the form. Ctrl+Q and the surface's help event both toggle one help flyout. OnFormClosed detaches
 * and disposes the host and the flyout.
 */
using DevExpress.XtraEditors;
using System.Collections.Generic;
using System.Windows.Forms.Integration;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.Home;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.Accounts
{
    public sealed class FrmPartyAccountsReview : XtraForm, IDaqiqShellHostedForm
    {
        /// <summary>
        /// Serves as both the form's Name and the key passed to PermissionService.For.
        /// </summary>
        public const string PermissionKeyName = "FrmPartyAccountsReview";

        private ElementHost _host;
        private PartyAccountsReviewWpfSurface _surface;
        private PermissionRecord _pr;
        private FormHelpFlyoutService _helpFlyout;
        /// <summary>
        /// Set before the try block, so preparation runs at most once, even if it fails partway.
        /// </summary>
        private bool _hostPrepared;
        /// <summary>
        /// Set only when viewing is denied; OnShown reads it to warn and close.
        /// </summary>
        private bool _viewDenied;

        public FrmPartyAccountsReview()
        {
            Name = PermissionKeyName;
            Text = "مراجعة حسابات الأشخاص";
            RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            ClientSize = new System.Drawing.Size(1360, 780);
            WindowState = System.Windows.Forms.FormWindowState.Normal;
            KeyPreview = true;
            DaqiqAppIcon.Apply(this);
            _helpFlyout = new FormHelpFlyoutService(this);
        }

        /// <summary>
        /// Public so the hosting shell can call it early; the call from OnLoad then returns at
        /// once.
        /// </summary>
        public void PrepareForShellHosting()
        {
            if (_hostPrepared || IsDisposed)
                return;
            _hostPrepared = true;
            try
            {
                _pr = PermissionService.For(PermissionKeyName);
                // A missing permission record is treated the same as CanView being false.
                if (_pr == null || !_pr.CanView)
                {
                    _viewDenied = true;
                    return;
                }

                _surface = new PartyAccountsReviewWpfSurface();
                _surface.HelpRequested += OpenHelpFlyout;
                _surface.CloseRequested += () => Close();

                _host = new ElementHost { Dock = System.Windows.Forms.DockStyle.Fill, Child = _surface };
                Controls.Add(_host);

                // Runs after the surface is placed in the host and the host is added to the form,
                // handing the surface this form and the permission record.
                _surface.InitializeSurface(this, _pr);
            }
            catch (System.Exception ex)
            {
                // The exception is logged, not rethrown, so the form still opens, possibly empty,
                // and no permission warning appears because _viewDenied stays false.
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Ui,
                    "PrepareForShellHosting",
                    PermissionKeyName,
                    null,
                    "تعذّر تجهيز شاشة مراجعة حسابات الأشخاص.",
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);
            }
        }

        protected override void OnLoad(System.EventArgs e)
        {
            PrepareForShellHosting();
            base.OnLoad(e);
        }

        protected override void OnShown(System.EventArgs e)
        {
            base.OnShown(e);
            // Clears both the form's wait cursor and any application-wide WPF cursor override.
            UseWaitCursor = false;
            System.Windows.Input.Mouse.OverrideCursor = null;
            if (_viewDenied)
            {
                DaqiqDialogs.Warn(
                    this,
                    DaqiqProductDisplay.ResourcePermissionViewTitle,
                    DaqiqProductDisplay.ResourcePermissionViewMessage,
                    null);
                // Close is queued to run after OnShown returns, so the form closes once the
                // warning has been dismissed.
                BeginInvoke(new System.Action(Close));
            }
        }

        protected override void OnFormClosed(System.Windows.Forms.FormClosedEventArgs e)
        {
            try
            {
                if (_host != null)
                {
                    // Detaches the WPF surface from the host before the host is disposed.
                    _host.Child = null;
                    _host.Dispose();
                    _host = null;
                }
            }
            catch (System.ObjectDisposedException)
            {
            }
            try { _helpFlyout?.Dispose(); }
            catch (System.ObjectDisposedException) { }
            _helpFlyout = null;
            // The surface is only released here, not disposed.
            _surface = null;
            base.OnFormClosed(e);
        }

        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
        {
            // Returning true marks Ctrl+Q as handled, so the key is not processed further.
            if (keyData == (System.Windows.Forms.Keys.Q | System.Windows.Forms.Keys.Control))
            {
                _helpFlyout?.Toggle(BuildHelpContent());
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Rebuilt on every toggle, so the text follows the current business-type flags.
        /// </summary>
        private static HelpFlyoutContent BuildHelpContent()
        {
            bool inst = DaqiqBusinessTypeService.IsInstallmentsVisible();
            bool inv = DaqiqBusinessTypeService.IsInventoryAndWarehousesVisible();
            // For example, with installments visible the first topic covers sales, purchases and
            // installments; otherwise it covers only customers and suppliers.
            string partyRow = inst
                ? "يعرض أرصدة الأشخاص في كل الحسابات (مبيعات، مشتريات، أقساط)."
                : "يعرض أرصدة العملاء والموردين.";
            // Chosen by the inventory flag, not the installments flag.
            string creditRow = inv
                ? "يُحسب بناءً على فواتير المبيعات ومردود المبيعات."
                : "يُحسب من الأقساط المستحقة وما سدّه العميل.";
            string netRow = inst ? "رصيد العميل و/أو المورد" : "رصيد العميل";
            return new HelpFlyoutContent
            {
                Title = "مراجعة حسابات الأشخاص",
                Intro = "شاشة قراءة مالية: رصيد العميل والمورد المجمّع، ومفسّرات الحوكمة.",
                Topics = new List<HelpTopicItem>
                {
                    new HelpTopicItem("عن رصيد العميل", partyRow),
                    new HelpTopicItem("الخدمات وما بعدها", creditRow),
                    new HelpTopicItem("الحوكمة والانضباط", "مؤشرات تبادل بين نشاط العميل والتحسين."),
                    new HelpTopicItem("Control Tower", "نفس البيانات مع ربط Explain بمركز التحكم."),
                    new HelpTopicItem("Collection Audit", "تفاصيل التحصيل الفعلي للأقساط في الفترة."),
                    new HelpTopicItem("Ledger Audit", "حركات حسابات العملاء والموردين التاريخية."),
                    new HelpTopicItem("Sales Ranking", netRow),
                }
            };
        }

        /// <summary>
        /// Does the same as Ctrl+Q, so each request either opens or closes the flyout.
        /// </summary>
        private void OpenHelpFlyout()
        {
            _helpFlyout?.Toggle(BuildHelpContent());
        }
    }
}
