/*
 * Lets the operator type barcode lines into an editable grid, then prints them as labels laid out
 * by LabelOptions. Print asks for a printer and builds a single page-sized canvas. It places one
 * text block per label copy, left to right across the columns and then down the rows, and sends
 * that canvas to the printer once. ApplyPermissions enables or disables the print button for the
 * current user.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveDor.AppReports.Report;
using RalveDor.Permission;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>
    /// Barcode/price labels hosted by FrmBarcodeLabelsWpf: the lines typed in the grid are laid out
    /// on pages by LabelOptions and sent to the printer.
    /// </summary>
    public sealed class BarcodeLabelsWpfSurface : UserControl
    {
        /// <summary>
        /// One grid row. Copies starts at 1 for rows the operator adds.
        /// </summary>
        public sealed class LabelLine
        {
            public string Barcode { get; set; }
            public string ItemName { get; set; }
            public decimal Price { get; set; }
            public int Copies { get; set; } = 1;
        }

        /// <summary>
        /// The grid edits this collection directly, and new grid rows become new LabelLine objects
        /// through the parameterless constructor.
        /// </summary>
        private readonly ObservableCollection<LabelLine> _lines = new ObservableCollection<LabelLine>();
        private readonly LabelOptions _options = new LabelOptions();
        /// <summary>
        /// Kept as a field so ApplyPermissions can change its enabled state after construction.
        /// </summary>
        private readonly Button _print = new Button { Content = "طباعة", MinWidth = 100, Margin = new Thickness(4) };

        public event Action CloseRequested;

        public BarcodeLabelsWpfSurface(bool showPrice = false)
        {
            // Only ShowPrice comes from the caller. Every other layout value keeps the
            // LabelOptions default.
            _options.ShowPrice = showPrice;
            FlowDirection = FlowDirection.RightToLeft;
            var close = new Button { Content = "إغلاق", MinWidth = 100, Margin = new Thickness(4) };
            close.Click += (s, e) => CloseRequested?.Invoke();
            _print.Click += (s, e) => Print();
            var bar = new StackPanel { Orientation = Orientation.Horizontal };
            bar.Children.Add(_print);
            bar.Children.Add(close);
            var grid = new DataGrid { ItemsSource = _lines, AutoGenerateColumns = true, CanUserAddRows = true, Margin = new Thickness(4) };
            var root = new DockPanel();
            DockPanel.SetDock(bar, Dock.Top);
            root.Children.Add(bar);
            root.Children.Add(grid);
            Content = root;
        }

        public void InitializeSurface() { }

        public void ApplyPermissions()
        {
            PermissionRecord p = PermissionService.For("FrmPrintBarcodeLabels");
            // A missing permission record disables printing. Until this method is called, the
            // button stays enabled.
            _print.IsEnabled = p != null && p.CanPrint;
        }

        private void Print()
        {
            var dialog = new PrintDialog();
            if (dialog.ShowDialog() != true) return;
            // Converts millimetres to WPF units, which are 96 per inch: 50 mm × 96 / 25.4 ≈ 189.
            const double mm = 96.0 / 25.4;
            var page = new Canvas { Width = _options.PageWidthMm * mm, Height = _options.PageHeightMm * mm };
            int index = 0;
            // Rows with a blank barcode are skipped and use no label position.
            foreach (LabelLine line in _lines.Where(l => !string.IsNullOrWhiteSpace(l.Barcode)))
            {
                // A copies value of zero or less still prints one label. The index keeps growing
                // across lines, so each line continues where the previous one stopped.
                for (int c = 0; c < Math.Max(1, line.Copies); c++, index++)
                {
                    // Columns must be above zero. With 3 columns, index 4 gives col 1 and row 1,
                    // the second label of the second row.
                    int col = index % _options.Columns, row = index / _options.Columns;
                    // The font size converts points to WPF units: 10 pt × 96 / 72 ≈ 13.3.
                    var text = new TextBlock
                    {
                        Width = _options.LabelWidthMm * mm,
                        FontSize = _options.BaseFontSize * 96.0 / 72.0,
                        TextAlignment = TextAlignment.Center,
                        Text = (_options.ShowItemName ? line.ItemName + "\n" : "") + "*" + line.Barcode + "*"
                            + (_options.ShowBarcodeText ? "\n" + line.Barcode : "")
                            + (_options.ShowPrice ? "\n" + _options.CurrencyPrefix + line.Price.ToString(_options.PriceFormat) : ""),
                        Foreground = Brushes.Black
                    };
                    // With a 5 mm margin, 40 mm labels and 2 mm spacing, column 1 starts at 5 + 1
                    // × 42 = 47 mm. Rows get no spacing, only LabelHeightMm each.
                    Canvas.SetLeft(text, (_options.MarginLeftMm + col * (_options.LabelWidthMm + _options.ColumnSpacingMm)) * mm);
                    Canvas.SetTop(text, (_options.MarginTopMm + row * _options.LabelHeightMm) * mm);
                    page.Children.Add(text);
                }
            }
            // Every label goes on the one canvas built above, and the canvas is printed as a
            // single visual.
            dialog.PrintVisual(page, "Barcode labels");
        }
    }
}
