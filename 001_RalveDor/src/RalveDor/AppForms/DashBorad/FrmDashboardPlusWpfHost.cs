/*
 * Hosts the dashboard report surface in a form. When the surface is created, it builds the
 * dashboard's visibility flags from the form's permission record. Whenever the form is activated
 * or becomes visible, it calls RefreshIfStale on the surface.
 */
using System;
using RalveDor.Permission;
using RalveDor.AppForms.WpfNative.Reports;
using AiTopicModels;

namespace RalveDor.AppForms.DashBorad
{
    public sealed class FrmDashboardPlusWpfHost : DaqiqReportHost
    {
        /// <summary>
        /// The permission lookup is keyed by the type name of FrmDashboardPlus, not by this class's
        /// name.
        /// </summary>
        protected override string LegacyPermissionKey { get { return typeof(FrmDashboardPlus).Name; } }

        protected override string TitleText
        {
            get { return DashboardPlusResources.Text("WindowTitle", "داشبورد هوشمند مالی و سود-ضرر"); }
        }

        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            // When PR is null, all three flags are false, so the surface gets no profit, cost or
            // detail access. The details flag comes from CanViewDashboardData.
            PermissionRecord legacyPermission = PR;
            DashboardPermissions visibility = new DashboardPermissions(
                legacyPermission != null && legacyPermission.CanViewProfit,
                legacyPermission != null && legacyPermission.CanViewCost,
                legacyPermission != null && legacyPermission.CanViewDashboardData);
            return new DashboardReportSurface(this, permissions, visibility);
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // The base handler runs first; every activation then calls RefreshIfStale.
            RefreshVisibleNativeView();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Refreshes only when the form becomes visible, not when it is hidden.
            if (Visible)
            {
                RefreshVisibleNativeView();
            }
        }

        private void RefreshVisibleNativeView()
        {
            DashboardReportSurface view = Surface as DashboardReportSurface;
            // Does nothing when the surface is not a DashboardReportSurface or the form has been
            // disposed.
            if (view != null && !IsDisposed)
            {
                view.RefreshIfStale();
            }
        }
    }
}
