/*
 * What the startup setup gate reports: not needed, completed, secured and deferred, or exit
 * requested. NotNeeded is 0, the default.
 */
using System.Windows.Forms;
using RalveDor.AppClasses;
using RalveDor.AppClasses.Core;
using RalveDor.AppClasses.Resilience;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.Settings;
using MySql.Data.MySqlClient;

namespace RalveDor.AppForms.SystemTools
{
    public enum SetupGateOutcome
    {
        NotNeeded = 0,
        Completed = 1,
        SecuredAndDeferred = 2,
        ExitRequested = 3
    }
}
