/*
 * Global aliases and enums for system tools: business type, database version state, mode class and
 * verdict, sector access, live reset scope and chart compliance severity. The global using lines
 * make each Melrolia name an alias for its Daqiq type across the whole project, so the two names
 * are one type.
 */
global using MelroliaBusinessType = RalveDor.AppClasses.SystemTools.DaqiqBusinessType;
global using MelroliaDatabaseVersionState = RalveDor.AppClasses.SystemTools.DaqiqDatabaseVersionState;
using System.Security.Cryptography;
using System.Windows.Forms;
using RalveDor.AppClasses.Audit;
using RalveDor.AppClasses.Backup;
using RalveDor.AppClasses.Notifications;
using RalveDor.AppClasses.Core;
using RalveDor.AppClasses.Sharing;
using RalveDor.AppForms.WpfNative.Reports;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
namespace RalveDor.AppClasses.SystemTools
{
    /// <summary>
    /// Severity numbers run Info 0, Warning 1, Danger 2.
    /// </summary>
    public enum ChartComplianceSeverity { Info = 0, Warning = 1, Danger = 2 }

    /// <summary>
    /// Values run 0 to 10, with General at 0 as the default. A stored number outside that range
    /// still casts without error, giving an unnamed value.
    /// </summary>
    public enum DaqiqBusinessType
    {
        General = 0,
        Retail = 1,
        Restaurant = 2,
        Pharmacy = 3,
        Manufacturing = 4,
        Contracting = 5,
        Comprehensive = 6,
        AccountingOffice = 7,
        Tiles = 8,
        ReadyMixConcrete = 9,
        /// <summary>Electronics sellers, named by the warranty policy (warranty on by default).</summary>
        Electronics = 10
    }

    public enum DaqiqDatabaseVersionState
    {
        Unknown = 0,
        Current = 1,
        DatabaseOlder = 2,
        DatabaseNewer = 3,
        /// <summary>SystemHealthCheckService's name for the state Evaluate reports as Unknown (no stamp read, or none comparable).</summary>
        NotInitialized = Unknown
    }

    public enum DaqiqModeClass
    {
        Free = 0,
        Additive = 1,
        GuidedConversion = 2,
        LockedAfterPosting = 3
    }

    public enum DaqiqModeVerdictKind
    {
        Allowed = 0,
        Refused = 1,
        RequiresGuidedConversion = 2
    }

    public enum DaqiqSectorAccess
    {
        Normal = 0,
        Archive = 1,
        Blocked = 2
    }

    public enum LiveDbResetScope
    {
        TransactionsOnly = 1,
        TransactionsAndNonSystemAccounts = 2,
        FactoryResetKeepCompanyAndSystem = 3
    }
}
