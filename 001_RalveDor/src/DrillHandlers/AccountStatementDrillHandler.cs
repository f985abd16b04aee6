/*
 * Opens an account statement screen for a drill target that carries the account, date range and
 * cost-center filters. DrillDownService routes targets of this type here, checks IsAllowed first,
 * then calls Open, which builds the host form with those filters and passes it to the tab host.
 */
using System;
using System.Windows.Forms;
using RalveDor.AppForms.Accounts;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.Permission;

namespace DrillHandlers
{
    internal sealed class AccountStatementDrillHandler : RalveDor.AppForms.WpfNative.Reports.IDrillDownHandler
    {
        public Type TargetType => typeof(RalveDor.AppForms.WpfNative.Reports.AccountStatementDrill);

        public bool IsAllowed(RalveDor.AppForms.WpfNative.Reports.DrillTarget target, out string reason)
        {
            PermissionRecord permission = PermissionService.For(target.PermissionKey);
            // A missing permission record counts as denied, and only the view right is checked.
            bool ok = permission != null && permission.CanView;
            reason = ok ? null : "لا تملك صلاحية كشف الحساب";
            return ok;
        }

        public Form Open(DrillTarget target, IWin32Window owner, RalveDor.AppForms.WpfNative.Reports.IDrillTabHost host)
        {
            // The cast holds when the service calls Open, because it only routes targets that are
            // instances of TargetType.
            RalveDor.AppForms.WpfNative.Reports.AccountStatementDrill drill = (RalveDor.AppForms.WpfNative.Reports.AccountStatementDrill)target;
            // A zero or negative id throws, and DrillDownService.Open catches it, logs it and
            // returns a Failed outcome.
            if (drill.AccountId <= 0)
                throw new InvalidOperationException("الحساب المطلوب غير صالح.");

            var form = new FrmAccountStatementWpfHost
            {
                InitialAccountId = drill.AccountId,
                InitialAccountCode = drill.AccountCode,
                InitialAccountName = drill.AccountName,
                InitialDateFrom = drill.DateFrom,
                InitialDateTo = drill.DateTo,
                InitialCostCenterId = drill.CostCenterId,
                InitialIncludeChildCenters = drill.IncludeChildren
            };
            // Returning the shown form lets the service track it under the target's dedup key.
            host.Show(form, drill.Title, owner);
            return form;
        }

        public bool TryReload(Form existing, DrillTarget target)
        {
            // Because this returns false, a reused statement is only re-activated and keeps its
            // earlier filters.
            return false;
        }
    }
}
