/*
 * Imports a chart of accounts into the qut_Acc table from an Excel workbook or a delimited text
 * file, in stages the caller runs in order. ParseFile turns the file into ImportRow objects.
 * ValidateAndPreviewAsync checks those same objects against the current tree, its general-ledger
 * history and the rest of the file, then writes each row's level, inherited fields and status back
 * onto it. CommitImportAsync accepts only a preview whose CanCommit is true. In one transaction it
 * renames, inserts and posts opening-balance entries against a contra account. Each inserted
 * account's Note and each opening entry's narration carry a batch marker, and RollbackBatchAsync
 * searches for that marker to delete that batch's accounts and entries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ClosedXML.Excel;
using ExcelDataReader;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppClasses.Accounts
{
    /// <summary>
    /// محرك استيراد بيانات الحسابات من قوالب Excel و CSV.
    /// </summary>
    public sealed class ChartOfAccountsImportService
    {
        /// <summary>
        /// Controls how a row whose code already exists in the tree is treated. AddOnly turns it
        /// into an error row. AddAndUpdateNames makes it an update row, and commit changes only its
        /// AccName. MapOldToNew marks it valid with IsNew false and IsUpdate left false, so commit
        /// neither inserts nor renames it.
        /// </summary>
        public enum ImportMode
        {
            AddOnly = 1,
            AddAndUpdateNames = 2,
            MapOldToNew = 3
        }

        /// <summary>
        /// The column order here matches the positional fallback indexes 0 to 10 used in
        /// ParseDataTable, so a file whose headers match neither name set is still read by
        /// position. These strings also form the header row of both generated templates.
        /// </summary>
        public static readonly string[] TemplateHeaders = new[]
        {
            "كود_الحساب", "كود_الحساب_الأب", "اسم_الحساب", "كود_النوع", "نوع_الحساب",
            "الفئة_الوظيفية", "تصنيف_الأصول_والالتزامات", "الرصيد_الافتتاحي",
            "اتجاه_الرصيد", "الكود_القديم", "ملاحظات"
        };

        /// <summary>
        /// Carries one data row through every stage. The parser fills the file fields, validation
        /// overwrites the status and derived fields on the same instance, and commit sets
        /// ExistingAccountID on new rows after inserting them. IsValid and IsNew start true until
        /// validation decides otherwise.
        /// </summary>
        public sealed class ImportRow
        {
            /// <summary>
            /// Counts the header as row 1, so the first data row is 2. Validation compares these
            /// numbers to require parents before children, and commit uses them to break ties
            /// within a level.
            /// </summary>
            public int RowNumber { get; set; }
            public string AccountCode { get; set; } = string.Empty;
            public string ParentCode { get; set; } = string.Empty;
            public string AccountName { get; set; } = string.Empty;
            public string AccountType { get; set; } = AccountTypeCatalog.Asset;
            /// <summary>
            /// Set to 0 for a debit direction and 1 for credit by the parser; AddAndUpdateNames
            /// replaces it with the stored value.
            /// </summary>
            public int DMType { get; set; }
            /// <summary>
            /// Stays 0 when the category name is unknown and no parent supplies one; commit writes
            /// NULL for any value of 0 or less.
            /// </summary>
            public int AccountCatID { get; set; }
            public string CategoryName { get; set; } = string.Empty;
            public string UasFamily { get; set; } = string.Empty;
            public decimal OpeningBalance { get; set; }
            public bool OpeningIsDebit { get; set; } = true;
            /// <summary>
            /// True only when a parsed amount is greater than zero after the sign is dropped, so a
            /// zero or unreadable amount posts nothing.
            /// </summary>
            public bool HasOpeningBalance { get; set; }
            public string OldCode { get; set; } = string.Empty;
            public string Notes { get; set; } = string.Empty;

            public bool IsValid { get; set; } = true;
            public bool IsNew { get; set; } = true;
            public bool IsUpdate { get; set; }
            /// <summary>
            /// For existing codes this is set during validation; for new rows commit sets it to the
            /// inserted id. Opening balances are posted only for rows where it is above zero.
            /// </summary>
            public int ExistingAccountID { get; set; }
            /// <summary>
            /// 1 for a row with no parent, otherwise the parent's level plus one; update rows take
            /// the stored AccLevel instead.
            /// </summary>
            public int CalculatedLevel { get; set; } = 1;
            public bool ExistingHasMovements { get; set; }
            /// <summary>
            /// Becomes the IsMain column on insert.
            /// </summary>
            public bool WillBeMain { get; set; }

            public string StatusTag { get; set; } = "جديد";
            public string StatusDescription { get; set; } = "سيتم إضافته كحساب فرعي جديد.";
        }

        /// <summary>
        /// Holds the same ImportRow instances that were validated, including error rows, and
        /// recomputes every count and total on each access.
        /// </summary>
        public sealed class PreviewResult
        {
            public List<ImportRow> Rows { get; } = new List<ImportRow>();
            public ImportMode Mode { get; set; }

            public int TotalRows => Rows.Count;
            public int ValidAddCount => Rows.Count(r => r.IsValid && r.IsNew);
            public int ValidUpdateCount => Rows.Count(r => r.IsValid && r.IsUpdate);
            public int ErrorCount => Rows.Count(r => !r.IsValid);

            /// <summary>
            /// Only valid rows count. OpeningBalance is already non-negative, so debit and credit
            /// totals can be compared directly.
            /// </summary>
            public decimal TotalOpeningDebit => Rows.Where(r => r.IsValid && r.HasOpeningBalance && r.OpeningIsDebit).Sum(r => r.OpeningBalance);
            public decimal TotalOpeningCredit => Rows.Where(r => r.IsValid && r.HasOpeningBalance && !r.OpeningIsDebit).Sum(r => r.OpeningBalance);

            /// <summary>
            /// Any single error row blocks commit. Example: 10 rows with 9 valid adds and 1 error
            /// gives false. A MapOldToNew preview of only existing codes also gives false, because
            /// it has zero adds and zero updates.
            /// </summary>
            public bool CanCommit => ErrorCount == 0 && (ValidAddCount > 0 || ValidUpdateCount > 0);
        }

        public sealed class CommitResult
        {
            public bool Success { get; set; }
            public string Message { get; set; } = string.Empty;
            public string BatchNumber { get; set; } = string.Empty;
            public int AddedCount { get; set; }
            public int UpdatedCount { get; set; }
            public int OpeningPostedCount { get; set; }
            public decimal TotalOpeningBalance { get; set; }
            public List<string> Errors { get; } = new List<string>();
        }

        public sealed class RollbackResult
        {
            public bool Success { get; set; }
            public string Message { get; set; } = string.Empty;
            public int DeletedAccountsCount { get; set; }
            public int VoidedOpeningEntriesCount { get; set; }
        }

        /// <summary>
        /// Snapshot of one qut_Acc row, loaded once per validation so the later checks run in
        /// memory.
        /// </summary>
        private sealed class ExistingAccount
        {
            public int AccountID { get; set; }
            public string AccountCode { get; set; } = string.Empty;
            public string AccountName { get; set; } = string.Empty;
            public int? ParentAccountID { get; set; }
            public int DMType { get; set; }
            public string AccountType { get; set; } = AccountTypeCatalog.Asset;
            public int AccountCatID { get; set; }
            public int AccLevel { get; set; }
            public bool IsMainAccount { get; set; }
            public string UasFamily { get; set; } = string.Empty;
            public bool IsSystem { get; set; }
        }

        /// <summary>
        /// Followed by the batch id and "]" and written into each inserted account's Note, for
        /// example "[IMPORT_BATCH:" + batch id + "]". Rollback finds the batch's accounts with LIKE
        /// on this full text.
        /// </summary>
        public const string BatchMarkerPrefix = "[IMPORT_BATCH:";
        /// <summary>
        /// Built the same way and placed at the start of each opening entry's narration, so
        /// rollback can find those entries by LIKE.
        /// </summary>
        public const string OpeningRegMarkerPrefix = "[CHART_IMPORT_OPENING:";

        /// <summary>
        /// توليد قالب Excel كامل بتصميم احترافي وعناوين واضحة.
        /// </summary>
        public static byte[] GenerateExcelTemplate()
        {
            // Builds a data sheet with a styled header row and seven sample rows, plus a second
            // instruction sheet. The workbook is returned as xlsx bytes. The samples chain 1, 11,
            // 1101, 110101 so that each code starts with its parent's code and each parent
            // precedes its child. Only leaf rows carry opening balances, because validation
            // rejects a balance on any code another row names as parent.
            using var workbook = new XLWorkbook();
            var ws = workbook.Worksheets.Add("قالب استيراد الحسابات");
            // Lays the sheet out right to left to suit the Arabic headers.
            ws.RightToLeft = true;

            // عناوين الأعمدة
            for (int i = 0; i < TemplateHeaders.Length; i++)
            {
                // ClosedXML cells are 1-based, so header cells go in row 1 and columns 1 to 11.
                var cell = ws.Cell(1, i + 1);
                cell.Value = TemplateHeaders[i];
                cell.Style.Font.Bold = true;
                cell.Style.Font.FontColor = XLColor.White;
                cell.Style.Fill.BackgroundColor = XLColor.FromArgb(37, 99, 235); // أزرق حديث
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                cell.Style.Border.OutsideBorderColor = XLColor.FromArgb(191, 219, 254);
            }

            // صفوف تجريبية
            var sampleData = new object[][]
            {
                new object[] { "1", "", "الأصول", "أصول", "مدين", "أصول متداولة", "أصول", "", "", "", "حسابات مركزية رئيسية" },
                new object[] { "11", "1", "الأصول المتداولة", "أصول", "مدين", "أصول متداولة", "أصول", "", "", "", "حساب تجميعي" },
                new object[] { "1101", "11", "النقدية", "أصول", "مدين", "أصول متداولة", "أصول", "", "", "", "حساب تجميعي فرعي" },
                new object[] { "110101", "1101", "الصندوق النقدي", "أصول", "مدين", "أصول متداولة", "أصول", "25000", "مدين", "C-01", "رصيد افتتاحي لفترة التشغيل" },
                new object[] { "12", "1", "الأصول الثابتة", "أصول", "مدين", "أصول ثابتة", "أصول", "", "", "", "حساب تجميعي" },
                new object[] { "1201", "12", "المباني", "أصول", "مدين", "أصول ثابتة", "أصول", "", "", "", "حساب تجميعي فرعي" },
                new object[] { "120101", "1201", "مبنى الإدارة", "أصول", "مدين", "أصول ثابتة", "أصول", "150000", "مدين", "B-01", "رصيد افتتاحي للأصل" }
            };

            // Sample data starts at row 2, directly under the header.
            for (int r = 0; r < sampleData.Length; r++)
            {
                for (int c = 0; c < sampleData[r].Length; c++)
                {
                    var cell = ws.Cell(r + 2, c + 1);
                    // Every sample value is a string literal, so the cast cannot fail.
                    cell.Value = (string)sampleData[r][c];
                    cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    cell.Style.Border.OutsideBorderColor = XLColor.FromArgb(226, 232, 240);
                    // Shades every second sample row, which are sheet rows 3, 5 and 7.
                    if (r % 2 == 1)
                        cell.Style.Fill.BackgroundColor = XLColor.FromArgb(248, 250, 252);
                }
            }

            // Widens each column to fit its longest text after all cells are filled.
            ws.Columns().AdjustToContents();

            // صفحة جديدة للتعليمات
            var doc = workbook.Worksheets.Add("تعليمات الاستخدام والقواعد");
            doc.RightToLeft = true;
            doc.Cell(1, 1).Value = "دليل تعبئة ملف استيراد شجرة الحسابات";
            doc.Cell(1, 1).Style.Font.Bold = true;
            doc.Cell(1, 1).Style.Font.FontSize = 14;
            doc.Cell(1, 1).Style.Font.FontColor = XLColor.FromArgb(37, 99, 235);

            // These lines go from row 3 downward, which leaves row 2 blank under the title.
            string[] instructions = new[]
            {
                "1. كود_الحساب: رقم تسلسلي فريد (مثال: 101، 102). نمط الأكواد المتسلسلة اختياري لكنه يضمن ترتيب الشجرة آلياً.",
                "2. كود_الحساب_الأب: كود الحساب الذي ينتمي له الفرع الجديد. سيتم تحديد المستوى آلياً حسب جذر الصنف.",
                "3. اسم_الحساب: الاسم العربي الواضح (حد أقصى 400 حرف).",
                "4. كود_النوع: رقمي (1=أصول، 2=خصوم، 3=حقوق ملكية، 4=إيرادات، 5=مصروفات). يجب أن يتطابق مع رقم الجذر أو الأب.",
                "5. نوع_الحساب: النسخة النصية (أصول، خصوم، حقوق ملكية، إيرادات، مصروفات) - تُستخدم لتحسين الدقة.",
                "6. الفئة_الوظيفية: تصنيف قائمة الدخل (مثال: إيرادات تشغيلية، مصروفات عمومية، أصول متداولة).",
                "7. تصنيف_الأصول_والالتزامات: تصنيف قائمة المركز المالي (أصول، خصوم، حقوق ملكية).",
                "8. الرصيد_الافتتاحي: المبلغ المالي الأولي للحساب في أول المدة.",
                "9. اتجاه_الرصيد: إما مدين أو دائن. التأثير المالي العكسي سيُكشف برمز تحذير أحمر."
            };

            for (int i = 0; i < instructions.Length; i++)
            {
                var cell = doc.Cell(i + 3, 1);
                cell.Value = instructions[i];
                cell.Style.Font.FontSize = 11;
            }
            doc.Columns().AdjustToContents();

            // The workbook is saved into memory and returned as a byte array, so nothing is
            // written to disk here.
            using var stream = new MemoryStream();
            workbook.SaveAs(stream);
            return stream.ToArray();
        }

        /// <summary>
        /// توليد قالب CSV بصيغة UTF-8 احترافية.
        /// </summary>
        public static string GenerateCsvTemplate()
        {
            // Writes the header and four sample rows through EscapeCsv, so every field is quoted.
            // The text is returned as a string, and the caller picks the file encoding.
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(",", TemplateHeaders.Select(EscapeCsv)));
            sb.AppendLine(string.Join(",", new[] { "1", "", "الأصول", "أصول", "مدين", "أصول متداولة", "أصول", "", "", "", "حسابات مركزية رئيسية" }.Select(EscapeCsv)));
            sb.AppendLine(string.Join(",", new[] { "11", "1", "الأصول المتداولة", "أصول", "مدين", "أصول متداولة", "أصول", "", "", "", "حساب تجميعي" }.Select(EscapeCsv)));
            sb.AppendLine(string.Join(",", new[] { "1101", "11", "النقدية", "أصول", "مدين", "أصول متداولة", "أصول", "", "", "", "حساب تجميعي فرعي" }.Select(EscapeCsv)));
            sb.AppendLine(string.Join(",", new[] { "110101", "1101", "الصندوق النقدي", "أصول", "مدين", "أصول متداولة", "أصول", "25000", "مدين", "C-01", "رصيد افتتاحي لفترة التشغيل" }.Select(EscapeCsv)));
            return sb.ToString();
        }

        /// <summary>
        /// Every value comes back wrapped in double quotes, and an empty or null value gives a pair
        /// of quotes. Inner quotes are doubled when the value holds a comma, quote, line break or
        /// semicolon. Example: ab"c becomes "ab""c".
        /// </summary>
        private static string EscapeCsv(string s)
        {
            if (string.IsNullOrEmpty(s)) return "\"\"";
            if (s.Contains(",") || s.Contains("\"") || s.Contains("\n") || s.Contains(";"))
            {
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            }
            return "\"" + s + "\"";
        }

        /// <summary>
        /// قراءة ملفات Excel (عبر ExcelDataReader) وملفات CSV.
        /// </summary>
        public static List<ImportRow> ParseFile(string filePath)
        {
            // A blank path or a path to no file raises FileNotFoundException before the extension
            // is looked at.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                throw new FileNotFoundException("مسار الملف غير موجود أو غير متاح: " + filePath);

            // The extension is lowercased, so ".XLSX" is accepted. A ".txt" file goes through the
            // CSV reader.
            string ext = Path.GetExtension(filePath).ToLowerInvariant();

            if (ext == ".xlsx" || ext == ".xls")
            {
                return ReadExcel(filePath);
            }
            else if (ext == ".csv" || ext == ".txt")
            {
                return ReadCsv(filePath);
            }
            else
            {
                throw new InvalidOperationException("نوع الملف غير مدعوم: " + ext + ". يرجى استخدام Excel (.xlsx) أو CSV (.csv).");
            }
        }

        private static List<ImportRow> ReadExcel(string path)
        {
            // Registers code-page encodings, which ExcelDataReader needs for legacy .xls files on
            // .NET Core.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            
            // FileShare.ReadWrite lets the file be read while another program still has it open
            // for writing.
            using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = ExcelDataReader.ExcelReaderFactory.CreateReader(stream);
            // UseHeaderRow turns the first sheet row into column names, which GetVal then looks up
            // by header text.
            var result = reader.AsDataSet(new ExcelDataReader.ExcelDataSetConfiguration
            {
                ConfigureDataTable = _ => new ExcelDataReader.ExcelDataTableConfiguration
                {
                    UseHeaderRow = true
                }
            });

            // Only the first worksheet is read, so the instruction sheet of the generated template
            // is ignored. A missing or empty sheet gives an empty list.
            if (result.Tables.Count == 0 || result.Tables[0].Rows.Count == 0)
                return new List<ImportRow>();

            var dt = result.Tables[0];
            return ParseDataTable(dt);
        }

        private static List<ImportRow> ReadCsv(string path)
        {
            // التعامل مع تشفير CSV العربي
            string[] lines;
            try
            {
                // The second constructor argument makes invalid bytes throw
                // DecoderFallbackException, which triggers the code page 1256 fallback below.
                lines = File.ReadAllLines(path, new UTF8Encoding(false, true));
            }
            catch (DecoderFallbackException)
            {
                lines = File.ReadAllLines(path, Encoding.GetEncoding(1256)); // ANSI العربي
            }
            // The file is re-read as code page 1256 when it is not valid UTF-8, or when the UTF-8
            // read gives at most one line.
            if (lines.Length <= 1)
                lines = File.ReadAllLines(path, Encoding.GetEncoding(1256)); // ANSI العربي

            // A file with only a header line, or nothing at all, yields no rows.
            if (lines.Length <= 1)
                return new List<ImportRow>();

            // The delimiter is decided from the header line alone. A tab wins over a semicolon,
            // and a semicolon wins over a comma. Example: a header "a;b,c" selects ';'.
            char delimiter = ',';
            var firstLine = lines[0];
            if (firstLine.Contains("\t")) delimiter = '\t';
            else if (firstLine.Contains(";")) delimiter = ';';

            var dt = new DataTable();
            var headers = ParseCsvLine(firstLine, delimiter);
            // Columns take the trimmed header text, so GetVal can match the template names. Two
            // identical header names would make Columns.Add throw.
            foreach (var h in headers) dt.Columns.Add(h.Trim());

            for (int i = 1; i < lines.Length; i++)
            {
                // Blank lines are skipped without adding a table row. Because ParseDataTable
                // numbers table rows, a CSV RowNumber counts non-blank lines, not physical lines.
                var line = lines[i].Trim();
                if (string.IsNullOrWhiteSpace(line)) continue;

                var values = ParseCsvLine(line, delimiter);
                var row = dt.NewRow();
                // Values beyond the header count are dropped. Missing values stay DBNull, which
                // GetVal turns into an empty string.
                for (int j = 0; j < Math.Min(dt.Columns.Count, values.Count); j++)
                {
                    row[j] = values[j];
                }
                dt.Rows.Add(row);
            }

            return ParseDataTable(dt);
        }

        /// <summary>
        /// Splits one line on the delimiter while honouring double quotes. The quote characters are
        /// removed, a doubled quote inside a quoted field becomes one quote, and each field is
        /// trimmed. Example: "a,b",c gives [a,b] and [c]. An empty line gives one empty field, and
        /// a trailing delimiter adds a final empty field.
        /// </summary>
        private static List<string> ParseCsvLine(string line, char delimiter)
        {
            var result = new List<string>();
            bool inQuotes = false;
            var current = new StringBuilder();

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '\"')
                {
                    // Only inside a quoted field is a pair of quotes read as an escaped quote;
                    // outside, a quote just opens quoting.
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '\"')
                    {
                        current.Append('\"');
                        i++;
                    }
                    else
                    {
                        // Toggling lets a field mix quoted and unquoted parts, as in ab"c,d"e,
                        // which reads as abc,de.
                        inQuotes = !inQuotes;
                    }
                }
                else if (c == delimiter && !inQuotes)
                {
                    result.Add(current.ToString().Trim());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
            result.Add(current.ToString().Trim());
            return result;
        }

        /// <summary>
        /// Maps each table row to an ImportRow, reading each field by Arabic header, then English
        /// header, then position. Empty rows are dropped, and the text amount and direction become
        /// typed values.
        /// </summary>
        private static List<ImportRow> ParseDataTable(DataTable dt)
        {
            var rows = new List<ImportRow>();
            // The counter is incremented before use, so the first data row gets 2, matching its
            // sheet row under the header.
            int rowNum = 1;

            foreach (DataRow dr in dt.Rows)
            {
                rowNum++;
                string code = GetVal(dr, "كود_الحساب", "AccountCode", 0);
                string parent = GetVal(dr, "كود_الحساب_الأب", "ParentCode", 1);
                string name = GetVal(dr, "اسم_الحساب", "AccountName", 2);
                // The numeric type column falls back to the English header name "AccountType", and
                // the text type column to "AccountTypeText".
                string typeNum = GetVal(dr, "كود_النوع", "AccountType", 3);
                string typeText = GetVal(dr, "نوع_الحساب", "AccountTypeText", 4);
                string catText = GetVal(dr, "الفئة_الوظيفية", "CategoryName", 5);
                string uas = GetVal(dr, "تصنيف_الأصول_والالتزامات", "UasFamily", 6);
                string openBal = GetVal(dr, "الرصيد_الافتتاحي", "OpeningBalance", 7);
                string dir = GetVal(dr, "اتجاه_الرصيد", "BalanceDirection", 8);
                string oldCode = GetVal(dr, "الكود_القديم", "OldCode", 9);
                string notes = GetVal(dr, "ملاحظات", "Notes", 10);

                // A row is dropped only when both code and name are blank, and it still uses up a
                // row number. A row missing just one of them is kept so validation can report it.
                if (string.IsNullOrWhiteSpace(code) && string.IsNullOrWhiteSpace(name))
                    continue;

                decimal openVal = 0m;
                bool hasOpening = false;
                if (!string.IsNullOrWhiteSpace(openBal))
                {
                    // First tries invariant parsing with commas removed, so "25,000.50" becomes
                    // 25000.50. It then tries the current culture on the original text. If both
                    // fail, the row has no opening balance and no error.
                    if (decimal.TryParse(openBal.Trim().Replace(",", ""), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal parsed) ||
                        decimal.TryParse(openBal.Trim(), NumberStyles.Any, CultureInfo.CurrentCulture, out parsed))
                    {
                        // The sign is dropped; direction comes from the direction column. Example:
                        // "-500" becomes 500 debit unless that column says credit.
                        openVal = Math.Abs(parsed);
                        hasOpening = openVal > 0m;
                    }
                }

                // Credit is chosen when the text contains "دائن", equals "Cr" in any case, or is
                // exactly "1"; everything else means debit. When the direction cell is blank, the
                // account-type text column gets the same test.
                bool isDebit = true;
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    string d = dir.Trim();
                    if (d.Contains("دائن") || d.Equals("Cr", StringComparison.OrdinalIgnoreCase) || d == "1")
                        isDebit = false;
                }
                else if (!string.IsNullOrWhiteSpace(typeText))
                {
                    string t = typeText.Trim();
                    if (t.Contains("دائن") || t.Equals("Cr", StringComparison.OrdinalIgnoreCase) || t == "1")
                        isDebit = false;
                }

                // The type is taken from the كود_النوع column only; the text type column is not
                // used for it.
                string parsedType = NormalizeType(typeNum);

                rows.Add(new ImportRow
                {
                    RowNumber = rowNum,
                    AccountCode = code.Trim(),
                    ParentCode = parent.Trim(),
                    AccountName = name.Trim(),
                    AccountType = parsedType,
                    DMType = isDebit ? 0 : 1,
                    CategoryName = catText.Trim(),
                    UasFamily = uas.Trim(),
                    OpeningBalance = openVal,
                    OpeningIsDebit = isDebit,
                    HasOpeningBalance = hasOpening,
                    OldCode = oldCode.Trim(),
                    Notes = notes.Trim()
                });
            }

            return rows;
        }

        /// <summary>
        /// Returns the trimmed cell text from the first column that matches: the Arabic name, then
        /// the English name, then the given index. A null or DBNull cell gives an empty string, and
        /// a missing index gives an empty string.
        /// </summary>
        private static string GetVal(DataRow dr, string col1, string col2, int fallbackIndex)
        {
            if (dr.Table.Columns.Contains(col1)) return Convert.ToString(dr[col1], CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
            if (dr.Table.Columns.Contains(col2)) return Convert.ToString(dr[col2], CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
            // Position is used only when neither name exists. Example: a file headed
            // "Code,Parent,..." is read as code from column 0.
            if (fallbackIndex >= 0 && fallbackIndex < dr.Table.Columns.Count) return Convert.ToString(dr[fallbackIndex], CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
            return string.Empty;
        }

        /// <summary>
        /// Maps a type cell to a catalogue constant. The digits 1 to 5 are checked first, then
        /// Arabic or English keywords, and a blank value gives Asset. Example: "2" gives Liability,
        /// "Liabilities" contains "liab" and gives Liability, and "إيرادات أخرى" gives Revenue.
        /// </summary>
        private static string NormalizeType(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return AccountTypeCatalog.Asset;
            // Lowercasing affects only Latin letters, so the English keywords match any case while
            // the Arabic ones match as written.
            string t = raw.Trim().ToLowerInvariant();
            switch (t)
            {
                case "1": return AccountTypeCatalog.Asset;
                case "2": return AccountTypeCatalog.Liability;
                case "3": return AccountTypeCatalog.Equity;
                case "4": return AccountTypeCatalog.Revenue;
                case "5": return AccountTypeCatalog.Expense;
            }
            // The first keyword that matches wins. Any value that matches none of them maps to
            // Asset.
            if (t.Contains("أصول") || t.Contains("asset") || t.Contains("أصل")) return AccountTypeCatalog.Asset;
            if (t.Contains("خصوم") || t.Contains("liab") || t.Contains("خصم")) return AccountTypeCatalog.Liability;
            if (t.Contains("ملكية") || t.Contains("equity") || t.Contains("رأس")) return AccountTypeCatalog.Equity;
            if (t.Contains("إيراد") || t.Contains("ايراد") || t.Contains("revenue")) return AccountTypeCatalog.Revenue;
            if (t.Contains("مصروف") || t.Contains("expense")) return AccountTypeCatalog.Expense;
            return AccountTypeCatalog.Asset;
        }

        /// <summary>
        /// التحقق من صفوف الاستيراد وفرزها للمعاينة التفاعلية.
        /// </summary>
        public async Task<PreviewResult> ValidateAndPreviewAsync(List<ImportRow> rows, ImportMode mode)
        {
            // Runs the synchronous validation on a thread-pool thread, so its database reads do
            // not block the caller.
            return await Task.Run(() => ValidateAndPreview(rows, mode));
        }

        /// <summary>
        /// Loads the tree, category names and the ids of accounts with general-ledger lines. It
        /// then checks each row in list order and marks it valid or with one error reason. Rows are
        /// changed in place, so a row's parent inside the file must appear earlier in order to have
        /// its level already computed.
        /// </summary>
        private PreviewResult ValidateAndPreview(List<ImportRow> rows, ImportMode mode)
        {
            var preview = new PreviewResult { Mode = mode };
            // A null or empty list returns an empty preview, whose CanCommit is false.
            if (rows == null || rows.Count == 0) return preview;

            using var db = new DatabaseAccess();

            // 1) جلب الشجرة الحالية من قاعدة البيانات
            var existingByCode = new Dictionary<string, ExistingAccount>(StringComparer.OrdinalIgnoreCase);
            var existingById = new Dictionary<int, ExistingAccount>();

            // The whole account table is read once, and all later lookups are in memory.
            var accData = db.GetData("SELECT AccountID, AccountCode, AccName AS AccountName, ParentAccountID, DMType, AccountType, AccountCatID, AccLevel, UasFamily, IsMain, IsSystem FROM qut_Acc", null);
            foreach (DataRow r in accData.Rows)
            {
                var snap = new ExistingAccount
                {
                    AccountID = Convert.ToInt32(r["AccountID"]),
                    AccountCode = Convert.ToString(r["AccountCode"])?.Trim() ?? string.Empty,
                    AccountName = Convert.ToString(r["AccountName"])?.Trim() ?? string.Empty,
                    ParentAccountID = r["ParentAccountID"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["ParentAccountID"]),
                    DMType = Convert.ToInt32(r["DMType"]),
                    AccountType = Convert.ToString(r["AccountType"])?.Trim() ?? AccountTypeCatalog.Asset,
                    AccountCatID = Convert.ToInt32(r["AccountCatID"]),
                    AccLevel = Convert.ToInt32(r["AccLevel"]),
                    IsMainAccount = Convert.ToInt32(r["IsMain"]) == 1,
                    UasFamily = Convert.ToString(r["UasFamily"])?.Trim() ?? string.Empty,
                    IsSystem = Convert.ToInt32(r["IsSystem"]) == 1
                };

                // Accounts with a blank code are left out of the code lookup. If two accounts
                // share a code, the one read last wins.
                if (!string.IsNullOrEmpty(snap.AccountCode))
                    existingByCode[snap.AccountCode] = snap;
                
                existingById[snap.AccountID] = snap;
            }

            // خريطة أسماء الفئات الوظيفية
            var catMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Category names match case-insensitively; a repeated name keeps the id read last.
            var catData = db.GetData("SELECT CatName, CatID AS AccountCatID FROM qut_acccat", null);
            foreach (DataRow r in catData.Rows)
            {
                string catName = Convert.ToString(r["CatName"])?.Trim() ?? string.Empty;
                if (!string.IsNullOrEmpty(catName))
                    catMap[catName] = Convert.ToInt32(r["AccountCatID"]);
            }

            // خريطة المعاملات (لكشف إمكانية تعديل الحسابات المشغلة)
            var accountsWithMovements = new HashSet<int>();
            // An account counts as having movements when it has at least one qut_gl line.
            var movementsData = db.GetData("SELECT DISTINCT Acc_ID FROM qut_gl", null);
            foreach (DataRow r in movementsData.Rows)
            {
                if (r["Acc_ID"] != DBNull.Value)
                    accountsWithMovements.Add(Convert.ToInt32(r["Acc_ID"]));
            }

            // 2) فحص ملف الاستيراد لمنع التكرار الداخلي
            var importedCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Built from every row before any checks run, so a child can find a parent row that
            // appears later in the list. For a duplicated code, the map holds the later row.
            var importedCodeMap = new Dictionary<string, ImportRow>(StringComparer.OrdinalIgnoreCase);
            // Includes parent codes from every row, even rows later rejected, so naming a code as
            // parent anywhere in the file makes that code main.
            var referencedParentCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var r in rows)
            {
                if (!string.IsNullOrEmpty(r.AccountCode))
                    importedCodeMap[r.AccountCode] = r;

                if (!string.IsNullOrEmpty(r.ParentCode))
                    referencedParentCodes.Add(r.ParentCode);
            }

            // 3) فحص كل صف بعد الآخر
            foreach (var row in rows)
            {
                // Every row is added, error rows included, so ErrorCount sees them and the preview
                // can show their reasons.
                preview.Rows.Add(row);

                if (string.IsNullOrWhiteSpace(row.AccountCode))
                {
                    // Each failed check records one reason and moves to the next row, so a row
                    // shows only its first problem.
                    MarkError(row, "❌ كود الحساب فارغ");
                    continue;
                }

                if (string.IsNullOrWhiteSpace(row.AccountName))
                {
                    MarkError(row, "❌ اسم الحساب فارغ");
                    continue;
                }

                // تكرار الكود في نفس الملف
                if (importedCodes.Contains(row.AccountCode))
                {
                    MarkError(row, $"❌ تكرار كود الحساب {row.AccountCode} داخل ملف الاستيراد.");
                    continue;
                }
                importedCodes.Add(row.AccountCode);

                // تحقق من الفئة الوظيفية
                if (!string.IsNullOrWhiteSpace(row.CategoryName) && catMap.TryGetValue(row.CategoryName, out int catId))
                {
                    row.AccountCatID = catId;
                }

                bool exists = existingByCode.TryGetValue(row.AccountCode, out var existingDb);

                if (exists && existingDb != null)
                {
                    row.IsNew = false;
                    row.ExistingAccountID = existingDb.AccountID;
                    row.ExistingHasMovements = accountsWithMovements.Contains(existingDb.AccountID);

                    // In AddOnly, any code that already exists is rejected.
                    if (mode == ImportMode.AddOnly)
                    {
                        MarkError(row, $"⚠️ الكود {row.AccountCode} موجود مسبقاً في شجرة الحسابات.");
                        continue;
                    }

                    // The row's level, type, direction, category and family are replaced by the
                    // stored values. This leaves the name as the only thing from the file that
                    // differs, and it is the only column commit writes for update rows.
                    if (mode == ImportMode.AddAndUpdateNames)
                    {
                        row.IsUpdate = true;
                        row.CalculatedLevel = existingDb.AccLevel;
                        row.AccountType = existingDb.AccountType;
                        row.DMType = existingDb.DMType;
                        row.AccountCatID = existingDb.AccountCatID;
                        row.UasFamily = existingDb.UasFamily;

                        // قيد الحماية رقم 2: حساب مشغل لا يقبل رصيداً افتتاحياً مباشراً
                        if (row.HasOpeningBalance && row.ExistingHasMovements)
                        {
                            MarkError(row, $"❌ لا يمكن تغيير الرصيد الافتتاحي أو قيوده مباشرة للحساب {row.AccountCode} لأنه مشغل مالياً. استخدم قيد تصحيح.");
                            continue;
                        }

                        row.StatusTag = "تحديث باسم";
                        row.StatusDescription = "سيتم تحديث الاسم ونظام التصنيفات.";
                        row.IsValid = true;
                        continue;
                    }

                    // The row is valid but is neither new nor an update, so CommitImport skips it
                    // in both the rename and insert steps.
                    if (mode == ImportMode.MapOldToNew)
                    {
                        row.StatusTag = "استخراج قديم";
                        row.StatusDescription = "سيتم دمج الحساب الجديد مع قيوده القديمة تلقائياً.";
                        row.IsValid = true;
                        continue;
                    }
                }

                // تحليل الأب
                if (string.IsNullOrWhiteSpace(row.ParentCode))
                {
                    // A row with no parent is a root at level 1.
                    row.CalculatedLevel = 1;
                }
                else
                {
                    ExistingAccount parentDb = null;
                    ImportRow parentImp = null;

                    // A parent already in the tree is looked up before a parent row in the file.
                    if (existingByCode.TryGetValue(row.ParentCode, out parentDb))
                    {
                        // قيد الحماية رقم 1: الأب المشغل
                        if (!parentDb.IsMainAccount && accountsWithMovements.Contains(parentDb.AccountID))
                        {
                            MarkError(row, $"❌ الأب {row.ParentCode} يحتوي على قيود محاسبية مفترقة؛ لا يمكن دخوله كأب.");
                            continue;
                        }

                        // The level is the parent's plus one. UasFamily and category are inherited
                        // only when the row left them empty or unresolved.
                        row.CalculatedLevel = parentDb.AccLevel + 1;
                        if (string.IsNullOrEmpty(row.UasFamily)) row.UasFamily = parentDb.UasFamily;
                        if (row.AccountCatID <= 0) row.AccountCatID = parentDb.AccountCatID;
                    }
                    else if (importedCodeMap.TryGetValue(row.ParentCode, out parentImp))
                    {
                        // The parent row must come earlier in the file. Example: a parent on row 3
                        // at level 2 gives a child on row 5 level 3, but a parent on row 6 is
                        // rejected.
                        if (parentImp.RowNumber >= row.RowNumber)
                        {
                            MarkError(row, $"❌ ترتيب الأب {row.ParentCode} يجب أن يأتي قبل الفرع (في الصف {parentImp.RowNumber}).");
                            continue;
                        }
                        row.CalculatedLevel = parentImp.CalculatedLevel + 1;
                        if (string.IsNullOrEmpty(row.UasFamily)) row.UasFamily = parentImp.UasFamily;
                        if (row.AccountCatID <= 0) row.AccountCatID = parentImp.AccountCatID;
                    }
                    else
                    {
                        MarkError(row, $"❌ لم يتم العثور على حساب الأب برقم {row.ParentCode} في شجرة الحسابات أو داخل الملف.");
                        continue;
                    }

                    // قيد الحماية رقم 4: عزل الجذور
                    if (!row.AccountCode.StartsWith(row.ParentCode, StringComparison.OrdinalIgnoreCase))
                    {
                        MarkError(row, $"❌ انتهاك عزل الجذور: الفرع {row.AccountCode} لا ينتمي لنفس جذر حساب الأب {row.ParentCode}.");
                        continue;
                    }
                }

                // حساب رئيسي ليتحول مستقبلاً؟
                bool willHaveChildren = referencedParentCodes.Contains(row.AccountCode) || (exists && existingByCode.Values.Any(a => a.ParentAccountID == existingDb.AccountID));
                // Any code another file row names as its parent is flagged main, and commit stores
                // that as IsMain.
                row.WillBeMain = willHaveChildren;

                // قيد الحماية رقم 3: الحسابات الرئيسية لا تحمل أرصدة افتتاحية
                if (row.HasOpeningBalance && willHaveChildren)
                {
                    MarkError(row, $"❌ الحساب {row.AccountCode} سيصبح حساباً رئيسياً بسبب وجود فروع. ممنوع تحميل رصيد افتتاحي مباشر عليه.");
                    continue;
                }

                // Setting these explicitly clears any error status left on the same object by an
                // earlier validation.
                row.StatusTag = "جديد";
                row.StatusDescription = "سيتم إضافته كحساب فرعي جديد.";
                row.IsValid = true;
            }

            return preview;
        }

        /// <summary>
        /// Marks the row invalid and stores the reason as its status text, which makes ErrorCount
        /// non-zero and blocks commit.
        /// </summary>
        private static void MarkError(ImportRow row, string reason)
        {
            row.IsValid = false;
            row.StatusTag = "خطأ";
            row.StatusDescription = reason;
        }

        /// <summary>
        /// إتمام الاستيراد بشكل متماسك، وترحيل القيود الافتتاحية المجمعة ذرياً.
        /// </summary>
        public async Task<CommitResult> CommitImportAsync(PreviewResult preview, int userId)
        {
            // Runs the synchronous commit on a thread-pool thread.
            return await Task.Run(() => CommitImport(preview, userId));
        }

        /// <summary>
        /// Inside one transaction it renames update rows, inserts new rows parents-first, then
        /// posts one balanced opening entry per balance row. Afterwards it invalidates the accounts
        /// cache. Failures are logged and returned in the result instead of thrown.
        /// </summary>
        private CommitResult CommitImport(PreviewResult preview, int userId)
        {
            var res = new CommitResult();
            // Refuses a null preview, any preview with an error row, and a preview with nothing to
            // add or update.
            if (preview == null || !preview.CanCommit)
            {
                res.Success = false;
                res.Message = "لا يمكن تنفيذ الاستيراد لوجود أخطاء حرجة بالملف.";
                return res;
            }

            // The id has the form IMP-yyyyMMdd-XXXX: the local date, then the first four hex
            // digits of a new GUID in upper case. It allows 65536 values per day.
            string batchId = $"IMP-{DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}-{Guid.NewGuid().ToString("N").Substring(0, 4).ToUpperInvariant()}";
            res.BatchNumber = batchId;

            using var db = new DatabaseAccess();
            try
            {
                // All reads and writes below use the connection and transaction that InTransaction
                // passes in.
                db.InTransaction((conn, tran) =>
                {
                    // تحميل خريطة الحسابات لحظياً داخل الترانزكشن
                    var codeToId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    
                    // Codes are reloaded inside the transaction rather than taken from the preview
                    // snapshot. This map is also where newly inserted ids are added.
                    using (var cmd = new MySqlCommand("SELECT AccountID, AccountCode FROM qut_Acc", conn, tran))
                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            codeToId[Convert.ToString(dr[1]).Trim()] = Convert.ToInt32(dr[0]);
                        }
                    }

                    // 1) التحديثات
                    var updateRows = preview.Rows.Where(r => r.IsValid && r.IsUpdate).ToList();
                    foreach (var r in updateRows)
                    {
                        // An update row whose code is no longer in the table is skipped and not
                        // counted.
                        if (!codeToId.TryGetValue(r.AccountCode, out int accId)) continue;

                        // Only the name is written; the classification copied onto the row during
                        // validation is not stored.
                        const string sqlUpdate = @"UPDATE qut_Acc SET AccName = @n WHERE AccountID = @id;";
                        using (var cmd = new MySqlCommand(sqlUpdate, conn, tran))
                        {
                            cmd.Parameters.AddWithValue("@n", r.AccountName);
                            cmd.Parameters.AddWithValue("@id", accId);
                            cmd.ExecuteNonQuery();
                        }
                        res.UpdatedCount++;

                        ClsMain.Instance.LogAction("تحديث حساب مستورد", $"تم تحديث اسم الحساب {r.AccountCode} (رقم {accId}) إلى '{r.AccountName}' ضمن دفعة استيراد {batchId}", RalveDor.Classes.SystemRecord.RecordLevel.Info, "استيراد حسابات", "تحديث", accId.ToString(CultureInfo.InvariantCulture));
                    }

                    // 2) الإضافات على مراحل (بترتيب الجذور والفروع صعوداً)
                    var addRows = preview.Rows.Where(r => r.IsValid && r.IsNew)
                        .OrderBy(r => r.CalculatedLevel)
                        .ThenBy(r => r.RowNumber)
                        .ToList();

                    foreach (var r in addRows)
                    {
                        int? parentAccId = null;
                        // A parent code not found in the map gives a NULL ParentAccountID.
                        if (!string.IsNullOrEmpty(r.ParentCode) && codeToId.TryGetValue(r.ParentCode, out int pId))
                        {
                            parentAccId = pId;
                        }

                        // The marker is the whole note, or is appended after " | " to the row's
                        // own notes. Rollback finds the account by this text.
                        string notes = string.IsNullOrWhiteSpace(r.Notes) ? $"{BatchMarkerPrefix}{batchId}]" : r.Notes + $" | {BatchMarkerPrefix}{batchId}]";

                        if (parentAccId.HasValue && parentAccId.Value > 0)
                        {
                            // Runs once per child before that child is inserted, so a parent with
                            // three new children is prepared three times.
                            AccountHierarchyRules.PrepareParentForChild(conn, tran, parentAccId.Value);
                        }

                        // IsSystem, EmpID and BrnID are fixed in the statement, and the database
                        // supplies the sync GUID and UTC timestamp.
                        const string sqlInsert = @"
INSERT INTO qut_Acc
    (AccountCode, AccLevel, AccName, ParentAccountID, AccountType, DMType, AccountCatID,
     Note, IsMain, IsSystem, EmpID, BrnID, UasFamily, SyncGuid, UpdatedAtUtc, SyncVersion, SyncStatus)
VALUES
    (@c, @l, @n, @p, @t, @d, @cat,
     @note, @main, 0, 1, 1, @fam, UUID(), UTC_TIMESTAMP(), 1, 0);";

                        using (var cmd = new MySqlCommand(sqlInsert, conn, tran))
                        {
                            cmd.Parameters.AddWithValue("@c", r.AccountCode);
                            cmd.Parameters.AddWithValue("@l", r.CalculatedLevel);
                            cmd.Parameters.AddWithValue("@n", r.AccountName);
                            cmd.Parameters.AddWithValue("@p", parentAccId.HasValue ? (object)parentAccId.Value : DBNull.Value);
                            cmd.Parameters.AddWithValue("@t", r.AccountType);
                            cmd.Parameters.AddWithValue("@d", r.DMType);
                            // An unresolved category of 0 or less is stored as NULL, and an empty
                            // UasFamily likewise below.
                            cmd.Parameters.AddWithValue("@cat", r.AccountCatID > 0 ? (object)r.AccountCatID : DBNull.Value);
                            cmd.Parameters.AddWithValue("@note", notes);
                            cmd.Parameters.AddWithValue("@main", r.WillBeMain ? 1 : 0);
                            cmd.Parameters.AddWithValue("@fam", string.IsNullOrEmpty(r.UasFamily) ? (object)DBNull.Value : r.UasFamily);

                            cmd.ExecuteNonQuery();
                            // LastInsertedId is the auto-increment AccountID of the row just
                            // inserted.
                            int newId = Convert.ToInt32(cmd.LastInsertedId);

                            // تحديث الخريطة بالكامل فوراً
                            codeToId[r.AccountCode] = newId;
                            // Writing the id back onto the row is what lets the opening-balance
                            // step below include rows that did not exist at validation time.
                            r.ExistingAccountID = newId;
                            res.AddedCount++;
                        }
                    }

                    // 3) ترحيل الأرصدة الافتتاحية المجمعة
                    var openingRows = preview.Rows.Where(r => r.IsValid && r.HasOpeningBalance && r.ExistingAccountID > 0).ToList();
                    if (openingRows.Count > 0)
                    {
                        int softCloseId = 0;
                        // The contra account is the one coded '3002', or '3001' when that is
                        // missing.
                        using (var cmd = new MySqlCommand("SELECT AccountID FROM qut_Acc WHERE AccountCode='3002' LIMIT 1", conn, tran))
                        {
                            var val = cmd.ExecuteScalar();
                            if (val != null && val != DBNull.Value) softCloseId = Convert.ToInt32(val);
                        }
                        if (softCloseId <= 0)
                        {
                            using (var cmd = new MySqlCommand("SELECT AccountID FROM qut_Acc WHERE AccountCode='3001' LIMIT 1", conn, tran))
                            {
                                var val = cmd.ExecuteScalar();
                                if (val != null && val != DBNull.Value) softCloseId = Convert.ToInt32(val);
                            }
                        }

                        // With no contra account, no opening entries are posted, and the commit
                        // still succeeds with OpeningPostedCount 0.
                        if (softCloseId > 0)
                        {
                            var regService = new Regs();
                            // The fiscal year is resolved for today, and every entry is dated
                            // today.
                            int fiscalYearId = new FiscalYear().EnsureOpenYearForDate(DateTime.Today);

                            foreach (var row in openingRows)
                            {
                                int accId = row.ExistingAccountID;
                                // The amount is rounded to seven decimals away from zero. Zero
                                // amounts are skipped, and so is the contra account itself, which
                                // would otherwise post a line pair against itself.
                                decimal val = Math.Round(row.OpeningBalance, 7, MidpointRounding.AwayFromZero);
                                if (val <= 0m || accId == softCloseId) continue;

                                string accName = (row.AccountName ?? string.Empty).Trim();
                                // The narration starts with the opening marker so rollback can
                                // find this entry.
                                string nar = $"{OpeningRegMarkerPrefix}{batchId}] Opening balance | {row.AccountCode} {accName}";

                                // The two lines always balance. Example: 25000 debit posts Dr
                                // 25000 to the account and Cr 25000 to the contra; a credit
                                // balance swaps the sides.
                                var lines = new List<Regs.RegPostingLine>
                                {
                                    new()
                                    {
                                        AccID = accId,
                                        Debit = row.OpeningIsDebit ? val : 0m,
                                        Credit = row.OpeningIsDebit ? 0m : val,
                                        RegType = "مرحل برصيد افتتاحي",
                                        Notes = "Opening " + accName,
                                        LineNo = 1
                                    },
                                    new()
                                    {
                                        AccID = softCloseId,
                                        Debit = row.OpeningIsDebit ? 0m : val,
                                        Credit = row.OpeningIsDebit ? val : 0m,
                                        RegType = "مرحل برصيد افتتاحي",
                                        Notes = "Opening contra " + accName,
                                        LineNo = 2
                                    }
                                };

                                // Each opening entry gets its own reference code.
                                long regCode = ClsMain.Instance.GetRefCode();
                                // Posted in the same transaction as the inserts. A userId of zero
                                // or less is replaced by 1.
                                long posted = regService.PostFromLines(
                                    regCode,
                                    2,
                                    nar,
                                    null,
                                    userId > 0 ? userId : 1,
                                    fiscalYearId,
                                    null,
                                    DateTime.Today,
                                    lines,
                                    tran
                                );

                                // Only entries for which PostFromLines returns a positive value
                                // are counted and added to the total.
                                if (posted > 0)
                                {
                                    res.OpeningPostedCount++;
                                    res.TotalOpeningBalance += val;
                                }
                            }
                        }
                    }
                });

                // Reached only when InTransaction returns without throwing, so the cache is
                // flagged only after a completed commit.
                MelroliaCacheInvalidationService.MarkAccountsDirty("ChartOfAccountsImport");
                res.Success = true;
                res.Message = $"تم استيراد شجرة الحسابات بنجاح بدفعة {batchId} وإضافة {res.AddedCount} حساب، وتحديث {res.UpdatedCount} حساب، وترحيل {res.OpeningPostedCount} رصيد افتتاحي.";
            }
            catch (Exception ex)
            {
                // Any exception is logged and returned as Success false, with its message in
                // Message and Errors.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "AccountsImportCommit", null, "SQL_EXECUTION", "INSERT", null, null, null, MelroliaErrorSeverity.Error);
                res.Success = false;
                res.Message = "تعذر إتمام الاستيراد نتيجة خطأ فني: " + ex.Message;
                res.Errors.Add(ex.Message);
            }

            return res;
        }

        /// <summary>
        /// التراجع المتسلسل الآمن (يحذف حسابات الدفعة ويعكس قيود الافتتاح المرحلة).
        /// </summary>
        public async Task<RollbackResult> RollbackBatchAsync(string batchNumber, int userId)
        {
            // Runs the synchronous rollback on a thread-pool thread.
            return await Task.Run(() => RollbackBatch(batchNumber, userId));
        }

        /// <summary>
        /// Finds the batch's accounts and opening entries by their markers, and refuses when either
        /// is still in use. It then deletes the entries, then the accounts, and settles the former
        /// parents. Any refusal is thrown inside the transaction and comes back as a failed result.
        /// </summary>
        private RollbackResult RollbackBatch(string batchNumber, int userId)
        {
            var res = new RollbackResult();
            if (string.IsNullOrWhiteSpace(batchNumber))
            {
                res.Success = false;
                res.Message = "رقم الدفعة المراد التراجع عنه غير محدد.";
                return res;
            }

            // The markers are rebuilt from the trimmed batch number exactly as CommitImport wrote
            // them, closing bracket included, so one batch id does not match another that merely
            // begins with it.
            string cleanBatch = batchNumber.Trim();
            string marker = BatchMarkerPrefix + cleanBatch + "]";
            string openMarker = OpeningRegMarkerPrefix + cleanBatch + "]";

            using var db = new DatabaseAccess();
            try
            {
                // Runs before any database work in this method.
                MelroliaDeletionGuard.Ensure("التحقق من التراجع عن الاستيراد", "مسح ارتباطات قيود وحسابات الدفعة المستوردة");
                db.InTransaction((conn, tran) =>
                {
                    // 1) جلب أرقام الحسابات والآباء للدفعة من الشجرة الفعلية
                    var itemsWithParent = new List<Tuple<int, string, int?>>(); // id, code, parentId
                    bool anyMain = false;
                    
                    // LIKE with the marker between wildcards matches the marker anywhere in Note,
                    // whether alone or after the row's own notes.
                    using (var cmd = new MySqlCommand("SELECT AccountID, AccountCode, ParentAccountID, IsMain FROM qut_Acc WHERE Note LIKE @m", conn, tran))
                    {
                        cmd.Parameters.AddWithValue("@m", "%" + marker + "%");
                        using (var dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                // If any account of the batch is flagged main, it is checked below
                                // for children outside the batch before anything is deleted.
                                if (Convert.ToInt32(dr[3]) != 0) // لا يمكن الحذف إذا صار رئيسي
                                    anyMain = true;

                                itemsWithParent.Add(Tuple.Create(Convert.ToInt32(dr[0]), Convert.ToString(dr[1]), dr[2] == DBNull.Value ? (int?)null : Convert.ToInt32(dr[2])));
                            }
                        }
                    }

                    // With no matching account, the rollback throws before deleting anything.
                    if (itemsWithParent.Count == 0)
                        throw new InvalidOperationException($"لم يتم العثور على الدفعة التجريبية {cleanBatch} في قاعدة البيانات.");

                    var ids = itemsWithParent.Select(t => t.Item1).ToList();
                    // The ids are integers read from the table, joined into a list for the IN
                    // clauses below.
                    string idsCsv = string.Join(",", ids);

                    if (anyMain)
                    {
                        // Looks for a child of a batch account whose Note lacks this batch's
                        // marker, and returns that child's parent code. Any such child stops the
                        // rollback.
                        using (var cmd = new MySqlCommand("SELECT p.AccountCode FROM qut_Acc c JOIN qut_Acc p ON p.AccountID = c.ParentAccountID WHERE c.ParentAccountID IN (" + idsCsv + ") AND (c.Note IS NULL OR c.Note NOT LIKE @m) LIMIT 1", conn, tran))
                        {
                            cmd.Parameters.AddWithValue("@m", "%" + marker + "%");
                            var foreignParent = cmd.ExecuteScalar();
                            if (foreignParent != null && foreignParent != DBNull.Value)
                                throw new InvalidOperationException($"لا يمكن التراجع عن الدفعة {cleanBatch} لأن الحساب {Convert.ToString(foreignParent)} بدأ يحمل حسابات فرعية منفصلة.");
                        }
                    }

                    // 2) جلب قيود الافتتاح المرتبطة بهذه الدفعة
                    var voidedDocMarkers = new HashSet<int>();
                    var affectedRegRows = new List<Tuple<int, DateTime, bool, string>>();
                    // DISTINCT gives one row per REG_Code even if several qut_REG rows share it.
                    const string sqlFetchRegs = @"SELECT DISTINCT REG_Code, REG_Date, Finalized, IFNULL(REG_NARRATION, '') FROM qut_REG WHERE REG_NARRATION LIKE @om";

                    using (var cmd = new MySqlCommand(sqlFetchRegs, conn, tran))
                    {
                        cmd.Parameters.AddWithValue("@om", "%" + openMarker + "%");
                        using (var dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                int regCode = Convert.ToInt32(dr[0]);
                                // A NULL date becomes DateTime.MinValue, which skips the
                                // posting-lock check below.
                                DateTime rDate = dr[1] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(dr[1]).Date;
                                bool isFinalized = Convert.ToInt32(dr[2]) != 0;
                                string narr = Convert.ToString(dr[3]) ?? string.Empty;

                                voidedDocMarkers.Add(regCode);
                                affectedRegRows.Add(Tuple.Create(regCode, rDate, isFinalized, narr));
                            }
                        }
                    }

                    foreach (var r in affectedRegRows)
                    {
                        // A finalized opening entry stops the whole rollback.
                        if (r.Item3) // Finalized
                        {
                            throw new InvalidOperationException($"لا يمكن التراجع عن الدفعة التجريبية {cleanBatch} لأنها تحتوي على قيد الرصيد الافتتاحي #{r.Item1} المرحل ({r.Item4}). الغاء الترحيل.");
                        }

                        if (r.Item2 > DateTime.MinValue)
                        {
                            // Each entry date is checked against the posting lock inside the same
                            // transaction.
                            MelroliaPostingLockService.EnsureDateNotLocked(r.Item2, tran);
                        }
                    }

                    // 3) التحقق من عدم وجود حركات أخرى على نفس الحسابات (غير قيود الاستيراد)
                    int otherVatDetails = Convert.ToInt32(new MySqlCommand("SELECT COUNT(*) FROM qut_ledger_vat_detail WHERE Acc_id IN (" + idsCsv + ")", conn, tran).ExecuteScalar() ?? 0);

                    int otherCashLedger = Convert.ToInt32(new MySqlCommand("SELECT COUNT(*) FROM qut_ledger WHERE Acc_No IN (" + idsCsv + ")", conn, tran).ExecuteScalar() ?? 0);

                    int otherGeneralLines = 0;
                    // General-ledger lines are counted while excluding the batch's own opening
                    // entries, because those entries are deleted below.
                    if (voidedDocMarkers.Count > 0)
                    {
                        string openRegsCsv = string.Join(",", voidedDocMarkers);
                        otherGeneralLines = Convert.ToInt32(new MySqlCommand("SELECT COUNT(*) FROM qut_gl WHERE Acc_ID IN (" + idsCsv + ") AND REG_Code NOT IN (" + openRegsCsv + ")", conn, tran).ExecuteScalar() ?? 0);
                    }
                    else
                    {
                        otherGeneralLines = Convert.ToInt32(new MySqlCommand("SELECT COUNT(*) FROM qut_gl WHERE Acc_ID IN (" + idsCsv + ")", conn, tran).ExecuteScalar() ?? 0);
                    }

                    // Any non-zero count throws, and the message lists all three counts.
                    if (otherVatDetails > 0 || otherCashLedger > 0 || otherGeneralLines > 0)
                    {
                        throw new InvalidOperationException($"لا يمكن التراجع عن الدفعة {cleanBatch} لأن هناك حسابات مدرجة تحمل معاملات مالية أو شيكات أو أرصدة مرحلة خارج هذه الدفعة الاستيرادية (بنود ضريبية: {otherVatDetails}، حركات نقدية: {otherCashLedger}، بنود قيود أخرى: {otherGeneralLines}).");
                    }

                    // 4) الحذف العمودي والتصحيح الآمن
                    if (voidedDocMarkers.Count > 0)
                    {
                        // Ledger and general-ledger lines are deleted before their qut_REG
                        // headers.
                        string regIdsCsv = string.Join(",", voidedDocMarkers);

                        new MySqlCommand("DELETE FROM qut_gl WHERE REG_Code IN (" + regIdsCsv + ");", conn, tran).ExecuteNonQuery();
                        new MySqlCommand("DELETE FROM qut_ledger WHERE REG_No IN (" + regIdsCsv + ");", conn, tran).ExecuteNonQuery();
                        new MySqlCommand("DELETE FROM qut_REG WHERE REG_Code IN (" + regIdsCsv + ");", conn, tran).ExecuteNonQuery();
                        res.VoidedOpeningEntriesCount = voidedDocMarkers.Count;
                    }

                    // Parent ids are gathered while deleting, and each distinct parent is settled
                    // once afterwards.
                    var affectedParents = new HashSet<int>();
                    foreach (var t in itemsWithParent)
                    {
                        if (t.Item3.HasValue && t.Item3.Value > 0)
                            affectedParents.Add(t.Item3.Value);

                        // Accounts are deleted one at a time, in the order they were read.
                        using (var cmd = new MySqlCommand("DELETE FROM qut_Acc WHERE AccountID = @id;", conn, tran))
                        {
                            cmd.Parameters.AddWithValue("@id", t.Item1);
                            cmd.ExecuteNonQuery();
                        }
                        res.DeletedAccountsCount++;
                    }

                    // 5) تصحيح حالة الآباء بعد حذف فروعها
                    foreach (int parentId in affectedParents)
                    {
                        // Runs after all batch accounts are gone, so each parent's remaining
                        // children are what is left in the table.
                        AccountHierarchyRules.SettleParentAfterChildLeft(conn, tran, parentId);
                    }

                    // Logged at warning level, inside the transaction and with the batch number as
                    // the reference.
                    ClsMain.Instance.LogAction("التراجع عن دفعة استيراد", $"تم التراجع عن دفعة الاستيراد {cleanBatch} بحذف {res.DeletedAccountsCount} حساب وعكس {res.VoidedOpeningEntriesCount} قيد افتتاحي.", RalveDor.Classes.SystemRecord.RecordLevel.Warning, "استيراد حسابات", "تراجع", cleanBatch);
                });

                // Reached only when the transaction returns without throwing.
                MelroliaCacheInvalidationService.MarkAccountsDirty("ChartOfAccountsImportRollback");
                res.Success = true;
                res.Message = $"تم التراجع عن الدفعة {cleanBatch} بنجاح، وحذف {res.DeletedAccountsCount} حساب وعكس {res.VoidedOpeningEntriesCount} قيد افتتاحي.";
            }
            catch (Exception ex)
            {
                // The exception text, including any refusal reason thrown above, becomes the
                // returned message.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "AccountsImportRollback", null, "SQL_EXECUTION", "DELETE", null, null, null, MelroliaErrorSeverity.Error);
                res.Success = false;
                res.Message = ex.Message;
            }

            return res;
        }
    }
}
