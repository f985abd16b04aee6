/*
 * Runs an ordered series of database and service checks over invoices, journals, stock, periods,
 * settings and costing, turning each into a MelroliaInvoiceAccountingTestResult. RunAllTests
 * resets the shared _counter and passes every check delegate through Add, which numbers, labels
 * and timestamps the row; when a check throws, Add logs the fault and records an Error row
 * instead, so later checks still run. Most checks run a count query through ExecuteScalarLong and
 * map zero to Success and anything else to Warning or Danger. Danger results may get a sample of
 * offending rows from AttachOffenders. BuildSummary tallies finished rows by status, and
 * ExportReport writes them to a text file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using RalveDor.AppClasses.Contracts;
using RalveDor.AppForms.Settings;
using RalveDor.AppReports.Accounts;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using MessageTexts = Messages.MessageTexts;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppForms.SystemTools
{
    /// <summary>
    /// Holds only the shared DatabaseAccess and the row counter. Every check is a parameterless
    /// method returning one result, which lets RunAllTests hand them to Add as method groups. The
    /// checks query through the single _db instance one after another. Most SQL text and all
    /// user-facing wording come from UiStrings and MessageTexts rather than from this class.
    /// </summary>
    public sealed class InvoiceAccountingTestSuiteService
    {
        private const string ServiceName = "InvoiceAccountingTestSuiteService";
        /// <summary>
        /// Single DatabaseAccess used by every query in this class, including the schema probes in
        /// TableExists and ColumnExists and the offender samples, so all checks of one run go
        /// through the same instance.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();
        /// <summary>
        /// Running row number handed out by Add. RunAllTests sets it to zero and Add pre-increments
        /// it, so the first row is numbered 1. The error path in Add also takes the next number, so
        /// a throwing check still occupies its slot in the sequence.
        /// </summary>
        private int _counter;

        // حد العيّنة المعروضة للمخالفين في لوحة الفحوص (دون تغيير العدّ الكلي).
        private const int OffendersSampleLimit = 50;

        /// <summary>
        /// مقارنة صافي قيود الافتتاح (RegHeadType=1) لكل سنة مالية وحساب بالصافي المتوقع
        /// من قيود الفترة السابقة ومن الأرصدة اليدوية المصدر.
        /// </summary>
        private const string OpeningVsClosingBalanceSql =
            "\r\nWITH years AS (\r\n" +
            "    SELECT f.FiscalYearID, f.Name AS FyName, f.StartDate\r\n" +
            "    FROM fiscal_years f\r\n" +
            "    WHERE EXISTS (SELECT 1 FROM regs_h h WHERE h.RegHeadType = 1 AND h.FiscalYearID = f.FiscalYearID)\r\n" +
            "      AND EXISTS (SELECT 1 FROM fiscal_years p WHERE p.EndDate < f.StartDate)\r\n" +
            "),\r\n" +
            "op AS (\r\n" +
            "    SELECT h.FiscalYearID, b.RegAccID AS AccountID,\r\n" +
            "           ROUND(SUM(IFNULL(b.RegM,0) - IFNULL(b.RegD,0)), 2) AS Net\r\n" +
            "    FROM regs_h h\r\n" +
            "    JOIN regs_b b ON b.RegHeadID = h.RegHeadID\r\n" +
            "    WHERE h.RegHeadType = 1\r\n" +
            "      AND h.FiscalYearID IN (SELECT FiscalYearID FROM years)\r\n" +
            "    GROUP BY h.FiscalYearID, b.RegAccID\r\n" +
            "),\r\n" +
            "ex AS (\r\n" +
            "    SELECT y.FiscalYearID, b.RegAccID AS AccountID,\r\n" +
            "           ROUND(SUM(IFNULL(b.RegM,0) - IFNULL(b.RegD,0)), 2) AS Net\r\n" +
            "    FROM years y\r\n" +
            "    JOIN regs_h h ON h.CreatedDate < y.StartDate\r\n" +
            "       AND h.CreatedDate >= COALESCE(\r\n" +
            "            (SELECT MAX(f2.StartDate)\r\n" +
            "             FROM fiscal_years f2\r\n" +
            "             WHERE f2.StartDate < y.StartDate\r\n" +
            "               AND EXISTS (SELECT 1 FROM regs_h oh\r\n" +
            "                           WHERE oh.RegHeadType = 1\r\n" +
            "                             AND oh.FiscalYearID = f2.FiscalYearID\r\n" +
            "                             AND oh.RegHeadNotes NOT LIKE '%[REVERSAL_OF:%'\r\n" +
            "                             AND NOT EXISTS (SELECT 1 FROM regs_h rv\r\n" +
            "                                             WHERE rv.RegHeadNotes LIKE CONCAT('%[REVERSAL_OF:', oh.RegHeadID, ']%')))),\r\n" +
            "            '1000-01-01')\r\n" +
            "    JOIN regs_b b ON b.RegHeadID = h.RegHeadID\r\n" +
            "    GROUP BY y.FiscalYearID, b.RegAccID\r\n" +
            "),\r\n" +
            "src AS (\r\n" +
            "    SELECT DISTINCT h.FiscalYearID,\r\n" +
            "           CAST(SUBSTRING_INDEX(SUBSTRING_INDEX(h.RegHeadNotes, 'SrcFy=', -1), ';', 1) AS SIGNED) AS SrcFy,\r\n" +
            "           CAST(TRIM(SUBSTRING_INDEX(h.RegHeadNotes, 'Cc=', -1)) AS SIGNED) AS SrcCc\r\n" +
            "    FROM regs_h h\r\n" +
            "    WHERE h.RegHeadType = 1\r\n" +
            "      AND h.FiscalYearID IN (SELECT FiscalYearID FROM years)\r\n" +
            "      AND h.RegHeadNotes LIKE '%[OPENING_FROM_MANUAL]%SrcFy=%'\r\n" +
            "      AND h.RegHeadNotes NOT LIKE '%[REVERSAL_OF:%'\r\n" +
            "      AND NOT EXISTS (SELECT 1 FROM regs_h rv\r\n" +
            "                      WHERE rv.RegHeadNotes LIKE CONCAT('%[REVERSAL_OF:', h.RegHeadID, ']%'))\r\n" +
            "),\r\n" +
            "mn AS (\r\n" +
            "    SELECT s.FiscalYearID, m.AccountID,\r\n" +
            "           ROUND(SUM(CASE WHEN TRIM(IFNULL(a.AccountType, '')) IN ('Asset', 'Expense')\r\n" +
            "                          THEN IFNULL(m.Balance, 0) ELSE -IFNULL(m.Balance, 0) END), 2) AS Net\r\n" +
            "    FROM src s\r\n" +
            "    JOIN account_balances_manual m ON m.FiscalYearID = s.SrcFy\r\n" +
            "         AND ((s.SrcCc > 0 AND m.CenterID = s.SrcCc) OR (s.SrcCc <= 0 AND IFNULL(m.CenterID, 0) = 0))\r\n" +
            "    JOIN accounts a ON a.AccountID = m.AccountID\r\n" +
            "    WHERE TRIM(IFNULL(a.AccountType, '')) IN ('Asset', 'Liability', 'Equity', 'OCI')\r\n" +
            "      AND IFNULL(a.IsMainAccount, 0) = 0\r\n" +
            "    GROUP BY s.FiscalYearID, m.AccountID\r\n" +
            "),\r\n" +
            "ks AS (\r\n" +
            "    SELECT FiscalYearID, AccountID FROM op\r\n" +
            "    UNION\r\n" +
            "    SELECT FiscalYearID, AccountID FROM ex\r\n" +
            "    UNION\r\n" +
            "    SELECT FiscalYearID, AccountID FROM mn\r\n" +
            ")\r\n" +
            "SELECT\r\n" +
            "    y.FyName,\r\n" +
            "    y.StartDate,\r\n" +
            "    (SELECT MIN(h2.RegHeadID)   FROM regs_h h2 WHERE h2.RegHeadType = 1 AND h2.FiscalYearID = k.FiscalYearID) AS RecordId,\r\n" +
            "    (SELECT MIN(h2.RegHeadCode) FROM regs_h h2 WHERE h2.RegHeadType = 1 AND h2.FiscalYearID = k.FiscalYearID) AS Code,\r\n" +
            "    (SELECT MIN(h2.RegHeadRef)  FROM regs_h h2 WHERE h2.RegHeadType = 1 AND h2.FiscalYearID = k.FiscalYearID) AS Ref,\r\n" +
            "    IFNULL(a.AccountCode, CONCAT('#', k.AccountID)) AS AccountCode,\r\n" +
            "    IFNULL(a.AccountName, '') AS AccountName,\r\n" +
            "    IFNULL(op.Net, 0) AS OpeningNet,\r\n" +
            "    IFNULL(ex.Net, 0) + IFNULL(mn.Net, 0) AS ExpectedNet,\r\n" +
            "    ABS(IFNULL(op.Net, 0) - IFNULL(ex.Net, 0) - IFNULL(mn.Net, 0)) AS Diff\r\n" +
            "FROM ks k\r\n" +
            "JOIN years y   ON y.FiscalYearID = k.FiscalYearID\r\n" +
            "LEFT JOIN accounts a ON a.AccountID = k.AccountID\r\n" +
            "LEFT JOIN op ON op.FiscalYearID = k.FiscalYearID AND op.AccountID = k.AccountID\r\n" +
            "LEFT JOIN ex ON ex.FiscalYearID = k.FiscalYearID AND ex.AccountID = k.AccountID\r\n" +
            "LEFT JOIN mn ON mn.FiscalYearID = k.FiscalYearID AND mn.AccountID = k.AccountID";

        /// <summary>
        /// قيود الافتتاح (RegHeadType=1) التي لا سنة مالية لها أو يقع تاريخ إنشائها (CreatedDate)
        /// خارج نطاق سنتها المالية.
        /// </summary>
        private const string OpeningAnchoringSql = @"
SELECT h.RegHeadID AS RecordId, h.RegHeadCode AS Code, h.RegHeadRef AS Ref,
       h.CreatedDate, h.FiscalYearID,
       IFNULL(f.Name, 'غير محددة') AS FyName, f.StartDate, f.EndDate
FROM regs_h h
LEFT JOIN fiscal_years f ON f.FiscalYearID = h.FiscalYearID
WHERE h.RegHeadType = 1
  AND (f.FiscalYearID IS NULL
       OR h.CreatedDate < f.StartDate
       OR h.CreatedDate >= DATE_ADD(f.EndDate, INTERVAL 1 DAY))";

        /// <summary>
        /// سنوات مالية عُكس ترحيلها (RegHeadType=7) ولا يوجد لها ترحيل قائم غير معكوس.
        /// </summary>
        private const string ReopenedYearsSql = @"
SELECT f.FiscalYearID AS RecordId, f.Name AS Code, f.StartDate, f.EndDate
FROM fiscal_years f
WHERE EXISTS (
        SELECT 1 FROM regs_h h
        WHERE h.RegHeadType = 7 AND h.FiscalYearID = f.FiscalYearID
          AND h.RegHeadNotes NOT LIKE '%[REVERSAL_OF:%'
          AND EXISTS (SELECT 1 FROM regs_h r
                      WHERE r.RegHeadNotes LIKE CONCAT('%[REVERSAL_OF:', h.RegHeadID, ']%')))
  AND NOT EXISTS (
        SELECT 1 FROM regs_h h2
        WHERE h2.RegHeadType = 7 AND h2.FiscalYearID = f.FiscalYearID
          AND h2.RegHeadNotes NOT LIKE '%[REVERSAL_OF:%'
          AND NOT EXISTS (SELECT 1 FROM regs_h r2
                          WHERE r2.RegHeadNotes LIKE CONCAT('%[REVERSAL_OF:', h2.RegHeadID, ']%')))";

        /// <summary>
        /// سطور مطابقات مقفلة (Status=1) حُذف قيدها أو اختلف مبلغه الحي عن اللقطة المحفوظة.
        /// </summary>
        private const string ReconciledDriftSql = @"
SELECT r.ReconciliationID AS RecordId,
       CONCAT('مطابقة #', r.ReconciliationID) AS Code,
       r.CutoffDate, l.RegID,
       l.SnapshotDebit, l.SnapshotCredit,
       ROUND(IFNULL(b.RegM,0),2) AS LiveDebit, ROUND(IFNULL(b.RegD,0),2) AS LiveCredit,
       (b.RegID IS NULL) AS IsDeleted,
       IFNULL(a.AccountCode, '') AS AccountCode, IFNULL(a.AccountName, '') AS AccountName
FROM account_reconciliation_lines l
JOIN account_reconciliations r ON r.ReconciliationID = l.ReconciliationID AND r.Status = 1
LEFT JOIN regs_b b ON b.RegID = l.RegID
LEFT JOIN accounts a ON a.AccountID = r.AccountID
WHERE b.RegID IS NULL
   OR ABS(ROUND(IFNULL(b.RegM,0),2) - l.SnapshotDebit) > 0.005
   OR ABS(ROUND(IFNULL(b.RegD,0),2) - l.SnapshotCredit) > 0.005";

        /// <summary>
        /// يعيد قائمة نتائج الاختبارات الموجهة إلى أجزاء الفواتير والمشتريات.
        /// </summary>
        public List<MelroliaInvoiceAccountingTestResult> RunAllTests()
        {
            // Rows are appended in call order, so the order of the Add calls below is both the
            // display order and the numbering order of the results.
            var rows = new List<MelroliaInvoiceAccountingTestResult>();
            // Reset before the first Add so that repeated runs on the same instance number their
            // rows from 1 again instead of continuing from the previous run.
            _counter = 0;

            // Infrastructure checks run first, but their outcome gates nothing. If connectivity or
            // a required table fails, every later check is still invoked and, when it throws,
            // becomes its own Error row through Add.
            Add(rows, UiStrings.TestGroupInfrastructure(), UiStrings.TestNameConnectivity(), DatabaseConnectivityCheck);
            Add(rows, UiStrings.TestGroupInfrastructure(), UiStrings.TestNameRequiredTables(), RequiredTablesCheck);
            Add(rows, UiStrings.TestGroupInfrastructure(), UiStrings.TestNameRequiredColumns(), RequiredColumnsCheck);

            Add(rows, UiStrings.TestGroupDocuments(), UiStrings.TestNameSalesPresence(), SalesInvoicesPresenceCheck);
            Add(rows, UiStrings.TestGroupDocuments(), UiStrings.TestNamePurchasePresence(), PurchaseInvoicesPresenceCheck);
            Add(rows, UiStrings.TestGroupDocuments(), UiStrings.TestNameLinesPresence(), InvoiceLinesPresenceCheck);
            Add(rows, UiStrings.TestGroupDocuments(), UiStrings.TestNameReturnsPresence(), ReturnInvoicesPresenceCheck);
            Add(rows, UiStrings.TestGroupDocuments(), UiStrings.TestNameAuxiliaryDocuments(), AuxiliaryDocumentsPresenceCheck);
            Add(rows, UiStrings.TestGroupDocuments(), UiStrings.TestNameSupplementaryRecords(), SupplementaryRecordsPresenceCheck);
            Add(rows, UiStrings.TestGroupDocuments(), UiStrings.TestNameLineLinks(), LineLinkPresenceCheck);
            Add(rows, UiStrings.TestGroupDocuments(), UiStrings.TestNameJournalHeaders(), JournalHeadersPresenceCheck);

            Add(rows, UiStrings.TestGroupInvoiceIntegrity(), UiStrings.TestNameJournalBalance(), JournalBalanceCheck);
            Add(rows, UiStrings.TestGroupInvoiceIntegrity(), UiStrings.TestNameInvoiceTotals(), InvoiceTotalsCheck);
            Add(rows, UiStrings.TestGroupInvoiceIntegrity(), UiStrings.TestNameInvoiceAmounts(), InvoiceAmountsCheck);
            Add(rows, UiStrings.TestGroupInvoiceIntegrity(), UiStrings.TestNameOptionalAmounts(), OptionalAmountsCheck);
            Add(rows, UiStrings.TestGroupInvoiceIntegrity(), UiStrings.TestNameJournalLinks(), JournalLinksCheck);
            Add(rows, UiStrings.TestGroupInvoiceIntegrity(), UiStrings.TestNameStoredTotals(), StoredTotalsCheck);
            Add(rows, UiStrings.TestGroupInvoiceIntegrity(), UiStrings.TestNameLineAmounts(), LineAmountsCheck);
            Add(rows, UiStrings.TestGroupInvoiceIntegrity(), UiStrings.TestNameInvoiceWarnings(), InvoiceWarningsCheck);

            Add(rows, UiStrings.TestGroupLedger(), UiStrings.TestNamePartyBalances(), PartyBalancesCheck);
            Add(rows, UiStrings.TestGroupLedger(), UiStrings.TestNameMissingPostings(), MissingPostingsCheck);
            Add(rows, UiStrings.TestGroupLedger(), UiStrings.TestNameLedgerWarnings(), LedgerWarningsCheck);
            Add(rows, UiStrings.TestGroupLedger(), UiStrings.TestNameLedgerIssuesA(), LedgerIssuesACheck);
            Add(rows, UiStrings.TestGroupLedger(), UiStrings.TestNameLedgerIssuesB(), LedgerIssuesBCheck);
            Add(rows, UiStrings.TestGroupLedger(), UiStrings.TestNameLedgerAccounts(), LedgerAccountsCheck);
            Add(rows, UiStrings.TestGroupLedger(), UiStrings.TestNameLedgerReferences(), LedgerReferencesCheck);
            Add(rows, UiStrings.TestGroupLedger(), UiStrings.TestNameMultiPeriod(), MultiPeriodConsistencyCheck);
            Add(rows, UiStrings.TestGroupLedger(), UiStrings.TestNameJournalLineAmounts(), JournalLineAmountsCheck);
            Add(rows, UiStrings.TestGroupLedger(), UiStrings.TestNameFinancialStatements(), FinancialStatementsInvariantsCheck);

            Add(rows, UiStrings.TestGroupInventory(), UiStrings.TestNameSalesMovements(), SalesStockMovementsCheck);
            Add(rows, UiStrings.TestGroupInventory(), UiStrings.TestNamePurchaseMovements(), PurchaseStockMovementsCheck);
            Add(rows, UiStrings.TestGroupInventory(), UiStrings.TestNameMovementsCount(), StockMovementsCountCheck);
            Add(rows, UiStrings.TestGroupInventory(), UiStrings.TestNameMovementLinks(), StockMovementLinksCheck);
            Add(rows, UiStrings.TestGroupInventory(), UiStrings.TestNameOnHand(), OnHandQuantityCheck);
            Add(rows, UiStrings.TestGroupInventory(), UiStrings.TestNameLineStockLinks(), InvoiceLineStockLinksCheck);

            Add(rows, UiStrings.TestGroupPeriods(), UiStrings.TestNamePeriodsA(), PeriodsACheck);
            Add(rows, UiStrings.TestGroupPeriods(), UiStrings.TestNamePeriodsB(), PeriodsBCheck);

            Add(rows, UiStrings.TestGroupHeaders(), UiStrings.TestNameHeaderConsistency(), HeaderConsistencyCheck);
            Add(rows, UiStrings.TestGroupHeaders(), UiStrings.TestNameHeaderColumn(), HeaderColumnCheck);

            Add(rows, UiStrings.TestGroupDuplicates(), UiStrings.TestNameDuplicateCodes(), DuplicateCodesCheck);
            Add(rows, UiStrings.TestGroupDuplicates(), UiStrings.TestNameDuplicateReferences(), DuplicateReferencesCheck);
            Add(rows, UiStrings.TestGroupDuplicates(), UiStrings.TestNameReferenceWarnings(), ReferenceWarningsCheck);

            Add(rows, UiStrings.TestGroupCriticalSettings(), UiStrings.TestNamePostingRules(), PostingRulesCheck);
            Add(rows, UiStrings.TestGroupCriticalSettings(), UiStrings.TestNamePosTerminals(), PosTerminalsCheck);
            Add(rows, UiStrings.TestGroupCriticalSettings(), UiStrings.TestNamePaymentCards(), PaymentCardsCheck);
            Add(rows, UiStrings.TestGroupCriticalSettings(), UiStrings.TestNameCashAccounts(), CashAccountsCoverageCheck);

            Add(rows, UiStrings.TestGroupCosting(), UiStrings.TestNameCostLayerDrift(), CostLayerDriftCheck);
            Add(rows, UiStrings.TestGroupCosting(), UiStrings.TestNameCostLayerNegative(), CostLayerNegativeCheck);
            Add(rows, UiStrings.TestGroupCosting(), UiStrings.TestNameCostingOrphans(), CostingOrphansCheck);
            Add(rows, UiStrings.TestGroupCosting(), UiStrings.TestNameCapitalizedExpense(), CapitalizedExpenseClearingCheck);
            Add(rows, UiStrings.TestGroupCosting(), UiStrings.TestNameSalesCostCoverage(), SalesCostCoverageCheck);
            Add(rows, UiStrings.TestGroupCosting(), UiStrings.TestNameCostingSetting(), CostingSettingCheck);
            Add(rows, UiStrings.TestGroupCosting(), UiStrings.TestNameReturnCosting(), ReturnCostingCheck);
            Add(rows, UiStrings.TestGroupCosting(), UiStrings.TestNameInventoryAccounts(), InventoryAccountsBindingCheck);

            Add(rows, UiStrings.TestGroupControls(), UiStrings.TestNameControl1(), ControlCheck1);
            Add(rows, UiStrings.TestGroupControls(), UiStrings.TestNameControl2(), ControlCheck2);
            Add(rows, UiStrings.TestGroupControls(), UiStrings.TestNameControl3(), ControlCheck3);
            Add(rows, UiStrings.TestGroupControls(), UiStrings.TestNameControl4(), ControlCheck4);
            Add(rows, UiStrings.TestGroupControls(), UiStrings.TestNameControl5(), ControlCheck5);
            Add(rows, UiStrings.TestGroupControls(), UiStrings.TestNameControl6(), ControlCheck6);
            Add(rows, UiStrings.TestGroupControls(), UiStrings.TestNameControl7(), ControlCheck7);
            Add(rows, UiStrings.TestGroupControls(), UiStrings.TestNameControl8(), ControlCheck8);

            // BuildChecks returns a tuple list that is deconstructed into group, name and delegate
            // and routed through the same Add path. Any checks it supplied would be numbered after
            // the controls group and before the contracts group. The shown class returns an empty
            // list, so this loop adds no rows.
            foreach (var (groupName, testName, check) in new ItemEditorCharacterizationSuite().BuildChecks())
            {
                Add(rows, groupName, testName, check);
            }

            Add(rows, UiStrings.TestGroupContracts(), UiStrings.TestNameContractSchedule(), ContractScheduleSelfCheck);
            Add(rows, UiStrings.TestGroupContracts(), UiStrings.TestNameContractText(), ContractTextSelfCheck);

            Add(rows, UiStrings.TestGroupGeneral(), UiStrings.TestNameSalesKinds(), SalesKindsCheck);
            Add(rows, UiStrings.TestGroupGeneral(), UiStrings.TestNameRequiredRecords(), RequiredRecordsCheck);

            // Add appends exactly one row per call, either the check's own result or an Error row,
            // so the list has one entry per registered check.
            return rows;
        }

        /// <summary>
        /// Requires three tables, plus four columns on one table. The &amp;&amp; chain stops at the
        /// first missing item, so a call issues between one and seven schema queries. Every
        /// ControlCheck calls this, which repeats the probes for each of the eight checks.
        /// </summary>
        private bool ControlSchemaAvailable()
        {
            return TableExists(UiStrings.ControlTableA())
                && TableExists(UiStrings.ControlTableB())
                && TableExists(UiStrings.ControlTableC())
                && ColumnExists(UiStrings.ControlColumnsTable(), UiStrings.ControlColumnA())
                && ColumnExists(UiStrings.ControlColumnsTable(), UiStrings.ControlColumnB())
                && ColumnExists(UiStrings.ControlColumnsTable(), UiStrings.ControlColumnC())
                && ColumnExists(UiStrings.ControlColumnsTable(), UiStrings.ControlColumnD());
        }

        private MelroliaInvoiceAccountingTestResult ControlSchemaMissingResult()
        {
            // Reported as Error with a count of 1 rather than as Danger, which keeps a missing
            // schema apart from data that breaks a rule.
            return Error(1, UiStrings.ControlSchemaMissing(), UiStrings.ControlSchemaFix());
        }

        /// <summary>
        /// Any non-zero count, including a negative one, yields Danger with the number appended
        /// after a separator. For example, count 4 gives failedDetails followed by
        /// UiStrings.CountSeparator() and "4". Zero yields Success with okDetails.
        /// </summary>
        private MelroliaInvoiceAccountingTestResult CountResult(long count, string okDetails, string failedDetails, string suggestedFix)
        {
            if (count != 0)
            {
                return Danger(count, failedDetails + UiStrings.CountSeparator() + count.ToString(), suggestedFix);
            }

            return Success(0, okDetails);
        }

        /// <summary>
        /// Each of the eight control checks follows this shape: it verifies the control schema
        /// first and, only when that is complete, runs its own count SQL and classifies the count
        /// through CountResult. They differ only in the UiStrings members used.
        /// </summary>
        private MelroliaInvoiceAccountingTestResult ControlCheck1()
        {
            if (!ControlSchemaAvailable())
            {
                return ControlSchemaMissingResult();
            }

            // ExecuteScalarLong turns a NULL or absent scalar into 0, so a query that returns no
            // row is reported as success.
            long count = ExecuteScalarLong(UiStrings.Control1Sql());
            return CountResult(count, UiStrings.Control1Ok(), UiStrings.Control1Failed(), UiStrings.Control1Fix());
        }

        private MelroliaInvoiceAccountingTestResult ControlCheck2()
        {
            if (!ControlSchemaAvailable())
            {
                return ControlSchemaMissingResult();
            }

            long count = ExecuteScalarLong(UiStrings.Control2Sql());
            return CountResult(count, UiStrings.Control2Ok(), UiStrings.Control2Failed(), UiStrings.Control2Fix());
        }

        private MelroliaInvoiceAccountingTestResult ControlCheck3()
        {
            if (!ControlSchemaAvailable())
            {
                return ControlSchemaMissingResult();
            }

            long count = ExecuteScalarLong(UiStrings.Control3Sql());
            return CountResult(count, UiStrings.Control3Ok(), UiStrings.Control3Failed(), UiStrings.Control3Fix());
        }

        private MelroliaInvoiceAccountingTestResult ControlCheck4()
        {
            if (!ControlSchemaAvailable())
            {
                return ControlSchemaMissingResult();
            }

            long count = ExecuteScalarLong(UiStrings.Control4Sql());
            return CountResult(count, UiStrings.Control4Ok(), UiStrings.Control4Failed(), UiStrings.Control4Fix());
        }

        private MelroliaInvoiceAccountingTestResult ControlCheck5()
        {
            if (!ControlSchemaAvailable())
            {
                return ControlSchemaMissingResult();
            }

            long count = ExecuteScalarLong(UiStrings.Control5Sql());
            return CountResult(count, UiStrings.Control5Ok(), UiStrings.Control5Failed(), UiStrings.Control5Fix());
        }

        private MelroliaInvoiceAccountingTestResult ControlCheck6()
        {
            if (!ControlSchemaAvailable())
            {
                return ControlSchemaMissingResult();
            }

            long count = ExecuteScalarLong(UiStrings.Control6Sql());
            return CountResult(count, UiStrings.Control6Ok(), UiStrings.Control6Failed(), UiStrings.Control6Fix());
        }

        private MelroliaInvoiceAccountingTestResult ControlCheck7()
        {
            if (!ControlSchemaAvailable())
            {
                return ControlSchemaMissingResult();
            }

            long count = ExecuteScalarLong(UiStrings.Control7Sql());
            return CountResult(count, UiStrings.Control7Ok(), UiStrings.Control7Failed(), UiStrings.Control7Fix());
        }

        private MelroliaInvoiceAccountingTestResult ControlCheck8()
        {
            if (!ControlSchemaAvailable())
            {
                return ControlSchemaMissingResult();
            }

            long count = ExecuteScalarLong(UiStrings.Control8Sql());
            return CountResult(count, UiStrings.Control8Ok(), UiStrings.Control8Failed(), UiStrings.Control8Fix());
        }

        private MelroliaInvoiceAccountingTestResult CostingSettingCheck()
        {
            // The probe decides whether the setting exists at all. A null or DBNull answer is
            // treated as not configured and reported as Success rather than as a failure.
            object probe = _db.ExecuteScalar(UiStrings.CostingSettingProbeSql(), null);
            if (probe == null || probe == DBNull.Value)
            {
                return new MelroliaInvoiceAccountingTestResult
                {
                    Status = MelroliaInvoiceTestStatus.Success,
                    CountValue = 0,
                    Details = UiStrings.CostingSettingAbsent()
                };
            }

            object value = _db.ExecuteScalar(UiStrings.CostingSettingValueSql(), null);
            // Only a value converting to exactly 1 passes. A NULL value, 0 or 2 fails with count
            // 1. A value Convert.ToInt32 cannot parse throws, and Add then records the check as
            // Error.
            bool ok = value != null && value != DBNull.Value && Convert.ToInt32(value) == 1;
            return new MelroliaInvoiceAccountingTestResult
            {
                Status = ok ? MelroliaInvoiceTestStatus.Success : MelroliaInvoiceTestStatus.Danger,
                CountValue = ok ? 0 : 1,
                Details = ok ? UiStrings.CostingSettingOk() : UiStrings.CostingSettingInvalid(),
                SuggestedFix = ok ? null : UiStrings.CostingSettingFix()
            };
        }

        private MelroliaInvoiceAccountingTestResult ReturnCostingCheck()
        {
            // With the costing engine off, the check short-circuits to Success without querying,
            // so return costing is enforced only when ItemCostingEngine reports it enabled.
            if (!ItemCostingEngine.IsEnabled())
            {
                return new MelroliaInvoiceAccountingTestResult
                {
                    Status = MelroliaInvoiceTestStatus.Success,
                    CountValue = 0,
                    Details = UiStrings.ReturnCostingDisabled()
                };
            }

            // The SQL is assembled from a prefix, an IN filter over the sale-return kinds bound to
            // the document alias, and a suffix. A null scalar is coalesced to 0 before conversion,
            // and the count text comes before the failure suffix in the details.
            int count = Convert.ToInt32(_db.ExecuteScalar(
                UiStrings.ReturnCostingSqlPrefix() + MelroliaInvoiceKinds.In(UiStrings.DocumentAlias(), MelroliaInvoiceKinds.SaleReturnKinds) + UiStrings.ReturnCostingSqlSuffix(),
                null) ?? 0);
            return new MelroliaInvoiceAccountingTestResult
            {
                Status = count == 0 ? MelroliaInvoiceTestStatus.Success : MelroliaInvoiceTestStatus.Danger,
                CountValue = count,
                Details = count == 0 ? UiStrings.ReturnCostingOk() : count.ToString() + UiStrings.ReturnCostingFailedSuffix(),
                SuggestedFix = count == 0 ? null : UiStrings.ReturnCostingFix()
            };
        }

        private MelroliaInvoiceAccountingTestResult InventoryAccountsBindingCheck()
        {
            // The inventory account ids come from CostLayerRebuildService. When the list is null
            // or empty there is nothing to compare, so the check succeeds without touching the
            // database.
            List<int> accountIds = CostLayerRebuildService.GetBoundInventoryAccountIds();
            if (accountIds == null || accountIds.Count == 0)
            {
                return new MelroliaInvoiceAccountingTestResult
                {
                    Status = MelroliaInvoiceTestStatus.Success,
                    CountValue = 0,
                    Details = UiStrings.InventoryAccountsNone()
                };
            }

            // The integer ids are joined with UiStrings.IdListSeparator() and spliced directly
            // into the SQL between prefix and suffix. Because they are ints, only digits and the
            // separator enter the text.
            string idList = string.Join(UiStrings.IdListSeparator(), accountIds);
            int unbound = Convert.ToInt32(_db.ExecuteScalar(UiStrings.InventoryAccountsSqlPrefix() + idList + UiStrings.InventoryAccountsSqlSuffix(), null) ?? 0);
            // A second query supplies a total that only affects the wording; it has no effect on
            // the status.
            int total = Convert.ToInt32(_db.ExecuteScalar(UiStrings.InventoryAccountsTotalSql(), null) ?? 0);
            // A non-zero unbound count is a Warning, not Danger. For unbound 2 and total 5, the
            // details read the failed prefix, "2", the total label, "5", then the suffix. With
            // total 0, the total part is replaced by UiStrings.EmptyValueText().
            bool ok = unbound == 0;
            return new MelroliaInvoiceAccountingTestResult
            {
                Status = ok ? MelroliaInvoiceTestStatus.Success : MelroliaInvoiceTestStatus.Warning,
                CountValue = unbound,
                Details = ok
                    ? UiStrings.InventoryAccountsOk() + (total > 0 ? UiStrings.InventoryAccountsCountPrefix() + total.ToString() + UiStrings.ClosingMark() : UiStrings.EmptyValueText())
                    : UiStrings.InventoryAccountsFailedPrefix() + unbound.ToString() + (total > 0 ? UiStrings.InventoryAccountsFailedTotal() + total.ToString() : UiStrings.EmptyValueText()) + UiStrings.InventoryAccountsFailedSuffix(),
                SuggestedFix = ok ? null : UiStrings.InventoryAccountsFix()
            };
        }

        private MelroliaInvoiceAccountingTestResult CostLayerDriftCheck()
        {
            bool enabled = ItemCostingEngine.IsEnabled();
            // Reconcile is called even when costing is disabled, because its LayerCount decides
            // whether the disabled case is simply empty.
            CostLayerReconciliation reconciliation = CostLayerRebuildService.Reconcile();
            // Disabled costing with no layers yields a Warning with count 0 and a fix suggestion,
            // instead of comparing values that were never built.
            if (!enabled && reconciliation.LayerCount == 0)
            {
                return new MelroliaInvoiceAccountingTestResult
                {
                    Status = MelroliaInvoiceTestStatus.Warning,
                    CountValue = 0,
                    Details = UiStrings.CostLayersEmpty(),
                    SuggestedFix = UiStrings.CostLayersEmptyFix()
                };
            }

            // The ledger-versus-layers difference has an absolute tolerance of 1.00, inclusive: a
            // difference of -1.00 passes and 1.01 fails. A failure is Danger when costing is
            // enabled and only a Warning when it is not.
            bool ok = Math.Abs(reconciliation.Difference) <= 1.00m;
            var result = new MelroliaInvoiceAccountingTestResult();
            result.Status = ok ? MelroliaInvoiceTestStatus.Success : (enabled ? MelroliaInvoiceTestStatus.Danger : MelroliaInvoiceTestStatus.Warning);
            result.CountValue = ok ? 0 : 1;
            // The details always list the ledger value, layers value, difference and tolerance,
            // formatted with UiStrings.AmountFormat(), even when the check passes.
            result.Details = UiStrings.CostLayersLedgerLabel() + reconciliation.LedgerValue.ToString(UiStrings.AmountFormat())
                + UiStrings.CostLayersLayersLabel() + reconciliation.LayersValue.ToString(UiStrings.AmountFormat())
                + UiStrings.DifferenceLabel() + reconciliation.Difference.ToString(UiStrings.AmountFormat())
                + UiStrings.CostLayersToleranceLabel() + 1.00m.ToString(UiStrings.AmountFormat()) + UiStrings.ClosingMark();
            result.SuggestedFix = ok ? null : UiStrings.CostLayersFix();
            return result;
        }

        private MelroliaInvoiceAccountingTestResult CostLayerNegativeCheck()
        {
            // One scalar query. Null becomes 0, zero is Success, and anything else is Danger with
            // the count appended to the found text.
            long count = Convert.ToInt64(_db.ExecuteScalar(UiStrings.CostLayerNegativeSql(), null) ?? 0);
            return new MelroliaInvoiceAccountingTestResult
            {
                Status = count == 0 ? MelroliaInvoiceTestStatus.Success : MelroliaInvoiceTestStatus.Danger,
                CountValue = count,
                Details = count == 0 ? UiStrings.CostLayerNegativeOk() : UiStrings.CostLayerNegativeFound() + count.ToString(),
                SuggestedFix = count == 0 ? null : UiStrings.CostLayerNegativeFix()
            };
        }

        private MelroliaInvoiceAccountingTestResult CostingOrphansCheck()
        {
            // Same classification as CostLayerNegativeCheck, driven by
            // UiStrings.CostingOrphansSql().
            long count = Convert.ToInt64(_db.ExecuteScalar(UiStrings.CostingOrphansSql(), null) ?? 0);
            return new MelroliaInvoiceAccountingTestResult
            {
                Status = count == 0 ? MelroliaInvoiceTestStatus.Success : MelroliaInvoiceTestStatus.Danger,
                CountValue = count,
                Details = count == 0 ? UiStrings.CostingOrphansOk() : UiStrings.CostingOrphansFound() + count.ToString(),
                SuggestedFix = count == 0 ? null : UiStrings.CostingOrphansFix()
            };
        }

        private MelroliaInvoiceAccountingTestResult CapitalizedExpenseClearingCheck()
        {
            // When CapitalizedExpenseClearingService.IsApplicable is false, the check passes
            // outright without resolving an account.
            if (!CapitalizedExpenseClearingService.IsApplicable)
            {
                return new MelroliaInvoiceAccountingTestResult
                {
                    Status = MelroliaInvoiceTestStatus.Success,
                    CountValue = 0,
                    Details = UiStrings.CapitalizedExpenseNotApplicable()
                };
            }

            var settings = new PostingAccountSettingsService();
            // ResolveAccount is given 0 as the fallback. A non-positive id is reported as Success
            // without running the balance query.
            int accountId = settings.ResolveAccount(UiStrings.CapitalizedExpenseAccountKey(), 0, UiStrings.CapitalizedExpenseAccountContext());
            if (accountId <= 0)
            {
                return new MelroliaInvoiceAccountingTestResult
                {
                    Status = MelroliaInvoiceTestStatus.Success,
                    CountValue = 0,
                    Details = UiStrings.CapitalizedExpenseNoAccount()
                };
            }

            // The balance query is built by splicing the integer account id into the SQL. A null
            // scalar becomes 0m, and the value is rounded to two decimals away from zero before
            // the comparison.
            decimal balance = Math.Round(
                Convert.ToDecimal(_db.ExecuteScalar(UiStrings.AccountBalanceSqlPrefix() + accountId.ToString() + UiStrings.SqlTail(), null) ?? 0m),
                2,
                MidpointRounding.AwayFromZero);
            bool enabled = ItemCostingEngine.IsEnabled();
            // After rounding, only an exact 0.00 passes: 0.004 rounds to 0.00 and passes, while
            // 0.005 rounds to 0.01 and fails. A failure is Danger with costing enabled and
            // otherwise a Warning; the note appended to the details follows the same switch.
            bool ok = Math.Abs(balance) < 0.01m;
            return new MelroliaInvoiceAccountingTestResult
            {
                Status = ok ? MelroliaInvoiceTestStatus.Success : (enabled ? MelroliaInvoiceTestStatus.Danger : MelroliaInvoiceTestStatus.Warning),
                CountValue = ok ? 0 : 1,
                Details = ok
                    ? UiStrings.CapitalizedExpenseOk()
                    : UiStrings.CapitalizedExpenseBalanceLabel() + balance.ToString(UiStrings.AmountFormat()) + (enabled ? UiStrings.CapitalizedExpenseEnabledNote() : UiStrings.CapitalizedExpenseDisabledNote()),
                SuggestedFix = ok ? null : UiStrings.CapitalizedExpenseFix()
            };
        }

        private MelroliaInvoiceAccountingTestResult SalesCostCoverageCheck()
        {
            // Builds the SQL around an IN filter over the sale kinds bound to the document alias.
            // A null scalar becomes 0, and any non-zero count is Danger.
            long count = Convert.ToInt64(_db.ExecuteScalar(
                UiStrings.SalesCostSqlPrefix() + MelroliaInvoiceKinds.In(UiStrings.DocumentAlias(), MelroliaInvoiceKinds.SaleKinds) + UiStrings.SalesCostSqlSuffix(),
                null) ?? 0);
            return new MelroliaInvoiceAccountingTestResult
            {
                Status = count == 0 ? MelroliaInvoiceTestStatus.Success : MelroliaInvoiceTestStatus.Danger,
                CountValue = count,
                Details = count == 0 ? UiStrings.SalesCostOk() : UiStrings.SalesCostFound() + count.ToString(),
                SuggestedFix = count == 0 ? null : UiStrings.SalesCostFix()
            };
        }

        /// <summary>
        /// Maps counts from CriticalSettingsService. A negative count is read as the counter itself
        /// having failed; it becomes Error with CountValue 0 but still carries the fix text. Zero
        /// is Success. A positive count is Danger, or a Warning when critical is false, with the
        /// count placed before foundDetails.
        /// </summary>
        private MelroliaInvoiceAccountingTestResult SettingsCountResult(int count, string okDetails, string foundDetails, string suggestedFix, bool critical = true)
        {
            if (count < 0)
            {
                return new MelroliaInvoiceAccountingTestResult
                {
                    Status = MelroliaInvoiceTestStatus.Error,
                    CountValue = 0,
                    Details = UiStrings.SettingsCountFailed(),
                    SuggestedFix = suggestedFix
                };
            }

            if (count == 0)
            {
                return new MelroliaInvoiceAccountingTestResult
                {
                    Status = MelroliaInvoiceTestStatus.Success,
                    CountValue = 0,
                    Details = okDetails
                };
            }

            return new MelroliaInvoiceAccountingTestResult
            {
                Status = critical ? MelroliaInvoiceTestStatus.Danger : MelroliaInvoiceTestStatus.Warning,
                CountValue = count,
                Details = UiStrings.SettingsCountPrefix() + count.ToString() + UiStrings.PayTypeSeparator() + foundDetails,
                SuggestedFix = suggestedFix
            };
        }

        /// <summary>
        /// إنشاء ملخص الاختبار بناءً على النتائج.
        /// </summary>
        public MelroliaInvoiceAccountingTestSummary BuildSummary(IEnumerable<MelroliaInvoiceAccountingTestResult> rows)
        {
            // A null sequence is treated as empty, giving all-zero totals. The sequence is
            // enumerated five times, once per Count, so a lazily evaluated source is re-evaluated
            // each time. Rows whose status is outside the four named ones count only toward Total.
            rows = rows ?? Enumerable.Empty<MelroliaInvoiceAccountingTestResult>();
            return new MelroliaInvoiceAccountingTestSummary
            {
                Total = rows.Count(),
                Success = rows.Count(x => x.Status == MelroliaInvoiceTestStatus.Success),
                Warning = rows.Count(x => x.Status == MelroliaInvoiceTestStatus.Warning),
                Danger = rows.Count(x => x.Status == MelroliaInvoiceTestStatus.Danger),
                Error = rows.Count(x => x.Status == MelroliaInvoiceTestStatus.Error)
            };
        }

        /// <summary>
        /// تصدير تقرير نصي.
        /// </summary>
        public string ExportReport(string filePath, IEnumerable<MelroliaInvoiceAccountingTestResult> rows, MelroliaInvoiceAccountingTestSummary summary)
        {
            // A null, empty or whitespace path is rejected before anything is written.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException(UiStrings.ExportPathRequired(), UiStrings.FilePathParameterName());
            }

            // For a bare file name, GetDirectoryName yields no directory, so nothing is created
            // and the file lands relative to the current working directory. Otherwise any missing
            // parent folders are created.
            string directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var sb = new StringBuilder();
            sb.AppendLine(UiStrings.ReportHeader());
            // The timestamp is local time formatted with UiStrings.ReportDateFormat(). The summary
            // line relies on the summary object's ToString and falls back to a placeholder when
            // the summary is null.
            sb.AppendLine(UiStrings.ReportDateLabel() + DateTime.Now.ToString(UiStrings.ReportDateFormat()));
            sb.AppendLine(UiStrings.ReportSummaryLabel() + (summary?.ToString() ?? UiStrings.ReportNoSummary()));
            // A rule of 90 dashes separates the header from the first row and, below, closes every
            // row block.
            sb.AppendLine(new string('-', 90));

            // A null row sequence writes just the header block. Each row writes one formatted
            // line, then optional details, fix and offenders lines.
            foreach (var row in rows ?? Enumerable.Empty<MelroliaInvoiceAccountingTestResult>())
            {
                // UiStrings.ReportRowFormat() receives four arguments in this order: status text,
                // group name, test name and count.
                sb.AppendLine(string.Format(
                    UiStrings.ReportRowFormat(),
                    row.StatusText,
                    row.GroupName,
                    row.TestName,
                    row.CountValue));

                // Blank details or fix text is skipped rather than printed after an empty label.
                if (!string.IsNullOrWhiteSpace(row.Details))
                {
                    sb.AppendLine(UiStrings.ReportDetailsLabel() + row.Details);
                }

                if (!string.IsNullOrWhiteSpace(row.SuggestedFix))
                {
                    sb.AppendLine(UiStrings.ReportSuggestedFixLabel() + row.SuggestedFix);
                }

                // Offenders are listed as collected. AttachOffenders already capped them through
                // OffendersSampleLimit, so no further limit is applied here.
                if (row.Offenders != null && row.Offenders.Count > 0)
                {
                    sb.AppendLine(UiStrings.ReportOffendersLabel() + row.Offenders.Count.ToString() + UiStrings.ReportOffendersSuffix());
                    foreach (var o in row.Offenders)
                    {
                        // Each offender line joins document type, code, reference and description
                        // with the UiStrings separators. RecordId and Amount are not written to
                        // the file.
                        sb.AppendLine(UiStrings.ReportOffenderBullet() + o.DocumentType + UiStrings.OffenderCodeSeparator() + o.Code + UiStrings.OffenderReferenceSeparator() + o.Reference + UiStrings.OffenderDescriptionSeparator() + o.Description);
                    }
                }

                sb.AppendLine(new string('-', 90));
            }

            // WriteAllText replaces any existing file, and with Encoding.UTF8 it writes a
            // byte-order mark. The same path is returned to the caller.
            File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
            return filePath;
        }

        /// <summary>
        /// Wraps one check so that it can never abort the run. On success, the check's own row is
        /// completed with number, group, name, time and status text. On any exception, the fault is
        /// logged and a substitute Error row is added instead.
        /// </summary>
        private void Add(
            List<MelroliaInvoiceAccountingTestResult> rows,
            string groupName,
            string testName,
            Func<MelroliaInvoiceAccountingTestResult> func)
            {
            MelroliaInvoiceAccountingTestResult row;
            try
            {
                // If the check returns null, the next line throws NullReferenceException and the
                // catch records an Error row.
                row = func();
                // The number is taken only after the check has returned. A check that throws gets
                // its number in the catch block instead.
                row.No = ++_counter;
                row.GroupName = groupName;
                row.TestName = testName;
                // CheckedAt is stamped after the check finishes, so it records completion time
                // rather than start time.
                row.CheckedAt = DateTime.Now;
                row.StatusText = GetStatusText(row.Status);
                rows.Add(row);
            }
            catch (Exception ex)
            {
                // LogFaultForResult returns an identifier that becomes the row's Details, so the
                // Error row can be matched to the logged fault. Every exception is logged with
                // Database category and Warning severity, whatever its type.
                var failureId = MelroliaErrorHandling.LogFaultForResult(
                    ex,
                    MelroliaErrorCategory.Database,
                    UiStrings.TestSuiteSourceName(),
                    UiStrings.TestSuiteOperationName(),
                    UiStrings.TestFailurePrefix() + testName + UiStrings.TestFailureSeparator() + MelroliaErrorHandling.ToUserFriendlyMessage(ex, UiStrings.DiagnosticFailedMessage(), MelroliaErrorCategory.Database),
                    MelroliaErrorSeverity.Warning);
                // The substitute row uses CountValue 1 and the generic TestFailureFix. It keeps
                // the same group and test name, so it appears where the check's own row would have
                // been.
                rows.Add(new MelroliaInvoiceAccountingTestResult
                {
                    No = ++_counter,
                    GroupName = groupName,
                    TestName = testName,
                    Status = MelroliaInvoiceTestStatus.Error,
                    StatusText = GetStatusText(MelroliaInvoiceTestStatus.Error),
                    CountValue = 1,
                    Details = failureId,
                    SuggestedFix = UiStrings.TestFailureFix(),
                    CheckedAt = DateTime.Now
                });
            }
        }

        /// <summary>
        /// Any status other than the four handled ones, including an unset default value, is shown
        /// with the pending text.
        /// </summary>
        private static string GetStatusText(MelroliaInvoiceTestStatus status)
        {
            switch (status)
            {
                case MelroliaInvoiceTestStatus.Success: return UiStrings.StatusSuccessText();
                case MelroliaInvoiceTestStatus.Warning: return UiStrings.StatusWarningText();
                case MelroliaInvoiceTestStatus.Danger: return UiStrings.StatusDangerText();
                case MelroliaInvoiceTestStatus.Error: return UiStrings.StatusErrorText();
                default: return UiStrings.StatusPendingText();
            }
        }

        /// <summary>
        /// Success rows get UiStrings.EmptyValueText() as their fix, while the other helpers pass
        /// the caller's fix text through.
        /// </summary>
        private MelroliaInvoiceAccountingTestResult Success(long count, string details)
        {
            return Result(MelroliaInvoiceTestStatus.Success, count, details, UiStrings.EmptyValueText());
        }

        private MelroliaInvoiceAccountingTestResult Warning(long count, string details, string suggestedFix)
        {
            return Result(MelroliaInvoiceTestStatus.Warning, count, details, suggestedFix);
        }

        private MelroliaInvoiceAccountingTestResult Danger(long count, string details, string suggestedFix)
        {
            return Result(MelroliaInvoiceTestStatus.Danger, count, details, suggestedFix);
        }

        private MelroliaInvoiceAccountingTestResult Error(long count, string details, string suggestedFix)
        {
            return Result(MelroliaInvoiceTestStatus.Error, count, details, suggestedFix);
        }

        /// <summary>
        /// Single place that builds results for the status helpers. Checks that use object
        /// initializers directly bypass it, and their success rows leave SuggestedFix null.
        /// </summary>
        private MelroliaInvoiceAccountingTestResult Result(MelroliaInvoiceTestStatus status, long count, string details, string suggestedFix)
        {
            return new MelroliaInvoiceAccountingTestResult
            {
                Status = status,
                CountValue = count,
                Details = details,
                SuggestedFix = suggestedFix
            };
        }

        /// <summary>
        /// Null and DBNull both become 0, so an empty result set reads as a zero count. Any other
        /// value goes through Convert.ToInt64, which throws on non-numeric text; that exception
        /// propagates to Add and becomes an Error row.
        /// </summary>
        private long ExecuteScalarLong(string sql, params MySqlParameter[] p)
        {
            object value = _db.ExecuteScalar(sql, p);
            if (value == null || value == DBNull.Value)
            {
                return 0;
            }
            return Convert.ToInt64(value);
        }

        /// <summary>
        /// يضيف الصفوف التي تعيدها SQL المعطاة كمخالفات للنتيجة عبر دالة الإسقاط.
        /// لا يلمس النتائج غير الخطرة (Success/Warning/Error).
        /// </summary>
        private void AttachOffenders(MelroliaInvoiceAccountingTestResult row, string sql, Func<DataRow, MelroliaOffendingRecord> project, params MySqlParameter[] p)
        {
            // Only Danger rows receive offenders. Null rows and Success, Warning or Error results
            // are returned untouched.
            if (row == null || row.Status != MelroliaInvoiceTestStatus.Danger)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(sql) || project == null)
            {
                return;
            }

            try
            {
                // An empty parameter array is passed as null, so the data layer sees the same
                // shape as the parameterless calls elsewhere.
                var dt = _db.GetData(sql, (p == null || p.Length == 0) ? (MySqlParameter[])null : p);
                if (dt == null)
                {
                    return;
                }

                // Each DataRow goes through the projection, and a null projection result is
                // skipped rather than added.
                foreach (DataRow dr in dt.Rows)
                {
                    var offender = project(dr);
                    if (offender != null)
                    {
                        row.Offenders.Add(offender);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failing sample query leaves Status and CountValue unchanged: the result stays
                // Danger with its full count. Only a note is appended to Details before the
                // exception is logged with Error severity.
                row.Details = (row.Details ?? string.Empty) + UiStrings.OffendersQueryFailedNote();
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, UiStrings.OffendersSampleOperation(), null, UiStrings.TestSuiteOperationName(), UiStrings.OffendersSampleContext(), null, null, null, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// A missing row, a missing column or DBNull each gives UiStrings.EmptyValueText(), so a
        /// projection can name a column its query does not return without throwing.
        /// </summary>
        private static string ColString(DataRow row, string column)
        {
            if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return UiStrings.EmptyValueText();
            }
            return Convert.ToString(row[column]);
        }

        /// <summary>
        /// Same tolerance as ColString, with 0 as the fallback. A non-numeric value still makes
        /// Convert.ToInt64 throw, which the catch in AttachOffenders handles.
        /// </summary>
        private static long ColLong(DataRow row, string column)
        {
            if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return 0;
            }
            return Convert.ToInt64(row[column]);
        }

        /// <summary>
        /// Decimal counterpart of ColLong, falling back to 0m for a missing row, column or DBNull.
        /// </summary>
        private static decimal ColDecimal(DataRow row, string column)
        {
            if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return 0m;
            }
            return Convert.ToDecimal(row[column]);
        }

        /// <summary>
        /// All offender amounts are formatted with UiStrings.MoneyFormat(), so the descriptions
        /// share one number style.
        /// </summary>
        private static string Money(decimal value)
        {
            return value.ToString(UiStrings.MoneyFormat());
        }

        private bool TableExists(string tableName)
        {
            // The table name is bound as a parameter rather than spliced into the SQL, and any
            // positive count means the table is present.
            long count = ExecuteScalarLong(UiStrings.TableExistsSql(), new MySqlParameter(UiStrings.TableNameParameter(), tableName));
            return count > 0;
        }

        private bool ColumnExists(string tableName, string columnName)
        {
            // Both names are bound as parameters. Each call is one round trip, which is why checks
            // that probe several columns issue several queries.
            long count = ExecuteScalarLong(UiStrings.ColumnExistsSql(), new MySqlParameter(UiStrings.TableNameParameter(), tableName), new MySqlParameter(UiStrings.ColumnNameParameter(), columnName));
            return count > 0;
        }

        /// <summary>
        /// Negated helper so that RequiredTablesCheck can pass it to Where as a method group.
        /// </summary>
        private bool TableMissing(string tableName) => !TableExists(tableName);

        private MelroliaInvoiceAccountingTestResult AssertScalarEquals(string sql, long expected, string details, string failedDetails)
        {
            // A mismatch is Error rather than Danger, with the actual value as the count. For the
            // connectivity probe the expected value is 1, so any other scalar fails, including the
            // 0 produced from NULL.
            long actual = ExecuteScalarLong(sql);
            if (actual != expected)
            {
                return Error(actual, failedDetails, UiStrings.ScalarMismatchFix());
            }

            return Success(actual, details);
        }

        private MelroliaInvoiceAccountingTestResult DatabaseConnectivityCheck()
        {
            // If the connection itself fails, the query throws before any comparison, and Add
            // records an Error row with the logged failure id.
            return AssertScalarEquals(UiStrings.ConnectivitySql(), 1, UiStrings.ConnectivityOk(), UiStrings.ConnectivityFailed());
        }

        private MelroliaInvoiceAccountingTestResult RequiredTablesCheck()
        {
            var requiredTables = new[]
            {
                UiStrings.InvoiceHeaderTable(),
                UiStrings.InvoiceLineTable(),
                UiStrings.RequiredTableC(),
                UiStrings.RequiredTableD(),
                UiStrings.StockMovementTable(),
                UiStrings.ControlColumnsTable(),
                UiStrings.RequiredTableG(),
                UiStrings.RequiredTableH(),
                UiStrings.RequiredTableI(),
            };

            // One existence query runs per table. With two tables missing, the result is Error
            // with count 2 and both names joined by UiStrings.ListSeparator(). When none are
            // missing, the count is the nine tables checked.
            var missing = requiredTables.Where(TableMissing).ToList();
            if (missing.Count > 0)
            {
                return Error(missing.Count, UiStrings.RequiredTablesMissing() + string.Join(UiStrings.ListSeparator(), missing), UiStrings.RequiredTablesFix());
            }

            return Success(requiredTables.Length, UiStrings.RequiredTablesOk());
        }

        private MelroliaInvoiceAccountingTestResult RequiredColumnsCheck()
        {
            // Nine columns are required on the header table and seven on the line table; the
            // document id column is required on both.
            var requiredColumns = new Dictionary<string, string[]>
            {
                {
                    UiStrings.InvoiceHeaderTable(), new[]
                    {
                        UiStrings.DocumentIdColumn(),
                        UiStrings.HeaderColumnB(),
                        UiStrings.HeaderColumnC(),
                        UiStrings.HeaderColumnD(),
                        UiStrings.HeaderColumnE(),
                        UiStrings.HeaderColumnF(),
                        UiStrings.NetTotalColumn(),
                        UiStrings.StoredTotalColumn(),
                        UiStrings.DisplayTotalColumn()
                    }
                },
                {
                    UiStrings.InvoiceLineTable(), new[]
                    {
                        UiStrings.LineIdColumn(),
                        UiStrings.DocumentIdColumn(),
                        UiStrings.UnitIdField(),
                        UiStrings.QuantityField(),
                        UiStrings.PriceField(),
                        UiStrings.TotalField(),
                        UiStrings.LineColumnG()
                    }
                }
            };

            var missing = new List<string>();
            foreach (var tableEntry in requiredColumns)
            {
                foreach (var column in tableEntry.Value)
                {
                    if (!ColumnExists(tableEntry.Key, column))
                    {
                        // Missing columns are reported as table name, separator and column name,
                        // so entries from the two tables stay distinguishable.
                        missing.Add(tableEntry.Key + UiStrings.ColumnPathSeparator() + column);
                    }
                }
            }

            if (missing.Count > 0)
            {
                return Error(missing.Count, UiStrings.RequiredColumnsMissing() + string.Join(UiStrings.ListSeparator(), missing), UiStrings.RequiredColumnsFix());
            }

            // On success, the count is the total number of columns checked: 9 plus 7 gives 16.
            int columnCount = requiredColumns.Sum(x => x.Value.Length);
            return Success(columnCount, UiStrings.RequiredColumnsOk());
        }

        /// <summary>
        /// Counts documents with the given filter appended to a shared count prefix. A result of no
        /// rows is only a Warning with count 0 and a generic fix; otherwise the count itself is
        /// shown as the Success value.
        /// </summary>
        private MelroliaInvoiceAccountingTestResult PresenceCheck(string whereClause, string okDetails, string emptyDetails)
        {
            long count = ExecuteScalarLong(UiStrings.CountSqlPrefix() + whereClause);
            if (count <= 0)
            {
                return Warning(0, emptyDetails, UiStrings.PresenceEmptyFix());
            }

            return Success(count, okDetails);
        }

        private MelroliaInvoiceAccountingTestResult SalesInvoicesPresenceCheck()
        {
            // The kind filter is an IN list over the sale kinds, built with
            // UiStrings.EmptyValueText() as the alias argument and followed by an extra filter
            // suffix. The purchase check differs only in the kind list and texts.
            return PresenceCheck(MelroliaInvoiceKinds.In(UiStrings.EmptyValueText(), MelroliaInvoiceKinds.SaleKinds) + UiStrings.InvoiceKindFilterSuffix(), UiStrings.SalesPresenceOk(), UiStrings.SalesPresenceEmpty());
        }

        private MelroliaInvoiceAccountingTestResult PurchaseInvoicesPresenceCheck()
        {
            return PresenceCheck(MelroliaInvoiceKinds.In(UiStrings.EmptyValueText(), MelroliaInvoiceKinds.PurchaseKinds) + UiStrings.InvoiceKindFilterSuffix(), UiStrings.PurchasePresenceOk(), UiStrings.PurchasePresenceEmpty());
        }

        private MelroliaInvoiceAccountingTestResult InvoiceLinesPresenceCheck()
        {
            long count = ExecuteScalarLong(UiStrings.LinesCountSql());
            if (count <= 0)
            {
                return Warning(0, UiStrings.LinesPresenceEmpty(), UiStrings.LinesPresenceFix());
            }

            return Success(count, UiStrings.LinesPresenceOk());
        }

        private MelroliaInvoiceAccountingTestResult ReturnInvoicesPresenceCheck()
        {
            // Unlike the sales and purchase presence checks, the returns filter is the IN list
            // alone, with no extra suffix.
            long count = ExecuteScalarLong(UiStrings.CountSqlPrefix() + MelroliaInvoiceKinds.In(UiStrings.EmptyValueText(), MelroliaInvoiceKinds.ReturnKinds));
            if (count <= 0)
            {
                return Warning(0, UiStrings.ReturnsPresenceEmpty(), UiStrings.ReturnsPresenceFix());
            }

            return Success(count, UiStrings.ReturnsPresenceOk());
        }

        private MelroliaInvoiceAccountingTestResult AuxiliaryDocumentsPresenceCheck()
        {
            long count = ExecuteScalarLong(UiStrings.AuxiliaryCountSql());
            if (count <= 0)
            {
                return Warning(0, UiStrings.AuxiliaryPresenceEmpty(), UiStrings.AuxiliaryPresenceFix());
            }

            return Success(count, UiStrings.AuxiliaryPresenceOk());
        }

        private MelroliaInvoiceAccountingTestResult SupplementaryRecordsPresenceCheck()
        {
            long count = ExecuteScalarLong(UiStrings.SupplementaryCountSql());
            if (count <= 0)
            {
                return Warning(0, UiStrings.SupplementaryPresenceEmpty(), UiStrings.SupplementaryPresenceFix());
            }

            return Success(count, UiStrings.SupplementaryPresenceOk());
        }

        private MelroliaInvoiceAccountingTestResult LineLinkPresenceCheck()
        {
            // A missing link column downgrades the check to a Warning instead of running a count
            // that would reference it.
            if (!ColumnExists(UiStrings.InvoiceLineTable(), UiStrings.LineLinkColumn()))
            {
                return Warning(0, UiStrings.LineLinkColumnMissing(), UiStrings.LineLinkColumnFix());
            }

            long count = ExecuteScalarLong(UiStrings.LineLinkCountSql());
            if (count <= 0)
            {
                return Warning(0, UiStrings.LineLinkPresenceEmpty(), UiStrings.LineLinkPresenceFix());
            }

            return Success(count, UiStrings.LineLinkPresenceOk());
        }

        private MelroliaInvoiceAccountingTestResult JournalHeadersPresenceCheck()
        {
            // A missing header table is a Warning, and an empty table is a separate Warning with
            // its own text.
            if (!TableExists(UiStrings.JournalHeaderTable()))
            {
                return Warning(0, UiStrings.JournalHeaderTableMissing(), UiStrings.JournalHeaderTableFix());
            }

            long count = ExecuteScalarLong(UiStrings.JournalHeadersCountSql());
            if (count <= 0)
            {
                return Warning(0, UiStrings.JournalHeadersEmpty(), UiStrings.JournalHeadersFix());
            }

            return Success(count, UiStrings.JournalHeadersOk());
        }

        private MelroliaInvoiceAccountingTestResult JournalBalanceCheck()
        {
            // The count decides the status. The offender query runs only afterwards and only to
            // fill the displayed sample.
            long count = ExecuteScalarLong(UiStrings.JournalBalanceCountSql());
            if (count == 0)
            {
                return Success(0, UiStrings.JournalBalanceOk());
            }

            MelroliaInvoiceAccountingTestResult result = Danger(count, UiStrings.JournalBalanceFound(), UiStrings.JournalBalanceFix());
            // The sample query is the offender SQL with OffendersSampleLimit spliced in as text
            // before UiStrings.SqlTail(). The limit bounds only the listed rows; the count already
            // in the result stays the full total.
            AttachOffenders(
                result,
                UiStrings.JournalBalanceOffendersSql() + OffendersSampleLimit.ToString() + UiStrings.SqlTail(),
                r =>
                {
                    // Amount is debit minus credit from the sampled row. For debit 150.00 and
                    // credit 149.50, the offender carries 0.50, and the description shows both
                    // sides and that difference.
                    decimal debit = ColDecimal(r, MessageTexts.DebitColumn());
                    decimal credit = ColDecimal(r, MessageTexts.CreditColumn());
                    return new MelroliaOffendingRecord
                    {
                        DocumentType = UiStrings.InvoiceDocumentType(),
                        RecordId = ColLong(r, MessageTexts.RecordIdColumn()),
                        Code = ColString(r, UiStrings.CodeColumn()),
                        Reference = ColString(r, UiStrings.ReferenceColumn()),
                        Amount = debit - credit,
                        Description = MessageTexts.DebitLabel() + Money(debit) + MessageTexts.CreditLabel() + Money(credit) + UiStrings.DifferenceSeparator() + Money(debit - credit) + UiStrings.ClosingMark()
                    };
                });
            return result;
        }

        private MelroliaInvoiceAccountingTestResult InvoiceTotalsCheck()
        {
            // Each optional header column picks its own SQL fragment. The first two fall back to a
            // zero expression when their column is absent, and the third falls back to a separate
            // expression.
            string firstPart = ColumnExists(UiStrings.InvoiceHeaderTable(), UiStrings.TotalsColumnA()) ? UiStrings.TotalsExpressionA() : UiStrings.ZeroSqlExpression();
            string secondPart = ColumnExists(UiStrings.InvoiceHeaderTable(), UiStrings.TotalsColumnB()) ? UiStrings.TotalsExpressionB() : UiStrings.ZeroSqlExpression();
            string thirdPart = ColumnExists(UiStrings.InvoiceHeaderTable(), UiStrings.TotalsColumnC()) ? UiStrings.TotalsExpressionC() : UiStrings.TotalsExpressionFallback();
            string source = UiStrings.TotalsSourceClause();
            // The fragments nest: computed wraps the third and first parts, expected wraps
            // computed and the second part, and difference wraps expected. The same difference
            // text is used in both the count query and the offender query.
            string computed = UiStrings.TotalsComputedPrefix() + thirdPart + UiStrings.MeasureJoinSeparator() + firstPart + UiStrings.ClosingMark();
            string expected = UiStrings.TotalsExpectedPrefix() + computed + UiStrings.MeasureJoinSeparator() + secondPart + UiStrings.TotalsExpectedSuffix();
            string difference = UiStrings.OpeningMark() + expected + UiStrings.TotalsDifferenceSuffix();

            long count = ExecuteScalarLong(UiStrings.CountSqlPrefix() + source + UiStrings.TotalsWhereInfix() + difference + UiStrings.TotalsWhereSuffix());
            if (count == 0)
            {
                return Success(0, UiStrings.InvoiceTotalsOk());
            }

            MelroliaInvoiceAccountingTestResult result = Danger(count, UiStrings.InvoiceTotalsFound(), UiStrings.InvoiceTotalsFix());
            // The offender query comes from string.Format, with the difference expression in two
            // slots, the source clause in one and the sample limit last.
            AttachOffenders(
                result,
                string.Format(UiStrings.InvoiceTotalsOffendersFormat(), difference, source, difference, OffendersSampleLimit),
                r =>
                {
                    // Amount is read from the amount column of the offender query and shown as the
                    // totals difference.
                    decimal amount = ColDecimal(r, UiStrings.AmountColumn());
                    return new MelroliaOffendingRecord
                    {
                        DocumentType = UiStrings.InvoiceDocumentType(),
                        RecordId = ColLong(r, MessageTexts.RecordIdColumn()),
                        Code = ColString(r, UiStrings.CodeColumn()),
                        Reference = ColString(r, UiStrings.ReferenceColumn()),
                        Amount = amount,
                        Description = MessageTexts.TotalsDiffLabel() + Money(amount) + MessageTexts.TotalsDiffSuffix()
                    };
                });
            return result;
        }

        private MelroliaInvoiceAccountingTestResult OptionalAmountsCheck()
        {
            // The optional amounts table may be absent; that is a Warning, not Danger.
            if (!TableExists(UiStrings.OptionalAmountTable()))
            {
                return Warning(0, UiStrings.OptionalAmountTableMissing(), UiStrings.OptionalAmountTableFix());
            }

            long count = ExecuteScalarLong(UiStrings.OptionalAmountCountSql());
            if (count == 0)
            {
                return Success(0, UiStrings.OptionalAmountOk());
            }

            MelroliaInvoiceAccountingTestResult result = Danger(count, UiStrings.OptionalAmountFound(), UiStrings.OptionalAmountFix());
            AttachOffenders(
                result,
                UiStrings.OptionalAmountOffendersSql() + OffendersSampleLimit.ToString() + UiStrings.SqlTail(),
                r => new MelroliaOffendingRecord
                {
                    DocumentType = UiStrings.InvoiceDocumentType(),
                    RecordId = ColLong(r, MessageTexts.RecordIdColumn()),
                    Code = ColString(r, UiStrings.CodeColumn()),
                    Reference = ColString(r, UiStrings.ReferenceColumn()),
                    Amount = ColDecimal(r, UiStrings.AmountColumn()),
                    Description = MessageTexts.OptionalAmountLabel() + Money(ColDecimal(r, UiStrings.AmountColumn()))
                });
            return result;
        }

        private MelroliaInvoiceAccountingTestResult JournalLinksCheck()
        {
            // Both the journal line table and the link table must exist. Each missing table yields
            // its own Warning before any count runs, and the link count runs only when both are
            // present.
            if (!TableExists(UiStrings.JournalLineTable()))
            {
                return Warning(0, UiStrings.JournalLineTableMissing(), UiStrings.JournalLineTableFix());
            }

            if (!TableExists(UiStrings.JournalLinkTable()))
            {
                return Warning(0, UiStrings.JournalLinkTableMissing(), UiStrings.JournalLinkTableFix());
            }

            long count = ExecuteScalarLong(UiStrings.JournalLinksCountSql());
            if (count == 0)
            {
                return Success(0, UiStrings.JournalLinksOk());
            }

            MelroliaInvoiceAccountingTestResult result = Danger(count, UiStrings.JournalLinksFound(), UiStrings.JournalLinksFix());
            AttachOffenders(
                result,
                UiStrings.JournalLinksOffendersSql() + OffendersSampleLimit.ToString() + UiStrings.SqlTail(),
                r => new MelroliaOffendingRecord
                {
                    DocumentType = UiStrings.InvoiceDocumentType(),
                    RecordId = ColLong(r, MessageTexts.RecordIdColumn()),
                    Code = ColString(r, UiStrings.CodeColumn()),
                    Reference = ColString(r, UiStrings.ReferenceColumn()),
                    Amount = ColDecimal(r, UiStrings.AmountColumn()),
                    Description = MessageTexts.JournalLinksAmountLabel() + Money(ColDecimal(r, UiStrings.AmountColumn()))
                });
            return result;
        }

        private MelroliaInvoiceAccountingTestResult InvoiceAmountsCheck()
        {
            // Invoice amounts, stored totals and line amounts follow the journal balance pattern:
            // zero is Success, otherwise Danger plus a sample limited by OffendersSampleLimit.
            long count = ExecuteScalarLong(UiStrings.InvoiceAmountsCountSql());
            if (count == 0)
            {
                return Success(0, UiStrings.InvoiceAmountsOk());
            }

            MelroliaInvoiceAccountingTestResult result = Danger(count, UiStrings.InvoiceAmountsFound(), UiStrings.InvoiceAmountsFix());
            AttachOffenders(
                result,
                UiStrings.InvoiceAmountsOffendersSql() + OffendersSampleLimit.ToString() + UiStrings.SqlTail(),
                r =>
                {
                    decimal amount = ColDecimal(r, UiStrings.AmountColumn());
                    return new MelroliaOffendingRecord
                    {
                        DocumentType = UiStrings.InvoiceDocumentType(),
                        RecordId = ColLong(r, MessageTexts.RecordIdColumn()),
                        Code = ColString(r, UiStrings.CodeColumn()),
                        Reference = ColString(r, UiStrings.ReferenceColumn()),
                        Amount = amount,
                        Description = MessageTexts.InvoiceAmountLabel() + Money(amount)
                    };
                });
            return result;
        }

        private MelroliaInvoiceAccountingTestResult StoredTotalsCheck()
        {
            long count = ExecuteScalarLong(UiStrings.StoredTotalsCountSql());
            if (count == 0)
            {
                return Success(0, UiStrings.StoredTotalsOk());
            }

            // Offenders show the net total as Amount and put the net, stored and display totals
            // side by side in the description.
            MelroliaInvoiceAccountingTestResult result = Danger(count, UiStrings.StoredTotalsFound(), UiStrings.StoredTotalsFix());
            AttachOffenders(
                result,
                UiStrings.StoredTotalsOffendersSql() + OffendersSampleLimit.ToString() + UiStrings.SqlTail(),
                r => new MelroliaOffendingRecord
                {
                    DocumentType = UiStrings.InvoiceDocumentType(),
                    RecordId = ColLong(r, MessageTexts.RecordIdColumn()),
                    Code = ColString(r, UiStrings.CodeColumn()),
                    Reference = ColString(r, UiStrings.ReferenceColumn()),
                    Amount = ColDecimal(r, UiStrings.NetTotalColumn()),
                    Description = MessageTexts.NetTotalLabel() + Money(ColDecimal(r, UiStrings.NetTotalColumn())) + MessageTexts.StoredTotalLabel() + Money(ColDecimal(r, UiStrings.StoredTotalColumn())) + MessageTexts.DisplayTotalLabel() + Money(ColDecimal(r, UiStrings.DisplayTotalColumn())) + UiStrings.ClosingMark()
                });
            return result;
        }

        private MelroliaInvoiceAccountingTestResult LineAmountsCheck()
        {
            long count = ExecuteScalarLong(UiStrings.LineAmountsCountSql());
            if (count == 0)
            {
                return Success(0, UiStrings.LineAmountsOk());
            }

            MelroliaInvoiceAccountingTestResult result = Danger(count, UiStrings.LineAmountsFound(), UiStrings.LineAmountsFix());
            // Line offenders are typed as lines, carry the line total as Amount and list the
            // quantity, price and total from the sampled row.
            AttachOffenders(
                result,
                UiStrings.LineAmountsOffendersSql() + OffendersSampleLimit.ToString() + UiStrings.SqlTail(),
                r => new MelroliaOffendingRecord
                {
                    DocumentType = MessageTexts.LineDocumentType(),
                    RecordId = ColLong(r, MessageTexts.RecordIdColumn()),
                    Code = ColString(r, UiStrings.CodeColumn()),
                    Reference = ColString(r, UiStrings.ReferenceColumn()),
                    Amount = ColDecimal(r, UiStrings.TotalField()),
                    Description = MessageTexts.QuantityLabel() + Money(ColDecimal(r, UiStrings.QuantityField())) + MessageTexts.PriceLabel() + Money(ColDecimal(r, UiStrings.PriceField())) + MessageTexts.LineTotalLabel() + Money(ColDecimal(r, UiStrings.TotalField())) + UiStrings.ClosingMark()
                });
            return result;
        }

        private MelroliaInvoiceAccountingTestResult InvoiceWarningsCheck()
        {
            long count = ExecuteScalarLong(UiStrings.InvoiceWarningsCountSql());
            // Any non-zero count here is only a Warning, and no offender sample is drawn.
            if (count != 0)
            {
                return Warning(count, UiStrings.InvoiceWarningsFound(), UiStrings.InvoiceWarningsFix());
            }

            return Success(0, UiStrings.InvoiceWarningsOk());
        }

        private MelroliaInvoiceAccountingTestResult PartyBalancesCheck()
        {
            long count = ExecuteScalarLong(UiStrings.PartyBalancesCountSql());
            if (count == 0)
            {
                return Success(0, UiStrings.PartyBalancesOk());
            }

            MelroliaInvoiceAccountingTestResult result = Danger(count, UiStrings.PartyBalancesFound(), UiStrings.PartyBalancesFix());
            AttachOffenders(
                result,
                UiStrings.PartyBalancesOffendersSql() + OffendersSampleLimit.ToString() + UiStrings.SqlTail(),
                r =>
                {
                    // Debit and credit are read only for the description; the offender's Amount
                    // comes from the separate amount column.
                    decimal debit = ColDecimal(r, MessageTexts.PartyDebitColumn());
                    decimal credit = ColDecimal(r, MessageTexts.PartyCreditColumn());
                    return new MelroliaOffendingRecord
                    {
                        DocumentType = UiStrings.PartyDocumentType(),
                        RecordId = ColLong(r, MessageTexts.RecordIdColumn()),
                        Code = ColString(r, UiStrings.CodeColumn()),
                        Reference = ColString(r, UiStrings.ReferenceColumn()),
                        Amount = ColDecimal(r, UiStrings.AmountColumn()),
                        Description = MessageTexts.PartyAmountLabel() + Money(ColDecimal(r, UiStrings.AmountColumn())) + MessageTexts.PartyDebitLabel() + Money(debit) + MessageTexts.PartyCreditLabel() + Money(credit) + UiStrings.ClosingMark()
                    };
                });
            return result;
        }

        private MelroliaInvoiceAccountingTestResult MissingPostingsCheck()
        {
            long count = ExecuteScalarLong(UiStrings.MissingPostingsCountSql());
            if (count == 0)
            {
                return Success(0, UiStrings.MissingPostingsOk());
            }

            MelroliaInvoiceAccountingTestResult result = Danger(count, UiStrings.MissingPostingsFound(), UiStrings.MissingPostingsFix());
            // Missing-posting offenders carry no amount, so Amount keeps its default and the
            // description is a fixed text.
            AttachOffenders(
                result,
                UiStrings.MissingPostingsOffendersSql() + OffendersSampleLimit.ToString() + UiStrings.SqlTail(),
                r => new MelroliaOffendingRecord
                {
                    DocumentType = UiStrings.PartyDocumentType(),
                    RecordId = ColLong(r, MessageTexts.RecordIdColumn()),
                    Code = ColString(r, UiStrings.CodeColumn()),
                    Reference = ColString(r, UiStrings.ReferenceColumn()),
                    Description = MessageTexts.MissingPostingDescription()
                });
            return result;
        }

        private MelroliaInvoiceAccountingTestResult LedgerWarningsCheck()
        {
            long count = ExecuteScalarLong(UiStrings.LedgerWarningsCountSql());
            if (count != 0)
            {
                return Warning(count, UiStrings.LedgerWarningsFound(), UiStrings.LedgerWarningsFix());
            }

            return Success(0, UiStrings.LedgerWarningsOk());
        }

        private MelroliaInvoiceAccountingTestResult LedgerIssuesACheck()
        {
            // Ledger issue groups A and B are Danger on any non-zero count but attach no offender
            // sample.
            long count = ExecuteScalarLong(UiStrings.LedgerIssuesACountSql());
            if (count != 0)
            {
                return Danger(count, UiStrings.LedgerIssuesAFound(), UiStrings.LedgerIssuesAFix());
            }

            return Success(0, UiStrings.LedgerIssuesAOk());
        }

        private MelroliaInvoiceAccountingTestResult LedgerIssuesBCheck()
        {
            long count = ExecuteScalarLong(UiStrings.LedgerIssuesBCountSql());
            if (count != 0)
            {
                return Danger(count, UiStrings.LedgerIssuesBFound(), UiStrings.LedgerIssuesBFix());
            }

            return Success(0, UiStrings.LedgerIssuesBOk());
        }

        private MelroliaInvoiceAccountingTestResult LedgerAccountsCheck()
        {
            long count = ExecuteScalarLong(UiStrings.LedgerAccountsCountSql());
            if (count == 0)
            {
                return Success(0, UiStrings.LedgerAccountsOk());
            }

            MelroliaInvoiceAccountingTestResult result = Danger(count, UiStrings.LedgerAccountsFound(), UiStrings.LedgerAccountsFix());
            // Offenders describe the account by code and name, followed by the values from the
            // range start and end columns.
            AttachOffenders(
                result,
                UiStrings.LedgerAccountsOffendersSql() + OffendersSampleLimit.ToString() + UiStrings.SqlTail(),
                r => new MelroliaOffendingRecord
                {
                    DocumentType = UiStrings.JournalDocumentType(),
                    RecordId = ColLong(r, MessageTexts.RecordIdColumn()),
                    Code = ColString(r, UiStrings.CodeColumn()),
                    Reference = ColString(r, UiStrings.ReferenceColumn()),
                    Description = MessageTexts.LedgerAccountLabel() + ColString(r, UiStrings.AccountCodeColumn()) + UiStrings.AccountNameSeparator() + ColString(r, UiStrings.AccountNameColumn()) + MessageTexts.LedgerAccountRangeLabel() + ColString(r, UiStrings.RangeStartColumn()) + UiStrings.PayTypeSeparator() + ColString(r, UiStrings.RangeEndColumn())
                });
            return result;
        }

        private MelroliaInvoiceAccountingTestResult LedgerReferencesCheck()
        {
            long count = ExecuteScalarLong(UiStrings.LedgerReferencesCountSql());
            if (count == 0)
            {
                return Success(0, UiStrings.LedgerReferencesOk());
            }

            // This finding is created with Warning status rather than Danger. Its offenders set no
            // Reference and repeat the code inside the description.
            MelroliaInvoiceAccountingTestResult result = Warning(count, UiStrings.LedgerReferencesFound(), UiStrings.LedgerReferencesFix());
            AttachOffenders(
                result,
                UiStrings.LedgerReferencesOffendersSql() + OffendersSampleLimit.ToString() + UiStrings.SqlTail(),
                r => new MelroliaOffendingRecord
                {
                    DocumentType = UiStrings.LedgerReferenceDocumentType(),
                    RecordId = ColLong(r, MessageTexts.RecordIdColumn()),
                    Code = ColString(r, UiStrings.CodeColumn()),
                    Description = UiStrings.DescriptionPrefix() + ColString(r, UiStrings.CodeColumn()) + UiStrings.CodeRangeSeparator() + ColString(r, UiStrings.RangeStartColumn()) + UiStrings.PayTypeSeparator() + ColString(r, UiStrings.RangeEndColumn()) + MessageTexts.LedgerReferenceSuffix()
                });
            return result;
        }

        private MelroliaInvoiceAccountingTestResult MultiPeriodConsistencyCheck()
        {
            // With fewer than two periods there is nothing to compare across, so the check passes
            // as not applicable without running the main count.
            if (ExecuteScalarLong(UiStrings.PeriodCountSql()) < 2)
            {
                return Success(0, UiStrings.MultiPeriodNotApplicable());
            }

            long count = ExecuteScalarLong(UiStrings.MultiPeriodCountSql());
            if (count == 0)
            {
                return Success(0, UiStrings.MultiPeriodOk());
            }

            MelroliaInvoiceAccountingTestResult result = Danger(count, UiStrings.MultiPeriodFound(), UiStrings.MultiPeriodFix());
            // The description always shows the period dates and status. It then adds either a
            // matched note, when the match column equals UiStrings.MatchValue(), or two pairs of
            // values from the four value columns.
            AttachOffenders(
                result,
                UiStrings.MultiPeriodOffendersSql() + OffendersSampleLimit.ToString() + UiStrings.SqlTail(),
                r => new MelroliaOffendingRecord
                {
                    DocumentType = UiStrings.PeriodDocumentType(),
                    RecordId = ColLong(r, MessageTexts.RecordIdColumn()),
                    Code = ColString(r, UiStrings.CodeColumn()),
                    Description = UiStrings.PeriodLabel() + ColString(r, UiStrings.PeriodStartColumn()) + UiStrings.FieldSeparator() + ColString(r, UiStrings.PeriodEndColumn())
                        + MessageTexts.PeriodStatusLabel() + ColString(r, UiStrings.PeriodStatusColumn())
                        + (ColString(r, UiStrings.PeriodMatchColumn()) == UiStrings.MatchValue()
                            ? MessageTexts.PeriodMatchedText()
                            : MessageTexts.PeriodValuesLabel() + Money(ColDecimal(r, UiStrings.ValueColumnA())) + UiStrings.ValueSeparator() + Money(ColDecimal(r, UiStrings.ValueColumnB()))
                                + MessageTexts.PeriodValuesSecondLabel() + Money(ColDecimal(r, UiStrings.ValueColumnC())) + UiStrings.ValueSeparator() + Money(ColDecimal(r, UiStrings.ValueColumnD())))
                });
            return result;
        }

        private MelroliaInvoiceAccountingTestResult JournalLineAmountsCheck()
        {
            long count = ExecuteScalarLong(UiStrings.JournalLineAmountsCountSql());
            if (count == 0)
            {
                return Success(0, UiStrings.JournalLineAmountsOk());
            }

            MelroliaInvoiceAccountingTestResult result = Danger(count, UiStrings.JournalLineAmountsFound(), UiStrings.JournalLineAmountsFix());
            // Offenders show the account name, period dates, line debit, line credit and the
            // difference held in the amount column, which is also the offender's Amount.
            AttachOffenders(
                result,
                UiStrings.JournalLineAmountsOffendersSql() + OffendersSampleLimit.ToString() + UiStrings.SqlTail(),
                r => new MelroliaOffendingRecord
                {
                    DocumentType = UiStrings.JournalDocumentType(),
                    RecordId = ColLong(r, MessageTexts.RecordIdColumn()),
                    Code = ColString(r, UiStrings.CodeColumn()),
                    Reference = ColString(r, UiStrings.ReferenceColumn()),
                    Amount = ColDecimal(r, UiStrings.AmountColumn()),
                    Description = UiStrings.DescriptionPrefix() + ColString(r, UiStrings.AccountNameColumn())
                        + MessageTexts.JournalPeriodLabel() + ColString(r, UiStrings.PeriodStartColumn()) + UiStrings.FieldSeparator() + ColString(r, UiStrings.PeriodEndColumn())
                        + MessageTexts.JournalDebitLabel() + Money(ColDecimal(r, UiStrings.LineDebitColumn()))
                        + MessageTexts.JournalCreditLabel() + Money(ColDecimal(r, MessageTexts.LineCreditColumn()))
                        + UiStrings.DifferenceLabel() + Money(ColDecimal(r, UiStrings.AmountColumn()))
                });
            return result;
        }

        private MelroliaInvoiceAccountingTestResult FinancialStatementsInvariantsCheck()
        {
            // SelfVerify returns a list of issue texts. The count is the number of issues, and all
            // of them are joined into the details with UiStrings.IssueSeparator().
            List<string> issues = FinancialStatementsInvariants.SelfVerify();
            if (issues.Count > 0)
            {
                return Danger(issues.Count, UiStrings.FinancialStatementsFailed() + string.Join(UiStrings.IssueSeparator(), issues), UiStrings.FinancialStatementsFix());
            }

            return Success(0, UiStrings.FinancialStatementsOk());
        }

        private MelroliaInvoiceAccountingTestResult ContractScheduleSelfCheck()
        {
            // Same pattern for the contract schedule and, below, the contract text: each issue
            // string from SelfVerify counts once.
            List<string> issues = ContractScheduleService.SelfVerify();
            if (issues.Count > 0)
            {
                return Danger(issues.Count, UiStrings.ContractScheduleFailed() + string.Join(UiStrings.IssueSeparator(), issues), UiStrings.ContractScheduleFix());
            }

            return Success(0, UiStrings.ContractScheduleOk());
        }

        private MelroliaInvoiceAccountingTestResult ContractTextSelfCheck()
        {
            List<string> issues = ContractTextService.SelfVerify();
            if (issues.Count > 0)
            {
                return Danger(issues.Count, UiStrings.ContractTextFailed() + string.Join(UiStrings.IssueSeparator(), issues), UiStrings.ContractTextFix());
            }

            return Success(0, UiStrings.ContractTextOk());
        }

        private MelroliaInvoiceAccountingTestResult SalesStockMovementsCheck()
        {
            // The link filter depends on which link columns exist on the stock movement table, so
            // the final SQL shape varies with the schema. The filter is followed by an IN list
            // over the sale kinds.
            string linkFilter = BuildMovementLinkFilter(UiStrings.MovementAlias(), UiStrings.DocumentAlias());
            long count = ExecuteScalarLong(UiStrings.SalesMovementsSqlPrefix() + linkFilter + UiStrings.MovementKindInfix() + MelroliaInvoiceKinds.In(UiStrings.DocumentAlias(), MelroliaInvoiceKinds.SaleKinds) + UiStrings.MovementSqlSuffix());
            if (count != 0)
            {
                return Danger(count, UiStrings.SalesMovementsFound(), UiStrings.SalesMovementsFix());
            }

            return Success(0, UiStrings.SalesMovementsOk());
        }

        private MelroliaInvoiceAccountingTestResult PurchaseStockMovementsCheck()
        {
            string linkFilter = BuildMovementLinkFilter(UiStrings.MovementAlias(), UiStrings.DocumentAlias());
            // Identical construction to the sales check, but with the purchase kinds.
            long count = ExecuteScalarLong(UiStrings.PurchaseMovementsSqlPrefix() + linkFilter + UiStrings.MovementKindInfix() + MelroliaInvoiceKinds.In(UiStrings.DocumentAlias(), MelroliaInvoiceKinds.PurchaseKinds) + UiStrings.MovementSqlSuffix());
            if (count != 0)
            {
                return Danger(count, UiStrings.PurchaseMovementsFound(), UiStrings.PurchaseMovementsFix());
            }

            return Success(0, UiStrings.PurchaseMovementsOk());
        }

        private string BuildMovementLinkFilter(string movementAlias, string documentAlias)
        {
            // Collects up to three join conditions, one per link column that exists, at a cost of
            // three column probes per call. The sales, purchase and line stock link checks each
            // call it.
            var conditions = new List<string>();
            if (ColumnExists(UiStrings.StockMovementTable(), UiStrings.DocumentIdColumn()))
            {
                conditions.Add(movementAlias + UiStrings.MovementLinkById() + documentAlias + UiStrings.MovementLinkSuffix());
            }

            if (ColumnExists(UiStrings.StockMovementTable(), UiStrings.SourceIdColumn()))
            {
                conditions.Add(movementAlias + UiStrings.MovementLinkBySource() + documentAlias + UiStrings.MovementLinkSuffix());
            }

            if (ColumnExists(UiStrings.StockMovementTable(), UiStrings.SourceRefColumn()))
            {
                conditions.Add(movementAlias + UiStrings.MovementLinkByRef() + documentAlias + UiStrings.MovementLinkRefSuffix());
            }

            if (conditions.Count == 0)
            {
                return UiStrings.NoLinkCondition();
            }

            // Conditions are joined with UiStrings.OrSeparator() and wrapped. With only the id and
            // reference columns present, the result is the opening mark, id condition, separator,
            // reference condition and closing mark. With no link column,
            // UiStrings.NoLinkCondition() is returned instead.
            return UiStrings.OpeningMark() + string.Join(UiStrings.OrSeparator(), conditions) + UiStrings.ClosingMark();
        }

        private MelroliaInvoiceAccountingTestResult StockMovementsCountCheck()
        {
            long count = ExecuteScalarLong(UiStrings.MovementsCountSql());
            if (count != 0)
            {
                return Danger(count, UiStrings.MovementsFound(), UiStrings.MovementsFix());
            }

            return Success(0, UiStrings.MovementsOk());
        }

        private MelroliaInvoiceAccountingTestResult StockMovementLinksCheck()
        {
            string linkClause;
            // Unlike BuildMovementLinkFilter, this picks exactly one clause: it prefers the
            // document id column over the source id column and ignores the source reference
            // column. With neither present, the check is a Warning.
            if (ColumnExists(UiStrings.StockMovementTable(), UiStrings.DocumentIdColumn()))
            {
                linkClause = UiStrings.MovementLinkClauseById();
            }
            else if (ColumnExists(UiStrings.StockMovementTable(), UiStrings.SourceIdColumn()))
            {
                linkClause = UiStrings.MovementLinkClauseBySource();
            }
            else
            {
                return Warning(0, UiStrings.MovementLinkColumnsMissing(), UiStrings.MovementLinkColumnsFix());
            }

            // The chosen clause is appended to the count SQL, and unlinked movements are reported
            // as a Warning rather than Danger.
            long count = ExecuteScalarLong(UiStrings.MovementLinksCountSql() + linkClause);
            if (count != 0)
            {
                return Warning(count, UiStrings.MovementLinksFound(), UiStrings.MovementLinksFix());
            }

            return Success(0, UiStrings.MovementLinksOk());
        }

        private MelroliaInvoiceAccountingTestResult OnHandQuantityCheck()
        {
            // The on-hand expression comes from MelroliaStockMovements.OnHandExpr over the
            // quantity field, with UiStrings.EmptyValueText() as its alias argument. Any non-zero
            // count is a Warning.
            long count = ExecuteScalarLong(UiStrings.OnHandSqlPrefix() + MelroliaStockMovements.OnHandExpr(UiStrings.EmptyValueText(), UiStrings.QuantityField()) + UiStrings.OnHandSqlSuffix());
            if (count != 0)
            {
                return Warning(count, UiStrings.OnHandFound(), UiStrings.OnHandFix());
            }

            return Success(0, UiStrings.OnHandOk());
        }

        private MelroliaInvoiceAccountingTestResult InvoiceLineStockLinksCheck()
        {
            // The line link column is required here too; without it, the check stops at a Warning
            // before building the movement filter.
            if (!ColumnExists(UiStrings.InvoiceLineTable(), UiStrings.LineLinkColumn()))
            {
                return Warning(0, UiStrings.LineStockLinksColumnMissing(), UiStrings.LineStockLinksColumnFix());
            }

            string linkFilter = BuildMovementLinkFilter(UiStrings.MovementAlias(), UiStrings.DocumentAlias());
            long count = ExecuteScalarLong(UiStrings.LineStockLinksSqlPrefix() + linkFilter + UiStrings.LineStockLinksSqlSuffix());
            if (count != 0)
            {
                return Danger(count, UiStrings.LineStockLinksFound(), UiStrings.LineStockLinksFix());
            }

            return Success(0, UiStrings.LineStockLinksOk());
        }

        private MelroliaInvoiceAccountingTestResult PeriodsACheck()
        {
            // PeriodsACheck and PeriodsBCheck share the table gate. A's missing-table warning
            // carries a fix text, while B's passes UiStrings.EmptyValueText(); any non-zero count
            // in either is Danger.
            if (!TableExists(UiStrings.PeriodTable()))
            {
                return Warning(0, UiStrings.PeriodTableMissing(), UiStrings.PeriodTableFix());
            }

            long count = ExecuteScalarLong(UiStrings.PeriodsACountSql());
            if (count != 0)
            {
                return Danger(count, UiStrings.PeriodsAFound(), UiStrings.PeriodsAFix());
            }

            return Success(0, UiStrings.PeriodsAOk());
        }

        private MelroliaInvoiceAccountingTestResult PeriodsBCheck()
        {
            if (!TableExists(UiStrings.PeriodTable()))
            {
                return Warning(0, UiStrings.PeriodTableMissing(), UiStrings.EmptyValueText());
            }

            long count = ExecuteScalarLong(UiStrings.PeriodsBCountSql());
            if (count != 0)
            {
                return Danger(count, UiStrings.PeriodsBFound(), UiStrings.PeriodsBFix());
            }

            return Success(0, UiStrings.PeriodsBOk());
        }

        private MelroliaInvoiceAccountingTestResult HeaderConsistencyCheck()
        {
            long count = ExecuteScalarLong(UiStrings.HeaderConsistencyCountSql());
            if (count != 0)
            {
                return Danger(count, UiStrings.HeaderConsistencyFound(), UiStrings.HeaderConsistencyFix());
            }

            return Success(0, UiStrings.HeaderConsistencyOk());
        }

        private MelroliaInvoiceAccountingTestResult HeaderColumnCheck()
        {
            // The optional header column must exist before its count runs. Both its absence and a
            // non-zero count are Warnings.
            if (!ColumnExists(UiStrings.InvoiceHeaderTable(), UiStrings.HeaderOptionalColumn()))
            {
                return Warning(0, UiStrings.HeaderOptionalColumnMissing(), UiStrings.HeaderOptionalColumnFix());
            }

            long count = ExecuteScalarLong(UiStrings.HeaderColumnCountSql());
            if (count != 0)
            {
                return Warning(count, UiStrings.HeaderColumnFound(), UiStrings.HeaderColumnFix());
            }

            return Success(0, UiStrings.HeaderColumnOk());
        }

        private MelroliaInvoiceAccountingTestResult DuplicateCodesCheck()
        {
            long count = ExecuteScalarLong(UiStrings.DuplicateCodesCountSql());
            if (count == 0)
            {
                return Success(0, UiStrings.DuplicateCodesOk());
            }

            MelroliaInvoiceAccountingTestResult result = Danger(count, UiStrings.DuplicateCodesFound(), UiStrings.DuplicateCodesFix());
            // Duplicate offenders put the number of occurrences from the duplicate count column
            // into Amount, widened from long to decimal, and repeat it in the description.
            AttachOffenders(
                result,
                UiStrings.DuplicateCodesOffendersSql() + OffendersSampleLimit.ToString() + UiStrings.SqlTail(),
                r => new MelroliaOffendingRecord
                {
                    DocumentType = UiStrings.InvoiceDocumentType(),
                    RecordId = ColLong(r, MessageTexts.RecordIdColumn()),
                    Code = ColString(r, UiStrings.CodeColumn()),
                    Reference = ColString(r, UiStrings.ReferenceColumn()),
                    Amount = ColLong(r, UiStrings.DuplicateCountColumn()),
                    Description = MessageTexts.DuplicateCodeLabel() + ColString(r, UiStrings.CodeColumn()) + MessageTexts.DuplicateTimesLabel() + ColLong(r, UiStrings.DuplicateCountColumn()).ToString() + MessageTexts.DuplicateSuffix()
                });
            return result;
        }

        private MelroliaInvoiceAccountingTestResult DuplicateReferencesCheck()
        {
            long count = ExecuteScalarLong(UiStrings.DuplicateReferencesCountSql());
            if (count == 0)
            {
                return Success(0, UiStrings.DuplicateReferencesOk());
            }

            MelroliaInvoiceAccountingTestResult result = Danger(count, UiStrings.DuplicateReferencesFound(), UiStrings.DuplicateReferencesFix());
            // Same as the duplicate codes sample, but the description names the reference instead
            // of the code.
            AttachOffenders(
                result,
                UiStrings.DuplicateReferencesOffendersSql() + OffendersSampleLimit.ToString() + UiStrings.SqlTail(),
                r => new MelroliaOffendingRecord
                {
                    DocumentType = UiStrings.InvoiceDocumentType(),
                    RecordId = ColLong(r, MessageTexts.RecordIdColumn()),
                    Code = ColString(r, UiStrings.CodeColumn()),
                    Reference = ColString(r, UiStrings.ReferenceColumn()),
                    Amount = ColLong(r, UiStrings.DuplicateCountColumn()),
                    Description = MessageTexts.DuplicateReferenceLabel() + ColString(r, UiStrings.ReferenceColumn()) + MessageTexts.DuplicateTimesLabel() + ColLong(r, UiStrings.DuplicateCountColumn()).ToString() + MessageTexts.DuplicateSuffix()
                });
            return result;
        }

        private MelroliaInvoiceAccountingTestResult ReferenceWarningsCheck()
        {
            long count = ExecuteScalarLong(UiStrings.ReferenceWarningsCountSql());
            if (count != 0)
            {
                return Warning(count, UiStrings.ReferenceWarningsFound(), UiStrings.ReferenceWarningsFix());
            }

            return Success(0, UiStrings.ReferenceWarningsOk());
        }

        private MelroliaInvoiceAccountingTestResult SalesKindsCheck()
        {
            // Counts with an IN filter over the sale kinds bound to UiStrings.SalesKindsAlias(); a
            // non-zero count is a Warning.
            long count = ExecuteScalarLong(UiStrings.SalesKindsSqlPrefix() + MelroliaInvoiceKinds.In(UiStrings.SalesKindsAlias(), MelroliaInvoiceKinds.SaleKinds) + UiStrings.SalesKindsSqlSuffix());
            if (count != 0)
            {
                return Warning(count, UiStrings.SalesKindsFound(), UiStrings.SalesKindsFix());
            }

            return Success(0, UiStrings.SalesKindsOk());
        }

        private MelroliaInvoiceAccountingTestResult RequiredRecordsCheck()
        {
            // A non-positive count means the required records are absent. This is reported as a
            // Warning with a fixed count of 1, not a count of missing records.
            if (ExecuteScalarLong(UiStrings.RequiredRecordsCountSql()) <= 0)
            {
                return Warning(1, UiStrings.RequiredRecordsMissing(), UiStrings.RequiredRecordsFix());
            }

            return Success(0, UiStrings.RequiredRecordsOk());
        }

        private MelroliaInvoiceAccountingTestResult PostingRulesCheck()
        {
            // The first three settings checks pass critical as true, so positive counts are
            // Danger. CashAccountsCoverageCheck passes false and reports a Warning instead.
            return SettingsCountResult(CriticalSettingsService.CountMissingPostingRules(), UiStrings.PostingRulesOk(), UiStrings.PostingRulesFound(), UiStrings.PostingRulesFix(), true);
        }

        private MelroliaInvoiceAccountingTestResult PosTerminalsCheck()
        {
            return SettingsCountResult(CriticalSettingsService.CountInvalidPosTerminals(), UiStrings.PosTerminalsOk(), UiStrings.PosTerminalsFound(), UiStrings.PosTerminalsFix(), true);
        }

        private MelroliaInvoiceAccountingTestResult PaymentCardsCheck()
        {
            return SettingsCountResult(CriticalSettingsService.CountInvalidPaymentCards(), UiStrings.PaymentCardsOk(), UiStrings.PaymentCardsFound(), UiStrings.PaymentCardsFix(), true);
        }

        private MelroliaInvoiceAccountingTestResult CashAccountsCoverageCheck()
        {
            return SettingsCountResult(CriticalSettingsService.CountUncoveredCashAccounts(), UiStrings.CashAccountsOk(), UiStrings.CashAccountsFound(), UiStrings.CashAccountsFix(), false);
        }
    }

    /// <summary>
    /// The item-editor checks the test suite runs between its control and contract checks. No item-editor
    /// characterization checks were shipped, so the list is empty.
    /// </summary>
    internal sealed class ItemEditorCharacterizationSuite
    {
        /// <summary>
        /// Returns a new empty list on every call, so RunAllTests adds no rows from it. Entries
        /// would supply the group name, test name and check delegate, in the order they should run.
        /// </summary>
        public List<(string GroupName, string TestName, Func<MelroliaInvoiceAccountingTestResult> Check)> BuildChecks()
        {
            return new List<(string GroupName, string TestName, Func<MelroliaInvoiceAccountingTestResult> Check)>();
        }
    }
}
