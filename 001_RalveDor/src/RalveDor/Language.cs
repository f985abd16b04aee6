namespace RalveDor
{
    /// <summary>Texts by number and by name (item card grids, English invoice report), written from its
    /// callers; no text table was shipped, so each returns its own name.</summary>
    public static class Language
    {
        public static string i8(int id) => nameof(i8) + id.ToString(System.Globalization.CultureInfo.InvariantCulture);

        public static string Amnh => nameof(Amnh);
        public static string Check => nameof(Check);
        public static string DatePrintingFormate => nameof(DatePrintingFormate);
        public static string Eftrad => nameof(Eftrad);
        public static string Jmahpars => nameof(Jmahpars);
        public static string Khdmh => nameof(Khdmh);
        public static string PayTypeCash => nameof(PayTypeCash);
        public static string PayTypeCredit => nameof(PayTypeCredit);
        public static string PayTypeVisa => nameof(PayTypeVisa);
        public static string ReportNote => nameof(ReportNote);
        public static string TotalTitle => nameof(TotalTitle);
    }
}
