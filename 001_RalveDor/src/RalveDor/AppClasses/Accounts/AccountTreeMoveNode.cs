/*
 * Holds one account's entry in a tree-move plan: its old and new codes, depth below the moved
 * account, new level, and flags for the root's type and category. The properties can be set only
 * from within this assembly.
 */
namespace RalveDor.AppClasses.Accounts
{
    /// <summary>عقدة واحدة ضمن خطة نقل الحساب.</summary>
    public sealed class AccountTreeMoveNode
    {
        public int AccountID { get; internal set; }
        public string AccountName { get; internal set; }
        public string OldCode { get; internal set; }
        public string NewCode { get; internal set; }
        public int RelativeDepth { get; internal set; }
        public int NewAccLevel { get; internal set; }
        public bool FollowsRootType { get; internal set; }
        public bool FollowsRootCategory { get; internal set; }

        /// <summary>
        /// Formats the entry as "old ⇐ new  name", with any null part shown as empty, for example
        /// "1101 ⇐ 120105  Cash".
        /// </summary>
        public string Display =>
            (OldCode ?? string.Empty) + " ⇐ " + (NewCode ?? string.Empty) + "  " + (AccountName ?? string.Empty);
    }
}
