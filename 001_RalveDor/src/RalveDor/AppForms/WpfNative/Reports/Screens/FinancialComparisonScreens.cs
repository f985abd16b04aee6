using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Windows.Threading;
using RalveDor.AppClasses;
using RalveDor.AppClasses.Reports;
using RalveDor.AppClasses.Core;
using RalveDor.AppForms.WpfNative.Components;
namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    /// Whether a mapped account still carries a balance or turnover of its own.
    public enum DisclosureUsageState
    {
        /// <summary>
        /// Unknown is first and so the default. An unset state says nothing about usage.
        /// </summary>
        Unknown,
        Unused,
        MovementOnly,
        WithBalance,
        ManualOnly,
        // The usage service's names: a posted disclosure with a material balance, and one without.
        Used = WithBalance,
        ZeroImpact = MovementOnly,
    }

    /// <summary>Opens this screen restricted to one active project/cost center.</summary>
    public interface IProjectScopedReportHost { void ShowProject(int centerId); }
}
