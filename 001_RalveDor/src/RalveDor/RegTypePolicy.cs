/*
 * Maps financial entry type codes and source-document type strings to display names. It does this
 * both in C# lookups and in SQL CASE expressions built from the same two arrays, so screen text
 * and query results use identical names. Lookups scan the arrays in order, and an unmatched value
 * falls back to an unknown text with the code or to a fixed source name. The file also holds the
 * filter and paging settings for the batch review screens and the totals those filters produce.
 */
namespace RalveDor
{
    /// <summary>
    /// المرجع الموحد لأنواع قيود الشؤون المالية.
    /// </summary>
    public static class RegTypePolicy
    {
        /// <summary>
        /// قيد آلي من يومية الساعات — يُعرض كاسم مصدر في الدفعة وليس كنوع مستند.
        /// </summary>
        public const string SourceTreeSheetJournal = "TreeSheetJournal";

        /// <summary>
        /// Returned by GetSourceName and used in the ELSE branch of BuildSourceSqlCase for any
        /// non-blank source not found in SourceMap.
        /// </summary>
        private const string UnknownSourceName = "مستند آلي آخر";

        /// <summary>
        /// Codes are not contiguous: 1 to 11, then 20, 21 and 70 to 74. Codes 21 and 70 map to the
        /// same name.
        /// </summary>
        private static readonly System.Collections.Generic.KeyValuePair<int, string>[] TypeMap =
        {
            new System.Collections.Generic.KeyValuePair<int, string>(1, "صرف"),
            new System.Collections.Generic.KeyValuePair<int, string>(2, "قيد يومي"),
            new System.Collections.Generic.KeyValuePair<int, string>(3, "قبض"),
            new System.Collections.Generic.KeyValuePair<int, string>(4, "افتتاحي"),
            new System.Collections.Generic.KeyValuePair<int, string>(5, "إقفال"),
            new System.Collections.Generic.KeyValuePair<int, string>(6, "تحويل"),
            new System.Collections.Generic.KeyValuePair<int, string>(7, "خصم ايرادات"),
            new System.Collections.Generic.KeyValuePair<int, string>(8, "خصم مسموح به"),
            new System.Collections.Generic.KeyValuePair<int, string>(9, "استرجاع خصم"),
            new System.Collections.Generic.KeyValuePair<int, string>(10, "خصم مكتسب"),
            new System.Collections.Generic.KeyValuePair<int, string>(11, "استرجاع خصم مكتسب"),
            new System.Collections.Generic.KeyValuePair<int, string>(20, "أمر صرف"),
            new System.Collections.Generic.KeyValuePair<int, string>(21, "أمر قبض"),
            new System.Collections.Generic.KeyValuePair<int, string>(70, "أمر قبض"),
            new System.Collections.Generic.KeyValuePair<int, string>(71, "ايداع نقدي"),
            new System.Collections.Generic.KeyValuePair<int, string>(72, "مستند شؤون مالية"),
            new System.Collections.Generic.KeyValuePair<int, string>(73, "امر تشييك"),
            new System.Collections.Generic.KeyValuePair<int, string>(74, "قيد تسوية بنكية")
        };

        /// <summary>
        /// Keys are matched ignoring case in C#, while the SQL CASE built from them compares with
        /// the database's own collation.
        /// </summary>
        private static readonly System.Collections.Generic.KeyValuePair<string, string>[] SourceMap =
        {
            new System.Collections.Generic.KeyValuePair<string, string>(SourceTreeSheetJournal, "يومية الساعات"),
            new System.Collections.Generic.KeyValuePair<string, string>("FixedInstallment", "حد ثابت"),
            new System.Collections.Generic.KeyValuePair<string, string>("Fatora", "فاتورة"),
            new System.Collections.Generic.KeyValuePair<string, string>("CashTransactionFatora", "حركة صندوق"),
            new System.Collections.Generic.KeyValuePair<string, string>("FinancialVoucherPosting", "قيد ترحيل آلي"),
            new System.Collections.Generic.KeyValuePair<string, string>("BankTransactionImport", "استيراد عملية بنكية"),
            new System.Collections.Generic.KeyValuePair<string, string>("BankReconciliation", "تسوية بنكية"),
            new System.Collections.Generic.KeyValuePair<string, string>("ExchangeSettlement", "تسوية صرف"),
            new System.Collections.Generic.KeyValuePair<string, string>("OperationPosting", "حارس الترحيل")
        };

        /// <summary>
        /// A linear scan returns the first matching name. A code not in the map gives the unknown
        /// text with the number in parentheses; for example, 99 gives that text followed by "(99)".
        /// </summary>
        public static string GetTypeName(int v)
        {
            foreach (System.Collections.Generic.KeyValuePair<int, string> p in TypeMap)
            {
                if (p.Key == v)
                {
                    return p.Value;
                }
            }

            return "غير معروف (" + v.ToString() + ")";
        }

        /// <summary>
        /// Each read builds a new list sorted by code, so callers can hold it without it changing.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<int, string>> AllTypes =>
            System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(TypeMap, f => f.Key));

        /// <summary>
        /// تعبير SQL يحوّل العمود الرقمي إلى اسم النوع (للاستخدام في WHERE/SELECT).
        /// </summary>
        public static string BuildTypeSqlCase(string column)
        {
            System.Text.StringBuilder f = new System.Text.StringBuilder();
            // A null column value becomes -1, which matches no WHEN branch and so falls to ELSE.
            f.Append("CASE IFNULL(").Append(column).Append(", -1)");
            foreach (System.Collections.Generic.KeyValuePair<int, string> p in TypeMap)
            {
                // Names are written into the SQL as quoted literals, in the same order as TypeMap.
                f.Append(" WHEN ").Append(p.Key).Append(" THEN '").Append(p.Value).Append("'");
            }

            f.Append(" ELSE 'غير معروف (' || ").Append(column).Append(" || ')' END");
            return f.ToString();
        }

        public static bool IsTreeSheetJournalSource(string sourceDocType)
        {
            // Null counts as empty, and surrounding spaces and letter case are ignored before
            // comparing.
            return string.Equals((sourceDocType ?? string.Empty).Trim(), SourceTreeSheetJournal, System.StringComparison.OrdinalIgnoreCase);
        }

        public static string GetSourceName(string sourceDocType)
        {
            // Null or all-space input returns an empty string rather than the unknown source name.
            string f = (sourceDocType ?? string.Empty).Trim();
            if (f.Length == 0)
            {
                return string.Empty;
            }

            foreach (System.Collections.Generic.KeyValuePair<string, string> p in SourceMap)
            {
                if (string.Equals(p.Key, f, System.StringComparison.OrdinalIgnoreCase))
                {
                    return p.Value;
                }
            }

            return UnknownSourceName;
        }

        /// <summary>
        /// يحوّل القيمة النصية للمصدر إلى اسم نشأة القيد (يومية الساعات، حد ثابت، فاتورة...) في SQL.
        /// </summary>
        public static string BuildSourceSqlCase(string column)
        {
            System.Text.StringBuilder f = new System.Text.StringBuilder();
            // TRIM matches the trimming done in GetSourceName. The fragment appended after it
            // comes from UiStrings and sits before the WHEN branches.
            f.Append("CASE TRIM(").Append(column).Append(")");
            f.Append(Localization2.UiStrings.nX());
            foreach (System.Collections.Generic.KeyValuePair<string, string> p in SourceMap)
            {
                f.Append(" WHEN '").Append(p.Key).Append("' THEN '").Append(p.Value).Append("'");
            }

            // Any value not listed, including an empty string, falls to the fixed unknown source
            // name.
            f.Append(" ELSE '").Append(UnknownSourceName).Append("' END");
            return f.ToString();
        }

        /// <summary>
        /// Each read builds a new list. Key 0 comes before the four status entries numbered 1 to 4.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<int, string>> AllStatuses =>
            new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, string>>()
            {
                new System.Collections.Generic.KeyValuePair<int, string>(0, "الكل"),
                new System.Collections.Generic.KeyValuePair<int, string>(1, "مسودة"),
                new System.Collections.Generic.KeyValuePair<int, string>(2, "مرحلة"),
                new System.Collections.Generic.KeyValuePair<int, string>(3, "معد للترحيل"),
                new System.Collections.Generic.KeyValuePair<int, string>(4, "مؤرشف")
            };
    }

    /// <summary>
    /// مواصفات بحث/فلترة شاشات مراجعة الدفعات.
    /// </summary>
    public sealed class RegReviewQuery
    {
        public System.Nullable<System.DateTime> DateFrom { get; set; }

        public System.Nullable<System.DateTime> DateTo { get; set; }

        public System.Nullable<int> AccountId { get; set; }

        public System.Nullable<int> UserId { get; set; }

        public System.Nullable<int> CenterId { get; set; }

        public System.Nullable<int> RegType { get; set; }

        /// <summary>
        /// نص الحالة من الفلتر: مسودة / مرحلة / معد للترحيل / مؤرشف / الكل.
        /// </summary>
        public string StatusText { get; set; }

        /// <summary>
        /// تصفية بجذر الرقم من شجرة الدفعات.
        /// </summary>
        public string RegHeadCode { get; set; }

        /// <summary>
        /// معرّفات الجذور المحددة للفلترة.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<int> RegHeadIds { get; set; }

        public string SortField { get; set; }

        public bool SortDescending { get; set; }

        /// <summary>
        /// Defaults to 200 rows per page, and PageIndex starts at 0.
        /// </summary>
        public int PageSize { get; set; } = 200;

        public int PageIndex { get; set; }
    }

    /// <summary>
    /// نتائج الفلترة: عدد القيود المطابقة ومجاميع المدين والدائن وعدد غير المتوازن.
    /// </summary>
    public sealed class RegReviewTotalsDto
    {
        public int MatchingCount { get; set; }

        public decimal TotalDebitSum { get; set; }

        public decimal TotalCreditSum { get; set; }

        public int UnbalancedCount { get; set; }
    }
}
