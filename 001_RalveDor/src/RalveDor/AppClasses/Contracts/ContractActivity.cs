namespace RalveDor.AppClasses.Contracts
{
    /// <summary>The activity a new contract starts with, written from its caller (ContractHeader):
    /// the code that <see cref="ContractActivityCodes.Normalize"/> gives for an unset activity.</summary>
    public static class ContractActivity
    {
        public const string DefaultCode = ContractActivityCodes.Other;
    }
}
