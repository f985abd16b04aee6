/*
 * Shows posting rules as plain rows by handing its base class a factory that builds a
 * PostingAccountSettingsService and returns its rules table's default view.
 */
using System;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Settings
{
    /// <summary>Plainest surface of FrmPostingRulesWpfHost: the posting rules (default accounts) of PostingAccountSettingsService.</summary>
    public sealed class PostingRulesWpfSurface : PlainRowsSurface
    {
        private readonly int _userId;
        private readonly bool _canEdit;
        private readonly Action _onChanged;

        public PostingRulesWpfSurface(int userId, bool canEdit, Action onChanged)
        {
            _userId = userId;
            _canEdit = canEdit;
            _onChanged = onChanged;
        }

        public MelroliaDirtyTracker Tracker { get; } = new MelroliaDirtyTracker();

        public void InitializeSurface()
        {
            // The lambda defers the table read until ShowRows invokes it, creating a new service
            // each time.
            ShowRows(() => new PostingAccountSettingsService().GetRulesTable().DefaultView);
        }
    }
}
