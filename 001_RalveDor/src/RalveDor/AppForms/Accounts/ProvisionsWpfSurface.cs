/*
 * Keeps the user id, the save and delete rights and two confirmation callbacks from the caller in
 * readonly fields, each set once by the constructor.
 */
using System;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Accounts
{
    /// <summary>Plainest surface of FrmProvisionsWizard: holds the rights and prompts the form hands on.</summary>
    public sealed class ProvisionsWpfSurface : PlainRowsSurface
    {
        private readonly int _userId;
        private readonly bool _canSave;
        private readonly bool _canDelete;
        private readonly Func<string, bool> _confirmPin;
        private readonly Func<string, string, bool> _confirm;

        /// <summary>
        /// confirmPin takes one string and confirm takes two, and each returns a bool; every
        /// argument, null included, is stored exactly as given.
        /// </summary>
        public ProvisionsWpfSurface(int userId, bool canSave, bool canDelete, Func<string, bool> confirmPin, Func<string, string, bool> confirm)
        {
            _userId = userId;
            _canSave = canSave;
            _canDelete = canDelete;
            _confirmPin = confirmPin;
            _confirm = confirm;
        }

        public void InitializeSurface()
        {
        }
    }
}
