/*
 * Opens a journal entry for a drill target by passing its entry id to the register review
 * navigation service instead of returning a tracked form.
 */
using System;
using System.Windows.Forms;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.Permission;

namespace DrillHandlers
{
    internal sealed class JournalEntryDrillHandler : RalveDor.AppForms.WpfNative.Reports.IDrillDownHandler
    {
        public Type TargetType => typeof(RalveDor.AppForms.WpfNative.Reports.JournalEntryDrill);

        public bool IsAllowed(RalveDor.AppForms.WpfNative.Reports.DrillTarget target, out string reason)
        {
            PermissionRecord permission = PermissionService.For(target.PermissionKey);
            // Both rights must pass: view, and navigation as judged by
            // PermissionUI.HasDirectOrSupervisor using the CanNavigate and
            // RequireSupervisorNavigate selectors.
            bool ok = permission != null && permission.CanView
                      && RalveDor.Permission.PermissionUI.HasDirectOrSupervisor(permission, r => r.CanNavigate, r => r.RequireSupervisorNavigate);
            reason = ok ? null : "لا تملك صلاحية استعراض قيد اليومية";
            return ok;
        }

        public Form Open(RalveDor.AppForms.WpfNative.Reports.DrillTarget target, IWin32Window owner, RalveDor.AppForms.WpfNative.Reports.IDrillTabHost host)
        {
            var je = (RalveDor.AppForms.WpfNative.Reports.JournalEntryDrill)target;

            // A non-positive id throws, and the service turns it into a logged Failed outcome.
            if (je.RegHeadId <= 0)
                throw new InvalidOperationException("لا يمكن تحديد القيد المطلوب.");

            // The navigation service gets the owner's form, which is null when the owner is not a
            // Control.
            var nav = new RalveDor.RegReviewNavigationService(RalveDor.AppForms.WpfNative.Reports.FallbackDrillTabHost.AsHostForm(owner));
            nav.OpenReg(je.RegHeadId);
            // Because this returns null, the service records no open form, so every repeat drill
            // on the same entry calls OpenReg again.
            return null;
        }

        public bool TryReload(Form existing, RalveDor.AppForms.WpfNative.Reports.DrillTarget target)
        {
            return false;
        }
    }
}
