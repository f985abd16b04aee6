namespace RalveDor.Classes
{
    /// <summary>Names of database columns and prefixes used by the screens, each named by its key.</summary>
    public static class DbNames
    {
        public const string BankName = "BankName";
        public const string IsProjectActive = "IsProjectActive";
        public const string ProjectID = "ProjectID";
        public const string ProjectName = "ProjectName";
        public const string ProjectProof = "ProjectProof";
        public const string REMOTE_PREFIX = "REMOTE_PREFIX";
        public const string SD_Bank = "SD_Bank";
        public const string SD_Cash = "SD_Cash";
        public const string Shift_OutLayName = "Shift_OutLayName";
    }
}
