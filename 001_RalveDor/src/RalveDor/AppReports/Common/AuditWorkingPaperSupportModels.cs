/*
 * Plain data holders for an audit working paper. They hold row types for compliance checks,
 * statement tie-outs, flagged accounts and ratios, plus a model that gathers the engagement
 * header, those row tables, raw financial totals, materiality levels and verdict counts. None of
 * the types compute or validate anything, so whoever fills them sets every value. Most figures
 * arrive as preformatted text, and the few decimal fields sit beside those display strings.
 */
using System;
using System.Collections.Generic;

namespace RalveDor.AppReports.Common
{
    /// <summary>
    /// One row in the structural / accounting-law validation table.
    /// </summary>
    public sealed class AuditComplianceRow
    {
        /// <summary>
        /// Set independently of VerdictText; nothing in the row keeps the verdict and its display
        /// text in agreement.
        /// </summary>
        public AuditCheckVerdict Verdict { get; set; }
        /// <summary>
        /// String properties default to empty, so a row left partly unset renders blanks instead of
        /// nulls unless a caller assigns null explicitly.
        /// </summary>
        public string Code { get; set; } = string.Empty;
        public string CheckTitle { get; set; } = string.Empty;
        public string MeasuredValue { get; set; } = string.Empty;
        public string StandardReference { get; set; } = string.Empty;
        public string VerdictText { get; set; } = string.Empty;
        public string AuditorNote { get; set; } = string.Empty;
    }

    /// <summary>
    /// One invariant that can tie statements to each other or to flows into balances.
    /// </summary>
    public sealed class AuditTieOutRow
    {
        public AuditCheckVerdict Verdict { get; set; }
        public string InvariantName { get; set; } = string.Empty;
        public string CheckDescription { get; set; } = string.Empty;
        public string LeftSide { get; set; } = string.Empty;
        /// <summary>
        /// Both amounts and their difference are kept only as formatted text, so the tie-out cannot
        /// be recomputed or re-compared from the row itself.
        /// </summary>
        public string LeftAmountText { get; set; } = string.Empty;
        public string RightSide { get; set; } = string.Empty;
        public string RightAmountText { get; set; } = string.Empty;
        public string DiffText { get; set; } = string.Empty;
        public string VerdictText { get; set; } = string.Empty;
    }

    /// <summary>
    /// One chart-of-accounts row flagged as anomalous or material.
    /// </summary>
    public sealed class AuditAnomalyAccountRow
    {
        public string AccountCode { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public string ExpectedNature { get; set; } = string.Empty;
        /// <summary>
        /// The numeric balance sits beside BalanceText so rows can be sorted or compared. Nothing
        /// here keeps the two in step, and the sign convention is set by whoever fills the row.
        /// </summary>
        public decimal SignedBalance { get; set; }
        public string BalanceText { get; set; } = string.Empty;
        public AuditCheckVerdict Verdict { get; set; }
        public string AuditClassification { get; set; } = string.Empty;
    }

    /// <summary>
    /// Display-only ratio line: the value, its formula hint and its reading are all preformatted
    /// text.
    /// </summary>
    public sealed class AuditRatioRow
    {
        public string RatioName { get; set; } = string.Empty;
        public string FormulaHint { get; set; } = string.Empty;
        public string CurrentValueText { get; set; } = string.Empty;
        public string BenchmarkOrReading { get; set; } = string.Empty;
    }

    public sealed class CpaAuditWorkingPaperModel
    {
        /// <summary>Hidden status value of an extended incorporation year, named by CpaAuditWorkingPaperService.cs: returns its own name.</summary>
        public const string IncorporationStatusExtended = nameof(IncorporationStatusExtended);

        // ── Header identification ──
        public int FiscalYearId { get; set; }
        public string CompanyName { get; set; } = string.Empty;
        public string Activity { get; set; } = string.Empty;
        public string TaxNumber { get; set; } = string.Empty;
        public string CommercialRegNo { get; set; } = string.Empty;
        public string AuditorFirmName { get; set; } = string.Empty;
        public string ClientFileCode { get; set; } = string.Empty;
        public string FiscalYearName { get; set; } = string.Empty;
        public DateTime FiscalStart { get; set; }
        public DateTime FiscalEnd { get; set; }
        public bool IsClosed { get; set; }
        /// <summary>
        /// Kept beside IncorporationDocRef; nothing here requires the reference to be filled when
        /// the flag is true.
        /// </summary>
        public bool IsExtendedIncorporation { get; set; }
        public string IncorporationDocRef { get; set; } = string.Empty;
        public string BaseCurrencyDisplay { get; set; } = string.Empty;
        /// <summary>
        /// Stored for code that formats amounts; the model itself formats nothing.
        /// </summary>
        public int CurrencyDecimals { get; set; }

        // ── Tables ──
        public List<AuditComplianceRow> StructuralChecks { get; } = new();
        /// <summary>
        /// The table lists are get-only and created with the model, so they are never null and
        /// callers add rows rather than replace the list.
        /// </summary>
        public List<AuditTieOutRow> TieOutChecks { get; } = new();
        public List<AuditAnomalyAccountRow> AnomalyAndMaterialAccounts { get; } = new();
        public List<AuditComplianceRow> CompaniesLawAndTaxChecks { get; } = new();
        public List<AuditRatioRow> FinancialRatios { get; } = new();

        // ── Raw figures ──
        public decimal TotalAssets { get; set; }
        public decimal CurrentAssets { get; set; }
        public decimal InventoryTotal { get; set; }
        public decimal CashAndBanksTotal { get; set; }
        public decimal TotalLiabilities { get; set; }
        public decimal CurrentLiabilities { get; set; }
        public decimal TotalEquityBeforeUnclosedResult { get; set; }
        public decimal PaidInCapital { get; set; }
        public decimal LegalReserveBalance { get; set; }
        public decimal AccumulatedSurplusBalance { get; set; }
        public decimal GrossAccumulatedDeficitAccountBalance { get; set; }
        /// <summary>
        /// Held separately from the gross deficit account balance above; the model derives neither
        /// value from the other.
        /// </summary>
        public decimal AccumulatedDeficitBalance { get; set; }
        public decimal TotalRevenue { get; set; }
        public decimal TotalExpensesBeforeTax { get; set; }
        public decimal TaxExpenseRecorded { get; set; }
        /// <summary>
        /// Stored as given and not computed from TotalRevenue, TotalExpensesBeforeTax and
        /// TaxExpenseRecorded.
        /// </summary>
        public decimal NetProfitOrLoss { get; set; }

        // ── Materiality ──
        public string MaterialityBenchmarkName { get; set; } = string.Empty;
        public decimal MaterialityBenchmarkAmount { get; set; }
        /// <summary>
        /// The three materiality levels are independent properties; no ordering between overall,
        /// performance and trivial amounts is enforced here.
        /// </summary>
        public decimal OverallMateriality { get; set; }
        public decimal PerformanceMateriality { get; set; }
        public decimal TrivialThreshold { get; set; }

        public string OverallVerdictSummary { get; set; } = string.Empty;
        /// <summary>
        /// Counts are set directly and are not derived from the verdicts in the tables, so they
        /// disagree if one side changes without the other.
        /// </summary>
        public int CriticalCount { get; set; }
        public int WarningCount { get; set; }
        public int PassedCount { get; set; }
    }
}
