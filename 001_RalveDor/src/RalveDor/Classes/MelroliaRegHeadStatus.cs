namespace RalveDor.Classes
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class MelroliaRegHeadStatus
    {
        public const string Approved = nameof(Approved);
        public const string Modified = nameof(Modified);
        public const string Permanent = nameof(Permanent);
        public const string PostponedPosted = nameof(PostponedPosted);
        public const string Temporary = nameof(Temporary);
    }
}
