/*
 * Shows the fixed-asset register. The host gives the surface its permissions. The surface sets up
 * the filter bar and one statement grid, fetches the register once through
 * AssetRegisterReportService, and then shows the rows, chips, notes and a title dated to the
 * period end. LoadData turns the service result into an ordered list of grid rows, either a flat
 * list or group subtotals each followed by its assets, and adds one grand-total row.
 * AssetRegisterPayload carries the raw result, these rows, the totals and the grouping caption
 * from LoadData to HasData and ApplyResult. ApplyResult reads _grid, which only BuildContent
 * assigns, so BuildContent has to run before any result is applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppForms.WpfNative.Reports.Screens;
using RalveDor.AppReports.Assets;
using ItemCatalog.Views;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    /// <summary>سجل الأصول الثابتة WPF.</summary>
    public sealed class FrmAssetRegisterWpfHost : MelroliaReportHost
    {
        /// <summary>The key the main window checks before opening this screen; the same as its permission key.</summary>
        /// <summary>The key the main menu checks before it opens this screen.</summary>
        public const string PermissionScreenName = frmAssetRegister.PermissionKey;

        /// <summary>
        /// The host's permission and title keys come from the same frmAssetRegister constants that
        /// the surface's constructor passes to its base, so the screen and its surface share one
        /// set of keys.
        /// </summary>
        protected override string LegacyPermissionKey { get { return frmAssetRegister.PermissionKey; } }
        protected override string TitleText { get { return frmAssetRegister.ReportTitleKey; } }

        /// <summary>
        /// Each call builds a new surface bound to this host and the given permissions. The surface
        /// keeps its own grid and shares no state with other instances.
        /// </summary>
        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            return new AssetRegisterSurface(this, permissions);
        }
    }
}

namespace ItemCatalog.Views
{
    /// <summary>
    /// LoadData fills this and HasData and ApplyResult read it. Rows holds subtotals and asset rows
    /// in display order. Totals holds at most the one grand-total row. GroupCaption stays empty for
    /// the flat list, so no grouping chip is shown.
    /// </summary>
    internal sealed class AssetRegisterPayload
    {
        public AssetRegisterResult Data;
        public readonly List<StatementRow> Rows = new List<StatementRow>();
        public readonly List<StatementRow> Totals = new List<StatementRow>();
        public string GroupCaption = string.Empty;
    }

    internal sealed class AssetRegisterSurface : ReportSurfaceBase<AssetRegisterPayload>
    {
        /// <summary>
        /// The option keys and item values are shared by ConfigureFilters and LoadData. LoadData
        /// compares item values with ==, so an item renamed in only one place falls through to
        /// grouping by class.
        /// </summary>
        private const string KeyGroup = "group";
        private const string KeyIncludeDisposed = "includeDisposed";
        private const string KeyDetail = "detail";
        private const string ItemByClass = "class";
        private const string ItemByCenter = "center";
        private const string ItemByAccount = "account";
        private const string ItemFlat = "flat";
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>The chips' amount format, whose value was not shipped: it names itself.</summary>
        private const string CostDecimals = nameof(CostDecimals);

        /// <summary>
        /// Only BuildContent assigns this field. ApplyResult uses it for columns, rows and amount
        /// format.
        /// </summary>
        private StatementGrid _grid;

        public AssetRegisterSurface(MelroliaReportHost host, ReportPermissions permissions)
            : base(host, permissions, frmAssetRegister.PermissionKey, frmAssetRegister.ReportTitleKey) { }

        protected override string NoDataTitle { get { return frmAssetRegister.Lit("لا توجد أصول ضمن الفترة",         "No assets in the selected period"); } }
        protected override string NoDataHint { get { return frmAssetRegister.Lit("عدّل نطاق التاريخ أو شجرة الفرع", "Adjust the date range or cost-center tree"); } }
        protected override string LoadFailedMessage { get { return frmAssetRegister.Lit("تعذر إعداد سجل الأصول", "Could not build the asset register"); } }
        protected override bool AutoLoadOnOpen { get { return true; } }

        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            // فترة تشغيلية وسنة مالية؛ «حتى» = نقطة التقرير، و«من» هو بداية حركة الجدول.
            bar.UseFiscalYear(frmAssetRegister.Lit("السنة المالية", "Fiscal year"));
            bar.UseDateRange(ReportDateMode.Range);

            // includeMainAccounts is false, so main accounts are not offered in the picker.
            // ApplyResult adds the account filter chip only when the resulting AccountId is above
            // zero.
            bar.UseAccount(
                frmAssetRegister.Lit("حساب الأصل الثابت", "Fixed-asset account"),
                frmAssetRegister.Lit("اختياري — اتركه فارغاً لكل الأصول", "Optional — leave empty for all assets"),
                includeMainAccounts: false);

            // ItemByClass is the default here and also the fallback passed to query.Choice in
            // LoadData. As a result, an unset choice and any unrecognised value both group by
            // class.
            bar.AddChoice(KeyGroup, frmAssetRegister.Lit("تجميع النتائج حسب", "Group results by"),
                new[]
                {
                    ReportOptions.Item(ItemByClass, frmAssetRegister.Lit("فئة الأصل الثابت", "Fixed-asset class")),
                    ReportOptions.Item(ItemByCenter, frmAssetRegister.Lit("مركز التكلفة", "Cost center")),
                    ReportOptions.Item(ItemByAccount, frmAssetRegister.Lit("حساب الأصل", "Asset account")),
                    ReportOptions.Item(ItemFlat, frmAssetRegister.Lit("قائمة مسطحة", "Flat list"))
                },
                ItemByClass, frmAssetRegister.Lit("اختر أساس تجميع الأصول في الجدول", "Choose how assets are grouped in the grid"), true);

            // The default of true matches the default LoadData passes to query.Toggle, so the
            // service includes disposed assets unless the user turns this off.
            bar.AddToggle(KeyIncludeDisposed,
                frmAssetRegister.Lit("تضمين الأصول المستبعدة خلال الفترة", "Include assets disposed in the period"),
                true, frmAssetRegister.Lit("يشمل الأصول التي استُبعدت داخل الفترة", "Covers assets disposed within the period"));

            // LoadData reads this toggle as includeDetail. When it is off, grouped views show only
            // subtotal rows. The flat list ignores it.
            bar.AddToggle(KeyDetail,
                frmAssetRegister.Lit("إظهار أصول الفروع التابعة", "Show child-branch assets"),
                true, frmAssetRegister.Lit("يعرض صفوف الأصول تحت كل مجموعة", "Shows asset rows under each group"));

            bar.UseCostCenter(frmAssetRegister.Lit("مركز التكلفة", "Cost center"));
            // Turns off the include-children option of the cost-center filter. Only
            // query.CostCenterId is sent to the service.
            bar.CostCenter.AllowIncludeChildren = false;
        }

        protected override UIElement BuildContent()
        {
            // Sorting is off because row order carries the structure. Each subtotal row is
            // followed by its own assets, and sorting by a column would separate them.
            _grid = new StatementGrid
            {
                AllowSorting = false,
                CodeHeader = frmAssetRegister.Lit("الرقم", "No."),
                CodeWidth = 110,
                CaptionHeader = frmAssetRegister.Lit("الأصل", "Asset"),
                CaptionMinWidth = 260
            };
            PrimaryGrid = _grid;
            return _grid;
        }

        /// <summary>
        /// Example: three assets in two classes, two in A and one in B, grouped by class with
        /// detail on. Rows becomes subtotal A, its two assets, subtotal B, its one asset, which is
        /// five rows. Totals gets one grand row. With detail off, Rows holds only the two
        /// subtotals.
        /// </summary>
        protected override AssetRegisterPayload LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            var model = new AssetRegisterPayload();
            var service = new AssetRegisterReportService();

            string group = query.Choice(KeyGroup, ItemByClass);
            bool includeDetail = query.Toggle(KeyDetail, true);

            AssetRegisterResult data = service.Build(new AssetRegisterQuery
            {
                AsOfDate = query.DateTo,
                FromDate = query.DateFrom,
                CostCenterID = query.CostCenterId,
                AssetAccountID = query.AccountId,
                IncludeDisposed = query.Toggle(KeyIncludeDisposed, true)
            });
            // Cancellation is checked only after Build returns. A cancelled load still waits for
            // the service, then throws before any rows are built.
            cancellationToken.ThrowIfCancellationRequested();
            model.Data = data;

            // An empty register returns with Data set but no rows or totals. HasData then reports
            // false, and ApplyResult is not asked to show an empty grid.
            if (data.Rows.Count == 0) return model;

            // A null groups value marks the flat list. Every other choice takes one of the
            // service's pre-grouped lists.
            List<AssetRegisterGroup> groups;
            if (group == ItemByCenter)
            {
                groups = data.ByCostCenter;
                model.GroupCaption = frmAssetRegister.Lit("مركز التكلفة", "Cost center");
            }
            else if (group == ItemByAccount)
            {
                groups = data.ByAccount;
                model.GroupCaption = frmAssetRegister.Lit("حساب الأصل", "Asset account");
            }
            else if (group == ItemFlat)
            {
                groups = null;
                model.GroupCaption = string.Empty;
            }
            else
            {
                groups = data.ByClass;
                model.GroupCaption = frmAssetRegister.Lit("فئة الأصل الثابت", "Fixed-asset class");
            }

            if (groups == null)
            {
                // In the flat list, assets sit at level 0 in the order the service returned them.
                // Under a subtotal they are indented to level 1.
                foreach (AssetRegisterRow row in data.Rows) model.Rows.Add(BuildAssetRow(row, 0));
            }
            else
            {
                foreach (AssetRegisterGroup g in groups)
                {
                    // Checked once per group, so a long grouped build can stop between groups.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Subtotal rows have kind Total, level 0, the group's key and an empty code,
                    // which keeps the code column blank. Their amounts come from the group's own
                    // figures, not from summing rows here.
                    StatementRow subtotal = new StatementRow(StatementRowKind.Total, g.Caption, 0) { Key = g.Key, Code = string.Empty };
                    ApplyMoney(subtotal, g.OpeningCost, g.Additions, g.Disposals, g.TransferredToHeldForSale,
                        g.ClosingCost, g.OpeningAccumulated, g.DepreciationOfPeriod, g.AccumulatedRemoved,
                        g.ClosingAccumulated, g.ClosingImpairment, g.NetBookValue);
                    // The count is g.Rows.Count. It is set whether or not the detail rows below
                    // are shown.
                    subtotal.Set(frmAssetRegister.Lit("عدد الأصول", "Assets"), g.Rows.Count);
                    model.Rows.Add(subtotal);

                    if (includeDetail)
                    {
                        // The ordinal order compares character codes. For example, "A10" comes
                        // before "A2", and every uppercase letter comes before every lowercase
                        // one.
                        foreach (AssetRegisterRow row in g.Rows.OrderBy(x => x.AssetCode, StringComparer.Ordinal))
                            model.Rows.Add(BuildAssetRow(row, 1));
                    }
                }
            }

            // The asset count is formatted with the invariant culture, so its digits do not change
            // with the user's culture.
            StatementRow grand = new StatementRow(StatementRowKind.Grand,
                frmAssetRegister.Lit("الإجمالي — عدد الأصول: ", "Grand total — assets: ") + data.AssetCount.ToString(Inv) +
                frmAssetRegister.Lit(" أصل", " asset(s)"), 0);
            // Opening cost, additions, disposals, held-for-sale share, opening accumulated and
            // accumulated removed are summed from data.Rows here. Closing cost, period
            // depreciation, closing accumulated, impairment and net book value come from the
            // service's totals. The arguments are matched to ApplyMoney's parameters by position
            // only.
            ApplyMoney(grand,
                data.Rows.Sum(row => row.OpeningCost), data.Rows.Sum(row => row.Additions),
                data.Rows.Sum(row => row.Disposals), data.Rows.Sum(row => row.TransferredToHeldForSale),
                data.TotalCost,
                data.Rows.Sum(row => row.OpeningAccumulated), data.TotalDepreciationOfPeriod,
                data.Rows.Sum(row => row.AccumulatedRemoved), data.TotalAccumulated, data.TotalImpairment,
                data.TotalNetBookValue);
            grand.Set(frmAssetRegister.Lit("عدد الأصول", "Assets"), data.AssetCount);
            model.Totals.Add(grand);

            return model;
        }

        /// <summary>
        /// The source row goes in Tag, and AssetCode serves as both key and code. The Status,
        /// Account and Class values use the same keys as the text columns in BuildColumns.
        /// </summary>
        private static StatementRow BuildAssetRow(AssetRegisterRow row, int level)
        {
            StatementRow r = new StatementRow(StatementRowKind.Leaf, row.AssetName, level)
            {
                Key = row.AssetCode,
                Code = row.AssetCode,
                Tag = row
            };
            ApplyMoney(r, row.OpeningCost, row.Additions, row.Disposals, row.TransferredToHeldForSale, row.ClosingCost,
                row.OpeningAccumulated, row.DepreciationOfPeriod, row.AccumulatedRemoved, row.ClosingAccumulated,
                row.ClosingImpairment, row.NetBookValue);
            r.Set("Status", row.StatusCaption)
             .Set("Account", row.AssetAccountCode)
             .Set("Class", row.AssetClassName)
             .Set(frmAssetRegister.Lit("مركز التكلفة", "Cost center"), row.CostCenterName)
             .Set(frmAssetRegister.Lit("تاريخ الحيازة", "Acquired"), row.AcquisitionDate);
            return r;
        }

        /// <summary>
        /// Writes the eleven amount cells under the keys of the amount columns in BuildColumns. All
        /// parameters are decimals, so two swapped arguments still compile but land in the wrong
        /// columns.
        /// </summary>
        private static void ApplyMoney(StatementRow row, decimal costOpen, decimal costAdd, decimal costDisp, decimal costHelShare,
            decimal costClose, decimal accOpen, decimal dep, decimal accDisp, decimal accClose, decimal imp, decimal net)
        {
            row.Set("CostOpen", costOpen)
               .Set("Additions", costAdd)
               .Set("Disposals", costDisp)
               .Set("HfsShare", costHelShare)
               .Set("CostClose", costClose)
               .Set("AccOpen", accOpen)
               .Set("Dep", dep)
               .Set("AccDisp", accDisp)
               .Set("AccClose", accClose)
               .Set("Imp", imp)
               .Set("Net", net);
        }

        /// <summary>
        /// A null payload or one without rows counts as no data. This is the state LoadData returns
        /// for an empty register.
        /// </summary>
        protected override bool HasData(AssetRegisterPayload result)
        {
            return result != null && result.Rows.Count > 0;
        }

        /// <summary>
        /// The grid is configured and filled first. Then come the chips, then the validation notes,
        /// then the title dated to the period end.
        /// </summary>
        protected override void ApplyResult(ReportQuery query, AssetRegisterPayload result)
        {
            _grid.ShowCodeColumn = true;
            _grid.ShowDrillColumn = false;
            // Two decimal places, with zero amounts printed rather than left blank.
            _grid.AmountFormat = ReportAmountFormat.FromDecimals(2, blankZero: false);
            _grid.SetColumns(BuildColumns(query));
            // An empty Totals list is passed as null.
            _grid.SetRows(result.Rows, result.Totals.Count > 0 ? result.Totals : null);

            AssetRegisterResult data = result.Data;

            // When Data is null, the count chip shows a dash and the amount chips show zero.
            var chips = new List<ReportChip>
            {
                new ReportChip(frmAssetRegister.Lit("النطاق", "Range"), frmAssetRegister.Lit("الفترة", "Period"),
                    frmAssetRegister.Lit("من ", "From ") + query.DateFrom.ToString("yyyy/MM/dd", Inv) +
                    frmAssetRegister.Lit(" حتى ", " to ") + query.DateTo.ToString("yyyy/MM/dd", Inv),
                    ReportChipTone.Neutral),
                new ReportChip(null, frmAssetRegister.Lit("عدد الأصول", "Assets"), data == null ? ReportOptions.Dash : data.AssetCount.ToString(Inv), ReportChipTone.Neutral),
                new ReportChip(null, frmAssetRegister.Lit("صافي القيمة الدفترية", "Net book value"), (data == null ? 0m : data.TotalNetBookValue).ToString(CostDecimals, Inv), ReportChipTone.Info),
                new ReportChip(null, frmAssetRegister.Lit("إهلاك المدة", "Depreciation"), (data == null ? 0m : data.TotalDepreciationOfPeriod).ToString(CostDecimals, Inv), ReportChipTone.Neutral)
            };
            // The impairment chip is added only when the total is non-zero, with a Warning tone so
            // it stands out.
            if (data != null && data.TotalImpairment != 0m)
                chips.Add(new ReportChip(null, frmAssetRegister.Lit("خسائر الانخفاض في القيمة", "Impairment"), data.TotalImpairment.ToString(CostDecimals, Inv), ReportChipTone.Warning));
            // The filter chips appear only when a cost center or account was chosen, that is, when
            // the id is above zero.
            if (query.CostCenterId > 0)
                chips.Add(new ReportChip(null, frmAssetRegister.Lit("مركز التكلفة", "Cost center"), query.CostCenterName, ReportChipTone.Info));
            // Trim strips spaces and dashes from both ends of the joined text. This keeps the
            // separator from dangling when the code or the name is empty, as long as the separator
            // is made of those characters.
            if (query.AccountId > 0)
                chips.Add(new ReportChip(frmAssetRegister.Lit("الحساب", "Account"), frmAssetRegister.Lit("الفلتر", "Filter"),
                    (query.AccountCode + Localization2.UiStrings.PayTypeSeparator() + query.AccountName).Trim(' ', '-'), ReportChipTone.Info));
            // The flat list leaves GroupCaption empty, so it gets no grouping chip.
            if (result.GroupCaption.Length > 0)
                chips.Add(new ReportChip(frmAssetRegister.Lit("التجميع", "Grouped by"), frmAssetRegister.Lit("العرض", "View"), result.GroupCaption, ReportChipTone.Neutral));
            SetChips(chips);

            // The service notes come first, and the fixed non-summary message is always added
            // last. The whole validation state is Info, so these messages never show as warnings
            // or errors.
            var messages = new List<ReportValidationMessage>();
            if (data != null)
            {
                foreach (string note in data.Notes)
                    messages.Add(new ReportValidationMessage(ReportValidationStatus.Info, frmAssetRegister.Lit("ملاحظة", "Note"), note));
            }
            messages.Add(new ReportValidationMessage(ReportValidationStatus.Info,
                frmAssetRegister.Lit("غير تركيبي", "Non-summary"),
                frmAssetRegister.Lit("هذه قائمة لا تقفل ميزاناً. المبالغ المشروحة (اقتناء/إهلاك/إضافة/تحسين/إعادة تقييم/نقل/بيع/تحويل HFS وانخفاض/عكس) من تسويات الأصول داخل فروعها — لا من حركة الحسابات العامة، ولا تدخل ميزان المراجعة الاختباري أو أي قائمة مالية عامة.",
                           "This is a register, not a balancing statement. Explained amounts (acquisition, depreciation, addition, enhancement, revaluation, transfer, disposal, HFS conversion, impairment, reversal) come from asset setups inside their branches — never from general ledger movements, and they never enter the trial balance or any general financial statement.")));
            Shell.SetValidation(new ReportValidationState(ReportValidationStatus.Info, messages));

            // The title uses DateTo, because that is the as-of date sent to the service.
            SetDynamicTitle(ReportTitle + frmAssetRegister.Lit(" — كما في ", " — as at ") + query.DateTo.ToString("yyyy/MM/dd", Inv));
        }

        /// <summary>
        /// The query is not used. The three text columns and eleven amount columns are always
        /// returned in this order. Their keys must match the Set calls in BuildAssetRow and
        /// ApplyMoney.
        /// </summary>
        private static IEnumerable<ReportColumnDefinition> BuildColumns(ReportQuery query)
        {
            yield return new ReportColumnDefinition("Class", frmAssetRegister.Lit("فئة الأصل الثابت", "Class"), ReportColumnKind.Text) { Width = 130, MinWidth = 90, PrintWeight = 0.9f };
            yield return new ReportColumnDefinition("Account", frmAssetRegister.Lit("الحساب", "Account"), ReportColumnKind.Code) { Width = 96, PrintWeight = 0.8f };
            yield return new ReportColumnDefinition("Status", frmAssetRegister.Lit("الحالة", "Status"), ReportColumnKind.Text) { Width = 86, MinWidth = 70, PrintWeight = 0.7f };

            // The five cost columns share the cost group header and the four
            // accumulated-depreciation columns share the accumulated header. Impairment and net
            // book value have no group header.
            yield return ReportColumnDefinition.Amount("CostOpen", frmAssetRegister.Lit("تكلفة أول المدة", "Cost – open"), ReportHeaders.CostCaption, 130);
            yield return ReportColumnDefinition.Amount("Additions", frmAssetRegister.Lit("إضافات", "Add"), ReportHeaders.CostCaption, 120);
            yield return ReportColumnDefinition.Amount("Disposals", frmAssetRegister.Lit("استبعاد", "Disp."), ReportHeaders.CostCaption, 130);
            yield return ReportColumnDefinition.Amount("HfsShare", frmAssetRegister.Lit("محوّل HFS", "HFS"), ReportHeaders.CostCaption, 120);
            yield return ReportColumnDefinition.Amount("CostClose", frmAssetRegister.Lit("تكلفة آخر المدة", "Cost – close"), ReportHeaders.CostCaption, 130);

            yield return ReportColumnDefinition.Amount("AccOpen", frmAssetRegister.Lit("مجمع إهلاك أول المدة", "Accum. – open"), ReportHeaders.Accum, 130);
            yield return ReportColumnDefinition.Amount("Dep", frmAssetRegister.Lit("إهلاك المدة", "Depr."), ReportHeaders.Accum, 120);
            yield return ReportColumnDefinition.Amount("AccDisp", frmAssetRegister.Lit("مجمع إهلاك المستبعد", "Accum. disp."), ReportHeaders.Accum, 110);
            yield return ReportColumnDefinition.Amount("AccClose", frmAssetRegister.Lit("مجمع إهلاك آخر المدة", "Accum. – close"), ReportHeaders.Accum, 130);
            yield return ReportColumnDefinition.Amount("Imp", frmAssetRegister.Lit("خسائر الانخفاض", "Impairment"), null, 130);
            yield return ReportColumnDefinition.Amount("Net", frmAssetRegister.Lit("صافي القيمة الدفترية", "Net book value"), null, 140);
        }

        /// <summary>
        /// The base request may be null, for example when there is nothing to output, so landscape
        /// is set only on a real request; it leaves room for fourteen columns.
        /// </summary>
        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            ReportOutputRequest request = base.BuildOutputRequest(action);
            if (request != null) request.PreferLandscape = true;
            return request;
        }
    }
}
