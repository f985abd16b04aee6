/*
 * Holds the transfer list's permission key and its number formats: N0 for whole numbers and N3 for
 * three decimal places.
 */
namespace App.Transfers.Views
{
    /// <summary>Permission keys of the transfer list.</summary>
    internal static class PermissionPage
    {
        public const string StoreTransfer = "FrmStoreTransfer";
    }

    internal static class AppFormatting
    {
        public const string Int32Format = "N0";
        public const string Qty3 = "N3";
    }
}
