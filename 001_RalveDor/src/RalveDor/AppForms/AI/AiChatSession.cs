/*
 * Per-conversation chat state: the last user text, the current account, item and online-location
 * context, and a pending choice awaiting the user's answer. ClearPending drops only the pending
 * choice and keeps the context; ResetAll clears every context field and then calls ClearPending.
 */
using System.Collections.Generic;

namespace RalveDor.AppForms.AI
{
    public sealed class AiChatSession
    {
        public string LastUserText { get; set; }
        public int? CurrentAccountId { get; set; }
        public string CurrentAccountName { get; set; }
        public int? CurrentItemUnitId { get; set; }
        public string CurrentItemName { get; set; }
        public string CurrentOnlineLocationQuery { get; set; }
        public string CurrentOnlineLocationDisplay { get; set; }
        public PendingChoiceKind PendingChoiceKind { get; set; }
        public string PendingAction { get; set; }
        public List<ChoiceOption> PendingChoices { get; set; }

        /// <summary>
        /// An id that is null, zero or negative counts as no account context.
        /// </summary>
        public bool HasAccountContext
        {
            get { return CurrentAccountId.HasValue && CurrentAccountId.Value > 0; }
        }

        /// <summary>
        /// Same rule as HasAccountContext, applied to the item unit id.
        /// </summary>
        public bool HasItemContext
        {
            get { return CurrentItemUnitId.HasValue && CurrentItemUnitId.Value > 0; }
        }

        /// <summary>
        /// PendingChoices becomes null, not an empty list, so readers must check for null.
        /// </summary>
        public void ClearPending()
        {
            PendingChoiceKind = PendingChoiceKind.None;
            PendingAction = null;
            PendingChoices = null;
        }

        public void ResetAll()
        {
            LastUserText = null;
            CurrentAccountId = null;
            CurrentAccountName = null;
            CurrentItemUnitId = null;
            CurrentItemName = null;
            CurrentOnlineLocationQuery = null;
            CurrentOnlineLocationDisplay = null;
            ClearPending();
        }
    }
}
