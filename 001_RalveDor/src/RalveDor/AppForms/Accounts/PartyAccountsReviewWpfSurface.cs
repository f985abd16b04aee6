/*
 * Shows the party accounts as plain rows: InitializeSurface hands ShowRows a factory that, each
 * time it runs, creates a new PartyAccountsReviewService and returns the Rows of a freshly loaded
 * snapshot.
 */
using System;
using RalveDor.AppClasses.Accounts;
using RalveDor.AppForms.WpfNative;
using RalveDor.Permission;

namespace RalveDor.AppForms.Accounts
{
    /// <summary>Plainest surface of FrmPartyAccountsReview: the party accounts of PartyAccountsReviewService.</summary>
    public sealed class PartyAccountsReviewWpfSurface : PlainRowsSurface
    {
        public event Action HelpRequested;
        public event Action CloseRequested;

        public void InitializeSurface(System.Windows.Forms.Form owner, PermissionRecord permissions)
        {
            ShowRows(() => new PartyAccountsReviewService().LoadSnapshot().Rows);
        }
    }
}
