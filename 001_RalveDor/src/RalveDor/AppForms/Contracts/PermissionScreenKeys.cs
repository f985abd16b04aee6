using RalveDor.AppClasses.Contracts;

namespace RalveDor.AppForms.Contracts
{
    /// <summary>
    /// Permission keys of the contract register, named by its callers: the register and amendment keys of ContractPermissionKeys.
    /// </summary>
    internal static class PermissionScreenKeys
    {
        public const string ContractAmendments = ContractPermissionKeys.Amendments;
        public const string ContractCreate = ContractPermissionKeys.Register;
        public const string Contracts = ContractPermissionKeys.Register;
    }
}
