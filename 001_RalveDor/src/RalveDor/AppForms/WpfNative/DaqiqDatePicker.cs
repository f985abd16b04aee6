/*
 * A WPF DatePicker whose text box shows dates in the shared yyyy/MM/dd pattern and accepts the
 * looser input that DaqiqFormats.TryParseDate reads. The control's Language is pinned to one
 * culture chosen once per process, and the calendar popup may get a separate language; both live
 * in static fields set in declaration order. OnApplyTemplate finds the template's text box and
 * hooks its events: a date chosen in the base control is rewritten into the shared pattern, while
 * typed text is normalized on Enter, Tab or focus loss. A _syncing flag keeps the control's own
 * text writes from being processed again.
 */
global using MelroliaDatePicker = RalveDor.AppForms.WpfNative.DaqiqDatePicker;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace RalveDor.AppForms.WpfNative
{
    // DatePicker whose typed text is read by DaqiqFormats.TryParseDate, so every separator
    // (/ - . \ ،) or none ("20260511") is rewritten to the shared yyyy/MM/dd display.
    public class DaqiqDatePicker : DatePicker
    {
        public const string DefaultPlaceholder = "سنة/شهر/يوم";
        private DatePickerTextBox _textBox;
        /// <summary>
        /// True while this class writes to the text box; the write raises TextChanged at once, and
        /// the handlers return early on it instead of reprocessing their own output.
        /// </summary>
        private bool _syncing;
        private string _placeholder = DefaultPlaceholder;

        public DaqiqDatePicker()
        {
            // The base DatePicker formats its own text in the control's Language; DateText uses
            // the same pinned culture to recognise that text.
            Language = PinnedLanguage;
            SelectedDateFormat = DatePickerFormat.Short;
            // Dates read year-first left to right even inside a right-to-left form.
            FlowDirection = FlowDirection.LeftToRight;
        }

        public string PlaceholderText
        {
            get { return _placeholder; }
            set
            {
                // Null is stored as empty so the watermark never receives null.
                _placeholder = value ?? string.Empty;
                ApplyPlaceholder();
            }
        }

        public string FormattedDate
        {
            // When no date is selected, this is the text returned by
            // Localization2.UiStrings.EmptyValueText.
            get { return DaqiqFormats.FormatDate(SelectedDate, Localization2.UiStrings.EmptyValueText()); }
        }

        // First candidate whose short date pattern is the shared format on a Gregorian calendar;
        // the last candidate is used as the fallback.
        private static CultureInfo ResolveCalendarCulture()
        {
            // he-IL is accepted only if its short date pattern equals DaqiqFormats.Date on a
            // Gregorian calendar; en-US is returned whenever it exists, matching or not.
            // InvariantCulture is reached only if both lookups throw.
            foreach (string candidate in new[] { "he-IL", "en-US" })
            {
                try
                {
                    CultureInfo culture = CultureInfo.GetCultureInfo(candidate);
                    if (string.Equals(culture.DateTimeFormat.ShortDatePattern, DaqiqFormats.Date, StringComparison.Ordinal)
                        && culture.DateTimeFormat.Calendar is GregorianCalendar)
                    {
                        return culture;
                    }
                    if (candidate == "en-US")
                    {
                        return culture;
                    }
                }
                catch (CultureNotFoundException)
                {
                }
            }
            return CultureInfo.InvariantCulture;
        }

        // Language for the calendar popup, only when its culture uses the Gregorian calendar.
        private static XmlLanguage ResolveCalendarLanguage()
        {
            try
            {
                CultureInfo calendar = CultureInfo.GetCultureInfo("ar-SA");
                // Null when ar-SA's calendar is not Gregorian or the culture is missing;
                // ApplyCalendarLanguage then leaves the popup's language unchanged.
                return calendar.DateTimeFormat.Calendar is GregorianCalendar
                    ? XmlLanguage.GetLanguage(calendar.Name)
                    : null;
            }
            catch (CultureNotFoundException)
            {
                return null;
            }
        }

        private static string DateText(DateTime date)
        {
            // Reproduces the text the base control writes for a date, so OnTextBoxTextChanged can
            // tell it apart from what the user is typing.
            return date.ToString(PinnedCulture.DateTimeFormat.ShortDatePattern, PinnedCulture);
        }

        public override void OnApplyTemplate()
        {
            // Unhooking the previous text box first keeps a re-applied template from leaving
            // handlers on the old part or subscribing twice.
            DetachTextBox();
            base.OnApplyTemplate();
            // Runs after base.OnApplyTemplate so PART_Popup can be found.
            ApplyCalendarLanguage();
            _textBox = GetTemplateChild("PART_TextBox") as DatePickerTextBox;
            if (_textBox == null)
            {
                // Without PART_TextBox the control behaves as a plain DatePicker, with no
                // normalization and no placeholder.
                return;
            }
            _textBox.PreviewKeyDown += OnTextBoxPreviewKeyDown;
            _textBox.PreviewLostKeyboardFocus += OnTextBoxPreviewLostKeyboardFocus;
            _textBox.TextChanged += OnTextBoxTextChanged;
            _textBox.Loaded += OnTextBoxLoaded;
            SyncTextFromDate();
            ApplyPlaceholder();
        }

        protected override void OnSelectedDateChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectedDateChanged(e);
            // When the date is cleared SyncTextFromDate does nothing, so only the watermark is
            // refreshed.
            SyncTextFromDate();
            if (!SelectedDate.HasValue)
            {
                ApplyPlaceholder();
            }
        }

        private void ApplyCalendarLanguage()
        {
            Popup popup = GetTemplateChild("PART_Popup") as Popup;
            System.Windows.Controls.Calendar calendar = popup != null ? popup.Child as System.Windows.Controls.Calendar : null;
            if (calendar == null)
            {
                return;
            }
            if (CalendarLanguage != null)
            {
                calendar.Language = CalendarLanguage;
            }
            // Calendar digits are shown in European form whatever the calendar language.
            NumberSubstitution.SetSubstitution(calendar, NumberSubstitutionMethod.European);
        }

        // Shows the selected date in the shared format.
        private void SyncTextFromDate()
        {
            // Does nothing for a cleared date, before the template is applied, or during another
            // write by this class. Example: 11 May 2026 becomes 2026/05/11.
            if (_textBox == null || !SelectedDate.HasValue || _syncing)
            {
                return;
            }
            string text = DaqiqFormats.FormatDate(SelectedDate.Value);
            // Skipping unchanged text avoids a needless TextChanged and caret move.
            if (string.Equals(_textBox.Text, text, StringComparison.Ordinal))
            {
                return;
            }
            _syncing = true;
            try
            {
                _textBox.Text = text;
                // The caret moves to the end only while the user is in the box.
                if (_textBox.IsKeyboardFocusWithin)
                {
                    _textBox.CaretIndex = text.Length;
                }
            }
            finally
            {
                _syncing = false;
            }
        }

        // Rewrites typed text to the shared format when it parses as a date.
        private void NormalizeTypedText()
        {
            if (_textBox == null || _syncing)
            {
                return;
            }
            string text = _textBox.Text;
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            DateTime date;
            // Text TryParseDate rejects is left untouched. Example: 11-05-2026 splits into 11, 05,
            // 2026; the four-digit last piece is the year and 5 fits a month, giving 2026/05/11;
            // 20260511 gives the same.
            if (!DaqiqFormats.TryParseDate(text, out date))
            {
                return;
            }
            string formatted = DaqiqFormats.FormatDate(date);
            if (string.Equals(text, formatted, StringComparison.Ordinal))
            {
                return;
            }
            _syncing = true;
            try
            {
                _textBox.Text = formatted;
                _textBox.CaretIndex = formatted.Length;
            }
            finally
            {
                _syncing = false;
            }
        }

        private void OnTextBoxPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handled in the preview phase, so the text is rewritten before the key's normal
            // handling.
            if (e.Key == Key.Enter || e.Key == Key.Tab)
            {
                NormalizeTypedText();
            }
        }

        private void OnTextBoxPreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            NormalizeTypedText();
        }

        private void OnTextBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_textBox == null || _syncing)
            {
                return;
            }
            string text = _textBox.Text;
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            bool focused = _textBox.IsKeyboardFocusWithin;
            // Without focus, any text that parses is rewritten, which covers text set after focus
            // has left.
            if (focused)
            {
                // While typing, only the control's own culture text for the selected date is rewritten.
                if (!SelectedDate.HasValue || !string.Equals(text, DateText(SelectedDate.Value), StringComparison.Ordinal))
                {
                    return;
                }
            }
            DateTime date;
            if (!DaqiqFormats.TryParseDate(text, out date))
            {
                return;
            }
            string formatted = DaqiqFormats.FormatDate(date);
            if (string.Equals(text, formatted, StringComparison.Ordinal))
            {
                return;
            }
            _syncing = true;
            try
            {
                _textBox.Text = formatted;
                if (focused)
                {
                    _textBox.CaretIndex = formatted.Length;
                }
            }
            finally
            {
                _syncing = false;
            }
        }

        private void OnTextBoxLoaded(object sender, RoutedEventArgs e)
        {
            // The text box's template parts are ready once it has loaded, so the watermark and
            // text are applied again in case they were not ready during OnApplyTemplate.
            ApplyPlaceholder();
            SyncTextFromDate();
        }

        private void ApplyPlaceholder()
        {
            if (_textBox == null)
            {
                return;
            }
            try
            {
                // Forcing the text box template lets PART_Watermark be looked up; an
                // InvalidOperationException leaves the existing watermark.
                _textBox.ApplyTemplate();
                ControlTemplate template = _textBox.Template;
                if (template == null)
                {
                    return;
                }
                ContentControl watermark = template.FindName("PART_Watermark", _textBox) as ContentControl;
                // Assigning only on change avoids resetting the content on every call.
                if (watermark != null && !Equals(watermark.Content, _placeholder))
                {
                    watermark.Content = _placeholder;
                }
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void DetachTextBox()
        {
            if (_textBox == null)
            {
                return;
            }
            _textBox.PreviewKeyDown -= OnTextBoxPreviewKeyDown;
            _textBox.PreviewLostKeyboardFocus -= OnTextBoxPreviewLostKeyboardFocus;
            _textBox.TextChanged -= OnTextBoxTextChanged;
            _textBox.Loaded -= OnTextBoxLoaded;
            _textBox = null;
        }

        /// <summary>
        /// Static fields initialize in declaration order, so PinnedCulture must stay above
        /// PinnedLanguage, which reads it.
        /// </summary>
        private static readonly CultureInfo PinnedCulture = ResolveCalendarCulture();

        private static readonly XmlLanguage PinnedLanguage = XmlLanguage.GetLanguage(PinnedCulture.Name);

        private static readonly XmlLanguage CalendarLanguage = ResolveCalendarLanguage();
    }
}
