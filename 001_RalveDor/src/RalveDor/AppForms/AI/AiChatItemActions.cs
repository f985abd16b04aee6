namespace RalveDor.AppForms.AI
{
    /// <summary>Action keys named by their callers: each key is its own name.</summary>
    internal static class AiChatItemActions
    {
        internal const string ItemLastMovement = nameof(ItemLastMovement);
        internal const string ItemStock = nameof(ItemStock);
    }
}
