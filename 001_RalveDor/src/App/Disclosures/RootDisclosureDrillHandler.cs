/*
 * Lets a drill-down on a statement root open a root-disclosures window. IsAllowed checks view
 * permission for the target's key, and Open checks the root code, then shows a new
 * FrmRootDisclosuresWpfHost through the tab host. TryReload never reuses an existing window.
 */
using System;

using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppForms.WpfNative.Reports.Screens;
using RalveDor.Permission;

namespace App.Disclosures
{
    /// <summary>
    /// Drill-down handler for a statement chart-of-accounts root
    /// (payload <see cref="RootDisclosureDrill"/>): opens a
    /// FrmRootDisclosuresWpfHost on the drilled root.
    /// </summary>
    internal sealed class RootDisclosureDrillHandler : IDrillDownHandler
    {
        public Type TargetType
        {
            get { return typeof(RootDisclosureDrill); }
        }

        public bool IsAllowed(DrillTarget target, out string reason)
        {
            PermissionRecord permission = PermissionService.For(target.PermissionKey);
            // A missing permission record counts as denied; reason gets a message only when access
            // is denied and is null otherwise.
            bool allowed = permission != null && permission.CanView;
            reason = allowed ? null : Messages.MessageTexts.aMu();
            return allowed;
        }

        public System.Windows.Forms.Form Open(DrillTarget target, System.Windows.Forms.IWin32Window owner, IDrillTabHost host)
        {
            RootDisclosureDrill payload = (RootDisclosureDrill)target;
            // The cast throws if target is not a RootDisclosureDrill, and a root code of zero or
            // less throws before any window is created.
            if (payload.RootCode <= 0)
            {
                throw new InvalidOperationException(Messages.MessageTexts.aMV());
            }
            FrmRootDisclosuresWpfHost window = new FrmRootDisclosuresWpfHost();
            // The payload is set before showing because the window builds its title and report
            // surface from InitialContext.
            window.InitialContext = payload;
            host.Show(window, payload.Title, owner);
            return window;
        }

        public bool TryReload(System.Windows.Forms.Form existing, DrillTarget target)
        {
            // Returning false means an open window is never refreshed with a new target.
            return false;
        }
    }
}
