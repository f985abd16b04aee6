using System.Collections.Generic;

namespace RalveDor.AppClasses.Contracts
{
    /// <summary>
    /// Outcome of a contracts mutation, together with the ids the operation produced.
    /// </summary>
    public sealed class ContractOperationResult
    {
        public bool Success { get; set; }
        /// <summary>User-facing message.</summary>
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Getter-only and starts empty; neither factory adds to it.
        /// </summary>
        public List<string> Warnings { get; } = new List<string>();

        /// <summary>The contract this operation acted on/created (0 when not applicable).</summary>
        public int ContractID { get; set; }
        /// <summary>The public number assigned by the operation; null when not applicable.</summary>
        public string ContractNo { get; set; }
        /// <summary>The new amendment's id, when the operation created one.</summary>
        public int AmendmentID { get; set; }
        /// <summary>The center the operation persisted, or 0 when none.</summary>
        public int CenterID { get; set; }

        /// <summary>
        /// A null message becomes an empty string. Neither factory sets CenterID, so it stays 0
        /// unless assigned.
        /// </summary>
        public static ContractOperationResult Ok(string message, int contractId = 0, string contractNo = null, int amendmentId = 0)
            => new ContractOperationResult { Success = true, Message = message ?? string.Empty, ContractID = contractId, ContractNo = contractNo, AmendmentID = amendmentId };

        /// <summary>
        /// A null message is replaced by a fixed fallback text, so a failure always carries a
        /// message.
        /// </summary>
        public static ContractOperationResult Fail(string message, int contractId = 0)
            => new ContractOperationResult { Success = false, Message = message ?? Localization2.UiStrings.JuG(), ContractID = contractId };
    }
}
