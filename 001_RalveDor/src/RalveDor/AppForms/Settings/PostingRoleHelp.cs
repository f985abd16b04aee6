/*
 * Plain data holder with five settable string properties and no validation; each is null until
 * assigned.
 */
namespace RalveDor.AppForms.Settings
{
    public sealed class PostingRoleHelp
    {
        public string RuleKey { get; set; }

        public string Group { get; set; }

        public string Question { get; set; }

        public string Meaning { get; set; }

        public string Example { get; set; }
    }
}
