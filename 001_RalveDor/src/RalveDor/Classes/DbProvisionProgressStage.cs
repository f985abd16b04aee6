/*
 * Stages reported while a database is provisioned, numbered in order from 0.
 */
namespace RalveDor.Classes
{
    public enum DbProvisionProgressStage
    {
        Preparing = 0,
        DatabaseCreated = 1,
        ImportStarted = 2,
        ObjectCreated = 3,
        ScriptCompleted = 4,
    }
}
