/*
 * Lists card-terminal and payment-gateway invoice splits that have not been settled yet, and
 * settles a chosen batch of them into a bank account with one accounting document.
 * GetPendingCardSplits supplies the candidates. ExecuteSettlementBatch resolves the clearing and
 * commission accounts and the open fiscal year before it touches any split. Inside one transaction
 * it locks and checks the splits, posts a balanced document, and writes the document id into each
 * split's TransferSlipNo. That stamp is what takes a split out of the pending list and makes a
 * later batch with the same split fail.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using static RalveDor.Regs;

namespace RalveDor.AppClasses.Restaurant
{
    /// <summary>تسویه دسته‌ای تفکیکات کارتی و ثبت سند قید خودکار</summary>
    public static class MelroliaCardSettlementService
    {
        /// <summary>
        /// A new DatabaseAccess is created for every call, so no connection object is kept between
        /// the two methods.
        /// </summary>
        private static Classes.DatabaseAccess Db() => new Classes.DatabaseAccess();

        /// <summary>لیست تفکیکات کارتی که transfer_slip_no ندارند</summary>
        public static List<PendingCardSplitInfo> GetPendingCardSplits(DateTime? fromDate = null, DateTime? toDate = null)
        {
            var dt = new DataTable();
            // Only splits of kind pos or gateway with an empty or null TransferSlipNo qualify, and
            // invoices of type 3 are left out. A null bound makes its date condition true, so it
            // is open-ended. Because of the slip filter, the notes column always comes back as an
            // empty string here.
            var sql = @"
SELECT
  fis.SplitRecID           AS split_id,
  fis.InvoiceID            AS invoice_id,
  iv.InvoiceCode           AS invoice_code,
  iv.InvoiceDate           AS invoice_date,
  fis.Amount               AS amount,
  IFNULL(fis.MethodName,'خارجی') AS pay_method,
  IFNULL(fis.MethodKind,'external') AS method_kind,
  fis.PaymentMethodID      AS payment_method_id,
  fis.ShiftID              AS shift_id,
  IFNULL(fis.TransferSlipNo,'') AS notes
FROM finacial_invoice_splits fis
JOIN finacial_invoice_head iv ON iv.InvoiceID = fis.InvoiceID
WHERE fis.MethodKind IN ('pos','gateway')
  AND (fis.TransferSlipNo IS NULL OR fis.TransferSlipNo = '')
  AND iv.InvoiceType != 3
  AND (@from IS NULL OR iv.InvoiceDate >= @from)
  AND (@to   IS NULL OR iv.InvoiceDate <= @to)
ORDER BY iv.InvoiceDate, fis.SplitRecID";

            // A missing date is sent as DBNull so that the SQL "@x IS NULL" test matches and skips
            // that bound.
            Db().GetData(sql, new[]
            {
                new MySqlParameter("@from",
                    fromDate.HasValue ? (object)fromDate.Value : DBNull.Value),
                new MySqlParameter("@to",
                    toDate.HasValue   ? (object)toDate.Value   : DBNull.Value)
            }, dt);

            var list = new List<PendingCardSplitInfo>();
            foreach (DataRow r in dt.Rows)
            {
                // Payment method and shift ids may be NULL in the table, and DBNull maps to a null
                // int? rather than failing in Convert.
                list.Add(new PendingCardSplitInfo
                {
                    SplitID         = Convert.ToInt64(r["split_id"]),
                    InvoiceID       = Convert.ToInt32(r["invoice_id"]),
                    InvoiceCode     = Convert.ToString(r["invoice_code"]) ?? "",
                    InvoiceDate     = Convert.ToDateTime(r["invoice_date"]),
                    Amount          = Convert.ToDecimal(r["amount"]),
                    PayMethod       = Convert.ToString(r["pay_method"]) ?? "",
                    MethodKind      = Convert.ToString(r["method_kind"]) ?? "external",
                    PaymentMethodID = r["payment_method_id"] == DBNull.Value
                                      ? (int?)null : Convert.ToInt32(r["payment_method_id"]),
                    ShiftID         = r["shift_id"] == DBNull.Value
                                      ? (int?)null : Convert.ToInt32(r["shift_id"]),
                    Notes           = Convert.ToString(r["notes"]) ?? ""
                });
            }
            return list;
        }

        /// <summary>تسویه دسته‌ای: قید خودکار + update transfer_slip_no</summary>
        public static CardSettlementBatchResult ExecuteSettlementBatch(
            List<long> splitIds,
            int bankAccountId,
            decimal commissionPercent        = 0m,
            decimal commissionFixedAmount    = 0m,
            string? notes                    = null,
            int? userId                      = null)
        {
            if (splitIds == null || splitIds.Count == 0)
                throw new InvalidOperationException("هیچ تفکیکی انتخاب نشده است.");
            if (bankAccountId <= 0)
                throw new InvalidOperationException("حسابک بانکی (مقصد دپازیت) مشخص نشده است.");

            // Both accounts are resolved before the transaction starts, so a missing posting
            // setting fails without locking any split.
            var accSvc           = new AppForms.Settings.PostingAccountSettingsService();
            int cardClearingAccId = accSvc.ResolveRequiredAccount(
                AccountPostingService.CardPosClearingAccountCode,
                AccountPostingService.CardPosClearingAccountId,
                1726,
                "حسابک تفضیل کارت‌خوان که در تب تنظیمات قید تنظیم نشده است.",
                true);
            int commissionExpAccId = accSvc.ResolveRequiredAccount(
                AccountPostingService.BankCardCommissionExpenseAccountCode,
                AccountPostingService.BankCardCommissionExpenseAccountId,
                412,
                "حسابک هزینه کارمزد کارت بانکی که در تب تنظیمات قید تنظیم نشده است.",
                true);

            // The same timestamp dates the document and chooses the fiscal year, so both always
            // agree.
            DateTime when = DateTime.Now;
            int fyId = new FiscalYear().EnsureOpenYearForDate(when.Date);
            if (fyId <= 0) throw new InvalidOperationException("سال مالی باز پیدا نشد.");
            int effectiveUserId = userId ?? App.AppSettings2.Default.CurrentUserID;
            // A missing or non-positive user id, from the argument or from the settings, falls
            // back to user 1.
            if (effectiveUserId <= 0) effectiveUserId = 1;

            CardSettlementBatchResult? result = null;

            // Validation, posting and the slip update all run on the conn and trans handed to this
            // lambda. The result is assigned inside it and read after it returns.
            Db().InTransaction((conn, trans) =>
            {
                // The ids are longs, so the joined list holds only digits and commas, for example
                // "12,15,20".
                var idList = string.Join(",", splitIds);

                // اعتبارسنجی
                var chkDt = new DataTable();
                // FOR UPDATE locks the selected split rows for this transaction, so a concurrent
                // batch cannot stamp the same split between this check and the update below.
                using (var chk = new MySqlCommand(
                    $"SELECT SplitRecID, Amount, MethodKind, IFNULL(TransferSlipNo,'') AS tsn FROM finacial_invoice_splits WHERE SplitRecID IN ({idList}) FOR UPDATE",
                    conn, trans))
                using (var da = new MySqlDataAdapter(chk)) { da.Fill(chkDt); }

                // A duplicated id in splitIds returns only one row, so duplicates fail here in the
                // same way as ids that do not exist.
                if (chkDt.Rows.Count != splitIds.Count)
                    throw new InvalidOperationException("برخی تفکیکات یافت نشدند.");

                decimal totalGross = 0m;
                foreach (DataRow r in chkDt.Rows)
                {
                    // A split that already has a slip number makes the whole batch fail. Nothing
                    // is settled partially.
                    if (!string.IsNullOrWhiteSpace(Convert.ToString(r["tsn"]) ?? ""))
                        throw new InvalidOperationException("یک یا چند تفکیک قبلاً تسویه شده‌اند.");
                    totalGross += Convert.ToDecimal(r["Amount"]);
                }

                if (totalGross <= 0m)
                    throw new InvalidOperationException("مجموع تفکیکات انتخاب‌شده صفر است.");

                // A positive fixed amount takes precedence over the percentage. For example, a
                // gross of 1,000,000 at 1.5% gives a commission of 15,000, rounded to 2 decimals
                // with midpoints away from zero.
                decimal commAmt = commissionFixedAmount > 0m
                    ? commissionFixedAmount
                    : commissionPercent > 0m
                        ? Math.Round(totalGross * commissionPercent / 100m, 2, MidpointRounding.AwayFromZero)
                        : 0m;

                // The commission must leave a positive net deposit. With a gross of 500, a fixed
                // commission of 500 is rejected.
                if (commAmt < 0m || commAmt >= totalGross)
                    throw new InvalidOperationException("کارمزد نمی‌تواند منفی باشد یا بیشتر یا برابر با مبلغ ناخالص.");

                decimal netDeposit = totalGross - commAmt;
                // One reference code serves as the document number, appears in the line notes, and
                // is passed again as the source reference.
                long batchRef = Classes.ClsMain.Instance.GetRefCode();

                // خطوط قید
                var lines = new List<RegPostingLine>();
                int ln = 0;

                // دپازیت خالص  [بد]
                lines.Add(new RegPostingLine
                {
                    AccID   = bankAccountId,
                    Debit   = netDeposit,
                    Credit  = 0m,
                    Notes   = $"دپازیت تفکیکات کارتی — {batchRef}عدد",
                    LineNo  = ++ln
                });

                // کارمزد  [بد]
                if (commAmt > 0m)
                {
                    // The commission line exists only when the commission is positive. Debits are
                    // then the net deposit plus the commission, which equals the gross credited to
                    // clearing, so the document balances.
                    lines.Add(new RegPostingLine
                    {
                        AccID   = commissionExpAccId,
                        Debit   = commAmt,
                        Credit  = 0m,
                        Notes   = $"کارمزد تسویه کارتی " + (commissionPercent > 0m ? commissionPercent.ToString("0.##") + "٪" : "ثابت") + " — تفکیکات",
                        LineNo  = ++ln
                    });
                }

                // تزریق به حساب تفضیل کارت‌خوان  [بس]
                lines.Add(new RegPostingLine
                {
                    AccID   = cardClearingAccId,
                    Debit   = 0m,
                    Credit  = totalGross,
                    Notes   = $"تسویه تفکیکات کارتی — {batchRef}",
                    LineNo  = ++ln
                });

                // ثبت قید
                var reg = new Regs();
                // Caller notes, trimmed, replace the default description, which shows the gross
                // with thousands separators and no decimals.
                string body = string.IsNullOrWhiteSpace(notes)
                    ? $"تسویه دسته‌ای تفکیکات کارتی به مبلغ {totalGross:N0} تومان"
                    : notes.Trim();

                // Passing trans posts the document inside the same transaction that holds the
                // split locks. The returned head id becomes each split's slip number.
                var regHeadId = reg.PostFromLines(
                    batchRef,
                    6,
                    body,
                    "0",
                    effectiveUserId,
                    fyId,
                    null,
                    when,
                    lines,
                    false,
                    trans,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    false,
                    "card_pos_settlement",
                    batchRef);

                // update transfer_slip_no در تفکیکات
                using (var upd = new MySqlCommand(
                    $"UPDATE finacial_invoice_splits SET TransferSlipNo = @bno WHERE SplitRecID IN ({idList})",
                    conn, trans))
                {
                    // Stamping the document id removes these splits from GetPendingCardSplits and
                    // causes any later batch with them to fail the slip check.
                    upd.Parameters.AddWithValue("@bno", regHeadId);
                    upd.ExecuteNonQuery();
                }

                result = new CardSettlementBatchResult
                {
                    RegHeadID            = regHeadId,
                    BatchRef             = batchRef,
                    GrossAmount          = totalGross,
                    CommissionAmount     = commAmt,
                    NetDepositAmount     = netDeposit,
                    SettledSplitsCount   = splitIds.Count
                };
            });

            // Non-null here because result is set at the end of the transaction body, after every
            // check has passed.
            return result!;
        }
    }

    /// <summary>Posting rules of card settlement: the rule keys, and the labels shown when a rule is unset.</summary>
    public static class AccountPostingService
    {
        /// <summary>
        /// The codes are the posting rule keys that ResolveRequiredAccount looks up for the
        /// clearing and commission-expense accounts.
        /// </summary>
        public const string CardPosClearingAccountCode = RalveDor.AppForms.Settings.PostingRuleKeys.PosCardClearing;
        public const string BankCardCommissionExpenseAccountCode = RalveDor.AppForms.Settings.PostingRuleKeys.BankCardCommissionExp;
        // Labels whose text was not shipped: each is its own name.
        public const string CardPosClearingAccountId = "CardPosClearingAccountId";
        public const string BankCardCommissionExpenseAccountId = "BankCardCommissionExpenseAccountId";
    }
}
