namespace RalveDor.Models
{
    /// <summary>Where a setting is kept: for the whole company, for this machine, or for the signed-in user.</summary>
    public enum AppearanceLayout
    {
        Company = 0,
        Machine = 1,
        User = 2
    }
}
