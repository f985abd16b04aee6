/*
 * Bundles an account statement result, its account and a reconciliation flag for shared use.
 */
using System.Windows.Forms;
using RalveDor.AppClasses.Accounts;

namespace ItemEditor
{
    internal sealed class AccountStatementState
    {
        public AccountStatementResult Result;
        public AccountStatementAccountDto Account;
        public bool AfterReconciliation;

        public int RowCount
        {
            get
            {
                // Yields zero when either the result or its row set is null.
                return Result == null || Result.Rows == null ? 0 : Result.Rows.Rows.Count;
            }
        }
    }
}
