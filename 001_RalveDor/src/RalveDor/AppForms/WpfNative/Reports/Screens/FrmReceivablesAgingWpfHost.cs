/*
 * Supplies the receivables aging screen. The host keeps a Diwan-layout flag and builds a
 * ReceivablesAgingSurface. That surface adds an account-category combo box to the shared filter
 * bar, fills it in the background once the filters are ready, and restores the saved choice
 * without firing a reload. The chosen category id travels through the query builder's Choices
 * under "accountCat". QueryRows reads it back, together with the cost center and fiscal year, to
 * build the aging table with KashfHisab. Column widths differ between the normal and Diwan
 * layouts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppForms.WpfNative.Reports.Screens;
using RalveDor.AppReports.Accounts;
using RalveDor.Classes;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    /// <summary>
    /// Native WPF host for the receivables aging report.
    /// </summary>
    public sealed class FrmReceivablesAgingWpfHost : MelroliaReportHost
    {
        protected override string LegacyPermissionKey { get { return "accountagings"; } }
        protected override string TitleText { get { return "أعمار الذمم المدينة"; } }
        private global::App.AgingReports.ReceivablesAgingSurface _surface;
        private bool _diwan;

        /// <summary>
        /// Works in either order relative to CreateReportSurface. The flag is stored for later
        /// creation and applied to an existing surface immediately.
        /// </summary>
        public void ApplyDiwanLayout(bool enabled)
        {
            _diwan = enabled;
            if (_surface != null) _surface.SetPresetDiwan(enabled);
        }

        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            _surface = new global::App.AgingReports.ReceivablesAgingSurface(this, permissions);
            if (_diwan) _surface.SetPresetDiwan(true);
            return _surface;
        }
    }
}

namespace App.AgingReports
{
    internal sealed class ReceivablesAgingSurface : global::SalesStatements.AgingReportBase
    {
        private const string KeyCategory = "accountCat";
        private static readonly global::SalesStatements.ReportCaptions ReceivablesProfile = new global::SalesStatements.ReportCaptions
        {
            ReportCode = "accountagings",
            CaptionHeader = "غير مطبق",
            UnappliedColumn = "unapplied_credit",
            UnappliedCaption = "دائن غير مطبق",
            NetCaption = "صافي الذمم",
            PaperTitle = "تقرير أعمار الذمم المدينة",
            DiwanPaperTitle = "مركز بيانات الشركات - أعمار الذمم المدينة",
            NotAgedCaption = "غير مستحق أو مقبول"
        };

        /// <summary>
        /// Id 0 stands for the "all categories" entry. Display shows the fixed all-categories text
        /// for Id 0. Otherwise it shows "Code - Name", or just Name when Code is blank. For
        /// example, Code "A1" and Name "Retail" give "A1 - Retail".
        /// </summary>
        private sealed class CategoryItem
        {
            public int Id;
            public string Code;
            public string Name;

            public string Display
            {
                get { return Id == 0 ? "كل الفئات" : string.IsNullOrWhiteSpace(Code) ? Name : Code + " - " + Name; }
            }

            public override string ToString() { return Display; }
        }

        private ComboBox _category;
        /// <summary>
        /// Seeded with only the Id 0 entry, so the combo box has a valid item at index 0 before the
        /// real categories arrive.
        /// </summary>
        private List<CategoryItem> _categories = new List<CategoryItem>
        { new CategoryItem { Id = 0, Code = string.Empty, Name = "كل الفئات" } };
        /// <summary>
        /// Set while the list and selection are being swapped programmatically, so SelectionChanged
        /// does not trigger a reload mid-restore.
        /// </summary>
        private bool _restoringEditors;

        public ReceivablesAgingSurface(RalveDor.AppForms.WpfNative.Reports.DaqiqReportHost host, RalveDor.AppForms.WpfNative.Reports.ReportPermissions permissions)
            : base(host, permissions, ReceivablesProfile, "أعمار الذمم المدينة") { }

        protected override string IdleTitle { get { return "تقرير أعمار الذمم المدينة"; } }
        protected override string NoDataTitle { get { return "لا توجد قيود للذمم المدينة ضمن الفلاتر المحددة"; } }
        protected override string NoDataHint { get { return "قد تكون الشجرة المختارة من حساب غير مدين أو قد تكون جميع فواتير العملاء مسددة حتى التاريخ المحدد."; } }
        protected override string LoadFailedMessage { get { return "تعذر تحميل تقرير أعمار الذمم المدينة."; } }

        protected override void ConfigureExtraFilters(RalveDor.AppForms.WpfNative.Reports.ReportFilterBar filters)
        {
            _category = new ComboBox
            {
                Height = 38,
                FontFamily = RalveDor.AppForms.WpfNative.Reports.ReportGlyphs.UiFont,
                Background = RalveDor.AppForms.WpfNative.Reports.ReportBrushes.Surface,
                BorderBrush = RalveDor.AppForms.WpfNative.Reports.ReportBrushes.Line,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 4, 8, 4),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Center,
                DisplayMemberPath = "Display",
                ItemsSource = _categories,
                SelectedIndex = 0
            };
            AutomationProperties.SetName(_category, "فئة الحساب");
            // A user's change of category reloads the report through ReloadIfLoaded. Changes made
            // during the restore are ignored.
            _category.SelectionChanged += delegate { if (!_restoringEditors) ReloadIfLoaded(); };
            filters.AddCustomField("فئة الحساب", _category, 1.1, 180);
            filters.UseCostCenter("كل مراكز التكلفة");
            // Children are not allowed here, which matches IncludeChildren = false in QueryRows.
            filters.CostCenter.AllowIncludeChildren = false;
            filters.QueryBuilding += delegate(ReportQueryBuilder b)
            {
                var item = _category.SelectedItem as CategoryItem;
                // A missing selection is written as "0", meaning no category filter. The id is
                // formatted with the invariant culture so QueryRows can parse it back.
                b.Choices[KeyCategory] = (item == null ? 0 : item.Id).ToString(Inv);
                // The caption is empty for the all-categories entry, so only a real category adds
                // a "فئة:" label.
                b.ChoiceCaptions[KeyCategory] = item == null || item.Id <= 0
                    ? string.Empty
                    : "فئة: " + item.Display;
            };
        }

        protected override async Task OnFiltersReadyAsync()
        {
            // Categories are loaded and the saved selection restored before the base step runs.
            await LoadCategoriesAsync();
            await base.OnFiltersReadyAsync();
        }

        private async Task LoadCategoriesAsync()
        {
            try
            {
                var token = LifetimeToken;
                var saved = Filters.SavedState;
                // The token and saved state are captured before the await. The lookup runs on a
                // worker thread, and cancellation ends up in the silent OperationCanceledException
                // catch.
                List<CategoryItem> items = await Task.Run(() => LoadCategoryItems(token), token);
                // After the await, the surface may have closed, so the combo box is left untouched
                // in that case.
                if (IsClosed) return;
                _categories = items;
                int saved_category = 0;
                string raw;
                // saved_category stays 0 when there is no saved state or no entry, and TryParse
                // also leaves it at 0 on bad text. Either way the all-categories entry is chosen.
                if (saved != null && saved.Choices != null && saved.Choices.TryGetValue(KeyCategory, out raw))
                    int.TryParse(raw, global::System.Globalization.NumberStyles.Integer, Inv, out saved_category);
                _restoringEditors = true;
                // If the saved id is no longer in the list, the selection falls back to
                // _categories[0]. LoadCategoryItems always puts the all-categories entry there.
                // The finally block clears the guard even if an assignment throws.
                try { _category.ItemsSource = _categories; _category.SelectedItem = _categories.FirstOrDefault(x => x.Id == saved_category) ?? _categories[0]; }
                finally { _restoringEditors = false; }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Other failures are logged as a reporting warning, unless the surface has already
                // closed. The combo box then keeps its previous list.
                if (IsClosed) return;
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex,
                    RalveDor.Models.DaqiqErrorCategory.Reporting,
                    "تعذر تحميل فئات الحساب", "accountagings", null, "Data: تعذر تحميل الفئات",
                    null, null, null, RalveDor.Models.DaqiqErrorSeverity.Warning);
            }
        }

        /// <summary>
        /// Cancellation is checked once, before the lookup query. The returned list always starts
        /// with the Id 0 entry.
        /// </summary>
        private static List<CategoryItem> LoadCategoryItems(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var category = new RalveDor.AccountCategory();
            category.Data_Get_Lkp();
            var result = new List<CategoryItem> { new CategoryItem { Id = 0, Code = string.Empty, Name = "كل الفئات" } };
            // A null lookup table yields just the all-categories entry.
            if (category.Dt_Get_Lkp == null) return result;
            foreach (DataRow row in category.Dt_Get_Lkp.Rows)
            {
                // A missing ID column or a DBNull value gives 0. Rows with an id of 0 or less are
                // skipped, so the Id 0 entry is never duplicated. Missing code or name columns
                // give empty strings.
                int id = row.Table.Columns.Contains("ID") && row["ID"] != DBNull.Value ? Convert.ToInt32(row["ID"], Inv) : 0;
                if (id <= 0) continue;
                result.Add(new CategoryItem
                {
                    Id = id,
                    Code = row.Table.Columns.Contains("code") ? Convert.ToString(row["code"], Inv) ?? string.Empty : string.Empty,
                    Name = row.Table.Columns.Contains("name") ? Convert.ToString(row["name"], Inv) ?? string.Empty : string.Empty
                });
            }
            return result;
        }

        protected override int ColumnWidth(string field, global::SalesStatements.AgingBuckets buckets, bool diwanLayout)
        {
            // The account_code column is 120 wide in both layouts.
            if (field == "account_code") return 120;
            if (diwanLayout)
            {
                // In the Diwan layout the second and third range columns are 130 and every other
                // column is 110. In the normal layout only the overflow range is widened to 120.
                return field == buckets.SecondRangeLabel || field == buckets.ThirdRangeLabel ? 130 : 110;
            }
            return field == buckets.OverflowRangeLabel ? 120 : 110;
        }

        protected override IEnumerable<ChartFamily> GuideLines
        {
            get { return DiwanAgingLayout.ReceivableGroupLines(); }
        }

        protected override DataTable QueryRows(ReportQuery query, global::SalesStatements.AgingBuckets buckets, CancellationToken token)
        {
            int category;
            // A missing choice defaults to "0", and unparsable text also leaves category at 0, so
            // no category filter is applied.
            int.TryParse(query.Choice(KeyCategory, "0"), global::System.Globalization.NumberStyles.Integer, Inv, out category);
            var aging = new KashfHisab
            {
                IncludeChildren = false,
                CurrentCostCenterID = query.CostCenterId,
                CurrentFiscalYearID = query.FiscalYearId
            };
            // Only a positive id restricts the build, and it does so as a one-element array.
            if (category > 0) aging.AR_CategoryIds = new[] { category };
            // As in the payables report, aging is taken at the DateTo date without time, using the
            // three bucket boundaries in order.
            aging.Build_Aging(query.DateTo.Date, buckets.FirstBoundary, buckets.SecondBoundary, buckets.ThirdBoundary);
            return aging.Dt_Aging;
        }
    }
}
