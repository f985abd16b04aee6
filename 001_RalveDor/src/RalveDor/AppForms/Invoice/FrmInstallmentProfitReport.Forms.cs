/*
 * Declares a report window and the WPF report surface it creates for installment profit. The
 * window supplies only its permission key, its title and the surface, and the base host drives the
 * surface. The surface declares a date range, a dimension choice and an active-plans toggle, and
 * builds five total cards above a read-only grid. In LoadData it turns the chosen filters into a
 * query for InstallmentProfitReportService. In ApplyResult it fills the grid and cards from the
 * returned context, and HasData tells the base whether that result counts as having data.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraReports.UI;
using DevExpress.XtraPrinting;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using System.Windows.Forms;
using RalveDor.Models;
using RalveDor.Controller;
using Newtonsoft.Json;
using RalveDor;

namespace RalveDor.AppForms.Invoice
{
    public sealed class FrmInstallmentProfitReport : MelroliaReportHost
    {
        protected override string LegacyPermissionKey
        {
            get { return Localization2.UiStrings.aIH(); }
        }

        protected override string TitleText
        {
            get { return Localization2.UiStrings.aIh(); }
        }

        /// <summary>
        /// Each call returns a new surface built from this window and the permissions passed in.
        /// </summary>
        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            return new global::App.Transfers.Views.InstallmentProfitReport(this, permissions);
        }
    }
}

namespace App.Transfers.Views
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using RalveDor.AppForms.WpfNative;
    using RalveDor.AppForms.WpfNative.Reports;
    using RalveDor.Models;

    /// <summary>
    /// Installment profit by invoice, customer or item over a date range: goods margin, earned
    /// and pending interest per row, with the totals above the grid.
    /// </summary>
    internal sealed class InstallmentProfitReport : ReportSurfaceBase<InstallmentProfitContext>
    {
        /// <summary>
        /// These keys link the filters declared in ConfigureFilters to the values read back in
        /// LoadData, so both places must use the same strings.
        /// </summary>
        private const string KeyDimension = "dimension";
        private const string KeyActiveOnly = "active_only";

        /// <summary>
        /// These are created in BuildContent and written in ApplyResult, so the content must be
        /// built before any result is applied.
        /// </summary>
        private TextBlock _statSales, _statMargin, _statInterest, _statPending, _statProfit;
        private DataGrid _grid;

        public InstallmentProfitReport(MelroliaReportHost host, ReportPermissions permissions)
            : base(host, permissions, "FrmInstallmentProfitReport", Localization2.UiStrings.aIh())
        {
        }

        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            bar.UseDateRange(ReportDateMode.Range);
            // Each option's value is the enum's integer as an invariant string, and its caption is
            // the enum member's name. LoadData parses that integer back, and Invoice is
            // preselected.
            bar.AddChoice(KeyDimension, Captions.Dimension, new[]
            {
                new KeyValuePair<string, string>(((int)InstallmentProfitDimension.Invoice).ToString(CultureInfo.InvariantCulture), nameof(InstallmentProfitDimension.Invoice)),
                new KeyValuePair<string, string>(((int)InstallmentProfitDimension.Customer).ToString(CultureInfo.InvariantCulture), nameof(InstallmentProfitDimension.Customer)),
                new KeyValuePair<string, string>(((int)InstallmentProfitDimension.Item).ToString(CultureInfo.InvariantCulture), nameof(InstallmentProfitDimension.Item))
            }, ((int)InstallmentProfitDimension.Invoice).ToString(CultureInfo.InvariantCulture));
            // The toggle starts switched on, which matches the default LoadData uses when the
            // value is absent.
            bar.AddToggle(KeyActiveOnly, Captions.ActivePlansOnly, true);
        }

        protected override UIElement BuildContent()
        {
            DockPanel root = new DockPanel { Margin = new Thickness(10, 8, 10, 8) };
            StackPanel cards = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            cards.Children.Add(FormKit.StatCard(Captions.NetSales, _statSales = new TextBlock(), null, FormKit.SoftBackgroundBrush()));
            cards.Children.Add(FormKit.StatCard(Captions.GoodsMargin, _statMargin = new TextBlock(), null, FormKit.SoftBackgroundBrush()));
            cards.Children.Add(FormKit.StatCard(Captions.InterestEarned, _statInterest = new TextBlock(), null, FormKit.SoftBackgroundBrush()));
            cards.Children.Add(FormKit.StatCard(Captions.InterestPending, _statPending = new TextBlock(), null, FormKit.SoftBackgroundBrush()));
            cards.Children.Add(FormKit.StatCard(Captions.TotalProfit, _statProfit = new TextBlock(), null, FormKit.SoftBackgroundBrush()));
            // The cards dock at the top, and the grid, added last, takes the rest of the
            // DockPanel.
            DockPanel.SetDock(cards, Dock.Top);
            root.Children.Add(cards);
            _grid = FormKit.MakeGrid();
            _grid.IsReadOnly = true;
            // Columns bind to RowView property names through nameof, so renaming a property there
            // keeps its binding in step.
            FormKit.AddColumn(_grid, nameof(RowView.Key), Captions.Name, 220);
            FormKit.AddColumn(_grid, nameof(RowView.SubText), Captions.SubText, 140);
            // Money columns use the N2 format, which shows two decimals with group separators.
            FormKit.AddColumn(_grid, nameof(RowView.NetSalesBC), Captions.NetSales, 120, "N2", true);
            FormKit.AddColumn(_grid, nameof(RowView.CostBC), Captions.Cost, 120, "N2", true);
            FormKit.AddColumn(_grid, nameof(RowView.GoodsMarginBC), Captions.GoodsMargin, 120, "N2", true);
            FormKit.AddColumn(_grid, nameof(RowView.InterestEarnedBC), Captions.InterestEarned, 120, "N2", true);
            FormKit.AddColumn(_grid, nameof(RowView.InterestPendingBC), Captions.InterestPending, 120, "N2", true);
            FormKit.AddColumn(_grid, nameof(RowView.TotalProfitBC), Captions.TotalProfit, 120, "N2", true);
            root.Children.Add(_grid);
            return root;
        }

        protected override InstallmentProfitContext LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            int dimension;
            // A missing choice reads as "0", and text that fails to parse also leaves dimension at
            // 0. For example, a choice of "2" gives dimension 2, which is cast straight to the
            // enum.
            int.TryParse(query.Choice(KeyDimension, "0"), NumberStyles.Integer, CultureInfo.InvariantCulture, out dimension);
            InstallmentProfitQuery request = new InstallmentProfitQuery
            {
                Dimension = (InstallmentProfitDimension)dimension,
                DateFrom = query.DateFrom,
                DateTo = query.DateTo,
                ActivePlansOnly = query.Toggle(KeyActiveOnly, true),
                AccountId = query.AccountId
            };
            // Cancellation is checked once, before the service runs. The token is not passed to
            // Run, so a run that has started goes on to its end.
            cancellationToken.ThrowIfCancellationRequested();
            // The request's dimension is stored beside the result, so the context carries the
            // grouping it was built with.
            return new InstallmentProfitContext { Result = new InstallmentProfitReportService().Run(request), Dimension = request.Dimension };
        }

        protected override void ApplyResult(ReportQuery query, InstallmentProfitContext result)
        {
            // A null context or a null result clears the grid and shows zero in every card.
            InstallmentProfitResult r = result == null ? null : result.Result;
            // Each row is wrapped in a RowView for binding. This method does not check Ok, so the
            // rows and totals of a result that is not Ok are still shown.
            _grid.ItemsSource = r == null ? null : r.Rows.ConvertAll(row => new RowView(row));
            _statSales.Text = MelroliaFormats.FormatMoney(r == null ? 0m : r.TotalNetSalesBC);
            _statMargin.Text = MelroliaFormats.FormatMoney(r == null ? 0m : r.TotalGoodsMarginBC);
            _statInterest.Text = MelroliaFormats.FormatMoney(r == null ? 0m : r.TotalInterestEarnedBC);
            _statPending.Text = MelroliaFormats.FormatMoney(r == null ? 0m : r.TotalInterestPendingBC);
            _statProfit.Text = MelroliaFormats.FormatMoney(r == null ? 0m : r.TotalProfitBC);
        }

        protected override bool HasData(InstallmentProfitContext result)
        {
            // Data counts as present only when the result exists, reports Ok and has at least one
            // row. An Ok result with no rows counts as empty.
            return result != null && result.Result != null && result.Result.Ok && result.Result.Rows.Count > 0;
        }

        /// <summary>A result row as properties, which the grid's bindings read.</summary>
        private sealed class RowView
        {
            /// <summary>
            /// Each property reads the wrapped row on access, and nothing raises change
            /// notifications, so the grid does not refresh if the row changes after binding.
            /// </summary>
            private readonly InstallmentProfitRow _row;
            public RowView(InstallmentProfitRow row) { _row = row; }
            public string Key => _row.Key;
            public string SubText => _row.SubText;
            public decimal NetSalesBC => _row.NetSalesBC;
            public decimal CostBC => _row.CostBC;
            public decimal GoodsMarginBC => _row.GoodsMarginBC;
            public decimal InterestEarnedBC => _row.InterestEarnedBC;
            public decimal InterestPendingBC => _row.InterestPendingBC;
            public decimal TotalProfitBC => _row.TotalProfitBC;
        }

        /// <summary>Captions of the screen; hidden texts, so each holds its own name.</summary>
        private static class Captions
        {
            /// <summary>
            /// Each caption holds the same text as its constant's name; for example, Dimension
            /// holds "Dimension".
            /// </summary>
            public const string Dimension = nameof(Dimension);
            public const string ActivePlansOnly = nameof(ActivePlansOnly);
            public const string Name = nameof(Name);
            public const string SubText = nameof(SubText);
            public const string NetSales = nameof(NetSales);
            public const string Cost = nameof(Cost);
            public const string GoodsMargin = nameof(GoodsMargin);
            public const string InterestEarned = nameof(InterestEarned);
            public const string InterestPending = nameof(InterestPending);
            public const string TotalProfit = nameof(TotalProfit);
        }
    }
}
