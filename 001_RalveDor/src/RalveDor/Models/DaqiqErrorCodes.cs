namespace RalveDor.Models
{
    /// <summary>Hidden strings named by the callers: each member returns its own name; nothing is decoded.</summary>
    public static class DaqiqErrorCodes
    {
        public const string AccountingInvalidParent = nameof(AccountingInvalidParent);
        public const string WorkshopWorkersShow = nameof(WorkshopWorkersShow);
    }
}
