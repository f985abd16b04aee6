/*
 * Builds the statement sheets of the Excel package, and each Add method returns its writer's bool.
 * NewContext is the shared step that turns loose export arguments into an ExportContext. Trial
 * balance, balance sheet and income statement receive the caller's collected set. General ledger,
 * journal, equity, cash flow and disclosure pass null and so get a new empty set. The
 * reconciliation sheet skips NewContext and builds its own smaller context.
 */
using System;
using System.Data;
using ClosedXML.Excel;
using RalveDor.AppReports.Accounts;
using RalveDor.AppReports.Builders;
using RalveDor.Classes;
using Localization2;

namespace RalveDor.AppReports.Common
{
    /// <summary>
    /// The statement sheets of the Excel package. Each writer fills an ExportContext from what
    /// Export passes and hands it to the matching section writer (TrialBalanceSection,
    /// GeneralLedgerSection, ...), which loads the statement and writes it through WriteTableSheet.
    /// </summary>
    public sealed partial class FinancialPackageExcelService
    {
        /// <summary>
        /// A null companyName falls back to StatementPrintRequest.CurrentCompanyName, so callers
        /// other than the disclosure writer always get the current company. A null collected set
        /// becomes a new empty FinancialStatementsSet, so writers never receive null there.
        /// </summary>
        private static ExportContext NewContext(XLWorkbook wb, FinancialPackageResult res, FinancialPackageOptions options,
            FinancialPackageTemplateSettings template, DateTime fyStart, DateTime fyEnd, bool postClosing,
            FinancialStatementsSet collected, string companyName = null)
        {
            // The period text uses fyEnd with InvariantCulture, so the date digits do not follow
            // the thread culture. The custom header is built only when a template exists and
            // HeaderEnabled is true, and is null otherwise. Each call opens its own
            // DatabaseAccess.
            return new ExportContext
            {
                options = options,
                fyStart = fyStart,
                fyEnd = fyEnd,
                postClosing = postClosing,
                res = res,
                template = template,
                workbook = wb,
                companyName = companyName ?? StatementPrintRequest.CurrentCompanyName,
                period = UiStrings.DLx() + fyEnd.ToString(UiStrings.gv(), System.Globalization.CultureInfo.InvariantCulture),
                customHeaderLine = template != null && template.HeaderEnabled ? template.BuildHeaderText(null) : null,
                database = new DatabaseAccess(),
                collected = collected ?? new FinancialStatementsSet()
            };
        }

        private static bool AddTBSheet(XLWorkbook wb, FinancialPackageResult res, FinancialPackageOptions options,
            FinancialPackageTemplateSettings template, DateTime fyStart, DateTime fyEnd, bool postClosing,
            string title, FinancialStatementsSet collected)
        {
            // The title comes from the caller, unlike the general ledger sheet, whose title is
            // fixed.
            var section = new TrialBalanceSection { title = title, context = NewContext(wb, res, options, template, fyStart, fyEnd, postClosing, collected) };
            return section.WriteTrialBalanceSheet();
        }

        private static bool AddGLSheet(XLWorkbook wb, FinancialPackageResult res, FinancialPackageOptions options,
            FinancialPackageTemplateSettings template, DateTime fyStart, DateTime fyEnd, bool postClosing)
        {
            // The collected argument is null, so this sheet works on a fresh empty set from
            // NewContext.
            var section = new GeneralLedgerSection { title = UiStrings.DFo(), context = NewContext(wb, res, options, template, fyStart, fyEnd, postClosing, null) };
            return section.WriteGeneralLedgerSheet();
        }

        private static bool AddJournalSheet(XLWorkbook wb, FinancialPackageOptions options,
            FinancialPackageTemplateSettings template, string title, DateTime fyStart, DateTime fyEnd)
        {
            // No FinancialPackageResult is passed, and postClosing is read from
            // options.TrialBalancePostClosing rather than taken as a parameter, so options must
            // not be null.
            var step = new GeneralJournalStep { title = title, context = NewContext(wb, null, options, template, fyStart, fyEnd, options.TrialBalancePostClosing, null) };
            return step.WriteJournalSheet();
        }

        private static bool AddBalanceSheetSheet(XLWorkbook wb, FinancialPackageResult res, FinancialPackageOptions options,
            FinancialPackageTemplateSettings template, DateTime fyStart, DateTime fyEnd, bool useInterim, bool postClosing,
            FinancialStatementsSet collected)
        {
            // The sheet title depends on both useInterim and options.BalanceSheetSummaryLayout, so
            // options must not be null here either.
            var section = new BalanceSheetSection
            {
                useInterim = useInterim,
                bsTitle = BalanceSheetStatementReportBuilder.StatementTitleFor(useInterim, options.BalanceSheetSummaryLayout),
                context = NewContext(wb, res, options, template, fyStart, fyEnd, postClosing, collected)
            };
            return section.WriteBalanceSheetSheet();
        }

        private static bool AddIncomeSheet(XLWorkbook wb, FinancialPackageResult res, FinancialPackageOptions options,
            FinancialPackageTemplateSettings template, DateTime fyStart, DateTime fyEnd, bool postClosing,
            FinancialStatementsSet collected)
        {
            // IncomeStatementSummaryLayout chooses between the two localized titles. When it is
            // true, the first of the two is used.
            var section = new IncomeStatementSection
            {
                isTitle = options.IncomeStatementSummaryLayout ? UiStrings.DGM() : UiStrings.arN(),
                context = NewContext(wb, res, options, template, fyStart, fyEnd, postClosing, collected)
            };
            return section.WriteIncomeStatementSheet();
        }

        /// <summary>
        /// No section object is involved here, because the context writes the equity sheet itself.
        /// </summary>
        private static bool AddEquitySheet(XLWorkbook wb, FinancialPackageResult res, FinancialPackageOptions options,
            FinancialPackageTemplateSettings template, DateTime fyStart, DateTime fyEnd, bool postClosing)
            => NewContext(wb, res, options, template, fyStart, fyEnd, postClosing, null).WriteEquityChangesSheet();

        private static bool AddCashFlowSheet(XLWorkbook wb, FinancialPackageResult res, FinancialPackageOptions options,
            FinancialPackageTemplateSettings template, DateTime fyStart, DateTime fyEnd, bool postClosing)
            => NewContext(wb, res, options, template, fyStart, fyEnd, postClosing, null).WriteCashFlowSheet();

        private static bool AddReconciliationSheet(XLWorkbook wb, ReconciliationReport report, FinancialPackageTemplateSettings template)
        {
            // Dates, options and the database are left at their defaults. The report is wrapped in
            // a new FinancialPackageResult so the context finds it under Reconciliation.
            var context = new ExportContext
            {
                workbook = wb,
                template = template,
                res = new FinancialPackageResult { Reconciliation = report },
                companyName = StatementPrintRequest.CurrentCompanyName
            };
            return context.WriteReconciliationSheet();
        }

        /// <summary>One disclosure of the package with its data table (the nine-argument overload writes the blank form).</summary>
        private static bool AddDisclosureSheet(XLWorkbook wb, DisclosureDefinition definition, DataTable dt, DateTime fyStart, DateTime fyEnd,
            FinancialPackageTemplateSettings template, FinancialPackageOptions options, string companyName)
        {
            // Here companyName is passed through, so a non-null value overrides the current
            // company name. res is null and postClosing again comes from
            // options.TrialBalancePostClosing.
            var section = new DisclosureSection
            {
                definition = definition,
                table = dt,
                context = NewContext(wb, null, options, template, fyStart, fyEnd, options.TrialBalancePostClosing, null, companyName)
            };
            return section.WriteDisclosureSheet();
        }
    }
}
