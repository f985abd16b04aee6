/*
 * What the user chose after a failed startup: retry the database, open its access settings, or
 * exit. Retry is 0, so it is the default value.
 */
using System.Security.Cryptography;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using RalveDor.AppClasses;
using RalveDor.AppClasses.Activation;
using RalveDor.AppClasses.Audit;
using RalveDor.AppClasses.Core;
using RalveDor.AppClasses.Resilience;
using RalveDor.AppForms.Home;

namespace RalveDor.Forms.Cards
{
    public enum StartupFailureChoice
    {
        /// <summary>Retry the configured database.</summary>
        Retry = 0,
        /// <summary>Open the database access settings.</summary>
        OpenSettings = 1,
        Exit = 2
    }
}
