namespace RalveDor.AppReports.Accounts
{
    /// <summary>An id paired with its code, named by BalanceSheetComparisonService.cs.</summary>
    internal sealed class IdCode<TId, TCode>
    {
        public IdCode(TId id, TCode code)
        {
            Id = id;
            Code = code;
        }

        public TId Id { get; }
        public TCode Code { get; }
    }
}
