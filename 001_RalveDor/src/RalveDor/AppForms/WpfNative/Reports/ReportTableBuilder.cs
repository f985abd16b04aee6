/*
 * Flattens a ReportOutputRequest into a DataTable for the grid report. Five fixed columns come
 * first (code, caption, note and kind as strings, then a bool total flag), followed by one typed
 * column per request column. Each row from AllRows becomes one table row.
 */
using System;
using System.Data;
using System.Globalization;

namespace RalveDor.AppForms.WpfNative.Reports
{
    public static class ReportTableBuilder
    {
        public const string CodeField = "__Code";
        public const string CaptionField = "__Caption";
        public const string NoteField = "__Note";
        public const string KindField = "__Kind";
        public const string IsTotalField = "IsTotal";

        /// <summary>
        /// Keys already present in the table are skipped, so the first definition of a key fixes
        /// that column's type and caption.
        /// </summary>
        public static DataTable ToDataTable(ReportOutputRequest request, bool indentCaptions)
        {
            var table = new DataTable(Localization2.UiStrings.ajI());
            table.Columns.Add(Localization2.UiStrings.iVY(), typeof(string));
            table.Columns.Add(Localization2.UiStrings.iVy(), typeof(string));
            table.Columns.Add(Localization2.UiStrings.gXy(), typeof(string));
            table.Columns.Add(Localization2.UiStrings.iVZ(), typeof(string));
            table.Columns.Add(Localization2.UiStrings.DGn(), typeof(bool));

            foreach (var col in request.Columns)
            {
                if (table.Columns.Contains(col.Key)) continue;
                // The numeric check comes before the date check: a numeric column becomes decimal
                // even if its kind is Date, and any column that is neither numeric nor Date
                // becomes string.
                var type = col.IsNumeric ? typeof(decimal) : col.Kind == ReportColumnKind.Date ? typeof(DateTime) : typeof(string);
                var dc = table.Columns.Add(col.Key, type);
                dc.Caption = col.Caption;
            }

            foreach (var row in request.AllRows)
            {
                var dr = table.NewRow();
                dr[Localization2.UiStrings.iVY()] = row.Code ?? string.Empty;
                // The indent is four non-breaking spaces per level, so a level-2 row captioned
                // Cash becomes eight spaces followed by Cash. Level 0, or indentCaptions false,
                // leaves the caption unchanged, and a null caption becomes empty.
                dr[Localization2.UiStrings.iVy()] = indentCaptions && row.Level > 0 ? new string('\u00A0', row.Level * 4) + (row.Caption ?? string.Empty) : row.Caption ?? string.Empty;
                dr[Localization2.UiStrings.gXy()] = row.NoteRef ?? string.Empty;
                dr[Localization2.UiStrings.iVZ()] = row.Kind.ToString();
                // The total flag is taken from the row's IsSummary.
                dr[Localization2.UiStrings.DGn()] = row.IsSummary;
                foreach (var col in request.Columns)
                {
                    var value = row[col.Key];
                    // Null cell values are skipped, leaving DBNull in that cell.
                    if (value == null) continue;
                    if (col.IsNumeric)
                    {
                        // Values that ToDecimal cannot convert stay DBNull. Date cells are filled
                        // only when the value is already a DateTime, and all other values become
                        // invariant-culture strings.
                        var dec = ReportAmountFormat.ToDecimal(value);
                        if (dec.HasValue) dr[col.Key] = dec.Value;
                    }
                    else if (col.Kind == ReportColumnKind.Date)
                    {
                        if (value is DateTime) dr[col.Key] = value;
                    }
                    else
                    {
                        dr[col.Key] = Convert.ToString(value, CultureInfo.InvariantCulture);
                    }
                }
                table.Rows.Add(dr);
            }

            return table;
        }
    }
}
