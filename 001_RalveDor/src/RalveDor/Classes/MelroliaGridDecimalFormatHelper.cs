/*
 * Applies one numeric pattern to DevExpress grid columns, in-place repository editors and
 * standalone editors, so decimals show thousands grouping and only the fraction digits they
 * actually have. ApplySmartDecimalFormat picks columns whose field names match a set of names, and
 * ApplyToColumn formats each one, its in-place editor (through ApplyToRepositoryItem) and its
 * summary items. Spin editors also get an edit mask and a step of at least 1, and editable ones
 * are handed to MelroliaDevExpressMathEditorHelper. FormatValue gives the same text for a value
 * shown outside a grid, turning unreadable input into 0.
 */
global using DaqiqGridDecimalFormatHelper = RalveDor.Classes.MelroliaGridDecimalFormatHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.Classes
{
    /// <summary>
    /// Shared DevExpress display/edit format for money and quantity fields.
    /// Short decimal fractions are displayed as written and are not padded to
    /// three digits; longer fractions remain complete with up to 28 decimals.
    /// </summary>
    public static class MelroliaGridDecimalFormatHelper
    {
        /// <summary>
        /// Each '#' prints a digit only when it is significant, and the separators come from the
        /// current culture. With '.' as the decimal sign, 1234.5 shows as "1,234.5", 1234 as
        /// "1,234" and 0.125 as "0.125". The 28 optional places match the largest scale a decimal
        /// can hold, so no stored fraction is cut short.
        /// </summary>
        public const string SmartDecimalFormat = "#,##0.############################";
        /// <summary>
        /// The same pattern wrapped as a composite format, because summary items take a "{0:...}"
        /// string rather than a bare pattern.
        /// </summary>
        public const string SmartSummaryFormat = "{0:#,##0.############################}";
        /// <summary>
        /// Used as the spin editor's input mask while editing, so the user can type a grouped
        /// integer part and up to 28 fraction digits.
        /// </summary>
        public const string SmartDecimalEditMask = "###,###,###,###,###,###,###,###,##0.############################";

        /// <summary>
        /// Built once when the class is first used. Entries are matched as case-insensitive
        /// substrings of column field names, not as whole names.
        /// </summary>
        private static readonly string[] MoneyQtyNames = new[]
        {
            UiStrings.QuantityField(), UiStrings.QuantityAltField(), UiStrings.XP(), UiStrings.mI(),
            UiStrings.PriceField(), UiStrings.PriceAltField(), UiStrings.Cyw(), UiStrings.aXZ(), UiStrings.IF(),
            UiStrings.TotalField(), UiStrings.cJO(), UiStrings.cJo(), UiStrings.Yh(), UiStrings.hX(),
            UiStrings.DiscountField(), UiStrings.aAk(), UiStrings.aae(), UiStrings.cJP(), UiStrings.nh(),
            UiStrings.ad(), UiStrings.bfE(), UiStrings.aAY(), UiStrings.WX(), UiStrings.Ww(), UiStrings.aVM(),
            UiStrings.BYo(), UiStrings.nd(), UiStrings.nD(), UiStrings.cJp(), UiStrings.aKb(), UiStrings.cJQ(),
            UiStrings.cJq(), UiStrings.cJR(), UiStrings.cJr(), UiStrings.CUu()
        };

        public static void ApplySmartDecimalFormat(GridView view, IEnumerable<string> extraFieldNames = null)
        {
            if (view == null) return;
            // A new set is built on each call, so extra names passed for one grid do not carry
            // over to later grids; OrdinalIgnoreCase also merges names that differ only in case.
            var names = new HashSet<string>(MoneyQtyNames, StringComparer.OrdinalIgnoreCase);
            // Blank extra names are dropped and the rest are trimmed before they are added.
            if (extraFieldNames != null)
                foreach (var name in extraFieldNames.Where(n => !string.IsNullOrWhiteSpace(n)))
                    names.Add(name.Trim());

            foreach (GridColumn col in view.Columns)
            {
                // Columns without a FieldName cannot be matched by name, so they keep whatever
                // format they already had.
                if (col == null || string.IsNullOrWhiteSpace(col.FieldName)) continue;
                if (!IsMoneyOrQtyField(col.FieldName, names)) continue;
                ApplyToColumn(col);
            }
        }

        public static void ApplyToColumn(GridColumn column)
        {
            if (column == null) return;
            // Setting FormatType to Numeric makes the grid apply FormatString as a number pattern.
            column.DisplayFormat.FormatType = FormatType.Numeric;
            column.DisplayFormat.FormatString = SmartDecimalFormat;
            if (column.ColumnEdit != null) ApplyToRepositoryItem(column.ColumnEdit);
            // Every summary item on the column receives the decimal pattern, whatever kind of
            // summary it is.
            foreach (GridColumnSummaryItem item in column.Summary)
                item.DisplayFormat = SmartSummaryFormat;
        }

        public static void ApplyToRepositoryItem(RepositoryItem editor)
        {
            if (editor == null) return;
            editor.DisplayFormat.FormatType = FormatType.Numeric;
            editor.DisplayFormat.FormatString = SmartDecimalFormat;
            editor.EditFormat.FormatType = FormatType.Numeric;
            // EditFormat gets the same pattern, so the text shown when editing starts is not
            // padded with extra fraction digits.
            editor.EditFormat.FormatString = SmartDecimalFormat;
            if (editor is RepositoryItemSpinEdit spin)
            {
                spin.IsFloatValue = true;
                // A zero or negative step is replaced with 1, so the spin buttons and arrow keys
                // still change the value.
                if (spin.Increment <= 0) spin.Increment = 1m;
                spin.Mask.EditMask = SmartDecimalEditMask;
                // With UseMaskAsDisplayFormat off, DisplayFormat controls how the value looks when
                // not being edited, and the mask applies only while typing.
                spin.Mask.UseMaskAsDisplayFormat = false;
                // Read-only spin editors are formatted but are not passed to the math editor
                // helper.
                if (!spin.ReadOnly) MelroliaDevExpressMathEditorHelper.AttachToRepositorySpinEdit(spin);
            }
        }

        public static void ApplyToBaseEdit(BaseEdit edit)
        {
            if (edit == null) return;
            edit.Properties.DisplayFormat.FormatType = FormatType.Numeric;
            edit.Properties.DisplayFormat.FormatString = SmartDecimalFormat;
            edit.Properties.EditFormat.FormatType = FormatType.Numeric;
            edit.Properties.EditFormat.FormatString = SmartDecimalFormat;
        }

        public static void ApplyToSpinEdit(SpinEdit edit)
        {
            if (edit == null) return;
            edit.Properties.IsFloatValue = true;
            if (edit.Properties.Increment <= 0) edit.Properties.Increment = 1m;
            edit.Properties.Mask.EditMask = SmartDecimalEditMask;
            edit.Properties.Mask.UseMaskAsDisplayFormat = false;
            edit.CustomDisplayText -= OnCustomDisplayText;
            ApplyToBaseEdit(edit);
            if (!edit.Properties.ReadOnly) MelroliaDevExpressMathEditorHelper.AttachToSpinEdit(edit, false);
        }

        private static void OnCustomDisplayText(object sender, DevExpress.XtraEditors.Controls.CustomDisplayTextEventArgs e)
        {
            // Null and DBNull leave the editor's own text as it is; any other value is reformatted
            // through FormatValue.
            if (e == null || e.Value == null || e.Value == DBNull.Value) return;
            e.DisplayText = FormatValue(e.Value);
        }

        public static void ApplyToControls(params Control[] controls)
        {
            if (controls == null) return;
            foreach (var c in controls)
            {
                // SpinEdit is tested first because a SpinEdit is also a BaseEdit and would
                // otherwise miss its mask and step. Controls that are not editors are ignored.
                if (c is SpinEdit spin) ApplyToSpinEdit(spin);
                else if (c is BaseEdit be) ApplyToBaseEdit(be);
            }
        }

        /// <summary>
        /// Never fails on text that cannot be read: "abc" converts to 0 and is shown as "0".
        /// </summary>
        public static string FormatValue(object value)
        {
            decimal d = ToDecimalSafe(value);
            return d.ToString(SmartDecimalFormat, System.Globalization.CultureInfo.CurrentCulture);
        }

        public static string FormatValue(decimal value)
        {
            return value.ToString(SmartDecimalFormat, System.Globalization.CultureInfo.CurrentCulture);
        }

        private static bool IsMoneyOrQtyField(string field, HashSet<string> knownNames)
        {
            // A column matches when its FieldName contains any known name anywhere, ignoring case.
            // For example, with "Cost" passed as an extra name, a field "TotalCost" is formatted.
            if (knownNames.Any(n => field.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0)) return true;
            return false;
        }

        /// <summary>
        /// Tries the types in order: null or DBNull, then decimal, double, float and bool (true
        /// gives 1, false gives 0), then text. A double or float that is NaN or too large for
        /// decimal makes Convert.ToDecimal throw OverflowException instead of returning 0.
        /// </summary>
        private static decimal ToDecimalSafe(object value)
        {
            if (value == null || value == DBNull.Value) return 0m;
            if (value is decimal dec) return dec;
            if (value is double d) return Convert.ToDecimal(d, System.Globalization.CultureInfo.InvariantCulture);
            if (value is float f) return Convert.ToDecimal(f, System.Globalization.CultureInfo.InvariantCulture);
            if (value is bool b) return b ? 1m : 0m;
            string s = Convert.ToString(value)?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(s)) return 0m;
            // Text is read with the current culture first, then with the invariant culture. So
            // "1.234,5" in a culture that uses a comma for decimals gives 1234.5, and text neither
            // culture accepts gives 0.
            if (decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out decimal r)) return r;
            if (decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out r)) return r;
            return 0m;
        }
    }
}
