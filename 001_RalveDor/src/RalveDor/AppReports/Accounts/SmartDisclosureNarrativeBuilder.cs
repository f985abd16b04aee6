/*
 * Turns a disclosure schedule's detail DataTable into a prose note and merges that text with any
 * note already stored on the table. BuildOrEnrichNote reads table-level extended properties,
 * resolves the currency name and dates, and then BuildNarrative dispatches on
 * DisclosureDefinition.Kind to one of the Build*Prose methods. Those builders pull figures through
 * shared lookup helpers that scan rows by label, account prefix or total flag. They assemble text
 * from UiStrings fragments, passing each amount through Fmt. AppendColumnTotals and
 * AppendLargestChargeLine add the shared current-versus-prior comparison and the largest-item
 * sentence. Calls share no state except the read-only invariant culture field.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using App;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using Localization2;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// Builds or enriches a disclosure note from its detail <see cref="DataTable"/>.
    /// </summary>
    public static class SmartDisclosureNarrativeBuilder
    {
        /// <summary>
        /// Used for every Convert.ToDecimal/ToInt32/ToString on cell values and for formatting
        /// percentages, so results do not depend on the thread's culture.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Entry point. It returns the stored note, the generated narrative, or both joined,
        /// depending on which exist and whether one already contains the other. It never returns
        /// null for a non-null table, because every fallback path goes through GetStoredNote, which
        /// yields an empty string rather than null.
        /// </summary>
        public static string BuildOrEnrichNote(
            DisclosureDefinition definition,
            DataTable dt,
            DateTime asOfDate)
        {
            // A null definition with a non-null table also lands here, so the stored note comes
            // back unchanged. A null table gives an empty string.
            if (definition == null || dt == null || dt.Rows.Count == 0)
                return GetStoredNote(dt);

            // When the UiStrings.dhI() extended property is present and converts to true, a
            // non-empty stored note wins outright and no narrative is generated. Convert.ToBoolean
            // throws on a value it cannot convert.
            bool isTransactionMeaning = dt.ExtendedProperties.ContainsKey(UiStrings.dhI()) && Convert.ToBoolean(dt.ExtendedProperties[UiStrings.dhI()]);
            string stored = GetStoredNote(dt);
            if (isTransactionMeaning && !string.IsNullOrWhiteSpace(stored))
                return stored;

            string currency = GetCurrencyName();
            string date = MelroliaFormats.FormatDate(asOfDate.Date);
            // Only the DGu() extended property is consulted. Rows are never scanned for dates, so
            // without that property lastStr is null and the comparison text falls back to the
            // dPt() wording.
            DateTime? lastDate = GetMaxTransactionDate(dt);
            string lastStr = lastDate.HasValue ? MelroliaFormats.FormatDate(lastDate.Value) : null;

            string generated = BuildNarrative(definition, dt, currency, date, lastStr);

            // Kinds that BuildNarrative maps to null, such as the commitment and contract
            // schedules, end here and keep only the stored note.
            if (string.IsNullOrWhiteSpace(generated))
                return stored;

            if (string.IsNullOrWhiteSpace(stored))
                return generated;

            // For cash schedules the generated text replaces any stored note instead of being
            // merged with it.
            if (definition.Kind == DisclosureReportKind.CashSchedule)
                return generated;

            // Ordinal containment checks avoid duplicating text. If the stored note is already
            // inside the generated one, only the generated one is kept, and the reverse holds for
            // the next check.
            if (generated.IndexOf(stored, StringComparison.Ordinal) >= 0)
                return generated;

            if (stored.IndexOf(generated, StringComparison.Ordinal) >= 0)
                return stored;

            // Neither text contains the other, so both are kept, generated text first, joined by
            // UiStrings.FieldSeparator().
            return generated + UiStrings.FieldSeparator() + stored;
        }

        /// <summary>
        /// Maps each report kind to a builder and its intro fragment. Several kinds share a builder
        /// and differ only in the UiStrings text passed in. A null return means the kind has no
        /// generated narrative, and a kind not listed falls to the default schedule-total wording.
        /// </summary>
        private static string BuildNarrative(DisclosureDefinition definition,
            DataTable dt,
            string currency,
            string date,
            string lastDateStr)
        {
            switch (definition.Kind)
            {
                case DisclosureReportKind.FixedAssetSchedule:
                    return BuildFixedAssetProse(dt, currency, date,
                        UiStrings.aSb(), UiStrings.dOY());

                case DisclosureReportKind.IntangibleSchedule:
                    // The intangible schedule switches BuildFixedAssetProse to its alternate label
                    // lookups for the accumulated amount and the charge row.
                    return BuildFixedAssetProse(dt, currency, date,
                        UiStrings.Dop(), UiStrings.dob(),
                        useIneligibleWording: true);

                case DisclosureReportKind.InvestmentPropertySchedule:
                    return BuildFixedAssetProse(dt, currency, date,
                        UiStrings.dOy(), UiStrings.dOZ());

                case DisclosureReportKind.LeasedAssetsSchedule:
                    return BuildFixedAssetProse(dt, currency, date,
                        UiStrings.dOz(), UiStrings.doA());

                case DisclosureReportKind.BiologicalAssetsSchedule:
                    return BuildFixedAssetProse(dt, currency, date,
                        UiStrings.doa(), UiStrings.doB());

                case DisclosureReportKind.CapexSchedule:
                    return BuildCapexProse(dt, currency, date, lastDateStr);

                case DisclosureReportKind.InventorySchedule:
                    return BuildInventoryProse(dt, currency, date, lastDateStr);

                case DisclosureReportKind.ReceivablesSchedule:
                case DisclosureReportKind.ReceivablesTotalSchedule:
                    return BuildReceivablesProse(definition, dt, currency, date, lastDateStr);

                case DisclosureReportKind.AgingReceivables:
                    return BuildAgingProse(dt, currency, date, isPayable: false);

                case DisclosureReportKind.CashSchedule:
                    return BuildCashProse(dt, currency, date, lastDateStr);

                case DisclosureReportKind.LoansSchedule:
                    return BuildLoanProse(dt, currency, date, lastDateStr);

                case DisclosureReportKind.InvestmentsSchedule:
                    return BuildScheduleTotalProse(dt, currency, date, lastDateStr,
                        UiStrings.doC());

                case DisclosureReportKind.PayablesSchedule:
                case DisclosureReportKind.PayablesTotalSchedule:
                    return BuildPayablesProse(definition, dt, currency, date, lastDateStr);

                case DisclosureReportKind.AgingPayables:
                    return BuildAgingProse(dt, currency, date, isPayable: true);

                case DisclosureReportKind.DividendsSchedule:
                    return BuildScheduleTotalProse(dt, currency, date, lastDateStr,
                        UiStrings.doc());

                case DisclosureReportKind.ProvisionsSchedule:
                    return BuildScheduleTotalProse(dt, currency, date, lastDateStr,
                        UiStrings.doD());

                case DisclosureReportKind.ContractProvisionsSchedule:
                    // Fixed text regardless of the table's contents. CenterResultsSchedule below
                    // works the same way.
                    return UiStrings.dod();

                case DisclosureReportKind.SalariesSchedule:
                    return BuildPeriodTotalProse(dt, currency, date, lastDateStr,
                        UiStrings.doE());

                case DisclosureReportKind.GoodsSuppliesSchedule:
                    return BuildPeriodTotalProse(dt, currency, date, lastDateStr,
                        UiStrings.doe());

                case DisclosureReportKind.ServicesSchedule:
                    return BuildPeriodTotalProse(dt, currency, date, lastDateStr,
                        UiStrings.doF());

                case DisclosureReportKind.SubcontractSchedule:
                    return BuildSubcontractProse(dt, currency, date, lastDateStr);

                case DisclosureReportKind.RevenueSchedule:
                    return BuildPeriodTotalProse(dt, currency, date, lastDateStr,
                        UiStrings.dof());

                case DisclosureReportKind.OtherRevenueSchedule:
                    return BuildPeriodTotalProse(dt, currency, date, lastDateStr,
                        UiStrings.doG());

                case DisclosureReportKind.CostCentersSchedule:
                    return BuildCostCentersProse(dt, currency, date);

                case DisclosureReportKind.CenterResultsSchedule:
                    return UiStrings.dog();

                case DisclosureReportKind.ContraSchedule:
                    return BuildScheduleTotalProse(dt, currency, date, lastDateStr,
                        UiStrings.doH());

                case DisclosureReportKind.FiveYearComparison:
                    return BuildFiveYearProse(dt, currency);

                case DisclosureReportKind.FixedCapitalSchedule:
                    return BuildFixedCapitalProse(dt, currency, date);

                case DisclosureReportKind.CommitmentsSchedule:
                case DisclosureReportKind.ContractsSummarySchedule:
                case DisclosureReportKind.ContractBalancesSchedule:
                case DisclosureReportKind.ContractRevenueSchedule:
                case DisclosureReportKind.RemainingObligationsSchedule:
                    // These kinds deliberately produce no narrative, so BuildOrEnrichNote returns
                    // the stored note for them.
                    return null;

                case DisclosureReportKind.RelatedPartiesSchedule:
                case DisclosureReportKind.StatementApprovalSchedule:
                    return null;

                case DisclosureReportKind.InvestmentPropertyFairValueSchedule:
                    return BuildFairValueProse(dt, currency, date);

                default:
                    return BuildScheduleTotalProse(dt, currency, date, lastDateStr,
                        UiStrings.doh());
            }
        }

        /// <summary>
        /// Builds one sentence block for asset-style schedules. Figures come from label searches
        /// rather than fixed columns. When totalCurrent, closing, net and accum are all zero, only
        /// the intro text is returned.
        /// </summary>
        private static string BuildFixedAssetProse(DataTable dt,
            string currency,
            string date,
            string itemPlural,
            string intro,
            bool useIneligibleWording = false)
        {
            // With the bool argument these calls bind to the three-parameter overload and take the
            // first row whose label contains the fragment. The two-argument call on the Djd()
            // fragment below binds instead to the prefix overload, which looks only at total rows,
            // so cost and totalCurrent can differ for the same label.
            decimal cost = GetLabeledAmount(dt, UiStrings.Djd(), true);
            decimal net = GetLabeledAmount(dt, UiStrings.YP(), true);
            decimal dep = GetLabeledAmount(dt, UiStrings.doI(), true);
            decimal totalCurrent = GetLabeledAmount(dt, UiStrings.Djd());
            decimal accum = GetLabeledAmount(dt, useIneligibleWording
                ? UiStrings.deX()
                : UiStrings.deO(), true);
            // The accumulated amount falls back through a chain. It tries deX() or deO() first,
            // then deU(), and for the intangible wording finally deO(). Each step runs only while
            // the result is still exactly zero.
            if (accum == 0m)
                accum = GetLabeledAmount(dt, UiStrings.deU(), true);
            if (accum == 0m && useIneligibleWording)
                accum = GetLabeledAmount(dt, UiStrings.deO(), true);
            decimal depCharge = GetTotalRowAmount(dt,
                useIneligibleWording
                    ? UiStrings.doJ()
                    : UiStrings.doi());
            // If the primary charge row is missing or zero, it tries the doj() total-row label
            // instead.
            if (depCharge == 0m)
                depCharge = GetTotalRowAmount(dt, UiStrings.doj());
            decimal disposals = GetTotalRowAmount(dt, UiStrings.doK());
            // The closing figure is the last total row's value, taken from bpV() or else ddc().
            decimal closing = GetScheduleTotalAmount(dt);
            var sb = new StringBuilder();
            sb.Append(intro);

            if (totalCurrent != 0 || closing != 0 || net != 0 || accum != 0)
            {
                // The opening sentence always states totalCurrent, even when it is zero and only
                // another figure triggered the block.
                sb.Append(UiStrings.dok() + itemPlural + UiStrings.dcr() + date + UiStrings.doL() + Fmt(totalCurrent) + ' ' + currency);
                var parts = new List<string>();
                if (cost != 0)
                    parts.Add(UiStrings.dol() + Fmt(cost));
                if (net != 0)
                    parts.Add(UiStrings.doM() + Fmt(net));
                if (dep != 0)
                    parts.Add(UiStrings.dom() + Fmt(dep));
                // The breakdown is added only when at least one of cost, net and dep is non-zero.
                // Zero figures are left out instead of being printed as 0.
                if (parts.Count > 0)
                    sb.Append(UiStrings.Er() + string.Join(UiStrings.Lh(), parts) + ')');
                string accumLabel = useIneligibleWording ? UiStrings.doN() : UiStrings.DlQ();
                // The accumulated and charge amounts are always written here, even when they are
                // zero.
                sb.Append(UiStrings.don() + accumLabel + UiStrings.doO() + Fmt(accum) + ' ' + currency + UiStrings.doo() + accumLabel + UiStrings.doP() + Fmt(depCharge) + ' ' + currency);
                if (totalCurrent > 0 && depCharge > 0)
                {
                    // The charge is expressed as a share of the current total, rounded to one
                    // place, half away from zero. For example, depCharge 150 against totalCurrent
                    // 1200 gives 12.5. It appears only when both values are positive, which also
                    // rules out division by zero.
                    decimal pct = Math.Round(depCharge / totalCurrent * 100m, 1, MidpointRounding.AwayFromZero);
                    sb.Append(UiStrings.dop()
                        + pct.ToString(UiStrings.Cjv(), Inv) + UiStrings.adX());
                }

                if (disposals > 0)
                    sb.Append(UiStrings.doQ() + Fmt(disposals) + ' ' + currency);
                sb.Append(UiStrings.doq() + Fmt(closing) + ' ' + currency + '.');
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds the capital-expenditure note from the last total row's current and prior values,
        /// then adds a largest-item sentence measured against the current total.
        /// </summary>
        private static string BuildCapexProse(DataTable dt,
            string currency,
            string date,
            string lastDateStr)
        {
            var totals = GetTotalsWithPrior(dt);
            var sb = new StringBuilder();
            sb.Append(UiStrings.doR());
            AppendColumnTotals(sb, UiStrings.dFy(),
                totals, currency, date, lastDateStr);

            AppendLargestChargeLine(sb, dt, totals.Current, currency);
            return sb.ToString();
        }

        /// <summary>
        /// Builds the inventory note. The cost policy name comes from CostPolicyService, and the
        /// sentence states cost of sales, turnover and the closing balance. When those are absent
        /// it falls back to the generic current-versus-prior totals.
        /// </summary>
        private static string BuildInventoryProse(DataTable dt,
            string currency,
            string date,
            string lastDateStr)
        {
            string policy = UiStrings.ayX();
            decimal cogs;
            decimal turnover;
            // Any exception from the cost policy service is swallowed and the default
            // UiStrings.ayX() policy text is kept, so a policy lookup failure never stops the note
            // being built.
            try
            {
                string p = CostPolicyService.GetPolicyDisplayName(CostPolicyService.GetState().Policy);
                if (!string.IsNullOrWhiteSpace(p))
                    policy = p;
            }
            catch (Exception)
            {
            }

            // cogs comes from an exact-then-substring label match. turnover comes from the
            // account-code column by prefix and is always non-negative because GetColumnValue
            // takes the absolute value.
            cogs = GetLabeledAmountExact(dt, UiStrings.CUC());
            turnover = GetColumnValue(dt, UiStrings.Dqr());
            var totals = GetTotalsWithPrior(dt);
            decimal bal = totals.Current;

            var sb = new StringBuilder();
            sb.Append(UiStrings.dor() + policy + UiStrings.doS());

            // The detailed sentence needs both figures positive. Otherwise AppendColumnTotals
            // writes the generic totals, which it skips entirely when current and prior are both
            // near zero.
            if (turnover > 0 && cogs > 0)
            {
                sb.Append(UiStrings.dos() + date + UiStrings.doL()
                    + Fmt(cogs) + ' ' + currency + UiStrings.doT()
                    + Fmt(turnover) + ' ' + currency + UiStrings.dot()
                    + Fmt(bal) + ' ' + currency + '.');
            }
            else
            {
                AppendColumnTotals(sb, UiStrings.aIa(), totals, currency, date, lastDateStr);
            }

            // The largest line is measured against cost of sales when that is positive, otherwise
            // against the closing balance. For example, with cogs 0 and a balance of 5000, a 900
            // line is 18.0% and gets mentioned.
            AppendLargestChargeLine(sb, dt, cogs > 0 ? cogs : bal, currency);
            return sb.ToString();
        }

        /// <summary>
        /// Builds the receivables note. Only the detailed ReceivablesSchedule with a positive
        /// receivable balance gets the balance and provision sentence. ReceivablesTotalSchedule
        /// always uses the generic totals.
        /// </summary>
        private static string BuildReceivablesProse(DisclosureDefinition def,
            DataTable dt,
            string currency,
            string date,
            string lastDateStr)
        {
            decimal rec = GetLabeledAmountExact(dt, UiStrings.dFV());
            // The provision is looked up by account prefix, Dqv() first and then CAV(), as an
            // absolute value, so a credit-signed provision row still counts as positive.
            decimal provision = GetColumnValue(dt, UiStrings.Dqv());
            if (provision == 0m)
                provision = GetColumnValue(dt, UiStrings.CAV());
            var totals = GetTotalsWithPrior(dt);
            var sb = new StringBuilder();
            sb.Append(UiStrings.doU());

            if (def.Kind == DisclosureReportKind.ReceivablesSchedule && rec > 0)
            {
                sb.Append(UiStrings.dou() + date + UiStrings.doL() + Fmt(rec) + ' ' + currency);
                if (provision > 0)
                {
                    // The provision rate is rounded to two places. For example, 45 against 1800
                    // gives 2.5. Here rec is positive, so the division is defined.
                    decimal pct = Math.Round(provision / rec * 100m, 2, MidpointRounding.AwayFromZero);
                    sb.Append(UiStrings.doV() + Fmt(provision) + ' ' + currency + UiStrings.dov() + pct.ToString(UiStrings.Ku(), Inv) + UiStrings.adX());
                }
                sb.Append(UiStrings.doW() + Fmt(totals.Current) + ' ' + currency + '.');
            }
            else
            {
                AppendColumnTotals(sb, UiStrings.dfr(), totals, currency, date, lastDateStr);
            }

            // Whichever branch ran, the first row whose label contains dow() adds a sentence when
            // its absolute value is positive.
            decimal delta = GetChargeValueByLabel(dt, UiStrings.dow());
            if (delta > 0)
                sb.Append(UiStrings.doX() + Fmt(delta) + ' ' + currency + UiStrings.dox());

            return sb.ToString();
        }

        /// <summary>
        /// Builds the cash note from the column totals and appends a sentence for the first row
        /// labelled with doZ() when its absolute value is positive.
        /// </summary>
        private static string BuildCashProse(DataTable dt,
            string currency,
            string date,
            string lastDateStr)
        {
            var totals = GetTotalsWithPrior(dt);
            var sb = new StringBuilder();
            sb.Append(UiStrings.doY());
            AppendColumnTotals(sb, UiStrings.doy(), totals, currency, date, lastDateStr);
            decimal restricted = GetChargeValueByLabel(dt, UiStrings.doZ());
            if (restricted > 0)
                sb.Append(UiStrings.doz() + Fmt(restricted) + ' ' + currency + UiStrings.dPA());
            return sb.ToString();
        }

        /// <summary>
        /// The loan note always states both figures, even when the label lookups find nothing and
        /// they print as zero.
        /// </summary>
        private static string BuildLoanProse(DataTable dt,
            string currency,
            string date,
            string lastDateStr)
        {
            decimal totalRec = GetLabeledAmountExact(dt, UiStrings.Dqj());
            decimal noncurrent = GetLabeledAmountExact(dt, UiStrings.DqL());
            var sb = new StringBuilder();
            sb.Append(UiStrings.dPe());
            sb.Append(UiStrings.DGE() + date + UiStrings.dPF() + Fmt(totalRec) + ' ' + currency + UiStrings.dPf() + Fmt(noncurrent) + ' ' + currency + '.');
            return sb.ToString();
        }

        /// <summary>
        /// Builds the payables note from the column totals plus an optional sentence from the first
        /// dPH()-labelled row. It is the same pattern as the receivables fallback branch.
        /// </summary>
        private static string BuildPayablesProse(DisclosureDefinition def,
            DataTable dt,
            string currency,
            string date,
            string lastDateStr)
        {
            var totals = GetTotalsWithPrior(dt);
            var sb = new StringBuilder();
            sb.Append(UiStrings.dPG());
            AppendColumnTotals(sb, UiStrings.dPg(), totals, currency, date, lastDateStr);
            decimal delta = GetChargeValueByLabel(dt, UiStrings.dPH());
            if (delta > 0)
                sb.Append(UiStrings.dPh() + Fmt(delta) + ' ' + currency + UiStrings.dPI());
            return sb.ToString();
        }

        /// <summary>
        /// One sentence for aging reports. The total comes from the last total row's bpV() or ddc()
        /// value, and the subject and closing wording switch on isPayable.
        /// </summary>
        private static string BuildAgingProse(DataTable dt,
            string currency,
            string date,
            bool isPayable)
        {
            decimal total = GetScheduleTotalAmount(dt);
            string subject = isPayable ? UiStrings.dPJ() : UiStrings.dPi();
            string closing = isPayable ? UiStrings.dPK() : UiStrings.dPj();
            return UiStrings.dPk() + subject + UiStrings.dcr() + date + UiStrings.dPL()
                + Fmt(total) + UiStrings.FieldSeparator() + currency
                + UiStrings.dPl() + closing + UiStrings.El();
        }

        /// <summary>
        /// Used for income-statement style schedules. The date is folded into the label and null is
        /// passed as the date, so AppendColumnTotals takes its no-date branch and does not repeat
        /// it.
        /// </summary>
        private static string BuildPeriodTotalProse(DataTable dt,
            string currency,
            string date,
            string lastDateStr,
            string intro)
        {
            var totals = GetTotalsWithPrior(dt);
            var sb = new StringBuilder();
            sb.Append(intro);
            AppendColumnTotals(sb, UiStrings.dPB() + date, totals, currency, null, lastDateStr);
            AppendLargestChargeLine(sb, dt, totals.Current, currency);
            return sb.ToString();
        }

        /// <summary>
        /// The generic builder, also used by the default case. It gives the intro, then current and
        /// prior totals as at the date, then the largest line.
        /// </summary>
        private static string BuildScheduleTotalProse(DataTable dt,
            string currency,
            string date,
            string lastDateStr,
            string intro)
        {
            var totals = GetTotalsWithPrior(dt);
            var sb = new StringBuilder();
            sb.Append(intro);
            AppendColumnTotals(sb, UiStrings.dPM(), totals, currency, date, lastDateStr);
            AppendLargestChargeLine(sb, dt, totals.Current, currency);
            return sb.ToString();
        }

        /// <summary>
        /// Builds the subcontract note. After the totals, it splits out the rows whose account code
        /// starts with Dhq() and states that part for the current year and, when a prior year
        /// exists, for the prior year alongside the remainder.
        /// </summary>
        private static string BuildSubcontractProse(DataTable dt,
            string currency,
            string date,
            string lastDateStr)
        {
            var totals = GetTotalsWithPrior(dt);
            var sb = new StringBuilder();
            sb.Append(UiStrings.dPa());
            AppendColumnTotals(sb, UiStrings.dPB() + date,
                totals, currency, null, lastDateStr);

            decimal currentPart = SumByAccountPrefix(dt, UiStrings.Dhq(), true);
            decimal priorPart = totals.HasPriorYear ? SumByAccountPrefix(dt, UiStrings.Dhq(), false) : 0m;
            // Amounts below half a cent count as zero throughout this class. If neither period has
            // a Dhq() part, the largest-line sentence is written instead.
            if (Math.Abs(currentPart) > 0.005m || Math.Abs(priorPart) > 0.005m)
            {
                sb.Append(UiStrings.dPb() + Fmt(currentPart) + ' ' + currency + UiStrings.dPC());
                if (totals.HasPriorYear && Math.Abs(priorPart) > 0.005m)
                {
                    // The remainder is the prior total minus the prefixed part. For example, a
                    // prior total of 5000 with a part of 1200 gives 3800.
                    sb.Append(UiStrings.dPc() + Fmt(priorPart) + ' ' + currency + UiStrings.dPD() + Fmt(totals.Prior - priorPart) + ' ' + currency + UiStrings.dPd());
                }
                sb.Append(UiStrings.dPE());
            }
            else
            {
                AppendLargestChargeLine(sb, dt, totals.Current, currency);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Takes the ddc() value of the last total row. Rows are scanned from the bottom so a grand
        /// total beneath subtotals wins. The result stays 0 when the column or a non-null total is
        /// missing.
        /// </summary>
        private static string BuildCostCentersProse(DataTable dt,
            string currency,
            string date)
        {
            decimal total = 0m;
            if (dt.Columns.Contains(UiStrings.ddc()))
            {
                for (int i = dt.Rows.Count - 1; i >= 0; i--)
                {
                    DataRow row = dt.Rows[i];
                    if (IsTotalRow(row) && row[UiStrings.ddc()] != DBNull.Value)
                    {
                        total = Convert.ToDecimal(row[UiStrings.ddc()], Inv);
                        break;
                    }
                }
            }
            return UiStrings.dPm() + Fmt(total) + UiStrings.FieldSeparator() + currency
                + UiStrings.CGc() + date + UiStrings.dPN();
        }

        /// <summary>
        /// The year count comes from the dGc() property and defaults to 1. The Dek() flag defaults
        /// to true when absent. The dPn() format string receives years, currency and one of two
        /// wordings as arguments 0 to 2.
        /// </summary>
        private static string BuildFiveYearProse(DataTable dt, string currency)
        {
            int years = dt.ExtendedProperties.ContainsKey(UiStrings.dGc())
                ? Convert.ToInt32(dt.ExtendedProperties[UiStrings.dGc()], Inv)
                : 1;
            bool rev = !dt.ExtendedProperties.ContainsKey(UiStrings.Dek())
                || Convert.ToBoolean(dt.ExtendedProperties[UiStrings.Dek()]);
            return string.Format(UiStrings.dPn(),
                years, currency,
                rev ? UiStrings.dPo() : UiStrings.dPO());
        }

        /// <summary>
        /// Paid and undrawn amounts come from the first rows whose labels contain dPP() and dGG(),
        /// read from the ddc() column without checking the total flag. The stated total is simply
        /// their sum.
        /// </summary>
        private static string BuildFixedCapitalProse(DataTable dt,
            string currency,
            string date)
        {
            decimal paid = GetTotalChargeAmount(dt, UiStrings.dPP());
            decimal undrawn = GetTotalChargeAmount(dt, UiStrings.dGG());
            decimal total = paid + undrawn;
            return UiStrings.dPp()
                + date + UiStrings.doL() + Fmt(paid)
                + UiStrings.FieldSeparator() + currency + UiStrings.dPQ()
                + Fmt(undrawn)
                + UiStrings.FieldSeparator() + currency + UiStrings.dPq()
                + Fmt(total) + UiStrings.FieldSeparator() + currency + UiStrings.El();
        }

        /// <summary>
        /// Only the bottom-most total row is read. The loop breaks after it even if either column
        /// is missing, and the figure for that column then stays 0.
        /// </summary>
        private static string BuildFairValueProse(DataTable dt,
            string currency,
            string date)
        {
            decimal fairClose = 0m;
            decimal change = 0m;
            for (int i = dt.Rows.Count - 1; i >= 0; i--)
            {
                DataRow row = dt.Rows[i];
                if (!IsTotalRow(row))
                    continue;
                if (dt.Columns.Contains(UiStrings.Drk()) && row[UiStrings.Drk()] != DBNull.Value)
                    fairClose = Convert.ToDecimal(row[UiStrings.Drk()], Inv);
                if (dt.Columns.Contains(UiStrings.deE()) && row[UiStrings.deE()] != DBNull.Value)
                    change = Convert.ToDecimal(row[UiStrings.deE()], Inv);
                break;
            }
            return UiStrings.dPR()
                + Fmt(fairClose) + UiStrings.FieldSeparator() + currency
                + UiStrings.dcr() + date + UiStrings.dPr() + Fmt(change)
                + UiStrings.FieldSeparator() + currency + UiStrings.dPS();
        }

        /// <summary>
        /// Appends the shared comparison sentence. The current total is always stated. When a prior
        /// year is flagged and non-zero, the prior amount, the direction, the absolute change and a
        /// one-place percentage follow, and a full stop is always added.
        /// </summary>
        private static void AppendColumnTotals(StringBuilder sb,
            string label,
            (decimal Current, decimal Prior, bool HasPriorYear) totals,
            string currency,
            string date,
            string lastDateStr)
        {
            // Nothing at all is appended, not even the full stop, when both values are below half
            // a cent.
            if (Math.Abs(totals.Current) < 0.005m && Math.Abs(totals.Prior) < 0.005m)
                return;

            sb.Append(' ');
            if (!string.IsNullOrWhiteSpace(date))
                sb.Append(UiStrings.dPs() + label + UiStrings.dcr() + date + UiStrings.doL() + Fmt(totals.Current) + ' ' + currency);
            else
                sb.Append(UiStrings.dPs() + label + UiStrings.doL() + Fmt(totals.Current) + ' ' + currency);

            if (totals.HasPriorYear && Math.Abs(totals.Prior) >= 0.005m)
            {
                decimal delta = totals.Current - totals.Prior;
                // The change is divided by the absolute prior value, so its sign follows delta
                // even for negative balances. For example, current 1200 and prior 1000 give delta
                // 200 and 20.0. Current -800 and prior -1000 also give delta 200 and 20.0.
                decimal pct = Math.Round(delta / Math.Abs(totals.Prior) * 100m, 1, MidpointRounding.AwayFromZero);
                sb.Append(UiStrings.dPT() + Fmt(totals.Prior) + ' ' + currency + (!string.IsNullOrWhiteSpace(lastDateStr) ? UiStrings.CaU() + lastDateStr : UiStrings.dPt()));
                // The sign of delta picks dPu() or dPU(), and only magnitudes are printed. A
                // change below half a cent gets the dPv() wording instead of a percentage.
                if (Math.Abs(delta) >= 0.005m)
                    sb.Append((delta > 0 ? UiStrings.dPu() : UiStrings.dPU()) + Fmt(Math.Abs(delta)) + ' ' + currency + UiStrings.dPV() + Math.Abs(pct).ToString(UiStrings.Cjv(), Inv) + UiStrings.adX());
                else
                    sb.Append(UiStrings.dPv());
            }
            sb.Append('.');
        }

        /// <summary>
        /// Names the single biggest detail line when it makes up a meaningful share of total.
        /// Nothing is appended unless the bpV() column exists and total is positive.
        /// </summary>
        private static void AppendLargestChargeLine(StringBuilder sb,
            DataTable dt,
            decimal total,
            string currency)
        {
            if (dt == null || !dt.Columns.Contains(UiStrings.bpV()) || Math.Abs(total) < 0.005m)
                return;

            string topName = null;
            decimal topVal = 0m;
            int qualifyingCharges = 0;
            foreach (DataRow row in dt.Rows)
            {
                // Total rows, rows of the four excluded kinds, and rows whose label is empty,
                // starts with dPW() or dPw(), or contains dPX() are not candidates.
                if (IsTotalRow(row))
                    continue;
                string kind = GetRowKind(row);
                if (kind == UiStrings.Dff() || kind == UiStrings.DTX()
                    || kind == UiStrings.DfF() || kind == UiStrings.DGP())
                    continue;
                string label = GetRowLabel(row);
                if (label.Length == 0 || label.StartsWith(UiStrings.dPW(), StringComparison.Ordinal)
                    || label.StartsWith(UiStrings.dPw(), StringComparison.Ordinal)
                    || label.Contains(UiStrings.dPX()))
                    continue;
                // Only rows at level 0 or 1 compete, so nested sub-lines cannot outrank their
                // parent. A missing level column or a null level counts as 0.
                int level = dt.Columns.Contains(UiStrings.Dfi())
                    && row[UiStrings.Dfi()] != DBNull.Value
                    ? Convert.ToInt32(row[UiStrings.Dfi()], Inv) : 0;
                if (level > 1)
                    continue;
                decimal val = row[UiStrings.bpV()] != DBNull.Value
                    ? Convert.ToDecimal(row[UiStrings.bpV()], Inv) : 0m;
                if (val <= 0.005m)
                    continue;
                qualifyingCharges++;
                // The comparison is strict, so on a tie the earlier row keeps the title.
                if (val > topVal)
                {
                    topVal = val;
                    topName = label;
                }
            }
            // At least two positive candidates are required. A schedule with a single line
            // therefore never gets a sentence saying that line is the largest.
            if (qualifyingCharges < 2 || string.IsNullOrWhiteSpace(topName) || topVal <= 0 || total <= 0)
                return;
            decimal pct = Math.Round(topVal / total * (100m), 1, MidpointRounding.AwayFromZero);
            // The sentence is only written for shares from 10% to 100%. For example, 350 of 1000
            // is 35.0 and is written, while 80 of 1000 is 8.0 and is skipped. A share above 100 is
            // also skipped.
            if (pct >= 10m && pct <= 100m)
            {
                sb.Append(UiStrings.dPx() + topName + UiStrings.dPY() + Fmt(topVal) + ' ' + currency + UiStrings.dPy() + pct.ToString(UiStrings.Cjv(), Inv) + UiStrings.dPZ());
            }
        }

        /// <summary>
        /// Reads current and prior values from the bottom-most total row. HasPriorYear is true when
        /// the DGm() column exists and the Dfl() property is either absent or not equal to Caz(),
        /// compared case-insensitively.
        /// </summary>
        private static (decimal Current, decimal Prior, bool HasPriorYear) GetTotalsWithPrior(DataTable dt)
        {
            bool hasPrior = dt != null
                && dt.Columns.Contains(UiStrings.DGm())
                && (!dt.ExtendedProperties.ContainsKey(UiStrings.Dfl())
                    || !string.Equals(Convert.ToString(dt.ExtendedProperties[UiStrings.Dfl()]),
                        UiStrings.Caz(), StringComparison.OrdinalIgnoreCase));
            if (dt == null || !dt.Columns.Contains(UiStrings.bpV()))
                return (0m, 0m, false);

            // The backward scan returns the last total row even when its cells are null, and null
            // cells count as 0. Unlike GetScheduleTotalAmount, it does not move on to an earlier
            // total row.
            for (int i = dt.Rows.Count - 1; i >= 0; i--)
            {
                DataRow row = dt.Rows[i];
                if (!IsTotalRow(row))
                    continue;
                decimal current = row[UiStrings.bpV()] != DBNull.Value
                    ? Convert.ToDecimal(row[UiStrings.bpV()], Inv) : 0m;
                decimal prior = (hasPrior && row[UiStrings.DGm()] != DBNull.Value)
                    ? Convert.ToDecimal(row[UiStrings.DGm()], Inv) : 0m;
                return (current, prior, hasPrior);
            }
            // No total row was found, so zero amounts are returned but the prior-year flag is kept
            // as computed.
            return (0m, 0m, hasPrior);
        }

        /// <summary>
        /// Sums bpV() or DGm() over detail rows whose trimmed DGF() account code starts with the
        /// prefix, using an ordinal comparison. Total rows and rows of kinds DTX() and Dff() are
        /// excluded so subtotals are not counted twice.
        /// </summary>
        private static decimal SumByAccountPrefix(DataTable dt, string prefix, bool current)
        {
            if (dt == null || string.IsNullOrWhiteSpace(prefix) || !dt.Columns.Contains(UiStrings.DGF()))
                return 0m;
            string col = current ? UiStrings.bpV() : UiStrings.DGm();
            if (!dt.Columns.Contains(col))
                return 0m;

            decimal sum = 0m;
            foreach (DataRow row in dt.Rows)
            {
                if (IsTotalRow(row))
                    continue;
                string kind = GetRowKind(row);
                if (kind == UiStrings.DTX() || kind == UiStrings.Dff())
                    continue;
                if ((Convert.ToString(row[UiStrings.DGF()]) ?? string.Empty).Trim().StartsWith(prefix, StringComparison.Ordinal)
                    && row[col] != DBNull.Value)
                    sum += Convert.ToDecimal(row[col], Inv);
            }
            return sum;
        }

        /// <summary>
        /// Prefers the bpV() column and falls back to ddc(). It returns the value of the
        /// bottom-most total row that has a non-null value in that column.
        /// </summary>
        private static decimal GetScheduleTotalAmount(DataTable dt)
        {
            if (dt == null)
                return 0m;
            string col = dt.Columns.Contains(UiStrings.bpV())
                ? UiStrings.bpV()
                : dt.Columns.Contains(UiStrings.ddc())
                    ? UiStrings.ddc()
                    : null;
            if (col == null)
                return 0m;
            for (int i = dt.Rows.Count - 1; i >= 0; i--)
            {
                DataRow row = dt.Rows[i];
                if (IsTotalRow(row) && row[col] != DBNull.Value)
                    return Convert.ToDecimal(row[col], Inv);
            }
            return 0m;
        }

        /// <summary>
        /// Label-contains lookup over all rows, total rows included. With preferStandalone true the
        /// first match is returned. Otherwise later matches overwrite earlier ones and the last
        /// match is returned.
        /// </summary>
        private static decimal GetLabeledAmount(DataTable dt,
            string fragment,
            bool preferStandalone = false)
        {
            if (dt == null || !dt.Columns.Contains(UiStrings.bpV()))
                return 0m;

            decimal best = 0m;
            foreach (DataRow row in dt.Rows)
            {
                string label = GetRowLabel(row);
                if (label.IndexOf(fragment, StringComparison.Ordinal) >= 0
                    && row[UiStrings.bpV()] != DBNull.Value)
                {
                    best = Convert.ToDecimal(row[UiStrings.bpV()], Inv);
                    if (preferStandalone)
                        return best;
                }
            }
            return best;
        }

        /// <summary>
        /// Two passes: an exact ordinal label match anywhere in the table wins, and only if there
        /// is none does the first row whose label contains the text count.
        /// </summary>
        private static decimal GetLabeledAmountExact(DataTable dt, string exactLabel)
        {
            if (dt == null || !dt.Columns.Contains(UiStrings.bpV()))
                return 0m;
            foreach (DataRow row in dt.Rows)
            {
                if (string.Equals(GetRowLabel(row), exactLabel, StringComparison.Ordinal)
                    && row[UiStrings.bpV()] != DBNull.Value)
                    return Convert.ToDecimal(row[UiStrings.bpV()], Inv);
            }
            foreach (DataRow row in dt.Rows)
            {
                if (GetRowLabel(row).IndexOf(exactLabel, StringComparison.Ordinal) >= 0
                    && row[UiStrings.bpV()] != DBNull.Value)
                    return Convert.ToDecimal(row[UiStrings.bpV()], Inv);
            }
            return 0m;
        }

        /// <summary>
        /// Considers total rows only and requires the label to start with the prefix. It is chosen
        /// by any two-argument GetLabeledAmount call.
        /// </summary>
        private static decimal GetLabeledAmount(DataTable dt, string prefix)
        {
            if (dt == null || !dt.Columns.Contains(UiStrings.bpV()))
                return 0m;
            foreach (DataRow row in dt.Rows)
            {
                if (!IsTotalRow(row))
                    continue;
                string label = GetRowLabel(row);
                if (label.StartsWith(prefix, StringComparison.Ordinal)
                    && row[UiStrings.bpV()] != DBNull.Value)
                    return Convert.ToDecimal(row[UiStrings.bpV()], Inv);
            }
            return 0m;
        }

        private static decimal GetTotalRowAmount(DataTable dt, string fragment)
        {
            if (dt == null || !dt.Columns.Contains(UiStrings.bpV()))
                return 0m;
            foreach (DataRow row in dt.Rows)
            {
                if (IsTotalRow(row)
                    && GetRowLabel(row).IndexOf(fragment, StringComparison.Ordinal) >= 0
                    && row[UiStrings.bpV()] != DBNull.Value)
                    return Convert.ToDecimal(row[UiStrings.bpV()], Inv);
            }
            return 0m;
        }

        /// <summary>
        /// Matches on the trimmed DGF() account code rather than the label. Total rows are
        /// included, and the first match's absolute value is returned.
        /// </summary>
        private static decimal GetColumnValue(DataTable dt, string fragment)
        {
            if (dt == null || !dt.Columns.Contains(UiStrings.DGF()) || !dt.Columns.Contains(UiStrings.bpV()))
                return 0m;
            foreach (DataRow row in dt.Rows)
            {
                string label = (Convert.ToString(row[UiStrings.DGF()], Inv) ?? string.Empty).Trim();
                if (label.StartsWith(fragment, StringComparison.Ordinal)
                    && row[UiStrings.bpV()] != DBNull.Value)
                    return Math.Abs(Convert.ToDecimal(row[UiStrings.bpV()], Inv));
            }
            return 0m;
        }

        /// <summary>
        /// The first label match is returned as an absolute value, so a negative row still reports
        /// as a positive amount.
        /// </summary>
        private static decimal GetChargeValueByLabel(DataTable dt, string fragment)
        {
            if (dt == null || !dt.Columns.Contains(UiStrings.bpV()))
                return 0m;
            foreach (DataRow row in dt.Rows)
            {
                string label = GetRowLabel(row);
                if (label.IndexOf(fragment, StringComparison.Ordinal) >= 0
                    && row[UiStrings.bpV()] != DBNull.Value)
                    return Math.Abs(Convert.ToDecimal(row[UiStrings.bpV()], Inv));
            }
            return 0m;
        }

        private static decimal GetTotalChargeAmount(DataTable dt, string labelFragment)
        {
            if (dt == null || !dt.Columns.Contains(UiStrings.ddc()))
                return 0m;
            foreach (DataRow row in dt.Rows)
            {
                string label = GetRowLabel(row);
                if (label.IndexOf(labelFragment, StringComparison.Ordinal) >= 0
                    && row[UiStrings.ddc()] != DBNull.Value)
                    return Convert.ToDecimal(row[UiStrings.ddc()], Inv);
            }
            return 0m;
        }

        /// <summary>
        /// A row counts as a total when the DGn() column holds true, or when its normalized kind is
        /// CUc() or DfG(). A row detached from a table is never a total.
        /// </summary>
        private static bool IsTotalRow(DataRow row)
        {
            if (row == null || row.Table == null)
                return false;
            if (row.Table.Columns.Contains(UiStrings.DGn()) && row[UiStrings.DGn()] != DBNull.Value && Convert.ToBoolean(row[UiStrings.DGn()]))
                return true;
            string kind = GetRowKind(row);
            return kind == UiStrings.CUc() || kind == UiStrings.DfG();
        }

        /// <summary>
        /// Kinds are trimmed and upper-cased with the invariant culture, so comparisons elsewhere
        /// are case-insensitive as long as the UiStrings kind constants are upper-case. Missing or
        /// null values give an empty string.
        /// </summary>
        private static string GetRowKind(DataRow row)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(UiStrings.DFk()) || row[UiStrings.DFk()] == DBNull.Value)
                return string.Empty;
            return (Convert.ToString(row[UiStrings.DFk()], Inv) ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// The label comes from awV() when that column exists and is non-null, and otherwise from
        /// DOB(). An empty awV() string does not trigger the fallback.
        /// </summary>
        private static string GetRowLabel(DataRow row)
        {
            if (row == null || row.Table == null)
                return string.Empty;
            string raw = row.Table.Columns.Contains(UiStrings.awV())
                && row[UiStrings.awV()] != DBNull.Value
                ? Convert.ToString(row[UiStrings.awV()], Inv)
                : row.Table.Columns.Contains(UiStrings.DOB())
                    && row[UiStrings.DOB()] != DBNull.Value
                    ? Convert.ToString(row[UiStrings.DOB()], Inv)
                    : string.Empty;
            // Non-breaking spaces become ordinary spaces and every occurrence of dPz() is removed
            // before trimming, so label matches elsewhere are not thrown off by layout characters.
            return (raw ?? string.Empty).Replace('\u00A0', ' ').Replace(UiStrings.dPz(), string.Empty).Trim();
        }

        private static string GetStoredNote(DataTable dt)
        {
            if (dt == null || !dt.ExtendedProperties.ContainsKey(UiStrings.mm()))
                return string.Empty;
            return (Convert.ToString(dt.ExtendedProperties[UiStrings.mm()], Inv) ?? string.Empty).Trim();
        }

        /// <summary>
        /// Accepts a stored DateTime directly or a value whose string form DateTime.TryParse can
        /// read with current-culture rules. The time part is dropped either way.
        /// </summary>
        private static DateTime? GetMaxTransactionDate(DataTable dt)
        {
            if (dt == null)
                return null;
            if (dt.ExtendedProperties.ContainsKey(UiStrings.DGu()))
            {
                object stored = dt.ExtendedProperties[UiStrings.DGu()];
                if (stored is DateTime dt0)
                    return dt0.Date;
                if (stored != null && DateTime.TryParse(Convert.ToString(stored, Inv), out DateTime parsed))
                    return parsed.Date;
            }
            return null;
        }

        /// <summary>
        /// A blank name or any exception from CurrencyFormatter falls back to UiStrings.ctX(), so
        /// note generation never fails on currency lookup.
        /// </summary>
        private static string GetCurrencyName()
        {
            try
            {
                string name = CurrencyFormatter.ResolveDefaultCurrencyName(null);
                return string.IsNullOrWhiteSpace(name) ? UiStrings.ctX() : name.Trim();
            }
            catch (Exception)
            {
                return UiStrings.ctX();
            }
        }

        /// <summary>
        /// Rounds to the base currency's precision before formatting, so amounts in the prose match
        /// the rounding used elsewhere for base-currency figures.
        /// </summary>
        private static string Fmt(decimal v)
        {
            return ArabicReportLayoutHelper.FormatSmartAmount(
                MelroliaDecimalPrecision.RoundToBaseCurrency(v), true, true, -1);
        }
    }
}
