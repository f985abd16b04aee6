/*
 * Builds the general ledger report screen, in which each account's movements appear under a
 * section row with its opening, debit, credit and closing amounts. ConfigureFilters sets up the
 * filter bar, including a category combo box whose list RefreshCategoriesAsync loads in the
 * background and restores once the filters are ready. LoadData runs off the UI thread: it fetches
 * the ledger DataSet, then turns the "kashf_hisab" table into section, header, leaf and total rows
 * plus a grand total. ApplyResult then removes drills the user may not open, fills the grid and
 * builds the summary chips. The print builder reuses the raw DataSet kept on the result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using App;
using RalveDor;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Builders;
using RalveDor.Classes;
using RalveDor.Models;

namespace ItemCatalog.Views
{
    /// <summary>دفتر الحسابات والحركات التفصيلية لكل حساب.</summary>
    internal sealed class GeneralLedgerStatementSurface : ReportSurfaceBase<LedgerReportSurface>
    {
        // مفاتيح خيارات الفلاتر (ثابتة للإنجليزية الداخلية للنظام - لا تُعرض للمستخدم).
        private const string KeyIncludeChildren = "includeChildren";
        private const string KeyHideZero = "hideZero";
        private const string KeyCategory = "cat";
        private const string KeyMode = "mode";

        /// <summary>
        /// Used for every number and date conversion here so that stored choice strings and parsed
        /// ids do not depend on the user's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Created in BuildContent and filled in ApplyResult.
        /// </summary>
        private StatementGrid _grid;
        private ComboBox _category;
        /// <summary>أثناء استعادة الفلاتر لا تُطلب إعادة جلب لكل خيار.</summary>
        private bool _restoringEditors;

        /// <summary>
        /// Starts with only the "All categories" entry (Id 0), so the combo box has a valid first
        /// item before RefreshCategoriesAsync replaces the list.
        /// </summary>
        private List<CategoryOption> _categories = new List<CategoryOption>
        {
            new CategoryOption { Id = 0, Code = string.Empty, Name = WpfNativeText.Get("جميع الفئات", "All categories") }
        };

        /// <summary>
        /// Passes the localized title and subtitle to the base surface; all other setup happens in
        /// the overrides below.
        /// </summary>
        public GeneralLedgerStatementSurface(DaqiqReportHost host, ReportPermissions permissions)
            : base(host, permissions, WpfNativeText.Get("الأستاذ", "Journal"),
                   WpfNativeText.Get("دفتر الحسابات والحركات التفصيلية", "Role-based account journal"))
        {
        }

        protected override string NoDataTitle => WpfNativeText.Get("لا توجد حسابات بهذه الفلاتر", "No accounts match the current filters");
        protected override string NoDataHint => WpfNativeText.Get("وسّع مدى التاريخ، أو اختر فلاتر أخرى.", "Widen the date range or choose different filters.");
        protected override string LoadFailedMessage => WpfNativeText.Get("تعذر تحميل الأستاذ", "Could not load the journal");

        /// <summary>
        /// Order matters: the built-in fields are added first, then the custom category box, then
        /// the toggles, mode choice and cost center.
        /// </summary>
        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            bar.UseFiscalYear(WpfNativeText.Get("السنة المالية", "Fiscal year"))
               .UseDateRange(ReportDateMode.Range, null)
               .UseAccount(WpfNativeText.Get("حساب الأستاذ", "Journal account"),
                           WpfNativeText.Get("اختر الحساب الذي تريد كشف حركاته", "Pick the account to open."), includeMainAccounts: true);

            _category = new ComboBox
            {
                Height = 38,
                FontFamily = ReportGlyphs.UiFont,
                Background = ReportBrushes.Surface,
                BorderBrush = ReportBrushes.Line,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 4, 8, 4),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Center,
                DisplayMemberPath = nameof(CategoryOption.Display),
                ItemsSource = _categories,
                SelectedIndex = 0
            };
            AutomationProperties.SetName(_category, WpfNativeText.Get("فئة الحساب", "Account category"));
            // While RefreshCategoriesAsync swaps the items and restores the saved selection, the
            // flag suppresses this reload, so restoring does not trigger a fetch for each change.
            _category.SelectionChanged += (sender, args) => { if(!_restoringEditors) ReloadIfLoaded(); };
            bar.AddCustomField(WpfNativeText.Get("الفئة", "Category"), _category, 1.1, 180);

            // Both toggles default to true, and LoadData and ApplyResult read them with the same
            // default of true.
            bar.AddToggle(KeyIncludeChildren, WpfNativeText.Get("مع الحسابات الفرعية", "Include children"), true, WpfNativeText.Get("اختياري.", "Optional."))
               .AddToggle(KeyHideZero, WpfNativeText.Get("إخفاء الحسابات بلا حركة", "Hide inactive"), true, WpfNativeText.Get("لا تظهر الحسابات الخالية من الحركات في هذه الفترة.", "Accounts without movement in this period are hidden."))
               .AddChoice(KeyMode, WpfNativeText.Get("نوع ميزان المراجعة", "Trial balance type"), new[]
               {
                   ReportOptions.Item(nameof(KashfHisab.TrialBalanceMode.TransactionsOnly), WpfNativeText.Get("ملخص الحركات كما في القيود", "Transactions only")),
                   ReportOptions.Item(nameof(KashfHisab.TrialBalanceMode.AfterClosing), WpfNativeText.Get("المحاسبي بعد القيود الافتتاحية والإقفال", "Accounting after opening/closing"))
               }, nameof(KashfHisab.TrialBalanceMode.TransactionsOnly),
               WpfNativeText.Get("يحدد هل تُحتسب القيود الافتتاحية والإقفال.", "Choose whether opening and closing entries are included."), true)
               .UseCostCenter(WpfNativeText.Get("مركز الكلفة", "Cost center"));
            // Lets the cost center filter include child centers; ApplyResult passes
            // IncludeChildCenters on to the account drill.
            bar.CostCenter.AllowIncludeChildren = true;

            // The category box is not a built-in filter, so its id is written into the query
            // choices here as an invariant string, for example "12", or "0" when nothing is
            // selected. This lets it be saved with the filter state and parsed by LoadData and
            // RefreshCategoriesAsync. The caption is left empty.
            bar.QueryBuilding += builder =>
            {
                CategoryOption c = _category.SelectedItem as CategoryOption;
                builder.Choices[KeyCategory] = (c != null ? c.Id : 0).ToString(System.Globalization.CultureInfo.InvariantCulture);
                builder.ChoiceCaptions[KeyCategory] = string.Empty;
            };

            // Changing the hide-inactive toggle reloads the report at once if it is already
            // loaded.
            CheckBox hideZero = bar.ToggleBox(KeyHideZero);
            hideZero.Checked += (sender, args) => ReloadIfLoaded();
            hideZero.Unchecked += (sender, args) => ReloadIfLoaded();
        }

        /// <summary>
        /// PrimaryGrid is assigned so the base class can use this grid. Clicking a row's drill
        /// opens whatever drill object LoadData attached to it, either an account statement or a
        /// journal entry.
        /// </summary>
        protected override UIElement BuildContent()
        {
            // الترتيب مقفل فلا يؤثر ترتيب عمود في الطباعة/التصدير.
            _grid = new StatementGrid
            {
                AllowSorting = false,
                CodeHeader = WpfNativeText.Get("رقم الحساب", "Account no."),
                CodeWidth = 54,
                CaptionHeader = WpfNativeText.Get("الوصف", "Description"),
                CaptionMinWidth = 280
            };
            _grid.DrillRequested += row => OpenDrill(row.Drill);
            PrimaryGrid = _grid;
            return _grid;
        }

        /// <summary>
        /// Category loading waits until the filter bar is ready, because RefreshCategoriesAsync
        /// reads Filters.SavedState to restore the previous category.
        /// </summary>
        protected override async Task OnFiltersReadyAsync()
        {
            await RefreshCategoriesAsync();
        }

        private async Task RefreshCategoriesAsync()
        {
            try
            {
                // The token and saved state are captured before the await, so the background load
                // and the later restore use the values from the start of the call.
                CancellationToken token = LifetimeToken;
                ReportFilterState saved = Filters.SavedState;
                List<CategoryOption> loaded = await Task.Run(() => LoadCategoriesSnapshot(token), token);
                // The surface may have closed while the load ran; in that case the combo box is
                // left untouched.
                if (IsClosed) return;

                _categories = loaded;
                // If there is no saved value or it fails to parse, savedCategory stays 0 and the
                // selection falls back to the first entry, "All categories".
                int savedCategory = 0;
                if (saved != null && saved.Choices.TryGetValue(KeyCategory, out string vc))
                {
                    int.TryParse(vc, NumberStyles.Integer, Inv, out savedCategory);
                }
                _restoringEditors = true;
                try
                {
                    _category.ItemsSource = _categories;
                    // The fallback _categories[0] always exists, because LoadCategoriesSnapshot
                    // always puts the Id 0 entry first. A saved id that no longer exists, for
                    // example 9 after that category was removed, therefore resets to "All
                    // categories".
                    _category.SelectedItem = _categories.FirstOrDefault(c => c.Id == savedCategory) ?? _categories[0];
                }
                finally
                {
                    _restoringEditors = false;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other failure is logged as a warning and the previous list stays in place;
                // the report still works, with only "All categories" available if nothing was
                // loaded before.
                if (IsClosed) return;
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Reporting,
                    WpfNativeText.Get("تحميل فئات الحسابات", "Loading account categories"),
                    WpfNativeText.Get("الأستاذ", "Journal"), null,
                    WpfNativeText.Get("تعذر تحميل فئات الحسابات.", "Could not load account categories."),
                    null, null, null, DaqiqErrorSeverity.Warning);
            }
        }

        /// <summary>
        /// Runs on a thread pool thread inside Task.Run and only reads the lookup DataTable,
        /// without touching UI objects.
        /// </summary>
        private static List<CategoryOption> LoadCategoriesSnapshot(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            AccountCategory bl = new AccountCategory();
            bl.Data_Get_Lkp();
            List<CategoryOption> loaded = new List<CategoryOption>
            {
                new CategoryOption { Id = 0, Code = string.Empty, Name = WpfNativeText.Get("جميع الفئات", "All categories") }
            };
            DataTable lookup = bl.Dt_Get_Lkp;
            if (lookup != null)
            {
                foreach (DataRow row in lookup.Rows)
                {
                    // Rows with a missing or null id column, or an id of zero or less, are
                    // skipped, so they cannot clash with the Id 0 "All" entry.
                    int id = row.Table.Columns.Contains("AccCateg_ID") && row["AccCateg_ID"] != DBNull.Value ? Convert.ToInt32(row["AccCateg_ID"], Inv) : 0;
                    if (id > 0)
                    {
                        loaded.Add(new CategoryOption
                        {
                            Id = id,
                            Code = row.Table.Columns.Contains("AccCateg_Code")
                                ? Convert.ToString(row["AccCateg_Code"], Inv) ?? string.Empty : string.Empty,
                            Name = row.Table.Columns.Contains("AccCateg_Name")
                                ? Convert.ToString(row["AccCateg_Name"], Inv) ?? string.Empty : string.Empty
                        });
                    }
                }
            }
            return loaded;
        }

        /// <summary>
        /// Runs off the UI thread, and the cancellation token is checked after the fetch and before
        /// each row. An id of 0 for the account, category or fiscal year is passed as null, which
        /// means no filter on that field.
        /// </summary>
        protected override LedgerReportSurface LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            int categoryId;
            int.TryParse(query.Choice(KeyCategory, "0"), NumberStyles.Integer, Inv, out categoryId);
            // The mode choice is compared case-insensitively and defaults to TransactionsOnly, so
            // any value other than AfterClosing selects transactions-only mode.
            bool afterClosing = string.Equals(query.Choice(KeyMode, nameof(KashfHisab.TrialBalanceMode.TransactionsOnly)), nameof(KashfHisab.TrialBalanceMode.AfterClosing),
                                              StringComparison.OrdinalIgnoreCase);

            KashfHisab kashfHisabBl = new KashfHisab();
            DataSet ledgerData = kashfHisabBl.GetGeneralLedgerReportData(
                query.DateFrom,
                query.DateTo,
                query.AccountId > 0 ? query.AccountId : (int?)null,
                query.Toggle(KeyIncludeChildren, true),
                categoryId > 0 ? categoryId : (int?)null,
                query.Toggle(KeyHideZero, true),
                KashfHisab.IncludesClosingEntries(afterClosing ? KashfHisab.TrialBalanceMode.AfterClosing : KashfHisab.TrialBalanceMode.TransactionsOnly),
                DaqiqRegHeadKinds.Closing,
                query.FiscalYearId > 0 ? query.FiscalYearId : (int?)null,
                query.CostCenterId,
                false);

            cancellationToken.ThrowIfCancellationRequested();

            LedgerReportSurface result = new LedgerReportSurface { Data = ledgerData };
            DataTable ledgerTable = ledgerData != null && ledgerData.Tables.Contains("kashf_hisab") ? ledgerData.Tables["kashf_hisab"] : null;
            // With no ledger table or no rows, the result has no rows; HasData then reports no
            // data, so the base shows the NoData title and hint.
            if (ledgerTable == null || ledgerTable.Rows.Count == 0)
            {
                return result;
            }
            ReportFormatHelper.NormalizeRegTypeColumn(ledgerTable, "Narration");

            // Collects every non-null amount shown in the report, plus the grand totals, so
            // ReportAmountFormat.ForValues can choose one number format for the whole grid.
            List<decimal> movementValues = new List<decimal>();
            StatementRow currentSection = null;
            // Starting at int.MinValue makes the first row open a section whatever its ID is.
            int currentId = int.MinValue;
            int sequence = 0;
            decimal grandDebit = 0m, grandCredit = 0m;

            foreach (DataRow row in ledgerTable.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int id = Int(row, "ID");
                string code = Str(row, "Acc_No");
                string name = Str(row, "Acc_Name");
                string rowType = Str(row, "_row_type");
                // The key links leaf rows to their section through ParentKey; for example, ID 42
                // gives "acct:42".
                string key = "acct:" + id.ToString(Inv);

                // Sections follow consecutive runs of the same ID. Rows with IDs 5, 5, 5 and 7
                // make two sections and give AccountCount 2. An ID that reappears after a
                // different one opens another section with the same key.
                if (id != currentId || currentSection == null)
                {
                    currentId = id;
                    result.AccountCount++;
                    currentSection = new StatementRow(StatementRowKind.Section,
                        string.IsNullOrWhiteSpace(code) ? name : code + " - " + name, 0)
                    {
                        Key = key,
                        // عنوان القسم يفتح كشف هذا الحساب نفسه.
                        Drill = id > 0
                            ? new AccountStatementDrill(id, code, name, query.DateFrom, query.DateTo,
                                query.FiscalYearId, query.CostCenterId, query.IncludeChildCenters)
                            : null
                    };
                    result.Rows.Add(currentSection);
                }

                // Every source row becomes a child row at level 1 under the current section. The
                // row type read above can then turn it into a header or total row. Tag keeps the
                // source DataRow.
                StatementRow movement = new StatementRow(StatementRowKind.Leaf, Str(row, "NrationalBalance"), 1) { ParentKey = key, Tag = row };
                // The string keys given to Set must match the column keys in BuildColumns,
                // otherwise the values do not show in the grid.
                movement.Set("تاريخ الحركة", row["Entry_Date"] is DateTime ? (DateTime)row["Entry_Date"] : (DateTime?)null)
                        .Set("البيان", Str(row, "Narration"))
                        .Set("الرصيد النهائي", Dec(row, "NrationalBalance0"))
                        .Set("مركز الكلفة", Str(row, "cost_center_label"));
                decimal? opening = Dec(row, "Debit0");
                decimal? debit = Dec(row, "Credit0");
                decimal? credit = Dec(row, "Fcy_Debit0");
                decimal? balance = Dec(row, "NrationalBalance0");
                // Null amounts are left out, so they do not affect the format chosen later.
                Track(movementValues, opening, debit, credit, balance);

                // The opening-balance row becomes a header, and its amount is also copied onto the
                // section row so it is visible when the section is collapsed.
                if (string.Equals(rowType, "الرصيد الافتتاحي", StringComparison.OrdinalIgnoreCase))
                {
                    movement.Kind = StatementRowKind.Header;
                    movement.Set("الرصيد الافتتاحي", opening);
                    currentSection.Set("الرصيد الافتتاحي", opening);
                }
                else if (string.Equals(rowType, "total", StringComparison.OrdinalIgnoreCase))
                {
                    movement.Kind = StatementRowKind.Total;
                    movement.Caption = JoinNonEmpty(Str(row, "Narration"), Str(row, "NrationalBalance"));
                    movement.Set("تاريخ الحركة", null).Set("البيان", null).Set("مدين", debit).Set("دائن", credit);
                    currentSection.Set("مدين", debit).Set("دائن", credit).Set("الرصيد النهائي", balance)
                                  .Set("مركز الكلفة", Str(row, "cost_center_label"));
                    grandDebit += debit ?? 0m;
                    grandCredit += credit ?? 0m;
                }
                else
                {
                    // Only ordinary movements are numbered and counted, so sequence runs 1, 2, 3
                    // across the whole report and does not restart for each account.
                    sequence++;
                    result.TransactionCount++;
                    movement.Code = sequence.ToString(Inv);
                    if (string.IsNullOrWhiteSpace(movement.Caption)) movement.Caption = Str(row, "Narration");
                    movement.Set("رقم اليومية", Str(row, "voucher_no")).Set("مدين", debit).Set("دائن", credit);
                    int journalId = Int(row, "Entry_Id");
                    // A journal drill is attached only for a positive entry id other than
                    // int.MaxValue; other movements cannot be drilled.
                    if (journalId > 0 && journalId != int.MaxValue)
                    {
                        movement.Drill = new JournalEntryDrill(journalId, Str(row, "voucher_no"));
                    }
                }
                result.Rows.Add(movement);
            }

            // For example, 3 accounts with 12 movements give a caption ending "3 حساباً، 12 حركة
            // تفصيلية".
            result.Total = new StatementRow(StatementRowKind.Grand,
                "الأستاذ: " + result.AccountCount.ToString(Inv) + " حساباً، " + result.TransactionCount.ToString(Inv) + " حركة تفصيلية", 0) { Key = "ledger:total" };
            result.Total.Set("مدين", grandDebit).Set("دائن", grandCredit);
            // The grand totals are usually the largest amounts, so they are added to the sample
            // that the format is chosen from.
            movementValues.Add(grandDebit);
            movementValues.Add(grandCredit);
            result.Format = ReportAmountFormat.ForValues(movementValues, null);
            return result;
        }

        protected override bool HasData(LedgerReportSurface result) => result != null && result.Rows.Count > 0;

        protected override void ApplyResult(ReportQuery query, LedgerReportSurface result)
        {
            // Permission is checked once for each drill kind using a sample drill with id 1, and
            // is not checked again for every row.
            bool canDrillJournal = CanDrill(new JournalEntryDrill(1, string.Empty));
            bool canDrillAccount = CanDrill(new AccountStatementDrill(1, string.Empty, string.Empty, query.DateFrom, query.DateTo, 0, 0, false));
            foreach (StatementRow row in result.Rows)
            {
                if ((row.Drill is JournalEntryDrill && !canDrillJournal)
                    || (row.Drill is AccountStatementDrill && !canDrillAccount))
                {
                    // Drills the user may not open are removed before ShowDrillColumn is computed,
                    // so the drill column is hidden when no drill remains.
                    row.Drill = null;
                }
            }
            _grid.AmountFormat = result.Format;
            _grid.ShowDrillColumn = result.Rows.Any(row => row.Drill != null);
            _grid.SetColumns(BuildColumns());
            // The grand total footer is passed only when there are rows.
            _grid.SetRows(result.Rows, result.Rows.Count > 0 ? new[] { result.Total } : null);

            List<ReportChip> chips = new List<ReportChip>
            {
                new ReportChip(ReportGlyphs.Calendar, WpfNativeText.Get("الفترة", "Range"),
                    WpfNativeText.Get("من", "From ") + query.DateFrom.ToString("yyyy/MM/dd", Inv) + WpfNativeText.Get(" إلى ", " to ") + query.DateTo.ToString("yyyy/MM/dd", Inv),
                    ReportChipTone.Neutral)
            };
            if (query.AccountId > 0)
            {
                chips.Add(new ReportChip(ReportGlyphs.Account, WpfNativeText.Get("حساب الأستاذ", "Journal account"),
                    (query.AccountCode.Length > 0 ? query.AccountCode + " - " : string.Empty) + query.AccountName + (query.Toggle(KeyIncludeChildren, true) ? WpfNativeText.Get(" مع الفروع", " with children") : string.Empty),
                    ReportChipTone.Info));
            }
            int categoryId;
            int.TryParse(query.Choice(KeyCategory, "0"), NumberStyles.Integer, Inv, out categoryId);
            if (categoryId > 0)
            {
                // If the category list has not loaded or no longer holds this id, the chip shows
                // "Category #" followed by the id instead of a name.
                CategoryOption category = _categories.FirstOrDefault(c => c.Id == categoryId);
                chips.Add(new ReportChip(ReportGlyphs.Account, WpfNativeText.Get("الفئة", "Category"),
                    category != null ? category.Display : WpfNativeText.Get("فئة رقم ", "Category #") + categoryId.ToString(Inv), ReportChipTone.Info));
            }
            if (query.Toggle(KeyHideZero, true))
            {
                chips.Add(new ReportChip(WpfNativeText.Get("العرض", "View"), string.Empty,
                    WpfNativeText.Get("يُخفى الراكد من الحسابات", "Inactive accounts hidden"), ReportChipTone.Neutral));
            }
            if (query.FiscalYear != null)
            {
                // Inserted at index 0 so the fiscal year chip comes before the date range chip.
                chips.Insert(0, new ReportChip(null, WpfNativeText.Get("السنة المالية", "Fiscal year"),
                           query.FiscalYear.Name + WpfNativeText.Get(" السجل التاريخي", " Archived"), ReportChipTone.Neutral));
            }
            if (query.CostCenterId > 0)
            {
                chips.Add(new ReportChip(null, WpfNativeText.Get("مركز الكلفة", "Cost center"), query.CostCenterCaption, ReportChipTone.Info));
            }
            // Uses the same comparison as LoadData, so the chip always names the mode the data was
            // loaded with.
            bool afterClosing = string.Equals(query.Choice(KeyMode, nameof(KashfHisab.TrialBalanceMode.TransactionsOnly)), nameof(KashfHisab.TrialBalanceMode.AfterClosing), StringComparison.OrdinalIgnoreCase);
            chips.Add(new ReportChip(null, string.Empty, afterClosing
                ? WpfNativeText.Get("المحاسبي بعد القيود الافتتاحية والختامية", "Accounting after opening and closing entries")
                : WpfNativeText.Get("ملخص الحركات كما في القيود", "Transactions as entered"), ReportChipTone.Neutral));
            SetChips(chips);
            Shell.SetValidation(ReportValidationState.Empty);
        }

        /// <summary>
        /// Printing uses the raw DataSet kept on the result rather than the grid rows. It throws
        /// when no loaded result, DataSet or query is available.
        /// </summary>
        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            return new DelegateReportPrintBuilder((request, settings) =>
            {
                LedgerReportSurface result = request.Payload as LedgerReportSurface;
                if (result == null || result.Data == null || request.Query == null)
                {
                    throw new InvalidOperationException(WpfNativeText.Get("لا توجد بيانات مهيأة للطباعة.", "No prepared data to print."));
                }
                return GeneralLedgerStatementReportBuilder.Build(result.Data, new GeneralLedgerPrintRequest(
                    ReportTemplates.ToStatement(settings.Template), request.Query.DateFrom, request.Query.DateTo,
                    StatementPrintRequest.CurrentCompanyName));
            }, null);
        }

        /// <summary>
        /// The base may return null, and in that case there is nothing to adjust. Otherwise the
        /// official template and landscape layout are made the defaults, leaving room for the eight
        /// columns.
        /// </summary>
        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            ReportOutputRequest request = base.BuildOutputRequest(action);
            if (request != null)
            {
                request.DefaultTemplate = DaqiqPrintTemplate.Official;
                request.PreferLandscape = true;
            }
            return request;
        }

        /// <summary>
        /// These Arabic keys are the ones LoadData uses with Set, so a key must be renamed in both
        /// places. The widths and print weights control the screen and print layout.
        /// </summary>
        private static IEnumerable<ReportColumnDefinition> BuildColumns()
        {
            yield return ReportColumnDefinition.Date("تاريخ الحركة", "Entry date", 104);
            yield return new ReportColumnDefinition("رقم اليومية", "Voucher no.", ReportColumnKind.Code) { Width = 104, PrintWeight = .9f };
            yield return new ReportColumnDefinition("البيان", "Description", ReportColumnKind.Text) { Width = 118, MinWidth = 90, PrintWeight = 1f };
            yield return ReportColumnDefinition.Amount("الرصيد الافتتاحي", "Opening balance", null, 130);
            yield return ReportColumnDefinition.Amount("مدين", "Debit", null, 124);
            yield return ReportColumnDefinition.Amount("دائن", "Credit", null, 124);
            ReportColumnDefinition closing = ReportColumnDefinition.Amount("الرصيد النهائي", "Closing balance", null, 132);
            // Negative closing balances are shown without the negative colour.
            closing.ColorNegative = false;
            yield return closing;
            yield return new ReportColumnDefinition("مركز الكلفة", "Cost center", ReportColumnKind.Text) { Width = 86, MinWidth = 72, PrintWeight = .7f };
        }

        /// <summary>
        /// Adds only the values that have a value; nulls are skipped.
        /// </summary>
        private static void Track(List<decimal> values, params decimal?[] nullable)
        {
            foreach (decimal? value in nullable)
            {
                if (value.HasValue) values.Add(value.Value);
            }
        }

        /// <summary>
        /// For example, ("", "x") gives "x", and ("Total", "Cash") gives "Total - Cash". If both
        /// are blank, it returns b or an empty string.
        /// </summary>
        private static string JoinNonEmpty(string a, string b)
        {
            const string Sep = " - ";
            if (string.IsNullOrWhiteSpace(a)) return b ?? string.Empty;
            if (string.IsNullOrWhiteSpace(b)) return a;
            return a + Sep + b;
        }

        /// <summary>
        /// Returns an empty string when the column is missing or null, so callers never get null
        /// back.
        /// </summary>
        private static string Str(DataRow row, string column)
        {
            return row.Table.Columns.Contains(column) && row[column] != DBNull.Value ? Convert.ToString(row[column], Inv) ?? string.Empty : string.Empty;
        }

        /// <summary>
        /// Returns 0 when the column is missing, null or cannot be converted; LoadData treats an id
        /// of 0 as no id.
        /// </summary>
        private static int Int(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value) return 0;
            try { return Convert.ToInt32(row[column], Inv); }
            catch (FormatException) { return 0; }
            catch (InvalidCastException) { return 0; }
            catch (OverflowException) { return 0; }
        }

        /// <summary>
        /// A missing column gives null, and that amount is then skipped by Track.
        /// </summary>
        private static decimal? Dec(DataRow row, string column)
            => row.Table.Columns.Contains(column) ? ReportAmountFormat.ToDecimal(row[column]) : (decimal?)null;

        /// <summary>
        /// One entry in the category combo box; Id 0 stands for "no category filter".
        /// </summary>
        private sealed class CategoryOption
        {
            public int Id;
            public string Code;
            public string Name;
            /// <summary>
            /// Id 0 always shows the localized "All categories". Other entries show "Code - Name",
            /// or just the name when there is no code.
            /// </summary>
            public string Display => Id != 0 ? (string.IsNullOrWhiteSpace(Code) ? Name : Code + " - " + Name) : WpfNativeText.Get("جميع الفئات", "All categories");
            /// <summary>
            /// Returns Display, so the entry shows its display text wherever ToString is used.
            /// </summary>
            public override string ToString() => Display;
        }
    }
}
