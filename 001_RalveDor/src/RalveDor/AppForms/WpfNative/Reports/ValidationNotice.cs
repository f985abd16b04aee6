/*
 * Shows a wrapped text strip: SetMessages drops null, empty and whitespace-only entries, puts the
 * rest into the inner TextBlock one per line, and shows the border only when at least one entry
 * remains.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>A strip under a statement that lists its check notes; hidden when there are none.</summary>
    public sealed class ValidationNotice : Border
    {
        private readonly TextBlock _text = new TextBlock { TextWrapping = TextWrapping.Wrap };

        public ValidationNotice()
        {
            Padding = new Thickness(12, 5, 12, 5);
            Visibility = Visibility.Collapsed;
            Child = _text;
        }

        public void SetMessages(IEnumerable<string> messages)
        {
            // A null sequence is treated as empty, so passing null clears and hides the strip
            // instead of throwing.
            var lines = (messages ?? Enumerable.Empty<string>()).Where(m => !string.IsNullOrWhiteSpace(m)).ToList();
            _text.Text = string.Join("\n", lines);
            Visibility = lines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
