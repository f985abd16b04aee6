/*
 * Builds a right-to-left, read-only grid of the rows returned by MelroliaShortcutCatalog.GetAll().
 * The constructor sets only font, background and direction. InitializeSurface must be called
 * before use, because it creates the search box and grid that Reload reads. Each text change in
 * the search box rebuilds the grid's item list from the catalog.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalveDor.Models;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>
    /// The keyboard shortcuts guide: the entries of <see cref="MelroliaShortcutCatalog"/> with a
    /// filter on the screen name, key or operation.
    /// </summary>
    public class ShortcutsGuideWpfSurface : UserControl
    {
        private TextBox _txtSearch;
        private DataGrid _grid;

        public ShortcutsGuideWpfSurface()
        {
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();
        }

        public void InitializeSurface()
        {
            var root = new DockPanel { Margin = new Thickness(12) };
            var top = new StackPanel();
            top.Children.Add(FormKit.SectionTitle("اختصارات لوحة المفاتيح"));
            // Field assigns _txtSearch through its out parameter, so the box exists before the
            // TextChanged handler below is attached.
            top.Children.Add(FormKit.Field("بحث", out _txtSearch));
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);
            // Automatic columns are off, so only the four columns added next appear. Each binds to
            // a ShortcutEntry property through nameof, so renaming that property updates the
            // binding path too.
            _grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false };
            _grid.Columns.Add(new DataGridTextColumn { Header = "الشاشة", Binding = new System.Windows.Data.Binding(nameof(MelroliaShortcutCatalog.ShortcutEntry.FormTitle)) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "المفتاح", Binding = new System.Windows.Data.Binding(nameof(MelroliaShortcutCatalog.ShortcutEntry.KeyText)) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "العملية", Binding = new System.Windows.Data.Binding(nameof(MelroliaShortcutCatalog.ShortcutEntry.Operation)) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "النوع", Binding = new System.Windows.Data.Binding(nameof(MelroliaShortcutCatalog.ShortcutEntry.TypeText)) });
            root.Children.Add(_grid);
            Content = root;
            // The handler is attached only after the grid is built, so Reload never runs against a
            // null _grid. The direct call then fills the first list.
            _txtSearch.TextChanged += (s, e) => Reload();
            Reload();
        }

        private void Reload()
        {
            string q = (_txtSearch.Text ?? string.Empty).Trim();
            // The filter uses string.Contains, which is ordinal and case-sensitive; null fields
            // count as empty, and TypeText is not searched. An empty or whitespace-only query
            // keeps every entry.
            _grid.ItemsSource = MelroliaShortcutCatalog.GetAll()
                .Where(x => q.Length == 0
                    || (x.FormTitle ?? string.Empty).Contains(q)
                    || (x.KeyText ?? string.Empty).Contains(q)
                    || (x.Operation ?? string.Empty).Contains(q))
                .ToList();
        }
    }
}
