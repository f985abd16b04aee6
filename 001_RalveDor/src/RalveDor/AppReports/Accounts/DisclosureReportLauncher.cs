/*
 * Routes a disclosure definition to the screen that shows it. By the definition's kind it opens a
 * root-accounts comparison host, one of two aging hosts, or a schedule host, and it warns when the
 * definition is null or the kind is not handled. The caller's owner window is first resolved to an
 * MDI container form. When a container is found, screens open as MDI children, and a matching
 * child that is already open is brought forward instead of opened again. When no container is
 * found, the root and schedule hosts open as modal dialogs, while the aging hosts open as modeless
 * forms, with the open forms' Tag values serving as reuse keys.
 */
namespace RalveDor.AppReports.Accounts
{
    using System;
    using System.Windows.Forms;
    using RalveDor.AppForms.Home;
    using RalveDor.AppForms.WpfNative.Reports;
    using RalveDor.AppForms.WpfNative.Reports.Screens;
    using RalveDor.Permission;

    /// <summary>
    /// واجهة فتح تقارير الإيضاحات داخل نظام Daqiq:
    /// نافذة WPF داخل MDI (لا شاشات DevExpress.XtraReports ولا PDF في هذا المسار).
    /// </summary>
    public static class DisclosureReportLauncher
    {
        /// <summary>
        /// The fiscal year ids, as-of dates and manual-previous flag go unchanged into the drill
        /// context of the root and schedule hosts. The aging branches ignore them and use only the
        /// definition and the owner.
        /// </summary>
        public static void OpenDisclosure(
            DisclosureDefinition definition,
            int currentFiscalYearId,
            int? previousFiscalYearId,
            DateTime currentAsOfDate,
            DateTime? previousAsOfDate,
            bool useManualPrevious = false,
            IWin32Window owner = null)
        {
            // A null definition shows a warning and opens nothing, so Kind is never read on null.
            if (definition == null)
            {
                RalveDor.MessageBox.Show(Localization2.UiStrings.dpA(), Localization2.UiStrings.aL(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Resolved once before the switch so every branch makes the same hosting decision;
            // null means no MDI hosting is possible.
            var ownerForm = ResolveWinForm(owner);

            switch (definition.Kind)
            {
                case DisclosureReportKind.RootComparison:
                    OpenRootTabHost(definition, currentFiscalYearId, previousFiscalYearId, currentAsOfDate, previousAsOfDate, useManualPrevious, ownerForm, owner);
                    break;
                case DisclosureReportKind.AgingReceivables:
                    // The permission check runs only for the two aging kinds and is keyed by the
                    // report type name; a false result returns without opening or focusing any
                    // screen.
                    if (!PermissionUI.EnsureCanView(typeof(RptKashefAamarAlDeoun).Name, owner))
                        return;
                    {
                        FrmReceivablesAgingWpfHost wpfRec = ActivateWpfAgingMdiChild<FrmReceivablesAgingWpfHost>(ownerForm, owner);
                        // The Diwan layout is switched on only when a form came back and the
                        // definition's code matches one of two codes. It is also applied to an
                        // already open child that is being reused, and it is never switched off
                        // here.
                        if (wpfRec != null && TryApplyDiwanLayout(definition))
                            wpfRec.ApplyDiwanLayout(enabled: true);
                        break;
                    }
                case DisclosureReportKind.AgingPayables:
                    if (!PermissionUI.EnsureCanView(typeof(RptAPAging).Name, owner))
                        return;
                    {
                        FrmPayablesAgingWpfHost wpfPay = ActivateWpfAgingMdiChild<FrmPayablesAgingWpfHost>(ownerForm, owner);
                        if (wpfPay != null && TryApplyDiwanLayout(definition))
                            wpfPay.ApplyDiwanLayout(enabled: true);
                        break;
                    }
                case DisclosureReportKind.FixedAssetSchedule:
                case DisclosureReportKind.InvestmentPropertySchedule:
                case DisclosureReportKind.LeasedAssetsSchedule:
                case DisclosureReportKind.BiologicalAssetsSchedule:
                case DisclosureReportKind.CapexSchedule:
                case DisclosureReportKind.InvestmentPropertyFairValueSchedule:
                case DisclosureReportKind.InventorySchedule:
                case DisclosureReportKind.ReceivablesSchedule:
                case DisclosureReportKind.ReceivablesTotalSchedule:
                case DisclosureReportKind.CashSchedule:
                case DisclosureReportKind.LoansSchedule:
                case DisclosureReportKind.InvestmentsSchedule:
                case DisclosureReportKind.IntangibleSchedule:
                case DisclosureReportKind.PayablesSchedule:
                case DisclosureReportKind.PayablesTotalSchedule:
                case DisclosureReportKind.DividendsSchedule:
                case DisclosureReportKind.ProvisionsSchedule:
                case DisclosureReportKind.SalariesSchedule:
                case DisclosureReportKind.GoodsSuppliesSchedule:
                case DisclosureReportKind.ServicesSchedule:
                case DisclosureReportKind.SubcontractSchedule:
                case DisclosureReportKind.RevenueSchedule:
                case DisclosureReportKind.OtherRevenueSchedule:
                case DisclosureReportKind.CostCentersSchedule:
                case DisclosureReportKind.BenefitsSchedule:
                case DisclosureReportKind.ContraSchedule:
                case DisclosureReportKind.FiveYearComparison:
                case DisclosureReportKind.FixedCapitalSchedule:
                case DisclosureReportKind.CommitmentsSchedule:
                case DisclosureReportKind.RelatedPartiesSchedule:
                case DisclosureReportKind.StatementApprovalSchedule:
                    // All these kinds share one schedule host; the kind itself is not passed on,
                    // only the definition's code and display name go into the context.
                    OpenScheduleTabHost(definition, currentFiscalYearId, previousFiscalYearId, currentAsOfDate, previousAsOfDate, useManualPrevious, ownerForm, owner);
                    break;
                default:
                    // Any kind not listed above lands here and shows a warning instead of
                    // throwing.
                    RalveDor.MessageBox.Show(Localization2.UiStrings.dpa(), Localization2.UiStrings.aL(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    break;
            }
        }

        /// <summary>
        /// فتح عرض الجدول داخل نافذة مستضافة.
        /// إعادة النقر على نفس العرض يعيد التركيز بدل فتح شاشة مكررة.
        /// </summary>
        private static void OpenScheduleTabHost(
            DisclosureDefinition definition,
            int currentFiscalYearId,
            int? previousFiscalYearId,
            DateTime currentAsOfDate,
            DateTime? previousAsOfDate,
            bool useManualPrevious,
            Form ownerForm,
            IWin32Window owner)
        {
            // The context's DedupKey, behind a prefix, identifies the screen. Repeating a call
            // with the same definition and period arguments reuses one window, while different
            // arguments open another.
            var ctx = new ScheduleDisclosureDrill(
                definition.Code,
                definition.DisplayName,
                currentFiscalYearId,
                previousFiscalYearId,
                currentAsOfDate,
                previousAsOfDate,
                useManualPrevious);
            // Root keys get their own prefix call at the matching step of OpenRootTabHost.
            var dedupKey = Localization2.UiStrings.dpB() + ctx.DedupKey;

            if (ownerForm != null)
            {
                // A match needs both the host type and an ordinal, case-sensitive Tag comparison.
                // Convert.ToString turns a null Tag into an empty string, so the comparison does
                // not throw.
                foreach (Form child in ownerForm.MdiChildren)
                {
                    if (child is FrmScheduleDisclosureWpfHost host
                        && string.Equals(Convert.ToString(host.Tag), dedupKey, StringComparison.Ordinal))
                    {
                        host.BringToFront();
                        host.Activate();
                        return;
                    }
                }

                // Tag is set before hosting, so the loop above can find this child on the next
                // call with the same key.
                var create = new FrmScheduleDisclosureWpfHost { InitialContext = ctx, Tag = dedupKey };
                DaqiqScreenHostPolicy.HostAsMdiChild(create, ownerForm, dedupKey);
                create.BringToFront();
                create.Activate();
                return;
            }

            // Without an MDI container the host runs modally and is disposed when the dialog
            // closes. No Tag is set, so nothing is reused.
            using (var frm = new FrmScheduleDisclosureWpfHost { InitialContext = ctx })
            {
                if (owner != null)
                    frm.ShowDialog(owner);
                else
                    frm.ShowDialog();
            }
        }

        /// <summary>
        /// فتح عرض الحسابات الجذرية داخل نافذة مستضافة.
        /// </summary>
        private static void OpenRootTabHost(
            DisclosureDefinition definition,
            int currentFiscalYearId,
            int? previousFiscalYearId,
            DateTime currentAsOfDate,
            DateTime? previousAsOfDate,
            bool useManualPrevious,
            Form ownerForm,
            IWin32Window owner)
        {
            // The root account code is parsed to an int, so a null or non-numeric code becomes 0.
            // The cost center is fixed at 0, and Name rather than DisplayName is passed.
            var ctx = new RootDisclosureDrill(
                ResolveCode(definition.RootAccountCode),
                definition.Name,
                definition.IsIncomeStatement,
                currentFiscalYearId,
                previousFiscalYearId,
                currentAsOfDate,
                previousAsOfDate,
                costCenterId: 0,
                useManualPrevious: useManualPrevious);
            var dedupKey = Localization2.UiStrings.dpb() + ctx.DedupKey;

            if (ownerForm != null)
            {
                foreach (Form child in ownerForm.MdiChildren)
                {
                    if (child is FrmRootDisclosuresWpfHost host
                        && string.Equals(Convert.ToString(host.Tag), dedupKey, StringComparison.Ordinal))
                    {
                        host.BringToFront();
                        host.Activate();
                        return;
                    }
                }

                var create = new FrmRootDisclosuresWpfHost { InitialContext = ctx, Tag = dedupKey };
                DaqiqScreenHostPolicy.HostAsMdiChild(create, ownerForm, dedupKey);
                create.BringToFront();
                create.Activate();
                return;
            }

            using (var frm = new FrmRootDisclosuresWpfHost { InitialContext = ctx })
            {
                if (owner != null)
                    frm.ShowDialog(owner);
                else
                    frm.ShowDialog();
            }
        }

        /// <summary>
        /// True only for a non-null definition whose Code equals either of two localized codes,
        /// ignoring case; a code differing only in letter case still matches.
        /// </summary>
        private static bool TryApplyDiwanLayout(DisclosureDefinition d)
        {
            if (d == null)
                return false;
            return string.Equals(d.Code, Localization2.UiStrings.DQv(), StringComparison.OrdinalIgnoreCase)
                   || string.Equals(d.Code, Localization2.UiStrings.DQW(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reuses the first open MDI child of type T without any key check, so repeated calls under
        /// a container keep returning one instance per type. None of the period arguments reach the
        /// form.
        /// </summary>
        private static T ActivateWpfAgingMdiChild<T>(Form ownerForm, IWin32Window owner)
            where T : Form, new()
        {
            if (ownerForm != null)
            {
                foreach (Form child in ownerForm.MdiChildren)
                {
                    if (!(child is T match))
                        continue;
                    match.BringToFront();
                    match.Activate();
                    return match;
                }

                // MdiParent is set before Show so the form opens inside the container and not as a
                // separate top-level window.
                T createdMdi = new T { MdiParent = ownerForm };
                createdMdi.Show();
                createdMdi.BringToFront();
                createdMdi.Activate();
                return createdMdi;
            }

            // Without a container the form is shown modeless and without an owner; the owner
            // argument is not used in this method.
            T created = new T();
            created.Show();
            return created;
        }

        /// <summary>
        /// Checks in order: a main-window wrapper whose MainForm is an MDI container, then the
        /// owner form itself if it is a container, then that form's MDI parent. For example, a call
        /// from an MDI child returns its parent, so new screens open beside it.
        /// </summary>
        private static Form ResolveWinForm(IWin32Window owner)
        {
            if (owner is IDaqiqMainWindow main && main.MainForm != null && main.MainForm.IsMdiContainer)
                return main.MainForm;
            if (owner is Form form)
            {
                if (form.IsMdiContainer)
                    return form;
                if (form.MdiParent != null)
                    return form.MdiParent;
            }

            return null;
        }

        /// <summary>
        /// Returns the parsed value, or 0 on failure; for example "4100" gives 4100, while "41A" or
        /// null gives 0.
        /// </summary>
        private static int ResolveCode(string s)
        {
            if (!int.TryParse(s, out int v))
                return 0;
            return v;
        }
    }
}
