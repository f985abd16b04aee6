/*
 * Provides icon names as string constants, each equal to its own identifier through nameof, so
 * Home holds "Home" and CalendarMonth holds "CalendarMonth". The values are fixed at compile time
 * and copied into each caller, so a rename changes the text that callers receive.
 */
namespace RalveDor.AppForms.Home
{
    /// <summary>Hidden-string holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    public static class MaterialIcons
    {
        public const string AccountCogOutline = nameof(AccountCogOutline);
        public const string AccountGroupQuick = nameof(AccountGroupQuick);
        public const string ArrowUpBoldCircleOutline = nameof(ArrowUpBoldCircleOutline);
        public const string BankDeposit = nameof(BankDeposit);
        public const string CalendarCheckOutline = nameof(CalendarCheckOutline);
        public const string CalendarMonth = nameof(CalendarMonth);
        public const string Certificate = nameof(Certificate);
        public const string ChartBoxOutline = nameof(ChartBoxOutline);
        public const string CloudArrowDownOutline = nameof(CloudArrowDownOutline);
        public const string CloudArrowUpOutline = nameof(CloudArrowUpOutline);
        public const string FileTableOutline = nameof(FileTableOutline);
        /// <summary>
        /// FontFamilyName sits among the icon names and follows the same rule: its value is the
        /// text "FontFamilyName", not the name of an installed font.
        /// </summary>
        public const string FontFamilyName = nameof(FontFamilyName);
        public const string Home = nameof(Home);
        public const string InformationOutline = nameof(InformationOutline);
        public const string OfficeBuilding = nameof(OfficeBuilding);
        public const string WalletForward = nameof(WalletForward);
    }
}
