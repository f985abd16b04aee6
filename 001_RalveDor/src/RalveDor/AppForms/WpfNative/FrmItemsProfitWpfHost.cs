/*
 * Shows an items-profit report: a WinForms XtraForm hosts a WPF ProfitStatementSurface inside an
 * ElementHost. Open first passes the caller's DataTable to
 * InvoiceProfitReportService.FillMissingItemCodes, then builds the form and shows it either
 * modally or modelessly. The surface reads the cost, profit and print permissions once, in its
 * constructor. It then turns the table rows into StatementRow objects and sums the totals, and
 * builds a toolbar, summary cards and a sortable grid from that snapshot. Printing builds a
 * separate flat DataTable and column list from the same rows and hands both to
 * StandardGridPrintExportService for preview. When the form is shown, it checks the view
 * permission and closes itself if that check fails.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using DevExpress.XtraEditors;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using ItemCatalog.Views;
using static RalveDor.AppReports.Common.StandardGridPrintExportService;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>
    /// WinForms shell for the WPF surface; Name is set to the ItemsProfit permission key, the same
    /// key the view, cost and print checks use.
    /// </summary>
    public sealed class FrmItemsProfitWpfHost : XtraForm
    {
        public const string LegacyPermissionKey = "FrmArbahAllItems";

        /// <summary>
        /// Not readonly because DisposeHost nulls it; the null value then marks the host as already
        /// released.
        /// </summary>
        private ElementHost _host;
        private readonly ProfitStatementSurface _surface;

        /// <summary>
        /// Private, so Open is the only shown way to build the form; the table is read right here,
        /// inside the surface constructor, so later changes to it are not reflected.
        /// </summary>
        private FrmItemsProfitWpfHost(DataTable source, string title)
        {
            Name = ReportPermissionCatalog.ItemsProfit;
            // A null, empty or whitespace title falls back to the default report caption.
            Text = string.IsNullOrWhiteSpace(title) ? "گزارش سود کالاها" : title;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            ShowInTaskbar = false;
            ClientSize = new System.Drawing.Size(1000, 560);
            DaqiqAppIcon.Apply (this);
            // Created after Text is set because the surface copies owner.Text as its title once;
            // changing Text later does not update the toolbar or the print title.
            _surface = new ProfitStatementSurface(this, source);
            _host = new ElementHost { Dock = DockStyle.Fill, Child = _surface };
            Controls.Add(_host);
            // Releases the ElementHost when the form closes, whether it was shown modally or
            // modelessly.
            FormClosed += delegate { DisposeHost(); };
        }

        /// <summary>
        /// The view permission is checked after the form is already shown; a denied user briefly
        /// sees the form before it closes.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Close is queued with BeginInvoke rather than called inside the Shown handler, so the
            // form finishes its show sequence before it closes.
            if (!PermissionUI.EnsureCanView(ReportPermissionCatalog.ItemsProfit, this))
                BeginInvoke(new Action(Close));
        }

        /// <summary>
        /// Note that FillMissingItemCodes runs on the caller's own table, before the form reads it.
        /// In modal mode the using block disposes the form once ShowDialog returns. In modeless
        /// mode the FormClosed handler disposes it, because no caller holds the form afterwards.
        /// </summary>
        public static void Open(System.Windows.Forms.IWin32Window owner, DataTable lines, string title, bool modal)
        {
            InvoiceProfitReportService.FillMissingItemCodes(lines);
            FrmItemsProfitWpfHost form = new FrmItemsProfitWpfHost(lines, title);
            if (modal)
            {
                using (form) { form.ShowDialog(owner); }
            }
            else
            {
                form.FormClosed += delegate { form.Dispose(); };
                form.Show(owner);
            }
        }

        /// <summary>
        /// Detaches the WPF child before disposing the host; the null guard makes a second call do
        /// nothing.
        /// </summary>
        private void DisposeHost()
        {
            if (_host == null) return;
            _host.Child = null;
            _host.Dispose();
            _host = null;
        }
    }
}

namespace ItemCatalog.Views
{
    /// <summary>
    /// WPF report body; all data, totals and permissions are captured in the constructor, and the
    /// shown code has no refresh path.
    /// </summary>
    internal sealed class ProfitStatementSurface : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Column names read from the source table; a missing column reads as zero, an empty string
        /// or false rather than failing.
        /// </summary>
        private const string ColItemUnitId = "ItemUnitID";
        private const string ColItemCode = "ItemCode";
        private const string ColItemName = "ItemName";
        private const string ColBarcode = "Barcode";
        private const string ColUnitName = "UnitName";
        private const string ColCost = "Cost";
        private const string ColUnitPrice = "UnitPrice";
        private const string ColQuantity = "Quantity";
        private const string ColGift = "IsGiftText";
        private const string ColTotal = "Total";
        private const string ColDiscount = "Discount";
        private const string ColTotalCost = "TotalCost";

        /// <summary>
        /// Used for every string conversion, so numeric text does not depend on the user's regional
        /// settings.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private readonly IWin32Window _owner;
        private readonly string _title;
        private readonly bool _showCost;
        /// <summary>
        /// True only when both the cost and the profit permissions are granted; for example, cost
        /// denied and profit granted hides both.
        /// </summary>
        private readonly bool _showProfit;
        private readonly bool _canPrint;
        /// <summary>
        /// The three totals are summed over all loaded rows, even when cost or profit is hidden;
        /// the cards and subtitle decide whether to show them.
        /// </summary>
        private decimal _totalCost;
        private decimal _totalProfit;
        private decimal _totalInvoice;
        private readonly List<StatementRow> _rows = new List<StatementRow>();
        /// <summary>
        /// This two-decimal default is kept only when the source is null, because Load returns
        /// before it replaces the format.
        /// </summary>
        private ReportAmountFormat _format = ReportAmountFormat.FromDecimals(2, true, true);

        /// <summary>
        /// The order matters here. Permissions are read before Load because Load consults _showCost
        /// and _showProfit. Load runs before BuildLayout because the print button state, the cards
        /// and the grid all use _rows and the totals.
        /// </summary>
        internal ProfitStatementSurface(FrmItemsProfitWpfHost owner, DataTable source)
        {
            _owner = owner;
            _title = owner == null ? "گزارش سود کالاها" : owner.Text;
            bool canViewCost; bool canViewProfit;
            DaqiqReportCostGuard.ReadScreenPermission(ReportPermissionCatalog.ItemsProfit, ReportPermissionCatalog.ItemsProfit, out canViewCost, out canViewProfit);
            _showCost = canViewCost; _showProfit = canViewCost && canViewProfit;
            PermissionRecord permission = PermissionService.For(ReportPermissionCatalog.ItemsProfit);
            _canPrint = permission != null && permission.CanPrint;
            FlowDirection = System.Windows.FlowDirection.RightToLeft;
            FontFamily = ReportGlyphs.UiFont;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            Background = ReportBrushes.Page;
            Load(source);
            Content = BuildLayout();
        }

        /// <summary>
        /// Each live row becomes a Leaf StatementRow whose caption is the item name, whose key is
        /// the unit id and whose code is the item code. Only the amounts the user may see go into
        /// values, which ForValues uses to pick the grid's number format, so hidden cost or profit
        /// cannot change the decimals shown. With all permissions granted, each row adds 7 values:
        /// 4 always, 2 for cost and 1 for profit.
        /// </summary>
        private void Load(DataTable source)
        {
            List<decimal> values = new List<decimal>();
            // A null source leaves the row list empty, all totals at zero and _format at its
            // default.
            if (source == null) return;
            foreach (DataRow row in source.Rows)
            {
                // Reading field values from a deleted DataRow throws in ADO.NET, so such rows are
                // skipped before any read.
                if (row.RowState == DataRowState.Deleted) continue;
                decimal cost = ReadDecimal(row, ColCost);
                decimal unitPrice = ReadDecimal(row, ColUnitPrice);
                decimal quantity = ReadDecimal(row, ColQuantity);
                decimal total = ReadDecimal(row, ColTotal);
                decimal discount = ReadDecimal(row, ColDiscount);
                decimal totalCost = ReadDecimal(row, ColTotalCost);
                // Profit is taken from the table's own column rather than computed from total and
                // cost, so the profit card sums stored values.
                decimal profit = ReadDecimal(row, ReportSchema.TotalProfit);
                StatementRow item = new StatementRow(StatementRowKind.Leaf, ReadString(row, ColItemName), 0)
                {
                    Key = ReadString(row, ColItemUnitId),
                    Code = ReadString(row, ColItemCode)
                };
                item.Set(ColBarcode, ReadString(row, ColBarcode))
                    .Set(ColUnitName, ReadString(row, ColUnitName));
                // Hidden cells are simply not set, so the row carries no cost or profit value for
                // any column to display.
                if (_showCost) item.Set(ReportSchema.Cost, cost);
                item.Set(ReportSchema.UnitPrice, unitPrice)
                    .Set(ReportSchema.Quantity, quantity)
                    .Set(ColGift, ReadBool(row, ReportSchema.IsGift) ? ReportText.Yes : string.Empty)
                    .Set(ReportSchema.Total, total)
                    .Set(ReportSchema.Discount, discount);
                if (_showCost) item.Set(ReportSchema.TotalCost, totalCost);
                if (_showProfit) item.Set(ReportSchema.TotalProfit, profit);
                _rows.Add(item);
                _totalCost += totalCost;
                _totalInvoice += total;
                _totalProfit += profit;
                values.Add(unitPrice);
                values.Add(quantity);
                values.Add(total);
                values.Add(discount);
                if (_showCost) { values.Add(cost); values.Add(totalCost); }
                if (_showProfit) values.Add(profit);
            }
            _format = ReportAmountFormat.ForValues(values);
        }

        /// <summary>
        /// Returns 0 for a null row, a missing column or DBNull; any other value goes through
        /// DaqiqDecimalPrecision.ToDecimalOrZero.
        /// </summary>
        private static decimal ReadDecimal(DataRow row, string column)
        {
            return row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value
                ? 0m
                : DaqiqDecimalPrecision.ToDecimalOrZero(row[column]);
        }

        /// <summary>
        /// Returns an empty string for a null row, a missing column or DBNull; values are converted
        /// with the invariant culture.
        /// </summary>
        private static string ReadString(DataRow row, string column)
        {
            return row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value
                ? string.Empty
                : Convert.ToString(row[column], Inv) ?? string.Empty;
        }

        /// <summary>
        /// A real bool is returned as is. Otherwise the text counts as true only if it matches
        /// ReportText.InitialTrue exactly, case-sensitively, or ReportText.InitialTrue2 ignoring
        /// case; all other text is false.
        /// </summary>
        private static bool ReadBool(DataRow row, string column)
        {
            if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value) return false;
            if (row[column] is bool) return (bool)row[column];
            string text = Convert.ToString(row[column], Inv);
            return string.Equals(text, ReportText.InitialTrue, StringComparison.Ordinal)
                || string.Equals(text, ReportText.InitialTrue2, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Three rows: the toolbar and cards size to their content and the table takes the
        /// remaining height; each child sets its own Grid.Row.
        /// </summary>
        private UIElement BuildLayout()
        {
            return new System.Windows.Controls.Grid
            {
                Margin = new Thickness(14, 12, 14, 12),
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
                },
                Children = { BuildToolbar(), BuildCards(), BuildTable() }
            };
        }

        private UIElement BuildToolbar()
        {
            // The title column is star-sized with ellipsis trimming, so a long title shrinks
            // instead of pushing the buttons out of view.
            System.Windows.Controls.Grid bar = new System.Windows.Controls.Grid { Margin = new Thickness(0, 0, 0, 10) };
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock title = new TextBlock
            {
                Text = _title,
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = ReportBrushes.Text,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            System.Windows.Controls.Grid.SetColumn(title, 0);
            bar.Children.Add(title);
            StackPanel buttons = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            System.Windows.Controls.Button print = FormKit.PrimaryButton("چاپ", 0);
            // Disabled when printing is not allowed or there are no rows; Print repeats both
            // checks anyway.
            print.IsEnabled = _canPrint && _rows.Count > 0;
            print.ToolTip = _canPrint ? "پیش‌نمایش و چاپ گزارش" : "شما دسترسی چاپ این گزارش را ندارید.";
            print.Click += (s, e) => Print();
            buttons.Children.Add(print);
            System.Windows.Controls.Button close = FormKit.SecondaryButton("بستن", 0);
            // Closing the owning form raises FormClosed, which runs DisposeHost and, in modeless
            // mode, disposes the form.
            close.Click += (s, e) =>
            {
                System.Windows.Forms.Form f = _owner as System.Windows.Forms.Form;
                if (f != null && !f.IsDisposed) f.Close();
            };
            buttons.Children.Add(close);
            System.Windows.Controls.Grid.SetColumn(buttons, 1);
            bar.Children.Add(buttons);
            System.Windows.Controls.Grid.SetRow(bar, 0);
            return bar;
        }

        /// <summary>
        /// All three cards are always shown; without permission, the cost and profit cards show a
        /// no-access label instead of a value, so the layout stays the same.
        /// </summary>
        private UIElement BuildCards()
        {
            WrapPanel cards = new WrapPanel
            {
                Margin = new Thickness(0, 0, 0, 10),
                Children = { FormKit.StatCard("جمع فاکتور‌ها", MoneyText(_totalInvoice), "مجموع قیمت فاکتور اقلام", ReportBrushes.InfoSoft) }
            };
            cards.Children.Add(_showCost ? FormKit.StatCard("جمع بها", MoneyText(_totalCost), "مجموع بهای تمام شده", ReportBrushes.InfoSoft)
                : FormKit.StatCard("جمع بها", NoAccessText(), "مجموع بهای تمام شده", ReportBrushes.InfoSoft));
            cards.Children.Add(_showProfit ? FormKit.StatCard("جمع سود", MoneyText(_totalProfit), "فاکتور منهای بهای تمام شده", ReportBrushes.InfoSoft)
                : FormKit.StatCard("جمع سود", NoAccessText(), "فاکتور منهای بهای تمام شده", ReportBrushes.InfoSoft));
            System.Windows.Controls.Grid.SetRow(cards, 1);
            return cards;
        }

        private static TextBlock MoneyText(decimal value)
        {
            // Left-to-right flow keeps digits and signs in order inside the right-to-left control,
            // while right alignment keeps the value against the card edge.
            return new TextBlock { Text = DaqiqMoneyPrint.FormatBase(value), Foreground = ReportBrushes.Text, FlowDirection = System.Windows.FlowDirection.LeftToRight, TextAlignment = System.Windows.TextAlignment.Right, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        }

        private static TextBlock NoAccessText()
        {
            return new TextBlock { Text = "بدون دسترسی", Foreground = ReportBrushes.Muted, TextAlignment = System.Windows.TextAlignment.Right, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        }

        /// <summary>
        /// Columns are set before rows. The item code and caption come from the grid's own code and
        /// caption columns, configured here, not from ReportColumns.
        /// </summary>
        private UIElement BuildTable()
        {
            StatementGrid grid = new StatementGrid
            {
                AllowSorting = true,
                CodeHeader = "کد کالا",
                CodeWidth = 120,
                CaptionHeader = "کالا",
                CaptionMinWidth = 220,
                ShowDrillColumn = false,
                AmountFormat = _format
            };
            grid.SetColumns(ReportColumns());
            grid.SetRows(_rows);
            System.Windows.Controls.Grid.SetRow(grid, 2);
            return grid;
        }

        /// <summary>
        /// An iterator, so the permission checks run when SetColumns enumerates it. The order of
        /// the yields is the on-screen column order, and cost, total cost and profit appear only
        /// when permitted.
        /// </summary>
        private IEnumerable<ReportColumnDefinition> ReportColumns()
        {
            yield return new ReportColumnDefinition(ColBarcode, ReportText.UnitRowNumber, ReportColumnKind.Text) { Width = 90, MinWidth = 70, PrintWeight = 0.8f, ColorNegative = false };
            yield return new ReportColumnDefinition(ColUnitName, ReportText.ItemCode, ReportColumnKind.Text) { Width = 90, MinWidth = 70, PrintWeight = 0.8f, ColorNegative = false };
            if (_showCost) yield return ReportColumnDefinition.Amount(ReportSchema.Cost, ReportText.Cost, null, 110);
            yield return ReportColumnDefinition.Amount(ReportSchema.UnitPrice, ReportText.ReportUnitPrice, null, 110);
            yield return ReportColumnDefinition.Amount(ReportSchema.Quantity, ReportText.Quantity, null, 96);
            yield return new ReportColumnDefinition(ColGift, ReportText.IsGift, ReportColumnKind.Text) { Width = 74, MinWidth = 64, PrintWeight = 0.6f, ColorNegative = false };
            yield return ReportColumnDefinition.Amount(ReportSchema.Total, ReportText.InvoiceValueSummary, null, 120);
            yield return ReportColumnDefinition.Amount(ReportSchema.Discount, ReportText.Discount, null, 104);
            if (_showCost) yield return ReportColumnDefinition.Amount(ReportSchema.TotalCost, ReportText.TotalPayment, null, 124);
            if (_showProfit) yield return ReportColumnDefinition.Amount(ReportSchema.TotalProfit, ReportText.TotalProfit, null, 124);
        }

        /// <summary>
        /// The print layout is flat, so the row number, item name and item code are listed here as
        /// explicit columns. Weights set relative widths. Quantity uses ReportText.QuantityFormat,
        /// while the other amounts use the base money format.
        /// </summary>
        private List<GridColumnDefinition> PrintColumns()
        {
            string amountFormat = DaqiqMoneyPrint.BaseColumnFormat;
            List<GridColumnDefinition> columns = new List<GridColumnDefinition>
            {
                Column(ReportSchema.PrintRow, ReportText.RowNumber, ColumnDataType.Integer, 0.55f, DevExpress.Utils.HorzAlignment.Center),
                Column(ColBarcode, ReportText.UnitRowNumber, ColumnDataType.Text, 0.8f, DevExpress.Utils.HorzAlignment.Center),
                Column(ColItemName, "کالا", ColumnDataType.Text, 2.2f, DevExpress.Utils.HorzAlignment.Near),
                Column(ColItemCode, "کد کالا", ColumnDataType.Text, 1.1f, DevExpress.Utils.HorzAlignment.Center),
                Column(ColUnitName, ReportText.ItemCode, ColumnDataType.Text, 0.8f, DevExpress.Utils.HorzAlignment.Center)
            };
            if (_showCost) columns.Add(Column(ReportSchema.Cost, ReportText.Cost, ColumnDataType.Amount, 1f, DevExpress.Utils.HorzAlignment.Far, amountFormat));
            columns.Add(Column(ReportSchema.UnitPrice, ReportText.ReportUnitPrice, ColumnDataType.Amount, 1f, DevExpress.Utils.HorzAlignment.Far, amountFormat));
            columns.Add(Column(ReportSchema.Quantity, ReportText.Quantity, ColumnDataType.Number, 0.85f, DevExpress.Utils.HorzAlignment.Far, ReportText.QuantityFormat));
            columns.Add(Column(ColGift, ReportText.IsGift, ColumnDataType.Text, 0.6f, DevExpress.Utils.HorzAlignment.Center));
            columns.Add(Column(ReportSchema.Total, ReportText.InvoiceValueSummary, ColumnDataType.Amount, 1.1f, DevExpress.Utils.HorzAlignment.Far, amountFormat));
            columns.Add(Column(ReportSchema.Discount, ReportText.Discount, ColumnDataType.Amount, 0.9f, DevExpress.Utils.HorzAlignment.Far, amountFormat));
            if (_showCost) columns.Add(Column(ReportSchema.TotalCost, ReportText.TotalPayment, ColumnDataType.Amount, 1.15f, DevExpress.Utils.HorzAlignment.Far, amountFormat));
            if (_showProfit) columns.Add(Column(ReportSchema.TotalProfit, ReportText.TotalProfit, ColumnDataType.Amount, 1.15f, DevExpress.Utils.HorzAlignment.Far, amountFormat));
            return columns;
        }

        private static GridColumnDefinition Column(string field, string caption, ColumnDataType type, float weight, DevExpress.Utils.HorzAlignment align, string format = null)
        {
            return new GridColumnDefinition { FieldName = field, Caption = caption, DataType = type, WidthWeight = weight, Alignment = align, FormatString = format };
        }

        /// <summary>
        /// Builds one object-typed column per visible definition, skipping nulls and the PrintRow
        /// column; a repeated field name gets only one column. Item name and code are filled from
        /// the row's Caption and Code, and every other field comes from the row's indexer; a null
        /// becomes DBNull.
        /// </summary>
        private DataTable BuildPrintTable(IEnumerable<GridColumnDefinition> columns)
        {
            DataTable table = new DataTable("ItemsProfit");
            List<GridColumnDefinition> printable = new List<GridColumnDefinition>();
            foreach (GridColumnDefinition definition in columns)
            {
                if (definition == null || !definition.Visible || string.Equals(definition.FieldName, ReportSchema.PrintRow, StringComparison.OrdinalIgnoreCase)) continue;
                printable.Add(definition);
                if (!table.Columns.Contains(definition.FieldName)) table.Columns.Add(definition.FieldName, typeof(object));
            }
            foreach (StatementRow row in _rows)
            {
                DataRow target = table.NewRow();
                foreach (GridColumnDefinition definition in printable)
                {
                    object value;
                    if (string.Equals(definition.FieldName, ReportSchema.ItemName, StringComparison.Ordinal)) value = row.Caption;
                    else if (string.Equals(definition.FieldName, ReportSchema.ItemCode, StringComparison.Ordinal)) value = row.Code;
                    else value = row[definition.FieldName];
                    target[definition.FieldName] = value ?? DBNull.Value;
                }
                table.Rows.Add(target);
            }
            return table;
        }

        /// <summary>
        /// The permission and empty-report cases show warnings rather than throwing.
        /// </summary>
        private void Print()
        {
            // Any exception from building or previewing the report is caught here, so a print
            // failure never escapes the button's click handler.
            try
            {
                if (!_canPrint) { ReportMessages.Warning(_owner, "شما دسترسی چاپ این گزارش را ندارید.", _title); return; }
                if (_rows.Count == 0) { ReportMessages.Warning(_owner, "هیچ ردیفی برای چاپ وجود ندارد.", _title); return; }
                List<GridColumnDefinition> columns = PrintColumns();
                StandardGridPrintExportService.ReportContext context = new StandardGridPrintExportService.ReportContext
                {
                    Code = ReportPermissionCatalog.ItemsProfit,
                    Title = _title,
                    SubTitle = PrintSubTitle(),
                    PreferLandscape = true,
                    ForceRightToLeftColumnOrder = true,
                    FooterNote = "ترازبندی و چیدمان این گزارش از تنظیمات چاپ عمومی دقیقه پیروی می کند.",
                    ShowCompanyIdentity = true,
                    ShowCompanyLogo = true
                };
                StandardGridPrintExportService service = new StandardGridPrintExportService();
                service.ShowPrintPreview(_owner, context, BuildPrintTable(columns), columns);
            }
            catch (Exception ex) when (DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                ReportMessages.Warning(_owner, DaqiqErrorHandling.ToUserFriendlyMessage(ex, null, DaqiqErrorCategory.Validation), _title);
            }
            catch (Exception ex)
            {
                // Other errors are logged under the Printing category, and the user sees only a
                // generic message, not the exception text.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Printing, "خطا هنگام چاپ گزارش سود کالاها.", ReportPermissionCatalog.ItemsProfit, null, "چاپ گزارش فاکتور به فاکتور کالای WPF", null, null, null, DaqiqErrorSeverity.Error);
                ReportMessages.Error(_owner, "چاپ گزارش انجام نشد." + Environment.NewLine + "جزئیات فنی پیش از نمایش به کاربر پنهان شد و در لاگ ثبت شدند.", _title);
            }
        }

        /// <summary>
        /// Joins the parts with a spaced dash, for example the row count 3 followed by the invoice
        /// total. The cost and profit totals are added only when permitted, so hidden figures never
        /// reach the printed header.
        /// </summary>
        private string PrintSubTitle()
        {
            List<string> parts = new List<string> { "تعداد سطر: " + _rows.Count.ToString(ReportText.Digits, Inv), "جمع فاکتور‌ها: " + DaqiqMoneyPrint.FormatBase(_totalInvoice) };
            if (_showCost) parts.Add("جمع بها: " + DaqiqMoneyPrint.FormatBase(_totalCost));
            if (_showProfit) parts.Add("جمع سود: " + DaqiqMoneyPrint.FormatBase(_totalProfit));
            return string.Join("  -  ", parts);
        }
    }
}
