namespace RalveDor.Classes
{
    /// <summary>Journal head types named by the project services: a daily registration is type 6, as
    /// the project completion posting writes it.</summary>
    public enum RegistrationType
    {
        DailyRegistration = 6,
    }
}
