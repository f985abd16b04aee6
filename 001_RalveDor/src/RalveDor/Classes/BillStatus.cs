namespace RalveDor.Classes
{
    /// <summary>Journal head statuses named by the project services: approved is "1", as the project
    /// completion posting writes it.</summary>
    public enum BillStatus
    {
        Approved = 1,
    }
}
