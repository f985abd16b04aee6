/*
 * Maps a fixed set of personal revenue categories onto real Setup sub-accounts without writing
 * anything back to them. Each category lists account codes in priority order. Resolve walks those
 * codes against a caller-supplied DataTable of sub-accounts and returns the first hit, while
 * FromUserChoice builds the same result type from an ID the user picked directly. Both return an
 * empty resolution, whose IsResolved is false, when nothing matches. PreferenceKey builds a
 * per-category key string with the prefix LastAccount::.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace RalveDor.AppClasses.Revenues
{
    /// <summary>
    /// یک دستهٔ درآمدی در چینش تجربهٔ درآمد روزانه.
    /// این فایل روکش بصری روی حساب‌های Setup است؛ هیچ حساب حسابداری را تغییر نمی‌دهد.
    /// </summary>
    public sealed class RevenueCategory
    {
        /// <summary>کلید تحمل جابه‌جایی ترتیب نمایش؛ هرگز برچسب کاربر-پسند نیست.</summary>
        public string Key { get; set; }

        /// <summary>برچسب کاربر-پسند</summary>
        public string Name { get; set; }

        /// <summary>نام نماد دسته</summary>
        public string Glyph { get; set; }

        /// <summary>رنگ پالت⁰۰۳ برای شارهٔ دستهٔ انتخاب‌شده</summary>
        public string BadgeColor { get; set; }

        /// <summary>کدهای سرحساب پیشنهادی داخل این دسته، به ترتیب اولویت</summary>
        public string[] AccountCodes { get; set; }

        /// <summary>نام کدسرحساب راهنمای تکمیلی برای Make و پشتیبانی</summary>
        public string GuideName { get; set; }
    }

    /// <summary>نتیجهٔ تطبیق یک دسته با تایپ کامل عمومی کدسرحساب‌های Setup.</summary>
    public sealed class RevenueAccountResolution
    {
        public int AccountId { get; set; }
        public string AccountCode { get; set; }
        public string AccountName { get; set; }

        /// <summary>
        /// True وقتی تطبیق از یک کدراهنمای پیشنهادی این دسته رسیده باشد؛
        /// False وقتی کاربر مستقیماً کدسرحساب را در سردستهٔ گویا انتخاب کرده باشد.
        /// </summary>
        public bool FromGuideCode { get; set; }

        /// <summary>
        /// Zero or a negative ID means unresolved; a fresh RevenueAccountResolution has AccountId
        /// 0, which is what every failed lookup below returns.
        /// </summary>
        public bool IsResolved => AccountId > 0;

        /// <summary>نمایش مقام پوشهٔ مرجع احراز شده؛ هیچ حساب پشتیبان مخفی نمی‌سازد.</summary>
        public string Display
        {
            get
            {
                // Joins code, separator and name, with null parts replaced by empty strings; an
                // unresolved result shows nothing rather than a bare separator.
                return AccountId > 0
                    ? (AccountCode ?? string.Empty) + Localization2.UiStrings.PayTypeSeparator() + (AccountName ?? string.Empty)
                    : string.Empty;
            }
        }
    }

    /// <summary>
    /// فهرست یازده‌سلولی درآمدهای شخصی.
    /// </summary>
    public static class RevenueCategoryCatalog
    {
        /// <summary>
        /// RevenueDayQuery splices this value into its SQL as the CategoryRef that each loaded
        /// transaction header must carry.
        /// </summary>
        public const string EntrySource = "FrmRevenueEntry";

        /// <summary>
        /// Catalog order matters: RevenueDayQuery.ResolveCategory takes the first category whose
        /// codes contain an account code, and several codes (for example DHP-020 or DS-050) appear
        /// in more than one category. Within a category, the AccountCodes order is the priority
        /// Resolve uses.
        /// </summary>
        private static readonly RevenueCategory[] Items = new[]
        {
            new RevenueCategory { Key = "Salary", Name = "حقوق", Glyph = "sal", BadgeColor = "Forest", GuideName = "مبلغ کارکرد", AccountCodes = new[] { "DS-049", "DHP-020", "DS-050", "DS-107" } },
            new RevenueCategory { Key = "DailyWage", Name = "مزد روزانه", Glyph = "wrk", BadgeColor = "Marine", GuideName = "دستمزد روزانه", AccountCodes = new[] { "DS-053", "DS-146", "DS-147", "DS-054" } },
            new RevenueCategory { Key = "OtherIncome", Name = "درآمد جزئی متفرقه", Glyph = "oth", BadgeColor = "Plum", GuideName = "درآمد جزئی متفرقه", AccountCodes = new[] { "DHP-020", "DS-107" } },
            new RevenueCategory { Key = "Dividend", Name = "سود سرمایه‌گذاری", Glyph = "inv", BadgeColor = "Amber", GuideName = "سود پس انداز سرمایه گذاری", AccountCodes = new[] { "DS-021", "DHP-002" } },
            new RevenueCategory { Key = "Deposit", Name = "پیش‌پرداخت و ودیعه", Glyph = "dep", BadgeColor = "Teal", GuideName = "غرامت مالکیت معاف از مالیات", AccountCodes = new[] { "DS-158", "DHP-128", "DS-159" } },
            new RevenueCategory { Key = "Reimbursement", Name = "عودت و بازگشت", Glyph = "ret", BadgeColor = "Gray", GuideName = "عودت", AccountCodes = new[] { "DHP-020", "DS-050" } },
            new RevenueCategory { Key = "Gift", Name = "هدیه و کمک‌هزینه", Glyph = "gif", BadgeColor = "Portal", GuideName = "تعارف", AccountCodes = new[] { "DS-203", "DHP-172", "DS-204" } },
            new RevenueCategory { Key = "Peyment", Name = "پرداخت بابت درآمد", Glyph = "pay", BadgeColor = "Forest", GuideName = "هزینه شام / ناهار / صبحانه", AccountCodes = new[] { "DS-050", "DS-102" } },
            new RevenueCategory { Key = "WagePayment", Name = "واریز مزد از همکار", Glyph = "skl", BadgeColor = "Marine", GuideName = "بابت پرداخت به", AccountCodes = new[] { "DS-049", "DS-050", "DS-053" } },
            new RevenueCategory { Key = "Fami", Name = "مبلغ شام و ناهار و صبحانه", Glyph = "fem", BadgeColor = "Amber", GuideName = "هزینه شام  / ناهار / صبحانه", AccountCodes = new[] { "DS-049", "DS-050" } },
            new RevenueCategory { Key = "FamPeyment", Name = "پرداخت به خاندان", Glyph = "fpc", BadgeColor = "Dust", GuideName = "بابت خرید مواد غذایى (منزل و روستا)", AccountCodes = new[] { "DS-050", "DS-049", "DS-107" } },
        };

        /// <summary>
        /// Exposes the backing array through a read-only interface, in the same order as Items.
        /// </summary>
        public static IReadOnlyList<RevenueCategory> All { get { return Items; } }

        public static RevenueCategory Find(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return null;

            // Trims the key and compares case-insensitively, so " salary " finds the Salary entry;
            // blank input or no match yields null.
            return Items.FirstOrDefault(x => string.Equals(x.Key, key.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public static string PreferenceKey(string categoryKey)
        {
            // A null key still yields a usable string, "LastAccount::"; "Salary" gives
            // "LastAccount::Salary".
            return "LastAccount::" + (categoryKey ?? string.Empty);
        }

        public static RevenueAccountResolution Resolve(RevenueCategory category, DataTable subAccounts)
        {
            var empty = new RevenueAccountResolution();
            if (category == null || category.AccountCodes == null || subAccounts == null)
                return empty;

            // Without Code and ID columns no row can be matched or turned into an ID, so the
            // lookup gives up early.
            if (!subAccounts.Columns.Contains("Code") || !subAccounts.Columns.Contains("ID"))
                return empty;

            // The outer loop is over the category's codes, not the rows, so the category's
            // priority order beats table order: for Salary, a table holding DS-050 and DHP-020
            // resolves to DHP-020 because that code is listed earlier.
            foreach (string accountCode in category.AccountCodes)
            {
                if (string.IsNullOrWhiteSpace(accountCode))
                    continue;

                string aim = accountCode.Trim();
                foreach (DataRow row in subAccounts.Rows)
                {
                    // Reading fields of a Deleted row throws, so such rows are skipped.
                    if (row.RowState == DataRowState.Deleted)
                        continue;

                    string code = Convert.ToString(row["Code"]);
                    if (!string.Equals((code ?? string.Empty).Trim(), aim, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // AccountCode keeps the row's untrimmed text; only the comparison is trimmed
                    // and case-insensitive.
                    return new RevenueAccountResolution
                    {
                        AccountId = Convert.ToInt32(row["ID"]),
                        AccountCode = code,
                        AccountName = Convert.ToString(row["Name"]),
                        FromGuideCode = true,
                    };
                }
            }

            return empty;
        }

        /// <summary>
        /// Finds the live row whose ID equals the user's pick. Code and Name are optional columns
        /// and become empty strings when absent. FromGuideCode is false to mark a direct choice.
        /// </summary>
        public static RevenueAccountResolution FromUserChoice(int accountId, DataTable subAccounts)
        {
            if (accountId <= 0 || subAccounts == null)
                return new RevenueAccountResolution();

            foreach (DataRow row in subAccounts.Rows)
            {
                if (row.RowState == DataRowState.Deleted || Convert.ToInt32(row["ID"]) != accountId)
                    continue;

                return new RevenueAccountResolution
                {
                    AccountId = accountId,
                    AccountCode = subAccounts.Columns.Contains("Code") ? Convert.ToString(row["Code"]) : string.Empty,
                    AccountName = subAccounts.Columns.Contains("Name") ? Convert.ToString(row["Name"]) : string.Empty,
                    FromGuideCode = false,
                };
            }

            // No live row with that ID gives an unresolved result, the same as a non-positive ID
            // or a null table.
            return new RevenueAccountResolution();
        }
    }
}
