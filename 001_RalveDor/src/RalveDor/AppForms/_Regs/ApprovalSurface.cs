using System;
using System.Threading;
using RalveDor.AppForms.WpfNative;
using RalveDor.Permission;

namespace RalveDor.AppForms._Regs
{
    /// <summary>
    /// Plainest surface of FrmPendingJournalApproval: the journals still in the temporary (draft)
    /// status, read through RegReviewReadService; a double click asks the form to open one.
    /// </summary>
    public sealed class ApprovalSurface : PlainRowsSurface
    {
        private PermissionRecord _permission;

        public event Action CloseRequested;
        public event Action<int> OpenJournalRequested;

        public ApprovalSurface()
        {
            Grid.MouseDoubleClick += (s, e) =>
            {
                if (Grid.SelectedItem is RegReviewRowDto row)
                    OpenJournalRequested?.Invoke(row.RegHeadId);
            };
        }

        public void LoadPermissions(PermissionRecord permission)
        {
            _permission = permission;
        }

        public async void Reload()
        {
            try
            {
                var query = new RegReviewQuery { StatusText = Regs.StatusTemporary };
                var page = await new RegReviewReadService().SearchAsync(query, CancellationToken.None);
                ShowRows(() => page.Items);
            }
            catch (Exception ex)
            {
                Status.Text = ex.Message;
            }
        }
    }
}
