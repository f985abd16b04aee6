/*
 * Loads posted ledger entries for a date range into a DataTable, then adds a review state, a
 * label, a diagnostic text and a migration flag to each row. It also backfills blank source-module
 * and document-type cells. Manual classification overrides are written inside one database
 * transaction. Before any write, the target rows are checked against period locks and posting-date
 * locks; after the writes, each target ID must still be found in the database. A helper also
 * returns the next free priority number for user rules.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Globalization;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    /// <summary>
    /// Service for reviewing, classifying, and applying manual overrides to Cash Flow Statement entries.
    /// </summary>
    public sealed class CashFlowReviewService : Classes_General.ClsStatic
    {
        /// <summary>
        /// Named review-state codes available to callers of this service.
        /// </summary>
        public const string StateNoMeta = "NO_META";
        public const string StateUnclassified = "UNCLASSIFIED";
        public const string StateFallback = "FALLBACK";
        public const string StateIncluded = "INCLUDED";
        public const string StateExcluded = "EXCLUDED";
        public const string StateNonCash = "NONCASH";

        /// <summary>
        /// Retrieves all posted entries within the specified date range, enriched with Cash Flow metadata and evaluation diagnostics.
        /// </summary>
        public DataTable GetReviewRows(DateTime fromDate, DateTime toDateInclusive)
        {
            // The filter is a fixed query built around the shared posted-entries clause, so this
            // review covers the same posted set as the rest of the code that uses that clause.
            string filter = Localization2.UiStrings.Lyd() + PostedEntriesSqlFilter.Clause(Localization2.UiStrings.BDJ()) + Localization2.UiStrings.LyE();

            var dt = new DataTable();
            // The upper bound passed is midnight at the start of the day after toDateInclusive,
            // and both bounds drop their time of day. A range ending on the 10th at 15:30
            // therefore sends midnight of the 11th, so the whole 10th can be covered.
            DatabaseAccess.GetData(filter, new MySqlParameter[]
            {
                new MySqlParameter(Localization2.UiStrings.Lye(), MySqlDbType.DateTime) { Value = fromDate.Date },
                new MySqlParameter(Localization2.UiStrings.LyF(), MySqlDbType.DateTime) { Value = toDateInclusive.Date.AddDays(1) }
            }, dt);

            // Enrichment runs on the filled table before it is returned, so callers always receive
            // the computed columns.
            EnrichReview(dt);
            return dt;
        }

        /// <summary>
        /// Augments rows with computed diagnostic classification and human-readable labels.
        /// </summary>
        private static void EnrichReview(DataTable dt)
        {
            // The four computed columns are added only if missing, so running this again on the
            // same table overwrites the values instead of failing on duplicate columns.
            if (dt == null) return;

            if (!dt.Columns.Contains(Localization2.UiStrings.Lyf())) dt.Columns.Add(Localization2.UiStrings.Lyf(), typeof(string));
            if (!dt.Columns.Contains(Localization2.UiStrings.eKH())) dt.Columns.Add(Localization2.UiStrings.eKH(), typeof(string));
            if (!dt.Columns.Contains(Localization2.UiStrings.eKh())) dt.Columns.Add(Localization2.UiStrings.eKh(), typeof(string));
            if (!dt.Columns.Contains(Localization2.UiStrings.ejL())) dt.Columns.Add(Localization2.UiStrings.ejL(), typeof(int));

            foreach (DataRow row in dt.Rows)
            {
                // The three flag columns are compared with 1 after Convert.ToInt32; a DBNull in
                // any of them makes the conversion throw, so the query must return numeric values
                // for them.
                bool hasManual = Convert.ToInt32(row[Localization2.UiStrings.dLN()]) == 1;
                bool isExcluded = Convert.ToInt32(row[Localization2.UiStrings.dLo()]) == 1;
                bool isNonCash = Convert.ToInt32(row[Localization2.UiStrings.dLP()]) == 1;

                // Convert.ToString turns DBNull into an empty string; the null-coalescing only
                // guards against a real null, so source and notes are never null after trimming.
                string source = (Convert.ToString(row[Localization2.UiStrings.dLO()]) ?? string.Empty).Trim();
                string notes = (Convert.ToString(row[Localization2.UiStrings.eM()]) ?? string.Empty).Trim();
                // The rule-code column is optional; when the query does not return it, ruleCode
                // stays null and BuildReasonText falls back to the rule-name text for null.
                string ruleCode = row.Table.Columns.Contains(Localization2.UiStrings.FB()) ? Convert.ToString(row[Localization2.UiStrings.FB()]) : null;

                bool isManualNote = notes.StartsWith(Localization2.UiStrings.fV(), StringComparison.OrdinalIgnoreCase);
                bool isFallbackRange = notes.StartsWith(Localization2.UiStrings.fv(), StringComparison.OrdinalIgnoreCase);
                // A row counts as having no metadata when its source is blank or matches the same
                // localized string used later as the no-meta state.
                bool noMeta = string.IsNullOrWhiteSpace(source) || string.Equals(source, Localization2.UiStrings.Eg(), StringComparison.OrdinalIgnoreCase);

                string state;
                string label;
                string diagnostic;
                int needsMigration = 0;

                // The branches are checked in a fixed order and the first match wins: no manual
                // flag, then excluded, non-cash, no metadata, fallback range, and finally the
                // plain included case. For example, a row with the manual flag that is both
                // excluded and has no metadata ends up excluded with needsMigration 0. Only the
                // no-manual, no-metadata and fallback-range branches set needsMigration to 1.
                if (!hasManual)
                {
                    state = Localization2.UiStrings.ejQ();
                    label = Localization2.UiStrings.eJK();
                    diagnostic = Localization2.UiStrings.LyG();
                    needsMigration = 1;
                }
                else if (isExcluded)
                {
                    state = Localization2.UiStrings.ejS();
                    label = Localization2.UiStrings.Gb();
                    diagnostic = BuildReasonText(notes, ruleCode, isManualNote, isFallbackRange);
                }
                else if (isNonCash)
                {
                    state = Localization2.UiStrings.ejr();
                    label = Localization2.UiStrings.bxi();
                    diagnostic = BuildReasonText(notes, ruleCode, isManualNote, isFallbackRange);
                }
                else if (noMeta)
                {
                    state = Localization2.UiStrings.Eg();
                    label = Localization2.UiStrings.Lyg();
                    diagnostic = BuildReasonText(notes, ruleCode, isManualNote, isFallbackRange);
                    needsMigration = 1;
                }
                else if (isFallbackRange)
                {
                    state = Localization2.UiStrings.ejq();
                    label = Localization2.UiStrings.eJk();
                    diagnostic = BuildReasonText(notes, ruleCode, isManualNote, isFallbackRange);
                    needsMigration = 1;
                }
                else
                {
                    state = Localization2.UiStrings.ejR();
                    label = Localization2.UiStrings.LyH();
                    diagnostic = BuildReasonText(notes, ruleCode, isManualNote, isFallbackRange);
                }

                // The source module is filled only when blank, using the integer in another
                // column; a value already stored in the row is never replaced.
                if (string.IsNullOrWhiteSpace(Convert.ToString(row[Localization2.UiStrings.CRS()])))
                {
                    row[Localization2.UiStrings.CRS()] = CashFlowSyncService.ResolveSourceModule(Convert.ToInt32(row[Localization2.UiStrings.bes()]));
                }

                row[Localization2.UiStrings.Lyf()] = state;
                row[Localization2.UiStrings.eKH()] = label;
                row[Localization2.UiStrings.eKh()] = diagnostic;
                row[Localization2.UiStrings.ejL()] = needsMigration;
            }

            // This runs after the per-row pass, so each row already has its state and source
            // module before document types are shared between rows.
            ResolveLinkedSourceDocuments(dt);
        }

        /// <summary>
        /// Builds the reason text by priority: a manual note, then a fallback note, then the text
        /// used for empty notes, then a readable reason if CashFlowRuleDisplay.ReasonText returns
        /// one, and otherwise the display name of the rule code.
        /// </summary>
        private static string BuildReasonText(string notes, string ruleCode, bool isManualNote, bool isFallbackRange)
        {
            if (isManualNote) return Localization2.UiStrings.Lyh() + CashFlowRuleDisplay.ManualKindText(notes) + Localization2.UiStrings.LyI();
            if (isFallbackRange) return Localization2.UiStrings.Lyi() + CashFlowRuleDisplay.FallbackText(notes) + Localization2.UiStrings.LyJ();
            if (string.IsNullOrWhiteSpace(notes)) return Localization2.UiStrings.Pt();

            var readableReason = CashFlowRuleDisplay.ReasonText(notes);
            if (readableReason != null) return readableReason;

            return Localization2.UiStrings.Lyj() + CashFlowRuleDisplay.RuleNameText(ruleCode);
        }

        private static void ResolveLinkedSourceDocuments(DataTable dt)
        {
            // Two passes. The first records the first non-blank document type seen for each ID and
            // ignores later rows with the same ID. The second fills blank document types from that
            // map. For example, rows (7, X), (7, blank) and (7, Y) end up as X, X and Y.
            var docByRegID = new Dictionary<long, string>();
            foreach (DataRow row in dt.Rows)
            {
                string docType = Convert.ToString(row[Localization2.UiStrings.CRs()]);
                if (string.IsNullOrWhiteSpace(docType)) continue;

                long regID = Convert.ToInt64(row[Localization2.UiStrings.aEb()]);
                if (!docByRegID.ContainsKey(regID))
                {
                    docByRegID[regID] = docType;
                }
            }

            foreach (DataRow row in dt.Rows)
            {
                if (!string.IsNullOrWhiteSpace(Convert.ToString(row[Localization2.UiStrings.CRs()]))) continue;

                if (docByRegID.TryGetValue(Convert.ToInt64(row[Localization2.UiStrings.aEb()]), out string resolved))
                {
                    row[Localization2.UiStrings.CRs()] = resolved;
                }
            }
        }

        /// <summary>
        /// Payload representing a manual flow classification selection.
        /// </summary>
        public sealed class ManualClassificationWrite
        {
            public long RegID;
            public int? Section;
            public string Bucket;
            public bool IsNonCash;
            public bool ExcludeFromCashFlow;
            public string AutoRuleCode;
            public string Notes;
            public string SourceModule;
            public string SourceDocType;
            public long SourceDocID;
        }

        /// <summary>
        /// Writes a collection of manual classification overrides.
        /// </summary>
        public int ApplyManualClassification(IList<ManualClassificationWrite> writes)
        {
            // A null or empty list returns 0 without opening a transaction.
            if (writes == null || writes.Count == 0) return 0;

            int written = 0;
            DatabaseAccess.InTransaction((conn, trans) =>
            {
                // The lock check covers every distinct positive ID before the first write, so a
                // single locked line stops the whole batch before anything is written.
                var regIds = writes.Where(w => w != null && w.RegID > 0)
                                   .Select(w => w.RegID)
                                   .Distinct()
                                   .ToList();
                AssertRegIdsUnlocked(conn, trans, regIds);

                foreach (var wr in writes)
                {
                    // Null entries and IDs of zero or less are skipped and not counted. Duplicate
                    // IDs are written once per entry and counted each time, so three writes for ID
                    // 5 return 3.
                    if (wr == null || wr.RegID <= 0) continue;

                    string sql = Localization2.UiStrings.LyD();

                    using (var cmd = new MySqlCommand(sql, conn, trans))
                    {
                        cmd.CommandTimeout = 60;
                        cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.Lda(), MySqlDbType.Int64) { Value = wr.RegID });
                        cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.LdB(), MySqlDbType.Int32) { Value = wr.Section.HasValue ? (object)wr.Section.Value : DBNull.Value });
                        cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.Ldb(), MySqlDbType.VarChar) { Value = TrimOrNull(wr.Bucket) });
                        cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.LBd(), MySqlDbType.Bit) { Value = wr.IsNonCash });
                        cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.LdC(), MySqlDbType.Bit) { Value = wr.ExcludeFromCashFlow });
                        cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.CRF(), MySqlDbType.VarChar) { Value = TrimOrNull(wr.SourceModule) });
                        cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.CRf(), MySqlDbType.VarChar) { Value = TrimOrNull(wr.SourceDocType) });
                        // SourceDocID is always sent, including 0, because it is a non-nullable
                        // long and does not go through TrimOrNull.
                        cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.CRG(), MySqlDbType.Int64) { Value = wr.SourceDocID });
                        cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.Ldc(), MySqlDbType.VarChar) { Value = TrimOrNull(wr.AutoRuleCode) });
                        cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.BZf(), MySqlDbType.VarChar) { Value = TrimOrNull(wr.Notes) });
                        cmd.ExecuteNonQuery();
                    }
                    written++;
                }
                // Existence is checked after the writes but still inside the transaction callback,
                // so a missing ID throws from within InTransaction instead of returning a count.
                AssertRegIdsExist(conn, trans, writes.Where(w => w != null && w.RegID > 0)
                                                     .Select(w => w.RegID)
                                                     .Distinct()
                                                     .ToList());
            });
            return written;
        }

        /// <summary>
        /// Verifies that all target ids exist.
        /// </summary>
        private static void AssertRegIdsExist(MySqlConnection conn, MySqlTransaction trans, List<long> regIds)
        {
            if (regIds == null || regIds.Count == 0) return;

            // IDs are queried in slices of at most 500 parameters. For example, 1,203 IDs give
            // slices of 500, 500 and 203. Parameter names are a prefix plus the index within the
            // slice, which is safe because each slice uses its own command.
            const int batch = 500;
            for (int i = 0; i < regIds.Count; i += batch)
            {
                var slice = regIds.Skip(i).Take(batch).ToList();
                var names = new List<string>(slice.Count);
                var parms = new List<MySqlParameter>(slice.Count);
                for (int j = 0; j < slice.Count; j++)
                {
                    string pname = Localization2.UiStrings.cDx() + j.ToString(CultureInfo.InvariantCulture);
                    names.Add(pname);
                    parms.Add(new MySqlParameter(pname, MySqlDbType.Int64) { Value = slice[j] });
                }
                string sql = Localization2.UiStrings.LyK()
                    + string.Join(Localization2.UiStrings.ld(), names)
                    + Localization2.UiStrings.mc();
                var found = new HashSet<long>();
                using (var cmd = new MySqlCommand(sql, conn, trans))
                {
                    cmd.CommandTimeout = 60;
                    cmd.Parameters.AddRange(parms.ToArray());
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read()) found.Add(r.GetInt64(0));
                    }
                }

                // The first slice that has any missing ID throws. The message gives the number
                // missing but lists at most the first 10 IDs.
                var missing = slice.Where(id => !found.Contains(id)).ToList();
                if (missing.Count > 0)
                {
                    throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(
                        new InvalidOperationException(Localization2.UiStrings.Lyk() + missing.Count.ToString(CultureInfo.InvariantCulture) + Localization2.UiStrings.LyL() + string.Join(Localization2.UiStrings.Lh(), missing.Take(10)) + Localization2.UiStrings.eP() + Environment.NewLine + Localization2.UiStrings.Lyl()));
                }
            }
        }

        /// <summary>
        /// Rejects overrides on ledger lines that belong to a locked period.
        /// </summary>
        private static void AssertRegIdsUnlocked(MySqlConnection conn, MySqlTransaction trans, List<long> regIds)
        {
            if (regIds == null || regIds.Count == 0) return;

            // Uses the same 500-per-slice batching and per-slice parameter naming as
            // AssertRegIdsExist.
            const int batch = 500;
            for (int i = 0; i < regIds.Count; i += batch)
            {
                var slice = regIds.Skip(i).Take(batch).ToList();
                var names = new List<string>(slice.Count);
                var parms = new List<MySqlParameter>(slice.Count);
                for (int j = 0; j < slice.Count; j++)
                {
                    string pname = Localization2.UiStrings.gdS() + j.ToString(CultureInfo.InvariantCulture);
                    names.Add(pname);
                    parms.Add(new MySqlParameter(pname, MySqlDbType.Int64) { Value = slice[j] });
                }

                string sql = Localization2.UiStrings.LyM() + string.Join(Localization2.UiStrings.ld(), names) + Localization2.UiStrings.mc();

                // All rows are read into this list before any check runs, so the data reader is
                // closed before EnsureDateNotLocked is given the same transaction; MySQL
                // connections allow only one open reader at a time.
                var hits = new List<Tuple<int, DateTime, bool, string>>();
                using (var cmd = new MySqlCommand(sql, conn, trans))
                {
                    cmd.CommandTimeout = 60;
                    cmd.Parameters.AddRange(parms.ToArray());
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            int accYr = Convert.ToInt32(r[Localization2.UiStrings.aEb()]);
                            // A NULL date becomes DateTime.MinValue, which marks that the
                            // posting-date lock check should be skipped for that row.
                            DateTime regDate = r[Localization2.UiStrings.bBg()] == DBNull.Value
                                ? DateTime.MinValue
                                : Convert.ToDateTime(r[Localization2.UiStrings.bBg()]).Date;
                            bool locked = Convert.ToInt32(r[Localization2.UiStrings.gZ()]) != 0;
                            string reason = Convert.ToString(r[Localization2.UiStrings.LTb()]) ?? string.Empty;
                            hits.Add(Tuple.Create(accYr, regDate, locked, reason));
                        }
                    }
                }

                foreach (var h in hits)
                {
                    // A locked flag on the row throws at once, with a message formatted from the
                    // first and fourth values read. Otherwise the row's date goes through the
                    // posting-lock service, which is handed the transaction.
                    if (h.Item3)
                    {
                        throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(
                            new InvalidOperationException(string.Format(Localization2.UiStrings.Lym(), h.Item1, h.Item4)));
                    }

                    if (h.Item2 > DateTime.MinValue)
                    {
                        RalveDor.Models.DaqiqPostingLockService.EnsureDateNotLocked(h.Item2, trans);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the next available user classification rule priority.
        /// </summary>
        public int GetNextUserRulePriority()
        {
            string sql = Localization2.UiStrings.LyN();
            object obj = DatabaseAccess.ExecuteScalar(sql, null);
            // An empty result or a NULL maximum counts as 0, so the first user rule gets priority
            // 10; if the current maximum is 40, the result is 50.
            int maxP = (obj == null || obj == DBNull.Value) ? 0 : Convert.ToInt32(obj);
            return maxP + 10;
        }

        /// <summary>
        /// Returns the trimmed text, or DBNull.Value for null, empty or whitespace-only input, so "
        /// abc " is stored as "abc" and "   " is stored as NULL.
        /// </summary>
        private static object TrimOrNull(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }

            return DBNull.Value;
        }
    }
}
