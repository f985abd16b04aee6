namespace RalveDor
{
    /// <summary>Hidden strings named by the callers: each member returns its own name; nothing is decoded.</summary>
    public static class PermSubjects
    {
        public const string ItemsRegister = nameof(ItemsRegister);
    }
}
