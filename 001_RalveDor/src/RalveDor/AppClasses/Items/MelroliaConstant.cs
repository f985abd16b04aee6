namespace RalveDor.AppClasses.Items
{
    // Names their callers use whose values were not shipped: each returns its own name.
    public static partial class MelroliaConstant
    {
        public const string PercentSale1 = "PercentSale1";
        public const string PercentSale2 = "PercentSale2";
        public const string PercentSale3 = "PercentSale3";
        public const string PercentSale4 = "PercentSale4";
        public const string PrintMeasureInInvoice = "PrintMeasureInInvoice";
    }
}
