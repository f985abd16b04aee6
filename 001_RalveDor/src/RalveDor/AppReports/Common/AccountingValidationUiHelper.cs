/*
 * Turns status text stored in a DataTable's ExtendedProperties into the text, colour and tooltip
 * of a DevExpress LabelControl. ApplyStatus, BuildInlineStatus and GetMessages all read through
 * GetExtendedProperty. DisplayStatus and StatusColor test the status against the same four values
 * in the same order, so the text and colour chosen always correspond.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;

namespace RalveDor.AppReports.Common
{
    public static class AccountingValidationUiHelper
    {
        /// <summary>
        /// Does nothing for a null label. A null table still restyles the label, because every
        /// lookup then yields EmptyValueText.
        /// </summary>
        public static void ApplyStatus(LabelControl label, DataTable data, string baseText)
        {
            if (label == null)
                return;
            string status = GetExtendedProperty(data, Localization2.UiStrings.CTZ());
            string messages = GetExtendedProperty(data, Localization2.UiStrings.CtA());
            string diagnostics = GetExtendedProperty(data, Localization2.UiStrings.DGy());
            string display = DisplayStatus(status);
            // The separator and status text are appended only when DisplayStatus returns non-blank
            // text; otherwise the label shows baseText alone.
            label.Text = string.IsNullOrWhiteSpace(display) ? baseText : baseText + Localization2.UiStrings.LB() + display;
            // Each diagnostics value is prefixed by Dse(). It goes on a new line after any
            // messages, or stands alone when there are no messages.
            if (!string.IsNullOrWhiteSpace(diagnostics))
                messages = string.IsNullOrWhiteSpace(messages) ? Localization2.UiStrings.Dse() + diagnostics : messages + Environment.NewLine + Localization2.UiStrings.Dse() + diagnostics;
            label.ToolTip = messages;
            label.Appearance.ForeColor = StatusColor(status);
            label.Appearance.FontStyleDelta = FontStyle.Bold;
            // The Use flags make the appearance apply the colour and bold delta set above.
            label.Appearance.Options.UseForeColor = true;
            label.Appearance.Options.UseFont = true;
        }

        public static string BuildInlineStatus(DataTable data)
        {
            string status = GetExtendedProperty(data, Localization2.UiStrings.CTZ());
            return DisplayStatus(status);
        }

        public static string GetMessages(DataTable data)
        {
            return GetExtendedProperty(data, Localization2.UiStrings.CtA());
        }

        /// <summary>
        /// Compares case-insensitively with ordinal rules against four values, each mapped to its
        /// own display text. Any other status maps to EmptyValueText.
        /// </summary>
        private static string DisplayStatus(string status)
        {
            if (string.Equals(status, Localization2.UiStrings.CTz(), StringComparison.OrdinalIgnoreCase))
                return Localization2.UiStrings.DsF();
            if (string.Equals(status, Localization2.UiStrings.CTu(), StringComparison.OrdinalIgnoreCase))
                return Localization2.UiStrings.Dsf();
            if (string.Equals(status, Localization2.UiStrings.CrH(), StringComparison.OrdinalIgnoreCase))
                return Localization2.UiStrings.DsG();
            if (string.Equals(status, Localization2.UiStrings.Dsg(), StringComparison.OrdinalIgnoreCase))
                return Localization2.UiStrings.DsH();
            return Localization2.UiStrings.EmptyValueText();
        }

        /// <summary>
        /// Must test the same values in the same order as DisplayStatus so that text and colour
        /// stay paired. An unmatched status gets black.
        /// </summary>
        private static Color StatusColor(string status)
        {
            if (string.Equals(status, Localization2.UiStrings.CTz(), StringComparison.OrdinalIgnoreCase))
                return Color.FromArgb(192, 57, 43);
            if (string.Equals(status, Localization2.UiStrings.CTu(), StringComparison.OrdinalIgnoreCase))
                return Color.FromArgb(190, 120, 20);
            if (string.Equals(status, Localization2.UiStrings.CrH(), StringComparison.OrdinalIgnoreCase))
                return Color.FromArgb(41, 128, 185);
            if (string.Equals(status, Localization2.UiStrings.Dsg(), StringComparison.OrdinalIgnoreCase))
                return Color.FromArgb(35, 130, 80);
            return Color.Black;
        }

        /// <summary>
        /// Returns EmptyValueText for a null table, a missing key, or a null or DBNull value. Any
        /// other value is converted with Convert.ToString.
        /// </summary>
        private static string GetExtendedProperty(DataTable data, string key)
        {
            if (data == null || !data.ExtendedProperties.ContainsKey(key))
                return Localization2.UiStrings.EmptyValueText();
            object value = data.ExtendedProperties[key];
            if (value == null || value == DBNull.Value)
                return Localization2.UiStrings.EmptyValueText();
            return Convert.ToString(value) ?? Localization2.UiStrings.EmptyValueText();
        }
    }
}
