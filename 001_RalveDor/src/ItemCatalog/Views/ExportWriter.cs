/*
 * Writes rows of string cells either to a CSV file streamed line by line, or into an in-memory
 * ClosedXML worksheet that is only written to disk on flush. Create picks the target from the
 * format; callers then write the header row first and data rows after, call Flush or FlushAsync,
 * and finally Dispose. The first Excel row is read as the header: a cell matching one of the
 * numeric headers marks its column, and later cells in that column are stored as numbers when they
 * parse. On the async path the workbook save runs inside Task.Run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using RalveDor.AppForms.WpfNative;

namespace ItemCatalog.Views
{
    // محرّك تصدير جدول تقرير: Excel RTL بأسماء الأعمدة + CSV UTF-8 BOM، كتابة غير متزامنة عبر FlushAsync وعزل
    // الـ IO داخل Task.Run
    internal sealed class ExportWriter : IDisposable
    {
        /// <summary>
        /// Only read when saving the workbook; the CSV stream is opened from the path in the
        /// constructor.
        /// </summary>
        private readonly string _path;
        private readonly Func<string, string> _csvCell;
        /// <summary>
        /// Exactly one of _csv and _book is set, and every public method branches on whether _csv
        /// is null.
        /// </summary>
        private readonly StreamWriter _csv;
        private readonly ClosedXML.Excel.XLWorkbook _book;
        private readonly ClosedXML.Excel.IXLWorksheet _sheet;
        private readonly HashSet<string> _numericHeaders;
        /// <summary>
        /// 1-based column indexes, filled only while row 1 is written.
        /// </summary>
        private readonly HashSet<int> _numericColumns = new HashSet<int>();
        /// <summary>
        /// 1-based index of the last Excel row written; 0 before any row.
        /// </summary>
        private int _row;
        /// <summary>
        /// Widest row seen so far; bounds the header styling and the width fitting.
        /// </summary>
        private int _columns;

        private ExportWriter(
            string path,
            MelroliaExportFormat format,
            Func<string, string> csvCell,
            string sheetName,
            IEnumerable<string> numericHeaders)
        {
            _path = path;
            // A null csvCell becomes a pass-through that only turns null into an empty string.
            _csvCell = csvCell ?? (s => s ?? string.Empty);
            // Ordinal comparison, so a header matches only with exact case and characters.
            _numericHeaders = new HashSet<string>(numericHeaders ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            if (format == MelroliaExportFormat.Excel)
            {
                _book = new ClosedXML.Excel.XLWorkbook();
                _sheet = _book.Worksheets.Add(SanitizeSheetName(sheetName));
                _sheet.RightToLeft = true;
            }
            else
            {
                // BOM ليفتح إكسل CSV العربي صحيحًا
                _csv = new StreamWriter(path, false, new UTF8Encoding(true));
            }
        }

        // numericHeaders: قيم حسابية داخل أعمدة لا تكون كلها أرقامًا عند ظهورها (مثل عجز التخفيض/التدوير الموجب
        // والسالب) تُكتب كخلايا رقمية في إكسل حتى لا تُخزَّن كنص موجب يكسر المجاميع
        internal static ExportWriter Create(
            string path,
            MelroliaExportFormat format,
            Func<string, string> csvCell,
            string sheetName,
            IEnumerable<string> numericHeaders = null)
        {
            return new ExportWriter(path, format, csvCell, sheetName, numericHeaders);
        }

        /// <summary>
        /// isCsv false joins cells raw without _csvCell; the Excel path ignores isCsv.
        /// </summary>
        internal void WriteRow(IEnumerable<string> cells, bool isCsv = true)
        {
            if (_csv != null)
            {
                _csv.WriteLine(RowText(cells, isCsv));
                return;
            }
            WriteExcelRow(cells);
        }

        internal Task WriteRowAsync(IEnumerable<string> cells, bool isCsv = true)
        {
            if (_csv != null)
            {
                // Returns the pending write; callers should await it before writing again on the
                // same stream.
                return _csv.WriteLineAsync(RowText(cells, isCsv));
            }
            WriteExcelRow(cells);
            return Task.CompletedTask;
        }

        internal void Flush()
        {
            if (_csv != null)
            {
                _csv.Flush();
                return;
            }
            SaveWorkbookToDisk();
        }

        internal async Task FlushAsync()
        {
            if (_csv != null)
            {
                await _csv.FlushAsync();
                return;
            }
            // SaveAs is synchronous, so it runs on the thread pool to keep the caller's thread
            // free.
            await Task.Run(SaveWorkbookToDisk);
        }

        public void Dispose()
        {
            _csv?.Dispose();
            _book?.Dispose();
        }

        private string RowText(IEnumerable<string> cells, bool isCsv)
        {
            // Cells are joined with the localized separator, each passed through _csvCell first
            // when isCsv is true.
            return string.Join(Localization2.UiStrings.CsvSeparator(), isCsv ? cells.Select(_csvCell) : cells);
        }

        private void WriteExcelRow(IEnumerable<string> values)
        {
            _row++;
            var col = 0;
            foreach (var raw in values)
            {
                col++;
                var text = raw ?? string.Empty;
                if (_row == 1 && _numericHeaders.Contains(text))
                {
                    _numericColumns.Add(col);
                }
                // Empty and null cells write nothing but still advance col, so later cells keep
                // their columns.
                if (text.Length == 0)
                {
                    continue;
                }
                var cell = _sheet.Cell(_row, col);
                // Only rows after the header are converted; parsing uses invariant culture with
                // only a sign and decimal point allowed, so "-12.5" becomes the number -12.5 while
                // "1,200" stays text.
                if (_row > 1 && _numericColumns.Contains(col)
                    && double.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var n))
                {
                    cell.Value = n;
                }
                else
                {
                    // النصوص التي تبدأ بـ = + - @ تُكتب نصًا صريحًا (لا دالة)
                    cell.Value = text;
                }
            }
            if (col > _columns)
            {
                _columns = col;
            }
        }

        private void SaveWorkbookToDisk()
        {
            // With no rows written, styling is skipped but an empty sheet is still saved.
            if (_row > 0 && _columns > 0)
            {
                // صف العناوين مميز وثابت أعلى الجدول
                _sheet.Range(1, 1, 1, _columns).Style.Font.Bold = true;
                _sheet.SheetView.FreezeRows(1);
                try
                {
                    // Widths are fitted from at most the first 200 rows, e.g. a 5000-row export
                    // measures rows 1 to 200 only.
                    _sheet.Columns(1, _columns).AdjustToContents(1, Math.Min(_row, 200));
                }
                catch (Exception)
                {
                    // NOSONAR — ضبط العرض شكلي ولا يُفشل التصدير
                }
            }
            // Each flush writes the whole workbook again, overwriting the file at _path.
            _book.SaveAs(_path);
        }

        private static string SanitizeSheetName(string name)
        {
            // Listed characters are removed and the result trimmed, cut to Excel's 31-character
            // sheet-name limit, then replaced by the default name if nothing remains.
            var s = new string((name ?? string.Empty).Where(ch => Messages.MessageTexts.InvalidSheetNameChars().IndexOf(ch) < 0).ToArray()).Trim();
            if (s.Length > 31)
            {
                s = s.Substring(0, 31);
            }
            return s.Length == 0 ? Localization2.UiStrings.DefaultSheetName() : s;
        }
    }
}
