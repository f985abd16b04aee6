/*
 * Static helpers for posting and checking fixed-asset impairment and provision entries. Writes go
 * through the caller's open MySqlConnection and MySqlTransaction: InsertAssetEvent,
 * UpdateAssetEvent, DeleteEventsByIds and LoadFixedAssetCard, with PostImpairmentEvents built on
 * InsertAssetEvent. Reads go through DatabaseAccess, using SQL and message text taken from
 * Localization2.UiStrings, and nearly every amount is passed through RoundMoney. The Validate,
 * Check and Build*Message methods return null when nothing blocks the action and a ready-made
 * message otherwise, so callers run them before writing. CalculateImpairmentAdjustment combines
 * GetRowMonthStart, BuildCardWithoutBasisEvents, GetImpairmentsBeforeEvents and
 * CountPostedRunsBetween to take back depreciation already posted above an impaired rate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace App
{
    /// <summary>
    /// Holds no state beyond constants, so every method can be called in any order; the write
    /// methods take part only in whatever transaction the caller passes in.
    /// </summary>
    internal static class FixedAssetPostingHelpers
    {
        internal const int AdjustmentRegHeadType = 6;
        internal const string BasisMarker = "[IMPAIRMENT_BASIS]";
        internal const string ProvisionCarryMarker = "[PROVISION_CARRY]";

        /// <summary>
        /// Returns true when the marker text from CCq() occurs anywhere in the notes, compared
        /// ordinally and so case-sensitive. Null notes count as empty and give false.
        /// </summary>
        internal static bool ContainsBasisMarker(string notes)
        {
            return (notes ?? string.Empty).IndexOf(Localization2.UiStrings.CCq(), System.StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Inserts up to two asset events for one impairment and returns their ids in insertion
        /// order. An event for the accumulated-depreciation account is written when accumAccountId
        /// &gt; 0, and an event for the provision account when provisionAccountId &gt; 0. If only
        /// the provision account is given, its id sits at index 0, so callers must not rely on
        /// positions. Both events run through the caller's transaction, which means a later failure
        /// can roll back the whole pair.
        /// </summary>
        internal static long[] PostImpairmentEvents(MySqlConnection connection, MySqlTransaction transaction, int assetId, DateTime date, int assetAccountId, string status, decimal amount, int accumAccountId, int provisionAccountId, string reference, int userId)
        {
            List<long> eventIds = new List<long>();
            // A zero or negative amount posts nothing and gives an empty array, not null.
            if (amount <= decimal.Zero)
            {
                return eventIds.ToArray();
            }

            // The asset account goes into FromAssetAccountID and the target account into
            // ToAccumDepAccountID. Notes wrap the reference in marker text and are cut to 500
            // characters by TrimToLength.
            if (accumAccountId > 0)
            {
                eventIds.Add(InsertAssetEvent(connection, transaction, new AssetEventRecord
                {
                    AssetID = assetId,
                    Kind = Localization2.UiStrings.Cbr(),
                    EffectiveDate = date.Date,
                    Amount = amount,
                    FromAssetAccountID = assetAccountId,
                    ToAccumDepAccountID = accumAccountId,
                    FromStatus = status,
                    Notes = FixedAssetService.TrimToLength(Localization2.UiStrings.CfL() + reference + Localization2.UiStrings.Cfl(), 500),
                    UserID = userId
                }));
            }
            // Event kind CbU() is the same kind that CalculateImpairmentAdjustment looks for to
            // decide whether any impairment-adjusted depreciation applies.
            if (provisionAccountId > 0)
            {
                eventIds.Add(InsertAssetEvent(connection, transaction, new AssetEventRecord
                {
                    AssetID = assetId,
                    Kind = Localization2.UiStrings.CbU(),
                    EffectiveDate = date.Date,
                    Amount = amount,
                    FromAssetAccountID = assetAccountId,
                    ToAccumDepAccountID = provisionAccountId,
                    FromStatus = status,
                    Notes = FixedAssetService.TrimToLength(Localization2.UiStrings.CfM() + reference + Localization2.UiStrings.Cfm(), 500),
                    UserID = userId
                }));
            }

            return eventIds.ToArray();
        }

        /// <summary>
        /// Reads the latest matching accumulated-depreciation row for an asset and returns its
        /// rounded amount, with the run id in runId. runId stays 0 and the result is zero when the
        /// asset id is not positive or no row matches.
        /// </summary>
        internal static decimal GetLastPostedAccumDep(DatabaseAccess db, int assetId, out int runId)
        {
            runId = 0;
            if (assetId <= 0)
            {
                return decimal.Zero;
            }

            DataTable table = new DataTable();
            // The second parameter is built from the same CCq() marker text that
            // ContainsBasisMarker searches for, after a Replace and wrapped between two copies of
            // lh(). Only the first returned row is used, so the query's ordering decides which row
            // counts as the last one.
            db.GetData(Localization2.UiStrings.CfN(), new MySqlParameter[]
            {
                new MySqlParameter(Localization2.UiStrings.Cfn(), MySqlDbType.Int32) { Value = assetId },
                new MySqlParameter(Localization2.UiStrings.CCQ(), MySqlDbType.VarChar) { Value = Localization2.UiStrings.lh() + Localization2.UiStrings.CCq().Replace(Localization2.UiStrings.pF(), Localization2.UiStrings.CaD()) + Localization2.UiStrings.lh() }
            }, table);

            if (table.Rows.Count == 0)
            {
                return decimal.Zero;
            }

            runId = Convert.ToInt32(table.Rows[0][Localization2.UiStrings.CfO()]);
            return RoundMoney(Convert.ToDecimal(table.Rows[0][Localization2.UiStrings.Yh()]));
        }

        /// <summary>
        /// Rounds to three decimal places, with midpoints going away from zero: 1.2345 becomes
        /// 1.235 and -1.2345 becomes -1.235. The zero thresholds of 0.0005 elsewhere in this class
        /// match this, since anything smaller in absolute value rounds to 0.000.
        /// </summary>
        internal static decimal RoundMoney(decimal value)
        {
            return System.Math.Round(value, 3, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Maps each account id to a display caption made of two columns joined by
        /// PayTypeSeparator(). Ids that are zero or negative are dropped and duplicates are removed
        /// before querying. A null or empty input gives an empty dictionary without touching the
        /// database.
        /// </summary>
        internal static Dictionary<int, string> GetAssetCaptions(DatabaseAccess db, IEnumerable<int> accountIds)
        {
            Dictionary<int, string> captions = new Dictionary<int, string>();
            List<int> ids = (accountIds ?? Enumerable.Empty<int>()).Where(id => id > 0).Distinct().ToList();
            if (ids.Count == 0)
            {
                return captions;
            }

            DataTable table = new DataTable();
            // The ids are written into the SQL text as invariant-culture integers joined by ld(),
            // not passed as parameters. This relies on ids being plain ints after the filter
            // above.
            db.GetData(Localization2.UiStrings.CEu() + string.Join(Localization2.UiStrings.ld(), ids.Select(id => id.ToString(CultureInfo.InvariantCulture))) + Localization2.UiStrings.mc(), null, table);
            foreach (DataRow row in table.Rows)
            {
                captions[Convert.ToInt32(row[Localization2.UiStrings.ey()])] = Convert.ToString(row[Localization2.UiStrings.z()]) + Localization2.UiStrings.PayTypeSeparator() + Convert.ToString(row[Localization2.UiStrings.aa()]);
            }

            return captions;
        }

        /// <summary>
        /// Appends one rounded debit/credit line for a journal preview. Nothing is added when the
        /// list is null, the account id is not positive, or both sides are below 0.0005 in absolute
        /// value.
        /// </summary>
        internal static void AddImpairmentLine(List<AssetImpairmentEntryLine> lines, Dictionary<int, string> accountCaptions, int accountId, decimal debit, decimal credit, string note)
        {
            if (lines == null || accountId <= 0)
            {
                return;
            }

            if (System.Math.Abs(debit) < 0.0005m && System.Math.Abs(credit) < 0.0005m)
            {
                return;
            }

            string caption;
            lines.Add(new AssetImpairmentEntryLine
            {
                AccountID = accountId,
                Account = accountCaptions != null && accountCaptions.TryGetValue(accountId, out caption) ? caption : Localization2.UiStrings.BCh() + accountId.ToString(CultureInfo.InvariantCulture),
                Debit = RoundMoney(debit),
                Credit = RoundMoney(credit),
                Note = note ?? string.Empty
            });
        }

        /// <summary>
        /// Nets every line of the same account into the first line seen for it, keeps the order in
        /// which accounts first appear, and drops accounts whose net is zero. For example, account
        /// 10 debit 100.000 followed by account 10 credit 30.000 leaves a single account 10 line
        /// with debit 70.000. The first line object is changed in place, so callers holding
        /// references to it see the merged values.
        /// </summary>
        internal static void MergeEntryLinesByAccount(List<AssetImpairmentEntryLine> lines)
        {
            // Zero or one line has nothing to merge, so the list is left untouched, including a
            // single line that is itself zero.
            if (lines == null || lines.Count < 2)
            {
                return;
            }

            List<int> order = new List<int>();
            Dictionary<int, AssetImpairmentEntryLine> byAccount = new Dictionary<int, AssetImpairmentEntryLine>();
            foreach (AssetImpairmentEntryLine line in lines)
            {
                AssetImpairmentEntryLine existing;
                if (!byAccount.TryGetValue(line.AccountID, out existing))
                {
                    byAccount[line.AccountID] = line;
                    order.Add(line.AccountID);
                    continue;
                }

                // The running net is debit minus credit, and its sign decides which side keeps the
                // amount. A net of -25 therefore becomes credit 25 and debit 0.
                decimal net = existing.Debit - existing.Credit + (line.Debit - line.Credit);
                existing.Debit = net > decimal.Zero ? RoundMoney(net) : decimal.Zero;
                existing.Credit = net < decimal.Zero ? RoundMoney(-net) : decimal.Zero;
                // A note is appended with MeasureJoinSeparator() only when it is not already a
                // substring of the merged note. Lines from AddImpairmentLine always carry a
                // non-null Note, which this Contains call needs.
                if (!string.IsNullOrWhiteSpace(line.Note) && existing.Note.Contains(line.Note) == false)
                {
                    existing.Note = existing.Note + Localization2.UiStrings.MeasureJoinSeparator() + line.Note;
                }
            }

            // The list is rebuilt from the dictionary in first-seen account order, so a merged
            // result of exactly zero disappears instead of showing as an empty line.
            lines.Clear();
            foreach (int accountId in order)
            {
                AssetImpairmentEntryLine merged = byAccount[accountId];
                if (System.Math.Abs(merged.Debit) < 0.0005m && System.Math.Abs(merged.Credit) < 0.0005m)
                {
                    continue;
                }

                lines.Add(merged);
            }
        }

        /// <summary>
        /// Returns at most the first three characters of the category's trimmed code, for example "
        /// ABCD " becomes "ABC". A missing category, a null value or a DBNull value gives an empty
        /// string.
        /// </summary>
        internal static string GetCategoryCodePrefix(DatabaseAccess db, int categoryId)
        {
            if (categoryId <= 0)
            {
                return string.Empty;
            }

            object value = db.ExecuteScalar(Localization2.UiStrings.CfP(), new MySqlParameter[]
            {
                new MySqlParameter(Localization2.UiStrings.adn(), MySqlDbType.Int32) { Value = categoryId }
            });
            string code = value == null || value == DBNull.Value ? string.Empty : (Convert.ToString(value) ?? string.Empty).Trim();
            return code.Length <= 3 ? code : code.Substring(0, 3);
        }

        /// <summary>
        /// Returns the asset's impairment balance from a scalar query, clamped so a negative total
        /// reads as zero and then rounded. Zero is returned without querying when the feature flag
        /// is off or the id is not positive.
        /// </summary>
        internal static decimal GetAssetImpairmentBalance(DatabaseAccess db, bool enabled, int assetId)
        {
            if (!enabled || assetId <= 0)
            {
                return decimal.Zero;
            }

            object value = db.ExecuteScalar(Localization2.UiStrings.Cfp(), new MySqlParameter[]
            {
                new MySqlParameter(Localization2.UiStrings.adn(), MySqlDbType.Int32) { Value = assetId }
            });
            decimal balance = value == null || value == DBNull.Value ? decimal.Zero : Convert.ToDecimal(value);
            return RoundMoney(System.Math.Max(decimal.Zero, balance));
        }

        /// <summary>
        /// Loads the impairment balance of every asset in one query, keyed by asset id. Zero and
        /// DBNull amounts are left out, so a missing key means zero. If two rows share an asset id,
        /// the later row wins.
        /// </summary>
        internal static Dictionary<int, decimal> GetImpairmentBalancesByAsset(DatabaseAccess db, bool enabled)
        {
            Dictionary<int, decimal> balances = new Dictionary<int, decimal>();
            if (!enabled)
            {
                return balances;
            }

            DataTable table = new DataTable();
            db.GetData(Localization2.UiStrings.CfQ(), null, table);
            foreach (DataRow row in table.Rows)
            {
                decimal amount = row[Localization2.UiStrings.ad()] == DBNull.Value ? decimal.Zero : Convert.ToDecimal(row[Localization2.UiStrings.ad()]);
                if (amount == decimal.Zero)
                {
                    continue;
                }

                balances[Convert.ToInt32(row[Localization2.UiStrings.byA()])] = RoundMoney(amount);
            }

            return balances;
        }

        /// <summary>
        /// Same pattern as GetImpairmentBalancesByAsset, but for opening accumulated depreciation,
        /// read from a different query and asset-id column. It also skips rows whose asset id is
        /// not positive.
        /// </summary>
        internal static Dictionary<int, decimal> GetOpeningAccumDepByAsset(DatabaseAccess db, bool enabled)
        {
            Dictionary<int, decimal> balances = new Dictionary<int, decimal>();
            if (!enabled)
            {
                return balances;
            }

            DataTable table = new DataTable();
            db.GetData(Localization2.UiStrings.Cfq(), null, table);
            foreach (DataRow row in table.Rows)
            {
                int assetId = Convert.ToInt32(row[Localization2.UiStrings.CfO()]);
                decimal amount = row[Localization2.UiStrings.ad()] == DBNull.Value ? decimal.Zero : Convert.ToDecimal(row[Localization2.UiStrings.ad()]);
                if (assetId <= 0 || amount == decimal.Zero)
                {
                    continue;
                }

                balances[assetId] = RoundMoney(amount);
            }

            return balances;
        }

        /// <summary>
        /// For each (asset, event) pair, sums the impairment amounts of that asset's events whose
        /// id is strictly lower than the given event id, then clamps the sum at zero and rounds it.
        /// Example: asset 5 has events (3, 100), (7, -40) and (9, 20). Pair (5, 9) gives 100 - 40 =
        /// 60, and pair (5, 3) gives 0. The result is keyed by event id only.
        /// </summary>
        internal static Dictionary<long, decimal> GetImpairmentsBeforeEvents(DatabaseAccess db, IEnumerable<(int AssetID, long EventID)> rows)
        {
            Dictionary<long, decimal> result = new Dictionary<long, decimal>();
            // Pairs with a non-positive asset or event id are dropped and duplicate pairs are
            // removed, so one query covers all the distinct assets involved.
            List<(int AssetID, long EventID)> keys = (rows ?? Enumerable.Empty<(int AssetID, long EventID)>())
                .Where(x => x.AssetID > 0 && x.EventID > 0)
                .Distinct()
                .ToList();
            if (db == null || keys.Count == 0)
            {
                return result;
            }

            DataTable table = new DataTable();
            db.GetData(
                Localization2.UiStrings.CfR()
                + string.Join(
                    Localization2.UiStrings.ld(),
                    keys.Select(x => x.AssetID).Distinct().Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)))
                + Localization2.UiStrings.mc(),
                null,
                table);

            // Rows are grouped by asset so that each key below only scans its own asset's events.
            // Event order comes from comparing ids, so this relies on ids growing over time.
            Dictionary<int, List<(long EventID, decimal Amount)>> byAsset = table.Rows.Cast<DataRow>()
                .GroupBy(r => Convert.ToInt32(r[Localization2.UiStrings.byA()]))
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(r => (
                        Convert.ToInt64(r[Localization2.UiStrings.byL()]),
                        Convert.ToDecimal(r[Localization2.UiStrings.Lvl()])))
                        .ToList());

            foreach ((int assetId, long eventId) in keys)
            {
                decimal total = 0m;
                // An asset with no rows keeps a total of 0 but still gets an entry in the result.
                if (byAsset.TryGetValue(assetId, out var events))
                {
                    total = events.Where(e => e.EventID < eventId).Sum(e => e.Amount);
                }

                result[eventId] = RoundMoney(System.Math.Max(decimal.Zero, total));
            }

            return result;
        }

        /// <summary>
        /// Single-pair wrapper around GetImpairmentsBeforeEvents. It returns zero when the pair was
        /// filtered out, for example when either id is not positive.
        /// </summary>
        internal static decimal GetImpairmentForEvent(DatabaseAccess db, int assetId, long eventId)
        {
            Dictionary<long, decimal> amounts = GetImpairmentsBeforeEvents(db, new (int AssetID, long EventID)[]
            {
                (assetId, eventId)
            });
            return amounts.TryGetValue(eventId, out decimal amount) ? amount : decimal.Zero;
        }

        /// <summary>
        /// True only when the count-style scalar is a positive number. A non-positive asset id
        /// short-circuits to false without a query.
        /// </summary>
        internal static bool HasPostedJournal(DatabaseAccess db, int assetId)
        {
            if (assetId <= 0)
            {
                return false;
            }

            object value = db.ExecuteScalar(Localization2.UiStrings.Cfr(), new MySqlParameter[]
            {
                new MySqlParameter(Localization2.UiStrings.Cfn(), MySqlDbType.Int32) { Value = assetId }
            });
            return value != null && value != DBNull.Value && Convert.ToInt32(value) > 0;
        }

        /// <summary>
        /// Same check as ContainsBasisMarker, but for the CfS() marker text.
        /// CalculateImpairmentAdjustment passes that same text to its query.
        /// </summary>
        internal static bool ContainsProvisionMarker(string notes)
        {
            return (notes ?? string.Empty).IndexOf(Localization2.UiStrings.CfS(), StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Lists the asset's posted periods that conflict with an action on the given date, or
        /// returns null when there are none. Up to 6 items are passed to FormatLimitedList, and
        /// actionName is placed inside the message.
        /// </summary>
        internal static string BuildPostedPeriodsMessage(DatabaseAccess db, int assetId, DateTime date, string actionName)
        {
            DataTable table = new DataTable();
            db.GetData(Localization2.UiStrings.Cfs(), new MySqlParameter[]
            {
                new MySqlParameter(Localization2.UiStrings.adn(), MySqlDbType.Int32) { Value = assetId },
                new MySqlParameter(Localization2.UiStrings.CfT(), MySqlDbType.Date) { Value = DepreciationScheduleCalculator.MonthStart(date).AddMonths(1) }
            }, table);

            if (table.Rows.Count == 0)
            {
                return null;
            }

            List<string> items = table.Rows.Cast<DataRow>().Select(r => AssetEventKinds.Caption(Convert.ToString(r[Localization2.UiStrings.byl()])) + Localization2.UiStrings.FieldSeparator() + DepreciationScheduleCalculator.MonthText(Convert.ToDateTime(r[Localization2.UiStrings.bym()]))).ToList();
            return Localization2.UiStrings.Cft() + AssetCardNotices.FormatLimitedList(items, 6) + Localization2.UiStrings.CfU() + actionName + Localization2.UiStrings.Cfu() + Environment.NewLine + Localization2.UiStrings.CfV();
        }

        /// <summary>
        /// Lists events that clash with event eventId on the same asset, with otherId passed as a
        /// third parameter. It returns null when the query finds nothing, and dates are formatted
        /// with the hy() pattern.
        /// </summary>
        internal static string BuildRevisionConflictMessage(DatabaseAccess db, int assetId, long eventId, int otherId)
        {
            DataTable table = new DataTable();
            db.GetData(Localization2.UiStrings.Cfv(), new MySqlParameter[]
            {
                new MySqlParameter(Localization2.UiStrings.adn(), MySqlDbType.Int32) { Value = assetId },
                new MySqlParameter(Localization2.UiStrings.CfW(), MySqlDbType.Int64) { Value = eventId },
                new MySqlParameter(Localization2.UiStrings.Cfn(), MySqlDbType.Int32) { Value = otherId }
            }, table);

            if (table.Rows.Count == 0)
            {
                return null;
            }

            List<string> items = table.Rows.Cast<DataRow>().Select(r => AssetEventKinds.Caption(Convert.ToString(r[Localization2.UiStrings.byl()])) + Localization2.UiStrings.FieldSeparator() + Convert.ToDateTime(r[Localization2.UiStrings.bym()]).ToString(Localization2.UiStrings.hy())).ToList();
            return Localization2.UiStrings.Cfw() + AssetCardNotices.FormatLimitedList(items, 6) + Localization2.UiStrings.CfX() + Environment.NewLine + Localization2.UiStrings.Cfx();
        }

        /// <summary>
        /// Number of posted depreciation runs for the asset. It is 0 when the feature flag is off,
        /// the id is not positive, or the scalar is null or DBNull.
        /// </summary>
        internal static int GetPostedRunCount(DatabaseAccess db, bool enabled, int assetId)
        {
            if (!enabled || assetId <= 0)
            {
                return 0;
            }

            object value = db.ExecuteScalar(Localization2.UiStrings.CfY(), new MySqlParameter[]
            {
                new MySqlParameter(Localization2.UiStrings.adn(), MySqlDbType.Int32) { Value = assetId }
            });
            return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
        }

        /// <summary>
        /// Returns the first row for the asset, or null when the query yields none. The row stays
        /// attached to its local DataTable.
        /// </summary>
        internal static DataRow GetAssetRow(DatabaseAccess db, int assetId)
        {
            DataTable table = new DataTable();
            db.GetData(Localization2.UiStrings.Cfy(), new MySqlParameter[]
            {
                new MySqlParameter(Localization2.UiStrings.adn(), MySqlDbType.Int32) { Value = assetId }
            }, table);

            return table.Rows.Count == 0 ? null : table.Rows[0];
        }

        /// <summary>
        /// Returns cost minus accumulated depreciation, reduced by the depreciation already posted
        /// above an impaired rate. The history rows come back in query order, and each row starts a
        /// period that ends at the next row's month or at asOf's month. For each period with posted
        /// runs, the monthly amount of a card without basis events is compared with depreciable /
        /// remainingMonths. Every monthly excess times the number of runs is added up, and note
        /// reports the total when it is positive.
        /// </summary>
        internal static decimal CalculateImpairmentAdjustment(DatabaseAccess db, FixedAssetService service, FixedAssetCard card, DateTime asOf, decimal accumulated, out string note)
        {
            note = string.Empty;

            DataTable table = new DataTable();
            db.GetData(
                Localization2.UiStrings.CfZ(),
                new MySqlParameter[]
                {
                    new MySqlParameter(Localization2.UiStrings.adn(), MySqlDbType.Int32) { Value = card.AssetID },
                    new MySqlParameter(Localization2.UiStrings.Cfz(), MySqlDbType.VarChar) { Value = Localization2.UiStrings.lh() + Localization2.UiStrings.CfS().Replace(Localization2.UiStrings.pF(), Localization2.UiStrings.CaD()) + Localization2.UiStrings.lh() },
                    new MySqlParameter(Localization2.UiStrings.CCQ(), MySqlDbType.VarChar) { Value = Localization2.UiStrings.lh() + Localization2.UiStrings.CCq().Replace(Localization2.UiStrings.pF(), Localization2.UiStrings.CaD()) + Localization2.UiStrings.lh() }
                },
                table);

            List<DataRow> rows = table.Rows.Cast<DataRow>().ToList();
            // Without any row of the provision kind CbU(), no impaired rate ever applied, so the
            // plain carrying amount is returned and note stays empty.
            if (!rows.Any(r => System.Convert.ToString(r[Localization2.UiStrings.byl()]) == Localization2.UiStrings.CbU()))
            {
                return RoundMoney(card.Cost - accumulated);
            }

            // Rows that carry an id in the LvM() column mark revisions that are left out of the
            // comparison card, so baseMonthly reflects the schedule without those adjustments.
            HashSet<long> basisEventIds = new HashSet<long>(
                rows.Where(r => r[Localization2.UiStrings.LvM()] != DBNull.Value)
                  .Select(r => Convert.ToInt64(r[Localization2.UiStrings.LvM()])));
            FixedAssetCard baseCard = BuildCardWithoutBasisEvents(db, card, basisEventIds);
            decimal excess = 0m;
            for (int index = 0; index < rows.Count; index++)
            {
                DataRow row = rows[index];
                DateTime periodStart = GetRowMonthStart(row);
                // The last period runs up to the month start of asOf. A period that ends at or
                // before its start, for example two rows in the same month, contributes nothing.
                DateTime periodEnd = index + 1 < rows.Count ? GetRowMonthStart(rows[index + 1]) : DepreciationScheduleCalculator.MonthStart(asOf);
                if (periodEnd <= periodStart)
                {
                    continue;
                }

                int remainingMonths = row[Localization2.UiStrings.byN()] == DBNull.Value ? 0 : Convert.ToInt32(row[Localization2.UiStrings.byN()]);
                if (remainingMonths <= 0)
                {
                    continue;
                }

                decimal residual = row[Localization2.UiStrings.byn()] == DBNull.Value ? decimal.Zero : Convert.ToDecimal(row[Localization2.UiStrings.byn()]);
                // Accumulated depreciation at the period start is the opening balance plus all
                // runs posted before periodStart. Depreciable value is cost - residual - that
                // amount, floored at zero.
                decimal accumBefore = RoundMoney(card.OpeningAccumDep + service.GetPostedRunsTotalBefore(card.AssetID, periodStart));
                decimal depreciable = RoundMoney(card.Cost - residual - accumBefore);
                if (depreciable < decimal.Zero)
                {
                    depreciable = decimal.Zero;
                }

                // Worked example: cost 12000, residual 0, accumBefore 2000 and 50 remaining months
                // give depreciable 10000 and impairedMonthly 200.000. With baseMonthly 250 and 4
                // posted runs in the period, excess grows by 200. The result then drops by 200
                // below cost - accumulated.
                decimal impairedMonthly = System.Math.Round(depreciable / (decimal)remainingMonths, 3, MidpointRounding.AwayFromZero);
                // Excess found so far is added to the accumulated amount passed in, so each later
                // period's base rate reflects what earlier periods have already taken back.
                decimal baseMonthly = DepreciationScheduleCalculator.MonthAmount(baseCard, accumBefore + excess, periodStart);
                int postedRuns = CountPostedRunsBetween(db, service, card.AssetID, periodStart, periodEnd);
                // Periods with no posted runs, or where the base rate does not exceed the impaired
                // rate, add nothing. Excess therefore never decreases.
                if (postedRuns <= 0 || baseMonthly <= impairedMonthly)
                {
                    continue;
                }

                excess += RoundMoney((baseMonthly - impairedMonthly) * (decimal)postedRuns);
            }

            if (excess > decimal.Zero)
            {
                note = Localization2.UiStrings.CGA() + excess.ToString(Localization2.UiStrings.baM());
            }

            return RoundMoney(card.Cost - accumulated - excess);
        }

        /// <summary>
        /// Copies the card with every revision whose EventID is in basisEventIds removed. Each kept
        /// revision's ResidualValue is lowered by the impairment recorded before that event,
        /// floored at zero. A null RevisionHistory is treated as empty. The original card and its
        /// revisions are left unchanged.
        /// </summary>
        private static FixedAssetCard BuildCardWithoutBasisEvents(DatabaseAccess db, FixedAssetCard card, HashSet<long> basisEventIds)
        {
            List<DepreciationRevision> revisions = (card.RevisionHistory ?? new List<DepreciationRevision>()).Where(r => !basisEventIds.Contains(r.EventID)).ToList();
            Dictionary<long, decimal> embedded = GetImpairmentsBeforeEvents(db, revisions.Select(r => (card.AssetID, r.EventID)));
            return new FixedAssetCard
            {
                AssetID = card.AssetID,
                AssetCode = card.AssetCode,
                AssetName = card.AssetName,
                AcquisitionDate = card.AcquisitionDate,
                Cost = card.Cost,
                ResidualValue = card.ResidualValue,
                UsefulLifeMonths = card.UsefulLifeMonths,
                OpeningAccumDep = card.OpeningAccumDep,
                OpeningAccumAsOf = card.OpeningAccumAsOf,
                DepreciationStart = card.DepreciationStart,
                DepreciationMethod = card.DepreciationMethod,
                AnnualRate = card.AnnualRate,
                IsDepreciable = card.IsDepreciable,
                RevisionHistory = revisions.Select(r => new DepreciationRevision
                {
                    EventID = r.EventID,
                    EffectiveMonth = r.EffectiveMonth,
                    RemainingMonths = r.RemainingMonths,
                    AnnualRate = r.AnnualRate,
                    CapitalAddition = r.CapitalAddition,
                    Method = r.Method,
                    SourceEventKind = r.SourceEventKind,
                    ResidualValue = System.Math.Max(decimal.Zero, r.ResidualValue - (embedded.TryGetValue(r.EventID, out decimal amount) ? amount : decimal.Zero))
                }).ToList()
            };
        }

        /// <summary>
        /// Counts the asset's active posted runs between two months, passed as year*100+month
        /// integers: month 3 of year Y becomes Y*100+3. Whether the bounds are inclusive depends on
        /// the query text, which is built around service.RunsActiveClause.
        /// </summary>
        private static int CountPostedRunsBetween(DatabaseAccess db, FixedAssetService service, int assetId, DateTime from, DateTime to)
        {
            int fromPeriod = from.Year * 100 + from.Month;
            int toPeriod = to.Year * 100 + to.Month;
            object value = db.ExecuteScalar(
                Localization2.UiStrings.CGa() + service.RunsActiveClause(Localization2.UiStrings.byt(), true) + Localization2.UiStrings.axF(),
                new MySqlParameter[]
                {
                    new MySqlParameter(Localization2.UiStrings.adn(), MySqlDbType.Int32) { Value = assetId },
                    new MySqlParameter(Localization2.UiStrings.aYP(), MySqlDbType.Int32) { Value = fromPeriod },
                    new MySqlParameter(Localization2.UiStrings.aYp(), MySqlDbType.Int32) { Value = toPeriod }
                });

            return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
        }

        /// <summary>
        /// Returns null when the date can be posted, or otherwise a message naming the reason. The
        /// checks run in order: no fiscal year covers the date, the fiscal year is closed, then the
        /// date is on or before the posting lock date. fiscalYearId and fiscalYearName are filled
        /// only once an open fiscal year is found, so they are set even when the lock-date check
        /// then fails.
        /// </summary>
        internal static string ValidatePostingDate(FixedAssetService service, DateTime date, out int fiscalYearId, out string fiscalYearName)
        {
            fiscalYearId = 0;
            fiscalYearName = string.Empty;

            AssetFiscalYearInfo fiscalYear = FixedAssetService.FindFiscalYearForDate(service.LoadFiscalYears(), date.Date);
            if (fiscalYear == null)
            {
                return Localization2.UiStrings.CCx() + date.ToString(Localization2.UiStrings.hy()) + Localization2.UiStrings.CCY();
            }

            if (fiscalYear.IsClosed)
            {
                return Localization2.UiStrings.jn() + fiscalYear.Name + Localization2.UiStrings.CGB();
            }

            fiscalYearId = fiscalYear.FiscalYearID;
            fiscalYearName = fiscalYear.Name;

            // Comparing with <= means a date equal to the lock date is also refused. When no lock
            // date is set, this check passes.
            DateTime? lockDate = DaqiqPostingLockService.GetLockDate(null);
            return lockDate.HasValue && date.Date <= lockDate.Value.Date
                ? Localization2.UiStrings.CCZ() + date.ToString(Localization2.UiStrings.hy()) + Localization2.UiStrings.CCz() + lockDate.Value.ToString(Localization2.UiStrings.hy()) + Localization2.UiStrings.CcA()
                : null;
        }

        /// <summary>
        /// Checks whether depreciation runs are already posted in the date's month or later. With
        /// none, it returns null and effectiveMonth is the date's month start. If the date is on or
        /// after the MonthEnd value of the latest posted month, the action moves to the month after
        /// that one. Otherwise it returns a message listing the posted months and run codes, and
        /// effectiveMonth keeps the date's month start.
        /// </summary>
        internal static string ValidateRunsAfterDate(FixedAssetService service, FixedAssetCard card, DateTime date, string actionName, out DateTime effectiveMonth)
        {
            DateTime monthStart = DepreciationScheduleCalculator.MonthStart(date);
            effectiveMonth = monthStart;
            DataTable periods = service.GetPostedPeriodsAtOrAfter(card.AssetID, monthStart.Year, monthStart.Month);
            if (periods.Rows.Count == 0)
            {
                return null;
            }

            List<DateTime> months = periods.Rows.Cast<DataRow>().Select(r => new DateTime(Convert.ToInt32(r[Localization2.UiStrings.byr()]), Convert.ToInt32(r[Localization2.UiStrings.byS()]), 1)).ToList();
            DateTime lastMonth = months.Max();
            DateTime lastMonthEnd = DepreciationScheduleCalculator.MonthEnd(lastMonth);
            // Example: runs are posted for months M and M+1 and the date is mid-month M. The date
            // is before the end of M+1, so a message is returned. A date at the end of M+1 would
            // instead give effectiveMonth M+2.
            if (date.Date >= lastMonthEnd)
            {
                effectiveMonth = lastMonth.AddMonths(1);
                return null;
            }

            List<string> monthTexts = months.Select(DepreciationScheduleCalculator.MonthText).Distinct().ToList();
            List<string> codes = periods.Rows.Cast<DataRow>().Select(r => Convert.ToString(r[Localization2.UiStrings.WY()])).Distinct().ToList();
            return Localization2.UiStrings.CGb() + actionName + Localization2.UiStrings.Er() + date.ToString(Localization2.UiStrings.hy()) + Localization2.UiStrings.CGC() + AssetCardNotices.FormatLimitedList(monthTexts, 6) + Localization2.UiStrings.CGc() + lastMonthEnd.ToString(Localization2.UiStrings.hy()) + Localization2.UiStrings.El() + Environment.NewLine + Localization2.UiStrings.CGD() + actionName + Localization2.UiStrings.CaU() + lastMonthEnd.ToString(Localization2.UiStrings.hy()) + Localization2.UiStrings.CGd() + DepreciationScheduleCalculator.MonthText(lastMonth.AddMonths(1)) + Localization2.UiStrings.CGE() + AssetCardNotices.FormatLimitedList(codes, 6) + Localization2.UiStrings.eP();
        }

        /// <summary>
        /// Returns the later of the date's month start and the month start of the scalar value
        /// found for recordId and assetId. A non-positive asset id or a null or DBNull result gives
        /// the date's month start unchanged.
        /// </summary>
        internal static DateTime GetEffectiveStartMonth(DatabaseAccess db, int recordId, int assetId, DateTime date)
        {
            DateTime monthStart = DepreciationScheduleCalculator.MonthStart(date);
            if (assetId <= 0)
            {
                return monthStart;
            }

            object value = db.ExecuteScalar(Localization2.UiStrings.CGe(), new MySqlParameter[]
            {
                new MySqlParameter(Localization2.UiStrings.adn(), MySqlDbType.Int32) { Value = recordId },
                new MySqlParameter(Localization2.UiStrings.Cfn(), MySqlDbType.Int32) { Value = assetId }
            });

            if (value == null || value == DBNull.Value)
            {
                return monthStart;
            }

            DateTime lastMonth = DepreciationScheduleCalculator.MonthStart(Convert.ToDateTime(value));
            return lastMonth > monthStart ? lastMonth : monthStart;
        }

        /// <summary>
        /// Like the listing part of ValidateRunsAfterDate, but it passes date.Year and date.Month
        /// directly and has no end-of-month way through. It returns null only when no posted period
        /// is found.
        /// </summary>
        internal static string BuildRunsConflictMessage(FixedAssetService service, FixedAssetCard card, DateTime date, string actionName)
        {
            DataTable periods = service.GetPostedPeriodsAtOrAfter(card.AssetID, date.Year, date.Month);
            if (periods.Rows.Count == 0)
            {
                return null;
            }

            List<string> monthTexts = periods.Rows.Cast<DataRow>().Select(r => DepreciationScheduleCalculator.MonthText(Convert.ToInt32(r[Localization2.UiStrings.byr()]), Convert.ToInt32(r[Localization2.UiStrings.byS()]))).Distinct().ToList();
            List<string> codes = periods.Rows.Cast<DataRow>().Select(r => Convert.ToString(r[Localization2.UiStrings.WY()])).Distinct().ToList();
            return Localization2.UiStrings.Cca() + AssetCardNotices.FormatLimitedList(monthTexts, 6) + Localization2.UiStrings.eP() + Environment.NewLine + actionName + Localization2.UiStrings.CGF() + AssetCardNotices.FormatLimitedList(codes, 6) + Localization2.UiStrings.eP();
        }

        /// <summary>
        /// Loads one asset card inside the caller's transaction, or returns null when no row is
        /// found. A second query fills AssetAccountCode from AssetAccountID and uses an empty
        /// string when that account has no code.
        /// </summary>
        internal static FixedAssetCard LoadFixedAssetCard(MySqlConnection connection, MySqlTransaction transaction, int assetId)
        {
            using (MySqlCommand mySqlCommand = new MySqlCommand(Localization2.UiStrings.Cdn(), connection, transaction))
            {
                mySqlCommand.Parameters.AddWithValue(Localization2.UiStrings.adn(), assetId);
                DataTable dataTable = new DataTable();
                using (MySqlDataReader reader = mySqlCommand.ExecuteReader())
                {
                    // The reader is fully loaded and disposed before the second command runs,
                    // since a MySQL connection cannot run a new command while a reader on it is
                    // still open.
                    dataTable.Load(reader);
                }

                if (dataTable.Rows.Count == 0)
                {
                    return null;
                }

                FixedAssetCard result = FixedAssetService.MapCard(dataTable.Rows[0]);
                using (MySqlCommand mySqlCommand2 = new MySqlCommand(Localization2.UiStrings.CGf(), connection, transaction))
                {
                    mySqlCommand2.Parameters.AddWithValue(Localization2.UiStrings.BAJ(), result.AssetAccountID);
                    object scalar = mySqlCommand2.ExecuteScalar();
                    result.AssetAccountCode = scalar == null || scalar == DBNull.Value ? string.Empty : Convert.ToString(scalar);
                }

                return result;
            }
        }

        /// <summary>
        /// Inserts one asset event row and returns its generated id. Amount and ResidualValueAfter
        /// are rounded with RoundMoney. Null nullable fields and blank strings are stored as
        /// DBNull, and EffectiveDate loses its time part.
        /// </summary>
        internal static long InsertAssetEvent(MySqlConnection connection, MySqlTransaction transaction, AssetEventRecord record)
        {
            using (MySqlCommand mySqlCommand = new MySqlCommand(Localization2.UiStrings.CGG(), connection, transaction))
            {
                mySqlCommand.Parameters.AddWithValue(Localization2.UiStrings.CCC(), record.AssetID);
                mySqlCommand.Parameters.AddWithValue(Localization2.UiStrings.bLD(), record.Kind);
                mySqlCommand.Parameters.AddWithValue(Localization2.UiStrings.CdO(), record.EffectiveDate.Date);
                mySqlCommand.Parameters.AddWithValue(Localization2.UiStrings.Cdo(), record.Amount.HasValue ? (object)RoundMoney(record.Amount.Value) : DBNull.Value);
                mySqlCommand.Parameters.AddWithValue(Localization2.UiStrings.CdP(), record.UsefulLifeMonthsAfter.HasValue ? (object)record.UsefulLifeMonthsAfter.Value : DBNull.Value);
                mySqlCommand.Parameters.AddWithValue(Localization2.UiStrings.Cdp(), record.ResidualValueAfter.HasValue ? (object)RoundMoney(record.ResidualValueAfter.Value) : DBNull.Value);
                mySqlCommand.Parameters.AddWithValue(Localization2.UiStrings.CdQ(), record.AnnualRateAfter.HasValue ? (object)record.AnnualRateAfter.Value : DBNull.Value);
                mySqlCommand.Parameters.AddWithValue(Localization2.UiStrings.Cdq(), !string.IsNullOrWhiteSpace(record.DepreciationMethodAfter) ? (object)record.DepreciationMethodAfter : DBNull.Value);
                mySqlCommand.Parameters.AddWithValue(Localization2.UiStrings.CdS(), record.FromAssetAccountID.HasValue ? (object)record.FromAssetAccountID.Value : DBNull.Value);
                mySqlCommand.Parameters.AddWithValue(Localization2.UiStrings.Cds(), record.ToAssetAccountID.HasValue ? (object)record.ToAssetAccountID.Value : DBNull.Value);
                mySqlCommand.Parameters.AddWithValue(Localization2.UiStrings.CdT(), record.FromAccumDepAccountID.HasValue ? (object)record.FromAccumDepAccountID.Value : DBNull.Value);
                mySqlCommand.Parameters.AddWithValue(Localization2.UiStrings.Cdt(), record.ToAccumDepAccountID.HasValue ? (object)record.ToAccumDepAccountID.Value : DBNull.Value);
                mySqlCommand.Parameters.AddWithValue(Localization2.UiStrings.CdU(), record.FromDepExpenseAccountID.HasValue ? (object)record.FromDepExpenseAccountID.Value : DBNull.Value);
                // This parameter is always written as DBNull whatever the record holds;
                // AssetEventRecord has no field for it.
                mySqlCommand.Parameters.AddWithValue(Localization2.UiStrings.Cdu(), DBNull.Value);
                mySqlCommand.Parameters.AddWithValue(Localization2.UiStrings.CdW(), !string.IsNullOrWhiteSpace(record.FromStatus) ? (object)record.FromStatus : DBNull.Value);
                mySqlCommand.Parameters.AddWithValue(Localization2.UiStrings.Cdw(), !string.IsNullOrWhiteSpace(record.ToStatus) ? (object)record.ToStatus : DBNull.Value);
                mySqlCommand.Parameters.AddWithValue(Localization2.UiStrings.BZf(), !string.IsNullOrWhiteSpace(record.Notes) ? (object)record.Notes : DBNull.Value);
                mySqlCommand.Parameters.AddWithValue(Localization2.UiStrings.aDT(), record.UserID);
                mySqlCommand.ExecuteNonQuery();
                // LastInsertedId must be positive for the caller to link follow-up rows, so a
                // missing id throws and the caller's transaction can be rolled back.
                long result = mySqlCommand.LastInsertedId;
                if (result <= 0)
                {
                    throw new InvalidOperationException(Localization2.UiStrings.CGg());
                }

                return result;
            }
        }

        /// <summary>
        /// Deletes the listed events of one asset. Non-positive and duplicate ids are dropped, and
        /// nothing is done when the asset id is not positive or no ids remain. Ids are written into
        /// the SQL text as invariant integers, while the asset id goes in as a parameter.
        /// </summary>
        internal static void DeleteEventsByIds(MySqlConnection connection, MySqlTransaction transaction, int assetId, params long[] eventIds)
        {
            List<long> ids = (eventIds ?? Array.Empty<long>()).Where(id => id > 0).Distinct().ToList();
            if (assetId <= 0 || ids.Count == 0)
            {
                return;
            }

            using (MySqlCommand mySqlCommand = new MySqlCommand(Localization2.UiStrings.CGH() + string.Join(Localization2.UiStrings.ld(), ids.Select(id => id.ToString(CultureInfo.InvariantCulture))) + Localization2.UiStrings.mc(), connection, transaction))
            {
                mySqlCommand.Parameters.AddWithValue(Localization2.UiStrings.Cfn(), assetId);
                mySqlCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Sets the month, notes (cut to 500 characters) and linked id on one event, with a linked
        /// id of zero or less stored as DBNull. Throws when no row is affected, so a missing event,
        /// or one that does not belong to the given asset, stops the caller's transaction.
        /// </summary>
        internal static void UpdateAssetEvent(MySqlConnection connection, MySqlTransaction transaction, long eventId, int assetId, int month, string notes, long linkedId)
        {
            // When assetId is positive, a filter text that uses the asset parameter is chosen, and
            // that parameter is added only in that case. Both SQL pieces must stay in step with
            // this condition.
            string assetFilter = assetId > 0 ? Localization2.UiStrings.CGI() : Localization2.UiStrings.CGh();

            using (MySqlCommand mySqlCommand = new MySqlCommand(
                Localization2.UiStrings.CGi() + assetFilter + Localization2.UiStrings.CGJ(),
                connection,
                transaction))
            {
                mySqlCommand.Parameters.AddWithValue(Localization2.UiStrings.bLT(), month);
                mySqlCommand.Parameters.AddWithValue(Localization2.UiStrings.bLt(), FixedAssetService.TrimToLength(notes, 500));
                mySqlCommand.Parameters.AddWithValue(Localization2.UiStrings.CGj(), linkedId > 0 ? (object)linkedId : DBNull.Value);
                mySqlCommand.Parameters.AddWithValue(Localization2.UiStrings.adn(), eventId);
                if (assetId > 0)
                {
                    mySqlCommand.Parameters.AddWithValue(Localization2.UiStrings.Cfn(), assetId);
                }

                if (mySqlCommand.ExecuteNonQuery() <= 0)
                {
                    throw new InvalidOperationException(Localization2.UiStrings.CGK());
                }
            }
        }

        /// <summary>
        /// Returns null when the journal entry can be reversed, or otherwise a message. The checks
        /// run in order: the entry is missing, its gZ() flag equals 1, its date has no open fiscal
        /// year, or its date is on or before the posting lock date. entryDate defaults to today and
        /// entryCode to empty until the entry is found. existingReversalCode is looked up only when
        /// every check passes, and stays null otherwise.
        /// </summary>
        internal static string CheckEventReversible(DatabaseAccess db, int entryId, out DateTime entryDate, out string entryCode, out string existingReversalCode)
        {
            entryDate = DateTime.Today;
            entryCode = string.Empty;
            existingReversalCode = null;

            DataTable table = new DataTable();
            db.GetData(Localization2.UiStrings.CGk(),
                new MySqlParameter[]{
                    new MySqlParameter(Localization2.UiStrings.adn(), MySqlDbType.Int32) { Value = entryId }
                },
                table
            );
            if (table.Rows.Count == 0)
            {
                return Localization2.UiStrings.CGL();
            }

            entryCode = Convert.ToString(table.Rows[0][Localization2.UiStrings.WY()]);
            entryDate = Convert.ToDateTime(table.Rows[0][Localization2.UiStrings.bBg()]).Date;
            if (Convert.ToInt32(table.Rows[0][Localization2.UiStrings.gZ()]) == 1)
            {
                return Localization2.UiStrings.CGl() + entryCode + Localization2.UiStrings.CGM();
            }

            if (!new FiscalYear().TryGetOpenFiscalYearIdForDate(entryDate, out int _, out string reason))
            {
                return Localization2.UiStrings.CGl() + entryCode + Localization2.UiStrings.CGm() + entryDate.ToString(Localization2.UiStrings.hy()) + Localization2.UiStrings.KC() + reason + Environment.NewLine + Localization2.UiStrings.CGN();
            }

            DateTime? lockDate = DaqiqPostingLockService.GetLockDate(null);
            if (lockDate.HasValue && entryDate <= lockDate.Value.Date)
            {
                return Localization2.UiStrings.CGl() + entryCode + Localization2.UiStrings.beK() + entryDate.ToString(Localization2.UiStrings.hy()) + Localization2.UiStrings.CGn() + lockDate.Value.ToString(Localization2.UiStrings.hy()) + Localization2.UiStrings.CGO() + Environment.NewLine + Localization2.UiStrings.CGo();
            }

            existingReversalCode = new ReversalEntryService().FindExistingReversalCode(entryId);
            return null;
        }

        /// <summary>
        /// Month start of the row's event date, or of its effective date when that is later. A
        /// DBNull effective date falls back to the event month.
        /// </summary>
        internal static DateTime GetRowMonthStart(DataRow row)
        {
            DateTime eventMonth = DepreciationScheduleCalculator.MonthStart(Convert.ToDateTime(row[Localization2.UiStrings.bym()]));
            if (row[Localization2.UiStrings.CGP()] == DBNull.Value)
            {
                return eventMonth;
            }

            DateTime effectiveMonth = DepreciationScheduleCalculator.MonthStart(Convert.ToDateTime(row[Localization2.UiStrings.CGP()]));
            return effectiveMonth > eventMonth ? effectiveMonth : eventMonth;
        }

        /// <summary>
        /// Field bag for InsertAssetEvent. Each nullable field left null, and each string left
        /// blank, is stored as DBNull. AssetID, Kind, EffectiveDate and UserID are always written
        /// as given.
        /// </summary>
        internal sealed class AssetEventRecord
        {
            public int AssetID;

            public string Kind;

            public DateTime EffectiveDate;

            public decimal? Amount;

            public int? UsefulLifeMonthsAfter;

            public decimal? ResidualValueAfter;

            public decimal? AnnualRateAfter;

            public string DepreciationMethodAfter;

            public int? FromAssetAccountID;

            public int? ToAssetAccountID;

            public int? FromAccumDepAccountID;

            public int? ToAccumDepAccountID;

            public int? FromDepExpenseAccountID;

            public string FromStatus;

            public string ToStatus;

            public string Notes;

            public int UserID;
        }
    }
}
