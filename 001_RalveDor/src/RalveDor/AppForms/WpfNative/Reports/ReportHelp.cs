/*
 * Builds and shows an in-window help overlay for reports. ReportHelpContent.For assembles
 * header/body sections for a report key from three lookups: the help catalog, the screen knowledge
 * base and a fixed case-insensitive map from key aliases to source paths. A catalog or
 * knowledge-base lookup that throws is logged and treated as not found. ReportHelpPanel is a Grid
 * overlay that stays collapsed until Open or Toggle renders those sections into a card above a
 * click-to-close scrim. Close hides it and discards the rendered elements, and the full-guide
 * button raises OpenGuideRequested with the key last shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalveDor.AppClasses.AI;
using RalveDor.Models;

namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>
    /// An immutable header/body pair whose constructor turns null inputs into empty strings, so
    /// callers can use Body.Trim or IsNullOrWhiteSpace without null checks.
    /// </summary>
    public sealed class ReportHelpSection
    {
        public ReportHelpSection(string header, string body)
        {
            Header = header ?? string.Empty;
            Body = body ?? string.Empty;
        }

        public string Header { get; }
        public string Body { get; }
    }

    public static class ReportHelpContent
    {
        /// <summary>
        /// Maps report keys to a source path that For shows as a section body. Lookups ignore case,
        /// and several alias keys can share one path: for example, TrialBalance and
        /// TrialBalanceReport both yield AppForms/TrialBalanceForm.cs.
        /// </summary>
        private static readonly Dictionary<string, string> Sources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["BankReports"] = "AppForms/BankListForm.cs",
            ["BankAccountListReport"] = "AppForms/BankListForm.cs",
            ["BankLedger"] = "AppForms/BankLedgerForm.cs",
            ["BanksAggregateLedger"] = "AppForms/BanksAggregateLedgerForm.cs",
            ["BranchList"] = "AppForms/BranchListForm.cs",
            ["CashBoxes"] = "AppForms/CashBoxListForm.cs",
            ["CashBoxesList"] = "AppForms/CashBoxListForm.cs",
            ["CashBoxLedger"] = "AppForms/CashBoxLedgerForm.cs",
            ["CashFlow"] = "AppForms/CashFlowForm.cs",
            ["ChecksStatus"] = "AppForms/ChecksStatusForm.cs",
            ["ChecksDueStatistics"] = "AppForms/ChecksDueStatisticsForm.cs",
            ["CommercialNotes"] = "AppForms/CommercialNotesStatusForm.cs",
            ["CommercialNotesStatus"] = "AppForms/CommercialNotesStatusForm.cs",
            ["BalanceSheet"] = "AppForms/BalanceSheetForm.cs",
            ["IncomeStatement"] = "AppForms/IncomeStatementForm.cs",
            ["Accounting"] = "AppForms/Reports/AccountingReportsHubForm.cs",
            ["AccountingReports"] = "AppForms/Reports/AccountingReportsHubForm.cs",
            ["DetailedAccounts"] = "AppForms/Reports/DetailedAccountsReportForm.cs",
            ["DetailedAccountReports"] = "AppForms/Reports/DetailedAccountsReportForm.cs",
            ["TreeBalance"] = "AppForms/Reports/TreeBalanceReportForm.cs",
            ["CheckDueStats"] = "AppForms/Reports/ChecksDueStatisticsReportForm.cs",
            ["DueChecksReport"] = "AppForms/Reports/ChecksDueStatisticsReportForm.cs",
            ["ComparatsDueStats"] = "AppForms/Reports/CommercialNotesDueStatisticsReportForm.cs",
            ["CommercialNotesDueStatsReport"] = "AppForms/Reports/CommercialNotesDueStatisticsReportForm.cs",
            ["CompoundTransactionsPaymentSettlement"] = "AppForms/Reports/CompoundTransactionSettlementReportForm.cs",
            ["CompoundSettlementReport"] = "AppForms/Reports/CompoundTransactionSettlementReportForm.cs",
            ["CostCenterAnalysis"] = "AppForms/Reports/CostCenterAnalysisReportForm.cs",
            ["CostCenterAnalysisReport"] = "AppForms/Reports/CostCenterAnalysisReportForm.cs",
            ["CostCenterVarianceAlerts"] = "AppForms/Reports/CostCenterVarianceAlertsReportForm.cs",
            ["CostCenterVarianceReport"] = "AppForms/Reports/CostCenterVarianceAlertsReportForm.cs",
            ["AccountProductsConfiguration"] = "AppForms/Reports/AccountProductsConfigurationReportForm.cs",
            ["AccountProductsReport"] = "AppForms/Reports/AccountProductsConfigurationReportForm.cs",
            ["InterestProductEnrollments"] = "AppForms/Reports/InterestProductEnrollmentsReportForm.cs",
            ["InterestProductEnrollmentsReport"] = "AppForms/Reports/InterestProductEnrollmentsReportForm.cs",
            ["InventoryReorderPointAlerts"] = "AppForms/Reports/InventoryReorderPointAlertsReportForm.cs",
            ["ReorderPointAlertsReport"] = "AppForms/Reports/InventoryReorderPointAlertsReportForm.cs",
            ["SmartConsolidationComparison"] = "AppForms/Reports/SmartConsolidationComparisonReportForm.cs",
            ["SmartCostCentersComparison"] = "AppForms/Reports/SmartConsolidationComparisonReportForm.cs",
            ["SmartCurrenciesComparison"] = "AppForms/Reports/SmartConsolidationComparisonReportForm.cs",
            ["SmartEntitiesComparison"] = "AppForms/Reports/SmartConsolidationComparisonReportForm.cs",
            ["SmartCurrencyRuleComparison"] = "AppForms/Reports/SmartConsolidationComparisonReportForm.cs",
            ["SmartConsolidationComparisonReport"] = "AppForms/Reports/SmartConsolidationComparisonReportForm.cs",
            ["DiscountsBonuses"] = "AppForms/DiscountsBonusesForm.cs",
            ["DiscountsBonusesReport"] = "AppForms/DiscountsBonusesForm.cs",
            ["FinancialPosition"] = "AppForms/FinancialPositionForm.cs",
            ["FinancialRatios"] = "AppForms/FinancialRatiosForm.cs",
            ["GeneralLedger"] = "AppForms/System/GeneralLedgerForm.cs",
            ["Invoices"] = "AppForms/InvoicesListForm.cs",
            ["InvoicesAgingAndSettlement"] = "AppForms/InvoicesListForm.cs",
            ["InvoicesList"] = "AppForms/InvoicesListForm.cs",
            ["InvoiceStatement"] = "AppForms/InvoiceStatement.cs",
            ["IncomeStatementIntegrated"] = "AppForms/IncomeStatementForm.cs",
            ["NotesAgingReportOld"] = "AppForms/NotesAgingReport.cs",
            ["NotesAging"] = "AppForms/NotesAging.cs",
            ["NotesAgingReport"] = "AppForms/NotesAging.cs",
            ["NotesAgingReportNative"] = "AppForms/NotesAging.cs",
            ["OldNotesAgingReport"] = "AppForms/NotesAging.cs",
            ["NotesReceivableAging"] = "AppForms/Reports/NotesReceivableAgingReportForm.cs",
            ["ReceivableNotesAging"] = "AppForms/Reports/NotesReceivableAgingReportForm.cs",
            ["NotesReceivableAgingReport"] = "AppForms/Reports/NotesReceivableAgingReportForm.cs",
            ["MonthlyNotification"] = "AppForms/Reports/MonthlyFeeNotificationReportForm.cs",
            ["MonthlyFeeNotificationReport"] = "AppForms/Reports/MonthlyFeeNotificationReportForm.cs",
            ["PayableNotesAging"] = "AppForms/Reports/NotesPayableAgingReportForm.cs",
            ["NotesPayableAging"] = "AppForms/Reports/NotesPayableAgingReportForm.cs",
            ["NotesPayableAgingReport"] = "AppForms/Reports/NotesPayableAgingReportForm.cs",
            ["PersonCheckSettlement"] = "AppForms/Reports/PersonCheckSettlementReportForm.cs",
            ["PersonCheckSettlementReport"] = "AppForms/Reports/PersonCheckSettlementReportForm.cs",
            ["PreviousPeriods"] = "AppForms/PreviousPeriodsForm.cs",
            ["PreviousPeriodsJournalReport"] = "AppForms/PreviousPeriodsForm.cs",
            ["PreviousPeriodsReport"] = "AppForms/PreviousPeriodsForm.cs",
            ["SupportingNotePanelReferences"] = "AppForms/Reports/SupportingNotePanelReferencesReportForm.cs",
            ["SupportingNotePanelReferencesReport"] = "AppForms/Reports/SupportingNotePanelReferencesReportForm.cs",
            ["TaxAccruals"] = "AppForms/Reports/TaxAccrualsReportForm.cs",
            ["TaxAccrualsReport"] = "AppForms/Reports/TaxAccrualsReportForm.cs",
            ["TransactionLines"] = "AppForms/TransactionLinesReportForm.cs",
            ["TransactionLinesReport"] = "AppForms/TransactionLinesReportForm.cs",
            ["TransactionsForm"] = "AppForms/TransactionsForm.cs",
            ["TrialBalance"] = "AppForms/TrialBalanceForm.cs",
            ["TrialBalanceReport"] = "AppForms/TrialBalanceForm.cs",
            ["UnpostedTransactions"] = "AppForms/UnpostedTransactionsForm.cs",
            ["UnpostedTransactionsList"] = "AppForms/UnpostedTransactionsForm.cs",
            ["UnpostedTransactionsMonitor"] = "AppForms/UnpostedTransactionsForm.cs",
            ["UsersPermissions"] = "AppForms/UsersPermissionsForm.cs",
            ["UserPermissionMatrix"] = "AppForms/UsersPermissionsForm.cs",
            ["UsersPermissionsSummary"] = "AppForms/UsersPermissionsForm.cs",
            ["UsersPermissionsMatrix"] = "AppForms/UsersPermissionsForm.cs",
            ["CashDailyJournalReportOld"] = "AppForms/CashDailyJournalReport.cs",
            ["AdvancedCashDailyJournal"] = "AppForms/AdvancedCashDailyJournal.cs",
            ["InvoicesProfitLossReport"] = "AppReports/Output/InvoicesProfitLossReportOutput.cs",
            ["CheckTransfersSummary"] = "AppReports/Output/CheckTransfersSummaryReportOutput.cs",
            ["CheckTransfersSummaryReport"] = "AppReports/Output/CheckTransfersSummaryReportOutput.cs",
            ["RecentTransactions"] = "AppReports/Output/RecentTransactionsReportOutput.cs",
            ["RecentTransactionsReport"] = "AppReports/Output/RecentTransactionsReportOutput.cs",
            ["ChartOfAccountsReport"] = "AppReports/Output/ChartOfAccountsReportOutput.cs",
            ["ProductStatementDetails"] = "AppReports/Output/ProductStatementDetailsReportOutput.cs",
            ["ProductStatementDetailsReport"] = "AppReports/Output/ProductStatementDetailsReportOutput.cs",
            ["ProductStatementsSummary"] = "AppReports/Output/ProductStatementsSummaryReportOutput.cs",
            ["ProductStatementsSummaryReport"] = "AppReports/Output/ProductStatementsSummaryReportOutput.cs",
            ["BorrowerAnalysis"] = "AppReports/Output/BorrowerAnalysisReportOutput.cs",
            ["BorrowerAnalysisReport"] = "AppReports/Output/BorrowerAnalysisReportOutput.cs",
            ["SimpleRealizedProfitLossReport"] = "AppReports/RealizedProfitLoss/SimpleRealizedProfitLossReport.cs",
            ["RealizedProfitLossReport"] = "AppReports/RealizedProfitLoss/SimpleRealizedProfitLossReport.cs",
            ["TradingRecords"] = "AppReports/PersonTradingRecords/MelroliaTradingRecordReport.cs",
            ["TradingRecordsReport"] = "AppReports/PersonTradingRecords/MelroliaTradingRecordReport.cs",
            ["MetalGramsConversionReportService"] = "AppReports/Services/MetalGramsConversionReportService.cs",
            ["MetalGrams"] = "AppReports/Services/MetalGramsConversionReportService.cs",
            ["MetalGramsConversionReport"] = "AppReports/Services/MetalGramsConversionReportService.cs",
            ["GoldConversionReport"] = "AppReports/Services/MetalGramsConversionReportService.cs",
            ["GoldSilverStatement"] = "AppReports/Services/MetalGramsConversionReportService.cs",
            ["ArchiveJournalReport"] = "AppReports/ArchiveReports/ArchiveJournalReport.cs",
            ["ArchiveLedgerReport"] = "AppReports/ArchiveReports/ArchiveLedgerReport.cs",
            ["ArchiveTrialBalanceReport"] = "AppReports/ArchiveReports/ArchiveTrialBalanceReport.cs",
            ["ArchivedReports"] = "AppForms/ArchivedReportsForm.cs"
        };

        /// <summary>
        /// Returns sections in a fixed order: about, when to use, owner view, source, menu path,
        /// then the access note. The source and access sections are added every time; the others
        /// are added only when their text is not blank. The returned list is newly built on each
        /// call.
        /// </summary>
        public static IReadOnlyList<ReportHelpSection> For(string reportKey, string fallbackTitle)
        {
            var sections = new List<ReportHelpSection>();

            RalveDor.Models.ReportHelpInfo catalogItem = null;
            try
            {
                // A blank key skips the catalog call entirely and leaves catalogItem null.
                catalogItem = string.IsNullOrWhiteSpace(reportKey) ? null : RalveDor.Models.ReportHelpCatalog.Get(reportKey);
            }
            catch (Exception ex)
            {
                // The failure is logged and the item stays null, so help still renders from the
                // knowledge base and the source map.
                TryLogReportHelpLookup(ex, "ReportHelpCatalog.Get");
            }

            // With a null item these fields stay null, so the checks below only need
            // IsNullOrWhiteSpace.
            var catalogAbout = catalogItem != null ? catalogItem.ShortDescription : null;
            var catalogWhenToUse = catalogItem != null ? catalogItem.WhenToUse : null;
            var catalogForOwner = catalogItem != null ? catalogItem.ForOwner : null;
            string knowledgeMenu = null;
            string knowledgeBenefit = null;
            var knowledge = FindKnowledge(reportKey);
            if (knowledge != null)
            {
                knowledgeMenu = knowledge.MenuPath;
                knowledgeBenefit = knowledge.Benefit;
            }

            // The catalog's short description wins. The knowledge-base benefit is used only when
            // that description is blank, so at most one about section is added.
            var about = string.IsNullOrWhiteSpace(catalogAbout) ? knowledgeBenefit : catalogAbout;
            if (!string.IsNullOrWhiteSpace(about)) sections.Add(new ReportHelpSection("فایده گزارش", about));
            if (!string.IsNullOrWhiteSpace(catalogWhenToUse)) sections.Add(new ReportHelpSection("استفاده پیشنهادی", catalogWhenToUse));
            if (!string.IsNullOrWhiteSpace(catalogForOwner)) sections.Add(new ReportHelpSection("نگاه مدیریتی", catalogForOwner));

            string source;
            // A null key becomes an empty key because Dictionary.TryGetValue throws on a null key.
            // An unknown or empty key gets a generic instruction text instead of a path, so the
            // source section is always present.
            if (!Sources.TryGetValue(reportKey ?? string.Empty, out source)) source = "show the current report window, column picker and export settings";
            sections.Add(new ReportHelpSection("توضیح قطعی صفحه", source));
            if (!string.IsNullOrWhiteSpace(knowledgeMenu)) sections.Add(new ReportHelpSection("مسیر از داخل برنامه", knowledgeMenu));
            // This access note is also added unconditionally, so the list always holds at least
            // these two sections.
            sections.Add(new ReportHelpSection("دسترسی و اعداد واقعی", "اگر اعداد فعلی را نمی‌بینی، وضعیت فیلترهای بالای گزارش و در صورت نیاز دسترسی مالک را بررسی کن؛ گزارش داده جدید تولید یا ثبت نمی‌کند."));

            // A count of exactly two means none of the optional sections were found. For example,
            // an unknown key with no catalog or knowledge entry yields the source section and the
            // access note; the title is then inserted first, giving three sections. A blank
            // fallbackTitle leaves the two sections as they are.
            if (sections.Count == 2 && !string.IsNullOrWhiteSpace(fallbackTitle))
                sections.Insert(0, new ReportHelpSection("نام گزارش", fallbackTitle));
            return sections;
        }

        /// <summary>
        /// Records a failed lookup as a UI warning through the shared error handler, with the name
        /// of the failing operation in the message.
        /// </summary>
        private static void TryLogReportHelpLookup(Exception ex, string operation)
        {
            RalveDor.Models.DaqiqErrorHandling.TryLogException(
                ex,
                RalveDor.Models.DaqiqErrorCategory.Ui,
                "ReportHelpContent: " + operation + " failed.",
                null,
                "AppForms/WpfNative/Reports/ReportHelp.cs",
                "DelegateReportPrintBuilder",
                null,
                null,
                null,
                RalveDor.Models.DaqiqErrorSeverity.Warning);
        }

        /// <summary>
        /// Returns the first knowledge-base screen whose InternalKey matches the key ignoring case.
        /// It returns null for a blank key, for no match, or when the lookup throws, in which case
        /// the exception is logged.
        /// </summary>
        private static MelroliaScreenKnowledge FindKnowledge(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            try
            {
                return MelroliaKnowledgeBase.Screens.FirstOrDefault(s => string.Equals(s.InternalKey, key, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                TryLogReportHelpLookup(ex, "MelroliaKnowledgeBase.Screens.FirstOrDefault");
                return null;
            }
        }
    }

    /// <summary>
    /// The overlay grid has two children, a full-size scrim and a fixed-width card, added in that
    /// order so the card draws above the scrim. Because the card is a sibling of the scrim rather
    /// than its child, clicks on the card do not bubble to the scrim's close handler.
    /// </summary>
    public sealed class ReportHelpPanel : System.Windows.Controls.Grid
    {
        private readonly System.Windows.Controls.Border _scrim;
        private readonly System.Windows.Controls.Border _card;
        private readonly System.Windows.Controls.TextBlock _title;
        private readonly System.Windows.Controls.StackPanel _body;
        private readonly System.Windows.Controls.Button _guide;
        /// <summary>
        /// Holds the key passed to the last Open, with null stored as empty; the full-guide button
        /// reads it.
        /// </summary>
        private string _currentKey;

        /// <summary>
        /// Raised after the panel has closed, carrying the key it showed. Open checks whether any
        /// handler is attached to decide if the full-guide button appears.
        /// </summary>
        public event Action<string> OpenGuideRequested;

        /// <summary>
        /// PreferredCardHeight is the card's initial MaxHeight and its upper bound;
        /// MinimumCardHeight is the floor applied when the panel is shorter.
        /// </summary>
        private const double PreferredCardHeight = 620d;
        private const double MinimumCardHeight = 180d;

        public ReportHelpPanel()
        {
            // Right-to-left flow applies to the whole overlay, so the title row's columns are laid
            // out from the right.
            FlowDirection = System.Windows.FlowDirection.RightToLeft;
            // The panel starts collapsed. Focusable lets Open move keyboard focus here, so the
            // PreviewKeyDown handler receives Esc and Ctrl+Q.
            Visibility = System.Windows.Visibility.Collapsed;
            Focusable = true;
            _scrim = new System.Windows.Controls.Border { Background = ReportBrushes.Scrim };
            // Any click outside the card lands on the scrim and closes the panel.
            _scrim.MouseLeftButtonDown += (s, e) => Close();
            Children.Add(_scrim);

            _title = new System.Windows.Controls.TextBlock
            {
                FontSize = 16,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = ReportBrushes.Text,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            var close = FormKit.OutlineActionButton("بستن", 76, false);
            close.Height = 32;
            close.ToolTip = "بستن راهنما (Esc یا Ctrl+Q)";
            close.Click += (s, e) => Close();
            // This button stays hidden until Open finds both a subscriber and a non-blank key.
            _guide = FormKit.OutlineActionButton("راهنمای کامل", 118, false);
            _guide.Height = 32;
            _guide.Margin = new System.Windows.Thickness(0, 0, 8, 0);
            _guide.ToolTip = "باز کردن بخش مرتبط با همین صفحه در راهنمای کامل";
            _guide.Visibility = System.Windows.Visibility.Collapsed;
            _guide.Click += (s, e) =>
            {
                // The panel closes before the event is raised, so the handler runs with the
                // overlay already hidden and its body cleared.
                var key = _currentKey;
                Close();
                OpenGuideRequested?.Invoke(key);
            };

            // In the title row, the star column lets the title wrap in the remaining width, while
            // the Auto column keeps the two buttons at their own size.
            var top = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 0, 0, 10) };
            top.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            top.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            top.Children.Add(_title);
            var actions = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            actions.Children.Add(_guide);
            actions.Children.Add(close);
            System.Windows.Controls.Grid.SetColumn(actions, 1);
            top.Children.Add(actions);

            _body = new System.Windows.Controls.StackPanel();
            var content = new System.Windows.Controls.StackPanel();
            content.Children.Add(top);
            content.Children.Add(_body);

            // The card's width is fixed at 460. Its MaxHeight starts at the preferred height and
            // is later clamped to the window. The ScrollViewer lets taller content scroll
            // vertically, and horizontal scrolling is disabled so text wraps instead.
            _card = new System.Windows.Controls.Border
            {
                Width = 460,
                MaxHeight = PreferredCardHeight,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(18),
                Background = ReportBrushes.Surface,
                BorderBrush = ReportBrushes.Line,
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(14),
                Padding = new System.Windows.Thickness(16, 14, 16, 16),
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 22, ShadowDepth = 4, Direction = 270, Opacity = .18, Color = System.Windows.Media.Color.FromRgb(15, 23, 42) },
                Child = new System.Windows.Controls.ScrollViewer
                {
                    VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                    Content = content
                }
            };
            Children.Add(_card);
            // The font is set as an inherited text property on the panel, so every TextBlock
            // inside uses the report UI font unless it sets its own.
            System.Windows.Documents.TextElement.SetFontFamily(this, ReportGlyphs.UiFont);
            PreviewKeyDown += (s, e) =>
            {
                // Keys are ignored while the panel is collapsed, so Esc and Ctrl+Q reach other
                // handlers when help is not showing.
                if (!IsOpen) return;
                // Modifiers must equal Control exactly, so Ctrl+Shift+Q does not close the panel.
                // Setting Handled stops further routing of the key.
                if (e.Key == System.Windows.Input.Key.Escape || (e.Key == System.Windows.Input.Key.Q && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control))
                {
                    Close();
                    e.Handled = true;
                }
            };
            // Re-clamps the card height each time the overlay is resized.
            SizeChanged += (s, e) => ConstrainCardToAvailableHeight();
        }

        /// <summary>
        /// The open state is read straight from Visibility, so any code that changes Visibility
        /// directly also changes IsOpen.
        /// </summary>
        public bool IsOpen => Visibility == System.Windows.Visibility.Visible;

        protected override System.Windows.Size MeasureOverride(System.Windows.Size constraint)
        {
            // Children are still measured, so the card lays out normally, but the panel asks its
            // parent for no space.
            base.MeasureOverride(constraint);
            return new System.Windows.Size(0, 0);
        }

        // راهنما یک overlay تمام‌عرض است و نباید عرض/ارتفاع ستون مرجع تعیین کند؛ ارتفاع کارت هم با پنجره تنظیم می‌شود.
        private void ConstrainCardToAvailableHeight()
        {
            // Subtracts the card's vertical margins, 18 each. ActualHeight 500 gives 464, which
            // lies between 180 and 620 and becomes MaxHeight. ActualHeight 150 gives 114, which is
            // raised to the 180 floor. At 36 or below the result is not positive, and the current
            // MaxHeight is kept.
            var availableHeight = ActualHeight - _card.Margin.Top - _card.Margin.Bottom;
            if (double.IsNaN(availableHeight) || availableHeight <= 0) return;
            var next = Math.Max(MinimumCardHeight, Math.Min(PreferredCardHeight, availableHeight));
            // Changes under half a pixel are skipped, which avoids a new layout pass for a
            // negligible difference.
            if (Math.Abs(_card.MaxHeight - next) > .5) _card.MaxHeight = next;
        }

        public void Toggle(string reportKey, string title)
        {
            // Opening goes through Open, so every toggle to open rebuilds the content for the
            // given key and title.
            if (IsOpen) Close(); else Open(reportKey, title);
        }

        /// <summary>
        /// Rebuilds the panel from scratch each time. It stores the key, sets the title (a default
        /// caption when the title is blank), decides whether the guide button shows, clears old
        /// sections, and adds a bold header plus a bordered body for each non-blank section.
        /// </summary>
        public void Open(string reportKey, string title)
        {
            _currentKey = reportKey ?? string.Empty;
            _title.Text = string.IsNullOrWhiteSpace(title) ? "راهنمای گزارش" : title;
            // Subscribers are checked only here, so a handler attached while the panel is already
            // open does not show the button until the next Open.
            _guide.Visibility = OpenGuideRequested != null && !string.IsNullOrWhiteSpace(_currentKey)
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
            _body.Children.Clear();
            // The title also serves as the fallback title, so a report with no other help text
            // still shows its name as a section.
            var sections = ReportHelpContent.For(_currentKey, title);
            foreach (var section in sections)
            {
                // Each section that is kept adds two children to the body: the header TextBlock
                // and a bordered, trimmed body.
                if (string.IsNullOrWhiteSpace(section.Body)) continue;
                _body.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = section.Header,
                    FontSize = 12.5,
                    FontWeight = System.Windows.FontWeights.Bold,
                    Foreground = ReportBrushes.PrimaryDark,
                    Margin = new System.Windows.Thickness(2, 10, 2, 4)
                });
                _body.Children.Add(new System.Windows.Controls.Border
                {
                    Background = ReportBrushes.HeaderBackground,
                    BorderBrush = ReportBrushes.Line,
                    BorderThickness = new System.Windows.Thickness(1),
                    CornerRadius = new System.Windows.CornerRadius(10),
                    Padding = new System.Windows.Thickness(11, 8, 11, 9),
                    Margin = new System.Windows.Thickness(0, 0, 0, 2),
                    Child = new System.Windows.Controls.TextBlock
                    {
                        Text = section.Body.Trim(),
                        FontSize = 12.3,
                        LineHeight = 21,
                        Foreground = ReportBrushes.TextSoft,
                        TextWrapping = System.Windows.TextWrapping.Wrap,
                        TextAlignment = System.Windows.TextAlignment.Left
                    }
                });
            }
            // The panel is made visible before Focus is called, because a collapsed element cannot
            // take keyboard focus.
            Visibility = System.Windows.Visibility.Visible;
            Focus();
        }

        public void Close()
        {
            // Hides the panel and drops the rendered sections; _currentKey keeps its last value.
            Visibility = System.Windows.Visibility.Collapsed;
            _body.Children.Clear();
        }
    }
}
