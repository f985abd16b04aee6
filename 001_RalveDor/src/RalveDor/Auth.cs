using System.Windows.Forms;
using DevExpress.XtraBars;
using App;
using RalveDor.Classes;
using RalveDor.Permission;

namespace RalveDor
{
    /// <summary>
    /// Single point of truth for "who is logged in right now".
    ///
    ///   1. State - <see cref="CurrentUser"/>.
    ///
    ///   2. Permissions - <see cref="Has"/>.
    ///      The gate the UI consults before showing or enabling a control.
    ///      Delegates to <see cref="PermissionService"/>.
    ///
    ///   3. Binding - <see cref="Require"/>.
    ///      Hides or disables a control the current user may not use.
    ///
    /// Ending a session also clears the user fields in AppSettings2.
    /// </summary>
    public static class Auth
    {
        public static User CurrentUser { get; private set; }

        /// <summary>
        /// Why the current session ended. Empty for a session that has never
        /// ended.
        /// </summary>
        public static string SessionEndedReason { get; private set; } = string.Empty;

        public static void SignIn(User user)
        {
            CurrentUser = user;
            // After SignIn(null) there is no user and no reason, so a following EndSession does
            // nothing.
            SessionEndedReason = string.Empty;

            // Load permissions before any form opens.
            PermissionService.InvalidateUserCache();
            // A null user loads permissions for user ID 0.
            PermissionService.LoadForUser(user != null ? user.UserID : 0, AppFormsCatalog.FormNames());

            // Per-user preferences, applied after the permissions are loaded.
            InvoiceUserPreferenceService.ApplyToSession();
        }

        /// <summary>
        /// Called when an account is signed *out*. Clears the current identity,
        /// records the reason and resets the stored user fields.
        /// </summary>
        public static void EndSession(string reason)
        {
            // Returns only when no user is set and no reason is recorded. Once a session has ended
            // the reason is non-empty, so a repeated call runs again and replaces the reason.
            if (CurrentUser == null && string.IsNullOrEmpty(SessionEndedReason))
            {
                return;
            }

            CurrentUser = null;
            // A null, empty or whitespace reason becomes the localized default, so the reason is
            // never empty after this line.
            SessionEndedReason = string.IsNullOrWhiteSpace(reason) ? Localization2.UiStrings.SessionEnded() : reason;
            PermissionService.InvalidateUserCache();

            AppSettings2.Default.CurrentUserID = 0;
            AppSettings2.Default.CurrUserName = string.Empty;
            AppSettings2.Default.CurrUserFullName = string.Empty;
        }

        public static bool Has(string formName, PermAction action)
        {
            return PermissionService.Has(formName, action);
        }

        /// <summary>
        /// Bind a control to a permission. Call once where the control is built.
        /// When the permission is granted the control is left as it is.
        ///
        /// <paramref name="hide"/> defaults to true: the control is disabled and
        /// hidden. Passing hide: false disables it and attaches the explanation.
        /// </summary>
        public static void Require(Control control, string formName, PermAction action, bool hide = true)
        {
            // A null control is ignored.
            if (control == null) return;

            if (Has(formName, action)) return;

            // Disabled in both branches, so the control stays unusable even if something later
            // makes it visible again.
            control.Enabled = false;

            if (hide)
            {
                control.Visible = false;
            }
            else
            {
                PermissionUI.ExplainDisabled(control, formName, action);
            }
        }

        /// <summary>BarItem overload - DevExpress ribbon buttons are not <see cref="Control"/>s.</summary>
        public static void Require(BarItem item, string formName, PermAction action, bool hide = true)
        {
            if (item == null) return;

            if (Has(formName, action)) return;

            // Hiding a bar item only sets its visibility and leaves Enabled unchanged.
            if (hide)
            {
                item.Visibility = BarItemVisibility.Never;
            }
            else
            {
                item.Enabled = false;
                PermissionUI.ExplainDisabled(item, formName, action);
            }
        }
    }
}
