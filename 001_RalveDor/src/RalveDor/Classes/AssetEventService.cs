/*
 * Manages lifecycle events on fixed asset cards: listing them with display columns, previewing a
 * requested event, posting it with its journal entry, and cancelling it. BuildPreview checks the
 * schema, the event kind, the card, the fiscal year and lock date, and any later depreciation
 * runs. It then hands off to one per-kind builder, which fills the preview's amounts, balanced
 * entry lines, notes and block reason. PostEvent reruns BuildPreview inside one transaction,
 * inserts the event row, posts and links an entry when the preview has lines, and updates the
 * card. CancelEvent accepts only the newest active event of a cancellable kind, posts a mirrored
 * reversal, and restores card columns from the event's stored old values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using App;
using RalveDor.AppClasses.Assets;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppForms.Settings;
using RalveDor.AppForms.Registration;
using RalveDor.Configuration;
using RalveDor.ControlClasses;
using RalveDor.Models;
using Localization2;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    /// <summary>
    /// Lifecycle events on <c>fixed_asset_cards</c>: preview, posting with the accompanying
    /// journal entry, and cancellation.
    /// </summary>
    public sealed class AssetEventService
    {
        /// <summary>
        /// Audit action codes written by PostEvent and CancelEvent through AuditTrailService; they
        /// are public so other code can filter the audit trail on them.
        /// </summary>
        public const string AuditActionEventPosted = "ASSET_EVENT_POSTED";
        public const string AuditActionEventCancelled = "ASSET_EVENT_CANCELLED";
        /// <summary>
        /// Registration head type used for every event entry, both in Regs.PostFromLines and in the
        /// cash-flow sync that follows it.
        /// </summary>
        private const int AdjustmentRegHeadType = 6;

        /// <summary>
        /// Shared FixedAssetService. Its Db, schema flags, card and fiscal-year loading and
        /// posted-run totals are used by every read, build, post and cancel path in this class.
        /// </summary>
        private readonly FixedAssetService _assets = new FixedAssetService(null);
        /// <summary>
        /// Posting-account settings read only when resolving the provision account mapped to a
        /// target impairment family during reclassification.
        /// </summary>
        private readonly PostingAccountSettingsService _posting = new PostingAccountSettingsService();
        private DatabaseAccess Db { get { return _assets.Db; } }

        /// <summary>
        /// When this is false, the read methods return an empty table or null, and build, post and
        /// cancel stop with a message instead of querying the events table.
        /// </summary>
        public bool HasSchema { get { return _assets.HasEventsSchema; } }

        // ------------------------------------------------------------------- read

        public DataTable GetEvents(int assetId = 0, bool includeCancelled = true)
        {
            // An empty table, not null, is returned when the schema is missing, so callers can
            // bind the result without a null check.
            var dt = new DataTable();
            if (!HasSchema)
                return dt;

            // Filters are optional: an assetId of zero or less lists events of all assets, and
            // includeCancelled=false adds the CancelledOn IS NULL condition.
            var ps = new List<MySqlParameter>();
            var where = new List<string>();
            if (assetId > 0)
            {
                where.Add("e.AssetID=?AssetID");
                ps.Add(new MySqlParameter("?AssetID", MySqlDbType.Int32) { Value = assetId });
            }
            if (!includeCancelled)
                where.Add("e.CancelledOn IS NULL");

            // Rows come newest first by effective date, with EventID as the tie-breaker for events
            // on the same date.
            Db.GetData(
                "SELECT e.EventID, e.AssetID, c.AssetCode, c.AssetName, e.EventType, e.EffectiveDate, "
                + " e.Amount, e.NewResidualValue, e.useful_life_months AS UsefulLifeMonths, e.NewMethod, "
                + " e.NewFunderName, e.NewActivityName, e.NewStatus, "
                + " e.reg_head_id AS RegHeadID, e.Notes, e.CancelledOn, e.CancellationReason "
                + "FROM fixed_asset_events e INNER JOIN fixed_asset_cards c ON c.AssetID=e.AssetID"
                + (where.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", where))
                + " ORDER BY e.EffectiveDate DESC, e.EventID DESC;",
                ps.ToArray(), dt);

            // The display columns are added after the load, and the Contains guards stop a
            // duplicate-column exception if the query already returned one of these names.
            if (!dt.Columns.Contains("Kind"))
                dt.Columns.Add("Kind", typeof(string));
            if (!dt.Columns.Contains("DetailSummary"))
                dt.Columns.Add("DetailSummary", typeof(string));
            if (!dt.Columns.Contains("IsCancelled"))
                dt.Columns.Add("IsCancelled", typeof(bool));
            if (!dt.Columns.Contains("ProvisionAtEvent"))
                dt.Columns.Add("ProvisionAtEvent", typeof(string));

            // Provision balances are fetched in one batch, only for rows that carry a
            // NewResidualValue and are not fair-value measurements. The result is keyed by
            // EventID, and rows absent from it use zero below.
            var provisionByEvent = FixedAssetPostingHelpers.GetImpairmentsBeforeEvents(Db,
                dt.Rows.Cast<DataRow>()
                    .Where(r => r["NewResidualValue"] != DBNull.Value
                                && !string.Equals(Convert.ToString(r["EventType"]), AssetEventKinds.FairValueMeasurement, StringComparison.OrdinalIgnoreCase))
                    .Select(r => (assetId: Convert.ToInt32(r["AssetID"]), eventId: Convert.ToInt64(r["EventID"]))));

            foreach (DataRow r in dt.Rows)
            {
                // An event counts as cancelled when it has any CancelledOn value, whatever the
                // other columns hold.
                var cancelled = r["CancelledOn"] != DBNull.Value;
                r["Kind"] = AssetEventKinds.Caption(Convert.ToString(r["EventType"]));
                r["IsCancelled"] = cancelled;
                // A cancelled row gets the cancelled prefix, plus the reason wrapped in the colon
                // and closing-paren strings when the reason is non-empty. An active row reads as
                // recorded when it has a linked registration head, and pending otherwise.
                r["DetailSummary"] = cancelled
                    ? (UiStrings.CancelledPrefix() + (Convert.ToString(r["CancellationReason"]).Length > 0
                        ? UiStrings.ColonPrefix() + r["CancellationReason"] + UiStrings.EventCardChangeCloseParen()
                        : string.Empty))
                    : (r["RegHeadID"] != DBNull.Value ? UiStrings.RegistrationRecorded() : UiStrings.Pending());
                // Zero is used when the batch lookup had no balance for this event, so the
                // residual shown by FormatEventCardChange is not reduced.
                var provision = provisionByEvent.TryGetValue(Convert.ToInt64(r["EventID"]), out var provAtEvent) ? provAtEvent : 0m;
                r["ProvisionAtEvent"] = FormatEventCardChange(r, provision);
            }
            return dt;
        }

        /// <summary>
        /// Current impairment provision balance of the asset, delegated to the shared helper along
        /// with the schema flag.
        /// </summary>
        public decimal GetProvisionBalance(int assetId)
        {
            return FixedAssetPostingHelpers.GetAssetImpairmentBalance(Db, HasSchema, assetId);
        }

        /// <summary>
        /// Builds the short text of what an event changed on the card, choosing between three
        /// layouts. Fair-value measurements get their own fields. Rows whose notes carry the basis
        /// marker read as an impairment with its amount. All other rows list whichever changed
        /// fields are present. Any layout that yields no parts falls back to the kind caption.
        /// </summary>
        private static string FormatEventCardChange(DataRow row, decimal provisionAtEvent)
        {
            var type = Convert.ToString(row["EventType"]);
            var parts = new List<string>();

            // The kind comparison ignores case here, matching the filter used in GetEvents.
            if (string.Equals(type, AssetEventKinds.FairValueMeasurement, StringComparison.OrdinalIgnoreCase))
            {
                if (row["Amount"] != DBNull.Value)
                    parts.Add(UiStrings.EnhancementPrefix() + Convert.ToDecimal(row["Amount"]).ToString("N3", CultureInfo.InvariantCulture));
                if (row["NewResidualValue"] != DBNull.Value)
                    parts.Add(UiStrings.PlannedResidualPrefix() + Convert.ToDecimal(row["NewResidualValue"]).ToString("N3", CultureInfo.InvariantCulture));
                // When the UsefulLifeMonths column is null, the value is taken from Notes through
                // InvestmentPropertyService.ParseHierarchyLevel. Only values from 1 to 3 are
                // shown; anything else, including zero, is left out.
                var usefulLifeMonths = row["UsefulLifeMonths"] != DBNull.Value ? Convert.ToInt32(row["UsefulLifeMonths"]) : InvestmentPropertyService.ParseHierarchyLevel(Convert.ToString(row["Notes"]));
                if (usefulLifeMonths >= 1 && usefulLifeMonths <= 3)
                    parts.Add(UiStrings.EnhancementUsefulLifePrefix() + usefulLifeMonths.ToString(CultureInfo.InvariantCulture));
                var approach = Convert.ToString(row["NewMethod"]);
                if (!string.IsNullOrWhiteSpace(approach))
                    parts.Add(ValuationApproaches.GetArabicName(approach));
                // A fair-value row with no amount, residual, level or approach falls back to the
                // kind caption instead of an empty string.
                if (parts.Count == 0)
                    return AssetEventKinds.Caption(type);
                return string.Join(UiStrings.ListSeparator(), parts);
            }

            // Notes carrying the basis marker take priority over every field-based part below, so
            // such a row shows only the impairment prefix and amount.
            if (FixedAssetPostingHelpers.ContainsBasisMarker(Convert.ToString(row["Notes"])))
            {
                var tail = row["Amount"] != DBNull.Value
                    ? UiStrings.ProvisionAmountPrefix() + Convert.ToDecimal(row["Amount"]).ToString("N3", CultureInfo.InvariantCulture)
                    : string.Empty;
                return UiStrings.ImpairmentPrefix() + tail;
            }

            if (row["UsefulLifeMonths"] != DBNull.Value)
                parts.Add(UiStrings.LifeAfterChangePrefix() + Convert.ToInt32(row["UsefulLifeMonths"]).ToString() + UiStrings.MonthUnitSuffix());
            // The residual is shown net of the provision at the event and floored at zero. For
            // example, NewResidualValue 500 with provision 200 shows 300, and with provision 600
            // shows 0.
            if (row["NewResidualValue"] != DBNull.Value)
                parts.Add(UiStrings.ResidualAfterChangePrefix() + Math.Max(decimal.Zero, Convert.ToDecimal(row["NewResidualValue"]) - provisionAtEvent).ToString("N3", CultureInfo.InvariantCulture));
            if (Convert.ToString(row["NewMethod"]).Length > 0)
                parts.Add(DepreciationScheduleCalculator.MethodCaption(Convert.ToString(row["NewMethod"])));
            // A zero amount is skipped so that events storing 0 do not show an empty change.
            if (row["Amount"] != DBNull.Value && Convert.ToDecimal(row["Amount"]) != decimal.Zero)
                parts.Add(UiStrings.AmountAfterPrefix() + Convert.ToDecimal(row["Amount"]).ToString("N3", CultureInfo.InvariantCulture));
            // Funder and activity appear only as a pair, joined by the arrow separator; if either
            // is empty, neither is shown.
            if (Convert.ToString(row["NewFunderName"]).Length > 0 && Convert.ToString(row["NewActivityName"]).Length > 0)
                parts.Add(Convert.ToString(row["NewFunderName"]) + UiStrings.ArrowSeparator() + Convert.ToString(row["NewActivityName"]));
            if (Convert.ToString(row["NewStatus"]).Length > 0)
                parts.Add(UiStrings.StatusPrefix() + AssetCardStatus.Caption(Convert.ToString(row["NewStatus"])));

            var summary = string.Join(UiStrings.ListSeparator(), parts);
            return summary.Length > 0 ? summary : AssetEventKinds.Caption(type);
        }

        /// <summary>
        /// Returns the newest non-cancelled event of the asset, or null when none exists, the
        /// schema is missing or assetId is not positive. With a kind, only that trimmed kind
        /// matches. Without one, every kind except fair-value measurement is eligible, which is how
        /// CancelEvent finds the event that must be cancelled first.
        /// </summary>
        public DataRow GetLastActiveEvent(int assetId, string kind = null)
        {
            if (!HasSchema || assetId <= 0)
                return null;

            var ps = new List<MySqlParameter>
            {
                new MySqlParameter("?AssetID", MySqlDbType.Int32) { Value = assetId }
            };

            string typeFilter;
            if (!string.IsNullOrWhiteSpace(kind))
            {
                typeFilter = "e.EventType=?Kind";
                ps.Add(new MySqlParameter("?Kind", MySqlDbType.VarChar) { Value = kind.Trim() });
            }
            else
            {
                typeFilter = "e.EventType<>?ExcludedKind";
                ps.Add(new MySqlParameter("?ExcludedKind", MySqlDbType.VarChar) { Value = AssetEventKinds.FairValueMeasurement });
            }

            ps.Add(new MySqlParameter("?NullDate", MySqlDbType.VarChar)
            {
                Value = UiStrings.LikeWildcard() + UiStrings.EventMarkerText().Replace(UiStrings.LikeSpecialChar(), UiStrings.LikeEscapedChar()) + UiStrings.LikeWildcard()
            });

            var dt = new DataTable();
            // LIMIT 1 combined with the same ordering as GetEvents (date, then EventID, both
            // descending) picks a single newest row even when two events share a date.
            Db.GetData(
                "SELECT e.EventID, e.EventType, e.EffectiveDate, e.reg_head_id AS RegHeadID, e.Amount, "
                + " e.NewResidualValue, e.NewMethod, e.useful_life_months AS UsefulLifeMonths, e.NewAssetClassID, e.NewAssetAccountID, e.NewAccumDepAccountID, "
                + " e.NewDepExpenseAccountID, e.NewCostCenterID, e.OldAssetAccountID, e.OldAccumDepAccountID "
                + "FROM fixed_asset_events e "
                + "WHERE e.AssetID=?AssetID AND e.CancelledOn IS NULL AND " + typeFilter + " "
                + "ORDER BY e.EffectiveDate DESC, e.EventID DESC LIMIT 1;",
                ps.ToArray(), dt);
            return dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }

        // ------------------------------------------------------------------ build

        public AssetEventPreview BuildPreview(AssetEventRequest req)
        {
            var p = new AssetEventPreview();
            if (req == null)
            {
                // A null request still gets a preview object, carrying only the invalid-data
                // reason.
                p.BlockReason = UiStrings.InvalidData();
                return p;
            }

            p.AssetID = req.AssetID;
            p.EventKind = (req.EventKind ?? string.Empty).Trim();
            // The effective date is reduced to its month start. All run, accumulated and monthly
            // figures below are computed per month, not per day.
            p.EffectiveMonth = DepreciationScheduleCalculator.MonthStart(req.EffectiveDate);

            if (!HasSchema)
            {
                p.BlockReason = UiStrings.AssetEventsNotImported();
                return p;
            }
            // The kind must match an entry of SupportedKinds exactly, after trimming; the block
            // message combines the kind caption with a hint toward lifecycle changes.
            if (!System.Linq.Enumerable.Contains(AssetEventKinds.SupportedKinds, p.EventKind))
            {
                p.BlockReason = UiStrings.InvalidUsefulLifeFormat() + AssetEventKinds.Caption(p.EventKind) + UiStrings.IsNotYetImplement() + Environment.NewLine + UiStrings.AssetLifecycleChangeHint();
                return p;
            }

            // The card is read through FixedAssetService; a missing card stops the preview before
            // any amounts are computed.
            var card = _assets.GetCardById(req.AssetID);
            if (card == null)
            {
                p.BlockReason = UiStrings.AssetCardNotFound();
                return p;
            }
            p.AssetCode = card.AssetCode;
            p.AssetName = card.AssetName;
            p.Cost = card.Cost;
            // Default "after" values mirror "before" unless the event overrides them.
            p.ResidualAfter = card.EffectiveResidualValue;
            p.MethodAfter = card.EffectiveMethod;

            // Disposed cards are refused, and the message includes the disposal date read from
            // DisposalDate.Value.
            if (card.IsDisposed)
            {
                p.BlockReason = UiStrings.AssetAlreadyDisposed() + card.DisposalDate.Value.ToString("yyyy-MM-dd") + UiStrings.ExceptionIsDepreciation();
                return p;
            }

            // Position and amounts at the event's month.
            p.AccumulatedAtEvent = card.OpeningAccumDep + _assets.GetPostedRunsTotalBefore(card.AssetID, p.EffectiveMonth);
            // MonthlyBefore is the calculator's monthly amount at the accumulated position.
            // Builders that leave depreciation unchanged copy it into MonthlyAfter.
            p.MonthlyBefore = DepreciationScheduleCalculator.MonthAmount(card, p.AccumulatedAtEvent, p.EffectiveMonth);
            p.ProvisionAtEvent = FixedAssetPostingHelpers.GetAssetImpairmentBalance(Db, HasSchema, card.AssetID);
            // ResidualNetAfter is the net residual from the service, and ResidualAfter adds the
            // provision back. For example, a net residual of 300 with a provision of 200 gives a
            // stored residual of 500.
            p.ResidualNetAfter = _assets.NetResidualValue(card, p.EffectiveMonth);
            p.ResidualAfter = FixedAssetPostingHelpers.RoundMoney(p.ResidualNetAfter + p.ProvisionAtEvent);

            // The fiscal-year check runs before any builder, because it also fills FiscalYearID
            // and FiscalYearName, which PostEvent uses for the period check and the entry.
            var fiscalYearBlock = RequireOpenFiscalYear(req.EffectiveDate, p);
            if (fiscalYearBlock != null)
            {
                p.BlockReason = fiscalYearBlock;
                return p;
            }
            // Notes and cost-center changes are allowed even when depreciation runs are already
            // posted at or after the effective month; every other kind is blocked by such runs.
            if (p.EventKind != AssetEventKinds.Note && p.EventKind != AssetEventKinds.CostCenterChange)
            {
                var runBlock = RequireNoRunsAfterEvent(card, p.EffectiveMonth);
                if (runBlock != null)
                {
                    p.BlockReason = runBlock;
                    return p;
                }
            }

            // Each builder may set BlockReason and return early, so later checks run only while
            // the preview is still postable.
            switch (p.EventKind)
            {
                case AssetEventKinds.Restatement:
                    BuildRestatement(card, req, p);
                    break;
                case AssetEventKinds.CapitalEnhancement:
                    BuildCapitalEnhancement(card, req, p);
                    break;
                case AssetEventKinds.AccountingReclass:
                    BuildReclassification(card, req, p);
                    break;
                case AssetEventKinds.CostCenterChange:
                    BuildCostCenterChange(card, req, p);
                    break;
                case AssetEventKinds.IdleStart:
                    BuildIdleStart(card, req, p);
                    break;
                case AssetEventKinds.IdleEnd:
                    BuildIdleEnd(card, req, p);
                    break;
                case AssetEventKinds.Note:
                    BuildNoteEvent(card, req, p);
                    break;
            }

            // Entry lines must balance before registration accepts them.
            if (p.CanPost && p.EntryLines.Count > 0 && Math.Abs(p.EntryDebitTotal - p.EntryCreditTotal) > 0.0005m)
                p.BlockReason = UiStrings.EventEntryLinesDoNotBalanceStart() + p.EntryDebitTotal.ToString("N3") + UiStrings.EventEntryTotalMiddle() + p.EntryCreditTotal.ToString("N3") + UiStrings.EventEntryLinesDoNotBalanceEnd();

            if (p.CanPost && p.EntryLines.Count > 0)
            {
                // Account checks run only when there are lines to post, and only while no earlier
                // check has blocked.
                var accountIds = p.EntryLines.Select(l => l.AccountID).ToList();
                if (p.EventKind == AssetEventKinds.AccountingReclass)
                {
                    // For a reclassification, any account returned in this map blocks the preview;
                    // the message lists at most six of them and adds a hint about inactive
                    // accounts.
                    var missing = AssetCardNotices.LoadAccountLabels(Db, accountIds);
                    if (missing.Count > 0)
                        p.BlockReason = UiStrings.EventMissingAccountsPrefix() + AssetCardNotices.FormatLimitedList(missing.Values, 6) + UiStrings.SentenceEnd() + Environment.NewLine + UiStrings.EventReclassInactiveHint();
                }
                else
                {
                    // Every other kind runs the card-level account warning, which either returns a
                    // blocking message or null.
                    var entryBranchBlock = AssetCardNotices.BuildAssetCardWarning(Db, accountIds, card);
                    if (entryBranchBlock != null)
                        p.BlockReason = entryBranchBlock;
                }
            }

            return p;
        }

        // --- date / period ----------------------------------------------------

        private string RequireOpenFiscalYear(DateTime date, AssetEventPreview p)
        {
            var fyList = _assets.LoadFiscalYears();
            // The fiscal year is found by the date's day part. A date outside every loaded year is
            // refused, and so is a date inside a closed year.
            var fy = FixedAssetService.FindFiscalYearForDate(fyList, date.Date);
            if (fy == null)
                return UiStrings.RequestedDateIsNotInOpenFiscalYear() + date.ToString("yyyy-MM-dd") + UiStrings.EventFiscalYearMissing();
            if (fy.IsClosed)
                return UiStrings.EventFiscalYearClosedPrefix() + fy.Name + UiStrings.EventFiscalYearClosedSuffix();
            p.FiscalYearID = fy.FiscalYearID;
            p.FiscalYearName = fy.Name;

            // A date on or before the posting lock date is refused; a date equal to the lock date
            // is locked too.
            var lockDate = RalveDor.Models.DaqiqPostingLockService.GetLockDate(null);
            if (lockDate.HasValue && date.Date <= lockDate.Value.Date)
                return UiStrings.EventPostingLockedPrefix() + date.ToString("yyyy-MM-dd") + UiStrings.EventPostingLockedMiddle() + lockDate.Value.ToString("yyyy-MM-dd") + UiStrings.EventPostingLockedSuffix();
            return null;
        }

        /// <summary>
        /// Returns null when the asset has no posted depreciation periods in or after the effective
        /// month. Otherwise it returns a message listing the distinct month labels and registration
        /// codes, at most six of each.
        /// </summary>
        private string RequireNoRunsAfterEvent(FixedAssetCard card, DateTime effectiveMonth)
        {
            var later = _assets.GetPostedPeriodsAtOrAfter(card.AssetID, effectiveMonth.Year, effectiveMonth.Month);
            if (later.Rows.Count == 0)
                return null;
            var labels = later.Rows.Cast<DataRow>()
                .Select(r => DepreciationScheduleCalculator.MonthText(Convert.ToInt32(r["RunYear"]), Convert.ToInt32(r["RunMonth"])))
                .Distinct().ToList();
            var codes = later.Rows.Cast<DataRow>()
                .Select(r => Convert.ToString(r["RegCode"]))
                .Distinct().ToList();
            // The single month named in the message's second sentence is taken from the last row
            // of the query result, so it depends on that query's ordering.
            return UiStrings.EventPostedRunsErrorStart() + AssetCardNotices.FormatLimitedList(labels, 6) + UiStrings.EventPostedRunsErrorEnd() + Environment.NewLine + UiStrings.EventPostedRunsMonths() + DepreciationScheduleCalculator.MonthText(Convert.ToInt32(later.Rows[later.Rows.Count - 1]["RunYear"]), Convert.ToInt32(later.Rows[later.Rows.Count - 1]["RunMonth"])) + UiStrings.EventPostedRunsMonthsSeparator() + AssetCardNotices.FormatLimitedList(codes, 6) + UiStrings.EventPostedRunsErrorEnd();
        }

        // --- per-kind builders --------------------------------------------------

        private void BuildRestatement(FixedAssetCard card, AssetEventRequest req, AssetEventPreview p)
        {
            if (!card.IsDepreciable)
            {
                p.BlockReason = UiStrings.NonDepreciableAssetCannotChangeDepreciation();
                return;
            }
            // A missing remaining life counts as zero and blocks, so the division below never sees
            // zero months.
            var remaining = req.RemainingLifeMonths.GetValueOrDefault();
            if (remaining <= 0)
            {
                p.BlockReason = UiStrings.RestatementRemainingLifeRequired();
                return;
            }
            // A residual that is not supplied keeps the net residual computed in BuildPreview.
            var residualNet = req.ResidualValueAfter ?? p.ResidualNetAfter;
            if (residualNet < decimal.Zero)
            {
                p.BlockReason = UiStrings.RestatementResidualNegative();
                return;
            }
            var carrying = p.CarryingAtEvent;
            // The residual must be strictly below the carrying amount. Equal values would leave
            // nothing to spread and produce a monthly amount of zero.
            if (residualNet >= carrying)
            {
                p.BlockReason = UiStrings.ResidualNotBelowCarrying() + residualNet.ToString("N3") + UiStrings.AndCarrying() + carrying.ToString("N3") + UiStrings.PeriodicRecalcOnlyHint();
                return;
            }

            // A blank method keeps the card's effective method; any supplied method is normalised
            // by the calculator first.
            var method = string.IsNullOrWhiteSpace(req.MethodAfter) ? card.EffectiveMethod : DepreciationScheduleCalculator.NormalizeMethod(req.MethodAfter);
            if (DepreciationScheduleCalculator.IsUnitsOfProduction(method))
                p.Warnings.Add(UiStrings.EventRestateUnitsLimited());

            p.RemainingMonthsAfter = remaining;
            p.ResidualNetAfter = residualNet;
            // The stored residual is gross, with the provision added back; ResidualNetAfter keeps
            // the net figure used in the spread.
            p.ResidualAfter = FixedAssetPostingHelpers.RoundMoney(residualNet + p.ProvisionAtEvent);
            p.MethodAfter = method;
            // The result is rounded to three decimals, away from zero. For example, 1,000 over 3
            // months gives 333.333, so the rounding gap of 0.001 is left in the schedule.
            p.MonthlyAfter = Math.Round((carrying - residualNet) / remaining, 3, MidpointRounding.AwayFromZero);
            if (p.ProvisionAtEvent > decimal.Zero)
                p.Infos.Add(UiStrings.EventAccumulatedProvisionKeepsFirst() + p.ProvisionAtEvent.ToString("N3") + UiStrings.EventOutsideSpreadResidualSuffix());
            p.Infos.Add(UiStrings.EventRestateFormula1() + carrying.ToString("N3") + UiStrings.EventRestateFormula2() + residualNet.ToString("N3") + UiStrings.EventRestateFormula3() + remaining.ToString() + UiStrings.EventRestateFormula4() + p.MonthlyAfter.ToString("N3") + UiStrings.EventRestateFormulaOneUnavoidableCent() + (p.MonthlyAfter * 12m).ToString("N3") + UiStrings.EventRestateFormulaApproxStart());
            p.Infos.Add(UiStrings.EventRestateFromMonth() + DepreciationScheduleCalculator.MonthText(p.EffectiveMonth) + UiStrings.EventRestateFromMonthSuffix());
            // This summary goes into the entry head and the posted message; a restatement itself
            // adds no entry lines.
            p.CardChangeSummary = UiStrings.LifeAfterChangePrefix() + remaining.ToString() + UiStrings.EventCardChangeMonthsPart() + residualNet.ToString("N3") + UiStrings.EventCardChangeMethodPart() + DepreciationScheduleCalculator.MethodCaption(method) + UiStrings.EventCardChangeSince() + DepreciationScheduleCalculator.MonthText(p.EffectiveMonth);
        }

        /// <summary>
        /// Adds a capital amount to cost and respreads the new depreciable base over the remaining
        /// months. With PostAdditionEntry, it also builds a two-line entry that debits the asset
        /// account and credits the chosen counter account.
        /// </summary>
        private void BuildCapitalEnhancement(FixedAssetCard card, AssetEventRequest req, AssetEventPreview p)
        {
            // Negative amounts are clamped to zero and rounded to three decimals, so they block as
            // a zero amount.
            var amount = Math.Round(Math.Max(0m, req.Amount), 3, MidpointRounding.AwayFromZero);
            if (amount <= decimal.Zero)
            {
                p.BlockReason = UiStrings.EventEnhancementAmountZero();
                return;
            }
            if (card.IsIdle)
            {
                p.BlockReason = UiStrings.IdleAssetCannotChangeValueInPlace();
                return;
            }

            var newCost = card.Cost + amount;
            var residualNet = req.ResidualValueAfter ?? p.ResidualNetAfter;
            // Without a requested remaining life, the calculator's remaining months at the
            // accumulated position are used; zero or less blocks.
            var remaining = req.RemainingLifeMonths
                         ?? DepreciationScheduleCalculator.RemainingMonths(card, p.AccumulatedAtEvent, p.EffectiveMonth);
            if (remaining <= 0)
            {
                p.BlockReason = UiStrings.EventEnhancementNoRemainingMonths();
                return;
            }

            // The spreadable base is new cost minus accumulated depreciation, residual and
            // provision. For example, cost 10,000 plus 2,000, accumulated 4,000, residual 1,000
            // and provision 500 leave 6,500, which over 26 months gives 250.000 a month.
            var spreadable = newCost - p.AccumulatedAtEvent - residualNet - p.ProvisionAtEvent;
            if (spreadable <= decimal.Zero)
            {
                p.BlockReason = UiStrings.EventEnhancementSpreadBase1() + newCost.ToString("N3") + UiStrings.EventEnhancementSpreadBase2() + p.AccumulatedAtEvent.ToString("N3") + UiStrings.EventEnhancementSpreadBase3() + residualNet.ToString("N3") + (p.ProvisionAtEvent > decimal.Zero ? UiStrings.EventProvisionDeductedPart() + p.ProvisionAtEvent.ToString("N3") : string.Empty) + UiStrings.EventEnhancementSpreadBase4();
                return;
            }

            // Cost on the preview becomes the new cost; ApplyCardChanges later writes this value
            // to the card.
            p.Cost = newCost;
            p.RemainingMonthsAfter = remaining;
            p.ResidualNetAfter = residualNet;
            p.ResidualAfter = FixedAssetPostingHelpers.RoundMoney(residualNet + p.ProvisionAtEvent);
            p.MethodAfter = card.EffectiveMethod;
            p.MonthlyAfter = Math.Round(spreadable / remaining, 3, MidpointRounding.AwayFromZero);

            if (req.PostAdditionEntry)
            {
                // The counter account must be chosen and must differ from the asset account;
                // otherwise the two lines would cancel on the same account.
                if (req.CounterAccountID <= 0)
                {
                    p.BlockReason = UiStrings.EventEnhancementCounterRequired();
                    return;
                }
                if (req.CounterAccountID == card.AssetAccountID)
                {
                    p.BlockReason = UiStrings.EventEnhancementCounterNotSelf();
                    return;
                }
                // Account labels are loaded once for both lines; AddLine falls back to an
                // account-number label when an account is missing from the lookup.
                var names = AccountLookup(new[] { card.AssetAccountID, req.CounterAccountID });
                AddLine(p, names, card.AssetAccountID, amount, decimal.Zero, UiStrings.CapitalImprovementAddition());
                AddLine(p, names, req.CounterAccountID, decimal.Zero, amount, UiStrings.SettlementPrefix());
            }
            else
            {
                // Without the addition entry, the card's cost still changes, and BuildEventNotes
                // records that the entry was turned off.
                p.Infos.Add(UiStrings.EventEnhancementNoAdditionEntry());
            }

            p.Infos.Add(UiStrings.EventEnhancementFormulaPrefix() + newCost.ToString("N3") + UiStrings.EventEnhancementFormula1() + newCost.ToString("N3") + UiStrings.EventEnhancementSpreadBase2() + p.AccumulatedAtEvent.ToString("N3") + UiStrings.EventEnhancementSpreadBase3() + residualNet.ToString("N3") + (p.ProvisionAtEvent > decimal.Zero ? UiStrings.EventProvisionDeductedPart() + p.ProvisionAtEvent.ToString("N3") : string.Empty) + UiStrings.EventRestateFormula3() + remaining.ToString() + UiStrings.EventEnhancementFormulaApproxStart() + p.MonthlyAfter.ToString("N3") + UiStrings.EventEnhancementFromMonth() + DepreciationScheduleCalculator.MonthText(p.EffectiveMonth) + UiStrings.SentenceEnd());
            p.CardChangeSummary = UiStrings.EventEnhancementCardChangePrefix() + card.Cost.ToString("N3") + UiStrings.ArrowSeparator() + newCost.ToString("N3") + UiStrings.EventEnhancementCardChangeOver() + remaining.ToString() + UiStrings.EventEnhancementCardChangeFrom() + DepreciationScheduleCalculator.MonthText(p.EffectiveMonth);
        }

        /// <summary>
        /// Moves the card to other asset, accumulated, expense, class or cost-center settings. It
        /// builds lines that move the cost and the posted accumulated depreciation between the old
        /// and new accounts, and moves the provision when the impairment family changes.
        /// Depreciation amounts are left as they were.
        /// </summary>
        private void BuildReclassification(FixedAssetCard card, AssetEventRequest req, AssetEventPreview p)
        {
            // Only a card that is idle and also not active is refused.
            if (card.IsIdle && !card.IsActive)
            {
                p.BlockReason = UiStrings.EventReclassIdleAsset() + Environment.NewLine + UiStrings.EventIdleEndSellClosedHint();
                return;
            }

            // A null target in the request means "keep the card's current value", so only the
            // fields that differ count as changes.
            var newAsset = req.ToAssetAccountID ?? card.AssetAccountID;
            var newAccum = req.ToAccumDepAccountID ?? card.AccumDepAccountID;
            var newExpense = req.ToDepExpenseAccountID ?? card.DepExpenseAccountID;
            var newClass = req.ToAssetClassID ?? card.AssetClassID;
            var newCost = req.ToCostCenterID ?? card.CostCenterID;

            var changeAsset = newAsset != card.AssetAccountID;
            var changeAccum = newAccum != card.AccumDepAccountID;
            var changeExpense = newExpense != card.DepExpenseAccountID;
            // Class and cost center are nullable; null and zero compare as equal, so clearing an
            // unset value is not a change.
            var changeClass = newClass.GetValueOrDefault() != card.AssetClassID.GetValueOrDefault();
            var changeCost = newCost.GetValueOrDefault() != card.CostCenterID.GetValueOrDefault();
            if (!changeAsset && !changeAccum && !changeExpense && !changeClass && !changeCost)
            {
                p.BlockReason = UiStrings.EventReclassNothingChanged();
                return;
            }

            // The accumulated and expense accounts are validated only for depreciable cards; zero
            // is passed for them otherwise.
            var validation = FixedAssetService.ValidateAccountCodes(Db, newAsset,
                card.IsDepreciable ? newAccum : 0, card.IsDepreciable ? newExpense : 0, card.IsDepreciable);
            if (validation != null)
            {
                p.BlockReason = UiStrings.SelectedAccountsAreNotSuitable() + validation;
                return;
            }

            // The posted total covers the opening accumulated amount plus all posted runs of the
            // asset, not only those before the event month.
            var postedTotal = card.OpeningAccumDep + _assets.GetPostedRunsTotal(card.AssetID);
            var names = AccountLookup(new[] { card.AssetAccountID, newAsset, card.AccumDepAccountID, newAccum });

            // The full cost is moved between the asset accounts. Both lines carry the same amount,
            // so they balance on their own.
            if (changeAsset)
            {
                AddLine(p, names, newAsset, card.Cost, decimal.Zero, UiStrings.EventToAssetAccountCredit());
                AddLine(p, names, card.AssetAccountID, decimal.Zero, card.Cost, UiStrings.EventAssetAccountBalanceTransferDebit());
            }
            // The accumulated balance is moved only when it is positive; AddLine would skip a zero
            // amount anyway.
            if (changeAccum && postedTotal > decimal.Zero)
            {
                AddLine(p, names, card.AccumDepAccountID, postedTotal, decimal.Zero, UiStrings.EventAccumulatedTransferDebit());
                AddLine(p, names, newAccum, decimal.Zero, postedTotal, UiStrings.EventToAccumulatedTransferCredit());
            }

            // A provision balance follows the asset account only when the impairment family changes.
            if (changeAsset && p.ProvisionAtEvent > decimal.Zero)
            {
                // A failed provision transfer blocks the whole reclassification, so no partial set
                // of lines is posted.
                var provisionBlock = RequireAccumulatedProvisionTransfer(card, newAsset, p);
                if (provisionBlock != null)
                {
                    p.BlockReason = provisionBlock;
                    return;
                }
            }

            // The info text depends on whether any line was built; a class-only or expense-only
            // change produces no movement.
            if (p.EntryLines.Count == 0)
                p.Infos.Add(UiStrings.EventReclassNoMovement());
            else
                p.Infos.Add(UiStrings.EventReclassMovementNote1() + card.Cost.ToString("N3") + UiStrings.EventReclassMovementNote2() + postedTotal.ToString("N3") + UiStrings.EventReclassMovementNote3());
            if (changeAccum && postedTotal <= decimal.Zero)
                p.Infos.Add(UiStrings.EventReclassAccumZero());

            // Remaining months and the monthly amount stay as they were, because a
            // reclassification does not restate depreciation.
            p.RemainingMonthsAfter = DepreciationScheduleCalculator.RemainingMonths(card, p.AccumulatedAtEvent, p.EffectiveMonth);
            p.MonthlyAfter = p.MonthlyBefore;
            var changed = new List<string>();
            if (changeClass) changed.Add(UiStrings.AssetClassLabel());
            if (changeAsset) changed.Add(UiStrings.Account());
            if (changeAccum) changed.Add(UiStrings.AccumulatedLabel());
            if (changeExpense) changed.Add(UiStrings.ExpenseLabel());
            if (changeCost) changed.Add(UiStrings.EventCostCenterLabel());
            // The summary names each kind of field that changed, in a fixed order, joined by the
            // comma string.
            p.CardChangeSummary = UiStrings.EventReclassCardChangePrefix() + string.Join(UiStrings.ArabicComma(), changed);
        }

        /// <summary>
        /// When the new asset account belongs to another impairment family, moves the accumulated
        /// provision balance from the card's provision account to the account mapped for that family.
        /// </summary>
        private string RequireAccumulatedProvisionTransfer(FixedAssetCard card, int newAssetAccountId, AssetEventPreview p)
        {
            // Both families are derived from asset account codes; the new account's code comes
            // from its taxonomy mapping and is empty when none exists.
            var sourceFamily = AssetImpairmentFamilies.FromAssetAccountCode(card.AssetAccountCode);
            var targetFamily = AssetImpairmentFamilies.FromAssetAccountCode(FindReclassAssetAccountCode(newAssetAccountId));
            if (sourceFamily == targetFamily) return null;

            // The value returned by GetPostedRunCount is used as the card's current provision
            // account ID; zero or less blocks, and the message includes the provision amount.
            var currentProvisionAccountId = FixedAssetPostingHelpers.GetPostedRunCount(Db, HasSchema, card.AssetID);
            if (currentProvisionAccountId <= 0)
                return UiStrings.EventAccumulatedProvisionOnTargetRequired() + p.ProvisionAtEvent.ToString("N3") + UiStrings.EventProvisionAccountMissingSuffix();
            string error;
            // The target family's provision role is resolved through the posting settings; on
            // failure the resolver's error text becomes the block reason.
            var mappedProvisionAccountId = AssetImpairmentRoles.ResolvePostingAccount(_posting,
                AssetImpairmentRoles.ProvisionRoleKey(targetFamily), out error);
            if (mappedProvisionAccountId <= 0) return error;
            // When both families map to the same provision account, no lines are needed, and the
            // balance stays where it is.
            if (currentProvisionAccountId == mappedProvisionAccountId) return null;

            var names = AccountLookup(new[] { currentProvisionAccountId, mappedProvisionAccountId });
            AddLine(p, names, currentProvisionAccountId, p.ProvisionAtEvent, decimal.Zero, UiStrings.EventProvisionReclassDebit());
            AddLine(p, names, mappedProvisionAccountId, decimal.Zero, p.ProvisionAtEvent, UiStrings.EventProvisionReclassCredit());
            // These three fields tell PostEvent to post impairment events that move the carried
            // provision from one account to the other.
            p.ProvisionCarried = p.ProvisionAtEvent;
            p.ProvisionFromAccountID = currentProvisionAccountId;
            p.ProvisionToAccountID = mappedProvisionAccountId;
            p.Infos.Add(UiStrings.EventProvisionReclassNotePrefix() + p.ProvisionAtEvent.ToString("N3") + UiStrings.EventProvisionReclassNoteMiddle() + AssetImpairmentFamilies.Caption(sourceFamily) + UiStrings.EventProvisionReclassNoteArrow() + AssetImpairmentFamilies.Caption(targetFamily) + UiStrings.EventProvisionReclassNoteSuffix());
            return null;
        }

        /// <summary>
        /// Changes only the card's cost center; it has no entry lines and leaves depreciation
        /// unchanged.
        /// </summary>
        private void BuildCostCenterChange(FixedAssetCard card, AssetEventRequest req, AssetEventPreview p)
        {
            // Null and zero count as the same cost center, so a request without a target against a
            // card without one is refused as no change.
            if (req.ToCostCenterID.GetValueOrDefault() == card.CostCenterID.GetValueOrDefault())
            {
                p.BlockReason = UiStrings.EventCostCenterChangeNone();
                return;
            }
            p.Infos.Add(UiStrings.EventCostCenterChangeNote());
            p.MonthlyAfter = p.MonthlyBefore;
            p.RemainingMonthsAfter = DepreciationScheduleCalculator.RemainingMonths(card, p.AccumulatedAtEvent, p.EffectiveMonth);
            p.CardChangeSummary = UiStrings.EventCardChangeCostCenterPrefix() + CostCenterLabel(card.CostCenterID) + UiStrings.EventCostCenterChangeArrow() + CostCenterLabel(req.ToCostCenterID);
        }

        /// <summary>
        /// Marks the card idle in one of two modes. With ContinueDepreciation, it changes nothing
        /// in the books. Otherwise it moves the net book value to an idle account and clears the
        /// asset, accumulated and provision balances, stopping depreciation.
        /// </summary>
        private void BuildIdleStart(FixedAssetCard card, AssetEventRequest req, AssetEventPreview p)
        {
            if (card.IsIdle)
            {
                p.BlockReason = UiStrings.EventIdleAlreadyIdle();
                return;
            }

            var postedTotal = card.OpeningAccumDep + _assets.GetPostedRunsTotal(card.AssetID);
            // Book value is cost minus all posted depreciation, floored at zero, so a fully
            // depreciated card moves nothing to the idle account.
            var bookValue = Math.Max(0m, card.Cost - postedTotal);

            if (req.ContinueDepreciation)
            {
                p.Infos.Add(UiStrings.EventIdleContinueNoEntry());
                p.Infos.Add(UiStrings.EventIdleContinueNoChange());
                p.MonthlyAfter = p.MonthlyBefore;
                p.RemainingMonthsAfter = DepreciationScheduleCalculator.RemainingMonths(card, p.AccumulatedAtEvent, p.EffectiveMonth);
                p.CardChangeSummary = UiStrings.EventIdleContinueSummary();
                return;
            }

            if (req.IdleAccountID <= 0)
            {
                p.BlockReason = UiStrings.EventIdleAccountRequired();
                return;
            }
            // The idle account may add a warning to the preview without blocking it.
            var validation = ValidateIdleAccount(req.IdleAccountID, card, p);
            if (validation != null)
            {
                p.BlockReason = validation;
                return;
            }
            var provisionBalance = p.ProvisionAtEvent;
            var provisionAccountId = 0;
            if (provisionBalance > decimal.Zero)
            {
                // As in the provision transfer, the GetPostedRunCount result is used as the
                // provision account ID and must be positive when a balance exists.
                provisionAccountId = FixedAssetPostingHelpers.GetPostedRunCount(Db, HasSchema, card.AssetID);
                if (provisionAccountId <= 0)
                {
                    p.BlockReason = UiStrings.EventAccumulatedProvisionOnTargetRequired() + provisionBalance.ToString("N3") + UiStrings.EventIdleProvisionAccountMissingSuffix();
                    return;
                }
                // The provision may exceed book value by at most half of the third decimal.
                // Anything larger would make the idle amount negative.
                if (provisionBalance > bookValue + 0.0005m)
                {
                    p.BlockReason = UiStrings.EventIdleProvisionIncluded() + provisionBalance.ToString("N3") + UiStrings.EventIdleProvisionIncludedMiddle() + bookValue.ToString("N3") + UiStrings.EventIdleProvisionIncludedSuffix();
                    return;
                }
            }
            // Example: cost 10,000, posted 6,000 and provision 1,000 give a book value of 4,000
            // and an idle amount of 3,000. The lines are debit idle 3,000, debit accumulated
            // 6,000, debit provision 1,000 and credit asset 10,000, which balance.
            var idleNet = Math.Max(0m, FixedAssetPostingHelpers.RoundMoney(bookValue - provisionBalance));

            // When there is no provision, the account ID is zero; AccountLookup ignores it, and
            // AddLine skips its line.
            var names = AccountLookup(new[] { req.IdleAccountID, card.AccumDepAccountID, card.AssetAccountID, provisionAccountId });
            AddLine(p, names, req.IdleAccountID, idleNet, decimal.Zero,
                UiStrings.EventIdleToAccountPrefix() + (provisionBalance > decimal.Zero ? UiStrings.EventIdleWithProvision() : string.Empty) + UiStrings.EventIdleToAccountSuffix());
            AddLine(p, names, card.AccumDepAccountID, postedTotal, decimal.Zero, UiStrings.EventIdleAccumulatedDebit());
            AddLine(p, names, provisionAccountId, provisionBalance, decimal.Zero, UiStrings.EventIdleProvisionDebit());
            AddLine(p, names, card.AssetAccountID, decimal.Zero, card.Cost, UiStrings.EventIdleAssetCredit());

            // InsertEvent stores IdleMovedAmount as the event Amount, and BuildIdleEnd later reads
            // it back to reverse the move.
            p.IdleMovedAmount = idleNet;
            p.ProvisionCarried = provisionBalance;
            p.ProvisionFromAccountID = provisionAccountId;
            p.ProvisionToAccountID = 0;
            p.MonthlyAfter = decimal.Zero;
            p.RemainingMonthsAfter = 0;
            p.Infos.Add(UiStrings.EventIdleCalcNote1() + DepreciationScheduleCalculator.MonthText(p.EffectiveMonth) + UiStrings.EventIdleCalcNote2());
            p.Infos.Add(UiStrings.EventIdleCalcNote3() + card.Cost.ToString("N3") + UiStrings.EventEnhancementSpreadBase2() + postedTotal.ToString("N3") + (provisionBalance > decimal.Zero ? UiStrings.EventProvisionDeductedPart() + provisionBalance.ToString("N3") : string.Empty) + UiStrings.EventEnhancementFormulaApproxStart() + idleNet.ToString("N3") + UiStrings.SentenceEnd());
            if (bookValue <= decimal.Zero)
                p.Infos.Add(UiStrings.EventIdleBookValueZero());
            p.CardChangeSummary = UiStrings.EventIdleCardChangeMoveTo() + idleNet.ToString("N3") + UiStrings.EventIdleCardChangeAccount();
        }

        /// <summary>
        /// Returns a blocking message, or null. The idle account must differ from the card's asset
        /// and accumulated accounts, must exist undeleted and must not be a parent account. A code
        /// outside the capital-expenditure range only adds a warning.
        /// </summary>
        private string ValidateIdleAccount(int accountId, FixedAssetCard card, AssetEventPreview p)
        {
            if (accountId == card.AssetAccountID || accountId == card.AccumDepAccountID)
                return UiStrings.EventIdleAccountConflictsExisting();

            var dt = new DataTable();
            Db.GetData(
                "SELECT a.Code, a.IsParent, c.Depreciable AS AssetClassDepreciable FROM accounts a "
                + "LEFT JOIN fixed_asset_classes c ON c.AssetClassID=a.asset_class_id AND c.IsDeleted=0 "
                + "WHERE a.IsDeleted=0 AND a.AccountID=?AccountID;",
                new[] { new MySqlParameter("?AccountID", MySqlDbType.Int32) { Value = accountId } }, dt);
            if (dt.Rows.Count == 0)
                return UiStrings.EventAccountNotFound();
            var code = (Convert.ToString(dt.Rows[0]["Code"]) ?? string.Empty).Trim();
            if (Convert.ToInt32(dt.Rows[0]["IsParent"]) == 1)
                return UiStrings.EventAccountPrefix() + code + UiStrings.EventSelectChildAccount();
            bool isCip;
            // Any exception from the chart matcher falls back to a plain code-prefix test, so a
            // failure there never blocks the preview.
            try
            {
                isCip = UasChartMap.CashFlow.CapitalExpenditureIn.Matches(code);
            }
            catch (Exception)
            {
                isCip = code.StartsWith("122", StringComparison.Ordinal);
            }
            if (!isCip)
                p.Warnings.Add(UiStrings.EventAccountPrefix() + code + UiStrings.EventIdleWarningSuffix());
            return null;
        }

        /// <summary>
        /// Returns an idle card to service. It reverses the entry of the newest active idle-start
        /// event, then either applies a requested new life and residual or resumes the existing
        /// schedule from the event month.
        /// </summary>
        private void BuildIdleEnd(FixedAssetCard card, AssetEventRequest req, AssetEventPreview p)
        {
            if (!card.IsIdle)
            {
                p.BlockReason = UiStrings.EventIdleEndNotIdle();
                return;
            }

            // Reverse the entry of the idle event that moved the asset out of its accounts.
            var idleEvent = GetLastActiveEvent(card.AssetID, AssetEventKinds.IdleStart);
            // Lines are built only when that idle-start event has a linked entry; an idle start
            // that continued depreciation had none, so only an info is added.
            if (idleEvent != null && idleEvent["RegHeadID"] != DBNull.Value)
            {
                var movedAmount = idleEvent["Amount"] == DBNull.Value ? decimal.Zero : Convert.ToDecimal(idleEvent["Amount"]);
                // The idle account is the NewAssetAccountID that InsertEvent stored for the idle
                // start; the old asset and accumulated accounts fall back to the card's current
                // ones when null.
                var idleAccountId = idleEvent["NewAssetAccountID"] == DBNull.Value ? 0 : Convert.ToInt32(idleEvent["NewAssetAccountID"]);
                var assetAccountId = idleEvent["OldAssetAccountID"] == DBNull.Value ? card.AssetAccountID : Convert.ToInt32(idleEvent["OldAssetAccountID"]);
                var accumAccountId = idleEvent["OldAccumDepAccountID"] == DBNull.Value ? card.AccumDepAccountID : Convert.ToInt32(idleEvent["OldAccumDepAccountID"]);
                int provisionAccountId;
                // The provision amount and its account are read from the idle-start entry by its
                // registration head ID. A positive amount without an account blocks.
                var provision = FixedAssetPostingHelpers.GetLastPostedAccumDep(Db,
                    idleEvent["RegHeadID"] == DBNull.Value ? 0 : Convert.ToInt32(idleEvent["RegHeadID"]), out provisionAccountId);
                if (provision > decimal.Zero && provisionAccountId <= 0)
                {
                    p.BlockReason = UiStrings.EventIdleEndProvisionAccountMissing() + provision.ToString("N3") + UiStrings.EventIdleEndProvisionAccountMissingSuffix();
                    return;
                }
                if (provision > decimal.Zero)
                    p.ProvisionAtEvent = provision;
                // Accumulated depreciation is rebuilt as cost minus the moved amount and the
                // provision, floored at zero. Using the idle-start example, 10,000 minus 3,000
                // minus 1,000 gives 6,000, so the entry mirrors the original one.
                var accumBack = Math.Max(0m, card.Cost - movedAmount - provision);
                // Without a stored idle account, the moved amount cannot be credited back, so the
                // preview blocks.
                if (idleAccountId <= 0)
                {
                    p.BlockReason = UiStrings.EventIdleEndIdleAccountMissing();
                    return;
                }

                var names = AccountLookup(new[] { assetAccountId, idleAccountId, accumAccountId });
                AddLine(p, names, assetAccountId, card.Cost, decimal.Zero, UiStrings.EventIdleEndAssetDebit());
                AddLine(p, names, idleAccountId, decimal.Zero, movedAmount, UiStrings.EventIdleEndIdleAccountCredit());
                AddLine(p, names, accumAccountId, decimal.Zero, accumBack, UiStrings.EventIdleEndAccumulatedCredit());
                if (provision > decimal.Zero)
                {
                    // The provision line uses its own lookup because the provision account was not
                    // part of the first batch.
                    AddLine(p, AccountLookup(new[] { provisionAccountId }), provisionAccountId, decimal.Zero, provision, UiStrings.EventIdleEndProvisionCredit());
                    p.ProvisionCarried = provision;
                    p.ProvisionFromAccountID = 0;
                    p.ProvisionToAccountID = provisionAccountId;
                }
                p.Infos.Add(UiStrings.EventIdleEndNote1() + card.Cost.ToString("N3") + UiStrings.EventIdleEndNote2() + movedAmount.ToString("N3") + UiStrings.EventIdleEndNote3() + accumBack.ToString("N3") + (provision > decimal.Zero ? UiStrings.EventIdleEndProvisionPart() + provision.ToString("N3") : string.Empty) + UiStrings.EventIdleEndNote4());
            }
            else
            {
                p.Infos.Add(UiStrings.EventIdleNoEntry());
            }

            // A positive requested life restates depreciation the same way as BuildRestatement,
            // with the residual strictly below the carrying amount. Without one, the calculator's
            // current schedule resumes.
            if (req.RemainingLifeMonths.HasValue && req.RemainingLifeMonths.Value > 0)
            {
                var residualNet = req.ResidualValueAfter ?? p.ResidualNetAfter;
                var carrying = p.CarryingAtEvent;
                if (residualNet >= carrying)
                {
                    p.BlockReason = UiStrings.EventIdleEndResidualNotBelow() + residualNet.ToString("N3") + UiStrings.EventIdleEndAndCarrying() + carrying.ToString("N3") + UiStrings.EventPostedRunsErrorEnd();
                    return;
                }
                p.RemainingMonthsAfter = req.RemainingLifeMonths.Value;
                p.ResidualNetAfter = residualNet;
                p.ResidualAfter = FixedAssetPostingHelpers.RoundMoney(residualNet + p.ProvisionAtEvent);
                p.MethodAfter = string.IsNullOrWhiteSpace(req.MethodAfter) ? card.EffectiveMethod : DepreciationScheduleCalculator.NormalizeMethod(req.MethodAfter);
                p.MonthlyAfter = Math.Round((carrying - residualNet) / p.RemainingMonthsAfter, 3, MidpointRounding.AwayFromZero);
                p.Infos.Add(UiStrings.EventIdleEndRestatedPrefix() + p.RemainingMonthsAfter.ToString() + UiStrings.EventIdleEndRestatedMiddle() + p.MonthlyAfter.ToString("N3") + UiStrings.EventIdleEndRestatedSuffix());
            }
            else
            {
                p.MonthlyAfter = DepreciationScheduleCalculator.MonthAmount(card, p.AccumulatedAtEvent, p.EffectiveMonth);
                p.RemainingMonthsAfter = DepreciationScheduleCalculator.RemainingMonths(card, p.AccumulatedAtEvent, p.EffectiveMonth);
                p.Infos.Add(UiStrings.EventIdleEndResumePrefix() + DepreciationScheduleCalculator.MonthText(p.EffectiveMonth) + UiStrings.EventIdleEndResumeSuffix());
            }
            p.CardChangeSummary = UiStrings.EventIdleEndChangePrefix() + DepreciationScheduleCalculator.MonthText(p.EffectiveMonth);
        }

        /// <summary>
        /// Records a free-text note with no entry lines and no effect on the card; depreciation
        /// figures are copied through for display.
        /// </summary>
        private void BuildNoteEvent(FixedAssetCard card, AssetEventRequest req, AssetEventPreview p)
        {
            if (string.IsNullOrWhiteSpace(req.Notes))
            {
                p.BlockReason = UiStrings.EventNoteTextRequired();
                return;
            }
            p.MonthlyAfter = p.MonthlyBefore;
            p.RemainingMonthsAfter = DepreciationScheduleCalculator.RemainingMonths(card, p.AccumulatedAtEvent, p.EffectiveMonth);
            p.Infos.Add(UiStrings.EventNoteInfo());
            p.CardChangeSummary = UiStrings.EventNoteSummary();
        }

        // ------------------------------------------------------------------ post

        public AssetEventPostResult PostEvent(AssetEventRequest req, int userId)
        {
            var result = new AssetEventPostResult();
            if (req == null)
            {
                result.Message = UiStrings.InvalidData();
                return result;
            }
            try
            {
                if (!HasSchema)
                {
                    result.Message = UiStrings.AssetEventsNotImported();
                    return result;
                }

                var reg = new Regs();
                var regDb = reg.xClsDb;
                // Every write below runs on the connection and transaction handed in by
                // InTransaction, so the event row, entry, link, card update and audit record share
                // one transaction.
                regDb.InConnection(() => regDb.InTransaction((con, tx) =>
                {
                    // The card is read inside the transaction; it is used for names, accounts and
                    // cost center in the entry.
                    var card = LoadCard(con, tx, req.AssetID);
                    if (card == null)
                        throw new InvalidOperationException(UiStrings.AssetCardNotFound());

                    // The preview is rebuilt at post time, so data changed since the user's
                    // preview is checked again. A block is thrown as a user-facing exception and
                    // comes back as the result message.
                    var plan = BuildPreview(req);
                    if (!plan.CanPost)
                        throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(plan.BlockReason));

                    // The posting period is checked again inside the transaction, using the fiscal
                    // year found by the preview.
                    reg.EnsurePostingPeriodOpen(plan.FiscalYearID, req.EffectiveDate.Date, tx);

                    // When a provision moves, impairment events are posted first, and their IDs
                    // are kept so they can be handed to DeleteEventsByIds together with the new
                    // registration head.
                    var provisionCarriedIds = plan.ProvisionCarried > decimal.Zero
                        ? FixedAssetPostingHelpers.PostImpairmentEvents(con, tx, card.AssetID, req.EffectiveDate.Date,
                            card.AssetAccountID, AssetCardStatus.Normalize(card.Status),
                            plan.ProvisionCarried, plan.ProvisionFromAccountID, plan.ProvisionToAccountID,
                            plan.KindCaption, userId)
                        : Array.Empty<long>();

                    // The event row is inserted before the entry so that its ID can be embedded in
                    // the entry head through the ownership marker.
                    var eventId = InsertEvent(con, tx, card, req, plan, userId);

                    var regHeadId = 0;
                    var regHeadCode = string.Empty;
                    if (plan.EntryLines.Count > 0)
                    {
                        var lineNo = 1;
                        // Lines are numbered from 1 in preview order. Each note carries the line
                        // note, asset name and code trimmed to 500 characters, and every line
                        // takes the card's cost center.
                        var lines = plan.EntryLines.Select(l => new Regs.RegPostingLine
                        {
                            AccID = l.AccountID,
                            Debit = l.Debit,
                            Credit = l.Credit,
                            RegType = UiStrings.ChronologyType(),
                            Notes = FixedAssetService.TrimToLength(l.Note + UiStrings.PayTypeSeparator() + card.AssetName + UiStrings.AssetDepMarkerPrefix() + card.AssetCode + UiStrings.EventCardChangeCloseParen(), 500),
                            NoPaper = card.AssetCode,
                            LineNo = lineNo++,
                            CostCenterID = card.CostCenterID,
                        }).ToList();

                        // The head joins the kind caption, the asset name trimmed to 120
                        // characters, code, date, change summary and the event ownership marker
                        // that links the entry to this asset and event.
                        var head = UiStrings.RegHeadDepreciationEventPrefix()
                            + plan.KindCaption
                            + UiStrings.EventHeadAssetPrefix()
                            + FixedAssetService.TrimToLength(card.AssetName, 120)
                            + UiStrings.AssetDepMarkerPrefix()
                            + card.AssetCode + UiStrings.EventSummaryDateMarker()
                            + req.EffectiveDate.ToString("yyyy-MM-dd")
                            + UiStrings.ListSeparator()
                            + plan.CardChangeSummary
                            + UiStrings.FieldSeparator()
                            + AssetEntryOwnership.EventMarkerFor(card.AssetID, eventId);
                        var notesTail = string.IsNullOrWhiteSpace(req.Notes) ? string.Empty
                            : UiStrings.ListSeparator() + req.Notes.Trim();
                        // The user's notes fill only the room left up to 500 characters. For
                        // example, a 460-character head leaves 40 characters for the notes tail,
                        // and a head of 500 or more leaves none.
                        var fullHead = head + (notesTail.Length != 0
                            ? FixedAssetService.TrimToLength(notesTail, Math.Max(0, 500 - head.Length)) ?? string.Empty
                            : string.Empty);
                        regHeadId = reg.PostFromLines(
                            ClsMain.Instance.GetRefCode(),
                            AdjustmentRegHeadType,
                            fullHead,
                            UiStrings.CurrencyCode(),
                            userId,
                            plan.FiscalYearID,
                            card.CostCenterID,
                            req.EffectiveDate.Date,
                            lines,
                            false,
                            tx);

                        // A non-positive head ID is thrown as a plain error, so it is logged and
                        // reported with a reference rather than shown as validation.
                        if (regHeadId <= 0)
                            throw new InvalidOperationException(UiStrings.RegHeadCreationFailed());
                        regHeadCode = reg.RegHeadCode ?? string.Empty;

                        // The event row is linked to its entry after posting; GetEvents and
                        // CancelEvent read this reg_head_id.
                        using (var link = new MySqlCommand(
                            "UPDATE fixed_asset_events SET reg_head_id=?RegHeadID WHERE EventID=?EventID;", con, tx))
                        {
                            link.Parameters.AddWithValue("?RegHeadID", regHeadId);
                            link.Parameters.AddWithValue("?EventID", eventId);
                            link.ExecuteNonQuery();
                        }
                        FixedAssetPostingHelpers.DeleteEventsByIds(con, tx, regHeadId, provisionCarriedIds);
                        // Cash-flow data is synced for the new head within the same transaction,
                        // using the source module resolved for the adjustment head type.
                        new CashFlowSyncService().SyncAfterSaveOrUpdate(
                            regHeadId,
                            AdjustmentRegHeadType,
                            CashFlowSyncService.ResolveSourceModule(AdjustmentRegHeadType),
                            card.AssetID,
                            tx);
                    }

                    // The card is updated after the entry is posted and linked.
                    ApplyCardChanges(con, tx, card, req, plan);

                    result.Success = true;
                    result.EventID = eventId;
                    result.RegHeadID = regHeadId;
                    result.RegHeadCode = regHeadCode;
                    result.Message = UiStrings.EventPostedBody1() + plan.KindCaption + UiStrings.EventPostedBody2() + card.AssetCode + UiStrings.PayTypeSeparator() + card.AssetName + UiStrings.SentenceEnd()
                                   + Environment.NewLine + UiStrings.EventPostedBody3() + req.EffectiveDate.ToString("yyyy-MM-dd")
                                   + (regHeadId > 0 ? UiStrings.EventPostedBody4() + regHeadCode : UiStrings.EventPostedBody5())
                                   + Environment.NewLine + plan.CardChangeSummary
                                   + (plan.MonthlyAfter > decimal.Zero ? Environment.NewLine + UiStrings.EventPostedBody6() + plan.MonthlyAfter.ToString("N3") : string.Empty);

                    // The audit record is written inside the transaction, after the result has
                    // been filled.
                    new AuditTrailService(con, tx).Log(
                        AuditActionEventPosted, RalveDor.Models.AuditEntityNames.AssetEvent,
                        Convert.ToString(eventId),
                        UiStrings.EventTypePrefix() + plan.KindCaption
                            + UiStrings.EventAuditAssetPrefix() + card.AssetName + UiStrings.EventCardChangeDateSeparator() + card.AssetCode + UiStrings.EventAuditDatePrefix() + req.EffectiveDate.ToString("yyyy-MM-dd")
                            + UiStrings.ListSeparator() + plan.CardChangeSummary
                            + (regHeadId > 0 ? UiStrings.EventAuditRegHeadPrefix() + regHeadCode : UiStrings.EventAuditNoRegHead()),
                        userId, plan.FiscalYearID);
                }));
                return result;
            }
            catch (OperationCanceledException ex) when (RalveDor.Models.DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
                return result;
            }
            catch (InvalidOperationException ex) when (RalveDor.Models.DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                var logRef = RalveDor.Models.DaqiqErrorHandling.LogException(
                    ex,
                    RalveDor.Models.DaqiqErrorCategory.Accounting,
                    UiStrings.EventPostFailedAction(),
                    null,
                    UiStrings.EventErrorSource(),
                    UiStrings.EventPostOperation(),
                    null,
                    null,
                    null,
                    RalveDor.Models.DaqiqErrorSeverity.Error);
                result.Message = UiStrings.EventPostFailedPrefix() + (string.IsNullOrWhiteSpace(logRef) ? string.Empty : Environment.NewLine + UiStrings.ReferencePrefix() + logRef + UiStrings.EventReferenceSuffix());
                return result;
            }
        }

        /// <summary>
        /// Reads the card row through the caller's connection and transaction and maps it with
        /// FixedAssetService.MapCard; returns null when no row matches the ID.
        /// </summary>
        private static FixedAssetCard LoadCard(MySqlConnection con, MySqlTransaction tx, int assetId)
        {
            using (var cmd = new MySqlCommand(
                "SELECT AssetID,AssetCode,AssetName,AssetClassID,cost,ResidualValue,OpeningAccumDep,OpeningDate,"
                + " ExpectedUsefulLifeMonths,DepreciationMethod,RatePercent,AssetAccountID,AccumDepAccountID,DepExpenseAccountID,"
                + " CostCenterID,BranchID,NodeID,FunderID,ActivityID,Status,IsDeleted,DisposalDate,Notes "
                + "FROM fixed_asset_cards WHERE AssetID=?AssetID LIMIT 1;", con, tx))
            {
                cmd.Parameters.AddWithValue("?AssetID", assetId);
                var dt = new DataTable();
                // The reader is loaded into a table so MapCard can work from a DataRow, and the
                // reader is closed before returning.
                using (var r = cmd.ExecuteReader()) dt.Load(r);
                return dt.Rows.Count == 0 ? null : FixedAssetService.MapCard(dt.Rows[0]);
            }
        }

        /// <summary>
        /// Writes the event row and returns its new ID, throwing when none is generated. Which
        /// new-value columns are filled depends on the kind, and the old account, class,
        /// cost-center and status columns are always written so that RestoreCardForCancel can
        /// restore them.
        /// </summary>
        private long InsertEvent(MySqlConnection con, MySqlTransaction tx, FixedAssetCard card, AssetEventRequest req, AssetEventPreview plan, int userId)
        {
            // Life, residual, rate and method columns are filled only for restatements,
            // enhancements, and idle ends that set a new remaining life; all other kinds store
            // nulls.
            var setDepFlags = plan.EventKind == AssetEventKinds.Restatement
                              || plan.EventKind == AssetEventKinds.CapitalEnhancement
                              || (plan.EventKind == AssetEventKinds.IdleEnd
                                  && req.RemainingLifeMonths.HasValue && req.RemainingLifeMonths.Value > 0);

            string newStatus = null;
            var oldStatus = AssetCardStatus.Normalize(card.Status);
            // Only idle start and idle end record a new status.
            if (plan.EventKind == AssetEventKinds.IdleStart)
                newStatus = AssetCardStatus.Idle;
            else if (plan.EventKind == AssetEventKinds.IdleEnd)
                newStatus = AssetCardStatus.Active;

            decimal? amount = null;
            // The enhancement amount is rounded to three decimals, matching the amount used in the
            // preview, and becomes what cancellation subtracts from cost.
            if (plan.EventKind == AssetEventKinds.CapitalEnhancement)
                amount = Math.Round(req.Amount, 3, MidpointRounding.AwayFromZero);
            else if (plan.EventKind == AssetEventKinds.IdleStart && !req.ContinueDepreciation)
                amount = plan.IdleMovedAmount;

            // Reclassification stores every target, falling back to current values. A cost-center
            // change stores only the cost center, and a non-continuing idle start stores the idle
            // account as the new asset account, which BuildIdleEnd reads back.
            int? newAssetAccount = null, newAccum = null, newExpense = null, newClass = null, newCostCenter = null;
            if (plan.EventKind == AssetEventKinds.AccountingReclass)
            {
                newAssetAccount = req.ToAssetAccountID ?? card.AssetAccountID;
                newAccum = req.ToAccumDepAccountID ?? card.AccumDepAccountID;
                newExpense = req.ToDepExpenseAccountID ?? card.DepExpenseAccountID;
                newClass = req.ToAssetClassID ?? card.AssetClassID;
                newCostCenter = req.ToCostCenterID ?? card.CostCenterID;
            }
            else if (plan.EventKind == AssetEventKinds.CostCenterChange)
            {
                newCostCenter = req.ToCostCenterID;
            }
            else if (plan.EventKind == AssetEventKinds.IdleStart && !req.ContinueDepreciation)
            {
                newAssetAccount = req.IdleAccountID;
            }

            var ps = new MySqlParameter[]
            {
                new MySqlParameter("?AssetID", MySqlDbType.Int32) { Value = card.AssetID },
                new MySqlParameter("?Kind", MySqlDbType.VarChar) { Value = plan.EventKind },
                new MySqlParameter("?EffectiveDate", MySqlDbType.Date) { Value = req.EffectiveDate.Date },
                new MySqlParameter("?Amount", MySqlDbType.Decimal) { Value = (object)amount ?? DBNull.Value },
                new MySqlParameter("?NewUsefulLifeMonths", MySqlDbType.Int32)
                    { Value = setDepFlags ? (object)plan.RemainingMonthsAfter : DBNull.Value },
                new MySqlParameter("?NewResidualValue", MySqlDbType.Decimal)
                    { Value = setDepFlags ? (object)plan.ResidualAfter : DBNull.Value },
                new MySqlParameter("?NewRatePercent", MySqlDbType.Decimal)
                    { Value = setDepFlags && plan.RemainingMonthsAfter > 0 ? (object)DepreciationScheduleCalculator.AnnualRatePercent(plan.RemainingMonthsAfter) : DBNull.Value },
                new MySqlParameter("?NewMethod", MySqlDbType.VarChar)
                    { Value = setDepFlags ? (object)plan.MethodAfter : DBNull.Value },
                new MySqlParameter("?OldAssetClassID", MySqlDbType.Int32) { Value = (object)card.AssetClassID ?? DBNull.Value },
                new MySqlParameter("?NewAssetClassID", MySqlDbType.Int32) { Value = (object)newClass ?? DBNull.Value },
                new MySqlParameter("?OldAssetAccountID", MySqlDbType.Int32) { Value = card.AssetAccountID },
                new MySqlParameter("?NewAssetAccountID", MySqlDbType.Int32) { Value = (object)newAssetAccount ?? DBNull.Value },
                new MySqlParameter("?OldAccumDepAccountID", MySqlDbType.Int32) { Value = card.AccumDepAccountID },
                new MySqlParameter("?NewAccumDepAccountID", MySqlDbType.Int32) { Value = (object)newAccum ?? DBNull.Value },
                new MySqlParameter("?OldDepExpenseAccountID", MySqlDbType.Int32) { Value = card.DepExpenseAccountID },
                new MySqlParameter("?NewDepExpenseAccountID", MySqlDbType.Int32) { Value = (object)newExpense ?? DBNull.Value },
                new MySqlParameter("?OldCostCenterID", MySqlDbType.Int32) { Value = (object)card.CostCenterID ?? DBNull.Value },
                new MySqlParameter("?NewCostCenterID", MySqlDbType.Int32) { Value = (object)newCostCenter ?? DBNull.Value },
                new MySqlParameter("?OldStatus", MySqlDbType.VarChar) { Value = oldStatus },
                new MySqlParameter("?NewStatus", MySqlDbType.VarChar) { Value = (object)newStatus ?? DBNull.Value },
                new MySqlParameter("?Notes", MySqlDbType.VarChar)
                    { Value = (object)FixedAssetService.TrimToLength(BuildEventNotes(req, plan), 500) ?? DBNull.Value },
                new MySqlParameter("?CreatedBy", MySqlDbType.Int32) { Value = userId },
            };

            using (var cmd = new MySqlCommand(
                "INSERT INTO fixed_asset_events "
                + "(AssetID,EventType,EffectiveDate,Amount,useful_life_months,NewResidualValue,NewRatePercent,NewMethod,"
                + " OldAssetClassID,NewAssetClassID,OldAssetAccountID,NewAssetAccountID,OldAccumDepAccountID,NewAccumDepAccountID,"
                + " OldDepExpenseAccountID,NewDepExpenseAccountID,OldCostCenterID,NewCostCenterID,OldStatus,NewStatus,Notes,CreatedBy) "
                + "VALUES (?AssetID,?Kind,?EffectiveDate,?Amount,?NewUsefulLifeMonths,?NewResidualValue,?NewRatePercent,?NewMethod,"
                + " ?OldAssetClassID,?NewAssetClassID,?OldAssetAccountID,?NewAssetAccountID,?OldAccumDepAccountID,?NewAccumDepAccountID,"
                + " ?OldDepExpenseAccountID,?NewDepExpenseAccountID,?OldCostCenterID,?NewCostCenterID,?OldStatus,?NewStatus,?Notes,?CreatedBy);", con, tx))
            {
                cmd.Parameters.AddRange(ps);
                cmd.ExecuteNonQuery();
                // LastInsertedId is the auto-increment ID of this insert; zero or less is treated
                // as a failed save.
                var id = cmd.LastInsertedId;
                if (id <= 0)
                    throw new InvalidOperationException(UiStrings.EventSaveFailed());
                return id;
            }
        }

        /// <summary>
        /// Joins the user's notes with fixed markers for idle-with-depreciation and
        /// enhancement-without-entry; the result is an empty string when none apply.
        /// </summary>
        private static string BuildEventNotes(AssetEventRequest req, AssetEventPreview plan)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(req.Notes))
                parts.Add(req.Notes.Trim());
            if (plan.EventKind == AssetEventKinds.IdleStart && req.ContinueDepreciation)
                parts.Add(UiStrings.EventBuildNoteIdleContinue());
            if (plan.EventKind == AssetEventKinds.CapitalEnhancement && !req.PostAdditionEntry)
                parts.Add(UiStrings.EventBuildNotePostAdditionOff());
            return string.Join(UiStrings.FieldSeparator(), parts);
        }

        /// <summary>
        /// Writes the event's effect on the card row. Restatements and notes produce no SET clauses
        /// and return without updating, so their new life and residual are held only in the event
        /// row.
        /// </summary>
        private void ApplyCardChanges(MySqlConnection con, MySqlTransaction tx, FixedAssetCard card, AssetEventRequest req, AssetEventPreview plan)
        {
            var sets = new List<string>();
            var ps = new List<MySqlParameter>
            {
                new MySqlParameter("?AssetID", MySqlDbType.Int32) { Value = card.AssetID }
            };
            switch (plan.EventKind)
            {
                case AssetEventKinds.CapitalEnhancement:
                    sets.Add("cost=?NewCost"); ps.Add(new MySqlParameter("?NewCost", MySqlDbType.Decimal) { Value = plan.Cost });
                    break;
                case AssetEventKinds.AccountingReclass:
                    sets.Add("AssetAccountID=?AssetAccountID");
                    sets.Add("AccumDepAccountID=?AccumDepAccountID");
                    sets.Add("DepExpenseAccountID=?DepExpenseAccountID");
                    sets.Add("CostCenterID=?CostCenterID");
                    ps.Add(new MySqlParameter("?AssetAccountID", MySqlDbType.Int32) { Value = req.ToAssetAccountID ?? card.AssetAccountID });
                    ps.Add(new MySqlParameter("?AccumDepAccountID", MySqlDbType.Int32) { Value = req.ToAccumDepAccountID ?? card.AccumDepAccountID });
                    ps.Add(new MySqlParameter("?DepExpenseAccountID", MySqlDbType.Int32) { Value = req.ToDepExpenseAccountID ?? card.DepExpenseAccountID });
                    // A cost center of zero or less is written as NULL through PositiveOrNull.
                    ps.Add(new MySqlParameter("?CostCenterID", MySqlDbType.Int32) { Value = PositiveOrNull(req.ToCostCenterID ?? card.CostCenterID) });
                    if (_assets.HasExtendedColumns)
                    {
                        // When the extended columns exist, NodeID takes the class ID chosen in the
                        // request, or the card's current class.
                        sets.Add("NodeID=?NodeID"); ps.Add(new MySqlParameter("?NodeID", MySqlDbType.Int32) { Value = (object)(req.ToAssetClassID ?? card.AssetClassID) ?? DBNull.Value });
                    }
                    break;
                case AssetEventKinds.CostCenterChange:
                    // The new cost center is written as given, with null or non-positive values
                    // stored as NULL.
                    sets.Add("CostCenterID=?CostCenterID"); ps.Add(new MySqlParameter("?CostCenterID", MySqlDbType.Int32) { Value = PositiveOrNull(req.ToCostCenterID) });
                    break;
                case AssetEventKinds.IdleStart:
                    // IsContinue records whether depreciation carries on during idle, 1 when it
                    // continues and 0 when it stops.
                    sets.Add("IsContinue=?IsContinue"); ps.Add(new MySqlParameter("?IsContinue", MySqlDbType.Int32) { Value = req.ContinueDepreciation ? 1 : 0 });
                    if (_assets.HasExtendedColumns)
                    {
                        sets.Add("IdleSubStatus=?IdleSubStatus"); ps.Add(new MySqlParameter("?IdleSubStatus", MySqlDbType.VarChar) { Value = AssetCardStatus.Idle });
                    }
                    break;
                case AssetEventKinds.IdleEnd:
                    sets.Add(UiStrings.IdleEndCardFlagSet());
                    if (_assets.HasExtendedColumns)
                    {
                        sets.Add("IdleSubStatus=?IdleSubStatus"); ps.Add(new MySqlParameter("?IdleSubStatus", MySqlDbType.VarChar) { Value = AssetCardStatus.Active });
                    }
                    break;
            }
            if (sets.Count == 0)
                return;
            using (var cmd = new MySqlCommand(
                "UPDATE fixed_asset_cards SET " + string.Join(",", sets) + " WHERE AssetID=?AssetID;", con, tx))
            {
                cmd.Parameters.AddRange(ps.ToArray());
                // Only a negative result from ExecuteNonQuery is treated as a failure; zero
                // affected rows pass.
                if (cmd.ExecuteNonQuery() < 0)
                    throw new InvalidOperationException(UiStrings.EventCardUpdateFailed());
            }
        }

        // ------------------------------------------------------------------ cancel

        public AssetEventPostResult CancelEvent(long eventId, int userId, string reason)
        {
            // EventID is set at the start, so even failed results report which event was asked
            // for.
            var result = new AssetEventPostResult { EventID = eventId };
            if (eventId <= 0)
            {
                result.Message = UiStrings.EventSelectRequired();
                return result;
            }
            if (string.IsNullOrWhiteSpace(reason))
            {
                result.Message = UiStrings.PaymentCancelReasonRequired();
                return result;
            }
            if (!HasSchema)
            {
                result.Message = UiStrings.EventCancelSchemaMissing();
                return result;
            }
            try
            {
                var reg = new Regs();
                var regDb = reg.xClsDb;
                // The checks below run on the connection before any transaction; each failure sets
                // the message and returns without writing.
                regDb.InConnection(() =>
                {
                    var dt = new DataTable();
                    regDb.GetData(
                        "SELECT AssetID,EventType,EffectiveDate,reg_head_id AS RegHeadID,CancelledOn,Amount,Notes,"
                        + " OldAssetClassID,OldAssetAccountID,OldAccumDepAccountID,OldDepExpenseAccountID,OldCostCenterID,OldStatus "
                        + " FROM fixed_asset_events WHERE EventID=?EventID LIMIT 1;",
                        new[] { new MySqlParameter("?EventID", MySqlDbType.Int64) { Value = eventId } }, dt);
                    if (dt.Rows.Count == 0)
                    {
                        result.Message = UiStrings.EventNotFound();
                        return;
                    }
                    var row = dt.Rows[0];
                    // An event already cancelled is refused, and the message includes its
                    // cancellation date.
                    if (row["CancelledOn"] != DBNull.Value)
                    {
                        result.Message = UiStrings.EventCancelAlreadyCancelled() + Convert.ToDateTime(row["CancelledOn"]).ToString("yyyy-MM-dd") + UiStrings.SentenceEnd();
                        return;
                    }

                    var assetId = Convert.ToInt32(row["AssetID"]);
                    var kind = Convert.ToString(row["EventType"]);
                    var effectiveDate = Convert.ToDateTime(row["EffectiveDate"]).Date;

                    // Kinds that this service cannot undo are refused before any entry or run
                    // checks.
                    var block = GetCancelBlock(kind, row);
                    if (block != null)
                    {
                        result.Message = block;
                        return;
                    }

                    // Only the most recent active event of the card can be cancelled.
                    var latest = GetLastActiveEvent(assetId);
                    // With no kind given, GetLastActiveEvent ignores fair-value measurements, so
                    // only those do not hold back cancelling an older event.
                    if (latest != null && Convert.ToInt64(latest["EventID"]) != eventId)
                    {
                        result.Message = UiStrings.EventCancelNewerEventExists()
                            + AssetEventKinds.Caption(Convert.ToString(latest["EventType"]))
                            + UiStrings.EventSinceDatePrefix()
                            + Convert.ToDateTime(latest["EffectiveDate"]).ToString("yyyy-MM-dd")
                            + UiStrings.EventPostedRunsErrorEnd()
                            + Environment.NewLine + UiStrings.EventCancelNewerEventDetail();
                        return;
                    }

                    var regHeadId = row["RegHeadID"] == DBNull.Value ? 0 : Convert.ToInt32(row["RegHeadID"]);

                    string existingReversal = null;
                    // The reversal date defaults to the event date but is replaced by the original
                    // entry's head date when an entry exists.
                    var entryDate = effectiveDate;
                    // With an entry, the head must exist and be undeleted, and its own date must
                    // fall in an open fiscal year and after the lock date, because the reversal is
                    // posted against that date.
                    if (regHeadId > 0)
                    {
                        var head = new DataTable();
                        regDb.GetData(
                            "SELECT reg_head_id,head_code_ref AS RegCode,head_date,FiscalYearID,IsDeleted "
                            + "FROM registration_main_header WHERE reg_head_id=?RegHeadID LIMIT 1;",
                            new[] { new MySqlParameter("?RegHeadID", MySqlDbType.Int32) { Value = regHeadId } }, head);
                        if (head.Rows.Count == 0)
                        {
                            result.Message = UiStrings.EventRegistrationHeadMissing();
                            return;
                        }
                        result.RegHeadCode = Convert.ToString(head.Rows[0]["RegCode"]);
                        entryDate = Convert.ToDateTime(head.Rows[0]["head_date"]).Date;
                        if (Convert.ToInt32(head.Rows[0]["IsDeleted"]) == 1)
                        {
                            result.Message = UiStrings.EventRegHeadPrefix() + result.RegHeadCode + UiStrings.EventRegHeadAlreadyDeletedSuffix();
                            return;
                        }
                        int reverseFyId;
                        string reverseFyName;
                        if (!new FiscalYear().TryGetOpenFiscalYearIdForDate(entryDate, out reverseFyId, out reverseFyName))
                        {
                            result.Message = UiStrings.EventRegHeadPrefix() + result.RegHeadCode + UiStrings.EventOriginalDatePrefix() + entryDate.ToString("yyyy-MM-dd") + UiStrings.EventDateOutsideOpenFYSuffix() + reverseFyName + Environment.NewLine + UiStrings.EventCancelReversalNoOpenFYNote();
                            return;
                        }
                        var regLockDate = RalveDor.Models.DaqiqPostingLockService.GetLockDate(null);
                        if (regLockDate.HasValue && entryDate <= regLockDate.Value.Date)
                        {
                            result.Message = UiStrings.EventRegHeadPrefix() + result.RegHeadCode + UiStrings.EventOriginalDateLockedPrefix() + entryDate.ToString("yyyy-MM-dd") + UiStrings.EventDateInLockedPeriodSuffix() + regLockDate.Value.ToString("yyyy-MM-dd") + UiStrings.EventLockDateSuffix() + Environment.NewLine + UiStrings.EventCancelReversalLockedNote();
                            return;
                        }
                        // An existing reversal code means the entry was already reversed
                        // elsewhere, so the transaction below posts no second reversal and only
                        // reports the existing code.
                        existingReversal = new ReversalEntryService().FindExistingReversalCode(regHeadId);
                    }

                    // Posted depreciation runs in or after the event month block every kind except
                    // notes; the message lists up to six registration codes.
                    var laterRun = _assets.GetPostedPeriodsAtOrAfter(assetId, effectiveDate.Year, effectiveDate.Month);
                    if (laterRun.Rows.Count > 0 && kind != AssetEventKinds.Note)
                    {
                        var codes = laterRun.Rows.Cast<DataRow>()
                            .Select(r => Convert.ToString(r["RegCode"]))
                            .Distinct().ToList();
                        result.Message = UiStrings.EventCancelPostedRunStart() + Environment.NewLine + UiStrings.EventCancelPostedRunCodes()
                                       + AssetCardNotices.FormatLimitedList(codes, 6) + UiStrings.EventCancelPostedRunSuffix();
                        return;
                    }

                    long reversalId = 0;
                    string reversalCode = string.Empty;
                    regDb.InTransaction((con, tx) =>
                    {
                        // The card is reread inside the transaction; RestoreCardForCancel updates
                        // it and the audit text uses its name and code.
                        var card = LoadCard(con, tx, assetId);
                        if (card == null)
                            throw new InvalidOperationException(UiStrings.AssetCardNotFound());

                        if (regHeadId > 0 && string.IsNullOrWhiteSpace(existingReversal))
                        {
                            // The reversal mirrors the original entry's lines; its head text
                            // combines the kind caption and the trimmed reason.
                            reversalId = new ReversalEntryService().PostReversalMirrored(
                                regHeadId, userId, UiStrings.AssetEventReversalPrefix() + AssetEventKinds.Caption(kind) + UiStrings.EventHeadAssetPrefix() + reason.Trim(),
                                tx, out reversalCode, true, UiStrings.DoubleEntryReversalLine());
                        }

                        // The card is restored before the event is marked cancelled, in the same
                        // transaction.
                        RestoreCardForCancel(con, tx, card, row, kind);

                        // The CancelledOn IS NULL condition with an exact one-row check catches a
                        // concurrent cancellation; it throws, so the transaction's writes do not
                        // stand as a success.
                        using (var upd = new MySqlCommand(
                            "UPDATE fixed_asset_events SET CancelledOn=NOW(),CancelledBy=?UserID,"
                            + " CancellationReason=?Reason,reversal_reg_head_id=?ReversalID WHERE EventID=?EventID AND CancelledOn IS NULL;", con, tx))
                        {
                            upd.Parameters.AddWithValue("?UserID", userId);
                            upd.Parameters.AddWithValue("?Reason", FixedAssetService.TrimToLength(reason, 500));
                            upd.Parameters.AddWithValue("?ReversalID", reversalId > 0 ? (object)reversalId : DBNull.Value);
                            upd.Parameters.AddWithValue("?EventID", eventId);
                            if (upd.ExecuteNonQuery() != 1)
                                throw new InvalidOperationException(UiStrings.EventCancelConcurrency());
                        }
                        // The original head is marked deleted and linked to the reversal. The
                        // IsDeleted=0 condition means an already deleted head is left unchanged.
                        if (regHeadId > 0)
                        {
                            using (var closeHead = new MySqlCommand(
                                "UPDATE registration_main_header SET IsDeleted=1,deleted_by=?UserID,"
                                + " deletion_reason=?Reason,deleted_on=NOW(),reversal_reg_head_id=?ReversalID "
                                + "WHERE reg_head_id=?RegHeadID AND IsDeleted=0;", con, tx))
                            {
                                closeHead.Parameters.AddWithValue("?UserID", userId);
                                closeHead.Parameters.AddWithValue("?Reason", FixedAssetService.TrimToLength(reason, 500));
                                closeHead.Parameters.AddWithValue("?ReversalID", reversalId > 0 ? (object)reversalId : DBNull.Value);
                                closeHead.Parameters.AddWithValue("?RegHeadID", regHeadId);
                                closeHead.Parameters.AddWithValue("?EventID", eventId);
                                closeHead.Parameters.AddWithValue("?NullDate",
                                    UiStrings.LikeWildcard() + UiStrings.EventMarkerText().Replace(UiStrings.LikeSpecialChar(), UiStrings.LikeEscapedChar()) + UiStrings.LikeWildcard());
                                closeHead.ExecuteNonQuery();
                            }
                        }

                        new AuditTrailService(con, tx).Log(
                            AuditActionEventCancelled, RalveDor.Models.AuditEntityNames.AssetEvent,
                            Convert.ToString(eventId),
                            UiStrings.EventAuditCancelledNote() + AssetEventKinds.Caption(kind)
                                + UiStrings.EventAuditAssetPrefix() + card.AssetName + UiStrings.EventCardChangeDateSeparator() + card.AssetCode + UiStrings.EventAuditReasonPrefix() + reason.Trim()
                                + (reversalId > 0 ? UiStrings.EventJournalCommaPart() + reversalCode + UiStrings.EventSinceDatePrefix() + entryDate.ToString("yyyy-MM-dd")
                                                 : !string.IsNullOrWhiteSpace(existingReversal) ? UiStrings.EventAuditExistingReversalPrefix() + existingReversal + UiStrings.EventCardChangeCloseParen()
                                                   : UiStrings.EventJournalLinkedLedgerSuffix()),
                            userId);
                    });

                    // After the transaction, a cancelled enhancement with an entry is checked for
                    // other entries linked to it by marker; a positive count adds a note to the
                    // message.
                    var enhancementNote = string.Empty;
                    if (kind == AssetEventKinds.CapitalEnhancement && regHeadId > 0)
                    {
                        var linked = regDb.ExecuteScalar(UiStrings.EventLinkedEntriesSql(), new[]
                        {
                            new MySqlParameter("?RegHeadID", MySqlDbType.Int32) { Value = regHeadId },
                            new MySqlParameter("?Pattern", MySqlDbType.VarChar)
                            {
                                Value = UiStrings.LikeWildcard() + UiStrings.EventEnhancementLinkMarker().Replace(UiStrings.LikeSpecialChar(), UiStrings.LikeEscapedChar()) + UiStrings.LikeWildcard()
                            }
                        });
                        // A null or DBNull scalar counts as no linked entries.
                        if (linked != null && linked != DBNull.Value && Convert.ToInt32(linked) > 0)
                            enhancementNote = Environment.NewLine + UiStrings.EventCancelEnhancementLinkedNote();
                    }

                    result.Success = true;
                    // The message reports, in priority order, a reversal posted here with its code
                    // and date, then an existing reversal's code, and otherwise nothing about the
                    // entry.
                    result.Message = UiStrings.EventCancelDonePrefix() + AssetEventKinds.Caption(kind) + UiStrings.EventCancelDoneMiddle()
                                   + enhancementNote
                                   + (reversalId > 0
                                       ? Environment.NewLine + UiStrings.EventReversalPostedPrefix() + reversalCode + UiStrings.EventSinceDatePrefix() + entryDate.ToString("yyyy-MM-dd") + UiStrings.EventReversalPostedSuffix()
                                       : !string.IsNullOrWhiteSpace(existingReversal)
                                           ? Environment.NewLine + UiStrings.EventExistingReversalPrefix() + existingReversal + UiStrings.EventExistingReversalSuffix()
                                           : string.Empty);
                });
                return result;
            }
            catch (OperationCanceledException ex) when (RalveDor.Models.DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
                return result;
            }
            catch (InvalidOperationException ex) when (RalveDor.Models.DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                var logRef = RalveDor.Models.DaqiqErrorHandling.LogException(
                    ex,
                    RalveDor.Models.DaqiqErrorCategory.Accounting,
                    UiStrings.EventCancelFailedAction(),
                    null,
                    UiStrings.EventErrorSource(),
                    UiStrings.EventCancelOperation(),
                    null,
                    null,
                    null,
                    RalveDor.Models.DaqiqErrorSeverity.Error);
                result.Message = UiStrings.EventCancelFailedBody() + (string.IsNullOrWhiteSpace(logRef) ? string.Empty : Environment.NewLine + UiStrings.ReferencePrefix() + logRef + UiStrings.EventReferenceSuffix());
                return result;
            }
        }

        /// <summary>
        /// Returns the refusal message for kinds this service does not cancel, and null for the
        /// rest. Restatements are refused with or without an entry, and impairment kinds get one of
        /// three messages chosen by markers in the notes. Disposal, revaluation, sale and any kind
        /// outside SupportedKinds are refused.
        /// </summary>
        private static string GetCancelBlock(string kind, DataRow row)
        {
            var notes = Convert.ToString(row["Notes"]) ?? string.Empty;
            var hasRegistration = row["RegHeadID"] != DBNull.Value;
            var shape = (kind ?? string.Empty).Trim();
            if (shape == AssetEventKinds.Restatement)
                return hasRegistration
                    ? UiStrings.EventCancelRestatementPosted()
                    : UiStrings.EventCancelRestatementPrefix() + Environment.NewLine + UiStrings.EventCancelRestatementHint();
            if (shape == AssetEventKinds.Disposal)
                return UiStrings.EventCancelDisposalBlocked();
            if (shape == AssetEventKinds.Revaluation)
                return UiStrings.EventCancelRevaluationBlocked();
            if (shape == AssetEventKinds.Impairment || shape == AssetEventKinds.ImpairmentReversal)
            {
                // The basis marker is checked first, so notes with both markers get the basis
                // message.
                if (FixedAssetPostingHelpers.ContainsBasisMarker(notes))
                    return UiStrings.EventCancelProvisionBasis();
                if (FixedAssetPostingHelpers.ContainsProvisionMarker(notes) || notes.IndexOf(UiStrings.EventProvisionReasonArabicMarker(), StringComparison.Ordinal) >= 0)
                    return UiStrings.EventCancelProvisionFromAccounts();
                return UiStrings.EventCancelProvisionOther();
            }
            if (shape == AssetEventKinds.Sale)
                return UiStrings.EventCancelSaleBlocked();
            if (!System.Linq.Enumerable.Contains(AssetEventKinds.SupportedKinds, (kind ?? string.Empty).Trim()))
                return UiStrings.EventTypePrefix() + AssetEventKinds.Caption(kind) + UiStrings.EventCancelUnknownTypeSuffix();
            return null;
        }

        /// <summary>
        /// Undoes the card columns changed by an event, using the old values stored in the event
        /// row. Kinds not handled here leave the card untouched.
        /// </summary>
        private void RestoreCardForCancel(MySqlConnection con, MySqlTransaction tx, FixedAssetCard card, DataRow row, string kind)
        {
            var sets = new List<string>();
            var ps = new List<MySqlParameter>
            {
                new MySqlParameter("?AssetID", MySqlDbType.Int32) { Value = card.AssetID }
            };
            var hasExtended = _assets.HasExtendedColumns;
            if (kind == AssetEventKinds.CapitalEnhancement)
            {
                var amount = row["Amount"] == DBNull.Value ? decimal.Zero : Convert.ToDecimal(row["Amount"]);
                // Cost is reduced by the stored amount and floored at zero. For example, cost
                // 12,000 after a 2,000 enhancement goes back to 10,000.
                sets.Add("cost=?NewCost"); ps.Add(new MySqlParameter("?NewCost", MySqlDbType.Decimal) { Value = Math.Max(decimal.Zero, card.Cost - amount) });
            }
            else if (kind == AssetEventKinds.AccountingReclass)
            {
                sets.Add("AssetAccountID=?AssetAccountID");
                sets.Add("AccumDepAccountID=?AccumDepAccountID");
                sets.Add("DepExpenseAccountID=?DepExpenseAccountID");
                sets.Add("CostCenterID=?CostCenterID");
                // InsertEvent always writes the old account IDs, so these columns are read as
                // integers without a null check, while the nullable cost center and class are
                // checked.
                ps.Add(new MySqlParameter("?AssetAccountID", MySqlDbType.Int32) { Value = Convert.ToInt32(row["OldAssetAccountID"]) });
                ps.Add(new MySqlParameter("?AccumDepAccountID", MySqlDbType.Int32) { Value = Convert.ToInt32(row["OldAccumDepAccountID"]) });
                ps.Add(new MySqlParameter("?DepExpenseAccountID", MySqlDbType.Int32) { Value = Convert.ToInt32(row["OldDepExpenseAccountID"]) });
                ps.Add(new MySqlParameter("?CostCenterID", MySqlDbType.Int32) { Value = row["OldCostCenterID"] == DBNull.Value ? DBNull.Value : (object)Convert.ToInt32(row["OldCostCenterID"]) });
                if (hasExtended)
                {
                    sets.Add("NodeID=?NodeID"); ps.Add(new MySqlParameter("?NodeID", MySqlDbType.Int32) { Value = row["OldAssetClassID"] == DBNull.Value ? DBNull.Value : (object)Convert.ToInt32(row["OldAssetClassID"]) });
                }

                bool wasCapitalized;
                int lifeMonths;
                DateTime? acquiredOn;
                decimal acquisitionCost;
                decimal? capitalizedAmount;
                // When the event notes hold an acquisition note that parses, the acquisition cost
                // (only if positive), life months and acquisition date are restored too, plus the
                // capitalization flag and amount when extended columns exist.
                if (AssetCapitalizationService.ParseAcquisitionNote(Convert.ToString(row["Notes"]), out wasCapitalized, out lifeMonths, out acquiredOn, out acquisitionCost, out capitalizedAmount))
                {
                    if (acquisitionCost > decimal.Zero)
                    {
                        sets.Add(UiStrings.RestoreAcquisitionCostSet());
                        ps.Add(new MySqlParameter(UiStrings.RestoreAcquisitionCostParam(), MySqlDbType.Decimal) { Value = acquisitionCost });
                    }
                    sets.Add(UiStrings.RestoreLifeMonthsSet());
                    sets.Add(UiStrings.RestoreAcquiredOnSet());
                    ps.Add(new MySqlParameter(UiStrings.RestoreLifeMonthsParam(), MySqlDbType.Int32) { Value = lifeMonths });
                    ps.Add(new MySqlParameter(UiStrings.RestoreAcquiredOnParam(), MySqlDbType.Date) { Value = acquiredOn.HasValue ? (object)acquiredOn.Value.Date : DBNull.Value });
                    if (hasExtended)
                    {
                        sets.Add(UiStrings.RestoreCapitalizedFlagSet());
                        sets.Add(UiStrings.RestoreCapitalizedAmountSet());
                        ps.Add(new MySqlParameter(UiStrings.RestoreCapitalizedFlagParam(), MySqlDbType.Int32) { Value = wasCapitalized ? 1 : 0 });
                        ps.Add(new MySqlParameter(UiStrings.RestoreCapitalizedAmountParam(), MySqlDbType.Decimal) { Value = capitalizedAmount.HasValue ? (object)capitalizedAmount.Value : DBNull.Value });
                    }
                }
            }
            else if (kind == AssetEventKinds.CostCenterChange)
            {
                sets.Add("CostCenterID=?CostCenterID"); ps.Add(new MySqlParameter("?CostCenterID", MySqlDbType.Int32) { Value = row["OldCostCenterID"] == DBNull.Value ? DBNull.Value : (object)Convert.ToInt32(row["OldCostCenterID"]) });
            }
            else if (kind == AssetEventKinds.IdleStart || kind == AssetEventKinds.IdleEnd)
            {
                // Restore the status the card had before the event.
                var previousStatus = AssetCardStatus.Normalize(Convert.ToString(row["OldStatus"]));
                // IsContinue becomes 1 only when the status before the event was Active, and 0 for
                // any other status.
                sets.Add("IsContinue=?IsContinue"); ps.Add(new MySqlParameter("?IsContinue", MySqlDbType.Int32) { Value = string.Equals(previousStatus, AssetCardStatus.Active, StringComparison.Ordinal) ? 1 : 0 });
                if (hasExtended)
                {
                    sets.Add("IdleSubStatus=?IdleSubStatus"); ps.Add(new MySqlParameter("?IdleSubStatus", MySqlDbType.VarChar) { Value = previousStatus });
                }
            }
            if (sets.Count == 0)
                return;
            using (var cmd = new MySqlCommand(
                "UPDATE fixed_asset_cards SET " + string.Join(",", sets) + " WHERE AssetID=?AssetID;", con, tx))
            {
                cmd.Parameters.AddRange(ps.ToArray());
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Turns a missing or non-positive ID into DBNull, so such values are stored as NULL
        /// instead of zero.
        /// </summary>
        private static object PositiveOrNull(int? value)
        {
            if (!value.HasValue || value.Value <= 0)
                return DBNull.Value;
            return value.Value;
        }

        /// <summary>
        /// Appends a preview entry line, skipping lines with no account ID and lines whose debit
        /// and credit are both below half of the third decimal. This lets builders pass optional
        /// accounts and zero amounts without checks of their own.
        /// </summary>
        private static void AddLine(AssetEventPreview p, Dictionary<int, string> names, int accountId, decimal debit, decimal credit, string note)
        {
            if (accountId <= 0)
                return;
            if (Math.Abs(debit) < 0.0005m && Math.Abs(credit) < 0.0005m)
                return;
            string label;
            p.EntryLines.Add(new AssetEventEntryLine
            {
                AccountID = accountId,
                Account = names.TryGetValue(accountId, out label) ? label : UiStrings.EventAccountNumberPrefix() + accountId.ToString(),
                Debit = debit,
                Credit = credit,
                Note = note
            });
        }

        /// <summary>
        /// Loads code and name labels for the given accounts in one query. Non-positive IDs and
        /// duplicates are removed first, and no query runs when nothing is left. Accounts not found
        /// are simply absent from the result.
        /// </summary>
        private Dictionary<int, string> AccountLookup(IEnumerable<int> accountIds)
        {
            var dict = new Dictionary<int, string>();
            var distinctIds = accountIds.Where(id => id > 0).Distinct().ToList();
            if (distinctIds.Count == 0) return dict;
            var dt = new DataTable();
            // The IN list is built from the filtered integer IDs, so only numbers enter the SQL
            // text.
            Db.GetData(
                "SELECT AccountID, Code, Name FROM accounts WHERE AccountID IN (" + string.Join(",", distinctIds) + ");",
                null, dt);
            foreach (DataRow row in dt.Rows)
                dict[Convert.ToInt32(row["AccountID"])] = Convert.ToString(row["Code"]) + UiStrings.PayTypeSeparator() + Convert.ToString(row["Name"]);
            return dict;
        }

        /// <summary>
        /// Returns the asset item name mapped to the account through its taxonomy mapping, trimmed,
        /// or an empty string when the ID is not positive or no mapping exists.
        /// RequireAccumulatedProvisionTransfer uses it to find the target impairment family.
        /// </summary>
        private string FindReclassAssetAccountCode(int accountId)
        {
            if (accountId <= 0) return string.Empty;
            var code = Db.ExecuteScalar(
                "SELECT tcm.asset_item_name FROM accounts a INNER JOIN taxonomy_code_mappings tcm ON tcm.UasAccountID = a.taxonomy_account_id WHERE a.AccountID=?AccountID;",
                new[] { new MySqlParameter("?AccountID", MySqlDbType.Int32) { Value = accountId } });
            return code == null || code == DBNull.Value ? string.Empty : (Convert.ToString(code) ?? string.Empty).Trim();
        }

        /// <summary>
        /// Gives the display name of a cost center for the change summary, falling back to the
        /// no-selection text for missing IDs and to an account-number text when no undeleted row is
        /// found.
        /// </summary>
        private string CostCenterLabel(int? costCenterId)
        {
            if (!costCenterId.HasValue || costCenterId.Value <= 0)
                return UiStrings.EventNoSelectionHint();
            var fetched = Db.ExecuteScalar(
                "SELECT Name FROM cost_center WHERE AccountID=?AccountID AND IsDeleted=0 LIMIT 1;",
                new[] { new MySqlParameter("?AccountID", MySqlDbType.Int32) { Value = costCenterId.Value } });
            if (fetched != null && fetched != DBNull.Value)
                return Convert.ToString(fetched);
            return UiStrings.EventAccountNumberPrefix() + costCenterId.Value.ToString();
        }
    }
}
