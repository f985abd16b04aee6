/*
 * A single-choice control drawn as joined segments: one radio button per key/caption pair, placed
 * in a wrap panel inside a rounded border and sharing groupName, so checking one unchecks the
 * others in the group. Each button keeps its key in Tag and its caption in Content, and the
 * selected key and caption are read by finding the checked button. Select changes the choice from
 * code without raising Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ItemCatalog.Views;

namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>
    /// اختيار منفرد بشكل شرائح متلاصقة.
    /// </summary>
    public sealed class ReportSegmentedChoice : Border
    {
        /// <summary>
        /// Kept in option order; SelectedKey, SelectedCaption and Select all search this list.
        /// </summary>
        private readonly List<RadioButton> _buttons = new List<RadioButton>();
        /// <summary>
        /// True only inside Select, so a choice made from code raises no Changed.
        /// </summary>
        private bool _suppress;

        public event Action Changed;

        public ReportSegmentedChoice(string groupName,
            IEnumerable<KeyValuePair<string, string>> options, string selectedKey)
        {
            MinHeight = 31;
            CornerRadius = new CornerRadius(8);
            BorderBrush = ReportBrushes.Line;
            BorderThickness = new Thickness(1);
            Background = ReportBrushes.HeaderBackground;
            Padding = new Thickness(2);
            var panel = new WrapPanel();
            var template = ReportControlFactory.CreateDropDownTemplate();
            // A null option list yields a border with no buttons, and both selection getters
            // return null.
            foreach (var option in options ?? Enumerable.Empty<KeyValuePair<string, string>>())
            {
                var radio = new RadioButton
                {
                    GroupName = groupName,
                    MinHeight = 25,
                    MinWidth = 60,
                    Margin = new Thickness(1),
                    FontSize = 11.2,
                    ToolTip = option.Value,
                    Content = option.Value,
                    Tag = option.Key,
                    Template = template,
                    Foreground = ReportBrushes.TextSoft,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    FocusVisualStyle = null,
                    IsChecked = string.Equals(option.Key, selectedKey, StringComparison.OrdinalIgnoreCase)
                };
                // Only Checked is handled, so one switch raises Changed once, not also for the
                // button that is unchecked.
                radio.Checked += (sender, args) => { if (!_suppress) Changed?.Invoke(); };
                _buttons.Add(radio);
                panel.Children.Add(radio);
            }
            // When no key matches (for example selectedKey is null), the first button is checked;
            // no handler can be subscribed yet during construction.
            if (_buttons.Count > 0 && !_buttons.Any(b => b.IsChecked == true))
                _buttons[0].IsChecked = true;
            Child = panel;
        }

        public string SelectedKey
        {
            get
            {
                var checkedButton = _buttons.FirstOrDefault(b => b.IsChecked == true);
                // Null when there are no buttons.
                return checkedButton == null ? null : (string)checkedButton.Tag;
            }
        }

        public string SelectedCaption
        {
            get
            {
                var checkedButton = _buttons.FirstOrDefault(b => b.IsChecked == true);
                return checkedButton == null
                    ? null
                    : Convert.ToString(checkedButton.Content,
                        System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Keys match without regard to case; an unknown key leaves the current choice unchanged.
        /// </summary>
        public void Select(string key)
        {
            _suppress = true;
            try
            {
                var target = _buttons.FirstOrDefault(b =>
                    string.Equals((string)b.Tag, key, StringComparison.OrdinalIgnoreCase));
                if (target != null) target.IsChecked = true;
            }
            finally { _suppress = false; }
        }
    }
}
