namespace RalveDor.AppReports.Common
{
    public static partial class UasStatementMap
    {
        /// <summary>Hidden-string holders named by ScheduleDisclosureHelper.11.cs (its SQL and texts): each member returns its own name; nothing is decoded.</summary>
        internal static class Queries
        {
            internal const string AccountTypesParentName = nameof(AccountTypesParentName);
            internal const string AjSelectTxRel = nameof(AjSelectTxRel);
            internal const string AmbFlowKeyTraderDefaultLocation = nameof(AmbFlowKeyTraderDefaultLocation);
            internal const string AodKeyTraderDefaultEntryId = nameof(AodKeyTraderDefaultEntryId);
            internal const string AohTraderDefaultName = nameof(AohTraderDefaultName);
            internal const string AqlTraderDefaultContactPerson = nameof(AqlTraderDefaultContactPerson);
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
            internal const string Credit = nameof(Credit);
            internal const string CscDefaultAddress = nameof(CscDefaultAddress);
            internal const string CurrentPeriod = nameof(CurrentPeriod);
            internal const string Debit = nameof(Debit);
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
            internal const string OrExistsPrefix = nameof(OrExistsPrefix);
            internal const string PPrefix = nameof(PPrefix);
        }
    }
}
