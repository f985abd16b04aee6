/*
 * Database connection state and the result of probing a server, each with a Melrolia alias. Both
 * start at 0, with Unknown and NotChecked, for the not-yet-known case.
 */
global using MelroliaDatabaseConnectionState = RalveDor.Models.DaqiqDatabaseConnectionState;
global using MelroliaServerReach = RalveDor.Models.DaqiqServerReach;
namespace RalveDor.Models
{
    public enum DaqiqDatabaseConnectionState
    {
        Unknown = 0,
        Connected = 1,
        Reconnecting = 2,
        Disconnected = 3
    }

    public enum DaqiqServerReach
    {
        NotChecked = 0,
        PortOpen = 1,
        HostUpPortClosed = 2,
        HostUnreachable = 3,
        NameNotResolved = 4,
        Unresponsive = 5
    }
}
