/*
 * Writes a report request to a CSV file: a header row, then one line per entry of AllRows. Each
 * line uses the optional code and note columns plus every column that is both visible and
 * exportable. Text cells are quoted, while amounts, percents, integers and dates are written bare
 * in invariant culture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace RalveDor.AppForms.WpfNative.Reports
{
    public sealed class ReportCsvWriter
    {
        public void Write(string path, ReportOutputRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // This format is used only to round Amount cells when the request carries no format of
            // its own.
            var format = request.AmountFormat ?? ReportAmountFormat.FromDecimals(2, true, true);
            var culture = CultureInfo.InvariantCulture;
            var headers = request.Columns.Where(c => c.Visible && c.Exportable).ToList();
            var builder = new StringBuilder();
            var headerCells = new System.Collections.Generic.List<string>();
            if (request.ShowCodeColumn) headerCells.Add(request.CodeCaption);
            headerCells.Add(request.CaptionCaption);
            if (request.ShowNoteColumn) headerCells.Add(request.NoteCaption);
            // For example, group Q1 with caption Debit gives the header Q1/Debit.
            headerCells.AddRange(headers.Select(c => string.IsNullOrWhiteSpace(c.GroupCaption) ? c.Caption : c.GroupCaption + "/" + c.Caption));
            builder.AppendLine(string.Join(",", headerCells.Select(Cell)));
            foreach (var row in request.AllRows)
            {
                var cells = new System.Collections.Generic.List<string>();
                // These checks mirror the header checks, so each row has as many cells as the
                // header.
                if (request.ShowCodeColumn) cells.Add(Cell(row.Code));
                cells.Add(Cell(row.Caption));
                if (request.ShowNoteColumn) cells.Add(Cell(row.NoteRef));
                foreach (var column in headers)
                {
                    var value = row[column.Key];
                    if (column.Kind == ReportColumnKind.Amount)
                    {
                        var n = ReportAmountFormat.ToDecimal(value);
                        // This cell is not quoted: invariant decimal text uses a dot and no group
                        // separators, so it holds no comma that could split the row.
                        cells.Add(n.HasValue ? format.Round(n.Value).ToString(culture) : string.Empty);
                    }
                    else if (column.Kind == ReportColumnKind.Percent || column.Kind == ReportColumnKind.Integer)
                    {
                        var n = ReportAmountFormat.ToDecimal(value);
                        cells.Add(n.HasValue ? n.Value.ToString(culture) : string.Empty);
                    }
                    else if (column.Kind == ReportColumnKind.Date && value is DateTime d)
                    {
                        // Only boxed DateTime values reach this branch; other values in a Date
                        // column fall through to the quoted text branch.
                        cells.Add(d.ToString("yyyy-MM-dd", culture));
                    }
                    else
                    {
                        cells.Add(Cell(value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value, culture)));
                    }
                }
                builder.AppendLine(string.Join(",", cells));
            }
            // UTF8Encoding(true) writes a byte order mark ahead of the text, and any existing file
            // is replaced.
            File.WriteAllText(path, builder.ToString(), new UTF8Encoding(true));
        }

        private static string Cell(string value)
        {
            var text = value ?? string.Empty;
            // Always quotes the cell and doubles embedded quotes, so He said "hi" becomes "He said
            // ""hi""" and commas or quotes inside text stay in one cell.
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }
    }
}
