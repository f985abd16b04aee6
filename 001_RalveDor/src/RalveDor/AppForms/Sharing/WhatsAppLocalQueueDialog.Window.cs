/*
 * Shows a modal WinForms list of prepared WhatsApp messages and lets the user work through them in
 * order. _index points at the current entry. Open hands the entry to WhatsAppShareService and
 * counts it as opened, or as skipped when the share throws. Skip counts it as skipped, and both
 * actions then advance through MoveNext, which closes the dialog after the last entry. Closing
 * sets the cancelled flag from whether entries were left, and Run returns the collected counts
 * once the dialog is closed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RalveDor.AppClasses.Sharing;

namespace RalveDor.AppForms.Sharing
{
    /// <summary>
    /// Works through a local WhatsApp queue one chat at a time: Open opens the current entry's
    /// chat with its message prefilled (and its attachment when it has one) and moves on, Skip
    /// moves on without opening, closing early marks the run cancelled.
    /// </summary>
    public sealed class WhatsAppLocalQueueDialog : Form
    {
        /// <summary>
        /// Read only by index. A null queue from the caller becomes an empty list, so Count and the
        /// list loop never see null.
        /// </summary>
        private readonly IList<WhatsAppLocalQueueItem> _queue;
        /// <summary>
        /// Counts and opened account ids collected during the run. Run hands this object back after
        /// the form is disposed.
        /// </summary>
        private readonly WhatsAppLocalQueueResult _result = new WhatsAppLocalQueueResult();
        private readonly ListBox _list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        private readonly Label _status = new Label { Dock = DockStyle.Top, Height = 28, TextAlign = ContentAlignment.MiddleCenter };
        private readonly Button _open = new Button { Text = WhatsAppLocalQueueTexts.OpenNext(), Width = 110 };
        private readonly Button _skip = new Button { Text = WhatsAppLocalQueueTexts.Skip(), Width = 90 };
        private readonly Button _close = new Button { Text = WhatsAppLocalQueueTexts.Close(), Width = 90 };
        /// <summary>
        /// Position of the current entry. It only grows, and it equals the queue count once every
        /// entry has been opened or skipped.
        /// </summary>
        private int _index;

        private WhatsAppLocalQueueDialog(IList<WhatsAppLocalQueueItem> queue, string title)
        {
            _queue = queue ?? new List<WhatsAppLocalQueueItem>();
            Text = title ?? string.Empty;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(520, 420);
            MinimizeBox = false;
            MaximizeBox = false;

            // One list line per entry, in queue order, so the list index matches the queue index
            // and ShowCurrent can select by _index.
            foreach (WhatsAppLocalQueueItem item in _queue)
                _list.Items.Add(item.DisplayName + "  " + item.Phone);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.LeftToRight };
            buttons.Controls.AddRange(new Control[] { _open, _skip, _close });
            Controls.Add(_list);
            Controls.Add(_status);
            Controls.Add(buttons);

            _open.Click += (s, e) => OpenCurrent();
            // A skip only counts and advances; nothing is opened.
            _skip.Click += (s, e) => { _result.SkippedCount++; MoveNext(); };
            _close.Click += (s, e) => Close();
            // Any close with entries left counts as cancelled, whether from the Close button or
            // the window frame. After MoveNext passes the last of 3 entries, _index is 3 and 3 < 3
            // is false, so the run is not cancelled. An empty queue is never marked cancelled
            // either.
            FormClosing += (s, e) => _result.WasCancelled = _index < _queue.Count;
            ShowCurrent();
        }

        /// <summary>
        /// Blocks until the dialog closes, then returns the result object. The using block disposes
        /// the form.
        /// </summary>
        public static WhatsAppLocalQueueResult Run(IList<WhatsAppLocalQueueItem> queue, string title)
        {
            using (var dialog = new WhatsAppLocalQueueDialog(queue, title))
            {
                dialog.ShowDialog();
                return dialog._result;
            }
        }

        private void OpenCurrent()
        {
            // Indexing is in range because Open is disabled once _index reaches the count.
            WhatsAppLocalQueueItem item = _queue[_index];
            try
            {
                var share = new WhatsAppShareService();
                // An entry with a non-blank attachment path opens the share with the file;
                // otherwise only the text is prefilled.
                if (!string.IsNullOrWhiteSpace(item.AttachmentPath))
                    share.OpenPreparedShare(item.Phone, item.Message, item.AttachmentPath);
                else
                    share.OpenPreparedText(item.Phone, item.Message);
                _result.OpenedCount++;
                // Only positive account ids are recorded. An entry without one still counts as
                // opened but adds no id.
                if (item.AccountId > 0)
                    _result.OpenedAccountIds.Add(item.AccountId);
            }
            catch (Exception ex)
            {
                // A chat that cannot be opened counts as skipped and the queue goes on.
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _result.SkippedCount++;
            }
            // Reached after both success and failure, so one chat that fails never stops the
            // queue.
            MoveNext();
        }

        private void MoveNext()
        {
            _index++;
            // Past the last entry the dialog closes instead of showing a next one.
            if (_index >= _queue.Count)
            {
                Close();
                return;
            }
            ShowCurrent();
        }

        private void ShowCurrent()
        {
            // With no entry left, both action buttons are disabled and only Close stays usable.
            bool any = _index < _queue.Count;
            _open.Enabled = any;
            _skip.Enabled = any;
            if (any) _list.SelectedIndex = _index;
            // Shows a one-based position; for example, the third of five entries shows "3 / 5".
            _status.Text = (_index + 1).ToString() + " / " + _queue.Count.ToString();
        }
    }

    /// <summary>Texts the queue dialog names whose values were not shipped: each returns its own name.</summary>
    public static class WhatsAppLocalQueueTexts
    {
        public static string OpenNext() => nameof(OpenNext);
        public static string Skip() => nameof(Skip);
        public static string Close() => nameof(Close);
    }
}
