/*
 * Models the places a statement row can drill into. Each subclass fixes its coordinates at
 * construction and supplies a kind, a permission key and a display title. It also lists the
 * parameters that identify it, always in a fixed order. The base class joins that list into
 * DedupKey, formatting each value through P so equal coordinates give equal text on any culture.
 * The static FromQuery factories copy the period, fiscal year and cost-center filters from a
 * report query, so the drill matches the row's source. Display-only fields feed Title but not
 * DedupKey: account code and name, root name, voucher code and line caption.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>
    /// Immutable coordinates of a drill-down opened from a statement row: a kind, a
    /// permission key, a title and an ordered set of parameters.
    /// </summary>
    public abstract class DrillTarget
    {
        /// <summary>
        /// Invariant culture is used by P and by the titles' numbers, so formatting never follows
        /// the user's regional settings and DedupKey stays stable across machines.
        /// </summary>
        protected static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Stable kind discriminator.</summary>
        public abstract string Kind { get; }
        public abstract string PermissionKey { get; }
        public abstract string Title { get; }

        /// <summary>The de-duplication identity of this drill. Two drills are "the same
        /// opening" iff this string matches.</summary>
        public string DedupKey
        {
            get
            {
                // The key is rebuilt on every read and starts with Kind, so subclasses sharing
                // parameter names such as DateFrom still differ; e.g. a JournalEntryDrill with
                // RegHeadId 57 gives "JournalEntry|RegHeadId=57".
                var sb = new StringBuilder(Kind);
                foreach (var kv in Parameters())
                {
                    // A null value adds an empty string, so a null and an empty value produce the
                    // same key text.
                    sb.Append('|').Append(kv.Key).Append('=').Append(kv.Value ?? string.Empty);
                }
                return sb.ToString();
            }
        }

        /// <summary>Every coordinate participating in <see cref="DedupKey"/>, as an ordered
        /// key/value enumeration.</summary>
        protected abstract IEnumerable<KeyValuePair<string, string>> Parameters();

        /// <summary>
        /// A null int? or DateTime? boxes to null and becomes empty text. A DateTime keeps only
        /// yyyy-MM-dd, so time of day never affects identity. A bool becomes "1" or "0", and
        /// anything else goes through Convert.ToString with invariant culture, e.g. decimal 1.5
        /// stays "1.5" and never "1,5".
        /// </summary>
        protected static KeyValuePair<string, string> P(string key, object value)
        {
            string text;
            if (value == null) text = string.Empty;
            else if (value is DateTime dt) text = dt.ToString("yyyy-MM-dd", Inv);
            else if (value is bool b) text = b ? "1" : "0";
            else text = Convert.ToString(value, Inv);
            return new KeyValuePair<string, string>(key, text);
        }

        /// <summary>The schedule drills' name for <see cref="P"/>.</summary>
        protected static KeyValuePair<string, string> BuildParameter(string key, object value) => P(key, value);
    }

    /// <summary>
    /// Account statement opening for one account over a date range, fiscal year and
    /// cost center, optionally including child centers.
    /// </summary>
    public sealed class AccountStatementDrill : DrillTarget
    {
        /// <summary>
        /// Null strings become empty so Title concatenation never meets null, and both dates are
        /// cut to midnight before being stored.
        /// </summary>
        public AccountStatementDrill(int accountId, string accountCode, string accountName,
            DateTime dateFrom, DateTime dateTo, int fiscalYearId, int costCenterId, bool includeChildren)
        {
            AccountId = accountId;
            AccountCode = accountCode ?? string.Empty;
            AccountName = accountName ?? string.Empty;
            DateFrom = dateFrom.Date;
            DateTo = dateTo.Date;
            FiscalYearId = fiscalYearId;
            CostCenterId = costCenterId;
            IncludeChildren = includeChildren;
        }

        public int AccountId { get; }
        public string AccountCode { get; }
        public string AccountName { get; }
        public DateTime DateFrom { get; }
        public DateTime DateTo { get; }
        public int FiscalYearId { get; }
        public int CostCenterId { get; }
        public bool IncludeChildren { get; }

        public override string Kind => "AccountStatement";
        public override string PermissionKey => PermissionKeys.AccountStatement;
        /// <summary>
        /// Trim strips outer whitespace from the combined text, e.g. when the account name is
        /// empty.
        /// </summary>
        public override string Title =>
            (Tr.AccountStatementDrill_Title_حركة_الحساب + AccountCode + Localization2.UiStrings.FieldSeparator() + AccountName).Trim();

        /// <summary>
        /// Opens an account statement with the same dates, fiscal year and cost-center
        /// filter as the report query that produced the clicked row.
        /// </summary>
        public static AccountStatementDrill FromQuery(ReportQuery query, int accountId, string accountCode, string accountName)
        {
            // Only the query is checked for null; the account arguments pass straight to the
            // constructor, which normalizes them.
            if (query == null) throw new ArgumentNullException(nameof(query));
            return new AccountStatementDrill(accountId, accountCode, accountName,
                query.DateFrom, query.DateTo, query.FiscalYearId, query.CostCenterId, query.IncludeChildCenters);
        }

        /// <summary>
        /// AccountCode and AccountName are left out, so two openings of the same account id with
        /// the same filters count as one drill even if their labels differ.
        /// </summary>
        protected override IEnumerable<KeyValuePair<string, string>> Parameters()
        {
            yield return P("AccountId", AccountId);
            yield return P("DateFrom", DateFrom);
            yield return P("DateTo", DateTo);
            yield return P("FiscalYearId", FiscalYearId);
            yield return P("CostCenterId", CostCenterId);
            yield return P("IncludeChildren", IncludeChildren);
        }
    }

    /// <summary>
    /// Disclosure drill for a statement root. Carries the root and the comparison basis
    /// (current and previous fiscal year, manual-previous choice).
    /// </summary>
    public sealed class RootDisclosureDrill : DrillTarget
    {
        /// <summary>
        /// The optional previous as-of date stays null when absent; .Date is applied only when it
        /// has a value.
        /// </summary>
        public RootDisclosureDrill(int rootCode, string rootName, bool isIncomeStatement,
            int fiscalYearId, int? previousFiscalYearId, DateTime asOf, DateTime? previousAsOf,
            int costCenterId, bool useManualPrevious)
        {
            RootCode = rootCode;
            RootName = rootName ?? string.Empty;
            IsIncomeStatement = isIncomeStatement;
            FiscalYearId = fiscalYearId;
            PreviousFiscalYearId = previousFiscalYearId;
            AsOf = asOf.Date;
            PreviousAsOf = previousAsOf?.Date;
            CostCenterId = costCenterId;
            UseManualPrevious = useManualPrevious;
        }

        public int RootCode { get; }
        public string RootName { get; }
        public bool IsIncomeStatement { get; }
        public int FiscalYearId { get; }
        public int? PreviousFiscalYearId { get; }
        public DateTime AsOf { get; }
        public DateTime? PreviousAsOf { get; }
        public int CostCenterId { get; }
        public bool UseManualPrevious { get; }

        public override string Kind => "RootDisclosure";
        /// <summary>
        /// nameof yields the literal "BaseTreeCode" at compile time; no ReportDefinition instance
        /// is read.
        /// </summary>
        public override string PermissionKey => nameof(ReportDefinition.BaseTreeCode);
        public override string Title =>
            (Tr.RootDisclosureForm_Text_تفكيك + RootCode.ToString(Inv) + Localization2.UiStrings.FieldSeparator() + RootName).Trim();

        /// <summary>
        /// Builds a drill from a query that already carries the user's period and the
        /// comparison coordinates.
        /// </summary>
        public static RootDisclosureDrill FromQuery(ReportQuery query, ReportComparisonResolution comparison,
            int rootCode, string rootName, bool isIncomeStatement)
        {
            if (query == null) throw new ArgumentNullException(nameof(query));
            // A null comparison falls back to ReportComparisonResolution.Disabled(). The previous
            // year and previous as-of are taken only when HasComparison is true and are null
            // otherwise, while UseManual is copied in either case.
            var c = comparison ?? ReportComparisonResolution.Disabled();
            return new RootDisclosureDrill(rootCode, rootName, isIncomeStatement,
                query.FiscalYearId,
                previousFiscalYearId: c.HasComparison ? c.PreviousFiscalYearId : (int?)null,
                asOf: query.AsOf,
                previousAsOf: c.HasComparison ? c.PreviousAsOf : (DateTime?)null,
                costCenterId: query.CostCenterId,
                useManualPrevious: c.UseManual);
        }

        protected override IEnumerable<KeyValuePair<string, string>> Parameters()
        {
            yield return P("RootCode", RootCode);
            yield return P("IsIncomeStatement", IsIncomeStatement);
            yield return P("FiscalYearId", FiscalYearId);
            // A null previous year or as-of date renders as an empty value, e.g.
            // "PreviousFiscalYearId=", which keeps the slot present so every RootDisclosure key
            // has the same eight segments.
            yield return P("PreviousFiscalYearId", PreviousFiscalYearId);
            yield return P("AsOf", AsOf);
            yield return P("PreviousAsOf", PreviousAsOf);
            yield return P("CostCenterId", CostCenterId);
            yield return P("UseManualPrevious", UseManualPrevious);
        }
    }

    /// <summary>
    /// Voucher-document opening, identified by its header id.
    /// </summary>
    public sealed class JournalEntryDrill : DrillTarget
    {
        /// <summary>
        /// A null code becomes empty, which the Title's Length check relies on.
        /// </summary>
        public JournalEntryDrill(int regHeadId, string regHeadCode)
        {
            RegHeadId = regHeadId;
            RegHeadCode = regHeadCode ?? string.Empty;
        }

        public int RegHeadId { get; }
        public string RegHeadCode { get; }

        public override string Kind => "JournalEntry";
        public override string PermissionKey => PermissionKeys.VoucherView;
        /// <summary>
        /// The code is shown when non-empty, otherwise the id; e.g. code "" and id 57 give a title
        /// ending in "57".
        /// </summary>
        public override string Title =>
            Tr.JournalEntryDrill_Title_سند + (RegHeadCode.Length > 0 ? RegHeadCode : RegHeadId.ToString(Inv));

        /// <summary>
        /// Only the header id identifies the voucher, so opening it from different rows or under a
        /// different code resolves to one drill.
        /// </summary>
        protected override IEnumerable<KeyValuePair<string, string>> Parameters()
        {
            yield return P("RegHeadId", RegHeadId);
        }
    }
    /// <summary>
    /// Drill for a cash-flow review line over a date range and fiscal year.
    /// </summary>
    public sealed class CashFlowReviewDrill : DrillTarget
    {
        /// <summary>
        /// Null key and caption become empty, and both dates are cut to midnight, matching the
        /// other drills' normalization.
        /// </summary>
        public CashFlowReviewDrill(string lineKey, string lineCaption, DateTime dateFrom, DateTime dateTo, int fiscalYearId)
        {
            LineKey = lineKey ?? string.Empty;
            LineCaption = lineCaption ?? string.Empty;
            DateFrom = dateFrom.Date;
            DateTo = dateTo.Date;
            FiscalYearId = fiscalYearId;
        }

        public string LineKey { get; }
        public string LineCaption { get; }
        public DateTime DateFrom { get; }
        public DateTime DateTo { get; }
        public int FiscalYearId { get; }

        public override string Kind => "CashFlowReview";
        public override string PermissionKey => PermissionKeys.ReportsFinancial;
        /// <summary>
        /// The caption appears only in the title; the line key, not the caption, takes part in
        /// DedupKey.
        /// </summary>
        public override string Title => (Tr.CashFlowReviewDrillTitle + LineCaption).Trim();

        protected override IEnumerable<KeyValuePair<string, string>> Parameters()
        {
            yield return P("LineKey", LineKey);
            yield return P("DateFrom", DateFrom);
            yield return P("DateTo", DateTo);
            yield return P("FiscalYearId", FiscalYearId);
        }
    }
}
