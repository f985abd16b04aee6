using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace RalveDor.AppForms.RegsSurface
{
    // The calling member's name and line, which the journal's log calls name for their operation fields.
    public sealed partial class TreeSheetJournalWpfSurface : UserControl
    {
        private static string GetMethodName([CallerMemberName] string memberName = "") => memberName;

        private static string GetCurrentLineNumber([CallerLineNumber] int lineNumber = 0) => lineNumber.ToString(CultureInfo.InvariantCulture);

        /// <summary>Reloads the account tree with the entry's lines (the load button and its shortcut).</summary>
        private System.Threading.Tasks.Task ReloadAsync()
        {
            ReloadAccountTree(true);
            return System.Threading.Tasks.Task.CompletedTask;
        }
    }
}
