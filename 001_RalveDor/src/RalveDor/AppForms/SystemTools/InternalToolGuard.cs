using System.Windows.Forms;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;
using RalveDor.Permission;

namespace RalveDor.AppForms.SystemTools
{
    /// <summary>
    /// Second gate of the internal tools (backup centre, maintenance, migrations, test suite),
    /// asked after the view permission: an administrator or an unlocked developer session passes;
    /// anyone else gets the guard's own message and the tool does not open.
    /// </summary>
    public static class InternalToolGuard
    {
        /// <summary>Hidden-style message: its own name.</summary>
        private const string InternalToolNotAllowed = nameof(InternalToolNotAllowed);

        public static bool EnsureAllowed(IWin32Window owner, ClsMain main, string toolKey)
        {
            if (PermissionService.IsCurrentUserAdministrator || MelroliaDeveloperGate.IsSessionUnlocked)
                return true;
            MessageBox.Show(owner, InternalToolNotAllowed, toolKey, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }
}
