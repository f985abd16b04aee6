/*
 * Posts a two-line opening-balance voucher (head type 2) for one account and balances it against
 * the opening-entry account from the posting settings. PostPreviousBalance validates the input,
 * refuses a second entry for the same account, builds the lines and posts them inside a
 * transaction through Regs. It then writes an audit record. A text marker that embeds the account
 * ID in the head notes is how HasOpeningEntry recognises that account's entry later. Outcomes,
 * including caught exceptions, are reported through OpeningEntryResult rather than thrown.
 */
using System;
using System.Collections.Generic;
using RalveDor.AppForms.Settings;
using RalveDor.Models;

namespace RalveDor.Classes
{
    /// <summary>
    /// ثبت سند افتتاحیه مانده قبلی حساب (نوع سند 2).
    /// </summary>
    public sealed class AccountOpeningEntryService
    {
        /// <summary>
        /// Used as the voucher head type and, as text, as each line's RegType; the SQL in
        /// HasOpeningEntry repeats the value 2 literally.
        /// </summary>
        public const int PreviousBalanceRegHeadType = 2;
        public const string MarkerPrefix = "[QUICK_OPENING:";

        private readonly DatabaseAccess _db;

        public AccountOpeningEntryService(DatabaseAccess db = null)
        {
            _db = db ?? new DatabaseAccess();
        }

        /// <summary>
        /// The closing "]" after the ID keeps account 1's marker "[QUICK_OPENING:1]" from being
        /// found inside account 12's notes.
        /// </summary>
        private static string Marker(int accountId)
        {
            return MarkerPrefix + accountId.ToString() + "]";
        }

        /// <summary>
        /// Counts live type-2 heads whose notes contain this account's marker; an ID of zero or
        /// below returns false without a query.
        /// </summary>
        public bool HasOpeningEntry(int accountId)
        {
            if (accountId <= 0)
            {
                return false;
            }

            object v = _db.ExecuteScalar(
                "SELECT COUNT(*) FROM REGHEAD " +
                "WHERE COALESCE(IsDelete, 0) = 0 AND RegHeadType = 2 " +
                "AND RegHeadNotes LIKE CONCAT('%', @Marker, '%')",
                new MySql.Data.MySqlClient.MySqlParameter("@Marker", MySql.Data.MySqlClient.MySqlDbType.VarChar) { Value = Marker(accountId) + "%" });
            return v != null && Convert.ToInt32(v) > 0;
        }

        public OpeningEntryResult PostPreviousBalance(
            int accountId,
            string accountName,
            decimal amount,
            bool isDebit,
            DateTime entryDate,
            int userId)
        {
            var result = new OpeningEntryResult();

            try
            {
                if (accountId <= 0)
                {
                    result.Message = "شماره حساب معتبر نیست.";
                    return result;
                }

                // The sign is dropped and the direction comes only from isDebit, so -1500.25 with
                // isDebit true posts 1500.25 as a debit. After rounding to seven places,
                // 0.00000001 becomes 0 and is rejected below.
                amount = Math.Round(Math.Abs(amount), 7, MidpointRounding.AwayFromZero);
                if (amount <= 0m)
                {
                    result.Message = "عدد مانده قبلی باید بزرگ‌تر از صفر باشد.";
                    return result;
                }

                // This check runs before any settings or fiscal-year work, so a repeated request
                // returns AlreadyExists without touching other tables.
                if (HasOpeningEntry(accountId))
                {
                    result.AlreadyExists = true;
                    result.Message = "برای این حساب سند مانده قبلی قبلاً ثبت شده است.";
                    return result;
                }

                var settings = new PostingAccountSettingsService();
                // This is the counterpart account; a line against the same account would offset
                // itself, which the next check rejects.
                int equityAccountId = settings.ResolveRequiredAccount(
                    PostingAccountKeys.OpeningEntry,
                    PostingAccountKeys.DefaultOpeningEntry);

                if (equityAccountId == accountId)
                {
                    result.Message = "حساب سرمایه افتتاحیه با حساب انتخابی یکسان است.";
                    return result;
                }

                // The date part of entryDate selects or opens the fiscal year, and the same date
                // becomes the voucher date.
                int fiscalYearId = new FiscalYear().EnsureOpenYearForDate(entryDate.Date);
                int? costCenterId = null;
                string trimmedName = (accountName ?? string.Empty).Trim();

                // The two lines mirror each other. With isDebit true the account is debited and
                // the opening-entry account credited for the same amount; otherwise the reverse
                // happens, so the voucher always balances.
                var lines = new List<Regs.RegPostingLine>
                {
                    new Regs.RegPostingLine
                    {
                        AccID = accountId,
                        Debit = isDebit ? amount : 0m,
                        Credit = isDebit ? 0m : amount,
                        RegType = PreviousBalanceRegHeadType.ToString(),
                        Notes = "مانده افتتاحیه " + trimmedName,
                        LineNo = 1,
                        CostCenterID = costCenterId
                    },
                    new Regs.RegPostingLine
                    {
                        AccID = equityAccountId,
                        Debit = isDebit ? 0m : amount,
                        Credit = isDebit ? amount : 0m,
                        RegType = PreviousBalanceRegHeadType.ToString(),
                        Notes = "معادل حساب سرمایه بابت مانده افتتاحیه " + trimmedName,
                        LineNo = 2,
                        CostCenterID = costCenterId
                    }
                };

                var reg = new Regs();
                long refCode = ClsMain.Instance.GetRefCode();
                // The marker leads the head notes so HasOpeningEntry can find this voucher later.
                string headNotes = Marker(accountId) + " - ثبت سریع مانده قبلی: " + trimmedName;

                // PostFromLines runs inside the transaction supplied by InTransaction, using the
                // reference code and lines prepared above.
                reg.xClsDb.InTransaction((conn, transaction) =>
                {
                    result.RegHeadID = reg.PostFromLines(
                        refCode,
                        PreviousBalanceRegHeadType,
                        headNotes,
                        null,
                        userId,
                        fiscalYearId,
                        costCenterId,
                        entryDate.Date,
                        lines,
                        transaction);
                });

                result.RegHeadCode = reg.RegHeadCode;
                // Success depends only on the posting returning a positive head ID.
                result.Success = result.RegHeadID > 0;
                result.Message = result.Success
                    ? "سند ثبت شد. شماره سند: " + reg.RegHeadCode + "."
                    : "سند ثبت نشد.";

                // The audit entry is written after the voucher is stored. If it fails, the failure
                // is logged and noted in the message, but Success stays true and the voucher
                // remains.
                if (result.Success)
                {
                    try
                    {
                        var audit = new AuditTrailService(_db);
                        audit.Log(
                            entityName: "REGHEAD",
                            actionCode: "POST",
                            entityRef: Convert.ToString(result.RegHeadID),
                            details: "سند افتتاحیه مانده قبلی " + trimmedName + " به مبلغ " + amount.ToString("0.#####") + (isDebit ? " بدهکار" : " بستانکار") + Localization2.UiStrings.PayTypeSeparator() + reg.RegHeadCode,
                            userId: userId,
                            fiscalYearId: fiscalYearId,
                            costCenterId: null);
                    }
                    catch (Exception auditEx)
                    {
                        MelroliaErrorHandling.TryLogException(
                            auditEx,
                            MelroliaErrorCategory.Accounting,
                            "حسابداری > ثبت سند افتتاحیه",
                            null,
                            "AccountOpeningEntryService.PostPreviousBalance",
                            "ثبت ممیزی افتتاحیه.",
                            null,
                            null,
                            null,
                            MelroliaErrorSeverity.Error);
                        result.Message += Environment.NewLine + "(ثبت ممیزی ناموفق بود؛ سند بدون خطا ذخیره شده است.)";
                    }
                }

                return result;
            }
            catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                result.Success = false;
                result.Message = ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                // Any other exception is logged, and a non-blank log ID is appended to the user
                // message as a tracking code.
                string logId = MelroliaErrorHandling.LogException(
                    ex,
                    MelroliaErrorCategory.Accounting,
                    "حسابداری > ثبت سند افتتاحیه",
                    null,
                    "AccountOpeningEntryService.PostPreviousBalance",
                    "ثبت سند مانده قبلی.",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);

                result.Success = false;
                result.Message = MelroliaErrorHandling.ToUserFriendlyMessage(ex, "ثبت سند مانده قبلی انجام نشد.", MelroliaErrorCategory.Accounting) +
                                 (string.IsNullOrWhiteSpace(logId) ? string.Empty : Environment.NewLine + "کد پیگیری: " + logId + ".");
                return result;
            }
        }

        /// <summary>
        /// Message is set on every return path; AlreadyExists is set only for the repeat case, and
        /// RegHeadID stays 0 on each early rejection.
        /// </summary>
        public sealed class OpeningEntryResult
        {
            public bool Success { get; set; }
            public bool AlreadyExists { get; set; }
            public int RegHeadID { get; set; }
            public string RegHeadCode { get; set; }
            public string Message { get; set; }
        }
    }
}
