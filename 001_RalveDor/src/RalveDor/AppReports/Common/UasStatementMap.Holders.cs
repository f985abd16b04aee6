/*
 * Groups string constants for the statement map into balance-sheet codes, aging names, disclosure
 * texts and row kinds, query fragments and short strings, with each value set to the text of its
 * own identifier through nameof. UasStatementMap, BalanceSheet and Disclosures are partial, so
 * their other declarations can add members and use these by bare name. Queries and Strings are not
 * partial, so every member they have is listed here. Nothing holds state or runs code. Every value
 * is a compile-time constant, so callers can use them as switch labels, as attribute arguments or
 * inside constant concatenations. Renaming any member here also changes the string callers
 * receive.
 */
namespace RalveDor.AppReports.Common
{
    public static partial class UasStatementMap
    {
        public static partial class BalanceSheet
        {
            /// <summary>Hidden code prefixes named by FinancialStatementValidation.cs: each returns its own name.</summary>
            internal const string AccumulatedSurplusPrefix = nameof(AccumulatedSurplusPrefix);
            /// <summary>
            /// AccumulatedSurplusPrefix and CurrentPeriodSurplusPrefix differ from their first
            /// character, so a StartsWith test using either full value never matches text that
            /// begins with the other.
            /// </summary>
            internal const string CurrentPeriodSurplusPrefix = nameof(CurrentPeriodSurplusPrefix);
        }

        /// <summary>Hidden names used by RptAPAging.cs: each returns its own name.</summary>
        internal const string AgingColDiwanBankMemo = nameof(AgingColDiwanBankMemo);
        /// <summary>
        /// These aging names sit directly on UasStatementMap rather than in a nested group, so
        /// outside code writes UasStatementMap.AgingColDiwanCode. A Col member and a Hdr member
        /// with the same ending, such as AgingColDiwanDays and AgingHdrDiwanDays, are still
        /// different strings, and one cannot stand in for the other in a lookup.
        /// </summary>
        internal const string AgingColDiwanCode = nameof(AgingColDiwanCode);
        internal const string AgingColDiwanDays = nameof(AgingColDiwanDays);
        internal const string AgingColDiwanGroup = nameof(AgingColDiwanGroup);
        internal const string AgingColDiwanSummary = nameof(AgingColDiwanSummary);
        internal const string AgingColDueMax0 = nameof(AgingColDueMax0);
        internal const string AgingColExt = nameof(AgingColExt);
        /// <summary>
        /// Because both parts are const, a join such as AgingColDiwanDays + AgingColPlusSuffix is
        /// itself a constant and yields "AgingColDiwanDaysAgingColPlusSuffix", with nothing
        /// inserted between the parts.
        /// </summary>
        internal const string AgingColPlusSuffix = nameof(AgingColPlusSuffix);
        internal const string AgingHdrDiwanBankMemo = nameof(AgingHdrDiwanBankMemo);
        internal const string AgingHdrDiwanCode = nameof(AgingHdrDiwanCode);
        internal const string AgingHdrDiwanDays = nameof(AgingHdrDiwanDays);
        internal const string AgingHdrDiwanSummary = nameof(AgingHdrDiwanSummary);
        internal const string ReportAgingAPDiwan = nameof(ReportAgingAPDiwan);

        public static partial class Disclosures
        {
            /// <summary>Hidden row kinds and texts named by the disclosure builders: each returns its own name; nothing is decoded.</summary>
            internal static class UasDisclosureRowKinds
            {
                /// <summary>
                /// The four row kinds are distinct constants, so a switch over a row's kind string
                /// can list each as a case label, and a kind matching none of them reaches the
                /// switch's default branch.
                /// </summary>
                internal const string Caption = nameof(Caption);
                internal const string Detail = nameof(Detail);
                internal const string SectionHeader = nameof(SectionHeader);
                internal const string Variance = nameof(Variance);
            }

            /// <summary>
            /// Outside code reaches these as UasStatementMap.Disclosures.Name, while other partial
            /// declarations of Disclosures use the bare name.
            /// </summary>
            internal const string BalanceMismatchStop = nameof(BalanceMismatchStop);
            internal const string BenefitsLoansGranted = nameof(BenefitsLoansGranted);
            internal const string BenefitsLoansReceived = nameof(BenefitsLoansReceived);
            internal const string BenefitsOtherExpense = nameof(BenefitsOtherExpense);
            internal const string BenefitsOtherRevenue = nameof(BenefitsOtherRevenue);
            internal const string BenefitsPayment = nameof(BenefitsPayment);
            internal const string BenefitsPurchase = nameof(BenefitsPurchase);
            internal const string BenefitsReceipt = nameof(BenefitsReceipt);
            internal const string BenefitsSales = nameof(BenefitsSales);
            /// <summary>
            /// As a separator the whole value is inserted between the parts, so
            /// string.Join(BulletSeparator, "x", "y") returns "xBulletSeparatory".
            /// </summary>
            internal const string BulletSeparator = nameof(BulletSeparator);
            internal const string CashCurrentAssetsRoot = nameof(CashCurrentAssetsRoot);
            internal const string CashFlowPrimary = nameof(CashFlowPrimary);
            internal const string CashFlowTail = nameof(CashFlowTail);
            internal const string CashParentTitle = nameof(CashParentTitle);
            internal const string CashRejectedChequesReclassified = nameof(CashRejectedChequesReclassified);
            internal const string CashRejectedChequesSeparateLowerBranch = nameof(CashRejectedChequesSeparateLowerBranch);
            internal const string CashSlotLetterOfCreditCollateral = nameof(CashSlotLetterOfCreditCollateral);
            internal const string ClassifiedRelatedPartyTotal = nameof(ClassifiedRelatedPartyTotal);
            internal const string CustomerAdvances = nameof(CustomerAdvances);
            internal const string GoodsDisclosureCode = nameof(GoodsDisclosureCode);
            /// <summary>
            /// In ordinal order these three values follow their digit, "Group1" before "Group2"
            /// before "Group3", but only while the number stays one digit, because a value such as
            /// "Group10" would sort between Group1 and Group2.
            /// </summary>
            internal const string Group1 = nameof(Group1);
            internal const string Group2 = nameof(Group2);
            internal const string Group3 = nameof(Group3);
            internal const string HeadBenefitsOtherSchedule = nameof(HeadBenefitsOtherSchedule);
            internal const string HeadProfessionalFeesDisclosure = nameof(HeadProfessionalFeesDisclosure);
            internal const string HeadRelatedPartyTransactions = nameof(HeadRelatedPartyTransactions);
            internal const string HtmlValidationSummary = nameof(HtmlValidationSummary);
            /// <summary>
            /// A prefix joined to a value keeps all of its text, so IssueSummaryPrefix + "x" gives
            /// "IssueSummaryPrefixx", and stripping it off again means removing all 18 characters.
            /// </summary>
            internal const string IssueSummaryPrefix = nameof(IssueSummaryPrefix);
            internal const string MatrixDescriptionColumn = nameof(MatrixDescriptionColumn);
            internal const string MatrixDoNotUsePrefix = nameof(MatrixDoNotUsePrefix);
            internal const string NoLedgerFlowsNote = nameof(NoLedgerFlowsNote);
            internal const string NoProfessionalFeesNote = nameof(NoProfessionalFeesNote);
            internal const string NoRelatedAccountsNote = nameof(NoRelatedAccountsNote);
            internal const string NumericFormat = nameof(NumericFormat);
            internal const string OtherUseDisclosureCode = nameof(OtherUseDisclosureCode);
            internal const string ProfessionalFeesLedger = nameof(ProfessionalFeesLedger);
            internal const string ProfessionalFeesStatement = nameof(ProfessionalFeesStatement);
            internal const string ProfessionalFeesTotal = nameof(ProfessionalFeesTotal);
            internal const string ProvisionsClosingTitle = nameof(ProvisionsClosingTitle);
            internal const string ProvisionsNetDisclosureTitle = nameof(ProvisionsNetDisclosureTitle);
            internal const string RejectedChequeAccountPrefix = nameof(RejectedChequeAccountPrefix);
            internal const string RejectedChequeCashNote = nameof(RejectedChequeCashNote);
            internal const string RelatedGroupNet = nameof(RelatedGroupNet);
            internal const string RelatedGroupPayable = nameof(RelatedGroupPayable);
            internal const string RelatedGroupReceivable = nameof(RelatedGroupReceivable);
            /// <summary>
            /// The three RpBalanceMismatch values all begin with "RpBalanceMismatch", so a test on
            /// that common start cannot tell the title, the prefix and the hint apart, and only
            /// full equality separates them.
            /// </summary>
            internal const string RpBalanceMismatchHint = nameof(RpBalanceMismatchHint);
            internal const string RpBalanceMismatchPrefix = nameof(RpBalanceMismatchPrefix);
            internal const string RpBalanceMismatchTitle = nameof(RpBalanceMismatchTitle);
            internal const string SalariesRecognizedTotal = nameof(SalariesRecognizedTotal);
            internal const string ScheduleCurrentAsOn = nameof(ScheduleCurrentAsOn);
            internal const string SchedulePreviousAsOn = nameof(SchedulePreviousAsOn);
            internal const string ServiceSuppliesDisclosureCode = nameof(ServiceSuppliesDisclosureCode);
            /// <summary>
            /// SourcePrefix is 12 characters long, so SourcePrefix + "Ledger" yields
            /// "SourcePrefixLedger", and the original part starts at index 12.
            /// </summary>
            internal const string SourcePrefix = nameof(SourcePrefix);
            internal const string StaffAdvancesNetted = nameof(StaffAdvancesNetted);
            internal const string UsPfsExportCaller = nameof(UsPfsExportCaller);
        }
        /// <summary>Hidden-string holders named by ScheduleDisclosureHelper.RelatedParties.cs (its SQL and texts): each member returns its own name; nothing is decoded.</summary>
        internal static class Queries
        {
            /// <summary>
            /// Since every member is const, joining several of them with + forms a single constant
            /// at compile time, so such joins assemble no text at run time.
            /// </summary>
            internal const string AccountTypesParentName = nameof(AccountTypesParentName);
            internal const string AjSelectTxRel = nameof(AjSelectTxRel);
            internal const string AmbFlowKeyTraderDefaultLocation = nameof(AmbFlowKeyTraderDefaultLocation);
            internal const string AodKeyTraderDefaultEntryId = nameof(AodKeyTraderDefaultEntryId);
            internal const string AohTraderDefaultName = nameof(AohTraderDefaultName);
            internal const string AqlTraderDefaultContactPerson = nameof(AqlTraderDefaultContactPerson);
            /// <summary>
            /// AsOn is the first four characters of AsOnPlusOne, so a StartsWith or Contains test
            /// for AsOn also matches AsOnPlusOne, and only an equality test tells them apart.
            /// </summary>
            internal const string AsOn = nameof(AsOn);
            internal const string AsOnPlusOne = nameof(AsOnPlusOne);
            internal const string AscTxStatusTypeId = nameof(AscTxStatusTypeId);
            internal const string AskFyIdEqFyId = nameof(AskFyIdEqFyId);
            internal const string AskGroupByA = nameof(AskGroupByA);
            internal const string AuAutoReminderEnabled = nameof(AuAutoReminderEnabled);
            internal const string AwCostPriceFormula = nameof(AwCostPriceFormula);
            internal const string Bal = nameof(Bal);
            internal const string CalAmt = nameof(CalAmt);
            internal const string CcId = nameof(CcId);
            /// <summary>
            /// Default string equality is ordinal and case-sensitive, so "credit" does not equal
            /// Credit and "DEBIT" does not equal Debit unless the caller asks for an ignore-case
            /// comparison.
            /// </summary>
            internal const string Credit = nameof(Credit);
            internal const string CscDefaultAddress = nameof(CscDefaultAddress);
            /// <summary>
            /// From inside Queries, the Disclosures members ScheduleCurrentAsOn and
            /// SchedulePreviousAsOn are reached as Disclosures.ScheduleCurrentAsOn, and their
            /// values differ from CurrentPeriod and PreviousPeriod, so the two pairs never match
            /// each other.
            /// </summary>
            internal const string CurrentPeriod = nameof(CurrentPeriod);
            internal const string Debit = nameof(Debit);
            /// <summary>
            /// EndAccCode, EndAccId and EndAccName share the "EndAcc" start, but none is a prefix
            /// of another, so StartsWith on a full value matches only that value.
            /// </summary>
            internal const string EndAccCode = nameof(EndAccCode);
            internal const string EndAccId = nameof(EndAccId);
            internal const string EndAccName = nameof(EndAccName);
            internal const string From = nameof(From);
            internal const string FyId = nameof(FyId);
            internal const string Kind = nameof(Kind);
            internal const string PreviousPeriod = nameof(PreviousPeriod);
            internal const string Q1 = nameof(Q1);
            internal const string Q2 = nameof(Q2);
            internal const string Q3 = nameof(Q3);
            internal const string R2 = nameof(R2);
            internal const string RbhTypeId = nameof(RbhTypeId);
            internal const string RelatedPartyAccounts = nameof(RelatedPartyAccounts);
            internal const string RelatedPartyKind = nameof(RelatedPartyKind);
            internal const string ScheduleTransactionsRecordType = nameof(ScheduleTransactionsRecordType);
        }

        /// <summary>
        /// Strings is closed like Queries, and each of its prefix members holds its whole
        /// identifier, so KPrefix + "1" yields "KPrefix1" with seven characters ahead of the
        /// appended part.
        /// </summary>
        internal static class Strings
        {
            internal const string A = nameof(A);
            internal const string Av = nameof(Av);
            internal const string DailyAlias = nameof(DailyAlias);
            internal const string FlowSourcePrefix = nameof(FlowSourcePrefix);
            internal const string FlowTypePrefix = nameof(FlowTypePrefix);
            internal const string KPrefix = nameof(KPrefix);
            internal const string LPrefix = nameof(LPrefix);
            internal const string MPrefix = nameof(MPrefix);
            internal const string NPrefix = nameof(NPrefix);
            internal const string OPrefix = nameof(OPrefix);
            /// <summary>
            /// OrExistsPrefix is 14 characters long, and placed ahead of other text with + it keeps
            /// all 14; when the other side is also a constant, the joined text is a constant too.
            /// </summary>
            internal const string OrExistsPrefix = nameof(OrExistsPrefix);
            internal const string PPrefix = nameof(PPrefix);
        }
    }
}
