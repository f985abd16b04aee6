/*
 * Builds, in code, the two WPF panels that open and close a POS shift. Both use FormKit for fields
 * and buttons. They do no calculation or saving: hosts fill them through setters, read the entered
 * text back, and handle their events. OpenCashPanel exposes the opening cash and notes and raises
 * Open or Cancel. CloseShiftPanel shows the shift info and the amounts it is given. It switches
 * between one counted-cash box and one box per drawer, reports each edit through an event, and can
 * show an error next to the box at fault. Both panels raise DragRequested only when the bare panel
 * background is pressed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using RalveDor;
using RalveDor.AppForms.WpfNative;

namespace ItemEditor
{
    // The first commit lacks the two POS shift panels; these are their plainest forms: the
    // fields and buttons their dialogs read and wire, and nothing the dialogs do not call.

    /// <summary>Opening a POS shift: session info, opening cash and notes, open/cancel.</summary>
    internal sealed class OpenCashPanel : StackPanel
    {
        private readonly TextBlock _session = new TextBlock { TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _hint = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = FormKit.MutedBrush() };
        private readonly TextBlock _error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = FormKit.DangerBrush() };
        /// <summary>
        /// Assigned through the out parameters of the FormKit field builders in the constructor,
        /// which is why they can be readonly.
        /// </summary>
        private readonly TextBox _cash, _notes;
        private readonly Button _open;

        public event Action OpenRequested;
        public event Action CancelRequested;
        public event Action DragRequested;

        public OpenCashPanel(ThemePalette palette, System.Windows.Forms.IWin32Window owner)
        {
            Margin = new Thickness(16);
            FlowDirection = FlowDirection.RightToLeft;
            // The two strings given to MyStr.s are the Arabic and English forms of one label.
            Children.Add(FormKit.SectionTitle(MyStr.s("فتح وردية", "Open shift")));
            Children.Add(_session);
            Children.Add(FormKit.NumberField(MyStr.s("نقدية الافتتاح", "Opening cash"), out _cash));
            Children.Add(_error);
            Children.Add(FormKit.Field(MyStr.s("ملاحظات", "Notes"), out _notes));
            Children.Add(_hint);
            _open = FormKit.PrimaryButton(MyStr.s("فتح الوردية", "Open shift"), 130);
            _open.Click += (s, e) => OpenRequested?.Invoke();
            Button cancel = FormKit.SecondaryButton(MyStr.s("إلغاء", "Cancel"), 100);
            cancel.Click += (s, e) => CancelRequested?.Invoke();
            Children.Add(FormKit.ButtonRow(_open, cancel));
            // The OriginalSource test makes drag start only on the panel's own background. Presses
            // on text boxes, buttons or labels leave the panel alone.
            MouseLeftButtonDown += (s, e) => { if (e.OriginalSource == this) DragRequested?.Invoke(); };
        }

        /// <summary>
        /// Setting the cash text also clears any cash error shown, so refilled text starts without
        /// a stale message. Reading returns the raw text and leaves parsing to the host.
        /// </summary>
        public string OpeningCashText { get => _cash.Text; set { _cash.Text = value; _error.Text = string.Empty; } }
        public string NotesText { get => _notes.Text; set => _notes.Text = value; }
        public bool OpenEnabled { get => _open.IsEnabled; set => _open.IsEnabled = value; }

        /// <summary>
        /// Shows the user, the cash box and the opening time on three lines, in that order.
        /// </summary>
        public void SetSessionInfo(string userName, string cashBoxName, string openedAt) =>
            _session.Text = userName + Environment.NewLine + cashBoxName + Environment.NewLine + openedAt;

        public void SetHint(string text) => _hint.Text = text ?? string.Empty;

        /// <summary>Puts the cursor in the opening-cash box once the panel is laid out.</summary>
        public void QueueFocus() =>
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() => { _cash.Focus(); _cash.SelectAll(); }));

        /// <summary>
        /// Shows the message and moves focus to the cash box so the user can correct it at once. A
        /// null message clears the error line.
        /// </summary>
        public void ShowCashError(string message)
        {
            _error.Text = message ?? string.Empty;
            _cash.Focus();
        }
    }

    /// <summary>Closing a POS shift: shift info, expected amounts, the counted cash (one box or one
    /// per drawer), notes, diagnostics and the preview/print/close buttons.</summary>
    internal sealed class CloseShiftPanel : StackPanel
    {
        private readonly TextBlock _subtitle = new TextBlock { Foreground = FormKit.MutedBrush() };
        private readonly TextBlock _info = new TextBlock { TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _amounts = new TextBlock { TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = FormKit.DangerBrush() };
        private readonly TextBlock _diagnostics = new TextBlock { TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _printSettings = new TextBlock { Foreground = FormKit.MutedBrush() };
        private readonly StackPanel _drawers = new StackPanel();
        /// <summary>
        /// Holds the whole labelled field, not just its text box, so SetCountedState can collapse
        /// label and box together when drawers are counted one by one.
        /// </summary>
        private readonly FrameworkElement _countedField;
        private readonly TextBox _counted, _notes;
        private readonly Button _close, _preview, _print, _printSettingsButton, _refresh;
        /// <summary>
        /// Read only by SetExpectedAmounts. SetOpeningAmount has to be called first, or the opening
        /// line shows 0.00, the decimal default.
        /// </summary>
        private decimal _opening;

        public event Action CountedEdited;
        public event Action DrawerCountEdited;
        public event Action PreviewRequested;
        public event Action<bool> PrintRequested;
        public event Action PrintSettingsRequested;
        public event Action CloseShiftRequested;
        public event Action RefreshRequested;
        public event Action CancelRequested;
        public event Action DragRequested;

        public CloseShiftPanel(ThemePalette palette, System.Windows.Forms.IWin32Window owner)
        {
            Margin = new Thickness(16);
            FlowDirection = FlowDirection.RightToLeft;
            Children.Add(FormKit.SectionTitle(MyStr.s("إغلاق الوردية", "Close shift")));
            Children.Add(_subtitle);
            Children.Add(_info);
            Children.Add(_amounts);
            _countedField = FormKit.NumberField(MyStr.s("النقد الفعلي", "Counted cash"), out _counted);
            // Attached in the constructor, so every later change of the box text raises
            // CountedEdited, including changes made through SetCountedText, as long as the text
            // really differs.
            _counted.TextChanged += (s, e) => CountedEdited?.Invoke();
            Children.Add(_countedField);
            Children.Add(_drawers);
            Children.Add(_error);
            Children.Add(FormKit.Field(MyStr.s("ملاحظات", "Notes"), out _notes));
            Children.Add(_diagnostics);
            Children.Add(_printSettings);
            _close = Make(MyStr.s("إغلاق الوردية", "Close shift"), () => CloseShiftRequested?.Invoke());
            _preview = Make(MyStr.s("معاينة", "Preview"), () => PreviewRequested?.Invoke());
            // This button always asks for printing with false. The true form of PrintRequested is
            // never raised by this panel.
            _print = Make(MyStr.s("طباعة", "Print"), () => PrintRequested?.Invoke(false));
            _printSettingsButton = Make(MyStr.s("إعدادات الطباعة", "Print settings"), () => PrintSettingsRequested?.Invoke());
            _refresh = Make(MyStr.s("تحديث", "Refresh"), () => RefreshRequested?.Invoke());
            Button cancel = Make(MyStr.s("إلغاء", "Cancel"), () => CancelRequested?.Invoke());
            Children.Add(FormKit.ButtonRow(_close, _preview, _print, _printSettingsButton, _refresh, cancel));
            MouseLeftButtonDown += (s, e) => { if (e.OriginalSource == this) DragRequested?.Invoke(); };
        }

        /// <summary>
        /// Makes one secondary button, 110 wide, with a small right margin, and wires its Click to
        /// the given action. The callback lambdas read the event fields only when clicked, so
        /// handlers added after construction are still reached.
        /// </summary>
        private static Button Make(string text, Action click)
        {
            Button b = FormKit.SecondaryButton(text, 110);
            b.Margin = new Thickness(0, 0, 6, 0);
            b.Click += (s, e) => click();
            return b;
        }

        public string CountedText => _counted.Text;
        public string NotesText => _notes.Text;

        public void SetSubtitle(string text) => _subtitle.Text = text ?? string.Empty;
        public void SetShiftInfo(string text) => _info.Text = text ?? string.Empty;
        public void SetDiagnostics(string text) => _diagnostics.Text = text ?? string.Empty;
        public void SetPrintSettingsText(string text) => _printSettings.Text = text ?? string.Empty;
        /// <summary>
        /// Only stores the amount. Nothing is shown until SetExpectedAmounts next runs.
        /// </summary>
        public void SetOpeningAmount(decimal amount) => _opening = amount;
        public void SetCountedText(string text) => _counted.Text = text ?? string.Empty;
        public void SetRefreshEnabled(bool enabled) => _refresh.IsEnabled = enabled;

        public void SetButtonsEnabled(bool close, bool preview, bool print, bool printSettings)
        {
            _close.IsEnabled = close; _preview.IsEnabled = preview; _print.IsEnabled = print; _printSettingsButton.IsEnabled = printSettings;
        }

        public void SetCountedState(bool editable, bool multipleDrawers, bool notesEditable)
        {
            // The counted box is read-only when counting is not allowed or when drawers are
            // counted one by one. With editable true and multipleDrawers true, the box is
            // read-only and its field is collapsed. Any shown error is cleared, whatever the
            // flags.
            _counted.IsReadOnly = !editable || multipleDrawers;
            _countedField.Visibility = multipleDrawers ? Visibility.Collapsed : Visibility.Visible;
            _notes.IsReadOnly = !notesEditable;
            _error.Text = string.Empty;
        }

        public void SetExpectedAmounts(decimal? expected, decimal? cash, decimal? variance)
        {
            // A null expected amount blanks the whole block. Otherwise null cash or variance
            // prints as 0.00. All values use the invariant N2 format, so 1234.5 shows as
            // "1,234.50" in any culture. The over/short line shows the variance as given, without
            // recomputing it from the other amounts.
            _amounts.Text = expected == null ? string.Empty
                : MyStr.s("الافتتاح: ", "Opening: ") + _opening.ToString("N2", CultureInfo.InvariantCulture) + Environment.NewLine
                + MyStr.s("المتوقع: ", "Expected: ") + expected.Value.ToString("N2", CultureInfo.InvariantCulture) + Environment.NewLine
                + MyStr.s("المدفوعات النقدية: ", "Cash payments: ") + (cash ?? 0m).ToString("N2", CultureInfo.InvariantCulture) + Environment.NewLine
                + MyStr.s("الفرق: ", "Over/short: ") + (variance ?? 0m).ToString("N2", CultureInfo.InvariantCulture);
        }

        public void SetDrawerRows(List<DrawerRow> rows, bool visible, bool editable)
        {
            // Old boxes are removed first, so calling again rebuilds the list instead of adding to
            // it. Hidden or null rows leave it empty.
            _drawers.Children.Clear();
            if (!visible || rows == null) return;
            foreach (DrawerRow row in rows)
            {
                // Each closure gets its own row and box, so an edit goes to the row it belongs to.
                DrawerRow current = row;
                _drawers.Children.Add(FormKit.NumberField(row.AccountName, out TextBox box));
                // The initial text is set before TextChanged is attached, so filling the boxes
                // raises no DrawerCountEdited.
                box.Text = row.CountedText ?? string.Empty;
                // The account id in Tag is how ShowDrawerError later finds the box of an account.
                box.Tag = row.AccountID;
                box.IsReadOnly = !editable;
                // Each edit copies the box text into the captured row's CountedText, then raises
                // DrawerCountEdited.
                box.TextChanged += (s, e) => { current.CountedText = box.Text; DrawerCountEdited?.Invoke(); };
            }
        }

        /// <summary>
        /// The error text is shown even when focus is false. A null message clears it.
        /// </summary>
        public void ShowDrawerError(int accountId, string message, bool focus)
        {
            _error.Text = message ?? string.Empty;
            if (!focus) return;
            foreach (UIElement field in _drawers.Children)
            {
                TextBox box = FormKit.FindVisualChild<TextBox>(field);
                // A match needs the Tag to hold a boxed int equal to accountId. If two boxes
                // match, each gets focus in turn and the last one keeps it.
                if (box != null && box.Tag is int id && id == accountId) box.Focus();
            }
        }

        /// <summary>Focuses the first editable count box that is still empty: a drawer box, else the counted cash.</summary>
        public void FocusFirstEmptyBox()
        {
            // Drawer boxes are checked first, in row order. Read-only boxes and boxes that already
            // hold non-blank text are skipped.
            foreach (UIElement field in _drawers.Children)
            {
                TextBox box = FormKit.FindVisualChild<TextBox>(field);
                if (box != null && !box.IsReadOnly && string.IsNullOrWhiteSpace(box.Text)) { box.Focus(); return; }
            }
            // If no drawer box qualifies, the counted box gets focus whenever it is editable,
            // whether or not it is empty. When drawers are shown it is read-only, so it is
            // skipped.
            if (!_counted.IsReadOnly) _counted.Focus();
        }

        /// <summary>
        /// The error line is shared with drawer errors and is cleared by SetCountedState.
        /// </summary>
        public void ShowCountedError(string message, bool focus)
        {
            _error.Text = message ?? string.Empty;
            if (focus) _counted.Focus();
        }
    }
}
