global using DaqiqSettingsKeys = RalveDor.Models.MelroliaSettingsKeys;

namespace RalveDor.Models
{
    /// <summary>
    /// Keys of the settings that DaqiqSettingsService stores (written from the sign-in window,
    /// which reads whether the user list is hidden).
    /// </summary>
    public static partial class MelroliaSettingsKeys
    {
        public const string LoginScreenHideUserSelectionList = "LoginScreen.HideUserSelectionList";
    }
}
