namespace RalveDor
{
    public partial class CompanyInfo
    {
        /// <summary>Hidden title and amount format named by the report print services: each returns its own name.</summary>
        public static string AppTitle => Localization2.UiStrings.AppTitle();
        public static string CurrencyFormat => Localization2.UiStrings.CurrencyFormat();
    }
}
