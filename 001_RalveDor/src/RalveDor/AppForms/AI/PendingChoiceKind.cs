namespace RalveDor.AppForms.AI
{
    public enum PendingChoiceKind
    {
        /// <summary>
        /// None is zero, so an unset choice kind reads as no pending choice.
        /// </summary>
        None = 0,
        Account = 1,
        Item = 2
    }
}
