/*
 * Builds, posts and reports adjusting journal entries that correct a prior period or apply a
 * policy change retrospectively, and gathers the per-account effect of those entries for restating
 * comparative figures. BuildPreview checks the request, picks the active fiscal year and resolves
 * the posting accounts, then produces balanced lines plus display captions. Post rebuilds that
 * preview so the same checks run again, writes the lines in one database transaction and then logs
 * an audit record. The note text that Post writes carries NoteMarker, and BuildDisclosureText cuts
 * each note at that marker when it lists the entries. All database access goes through the single
 * DatabaseAccess held by the instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using RalveDor.AppForms.Settings;
using RalveDor.AppReports.Accounts;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    public sealed class PriorPeriodAdjustmentService
    {
        /// <summary>
        /// Post places this marker right after the kind text in every journal note.
        /// BuildDisclosureText keeps only the text before it, so changing the value breaks the
        /// disclosure for entries already posted.
        /// </summary>
        public const string NoteMarker = "[PRIOR_PERIOD_ADJ]";
        /// <summary>
        /// Post passes this as both the action and the second argument to the audit log.
        /// </summary>
        public const string AuditActionPriorPeriodAdjustment = "PRIOR_PERIOD_ADJUSTMENT";

        /// <summary>
        /// Shared by every query, by the posting transaction and by the audit and comparison
        /// services this class creates.
        /// </summary>
        private readonly DatabaseAccess _db;

        /// <summary>
        /// When no database access is passed in, a new DatabaseAccess is created.
        /// </summary>
        public PriorPeriodAdjustmentService(DatabaseAccess db = null)
        {
            _db = db ?? new DatabaseAccess();
        }

        /// <summary>
        /// Collects, per account, the net debit of every posted adjusting entry in the given fiscal year,
        /// together with the entry codes and the resulting change in equity, so that comparative figures
        /// can be restated.
        /// </summary>
        public ComparativeRestatement LoadComparativeRestatement(int currentFiscalYearId)
        {
            // Callers always get an object back. An invalid year id gives an empty result, whose
            // Any is false.
            ComparativeRestatement result = new ComparativeRestatement();
            if (currentFiscalYearId <= 0) return result;

            // Both queries below use this filter and the same parameter array, so they see the
            // same set of posted adjusting entries in the year.
            string filter = "WHERE lp.fyid = @FiscalYearId AND lp.regentrytype = @RegType" + PostedEntriesSqlFilter.Clause("lp.regentrycode");
            MySqlParameter[] parameters =
            {
                new MySqlParameter("@FiscalYearId", MySqlDbType.Int32) { Value = currentFiscalYearId },
                new MySqlParameter("@RegType", MySqlDbType.VarChar, 50) { Value = RegTypeValues.AdjustingEntry }
            };

            // This first pass only finds the entry codes. If there are none, the grouped query is
            // skipped altogether.
            DataTable entriesTable = new DataTable();
            _db.GetData(
                "SELECT DISTINCT lp.regentrycode FROM tbl_ledgerposting lp " +
                "INNER JOIN tbl_chartofaccounts coa ON coa.accid = lp.accid " +
                filter + " ORDER BY lp.regentrycode;",
                parameters, entriesTable);
            foreach (DataRow row in entriesTable.Rows)
            {
                // Null or empty codes are dropped, so EntryCodes holds only non-empty distinct
                // codes in ascending order.
                string code = Convert.ToString(row["regentrycode"]) ?? string.Empty;
                if (code.Length > 0) result.EntryCodes.Add(code);
            }
            if (result.EntryCodes.Count == 0) return result;

            // Debit and credit are summed per account across all of the year's adjusting entries.
            // COALESCE turns a missing sum into zero.
            DataTable accountsTable = new DataTable();
            _db.GetData(
                "SELECT coa.accid, coa.blockncoagcode, coa.accname, coa.blockacctype, " +
                "       COALESCE(SUM(lp.debit), 0) AS DebitTotal, COALESCE(SUM(lp.credit), 0) AS CreditTotal " +
                "FROM tbl_chartofaccounts coa " +
                "INNER JOIN tbl_ledgerposting lp ON lp.accid = coa.accid " +
                filter + " GROUP BY coa.accid, coa.blockncoagcode, coa.accname, coa.blockacctype;",
                parameters, accountsTable);
            foreach (DataRow row in accountsTable.Rows)
            {
                int accountId = Convert.ToInt32(row["accid"], CultureInfo.InvariantCulture);
                // The net is debit minus credit. For example, debits of 300 and credits of 800
                // give a net of -500, which means a net credit of 500.
                decimal net = Convert.ToDecimal(row["DebitTotal"], CultureInfo.InvariantCulture)
                              - Convert.ToDecimal(row["CreditTotal"], CultureInfo.InvariantCulture);
                // Accounts whose adjustments cancel out are left out of all three dictionaries.
                // NetDebitOf then reports 0 for them.
                if (net == 0m) continue;
                string accountType = (Convert.ToString(row["blockacctype"]) ?? string.Empty).Trim();
                result.NetDebitByAccountId[accountId] = net;
                result.AccountCodeById[accountId] = Convert.ToString(row["blockncoagcode"]) ?? string.Empty;
                result.AccountTypeById[accountId] = accountType;
                // Here the type match ignores case, unlike the exact matches in BuildPreview. A
                // net of -500 on an Equity account raises EquityDelta by 500, because the delta
                // counts credits as positive.
                if (string.Equals(accountType, "Equity", StringComparison.OrdinalIgnoreCase))
                    result.EquityDelta += -net;
            }
            return result;
        }

        // ── Preview ──────────────────────────────────────────────────────────

        public AdjustmentPreview BuildPreview(AdjustmentRequest request)
        {
            // CanPost starts false. Every early return below leaves it false with BlockReason set,
            // and callers such as Post depend on this.
            AdjustmentPreview preview = new AdjustmentPreview();
            if (request == null)
            {
                preview.BlockReason = HelperClass.GetCultureString("PriorAdj_BlockMissingData");
                return preview;
            }

            // The amount is rounded before it is checked, so a value that rounds to zero is
            // rejected like a negative one.
            decimal gross = MelroliaDecimalPrecision.RoundToMoney(request.GrossAmount);
            if (gross <= 0m)
            {
                preview.BlockReason = HelperClass.GetCultureString("PriorAdj_BlockAmount");
                return preview;
            }
            if (string.IsNullOrWhiteSpace(request.AffectedPeriod))
            {
                preview.BlockReason = HelperClass.GetCultureString("PriorAdj_BlockPeriod");
                return preview;
            }
            // The reason must have at least 10 characters once surrounding whitespace is trimmed.
            if (string.IsNullOrWhiteSpace(request.Reason) || request.Reason.Trim().Length < 10)
            {
                preview.BlockReason = HelperClass.GetCultureString("PriorAdj_BlockReason");
                return preview;
            }
            // 0 and 100 are both accepted. A rate of 0 posts no tax line.
            if (request.TaxRatePercent < 0m || request.TaxRatePercent > 100m)
            {
                preview.BlockReason = HelperClass.GetCultureString("PriorAdj_BlockTax");
                return preview;
            }

            // With no open current year there is no place to post, so nothing else is checked.
            DataRow currentYear = LoadCurrentFiscalYear();
            if (currentYear == null)
            {
                preview.BlockReason = HelperClass.GetCultureString("PriorAdj_BlockNoCurrentYear");
                return preview;
            }

            preview.FiscalYearID = Convert.ToInt32(currentYear["FiscalYearID"], CultureInfo.InvariantCulture);
            preview.FiscalYearName = Convert.ToString(currentYear["YearName"]) ?? string.Empty;
            // The posting date is one minute after midnight on the first day of the current year.
            // For example, a year whose StartDate is midnight on its first day gives 00:01 that
            // day.
            preview.PostingDate = Convert.ToDateTime(currentYear["StartDate"], CultureInfo.InvariantCulture).Date.AddMinutes(1);

            AccountRecord counter = LoadAccount(request.CounterAccountID);
            // The counter account must be a posting (non-main) account whose type is exactly
            // "Trade Receivable" or "Trade Payable". The comparison is case-sensitive on the
            // trimmed type.
            if (counter == null || counter.IsMain || (counter.AccountType != "Trade Receivable"
                                                      && counter.AccountType != "Trade Payable"))
            {
                preview.BlockReason = HelperClass.GetCultureString("PriorAdj_BlockCounter");
                return preview;
            }

            PostingAccountSettingsService postingSettings = new PostingAccountSettingsService();
            // AddLine increments this through ref, so lines are numbered 1, 2, 3 in the order they
            // are added.
            int lineNo = 1;
            string counterCaption = counter.AccountCode + " · " + counter.AccountName;

            // Immaterial requests return inside this branch. They use neither the equity nor the
            // tax posting rules, and TaxRatePercent is only range-checked.
            if (!request.IsMaterial)
            {
                // Immaterial: NO retained-earnings entry into the (closed) prior year — dump the amount
                // into a result account of the current year, at its gross amount, without tax.
                AccountRecord resultAccount = LoadAccount(request.ImmaterialResultAccountID);
                // The result account must be a non-main account of type "Other Income", "Other
                // Expense" or "Gain/Loss", matched exactly.
                if (resultAccount == null || resultAccount.IsMain
                    || (resultAccount.AccountType != "Other Income" && resultAccount.AccountType != "Other Expense"
                        && resultAccount.AccountType != "Gain/Loss"))
                {
                    preview.BlockReason = HelperClass.GetCultureString("PriorAdj_BlockResultAccount");
                    return preview;
                }
                string resultCaption = resultAccount.AccountCode + " · " + resultAccount.AccountName;
                preview.EquityOrResultAmount = gross;
                // Both lines carry the full gross amount, so the entry is two lines that balance.
                // The side is chosen by CounterIsDebited.
                if (request.CounterIsDebited)
                {
                    AddLine(counter.AccountID, gross, 0m, HelperClass.GetCultureString("PriorAdj_LineReposting"), counterCaption, preview, ref lineNo);
                    AddLine(resultAccount.AccountID, 0m, gross, HelperClass.GetCultureString("PriorAdj_LineAdjustment"), resultCaption, preview, ref lineNo);
                }
                else
                {
                    AddLine(resultAccount.AccountID, gross, 0m, HelperClass.GetCultureString("PriorAdj_LineAdjustment"), resultCaption, preview, ref lineNo);
                    AddLine(counter.AccountID, 0m, gross, HelperClass.GetCultureString("PriorAdj_LineReposting"), counterCaption, preview, ref lineNo);
                }
                preview.Summary = string.Format(
                    HelperClass.GetCultureString("PriorAdj_SummaryImmaterial"), preview.FiscalYearName);
                preview.CanPost = true;
                return preview;
            }

            // A policy change posts its equity side to the opening-equity role. An error
            // correction, including the PriorPostingError alias, posts to the
            // prior-year-adjustment role.
            string equityPolicyName = request.Kind == AdjustmentKind.PolicyChange
                ? PostingAccountSettingsService.RuleOpeningEquity
                : PostingAccountSettingsService.RulePriorYearAdjustment;
            PostingAccountSettingsService.PostingRuleResolution equityRule =
                postingSettings.GetRuleResolution(equityPolicyName);
            if (!equityRule.IsResolved)
            {
                // The message is assembled from localized fragments. It names the role that is
                // missing a configured account and where to set it, and the wording differs by
                // kind.
                preview.BlockReason = request.Kind == AdjustmentKind.PolicyChange
                    ? HelperClass.GetCultureString("PriorAdj_BlockMissingRule")
                      + PostingRoleGuide.RoleCaption(equityRule.RuleName, HelperClass.GetCultureString("PriorAdj_RoleOpeningEquity"))
                      + HelperClass.GetCultureString("PriorAdj_BlockMissingRulePolicy2")
                      + PostingRoleGuide.WhereToSet(equityPolicyName) + "."
                    : HelperClass.GetCultureString("PriorAdj_BlockMissingRule")
                      + PostingRoleGuide.RoleCaption(equityRule.RuleName, HelperClass.GetCultureString("PriorAdj_RoleEquity"))
                      + HelperClass.GetCultureString("PriorAdj_BlockMissingRule2")
                      + PostingRoleGuide.WhereToSet(equityPolicyName) + ".";
                return preview;
            }
            // The caption falls back to a generic label if the account row cannot be loaded. The
            // line still uses the rule's EffectiveAccountID.
            AccountRecord equityAccount = LoadAccount(equityRule.EffectiveAccountID);
            string equityCaption = equityAccount == null
                ? HelperClass.GetCultureString("PriorAdj_EquityAccountFallback")
                : equityAccount.AccountCode + " · " + equityAccount.AccountName;

            // Example: gross 1,000 at 25% gives tax 250 and net 750. Net is taken as gross minus
            // the rounded tax, so net plus tax always equals gross and the entry balances even
            // after rounding.
            decimal taxAmount = request.TaxRatePercent > 0m
                ? MelroliaDecimalPrecision.RoundToMoney(gross * request.TaxRatePercent / 100m)
                : 0m;
            decimal netAmount = MelroliaDecimalPrecision.RoundToMoney(gross - taxAmount);
            preview.TaxAmount = taxAmount;
            preview.EquityOrResultAmount = netAmount;

            int taxAccountId = 0;
            string taxCaption = string.Empty;
            if (taxAmount > 0m)
            {
                // The deferred tax rule depends on which side the counter account sits. A debited
                // counter uses the deferred tax asset rule, and a credited counter uses the
                // deferred tax liability rule.
                string taxRuleName = request.CounterIsDebited
                    ? PostingAccountSettingsService.RuleDeferredTaxAsset
                    : PostingAccountSettingsService.RuleDeferredTaxLiability;
                PostingAccountSettingsService.PostingRuleResolution taxRule = postingSettings.GetRuleResolution(taxRuleName);
                // This is only checked when there is tax to post. A zero rate never needs a tax
                // rule.
                if (!taxRule.IsResolved)
                {
                    string roleName = PostingRoleGuide.RoleCaption(
                        taxRule.RuleName,
                        request.CounterIsDebited
                            ? HelperClass.GetCultureString("PriorAdj_RoleTaxAsset")
                            : HelperClass.GetCultureString("PriorAdj_RoleTaxLiability"));
                    preview.BlockReason = HelperClass.GetCultureString("PriorAdj_BlockMissingTaxRule")
                        + roleName + HelperClass.GetCultureString("PriorAdj_BlockMissingTaxRule2")
                        + PostingRoleGuide.WhereToSet(taxRuleName) + ".";
                    return preview;
                }
                taxAccountId = taxRule.EffectiveAccountID;
                AccountRecord taxAccount = LoadAccount(taxAccountId);
                taxCaption = taxAccount == null
                    ? HelperClass.GetCultureString("PriorAdj_TaxAccountFallback")
                    : taxAccount.AccountCode + " · " + taxAccount.AccountName;
            }

            // The localized kind text labels the lines here. Post rebuilds the same text for the
            // journal note and the audit entry.
            string fineKind = request.Kind == AdjustmentKind.PolicyChange
                ? HelperClass.GetCultureString("PriorAdj_KindPolicyChange")
                : HelperClass.GetCultureString("PriorAdj_KindPriorYear");

            if (request.CounterIsDebited)
            {
                // Counter account debited:
                //   DR counter at the gross amount
                //   CR Opening equity / Prior-year adjustment — NET of tax
                //   CR Deferred tax — the tax share of the gross amount
                AddLine(counter.AccountID, gross, 0m, fineKind, counterCaption, preview, ref lineNo);
                // With the figures above, this is CR equity 750 and CR deferred tax 250 against DR
                // counter 1,000. Total debits equal total credits.
                AddLine(equityRule.EffectiveAccountID, 0m, netAmount, fineKind + HelperClass.GetCultureString("PriorAdj_LineEquityNetSuffix"), equityCaption, preview, ref lineNo);
                if (taxAmount > 0m)
                    AddLine(taxAccountId, 0m, taxAmount, fineKind + HelperClass.GetCultureString("PriorAdj_LineDeferredTaxSuffix"), taxCaption, preview, ref lineNo);
            }
            else
            {
                // Counter account credited:
                //   DR Opening equity / Prior-year adjustment — NET of tax
                //   DR Deferred tax — the tax share of the gross amount
                //   CR counter at the gross amount
                AddLine(equityRule.EffectiveAccountID, netAmount, 0m, fineKind + HelperClass.GetCultureString("PriorAdj_LineEquityNetSuffix"), equityCaption, preview, ref lineNo);
                // Without tax there are two lines, and the equity line carries the full gross
                // amount because net equals gross.
                if (taxAmount > 0m)
                    AddLine(taxAccountId, taxAmount, 0m, fineKind + HelperClass.GetCultureString("PriorAdj_LineDeferredTaxSuffix"), taxCaption, preview, ref lineNo);
                AddLine(counter.AccountID, 0m, gross, fineKind, counterCaption, preview, ref lineNo);
            }

            // The summary for material adjustments includes the posting date. The immaterial
            // summary above shows only the year name.
            preview.Summary = string.Format(
                HelperClass.GetCultureString("PriorAdj_SummaryPrior"),
                preview.FiscalYearName,
                preview.PostingDate.ToString(ClsMain.DateFormat, CultureInfo.InvariantCulture));
            preview.CanPost = true;
            return preview;
        }

        // ── Post ─────────────────────────────────────────────────────────────

        /// <summary>
        /// Posts the previewed lines as one adjusting journal into the preview's open fiscal year, dated
        /// just after that year's start, then records the posting in the audit trail.
        /// </summary>
        public AdjustmentResult Post(AdjustmentRequest request, int userId)
        {
            // Success stays false unless the transaction completes. Message holds either the block
            // reason or a user-facing validation text.
            AdjustmentResult result = new AdjustmentResult();
            try
            {
                // Building the preview again makes all validation and account resolution run at
                // posting time, so a stale preview held by the caller is never posted directly.
                AdjustmentPreview preview = BuildPreview(request);
                if (!preview.CanPost)
                {
                    result.Message = preview.BlockReason;
                    return result;
                }

                FiscalYear fy = new FiscalYear();
                fy.EnsureOpenYearForDate(preview.PostingDate);
                string fineKind = request.Kind == AdjustmentKind.PolicyChange
                    ? HelperClass.GetCultureString("PriorAdj_KindPolicyChange")
                    : HelperClass.GetCultureString("PriorAdj_KindPriorYear");
                string regNote = request.Kind == AdjustmentKind.PolicyChange
                    ? HelperClass.GetCultureString("PriorAdj_NotePolicyChange")
                    : HelperClass.GetCultureString("PriorAdj_NoteCorrection");
                // The note starts with the kind text followed by NoteMarker. Everything after the
                // marker, including the affected period and reason, is cut away by
                // BuildDisclosureText.
                string notes = fineKind + NoteMarker
                               + HelperClass.GetCultureString("PriorAdj_NoteAffectedPeriod") + request.AffectedPeriod.Trim()
                               + HelperClass.GetCultureString("PriorAdj_NoteDetailSep") + request.Reason.Trim()
                               + (request.IsMaterial ? string.Empty : HelperClass.GetCultureString("PriorAdj_NoteImmaterial"))
                               + (request.IsMaterial
                                   ? HelperClass.GetCultureString("PriorAdj_NoteEquityAccount") + regNote
                                   : string.Empty);

                Regs reg = new Regs();
                _db.InTransaction((conn, trans) =>
                {
                    using (new CompanyLevelPostingScope())
                    {
                        // The lines and fiscal year come from the fresh preview, and the posting
                        // uses the transaction passed in by InTransaction.
                        int regHeadId = reg.PostFromLines(
                            ClsMain.Instance.GetRefCode(),
                            6,
                            notes,
                            RegTypeValues.AdjustingEntry,
                            userId,
                            preview.FiscalYearID,
                            null,
                            preview.PostingDate,
                            preview.Lines,
                            false,
                            trans);
                        // A non-positive header id is turned into an exception inside the
                        // transaction delegate. It reaches the caller as a message only if
                        // IsUserFacingValidation accepts it; otherwise it propagates.
                        if (regHeadId <= 0) throw new InvalidOperationException(HelperClass.GetCultureString("PriorAdj_PostFailed"));

                        result.RegHeadID = regHeadId;
                        result.RegHeadCode = reg.RegHeadCode;
                    }
                });

                // Success is set before the audit step, so once the transaction has completed, an
                // audit failure cannot turn the result into a failure.
                result.Success = true;
                result.Message = string.Format(
                    HelperClass.GetCultureString("PriorAdj_PostedMessage"),
                    result.RegHeadCode)
                    + Environment.NewLine + preview.Summary;

                // Audit errors are logged and swallowed, because the journal has already been
                // posted by this point.
                try
                {
                    AuditTrailService audit = new AuditTrailService(_db);
                    string periodLabel = Convert.ToString(request.AffectedPeriod, CultureInfo.InvariantCulture).Trim();
                    string amountLabel = request.GrossAmount.ToString(ClsMain.DecimalFormat, CultureInfo.InvariantCulture);
                    audit.Log(AuditActionPriorPeriodAdjustment, AuditActionPriorPeriodAdjustment, Convert.ToString(result.RegHeadID, CultureInfo.InvariantCulture),
                        fineKind + " · " + result.RegHeadCode
                        + HelperClass.GetCultureString("PriorAdj_AuditPeriodLabel") + periodLabel + HelperClass.GetCultureString("PriorAdj_AuditAmountSuffix")
                        + amountLabel + HelperClass.GetCultureString("PriorAdj_AuditReasonSuffix") + request.Reason.Trim(),
                        userId, preview.FiscalYearID, null);
                }
                catch (Exception auditEx)
                {
                    MelroliaErrorHandling.TryLogException(auditEx, MelroliaErrorCategory.Accounting,
                        "PriorPeriodAdjustmentService.Post", null, "PriorPeriodAdjustmentService", "Audit",
                        null, null, null, MelroliaErrorSeverity.Error);
                }
            }
            catch (OperationCanceledException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                // Only exceptions classed as user-facing validation end up in Message. Any other
                // exception leaves this method.
                result.Message = ex.Message;
            }
            catch (InvalidOperationException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
            }
            return result;
        }

        // ── Post-period adjustment log ───────────────────────────────────────

        public DataTable GetAdjustmentLog(int fiscalYearId)
        {
            // Without a year filter, this query returns adjusting entries from every fiscal year.
            List<MySqlParameter> parameters = new List<MySqlParameter>
            {
                new MySqlParameter("@RegType", MySqlDbType.VarChar, 50) { Value = RegTypeValues.AdjustingEntry }
            };
            string fyFilter = string.Empty;
            // A year id of zero or below means all years. The parameter is added only when the
            // clause that uses it is added.
            if (fiscalYearId > 0)
            {
                fyFilter = " AND lp.fyid = @FiscalYearId";
                parameters.Add(new MySqlParameter("@FiscalYearId", MySqlDbType.Int32) { Value = fiscalYearId });
            }

            DataTable table = new DataTable();
            // Rows come back newest first by creation time, and BuildDisclosureText numbers them
            // in that order.
            _db.GetData(
                "SELECT lp.regentrycode, lp.created, lp.regentrynote, lp.regentryamount, lp.fyid, lp.regentrytype " +
                "FROM tbl_ledgerposting lp WHERE lp.regentrytype = @RegType" + fyFilter +
                PostedEntriesSqlFilter.Clause("lp.regentrycode") + " ORDER BY lp.created DESC;",
                parameters.ToArray(), table);
            return table;
        }

        /// <summary>
        /// Disclosure text for the note on prior-period adjustments — one line per adjusting entry, followed
        /// by how the comparative figures were sourced.
        /// </summary>
        public string BuildDisclosureText(int fiscalYearId)
        {
            // Rows are filtered again on their entry type value. With no rows left, a fixed "none"
            // text is returned and the comparison source is not looked up.
            List<DataRow> rows = GetAdjustmentLog(fiscalYearId).AsEnumerable()
                .Where(r => Convert.ToInt32(r["regentrytype"], CultureInfo.InvariantCulture) == 0)
                .ToList();
            if (rows.Count == 0) return HelperClass.GetCultureString("PriorAdj_DisclosureNone");

            string comparisonMethod = ResolveComparisonMethodLabel(fiscalYearId);

            StringBuilder builder = new StringBuilder();
            builder.AppendLine(HelperClass.GetCultureString("PriorAdj_DisclosureHeader"));
            int counter = 1;
            foreach (DataRow row in rows)
            {
                string note = Convert.ToString(row["regentrynote"]) ?? string.Empty;
                int markerIndex = note.IndexOf(NoteMarker, StringComparison.Ordinal);
                // Cutting at the marker keeps only the kind text that Post wrote before it. Notes
                // without the marker are shown in full.
                if (markerIndex >= 0) note = note.Substring(0, markerIndex).Trim();
                // Each line reads as: number, note, then the entry code and its amount in
                // brackets, using the localized joining texts.
                builder.Append(counter.ToString(CultureInfo.InvariantCulture)).Append(". ")
                    .Append(note).Append(" (").Append(Convert.ToString(row["regentrycode"]))
                    .Append(HelperClass.GetCultureString("PriorAdj_DisclosureTotal"))
                    .Append(Convert.ToDecimal(row["regentryamount"], CultureInfo.InvariantCulture).ToString(ClsMain.DecimalFormat, CultureInfo.InvariantCulture))
                    .AppendLine(HelperClass.GetCultureString("PriorAdj_DisclosureGrand"));
                counter++;
            }

            builder.Append(comparisonMethod);
            // TrimEnd removes the trailing whitespace when the comparison label is empty.
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// The label reflects where the previous-year comparison figures come from: a fiscal year,
        /// manual entry or none. Any exception is logged and an "unresolved" label is returned, so
        /// the disclosure text is still produced.
        /// </summary>
        private string ResolveComparisonMethodLabel(int fiscalYearId)
        {
            try
            {
                FinancialComparisonSourceService sources = new FinancialComparisonSourceService(_db);
                FinancialComparisonSourceResult source = sources.ResolvePreviousSource(fiscalYearId, null, null, 0);
                if (source != null && source.Source == FinancialComparisonPreviousSource.FiscalYear)
                    return HelperClass.GetCultureString("PriorAdj_CompMethod_FiscalYear");
                if (source != null && source.Source == FinancialComparisonPreviousSource.Manual)
                    return HelperClass.GetCultureString("PriorAdj_CompMethod_Manual");
                return HelperClass.GetCultureString("PriorAdj_CompMethod_None");
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting,
                    "PriorPeriodAdjustmentService.BuildDisclosureText", null,
                    "PriorPeriodAdjustmentService", "MS_ResolveComparisonMethod", null, null, null, MelroliaErrorSeverity.Error);
                return HelperClass.GetCultureString("PriorAdj_CompMethod_Unresolved");
            }
        }

        // ── Internals ────────────────────────────────────────────────────────

        private AccountRecord LoadAccount(int accountId)
        {
            // A non-positive id returns null without querying. Callers treat null as an invalid
            // account or fall back to a generic caption.
            if (accountId <= 0) return null;
            DataTable table = new DataTable();
            _db.GetData(
                "SELECT c.accid, c.blockncoagcode, c.accname, c.blockacctype, c.ismain " +
                "FROM tbl_chartofaccounts c WHERE c.accid = @Id;",
                new[] { new MySqlParameter("@Id", MySqlDbType.Int32) { Value = accountId } }, table);
            if (table.Rows.Count == 0) return null;

            DataRow row = table.Rows[0];
            return new AccountRecord
            {
                AccountID = Convert.ToInt32(row["accid"], CultureInfo.InvariantCulture),
                AccountCode = Convert.ToString(row["blockncoagcode"]) ?? string.Empty,
                AccountName = Convert.ToString(row["accname"]) ?? string.Empty,
                AccountType = (Convert.ToString(row["blockacctype"]) ?? string.Empty).Trim(),
                IsMain = Convert.ToInt64(row["ismain"], CultureInfo.InvariantCulture) != 0
            };
        }

        /// <summary>
        /// Picks the active, not-completed year with the latest start date. If several qualify,
        /// only that one is used.
        /// </summary>
        private DataRow LoadCurrentFiscalYear()
        {
            DataTable table = new DataTable();
            _db.GetData(
                "SELECT fy.FiscalYearID, fy.YearName, fy.StartDate, fy.EndDate FROM tbl_fiscalyears fy " +
                "WHERE fy.IsActive = 1 AND fy.YearStatus <> 'Completed' ORDER BY fy.StartDate DESC LIMIT 1;",
                null, table);
            return table.Rows.Count == 0 ? null : table.Rows[0];
        }

        /// <summary>
        /// Adds a posting line and its display caption together, so Lines and LineCaptions stay
        /// index-aligned. A line is captioned "DR" only when debit is positive; otherwise it shows
        /// "CR" with the credit amount.
        /// </summary>
        private static void AddLine(int accountId, decimal debit, decimal credit, string note,
            string captionAccount, AdjustmentPreview preview, ref int lineNo)
        {
            preview.Lines.Add(new Regs.RegPostingLine
            {
                LineNo = lineNo,
                AccID = accountId,
                Debit = debit,
                Credit = credit,
                RegType = RegTypeValues.AdjustingEntry,
                Notes = note
            });
            preview.LineCaptions.Add(
                (debit > 0 ? "DR " : "CR ") + captionAccount + " · "
                + (debit > 0 ? debit : credit).ToString(ClsMain.DecimalFormat, CultureInfo.InvariantCulture));
            lineNo++;
        }

        // ── Value objects ────────────────────────────────────────────────────

        /// <summary>
        /// Net debits per account of the adjusting entries posted into a fiscal year — see
        /// <see cref="PriorPeriodAdjustmentService.LoadComparativeRestatement"/>.
        /// </summary>
        public sealed class ComparativeRestatement
        {
            /// <summary>Net change in equity across the year's adjusting entries (credit positive).</summary>
            public decimal EquityDelta { get; set; }

            /// <summary>
            /// Keys are account ids. All three dictionaries are filled together for each account
            /// with a non-zero net.
            /// </summary>
            public Dictionary<int, decimal> NetDebitByAccountId { get; } = new Dictionary<int, decimal>(8);
            public Dictionary<int, string> AccountCodeById { get; } = new Dictionary<int, string>(8);
            public Dictionary<int, string> AccountTypeById { get; } = new Dictionary<int, string>(8);
            public List<string> EntryCodes { get; } = new List<string>();

            /// <summary>
            /// This is false when no entries exist, or when every account's adjustments net to
            /// zero.
            /// </summary>
            public bool Any { get { return EntryCodes.Count > 0 && NetDebitByAccountId.Count > 0; } }

            public string EntriesCaption { get { return string.Join(", ", EntryCodes); } }

            /// <summary>
            /// Returns 0 for accounts with no net adjustment.
            /// </summary>
            public decimal NetDebitOf(int accountId)
            {
                decimal debit;
                return NetDebitByAccountId.TryGetValue(accountId, out debit) ? debit : 0m;
            }
        }

        /// <summary>
        /// The aliases share the numeric values of the two main members, so a request built with
        /// AccountingPolicyChange compares equal to PolicyChange.
        /// </summary>
        public enum AdjustmentKind
        {
            /// <summary>An error found in a prior year — corrected THROUGH retained earnings.</summary>
            ErrorCorrection = 1,

            /// <summary>A change of accounting policy applied retrospectively — also through retained earnings.</summary>
            PolicyChange = 2,

            // The names the adjustment dialog uses for the same two kinds.
            PriorPostingError = ErrorCorrection,
            AccountingPolicyChange = PolicyChange
        }

        public sealed class AdjustmentRequest
        {
            /// <summary>
            /// Defaults to an error correction, which posts through the prior-year-adjustment rule.
            /// </summary>
            public AdjustmentKind Kind { get; set; } = AdjustmentKind.ErrorCorrection;

            /// <summary>Trade receivable or trade payable account that carries the correction.</summary>
            public int CounterAccountID { get; set; }

            /// <summary>True when the counter account carries the debit; false when it carries the credit.</summary>
            public bool CounterIsDebited { get; set; }

            /// <summary>Gross amount of the correction; for material adjustments the tax share is split off.</summary>
            public decimal GrossAmount { get; set; }

            /// <summary>Tax rate applied to the gross amount to derive the deferred tax line.</summary>
            public decimal TaxRatePercent { get; set; }

            /// <summary>Affected period as the user wrote it, e.g. "FY2024 revenue cut-off error".</summary>
            public string AffectedPeriod { get; set; } = string.Empty;

            /// <summary>Quantitative and qualitative materiality judgement — false routes the amount into a current-year account.</summary>
            public bool IsMaterial { get; set; } = true;

            /// <summary>Destination of an immaterial amount — posted at its gross amount, without tax.</summary>
            public int ImmaterialResultAccountID { get; set; }

            /// <summary>
            /// Must have at least 10 characters after trimming. It is written into the journal note
            /// and the audit entry.
            /// </summary>
            public string Reason { get; set; } = string.Empty;
        }

        /// <summary>
        /// Carries a balanced set of lines and captions for display. Lines is only filled when
        /// CanPost ends true.
        /// </summary>
        public sealed class AdjustmentPreview
        {
            public bool CanPost { get; set; }
            public string BlockReason { get; set; } = string.Empty;
            public int FiscalYearID { get; set; }
            public string FiscalYearName { get; set; } = string.Empty;
            public DateTime PostingDate { get; set; }
            public decimal TaxAmount { get; set; }
            /// <summary>
            /// For material adjustments this is the net of tax. For immaterial ones it is the gross
            /// amount posted to the result account.
            /// </summary>
            public decimal EquityOrResultAmount { get; set; }
            public List<Regs.RegPostingLine> Lines { get; } = new List<Regs.RegPostingLine>();
            public List<string> LineCaptions { get; } = new List<string>();
            public string Summary { get; set; } = string.Empty;
        }

        /// <summary>
        /// RegHeadID and RegHeadCode are set only once the journal has been posted.
        /// </summary>
        public sealed class AdjustmentResult
        {
            public bool Success { get; set; }
            public string Message { get; set; } = string.Empty;
            public int RegHeadID { get; set; }
            public string RegHeadCode { get; set; } = string.Empty;
        }

        /// <summary>
        /// A trimmed snapshot of one chart-of-accounts row. It is used only inside this service for
        /// validating accounts and building captions.
        /// </summary>
        private sealed class AccountRecord
        {
            public int AccountID;
            public string AccountCode = string.Empty;
            public string AccountName = string.Empty;
            public string AccountType = string.Empty;
            public bool IsMain;
        }
    }
}
