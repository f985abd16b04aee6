/*
 * Reads and records investment-property figures in a MySQL database: per-asset balances,
 * fair-value valuations, rental results, transfers and a disclosure report with CSV export. Each
 * public method opens its own connection, from the caller's string or from the stored app setting.
 * All SQL texts and column names come from Localization2.UiStrings. GetInvestmentProperties loads
 * asset rows first, then runs per-asset queries for subsequent events, depreciation, impairment
 * and the latest valuation. Valuation extras travel through a semicolon-separated key=value notes
 * string, which BuildEncodedNotesForDb writes and ParseHierarchyLevel and MergeParsedNotes read
 * back. GenerateDisclosureReport combines the property list, operating result and transfers into
 * one report object, which GenerateDisclosureCsv then formats.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.Classes;

namespace RalveDor.AppClasses.Assets
{
    /// <summary>
    /// The only instance state is the optional DatabaseAccess held in _db, so every query in this
    /// class goes through a connection string instead.
    /// </summary>
    public sealed class InvestmentPropertyService
    {
        public const string EventKindFairValueValuation = "FairValueValuation";
        public const string AuditActionValuationRecorded = "FAIR_VALUE_VALUATION_RECORDED";
        
        private readonly DatabaseAccess _db;

        public InvestmentPropertyService(DatabaseAccess db = null)
        {
            _db = db;
        }

        /// <summary>
        /// The stored DbPath is passed through MelroliaDbConnectionTuner.Normalize, and a null path
        /// becomes an empty string first; every public method falls back to this when its connStr
        /// argument is null.
        /// </summary>
        private string ConnStr() { return MelroliaDbConnectionTuner.Normalize(global::App.AppSettingsStore.Default.DbPath ?? string.Empty); }

        #region View & Query

        /// <summary>
        /// Casting asOfDate to DateTime? sends the call to the overload below, so this form always
        /// runs the as-of-date branches.
        /// </summary>
        public List<InvestmentPropertyItem> GetInvestmentProperties(DateTime asOfDate, string connStr = null) { return GetInvestmentProperties(connStr, (DateTime?)asOfDate); }

        public List<InvestmentPropertyItem> GetInvestmentProperties(string connStr = null, DateTime? asOfDate = null)
        {
            connStr ??= ConnStr();
            var list = new List<InvestmentPropertyItem>();
            // Only the calendar date is kept, so a time of day in asOfDate never affects the
            // comparisons with acquisition or disposal dates below.
            DateTime? effectiveDate = asOfDate.HasValue ? asOfDate.Value.Date : null;
            using (var conn = new MySqlConnection(connStr))
            {
                conn.Open();
                // Two different query texts are used: one that takes the as-of-date parameter and
                // one for the current position without it.
                using (var cmd = new MySqlCommand(effectiveDate.HasValue ? Localization2.UiStrings.kBy() : Localization2.UiStrings.kBY(), conn))
                {
                    if (effectiveDate.HasValue) cmd.Parameters.AddWithValue(Localization2.UiStrings.bgz(), effectiveDate.Value);
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // This decimal seeds AccumulatedDepreciation on the item, not Cost;
                            // later steps add the depreciation query result to it.
                            var cost = r.GetDecimal(Localization2.UiStrings.byF());
                            // Only with an as-of date: when the acquisition date falls after that
                            // date, the seed is set to 0. A null acquisition value skips the
                            // check.
                            if (effectiveDate.HasValue && !r.IsDBNull(r.GetOrdinal(Localization2.UiStrings.byG())))
                            {
                                DateTime acqDate = r.GetDateTime(Localization2.UiStrings.byG());
                                if (acqDate.Date > effectiveDate.Value) cost = 0;
                            }

                            string status = r.GetString(Localization2.UiStrings.Bzd());
                            if (effectiveDate.HasValue && !r.IsDBNull(r.GetOrdinal(Localization2.UiStrings.bjp())))
                            {
                                DateTime disp = r.GetDateTime(Localization2.UiStrings.bjp());
                                // When the disposal date lies after the as-of date and the status
                                // matches the bxH string, ignoring case, the status is replaced by
                                // the bxf string. Any other status is kept as read.
                                if (disp.Date > effectiveDate.Value && string.Equals(status, Localization2.UiStrings.bxH(), StringComparison.OrdinalIgnoreCase)) status = Localization2.UiStrings.bxf();
                            }

                            var item = new InvestmentPropertyItem
                            {
                                AssetId = r.GetInt32(Localization2.UiStrings.byA()),
                                AssetCode = r.GetString(Localization2.UiStrings.bjO()),
                                AssetName = r.GetString(Localization2.UiStrings.bjo()),
                                AssetClassId = r.IsDBNull(r.GetOrdinal(Localization2.UiStrings.bxL())) ? 0 : r.GetInt32(Localization2.UiStrings.bxL()),
                                ClassCode = r.GetString(Localization2.UiStrings.bxl()),
                                ClassName = r.GetString(Localization2.UiStrings.bxM()),
                                AssetAccountId = r.GetInt32(Localization2.UiStrings.byC()),
                                AssetAccountCode = r.GetString(Localization2.UiStrings.bxr()),
                                AssetAccountName = r.GetString(Localization2.UiStrings.cWY()),
                                AcquisitionDate = r.GetDateTime(Localization2.UiStrings.byd()),
                                Cost = r.GetDecimal(Localization2.UiStrings.IF()),
                                AccumulatedDepreciation = cost,
                                Status = status
                            };
                            // The reader is disposed before the per-item queries run, because a
                            // MySqlConnection serves only one open data reader at a time and the
                            // loop below reuses conn.
                            list.Add(item);
                        }
                    }
                }

                // Post-process for capitalized subsequent expenditures, accumulated depreciation, and latest valuations
                foreach (var item in list)
                {
                    // Subsequent events are applied only when an as-of date is given. Without one,
                    // Cost stays exactly as read from the asset row.
                    if (effectiveDate.HasValue)
                    {
                        using (var cmdSub = new MySqlCommand(Localization2.UiStrings.kBZ(), conn))
                        {
                            cmdSub.Parameters.AddWithValue(Localization2.UiStrings.CCC(), item.AssetId);
                            cmdSub.Parameters.AddWithValue(Localization2.UiStrings.bgz(), effectiveDate.Value);
                            using (var r = cmdSub.ExecuteReader())
                            {
                                while (r.Read())
                                {
                                    // Each event row adjusts item.Cost according to its kind. For
                                    // two kinds, rows whose target code (toCode) or source code
                                    // (fromCode) matches the bxH string are skipped; rows of any
                                    // other kind are ignored.
                                    string eventKind = r.GetString(Localization2.UiStrings.byl());
                                    decimal amount = r.GetDecimal(Localization2.UiStrings.Yh());
                                    string fromCode = r.GetString(Localization2.UiStrings.CEU());
                                    string toCode = r.GetString(Localization2.UiStrings.CCO());
                                    if (string.Equals(eventKind, Localization2.UiStrings.byM(), StringComparison.OrdinalIgnoreCase))
                                    {
                                        // The reduction is floored at zero, so Cost 100 with an
                                        // amount of 150 becomes 0, not -50.
                                        item.Cost = Math.Max(0m, item.Cost - amount);
                                    }
                                    else if (string.Equals(eventKind, Localization2.UiStrings.BvH(), StringComparison.OrdinalIgnoreCase) && !string.Equals(toCode, Localization2.UiStrings.bxH(), StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Increases are not capped.
                                        item.Cost += amount;
                                    }
                                    else if (string.Equals(eventKind, Localization2.UiStrings.CbT(), StringComparison.OrdinalIgnoreCase) && !string.Equals(fromCode, Localization2.UiStrings.bxH(), StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Same zero floor as the first branch: Cost 80 with an
                                        // amount of 30 gives 50, and with an amount of 90 gives 0.
                                        item.Cost = Math.Max(0m, item.Cost - amount);
                                    }
                                }
                            }
                        }
                    }

                    using (var cmdDep = new MySqlCommand(effectiveDate.HasValue ? Localization2.UiStrings.kbA() : Localization2.UiStrings.kBz(), conn))
                    {
                        cmdDep.Parameters.AddWithValue(Localization2.UiStrings.CCC(), item.AssetId);
                        if (effectiveDate.HasValue)
                        {
                            // The period is encoded as year*100+month, so a year of 1234 and a
                            // month of 5 give 123405; the day of the month plays no part here.
                            cmdDep.Parameters.AddWithValue(Localization2.UiStrings.kba(), effectiveDate.Value.Year * 100 + effectiveDate.Value.Month);
                        }
                        // Convert.ToDecimal turns a null scalar into 0 but throws on DBNull, so
                        // this step relies on the query returning a value.
                        var res = Convert.ToDecimal(cmdDep.ExecuteScalar(), CultureInfo.InvariantCulture);
                        // The result is the seed read from the asset row plus the query total,
                        // floored at zero; a seed of 0 and a query total of -20 give 0.
                        item.AccumulatedDepreciation = Math.Max(0m, item.AccumulatedDepreciation + res);
                    }

                    // Impairment calculation
                    using (var cmdImp = new MySqlCommand(effectiveDate.HasValue ? Localization2.UiStrings.kbb() : Localization2.UiStrings.kbB(), conn))
                    {
                        cmdImp.Parameters.AddWithValue(Localization2.UiStrings.CCC(), item.AssetId);
                        if (effectiveDate.HasValue)
                        {
                            cmdImp.Parameters.AddWithValue(Localization2.UiStrings.bgz(), effectiveDate.Value);
                        }
                        var impairmentBalance = Convert.ToDecimal(cmdImp.ExecuteScalar(), CultureInfo.InvariantCulture);
                        // A negative impairment balance from the query is reported as 0.
                        item.Impairment = Math.Max(0m, impairmentBalance);
                    }

                    using (var cmdVal = new MySqlCommand(effectiveDate.HasValue ? Localization2.UiStrings.kbc() : Localization2.UiStrings.kbC(), conn))
                    {
                        cmdVal.Parameters.AddWithValue(Localization2.UiStrings.CCC(), item.AssetId);
                        // The event-kind parameter is always bound to the same string, and the
                        // valuation insert and history query use that string as well.
                        cmdVal.Parameters.AddWithValue(Localization2.UiStrings.kbD(), Localization2.UiStrings.CbS());
                        if (effectiveDate.HasValue)
                        {
                            cmdVal.Parameters.AddWithValue(Localization2.UiStrings.bgz(), effectiveDate.Value);
                        }
                        using (var r2 = cmdVal.ExecuteReader())
                        {
                            // Only the first row is read, so which valuation counts as latest
                            // depends on the ordering in the query text; with no row the Last*
                            // fields stay at their defaults.
                            if (r2.Read())
                            {
                                item.LastValuationDate = r2.GetDateTime(Localization2.UiStrings.bym());
                                item.LastFairValue = r2.GetDecimal(Localization2.UiStrings.kbd());
                                item.LastValuationApproach = r2.IsDBNull(r2.GetOrdinal(Localization2.UiStrings.kbE())) ? Localization2.UiStrings.bHV() : r2.GetString(Localization2.UiStrings.kbE());
                                string rawNotes = r2.IsDBNull(r2.GetOrdinal(Localization2.UiStrings.HA())) ? string.Empty : r2.GetString(Localization2.UiStrings.HA());
                                // Prefer the typed hierarchy column; fall back to the marker in the encoded notes.
                                int? hierarchyFromCol = r2.IsDBNull(r2.GetOrdinal(Localization2.UiStrings.kbe())) ? (int?)null : r2.GetInt32(Localization2.UiStrings.kbe());
                                // A value in the typed column wins even when the notes also carry
                                // a marker; the notes are parsed only when the column is NULL.
                                int hierarchyResolved = hierarchyFromCol ?? ParseHierarchyLevel(rawNotes);
                                // Any value outside 1..3, including the 0 that ParseHierarchyLevel
                                // returns when no marker is found, becomes level 3.
                                if (hierarchyResolved < 1 || hierarchyResolved > 3) hierarchyResolved = 3;
                                item.LastHierarchyLevel = (ValuationHierarchyLevel)hierarchyResolved;
                                // The raw notes fill the valuer name, independence flag, inputs
                                // and sensitivity text on the same item.
                                MergeParsedNotes(rawNotes, item);
                            }
                        }
                    }
                }
            }
            return list;
        }

        // Extract the hierarchy level from the same encoded-notes format used by MergeParsedNotes;
        // returns 0 when the marker is absent (so the caller falls back to a default).
        internal static int ParseHierarchyLevel(string notes)
        {
            if (string.IsNullOrWhiteSpace(notes)) return 0;
            // Parts are split on ';' with empty parts dropped, and each part only on its first
            // '='. The first part whose key matches and whose value parses as 1..3 wins, so a
            // later valid marker is never read after an earlier valid one.
            foreach (var part in notes.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var tokens = part.Split(new char[] { '=' }, 2);
                if (tokens.Length == 2 && tokens[0].Trim().Equals(Localization2.UiStrings.Dfi(), StringComparison.OrdinalIgnoreCase))
                {
                    // A marker with a non-integer value or a value like 4 is passed over and the
                    // loop goes on to the next part.
                    if (int.TryParse(tokens[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int lvl)
                        && lvl >= 1 && lvl <= 3)
                        return lvl;
                }
            }
            return 0;
        }

        private static void MergeParsedNotes(string encodedNotes, InvestmentPropertyItem item)
        {
            // Null, empty or whitespace notes leave every field of item untouched.
            if (string.IsNullOrWhiteSpace(encodedNotes)) return;
            var parts = encodedNotes.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var p in parts)
            {
                // The limit of 2 keeps any further '=' inside the value, so "k=a=b" yields the
                // value "a=b". Parts without '=' are ignored.
                var tokens = p.Split(new char[] { '=' }, 2);
                if (tokens.Length == 2)
                {
                    string key = tokens[0].Trim();
                    string val = tokens[1].Trim();
                    // Keys match ignoring case, and a later part with the same key overwrites an
                    // earlier one. The independence flag needs an exact match with Ro or a
                    // case-insensitive match with BIx; any other value sets it to false.
                    if (key.Equals(Localization2.UiStrings.kbF(), StringComparison.OrdinalIgnoreCase)) item.LastValuerName = val;
                    else if (key.Equals(Localization2.UiStrings.kbf(), StringComparison.OrdinalIgnoreCase)) item.LastIsIndependentValuer = val == Localization2.UiStrings.Ro() || val.Equals(Localization2.UiStrings.BIx(), StringComparison.OrdinalIgnoreCase);
                    else if (key.Equals(Localization2.UiStrings.kbG(), StringComparison.OrdinalIgnoreCase)) item.SignificantInputs = val;
                    else if (key.Equals(Localization2.UiStrings.kbg(), StringComparison.OrdinalIgnoreCase)) item.UnobservableInputs = val;
                    else if (key.Equals(Localization2.UiStrings.kbH(), StringComparison.OrdinalIgnoreCase)) item.SensitivityNotes = val;
                }
            }
        }

        private static string BuildEncodedNotesForDb(InvestmentPropertyValuation valuation)
        {
            // Free-text values have ';' and '=' replaced by spaces, so they cannot split a part or
            // start a new key when MergeParsedNotes reads the string back.
            var sb = new System.Text.StringBuilder();
            // Hierarchy is emitted first so it survives truncation.
            sb.Append(Localization2.UiStrings.kbh()).Append(((int)valuation.HierarchyLevel).ToString(CultureInfo.InvariantCulture)).Append(Localization2.UiStrings.axF());
            // A null ValuerName appends nothing, leaving the key with an empty value.
            sb.Append(Localization2.UiStrings.kbI()).Append(valuation.ValuerName?.Replace(';', ' ')?.Replace('=', ' ')).Append(Localization2.UiStrings.axF());
            // The flag is written as Ro or RP, and the reader treats Ro as true.
            sb.Append(Localization2.UiStrings.kbi()).Append(valuation.IsIndependentValuer ? Localization2.UiStrings.Ro() : Localization2.UiStrings.RP()).Append(Localization2.UiStrings.axF());
            // The optional sections are written only when they contain non-whitespace text.
            if (!string.IsNullOrWhiteSpace(valuation.SignificantInputs)) sb.Append(Localization2.UiStrings.kbJ()).Append(valuation.SignificantInputs.Replace(';', ' ')?.Replace('=', ' ')).Append(Localization2.UiStrings.axF());
            if (!string.IsNullOrWhiteSpace(valuation.UnobservableInputs)) sb.Append(Localization2.UiStrings.kbj()).Append(valuation.UnobservableInputs.Replace(';', ' ')?.Replace('=', ' ')).Append(Localization2.UiStrings.axF());
            if (!string.IsNullOrWhiteSpace(valuation.SensitivityAnalysis)) sb.Append(Localization2.UiStrings.kbK()).Append(valuation.SensitivityAnalysis.Replace(';', ' ')?.Replace('=', ' ')).Append(Localization2.UiStrings.axF());
            if (!string.IsNullOrWhiteSpace(valuation.Notes)) sb.Append(Localization2.UiStrings.kbk()).Append(valuation.Notes.Replace(';', ' ')?.Replace('=', ' ')).Append(Localization2.UiStrings.axF());

            string encoded = sb.ToString();
            // The string is cut to at most 500 characters, so trailing sections such as the free
            // notes are the first to be lost.
            return encoded.Length > 500 ? encoded.Substring(0, 500) : encoded;
        }
        #endregion

        #region Valuation Operations

        public long RecordValuation(InvestmentPropertyValuation valuation, int userId, string connStr = null)
        {
            // The null check runs before ValidateValuation, and validation runs before any
            // connection is opened, so invalid input never touches the database.
            if (valuation == null) throw new ArgumentNullException(Localization2.UiStrings.kBr());
            InvestmentPropertyEngine.ValidateValuation(valuation);
            connStr ??= ConnStr();

            long valuationId;
            using (var conn = new MySqlConnection(connStr))
            {
                conn.Open();
                using (var tx = conn.BeginTransaction())
                {
                    try
                    {
                        // Fetch active asset details
                        string assetQuery = Localization2.UiStrings.kbL();

                        decimal cost = 0, accDep = 0;
                        int assetClassId = 0, assetAccountId = 0;
                        using (var cmd = new MySqlCommand(assetQuery, conn, tx))
                        {
                            cmd.Parameters.AddWithValue(Localization2.UiStrings.CCC(), valuation.AssetId);
                            using (var r = cmd.ExecuteReader())
                            {
                                // A missing asset row throws inside the try block, which rolls the
                                // transaction back and rethrows.
                                if (!r.Read()) throw new InvalidOperationException(Localization2.UiStrings.kbl());
                                cost = r.GetDecimal(Localization2.UiStrings.IF());
                                accDep = r.GetDecimal(Localization2.UiStrings.byF());
                                assetClassId = r.IsDBNull(r.GetOrdinal(Localization2.UiStrings.bxL())) ? 0 : r.GetInt32(Localization2.UiStrings.bxL());
                                assetAccountId = r.GetInt32(Localization2.UiStrings.byC());
                            }
                        }

                        using (var cmdSub = new MySqlCommand(Localization2.UiStrings.kbM(), conn, tx))
                        {
                            cmdSub.Parameters.AddWithValue(Localization2.UiStrings.CCC(), valuation.AssetId);
                            // The scalar from this query is added to the accumulated depreciation
                            // read from the asset row before the carrying amount is computed.
                            accDep += Convert.ToDecimal(cmdSub.ExecuteScalar(), CultureInfo.InvariantCulture);
                        }

                        string accumulatedQuery = Localization2.UiStrings.kbm();

                        decimal impairment = 0;
                        using (var cmdImp = new MySqlCommand(accumulatedQuery, conn, tx))
                        {
                            cmdImp.Parameters.AddWithValue(Localization2.UiStrings.CCC(), valuation.AssetId);
                            // Negative impairment totals are floored to 0 here, as in
                            // GetInvestmentProperties.
                            impairment = Math.Max(0m, Convert.ToDecimal(cmdImp.ExecuteScalar(), CultureInfo.InvariantCulture));
                        }

                        // These values are written onto the caller's valuation object before the
                        // insert, so they stay set even when a later step fails and the
                        // transaction rolls back.
                        valuation.Cost = cost;
                        valuation.AccumulatedDepreciation = accDep;
                        valuation.Impairment = impairment;
                        valuation.CarryingAmount = InvestmentPropertyEngine.CalculateCarryingAmount(cost, accDep, impairment);

                        string encodedNotes = BuildEncodedNotesForDb(valuation);
                        // BuildEncodedNotesForDb already returns at most 500 characters, so this
                        // length check never shortens the string further.
                        if (encodedNotes.Length > 500) encodedNotes = encodedNotes.Substring(0, 500);

                        // Insert
                        using (var cmdIns = new MySqlCommand(Localization2.UiStrings.kbN(), conn, tx))
                        {
                            cmdIns.Parameters.AddWithValue(Localization2.UiStrings.CCC(), valuation.AssetId);
                            cmdIns.Parameters.AddWithValue(Localization2.UiStrings.kbD(), Localization2.UiStrings.CbS());
                            cmdIns.Parameters.AddWithValue(Localization2.UiStrings.kbn(), valuation.ValuationDate.Date);
                            cmdIns.Parameters.AddWithValue(Localization2.UiStrings.Cdo(), valuation.FairValue);
                            // This column is always inserted as NULL.
                            cmdIns.Parameters.AddWithValue(Localization2.UiStrings.kbO(), DBNull.Value);
                            cmdIns.Parameters.AddWithValue(Localization2.UiStrings.kbo(), valuation.CarryingAmount);
                            // CapRate is stored when present; otherwise DiscountRate; otherwise
                            // NULL.
                            cmdIns.Parameters.AddWithValue(Localization2.UiStrings.kbP(), (object)valuation.CapRate ?? (object)valuation.DiscountRate ?? DBNull.Value);
                            cmdIns.Parameters.AddWithValue(Localization2.UiStrings.kbp(), valuation.ValuationApproach ?? Localization2.UiStrings.bHV());
                            // The asset class id is bound to two parameters, and the account id
                            // likewise below; a value of 0 from a NULL column becomes NULL again.
                            cmdIns.Parameters.AddWithValue(Localization2.UiStrings.kbQ(), assetClassId > 0 ? assetClassId : (object)DBNull.Value);
                            cmdIns.Parameters.AddWithValue(Localization2.UiStrings.kbq(), assetClassId > 0 ? assetClassId : (object)DBNull.Value);
                            cmdIns.Parameters.AddWithValue(Localization2.UiStrings.kbR(), assetAccountId > 0 ? assetAccountId : (object)DBNull.Value);
                            cmdIns.Parameters.AddWithValue(Localization2.UiStrings.kbr(), assetAccountId > 0 ? assetAccountId : (object)DBNull.Value);
                            cmdIns.Parameters.AddWithValue(Localization2.UiStrings.BZf(), encodedNotes);
                            // A userId of zero or less is stored as NULL, but the audit log call
                            // below still receives the raw value.
                            cmdIns.Parameters.AddWithValue(Localization2.UiStrings.aDT(), userId > 0 ? userId : (object)DBNull.Value);
                            
                            cmdIns.ExecuteNonQuery();
                            // LastInsertedId gives the auto-increment id of this insert; it is
                            // used as the audit record key and as the method's return value.
                            valuationId = cmdIns.LastInsertedId;
                        }

                        int? entryId = null;
                        string entryLookupSql = Localization2.UiStrings.kbS();

                        using (var cmdEntry = new MySqlCommand(entryLookupSql, conn, tx))
                        {
                            cmdEntry.Parameters.AddWithValue(Localization2.UiStrings.bct(), valuation.ValuationDate.Date);
                            var eRes = cmdEntry.ExecuteScalar();
                            // entryId stays null when the lookup finds no row or returns NULL, and
                            // the audit entry is then logged without a link.
                            if (eRes != null && eRes != DBNull.Value) entryId = Convert.ToInt32(eRes, CultureInfo.InvariantCulture);
                        }

                        // Log Audit Trail
                        var audit = new AuditTrailService(conn, tx);
                        // Invariant culture keeps decimal separators in the audit text the same on
                        // every machine.
                        string details = string.Format(CultureInfo.InvariantCulture, Localization2.UiStrings.kbs(), 
                            valuation.AssetId, valuation.FairValue, ((int)valuation.HierarchyLevel), valuation.ValuationApproach, valuation.ValuerName, valuation.FairValueSurplusDeficit);
                        audit.Log(Localization2.UiStrings.kbT(), Localization2.UiStrings.bYr(), valuationId.ToString(CultureInfo.InvariantCulture), details, userId, entryId);

                        // The valuation, its audit entry and all reads share one transaction, so
                        // they commit together or not at all.
                        tx.Commit();
                        // ValuationId is set on the caller's object only after a successful
                        // commit.
                        valuation.ValuationId = valuationId;
                    }
                    catch
                    {
                        // Every exception, including the missing-asset case, is rolled back and
                        // then rethrown unchanged.
                        tx.Rollback();
                        throw;
                    }
                }
            }
            return valuationId;
        }

        /// <summary>
        /// Returns every valuation row for one asset under the same event-kind parameter that
        /// RecordValuation inserts with; the row order comes from the query text.
        /// </summary>
        public List<InvestmentPropertyValuation> GetValuationHistory(int assetId, string connStr = null)
        {
            connStr ??= ConnStr();
            var list = new List<InvestmentPropertyValuation>();
            using (var conn = new MySqlConnection(connStr))
            {
                conn.Open();
                using (var cmd = new MySqlCommand(Localization2.UiStrings.kbt(), conn))
                {
                    cmd.Parameters.AddWithValue(Localization2.UiStrings.CCC(), assetId);
                    cmd.Parameters.AddWithValue(Localization2.UiStrings.kbD(), Localization2.UiStrings.CbS());
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var val = new InvestmentPropertyValuation
                            {
                                ValuationId = reader.GetInt64(Localization2.UiStrings.byL()),
                                AssetId = reader.GetInt32(Localization2.UiStrings.byA()),
                                AssetCode = reader.GetString(Localization2.UiStrings.bjO()),
                                AssetName = reader.GetString(Localization2.UiStrings.bjo()),
                                ValuationDate = reader.GetDateTime(Localization2.UiStrings.bym()),
                                FairValue = reader.GetDecimal(Localization2.UiStrings.kbd()),
                                CarryingAmount = reader.IsDBNull(reader.GetOrdinal(Localization2.UiStrings.GRd())) ? 0 : reader.GetDecimal(Localization2.UiStrings.GRd()),
                                ValuationApproach = reader.IsDBNull(reader.GetOrdinal(Localization2.UiStrings.kbE())) ? Localization2.UiStrings.bHV() : reader.GetString(Localization2.UiStrings.kbE()),
                                CapRate = reader.IsDBNull(reader.GetOrdinal(Localization2.UiStrings.kbU())) ? (decimal?)null : reader.GetDecimal(Localization2.UiStrings.kbU()),
                                UserId = reader.IsDBNull(reader.GetOrdinal(Localization2.UiStrings.tt())) ? (int?)null : reader.GetInt32(Localization2.UiStrings.tt()),
                                CreatedAt = reader.GetDateTime(Localization2.UiStrings.HB())
                            };

                            string encodedNotes = reader.IsDBNull(reader.GetOrdinal(Localization2.UiStrings.HA())) ? string.Empty : reader.GetString(Localization2.UiStrings.HA());
                            // Notes receives the whole encoded string, including the hierarchy and
                            // valuer sections, not just the free-text part.
                            val.Notes = encodedNotes;
                            // Prefer the typed hierarchy column; fall back to the marker in the encoded notes.
                            int? hierarchyFromCol = reader.IsDBNull(reader.GetOrdinal(Localization2.UiStrings.kbe())) ? (int?)null : reader.GetInt32(Localization2.UiStrings.kbe());
                            int hierarchyResolved = hierarchyFromCol 
                                ?? ParseHierarchyLevel(encodedNotes);
                            // Same fallback as in GetInvestmentProperties: a NULL column and no
                            // valid marker in the notes resolve to level 3.
                            if (hierarchyResolved < 1 || hierarchyResolved > 3) hierarchyResolved = 3;
                            val.HierarchyLevel = (ValuationHierarchyLevel)hierarchyResolved;
                            
                            // A throwaway item lets the history reuse MergeParsedNotes; only the
                            // parsed fields are copied across, and the item is then discarded.
                            var dummyItem = new InvestmentPropertyItem();
                            MergeParsedNotes(encodedNotes, dummyItem);
                            val.ValuerName = dummyItem.LastValuerName;
                            val.IsIndependentValuer = dummyItem.LastIsIndependentValuer;
                            val.SignificantInputs = dummyItem.SignificantInputs;
                            val.UnobservableInputs = dummyItem.UnobservableInputs;
                            val.SensitivityAnalysis = dummyItem.SensitivityNotes;

                            list.Add(val);
                        }
                    }
                }
            }
            return list;
        }
        #endregion

        #region Drill-Down & Transfers

        private static string CsvList(string jsonArray, string columnName)
        {
            // The LedgerOpeningKinds values are written with invariant culture and joined with the
            // jw separator to form the IN list.
            string inList = string.Join(Localization2.UiStrings.jw(), AccountBalanceAnchorSql.LedgerOpeningKinds.Select(k => k.ToString(CultureInfo.InvariantCulture)));
            // The SQL fragment is assembled by direct concatenation of columnName and jsonArray,
            // so both must already be valid SQL text.
            return Localization2.UiStrings.kbu() + columnName + Localization2.UiStrings.kbV() + jsonArray + Localization2.UiStrings.kbv() + inList + Localization2.UiStrings.bRD();
        }

        public InvestmentPropertyOperatingResult GetRentalIncomeAndExpenses(int fiscalYearId, DateTime? fromDate = null, DateTime? toDate = null, string connStr = null)
        {
            connStr ??= ConnStr();
            var res = new InvestmentPropertyOperatingResult();
            using (var conn = new MySqlConnection(connStr))
            {
                conn.Open();
                
                // Each optional filter fragment is appended only under the same condition that
                // AddParams uses to bind its parameter. Changing one without the other leaves a
                // placeholder unbound or a parameter unused.
                string filter = string.Empty;
                
                if (fiscalYearId > 0)
                {
                    filter += Localization2.UiStrings.kbW();
                }
                if (fromDate.HasValue)
                {
                    filter += Localization2.UiStrings.kbw();
                }
                if (toDate.HasValue)
                {
                    filter += Localization2.UiStrings.kbX();
                }
                // The posted-entries clause and the CsvList fragment are always appended, even
                // when no other filter applies.
                filter += PostedEntriesSqlFilter.Clause(Localization2.UiStrings.BDJ()) + Localization2.UiStrings.kbx() + CsvList(Localization2.UiStrings.BDJ(), Localization2.UiStrings.bSA());

                // Rental Income revenue earned within fiscal year range
                using (var cmd = new MySqlCommand(Localization2.UiStrings.kbY() + filter + Localization2.UiStrings.axF(), conn))
                {
                    // Both queries share the same filter text, so both get the same parameter set.
                    AddParams(cmd, fiscalYearId, fromDate, toDate);
                    res.RentalIncome = Convert.ToDecimal(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                }

                // Direct operating expenses leased properties
                using (var cmd = new MySqlCommand(Localization2.UiStrings.kby() + filter + Localization2.UiStrings.axF(), conn))
                {
                    AddParams(cmd, fiscalYearId, fromDate, toDate);
                    res.DirectOperatingExpensesLeased = Convert.ToDecimal(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
            }
            return res;
        }

        public List<InvestmentPropertyTransfer> GetTransfers(int fiscalYearId, string connStr = null, DateTime? asOfDate = null)
        {
            connStr ??= ConnStr();
            var list = new List<InvestmentPropertyTransfer>();
            using (var conn = new MySqlConnection(connStr))
            {
                conn.Open();
                
                // filter and accFilter both depend on fiscalYearId, and the fiscal-year parameter
                // is bound under the same condition.
                string filter = fiscalYearId > 0 ? Localization2.UiStrings.kbZ() : string.Empty;
                string accFilter = fiscalYearId > 0 ? Localization2.UiStrings.kbz() : string.Empty;
                string dateFilter = asOfDate.HasValue ? Localization2.UiStrings.kCA() : string.Empty;
                
                string query = Localization2.UiStrings.kCa() + filter + Localization2.UiStrings.kCB() + accFilter + dateFilter + Localization2.UiStrings.kCb();
                using (var cmd = new MySqlCommand(query, conn))
                {
                    if (fiscalYearId > 0)
                    {
                        cmd.Parameters.AddWithValue(Localization2.UiStrings.kCC(), fiscalYearId);
                    }
                    if (asOfDate.HasValue)
                    {
                        // The time of day is stripped, matching the date handling in
                        // GetInvestmentProperties.
                        cmd.Parameters.AddWithValue(Localization2.UiStrings.bgz(), asOfDate.Value.Date);
                    }
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            string fromCode = r.GetString(Localization2.UiStrings.kCc());
                            string toCode = r.GetString(Localization2.UiStrings.kCD());
                            
                            // The direction is chosen by an ordinal, case-sensitive prefix check
                            // on the destination account code alone.
                            string direction = toCode.StartsWith(Localization2.UiStrings.RS(), StringComparison.Ordinal) 
                                ? Localization2.UiStrings.kCE()
                                : Localization2.UiStrings.kCd();

                            var trp = new InvestmentPropertyTransfer
                            {
                                EventId = r.GetInt64(Localization2.UiStrings.byL()),
                                AssetId = r.GetInt32(Localization2.UiStrings.byA()),
                                AssetCode = r.GetString(Localization2.UiStrings.bjO()),
                                AssetName = r.GetString(Localization2.UiStrings.bjo()),
                                EffectiveDate = r.GetDateTime(Localization2.UiStrings.bym()),
                                TransferDirection = direction,
                                FromAccountCode = fromCode,
                                ToAccountCode = toCode,
                                Amount = r.IsDBNull(r.GetOrdinal(Localization2.UiStrings.Yh())) ? 0 : r.GetDecimal(Localization2.UiStrings.Yh()),
                                RegHeadId = r.IsDBNull(r.GetOrdinal(Localization2.UiStrings.aEb())) ? (int?)null : r.GetInt32(Localization2.UiStrings.aEb()),
                                Notes = r.IsDBNull(r.GetOrdinal(Localization2.UiStrings.HA())) ? string.Empty : r.GetString(Localization2.UiStrings.HA())
                            };
                            list.Add(trp);
                        }
                    }
                }
            }
            return list;
        }
        #endregion

        #region Disclosure Report

        /// <summary>
        /// The accounting policy is fixed to the cost model with fair-value disclosure, whatever
        /// the data says.
        /// </summary>
        public InvestmentPropertyDisclosureReport GenerateDisclosureReport(int fiscalYearId, DateTime asOfDate, string connStr = null)
        {
            var report = new InvestmentPropertyDisclosureReport
            {
                AsOfDate = asOfDate,
                FiscalYearId = fiscalYearId,
                AccountingPolicy = InvestmentPropertyAccountingPolicy.CostModelWithFairValueDisclosure
            };

            // The property figures are computed as of asOfDate, so the subsequent-event and
            // date-based adjustments in GetInvestmentProperties all apply.
            var properties = GetInvestmentProperties(connStr, asOfDate);
            foreach (var p in properties)
            {
                report.Properties.Add(p);
                report.TotalCost += p.Cost;
                report.TotalAccumulatedDepreciation += p.AccumulatedDepreciation;
                report.TotalImpairment += p.Impairment;
                report.TotalCarryingAmount += p.CarryingAmount;
                report.TotalFairValue += p.LastFairValue;
                // A property whose LastHierarchyLevel is unset still adds to TotalFairValue but to
                // none of the level totals.
                if (p.LastHierarchyLevel == ValuationHierarchyLevel.Level1) report.Level1FairValueTotal += p.LastFairValue;
                else if (p.LastHierarchyLevel == ValuationHierarchyLevel.Level2) report.Level2FairValueTotal += p.LastFairValue;
                else if (p.LastHierarchyLevel == ValuationHierarchyLevel.Level3) report.Level3FairValueTotal += p.LastFairValue;
            }

            // No start date is passed, so only the fiscal-year filter and the upper bound limit
            // the range; AddParams turns asOfDate into the following day.
            report.OperatingResult = GetRentalIncomeAndExpenses(fiscalYearId, null, asOfDate, connStr);

            var transfers = GetTransfers(fiscalYearId, connStr, asOfDate);
            foreach (var t in transfers) report.Transfers.Add(t);

            return report;
        }

        public string GenerateDisclosureCsv(InvestmentPropertyDisclosureReport report)
        {
            // Values are formatted with invariant culture. Text fields are inserted into the
            // format as-is, so commas inside names end up in the output unchanged.
            if (report == null) throw new ArgumentNullException(Localization2.UiStrings.cJS());
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(Localization2.UiStrings.kCe());

            foreach (var p in report.Properties)
            {
                sb.AppendFormat(CultureInfo.InvariantCulture, Localization2.UiStrings.kCF(),
                    p.AssetCode, p.AssetName, p.ClassName,
                    p.Cost, p.AccumulatedDepreciation, p.Impairment, p.CarryingAmount,
                    p.LastValuationDate.HasValue ? p.LastValuationDate.Value.ToString(Localization2.UiStrings.hy(), CultureInfo.InvariantCulture) : Localization2.UiStrings.EmptyMarker(),
                    p.LastFairValue,
                    ValuationApproaches.GetArabicName(p.LastValuationApproach),
                    p.LastHierarchyLevel.HasValue ? Localization2.UiStrings.CCj() + ((int)p.LastHierarchyLevel.Value) : Localization2.UiStrings.EmptyMarker(),
                    p.LastIsIndependentValuer ? Localization2.UiStrings.aj() : Localization2.UiStrings.kCf(),
                    p.FairValueSurplusDeficit,
                    p.FairValueSurplusPercentage,
                    p.SignificantInputs);
            }

            sb.AppendLine();
            sb.AppendLine(Localization2.UiStrings.kCG());
            sb.AppendFormat(CultureInfo.InvariantCulture, Localization2.UiStrings.kCg(),
                report.TotalCost, report.TotalAccumulatedDepreciation, report.TotalImpairment, report.TotalCarryingAmount, report.TotalFairValue, report.TotalFairValueSurplusDeficit,
                report.Level1FairValueTotal, report.Level2FairValueTotal, report.Level3FairValueTotal,
                report.OperatingResult.RentalIncome, report.OperatingResult.DirectOperatingExpensesLeased + report.OperatingResult.DirectOperatingExpensesVacant);

            return sb.ToString();
        }
        #endregion

        private static void AddParams(MySqlCommand cmd, int fiscalYearId, DateTime? fromDate, DateTime? toDate)
        {
            // Each parameter is added under the same condition that GetRentalIncomeAndExpenses
            // uses to append its filter fragment.
            if (fiscalYearId > 0) cmd.Parameters.AddWithValue(Localization2.UiStrings.bqp(), fiscalYearId);
            if (fromDate.HasValue) cmd.Parameters.AddWithValue(Localization2.UiStrings.bqQ(), fromDate.Value.Date);
            // The bound value is the day after toDate at midnight, so the whole of toDate is
            // included: a toDate on the last day of a month binds to the first of the next month.
            if (toDate.HasValue) cmd.Parameters.AddWithValue(Localization2.UiStrings.bqL(), toDate.Value.Date.AddDays(1));
        }
    }
}
