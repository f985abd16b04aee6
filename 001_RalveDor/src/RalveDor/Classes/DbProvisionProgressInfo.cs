/*
 * Holds one provisioning progress report: the stage, the database and object being worked on, its
 * position in the total count, and a message.
 */
namespace RalveDor.Classes
{
    /// <summary>Provisioning progress payload.</summary>
    public sealed class DbProvisionProgressInfo
    {
        public DbProvisionProgressStage Stage { get; set; }
        public string DatabaseName { get; set; }
        public string ObjectType { get; set; }
        public string ObjectName { get; set; }
        public int CurrentIndex { get; set; }
        public int TotalCount { get; set; }
        public string Message { get; set; }
    }
}
