using System.Windows;
using System.Windows.Controls;
using RalveDor.AppForms.WpfNative;

namespace AiTopicModels
{
    /// <summary>The colour family of a status badge (StatusVisuals).</summary>
    public enum StatusTone
    {
        Muted,
        Info,
        Success,
        Warning,
        Danger
    }

    /// <summary>What the attachment preview shows in place of an image.</summary>
    public enum StatusKind
    {
        Neutral,
        Info,
        Error,
        Pdf
    }

    /// <summary>The message the attachment preview shows in place of an image: its text, the reason and an optional action button.</summary>
    internal sealed class EmptyStateView
    {
        private readonly TextBlock _detail = FormKit.SectionTitle(string.Empty);
        private readonly TextBlock _reason = FormKit.HelperText(string.Empty);
        private readonly ContentControl _action = new ContentControl();

        public EmptyStateView()
        {
            var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(_detail);
            panel.Children.Add(_reason);
            panel.Children.Add(_action);
            Root = panel;
        }

        public FrameworkElement Root { get; }

        public void Show(StatusKind kind, string detail, string reason, Button action)
        {
            _detail.Text = detail ?? string.Empty;
            _detail.Foreground = kind == StatusKind.Error ? FormKit.DangerBrush() : FormKit.TextBrush();
            _reason.Text = reason ?? string.Empty;
            _action.Content = action;
        }
    }
}
