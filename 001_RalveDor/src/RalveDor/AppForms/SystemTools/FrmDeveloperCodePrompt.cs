using System.Windows.Forms;
using RalveDor.AppClasses.SystemTools;

namespace RalveDor.AppForms.SystemTools
{
    /// <summary>
    /// The developer-code gate the callers ask before a developer tool opens. The code's verifier
    /// is not in the repository, so no code entered here unlocks the session: only a session that
    /// MelroliaDeveloperGate already reports as unlocked passes.
    /// </summary>
    public static class FrmDeveloperCodePrompt
    {
        public static bool Require(IWin32Window owner)
        {
            return MelroliaDeveloperGate.IsSessionUnlocked;
        }
    }
}
