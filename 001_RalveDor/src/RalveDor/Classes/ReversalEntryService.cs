/*
 * Creates a reversing journal entry for an existing entry. It reads the original header and lines,
 * swaps debit and credit (base and foreign-currency amounts) on each line, and posts the result
 * through Regs.PostFromLines as a new header whose note carries a "[REVERSAL_OF:id]" marker.
 * PostReversalMirrored runs inside a transaction the caller owns and throws on any blocker.
 * PostReversal opens its own transaction through reg.xClsDb.InTransaction, checks its
 * preconditions first, may fall back to an adjustment entry in an open year, and reports the
 * outcome through ReversalResult. Both look for an existing reversal by searching regs_link notes
 * for that marker, and PostReversal repeats the search after locking the original header row.
 */
using System;
using RalveDor.Models;

namespace RalveDor.Classes
{
    /// <summary>
    /// خدمة العكس العام لأي قيد محاسبي مُرحَّل بطريقة مرآة (Mirror Reversal).
    ///
    /// العكس يُنشئ دائماً قيداً جديداً، ولا يُعدِّل أو يحذف القيد الأصلي
    /// ولا سطوره. آلية المرآة:
    /// * ترويسة العكس تطابق ترويسة الأصل (النوع، التاريخ، السنة المالية،
    ///   العملة/سعر الصرف) مع إيضاح [REVERSAL_OF] في الملاحظات.
    /// * كل سطر مدخل في الأصل يُولَّد سطره بجهة مقلوبة في نفس الحساب
    ///   ومركز الكلفة ونفس العملة وسعر الصرف.
    /// * القيد الناتج متوازن بالضرورة: مجموع مدين العكس = مجموع دائن الأصل.
    ///
    /// إذا تعذر العكس داخل السنة الأصلية يُنشأ قيد تسوية في سنة مالية مفتوحة.
    /// قيود الأصول المملوكة لمحرك الأصول لا تُعكس من هنا إلا بطلب ذلك المحرك.
    /// </summary>
    public sealed class ReversalEntryService
    {
        // Names the callers use: each is its own name (the hidden text is not in the repo).
        public const string ReasonPrefix = nameof(ReasonPrefix);
        /// <summary>
        /// العلامة التي يضعها العكس في ملاحظة ترويسة قيد العكس لتثبت
        /// كود قيد الأصل. وجود هذه العلامة يدل على أن القيد قيد عكسي.
        /// </summary>
        public const string ReversalMarkerPrefix = "[REVERSAL_OF:";

        /// <summary>
        /// Header type used when PostReversal takes the adjustment path instead of mirroring.
        /// RegTypePolicy.GetTypeName turns it into the display name shown in the result message.
        /// </summary>
        private const int AdjustmentRegHeadType = 6;
        /// <summary>
        /// RegType text written on every line of an adjustment-path reversal. It also replaces the
        /// mirror label in the audit text for that path.
        /// </summary>
        private const string AdjustmentLineRegType = "قيد تسوية";

        /// <summary>
        /// Both limits are applied through Truncate. In the header note the marker comes before the
        /// reason, so a long reason is what gets cut, unless the text before it is already longer
        /// than the limit.
        /// </summary>
        private const int RegHeadNotesMaxLength = 500;
        private const int RegNotesMaxLength = 500;
        /// <summary>
        /// Single-character ellipsis that Truncate appends. It counts toward the limit rather than
        /// being added on top of it.
        /// </summary>
        private const string TruncationMark = "…";
        /// <summary>
        /// Unicode left-to-right mark (U+200E). FormatDateArabic puts it before a formatted date so
        /// the date keeps left-to-right order inside Arabic message text.
        /// </summary>
        private const string Lrm = "\u200E";

        /// <summary>
        /// Used for the work done outside any transaction: FindExistingReversalCode, PostReversal's
        /// first header read, the asset-ownership check, the fiscal-year lookup and the audit log.
        /// Writes go through the caller's transaction or through reg.xClsDb.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();

        /// <summary>نتيجة عملية العكس.</summary>
        public sealed class ReversalResult
        {
            /// <summary>
            /// Only PostReversal fills this. Success becomes true only after its transaction block
            /// returns, so on any earlier failure the ID stays 0, the code stays null and Message
            /// holds the reason.
            /// </summary>
            public bool Success { get; set; }
            public string Message { get; set; }
            public int ReversalRegHeadID { get; set; }
            public string ReversalRegHeadCode { get; set; }
        }

        /// <summary>
        /// A null input is returned as null, and a limit of zero or less gives an empty string.
        /// Text that already fits is returned unchanged.
        /// </summary>
        private static string Truncate(string text, int maxLength)
        {
            if (text == null)
                return null;
            if (maxLength <= 0)
                return string.Empty;
            if (text.Length <= maxLength)
                return text;
            // With a limit of 500 and a 600-character text, the first 499 characters plus the
            // ellipsis give exactly 500. With a limit of 1, which is not greater than the mark's
            // length, the mark alone is returned.
            if (maxLength > TruncationMark.Length)
                return text.Substring(0, maxLength - TruncationMark.Length) + TruncationMark;
            return TruncationMark.Substring(0, maxLength);
        }

        private static string FormatDateArabic(DateTime date)
        {
            // The date text itself comes from DaqiqFormats.FormatDate. This method only prefixes
            // the direction mark.
            return Lrm + RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDate(date);
        }

        // ==================================================================
        // البحث عن العكس الموجود مسبقاً
        // ==================================================================
        /// <summary>
        /// يعيد كود قيد العكس الذي يحمل علامة [REVERSAL_OF:id] للقيد الأصلي،
        /// أو null إن لم يوجد.
        /// يُستخدم للوقاية من الترحيل المزدوج ولإظهار من عكس القيد.
        /// </summary>
        public string FindExistingReversalCode(int originalRegHeadId)
        {
            // Runs through _db outside any transaction. PostReversal therefore repeats this lookup
            // under a row lock before posting. For id 42 the note must contain "[REVERSAL_OF:42]".
            object obj = _db.ExecuteScalar(
                "SELECT RegHeadCode FROM regs_link WHERE IsDeleted = 0 AND RegNote LIKE @m LIMIT 1",
                new MySql.Data.MySqlClient.MySqlParameter("@m", MySql.Data.MySqlClient.MySqlDbType.VarChar)
                {
                    Value = "%" + ReversalMarkerPrefix + originalRegHeadId + "]%"
                });
            // Both null and DBNull become null. The callers in this class also treat a blank code
            // as "no reversal".
            return obj != null && obj != DBNull.Value ? Convert.ToString(obj) : null;
        }

        // ==================================================================
        // توليد العكس ضمن معاملة خارجية
        // ==================================================================
        /// <summary>
        /// يولِّد قيد العكس مرآةً داخل معاملة خارجية يملكها المستدعي — يُرجع معرِّف
        /// ترويسة العكس، ويرفع استثناءً عند أي مانع (فيُلغي المستدعي
        /// معاملته كلها). يسجِّل التدقيق بنفسه ما لم يتولَّه المستدعي (auditByCaller).
        /// </summary>
        public int PostReversalMirrored(
            int originalRegHeadId,
            int userId,
            string reason,
            MySql.Data.MySqlClient.MySqlTransaction transaction,
            out string reversalCode,
            bool auditByCaller = false,
            string headerNoteLabel = null)
        {
            // Every read and the posting below use transaction.Connection, so the method cannot
            // run without an open transaction. Throwing lets the caller roll back everything it
            // has done so far.
            if (transaction == null)
                throw new InvalidOperationException("عملية العكس بحاجة إلى معاملة قاعدة بيانات مفتوحة.");
            // This entry point requires a reason. PostReversal instead turns a null reason into an
            // empty string.
            if (string.IsNullOrWhiteSpace(reason))
                throw new InvalidOperationException("سبب العكس إلزامي.");

            // When headerNoteLabel is given, both the header-note label and the audit action
            // become its trimmed text. When it is blank, the header note and the audit text each
            // get their own default Arabic phrase.
            string label = string.IsNullOrWhiteSpace(headerNoteLabel) ? "مرحل آليًا" : headerNoteLabel.Trim();
            string action = string.IsNullOrWhiteSpace(headerNoteLabel) ? "تدقيق قيود العكس" : headerNoteLabel.Trim();

            // 1) الترويسة الأصلية
            var original = new System.Data.DataTable();
            // This is the same header query PostReversal uses. The inner join to fyears means a
            // header whose fiscal year row is deleted or absent is treated as not found.
            const string sqlHeader = @"SELECT rh.RegHeadID, rh.RegHeadCode, rh.RegType, rh.RegNotes, rh.RegDate, rh.RegFYear,
                                              rh.PostingStatus, rh.ApprovalStatus, fy.IsClosed,
                                              rh.CurrencyID, rh.ExchangeRate, rh.BaseCurrencyID, rh.ExchangeRateRateDate, rh.ExchangeRateRateType, rh.ExchangeRateRateID, rh.ExchangeRateRateSource
                                       FROM reghead rh
                                       INNER JOIN fyears fy ON fy.FYearID = rh.RegFYear
                                       WHERE rh.IsDeleted = 0 AND rh.RegHeadID = @rid AND COALESCE(fy.IsDeleted, 0) = 0";
            // The read runs on the caller's connection and transaction, so it sees rows the caller
            // has written earlier in that transaction but not yet committed.
            using (var cmd = new MySql.Data.MySqlClient.MySqlCommand(sqlHeader, transaction.Connection, transaction))
            {
                cmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@rid", MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = originalRegHeadId });
                using (var da = new MySql.Data.MySqlClient.MySqlDataAdapter(cmd))
                    da.Fill(original);
            }
            if (original.Rows.Count == 0)
                throw new InvalidOperationException("قيد الأصل غير موجود — تعذر العكس.");

            var row = original.Rows[0];
            string originalCode = Convert.ToString(row["RegHeadCode"]) ?? "بدون رمز";
            int originalType = Convert.ToInt32(row["RegType"]);
            DateTime originalDate = Convert.ToDateTime(row["RegDate"]);
            // A missing fiscal year is carried as 0 and passed unchanged to PostFromLines as the
            // target year.
            int originalFiscalYearId = row["RegFYear"] == DBNull.Value ? 0 : Convert.ToInt32(row["RegFYear"]);
            // The closed flag is passed straight to PostFromLines. This method does not itself
            // refuse a closed year; PostReversal does that before it posts.
            bool originalIsClosed = Convert.ToBoolean(row["IsClosed"]);
            // Read only to derive the reversal's status further down, where an empty or "regular
            // entry" status becomes the pending-approval status.
            string originalStatus = Convert.ToString(row["PostingStatus"]) ?? "";
            // The header's currency and rate snapshot is copied onto the new header unchanged. It
            // is an empty snapshot when the original is in the base currency.
            var headFx = ReadHeadFxTrail(row);

            // 2) منع العكس المزدوج: قيد آخر يعكس القيد الأصلي
            object existing;
            // Runs on the caller's transaction and connection, so reversals written earlier in
            // that same transaction are seen. For id 42 the note must contain "[REVERSAL_OF:42]".
            using (var cmd = new MySql.Data.MySqlClient.MySqlCommand(
                "SELECT RegHeadCode FROM regs_link WHERE IsDeleted = 0 AND RegNote LIKE @m LIMIT 1",
                transaction.Connection, transaction))
            {
                cmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@m", MySql.Data.MySqlClient.MySqlDbType.VarChar)
                    { Value = "%" + ReversalMarkerPrefix + originalRegHeadId + "]%" });
                existing = cmd.ExecuteScalar();
            }
            // Any non-blank code means another entry already carries this original's marker. The
            // check is made before any line is read or written.
            if (existing != null && existing != DBNull.Value && !string.IsNullOrWhiteSpace(Convert.ToString(existing)))
            {
                // The exception aborts the caller's transaction; the message names both the
                // original code and the existing reversal's code.
                throw new InvalidOperationException(
                    "القيد " + originalCode + " معكوس مسبقاً بالقيد " + Convert.ToString(existing) + " — سبقها مرجع العكس.");
            }

            // 3) سطور الأصل = مرآة لتوليد العكس
            var lines = new System.Data.DataTable();
            // Lines come back in RegID order, so reversal line numbers follow the original order.
            // The account posted is accounts.AccLinkNo found through the ACID join, so a line
            // whose account row is missing does not appear in the result.
            const string sqlLines = @"SELECT rl.CostCenter, rl.Debit, rl.Credit, rl.DebitFC, rl.CreditFC,
                                             rl.CurrencyID, rl.BaseCurrencyID, rl.ExchangeRate,
                                             rl.RegType, rl.RegNote, a.AccLinkNo
                                      FROM reg rl INNER JOIN accounts a ON rl.Account = a.ACID
                                      WHERE rl.RegHead = @rid
                                      ORDER BY rl.RegID";
            // The lines are read on the same transaction as the header, so lines the caller
            // inserted earlier in that transaction are included.
            using (var cmd = new MySql.Data.MySqlClient.MySqlCommand(sqlLines, transaction.Connection, transaction))
            {
                cmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@rid", MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = originalRegHeadId });
                using (var da = new MySql.Data.MySqlClient.MySqlDataAdapter(cmd))
                    da.Fill(lines);
            }
            // This refuses a header with no line rows at all. Lines that are present but all zero
            // are filtered out in the loop below.
            if (lines.Rows.Count == 0)
                throw new InvalidOperationException("القيد " + originalCode + " لا يحتوي على سطور قابلة للعكس.");

            // Built line by line from the original and handed whole to PostFromLines.
            var reversalLines = new System.Collections.Generic.List<Regs.RegPostingLine>();
            // Only kept lines are numbered. If the first original line is all zero and the next
            // two are not, the reversal lines are numbered 1 and 2.
            int lineNo = 1;
            foreach (System.Data.DataRow l in lines.Rows)
            {
                decimal debit = l["Debit"] == DBNull.Value ? 0 : Convert.ToDecimal(l["Debit"]);
                decimal credit = l["Credit"] == DBNull.Value ? 0 : Convert.ToDecimal(l["Credit"]);
                decimal debitFC = l["DebitFC"] == DBNull.Value ? 0 : Convert.ToDecimal(l["DebitFC"]);
                decimal creditFC = l["CreditFC"] == DBNull.Value ? 0 : Convert.ToDecimal(l["CreditFC"]);
                // A line is skipped only when all four amounts are within tolerance: below
                // 0.000001 for base amounts and below 0.0000005 for foreign-currency amounts. For
                // example, debit 0, credit 0 and debitFC 0.0000003 is skipped.
                if (Math.Abs(debit) < 0.000001m && Math.Abs(credit) < 0.000001m && Math.Abs(debitFC) < 0.0000005m && Math.Abs(creditFC) < 0.0000005m)
                    continue;

                // Mirror: flip debit<->credit while KEEPING original denomination,
                // amount and rate snapshot
                int? costCenter = CostCenterFromLine(l);
                // Zero or missing currency, base currency and rate are passed as null instead of
                // 0.
                int lineCurrencyId = l["CurrencyID"] == DBNull.Value ? 0 : Convert.ToInt32(l["CurrencyID"]);
                int lineBaseCurrencyId = l["BaseCurrencyID"] == DBNull.Value ? 0 : Convert.ToInt32(l["BaseCurrencyID"]);
                decimal lineRate = l["ExchangeRate"] == DBNull.Value ? 0 : Convert.ToDecimal(l["ExchangeRate"]);
                int accountId = Convert.ToInt32(l["AccLinkNo"]);
                // Each side is swapped and nothing is rescaled. An original line with debit 100
                // and credit 0 becomes debit 0 and credit 100, and DebitFC/CreditFC swap the same
                // way. The reversal's total debit therefore equals the original's total credit.
                // Account, cost center, RegType, currency and rate are copied, and NoPaper carries
                // the original code.
                reversalLines.Add(new Regs.RegPostingLine
                {
                    AccID = accountId,
                    Debit = credit,
                    Credit = debit,
                    DebitFC = creditFC,
                    CreditFC = debitFC,
                    CurrencyID = lineCurrencyId > 0 ? (int?)lineCurrencyId : null,
                    BaseCurrencyID = lineBaseCurrencyId > 0 ? (int?)lineBaseCurrencyId : null,
                    ExchangeRate = lineRate > 0 ? (decimal?)lineRate : null,
                    RegType = Convert.ToString(l["RegType"]),
                    Notes = Truncate("قيد معكوس لـ: " + Convert.ToString(l["RegNote"]), RegNotesMaxLength),
                    NoPaper = originalCode,
                    LineNo = lineNo++,
                    CostCenterID = costCenter
                });
            }

            // 4) إنشاء قيد العكس — متوازن لأن كل سطر مقلوب بمقدار ثابت
            string headerNote = Truncate(
                String.Format("{0} لـ: {1} ({2}{3}]) | السبب: ", label, originalCode, ReversalMarkerPrefix, originalRegHeadId) + reason.Trim(),
                RegHeadNotesMaxLength);

            // الحالة الفارغة أو العادية تُحوَّل إلى «في انتظار الاعتماد».
            string mirrorStatus = string.IsNullOrWhiteSpace(originalStatus) || string.Equals(originalStatus.Trim(), "قيد عادي", StringComparison.OrdinalIgnoreCase)
                ? "في انتظار الاعتماد" : originalStatus.Trim();

            // The reg instance is kept after posting because PostFromLines leaves the new entry's
            // code in reg.RegHeadCode, which is read into reversalCode below.
            var reg = new Regs();
            // The reversal reuses the original's type, date and fiscal year, so it lands in the
            // same period as the entry it cancels. It gets a fresh reference from
            // ClsMain.GetRefCode and the original's header FX snapshot. A returned ID of 0 or less
            // counts as failure.
            int reversalHeadId = reg.PostFromLines(
                ClsMain.Instance.GetRefCode(),
                originalType,
                headerNote,
                mirrorStatus,
                userId,
                originalFiscalYearId,
                null,
                originalDate,
                reversalLines,
                originalIsClosed,
                transaction,
                headFx.CurrencyID,
                headFx.BaseCurrencyID,
                headFx.ExchangeRate,
                headFx.RateDate,
                headFx.RateType,
                headFx.ExchangeRateID,
                headFx.RateSource);
            // The throw keeps a failed post inside the caller's rollback instead of returning a
            // bad ID.
            if (reversalHeadId <= 0)
                throw new InvalidOperationException("تعذر إنشاء قيد العكس للقيد " + originalCode + ".");

            // The cash-flow sync runs only for statuses that Regs.IsFinanciallyEffectiveStatus
            // accepts. It uses the caller's transaction, so it commits or rolls back together with
            // the reversal.
            if (Regs.IsFinanciallyEffectiveStatus(mirrorStatus))
                new CashFlowSyncService().SyncAfterSaveOrUpdate(reversalHeadId, originalType, CashFlowSyncService.ResolveSourceModule(originalType), 0, transaction);

            // This is assigned only on success; every earlier exit is a throw.
            reversalCode = reg.RegHeadCode;

            // When the caller writes its own audit record, the method returns here and this
            // service writes none.
            if (auditByCaller)
                return reversalHeadId;

            // 5) تدقيق (إذا فشل التدقيق يُسجَّل الخطأ ويبقى العكس)
            try
            {
                // The audit goes through _db rather than the caller's transaction object. It
                // records the new header ID, the original code, the action label, the reason, the
                // user and the original fiscal year.
                new AuditTrailService(_db).Log(
                    "qaydsh", "إضافة",
                    Convert.ToString(reversalHeadId),
                    "عكس القيد " + originalCode + " — " + action + ": " + reason,
                    userId,
                    originalFiscalYearId, null);
            }
            catch (Exception auditEx)
            {
                // A failed audit is logged under the Accounting category and then swallowed, so
                // the reversal ID is still returned.
                RalveDor.Models.DaqiqErrorHandling.TryLogException(auditEx, RalveDor.Models.DaqiqErrorCategory.Accounting, "ReversalEntryService.PostReversalMirrored.Audit", null, "ReversalEntryService", "PostReversalMirrored.Audit", null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
            }
            return reversalHeadId;
        }

        // ==================================================================
        // تنفيذ العكس
        // ==================================================================
        public ReversalResult PostReversal(
            int originalRegHeadId,
            DateTime reversalDate,
            int userId,
            string reason,
            bool callerIsOwningEngine = false,
            bool forceAdjustmentEntry = false)
        {
            // Success starts false. Every refusal before the transaction block returns with only
            // Message set and no exception.
            var result = new ReversalResult();
            try
            {
                // 1) قراءة ترويسة الأصل
                var original = new System.Data.DataTable();
                const string sqlHeader = @"SELECT rh.RegHeadID, rh.RegHeadCode, rh.RegType, rh.RegNotes, rh.RegDate, rh.RegFYear,
                                                  rh.PostingStatus, rh.ApprovalStatus, fy.IsClosed,
                                                  rh.CurrencyID, rh.ExchangeRate, rh.BaseCurrencyID, rh.ExchangeRateRateDate, rh.ExchangeRateRateType, rh.ExchangeRateRateID, rh.ExchangeRateRateSource
                                           FROM reghead rh
                                           INNER JOIN fyears fy ON fy.FYearID = rh.RegFYear
                                           WHERE rh.IsDeleted = 0 AND rh.RegHeadID = @rid AND COALESCE(fy.IsDeleted, 0) = 0";
                // This header read runs through _db outside any transaction and feeds only the
                // pre-checks and the choice of path. The lines are read again later, inside the
                // transaction.
                _db.GetData(sqlHeader, new MySql.Data.MySqlClient.MySqlParameter[]
                {
                    new MySql.Data.MySqlClient.MySqlParameter("@rid", MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = originalRegHeadId }
                }, original);

                if (original.Rows.Count == 0)
                {
                    result.Message = "قيد الأصل غير موجود — تعذر العكس.";
                    return result;
                }

                var row = original.Rows[0];
                string originalCode = Convert.ToString(row["RegHeadCode"]) ?? "بدون رمز";

                // قيود الأصول المملوكة لمحرك الأصول لا تُعكس إلا عبر ذلك المحرك.
                if (!callerIsOwningEngine)
                {
                    // Entries that AssetEntryOwnership classifies as asset-owned are refused
                    // unless callerIsOwningEngine is true. The owning engine sets that flag to
                    // skip this check.
                    AssetEntryKind refusedKind = AssetEntryOwnership.Classify(originalRegHeadId, _db);
                    if (refusedKind != AssetEntryKind.None)
                    {
                        result.Message = AssetEntryOwnership.DescribeRefusal(refusedKind, "عكس القيد");
                        return result;
                    }
                }

                int originalType = Convert.ToInt32(row["RegType"]);
                DateTime originalDate = Convert.ToDateTime(row["RegDate"]);
                int originalFiscalYearId = row["RegFYear"] == DBNull.Value ? 0 : Convert.ToInt32(row["RegFYear"]);
                string originalStatus = Convert.ToString(row["PostingStatus"]) ?? "";
                // A DBNull closed flag is treated as an open year.
                bool fiscalYearClosed = row["IsClosed"] != DBNull.Value && Convert.ToBoolean(row["IsClosed"]);
                // Read so that an entry which is itself a reversal can be recognised by the marker
                // in its own note.
                string originalNote = Convert.ToString(row["RegNotes"]) ?? "";
                FxHeaderInfo headFx = ReadHeadFxTrail(row);

                // 2) مانعات واضحة
                if (Regs.IsTemporaryStatus(originalStatus))
                {
                    // The checks run in a fixed order (temporary status, closed year, already a
                    // reversal, already reversed), and the first one that fails decides the
                    // message. A temporary status, as judged by Regs.IsTemporaryStatus, is never
                    // reversed.
                    result.Message = "القيد " + originalCode + " ما زال في مرحلة مؤقتة — ارفضه أو استكمله، فالعكس لقيد مُرحَّل فقط.";
                    return result;
                }
                // A closed year stops the reversal outright; it is not sent down the adjustment
                // path.
                if (fiscalYearClosed)
                {
                    result.Message = "القيد " + originalCode + " في سنة مالية مقفولة — تعذر العكس.";
                    return result;
                }
                // Finding the marker in the original's own note means the entry is itself a
                // reversal. Reversing a reversal is refused.
                if (originalNote.Contains(ReversalMarkerPrefix))
                {
                    result.Message = "القيد " + originalCode + " هو بالفعل قيد عكسي ولا يجوز عكسه — ألغِ القيد الأصلي بدلاً عن ذلك.";
                    return result;
                }
                // This is a quick check outside the transaction that gives an early message. The
                // same search is repeated under a row lock before posting.
                var existingReversal = FindExistingReversalCode(originalRegHeadId);
                if (!string.IsNullOrWhiteSpace(existingReversal))
                {
                    result.Message = "القيد " + originalCode + " معكوس مسبقاً بالقيد " + existingReversal + ".";
                    return result;
                }

                // 3) اختيار السنة والتاريخ وتحديد مسار العكس
                string preferredFallbackReason = forceAdjustmentEntry ? "تفضيل صريح لقيد تسوية" : null;
                // Because && short-circuits, a forced adjustment never calls
                // TryResolveSameFiscalYear, and the preset reason survives. Otherwise that
                // method's out value, null on success, replaces it. Note that the original date,
                // not reversalDate, is what gets tested against the original year.
                bool mirror = !forceAdjustmentEntry && TryResolveSameFiscalYear(originalFiscalYearId, originalDate, out preferredFallbackReason);
                int mirrorTargetType;
                DateTime mirrorTargetDate;
                int mirrorTargetFiscalYearId;
                string mirrorTargetStatus;
                bool mirrorTargetIsClosed;
                // The mirror path keeps the original's type, date, year and status, with an empty
                // status becoming pending approval. reversalDate is not used on this path.
                if (mirror)
                {
                    mirrorTargetType = originalType;
                    mirrorTargetDate = originalDate;
                    mirrorTargetFiscalYearId = originalFiscalYearId;
                    mirrorTargetStatus = string.IsNullOrWhiteSpace(originalStatus) ? "في انتظار الاعتماد" : originalStatus;
                    mirrorTargetIsClosed = fiscalYearClosed;
                }
                else
                {
                    // The adjustment path takes its year from EnsureOpenYearForDate on the
                    // requested date. It uses the fixed adjustment type and pending-approval
                    // status, and it always posts with the closed flag false.
                    mirrorTargetFiscalYearId = new FiscalYear().EnsureOpenYearForDate(reversalDate.Date);
                    mirrorTargetType = AdjustmentRegHeadType;
                    mirrorTargetDate = reversalDate.Date;
                    mirrorTargetStatus = "في انتظار الاعتماد";
                    mirrorTargetIsClosed = false;
                }

                // A null or blank reason is accepted here and only the trimmed text goes into the
                // note.
                string reversalReason = (reason ?? string.Empty).Trim();
                // Both header texts embed the same marker, so reversals from either path are found
                // by the same duplicate search. For id 42 the note contains "[REVERSAL_OF:42]".
                string headerText = mirror
                    ? String.Format("قيد مُرحَّل آليًا لـ: {0} ({1}{2}]) | السبب: ",
                        originalCode, ReversalMarkerPrefix, originalRegHeadId)
                    : String.Format("قيد تسوية عكسي لـ: {0} ({1}{2}]) | السبب: ",
                        originalCode, ReversalMarkerPrefix, originalRegHeadId);
                string headerNote = Truncate(headerText + reversalReason, RegHeadNotesMaxLength);

                // 4) إنشاء قيد العكس
                long reversalRef = ClsMain.Instance.GetRefCode();

                // reg supplies the transaction helper xClsDb, and after posting it holds the new
                // code in RegHeadCode.
                Regs reg = new Regs();
                // The lambda fills this list and it is used after commit to notify about hidden
                // accounts. Clearing it at the start of the lambda stops a repeated run from
                // doubling the entries.
                var postedAccountIds = new System.Collections.Generic.List<int>();
                int reversalHeadId = 0;
                // The lambda aborts by throwing. Exceptions wrapped with MarkUserFacing are caught
                // at the end of this method and their text is shown as the result message.
                reg.xClsDb.InTransaction((conn, transaction) =>
                {
                    // This locks the original header row for the rest of the transaction, so a
                    // second PostReversal on the same id waits here until the first one ends
                    // before it runs the guard search.
                    using (var cmd = new MySql.Data.MySqlClient.MySqlCommand("SELECT RegHeadID FROM reghead WHERE RegHeadID = @rid FOR UPDATE", conn, transaction))
                    {
                        cmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@rid", MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = originalRegHeadId });
                        cmd.ExecuteScalar();
                    }
                    using (var guardCmd = new MySql.Data.MySqlClient.MySqlCommand("SELECT RegHeadCode FROM regs_link WHERE IsDeleted = 0 AND RegNote LIKE @m LIMIT 1", conn, transaction))
                    {
                        // The closing bracket in the pattern keeps id 4 from matching the marker
                        // written for id 42.
                        guardCmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@m", MySql.Data.MySqlClient.MySqlDbType.VarChar) { Value = "%" + ReversalMarkerPrefix + originalRegHeadId + "]%" });
                        object raced = guardCmd.ExecuteScalar();
                        // Any hit found after the lock means a reversal committed after the
                        // earlier unlocked check. The transaction is abandoned with a user-facing
                        // message.
                        if (raced != null && raced != DBNull.Value)
                            throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("القيد " + originalCode + " معكوس مسبقاً بالقيد " + Convert.ToString(raced) + "."));
                    }

                    // The lines are read inside the transaction rather than reused from any
                    // earlier read.
                    var oldLines = new System.Data.DataTable();
                    const string sqlLines = @"SELECT rl.CostCenter, rl.Debit, rl.Credit, rl.DebitFC, rl.CreditFC,
                                                     rl.CurrencyID, rl.BaseCurrencyID, rl.ExchangeRate,
                                                     rl.RegType, rl.RegNote, a.AccLinkNo
                                              FROM reg rl INNER JOIN accounts a ON rl.Account = a.ACID
                                              WHERE rl.RegHead = @rid
                                              ORDER BY rl.RegID";
                    using (var cmd = new MySql.Data.MySqlClient.MySqlCommand(sqlLines, conn, transaction))
                    {
                        cmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@rid", MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = originalRegHeadId });
                        using (var da = new MySql.Data.MySqlClient.MySqlDataAdapter(cmd))
                            da.Fill(oldLines);
                    }
                    if (oldLines.Rows.Count == 0)
                        throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("القيد " + originalCode + " لا يحتوي على سطور قابلة للعكس."));
                    var reversalLines = new System.Collections.Generic.List<Regs.RegPostingLine>();
                    // Cleared so that only accounts from this run's lines are reported.
                    postedAccountIds.Clear();
                    int lineNo = 1;
                    foreach (System.Data.DataRow line in oldLines.Rows)
                    {
                        decimal debit = line["Debit"] == DBNull.Value ? 0 : Convert.ToDecimal(line["Debit"]);
                        decimal credit = line["Credit"] == DBNull.Value ? 0 : Convert.ToDecimal(line["Credit"]);
                        decimal debitFC = line["DebitFC"] == DBNull.Value ? 0 : Convert.ToDecimal(line["DebitFC"]);
                        decimal creditFC = line["CreditFC"] == DBNull.Value ? 0 : Convert.ToDecimal(line["CreditFC"]);
                        // Same zero tolerance as in PostReversalMirrored: a line is skipped only
                        // when all four amounts are effectively zero.
                        if (Math.Abs(debit) < 0.000001m && Math.Abs(credit) < 0.000001m && Math.Abs(debitFC) < 0.0000005m && Math.Abs(creditFC) < 0.0000005m)
                            continue;

                        int cur = line["CurrencyID"] == DBNull.Value ? 0 : Convert.ToInt32(line["CurrencyID"]);
                        int bcur = line["BaseCurrencyID"] == DBNull.Value ? 0 : Convert.ToInt32(line["BaseCurrencyID"]);
                        decimal rate = line["ExchangeRate"] == DBNull.Value ? 0 : Convert.ToDecimal(line["ExchangeRate"]);
                        // A missing AccLinkNo becomes 0 here instead of failing the conversion.
                        int accountId = line["AccLinkNo"] == DBNull.Value ? 0 : Convert.ToInt32(line["AccLinkNo"]);
                        // Ids are added in line order, and duplicates are kept.
                        postedAccountIds.Add(accountId);
                        // Amounts are swapped exactly as on the mirror path. Only RegType differs:
                        // on the adjustment path every line gets the adjustment text, otherwise
                        // the original line's RegType is copied.
                        reversalLines.Add(new Regs.RegPostingLine
                        {
                            AccID = accountId,
                            Debit = credit,
                            Credit = debit,
                            DebitFC = creditFC,
                            CreditFC = debitFC,
                            CurrencyID = cur > 0 ? (int?)cur : null,
                            BaseCurrencyID = bcur > 0 ? (int?)bcur : null,
                            ExchangeRate = rate > 0 ? (decimal?)rate : null,
                            RegType = mirror ? Convert.ToString(line["RegType"]) : AdjustmentLineRegType,
                            Notes = Truncate("قيد معكوس لـ: " + Convert.ToString(line["RegNote"]), RegNotesMaxLength),
                            NoPaper = originalCode,
                            LineNo = lineNo++,
                            CostCenterID = CostCenterFromLine(line)
                        });
                    }
                    // If every original line was within the zero tolerance, nothing is posted and
                    // the transaction is abandoned.
                    if (reversalLines.Count == 0)
                        throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("قيد " + originalCode + " لا يحتوي على سطور قابلة للعكس."));

                    // This posts with the target values chosen in step 3, so the two paths differ
                    // only in type, date, year, status and the closed flag, while the FX snapshot
                    // is the original's.
                    reversalHeadId = reg.PostFromLines(
                        reversalRef, mirrorTargetType, headerNote, mirrorTargetStatus,
                        userId, mirrorTargetFiscalYearId, null, mirrorTargetDate, reversalLines, mirrorTargetIsClosed, transaction,
                        headFx.CurrencyID,
                        headFx.BaseCurrencyID,
                        headFx.ExchangeRate,
                        headFx.RateDate,
                        headFx.RateType,
                        headFx.ExchangeRateID,
                        headFx.RateSource);
                    if (reversalHeadId <= 0)
                        throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("تعذر إنشاء قيد العكس للقيد " + originalCode + "."));

                    // The cash-flow sync is keyed on the target type, so an adjustment-path
                    // reversal resolves its source module from the adjustment type.
                    if (Regs.IsFinanciallyEffectiveStatus(mirrorTargetStatus))
                        new CashFlowSyncService().SyncAfterSaveOrUpdate(reversalHeadId, mirrorTargetType, CashFlowSyncService.ResolveSourceModule(mirrorTargetType), 0, transaction);
                    // Contract billing tied to the original header is cleared in the same
                    // transaction, so it commits or rolls back with the reversal.
                    RalveDor.AppClasses.Contracts.ContractRepository.ClearBillingByRegHead(conn, transaction, originalRegHeadId);
                });

                // Reached only after InTransaction returns. From here on, a thrown exception is
                // turned into a success by TryAdoptCommittedReversal.
                result.Success = true;
                result.ReversalRegHeadID = reversalHeadId;
                result.ReversalRegHeadCode = reg.RegHeadCode;
                // The mirror message states that the header matches the original. The adjustment
                // message names the adjustment type, the new date and the reason the same year
                // could not be used.
                result.Message = "تم إنشاء القيد معكوس بنجاح." + Environment.NewLine
                    + "رقم القيد الجديد: " + reg.RegHeadCode + Environment.NewLine
                    + "القيد الأصلي: " + originalCode + Environment.NewLine
                    + (mirror
                        ? "تاريخ العكس: " + FormatDateArabic(mirrorTargetDate) + " — ترويسة العكس توافق ترويسة الأصل حساباً وعملةً وتاريخاً."
                        : "نوع القيد: " + RegTypePolicy.GetTypeName(AdjustmentRegHeadType) + " — تاريخ العكس: " + FormatDateArabic(mirrorTargetDate) + " داخل السنة المالية المفتوحة (" + preferredFallbackReason + ")" + Environment.NewLine + "القيد يُسجَّل بتوقيع «في انتظار الاعتماد» ويبقى على الشاشة ليتوحد مع شاشة الاعتماد.");

                // The audit runs after commit. A failure leaves Success true and only appends a
                // warning line to the message.
                try
                {
                    new AuditTrailService(_db).Log("qaydsh", "إضافة",
                        Convert.ToString(reversalHeadId),
                        "عكس قيد " + originalCode + " بنوع القيد " + (mirror ? "الأصل (مرآة)" : AdjustmentLineRegType) + ": " + reason,
                        userId, mirrorTargetFiscalYearId, null);
                }
                catch (Exception auditEx)
                {
                    MelroliaErrorHandling.TryLogException(auditEx, MelroliaErrorCategory.Accounting, "ReversalEntryService.PostReversal.Audit", null, "ReversalEntryService", "AuditLog", null, null, null, MelroliaErrorSeverity.Error);
                    result.Message += Environment.NewLine + "تحذير: تعذر تسجيل سجل التدقيق لهذا العكس.";
                }
                // Called with the account ids of every posted line, after the commit.
                RalveDor.AppClasses.Accounts.Chart.ChartFamilyService.NotifyIfPostedOnHidden(postedAccountIds);
                return result;
            }
            catch (OperationCanceledException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                // The three catch blocks differ only in filter and logging. Each first checks
                // whether the reversal was already committed, in which case success is kept and a
                // note is appended instead of reporting failure.
                if (TryAdoptCommittedReversal(result, ex, "ReversalEntryService.PostReversal.PostProcess")) return result;
                result.Message = ex.Message;
                return result;
            }
            catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                // Validation errors marked as user-facing are shown with their own message and are
                // not logged here.
                if (TryAdoptCommittedReversal(result, ex, "ReversalEntryService.PostReversal.PostProcess")) return result;
                result.Message = ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                if (TryAdoptCommittedReversal(result, ex, "ReversalEntryService.PostReversal.PostProcess")) return result;
                // Unexpected errors are logged, and the user sees a generic message plus the trace
                // id when the logger returns one.
                string traceId = MelroliaErrorHandling.LogException(
                    ex,
                    MelroliaErrorCategory.Accounting,
                    "ReversalEntryService.PostReversal",
                    null,
                    "ReversalEntryService",
                    "PostReversal",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                result.Message = "تعذر إنشاء قيد العكس." + (string.IsNullOrWhiteSpace(traceId) ? string.Empty : Environment.NewLine + "رمز التتبع: " + traceId + "L");
                return result;
            }
        }

        /// <summary>
        /// إذا نجح حفظ قيد العكس ثم فشلت خطوة لاحقة، لا يُعاد الأمر كفشل حتى لا
        /// يُنشئ المستخدم عكساً يدوياً آخر: يُسجَّل الخطأ للنظام ويُنبَّه المستخدم
        /// إلى أن قيد العكس مُرحَّل فعلاً.
        /// </summary>
        private static bool TryAdoptCommittedReversal(ReversalResult result, Exception post, string source)
        {
            // Before the transaction block has returned, Success is false and the caller reports a
            // normal failure. After it, the error is logged, the message gains a note that the
            // reversal is already posted, and the ID and code are kept.
            if (result == null || !result.Success) return false;
            MelroliaErrorHandling.TryLogException(post, MelroliaErrorCategory.Accounting, source, null, "ReversalEntryService", "PostReversal.PostProcess", null, null, null, MelroliaErrorSeverity.Error);
            result.Message = (result.Message ?? string.Empty) + Environment.NewLine
                + "تنبيه داخلي: فشلت إحدى الخطوات الإضافية بعد الحفظ، لكن قيد العكس مُرحَّل في النظام الآن — لا حاجة لإنشاء عكس يدوي آخر.";
            return true;
        }

        private static int? CostCenterFromLine(System.Data.DataRow line)
        {
            // A null row, a missing CostCenter column or DBNull all give null. A stored 0 or a
            // negative id also gives null, while 7 gives 7.
            if (line == null || !line.Table.Columns.Contains("CostCenter") || line["CostCenter"] == DBNull.Value)
                return null;
            int ccId = Convert.ToInt32(line["CostCenter"]);
            return ccId > 0 ? (int?)ccId : null;
        }

        /// <summary>
        /// Reads the fx fields captured by the source header read.
        /// Returns an empty snapshot when the source carried no meaningful
        /// fx state - the new entry then defaults to the base currency.
        /// </summary>
        private static FxHeaderInfo ReadHeadFxTrail(System.Data.DataRow row)
        {
            // An empty snapshot has every field null and is what gets returned whenever the source
            // carries no foreign currency.
            var trail = new FxHeaderInfo();
            if (row == null) return trail;

            int cur = row.Table.Columns.Contains("CurrencyID") && row["CurrencyID"] != DBNull.Value
                ? Convert.ToInt32(row["CurrencyID"]) : 0;
            decimal rate = row.Table.Columns.Contains("ExchangeRate") && row["ExchangeRate"] != DBNull.Value
                ? Convert.ToDecimal(row["ExchangeRate"]) : 0m;
            // Both a positive currency and a positive rate are required. CurrencyID 3 with rate 0
            // yields an empty snapshot, and the optional fields below are then not read.
            if (cur <= 0 || rate <= 0) return trail;   // base-currency source - nothing to mirror

            trail.CurrencyID = cur;
            trail.ExchangeRate = rate;

            // Each optional field is copied independently, so a snapshot can have a currency and
            // rate but no rate date, type, id or source.
            if (row.Table.Columns.Contains("BaseCurrencyID") && row["BaseCurrencyID"] != DBNull.Value)
            {
                int bcur = Convert.ToInt32(row["BaseCurrencyID"]);
                if (bcur > 0) trail.BaseCurrencyID = bcur;
            }

            if (row.Table.Columns.Contains("ExchangeRateRateDate") && row["ExchangeRateRateDate"] != DBNull.Value)
                trail.RateDate = Convert.ToDateTime(row["ExchangeRateRateDate"]);

            if (row.Table.Columns.Contains("ExchangeRateRateType") && row["ExchangeRateRateType"] != DBNull.Value)
                trail.RateType = Convert.ToString(row["ExchangeRateRateType"]);

            // A rate id of 0 or less is left as null, like the other id fields.
            if (row.Table.Columns.Contains("ExchangeRateRateID") && row["ExchangeRateRateID"] != DBNull.Value)
            {
                long rateId = Convert.ToInt64(row["ExchangeRateRateID"]);
                if (rateId > 0) trail.ExchangeRateID = rateId;
            }

            if (row.Table.Columns.Contains("ExchangeRateRateSource") && row["ExchangeRateRateSource"] != DBNull.Value)
                trail.RateSource = Convert.ToString(row["ExchangeRateRateSource"]);

            return trail;
        }

        /// <summary>
        /// Decides whether the reversal can stay in the original fiscal
        /// year: the year exists and is not closed, the date lies within its
        /// range, and the date is after the posting lock date.
        /// </summary>
        private bool TryResolveSameFiscalYear(int fiscalYearId, DateTime reversalDate, out string fallbackReason)
        {
            // The checks run in order (year id, row exists, not closed, date in range, date after
            // the lock date), and the first failure sets the reason text that PostReversal shows
            // in its success message for the adjustment path.
            fallbackReason = null;
            if (fiscalYearId <= 0)
            {
                fallbackReason = "لم تُحدَّد سنة مالية للقيد — استخدام قيد التسوية.";
                return false;
            }

            var fyTable = new System.Data.DataTable();
            // The year is re-read through _db instead of reusing the joined header row, so deleted
            // years are excluded here as well.
            _db.GetData(
                "SELECT FYearID, FYearName, FromDate, ToDate, IsClosed FROM fyears WHERE FYearID = @gid AND COALESCE(IsDeleted, 0) = 0 LIMIT 1",
                new MySql.Data.MySqlClient.MySqlParameter[]
                {
                    new MySql.Data.MySqlClient.MySqlParameter("@gid", MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = fiscalYearId }
                },
                fyTable);
            if (fyTable.Rows.Count == 0)
            {
                fallbackReason = "لم يُعثر على السنة المالية للقيد.";
                return false;
            }
            var fyRow = fyTable.Rows[0];
            string fyTitle = Convert.ToString(fyRow["FYearName"]) ?? "بدون اسم";
            if (fyRow["IsClosed"] != DBNull.Value && Convert.ToBoolean(fyRow["IsClosed"]))
            {
                fallbackReason = "السنة المالية «" + fyTitle + "» مقفولة نهائياً.";
                return false;
            }
            DateTime fiscalStart = Convert.ToDateTime(fyRow["FromDate"]).Date;
            DateTime fiscalEnd = Convert.ToDateTime(fyRow["ToDate"]).Date;
            // Both ends of the range are inclusive. A date equal to FromDate or ToDate stays in
            // the year.
            DateTime reversal = reversalDate.Date;
            if (reversal < fiscalStart || reversal > fiscalEnd)
            {
                fallbackReason = "تاريخ العكس «" + FormatDateArabic(reversal) + "» يقع خارج نطاق السنة المالية «" + fyTitle + "».";
                return false;
            }
            var lockDate = RalveDor.Models.DaqiqPostingLockService.GetLockDate();
            // The lock date is compared inclusively: a reversal dated on the lock date itself
            // falls inside the locked period and is sent to the adjustment path.
            if (lockDate.HasValue && reversal <= lockDate.Value.Date)
            {
                fallbackReason = "تاريخ العكس «" + FormatDateArabic(reversal) + "» يقع ضمن فترة مقفلة حتى «" + FormatDateArabic(lockDate.Value.Date) + "».";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Every field is nullable, and null means the original carried no value, which
        /// PostFromLines receives as null.
        /// </summary>
        private sealed class FxHeaderInfo
        {
            public int? CurrencyID { get; set; }
            public int? BaseCurrencyID { get; set; }
            public decimal? ExchangeRate { get; set; }
            public DateTime? RateDate { get; set; }
            public string RateType { get; set; }
            public long? ExchangeRateID { get; set; }
            public string RateSource { get; set; }
        }
    }
}
