/*
 * Hosts the installment plan tracking surface under the invoice permission key and lets callers
 * filter it by invoice or by account. A filter requested before BuildSurface has created the
 * surface is parked in the pending fields. InitializeSurfaceContent initialises the surface, then
 * applies and clears any parked invoice filter and then any parked account filter, in that order.
 * Once the surface exists, filter calls go straight to it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Media.Animation;
using DevExpress.XtraEditors;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using RalveDor.Permission;
using RalveDor.AppForms.Settings;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Columns;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// Host for the installment plan tracking surface.
    /// </summary>
    public sealed class FrmInstallmentsWpfHost : SettingsSectionHostBase
    {
        protected override string PermissionKey
        {
            get { return "FrmInvoice"; }
        }

        protected override string TitleText
        {
            get { return MelroliaContent.DocInstallmentsPlanTitle; }
        }

        private WpfNative.InstallmentsTrackingWpfSurface _surface;
        /// <summary>
        /// Parked filter values; null or zero mean nothing is waiting.
        /// </summary>
        private string _pendingInvoiceCode;
        private int _pendingAccountId;
        private string _pendingAccountName;

        protected override UIElement BuildSurface(bool canEdit)
        {
            _surface = new WpfNative.InstallmentsTrackingWpfSurface(this, canEdit);
            return _surface;
        }

        protected override void InitializeSurfaceContent()
        {
            _surface.InitializeSurface();
            if (!string.IsNullOrWhiteSpace(_pendingInvoiceCode))
            {
                string code = _pendingInvoiceCode;
                // Cleared before the call so the parked filter is applied once only.
                _pendingInvoiceCode = null;
                _surface.FilterByInvoiceCode(code);
            }
            // An account filter counts as pending when either the id is positive or the name has
            // text, so a name-only request such as (0, "Cash") is still applied.
            if (_pendingAccountId > 0 || !string.IsNullOrWhiteSpace(_pendingAccountName))
            {
                int id = _pendingAccountId;
                string desc = _pendingAccountName;
                _pendingAccountId = 0;
                _pendingAccountName = null;
                _surface.FilterByAccount(id, desc);
            }
        }

        public void FilterByAccount(int accountId, string accountName)
        {
            // Only the latest request is kept: a second call before the surface exists overwrites
            // both values.
            if (_surface == null)
            {
                _pendingAccountId = accountId;
                _pendingAccountName = accountName;
                return;
            }
            _surface.FilterByAccount(accountId, accountName);
        }

        /// <summary>Filters the surface to the plans of the given invoice.</summary>
        public void FilterByInvoiceCode(string invoiceCode)
        {
            if (_surface == null)
            {
                _pendingInvoiceCode = invoiceCode;
                return;
            }
            _surface.FilterByInvoiceCode(invoiceCode);
        }
    }

}
