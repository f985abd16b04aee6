namespace RalveDor.AppClasses.Contracts
{
    /// <summary>
    /// Text keys its callers name and the first commit does not hold: each member returns its own
    /// name, so keys stay distinct and no wording is invented.
    /// </summary>
    internal static class ContractFieldCatalog
    {
        public static string AmendmentSection => "AmendmentSection";
        public static string BehalfNone => "BehalfNone";
        public static string ContractValueField => "ContractValueField";
        public static string MissingPlaceholder => "MissingPlaceholder";
        public static string CustomValuePlaceholder(string label) => "CustomValuePlaceholder" + label;
    }
}
