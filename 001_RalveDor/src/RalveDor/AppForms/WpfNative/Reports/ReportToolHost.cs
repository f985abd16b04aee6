using System;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using RalveDor.AppClasses;
using RalveDor.AppClasses.Accounts;
using RalveDor.AppClasses.Reports;
using RalveDor.AppClasses.Sync;
using RalveDor.AppForms.WpfNative.Components;
using RalveDor.Classes;

namespace RalveDor.AppForms.WpfNative.Reports
{
    // DRILL-DOWN RESULT
    /// <summary>Result of a drill-down. Stable, so the caller can branch on it.</summary>
    public enum DrillOutcomeStatus
    {
        Opened,       // a form is on screen
        Activated,    // an existing form of the same identity was brought forward
        Denied,       // the user tried and lacks the screen permission
        NotSupported, // the target carries no identity this screen can open
        Failed        // the open itself threw
    }

    /// <summary>
    /// Drill-down for one TargetType: a permission check, opening a new form, or reloading one
    /// already open.
    /// </summary>
    public interface IDrillDownHandler
    {
        Type TargetType { get; }
        /// <summary>
        /// On false, reason carries the text to explain the refusal.
        /// </summary>
        bool IsAllowed(DrillTarget target, out string reason);
        Form Open(DrillTarget target, IWin32Window owner, IDrillTabHost host);
        bool TryReload(Form existing, DrillTarget target);
    }

    /// <summary>
    /// Lets a handler show a new form or bring an existing one forward without knowing the host.
    /// </summary>
    public interface IDrillTabHost
    {
        void Show(Form form, string title, IWin32Window owner);
        void Activate(Form form);
    }
}
