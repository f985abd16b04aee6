using System.Globalization;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// Text lookup named by FinancialStatementValidation.cs. Its keys are hidden names (CoreText), so the
    /// key is the text; arguments fill a key's placeholders when it has any.
    /// </summary>
    internal static class Localization
    {
        internal static string Text(string key, params object[] args)
            => args == null || args.Length == 0 ? key : string.Format(CultureInfo.InvariantCulture, key, args);
    }
}
