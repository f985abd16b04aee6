using System.Windows.Controls;
using RalveDor.AppClasses.Contracts;

namespace RalveDor.AppForms.Contracts
{
    // Written from SuspendContract/ResumeContract, which name these and the first commit lacks:
    // the suspension asks the service with the typed reason, then marks the linked project.
    public partial class ContractEditorWpfSurface : Grid
    {
        private sealed class SuspendAction
        {
            public ContractEditorWpfSurface Owner;
            public string reason;

            public ContractOperationResult Execute() =>
                Owner.Service.Suspend(Owner._doc.Header.ContractID, reason, GetCurrentUserId());

            public void OnCompleted(ContractOperationResult result) => Owner.SetLinkedProjectSuspended(true);
        }

        private void SetLinkedProjectSuspended(bool suspended)
        {
            if (_doc == null || _doc.Header == null) return;
            ContractOperationResult result = suspended
                ? Service.SuspendLinkedProject(_doc.Header.ContractID, GetCurrentUserId())
                : Service.ResumeLinkedProject(_doc.Header.ContractID, GetCurrentUserId());
            if (result != null && !result.Success) _toast.Show(result.Message, false);
        }
    }
}
