namespace RalveDor
{
    // Column names and a text the quick add surface reads from the store table and writes into its
    // issue lines; hidden, each is its own name.
    public static class CashBoxColumnNames
    {
        public const string AIsDefault = nameof(AIsDefault);
    }

    public static class AppFormNames
    {
        public const string cIID = nameof(cIID);
        public const string cWxZA = nameof(cWxZA);
    }
}

namespace RalveDor.AppForms.Items
{
    /// <summary>Row-status tokens the quick add entry compares after staging a row; hidden, each is its own name.</summary>
    internal static class TemplateValidator
    {
        public const string IssueRowClean = nameof(IssueRowClean);
        public const string IssueNameRequired = nameof(IssueNameRequired);
    }
}
