/*
 * Opens a named navigation screen as a drill target, with the permission check skipped when the
 * target has no permission key.
 */
using System;
using System.Windows.Forms;
using RalveDor.AppForms.Home;
using RalveDor.AppForms.WpfNative.Reports;

namespace DrillHandlers
{
    internal sealed class NavScreenDrillHandler : RalveDor.AppForms.WpfNative.Reports.IDrillDownHandler
    {
        public Type TargetType => typeof(RalveDor.AppForms.WpfNative.Reports.NavScreenDrill);

        public bool IsAllowed(RalveDor.AppForms.WpfNative.Reports.DrillTarget target, out string reason)
        {
            // A blank permission key means no gate, so the screen opens for every user.
            if (string.IsNullOrWhiteSpace(target.PermissionKey))
            {
                reason = null;
                return true;
            }

            RalveDor.Permission.PermissionRecord permission =
                RalveDor.Permission.PermissionService.For(target.PermissionKey);
            bool ok = permission != null && permission.CanView;
            reason = ok ? null : "لا تملك صلاحية فتح " + target.Title;
            return ok;
        }

        public Form Open(RalveDor.AppForms.WpfNative.Reports.DrillTarget target, IWin32Window owner, RalveDor.AppForms.WpfNative.Reports.IDrillTabHost host)
        {
            var nav = (RalveDor.AppForms.WpfNative.Reports.NavScreenDrill)target;
            // An unknown nav name yields null, and Open returns null without showing anything. The
            // service still reports Opened but tracks no form.
            var form = NavigationRouter.CreateScreen(nav.NavName);
            if (form == null)
                return null;

            host.Show(form, nav.Title, owner);
            return form;
        }

        public bool TryReload(Form existing, RalveDor.AppForms.WpfNative.Reports.DrillTarget target)
        {
            // No reload, so a reused screen is only brought to front.
            return false;
        }
    }
}
