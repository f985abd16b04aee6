using System;
using System.Data;
using RalveDor.AppClasses.Sharing;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.Replenishment
{
    /// <summary>
    /// Counts urgent items and late deliveries in the planning runs and composes
    /// an alert text, optionally shared over WhatsApp.
    /// </summary>
    public class ReplenishmentAlertService
    {
        private readonly DatabaseAccess _db = new DatabaseAccess();

        /// <summary>
        /// Snapshot of what is worth telling the user about right now. The text is
        /// composed once here so the same string can also be used for the
        /// WhatsApp share.
        /// </summary>
        public sealed class AlertSummary
        {
            public int UrgentCount;
            public int LateShipments;
            public string Text = string.Empty;
            public string WhatsAppOutcome = string.Empty;
            public bool WhatsAppSent;

            /// <summary>
            /// Drives both the text and whether a WhatsApp send is attempted.
            /// </summary>
            public bool HasAnything => UrgentCount > 0 || LateShipments > 0;
        }

        /// <summary>
        /// Reads both counters in one query and composes the alert text.
        /// </summary>
        public AlertSummary Build()
        {
            var s = new AlertSummary();
            var dt = new DataTable();
            // Both counters come from one row of SQL assembled from localized fragments with
            // literals spliced between them, so keep the fragment order.
            _db.GetData(
                Localization2.UiStrings.AlertCountsSqlHead() + 2.ToString() +
                Localization2.UiStrings.AlertCountsSqlMiddle() + 1.ToString() +
                Localization2.UiStrings.AlertCountsSqlTail(),
                null, dt);
            // With no row, or with NULL counters, both stay 0, and the text becomes "No new
            // alerts".
            if (dt.Rows.Count > 0)
            {
                s.UrgentCount = dt.Rows[0]["UrgentCount"] == DBNull.Value ? 0 : Convert.ToInt32(dt.Rows[0]["UrgentCount"]);
                s.LateShipments = dt.Rows[0]["LateShipments"] == DBNull.Value ? 0 : Convert.ToInt32(dt.Rows[0]["LateShipments"]);
            }
            s.Text = BuildText(s);
            return s;
        }

        /// <summary>
        /// Composes the human-readable alert line. Returns <c>"No new alerts"</c>
        /// when both counters are zero.
        /// </summary>
        private static string BuildText(AlertSummary s)
        {
            if (!s.HasAnything) return "No new alerts";
            var sb = new System.Text.StringBuilder();
            sb.Append("⚠️ Action required:");
            if (s.UrgentCount > 0)
            {
                sb.Append(Environment.NewLine);
                sb.Append("  • ");
                sb.Append(s.UrgentCount);
                sb.Append(s.UrgentCount == 1 ? " A-class X-consumption item " : " A-class X-consumption items ");
                sb.Append("is running out — order now");
            }
            if (s.LateShipments > 0)
            {
                sb.Append(Environment.NewLine);
                sb.Append("  • ");
                sb.Append(s.LateShipments);
                sb.Append(s.LateShipments == 1 ? " late delivery " : " late deliveries ");
                sb.Append("has missed its ETA — chase the supplier");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Settings switches: in-app alerts default on, WhatsApp alerts default off.
        /// </summary>
        public static bool InAppEnabled()   => MelroliaSettingsService.GetBool("PlanningAlertsEnabled", true);
        public static bool WhatsAppEnabled() => MelroliaSettingsService.GetBool("PlanningWhatsAppEnabled", false);

        /// <summary>
        /// Best-effort WhatsApp push of the alert text through
        /// <see cref="WhatsAppShareService"/>; the outcome is stored on the summary.
        /// </summary>
        public void SendWhatsApp(AlertSummary summary)
        {
            // The checks run in this order so the outcome names the first reason nothing was sent:
            // disabled, then nothing to report, then no recipient.
            if (summary == null) return;
            if (!WhatsAppEnabled()) { summary.WhatsAppOutcome = "Disabled in Settings."; return; }
            if (!summary.HasAnything) { summary.WhatsAppOutcome = "Nothing to send."; return; }
            var recipient = MelroliaSettingsService.GetString("PlanningWhatsAppRecipient", string.Empty);
            if (string.IsNullOrWhiteSpace(recipient))
            {
                summary.WhatsAppOutcome = "No recipient — set 'PlanningWhatsAppRecipient' in Settings.";
                return;
            }
            var outcome = new WhatsAppShareService().ShareText(recipient.Trim(), summary.Text, true, null, null);
            // Marked sent only when the share service reports an automatic send. A null outcome
            // leaves an empty message.
            summary.WhatsAppSent = outcome != null && outcome.SentAutomatically;
            summary.WhatsAppOutcome = outcome == null ? string.Empty : outcome.UserMessage;
        }
    }
}
