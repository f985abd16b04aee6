// Hidden-string tables that FrmInvoicePro calls as maa.quh.Xy() and mab.quj.Xy(). Their texts are
// not part of the source: as with Localization2.UiStrings, each member returns its own name.
namespace maa
{
    /// <summary>
    /// Members whose names differ only in letter case, such as lS and ls, are separate methods and
    /// return different strings, because C# names are case-sensitive and nameof keeps the exact
    /// spelling.
    /// </summary>
    internal static class quh
    {
        public static string aDr() => nameof(aDr);
        public static string aG() => nameof(aG);
        public static string bWi() => nameof(bWi);
        public static string DmW() => nameof(DmW);
        public static string EDQ() => nameof(EDQ);
        public static string gN() => nameof(gN);
        public static string HAt() => nameof(HAt);
        public static string LB() => nameof(LB);
        public static string lS() => nameof(lS);
        public static string ls() => nameof(ls);
        public static string lT() => nameof(lT);
        public static string lt() => nameof(lt);
        public static string lU() => nameof(lU);
        public static string lu() => nameof(lu);
        public static string XY() => nameof(XY);
    }
}
namespace mab
{
    /// <summary>
    /// Each call returns the same compile-time constant, so callers can compare or cache results
    /// without a lookup. The paired names here, such as MI and Mi, likewise give different strings.
    /// </summary>
    internal static class quj
    {
        public static string MI() => nameof(MI);
        public static string Mi() => nameof(Mi);
        public static string MJ() => nameof(MJ);
        public static string Mj() => nameof(Mj);
        public static string MK() => nameof(MK);
        public static string Mk() => nameof(Mk);
        public static string ML() => nameof(ML);
        public static string Ml() => nameof(Ml);
        public static string MM() => nameof(MM);
        public static string Mm() => nameof(Mm);
    }
}
