global using DaqiqDeveloperGate = RalveDor.AppClasses.SystemTools.MelroliaDeveloperGate;
using System;

namespace RalveDor.AppClasses.SystemTools
{
    /// <summary>
    /// Whether the developer tools are unlocked for this session; written from its callers
    /// (SystemRecord, the main window, the settings screens), which only read the state and
    /// listen for its change.
    /// </summary>
    public static class MelroliaDeveloperGate
    {
        private static bool _isSessionUnlocked;

        public static event EventHandler SessionUnlockChanged;

        public static bool IsSessionUnlocked
        {
            get { return _isSessionUnlocked; }
            private set
            {
                if (_isSessionUnlocked == value) return;
                _isSessionUnlocked = value;
                SessionUnlockChanged?.Invoke(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Checks a developer code. No developer code was shipped, so no code unlocks the session:
        /// the check always fails (no failure text; callers show their own).
        /// </summary>
        public static bool Verify(string code, out string error, string purpose)
        {
            error = null;
            return false;
        }
    }
}
