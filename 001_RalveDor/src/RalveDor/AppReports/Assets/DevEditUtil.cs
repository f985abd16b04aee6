namespace RalveDor.AppReports.Assets
{
    /// <summary>Two-language text written inline by its caller (the asset reconciliation): the
    /// program's screens are Arabic, so the Arabic wording is the one shown.</summary>
    internal static class DevEditUtil
    {
        public static string GetString(string arabic, string english) => arabic;
    }
}
