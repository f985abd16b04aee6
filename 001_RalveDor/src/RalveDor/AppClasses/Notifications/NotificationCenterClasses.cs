using System;
using System.Collections.Generic;
using System.Linq;
using RalveDor.Models;

namespace RalveDor.AppClasses.Notifications
{
    public sealed class NotificationItem
    {
        public string Key { get; set; }
        public NotificationSeverity Severity { get; set; }
        public string Category { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public int Count { get; set; }
        public string? ActionNavName { get; set; }
        public string? ActionTitle { get; set; }
        /// <summary>Orders items of the same severity; higher first.</summary>
        public int Priority { get; set; }
    }

    public sealed class NotificationSnapshot
    {
        public NotificationSnapshot()
        {
            Items = new List<NotificationItem>();
            // Local time at construction, not when items were added.
            GeneratedAt = DateTime.Now;
        }

        /// <summary>
        /// Private setter: callers add to this list rather than replace it.
        /// </summary>
        public List<NotificationItem> Items { get; private set; }
        public DateTime GeneratedAt { get; set; }
        /// <summary>
        /// Counts items whose severity is not Info. It is recomputed on every read.
        /// </summary>
        public int ActionableCount { get { return Items.FindAll(delegate (NotificationItem item) { return item.Severity != NotificationSeverity.Info; }).Count; } }
        /// <summary>Whether any item asks for action; the home card then shows the lead item.</summary>
        public bool HasActiveNotification { get { return ActionableCount > 0; } }
        public string HeaderCountText { get { return ActionableCount.ToString(); } }
        /// <summary>The most severe actionable item, first by priority, leads the home card.</summary>
        private NotificationItem Lead { get { return Items.Where(i => i.Severity != NotificationSeverity.Info).OrderByDescending(i => (int)i.Severity).ThenByDescending(i => i.Priority).FirstOrDefault(); } }
        public string CardTitle { get { return Lead?.Title ?? string.Empty; } }
        public string CardBody { get { return Lead?.Message ?? string.Empty; } }
    }

    public sealed class NotificationLoadOptions
    {
        public bool CanViewSettings { get; set; }
        public bool CanViewPendingJournals { get; set; }
        public bool CanViewInvoices { get; set; }
        public bool CanViewSales { get; set; }
        public bool CanViewInventory { get; set; }
        public bool CanRunDepreciation { get; set; }
    }
}
