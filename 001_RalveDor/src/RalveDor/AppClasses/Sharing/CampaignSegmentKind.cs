/*
 * Customer segments a sharing campaign can target, numbered 1 to 4. Nothing is numbered 0, so a
 * default-initialised value matches none of them and names no segment.
 */
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.DXErrorProvider;
using DevExpress.XtraGrid.Columns;
using RalveDor.AppClasses.Backup;
using RalveDor.AppClasses.Home;
using RalveDor.AppClasses.Notifications;
using RalveDor.AppClasses.Services;
using RalveDor.AppClasses.Sharing;
using RalveDor.AppClasses.Sync;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Components;
using RalveDor.Classes;
using MySql.Data.MySqlClient;
namespace RalveDor.AppClasses.Sharing
{
    public enum CampaignSegmentKind
    {
        AllCustomersWithPhone = 1,
        DormantCustomers = 2,
        CustomerParentGroup = 3,
        TopActiveCustomers = 4
    }
}
