/*
 * Groups the receivables-due report's strings into five nested classes, each const set through
 * nameof so its value is the member's simple name. No member reads another or holds state, so they
 * can be used in any order. Across all five classes no two values are equal, so a value identifies
 * exactly one member.
 */
namespace RalveDor.AppDataContracts.RptReceivablesDueVouqars
{
    /// <summary>Hidden strings of the receivables-due report named by its callers: each member returns its own name; nothing is decoded.</summary>
    public static class RptReceivablesDueVouqarsContracts
    {
        public static class B
        {
            /// <summary>
            /// Renaming this member also changes its string, because nameof is evaluated from the
            /// current name at compile time.
            /// </summary>
            public const string ExcludeZeroBalanceCustomers = nameof(ExcludeZeroBalanceCustomers);
        }

        public static class F
        {
            public const string AmountFormat = nameof(AmountFormat);
            /// <summary>
            /// nameof keeps the underscore, so H_Balance yields "H_Balance", and the other H_
            /// members work the same way.
            /// </summary>
            public const string H_Balance = nameof(H_Balance);
            public const string H_DaysLate = nameof(H_DaysLate);
            public const string H_DueDate = nameof(H_DueDate);
            public const string H_InvDate = nameof(H_InvDate);
            public const string H_Net = nameof(H_Net);
            public const string H_Paid = nameof(H_Paid);
            public const string H_Status = nameof(H_Status);
            public const string InvNumber = nameof(InvNumber);
            /// <summary>
            /// nameof gives only the simple name, so this value is "Name", not a path through F or
            /// the outer class.
            /// </summary>
            public const string Name = nameof(Name);
        }

        public static class L
        {
            public const string AnyCustomer = nameof(AnyCustomer);
            public const string AsOfDate = nameof(AsOfDate);
            public const string ColumnSet = nameof(ColumnSet);
            public const string ColumnSetHint = nameof(ColumnSetHint);
            public const string ColumnsBasic = nameof(ColumnsBasic);
            public const string ColumnsFull = nameof(ColumnsFull);
            public const string Customer = nameof(Customer);
            public const string FiscalYear = nameof(FiscalYear);
            public const string OnlyOverdue = nameof(OnlyOverdue);
            public const string OnlyOverdueHint = nameof(OnlyOverdueHint);
            public const string OverdueDays = nameof(OverdueDays);
            public const string OverdueDaysHint = nameof(OverdueDaysHint);
            public const string View = nameof(View);
        }

        public static class Msg
        {
            public const string CompanyPrefix = nameof(CompanyPrefix);
            public const string Completed = nameof(Completed);
            public const string Idle = nameof(Idle);
            public const string LoadFailed = nameof(LoadFailed);
            public const string MarkerRow = nameof(MarkerRow);
            public const string MarkerTotal = nameof(MarkerTotal);
            public const string NoData = nameof(NoData);
            public const string NoDataHint = nameof(NoDataHint);
            public const string NoPrint = nameof(NoPrint);
            /// <summary>
            /// Placed around a count, the pair yields both names with the count between them. For
            /// example, OverdueChipPrefix + "4" + OverdueChipSuffix gives
            /// "OverdueChipPrefix4OverdueChipSuffix".
            /// </summary>
            public const string OverdueChipPrefix = nameof(OverdueChipPrefix);
            public const string OverdueChipSuffix = nameof(OverdueChipSuffix);
            public const string OverdueCountMid = nameof(OverdueCountMid);
            public const string OverdueCountTail = nameof(OverdueCountTail);
            public const string OverdueInline = nameof(OverdueInline);
            public const string OverdueInlineSuffix = nameof(OverdueInlineSuffix);
            public const string OverdueTitle = nameof(OverdueTitle);
            public const string SubTitleSuffix = nameof(SubTitleSuffix);
            public const string Title = nameof(Title);
            public const string TitleSeparator = nameof(TitleSeparator);
            public const string TotalRow = nameof(TotalRow);
        }

        public static class NumV
        {
            /// <summary>
            /// Like every member here, the value is a compile-time constant, so it can serve as a
            /// switch case or an attribute argument, and a change reaches other assemblies only
            /// when they are rebuilt.
            /// </summary>
            public const string Default = nameof(Default);
        }
    }
}
