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

        /// <summary>The failure text when a code is refused (hidden text: names itself).</summary>
        public const string CodeRefused = nameof(CodeRefused);

        /// <summary>
        /// Checks a developer code typed for the given context. No developer code ships with the
        /// program, so no code verifies and the session stays locked.
        /// </summary>
        public static bool Verify(string code, out string failure, string context)
        {
            failure = CodeRefused;
            return false;
        }

        /// <summary>Checks the keys typed so far on a screen's hidden unlock sequence; like Verify, none verifies.</summary>
        public static bool VerifyProbe(string typed, string context)
        {
            return false;
        }

        /// <summary>Records that an unlock sequence was started and left unfinished on a screen.</summary>
        public static void RegisterAbandonedProbe(string context)
        {
            System.Diagnostics.Trace.WriteLine("Developer unlock sequence abandoned: " + context);
        }
    }
}
