/*
 * Defines the result shapes of project reports: spend broken down by kind with its source
 * documents, item consumption lines, and a client statement with dated rows and totals. Properties
 * have internal setters, so only code in this assembly fills them and outside consumers can only
 * read them. Each collection is created with its object and has no setter, so builders add to it
 * in place rather than replacing it. Derived figures are not stored and are computed from the
 * stored totals on every read.
 */
using System;
using System.Collections.Generic;

using RalveDor.Classes;

namespace RalveDor.AppReports.Projects
{
    /// <summary>
    /// Element type of a kind row's Documents and of the breakdown's two cash document lists.
    /// </summary>
    public sealed class ProjectSpendDocument
    {
        public int RegHeadId { get; internal set; }
        public string RegHeadCode { get; internal set; }
        public DateTime Date { get; internal set; }
        public int RegHeadType { get; internal set; }
        public string DocKind { get; internal set; }
        public string Notes { get; internal set; }
        public decimal Amount { get; internal set; }
        public string CenterCode { get; internal set; }
        public string CenterName { get; internal set; }
        public string QuantityText { get; internal set; }
    }

    /// <summary>
    /// One spend category line. Amount and DocumentCount are stored separately from Documents, so
    /// nothing here keeps them in step with the list.
    /// </summary>
    public sealed class ProjectSpendKindRow
    {
        public string Key { get; internal set; }
        public string Title { get; internal set; }
        public string Basis { get; internal set; }
        public int DocumentCount { get; internal set; }
        public string QuantityText { get; internal set; }
        public string QuantityUnavailableReason { get; internal set; }
        public decimal Amount { get; internal set; }
        /// <summary>
        /// Nullable, so a kind can carry no retention figure at all, which stays distinct from
        /// zero.
        /// </summary>
        public decimal? RetentionOutstanding { get; internal set; }
        public List<ProjectSpendDocument> Documents { get; } = new List<ProjectSpendDocument>();
    }

    public sealed class ProjectSpendBreakdown
    {
        public List<ProjectSpendKindRow> Kinds { get; } = new List<ProjectSpendKindRow>();
        public decimal TotalCost { get; internal set; }
        /// <summary>
        /// Nullable, unlike TotalCost, so a missing ledger figure is not read as zero.
        /// </summary>
        public decimal? LedgerCostIncurred { get; internal set; }
        public decimal CashPaid { get; internal set; }
        public decimal CashReceived { get; internal set; }
        public List<ProjectSpendDocument> CashPaidDocuments { get; } = new List<ProjectSpendDocument>();
        public List<ProjectSpendDocument> CashReceivedDocuments { get; } = new List<ProjectSpendDocument>();
        public decimal ItemsCostTotal { get; internal set; }
        public decimal InventoryCreditTotal { get; internal set; }
        public decimal MaterialsLedgerAmount { get; internal set; }
        /// <summary>
        /// Recomputed on each read: ItemsCostTotal 1200 against MaterialsLedgerAmount 1000 gives
        /// 200, and a negative result means the ledger amount is the larger one.
        /// </summary>
        public decimal ReconciliationDifference { get { return ItemsCostTotal - MaterialsLedgerAmount; } }
        public int ProjectCount { get; internal set; }
        public List<string> Notes { get; } = new List<string>();
    }

    /// <summary>
    /// One item consumption line, carrying item, category, store, invoice and register head
    /// references next to quantity and cost values.
    /// </summary>
    public sealed class ProjectItemConsumption
    {
        public int CenterId { get; internal set; }
        public string CenterCode { get; internal set; }
        public string CenterName { get; internal set; }
        public int ItemId { get; internal set; }
        public string ItemCode { get; internal set; }
        public string ItemName { get; internal set; }
        public int CategoryId { get; internal set; }
        public string CategoryName { get; internal set; }
        public string UnitName { get; internal set; }
        public decimal Quantity { get; internal set; }
        public decimal UnitCost { get; internal set; }
        /// <summary>
        /// Stored rather than derived from Quantity and UnitCost, so this class does not check that
        /// it equals their product.
        /// </summary>
        public decimal TotalCost { get; internal set; }
        public DateTime Date { get; internal set; }
        public int InvoiceId { get; internal set; }
        public string InvoiceCode { get; internal set; }
        public string DocKind { get; internal set; }
        public string StoreName { get; internal set; }
        public int RegHeadId { get; internal set; }
        public string RegHeadCode { get; internal set; }
        public bool IsConcrete { get; internal set; }
        public string Notes { get; internal set; }
    }

    /// <summary>
    /// One dated line of a client statement. Every amount is nullable, so a row can leave columns
    /// null instead of setting them to zero.
    /// </summary>
    public sealed class ProjectClientStatementRow
    {
        public int Seq { get; internal set; }
        public int RegHeadId { get; internal set; }
        public string RegHeadCode { get; internal set; }
        public DateTime Date { get; internal set; }
        public string Kind { get; internal set; }
        public string Notes { get; internal set; }
        public decimal? Gross { get; internal set; }
        public decimal? CumulativeGross { get; internal set; }
        public decimal? RetentionHeld { get; internal set; }
        public decimal? AdvanceRecovered { get; internal set; }
        public decimal? NetBilled { get; internal set; }
        public decimal? Collected { get; internal set; }
        public decimal? AdvanceReceived { get; internal set; }
        public decimal? RetentionReleased { get; internal set; }
        public decimal? Balance { get; internal set; }
    }

    public sealed class ProjectClientStatement
    {
        public RalveDor.Classes.ProjectLedgerFigures Figures { get; internal set; }
        public string ContractTypeText { get; internal set; }
        public string PricingText { get; internal set; }
        public decimal? ContractRetentionPercent { get; internal set; }
        public decimal? ContractAdvancePercent { get; internal set; }
        public decimal? ContractAdvanceRecoveryPercent { get; internal set; }

        public DateTime? ContractDate { get; internal set; }
        public string ContractStatusText { get; internal set; }
        public int CertificateCount { get; internal set; }
        public decimal CertificatesGross { get; internal set; }

        public decimal InvoicesNet { get; internal set; }
        public decimal RetentionHeld { get; internal set; }
        public decimal RetentionReleased { get; internal set; }
        public decimal AdvancesReceived { get; internal set; }
        public decimal AdvancesRecovered { get; internal set; }
        public decimal NetBilled { get; internal set; }
        public decimal Collected { get; internal set; }
        /// <summary>
        /// Nullable, so a statement can carry no balance. The class does not tie this value to
        /// BalanceUnavailableReason, which is a separate string.
        /// </summary>
        public decimal? BalanceDue { get; internal set; }
        public string BalanceUnavailableReason { get; internal set; }
        /// <summary>RetentionHeld - RetentionReleased.</summary>
        public decimal RetentionOutstanding { get { return RetentionHeld - RetentionReleased; } }
        /// <summary>AdvancesReceived - AdvancesRecovered.</summary>
        public decimal AdvancesOutstanding { get { return AdvancesReceived - AdvancesRecovered; } }
        /// <summary>
        /// Keeps rows in insertion order, and Seq is a separately stored number that is not derived
        /// from a row's position in the list.
        /// </summary>
        public List<ProjectClientStatementRow> Rows { get; } = new List<ProjectClientStatementRow>();
        public List<string> Notes { get; } = new List<string>();
    }
}
