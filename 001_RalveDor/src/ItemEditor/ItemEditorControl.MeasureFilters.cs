using System;
using System.Collections.Generic;
using System.Data;
using MySql.Data.MySqlClient;
using MessageTexts = Messages.MessageTexts;
using System.Windows.Controls;
using RalveDor;
using RalveDor.AppClasses.Items.Measure;
using RalveDor.AppForms.WpfNative;
using UiStrings = Localization2.UiStrings;

namespace ItemEditor
{
    internal sealed partial class ItemEditorControl : UserControl
    {
        // Filters of the measure card: the unit rows priced from the measure prices, the carton
        // and pallet lookup options (by the names ResolveUnitId creates them under), and the saved
        // pack units compared with the visible rows.

        private static bool IsPriceableUnitRow(ItemEditorUnitRow row) => row.UnitFactor > 0;

        private static bool IsCartonUnitOption(ItemEditorLookupItem unit) =>
            string.Equals(unit.Name?.Trim(), UiStrings.CartonUnitName(), StringComparison.OrdinalIgnoreCase);

        private static bool IsPalletUnitOption(ItemEditorLookupItem unit) =>
            string.Equals(unit.Name?.Trim(), UiStrings.PalletUnitName(), StringComparison.OrdinalIgnoreCase);

        private static string FormatUnitBalance(KeyValuePair<string, decimal> balance) =>
            balance.Key + " " + FormatQuantity(balance.Value);

        private static bool IsSavedPackUnit(MeasureUnit unit) => unit.ItemUnitID > 0 && !unit.IsDefault;

        private static bool IsSavedUnitRow(ItemEditorUnitRow row) => row.ItemUnitId > 0 && !row.IsDefault;

        /// <summary>The component picker's search: the picker query, filtered by the typed text when there is one.</summary>
        private DataTable SearchComponents(string text)
        {
            string term = (text ?? UiStrings.EmptyValueText()).Trim();
            var parameters = new List<MySqlParameter>();
            string where = UiStrings.EmptyValueText();
            if (term.Length > 0)
            {
                where = MessageTexts.PickerSearchFilter();
                parameters.Add(new MySqlParameter(UiStrings.PickerContainsParam(),
                    UiStrings.LikeWildcard() + FormKit.EscapeLike(term) + UiStrings.LikeWildcard()));
                parameters.Add(new MySqlParameter(UiStrings.PickerPrefixParam(),
                    FormKit.EscapeLike(term) + UiStrings.LikeWildcard()));
            }
            var table = new DataTable();
            _db.GetData(MessageTexts.PickerQueryHead()
                + RalveDor.Item.EffectiveItemNameSql(UiStrings.ItemTableAlias())
                + MessageTexts.PickerQueryFrom() + where + MessageTexts.PickerQueryTail(),
                parameters.ToArray(), table);
            return table;
        }
    }
}
