using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace ItemEditor
{
    /// <summary>
    /// Lays children out as a masonry grid of one to three equal-width columns, putting each
    /// visible child under the column that is currently shortest. MeasureOverride chooses the
    /// column count and records which column each child goes to; ArrangeOverride replays that
    /// record. Arrange therefore depends on the state that the latest measure pass left in
    /// LastColumnCount and _assignment.
    /// </summary>
    internal sealed class ColumnFlowPanel : Panel
    {
        /// <summary>
        /// Widths in device-independent units that the available width must reach before two or
        /// three columns are used.
        /// </summary>
        public double TwoColumnMinWidth { get; set; } = 860;
        public double ThreeColumnMinWidth { get; set; } = 1100;
        /// <summary>
        /// With the default of 2, the three-column threshold is never used unless this is raised to
        /// 3 or more.
        /// </summary>
        public int MaxColumnCount { get; set; } = 2;
        /// <summary>
        /// Used both as the horizontal space between columns and as the vertical space after each
        /// child.
        /// </summary>
        public double Gap { get; set; } = 14;
        /// <summary>
        /// Written by the measure pass and read back by the arrange pass, so arrange uses the same
        /// column count that measure used.
        /// </summary>
        public int LastColumnCount { get; private set; } = 1;
        /// <summary>
        /// One entry per child, in InternalChildren order: the child's column index, or -1 when the
        /// child is collapsed. It is cleared and rebuilt on every measure pass.
        /// </summary>
        private readonly System.Collections.Generic.List<int> _assignment = new System.Collections.Generic.List<int>();

        private Size MeasureThreeColumn(Size availableSize)
        {
            // An unbounded width, such as inside a horizontally scrolling parent, is replaced by
            // 1400. With MaxColumnCount of 3 or more and the default thresholds, that gives three
            // columns.
            double width = double.IsInfinity(availableSize.Width) ? 1400 : availableSize.Width;
            // Example with MaxColumnCount 3 and the default thresholds: width 1200 gives 3
            // columns, 900 gives 2, and 800 gives 1.
            int columns = MaxColumnCount >= 3 && width >= ThreeColumnMinWidth ? 3 : (width >= TwoColumnMinWidth ? 2 : 1);
            // The gaps are subtracted before dividing. For example, a width of 1000 with 2 columns
            // and Gap 14 gives (1000 - 14) / 2 = 493. The clamp stops a very small width from
            // producing a negative column width.
            double columnWidth = columns > 1 ? Math.Max(0, (width - Gap * (columns - 1)) / columns) : width;
            LastColumnCount = columns;
            var heights = new double[columns];
            _assignment.Clear();
            foreach (UIElement child in InternalChildren)
            {
                // Every child is measured, collapsed ones included, at the column width with
                // unbounded height, so DesiredSize.Height is the child's natural height.
                child.Measure(new Size(columnWidth, double.PositiveInfinity));
                if (child.Visibility == Visibility.Collapsed) { _assignment.Add(-1); continue; }
                int target = 0;
                // Ties go to the lowest index. The first visible child lands in column 0, and the
                // next goes to column 1 because column 1 is still at zero height.
                for (int i = 1; i < columns; i++) if (heights[i] < heights[target]) target = i;
                _assignment.Add(target);
                // A gap is added after every child, so each column total includes one trailing
                // gap.
                heights[target] += child.DesiredSize.Height + Gap;
            }
            double tallest = 0;
            for (int i = 0; i < columns; i++) if (heights[i] > tallest) tallest = heights[i];
            // The trailing gap is removed from the tallest column. With no visible children this
            // would be -Gap, so the result is clamped to 0. The reported width is the whole
            // available width, or 1400 when the width was unbounded.
            return new Size(width, Math.Max(0, tallest - Gap));
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            return MeasureThreeColumn(availableSize);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // Guards against a zero column count so that the offsets array and the clamp below
            // stay valid.
            int columns = Math.Max(1, LastColumnCount);
            // The column width is recomputed from the final width, which can differ from the
            // measured width. The column count and child assignments are still taken from the
            // measure pass.
            double columnWidth = columns > 1 ? Math.Max(0, (finalSize.Width - Gap * (columns - 1)) / columns) : finalSize.Width;
            var offsets = new double[columns];
            for (int index = 0; index < InternalChildren.Count; index++)
            {
                UIElement child = InternalChildren[index];
                // A child added after the last measure pass has no recorded entry and is placed in
                // column 0.
                int column = (index < _assignment.Count) ? _assignment[index] : 0;
                // Collapsed children are arranged into an empty rectangle at the origin.
                if (column < 0) { child.Arrange(new Rect(0, 0, 0, 0)); continue; }
                // Clamps a recorded column that exceeds the current count so it does not index
                // past the offsets array.
                if (column >= columns) column = columns - 1;
                double height = child.DesiredSize.Height;
                // Example: with columnWidth 493 and Gap 14, column 1 starts at 1 * (493 + 14) =
                // 507.
                double left = column > 0 ? (column * (columnWidth + Gap)) : 0;
                child.Arrange(new Rect(left, offsets[column], columnWidth, height));
                offsets[column] += height + Gap;
            }
            return finalSize;
        }
    }
}

namespace ItemEditor
{
    /// <summary>
    /// Loads one account's currency settings from the database and decides whether a given currency
    /// is allowed for that account under its currency policy.
    /// </summary>
    internal sealed class AccountCurrencyService
    {
        private readonly RalveDor.Classes.DatabaseAccess _db;

        /// <param name="db">اتصال قاعدة البيانات (يُمرَّر من الواجهة أو يُنشأ داخلياً)</param>
        public AccountCurrencyService(RalveDor.Classes.DatabaseAccess db = null)
        {
            _db = db ?? new RalveDor.Classes.DatabaseAccess();
        }

        /// <summary>
        /// Holds one account's currency settings. Exists stays false when no account was loaded,
        /// and the other members keep their defaults in that case.
        /// </summary>
        public sealed class AccountInfo
        {
            public int AccountID { get; set; }
            public string AccountName { get; set; }
            public string CurrencyPolicy { get; set; } = Localization2.UiStrings.Icr();
            public int? DefaultCurrencyID { get; set; }
            public bool IsMonetary { get; set; }
            public bool AllowRevaluation { get; set; }
            public bool Exists { get; set; }
        }

        /// <summary>
        /// Never returns null. If the id is not positive or the query returns no rows, the result
        /// has only AccountID set and Exists false. Otherwise only the first row is read, through a
        /// query that takes the id as an Int32 parameter.
        /// </summary>
        public AccountInfo GetAccount(int accountId)
        {
            var info = new AccountInfo { AccountID = accountId };
            if (accountId <= 0) return info;

            var table = new System.Data.DataTable();
            _db.GetData(Localization2.UiStrings.Icq(),
                new[] { new MySql.Data.MySqlClient.MySqlParameter(Localization2.UiStrings.CPV(), MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = accountId } },
                table);
            if (table.Rows.Count == 0) return info;

            System.Data.DataRow row = table.Rows[0];
            info.Exists = true;
            // Each column that is DBNull falls back to a default: an empty name, the same default
            // policy as the initializer, or a null default currency.
            info.AccountName = row[Localization2.UiStrings.aa()] == DBNull.Value ? string.Empty : row[Localization2.UiStrings.aa()].ToString();
            info.CurrencyPolicy = row[Localization2.UiStrings.IcR()] == DBNull.Value ? Localization2.UiStrings.Icr() : row[Localization2.UiStrings.IcR()].ToString();
            info.DefaultCurrencyID = row[Localization2.UiStrings.IcS()] == DBNull.Value ? (int?)null : Convert.ToInt32(row[Localization2.UiStrings.IcS()]);
            // Both flags are true only when the stored value converts to exactly 1; DBNull and any
            // other number give false.
            info.IsMonetary = row[Localization2.UiStrings.bCz()] != DBNull.Value && Convert.ToInt32(row[Localization2.UiStrings.bCz()]) == 1;
            info.AllowRevaluation = row[Localization2.UiStrings.bcA()] != DBNull.Value && Convert.ToInt32(row[Localization2.UiStrings.bcA()]) == 1;
            return info;
        }

        /// <summary>
        /// Returns false only when a recognized policy rejects the currency, and in that case
        /// message holds text that includes the account name. Otherwise message is empty and the
        /// result is true. A non-positive id or an account that does not exist always passes.
        /// </summary>
        public bool CheckCurrency(int accountId, int currencyId, int baseCurrencyId, out string message)
        {
            message = string.Empty;
            if (accountId <= 0) return true;

            var account = GetAccount(accountId);
            if (!account.Exists) return true;

            // The stored policy is first reduced to one of three canonical values, so any stored
            // variant or unknown text is handled by the same branches.
            string policy = NormalizeCurrencyPolicy(account.CurrencyPolicy);
            if (string.Equals(policy, Localization2.UiStrings.ejY(), StringComparison.OrdinalIgnoreCase)) return true;

            // Missing ids fall back to each other. For example, currencyId 0 with base 1 gives 1
            // for both, so the check passes. If both are missing, both become 0 and are equal.
            int effectiveCurrency = currencyId > 0 ? currencyId : baseCurrencyId;
            int effectiveBase = baseCurrencyId > 0 ? baseCurrencyId : effectiveCurrency;

            if (string.Equals(policy, Localization2.UiStrings.Ics(), StringComparison.OrdinalIgnoreCase))
            {
                // Under this policy, any currency other than the effective base currency is
                // rejected.
                if (effectiveCurrency != effectiveBase)
                {
                    message = Localization2.UiStrings.IcT() + account.AccountName + Localization2.UiStrings.Ict();
                    return false;
                }
                return true;
            }

            if (string.Equals(policy, Localization2.UiStrings.IcU(), StringComparison.OrdinalIgnoreCase))
            {
                int defaultCurrency = account.DefaultCurrencyID ?? 0;
                // A missing or non-positive default currency imposes no restriction. Otherwise the
                // effective currency must match the default currency exactly.
                if (defaultCurrency > 0 && effectiveCurrency != defaultCurrency)
                {
                    message = Localization2.UiStrings.IcT() + account.AccountName + Localization2.UiStrings.Icu();
                    return false;
                }
            }

            // A policy that matches no branch above allows the currency.
            return true;
        }

        /// <summary>
        /// Null or whitespace input maps to the same value as unrecognized input. Otherwise the
        /// text is trimmed, three substrings are removed, and the result is upper-cased with the
        /// invariant culture. The result is then compared with == (ordinal, case-sensitive) against
        /// each branch's keys.
        /// </summary>
        public static string NormalizeCurrencyPolicy(string policy)
        {
            if (string.IsNullOrWhiteSpace(policy)) return Localization2.UiStrings.ejY();
            switch (policy.Trim().Replace(Localization2.UiStrings.pF(), string.Empty).Replace(Localization2.UiStrings.EmptyMarker(), string.Empty).Replace(Localization2.UiStrings.FieldSeparator(), string.Empty).ToUpperInvariant())
            {
                case var key when key == Localization2.UiStrings.bVd() || key == Localization2.UiStrings.ejY(): return Localization2.UiStrings.ejY();
                case var key when key == Localization2.UiStrings.bpn() || key == Localization2.UiStrings.Ics(): return Localization2.UiStrings.Ics();
                case var key when key == Localization2.UiStrings.Icv() || key == Localization2.UiStrings.IcU() || key == Localization2.UiStrings.IcV(): return Localization2.UiStrings.IcU();
                default: return Localization2.UiStrings.ejY();
            }
        }
    }
}

namespace ItemEditor
{
    /// <summary>
    /// Gives DevExpress GridLookUpEdit editors type-to-search behavior. While the user types, the
    /// display member is switched to a search-text column and the popup is opened and filtered by
    /// the typed text. Selecting a value, closing the popup, or pressing Escape, Enter or Tab ends
    /// typing mode, restores the display member and clears the filter. The event handlers share
    /// per-editor state held in a weak table.
    /// </summary>
    internal static class LookUpEditHelper
    {
        /// <summary>
        /// A ConditionalWeakTable holds state for each editor without keeping the editor alive once
        /// nothing else references it.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DevExpress.XtraEditors.GridLookUpEdit, LookUpState> States = new System.Runtime.CompilerServices.ConditionalWeakTable<DevExpress.XtraEditors.GridLookUpEdit, LookUpState>();

        private sealed class LookUpState
        {
            public bool UserTyping { get; set; }
            /// <summary>
            /// The display member that was in place before switching to the search column; null
            /// when nothing is switched.
            /// </summary>
            public string OriginalDisplayMember { get; set; }
            /// <summary>
            /// Until this time, OnTextChanged ignores text changes. This covers the text change
            /// caused by a selection, which would otherwise reopen the popup.
            /// </summary>
            public DateTime SuppressPopupUntil { get; set; } = DateTime.MinValue;
        }

        private const string FilterColumnsCodeName = "AccountCode;AccountName";
        private const string FilterColumnsCodeNamePhone = "AccountCode;AccountName;Phone";
        private const string SearchTextColumn = "SearchText";

        public static string GetFindFilterColumns(bool includePhone)
        {
            return includePhone ? Localization2.UiStrings.Icw() : Localization2.UiStrings.IcW();
        }

        /// <summary>
        /// Only a DataTable data source that has the search-text column qualifies; any other source
        /// type returns false.
        /// </summary>
        private static bool HasSearchTextColumn(DevExpress.XtraEditors.GridLookUpEdit edit)
        {
            var table = edit?.Properties?.DataSource as System.Data.DataTable;
            return table != null && table.Columns.Contains(Localization2.UiStrings.eIW());
        }

        /// <summary>
        /// Returns early when the search column is already displayed, so the saved original is
        /// never overwritten with the search column's own name.
        /// </summary>
        private static void UseSearchTextDisplay(DevExpress.XtraEditors.GridLookUpEdit edit, LookUpState state)
        {
            if (edit == null || state == null) return;
            if (!HasSearchTextColumn(edit)) return;
            if (string.Equals(edit.Properties.DisplayMember, Localization2.UiStrings.eIW(), StringComparison.Ordinal)) return;
            state.OriginalDisplayMember = edit.Properties.DisplayMember;
            edit.Properties.DisplayMember = Localization2.UiStrings.eIW();
        }

        /// <summary>
        /// Restores only when an original was saved and the search column is still displayed. The
        /// saved name is then cleared, so a repeated call does nothing.
        /// </summary>
        private static void RestoreDisplayMember(DevExpress.XtraEditors.GridLookUpEdit edit, LookUpState state)
        {
            if (edit == null || state == null) return;
            if (string.IsNullOrEmpty(state.OriginalDisplayMember)) return;
            if (!string.Equals(edit.Properties.DisplayMember, Localization2.UiStrings.eIW(), StringComparison.Ordinal)) return;
            edit.Properties.DisplayMember = state.OriginalDisplayMember;
            state.OriginalDisplayMember = null;
        }

        /// <summary>
        /// Handlers are removed before being added, so calling this more than once on the same
        /// editor does not stack subscriptions. If the editor has no view, the method returns
        /// before any setting or handler is applied.
        /// </summary>
        public static void ConfigureLookUpEdit(DevExpress.XtraEditors.GridLookUpEdit edit, bool includePhone = false)
        {
            if (edit == null) return;
            var view = edit.Properties.View;
            if (view == null) return;

            edit.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
            edit.Properties.PopupFilterMode = DevExpress.XtraEditors.PopupFilterMode.StartsWith;
            // The popup does not open on the first keystroke by itself; ApplySearch opens it from
            // OnTextChanged instead.
            edit.Properties.ImmediatePopup = false;
            edit.Properties.ValidateOnEnterKey = true;
            edit.Properties.BestFitMode = DevExpress.XtraEditors.Controls.BestFitMode.BestFitResizePopup;
            edit.Properties.PopupFormSize = new System.Drawing.Size(650, 340);

            view.OptionsFind.FindFilterColumns = GetFindFilterColumns(includePhone);
            view.OptionsFind.AlwaysVisible = true;
            view.OptionsView.ShowGroupPanel = false;
            view.OptionsView.ShowIndicator = false;
            view.OptionsSelection.EnableAppearanceFocusedCell = false;
            view.OptionsBehavior.Editable = false;
            view.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFullFocus;

            edit.QueryPopUp -= OnQueryPopUp;
            edit.QueryPopUp += OnQueryPopUp;
            edit.CloseUp -= OnCloseUp;
            edit.CloseUp += OnCloseUp;
            edit.EditValueChanged -= OnEditValueChanged;
            edit.EditValueChanged += OnEditValueChanged;
            edit.KeyDown -= OnKeyDown;
            edit.KeyDown += OnKeyDown;
            edit.TextChanged -= OnTextChanged;
            edit.TextChanged += OnTextChanged;
        }

        /// <summary>
        /// Builds a repository item for in-place grid editors with the same popup settings as
        /// ConfigureLookUpEdit. It attaches none of this class's event handlers.
        /// PopulateViewColumns runs after DataSource is set, so the view's columns come from the
        /// table. configureView runs last, so it can override any setting made here.
        /// </summary>
        public static DevExpress.XtraEditors.Repository.RepositoryItemGridLookUpEdit CreateLookUpRepository(System.Data.DataTable source, bool acceptText, bool includePhone, Action<DevExpress.XtraGrid.Views.Grid.GridView> configureView)
        {
            var repository = new DevExpress.XtraEditors.Repository.RepositoryItemGridLookUpEdit();
            var view = new DevExpress.XtraGrid.Views.Grid.GridView();
            repository.View = view;
            repository.DataSource = source;
            repository.DisplayMember = Localization2.UiStrings.aa();
            repository.ValueMember = Localization2.UiStrings.ey();
            repository.NullText = string.Empty;
            repository.ValidateOnEnterKey = true;
            repository.BestFitMode = DevExpress.XtraEditors.Controls.BestFitMode.BestFitResizePopup;
            repository.ImmediatePopup = false;
            repository.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
            repository.PopupFilterMode = DevExpress.XtraEditors.PopupFilterMode.StartsWith;
            repository.AcceptEditorTextAsNewValue = acceptText ? DevExpress.Utils.DefaultBoolean.True : DevExpress.Utils.DefaultBoolean.False;
            repository.PopupFormSize = new System.Drawing.Size(650, 340);
            repository.PopulateViewColumns();
            view.OptionsView.ShowIndicator = false;
            view.OptionsView.ShowGroupPanel = false;
            view.OptionsSelection.EnableAppearanceFocusedCell = false;
            view.OptionsBehavior.Editable = false;
            view.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFullFocus;
            view.OptionsFind.FindFilterColumns = GetFindFilterColumns(includePhone);
            view.OptionsFind.AlwaysVisible = true;
            configureView?.Invoke(view);
            return repository;
        }

        /// <summary>
        /// Escape, Enter and Tab end typing mode. Keys that IsTypingKey accepts start it. Every
        /// other key, such as the arrow keys, leaves the state unchanged.
        /// </summary>
        private static void OnKeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            var edit = sender as DevExpress.XtraEditors.GridLookUpEdit;
            if (edit == null) return;

            var state = GetState(edit);
            if (e.KeyCode == System.Windows.Forms.Keys.Escape || e.KeyCode == System.Windows.Forms.Keys.Return || e.KeyCode == System.Windows.Forms.Keys.Tab)
            {
                state.UserTyping = false;
                RestoreDisplayMember(edit, state);
            }
            else if (IsTypingKey(e.KeyData))
            {
                // The display is switched only on the first typing key of a typing session, so
                // OriginalDisplayMember keeps the value from before typing began.
                if (!state.UserTyping) UseSearchTextDisplay(edit, state);
                state.UserTyping = true;
                // Typing cancels any suppression window, so text typed right after a selection is
                // still searched.
                state.SuppressPopupUntil = DateTime.MinValue;
            }
        }

        private static void OnQueryPopUp(object sender, CancelEventArgs e)
        {
            var edit = sender as DevExpress.XtraEditors.GridLookUpEdit;
            if (edit == null) return;

            var view = edit.Properties.View;
            if (view == null) return;

            // When the popup opens without typing, the full list is shown. While typing, the
            // current text is applied as the filter without asking for another popup.
            if (!GetState(edit).UserTyping) view.ClearFindFilter();
            else ApplySearch(edit, false);
        }

        private static void OnTextChanged(object sender, EventArgs e)
        {
            var edit = sender as DevExpress.XtraEditors.GridLookUpEdit;
            if (edit == null || !edit.Focused) return;

            var state = GetState(edit);
            // Text changes inside the window set by a selection or close are ignored.
            if (DateTime.Now < state.SuppressPopupUntil) return;

            if (!state.UserTyping) return;
            ApplySearch(edit, true);
        }

        private static void OnEditValueChanged(object sender, EventArgs e)
        {
            var edit = sender as DevExpress.XtraEditors.GridLookUpEdit;
            if (edit == null) return;

            var state = GetState(edit);
            state.UserTyping = false;
            // Opens a 450 ms window during which text changes caused by the new value do not
            // trigger a search.
            state.SuppressPopupUntil = DateTime.Now.AddMilliseconds(450);
            RestoreDisplayMember(edit, state);
            edit.Properties.View?.ClearFindFilter();
        }

        /// <summary>
        /// Applies the same reset as OnEditValueChanged, including the 450 ms suppression window.
        /// </summary>
        private static void OnCloseUp(object sender, DevExpress.XtraEditors.Controls.CloseUpEventArgs e)
        {
            var edit = sender as DevExpress.XtraEditors.GridLookUpEdit;
            if (edit == null) return;

            var state = GetState(edit);
            state.UserTyping = false;
            state.SuppressPopupUntil = DateTime.Now.AddMilliseconds(450);
            RestoreDisplayMember(edit, state);
            edit.Properties.View?.ClearFindFilter();
        }

        /// <summary>
        /// Empty or whitespace text clears the filter, but only when the popup is open. Otherwise,
        /// if showPopup is set and the editor is focused, has a handle, is enabled and is not
        /// read-only, the popup is opened first.
        /// </summary>
        private static void ApplySearch(DevExpress.XtraEditors.GridLookUpEdit edit, bool showPopup)
        {
            if (edit == null || edit.IsDisposed) return;

            var view = edit.Properties.View;
            if (view == null) return;

            string text = (edit.Text ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(text))
            {
                if (edit.IsPopupOpen) view.ClearFindFilter();
                return;
            }

            if (showPopup && edit.Focused && !edit.IsPopupOpen && edit.IsHandleCreated && edit.Enabled && !edit.Properties.ReadOnly)
            {
                // If ShowPopup throws either of these exceptions, the popup stays closed and the
                // filter below is skipped.
                try { edit.ShowPopup(); }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
            }

            // The filter is applied only when the popup is actually open.
            if (edit.IsPopupOpen) view.ApplyFindFilter(text);
        }

        private static LookUpState GetState(DevExpress.XtraEditors.GridLookUpEdit edit)
        {
            // GetValue creates the state on first access, so callers never receive null.
            return States.GetValue(edit, _ => new LookUpState());
        }

        private static bool IsTypingKey(System.Windows.Forms.Keys keyData)
        {
            // Modifier bits are masked off, so Shift+A and Ctrl+C count as the letters A and C.
            // Home, End and the arrow keys return false.
            System.Windows.Forms.Keys key = keyData & System.Windows.Forms.Keys.KeyCode;
            if (key >= System.Windows.Forms.Keys.A && key <= System.Windows.Forms.Keys.Z) return true;
            if (key >= System.Windows.Forms.Keys.D0 && key <= System.Windows.Forms.Keys.D9) return true;
            if (key >= System.Windows.Forms.Keys.NumPad0 && key <= System.Windows.Forms.Keys.NumPad9) return true;

            switch (key)
            {
                case System.Windows.Forms.Keys.Back:
                case System.Windows.Forms.Keys.Space:
                case System.Windows.Forms.Keys.Delete:
                case System.Windows.Forms.Keys.Multiply:
                case System.Windows.Forms.Keys.Add:
                case System.Windows.Forms.Keys.Subtract:
                case System.Windows.Forms.Keys.Decimal:
                case System.Windows.Forms.Keys.Divide:
                case System.Windows.Forms.Keys.Oemplus:
                case System.Windows.Forms.Keys.Oemcomma:
                case System.Windows.Forms.Keys.OemMinus:
                case System.Windows.Forms.Keys.OemPeriod:
                    return true;
                default:
                    return false;
            }
        }
    }
}
