/*
 * Audits the chart of accounts for detail accounts whose stored type disagrees with the type their
 * code implies. GetExpectedTypeByCode maps the leading digits of a code to a type constant from
 * OpeningBalanceJournalService. AreTypesEquivalent compares two types and treats the two asset
 * constants as interchangeable. GetClassificationIssues loads every live non-main account with an
 * activity flag, turns each problem into a row of a report table and returns the table sorted by
 * issue and code. CountUnclassifiedWithActivity counts the accounts with lines in one fiscal year
 * whose type is still unrecognised, and gives a short sample of their codes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    /// <summary>
    /// تشخیص همگام نبودن نوع حساب با کد سلسله‌مراتبی.
    /// </summary>
    public sealed class AccountClassificationAuditService
    {
        /// <summary>
        /// Both queries use this; the constructor creates a new DatabaseAccess when none is passed
        /// in.
        /// </summary>
        private readonly DatabaseAccess _db;

        public AccountClassificationAuditService(DatabaseAccess db = null)
        {
            _db = db ?? new DatabaseAccess();
        }

        /// <summary>
        /// نوع مورد انتظار بر اساس کد حساب.
        /// </summary>
        public static string GetExpectedTypeByCode(string accountCode)
        {
            // Null becomes empty, so a missing code and a blank code both reach the null result,
            // which callers read as "no expected type".
            string code = (accountCode ?? string.Empty).Trim();
            if (code.Length == 0 || !char.IsDigit(code[0]))
            {
                return null;
            }

            // The two-digit prefixes are tested before the first-digit switch, so a code such as
            // "2050" yields AccountTypeAssetUi rather than the liability type that a plain leading
            // '2' would give.
            if (code.StartsWith("10", StringComparison.Ordinal))
            {
                return OpeningBalanceJournalService.AccountTypeAsset;
            }

            if (code.StartsWith("20", StringComparison.Ordinal))
            {
                return OpeningBalanceJournalService.AccountTypeAssetUi;
            }

            // Any other code that starts with a digit is classified by that first digit alone:
            // "4120" gives the income type, while "5000" gives null.
            switch (code[0])
            {
                case '1':
                    return OpeningBalanceJournalService.AccountTypeAsset;
                case '2':
                    return OpeningBalanceJournalService.AccountTypeLiability;
                case '3':
                    return OpeningBalanceJournalService.AccountTypeCapital;
                case '4':
                    return OpeningBalanceJournalService.AccountTypeIncome;
                default:
                    return null;
            }
        }

        private static bool IsKnownTypeText(string value)
        {
            return OpeningBalanceJournalService.IsKnownAccountType(value);
        }

        /// <summary>
        /// Decides whether a stored type satisfies an expected type; callers pass either the type
        /// implied by the code or the account's system type.
        /// </summary>
        private static bool AreTypesEquivalent(string actual, string expected)
        {
            // With no expected type there is nothing to contradict, so accounts whose code gives
            // null are never reported as mismatched.
            if (string.IsNullOrWhiteSpace(expected))
            {
                return true;
            }

            // Only the actual side is trimmed; the match ignores case, and the expected value is
            // used exactly as given.
            string a = (actual ?? string.Empty).Trim();
            if (string.Equals(a, expected, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The asset constant and its UI counterpart count as the same type in either
            // direction.
            if (expected == OpeningBalanceJournalService.AccountTypeAsset &&
                string.Equals(a, OpeningBalanceJournalService.AccountTypeAssetUi, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (expected == OpeningBalanceJournalService.AccountTypeAssetUi &&
                string.Equals(a, OpeningBalanceJournalService.AccountTypeAsset, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// حساب‌های تفصیلی با عدم همگامی نوع و کد.
        /// </summary>
        public DataTable GetClassificationIssues(int? fiscalYearId = null)
        {
            var dt = new DataTable("ClassificationIssues");
            dt.Columns.Add("AccountCode", typeof(string));
            dt.Columns.Add("AccountName", typeof(string));
            dt.Columns.Add("AccountType", typeof(string));
            dt.Columns.Add("ExpectedTypeByCode", typeof(string));
            dt.Columns.Add("Issue", typeof(string));
            dt.Columns.Add("Details", typeof(string));
            dt.Columns.Add("HasActivity", typeof(bool));

            // {0} receives an optional fiscal-year condition on the voucher head. HasActivity
            // therefore means "has a live line in that year", or, when no year is given, "has a
            // live line in any year". Main accounts are excluded, so only detail accounts are
            // audited.
            const string baseSql = @"
SELECT
    A.ID,
    COALESCE(A.AccountCode, '') AS AccountCode,
    COALESCE(A.AccountName, '') AS AccountName,
    COALESCE(A.AccountType, '') AS AccountType,
    COALESCE(A.IntAccountType, '') AS IntAccountType,
    COALESCE(A.IsSys, 0) AS IsSys,
    CASE
        WHEN EXISTS (
            SELECT 1
            FROM reghead H
            INNER JOIN regs R ON R.RegHeadID = H.RegHeadID
            WHERE COALESCE(H.IsDelete,0)=0 AND H.IsDeleted=0
              AND COALESCE(R.IsDelete,0)=0 AND R.IsDeleted=0
              AND R.AccID = A.ID {0}
        ) THEN 1 ELSE 0
    END AS HasActivity
FROM regaccounts A
WHERE COALESCE(A.IsDelete,0)=0
  AND COALESCE(A.IsMainAccount,0)=0
ORDER BY A.AccountCode, A.AccountName";

            string activityFilter = string.Empty;
            var parameters = new List<MySqlParameter>();
            if (fiscalYearId.HasValue)
            {
                activityFilter = " AND H.FiscalYearID=@FiscalYearID";
                parameters.Add(new MySqlParameter("@FiscalYearID", MySqlDbType.Int32) { Value = fiscalYearId.Value });
            }

            // Only the fixed filter text is formatted into the SQL; the year value itself is sent
            // as a parameter.
            string sql = string.Format(baseSql, activityFilter);
            var audit = new DataTable();
            _db.GetData(sql, parameters.ToArray(), audit);

            foreach (DataRow accountRow in audit.Rows)
            {
                string code = Convert.ToString(accountRow["AccountCode"]) ?? Localization2.UiStrings.EmptyValueText();
                string name = Convert.ToString(accountRow["AccountName"]) ?? Localization2.UiStrings.EmptyValueText();
                string actualType = (Convert.ToString(accountRow["AccountType"]) ?? Localization2.UiStrings.EmptyValueText()).Trim();
                string systemTypeText = (Convert.ToString(accountRow["IntAccountType"]) ?? Localization2.UiStrings.EmptyValueText()).Trim();
                bool hasActivity = accountRow["HasActivity"] != DBNull.Value && Convert.ToInt32(accountRow["HasActivity"]) == 1;
                string expected = GetExpectedTypeByCode(code);

                // This local helper captures the current account's code, name, type, expected type
                // and activity flag, so one account can add several issue rows that share those
                // values.
                void AddIssue(string issue, string details)
                {
                    DataRow row = dt.NewRow();
                    row["AccountCode"] = code;
                    row["AccountName"] = name;
                    row["AccountType"] = actualType;
                    row["ExpectedTypeByCode"] = expected ?? Localization2.UiStrings.EmptyValueText();
                    row["Issue"] = issue;
                    row["Details"] = details;
                    row["HasActivity"] = hasActivity;
                    dt.Rows.Add(row);
                }

                // An unrecognised stored type adds exactly one issue and skips the remaining
                // checks. The details text asks for the code to be completed when the code gives
                // no expected type; otherwise it names the type the account should have.
                if (!IsKnownTypeText(actualType))
                {
                    AddIssue("نوع حساب معتبر نیست", expected == null
                        ? "کد حساب را پس از تعیین سطح کامل کنید"
                        : "نوع باید به‌صورت خودکار «" + expected + "» باشد");
                    continue;
                }

                // A known type can still disagree with the code, for example code "3100" stored
                // with the liability type.
                if (!AreTypesEquivalent(actualType, expected))
                {
                    AddIssue("ناهماهنگی نوع حساب و کد",
                        "نوع فعلی «" + actualType + "» است؛ طبق کد باید «" + expected + "» باشد");
                }

                // This check is independent of the code check: a non-blank, recognised system type
                // that differs from the stored type adds a further issue, so one account can
                // appear twice in the report.
                if (!string.IsNullOrWhiteSpace(systemTypeText) && IsKnownTypeText(systemTypeText)
                    && !AreTypesEquivalent(actualType, systemTypeText))
                {
                    AddIssue("ناهماهنگی با نوع سیستمی",
                        "نوع فرم «" + actualType + "» و نوع سیستمی «" + systemTypeText + "» یکسان نیستند");
                }
            }

            // The view copy produces a new table ordered by issue text and then by code; the row
            // count is attached under the "TotalIssues" extended property.
            var view = dt.DefaultView;
            view.Sort = "Issue ASC, AccountCode ASC";
            var sorted = view.ToTable();
            sorted.ExtendedProperties["TotalIssues"] = sorted.Rows.Count;
            return sorted;
        }

        /// <summary>
        /// شمار و فهرست حساب‌های بدون نوع معتبر دارای فعالیت در سال انتخاب‌شده.
        /// </summary>
        public (int count, string sample) CountUnclassifiedWithActivity(int fiscalYearId)
        {
            // DISTINCT counts an account with many lines once. Every live non-main account with
            // live lines in the year is read; those of a known type are dropped below.
            const string sql = @"
SELECT DISTINCT A.ID, A.AccountCode, A.AccountName, A.AccountType
FROM regaccounts A
INNER JOIN regs R ON R.AccID = A.ID
INNER JOIN reghead H ON H.RegHeadID = R.RegHeadID
WHERE COALESCE(A.IsDelete,0)=0
  AND COALESCE(A.IsMainAccount,0)=0
  AND COALESCE(R.IsDelete,0)=0 AND R.IsDeleted=0
  AND COALESCE(H.IsDelete,0)=0 AND H.IsDeleted=0
  AND H.FiscalYearID=@FiscalYearID
ORDER BY A.AccountCode, A.AccountName";

            var dt = new DataTable();
            _db.GetData(sql, new[] { new MySqlParameter("@FiscalYearID", MySqlDbType.Int32) { Value = fiscalYearId } }, dt);
            // Select() returns an array snapshot, so rows can be removed from the table during
            // this loop.
            foreach (DataRow row in dt.Select())
            {
                if (IsKnownTypeText(Convert.ToString(row["AccountType"])))
                {
                    dt.Rows.Remove(row);
                }
            }

            // No unclassified account with activity gives a count of 0 and the empty-value text.
            if (dt.Rows.Count == 0)
            {
                return (0, Localization2.UiStrings.EmptyValueText());
            }

            var names = new List<string>();
            foreach (DataRow row in dt.Rows)
            {
                names.Add(Convert.ToString(row["AccountCode"]) ?? Localization2.UiStrings.EmptyValueText());
            }

            // The sample holds at most five codes; with seven matching accounts the count is 7 and
            // the text is the first five codes joined by the Persian comma, followed by " …".
            bool truncated = names.Count > 5;
            if (truncated)
            {
                names.RemoveRange(5, names.Count - 5);
            }

            return (dt.Rows.Count, string.Join("، ", names) + (truncated ? " …" : Localization2.UiStrings.EmptyValueText()));
        }
    }
}
