/*
 * Handles what happens to a fiscal year after it is closed: it can be permanently finalized, or
 * its closing can be undone by posting mirrored reversals. FinalizeYear sets the IsFinalized flag,
 * and once it is set BuildPreview refuses any undo. BuildPreview reads the year's state, applies a
 * series of blocking checks, and lists the entries an undo would reverse. UndoClosing takes a
 * MySQL named lock, rebuilds that preview, reopens the year and posts one reversal per listed
 * entry inside a single InTransaction call, and then writes the audit and system records. Every
 * public method first checks that the fiscal_year finalization columns exist, and all methods
 * share one DatabaseAccess instance.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.FiscalYears;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Models;

namespace RalveDor.Classes
{
    public sealed class ClosingUndoService
    {
        /// <summary>
        /// RegHeadType codes stored in reghead: 1 marks opening entries and 7 marks closing
        /// entries. Both values are bound as parameters in the queries below.
        /// </summary>
        public const int OpeningRegHeadType = 1;
        public const int ClosingRegHeadType = 7;

        /// <summary>
        /// Every method uses this single instance, so the GET_LOCK and RELEASE_LOCK calls in
        /// UndoClosing both go through it inside the same InConnection block; MySQL named locks
        /// belong to the session that took them.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();

        /// <summary>
        /// Throws instead of returning false when any of the four finalization columns is missing,
        /// so no caller reaches a query that reads them. The wider application schema check runs
        /// first and may throw on its own.
        /// </summary>
        public void EnsureFinalizedColumn()
        {
            DaqiqSchemaContract.ValidateApplicationSchema(_db);
            if (!DaqiqSchemaProbeCache.ColumnExists(_db, "fiscal_year", "IsFinalized") || !DaqiqSchemaProbeCache.ColumnExists(_db, "fiscal_year", "FinalizedDate") || !DaqiqSchemaProbeCache.ColumnExists(_db, "fiscal_year", "FinalizedByUserId") || !DaqiqSchemaProbeCache.ColumnExists(_db, "fiscal_year", "FinalizeNotes"))
                throw new InvalidOperationException("قاعدة البيانات لا تحتوي عمود الإقفال النهائي IsFinalized في جدول السنوات المالية. راجع مدير قاعدة البيانات.");
        }

        /// <summary>
        /// True only when the row exists and IsFinalized is exactly 1. A missing year or a NULL
        /// flag both read as not finalized.
        /// </summary>
        public bool IsYearFinalized(int fiscalYearId)
        {
            EnsureFinalizedColumn();
            object value = _db.ExecuteScalar(@"SELECT IsFinalized FROM fiscal_year WHERE FiscalYearID = @FiscalYearID;",
                new[] { new MySqlParameter("@FiscalYearID", MySqlDbType.Int32) { Value = fiscalYearId } });
            return value != null && value != DBNull.Value && Convert.ToInt32(value) == 1;
        }

        /// <summary>
        /// Business refusals come back as an Arabic message, and null means success. The checks run
        /// in this order: the year exists, it is not already finalized, it is closed, and it has at
        /// least one published closing entry. For example, a year with IsClosed = 1 but no
        /// published type-7 entry gets the third message, and nothing is written.
        /// </summary>
        public string FinalizeYear(int fiscalYearId, int userId, string notes)
        {
            EnsureFinalizedColumn();
            DataTable dtYear = new DataTable();
            _db.GetData(@"SELECT FiscalYearName, IsClosed, IsFinalized FROM fiscal_year WHERE FiscalYearID = @FiscalYearID;",
                new[] { new MySqlParameter("@FiscalYearID", MySqlDbType.Int32) { Value = fiscalYearId } }, dtYear);
            if (dtYear.Rows.Count == 0) return "السنة المالية المحددة غير موجودة.";
            string name = Convert.ToString(dtYear.Rows[0]["FiscalYearName"]);
            // Tested before IsClosed, so a finalized year always reports that it is already
            // finalized, whatever its IsClosed value.
            if (Convert.ToInt32(dtYear.Rows[0]["IsFinalized"]) == 1)
                return "السنة المالية «" + name + "» مقفلة نهائياً بالفعل ولا يمكن التراجع عن إقفالها.";
            if (Convert.ToInt32(dtYear.Rows[0]["IsClosed"]) != 1)
                return "السنة المالية «" + name + "» غير مقفلة حتى يتم تأكيدها نهائياً.";
            // A null transaction makes GetPublishedEntries read through _db rather than through a
            // transaction's connection.
            if (GetPublishedEntries(fiscalYearId, ClosingRegHeadType, null).Count == 0)
                return "السنة المالية «" + name + "» لا تحتوي على قيد إقفال منشور. لا يمكن تأكيدها نهائياً.";

            // A null note is stored as an empty string. The audit text below concatenates notes
            // directly, and C# concatenation with null also yields empty text.
            _db.ExecuteNonQuery(@"UPDATE fiscal_year SET IsFinalized = 1, FinalizedDate = NOW(), FinalizedByUserId = @UserID, FinalizeNotes = @Notes WHERE FiscalYearID = @FiscalYearID;",
                new[] {
                    new MySqlParameter("@UserID", MySqlDbType.Int32) { Value = userId },
                    new MySqlParameter("@Notes", MySqlDbType.VarChar) { Value = notes ?? string.Empty },
                    new MySqlParameter("@FiscalYearID", MySqlDbType.Int32) { Value = fiscalYearId }
                });
            new AuditTrailService(_db).Log("finalize_closing", "fiscal_year", fiscalYearId.ToString(),
                "تأكيد نهائي غير قابل للتراجع لإقفال السنة المالية «" + name + "» — ملاحظات: " + notes, userId, fiscalYearId);
            return null;
        }

        /// <summary>
        /// One reghead row. Kind is left null by the loaders and only filled by BuildPreview, as
        /// the label prefixed to each line of UndoResult.ReversalCodes.
        /// </summary>
        public sealed class EntryInfo
        {
            public int RegHeadID { get; set; }
            public string RegHeadCode { get; set; }
            public int RegHeadType { get; set; }
            public DateTime CreatedDate { get; set; }
            public string Kind { get; set; }
        }

        /// <summary>
        /// CanUndo stays false unless BuildPreview passes every check. Every early return sets
        /// BlockReason. NextFiscalYearID stays 0 and NextYearMovementCount stays 0 when no
        /// following year is found.
        /// </summary>
        public sealed class UndoPreview
        {
            public bool CanUndo { get; set; }
            public string BlockReason { get; set; }
            public int FiscalYearID { get; set; }
            public string FiscalYearName { get; set; }
            public DateTime StartDate { get; set; }
            public DateTime EndDate { get; set; }
            public bool YearMarkedClosed { get; set; }
            public bool YearFinalized { get; set; }
            public int NextFiscalYearID { get; set; }
            public string NextFiscalYearName { get; set; }
            public int NextYearMovementCount { get; set; }
            public bool NextYearHasMovements { get { return NextYearMovementCount > 0; } }
            /// <summary>
            /// Filled by BuildPreview in a fixed order: the next year's opening entries, then the
            /// current year's drafts, then its closing entries. UndoClosing reverses them in that
            /// same order.
            /// </summary>
            public List<EntryInfo> EntriesToReverse { get; } = new List<EntryInfo>();
        }

        /// <summary>
        /// Returns published entries of the given type that are not themselves reversals
        /// (ReversalOf NULL or 0), oldest first, with RegHeadID breaking ties. When a transaction
        /// is given, the command runs on that transaction's connection and sees its uncommitted
        /// rows. Otherwise the query goes through _db.
        /// </summary>
        private List<EntryInfo> GetPublishedEntries(int fiscalYearId, int registrationType, MySqlTransaction transaction)
        {
            DataTable dt = new DataTable();
            MySqlParameter[] p = new[] {
                new MySqlParameter("@Type", MySqlDbType.Int32) { Value = registrationType },
                new MySqlParameter("@FiscalYearID", MySqlDbType.Int32) { Value = fiscalYearId }
            };
            if (transaction != null)
            {
                using (var cmd = new MySqlCommand(@"
SELECT RegHeadID, Code AS RegHeadCode, RegHeadType, CreatedDate
FROM reghead
WHERE FiscalYearID = @FiscalYearID AND IsPublished = 1 AND RegHeadType = @Type AND IFNULL(ReversalOf,0) = 0
ORDER BY CreatedDate, RegHeadID;", transaction.Connection, transaction))
                {
                    cmd.Parameters.AddRange(p);
                    using (var adapter = new MySqlDataAdapter(cmd)) adapter.Fill(dt);
                }
            }
            else
            {
                _db.GetData(@"
SELECT RegHeadID, Code AS RegHeadCode, RegHeadType, CreatedDate
FROM reghead
WHERE FiscalYearID = @FiscalYearID AND IsPublished = 1 AND RegHeadType = @Type AND IFNULL(ReversalOf,0) = 0
ORDER BY CreatedDate, RegHeadID;", p, dt);
            }
            // Convert.ToDateTime throws on a NULL CreatedDate, so every matching row must carry a
            // creation date.
            return dt.AsEnumerable().Select(r => new EntryInfo {
                RegHeadID = Convert.ToInt32(r["RegHeadID"]),
                RegHeadCode = Convert.ToString(r["RegHeadCode"]) ?? string.Empty,
                RegHeadType = Convert.ToInt32(r["RegHeadType"]),
                CreatedDate = Convert.ToDateTime(r["CreatedDate"])
            }).ToList();
        }

        /// <summary>
        /// Collects unpublished entries whose RegHeadType is 6 or 8; those two values are written
        /// into the SQL text as literals. Results use the same ordering and mapping as
        /// GetPublishedEntries.
        /// </summary>
        private List<EntryInfo> GetDraftEntriesForYear(int fiscalYearId)
        {
            string sql = @"
SELECT RegHeadID, Code AS RegHeadCode, RegHeadType, CreatedDate
FROM reghead
WHERE FiscalYearID = @FiscalYearID AND IsPublished = 0 AND RegHeadType IN (" + 6.ToString() + ", " + 8.ToString() + @")
ORDER BY CreatedDate, RegHeadID;";
            DataTable dt = new DataTable();
            _db.GetData(sql, new[] { new MySqlParameter("@FiscalYearID", MySqlDbType.Int32) { Value = fiscalYearId } }, dt);
            return dt.AsEnumerable().Select(r => new EntryInfo {
                RegHeadID = Convert.ToInt32(r["RegHeadID"]),
                RegHeadCode = Convert.ToString(r["RegHeadCode"]) ?? string.Empty,
                RegHeadType = Convert.ToInt32(r["RegHeadType"]),
                CreatedDate = Convert.ToDateTime(r["CreatedDate"])
            }).ToList();
        }

        /// <summary>
        /// Each check ends the method at the first failure, in this order: the year exists, it is
        /// not finalized, it is not a summary pre-closing year (outside accounting-office mode), it
        /// has a published closing entry, and no later year has a published closing entry. Only
        /// after these pass are the next year and the reversible entries gathered.
        /// </summary>
        public UndoPreview BuildPreview(int fiscalYearId)
        {
            EnsureFinalizedColumn();
            var preview = new UndoPreview { FiscalYearID = fiscalYearId };
            DataTable dtYear = new DataTable();
            _db.GetData(@"
SELECT FiscalYearName, CAST(StartDate AS DATE) AS StartDate, CAST(EndDate AS DATE) AS EndDate, IsClosed, IsFinalized
FROM fiscal_year WHERE FiscalYearID = @FiscalYearID;",
                new[] { new MySqlParameter("@FiscalYearID", MySqlDbType.Int32) { Value = fiscalYearId } }, dtYear);
            if (dtYear.Rows.Count == 0) { preview.BlockReason = "السنة المالية المحددة غير موجودة."; return preview; }
            DataRow yearRow = dtYear.Rows[0];
            preview.FiscalYearName = Convert.ToString(yearRow["FiscalYearName"]);
            // The SQL already casts to DATE; .Date also drops any time part the driver attaches,
            // so the later @EndDate comparisons work on whole days.
            preview.StartDate = Convert.ToDateTime(yearRow["StartDate"]).Date;
            preview.EndDate = Convert.ToDateTime(yearRow["EndDate"]).Date;
            preview.YearMarkedClosed = Convert.ToInt32(yearRow["IsClosed"]) == 1;
            preview.YearFinalized = Convert.ToInt32(yearRow["IsFinalized"]) == 1;
            if (preview.YearFinalized)
            {
                preview.BlockReason =
                    "السنة المالية «" + preview.FiscalYearName + "» مقفلة نهائياً (IsFinalized = 1)." + Environment.NewLine +
                    "لا يمكن التراجع عن الإقفال." + Environment.NewLine +
                    "ترحيل السنة التالية والبنود المفتوحة لا يدعم الرجوع بعد التأكيد النهائي." + Environment.NewLine +
                    "راجع مدير قاعدة البيانات — لا تعدّل في القاعدة يدوياً.";
                return preview;
            }
            // This block applies only when the system is not in accounting-office mode. In that
            // mode, summary pre-closing years fall through to the normal checks.
            if (!DaqiqFiscalYearPolicyService.IsAccountingOfficeMode() &&
                DaqiqFiscalYearPolicyService.IsSummaryPreClosingYear(_db, fiscalYearId))
            {
                preview.BlockReason =
                    "السنة المالية «" + preview.FiscalYearName + "» في وضع الإقفال المبسّط مع ملخص شهري مصدر." + Environment.NewLine +
                    "لا تتوفر قيود إقفال/تسوية مسجلة لهذه السنة، فلا يوجد ما يُراجع." + Environment.NewLine +
                    "إن أردتَ تجربة مسار الإقفال/الترحيل/التراجع، بدّل خيار «نمط النظام المحاسبي» إلى «مكتب محاسبة» ثم شغّل الوضع التجريبي.";
                return preview;
            }

            var closingEntries = GetPublishedEntries(fiscalYearId, ClosingRegHeadType, null);
            if (closingEntries.Count == 0)
            {
                preview.BlockReason = "السنة المالية «" + preview.FiscalYearName + "» لا تحتوي قيد إقفال منشور أصلاً.";
                return preview;
            }

            // Lists every year that starts after this year's EndDate. If any of them holds a
            // published closing entry, the undo is blocked. So with years A then B, both closed,
            // undoing A is refused until B's closing is undone.
            DataTable dtLaterYears = new DataTable();
            _db.GetData(@"
SELECT FiscalYearID, FiscalYearName
FROM fiscal_year
WHERE CAST(StartDate AS DATE) > CAST(@EndDate AS DATE)
ORDER BY CAST(StartDate AS DATE), FiscalYearID;",
                new[] {
                    new MySqlParameter("@EndDate", MySqlDbType.Date) { Value = preview.EndDate }
                }, dtLaterYears);
            foreach (DataRow row in dtLaterYears.Rows)
            {
                int laterFy = Convert.ToInt32(row["FiscalYearID"]);
                if (GetPublishedEntries(laterFy, ClosingRegHeadType, null).Count > 0)
                {
                    preview.BlockReason =
                        "يوجد قيد غير إقفال في سنة لاحقة (" + Convert.ToString(row["FiscalYearName"]) + ")." + Environment.NewLine +
                        "هذا يعني أن إعادة الفتح التحتي ستخربط التسلسل التاريخي بين السنوات. راجع مدير قاعدة البيانات.";
                    return preview;
                }
            }

            // Picks the single earliest year that starts after this year's end. The NOT EXISTS
            // branch rejects a candidate when some third year, neither the candidate nor this one,
            // also spans this year's end date.
            DataTable dtNextYear = new DataTable();
            _db.GetData(@"
SELECT FiscalYearID, FiscalYearName
FROM fiscal_year
WHERE CAST(@EndDate AS DATE) < CAST(StartDate AS DATE)
  AND (
        @EndDate BETWEEN StartDate AND EndDate
        OR NOT EXISTS (
            SELECT 1 FROM fiscal_year fy2
            WHERE fy2.FiscalYearID <> fiscal_year.FiscalYearID AND fy2.FiscalYearID <> @FiscalYearID
              AND fy2.StartDate <= @EndDate
              AND fy2.EndDate >= @EndDate
        )
      )
ORDER BY CAST(StartDate AS DATE), FiscalYearID
LIMIT 1;",
                new[] { new MySqlParameter("@EndDate", MySqlDbType.Date) { Value = preview.EndDate }, new MySqlParameter("@FiscalYearID", MySqlDbType.Int32) { Value = fiscalYearId } }, dtNextYear);
            var nextYearOpening = new List<EntryInfo>();
            if (dtNextYear.Rows.Count > 0)
            {
                preview.NextFiscalYearID = Convert.ToInt32(dtNextYear.Rows[0]["FiscalYearID"]);
                preview.NextFiscalYearName = Convert.ToString(dtNextYear.Rows[0]["FiscalYearName"]);
                // Without a next year, nextYearOpening stays empty and no opening entries are
                // queued for reversal.
                nextYearOpening = GetPublishedEntries(preview.NextFiscalYearID, OpeningRegHeadType, null);
                // Counts next-year entries of any type except opening, published or not, whose
                // CreatedDate is strictly after that year's StartDate. For example, one opening
                // entry plus three later vouchers gives 3, which sets NextYearHasMovements.
                object nxMovObj = _db.ExecuteScalar(@"
SELECT COUNT(*) FROM reghead WHERE FiscalYearID = @FiscalYearID AND CreatedDate > (
    SELECT StartDate FROM fiscal_year WHERE FiscalYearID = @FiscalYearID
) AND RegHeadType <> @OpeningType;",
                    new[] {
                        new MySqlParameter("@FiscalYearID", MySqlDbType.Int32) { Value = preview.NextFiscalYearID },
                        new MySqlParameter("@OpeningType", MySqlDbType.Int32) { Value = OpeningRegHeadType }
                    });
                preview.NextYearMovementCount = nxMovObj == null || nxMovObj == DBNull.Value ? 0 : Convert.ToInt32(nxMovObj);
            }

            // Drafts are gathered after the next-year lookup but are queued between the opening
            // and closing entries below.
            var draftInCurrentYear = GetDraftEntriesForYear(fiscalYearId);

            foreach (var entry in nextYearOpening) { entry.Kind = "افتتاح السنة التالية"; preview.EntriesToReverse.Add(entry); }
            foreach (var entry in draftInCurrentYear) { entry.Kind = "قيد مسودة عادي داخل السنة"; preview.EntriesToReverse.Add(entry); }
            foreach (var entry in closingEntries) { entry.Kind = "قيد إقفال"; preview.EntriesToReverse.Add(entry); }

            // Set even when NextYearHasMovements is true. Whether to go ahead in that case is
            // decided by UndoClosing's flag, not by the preview.
            preview.CanUndo = true;
            return preview;
        }

        public sealed class UndoResult
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public List<string> ReversalCodes { get; } = new List<string>();
        }

        /// <summary>
        /// Success stays false on every path except a completed transaction. The caller passes
        /// proceedDespiteNextYearMovements = false first; if the next year has movements, a warning
        /// comes back, and the caller repeats the call with true to continue.
        /// </summary>
        public UndoResult UndoClosing(int fiscalYearId, int userId, string reason, bool proceedDespiteNextYearMovements)
        {
            var result = new UndoResult();
            // The reason is checked after trimming and before any database access, so "  short  "
            // (5 characters after trimming) is rejected at once.
            if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 10)
            { result.Message = "سبب التراجع عن الإقفال إلزامي ولا يقل عن 10 أحرف."; return result; }
            EnsureFinalizedColumn();

            _db.InConnection(() => {
                // The lock name includes the year id, so undos of different years do not block
                // each other. GET_LOCK waits up to 10 seconds and returns 1 only when the lock is
                // acquired; 0 or NULL both end here with a message.
                string lockName = string.Format("daqiq_fy_undo_closing_{0}", fiscalYearId);
                object names = _db.ExecuteScalar(
                    "SELECT GET_LOCK(@LockName, 10);",
                    new[] { new MySqlParameter("@LockName", MySqlDbType.VarChar) { Value = lockName } });
                if (names == null || names == DBNull.Value || Convert.ToInt32(names) != 1)
                {
                    result.Message = "لا يوجد قفل تشغيل لمسار التراجع. شغّل سكربت 190_fy_sp_closure_concurrency.sql.";
                    return;
                }

                try
                {
                    // The preview is rebuilt under the lock, so the checks reflect the data at the
                    // moment of the undo rather than a preview the caller displayed earlier.
                    var preview = BuildPreview(fiscalYearId);
                    if (!preview.CanUndo)
                    { result.Message = preview.BlockReason ?? "التراجع غير متاح."; return; }
                    if (preview.NextYearHasMovements && !proceedDespiteNextYearMovements)
                    {
                        result.Message =
                            string.Format("يوجد {1} حركة داخل العام المالي التالي «{0}» بعد فترة افتتاحه.", preview.NextFiscalYearName, preview.NextYearMovementCount) + Environment.NewLine +
                            "التراجع عن الإقفال سيستدعي إلغاء كامل قيود هذا العام! قد يؤدي هذا إلى إرباك الحسابات لأن الحركات التالية ستصبح غير متوازنة." + Environment.NewLine +
                            "هل تريد المتابعة والتراجع عن الإقفال مع تأكيد إلغاء قيود العام كاملاً؟";
                        return;
                    }

                    var reversal = new ReversalEntryService();

                    try
                    {
                        // Both fiscal_year updates and every reversal run inside one InTransaction
                        // call, and trans is passed to each reversal so they share that
                        // transaction.
                        _db.InTransaction((conn, trans) =>
                        {
                            // Also clears all finalization fields, even though BuildPreview has
                            // already refused finalized years.
                            using (var cmd = new MySqlCommand(@"
UPDATE fiscal_year SET IsClosed = 0, IsFinalized = 0, FinalizedDate = NULL, FinalizedByUserId = NULL, FinalizeNotes = NULL
WHERE FiscalYearID = @FiscalYearID;", conn, trans))
                            { cmd.Parameters.Add(new MySqlParameter("@FiscalYearID", MySqlDbType.Int32) { Value = fiscalYearId }); cmd.ExecuteNonQuery(); }

                            using (var cmdNext = new MySqlCommand(@"
UPDATE fiscal_year SET IsClosed = 0 WHERE FiscalYearID = @FiscalYearID AND IFNULL(IsFinalized, 0) = 0;", conn, trans))
                            {
                                cmdNext.Parameters.Add(new MySqlParameter("@FiscalYearID", MySqlDbType.Int32) { Value = fiscalYearId });
                                cmdNext.Parameters.Add(new MySqlParameter("@ClosingType", MySqlDbType.Int32) { Value = ClosingRegHeadType });
                                cmdNext.Parameters.Add(new MySqlParameter("@ClosedStatus", MySqlDbType.VarChar) { Value = "closed" });
                                cmdNext.Parameters.Add(new MySqlParameter("@OpenStatus", MySqlDbType.VarChar) { Value = "open" });
                                cmdNext.ExecuteNonQuery();
                            }

                            // Each queued entry is reversed through PostReversalMirrored on the
                            // same transaction. The returned code is recorded as "Kind: original
                            // code → reversal code" for the final message and the logs.
                            foreach (var entry in preview.EntriesToReverse)
                            {
                                string revCode;
                                reversal.PostReversalMirrored(entry.RegHeadID, userId, reason, trans, out revCode, false, null);
                                result.ReversalCodes.Add(entry.Kind + ": " + entry.RegHeadCode + " → " + revCode);
                            }
                        });

                        // Runs only after InTransaction returns without throwing. The reopened
                        // year then becomes the active fiscal year.
                        DaqiqFiscalYearContext.SetActiveFiscalYear(fiscalYearId);
                        // LogUndo catches its own failures, so an audit or system-record error
                        // cannot turn a completed undo into a failure.
                        LogUndo(fiscalYearId, preview.FiscalYearName, userId, reason, result.ReversalCodes);
                        result.Success = true;
                        result.Message = "تم التراجع عن إقفال السنة المالية «" + preview.FiscalYearName + "» وإعادة فتحها." + Environment.NewLine +
                                         string.Join(Environment.NewLine, result.ReversalCodes) + Environment.NewLine +
                                         "ملاحظة: تم الحفاظ على سجل العمليات اللاعكسي والعمليات المنشورة السالفة. القيود المعكوسة تشير إلى أصلها.";
                    }
                    catch (InvalidOperationException ex) when (RalveDor.Models.DaqiqErrorHandling.IsUserFacingValidation(ex))
                    {
                        // رفض منظّم (مثلاً: السنة محمية نهائياً) — لا نُسقط الواجهة، نعرض رسالة واضحة.
                        result.Success = false;
                        // Codes from reversals posted before the failing step may already be in
                        // the list. Clearing it keeps the failure message and the caller from
                        // showing them. Exceptions that are not user-facing validations propagate
                        // after the finally block releases the lock.
                        result.ReversalCodes.Clear();
                        result.Message = "تعذّر تنفيذ التراجع عن الإقفال:" + Environment.NewLine + ex.Message;
                    }
                }
                finally
                {
                    // Errors while releasing the lock are ignored, so they cannot replace the
                    // result already built or an exception already propagating.
                    try
                    {
                        _db.ExecuteScalar(
                            "SELECT RELEASE_LOCK(@LockName);",
                            new[] { new MySqlParameter("@LockName", MySqlDbType.VarChar) { Value = lockName } });
                    }
                    catch (MySqlException)
                    { }
                    catch (ObjectDisposedException)
                    { }
                    catch (InvalidOperationException)
                    { }
                }
            });
            return result;
        }

        /// <summary>
        /// Returns the trimmed user name. A missing row, a blank name or a failed query all give
        /// "—", and a query failure is logged as a warning.
        /// </summary>
        private string GetUserNameOrDash(int userId)
        {
            try
            {
                object scalar = _db.ExecuteScalar(
                    "SELECT UserName FROM users WHERE UserID = @UserID LIMIT 1;",
                    new[] { new MySqlParameter("@UserID", MySqlDbType.Int32) { Value = userId } });
                string name = scalar == null || scalar == DBNull.Value ? null : Convert.ToString(scalar);
                if (!string.IsNullOrWhiteSpace(name)) return name.Trim();
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Database, "قراءة اسم المستخدم عند التراجع عن الإقفال", null, "LogUndo", null, null, null, null, RalveDor.Models.DaqiqErrorSeverity.Warning);
            }
            return "—";
        }

        /// <summary>
        /// The audit trail and the system record are written in separate try blocks, so a failure
        /// in the first does not prevent the second. Each failure is logged with Error severity and
        /// a message saying the undo itself succeeded.
        /// </summary>
        private void LogUndo(int fiscalYearId, string fiscalYearName, int userId, string reason, List<string> reversalCodes)
        {
            try
            {
                new AuditTrailService(_db).Log("undo_closing", "fiscal_year", fiscalYearId.ToString(), "تراجع عن إقفال السنة المالية «" + fiscalYearName + "» — السبب: " + reason + " — قيود الإعكاس: " + string.Join("; ", reversalCodes), userId, fiscalYearId);
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Database, "AuditLog.Insert (undo_closing)", null, "LogUndo", "تم التراجع عن إقفال السنة المالية «" + fiscalYearName + "» لكن تعذّر تسجيل سجل التدقيق.", null, "fiscal_year", fiscalYearId.ToString(), RalveDor.Models.DaqiqErrorSeverity.Error);
            }
            try
            {
                // The user name is looked up here so the system record carries a readable name
                // beside the reason and the reversal codes.
                new SystemRecord().Insert("undo_closing",
                    "تراجع عن إقفال السنة المالية: " + fiscalYearName + Environment.NewLine +
                    "المستخدم: " + GetUserNameOrDash(userId) + Environment.NewLine +
                    "السبب: " + reason + Environment.NewLine +
                    "قيود الإعكاس المنشورة:" + Environment.NewLine + string.Join(Environment.NewLine, reversalCodes) + Environment.NewLine +
                    "ملاحظة: تم الحفاظ على سجل العمليات اللاعكسي والعمليات المنشورة السالفة ولا تُحذف منها.",
                    SystemRecord.RecordLevel.Warning, "fiscalyearundoclosing", "fiscal_year", fiscalYearId.ToString());
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Database, "SystemRecord.Insert (undo_closing)", null, "LogUndo", "تم التراجع عن إقفال السنة المالية «" + fiscalYearName + "» لكن تعذّر تسجيل سجل النظام.", null, "fiscal_year", fiscalYearId.ToString(), RalveDor.Models.DaqiqErrorSeverity.Error);
            }
        }
    }
}
