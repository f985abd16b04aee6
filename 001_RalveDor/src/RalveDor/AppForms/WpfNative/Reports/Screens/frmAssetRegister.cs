namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    /// <summary>
    /// Keys and inline two-language text of the asset register screen, named by its caller: the
    /// permission key is the screen's own name (as the navigation checks it), the title key its own
    /// name, and Lit gives the Arabic wording the caller wrote.
    /// </summary>
    internal static class frmAssetRegister
    {
        public const string PermissionKey = nameof(FrmAssetRegisterWpfHost);
        public const string ReportTitleKey = "ReportTitleKey";

        public static string Lit(string arabic, string english) => arabic;
    }
}
