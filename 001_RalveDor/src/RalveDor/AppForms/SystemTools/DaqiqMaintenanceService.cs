/*
 * Status and reason enums for maintenance work: why a backup was taken, health-check and
 * invoice-test results, and a maintenance operation's outcome. Each comes with a project-wide
 * Melrolia alias where one is declared.
 */
global using MelroliaBackupReason = RalveDor.AppForms.SystemTools.DaqiqBackupReason;
global using MelroliaHealthStatus = RalveDor.AppForms.SystemTools.DaqiqHealthStatus;
global using MelroliaInvoiceTestStatus = RalveDor.AppForms.SystemTools.DaqiqInvoiceTestStatus;
using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.DXErrorProvider;
using RalveDor.AppClasses.Core;
using RalveDor.AppClasses.Services;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.SystemTools;
using RalveDor.AppClasses.Backup;
using RalveDor.AppClasses.Documents;
using RalveDor.AppClasses.Notifications;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Components;
using RalveDor.AppForms.WpfNative.EntryScreens;
using RalveDor.Classes;
using MySql.Data.MySqlClient;
namespace RalveDor.AppForms.SystemTools
{
    public enum DaqiqBackupReason
    {
        Manual = 0,
        DailyAuto = 1,
        BeforeExit = 2,
        BeforeMigration = 3,
        BeforeRestore = 4,
        BeforeRepair = 5,
        TrialRestore = 6,
        PermanentRestore = 7
    }

    /// <summary>
    /// Starts at 1, so 0 names no status. DaqiqInvoiceTestStatus uses the same four names on the
    /// same numbers, so a cast between the two keeps the name.
    /// </summary>
    public enum DaqiqHealthStatus
    {
        Success = 1,
        Warning = 2,
        Danger = 3,
        Error = 4
    }

    /// <summary>
    /// This one starts at Success 0 and has no Danger, so its numbers do not line up with the other
    /// two status enums. Error is 2 here but 4 there.
    /// </summary>
    public enum DaqiqMaintenanceOperationStatus
    {
        Success = 0,
        Warning = 1,
        Error = 2
    }

    public enum DaqiqInvoiceTestStatus
    {
        Success = 1,
        Warning = 2,
        Danger = 3,
        Error = 4
    }

}
