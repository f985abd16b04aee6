/*
 * Reconciles one account's ledger lines against an external statement balance. Each attempt is a
 * row in account_reconciliations, and its matched lines are rows in account_reconciliation_lines.
 * A caller loads candidate lines with LoadUnreconciledLines and saves the chosen line IDs and the
 * statement balance as the account's open draft through SaveDraft. Approve then re-reads that
 * draft under a row lock, re-validates every line and changes the status only when the previous
 * approved balance plus the matched net equals the statement balance to three decimals.
 * UnapproveLast turns the newest approved reconciliation back into a draft, and Audit logs both
 * status changes after they succeed.
 */
namespace RalveDor.Classes
{
    public sealed class AccountReconciliationService
    {
        /// <summary>
        /// In-memory copy of one account_reconciliations row, built only by Map; Status carries
        /// StatusDraft or StatusApproved.
        /// </summary>
        public sealed class ReconciliationInfo
        {
            public long ReconciliationID { get; set; }
            public int AccountID { get; set; }
            /// <summary>
            /// Always a date with no time part, because Map truncates the stored value with .Date.
            /// </summary>
            public System.DateTime CutoffDate { get; set; }
            public decimal StatementBalance { get; set; }
            /// <summary>
            /// Zero while the record is a draft, because SaveDraft writes 0 on insert and resets it
            /// on update; Approve stores GetLedgerBalance at the cutoff here.
            /// </summary>
            public decimal LedgerBalance { get; set; }
            /// <summary>
            /// Also zero for drafts; Approve stores the rounded sum of debit minus credit over the
            /// lines that passed validation.
            /// </summary>
            public decimal MatchedNet { get; set; }
            public byte Status { get; set; }
            /// <summary>
            /// Convert.ToString turns a database NULL into an empty string, so callers test it with
            /// IsNullOrWhiteSpace rather than for null.
            /// </summary>
            public string ExternalRef { get; set; }
            public string Notes { get; set; }
        }

        /// <summary>
        /// One REG_DETAIL row for the account joined to its reg_head, as returned by
        /// LoadUnreconciledLines.
        /// </summary>
        public sealed class LedgerLine
        {
            public int RegID { get; set; }
            public int RegHeadID { get; set; }
            public string RegHeadCode { get; set; }
            public System.DateTime CreatedDate { get; set; }
            public string RegType { get; set; }
            public string Notes { get; set; }
            public decimal Debit { get; set; }
            public decimal Credit { get; set; }
            /// <summary>
            /// Signed movement: debit 50 and credit 0 gives 50, debit 0 and credit 12.5 gives
            /// -12.5. The running statement balance adds this value, and Approve sums the same
            /// difference.
            /// </summary>
            public decimal Net { get { return this.Debit - this.Credit; } }
            /// <summary>
            /// True only when LoadUnreconciledLines was given a draft ID and that draft holds
            /// exactly one line row for this RegID.
            /// </summary>
            public bool IsMatched { get; set; }
        }

        /// <summary>
        /// Status codes stored in account_reconciliations.Status. Several SQL strings below write
        /// the literal 1 for the approved state instead of using this constant, so the value must
        /// stay equal to those literals.
        /// </summary>
        public const byte StatusDraft = 0; public const byte StatusApproved = 1;
        public const int MoneyDecimals = 3;
        /// <summary>
        /// Differences are rounded to three places before this tolerance is applied, so the
        /// smallest nonzero difference is 0.001, which is above 0.0005. EquationHolds therefore
        /// accepts only a difference of exactly zero.
        /// </summary>
        public const decimal EquationTolerance = 0.0005m;
        /// <summary>
        /// One DatabaseAccess per service instance, used by every instance method and handed to
        /// AuditTrailService.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();

        /// <summary>
        /// Midpoints round away from zero: 1.2345 becomes 1.235 and -1.2345 becomes -1.235, where
        /// the default banker's rounding would give 1.234.
        /// </summary>
        public static decimal RoundMoney(decimal value) { return System.Math.Round(value, MoneyDecimals, System.MidpointRounding.AwayFromZero); }
        /// <summary>
        /// Strict less-than, so a difference of exactly 0.0005 fails.
        /// </summary>
        public static bool EquationHolds(decimal difference) { return System.Math.Abs(difference) < EquationTolerance; }

        /// <summary>
        /// Runs the application schema check on the shared connection before the queries below
        /// touch the reconciliation tables.
        /// </summary>
        public void EnsureTables()
        {
            RalveDor.AppClasses.SystemTools.DaqiqSchemaContract.ValidateApplicationSchema(this._db, false);
        }

        /// <summary>
        /// Feeds account selection: one row per customerAccount with AccountHeadID and a display
        /// AccountName, ordered by record code then description. The LEFT JOIN keeps accounts with
        /// no matching reg_head row. The CASE contributes the bracketed header code and description
        /// only for accounts whose RegisteredHeaders is above zero.
        /// </summary>
        public System.Data.DataTable GetReconcilableAccounts()
        {
            this.EnsureTables();
            System.Data.DataTable dt = new System.Data.DataTable();
            this._db.GetData(@"SELECT a.CustAccID AS AccountHeadID,
       CONCAT(a.recordCode, ' - ', a.CustAccDesc)
         + CASE WHEN a.RegisteredHeaders>0 THEN ' (' + r.WHEAD_CODE + ' - ' + r.WHEAD_D + ')' ELSE '' END AS AccountName
FROM customerAccount a
LEFT JOIN reg_head r ON r.WHEAD_ID=a.RegisteredHeaders
ORDER BY a.recordCode, a.CustAccDesc", null, dt);
            return dt;
        }

        /// <summary>
        /// Converts a row from any of the draft or approved SELECTs into ReconciliationInfo, and
        /// all nine listed columns must be present. NULL money columns become 0 through ToDecimal,
        /// while a NULL ID, date or status makes the Convert calls throw.
        /// </summary>
        private static AccountReconciliationService.ReconciliationInfo Map(System.Data.DataRow r)
        {
            return new AccountReconciliationService.ReconciliationInfo
            {
                ReconciliationID = System.Convert.ToInt64(r["ReconciliationID"]),
                AccountID = System.Convert.ToInt32(r["AccountHeadID"]),
                CutoffDate = System.Convert.ToDateTime(r["CutoffDate"]).Date,
                StatementBalance = ToDecimal(r["StatementBalance"]),
                LedgerBalance = ToDecimal(r["LedgerBalance"]),
                MatchedNet = ToDecimal(r["MatchedNet"]),
                Status = System.Convert.ToByte(r["Status"]),
                ExternalRef = System.Convert.ToString(r["ExternalRef"]),
                Notes = System.Convert.ToString(r["Notes"])
            };
        }

        /// <summary>
        /// Returns the approved reconciliation with the latest cutoff date, breaking ties by
        /// highest ID, or null when there is none. Rows with RegHeadReversedAt set are skipped, so
        /// a reversed approval neither blocks new cutoffs in SaveDraft and Approve nor serves as
        /// the opening balance.
        /// </summary>
        public AccountReconciliationService.ReconciliationInfo GetLastApproved(int accountId)
        {
            this.EnsureTables();
            System.Data.DataTable dt = new System.Data.DataTable();
            this._db.GetData(@"SELECT ReconciliationID, AccountHeadID, CutoffDate, StatementBalance, LedgerBalance, MatchedNet, Status, ExternalRef, Notes
FROM account_reconciliations
WHERE AccountHeadID=@a AND Status=@status AND RegHeadReversedAt IS NULL
ORDER BY CutoffDate DESC, ReconciliationID DESC LIMIT 1",
                new MySql.Data.MySqlClient.MySqlParameter[] {
                    new MySql.Data.MySqlClient.MySqlParameter("@a", MySql.Data.MySqlClient.MySqlDbType.Int32){ Value=accountId },
                    new MySql.Data.MySqlClient.MySqlParameter("@status", MySql.Data.MySqlClient.MySqlDbType.Byte){ Value=StatusApproved }
                }, dt);
            return dt.Rows.Count == 0 ? null : Map(dt.Rows[0]);
        }

        /// <summary>
        /// Same ordering as GetLastApproved but for drafts, and without the RegHeadReversedAt
        /// filter. SaveDraft uses the transaction-bound overload below instead, so that its lookup
        /// runs inside its own transaction.
        /// </summary>
        public AccountReconciliationService.ReconciliationInfo GetOpenDraft(int accountId)
        {
            this.EnsureTables();
            System.Data.DataTable dt = new System.Data.DataTable();
            this._db.GetData(@"SELECT ReconciliationID, AccountHeadID, CutoffDate, StatementBalance, LedgerBalance, MatchedNet, Status, ExternalRef, Notes
FROM account_reconciliations
WHERE AccountHeadID=@a AND Status=@status
ORDER BY CutoffDate DESC, ReconciliationID DESC LIMIT 1",
                new MySql.Data.MySqlClient.MySqlParameter[] {
                    new MySql.Data.MySqlClient.MySqlParameter("@a", MySql.Data.MySqlClient.MySqlDbType.Int32){ Value=accountId },
                    new MySql.Data.MySqlClient.MySqlParameter("@status", MySql.Data.MySqlClient.MySqlDbType.Byte){ Value=StatusDraft }
                }, dt);
            return dt.Rows.Count == 0 ? null : Map(dt.Rows[0]);
        }

        /// <summary>
        /// Sums reg_head RegTot_Fy minus RegTot_By over the header-detail join for the account, up
        /// to and including the cutoff day. It returns 0 when nothing matches, because SUM over no
        /// rows yields NULL. The extra filters come as SQL text from PostedEntriesSqlFilter and
        /// AccountBalanceAnchorSql.
        /// </summary>
        public decimal GetLedgerBalance(int accountId, System.DateTime cutoffInclusive)
        {
            // The upper bound is midnight after the cutoff day with a strict less-than, so a
            // cutoff on day D at 14:30 still counts rows created on D at 23:59.
            object value = this._db.ExecuteScalar(
                "SELECT SUM(IFNULL(r.RegTot_Fy,0)-IFNULL(r.RegTot_By,0)) FROM reg_head r JOIN REG_DETAIL rd ON r.WHEAD_ID=rd.WHEAD_ID "
                + "WHERE rd.WHEAD_ID=@a" + PostedEntriesSqlFilter.Clause("rd") + AccountBalanceAnchorSql.LowerBoundClause("r", "rd") + " AND rd.Created_D<@end",
                new MySql.Data.MySqlClient.MySqlParameter[]{ new MySql.Data.MySqlClient.MySqlParameter("@a", MySql.Data.MySqlClient.MySqlDbType.Int32){ Value=accountId }, new MySql.Data.MySqlClient.MySqlParameter("@end", MySql.Data.MySqlClient.MySqlDbType.DateTime){ Value=cutoffInclusive.Date.AddDays(1) } });
            return value == null || value == System.DBNull.Value ? 0m : System.Convert.ToDecimal(value);
        }

        /// <summary>
        /// Returns the account's posted detail lines created up to the cutoff day, oldest first. It
        /// drops lines whose header appears in reg_head_reversals and lines held by an approved
        /// reconciliation line whose RegHeadReversedAt is empty. There is no lower date bound, so
        /// older lines that were never matched still appear. Passing includeDraftId flags the lines
        /// already in that draft, so a reopened draft shows its earlier selection.
        /// </summary>
        public System.Collections.Generic.List<AccountReconciliationService.LedgerLine> LoadUnreconciledLines(int accountId, System.DateTime cutoffInclusive, long? includeDraftId = null)
        {
            this.EnsureTables();
            // Without a draft, IsMatched is the constant 0. With one, it is the count of that
            // draft's rows for the line, which the mapping below treats as matched only when it
            // equals exactly 1.
            string missingColumns = includeDraftId == null ? "(SELECT 0)" : "(SELECT COUNT(*) FROM account_reconciliation_lines x WHERE x.ReconciliationID=@draft AND x.RegID=rd.RegID)";
            // Placeholder {0} receives the IsMatched expression, {1} the posted-entries clause
            // appended right after the account filter, and {2} the byte 1 written as text for the
            // MelroliaPeriodStatus test.
            string sql = string.Format(@"SELECT rd.RegID, rd.WHEAD_ID AS RegHeadID, IFNULL(r.WHEAD_CODE,'') AS RegHeadCode, rd.Created_D, IFNULL(r.RegType,'') AS RegType,
       IFNULL(r.Notes,'') AS Notes, IFNULL(rd.Debit,0) AS Debit, IFNULL(rd.Credit,0) AS Credit, {0} AS IsMatched
FROM REG_DETAIL rd JOIN reg_head r ON r.WHEAD_ID=rd.WHEAD_ID
WHERE rd.WHEAD_ID=@a{1} AND r.MelroliaPeriodStatus={2} AND NOT EXISTS (SELECT 1 FROM reg_head_reversals v WHERE v.ReversedRegHeadID=r.WHEAD_ID)
  AND NOT EXISTS (SELECT 1 FROM account_reconciliation_lines l2 JOIN account_reconciliations a2 ON a2.ReconciliationID=l2.ReconciliationID WHERE l2.AccountHeadID=@a AND l2.RegID=rd.RegID AND l2.RegHeadReversedAt IS NULL AND a2.Status=1)
  AND rd.Created_D<@end ORDER BY rd.Created_D,rd.RegID", missingColumns, PostedEntriesSqlFilter.Clause("rd"), System.Convert.ToByte(1));
            System.Collections.Generic.List<MySql.Data.MySqlClient.MySqlParameter> parameters = new System.Collections.Generic.List<MySql.Data.MySqlClient.MySqlParameter>();
            parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@a", MySql.Data.MySqlClient.MySqlDbType.Int32){ Value=accountId });
            parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@end", MySql.Data.MySqlClient.MySqlDbType.DateTime){ Value=cutoffInclusive.Date.AddDays(1) });
            // @draft is added only when the IsMatched subquery refers to it.
            if (includeDraftId != null) parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@draft", MySql.Data.MySqlClient.MySqlDbType.Int64){ Value=includeDraftId.Value });
            System.Data.DataTable dt = new System.Data.DataTable();
            this._db.GetData(sql, parameters.ToArray(), dt);
            // Notes pass through JournalNoteDisplay.Clean before display; NULL debit or credit has
            // already become 0 through IFNULL in the SELECT.
            return System.Linq.Enumerable.ToList<AccountReconciliationService.LedgerLine>(System.Linq.Enumerable.Select(System.Data.DataTableExtensions.AsEnumerable(dt), r => new AccountReconciliationService.LedgerLine
            {
                RegID = System.Convert.ToInt32(r["RegID"]), RegHeadID = System.Convert.ToInt32(r["RegHeadID"]), RegHeadCode = System.Convert.ToString(r["RegHeadCode"]) ?? string.Empty, CreatedDate = System.Convert.ToDateTime(r["Created_D"]),
                RegType = System.Convert.ToString(r["RegType"]) ?? string.Empty, Notes = JournalNoteDisplay.Clean(System.Convert.ToString(r["Notes"])), Debit = ToDecimal(r["Debit"]), Credit = ToDecimal(r["Credit"]), IsMatched = r["IsMatched"] != System.DBNull.Value && System.Convert.ToInt64(r["IsMatched"]) == 1L
            }));
        }

        /// <summary>
        /// Builds a display statement: an opening row with the last approved statement balance, or
        /// 0 with placeholder text when there is none, then one row per unreconciled line with a
        /// running balance. For example, opening 100.000, then a line with debit 30 gives 130.000,
        /// then a line with credit 12.3456 gives 117.654 after rounding. Dates are stored as
        /// day-month-year text.
        /// </summary>
        public System.Data.DataTable BuildStatementSinceLastReconciliation(int accountId, System.DateTime toDateInclusive)
        {
            System.Data.DataTable dt = new System.Data.DataTable();
            dt.Columns.Add("Date", typeof(string)); dt.Columns.Add("HeadCode", typeof(string)); dt.Columns.Add("RegType", typeof(string)); dt.Columns.Add("Notes", typeof(string));
            dt.Columns.Add("Debit", typeof(decimal)); dt.Columns.Add("Credit", typeof(decimal)); dt.Columns.Add("Balance", typeof(decimal));
            AccountReconciliationService.ReconciliationInfo last = this.GetLastApproved(accountId);
            // Starts from the approved statement balance, the same base that Approve uses as
            // previousBalance.
            decimal balance = last == null ? 0m : last.StatementBalance;
            System.Data.DataRow open = dt.NewRow();
            open["Date"] = last == null ? "—" : last.CutoffDate.ToString("dd-MM-yyyy"); open["HeadCode"] = "—"; open["RegType"] = "Opening balance";
            open["Notes"] = last == null ? "No approved reconciliation" : "Last reconciliation (" + (string.IsNullOrWhiteSpace(last.ExternalRef) ? "—" : last.ExternalRef) + ")";
            open["Debit"] = 0m; open["Credit"] = 0m; open["Balance"] = balance; dt.Rows.Add(open);
            // No draft ID is passed, so IsMatched is always false here and lines already chosen in
            // an open draft are still listed.
            System.Collections.Generic.IEnumerable<AccountReconciliationService.LedgerLine> lines = this.LoadUnreconciledLines(accountId, toDateInclusive);
            foreach (AccountReconciliationService.LedgerLine l in lines)
            {
                // Rounding at every step keeps each displayed balance at three decimals.
                balance = RoundMoney(balance + l.Net);
                System.Data.DataRow r = dt.NewRow();
                r["Date"] = l.CreatedDate.ToString("dd-MM-yyyy"); r["HeadCode"] = l.RegHeadCode; r["RegType"] = l.RegType; r["Notes"] = l.Notes;
                r["Debit"] = l.Debit; r["Credit"] = l.Credit; r["Balance"] = balance;
                dt.Rows.Add(r);
            }
            return dt;
        }

        /// <summary>
        /// Creates or overwrites the account's open draft and replaces its line set with
        /// matchedRegIds, all inside one transaction, then returns the draft ID. The cutoff must
        /// fall strictly after the last approved cutoff. A null or empty ID list still saves a
        /// header with no lines, which Approve later refuses.
        /// </summary>
        public long SaveDraft(int accountId, System.DateTime cutoffDate, decimal statementBalance, string externalRef, string notes, System.Collections.Generic.IEnumerable<int> matchedRegIds, int userId)
        {
            this.EnsureTables();
            AccountReconciliationService.ReconciliationInfo approved = this.GetLastApproved(accountId);
            // Only the date parts are compared, so a cutoff on the same day as the last approval
            // is rejected; Approve repeats this check under its lock.
            if (approved != null && cutoffDate.Date <= approved.CutoffDate)
            {
                throw new System.InvalidOperationException(string.Format("نقطة المطابقة {0:dd-MM-yyyy} يجب أن تكون بعد آخر مطابقة معتمدة {1:dd-MM-yyyy}.", cutoffDate, approved.CutoffDate) + System.Environment.NewLine + "لحفظ تصحيح عند تاريخ سابق، ألغِ المطابقة السابقة أولاً.");
            }
            long draftId = 0;
            // Duplicates are dropped so each RegID is inserted once, which keeps the IsMatched
            // count in LoadUnreconciledLines at exactly 1 for chosen lines.
            System.Collections.Generic.List<int> ids = System.Linq.Enumerable.ToList<int>(System.Linq.Enumerable.Distinct<int>(matchedRegIds ?? System.Linq.Enumerable.Empty<int>()));
            this._db.InTransaction(delegate(MySql.Data.MySqlClient.MySqlConnection c, MySql.Data.MySqlClient.MySqlTransaction t)
            {
                // Read through the transaction, so the draft lookup and the writes below share one
                // connection and transaction.
                AccountReconciliationService.ReconciliationInfo existing = this.GetOpenDraft(accountId, t);
                if (existing == null)
                {
                    // LAST_INSERT_ID on the same command returns the new ReconciliationID. The
                    // money fields start at 0 until Approve computes them.
                    using (MySql.Data.MySqlClient.MySqlCommand m = new MySql.Data.MySqlClient.MySqlCommand(@"INSERT INTO account_reconciliations (AccountHeadID,CutoffDate,StatementBalance,LedgerBalance,MatchedNet,ExternalRef,Notes,Status,CreatedBy,ModifiedBy,ModifiedAt) VALUES(@a,@date,@stmt,0,0,@ref,@notes,@status,@u,@u,NOW()); SELECT LAST_INSERT_ID();", c, t))
                    {
                        m.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@a", MySql.Data.MySqlClient.MySqlDbType.Int32){ Value=accountId }); m.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@date", MySql.Data.MySqlClient.MySqlDbType.Date){ Value=cutoffDate.Date }); m.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@stmt", MySql.Data.MySqlClient.MySqlDbType.Decimal){ Value=statementBalance }); m.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@ref", MySql.Data.MySqlClient.MySqlDbType.VarChar){ Value=externalRef ?? string.Empty }); m.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@notes", MySql.Data.MySqlClient.MySqlDbType.VarChar){ Value=notes ?? string.Empty }); m.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@status", MySql.Data.MySqlClient.MySqlDbType.Byte){ Value=StatusDraft }); m.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@u", MySql.Data.MySqlClient.MySqlDbType.Int32){ Value=userId });
                        draftId = System.Convert.ToInt64(m.ExecuteScalar());
                    }
                }
                else
                {
                    draftId = existing.ReconciliationID;
                    // The Status guard makes the update match nothing if the draft was approved
                    // after the lookup. The throw then leaves the delegate before the old lines
                    // are deleted.
                    using (MySql.Data.MySqlClient.MySqlCommand m = new MySql.Data.MySqlClient.MySqlCommand("UPDATE account_reconciliations SET CutoffDate=@date,StatementBalance=@stmt,ExternalRef=@ref,Notes=@notes,LedgerBalance=0,MatchedNet=0,ModifiedAt=NOW() WHERE ReconciliationID=@id AND Status=@status", c, t))
                    {
                        m.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@date", MySql.Data.MySqlClient.MySqlDbType.Date){ Value=cutoffDate.Date }); m.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@stmt", MySql.Data.MySqlClient.MySqlDbType.Decimal){ Value=statementBalance }); m.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@ref", MySql.Data.MySqlClient.MySqlDbType.VarChar){ Value=externalRef ?? string.Empty }); m.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@notes", MySql.Data.MySqlClient.MySqlDbType.VarChar){ Value=notes ?? string.Empty }); m.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@id", MySql.Data.MySqlClient.MySqlDbType.Int64){ Value=draftId }); m.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@status", MySql.Data.MySqlClient.MySqlDbType.Byte){ Value=StatusDraft });
                        if (m.ExecuteNonQuery() != 1) throw new System.InvalidOperationException("تمت الموافقة على مطابقة الحساب من مستخدم آخر. أعد فتح الشاشة للاطلاع على الحالة الحالية.");
                    }
                    // The old line set is removed and rebuilt from ids, so the saved lines always
                    // equal the latest selection rather than a union with earlier saves.
                    using (MySql.Data.MySqlClient.MySqlCommand m = new MySql.Data.MySqlClient.MySqlCommand("DELETE FROM account_reconciliation_lines WHERE ReconciliationID=@id", c, t)) { m.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@id", MySql.Data.MySqlClient.MySqlDbType.Int64){ Value=draftId }); m.ExecuteNonQuery(); }
                }

                foreach (int regId in ids)
                {
                    // INSERT…SELECT copies a line only when it belongs to this account, passes the
                    // posted-entries clause and its header is not in reg_head_reversals; any other
                    // ID inserts zero rows.
                    using (MySql.Data.MySqlClient.MySqlCommand m = new MySql.Data.MySqlClient.MySqlCommand("INSERT INTO account_reconciliation_lines (ReconciliationID,RegID,AccountHeadID) SELECT @rid,rd.RegID,@a FROM REG_DETAIL rd JOIN reg_head r ON r.WHEAD_ID=rd.WHEAD_ID WHERE rd.RegID=@reg AND rd.WHEAD_ID=@a" + PostedEntriesSqlFilter.Clause("rd") + " AND NOT EXISTS (SELECT 1 FROM reg_head_reversals v WHERE v.ReversedRegHeadID=r.WHEAD_ID)", c, t))
                    {
                        m.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@rid", MySql.Data.MySqlClient.MySqlDbType.Int64){ Value=draftId }); m.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@reg", MySql.Data.MySqlClient.MySqlDbType.Int32){ Value=regId }); m.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@a", MySql.Data.MySqlClient.MySqlDbType.Int32){ Value=accountId });
                        // Exactly one row is required per ID, so a single foreign, unposted or
                        // reversed line makes the whole save throw inside the transaction.
                        if (m.ExecuteNonQuery() != 1) throw new System.InvalidOperationException("تعذر إضافة السطر رقم " + regId + " إلى المطابقة لأنه لا ينتمي إلى الحساب المحدد." + System.Environment.NewLine + "أعد فتح لوحة المطابقة وحاول مرة أخرى.");
                    }
                }
            });
            return draftId;
        }

        /// <summary>
        /// Transaction-bound twin of the public GetOpenDraft, with the same SQL and ordering. It
        /// runs on transaction.Connection so that SaveDraft's read is part of SaveDraft's
        /// transaction.
        /// </summary>
        private AccountReconciliationService.ReconciliationInfo GetOpenDraft(int accountId, MySql.Data.MySqlClient.MySqlTransaction transaction)
        {
            System.Data.DataTable dt = new System.Data.DataTable();
            using (MySql.Data.MySqlClient.MySqlCommand cmd = new MySql.Data.MySqlClient.MySqlCommand("SELECT ReconciliationID, AccountHeadID, CutoffDate, StatementBalance, LedgerBalance, MatchedNet, Status, ExternalRef, Notes FROM account_reconciliations WHERE AccountHeadID=@a AND Status=@status ORDER BY CutoffDate DESC, ReconciliationID DESC LIMIT 1", transaction.Connection, transaction))
            {
                cmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@a", MySql.Data.MySqlClient.MySqlDbType.Int32){ Value=accountId }); cmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@status", MySql.Data.MySqlClient.MySqlDbType.Byte){ Value=StatusDraft });
                using (MySql.Data.MySqlClient.MySqlDataAdapter da = new MySql.Data.MySqlClient.MySqlDataAdapter(cmd)) { da.Fill(dt); }
            }
            return dt.Rows.Count == 0 ? null : Map(dt.Rows[0]);
        }

        /// <summary>
        /// Approves a draft and returns null on success, or a message explaining why not. Inside
        /// one transaction it locks the header row, checks that the row is still a draft with a
        /// cutoff after the last approval, reloads and validates each matched line, tests the
        /// balance equation, and finally updates the row with a draft-status guard. Every failure
        /// path returns from the delegate before the final UPDATE, so nothing is written on error.
        /// </summary>
        public string Approve(long reconciliationId, int userId)
        {
            this.EnsureTables();
            string error = null;
            this._db.InTransaction(delegate(MySql.Data.MySqlClient.MySqlConnection c, MySql.Data.MySqlClient.MySqlTransaction t)
            {
                System.Data.DataTable dt = new System.Data.DataTable();
                // FOR UPDATE holds the row until the transaction ends, so two concurrent approvals
                // of one draft run one after the other and the second sees a status that is no
                // longer draft.
                using (MySql.Data.MySqlClient.MySqlCommand cmd = new MySql.Data.MySqlClient.MySqlCommand("SELECT * FROM account_reconciliations WHERE ReconciliationID=@id FOR UPDATE", c, t))
                {
                    cmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@id", MySql.Data.MySqlClient.MySqlDbType.Int64){ Value=reconciliationId });
                    using (MySql.Data.MySqlClient.MySqlDataAdapter da = new MySql.Data.MySqlClient.MySqlDataAdapter(cmd)) { da.Fill(dt); }
                }
                if (dt.Rows.Count == 0) { error = "مطابقة الحساب غير موجودة أو حذفها مستخدم آخر."; return; }
                System.Data.DataRow h = dt.Rows[0];
                if (System.Convert.ToByte(h["Status"]) != StatusDraft) { error = "تمت الموافقة على مطابقة الحساب من مستخدم آخر. أعد فتح الشاشة للاطلاع على الحالة الحالية."; return; }
                int accountId = System.Convert.ToInt32(h["AccountHeadID"]);
                System.DateTime cutoff = System.Convert.ToDateTime(h["CutoffDate"]).Date;
                decimal statementBalance = ToDecimal(h["StatementBalance"]);
                AccountReconciliationService.ReconciliationInfo approved = this.GetLastApproved(accountId);
                // The last approved statement balance, or 0 for the account's first
                // reconciliation.
                decimal previousBalance = approved == null ? 0m : approved.StatementBalance;
                if (approved != null && cutoff <= approved.CutoffDate) { error = string.Format("تاريخ المطابقة {0:dd-MM-yyyy} يجب أن يكون بعد آخر مطابقة معتمدة {1:dd-MM-yyyy}.", cutoff, approved.CutoffDate); return; }
                System.Data.DataTable lines = new System.Data.DataTable();
                // Reloads only the lines that can still be claimed. Such a line has no
                // RegHeadReversedAt mark, appears in no other reconciliation for the account with
                // RegHeadReversedAt empty, passes the posted-entries condition, belongs to this
                // account and has a header outside reg_head_reversals. With each line it also
                // fetches the count of reg_head_recording_details rows for the RegID and the
                // header's total debit and credit.
                using (MySql.Data.MySqlClient.MySqlCommand cmd = new MySql.Data.MySqlClient.MySqlCommand(
                    @"SELECT l.RegID, rd.WHEAD_ID, rd.Created_D, rd.MelroliaSourceType,
            IFNULL(rd.Debit,0) AS Debit, IFNULL(rd.Credit,0) AS Credit,
            IFNULL(cnt.CNT,0) AS MelroliaRecordingLineCount,
            IFNULL(sums.TDR,0) AS CurrentTDebit, IFNULL(sums.TCR,0) AS CurrentTCredit
       FROM account_reconciliation_lines l
       JOIN REG_DETAIL rd ON rd.RegID=l.RegID
       JOIN reg_head r ON r.WHEAD_ID=rd.WHEAD_ID
       LEFT JOIN (SELECT LineID, COUNT(*) AS CNT FROM reg_head_recording_details GROUP BY LineID) cnt ON cnt.LineID=l.RegID
       LEFT JOIN (SELECT WHEAD_ID, SUM(IFNULL(Debit,0)) AS TDR, SUM(IFNULL(Credit,0)) AS TCR FROM REG_DETAIL GROUP BY WHEAD_ID) sums ON sums.WHEAD_ID=rd.WHEAD_ID
       WHERE l.ReconciliationID=@id AND l.RegHeadReversedAt IS NULL AND NOT EXISTS (SELECT 1 FROM account_reconciliation_lines l2 WHERE l2.AccountHeadID=@a AND l2.RegID=l.RegID AND l2.ReconciliationID<>@id AND l2.RegHeadReversedAt IS NULL) AND rd.WHEAD_ID=@a" + PostedEntriesSqlFilter.Condition("rd") + " AND NOT EXISTS (SELECT 1 FROM reg_head_reversals v WHERE v.ReversedRegHeadID=r.WHEAD_ID)",
                    c, t))
                {
                    cmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@id", MySql.Data.MySqlClient.MySqlDbType.Int64){ Value=reconciliationId }); cmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@a", MySql.Data.MySqlClient.MySqlDbType.Int32){ Value=accountId });
                    using (MySql.Data.MySqlClient.MySqlDataAdapter da = new MySql.Data.MySqlClient.MySqlDataAdapter(cmd)) { da.Fill(lines); }
                }
                // Lines filtered out above are simply absent, so a draft whose lines were all
                // claimed elsewhere or reversed stops here instead of approving with a zero net.
                if (lines.Rows.Count == 0) { error = "جميع السطور مغلقة بمطابقة أخرى أو ملغاة. لا يمكن اعتماد مطابقة فارغة للحساب."; return; }
                System.Collections.Generic.List<string> invalidMatches = new System.Collections.Generic.List<string>();
                decimal matchedNet = 0m;
                foreach (System.Data.DataRow line in lines.Rows)
                {
                    int regId = System.Convert.ToInt32(line["RegID"]);
                    if (line["WHEAD_ID"] == System.DBNull.Value) { invalidMatches.Add(string.Format("سطر التسجيل {0}: القيد لم يعد مطابقاً للتسجيل.", regId)); continue; }
                    decimal debit = ToDecimal(line["Debit"]);
                    decimal credit = ToDecimal(line["Credit"]);
                    // Compares the line's own debit and credit with the totals over all details
                    // under its header, allowing 0.005 either way. A header whose totals differ
                    // from this one line is therefore reported as invalid.
                    if (System.Math.Abs(debit - ToDecimal(line["CurrentTDebit"])) > 0.005m || System.Math.Abs(credit - ToDecimal(line["CurrentTCredit"])) > 0.005m) { invalidMatches.Add(string.Format("التسجيل {0}: القيد لم يعد مطابقاً للتسجيل.", regId)); continue; }
                    // A line created on a later day than the cutoff is rejected; a NULL creation
                    // date skips this check.
                    if (line["Created_D"] != System.DBNull.Value && System.Convert.ToDateTime(line["Created_D"]).Date > cutoff) { invalidMatches.Add(string.Format("التسجيل {0}: التسجيل لا يقع داخل فترة المطابقة المحددة.", regId)); continue; }
                    // The count comes through IFNULL, so a line with no reg_head_recording_details
                    // rows yields 0 and is rejected here.
                    if (line["MelroliaRecordingLineCount"] != System.DBNull.Value && System.Convert.ToInt32(line["MelroliaRecordingLineCount"]) == 0) { invalidMatches.Add(string.Format("التسجيل {0}: إعادة التسجيل غير مدعومة.", regId)); continue; }
                    // Only lines that pass every check add to matchedNet.
                    matchedNet += debit - credit;
                }
                // All invalid lines are collected before failing. The message lists at most ten,
                // so 13 invalid lines show ten entries plus a note counting the other 3.
                if (invalidMatches.Count > 0) { error = "لا يمكن اعتماد مطابقة الحساب لوجود سطور لم تعد صالحة للمطابقة:" + System.Environment.NewLine + string.Join(System.Environment.NewLine, System.Linq.Enumerable.Take<string>(invalidMatches, 10)) + (invalidMatches.Count>10 ? System.Environment.NewLine + string.Format("و {0} سطر إضافي", invalidMatches.Count-10) : string.Empty) + System.Environment.NewLine + "أعد تحميل القائمة ثم راجع السطور المضافة."; return; }
                matchedNet = RoundMoney(matchedNet);
                // Example: previous 100.000 and matched 25.500 give expected 125.500. A statement
                // of 125.500 gives difference 0 and passes, while 125.501 gives 0.001 and fails.
                decimal expected = RoundMoney(previousBalance + matchedNet);
                decimal difference = RoundMoney(statementBalance - expected);
                if (!EquationHolds(difference)) { error = "المطابقة بعد إعادة التحقق:" + System.Environment.NewLine + string.Format("رصيد السابق = {0:N2}", previousBalance) + System.Environment.NewLine + string.Format("مجموع السطور المطابقة = {0:N2}", matchedNet) + System.Environment.NewLine + string.Format("المتوقع = {0:N2} | رصيد كشف الحساب = {1:N2} | الفرق = {2:N2}", expected, statementBalance, difference) + System.Environment.NewLine + System.Environment.NewLine + "تمت إضافة مطابقة آخر أثناء العملية." + System.Environment.NewLine + "لم يتم حفظ التعديل." + System.Environment.NewLine + "أعد تحميل لوحة المطابقة." + System.Environment.NewLine + "اعتمد آخر حالة بعد مراجعتها."; return; }
                // Stored on the approved row; the ledger balance takes no part in the pass or fail
                // decision above.
                decimal ledgerBalance = this.GetLedgerBalance(accountId, cutoff, t);
                using (MySql.Data.MySqlClient.MySqlCommand cmd = new MySql.Data.MySqlClient.MySqlCommand("UPDATE account_reconciliations SET Status=@approved, MatchedNet=@match, LedgerBalance=@ledger, VarianceBalancingTotal=@varTotal, ApprovedAt=NOW(), ApprovedBy=@u, ModifiedBy=@u, ModifiedAt=NOW() WHERE ReconciliationID=@id AND Status=@draft", c, t))
                {
                    cmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@approved", MySql.Data.MySqlClient.MySqlDbType.Byte){ Value=StatusApproved });
                    cmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@match", MySql.Data.MySqlClient.MySqlDbType.Decimal){ Value=matchedNet });
                    cmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@ledger", MySql.Data.MySqlClient.MySqlDbType.Decimal){ Value=ledgerBalance });
                    // Since EquationHolds accepted a value rounded to three decimals, the
                    // difference stored here is zero.
                    cmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@varTotal", MySql.Data.MySqlClient.MySqlDbType.Decimal){ Value=difference });
                    cmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@u", MySql.Data.MySqlClient.MySqlDbType.Int32){ Value=userId }); cmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@id", MySql.Data.MySqlClient.MySqlDbType.Int64){ Value=reconciliationId }); cmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@draft", MySql.Data.MySqlClient.MySqlDbType.Byte){ Value=StatusDraft });
                    // The draft-status guard backs up the row lock; zero affected rows gives the
                    // same concurrent-approval message.
                    if (cmd.ExecuteNonQuery() != 1) { error = "تمت الموافقة على مطابقة الحساب من مستخدم آخر. أعد فتح الشاشة للاطلاع على الحالة الحالية."; return; }
                }
            });
            // Runs after InTransaction returns and only when no error was set.
            if (error == null) this.Audit("Approve", reconciliationId, userId, null);
            return error;
        }

        /// <summary>
        /// Same SQL as the public GetLedgerBalance, but executed on the given transaction's
        /// connection so Approve reads within its own transaction; keep the two query strings
        /// identical.
        /// </summary>
        private decimal GetLedgerBalance(int accountId, System.DateTime cutoffInclusive, MySql.Data.MySqlClient.MySqlTransaction transaction)
        {
            string sql = "SELECT SUM(IFNULL(r.RegTot_Fy,0)-IFNULL(r.RegTot_By,0)) FROM reg_head r JOIN REG_DETAIL rd ON r.WHEAD_ID=rd.WHEAD_ID WHERE rd.WHEAD_ID=@a" + PostedEntriesSqlFilter.Clause("rd") + AccountBalanceAnchorSql.LowerBoundClause("r", "rd") + " AND rd.Created_D<@end";
            using (MySql.Data.MySqlClient.MySqlCommand cmd = new MySql.Data.MySqlClient.MySqlCommand(sql, transaction.Connection, transaction))
            {
                cmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@a", MySql.Data.MySqlClient.MySqlDbType.Int32){ Value=accountId }); cmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@end", MySql.Data.MySqlClient.MySqlDbType.DateTime){ Value=cutoffInclusive.Date.AddDays(1) });
                object value = cmd.ExecuteScalar();
                return value == null || value == System.DBNull.Value ? 0m : System.Convert.ToDecimal(value);
            }
        }

        /// <summary>
        /// Turns the newest active approved reconciliation back into a draft, recording who did it,
        /// when and why, and returns null on success or a message. The reason must be at least 10
        /// characters after trimming, so a reason that trims to "short" fails. Matched lines are
        /// left in place, so the reopened record keeps its selection and can be edited through
        /// SaveDraft or approved again.
        /// </summary>
        public string UnapproveLast(int accountId, int userId, string reason)
        {
            this.EnsureTables();
            if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 10) return "اكتب سبب الإلغاء لا يقل عن 10 أحرف (سطر واحد على الأقل).";
            AccountReconciliationService.ReconciliationInfo last = this.GetLastApproved(accountId);
            if (last == null) return "لا توجد مطابقة معتمدة نشطة لإلغائها.";
            // The WHERE repeats the approved-status and RegHeadReversedAt checks, so a record
            // changed after GetLastApproved read it is left alone and rows comes back 0.
            int rows = this._db.ExecuteNonQuery("UPDATE account_reconciliations SET Status=@draft,UnapprovedAt=NOW(),UnapprovedBy=@u,UnapprovedReason=@reason,ModifiedAt=NOW(),ModifiedBy=@u WHERE ReconciliationID=@id AND Status=@approved AND RegHeadReversedAt IS NULL", new MySql.Data.MySqlClient.MySqlParameter[]{ new MySql.Data.MySqlClient.MySqlParameter("@draft", MySql.Data.MySqlClient.MySqlDbType.Byte){ Value=StatusDraft }, new MySql.Data.MySqlClient.MySqlParameter("@u", MySql.Data.MySqlClient.MySqlDbType.Int32){ Value=userId }, new MySql.Data.MySqlClient.MySqlParameter("@reason", MySql.Data.MySqlClient.MySqlDbType.VarChar){ Value=reason.Trim() }, new MySql.Data.MySqlClient.MySqlParameter("@id", MySql.Data.MySqlClient.MySqlDbType.Int64){ Value=last.ReconciliationID }, new MySql.Data.MySqlClient.MySqlParameter("@approved", MySql.Data.MySqlClient.MySqlDbType.Byte){ Value=StatusApproved } });
            if (rows != 1) return "تعذر تحويل المطابقة إلى مسودة. قد تكون تمت العملية من مستخدم آخر، أو المطابقة مغلقة بقيد عكسي.";
            // The audit note carries the reason as given, without trimming.
            this.Audit("Unapprove", last.ReconciliationID, userId, reason);
            return null;
        }

        /// <summary>
        /// Returns, as a string, the ID of an active approved reconciliation with a line whose
        /// RegID equals the argument, or null when there is none. When several match, LIMIT 1
        /// without ORDER BY returns any one of them. With a transaction, the query runs on that
        /// transaction's connection; otherwise a fresh DatabaseAccess is used.
        /// </summary>
        public static string FindApprovedReconciliationForRegHead(int regHeadId, MySql.Data.MySqlClient.MySqlTransaction transaction = null)
        {
            object value;
            const string sql = "SELECT ar.ReconciliationID FROM account_reconciliations ar JOIN account_reconciliation_lines l ON l.ReconciliationID=ar.ReconciliationID WHERE l.RegHeadReversedAt IS NULL AND ar.Status=1 AND ar.RegHeadReversedAt IS NULL AND l.RegID=@r LIMIT 1";
            if (transaction != null)
            {
                using (MySql.Data.MySqlClient.MySqlCommand cmd = new MySql.Data.MySqlClient.MySqlCommand(sql, transaction.Connection, transaction))
                {
                    cmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@r", MySql.Data.MySqlClient.MySqlDbType.Int32){ Value=regHeadId });
                    value = cmd.ExecuteScalar();
                }
            }
            else
            {
                value = new DatabaseAccess().ExecuteScalar(sql, new MySql.Data.MySqlClient.MySqlParameter[]{ new MySql.Data.MySqlClient.MySqlParameter("@r", MySql.Data.MySqlClient.MySqlDbType.Int32){ Value=regHeadId } });
            }
            return value == null || value == System.DBNull.Value ? null : System.Convert.ToString(value);
        }


        /// <summary>
        /// Converts database values to decimal. Null and DBNull give 0, and a value whose text
        /// parses as a decimal in the current culture is taken from that text. Anything else falls
        /// back to Convert.ToDecimal, which throws for values it cannot convert.
        /// </summary>
        private static decimal ToDecimal(object value)
        {
            if (value == null || value == System.DBNull.Value) return 0m;
            decimal result;
            if (!decimal.TryParse(System.Convert.ToString(value), out result))
                result = System.Convert.ToDecimal(value);
            return result;
        }

        /// <summary>
        /// Writes a StatusChange entry under AccountReconciliation with the action and, when notes
        /// are given, " - " followed by the notes. Any exception is swallowed, so an audit failure
        /// never reports an already committed approval or unapproval as failed.
        /// </summary>
        private void Audit(string action, long recordId, int userId, string notes)
        {
            try { new AuditTrailService(this._db).Log("AccountReconciliation", "StatusChange", System.Convert.ToString(recordId), action + (string.IsNullOrWhiteSpace(notes) ? string.Empty : " - " + notes), userId, 0, null); }
            catch (System.Exception) { }
        }
    }
}
