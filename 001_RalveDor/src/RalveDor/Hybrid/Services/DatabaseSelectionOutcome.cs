/*
 * Result of choosing a database: applied, cancelled by the user, or unavailable. Selected equals
 * Applied (0), so a test for Applied also matches Selected, and ToString may give either name.
 */
using System.Windows.Forms;
using DevExpress.XtraGrid.Columns;
using RalveDor.AppClasses;
using RalveDor.AppClasses.Backup;
using RalveDor.AppClasses.Core;
using RalveDor.AppClasses.Notifications;
using RalveDor.AppClasses.Resilience;
using RalveDor.AppClasses.Sync;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Components;
using RalveDor.Classes;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;

namespace RalveDor.Hybrid.Services
{
    public enum DatabaseSelectionOutcome
    {
        Applied = 0,
        CancelledByUser = 1,
        Unavailable = 2,
        Selected = Applied
    }
}
