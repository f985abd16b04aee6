/*
 * Mutable holder pairing one report section's DataTable with a kind number and its heading texts.
 */
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraPrinting;
using Localization2;

namespace App.Transfers.Views
{
    internal sealed class ReportSection
    {
        public int Kind;
        public DataTable Table;

        public string Headline = UiStrings.EmptyMarker();
        /// <summary>
        /// Info and SubTitle start empty, so reading them before assignment gives text rather than
        /// null.
        /// </summary>
        public string Info = string.Empty;
        public string SubTitle = string.Empty;
    }
}
