namespace RalveDor.Classes
{
    /// <summary>Names of tables the currency screens read; Currencies is the table the other code names "currencies".</summary>
    public static class MelroliaTableNames
    {
        public const string Currencies = "currencies";
        public const string CompanyCurrency = "CompanyCurrency";
        public const string InvPayCurrency = "InvPayCurrency";
    }
}
