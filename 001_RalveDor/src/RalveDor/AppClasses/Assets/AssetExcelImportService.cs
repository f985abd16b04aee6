/*
 * Reads a comma- or tab-delimited text export of fixed assets, checks each data row against the
 * active asset classes and the asset codes already in use, and then saves the valid rows as asset
 * cards in one database transaction. ParseAndValidate is the first step. It loads class defaults
 * and used codes once, turns each line into an ImportRow with its own error list, and fills the
 * accounts, the depreciation method and a missing useful life from the row's class. CommitImport
 * is the second step. It takes those rows back, skips any that still have errors, and passes each
 * to FixedAssetService.SaveCard on a shared connection and transaction, so one failure rolls back
 * the whole batch. GenerateCsvTemplate supplies a header and two sample rows using the column
 * names the parser recognises.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;
using RalveDor.Classes;

namespace RalveDor.AppClasses.Assets
{
    /// <summary>
    /// Bulk opening import for fixed assets from CSV/TXT (Excel «حفظ باسم CSV» UTF-8).
    /// </summary>
    public sealed class AssetExcelImportService
    {
        /// <summary>
        /// Query helper for the two lookup reads done before parsing; the commit step opens its own
        /// connection instead.
        /// </summary>
        private readonly ClsDb _db = new ClsDb();
        /// <summary>
        /// Used only by CommitImport to persist each card inside the transaction it opens.
        /// </summary>
        private readonly FixedAssetService _service = new FixedAssetService(null);

        /// <summary>
        /// One parsed data line. Fields come from the file first; accounts, class ID and method
        /// then come from the matched class. Errors collects every problem instead of stopping at
        /// the first, so IsValid is true only when the row passed all checks.
        /// </summary>
        public sealed class ImportRow
        {
            public int RowIndex { get; set; }
            public string AssetCode { get; set; } = string.Empty;
            public string AssetName { get; set; } = string.Empty;
            public string ClassCode { get; set; } = string.Empty;
            /// <summary>
            /// Stays null unless the row's class code is found in the active class map.
            /// </summary>
            public int? AssetClassID { get; set; }
            public decimal Cost { get; set; }
            public decimal OpeningAccumDep { get; set; }
            /// <summary>
            /// Date up to which OpeningAccumDep was computed; it is required whenever
            /// OpeningAccumDep is above zero.
            /// </summary>
            public DateTime? OpeningAccumAsOf { get; set; }
            public int UsefulLifeMonths { get; set; }
            public decimal ResidualValue { get; set; }
            /// <summary>
            /// Defaults to today. A row whose date fails to parse also gets an error, so this
            /// default never reaches CommitImport through a valid row.
            /// </summary>
            public DateTime AcquisitionDate { get; set; } = DateTime.Today;
            /// <summary>
            /// These three account IDs come only from the class defaults; zero means unresolved and
            /// makes the row invalid.
            /// </summary>
            public int AssetAccountID { get; set; }
            public int AccumDepAccountID { get; set; }
            public int DepExpenseAccountID { get; set; }
            public string Location { get; set; } = string.Empty;
            public string Custodian { get; set; } = string.Empty;
            public string SerialNo { get; set; } = string.Empty;
            public string Notes { get; set; } = string.Empty;
            /// <summary>
            /// Replaced by the class's method when the class is found.
            /// </summary>
            public string DepreciationMethod { get; set; } = FixedAssetService.Methods.StraightLine;
            public List<string> Errors { get; } = new List<string>();
            public bool IsValid => Errors.Count == 0;
        }

        /// <summary>
        /// Shared by both steps. After parsing, Rows holds every data row with its errors. After
        /// committing, ImportedCount holds how many cards were saved and Rows stays empty.
        /// </summary>
        public sealed class ImportResult
        {
            public bool Success { get; set; }
            public int TotalRows { get; set; }
            public int ValidRows { get; set; }
            public int ErrorRows { get; set; }
            public int ImportedCount { get; set; }
            public string Message { get; set; } = string.Empty;
            public List<ImportRow> Rows { get; } = new List<ImportRow>();
        }

        /// <summary>
        /// Snapshot of one active, non-category class row. Database nulls become 0 for accounts,
        /// null for useful life and the straight-line method for depreciation.
        /// </summary>
        private sealed class AssetClassDefaults
        {
            public int AssetClassID;
            public string ClassCode;
            public int DefaultAssetAccountID;
            public int DefaultAccumDepAccountID;
            public int DefaultDepExpenseAccountID;
            public int? DefaultUsefulLifeMonths;
            public string DepreciationMethod;
        }

        /// <summary>
        /// These header names match the keys GetField looks up once BuildColumnIndex strips
        /// underscores and spaces and lowercases them. The second sample row shows the
        /// opening-balance case: a nonzero OpeningAccumDep together with an OpeningAccumAsOf date.
        /// </summary>
        public static string GenerateCsvTemplate()
        {
            var sb = new StringBuilder();
            sb.AppendLine("AssetCode,AssetName,ClassCode,Location,Custodian,SerialNo,Notes,Cost,OpeningAccumDep,OpeningAccumAsOf,AcquisitionDate,UsefulLifeMonths,ResidualValue");
            sb.AppendLine("26010001,لابتوب Dell تنفيذي,FUR,الطابق الثاني - مكتب رئيسي الاستشارات,خالد عمر,ST-90021,توريد جاهز للعمل,4500.00,0.00,,2026-06-01,60,350.00");
            sb.AppendLine("26010002,مكتب خشبي,FUR,المستودع الرئيسي,خالد عمر,,رصيد افتتاحي,3000.00,600.00,2025-12-31,2024-01-01,120,0.00");
            return sb.ToString();
        }

        /// <summary>
        /// Success is true only when there is at least one data row and no row has errors. Rows
        /// with errors are still returned so they can be shown. Empty or whitespace-only text
        /// returns early with a message and no rows.
        /// </summary>
        public ImportResult ParseAndValidate(string text)
        {
            var result = new ImportResult();
            if (string.IsNullOrWhiteSpace(text))
            {
                result.Message = "القالب والملف فارغان.";
                return result;
            }

            // Both lookups are loaded once per call and reused for every line.
            Dictionary<string, AssetClassDefaults> classMap = LoadClassDefaultAccounts();
            // This set grows as rows are read, so it catches duplicates against saved assets and
            // against earlier lines of the same file.
            var seenCodes = LoadExistingAssetCodes();

            using (var reader = new StringReader(text))
            {
                string headerLine = reader.ReadLine();
                if (headerLine == null)
                {
                    result.Message = "الملف لا يحتوي على صف عناوين.";
                    return result;
                }

                // The delimiter is decided from the header alone. A tab anywhere in it switches
                // the whole file to tab-separated; otherwise commas are used.
                char delim = headerLine.Contains('\t') ? '\t' : ',';
                var headers = headerLine.Split(delim).Select(h => h.Trim().Trim('"')).ToArray();
                Dictionary<string, int> colIndex = BuildColumnIndex(headers);

                string line;
                // Starts at 1 for the header so lineNo matches the line number shown in a text
                // editor.
                int lineNo = 1;
                while ((line = reader.ReadLine()) != null)
                {
                    lineNo++;
                    // Blank lines produce no row, but lineNo has already advanced past them.
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    // The header is split with plain Split, but data lines go through SplitCsv so
                    // a quoted value may contain the delimiter.
                    string[] parts = SplitCsv(line, delim);
                    var row = new ImportRow { RowIndex = lineNo };

                    row.AssetCode = GetField(parts, colIndex, "assetcode");
                    row.AssetName = GetField(parts, colIndex, "assetname");
                    row.ClassCode = GetField(parts, colIndex, "classcode");
                    row.Location = GetField(parts, colIndex, "location");
                    row.Custodian = GetField(parts, colIndex, "custodian");
                    row.SerialNo = GetField(parts, colIndex, "serialno");
                    row.Notes = GetField(parts, colIndex, "notes");

                    // Each check below appends to Errors and carries on, so one row can report
                    // several problems at once.
                    if (string.IsNullOrWhiteSpace(row.AssetName))
                    {
                        row.Errors.Add("الاسم العربي للأصل مطلوب.");
                    }

                    decimal cost;
                    // Invariant culture with NumberStyles.Any accepts a dot as decimal separator
                    // and commas as thousands separators, so a quoted "1,500.00" parses to
                    // 1500.00. A zero, negative or unparseable cost is an error.
                    if (decimal.TryParse(GetField(parts, colIndex, "cost"), NumberStyles.Any, CultureInfo.InvariantCulture, out cost) && cost > 0)
                    {
                        row.Cost = cost;
                    }
                    else
                    {
                        row.Errors.Add("تكلفة الاقتناء غير صحيحة.");
                    }

                    // An empty cell leaves OpeningAccumDep at 0, meaning no opening accumulated
                    // depreciation.
                    string accumText = GetField(parts, colIndex, "openingaccumdep");
                    if (!string.IsNullOrWhiteSpace(accumText))
                    {
                        decimal accum;
                        if (decimal.TryParse(accumText, NumberStyles.Any, CultureInfo.InvariantCulture, out accum) && accum >= 0)
                        {
                            row.OpeningAccumDep = accum;
                        }
                        else
                        {
                            row.Errors.Add("المجمع الافتتاحي غير صحيح.");
                        }
                    }

                    // Compared after both parses. If Cost failed to parse it is still 0, so any
                    // positive accumulation also raises this error.
                    if (row.OpeningAccumDep > row.Cost)
                    {
                        row.Errors.Add("المجمع الافتتاحي لا يجوز أن يتجاوز التكلفة — صحح قبل الحفظ.");
                    }

                    string dateText = GetField(parts, colIndex, "acquisitiondate");
                    DateTime parsedDate;
                    // Invariant parsing is tried first so ISO dates like 2024-01-01 read the same
                    // on every machine; the second attempt uses the current culture's date format.
                    if (DateTime.TryParse(dateText, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate))
                    {
                        row.AcquisitionDate = parsedDate.Date;
                    }
                    else if (DateTime.TryParse(dateText, out parsedDate))
                    {
                        row.AcquisitionDate = parsedDate.Date;
                    }
                    else
                    {
                        row.Errors.Add("تاريخ الاقتناء غير صالح (استخدم YYYY-MM-DD).");
                    }

                    string asOfText = GetField(parts, colIndex, "openingaccumasof");
                    // An as-of value that fails both parses is ignored rather than reported,
                    // leaving OpeningAccumAsOf null. The check below catches that only when
                    // OpeningAccumDep is positive.
                    if (!string.IsNullOrWhiteSpace(asOfText))
                    {
                        DateTime asOf;
                        if (DateTime.TryParse(asOfText, CultureInfo.InvariantCulture, DateTimeStyles.None, out asOf))
                        {
                            row.OpeningAccumAsOf = asOf.Date;
                        }
                        else if (DateTime.TryParse(asOfText, out asOf))
                        {
                            row.OpeningAccumAsOf = asOf.Date;
                        }
                    }

                    if (row.OpeningAccumDep > 0m && !row.OpeningAccumAsOf.HasValue)
                    {
                        row.Errors.Add("مع وجود مجمع افتتاحي يجب تعبئة تاريخ تسوية المجمع (OpeningAccumAsOf)، مفضل آخر يوم سنة مالية سابقة.");
                    }

                    int life;
                    // A missing, zero or negative life leaves 0 here so the class default can fill
                    // it in below.
                    if (int.TryParse(GetField(parts, colIndex, "usefullifemonths"), NumberStyles.Any, CultureInfo.InvariantCulture, out life) && life > 0)
                    {
                        row.UsefulLifeMonths = life;
                    }

                    decimal residual;
                    // An unparseable or negative residual leaves it at 0 without an error.
                    if (decimal.TryParse(GetField(parts, colIndex, "residualvalue"), NumberStyles.Any, CultureInfo.InvariantCulture, out residual) && residual >= 0)
                    {
                        row.ResidualValue = residual;
                    }

                    if (string.IsNullOrWhiteSpace(row.ClassCode))
                    {
                        // A blank class code is tolerated only when exactly one active class
                        // exists; that class is then assumed for the row.
                        if (classMap.Count == 1)
                        {
                            AssetClassDefaults only = classMap.Values.First();
                            row.ClassCode = only.ClassCode;
                        }
                    }

                    AssetClassDefaults scheme;
                    // The map is case-insensitive, so upper-casing does not change which class
                    // matches. A match always supplies the three accounts and the method, and
                    // supplies the useful life only when the file gave none.
                    if (!string.IsNullOrWhiteSpace(row.ClassCode) && classMap.TryGetValue(row.ClassCode.ToUpperInvariant(), out scheme))
                    {
                        row.AssetClassID = scheme.AssetClassID;
                        row.AssetAccountID = scheme.DefaultAssetAccountID;
                        row.AccumDepAccountID = scheme.DefaultAccumDepAccountID;
                        row.DepExpenseAccountID = scheme.DefaultDepExpenseAccountID;
                        row.DepreciationMethod = scheme.DepreciationMethod;
                        if (row.UsefulLifeMonths <= 0 && scheme.DefaultUsefulLifeMonths.HasValue)
                        {
                            row.UsefulLifeMonths = scheme.DefaultUsefulLifeMonths.Value;
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(row.ClassCode))
                    {
                        // An unknown class leaves the accounts at 0, so the account check below
                        // adds a second error to the same row.
                        row.Errors.Add("كود التصنيف «" + row.ClassCode + "» غير معرف في الدليل.");
                    }
                    else
                    {
                        row.Errors.Add("كود التصنيف مطلوب ولا يمكن تحديده تلقائيًا من الملف.");
                    }

                    // Reached with 0 when neither the file nor the class supplied a life, or when
                    // no class was matched.
                    if (row.UsefulLifeMonths <= 0)
                    {
                        row.Errors.Add("عمر الاستهلاك (أشهر) مطلوب.");
                    }

                    if (row.AssetAccountID <= 0 || row.AccumDepAccountID <= 0 || row.DepExpenseAccountID <= 0)
                    {
                        row.Errors.Add("تعذر تحديد حسابات الأصل/المجمع/مصروف الإهلاك من وثيقة التصنيف.");
                    }

                    // A blank asset code is generated rather than reported, and the generated code
                    // is then recorded like one from the file.
                    if (string.IsNullOrWhiteSpace(row.AssetCode))
                    {
                        row.AssetCode = GenerateSequentialCode(seenCodes, lineNo);
                    }
                    else if (seenCodes.Contains(row.AssetCode.ToUpperInvariant()))
                    {
                        row.Errors.Add("كود الأصل مكرر: " + row.AssetCode + ".");
                    }

                    // Added even for invalid rows, so a later line reusing the same code is also
                    // flagged as a duplicate.
                    seenCodes.Add(row.AssetCode.ToUpperInvariant());
                    result.Rows.Add(row);
                }
            }

            result.TotalRows = result.Rows.Count;
            result.ValidRows = result.Rows.Count(r => r.IsValid);
            result.ErrorRows = result.Rows.Count(r => !r.IsValid);
            // Any error row makes the whole parse unsuccessful, even though CommitImport can still
            // save the valid subset.
            result.Success = result.ErrorRows == 0 && result.TotalRows > 0;
            result.Message = result.Success
                ? "تم التحقق من " + result.TotalRows + " صف بنجاح."
                : "يوجد " + result.ErrorRows + " صف به أخطاء من أصل " + result.TotalRows + ".";
            return result;
        }

        /// <summary>
        /// Saves only rows whose Errors list is empty, in order, as active cards. All saves share
        /// one connection and transaction. If SaveCard returns a message for any row, an exception
        /// is thrown and the transaction is rolled back, so nothing from the batch is kept; the
        /// result then carries the failing asset code and message. On success ImportedCount equals
        /// the number of valid rows.
        /// </summary>
        public ImportResult CommitImport(List<ImportRow> rows, int userId)
        {
            var result = new ImportResult { TotalRows = rows.Count };
            // Invalid rows are dropped here without a message, while TotalRows still counts them.
            List<ImportRow> valid = rows.Where(r => r.IsValid).ToList();
            if (valid.Count == 0)
            {
                result.Message = "لا توجد صفوف صالحة للاعتماد.";
                return result;
            }

            // The connection string comes from the application settings' DbPath, passed through
            // the normalizer; an unset path becomes an empty string.
            using (var conn = new MySqlConnection(MelroliaDbConnectionTuner.Normalize(global::App.AppSettingsStore.Default.DbPath ?? string.Empty)))
            {
                conn.Open();
                using (var tx = conn.BeginTransaction())
                {
                    try
                    {
                        int imported = 0;
                        foreach (ImportRow row in valid)
                        {
                            var card = new FixedAssetCard
                            {
                                AssetCode = row.AssetCode,
                                AssetName = row.AssetName,
                                AssetClassID = row.AssetClassID,
                                AssetAccountID = row.AssetAccountID,
                                AccumDepAccountID = row.AccumDepAccountID,
                                DepExpenseAccountID = row.DepExpenseAccountID,
                                Cost = row.Cost,
                                ResidualValue = row.ResidualValue,
                                AcquisitionDate = row.AcquisitionDate,
                                OpeningAccumDep = row.OpeningAccumDep,
                                OpeningAccumAsOf = row.OpeningAccumAsOf,
                                UsefulLifeMonths = row.UsefulLifeMonths,
                                DepreciationMethod = row.DepreciationMethod,
                                Location = row.Location,
                                Custodian = row.Custodian,
                                SerialNo = row.SerialNo,
                                Notes = row.Notes,
                                IsActive = true,
                                Status = "Active"
                            };

                            // SaveCard signals failure by returning a non-empty message. Turning
                            // that into an exception sends every failure through the same rollback
                            // path below.
                            string error = _service.SaveCard(card, userId, conn, tx);
                            if (!string.IsNullOrEmpty(error))
                            {
                                throw new InvalidOperationException("فشل حفظ الصف " + row.AssetCode + ": " + error);
                            }

                            imported++;
                        }

                        // The commit happens only after every valid row has been saved.
                        tx.Commit();
                        result.Success = true;
                        result.ImportedCount = imported;
                        result.Message = "تم اعتماد " + imported + " أصل افتتاحي بنجاح.";
                    }
                    catch (Exception ex)
                    {
                        // An exception thrown by Rollback itself is swallowed, so the reported
                        // message stays the one from the original exception.
                        try { tx.Rollback(); } catch { }
                        result.Success = false;
                        result.Message = "فشل الاستيراد: " + ex.Message;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the lookup of active, non-deleted, non-category classes, keyed case-insensitively
        /// by trimmed class code. A row with a blank code is skipped; if two rows share a code, the
        /// later one replaces the earlier.
        /// </summary>
        private Dictionary<string, AssetClassDefaults> LoadClassDefaultAccounts()
        {
            var map = new Dictionary<string, AssetClassDefaults>(StringComparer.OrdinalIgnoreCase);
            using (DataTable dt = _db.GetData(@"
                SELECT AssetClassID, ClassCode,
                       DefaultAssetAccountID, DefaultAccumDepAccountID, DefaultDepExpenseAccountID,
                       DefaultUsefulLifeMonths, DepreciationMethod
                FROM FixedAssetClasses
                WHERE COALESCE(DeletedAt,'')='' AND IsActive=1 AND COALESCE(IsCategory,0)=0", null))
            {
                if (dt != null)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        string code = Convert.ToString(row["ClassCode"]).Trim();
                        if (string.IsNullOrEmpty(code))
                        {
                            continue;
                        }

                        map[code] = new AssetClassDefaults
                        {
                            AssetClassID = Convert.ToInt32(row["AssetClassID"]),
                            ClassCode = code,
                            DefaultAssetAccountID = row["DefaultAssetAccountID"] == DBNull.Value ? 0 : Convert.ToInt32(row["DefaultAssetAccountID"]),
                            DefaultAccumDepAccountID = row["DefaultAccumDepAccountID"] == DBNull.Value ? 0 : Convert.ToInt32(row["DefaultAccumDepAccountID"]),
                            DefaultDepExpenseAccountID = row["DefaultDepExpenseAccountID"] == DBNull.Value ? 0 : Convert.ToInt32(row["DefaultDepExpenseAccountID"]),
                            DefaultUsefulLifeMonths = row["DefaultUsefulLifeMonths"] == DBNull.Value ? (int?)null : Convert.ToInt32(row["DefaultUsefulLifeMonths"]),
                            DepreciationMethod = row["DepreciationMethod"] == DBNull.Value ? FixedAssetService.Methods.StraightLine : Convert.ToString(row["DepreciationMethod"])
                        };
                    }
                }
            }

            return map;
        }

        /// <summary>
        /// Collects the trimmed codes of assets not marked deleted into a case-insensitive set used
        /// for duplicate detection.
        /// </summary>
        private HashSet<string> LoadExistingAssetCodes()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (DataTable dt = _db.GetData("SELECT AssetCode FROM FixedAssets WHERE COALESCE(DeletedAt,'')=''", null))
            {
                if (dt != null)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        string code = Convert.ToString(row["AssetCode"]).Trim();
                        if (!string.IsNullOrEmpty(code))
                        {
                            set.Add(code);
                        }
                    }
                }
            }

            return set;
        }

        private static string GenerateSequentialCode(HashSet<string> existing, int fromRow)
        {
            int seq = fromRow;
            string code;
            do
            {
                code = "FA-IMP" + seq.ToString("0000");
                seq++;
            } while (existing.Contains(code));

            return code;
        }

        /// <summary>
        /// Normalises each header by removing underscores and spaces and lowercasing it, so "Asset
        /// Code", "asset_code" and "AssetCode" all map to "assetcode". A repeated header keeps the
        /// index of its last occurrence.
        /// </summary>
        private static Dictionary<string, int> BuildColumnIndex(string[] headers)
        {
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < headers.Length; i++)
            {
                string key = headers[i].Replace("_", "").Replace(" ", "").ToLowerInvariant();
                map[key] = i;
            }

            return map;
        }

        /// <summary>
        /// Returns the trimmed cell for a normalised column name with surrounding quotes removed. A
        /// column absent from the header, or a line shorter than the header, yields an empty
        /// string.
        /// </summary>
        private static string GetField(string[] parts, Dictionary<string, int> map, string logicalName)
        {
            int idx;
            if (map.TryGetValue(logicalName, out idx) && idx < parts.Length)
            {
                return parts[idx].Trim().Trim('"');
            }

            return string.Empty;
        }

        /// <summary>
        /// Splits on the delimiter except inside double quotes. Quote characters toggle the quoted
        /// state and are never copied, so a,"b,c",d becomes a, b,c and d. A trailing delimiter
        /// produces a final empty field.
        /// </summary>
        private static string[] SplitCsv(string line, char delim)
        {
            var result = new List<string>();
            bool inQuote = false;
            var sb = new StringBuilder();

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    inQuote = !inQuote;
                    continue;
                }

                if (c == delim && !inQuote)
                {
                    result.Add(sb.ToString());
                    sb.Clear();
                    continue;
                }

                sb.Append(c);
            }

            // The last field has no delimiter after it, so it is added here.
            result.Add(sb.ToString());
            return result.ToArray();
        }
    }
}
