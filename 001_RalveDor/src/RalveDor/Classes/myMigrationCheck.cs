namespace RalveDor.Classes
{
    /// <summary>
    /// Written from ClsMain, which prints the account statement (KasifRptA4) with the print
    /// profile ProfileKeys.Accounts_Adaa; named like SettingsService.Printing.PrintProfiles.Keys.
    /// </summary>
    public static class myMigrationCheck
    {
        public static class ProfileKeys
        {
            public const string Accounts_Adaa = "Accounts.Adaa";
        }
    }
}
