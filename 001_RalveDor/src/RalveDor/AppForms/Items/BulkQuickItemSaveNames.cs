namespace RalveDor.AppForms.Items
{
    /// <summary>Entity names the quick item save writes to the audit trail; hidden, each is its own name.</summary>
    internal static class AuditRowEntityType
    {
        public const string Item = nameof(Item);
    }

    /// <summary>The number format the quick item save prints counts and quantities with; hidden, it is its own name.</summary>
    internal static class MelroliaCurrencyPolicyService
    {
        public const string InvariantNumberFormatCode = nameof(InvariantNumberFormatCode);
    }
}
