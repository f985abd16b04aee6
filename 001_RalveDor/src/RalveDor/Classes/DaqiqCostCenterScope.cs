/*
 * Restricts the current user to one cost center: a signed-in non-administrator whose settings hold
 * a positive center and who lacks the change-center permission for the given form is locked to it.
 * Enforce, EnforceNullable and CanAccessCenter turn that lock into a chosen or allowed center,
 * accepting descendants found through CostCenterHierarchyService.SubtreeIds. The Apply methods cut
 * WPF and DevExpress pickers down to the locked center and its subtree, preselect it, and disable
 * or make read-only a picker left with one row.
 */
global using MelroliaCostCenterScope = RalveDor.Classes.DaqiqCostCenterScope;
using App;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;

namespace RalveDor.Classes
{
    /// <summary>
    /// عزل المستخدم العادي داخل الوحدات والتقارير والشاشات على مركز الكلفة المرتبط بحسابه.
    /// المدير وكل من يملك صلاحية «تغيير مركز الكلفة» لا يُفعَّل عليه القصر.
    /// </summary>
    public static class DaqiqCostCenterScope
    {
        public const string IsolationTooltip = "محصور بمركز الكلفة المرتبط بحسابك — لتغيير المركز يتطلب منح صلاحية «تغيير مركز الكلفة».";

        public static bool IsLocked => GetLockedCenterId() > 0;

        public static int LockedCenterId => GetLockedCenterId();

        public static bool IsLockedForForm(string formName)
        {
            return GetLockedCenterId(formName) > 0;
        }

        public static int GetLockedCenterId(string formName = null)
        {
            // Returns 0, meaning not locked, when no user is signed in, for administrators, when
            // no positive center is set, when the user may change the center for this form, and
            // when any of these checks throws.
            try
            {
                if (Auth.CurrentUser == null) return 0;
                if (PermissionService.IsCurrentUserAdministrator) return 0;
                int c = AppSettings2.Default != null ? AppSettings2.Default.CurrentCostCenterID : 0;
                if (c <= 0) return 0;
                if (PermissionService.CanCurrentUserChangeCostCenter(formName)) return 0;
                return c;
            }
            catch { return 0; }
        }

        public static int Enforce(int requestedCenterId, string formName = null)
        {
            // Unlocked callers get their request back. A locked user keeps a requested strict
            // descendant of the locked center; anything else, including 0 and unrelated centers,
            // becomes the lock. Example: locked to 4 with child 7, requests 7, 12 and 0 give 7, 4
            // and 4.
            int lock_id = GetLockedCenterId(formName);
            if (lock_id <= 0)
                return requestedCenterId;
            if (requestedCenterId > 0 && requestedCenterId != lock_id && IsDescendantOf(lock_id, requestedCenterId))
                return requestedCenterId;
            return lock_id;
        }

        public static int? EnforceNullable(int? requestedCenterId, string formName = null)
        {
            // Same rule as Enforce, except that an unlocked user's null stays null while a locked
            // user's null becomes the locked center.
            int lock_id = GetLockedCenterId(formName);
            if (lock_id <= 0)
                return requestedCenterId;
            if (requestedCenterId.HasValue && requestedCenterId.Value > 0 &&
                requestedCenterId.Value != lock_id && IsDescendantOf(lock_id, requestedCenterId.Value))
                return requestedCenterId.Value;
            return lock_id;
        }

        public static bool CanAccessCenter(int? documentCenterId, string formName = null, bool allowSubtree = true, bool allowGlobal = false)
        {
            // Without a lock everything passes; with one, the locked center itself always passes
            // and its descendants only when allowSubtree is true.
            int lock_id = GetLockedCenterId(formName);
            if (lock_id <= 0) return true;
            // When locked, a document without a center is denied unless the caller allows global documents.
            if (!documentCenterId.HasValue || documentCenterId.Value <= 0) return allowGlobal;
            if (documentCenterId.Value == lock_id) return true;
            return allowSubtree && IsDescendantOf(lock_id, documentCenterId.Value);
        }

        public static bool IsDescendantOf(int parentCenterId, int candidateCenterId)
        {
            // A center counts as its own descendant; the lookup calls SubtreeIds directly, so it
            // ignores the roll-up flag, and any exception there answers false.
            if (parentCenterId <= 0 || candidateCenterId <= 0) return false;
            if (parentCenterId == candidateCenterId) return true;
            try
            {
                foreach (int id in CostCenterHierarchyService.SubtreeIds(parentCenterId))
                    if (id == candidateCenterId)
                        return true;
            }
            catch { }
            return false;
        }

        public static string GetCenterName(int centerId)
        {
            if (centerId <= 0) return "غير مرتبط";
            // A missing center, a blank name or a failed load falls back to a label built from the
            // id.
            try
            {
                var nodes = CostCenterHierarchyService.Nodes();
                if (nodes != null && nodes.TryGetValue(centerId, out var n) && n != null && !string.IsNullOrWhiteSpace(n.CenterName))
                    return n.CenterName;
            }
            catch { }
            return "مركز #" + centerId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>يصفّي WPF ComboBox: المركز + فروعه فقط (للمحصور).</summary>
        public static bool ApplyToWpfCombo<T>(ComboBox combo, Func<T, int> idSelector, string formName = null)
        {
            if (combo == null || idSelector == null) return false;
            // Unlocked, the combo is re-enabled and left unfiltered, and false tells the caller
            // nothing was applied.
            int lock_id = GetLockedCenterId(formName);
            if (lock_id <= 0)
            {
                combo.IsEnabled = true;
                return false;
            }

            // The bound source is replaced by a new List<T> holding only matching items; elements
            // not of type T or with a non-positive id are dropped and the original source is not
            // kept.
            IEnumerable src = combo.ItemsSource;
            if (src != null)
            {
                var filtered = new List<T>();
                T selected = default;
                bool hasSelected = false;
                foreach (object o in src)
                {
                    if (!(o is T item)) continue;
                    int id = idSelector(item);
                    if (id <= 0) continue;
                    // Keeps only the locked center and its descendants. If none remain,
                    // the empty list is bound and the combo is disabled.
                    if (id != lock_id && !IsDescendantOf(lock_id, id)) continue;
                    filtered.Add(item);
                    if (id == lock_id)
                    {
                        selected = item;
                        hasSelected = true;
                    }
                }
                if (filtered.Count > 0)
                {
                    combo.ItemsSource = filtered;
                    if (hasSelected)
                        combo.SelectedItem = selected;
                    else
                        combo.SelectedIndex = 0;
                }
                else
                    combo.ItemsSource = filtered;
            }

            // The combo stays usable only when more than one choice remains, so a lone locked
            // center cannot be changed.
            combo.IsEnabled = combo.Items.Count > 1;
            combo.ToolTip = IsolationTooltip;
            return true;
        }

        /// <summary>يطبق على WPF ComboBox مربوط كـ DataView لجدول مراكز.</summary>
        public static bool ApplyToWpfDataCombo(ComboBox combo, string valueField = "CenterID", string formName = null)
        {
            if (combo == null) return false;
            int lock_id = GetLockedCenterId(formName);
            if (lock_id <= 0)
            {
                combo.IsEnabled = true;
                return false;
            }

            int rows = 0;
            // Rows are read from the whole underlying table and copied into a clone, leaving the
            // original table untouched.
            if (combo.ItemsSource is System.Data.DataView dv && dv.Table != null && dv.Table.Columns.Contains(valueField))
            {
                var dt = dv.Table.Clone();
                foreach (System.Data.DataRow r in dv.Table.Rows)
                {
                    if (r[valueField] == System.DBNull.Value) continue;
                    int id = Convert.ToInt32(r[valueField]);
                    if (id <= 0) continue;
                    if (id != lock_id && !IsDescendantOf(lock_id, id)) continue;
                    dt.ImportRow(r);
                }
                rows = dt.Rows.Count;
                combo.ItemsSource = dt.DefaultView;
            }

            // The lock id is selected when an item matches it, otherwise the first item is chosen.
            combo.SelectedValue = lock_id;
            if (combo.SelectedIndex < 0 && combo.Items.Count > 0)
                combo.SelectedIndex = 0;
            combo.IsEnabled = rows > 1;
            combo.ToolTip = IsolationTooltip;
            return true;
        }

        /// <summary>يصفّي LookUpEdit على جدول مراكز كلفة: المركز + فروعه فقط.</summary>
        public static bool ApplyToLookUpEdit(LookUpEdit lkp, string valueMember = "CenterID", string formName = null)
        {
            if (lkp == null) return false;
            int lock_id = GetLockedCenterId(formName);
            // Unlike the WPF variants, an unlocked editor is returned untouched rather than
            // re-enabled.
            if (lock_id <= 0) return false;

            int rows = 0;
            if (lkp.Properties.DataSource is DataTable dt && dt.Columns.Contains(valueMember))
            {
                var filtered = dt.Clone();
                foreach (DataRow r in dt.Rows)
                {
                    if (r[valueMember] == DBNull.Value) continue;
                    int id = Convert.ToInt32(r[valueMember]);
                    if (id <= 0) continue;
                    if (id != lock_id && !IsDescendantOf(lock_id, id)) continue;
                    filtered.ImportRow(r);
                }
                rows = filtered.Rows.Count;
                // An empty result leaves the original DataSource bound, but rows stays 0, so the
                // editor still becomes read-only.
                if (filtered.Rows.Count > 0)
                    lkp.Properties.DataSource = filtered;
            }

            lkp.EditValue = lock_id;
            lkp.Properties.ReadOnly = rows <= 1;
            // Null input is turned off so the user cannot clear the center written into EditValue.
            lkp.Properties.AllowNullInput = DefaultBoolean.False;
            lkp.ToolTip = IsolationTooltip;
            return true;
        }
    }
}
