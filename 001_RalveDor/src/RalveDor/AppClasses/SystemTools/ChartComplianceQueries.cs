/*
 * Holds the chart-compliance SQL entries as methods rather than constants. Each method ignores its
 * arguments and yields the text of its own name. Callers can pass values through the params array,
 * but no member reads them, so the returned string never depends on the call. No state is kept, so
 * every thread gets the same strings.
 */
namespace RalveDor.AppClasses.SystemTools
{
    /// <summary>Hidden SQL catalog named by its callers: each member returns its own name (the query itself is not in the repo); nothing is decoded.</summary>
    internal static class ChartComplianceQueries
    {
        /// <summary>
        /// With params, Sql011() receives an empty array and Sql011(null) receives a null array.
        /// Neither is read, so both calls, and Sql011(7, "x") too, return "Sql011". The leading
        /// zeros of the three-digit suffix stay in the text, so the result is never "Sql11".
        /// </summary>
        internal static string Sql011(params object[] args) => nameof(Sql011);
        internal static string Sql014(params object[] args) => nameof(Sql014);
        internal static string Sql015(params object[] args) => nameof(Sql015);
        internal static string Sql016(params object[] args) => nameof(Sql016);
        internal static string Sql017(params object[] args) => nameof(Sql017);
        internal static string Sql018(params object[] args) => nameof(Sql018);
        internal static string Sql019(params object[] args) => nameof(Sql019);
        internal static string Sql020(params object[] args) => nameof(Sql020);
        internal static string Sql021(params object[] args) => nameof(Sql021);
        /// <summary>
        /// nameof is resolved at compile time, so the returned text always matches the member's
        /// current name, letter case included, even after a rename.
        /// </summary>
        internal static string Sql026(params object[] args) => nameof(Sql026);
        internal static string Sql027(params object[] args) => nameof(Sql027);
        internal static string Sql028(params object[] args) => nameof(Sql028);
        internal static string Sql029(params object[] args) => nameof(Sql029);
        internal static string Sql031(params object[] args) => nameof(Sql031);
        internal static string Sql032(params object[] args) => nameof(Sql032);
        internal static string Sql033(params object[] args) => nameof(Sql033);
        internal static string Sql034(params object[] args) => nameof(Sql034);
        internal static string Sql035(params object[] args) => nameof(Sql035);
        internal static string Sql036(params object[] args) => nameof(Sql036);
        internal static string Sql037(params object[] args) => nameof(Sql037);
        /// <summary>
        /// The results are case-sensitive text: Sql040 returns "Sql040", which an ordinal
        /// comparison treats as different from "sql040".
        /// </summary>
        internal static string Sql040(params object[] args) => nameof(Sql040);
        internal static string Sql041(params object[] args) => nameof(Sql041);
        internal static string Sql042(params object[] args) => nameof(Sql042);
        internal static string Sql044(params object[] args) => nameof(Sql044);
        internal static string Sql045(params object[] args) => nameof(Sql045);
        internal static string Sql046(params object[] args) => nameof(Sql046);
        internal static string Sql047(params object[] args) => nameof(Sql047);
        internal static string Sql048(params object[] args) => nameof(Sql048);
        internal static string Sql049(params object[] args) => nameof(Sql049);
        internal static string Sql050(params object[] args) => nameof(Sql050);
        /// <summary>
        /// Sql080 to Sql082 follow Sql050 with the same shape: whatever args holds, the result is
        /// the method's own name.
        /// </summary>
        internal static string Sql080(params object[] args) => nameof(Sql080);
        internal static string Sql081(params object[] args) => nameof(Sql081);
        internal static string Sql082(params object[] args) => nameof(Sql082);
        internal static string Sql090(params object[] args) => nameof(Sql090);
        internal static string Sql091(params object[] args) => nameof(Sql091);
        internal static string Sql092(params object[] args) => nameof(Sql092);
        internal static string Sql093(params object[] args) => nameof(Sql093);
        internal static string Sql094(params object[] args) => nameof(Sql094);
        internal static string Sql095(params object[] args) => nameof(Sql095);
        internal static string Sql096(params object[] args) => nameof(Sql096);
        internal static string Sql097(params object[] args) => nameof(Sql097);
        internal static string Sql098(params object[] args) => nameof(Sql098);
        internal static string Sql099(params object[] args) => nameof(Sql099);
        /// <summary>
        /// From Sql100 on the suffix needs no leading zeros, but the pattern is unchanged: Sql100
        /// returns "Sql100".
        /// </summary>
        internal static string Sql100(params object[] args) => nameof(Sql100);
        internal static string Sql101(params object[] args) => nameof(Sql101);
        internal static string Sql102(params object[] args) => nameof(Sql102);
        internal static string Sql103(params object[] args) => nameof(Sql103);
        internal static string Sql104(params object[] args) => nameof(Sql104);
        internal static string Sql105(params object[] args) => nameof(Sql105);
        internal static string Sql106(params object[] args) => nameof(Sql106);
        internal static string Sql107(params object[] args) => nameof(Sql107);
        internal static string Sql108(params object[] args) => nameof(Sql108);
        internal static string Sql109(params object[] args) => nameof(Sql109);
        internal static string Sql110(params object[] args) => nameof(Sql110);
        internal static string Sql111(params object[] args) => nameof(Sql111);
        /// <summary>
        /// Sql112 closes the list. Like every member above it, it returns a non-null, non-empty
        /// string, so callers need no null check on these results.
        /// </summary>
        internal static string Sql112(params object[] args) => nameof(Sql112);
    }
}
