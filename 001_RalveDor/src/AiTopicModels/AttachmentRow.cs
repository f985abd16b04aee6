/*
 * Wraps one document attachment as a list row whose display texts (name, category, source,
 * extension, size, creation time and status) are read live from the attachment on each access. A
 * local status override lets the row show as missing without touching the attachment's own status.
 * Change notifications are raised only for the status-derived properties. A case-insensitive
 * search runs over the same display texts.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace AiTopicModels
{
    internal sealed class AttachmentRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Null until MarkAsMissing runs; while set, it takes precedence over the attachment's
        /// stored status in StatusKey.
        /// </summary>
        private string _statusOverride;

        public AttachmentRow(RalveDor.Models.DocumentAttachment attachment)
        {
            Attachment = attachment ?? throw new ArgumentNullException("attachment");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public RalveDor.Models.DocumentAttachment Attachment { get; private set; }
        public int AttachmentID { get { return Attachment.AttachmentID; } }
        public string Name { get { return UiKit.GetAttachmentName(Attachment); } }
        public string Category { get { return Attachment.FileCategory ?? string.Empty; } }
        public string Source { get { return UiKit.GetSourceLabel(Attachment.SourceType); } }
        public string Extension { get { return (Attachment.FileExt ?? string.Empty).Trim(); } }
        public long SizeBytes { get { return Attachment.FileSizeBytes; } }
        public string SizeText { get { return UiKit.FormatByteSize(Attachment.FileSizeBytes); } }
        public DateTime CreatedAt { get { return Attachment.CreatedAt; } }
        public string CreatedText { get { return RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDateTime(Attachment.CreatedAt); } }
        /// <summary>
        /// Override first, then stored status, then empty, so Status and IsMissing never see null.
        /// </summary>
        public string StatusKey { get { return _statusOverride ?? Attachment.AttachmentStatus ?? string.Empty; } }
        public string Status { get { return UiKit.GetStatusLabel(StatusKey); } }
        public bool IsMissing { get { return string.Equals(StatusKey, "Missing", StringComparison.OrdinalIgnoreCase); } }

        public void MarkAsMissing()
        {
            // Returning early keeps repeat calls from raising duplicate change events.
            if (IsMissing) return;
            _statusOverride = "Missing";
            if (PropertyChanged != null)
            {
                // Only the three status-derived properties depend on the override, so those are
                // the only names announced.
                PropertyChanged(this, new PropertyChangedEventArgs("StatusKey"));
                PropertyChanged(this, new PropertyChangedEventArgs("Status"));
                PropertyChanged(this, new PropertyChangedEventArgs("IsMissing"));
            }
        }

        public bool MatchesSearch(string query)
        {
            // A null or blank query matches every row, so clearing the search shows the full list.
            if (string.IsNullOrWhiteSpace(query)) return true;
            string q = query.Trim();
            // The query is trimmed but the texts are not, so " pdf " becomes "pdf" and matches an
            // Extension of "PDF".
            return Contains(Name, q) || Contains(Category, q) || Contains(Source, q)
                || Contains(Extension, q) || Contains(Status, q) || Contains(CreatedText, q);
        }

        private static bool Contains(string text, string q)
        {
            // Empty or null texts never match; otherwise the match is a current-culture,
            // case-insensitive substring test.
            return !string.IsNullOrEmpty(text) && text.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }
    }
}
