/*
 * Shows a guide browser whose content all comes from delegates passed to the constructor. The
 * constructor only stores them; InitializeSurface must run before any other call, because it
 * builds the layout, loads the categories, wires the events and loads the first topic list. A
 * change of category or search text refetches topics through _topics(category, search). Selecting
 * a topic rebuilds the detail pane from _sections(key) and shows the open button only if
 * _canOpen(key) returns true. Before initialization, TrySelectTopic returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Settings
{
    /// <summary>
    /// The guide surface of FrmAppGuide and FrmReportGuide: categories, a search box, the topics
    /// the form's query returns and the sections of the chosen topic, with a button that opens
    /// the topic's screen when the form allows it. All content comes from the form's delegates.
    /// </summary>
    public class GuideWpfSurface : UserControl
    {
        /// <summary>
        /// Key is what _sections, _canOpen and _open receive. ToString returns Title, so the list
        /// shows titles.
        /// </summary>
        public sealed class GuideTopic
        {
            public string Key { get; set; }
            public string Title { get; set; }
            public string Category { get; set; }
            public override string ToString() => Title;
        }

        public sealed class GuideSection
        {
            public string Header { get; set; }
            public string Body { get; set; }
        }

        private readonly string _title;
        private readonly string _subtitle;
        /// <summary>
        /// Each delegate may be null. Its call site then falls back to an empty list, or skips the
        /// call.
        /// </summary>
        private readonly Func<IReadOnlyList<string>> _categories;
        private readonly Func<string, string, IReadOnlyList<GuideTopic>> _topics;
        private readonly Func<string, IReadOnlyList<GuideSection>> _sections;
        private readonly Func<string, bool> _canOpen;
        private readonly Action<string> _open;
        private readonly string _searchPlaceholder;
        private readonly bool _primaryGuide;
        private ComboBox _cboCategory;
        private TextBox _txtSearch;
        private ListBox _lstTopics;
        private StackPanel _sectionsPanel;
        private Button _btnOpen;

        public GuideWpfSurface(string title, string subtitle,
            Func<IReadOnlyList<string>> categories,
            Func<string, string, IReadOnlyList<GuideTopic>> topics,
            Func<string, IReadOnlyList<GuideSection>> sections,
            Func<string, bool> canOpen,
            Action<string> open,
            string searchPlaceholder,
            bool primaryGuide)
        {
            _title = title;
            _subtitle = subtitle;
            _categories = categories;
            _topics = topics;
            _sections = sections;
            _canOpen = canOpen;
            _open = open;
            _searchPlaceholder = searchPlaceholder;
            _primaryGuide = primaryGuide;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();
        }

        public void InitializeSurface()
        {
            var root = new DockPanel { Margin = new Thickness(12) };
            var top = new StackPanel();
            top.Children.Add(FormKit.SectionTitle(_title));
            top.Children.Add(FormKit.HelperText(_subtitle));
            top.Children.Add(FormKit.FormRow(
                FormKit.ComboField(string.Empty, out _cboCategory),
                FormKit.Field(_searchPlaceholder, out _txtSearch)));
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);

            _lstTopics = new ListBox { Width = 320 };
            DockPanel.SetDock(_lstTopics, Dock.Right);
            root.Children.Add(_lstTopics);

            var detail = new DockPanel { Margin = new Thickness(12, 0, 12, 0) };
            _btnOpen = FormKit.PrimaryButton("فتح الشاشة");
            _btnOpen.Visibility = Visibility.Collapsed;
            // Opens the key of the topic selected when the button is clicked. Nothing happens if
            // no topic is selected.
            _btnOpen.Click += (s, e) => { if (_lstTopics.SelectedItem is GuideTopic t) _open?.Invoke(t.Key); };
            DockPanel.SetDock(_btnOpen, Dock.Bottom);
            detail.Children.Add(_btnOpen);
            _sectionsPanel = new StackPanel();
            detail.Children.Add(new ScrollViewer { Content = _sectionsPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            root.Children.Add(detail);
            Content = root;

            // The leading empty entry stands for "all categories". Picking it passes "" to
            // _topics, while before any pick SelectedItem is null, so the delegate sees both null
            // and "" as no category.
            var cats = new List<string> { string.Empty };
            cats.AddRange(_categories?.Invoke() ?? new List<string>());
            _cboCategory.ItemsSource = cats;
            _cboCategory.SelectionChanged += (s, e) => ReloadTopics();
            _txtSearch.TextChanged += (s, e) => ReloadTopics();
            _lstTopics.SelectionChanged += (s, e) => ShowTopic(_lstTopics.SelectedItem as GuideTopic);
            // The first load runs after the events are wired. The category is still null here and
            // the search text is empty.
            ReloadTopics();
        }

        /// <summary>Selects the topic with this key when it is listed; false when it is not.</summary>
        public bool TrySelectTopic(string key)
        {
            if (_lstTopics == null || string.IsNullOrEmpty(key)) return false;
            // Searches only the topics now listed, so a key hidden by the current category or
            // search returns false. Matching ignores case.
            var topic = _lstTopics.Items.OfType<GuideTopic>().FirstOrDefault(t => string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase));
            if (topic == null) return false;
            _lstTopics.SelectedItem = topic;
            _lstTopics.ScrollIntoView(topic);
            return true;
        }

        private void ReloadTopics()
        {
            // Replacing ItemsSource drops the old selection. ShowTopic then receives null and
            // clears the detail pane.
            _lstTopics.ItemsSource = _topics?.Invoke(_cboCategory.SelectedItem as string, _txtSearch.Text) ?? new List<GuideTopic>();
        }

        private void ShowTopic(GuideTopic topic)
        {
            // Cleared and hidden first, so sections and the open button from the previous topic
            // never remain.
            _sectionsPanel.Children.Clear();
            _btnOpen.Visibility = Visibility.Collapsed;
            if (topic == null) return;
            _sectionsPanel.Children.Add(FormKit.SectionTitle(topic.Title));
            foreach (GuideSection section in _sections?.Invoke(topic.Key) ?? new List<GuideSection>())
            {
                // A section with a blank body is skipped together with its header.
                if (string.IsNullOrWhiteSpace(section.Body)) continue;
                _sectionsPanel.Children.Add(FormKit.SectionTitle(section.Header));
                _sectionsPanel.Children.Add(FormKit.HelperText(section.Body));
            }
            if (_canOpen != null && _canOpen(topic.Key))
                _btnOpen.Visibility = Visibility.Visible;
        }
    }
}
