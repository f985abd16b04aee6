/*
 * Turns a list of AssetDisclosureRow objects into a DataTable and then reworks that table in
 * place. CreateTable fixes the schema: nine descriptive columns, one decimal column for each
 * AssetFields entry, and four summary decimal columns. ToDataTable fills that schema in SortOrder
 * order, stores DBNull for missing amounts and derives a current amount when none is given.
 * ApplyIndent, RecalculateChanges and RemoveZeroRows work only on tables that carry CreateTable's
 * column names. Rows whose type is one of the same four strings keep their description unindented
 * and are never removed as zero rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// Plain data carrier: ToDataTable copies each property into the column of the same role,
    /// substituting fallback text or DBNull where a value is null.
    /// </summary>
    public sealed class AssetDisclosureRow
    {
        public string GuideNo { get; set; }
        public string Description { get; set; }
        public string DisplayDescription { get; set; }
        public int Level { get; set; }
        public int SortOrder { get; set; }
        public string RowType { get; set; }
        public bool IsBold { get; set; }
        public bool IsTotal { get; set; }
        /// <summary>
        /// Keys are matched against AssetFields entries; other keys never get a column, but they
        /// can still supply the fallback current amount in ResolveDefaultCurrentAmount.
        /// </summary>
        public Dictionary<string, decimal?> Amounts { get; set; } = new Dictionary<string, decimal?>();
        /// <summary>
        /// When set, this value wins over the amount ResolveDefaultCurrentAmount derives from
        /// Amounts.
        /// </summary>
        public decimal? CurrentAmount { get; set; }
        public decimal? PreviousAmount { get; set; }
        public decimal? ChangeAmount { get; set; }
        public decimal? ChangePercent { get; set; }
    }

    public static class AssetDisclosureDataTableFactory
    {
        /// <summary>
        /// Each entry serves both as a decimal column name and as a key into Amounts, and the array
        /// order sets the column order; two equal entries, or an entry equal to another column
        /// name, would make DataColumnCollection.Add throw DuplicateNameException.
        /// </summary>
        private static readonly string[] AssetFields = new[]
        {
            Localization2.UiStrings.dmb(), Localization2.UiStrings.dmE(), Localization2.UiStrings.dme(), Localization2.UiStrings.dmF(), Localization2.UiStrings.dmf(),
            Localization2.UiStrings.dmG(), Localization2.UiStrings.dmg(), Localization2.UiStrings.dmH(), Localization2.UiStrings.dmh(), Localization2.UiStrings.dmC(),
            Localization2.UiStrings.dmI(), Localization2.UiStrings.dmi(), Localization2.UiStrings.dmc(), Localization2.UiStrings.dmJ(), Localization2.UiStrings.dmj(),
            Localization2.UiStrings.dmK(), Localization2.UiStrings.dmk(), Localization2.UiStrings.dmL(), Localization2.UiStrings.dml(), Localization2.UiStrings.dmD(),
            Localization2.UiStrings.dmM(), Localization2.UiStrings.dmm(), Localization2.UiStrings.dmN(), Localization2.UiStrings.dmn(), Localization2.UiStrings.dmO(),
            Localization2.UiStrings.dmo(), Localization2.UiStrings.dmP(), Localization2.UiStrings.dmd(), Localization2.UiStrings.dmp(), Localization2.UiStrings.dmQ(),
            Localization2.UiStrings.dmq(), Localization2.UiStrings.dmR(), Localization2.UiStrings.dmr(), Localization2.UiStrings.dmS(), Localization2.UiStrings.dms(),
            Localization2.UiStrings.dmT()
        };

        /// <summary>
        /// The order is descriptive string, int and bool columns, then the AssetFields decimals,
        /// then four summary decimals; every other method finds columns by these names, not by
        /// position.
        /// </summary>
        public static DataTable CreateTable(string tableName = "DisclosureAssetData")
        {
            var dt = new DataTable(tableName);
            dt.Columns.Add(Localization2.UiStrings.Dfh(), typeof(string));
            dt.Columns.Add(Localization2.UiStrings.DGF(), typeof(string));
            dt.Columns.Add(Localization2.UiStrings.awV(), typeof(string));
            dt.Columns.Add(Localization2.UiStrings.DOB(), typeof(string));
            dt.Columns.Add(Localization2.UiStrings.Dfi(), typeof(int));
            dt.Columns.Add(Localization2.UiStrings.bxt(), typeof(int));
            dt.Columns.Add(Localization2.UiStrings.DFk(), typeof(string));
            dt.Columns.Add(Localization2.UiStrings.DGN(), typeof(bool));
            dt.Columns.Add(Localization2.UiStrings.DGn(), typeof(bool));
            foreach (var field in AssetFields)
                dt.Columns.Add(field, typeof(decimal));
            dt.Columns.Add(Localization2.UiStrings.bpV(), typeof(decimal));
            dt.Columns.Add(Localization2.UiStrings.DGm(), typeof(decimal));
            dt.Columns.Add(Localization2.UiStrings.DGk(), typeof(decimal));
            dt.Columns.Add(Localization2.UiStrings.DGL(), typeof(decimal));
            return dt;
        }

        /// <summary>
        /// A null sequence gives an empty table that still has the full schema; LINQ OrderBy is
        /// stable, so rows with equal SortOrder keep their input order.
        /// </summary>
        public static DataTable ToDataTable(IEnumerable<AssetDisclosureRow> rows, string tableName = "DisclosureAssetData")
        {
            var dt = CreateTable(tableName);
            foreach (var row in (rows ?? Enumerable.Empty<AssetDisclosureRow>()).OrderBy(f => f.SortOrder))
            {
                var dr = dt.NewRow();
                // The first column is filled with the empty-value text for every row, whatever the
                // row holds.
                dr[Localization2.UiStrings.Dfh()] = Localization2.UiStrings.EmptyValueText();
                dr[Localization2.UiStrings.DGF()] = row.GuideNo ?? Localization2.UiStrings.EmptyValueText();
                dr[Localization2.UiStrings.awV()] = row.Description ?? Localization2.UiStrings.EmptyValueText();
                // Falls back to Description and then to the empty-value text; ApplyIndent later
                // overwrites this column from the description column.
                dr[Localization2.UiStrings.DOB()] = row.DisplayDescription ?? row.Description ?? Localization2.UiStrings.EmptyValueText();
                dr[Localization2.UiStrings.Dfi()] = row.Level;
                dr[Localization2.UiStrings.bxt()] = row.SortOrder;
                // A null RowType is replaced with the DSv() string, so the type checks in
                // ApplyIndent and RemoveZeroRows never see null.
                dr[Localization2.UiStrings.DFk()] = row.RowType ?? Localization2.UiStrings.DSv();
                dr[Localization2.UiStrings.DGN()] = row.IsBold;
                dr[Localization2.UiStrings.DGn()] = row.IsTotal;

                // A missing key and a key holding null both end up as DBNull, so later steps
                // cannot tell the two apart.
                foreach (var field in AssetFields)
                {
                    decimal? v = null;
                    if (row.Amounts != null && row.Amounts.ContainsKey(field))
                        v = row.Amounts[field];
                    dr[field] = v.HasValue ? (object)v.Value : DBNull.Value;
                }

                // The default is computed for every row, even one whose CurrentAmount is set and
                // will be used.
                var defaultCurrent = ResolveDefaultCurrentAmount(row.Amounts);
                // Example: CurrentAmount null and Amounts holding only {dmC(): 5} gives 5; with
                // both null the cell becomes DBNull.
                dr[Localization2.UiStrings.bpV()] = row.CurrentAmount.HasValue ? (object)row.CurrentAmount.Value : (defaultCurrent.HasValue ? (object)defaultCurrent.Value : DBNull.Value);
                // Previous, change and percent are copied as given; RecalculateChanges may
                // overwrite the last two.
                dr[Localization2.UiStrings.DGm()] = row.PreviousAmount.HasValue ? (object)row.PreviousAmount.Value : DBNull.Value;
                dr[Localization2.UiStrings.DGk()] = row.ChangeAmount.HasValue ? (object)row.ChangeAmount.Value : DBNull.Value;
                dr[Localization2.UiStrings.DGL()] = row.ChangePercent.HasValue ? (object)row.ChangePercent.Value : DBNull.Value;
                dt.Rows.Add(dr);
            }

            return dt;
        }

        /// <summary>
        /// Rebuilds the display column from the plain description, replacing any DisplayDescription
        /// values. Rows of the four listed types get the bare text. Every other row gets four
        /// non-breaking spaces (U+00A0) per level, so level 2 gives 8 characters of prefix, and a
        /// negative level gives none.
        /// </summary>
        public static void ApplyIndent(DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0)
                return;

            foreach (DataRow dr in dt.Rows)
            {
                var desc = Convert.ToString(dr[Localization2.UiStrings.awV()]) ?? Localization2.UiStrings.EmptyValueText();
                var type = Convert.ToString(dr[Localization2.UiStrings.DFk()]) ?? Localization2.UiStrings.EmptyValueText();
                // A DBNull level is treated as 0, so such a row gets no indent.
                var level = dr[Localization2.UiStrings.Dfi()] == DBNull.Value ? 0 : Convert.ToInt32(dr[Localization2.UiStrings.Dfi()]);

                if (type == Localization2.UiStrings.Dff() || type == Localization2.UiStrings.CUc() || type == Localization2.UiStrings.DTX() || type == Localization2.UiStrings.DGP())
                {
                    dr[Localization2.UiStrings.DOB()] = desc;
                    continue;
                }

                string indentPrefix = new string('\u00A0', Math.Max(level, 0) * 4);
                dr[Localization2.UiStrings.DOB()] = indentPrefix + desc;
            }
        }

        /// <summary>
        /// Rows that lack either a current or a previous amount keep whatever change values they
        /// already had.
        /// </summary>
        public static void RecalculateChanges(DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0)
                return;

            foreach (DataRow dr in dt.Rows)
            {
                if (dr[Localization2.UiStrings.bpV()] == DBNull.Value || dr[Localization2.UiStrings.DGm()] == DBNull.Value)
                    continue;
                var cur = Convert.ToDecimal(dr[Localization2.UiStrings.bpV()]);
                var prev = Convert.ToDecimal(dr[Localization2.UiStrings.DGm()]);
                var change = cur - prev;
                dr[Localization2.UiStrings.DGk()] = change;
                // Dividing by the absolute previous amount keeps the percent's sign the same as
                // the change's sign. Example: current 80, previous -100 gives change 180 and
                // percent 180.00. A zero previous amount gives 0 percent even when the change is
                // not zero. Math.Round defaults to banker's rounding.
                dr[Localization2.UiStrings.DGL()] = prev != 0 ? Math.Round(change / Math.Abs(prev) * 100m, 2) : 0m;
            }
        }

        /// <summary>
        /// Deletes each row, outside the four protected types, whose AssetFields cells are all
        /// DBNull or zero; the four summary columns are not looked at, so a row carrying only a
        /// current amount is still removed.
        /// </summary>
        public static void RemoveZeroRows(DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0)
                return;

            // The matches are gathered into a list first, because removing rows while enumerating
            // dt.Rows would break the enumeration.
            var rows = dt.AsEnumerable()
                .Where(r =>
                {
                    var type = Convert.ToString(r[Localization2.UiStrings.DFk()]) ?? Localization2.UiStrings.EmptyValueText();
                    if (type == Localization2.UiStrings.Dff() || type == Localization2.UiStrings.CUc() || type == Localization2.UiStrings.DTX() || type == Localization2.UiStrings.DGP())
                        return false;

                    foreach (var field in AssetFields)
                    {
                        // A table lacking some AssetFields column is tolerated, and the missing
                        // column counts as zero.
                        if (!dt.Columns.Contains(field))
                            continue;

                        if (r[field] != DBNull.Value && Convert.ToDecimal(r[field]) != 0m)
                            return false;
                    }

                    return true;
                })
                .ToList();

            foreach (var row in rows)
                dt.Rows.Remove(row);
        }

        /// <summary>
        /// Tries five keys in a fixed order and returns the first non-null value. Failing that, it
        /// takes the first non-null value in the dictionary's own enumeration order, whatever the
        /// key. Example: {dmb(): null, dmc(): 7, dmC(): 3} gives 3, because dmC() is tried before
        /// dmc().
        /// </summary>
        private static decimal? ResolveDefaultCurrentAmount(Dictionary<string, decimal?> amounts)
        {
            if (amounts == null || amounts.Count == 0)
                return null;

            var preferredKeys = new[]
            {
                Localization2.UiStrings.dmb(),
                Localization2.UiStrings.dmC(),
                Localization2.UiStrings.dmc(),
                Localization2.UiStrings.dmD(),
                Localization2.UiStrings.dmd()
            };

            foreach (var key in preferredKeys)
            {
                if (!amounts.ContainsKey(key))
                    continue;
                var value = amounts[key];
                if (!value.HasValue)
                    continue;
                return value.Value;
            }

            // For decimal? elements FirstOrDefault yields null when nothing matches, which the
            // next check turns into a null result.
            var firstValue = amounts.Values.FirstOrDefault(f => f.HasValue);
            if (!firstValue.HasValue)
                return null;
            return firstValue.Value;
        }
    }
}
