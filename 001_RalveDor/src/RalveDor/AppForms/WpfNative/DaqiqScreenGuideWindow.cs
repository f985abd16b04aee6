/*
 * Shows a modal WPF guide window for one screen, built from the guide that DaqiqScreenGuideCatalog
 * resolves either from a key or from a WinForms form. The constructor stacks text blocks and
 * optional buttons into a scrollable panel. The static entry points then pass the window to Show,
 * which attaches it to a WPF window or a Win32 handle before showing it as a dialog. Parts given
 * as null or whitespace are collapsed instead of left as empty rows.
 */
global using MelroliaScreenGuideWindow = RalveDor.AppForms.WpfNative.DaqiqScreenGuideWindow;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using DevExpress.XtraEditors;
using RalveDor.Classes;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>
    /// The screen guide: a window showing the guide <see cref="DaqiqScreenGuideCatalog"/> resolves
    /// for a screen key (title, subtitle, sections of bullets), with the screen's optional extra
    /// text, example button, action button and link to the full guide.
    /// </summary>
    public sealed class DaqiqScreenGuideWindow : Window
    {
        /// <summary>
        /// Children are added in a fixed order: title, subtitle, body text, segments, each section
        /// heading with its bullets, then the example, action and guide-link buttons.
        /// </summary>
        private DaqiqScreenGuideWindow(DaqiqScreenGuide guide, string bodyText, IEnumerable<string> segments,
            string exampleTitle, Action onExample, string exampleButtonText,
            string actionText, string actionGuide, Action onAction, string guideLinkText, Action onGuideLinkClick)
        {
            Title = guide.Title;
            Width = 560;
            // The width is fixed and only the height follows the content; the ScrollViewer's
            // MaxHeight of 640 caps tall guides and scrolls them.
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FlowDirection = FlowDirection.RightToLeft;

            StackPanel body = new StackPanel { Margin = new Thickness(20) };
            body.Children.Add(Text(guide.Title, 17, FontWeights.Bold));
            body.Children.Add(Text(guide.Subtitle, 12.5, FontWeights.Normal));
            body.Children.Add(Text(bodyText, 12.5, FontWeights.Normal));
            if (segments != null)
            {
                foreach (string segment in segments) body.Children.Add(Text(segment, 12.5, FontWeights.Normal));
            }
            foreach (DaqiqScreenGuideSection section in guide.Sections)
            {
                body.Children.Add(Text(section.Title, 14, FontWeights.SemiBold));
                foreach (string bullet in section.Bullets) body.Children.Add(Text("• " + bullet, 12.5, FontWeights.Normal));
            }
            // The example button text falls back to exampleTitle, so an example action with
            // neither text given adds no button.
            AddAction(body, exampleTitle, exampleButtonText ?? exampleTitle, onExample);
            AddAction(body, actionGuide, actionText, onAction);
            // The guide link gets no caption; Text collapses the null caption, so only the button
            // shows.
            AddAction(body, null, guideLinkText, onGuideLinkClick);
            Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 640 };
        }

        public static void ShowForKey(string key, object owner, string bodyText = null, IEnumerable<string> segments = null,
            string exampleTitle = null, Action onExample = null, string exampleButtonText = null, string inputMode = null,
            string actionText = null, string actionGuide = null, Action onAction = null,
            string guideLinkText = null, Action onGuideLinkClick = null)
        {
            DaqiqScreenGuide guide = DaqiqScreenGuideCatalog.Resolve(key);
            Show(new DaqiqScreenGuideWindow(guide, bodyText, segments, exampleTitle, onExample, exampleButtonText,
                actionText, actionGuide, onAction, guideLinkText, onGuideLinkClick), owner);
        }

        /// <summary>The guide of a WinForms screen, with the help flyout's topics added by the catalog.</summary>
        public static void ShowForForm(XtraForm owner, HelpFlyoutContent content)
        {
            // content may be null, in which case the title passed to Resolve and the intro text
            // are both null.
            DaqiqScreenGuide guide = DaqiqScreenGuideCatalog.Resolve(DaqiqScreenGuideCatalog.ResolveFormGuideKey(owner), content?.Title, content);
            Show(new DaqiqScreenGuideWindow(guide, content?.Intro, null, null, null, null, null, null, null, null, null), owner);
        }

        public static void ShowForItemCatalog()
        {
            // No owner is passed, so Show sets none before showing the dialog.
            ShowForKey(Localization2.UiStrings.aGM(), null);
        }

        /// <summary>The small "guide" button screens put in their toolbar; it calls onOpen.</summary>
        public static Button CreateGuideButton(string moduleName, string text, Action onOpen, double height = 36)
        {
            Button button = new Button { Content = text, ToolTip = moduleName, Height = height, Padding = new Thickness(10, 0, 10, 0) };
            // A null onOpen leaves the button clickable but doing nothing.
            button.Click += delegate { onOpen?.Invoke(); };
            return button;
        }

        private static void Show(DaqiqScreenGuideWindow window, object owner)
        {
            // The owner is used directly when it is a WPF Window. A DependencyObject is mapped to
            // its containing window. When neither yields a window, a WinForms IWin32Window owner
            // is attached through its handle, and any other owner leaves the dialog unowned.
            Window ownerWindow = owner as Window ?? (owner is DependencyObject ? GetWindow((DependencyObject)owner) : null);
            if (ownerWindow != null)
            {
                window.Owner = ownerWindow;
            }
            else if (owner is System.Windows.Forms.IWin32Window)
            {
                new WindowInteropHelper(window).Owner = ((System.Windows.Forms.IWin32Window)owner).Handle;
            }
            // ShowDialog blocks the caller until the guide window closes.
            window.ShowDialog();
        }

        private void AddAction(StackPanel body, string caption, string buttonText, Action action)
        {
            if (action == null || string.IsNullOrWhiteSpace(buttonText))
            {
                return;
            }
            body.Children.Add(Text(caption, 12.5, FontWeights.Normal));
            Button button = new Button { Content = buttonText, Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            // The guide closes before the action runs, so an action that opens another screen does
            // not stack it under the guide.
            button.Click += delegate { Close(); action(); };
            body.Children.Add(button);
        }

        /// <summary>
        /// Null text becomes empty, and null or whitespace text is Collapsed, so it takes no space
        /// and its top margin of 4 is not applied either.
        /// </summary>
        private static TextBlock Text(string text, double size, FontWeight weight)
        {
            return new TextBlock
            {
                Text = text ?? string.Empty,
                FontSize = size,
                FontWeight = weight,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
                Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible
            };
        }
    }
}
