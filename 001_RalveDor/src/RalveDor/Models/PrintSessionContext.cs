namespace RalveDor.Models
{
    /// <summary>Settings of a print session; the key is hidden, so it is its own name.</summary>
    public static class PrintSessionContext
    {
        public const string PrintAllEmployeesSettingKey = nameof(PrintAllEmployeesSettingKey);
    }
}
