/*
 * Eight public constants, each set with nameof so its value equals its identifier; for example,
 * AppMessages.AppTitle is "AppTitle". Renaming a member changes its value.
 */
namespace RalveDor.AppMessages
{
    /// <summary>Hidden-string holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    public static class AppMessages
    {
        public const string AppTitle = nameof(AppTitle);
        public const string CommonActionNotificationsLabel = nameof(CommonActionNotificationsLabel);
        public const string NotificationNoSecurityModeTitle = nameof(NotificationNoSecurityModeTitle);
        public const string NotificationNoSecurityModeWarning = nameof(NotificationNoSecurityModeWarning);
        public const string SecurityCenterTitle = nameof(SecurityCenterTitle);
        /// <summary>
        /// The three SessionEnded values share that prefix and differ only in their endings, so
        /// callers must compare them whole.
        /// </summary>
        public const string SessionEndedLoginWithToken = nameof(SessionEndedLoginWithToken);
        public const string SessionEndedOnReload = nameof(SessionEndedOnReload);
        public const string SessionEndedPleaseLoginAgain = nameof(SessionEndedPleaseLoginAgain);
    }
}
