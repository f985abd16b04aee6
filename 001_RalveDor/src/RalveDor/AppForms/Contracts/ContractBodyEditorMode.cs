using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace RalveDor.AppForms.Contracts
{
    /// One editor serves three places:  a contract body, a template body, and a clause.
    public enum ContractBodyEditorMode
    {
        /// <summary>
        /// Contract is zero, so an unset editor mode reads as Contract.
        /// </summary>
        Contract = 0,
        Template = 1,
        Clause = 2
    }
}
