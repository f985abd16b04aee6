/*
 * Presents four replenishment reports picked from a kind combo: plan suggestions for a run,
 * on-order shipments, planning accuracy and per-run classification. ConfigureFilters builds the
 * kind, run and late-only filters and writes their values into the query. OnFiltersReadyAsync then
 * fills the run list off the UI thread; if that load fails, ValidateQuery blocks the run-scoped
 * kinds until a retry succeeds. LoadData sends the parsed kind to one loader, which fills a
 * ReportSection with a table, headline, info text and subtitle, and ApplyResult rebuilds the grid
 * columns and stat cards from it. Print, export and WhatsApp sharing all reuse the last loaded
 * section and the per-kind column list from BuildDefinitions.
 */
namespace App.Transfers.Views
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using DevExpress.Utils;
    using DevExpress.XtraReports.UI;
    using RalveDor.AppClasses.Replenishment;
    using RalveDor.AppClasses.Sharing;
    using RalveDor.AppForms.WpfNative;
    using RalveDor.AppForms.WpfNative.Reports;
    using RalveDor.AppReports.Common;
    using RalveDor.Classes;
    using RalveDor.Models;
    using ItemCatalog.Views;
    using Localization2;
    using Messages;
    using SalesStatements;
    using static RalveDor.AppReports.Common.StandardGridPrintExportService;

    /// <summary>
    /// تقارير التخطيط والاستيراد.
    /// قراءة فقط عبر ReplenishmentReportsService/ReplenishmentRunService.
    /// </summary>
    internal sealed class ReplenishmentReportScreen : ReportSurfaceBase<ReportSection>
    {
        /// <summary>
        /// Report kind codes. They equal the combo keys "0" to "3" created in ConfigureFilters, and
        /// ParseInt maps anything outside 0..3 back to ReportPlan, so these four values are the
        /// only kinds the loaders and column builders receive.
        /// </summary>
        public const int ReportPlan = 0;
        public const int ReportShipments = 1;
        public const int ReportAccuracy = 2;
        public const int ReportClassification = 3;

        private const string ScreenKey = "FrmReplenishmentReports";
        private const string ScreenTitle = "تقارير التخطيط والاستيراد";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Keys under which QueryBuilding stores choices and captions. ValidateQuery, LoadData,
        /// ResolveRunId and RunLabel read the same keys back from the query, so renaming only one
        /// side makes the reader fall back to its default.
        /// </summary>
        private const string KeyKind = "kind";
        private const string KeyRun = "run";
        private const string KeyRunName = "run.name";
        private const string KeyLateOnly = "lateOnly";

        private ComboBox _kind;
        private ComboBox _run;
        private ReportFilterField _runField;
        private CheckBox _lateOnly;
        /// <summary>
        /// Set when the last run-list load threw and cleared by the next successful load. While it
        /// is set, opening the run drop-down retries the load and ValidateQuery rejects the plan
        /// and classification kinds.
        /// </summary>
        private bool _runsFailed;
        /// <summary>
        /// Arabic reason text from the last failed run-list load, shown in the run field hint;
        /// reset to null after a successful load.
        /// </summary>
        private string _runsError;
        /// <summary>
        /// True only while LoadRunsForKindAsync is running, so repeated drop-down openings cannot
        /// start a second load on top of one already in flight.
        /// </summary>
        private bool _loadingRuns;

        /// <summary>
        /// يُعيد محاولة تحميل قائمة العمليات ما لم يكن تحميلٌ جارياً.
        /// </summary>
        private async void RetryLoadRuns()
        {
            if (_loadingRuns) { return; }
            // Being async void, this method has no caller to observe an exception, so anything
            // escaping the load is caught and reported here instead of being rethrown on the UI
            // synchronization context.
            try
            {
                await LoadRunsForKindAsync();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, MessageTexts.iD(), ScreenKey, null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// يُفعّل حقل العملية لنوعي «خطة التخطيط» و«تحليل الفئة». في الأنواع 1
        /// (المشحونات) و2 (الدقة) لا معنى للعملية — تبقى مرئية لكن مقفلة كي لا
        /// يظن المستخدم أن تغييرها يغير التقرير.
        /// </summary>
        private void UpdateRunScopeEnabled()
        {
            // A missing selection is treated as "0". The key then goes through ParseInt, so an
            // unexpected key also falls back to the plan kind and leaves the run combo enabled.
            var kind = ParseInt(ReportHelpers2.GetSelectedLookupItem(_kind) == null ? "0" : ReportHelpers2.GetSelectedLookupItem(_kind).Key);
            if (_run != null) { _run.IsEnabled = kind == ReportPlan || kind == ReportClassification; }
            // The late-only toggle only changes what LoadShipments asks for, so it is enabled for
            // kind 1 alone.
            if (_lateOnly != null) { _lateOnly.IsEnabled = kind == ReportShipments; }
        }

        protected override string ValidateQuery(ReportQuery query)
        {
            // When the query has no kind choice, the kind defaults to "0" (plan).
            var kind = ParseInt(query.Choice(KeyKind, ReportPlan.ToString(Inv)));
            // Only kinds 0 and 3 depend on a run, so a failed run-list load blocks just those;
            // shipments and accuracy still load. Every other case returns null.
            if (_runsFailed && (kind == ReportPlan || kind == ReportClassification))
            {
                return "تعذر تحميل قائمة عمليات التخطيط؛ أعد استلامها من «تخطيط التعبئة» ثم «عرض».";
            }
            return null;
        }

        private static int ParseInt(string text)
        {
            int value;
            // Non-numeric, negative or above-3 text gives ReportPlan. For example "2" gives 2,
            // while "7", "-1" and "abc" all give 0.
            if (!int.TryParse(text, NumberStyles.Integer, Inv, out value) || value < 0 || value > 3)
            {
                return ReportPlan;
            }
            return value;
        }

        public ReplenishmentReportScreen(MelroliaReportHost host, ReportPermissions permissions)
            : base(host, permissions, ScreenKey, ScreenTitle)
        {
        }

        /// <summary>
        /// The report loads as soon as the screen opens, without waiting for the user to press the
        /// show button.
        /// </summary>
        protected override bool AutoLoadOnOpen { get { return true; } }
        protected override string NoDataTitle { get { return "لا توجد بيانات"; } }
        /// <summary>
        /// Comes from the last applied result's info text, stored in ApplyResult.
        /// </summary>
        protected override string NoDataHint { get { return _noDataHint; } }
        protected override string LoadFailedMessage { get { return "تعذر تحميل التقرير"; } }

        private DataGrid _grid;
        private TextBlock _info;
        private TextBlock _statRows;
        private TextBlock _statHeadline;
        private TextBlock _shareStatus;
        private TextBox _phone;
        private Button _share;
        private string _noDataHint;

        #region بناء الفلاتر

        /// <summary>
        /// The order of steps matters. The QueryBuilding handler is attached before the saved kind
        /// is restored, and UpdateRunScopeEnabled runs last so the enabled states match the
        /// restored kind even when the restore fires no SelectionChanged, as happens when the saved
        /// kind equals the default "0".
        /// </summary>
        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            // The four keys match the ReportPlan..ReportClassification constants; "0" is the
            // initial selection.
            _kind = ReportHelpers2.CreateComboBox("نوع التقرير", new List<LookupItem>
            {
                new LookupItem("0", "خطة التخطيط — توصيات كل البنود"),
                new LookupItem("1", "المشحونات المتأخرة"),
                new LookupItem("2", "دقة التخطيط"),
                new LookupItem("3", "تحليل الفئة")
            }, "0");
            bar.AddCustomField("نوع التقرير", _kind, 1.6, 260);

            _run = ReportControlFactory.CreateComboBox();
            // TextSearch reads the Name property, so typing in the combo matches the run label
            // (date and row count) built in LoadRunsForKindAsync.
            TextSearch.SetTextPath(_run, "Name");
            AutomationProperties.SetName(_run, "عملية التخطيط");
            // Opening the drop-down after a failed load is the retry path. After a successful
            // load, opening it reloads nothing.
            _run.DropDownOpened += (s, e) => { if (_runsFailed) { RetryLoadRuns(); } };
            _runField = bar.AddCustomField("عملية التخطيط", _run, 1.6, 240);
            bar.AddToggle(KeyLateOnly, "عرض المتأخر فقط", false, "يظهر صف حالة الشحن مفصّلاً");
            _lateOnly = bar.ToggleBox(KeyLateOnly);

            _kind.SelectionChanged += (s, e) => UpdateRunScopeEnabled();

            // Runs each time a query is built. It always records the kind key and caption, and
            // always records the run key and name even for kinds that ignore them. Run and
            // late-only captions are filled only when the current kind uses them, so captions
            // exist only for filters that actually shape the report.
            bar.QueryBuilding += qb =>
            {
                // With nothing selected, the plan item is used so the kind key and caption are
                // never null.
                LookupItem kindChoice = ReportHelpers2.GetSelectedLookupItem(_kind)
                    ?? new LookupItem("0", "خطة التخطيط — توصيات كل البنود");
                int kindValue = ParseInt(kindChoice.Key);
                qb.Choices[KeyKind] = kindChoice.Key;
                qb.ChoiceCaptions[KeyKind] = "النوع: " + kindChoice.Name;
                LookupItem run = ReportHelpers2.GetSelectedLookupItem(_run);
                // العملية تُعرض كنطاق فقط حيث تؤثر فعلاً (الأنواع 0 و3).
                bool runScopes = kindValue == ReportPlan || kindValue == ReportClassification;
                // With no run selected the key is "0", which ResolveRunId turns into a request for
                // the last run id.
                qb.Choices[KeyRun] = run == null ? "0" : run.Key;
                qb.Choices[KeyRunName] = run == null ? string.Empty : run.Name;
                qb.ChoiceCaptions[KeyRun] = runScopes && run != null ? "عملية التخطيط: " + run.Name : string.Empty;
                qb.ChoiceCaptions[KeyLateOnly] = kindValue == ReportShipments && _lateOnly != null && _lateOnly.IsChecked == true
                    ? "عرض المتأخر فقط" : string.Empty;
            };

            // Restores the kind saved with the filter bar state, if any, before enabling is
            // computed below.
            ReportHelpers2.SelectComboChoice(_kind, bar.SavedState, KeyKind);
            UpdateRunScopeEnabled();
        }

        protected override async Task OnFiltersReadyAsync()
        {
            // Runs once the filter bar exists. The run list is filled first, then the enabled
            // state is reapplied for the current kind.
            await LoadRunsForKindAsync();
            UpdateRunScopeEnabled();
        }

        /// <summary>
        /// يجلب قائمة عمليات التخطيط ويختار الأحدث حالما تتوفر.
        /// </summary>
        private async Task LoadRunsForKindAsync()
        {
            // Set before the background work and cleared in finally, so it is reset after success,
            // cancellation, failure and the early returns taken when the screen has closed.
            _loadingRuns = true;
            try
            {
                // The database call runs on a thread-pool thread under the screen's LifetimeToken.
                // Only the finished list returns to the UI thread, where the combo is filled.
                List<LookupItem> runs = await System.Threading.Tasks.Task.Run(() =>
                {
                    // Requests runs with 200 as the argument. Each row becomes an item whose Key
                    // is the Int64 value of the UiStrings.cfj() column as invariant text, and
                    // whose Name is the UiStrings.fgZ() date as yyyy-MM-dd, then " — ", then
                    // rows_count. For example, values 42 and 15 give Key "42" and a Name ending in
                    // " — 15". ResolveRunId later parses Key back as a long.
                    DataTable table = new ReplenishmentReportsService()
                        .GetRuns(200);
                    List<LookupItem> list = new List<LookupItem>();
                    foreach (DataRow row in table.Rows)
                    {
                        list.Add(new LookupItem(
                            System.Convert.ToInt64(row[UiStrings.cfj()], Inv).ToString(Inv),
                            System.Convert.ToDateTime(row[UiStrings.fgZ()], Inv).ToString("yyyy-MM-dd", Inv)
                                + " — " + System.Convert.ToInt32(row["rows_count"], Inv).ToString(Inv)));
                    }
                    return list;
                }, LifetimeToken);
                // The screen may have closed during the await; in that case the controls are left
                // untouched.
                if (IsClosed) { return; }
                _runsFailed = false;
                _runsError = null;
                _run.ItemsSource = runs;
                // The first returned row is selected. An empty list leaves no selection, so the
                // next query carries run "0".
                _run.SelectedIndex = runs.Count > 0 ? 0 : -1;
                // An empty list shows a warning hint pointing to the planning workflow; a
                // non-empty list clears any earlier hint, including a danger hint from a previous
                // failure.
                if (runs.Count == 0)
                {
                    _runField.SetHint("لا توجد عمليات تخطيط بعد — أنشئ واحدة «تخطيط التعبئة».",
                        ReportChipTone.Warning,
                        "ابدأ من الأبواب الرئيسة: «تخطيط التعبئة ← استلام من ملف الاستيراد ← إنشاء التوصيات».");
                }
                else
                {
                    _runField.SetHint(null, ReportChipTone.Neutral, null);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Logged only as a warning because the shipments and accuracy kinds can still be
                // shown without a run list.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, "LoadRunsAsync",
                    ScreenKey, null, "حدث خطأ أثناء تحميل قائمة عمليات التخطيط.", null, null, null,
                    MelroliaErrorSeverity.Warning);
                if (IsClosed) { return; }
                _runsFailed = true;
                _runsError = ReportLoadErrors.ArabicReason(ex);
                // Clearing ItemsSource removes runs from an earlier successful load, so no stale
                // run can be selected while the failure flag is set.
                _run.ItemsSource = null;
                _runField.SetHint("القائمة غير محمّلة", ReportChipTone.Danger,
                    (string.IsNullOrWhiteSpace(_runsError) ? "تعذر تحميل القائمة" : _runsError)
                    + Environment.NewLine + "تلميح: «تخطيط التعبئة ← استلام من ملف الاستيراد ← إنشاء التوصيات».");
            }
            finally
            {
                _loadingRuns = false;
            }
        }

        /// <summary>
        /// The default text is ReportPlan as text, "0". Like any unparsable or non-positive value,
        /// it triggers GetLastRunId. For example, run "17" gives 17, while a missing run or "0"
        /// asks the service for its last run. The result can still be 0 or negative, and LoadPlan
        /// and LoadClassification check for that before querying.
        /// </summary>
        private static long ResolveRunId(ReportQuery query)
        {
            long runId;
            if (!long.TryParse(query.Choice(KeyRun, ReportPlan.ToString(Inv)), NumberStyles.Integer, Inv, out runId) || runId <= 0)
            {
                runId = new ReplenishmentRunService(null).GetLastRunId();
            }
            return runId;
        }

        private static string RunLabel(ReportQuery query)
        {
            string name = query.Choice(KeyRunName, string.Empty);
            // Returns an empty string when no run name was recorded, so the subtitle is blank
            // rather than a bare prefix.
            return string.IsNullOrWhiteSpace(name) ? string.Empty : "عملية التخطيط: " + name;
        }

        #endregion

        #region بناء الواجهة

        /// <summary>
        /// Builds four rows: stat cards, the info bar, the share panel, and the grid card in the
        /// star row, which takes the remaining height. ApplyResult and ShareWhatsApp write to the
        /// fields assigned here, so this must run before any result is applied.
        /// </summary>
        protected override UIElement BuildContent()
        {
            var root = new Grid { Margin = new Thickness(10, 8, 10, 8) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var stats = new UniformGrid { Columns = 2, Margin = new Thickness(-6, 0, -6, 6) };
            _statRows = new TextBlock { Text = "0" };
            _statHeadline = new TextBlock { Text = UiStrings.EmptyMarker() };
            // _statRows shows the table's row count and _statHeadline shows the loader's headline;
            // ApplyResult sets both.
            stats.Children.Add(FormKit.StatCard(UiStrings.FID(), _statRows, UiStrings.BCh(), FormKit.SoftInfoBrush(), null));
            stats.Children.Add(FormKit.StatCard(UiStrings.Gpr(), _statHeadline, UiStrings.GpS(), FormKit.SoftInfoBrush(), null));
            root.Children.Add(stats);

            _info = new TextBlock { Text = UiStrings.Gps() };
            Border infoBar = FormKit.InfoBar(_info);
            infoBar.Margin = new Thickness(0, 0, 0, 6);
            Grid.SetRow(infoBar, 1);
            root.Children.Add(infoBar);

            FrameworkElement sharePanel = BuildSharePanel();
            Grid.SetRow(sharePanel, 2);
            root.Children.Add(sharePanel);

            _grid = FormKit.MakeGrid();
            Border card = FormKit.Card(new Thickness(0), 14, _grid);
            Grid.SetRow(card, 3);
            root.Children.Add(card);
            return root;
        }

        private FrameworkElement BuildSharePanel()
        {
            // LastChildFill gives the status text, added last, all the remaining width. With
            // ellipsis trimming, long share messages are cut off instead of pushing the button
            // aside.
            var panel = new DockPanel { Margin = new Thickness(0, 0, 0, 6), LastChildFill = true };
            var label = new TextBlock
            {
                Text = UiStrings.GpT(),
                Foreground = FormKit.MutedBrush(),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            DockPanel.SetDock(label, Dock.Left);
            panel.Children.Add(label);

            _phone = ReportHelpers2.CreateTextBox(UiStrings.GpT(), UiStrings.Gpt(), true);
            _phone.Width = 150;
            _phone.Height = 34;
            DockPanel.SetDock(_phone, Dock.Left);
            panel.Children.Add(_phone);

            _share = FormKit.OutlineActionButton(UiStrings.GpU(), 130, false);
            _share.Margin = new Thickness(8, 0, 0, 0);
            // Sharing exports a PDF of the report, so the button follows the print permission.
            // ShareWhatsApp checks the permission again on click.
            _share.IsEnabled = Permissions.CanPrint;
            _share.ToolTip = Permissions.CanPrint ? UiStrings.GpV() : UiStrings.Gpu();
            _share.Click += (s, e) => ShareWhatsApp();
            DockPanel.SetDock(_share, Dock.Left);
            panel.Children.Add(_share);

            _shareStatus = new TextBlock
            {
                Foreground = FormKit.MutedBrush(),
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(10, 0, 0, 0)
            };
            panel.Children.Add(_shareStatus);
            return panel;
        }

        #endregion

        #region تحميل التقرير

        protected override ReportSection LoadData(ReportQuery query, System.Threading.CancellationToken cancellationToken)
        {
            // The kind is parsed again from the query, so an unknown value loads the plan. Because
            // ParseInt limits kinds to 0..3, the final else only ever receives ReportAccuracy.
            int kind = ParseInt(query.Choice(KeyKind, ReportPlan.ToString(Inv)));
            var result = new ReportSection { Kind = kind };
            if (kind == ReportPlan) { LoadPlan(query, result); }
            else if (kind == ReportShipments) { LoadShipments(query, result); }
            else if (kind == ReportClassification) { LoadClassification(query, result); }
            else { LoadAccuracy(result); }
            // Cancellation is checked once, after the loader returns, so a cancel raised during
            // the service call takes effect only when the call finishes.
            cancellationToken.ThrowIfCancellationRequested();
            // A loader that left Table null gets an empty table here, which HasData then reports
            // as no data.
            if (result.Table == null) { result.Table = new DataTable(); }
            return result;
        }

        private static void LoadPlan(ReportQuery query, ReportSection result)
        {
            long runId = ResolveRunId(query);
            // A run id of 0 or less means neither a selected run nor a last run was found, so an
            // empty table with guidance is returned instead of querying suggestions.
            if (runId <= 0)
            {
                result.Table = new DataTable();
                result.Info = "تعذر تحديد عملية التخطيط؛ أنشئ واحدة من تبويب «تخطيط التعبئة» ثم «عرض».";
                return;
            }
            DataTable table = new ReplenishmentRunService(null).GetSuggestions(runId);
            // The display columns are added only if the service table lacks them. They are then
            // filled per row from numeric codes, so the grid and print show names instead of
            // codes.
            if (!table.Columns.Contains("UrgencyName"))
            {
                table.Columns.Add("UrgencyName", typeof(string));
            }
            if (!table.Columns.Contains("DecisionName"))
            {
                table.Columns.Add("DecisionName", typeof(string));
            }
            int urgent = 0;
            foreach (DataRow row in table.Rows)
            {
                int urgency = System.Convert.ToInt32(row[UiStrings.GOk()], CultureInfo.InvariantCulture);
                row["UrgencyName"] = MelroliaReplenishment.UrgencyName(urgency);
                row["DecisionName"] = MelroliaReplenishment.DecisionName(
                    System.Convert.ToInt32(row[UiStrings.GpY()], CultureInfo.InvariantCulture));
                // Rows whose urgency code is 2 are counted for the headline. For example, codes 0,
                // 2, 2 and 1 give "2 حرج".
                if (urgency == 2) { urgent++; }
            }
            // Commits the filled name cells so the rows are no longer in the Modified state.
            table.AcceptChanges();
            result.Table = table;
            result.Headline = urgent.ToString(CultureInfo.InvariantCulture) + " حرج";
            result.Info = "الملوّن باللون حالات عاجلة تحتاج تعبئة إسعافية؛ «تنبيه المعتمد» لا يبدّل البيانات التشغيلية، والطباعة (زر «طباعة» أسفل الشاشة: تقرير رسمي/مالي/فلتر) تحيط المسودّات بمعّيات رقمية مائية تلتصق بالأعمدة النصّية والرقمية معاً.";
            result.SubTitle = RunLabel(query);
        }

        private static void LoadShipments(ReportQuery query, ReportSection result)
        {
            // The toggle is passed to the service, which filters the rows; the late count below is
            // computed over whatever rows come back.
            bool lateOnly = query.Toggle(KeyLateOnly, false);
            DataTable table = new ReplenishmentReportsService().GetOnOrderDetail(lateOnly);
            int late = 0;
            foreach (DataRow row in table.Rows)
            {
                // A row counts as late only when DelayMinutes is non-null and positive. For
                // example, delays null, 0 and 35 give "1 متأخر".
                if (row["DelayMinutes"] != DBNull.Value && System.Convert.ToInt32(row["DelayMinutes"], CultureInfo.InvariantCulture) > 0)
                {
                    late++;
                }
            }
            result.Table = table;
            result.Headline = late.ToString(CultureInfo.InvariantCulture) + " متأخر";
            result.Info = lateOnly
                ? "المتأخر = مر وقته المتوقع ولم تصل البضاعة (حسب الاستيراد وحفظ التسجيلة)."
                : "عند استلام العملية تسجل حالة صحية مباشرة (في الوقت أو متأخر) متوافقة مع النظام.";
            result.SubTitle = lateOnly ? "عرض: المتأخر فقط" : "عرض الكل";
        }

        private static void LoadClassification(ReportQuery query, ReportSection result)
        {
            long runId = ResolveRunId(query);
            // Uses the same run-id guard as LoadPlan, with its guidance text taken from
            // UiStrings.GQC().
            if (runId <= 0)
            {
                result.Table = new DataTable();
                result.Info = UiStrings.GQC();
                return;
            }
            DataTable table = new ReplenishmentReportsService().GetClassification(runId);
            int matched = 0;
            foreach (DataRow row in table.Rows)
            {
                // Counts rows whose UiStrings.GQc() value, converted with invariant culture,
                // equals UiStrings.DBZ() under ordinal, case-sensitive string comparison.
                if (System.Convert.ToString(row[UiStrings.GQc()], CultureInfo.InvariantCulture) == UiStrings.DBZ())
                {
                    matched++;
                }
            }
            result.Table = table;
            result.Headline = matched.ToString(CultureInfo.InvariantCulture) + UiStrings.GQD();
            result.Info = UiStrings.GQd();
            result.SubTitle = RunLabel(query);
        }

        private static void LoadAccuracy(ReportSection result)
        {
            DataTable table = new ReplenishmentReportsService().GetPlanningAccuracy(50);
            int exceeded = 0;
            // Adds a text copy of the date shown under the expected-arrival header. DateTime
            // values become yyyy-MM-dd, and anything else is converted with invariant culture.
            // BuildOutputRequest uses this text column as the row key for the accuracy kind.
            if (!table.Columns.Contains(UiStrings.GQE())) { table.Columns.Add(UiStrings.GQE(), typeof(string)); }
            foreach (DataRow row in table.Rows)
            {
                // ExceededPlan values are summed, with DBNull counting as 0. For example, 1, null
                // and 1 give "2 تجاوز".
                exceeded += row["ExceededPlan"] == DBNull.Value ? 0 : System.Convert.ToInt32(row["ExceededPlan"], CultureInfo.InvariantCulture);
                row[UiStrings.GQE()] = row[UiStrings.fgZ()] is DateTime
                    ? ((DateTime)row[UiStrings.fgZ()]).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : System.Convert.ToString(row[UiStrings.fgZ()], CultureInfo.InvariantCulture);
            }
            table.AcceptChanges();
            result.Table = table;
            result.Headline = exceeded.ToString(CultureInfo.InvariantCulture) + " تجاوز";
            result.Info = "المتوقع والفعلي عند اكتمال العملية أو عند استلام البيانات التعيينية؛ تكاليف السرعة تظل قابلة للمراجعة والتعديل قبل الاعتماد.";
            result.SubTitle = "العمليات المكتملة فقط";
        }

        protected override bool HasData(ReportSection result)
        {
            // Zero rows count as no data, including the empty tables returned by the run-id
            // guards.
            return result != null && result.Table != null && result.Table.Rows.Count > 0;
        }

        protected override void ApplyResult(ReportQuery query, ReportSection result)
        {
            // The same DataGrid serves every kind, so the previous kind's columns are cleared
            // before the new set is added; otherwise columns would pile up.
            _grid.Columns.Clear();
            ConfigureColumnsForKind(result.Kind);
            _grid.ItemsSource = result.Table.DefaultView;
            _statRows.Text = result.Table.Rows.Count.ToString(CultureInfo.InvariantCulture);
            _statHeadline.Text = result.Headline;
            _info.Text = result.Info;
            _shareStatus.Text = string.Empty;
            // Stores the loader's info text as the no-data hint, or null when it is blank; the
            // NoDataHint property returns this value.
            _noDataHint = string.IsNullOrWhiteSpace(result.Info) ? null : result.Info;
            SetChips(ReportHelpers2.BuildHeaderChips(query, false));
            SetDynamicTitle("تقرير " + KindName(result.Kind));
        }

        /// <summary>
        /// For each kind, the fields are added in the same order that BuildDefinitions lists them
        /// after its RowNumber column. The two lists must change together, or the grid and the
        /// printed output will show different data.
        /// </summary>
        private void ConfigureColumnsForKind(int kind)
        {
            var grid = _grid;
            if (kind == ReportPlan)
            {
                FormKit.AddRoleColumn(grid, "ItemName", "الصنف", MelroliaColumnRole.PrimaryText, 200, null, false);
                FormKit.AddColumn(grid, "ItemBarcode", "الباركود", 105);
                FormKit.AddColumn(grid, "FamilyName", "العائلة", 75);
                FormKit.AddColumn(grid, "SupplierName", "المورد", 140);
                FormKit.AddColumn(grid, "NeedBeforeOrder", "الاحتياج قبل الطلب", 90, "n0", true);
                FormKit.AddColumn(grid, "SuggestedQty", "الكمية المقترحة", 90, "n0", true);
                FormKit.AddColumn(grid, "RoundedQty", "الكمية بعد التقريب", 90, "n0", true);
                FormKit.AddColumn(grid, "ExpectedArrivalUtc", "وصول متوقع", 100, "n0", true);
                FormKit.AddColumn(grid, "ExpectedStockOnArrival", "مخزون متوقع عند الوصول", 75, null, true);
                FormKit.AddColumn(grid, "NetNeed", "الاحتياج بعد المخزون", 95, "n0", true);
                FormKit.AddColumn(grid, "FinalQty", "الكمية النهائية", 105, "n2", false);
                FormKit.AddColumn(grid, "UnitPrice", "سعر الكرتون القاعدي", 105, "n2", false);
                FormKit.AddColumn(grid, "LineTotal", "إجمالي البند", 110, "n0", true);
                FormKit.AddColumn(grid, "IsUrgent", "حرج", 75);
                FormKit.AddColumn(grid, "ShippingTypeName", "نوع الشحن", 80);
                FormKit.AddColumn(grid, "UrgencyName", "الحالة", 120);
                FormKit.AddColumn(grid, "DecisionName", "القرار", 85);
            }
            else if (kind == ReportShipments)
            {
                FormKit.AddRoleColumn(grid, "ItemName", "الصنف", MelroliaColumnRole.PrimaryText, 200, null, false);
                FormKit.AddColumn(grid, "ItemBarcode", "الباركود", 110);
                FormKit.AddColumn(grid, "FamilyName", "العائلة", 80);
                FormKit.AddColumn(grid, "SuggestedQty", "الكمية المقترحة", 105, "n0", true);
                FormKit.AddColumn(grid, UiStrings.GQL(), UiStrings.GQl(), 120, "n0", true);
                FormKit.AddColumn(grid, UiStrings.GQM(), UiStrings.GoK(), 105, null, true);
                FormKit.AddColumn(grid, "UnitPrice", "سعر الكرتون القاعدي", 110, "n2", false);
                FormKit.AddColumn(grid, "DelayMinutes", "تأخر (دقيقة)", 100, null, true);
            }
            else if (kind == ReportClassification)
            {
                FormKit.AddRoleColumn(grid, "ItemName", "الصنف", MelroliaColumnRole.PrimaryText, 200, null, false);
                FormKit.AddColumn(grid, "ItemBarcode", "الباركود", 105);
                FormKit.AddColumn(grid, "FamilyName", "العائلة", 75);
                FormKit.AddColumn(grid, UiStrings.GQm(), "حرج", 150);
                FormKit.AddColumn(grid, "ProposedVerdict", "التصنيف", 130);
                FormKit.AddColumn(grid, "MonthlyDemand", "الاستهلاك/شهر", 115, "n0", true);
                FormKit.AddColumn(grid, "ExpectedArrivalUtc", "وصول متوقع", 105, "n0", true);
                FormKit.AddColumn(grid, "NeedBeforeOrder", "الاحتياج قبل الطلب", 95, "n0", true);
                FormKit.AddColumn(grid, "LineTotal", "إجمالي البند", 110, "n0", true);
                FormKit.AddRoleColumn(grid, UiStrings.GQP(), UiStrings.GQp(), MelroliaColumnRole.Description, 300, null, false);
            }
            else
            {
                // The accuracy grid binds the raw date column with a yyyy-MM-dd format. The text
                // copy added in LoadAccuracy is used only as the output key.
                FormKit.AddColumn(grid, UiStrings.fgZ(), "الوصول المتوقع", 140, "yyyy-MM-dd", false);
                FormKit.AddColumn(grid, "PredictedItemsCount", "المتوقع", 115, null, true);
                FormKit.AddColumn(grid, "rows_count", "ملء فعلاً", 95, null, true);
                FormKit.AddColumn(grid, "CarryoverItemsCount", "ترحّل", 95, null, true);
                FormKit.AddColumn(grid, "LineTotal", "خطأ التنبؤ", 125, "n0", true);
                FormKit.AddColumn(grid, "AccuracyPercent", "نسبة الدقة", 145, "n0", true);
                FormKit.AddColumn(grid, UiStrings.GQu(), UiStrings.GQV(), 95, UiStrings.EFM(), true);
                FormKit.AddColumn(grid, "SupplierImpactScope", "تأثير الأصناف 1 أو المشترين", 105, UiStrings.EFM(), true);
                FormKit.AddColumn(grid, "ExceededPlan", "تجاوز الخطة", 100, null, true);
            }
        }

        /// <summary>
        /// Any value other than 1, 2 or 3 falls through to the plan name, the same fallback
        /// ParseInt uses.
        /// </summary>
        private static string KindName(int kind)
        {
            if (kind == ReportShipments) { return "المشحونات المتأخرة"; }
            if (kind == ReportAccuracy) { return "دقة التخطيط"; }
            if (kind == ReportClassification) { return "تحليل الفئة"; }
            return "خطة التخطيط";
        }

        private static string KindDocCode(int kind)
        {
            // Document codes per kind, used by the print context, the output request and the share
            // dialog title, with the same fallthrough to the plan code.
            if (kind == ReportShipments) { return UiStrings.BWr(); }
            if (kind == ReportAccuracy) { return UiStrings.BWV(); }
            if (kind == ReportClassification) { return UiStrings.GQX(); }
            return UiStrings.BWn();
        }

        private static global::RalveDor.AppReports.Common.StandardGridPrintExportService.ReportContext BuildPrintContext(ReportSection result)
        {
            // Shared by the print builder and WhatsApp sharing. It takes the kind's code and name,
            // the loader's subtitle, and always prefers landscape.
            return new global::RalveDor.AppReports.Common.StandardGridPrintExportService.ReportContext
            {
                Code = KindDocCode(result.Kind),
                Title = KindName(result.Kind),
                SubTitle = result.SubTitle,
                PreferLandscape = true
            };
        }

        #endregion

        #region طباعة/نسخة مالية/فلتر/تصدير

        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            // Works from LoadedResult, the section last applied, and returns null when nothing
            // with a table is loaded.
            ReportSection result = LoadedResult;
            if (result == null || result.Table == null) { return null; }
            List<ExportColumn> columns = BuildDefinitions(result.Kind);
            // For accuracy the key is the text date column filled in LoadAccuracy; for the other
            // kinds it is ItemName.
            string keyColumn = result.Kind == ReportAccuracy ? UiStrings.GQE() : "ItemName";
            string keyLabel = result.Kind == ReportAccuracy ? "الوصول المتوقع" : "الصنف";
            // The value fields exclude RowNumber and both possible key sources (ItemName and the
            // raw date column), so the key is not repeated as a value column. For accuracy, the
            // raw date drops out and its text copy, which is not in the definitions, acts as the
            // key.
            List<ExportColumn> fields = columns.Where(_c => _c.Field != "RowNumber" && _c.Field != "ItemName" && _c.Field != UiStrings.fgZ()).ToList();
            List<StatementRow> rows = ReportHelpers2.BuildStatementRows(result.Table, keyColumn, null, fields);
            return ReportHelpers2.BuildOutputRequest(KindDocCode(result.Kind), KindName(result.Kind), LoadedQuery,
                keyLabel, null, fields, rows, LoadedChips, result);
        }

        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            return new DelegateReportPrintBuilder((request, settings) =>
            {
                // The payload is cast back to ReportSection. A payload of another type, a missing
                // table or zero rows throws, so printing needs a loaded, non-empty result. The
                // columns come from BuildDefinitions again, RowNumber included.
                ReportSection result = request.Payload as ReportSection;
                if (result == null || result.Table == null || result.Table.Rows.Count == 0)
                {
                    throw new InvalidOperationException("لا توجد بيانات قابلة للطباعة.");
                }
                return ReportHelpers2.CreateGridReport(BuildPrintContext(result), result.Table, BuildDefinitions(result.Kind), settings);
            }, null);
        }

        private void ShareWhatsApp()
        {
            // The Ctrl state is read before anything else, so it reflects the key at click time
            // rather than after later dialogs.
            bool financialDoubleCopy = MelroliaDocumentPrintSettings.IsControlHeld();
            try
            {
                // Each failed precondition writes a status line and returns without a message box:
                // no print permission, no loaded rows, or a phone that is empty after trimming.
                if (!Permissions.CanPrint)
                {
                    _shareStatus.Text = "صلاحية الطباعة غير متاحة.";
                    return;
                }
                ReportSection result = LoadedResult;
                if (result == null || result.Table == null || result.Table.Rows.Count == 0)
                {
                    _shareStatus.Text = "اعرض تقريراً أولاً.";
                    return;
                }
                string phone = (_phone.Text ?? string.Empty).Trim();
                if (phone.Length == 0)
                {
                    _shareStatus.Text = "أدخل هاتف واتساب للمندوب.";
                    return;
                }
                // A Ctrl-click asks for a template, defaulting to Official; a plain click uses
                // Analytical without asking.
                ReportTemplate template = financialDoubleCopy
                    ? MelroliaPrintChoiceDialog.AskTemplate<ReportTemplate>(Owner, ReportTemplate.Official,
                        KindDocCode(result.Kind) + " — نسخة مزدوجة مالية", KindName(result.Kind) 
                        + " — الضغط مع المفتاح CTRL الأيسر يفعّل المزدوجة المالية والختم.")
                    : ReportTemplate.Analytical;
                // None from the dialog means the user cancelled, so the method ends without
                // setting a status.
                if (template == ReportTemplate.None) { return; }
                string folder = Path.Combine(Path.GetTempPath(), "RalveDor", "ReplenishmentReports");
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(folder);
                // The file name is the kind name plus the local time to the second, passed through
                // SafeFileName, with a .pdf extension.
                string file = Path.Combine(folder, SafeFileName(KindName(result.Kind) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", Inv)) + ".pdf");
                WhatsAppShareService.ShareOutcome outcome;
                // The report is built from the same definitions the print builder uses, converted
                // to grid definitions. It is disposed right after ExportToPdf, so the file is
                // written before the share service receives its path.
                using (XtraReport report = new StandardGridPrintExportService().CreateReport(BuildPrintContext(result), result.Table,
                    BuildDefinitions(result.Kind).Select(_d => _d.ToGridColumnDefinition()).ToList(), template))
                {
                    MelroliaPrintCenterService.ApplyOutputGuards(report, UiStrings.BlL());
                    report.ExportToPdf(file);
                }
                outcome = new WhatsAppShareService().Share(phone, "تقرير " + KindName(result.Kind) + "  .", file, true);
                // The share service's own message replaces the status line.
                _shareStatus.Text = outcome.UserMessage;
            }
            catch (Exception ex)
            {
                // Failures are logged, shown in the status line, and shown in an error box with a
                // user-friendly reason.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, "ShareWhatsApp", ScreenKey, null,
                    "تعذر مشاركة التقرير عبر واتساب.", null, null, null, MelroliaErrorSeverity.Error);
                _shareStatus.Text = "تعذرت مشاركة التقرير.";
                ReportMessages.Error(Owner, "تعذرت مشاركة التقرير عبر واتساب." + Environment.NewLine
                    + MelroliaErrorHandling.ToUserFriendlyMessage(ex, "WhatsApp", MelroliaErrorCategory.Reporting), ScreenTitle);
            }
        }

        private static List<ExportColumn> BuildDefinitions(int kind)
        {
            var columns = new List<ExportColumn>();
            // Every kind starts with RowNumber, which has no matching grid column and is excluded
            // from the value fields in BuildOutputRequest. The remaining entries follow
            // ConfigureColumnsForKind field by field.
            columns.Add(Column("RowNumber", "#", ColumnDataType.Integer, 0.45f, HorzAlignment.Center));
            if (kind == ReportPlan)
            {
                columns.Add(Column("ItemName", "الصنف", TextType(), 2.2f, HorzAlignment.Near));
                columns.Add(Column("ItemBarcode", "الباركود", TextType(), 1.0f, HorzAlignment.Center));
                columns.Add(Column("FamilyName", "العائلة", TextType(), 0.7f, HorzAlignment.Center));
                columns.Add(Column("SupplierName", "المورد", TextType(), 1.4f, HorzAlignment.Near));
                columns.Add(Column("NeedBeforeOrder", "الاحتياج قبل الطلب", NumberType(), 0.9f, HorzAlignment.Far));
                columns.Add(Column("SuggestedQty", "الكمية المقترحة", NumberType(), 0.9f, HorzAlignment.Far));
                columns.Add(Column("RoundedQty", "الكمية بعد التقريب", NumberType(), 0.9f, HorzAlignment.Far));
                columns.Add(Column("ExpectedArrivalUtc", "وصول متوقع", NumberType(), 1.0f, HorzAlignment.Far));
                columns.Add(Column("ExpectedStockOnArrival", "مخزون متوقع عند الوصول", IntegerType(), 0.7f, HorzAlignment.Center));
                columns.Add(Column("NetNeed", "الاحتياج بعد المخزون", NumberType(), 0.95f, HorzAlignment.Far));
                columns.Add(Column("FinalQty", "الكمية النهائية", NumberType(), 1.0f, HorzAlignment.Center));
                columns.Add(Column("UnitPrice", "سعر الكرتون القاعدي", NumberType(), 1.0f, HorzAlignment.Center));
                columns.Add(Column("LineTotal", "إجمالي البند", NumberType(), 1.05f, HorzAlignment.Far));
                columns.Add(Column("IsUrgent", "حرج", TextType(), 0.6f, HorzAlignment.Center));
                columns.Add(Column("ShippingTypeName", "نوع الشحن", TextType(), 0.65f, HorzAlignment.Center));
                columns.Add(Column("UrgencyName", "الحالة", TextType(), 1.2f, HorzAlignment.Near));
                columns.Add(Column("DecisionName", "القرار", TextType(), 0.8f, HorzAlignment.Center));
            }
            else if (kind == ReportShipments)
            {
                columns.Add(Column("ItemName", "الصنف", TextType(), 2.4f, HorzAlignment.Near));
                columns.Add(Column("ItemBarcode", "الباركود", TextType(), 1.1f, HorzAlignment.Center));
                columns.Add(Column("FamilyName", "العائلة", TextType(), 0.8f, HorzAlignment.Center));
                columns.Add(Column("SuggestedQty", "الكمية المقترحة", NumberType(), 1.1f, HorzAlignment.Far));
                columns.Add(Column(UiStrings.GQL(), UiStrings.GQl(), NumberType(), 1.2f, HorzAlignment.Far));
                columns.Add(Column(UiStrings.GQM(), UiStrings.GoK(), IntegerType(), 1f, HorzAlignment.Center));
                columns.Add(Column("UnitPrice", "سعر الكرتون القاعدي", NumberType(), 1.1f, HorzAlignment.Center));
                columns.Add(Column("DelayMinutes", "تأخر (دقيقة)", IntegerType(), 1f, HorzAlignment.Center));
            }
            else if (kind == ReportClassification)
            {
                columns.Add(Column("ItemName", "الصنف", TextType(), 2.2f, HorzAlignment.Near));
                columns.Add(Column("ItemBarcode", "الباركود", TextType(), 1.0f, HorzAlignment.Center));
                columns.Add(Column("FamilyName", "العائلة", TextType(), 0.7f, HorzAlignment.Center));
                columns.Add(Column(UiStrings.GQm(), "حرج", TextType(), 1.5f, HorzAlignment.Near));
                columns.Add(Column("ProposedVerdict", "التصنيف", TextType(), 1.3f, HorzAlignment.Near));
                columns.Add(Column("MonthlyDemand", "الاستهلاك/شهر", NumberType(), 1.1f, HorzAlignment.Far));
                columns.Add(Column("ExpectedArrivalUtc", "وصول متوقع", NumberType(), 1.0f, HorzAlignment.Far));
                columns.Add(Column("NeedBeforeOrder", "الاحتياج قبل الطلب", NumberType(), 0.9f, HorzAlignment.Far));
                columns.Add(Column("LineTotal", "إجمالي البند", NumberType(), 1.05f, HorzAlignment.Far));
                columns.Add(Column(UiStrings.GQP(), UiStrings.GQp(), TextType(), 3.2f, HorzAlignment.Near));
            }
            else
            {
                // The accuracy date column is typed Date with a yyyy-MM-dd format; it is the only
                // definition here given an explicit format.
                columns.Add(Column(UiStrings.fgZ(), "الوصول المتوقع", DateType(), 1.4f, HorzAlignment.Center, "yyyy-MM-dd"));
                columns.Add(Column("PredictedItemsCount", "المتوقع", IntegerType(), 1.1f, HorzAlignment.Center));
                columns.Add(Column("rows_count", "ملء فعلاً", IntegerType(), 0.95f, HorzAlignment.Center));
                columns.Add(Column("CarryoverItemsCount", "ترحّل", IntegerType(), 0.95f, HorzAlignment.Center));
                columns.Add(Column("LineTotal", "خطأ التنبؤ", NumberType(), 1.2f, HorzAlignment.Far));
                columns.Add(Column("AccuracyPercent", UiStrings.Gqd(), NumberType(), 1.2f, HorzAlignment.Far));
                columns.Add(Column(UiStrings.GQu(), UiStrings.GQV(), NumberType(), 1f, HorzAlignment.Far));
                columns.Add(Column("SupplierImpactScope", "تأثير الأصناف 1 أو المشترين", NumberType(), 1.05f, HorzAlignment.Far));
                columns.Add(Column("ExceededPlan", "تجاوز الخطة", IntegerType(), 1f, HorzAlignment.Center));
            }
            return columns;
        }

        /// <summary>
        /// Thin helpers returning the ColumnDataType values used by BuildDefinitions.
        /// </summary>
        private static ColumnDataType TextType()
        {
            return ColumnDataType.Text;
        }

        private static ColumnDataType IntegerType()
        {
            return ColumnDataType.Integer;
        }

        private static ColumnDataType DateType()
        {
            return ColumnDataType.Date;
        }

        private static ColumnDataType NumberType()
        {
            return ColumnDataType.Number;
        }

        /// <summary>
        /// Wraps the ExportColumn constructor so each definition fits on one call; the format
        /// defaults to null.
        /// </summary>
        private static ExportColumn Column(string field, string header, ColumnDataType type, float widthRatio, HorzAlignment alignment, string format = null)
        {
            return new ExportColumn(field, header, type, widthRatio, alignment, format);
        }

        private static string SafeFileName(string value)
        {
            // Replaces each character that is invalid in file names on the current platform with
            // '_'. For example, "a/b" becomes "a_b"; all other characters pass through unchanged.
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                value = value.Replace(c, '_');
            }
            return value;
        }

        #endregion
    }
}
