/*
 * Hosts the expense voucher surface in its own form. BuildSurface seeds the surface with SanadId
 * and copies its title changes into the form caption. InitializeSurfaceContent then initializes
 * the surface and adds a close guard that can save it. InitEditSanadFromOutside stores the id
 * until the surface exists, and after that asks the surface to open it.
 */
using RalveDor.AppForms.Settings;
using System.Windows;

namespace RalveDor.AppForms.Expenses
{
    /// <summary>سند المصروف كفورم WPF مستقل.</summary>
    public sealed class FrmExpenseEntryWpfHost : SettingsSectionHostBase
    {
        private ExpenseEntryWpfSurface _surface;

        public int SanadId { get; set; }

        protected override string PermissionKey => RalveDor.AppForms.AppFormPermissions.ExpenseEntry;

        /// <summary>
        /// A positive SanadId selects the edit title; zero or negative selects the new-voucher
        /// title.
        /// </summary>
        protected override string TitleText =>
            SanadId > 0
                ? RalveDor.Localization.AppLanguageManager.T("Expense_Title_EditDraft", "مصروف — تعديل سند")
                : RalveDor.Localization.AppLanguageManager.T("Expense_Title_New", "مصروف — سند جديد");

        protected override UIElement BuildSurface(bool canEdit)
        {
            _surface = new ExpenseEntryWpfSurface(this, PR)
            {
                InitialSanadId = SanadId
            };
            _surface.TitleChanged += title =>
            {
                // Ignores blank titles and updates that arrive after disposal, so the caption
                // keeps its last value.
                if (IsDisposed || string.IsNullOrWhiteSpace(title))
                    return;
                Text = title;
            };
            return _surface;
        }

        protected override void InitializeSurfaceContent()
        {
            _surface.InitializeSurface();
            RalveDor.AppForms.WpfNative.FormKit.WireCloseGuard(this, _surface.Tracker, () => _surface.TrySave());
        }

        public void InitEditSanadFromOutside(int sanadId)
        {
            // Before BuildSurface runs, only the id is kept; BuildSurface passes it on as
            // InitialSanadId.
            if (_surface == null)
            {
                SanadId = sanadId;
                return;
            }
            // SanadId changes only when the surface reports that it opened the voucher, so a
            // failed open keeps the previous id.
            if (_surface.OpenVoucherFromOutside(sanadId))
                SanadId = sanadId;
        }
    }
}
