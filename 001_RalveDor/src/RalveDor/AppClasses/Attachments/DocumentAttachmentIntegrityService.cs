/*
 * Checks each active attachment row returned by a query against its database payload flag and the
 * file system, and tallies the results into an IntegrityReport. Scan first checks whether the
 * attachment table and its file-content column exist, and uses that to choose between two queries.
 * It then walks each row: a row with a payload, or one whose file can be backfilled into the
 * payload, counts as present; otherwise it counts as without path, missing, or present on disk.
 * Found files add their size and folder, and the folders are reduced to their top-most parents.
 * Collected ids go to the database only when the caller passes markMissing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;
using Localization2;

namespace RalveDor.AppClasses.Attachments
{
    public class DocumentAttachmentIntegrityService
    {
        /// <summary>
        /// Mutable tally filled by Scan; the counters only grow, and PresentFiles gets one entry
        /// per present row with a resolved file, so a file shared by two rows appears twice.
        /// </summary>
        public sealed class IntegrityReport
        {
            public int TotalActive;
            public int Present;
            public int Missing;
            public int WithoutPath;
            public long PresentBytes;
            /// <summary>
            /// Set only when Scan runs with markMissing; it is the number of ids sent, not the
            /// number of rows the database reports as changed.
            /// </summary>
            public int NewlyMarkedMissing;
            public List<string> Folders = new List<string>();
            public List<string> PresentFiles = new List<string>();
            public bool TableExists = true;

            /// <summary>
            /// Divides by 1024 until the value is below 1024 or has reached GB, then keeps two
            /// decimals below 10 and none above. For example, 1536 bytes gives 1.5 KB, and
            /// 15,360,000 bytes gives 14.65 MB, shown as 15 MB. Anything past GB stays in GB, such
            /// as 5120 GB.
            /// </summary>
            public string PresentSizeText
            {
                get
                {
                    double size = PresentBytes;
                    string[] units = new string[] { "B", "KB", "MB", "GB" };
                    int unit = 0;
                    while (size >= 1024 && unit < units.Length - 1)
                    {
                        size = size / 1024.0;
                        unit++;
                    }
                    return Math.Round(size, size < 10 ? 2 : 0).ToString("0.##") + " " + units[unit];
                }
            }

            /// <summary>
            /// The two early returns cover a missing table and zero active rows; the missing and
            /// without-path parts are appended only when their counts are above zero, and N0 uses
            /// the current culture's group separator.
            /// </summary>
            public string Summary()
            {
                if (!TableExists)
                    return "جدول اسناد مشتق در پایگاه داده موجود نیست.";
                if (TotalActive == 0)
                    return "هیچ سند مشتق فعالی ثبت نشده است.";
                string s = "مجموع اسناد مشتق فعال: " + TotalActive.ToString("N0")
                    + " - موجود: " + Present.ToString("N0")
                    + " - حجم: " + PresentSizeText;
                if (Missing > 0) s += " - " + Missing.ToString("N0") + " فایل مفقود";
                if (WithoutPath > 0) s += " - " + WithoutPath.ToString("N0") + " سند بدون مسیر فایل";
                return s + ".";
            }
        }

        /// <summary>
        /// One data-access instance shared by the existence checks, the query, the backfill call
        /// and MarkMissing.
        /// </summary>
        readonly DatabaseAccess _db = new DatabaseAccess();

        public IntegrityReport Scan(bool markMissing = false)
        {
            IntegrityReport report = new IntegrityReport();
            // True only if both the table and the content column exist; it picks the query and
            // also gates the backfill, so no backfill is tried on the other schema.
            bool hasBlob = DaqiqSchemaContract.TablesExist(_db, new string[] { UiStrings.DocumentAttachmentTable() }) &&
                           DaqiqSchemaContract.ColumnExistsSafe(_db, UiStrings.DocumentAttachmentTableName(), UiStrings.FileContentColumn());
            string sql = hasBlob
                ? UiStrings.TrackedActiveAttachmentsBlobSql()
                : UiStrings.TrackedActiveAttachmentsLegacySql();
            System.Data.DataTable dt = new System.Data.DataTable();
            _db.GetData(sql, null, dt);
            List<int> missingIds = new List<int>();
            // Case-insensitive set (values unused), so the same directory in different case is
            // kept once.
            Dictionary<string, bool> folders = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (System.Data.DataRow row in dt.Rows)
            {
                report.TotalActive++;
                int attachmentId = Convert.ToInt32(row[UiStrings.IdColumn()]);
                bool hasBlobPayload = Convert.ToInt32(row[UiStrings.HasBlobContentColumn()]) != 0;
                // A null size reads as 0 and is used only when the file length cannot be read.
                long size = row[UiStrings.FileSizeBytesColumn()] == DBNull.Value
                    ? 0L : Convert.ToInt64(row[UiStrings.FileSizeBytesColumn()]);
                string path = Convert.ToString(row[UiStrings.FilePathColumn()]);
                string fullPath = Convert.ToString(row[UiStrings.FullFilePathColumn()]);
                // Null when neither path names an existing file.
                string resolvedPath = ResolveFile(path, fullPath);
                // Old rows may still point to a physical file although their DB payload
                // was never filled.
                if (resolvedPath != null && hasBlob && !hasBlobPayload &&
                    RalveDor.Classes.DocumentAttachmentService.TryBackfillBlobFromDiskStatic(
                        _db, attachmentId, resolvedPath))
                {
                    hasBlobPayload = true;
                }
                // Rows with a payload count as present even without any file; their size comes
                // from the file if one is found, otherwise from the stored size clamped at 0.
                if (hasBlobPayload)
                {
                    report.Present++;
                    if (resolvedPath != null)
                    {
                        report.PresentFiles.Add(resolvedPath);
                        try
                        {
                            FileInfo fi = new FileInfo(resolvedPath);
                            report.PresentBytes += fi.Length;
                            string dir = fi.DirectoryName;
                            if (!string.IsNullOrWhiteSpace(dir) && !folders.ContainsKey(dir)) folders[dir] = true;
                        }
                        catch { report.PresentBytes += Math.Max(0L, size); }
                    }
                    else
                    {
                        report.PresentBytes += Math.Max(0L, size);
                    }
                    // Skips the path checks below, so a payload row is never counted as missing or
                    // without path.
                    continue;
                }

                // Only rows without a payload reach here: both paths blank means without path, a
                // path that resolves to nothing means missing, and otherwise the file alone makes
                // the row present.
                if (string.IsNullOrWhiteSpace(path) && string.IsNullOrWhiteSpace(fullPath))
                {
                    report.WithoutPath++;
                }
                else if (resolvedPath == null)
                {
                    report.Missing++;
                    // A missing row whose archive status matches the backed-up value still counts
                    // as missing but is not queued for marking.
                    if (!string.Equals(Convert.ToString(row[UiStrings.ArchiveStatusColumn()]), UiStrings.ArchiveStatusBackedUp(), StringComparison.OrdinalIgnoreCase))
                        missingIds.Add(attachmentId);
                }
                else
                {
                    report.Present++;
                    report.PresentFiles.Add(resolvedPath);
                    try
                    {
                        FileInfo fi = new FileInfo(resolvedPath);
                        report.PresentBytes += fi.Length;
                        string dir = fi.DirectoryName;
                        if (!string.IsNullOrWhiteSpace(dir) && !folders.ContainsKey(dir)) folders[dir] = true;
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    catch (System.Security.SecurityException) { }
                }
            }

            // Collapsing runs after all rows, so parent and child folders are reduced whatever
            // order they were found in.
            report.Folders.AddRange(CollapseParentChildFolders(folders.Keys));

            // The count check keeps MarkMissing from building a statement with an empty id list.
            if (markMissing && missingIds.Count > 0)
            {
                report.NewlyMarkedMissing = MarkMissing(missingIds);
            }
            return report;
        }
        /// <summary>
        /// The stored path wins over the full path when both exist on disk.
        /// </summary>
        static string ResolveFile(string storedPath, string fullPath)
        {
            if (!string.IsNullOrWhiteSpace(storedPath) && File.Exists(storedPath)) return storedPath;
            if (!string.IsNullOrWhiteSpace(fullPath) && File.Exists(fullPath)) return fullPath;
            return null;
        }

        /// <summary>
        /// Keeps a folder only if no other folder, followed by a separator, is a prefix of it. For
        /// C:\a, C:\a\b and C:\ab the result is C:\a and C:\ab, because C:\ab lacks the separator
        /// after C:\a. The work grows with the square of the folder count, and the result is sorted
        /// case-insensitively.
        /// </summary>
        static List<string> CollapseParentChildFolders(IEnumerable<string> folders)
        {
            List<string> items = new List<string>(folders);
            List<string> result = new List<string>();
            foreach (string item in items)
            {
                bool child = false;
                foreach (string other in items)
                {
                    if (!string.Equals(other, item, StringComparison.OrdinalIgnoreCase) &&
                        item.StartsWith(other.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        child = true;
                        break;
                    }
                }
                if (!child) result.Add(item);
            }
            result.Sort(StringComparer.OrdinalIgnoreCase);
            return result;
        }

        int MarkMissing(List<int> ids)
        {
            List<string> idText = new List<string>(ids.Count);
            foreach (int id in ids) idText.Add(id.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Ids are formatted with invariant culture so no group separators enter the SQL; all
            // of them are joined into one statement between the prefix and the closing
            // parenthesis.
            _db.RunSql(UiStrings.MarkFilesMissingSqlPrefix() + string.Join(UiStrings.Comma(), idText.ToArray()) + UiStrings.CloseParenthesis(), null);
            return ids.Count;
        }
    }
}
