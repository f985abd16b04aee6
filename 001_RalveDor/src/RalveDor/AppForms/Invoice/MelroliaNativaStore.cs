using System.Globalization;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>The signed-in user and the date-time pattern as the order dialogs read them.</summary>
    internal static class MelroliaNativaStore
    {
        public const string DateTimeFormatString = RalveDor.AppForms.WpfNative.DaqiqFormats.DateTime;

        /// <summary>The signed-in user's id as text, for audit and reservation owners.</summary>
        public static string CurrentUserIdForAudit()
        {
            return App.AppSettings2.Default.CurrentUserID.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The signed-in user's id as stored in the settings.</summary>
        public static string GetCurrentUserRawId()
        {
            return System.Convert.ToString(App.AppSettings2.Default.CurrentUserID, CultureInfo.InvariantCulture);
        }
    }
}
