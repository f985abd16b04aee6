/*
 * Groups pharmacy dispense heads that are ready for finance into insurance claim batches, reads
 * those batches back, and settles a batch by posting a journal. CreateClaimBatch selects matching
 * heads, sums their net amounts into a new claim row with status submitted, and stamps each head
 * with the new claim id. SettleClaim later loads that claim and checks that approved plus rejected
 * equals its total. It then posts one credit and up to two debit lines through Regs.PostFromLines,
 * and marks the claim settled and its heads finance_paid. The insurance_claim_id column on the
 * heads is what links the two steps, and GetClaim and GetPendingClaims read claim headers joined
 * to the bank table for the company name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveDor.AppClasses;
using RalveDor.AppForms.Settings;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using Regs = RalveDor.Regs;

namespace RalveDor.AppClasses.Pharmacy
{
    /// <summary>
    /// Insurance claim batches for pharmacy: group ready dispenses, mark them submitted, then settle
    /// approved/rejected amounts and post a 3-way journal (insurance receivable + bank/discount).
    /// </summary>
    public class MelroliaPharmacyInsuranceService
    {
        /// <summary>
        /// Shared by every method: the two writers run their steps through its InTransaction, and
        /// the two readers query through its GetData.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();

        /// <summary>
        /// Creates a new claim batch from the dispense heads ready for finance
        /// for the given insurance company and date range (both inclusive on <c>date_date</c>).
        /// Throws if no ready dispenses match.
        /// </summary>
        public PharmacyInsuranceClaimDto CreateClaimBatch(
            int insuranceCompanyId,
            DateTime fromDate,
            DateTime toDate,
            string claimRef,
            int userId,
            string notes)
        {
            // Checked before any database work, so a missing company never opens a transaction.
            if (insuranceCompanyId <= 0)
                throw new InvalidOperationException("شركة التأمين مطلوبة.");

            // A blank or whitespace ref is replaced by "CLM-", the current year and month as six
            // digits, the company id, and the first four characters of a new GUID in upper case. A
            // supplied ref is kept as given.
            if (string.IsNullOrWhiteSpace(claimRef))
                claimRef = $"CLM-{DateTime.Today:yyyyMM}-{insuranceCompanyId}-{Guid.NewGuid().ToString().Substring(0, 4).ToUpperInvariant()}";

            // Assigned only as the last step of the transaction body, after the heads have been
            // stamped.
            PharmacyInsuranceClaimDto result = null;

            // The head select, the header insert, the id read and the stamp all use the same con
            // and tx, so each step sees the rows written by the one before it.
            _db.InTransaction((con, tx) =>
            {
                // 1) Collect all ready-for-finance heads for this company in the date range
                var headsDt = new DataTable();
                // Only heads in 'ready_for_finance' are picked up, and only with
                // update_flag 0 and no reg_head_id. A NULL resolution_status reads as 'none' and
                // is excluded. Both date bounds compare on the date part only, so each end day
                // counts in full.
                string headsSql = @"
                    SELECT [ID], dNet, dto_main_id
                    FROM   pharmacy_dispense_heads
                    WHERE  ISNULL(resolution_status,'none') IN (N'ready_for_finance')
                      AND  [update_flag] = 0
                      AND  ISNULL(reg_head_id, 0) = 0
                      AND  insurance_company_id = @insuranceCompanyId
                      AND  CAST(date_date AS DATE) >= @fromDate
                      AND  CAST(date_date AS DATE) <= @toDate";

                using (var cmd = new MySqlCommand(headsSql, con, tx))
                {
                    cmd.Parameters.AddWithValue("@insuranceCompanyId", insuranceCompanyId);
                    // Only the date part is passed, so any time of day on fromDate or toDate is
                    // ignored.
                    cmd.Parameters.AddWithValue("@fromDate", fromDate.Date);
                    cmd.Parameters.AddWithValue("@toDate", toDate.Date);
                    using (var da = new MySqlDataAdapter(cmd)) da.Fill(headsDt);
                }

                // With no matching heads, the method throws before any claim header is inserted.
                if (headsDt.Rows.Count == 0)
                    throw new InvalidOperationException("لا توجد وصفات جاهزة للمطالبة مع هذه الشركة في الفترة المحددة.");

                // The batch total is the sum of dNet over the selected heads. For example, two
                // heads with dNet 40.00 and 60.50 give a total of 100.50. A NULL dNet makes
                // Convert.ToDecimal throw.
                decimal total = 0m;
                // Holds the ids of the heads that will be stamped with the new claim id.
                var headIds = new List<long>();
                foreach (DataRow r in headsDt.Rows)
                {
                    total += Convert.ToDecimal(r["dNet"]);
                    headIds.Add(Convert.ToInt64(r["ID"]));
                }

                // 2) Insert batch header
                string insertHeaderSql = @"
                    INSERT INTO pharmacy_insurance_claims
                        (claim_ref, insurance_company_id, claim_date,
                         total_claim_amount, claim_status, notes,
                         created_date, created_by_user_id)
                    VALUES
                        (@ref, @compId, @claimDate,
                         @total, N'submitted', @notes,
                         GETDATE(), @userId);";

                // The claim date is today, not the end of the date range. Null notes and a
                // non-positive userId are stored as NULL.
                using (var cmd = new MySqlCommand(insertHeaderSql, con, tx))
                {
                    cmd.Parameters.AddWithValue("@ref", claimRef.Trim());
                    cmd.Parameters.AddWithValue("@compId", insuranceCompanyId);
                    cmd.Parameters.AddWithValue("@claimDate", DateTime.Today);
                    cmd.Parameters.AddWithValue("@total", total);
                    cmd.Parameters.AddWithValue("@notes", (object)notes ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@userId", userId > 0 ? (object)userId : DBNull.Value);
                    cmd.ExecuteNonQuery();
                }

                long claimId = 0;
                // Reads the id generated by the header insert just above. It must run on the same
                // connection and before any other insert on it.
                using (var cmd = new MySqlCommand("SELECT LAST_INSERT_ID();", con, tx))
                {
                    claimId = Convert.ToInt64(cmd.ExecuteScalar());
                }

                // 3) Stamp all included heads
                string stampSql = $@"
                    UPDATE pharmacy_dispense_heads
                    SET    insurance_claim_id = {claimId}, resolution_status = N'submitted'
                    WHERE  [ID] IN ({string.Join(",", headIds)})";

                // The stamp changes each head's status to submitted, so the heads no longer match
                // the ready_for_finance filter and cannot be picked up by a second batch. The id
                // list holds only numeric values, for example "5,9,12".
                using (var cmd = new MySqlCommand(stampSql, con, tx))
                    cmd.ExecuteNonQuery();

                // Built from the in-memory values rather than re-read from the table, so
                // InsuranceCompanyName is left unset.
                result = new PharmacyInsuranceClaimDto
                {
                    ClaimID = claimId,
                    ClaimRef = claimRef,
                    InsuranceCompanyID = insuranceCompanyId,
                    ClaimDate = DateTime.Today,
                    TotalClaimAmount = total,
                    ClaimStatus = "submitted",
                    Notes = notes ?? string.Empty,
                    CreatedByUserID = userId
                };
            });

            return result;
        }

        /// <summary>Returns the claim batch header by ID, or null if not found.</summary>
        public PharmacyInsuranceClaimDto GetClaim(long claimId)
        {
            // A non-positive id returns null without querying.
            if (claimId <= 0) return null;

            var dt = new DataTable();
            string sql = @"
                SELECT  c.[ID],
                        ISNULL(c.claim_ref,'')              AS claim_ref,
                        ISNULL(c.insurance_company_id,0)    AS insurance_company_id,
                        ISNULL(ins.bankname,'')             AS insurance_company_name,
                        c.claim_date,
                        ISNULL(c.total_claim_amount, 0)     AS total_claim_amount,
                        ISNULL(c.approved_amount, 0)        AS approved_amount,
                        ISNULL(c.rejected_amount, 0)        AS rejected_amount,
                        ISNULL(c.contractual_discount_amount,0) AS contractual_discount_amount,
                        ISNULL(c.claim_status,'')           AS claim_status,
                        c.reg_head_id,
                        c.settled_at,
                        ISNULL(c.notes,'')                  AS notes,
                        c.created_by_user_id
                FROM    pharmacy_insurance_claims c
                LEFT JOIN bank ins ON ins.ID = c.insurance_company_id
                WHERE   c.[ID] = @claimId";
            _db.GetData(sql, new[] { new MySqlParameter("@claimId", claimId) }, dt);

            if (dt.Rows.Count == 0) return null;
            var r = dt.Rows[0];
            // The columns wrapped in ISNULL never come back as DBNull, so they convert directly.
            // reg_head_id, settled_at and created_by_user_id are checked one by one and become
            // null. claim_date has no such guard and would throw on NULL.
            return new PharmacyInsuranceClaimDto
            {
                ClaimID = Convert.ToInt64(r["ID"]),
                ClaimRef = r["claim_ref"]?.ToString() ?? string.Empty,
                InsuranceCompanyID = Convert.ToInt32(r["insurance_company_id"]),
                InsuranceCompanyName = r["insurance_company_name"]?.ToString() ?? string.Empty,
                ClaimDate = Convert.ToDateTime(r["claim_date"]),
                TotalClaimAmount = Convert.ToDecimal(r["total_claim_amount"]),
                ApprovedAmount = Convert.ToDecimal(r["approved_amount"]),
                RejectedAmount = Convert.ToDecimal(r["rejected_amount"]),
                ContractualDiscountAmount = Convert.ToDecimal(r["contractual_discount_amount"]),
                ClaimStatus = r["claim_status"]?.ToString() ?? string.Empty,
                RegHeadID = r["reg_head_id"] != DBNull.Value ? Convert.ToInt32(r["reg_head_id"]) : (int?)null,
                SettledAt = r["settled_at"] != DBNull.Value ? Convert.ToDateTime(r["settled_at"]) : (DateTime?)null,
                Notes = r["notes"]?.ToString() ?? string.Empty,
                CreatedByUserID = r["created_by_user_id"] != DBNull.Value ? Convert.ToInt32(r["created_by_user_id"]) : (int?)null
            };
        }

        /// <summary>Returns all batches with <c>claim_status = 'submitted'</c>.</summary>
        public List<PharmacyInsuranceClaimDto> GetPendingClaims(int? insuranceCompanyId = null)
        {
            var result = new List<PharmacyInsuranceClaimDto>();
            var dt = new DataTable();
            // Only submitted batches are listed, newest claim date first. The company condition is
            // appended only for a positive id, so null or zero lists every company.
            string sql = @"
                SELECT  c.[ID],
                        ISNULL(c.claim_ref,'')              AS claim_ref,
                        ISNULL(c.insurance_company_id,0)    AS insurance_company_id,
                        ISNULL(ins.bankname,'')             AS insurance_company_name,
                        c.claim_date,
                        ISNULL(c.total_claim_amount, 0)     AS total_claim_amount,
                        ISNULL(c.approved_amount, 0)        AS approved_amount,
                        ISNULL(c.rejected_amount, 0)        AS rejected_amount,
                        ISNULL(c.contractual_discount_amount,0) AS contractual_discount_amount,
                        ISNULL(c.claim_status,'')           AS claim_status,
                        c.reg_head_id,
                        c.settled_at,
                        ISNULL(c.notes,'')                  AS notes,
                        c.created_by_user_id
                FROM    pharmacy_insurance_claims c
                LEFT JOIN bank ins ON ins.ID = c.insurance_company_id
                WHERE   c.claim_status = N'submitted'"
                        + (insuranceCompanyId.HasValue && insuranceCompanyId.Value > 0
                            ? " AND c.insurance_company_id = @companyId"
                            : string.Empty)
                        + " ORDER BY c.claim_date DESC";

            // The parameter array is built with the same test as the SQL condition above. The two
            // must stay in step, or the query would reference @companyId without a value for it.
            var parms = insuranceCompanyId.HasValue && insuranceCompanyId.Value > 0
                ? new[] { new MySqlParameter("@companyId", insuranceCompanyId.Value) }
                : null;
            _db.GetData(sql, parms, dt);

            foreach (DataRow r in dt.Rows)
            {
                // Maps the same columns as GetClaim, except that CreatedByUserID is not set here.
                result.Add(new PharmacyInsuranceClaimDto
                {
                    ClaimID = Convert.ToInt64(r["ID"]),
                    ClaimRef = r["claim_ref"]?.ToString() ?? string.Empty,
                    InsuranceCompanyID = Convert.ToInt32(r["insurance_company_id"]),
                    InsuranceCompanyName = r["insurance_company_name"]?.ToString() ?? string.Empty,
                    ClaimDate = Convert.ToDateTime(r["claim_date"]),
                    TotalClaimAmount = Convert.ToDecimal(r["total_claim_amount"]),
                    ApprovedAmount = Convert.ToDecimal(r["approved_amount"]),
                    RejectedAmount = Convert.ToDecimal(r["rejected_amount"]),
                    ContractualDiscountAmount = Convert.ToDecimal(r["contractual_discount_amount"]),
                    ClaimStatus = r["claim_status"]?.ToString() ?? string.Empty,
                    RegHeadID = r["reg_head_id"] != DBNull.Value ? Convert.ToInt32(r["reg_head_id"]) : (int?)null,
                    SettledAt = r["settled_at"] != DBNull.Value ? Convert.ToDateTime(r["settled_at"]) : (DateTime?)null,
                    Notes = r["notes"]?.ToString() ?? string.Empty
                });
            }

            return result;
        }

        /// <summary>
        /// Settles a claim: posts a 3-way journal and stamps all linked dispense heads.
        /// </summary>
        /// <returns>reg_head_id of the posted journal header.</returns>
        public int SettleClaim(PharmacyClaimSettlementCommand cmd, MySqlTransaction externalTransaction = null)
        {
            // All argument checks run before any transaction is opened. Negative amounts are
            // rejected here, and the equality with the claim total is checked later against the
            // stored total.
            if (cmd == null) throw new ArgumentNullException(nameof(cmd));
            if (cmd.ClaimID <= 0) throw new InvalidOperationException("رقم المطالبة مطلوب.");
            if (cmd.ApprovedAmount < 0 || cmd.RejectedAmount < 0)
                throw new InvalidOperationException("لا يمكن أن يكون المبلغ المقبول أو المرفوض سالباً.");

            // Captured by the work lambda and read after it returns. It stays 0 only if the work
            // throws.
            int regHeadId = 0;

            // The settlement steps are kept in one delegate so they can run inside a caller's
            // transaction or inside one opened here.
            Action<MySqlConnection, MySqlTransaction> work = (con, tx) =>
            {
                // Load claim details
                var dt = new DataTable();
                using (var cmd2 = new MySqlCommand(@"
                    SELECT  c.[ID], c.total_claim_amount, c.insurance_company_id,
                            c.claim_status, ISNULL(c.claim_ref,'') AS claim_ref
                    FROM    pharmacy_insurance_claims c
                    WHERE   c.[ID] = @claimId", con, tx))
                {
                    cmd2.Parameters.AddWithValue("@claimId", cmd.ClaimID);
                    using (var da = new MySqlDataAdapter(cmd2))
                        da.Fill(dt);
                }

                // A missing claim throws before any posting.
                if (dt.Rows.Count == 0)
                    throw new InvalidOperationException("المطالبة غير موجودة.");

                var cr = dt.Rows[0];
                // Only a status equal to "settled", ignoring case, blocks settlement. Any other
                // status goes on to settlement.
                if (string.Equals(cr["claim_status"]?.ToString() ?? string.Empty, "settled", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("تمت تسوية هذه المطالبة مسبقاً.");

                decimal total = Convert.ToDecimal(cr["total_claim_amount"]);
                int insuranceCompanyId = Convert.ToInt32(cr["insurance_company_id"]);
                string claimRef = cr["claim_ref"]?.ToString() ?? string.Empty;

                // Validate amounts: approved + rejected must equal total (tolerance 0.0001)
                if (Math.Abs((cmd.ApprovedAmount + cmd.RejectedAmount) - total) > 0.0001m)
                    throw new InvalidOperationException(
                        $"مجموع المبلغ المقبول + المرفوض ({cmd.ApprovedAmount:N2} + {cmd.RejectedAmount:N2}) "
                        + $"يجب أن يساوي إجمالي المطالبة ({total:N2}).");

                // A default (MinValue) settlement date means the journal is posted for today.
                DateTime postDate = cmd.SettlementDate > DateTime.MinValue ? cmd.SettlementDate : DateTime.Today;
                // The lock check runs on the current transaction before the fiscal year lookup and
                // before any line is built.
                MelroliaPostingLockService.EnsureDateNotLocked(postDate, tx);
                int fiscalYearId = new FiscalYear().EnsureOpenYearForDate(postDate);
                // Falls back to the application's current user, and to 1 when that value is not
                // positive either.
                int userId = cmd.UserId > 0 ? cmd.UserId : global::App.AppSettings2.Default.CurrentUserID;
                if (userId <= 0) userId = 1;

                // An account is accepted only if vwAccounts has a row for it with its l column
                // equal to 0. A missing row, or an l that is NULL and read as -1, throws.
                // arabicName names the account in the message.
                Action<int, string> validateAcc = (accId, arabicName) =>
                {
                    using (var cmd2 = new MySqlCommand(
                        "SELECT ISNULL(l,-1) FROM vwAccounts WHERE [ID]=@accID", con, tx))
                    {
                        cmd2.Parameters.AddWithValue("@accID", accId);
                        var h = cmd2.ExecuteScalar();
                        if (h == null || h == DBNull.Value)
                            throw new InvalidOperationException($"لم يتم العثور على حساب {arabicName} (AccID={accId}).");
                        if (Convert.ToInt32(h) != 0)
                            throw new InvalidOperationException(arabicName + " ليس حساباً فرعياً نهائياً.");
                    }
                };

                // Build journal lines
                // Line 1: Credit Insurance Receivable for entire claim total
                validateAcc(insuranceCompanyId, "شركة التأمين");

                var lines = new List<Regs.RegPostingLine>();
                // Pre-incremented on each add, so lines are numbered 1, 2, 3 in the order they are
                // added.
                int lineNo = 0;

                // Caller notes, when present, are trimmed and appended after the claim ref. Each
                // line then adds its own suffix.
                string journalNote = string.IsNullOrWhiteSpace(cmd.Notes)
                    ? "تسوية مطالبة تأمين رقم " + claimRef
                    : "تسوية مطالبة تأمين رقم " + claimRef + "، " + cmd.Notes.Trim();

                // Credit insurance receivable (reduce receivable)
                lines.Add(new Regs.RegPostingLine
                {
                    AccID = insuranceCompanyId,
                    Debit = 0m,
                    Credit = total,
                    RegType = "116",
                    Notes = journalNote,
                    NoPaper = claimRef,
                    LineNo = ++lineNo
                });

                // Debit bank/cash if any amount was approved
                if (cmd.ApprovedAmount > 0m)
                {
                    // A bank or cash account is required only when something was approved. A claim
                    // that is fully rejected posts no bank line.
                    if (cmd.BankAccountId <= 0)
                        throw new InvalidOperationException("يرجى اختيار الصندوق أو البنك لتسجيل المبلغ المقبول.");

                    validateAcc(cmd.BankAccountId, "الصندوق/البنك");

                    lines.Add(new Regs.RegPostingLine
                    {
                        AccID = cmd.BankAccountId,
                        Debit = cmd.ApprovedAmount,
                        Credit = 0m,
                        RegType = "116",
                        Notes = journalNote + " — مبلغ مقبول",
                        NoPaper = claimRef,
                        LineNo = ++lineNo
                    });
                }

                // Handle rejected amount
                decimal discountPosted = 0m;
                // Example with a total of 100.50, approved 80.00 and rejected 20.50: credit the
                // insurer 100.50, debit the bank 80.00, and debit either the patient or the
                // discount account 20.50.
                if (cmd.RejectedAmount > 0m)
                {
                    // ChargePatient debits the patient account. Any other handling value falls
                    // through to the contractual discount branch.
                    if (cmd.RejectionHandling == PharmacyRejectionHandling.ChargePatient)
                    {
                        // Charge the patient — debit patient balance
                        if (cmd.PatientAccountId <= 0)
                            throw new InvalidOperationException("يرجى اختيار حساب المريض لتحميل المبلغ المرفوض عليه.");

                        validateAcc(cmd.PatientAccountId, "حساب المريض");
                        lines.Add(new Regs.RegPostingLine
                        {
                            AccID = cmd.PatientAccountId,
                            Debit = cmd.RejectedAmount,
                            Credit = 0m,
                            RegType = "116",
                            Notes = journalNote + " — تحميل المريض",
                            NoPaper = claimRef,
                            LineNo = ++lineNo
                        });
                    }
                    else
                    {
                        // Treat as contractual discount
                        discountPosted = cmd.RejectedAmount;
                        // When no discount account is given, one is resolved from the posting
                        // account settings. Resolving it can throw, which stops the settlement
                        // before posting.
                        int discAccId = cmd.DiscountAccountId;
                        if (discAccId <= 0)
                            discAccId = new PostingAccountSettingsService().ResolveRequiredAccount(
                                Product.PaidByLiteralCost,
                                PostingAccountSettingsService.SuffixSalesDiscountAccountID,
                                0,
                                "نوع احتساب الصرف",
                                true);

                        // Only this branch sets discountPosted, so a rejection charged to the
                        // patient is stored with a contractual discount of 0.
                        validateAcc(discAccId, "حساب الخصم");
                        lines.Add(new Regs.RegPostingLine
                        {
                            AccID = discAccId,
                            Debit = cmd.RejectedAmount,
                            Credit = 0m,
                            RegType = "116",
                            Notes = journalNote + " — خصم تعاقدي",
                            NoPaper = claimRef,
                            LineNo = ++lineNo
                        });
                    }
                }

                // A fresh ref code is taken for each posting.
                long refCode = ClsMain.Instance.GetRefCode();
                var reg = new Regs();
                // Posts the lines under the current transaction and passes the claim id as the
                // source record. The header id it returns becomes the method's result.
                regHeadId = reg.PostFromLines(
                    refCode,
                    6,
                    journalNote,
                    "InsuranceClaim",
                    userId,
                    fiscalYearId,
                    null,
                    postDate,
                    lines,
                    false,
                    tx,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    false,
                    PharmacyRegistrationSubTypes.InsuranceClaim,
                    cmd.ClaimID);

                // A non-positive header id is treated as a failed post, so the claim is never
                // marked settled without a journal.
                if (regHeadId <= 0)
                    throw new InvalidOperationException(
                        "تعذر ترحيل قيد تسوية المطالبة؛ فشل إنشاء ترويسة القيد.");

                // Update claim status
                using (var cmd2 = new MySqlCommand(@"
                    UPDATE pharmacy_insurance_claims
                    SET    claim_status                = N'settled',
                           approved_amount             = @approved,
                           rejected_amount             = @rejected,
                           contractual_discount_amount = @discount,
                           settled_at                  = GETDATE(),
                           reg_head_id                 = @regHeadId
                    WHERE  [ID] = @claimId", con, tx))
                {
                    cmd2.Parameters.AddWithValue("@approved", cmd.ApprovedAmount);
                    cmd2.Parameters.AddWithValue("@rejected", cmd.RejectedAmount);
                    cmd2.Parameters.AddWithValue("@discount", discountPosted);
                    cmd2.Parameters.AddWithValue("@regHeadId", regHeadId);
                    cmd2.Parameters.AddWithValue("@claimId", cmd.ClaimID);
                    cmd2.ExecuteNonQuery();
                }

                // Stamp all linked dispense heads: finance_paid + settlement_reg_head_id
                using (var cmd2 = new MySqlCommand(@"
                    UPDATE pharmacy_dispense_heads
                    SET    resolution_status      = N'finance_paid',
                           settlement_reg_head_id = (SELECT reg_head_id FROM pharmacy_insurance_claims WHERE [ID] = @claimId)
                    WHERE  insurance_claim_id = @claimId", con, tx))
                {
                    cmd2.Parameters.AddWithValue("@claimId", cmd.ClaimID);
                    cmd2.ExecuteNonQuery();
                }

                // The audit entry is written on the same connection and transaction as the
                // posting.
                new AuditTrailService(con, tx).Log(
                    "SETTLE",
                    "Pharmacy.InsuranceClaim",
                    cmd.ClaimID.ToString(),
                    $"Insurance claim settled: Ref={claimRef}; Approved={cmd.ApprovedAmount}; Rejected={cmd.RejectedAmount}; RegHeadID={regHeadId}",
                    userId,
                    fiscalYearId
                );
            };

            // With an outer transaction, its connection is used and no transaction is opened here.
            if (externalTransaction != null)
                work(externalTransaction.Connection, externalTransaction);
            else
                _db.InTransaction(work);

            // Returns the header id of the posted settlement journal.
            return regHeadId;
        }
    }
}
