/*
 * Loads, saves and deletes a sanad: one header row in accsanad, its lines in accsanaddetail, and
 * the acchead rows tied to it. Callers fill the public properties and Dt_Details, then call
 * Insert, Update or Delete. Each parameterless form opens its own transaction through
 * xClsDb.InTransaction, and the overloads that take a MySqlTransaction join a caller's
 * transaction. Before any write, the exchange rate is resolved and written back into the currency
 * properties, so the header and every line carry the same rate. Insert numbers the sanad under a
 * MySQL named lock, Update checks ShRef and then replaces all lines, and Delete runs period-lock,
 * reconciliation and cash guards before removing the linked acchead rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.Classes.Classes_General;
using RalveDor.AppForms.Settings;
using RalveDor.Models;
using UiStrings = Localization2.UiStrings;

namespace RalveDor
{
    /// <summary>
    /// Derives from ClsStatic, which supplies the xClsDb and xSqlStr members used throughout; one
    /// instance holds one sanad's header state and its lines table.
    /// </summary>
    public class Sanad : ClsStatic
    {
        /// <summary>
        /// Stored text of the project accounting mode. NormalizeProjectAccountingMode keeps only
        /// this value and the next three when writing, and stores anything else as Normal.
        /// </summary>
        public const string ProjectAccountingModeNormal = "Normal";
        public const string ProjectAccountingModeAdvanceReceipt = "ProjectAdvanceReceipt";
        public const string ProjectAccountingModeCapitalizedPayment = "ProjectCapitalizedPayment";
        public const string ProjectAccountingModeProjectExpensePayment = "ProjectExpensePayment";
        // Modes the posting code (Regs) also checks; their stored text was not shipped: each is its own name.
        public const string ProjectAccountingModeProfitCenterOnly = "ProjectAccountingModeProfitCenterOnly";
        public const string ProjectAccountingModeWipAccount = "ProjectAccountingModeWipAccount";
        public const string ProjectAccountingModeRevenueRecognition = "ProjectAccountingModeRevenueRecognition";
        public const string ProjectAccountingModePostCompletion = "ProjectAccountingModePostCompletion";

        /// <summary>
        /// The alias members repeat the values 1 and 2, so turning such a value back into a name
        /// (ToString, Enum.GetName) can give either name; compare by value, not by name.
        /// </summary>
        public enum TasdedDiscountKind
        {
            None = 0,
            AllowedSale = 1,
            EarnedPurchase = 2,
            // The settlement screen's names: a collection gives an allowed discount, a payment an earned one.
            SalesOrVoucher = AllowedSale,
            PurchaseOrCash = EarnedPurchase
        }

        /// <summary>
        /// Starts from the application's current cost center. BindHeaderFromDataTable overwrites it
        /// with the stored value, or with 0 when that column is absent or null. A value of 0 or
        /// less is written as NULL.
        /// </summary>
        public int CenterID { get; set; } = global::App.AppSettings2.Default.CurrentCostCenterID;
        /// <summary>
        /// Passed as the requested rate to the rate lookup and then replaced by the rate it
        /// returns.
        /// </summary>
        public decimal ExchangeRate { get; set; } = 1m;
        public string ProjectAccountingMode { get; set; } = ProjectAccountingModeNormal;

        [Key]
        public int ShID { get; set; }
        /// <summary>
        /// Taken from ClsMain.GetRefCode on every insert. It is matched against acchead.RegsHRef
        /// when the postings are deleted, and ValidateExpectedSanadRef uses it as the concurrency
        /// token on update.
        /// </summary>
        public long ShRef { get; set; }
        [Required]
        [MaxLength(20)]
        public string ShCode { get; set; }
        [Required]
        public DateTime ShDate { get; set; }
        /// <summary>
        /// Picks the code prefix: 1 and 2 have their own resource prefixes, and every other value
        /// shares the auto prefix.
        /// </summary>
        public int ShType { get; set; }
        /// <summary>
        /// When true, deleting acchead rows skips the negative cash balance check.
        /// </summary>
        public bool AllowNegativeCashOverride { get; set; }
        [Required]
        public int ShCashBoxID { get; set; }
        public string ShNotes { get; set; }
        [MaxLength(100)]
        public string ShNoPaper { get; set; }
        [Required]
        public int UserID { get; set; }
        public int FiscalYearID { get; set; }
        /// <summary>
        /// Null or 0 means not yet resolved; PushAppliedExchangeRateToSession fills this and
        /// BaseCurrencyID before anything is written.
        /// </summary>
        public int? CurrencyID { get; set; }
        public int? BaseCurrencyID { get; set; }
        public DateTime? RateDate { get; set; }
        public string RateType { get; set; }
        /// <summary>
        /// Set only when the rate lookup returns a positive ID, and written as NULL when null or
        /// not positive.
        /// </summary>
        public long? ExchangeRateID { get; set; }
        public string RateSource { get; set; }
        public string EntrySource { get; set; }

        public int SbID { get; set; }
        public int ShID_FK { get; set; }
        public decimal SbAmount { get; set; }
        public decimal SbAmountFC { get; set; }
        public int SbAccID { get; set; }
        public string SbNotes { get; set; }

        /// <summary>
        /// Data_Get and Data_Get_WithID assign new tables here on each load, so references to an
        /// older table keep the old rows.
        /// </summary>
        public DataTable Dt_Get = new DataTable();
        public DataTable Dt_Get_WithID = new DataTable();
        /// <summary>
        /// Lines that Insert and Update write. Data_Get_Details replaces the table, and
        /// AddDetailRow appends to it.
        /// </summary>
        public DataTable Dt_Details = new DataTable();

        private readonly CashFlowClassifierService _cashFlowClassifier = new CashFlowClassifierService();
        private readonly CashFlowSyncService _cashFlowSync = new CashFlowSyncService();
        private readonly PostingAccountSettingsService _postingSettings = new PostingAccountSettingsService();
        /// <summary>
        /// Used here only for GetRefCode when a header is inserted.
        /// </summary>
        private readonly ClsMain xClsMain = ClsMain.Instance;
        private MultiCurrencyDbCompat _currencyCompat;

        /// <summary>
        /// Created on first use with this instance's xClsDb and then reused.
        /// </summary>
        private MultiCurrencyDbCompat CurrencyCompat
        {
            get { return _currencyCompat ?? (_currencyCompat = new MultiCurrencyDbCompat(xClsDb)); }
        }

        /// <summary>
        /// Resolves the currency context every write uses: the base currency (from the property,
        /// else the database default), the document currency, the rate date (ShDate when unset) and
        /// the rate. EnsureUsableOrThrow stops the write before the IDs and rate are changed. This
        /// method runs again from each insert and parameter builder, and once BaseCurrencyID and
        /// RateDate are set, later calls start from those values.
        /// </summary>
        private void PushAppliedExchangeRateToSession()
        {
            var baseCurrencyId = BaseCurrencyID ?? 0;
            if (baseCurrencyId <= 0)
            {
                baseCurrencyId = CurrencyCompat.ResolveBaseCurrencyId();
            }

            var currencyId = CurrencyCompat.ResolveDocumentCurrencyId(CurrencyID, baseCurrencyId);
            // RateDate is fixed on the first call, so changing ShDate afterwards does not move it.
            if (!RateDate.HasValue)
            {
                RateDate = ShDate;
            }

            // The current ExchangeRate goes in as the requested rate; the returned Rate is what
            // all later writes use.
            var resolvedRate = CurrencyRateContract.ResolveForDocument(
                xClsDb,
                ExchangeRate,
                currencyId,
                baseCurrencyId,
                RateDate.Value,
                RateType);

            CurrencyRateContract.EnsureUsableOrThrow(
                resolvedRate.Rate,
                currencyId,
                baseCurrencyId,
                CurrencyRateContract.CurrencyLabel(xClsDb, currencyId),
                RateDate.Value);

            BaseCurrencyID = baseCurrencyId;
            CurrencyID = currencyId;
            ExchangeRate = resolvedRate.Rate;
            // A lookup that returns no positive ID leaves any ExchangeRateID already stored in
            // place.
            if (resolvedRate.ExchangeRateID.HasValue && resolvedRate.ExchangeRateID.Value > 0)
            {
                ExchangeRateID = resolvedRate.ExchangeRateID.Value;
            }

            if (string.IsNullOrWhiteSpace(RateType))
            {
                RateType = DocumentExchangeRateService.RateTypeSpot;
            }

            // Only a blank source is filled: same currency is marked as base-currency sourced, and
            // any other currency as manual.
            if (string.IsNullOrWhiteSpace(RateSource))
            {
                RateSource = currencyId == baseCurrencyId
                    ? DocumentExchangeRateService.RateSourceBaseCurrency
                    : DocumentExchangeRateService.RateSourceManual;
            }
        }

        /// <summary>
        /// Turns one line's amounts into a stored base amount and foreign amount, and puts the same
        /// base value in the debit and credit slots. For the same currency, or an unresolved one,
        /// the base comes from ResolveBaseAmount over all inputs and the foreign amount is 0. For a
        /// foreign currency, the foreign amount is amountFC when present, else the plain amount.
        /// The base is baseAmountValue when present, else it is converted from that foreign amount
        /// at ExchangeRate. Example: amount 100, no FC and base 375 in a foreign document gives
        /// (375, 375, 100).
        /// </summary>
        private (decimal BaseDebit, decimal BaseCredit, decimal ResolvedFc) ResolveAmountsForInsert(object amountValue, object amountFC, object baseAmountValue)
        {
            // Called for every line so that CurrencyID, BaseCurrencyID and ExchangeRate are
            // resolved before they are read below.
            PushAppliedExchangeRateToSession();

            var amount = MultiCurrencyDbCompat.ToDecimal(amountValue, 0m);
            var currencyId = CurrencyID ?? 0;
            var baseCurrencyId = BaseCurrencyID ?? 0;

            // An ID of 0 here means it could not be resolved, and such lines are treated like
            // base-currency lines.
            if (currencyId <= 0 || baseCurrencyId <= 0 || currencyId == baseCurrencyId)
            {
                var baseAmount = CurrencyCompat.ResolveBaseAmount(
                    amount,
                    baseAmountValue,
                    amountFC,
                    currencyId,
                    baseCurrencyId,
                    ExchangeRate);

                return (baseAmount, baseAmount, 0m);
            }

            var resolvedFc = MultiCurrencyDbCompat.HasValue(amountFC)
                ? MultiCurrencyDbCompat.ToDecimal(amountFC, amount)
                : amount;
            var resolvedBase = MultiCurrencyDbCompat.HasValue(baseAmountValue)
                ? MultiCurrencyDbCompat.ToDecimal(baseAmountValue, 0m)
                : CurrencyCompat.ResolveBaseAmount(0m, DBNull.Value, resolvedFc, currencyId, baseCurrencyId, ExchangeRate);

            return (resolvedBase, resolvedBase, resolvedFc);
        }

        /// <summary>
        /// Builds the SQL text of an amount column from the caller's column expressions and fixed
        /// UiStrings fragments; a blank amount expression takes a default fragment. Without
        /// conversion, the result is the amount expression alone, or that expression wrapped
        /// together with the foreign expression. With conversion, blank currency, base and rate
        /// expressions get defaults, with the base default derived from the currency expression.
        /// The amount and rate are each inserted twice, and the result is wrapped in a comparison
        /// of currency with base currency; the foreign expression appears only when given.
        /// </summary>
        private static string BuildAmountColumnSql(
            string amountExpression,
            string foreignAmountExpression,
            string currencyExpression,
            string baseCurrencyExpression,
            string exchangeRateExpression,
            bool convertToBase)
        {
            if (string.IsNullOrWhiteSpace(amountExpression))
            {
                amountExpression = UiStrings.RP();
            }

            if (!convertToBase)
            {
                if (string.IsNullOrWhiteSpace(foreignAmountExpression))
                {
                    return amountExpression;
                }

                return UiStrings.bSe() + foreignAmountExpression + UiStrings.jw() + amountExpression + UiStrings.EU();
            }

            var currency = string.IsNullOrWhiteSpace(currencyExpression) ? UiStrings.RP() : currencyExpression;
            var baseCurrency = string.IsNullOrWhiteSpace(baseCurrencyExpression)
                ? UiStrings.bSe() + currency + UiStrings.lO()
                : baseCurrencyExpression;
            var rate = string.IsNullOrWhiteSpace(exchangeRateExpression) ? UiStrings.Ro() : exchangeRateExpression;
            var convertedAmount = UiStrings.Lbz() + rate + UiStrings.LCA() + amountExpression + UiStrings.LCa() + rate + UiStrings.LCB() + amountExpression + UiStrings.CXF();

            if (!string.IsNullOrWhiteSpace(foreignAmountExpression))
            {
                return UiStrings.LCb() + currency + UiStrings.LCC() + baseCurrency + UiStrings.LCc() + currency + UiStrings.LCD() + foreignAmountExpression + UiStrings.jw() + convertedAmount + UiStrings.aYB();
            }

            return UiStrings.LCb() + currency + UiStrings.LCC() + baseCurrency + UiStrings.LCc() + currency + UiStrings.LCd() + convertedAmount + UiStrings.axz();
        }

        /// <summary>
        /// Returns a DataSet of matching headers (table Sanads) and their lines (SanadDetails),
        /// linked on ShID. Each supplied filter adds one AND clause with its own parameter, and
        /// null or blank filters are left out. With no filters, every sanad is returned, ordered by
        /// newest date and then highest code. Lines are read in a second query for exactly the
        /// ShIDs the first query returned.
        /// </summary>
        public DataSet GetSanadsWithFilters(
            DateTime? dateFrom,
            DateTime? dateTo,
            int? sbAccId,
            int? cashBoxId,
            int? userId,
            int? sanadType,
            string shCodeLike,
            int? settlementInvoiceId = null,
            string entrySource = null)
        {
            var ds = new DataSet("SanadsDataSet");

            var dtHead = new DataTable("Sanads");

            // The amount column is built with conversion on and wrapped between two fixed
            // fragments.
            string amountColumnSql = UiStrings.Doi()
                + BuildAmountColumnSql(UiStrings.LCF(), UiStrings.LCf(), UiStrings.LCG(), UiStrings.LCg(), UiStrings.LCH(), true)
                + UiStrings.EU();
            
            string sqlSanadsRaw = @"
SELECT
    s.ShID AS ShID,
    IFNULL(s.ShRef, 0) AS ShRef,
    s.ShCode AS ShCode,
    s.ShDate AS ShDate,
    s.ShType AS ShType,
    s.ShCashBoxID AS ShCashBoxID,
    s.ShNotes AS ShNotes,
    s.ShNoPaper AS ShNoPaper,
    s.FiscalYearID AS FiscalYearID,
    s.UserID AS UserID,
    " + amountColumnSql + @"
FROM " + MelroliaDatabase.SchemaQualified("accsanad") + @" s
WHERE 1 = 1
";

            var sbParams = new List<MySqlParameter>();
            if (dateFrom.HasValue)
            {
                // Only the date part counts, so every time on dateFrom's day is included.
                sqlSanadsRaw += " AND s.ShDate >= @DateFrom";
                sbParams.Add(new MySqlParameter("@DateFrom", dateFrom.Value.Date));
            }
            if (dateTo.HasValue)
            {
                // dateTo is widened to the last tick of its day (date + 1 day - 1 tick), so
                // entries later that day still pass the strict less-than.
                sqlSanadsRaw += " AND s.ShDate < @DateTo";
                sbParams.Add(new MySqlParameter("@DateTo", dateTo.Value.Date.AddDays(1).AddTicks(-1)));
            }
            if (sbAccId.HasValue)
            {
                // EXISTS keeps one head row per sanad even when several of its lines use the
                // account.
                sqlSanadsRaw += " AND EXISTS (SELECT 1 FROM " + MelroliaDatabase.SchemaQualified("accsanaddetail") + @" sd WHERE sd.ShID = s.ShID AND sd.SbAccID = @SbAccID)";
                sbParams.Add(new MySqlParameter("@SbAccID", sbAccId.Value));
            }
            if (cashBoxId.HasValue)
            {
                sqlSanadsRaw += " AND s.ShCashBoxID = @ShCashBoxID";
                sbParams.Add(new MySqlParameter("@ShCashBoxID", cashBoxId.Value));
            }
            if (userId.HasValue)
            {
                sqlSanadsRaw += " AND s.UserID = @UserID";
                sbParams.Add(new MySqlParameter("@UserID", userId.Value));
            }
            if (sanadType.HasValue)
            {
                sqlSanadsRaw += " AND s.ShType = @ShType";
                sbParams.Add(new MySqlParameter("@ShType", sanadType.Value));
            }
            if (!string.IsNullOrWhiteSpace(shCodeLike))
            {
                sqlSanadsRaw += " AND s.ShCode LIKE @ShCode";
                // Substring match: the trimmed text is wrapped in % on both sides, so "12" matches
                // any code containing 12.
                sbParams.Add(new MySqlParameter("@ShCode", "%" + shCodeLike.Trim() + "%"));
            }
            // An invoice ID of 0 or less is ignored, the same as null.
            if (settlementInvoiceId.HasValue && settlementInvoiceId.Value > 0)
            {
                // Keeps sanads that the given invoice2 row points to through its ShID column.
                sqlSanadsRaw += @"
AND EXISTS (
    SELECT 1
    FROM " + MelroliaDatabase.SchemaQualified("invoice2") + @" si
    WHERE si.InID = @InID
      AND si.ShID = s.ShID
)";
                sbParams.Add(new MySqlParameter("@InID", settlementInvoiceId.Value));
            }
            if (!string.IsNullOrWhiteSpace(entrySource))
            {
                sqlSanadsRaw += " AND s.EntrySource = @EntrySource";
                sbParams.Add(new MySqlParameter("@EntrySource", entrySource.Trim()));
            }
            sqlSanadsRaw += " ORDER BY s.ShDate DESC, s.ShCode DESC";

            // Fails with an InvalidOperationException before any query runs when no connection is
            // available.
            if (!xClsDb.CheckConn())
                throw new InvalidOperationException("اتصال قاعدة البيانات غير متاح.");
            xClsDb.GetData(sqlSanadsRaw, sbParams.ToArray(), dtHead);

            var dtChildren = new DataTable("SanadDetails");
            // With no heads there is no line query; the empty table gets its columns by hand so
            // the relation below can find ShID.
            if (dtHead.Rows.Count == 0)
            {
                dtChildren.Columns.Add("SbID", typeof(int));
                dtChildren.Columns.Add("ShID", typeof(int));
                dtChildren.Columns.Add("SbAmount", typeof(decimal));
                dtChildren.Columns.Add(UiStrings.CUt(), typeof(decimal));
                dtChildren.Columns.Add("SbAccID", typeof(int));
                dtChildren.Columns.Add("AccACode", typeof(string));
                dtChildren.Columns.Add("SbNotes", typeof(string));
                dtChildren.Columns.Add("AccATitle", typeof(string));
                dtChildren.Columns.Add(UiStrings.nc(), typeof(decimal));
            }
            else
            {
                // Each distinct ID becomes its own parameter (@pID0, @pID1, ...), so the IN list
                // stays parameterized and its length follows the number of heads.
                var shIDs = dtHead.AsEnumerable()
                                  .Select(r => Convert.ToInt32(r["ShID"]))
                                  .Distinct()
                                  .ToList();

                var detailParams = new List<string>();
                var detailSqlParams = new List<MySqlParameter>();
                for (int i = 0; i < shIDs.Count; i++)
                {
                    string paramName = "@pID" + i;
                    detailParams.Add(paramName);
                    detailSqlParams.Add(new MySqlParameter(paramName, shIDs[i]));
                }

                string shFilter = BuildAmountColumnSql(UiStrings.LCF(), UiStrings.LCf(), UiStrings.LCG(), UiStrings.LCg(), UiStrings.LCQ(), true);
                string sqlSanadDetail = @"
SELECT
    " + shFilter + @",
    a.AccACode,
    a.AccATitle,
    d.CostCenterID
FROM " + MelroliaDatabase.SchemaQualified("accsanaddetail") + @" d
INNER JOIN " + MelroliaDatabase.SchemaQualified("accacc") + @" a ON a.AccID = d.SbAccID
WHERE d.ShID IN (" + string.Join(",", detailParams) + @")"
                    + " ORDER BY d.ShID, d.SbID;";

                xClsDb.GetData(sqlSanadDetail, detailSqlParams.ToArray(), dtChildren);
            }

            ds.Tables.Add(dtHead);
            ds.Tables.Add(dtChildren);

            // The relation is added without constraints (last argument false), so unmatched lines
            // or repeated head IDs do not throw; it only serves navigation such as GetChildRows.
            if (!ds.Relations.Contains("FK_Sanad_SanadDetails"))
            {
                ds.Relations.Add("FK_Sanad_SanadDetails",
                    ds.Tables["Sanads"].Columns["ShID"],
                    ds.Tables["SanadDetails"].Columns["ShID"],
                    false);
            }

            return ds;
        }



        #region HeaderCRUD

        /// <summary>
        /// Keeps the current Dt_Details object and adds any missing columns, then removes all rows.
        /// </summary>
        public void InitializeDetailsTable()
        {
            EnsureDetailsTableInitialized();
            Dt_Details.Clear();
        }

        public void GenerateNewSanadCode()
        {
            GenerateNewSanadCode(null);
        }

        /// <summary>
        /// With a null transaction the counter is read through xClsDb and no named lock is taken;
        /// Insert takes the lock itself whenever it generates a code.
        /// </summary>
        public void GenerateNewSanadCode(MySqlTransaction transaction)
        {
            ShCode = GenerateNextSanadCode(transaction);
        }

        private string GetSanadCodePrefix()
        {
            switch (ShType)
            {
                case 1:
                    return RalveDor.Properties.Resources.SanadQaidCode;
                case 2:
                    return RalveDor.Properties.Resources.SanadCollectCode;
                default:
                    return RalveDor.Properties.Resources.SanadAutoPrefix;
            }
        }

        /// <summary>
        /// An unset ShDate (DateTime.MinValue) falls back to the current time, so an undated sanad
        /// is numbered under today's date.
        /// </summary>
        private DateTime GetCodeDate()
        {
            return ShDate == default(DateTime) ? DateTime.Now : ShDate;
        }

        private string BuildSanadCodeBase()
        {
            // Layout: prefix, marker, two-digit year, month, day, marker; the counter is appended
            // after this.
            return GetSanadCodePrefix() + UiStrings.EmptyMarker() + GetCodeDate().ToString("yyMMdd") + UiStrings.EmptyMarker();
        }

        /// <summary>
        /// Finds the highest numeric tail among codes of the same ShType that start with this base,
        /// and returns the base plus that number + 1, padded to four digits. SUBSTRING is 1-based,
        /// so position base length + 1 is the first character after the base. Example: a
        /// 10-character base with existing tails 0007 and 0012 gives 12, so the new code ends in
        /// 0013. With no match it ends in 0001, and past 9999 the tail grows to five digits. Inside
        /// a transaction the read adds FOR UPDATE.
        /// </summary>
        private string GenerateNextSanadCode(MySqlTransaction transaction)
        {
            var codeBase = BuildSanadCodeBase();
            var length = codeBase.Length + 1;
            var sql = string.Format(
                @"SELECT COALESCE(MAX(CAST(SUBSTRING(ShCode, {0}) AS UNSIGNED)), 0) AS MaxCounter
FROM " + MelroliaDatabase.SchemaQualified("accsanad") + @"
WHERE ShType = @ShType AND ShCode LIKE @ShCodeLike",
                length) + (transaction != null ? " FOR UPDATE" : string.Empty);
            var parameters = new[]
            {
                new MySqlParameter("@ShType", MySqlDbType.Int32) { Value = ShType },
                new MySqlParameter("@ShCodeLike", codeBase + "%")
            };
            var scalar = ExecuteScalar(sql, parameters, transaction);
            var maxCounter = scalar == null || scalar == DBNull.Value ? 0 : Convert.ToInt32(scalar);
            return codeBase + (maxCounter + 1).ToString("0000");
        }

        /// <summary>
        /// True when the trimmed code is the type's prefix and marker (case-insensitive), followed
        /// by four digits, a hyphen and one or more digits. Example: prefix + marker + "1234-56" is
        /// true, while "1234-" or "123-456" after the prefix is false. Insert treats a true result
        /// like a blank code and replaces it.
        /// </summary>
        private bool IsManualSanadCode(string code)
        {
            var normalized = (code ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized))
                return false;

            var prefix = GetSanadCodePrefix() + UiStrings.EmptyMarker();
            if (!normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return false;

            var suffix = normalized.Substring(prefix.Length);
            if (suffix.IndexOf('-') != 4)
                return false;

            var datePart = suffix.Substring(0, 4);
            var counterPart = suffix.Substring(5);
            return datePart.All(char.IsDigit) && counterPart.Length > 0 && counterPart.All(char.IsDigit);
        }

        /// <summary>
        /// Counts rows with the same code other than excludeSanadId; a null code is compared as an
        /// empty string.
        /// </summary>
        private bool SanadCodeExists(string shCode, int excludeSanadId, MySqlTransaction transaction)
        {
            var scalar = ExecuteScalar(
                @"SELECT COUNT(1) FROM " + MelroliaDatabase.SchemaQualified("accsanad") + @" WHERE ShCode = @ShCode AND ShID <> @ShID",
                new[]
                {
                    new MySqlParameter("@ShCode", MySqlDbType.VarChar){ Value = shCode ?? string.Empty },
                    new MySqlParameter("@ShID", MySqlDbType.Int32){ Value = excludeSanadId }
                },
                transaction);
            return scalar != null && scalar != DBNull.Value && Convert.ToInt32(scalar) > 0;
        }

        /// <summary>
        /// MySQL GET_LOCK waits up to 15 seconds and returns 1 on success, 0 on timeout and NULL on
        /// error; anything but 1 becomes an InvalidOperationException. The lock belongs to the
        /// database session, not the transaction, so commit or rollback does not free it and it has
        /// to be released explicitly.
        /// </summary>
        private void AcquireSanadCodeLock(string lockKey, MySqlTransaction transaction)
        {
            var scalar = ExecuteScalar(
                "SELECT GET_LOCK(@LockKey, 15);",
                new[] { new MySqlParameter("@LockKey", MySqlDbType.VarChar) { Value = lockKey } },
                transaction);
            if ((scalar == null || scalar == DBNull.Value ? 0 : Convert.ToInt32(scalar)) != 1)
                throw new InvalidOperationException(RalveDor.Properties.Resources.SanadCodeLockFailed);
        }

        /// <summary>
        /// Failures are logged rather than thrown, so a release error in Insert's finally block
        /// cannot replace the exception that is already unwinding.
        /// </summary>
        private void ReleaseSanadCodeLock(string lockKey, MySqlTransaction transaction)
        {
            try
            {
                ExecuteScalar(
                    "SELECT RELEASE_LOCK(@LockKey);",
                    new[] { new MySqlParameter("@LockKey", MySqlDbType.VarChar) { Value = lockKey } },
                    transaction);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Concurrency, nameof(Sanad) + ".code_lock_release", null, RalveDor.Properties.Resources.SanadCodeReleaseLock, UiStrings.LCw());
            }
        }

        /// <summary>
        /// Sums SbAmount over the account's lines whose header passes the posted-entries filter, so
        /// signed amounts net out. An excludedSanadId above 0 leaves that sanad's own lines out of
        /// the total. A null or missing sum returns 0.
        /// </summary>
        public decimal Data_Get_AccountBalance(int AccountID, int excludedSanadId = 0)
        {
            var sqlStr = @"
        SELECT
            COALESCE(SUM(d.SbAmount), 0) AS Balance
        FROM " + MelroliaDatabase.SchemaQualified("accsanaddetail") + @" d
        INNER JOIN " + MelroliaDatabase.SchemaQualified("accsanad") + @" h
            ON h.ShID = d.ShID
        WHERE d.SbAccID = @AccID
          AND " + PostedEntriesSqlFilter.Clause("h")
      + (excludedSanadId > 0 ? Environment.NewLine + @"          AND d.ShID <> @ExcludedSanadId" : string.Empty) + @";
    ";

            var parameters = new List<MySqlParameter>
    {
        new MySqlParameter("@AccID", MySqlDbType.Int32) { Value = AccountID }
    };

            if (excludedSanadId > 0)
            {
                parameters.Add(new MySqlParameter("@ExcludedSanadId", MySqlDbType.Int32) { Value = excludedSanadId });
            }

            DataTable dt = new DataTable();
            xClsDb.GetData(sqlStr, parameters.ToArray(), dt);

            if (dt.Rows.Count > 0 && dt.Rows[0]["Balance"] != DBNull.Value)
                return MelroliaDecimalPrecision.ToDecimalOrZero(dt.Rows[0]["Balance"]);

            return 0;
        }

        /// <summary>
        /// Flat header list with the cash box name and ShAmount, which sums only a sanad's positive
        /// line amounts. Unlike GetSanadsWithFilters, toDate is compared as given with &lt;=, so a
        /// midnight value excludes later times that day. A blank sanadType or a cashBoxID of 0 or
        /// less is ignored. Any failure, the connection check included, is rethrown as one
        /// InvalidOperationException with the original as its inner exception.
        /// </summary>
        public System.Data.DataTable GetAllSanads(
            DateTime? fromDate = null,
            DateTime? toDate = null,
            string sanadType = null,
            int? cashBoxID = null)
        {
            var dt = new System.Data.DataTable();

            try
            {
                string query = @"
SELECT
    s.ShID AS ShID,
    s.ShRef AS ShRef,
    s.ShCode AS ShCode,
    s.ShDate AS ShDate,
    s.ShType AS ShType,
    IFNULL(cb.CashBoxName, '') AS ShCashBoxName,
    s.ShCashBoxID AS ShCashBoxID,
    IFNULL(s.ShNotes, '') AS ShNotes,
    IFNULL(s.ShNoPaper, '') AS ShNoPaper,
    IFNULL((
        SELECT SUM(d.SbAmount)
        FROM " + MelroliaDatabase.SchemaQualified("accsanaddetail") + @" d
        WHERE d.ShID = s.ShID AND d.SbAmount > 0
    ), 0) AS ShAmount
FROM " + MelroliaDatabase.SchemaQualified("accsanad") + @" s
LEFT JOIN " + MelroliaDatabase.SchemaQualified("cashcashbox") + @" cb
    ON cb.CashBoxID = s.ShCashBoxID
WHERE 1 = 1";

                List<MySqlParameter> parameters = new List<MySqlParameter>();

                if (fromDate.HasValue)
                {
                    query += " AND s.ShDate >= @FromDate";
                    parameters.Add(new MySqlParameter("@FromDate", fromDate.Value));
                }

                if (toDate.HasValue)
                {
                    query += " AND s.ShDate <= @ToDate";
                    parameters.Add(new MySqlParameter("@ToDate", toDate.Value));
                }

                // The type arrives as a string and is compared with the numeric ShType column,
                // which MySQL converts for the comparison.
                if (!string.IsNullOrEmpty(sanadType))
                {
                    query += " AND s.ShType = @ShType";
                    parameters.Add(new MySqlParameter("@ShType", sanadType));
                }

                if (cashBoxID.HasValue && cashBoxID.Value > 0)
                {
                    query += " AND s.ShCashBoxID = @ShCashBoxID";
                    parameters.Add(new MySqlParameter("@ShCashBoxID", cashBoxID.Value));
                }

                query += " ORDER BY s.ShDate DESC, s.ShCode DESC";

                if (!xClsDb.CheckConn())
                    throw new InvalidOperationException("اتصال قاعدة البيانات غير متاح.");
                xClsDb.GetData(query, parameters.ToArray(), dt);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("فشل في استرجاع السندات.", ex);
            }

            return dt;
        }

        /// <summary>
        /// Replaces Dt_Get with every accsanad row, newest ShDate first, with no filter.
        /// </summary>
        public void Data_Get()
        {
            string sqlStr = "SELECT * FROM " + MelroliaDatabase.SchemaQualified("accsanad") + @"
ORDER BY ShDate DESC;";
            Dt_Get = new DataTable();
            xClsDb.GetData(sqlStr, null, Dt_Get);
        }

        /// <summary>
        /// Loads the row for the current ShID and copies it into the properties; with no matching
        /// row the properties stay as they were.
        /// </summary>
        public void Data_Get_WithID()
        {
            var sqlStr = "SELECT * FROM " + MelroliaDatabase.SchemaQualified("accsanad") + @" WHERE ShID=@ShID;";

            MySqlParameter[] parameters = new MySqlParameter[]
            {
        new MySqlParameter("@ShID", MySqlDbType.Int32) { Value = ShID }
            };

            Dt_Get_WithID = new DataTable();
            xClsDb.GetData(sqlStr, parameters, Dt_Get_WithID);
            BindHeaderFromDataTable();
        }

        /// <summary>
        /// Each property takes the column value when the column exists and is not null, otherwise
        /// it keeps its current value. Nullable properties go through the nullable overloads, so a
        /// null column keeps an existing value rather than clearing it.
        /// </summary>
        private void BindHeaderFromDataTable()
        {
            if (Dt_Get_WithID == null || Dt_Get_WithID.Rows.Count == 0)
                return;

            var row = Dt_Get_WithID.Rows[0];

            ShID = ReadRequiredInt(row, "ShID", ShID);
            ShRef = ReadRequiredLong(row, "ShRef", ShRef);
            ShCode = ReadRequiredString(row, "ShCode", ShCode);
            ShDate = ReadRequiredDateTime(row, "ShDate", ShDate);
            ShType = ReadRequiredInt(row, "ShType", ShType);
            ShCashBoxID = ReadRequiredInt(row, "ShCashBoxID", ShCashBoxID);
            ShNotes = ReadRequiredString(row, "ShNotes", ShNotes);
            ShNoPaper = ReadRequiredString(row, "ShNoPaper", ShNoPaper);
            UserID = ReadRequiredInt(row, "UserID", UserID);
            // No current value is passed here, so a missing or null CenterID resets the property
            // to 0, which the writers store as NULL.
            CenterID = ReadRequiredInt(row, "CenterID");
            FiscalYearID = ReadRequiredInt(row, "FiscalYearID", FiscalYearID);
            CurrencyID = ReadRequiredInt(row, "CurrencyID", CurrencyID);
            BaseCurrencyID = ReadRequiredInt(row, "BaseCurrencyID", BaseCurrencyID);
            ExchangeRate = ReadRequiredDecimal(row, "ExchangeRate", ExchangeRate);
            RateDate = ReadRequiredDateTime(row, "RateDate", RateDate);
            RateType = ReadRequiredString(row, "RateType", RateType);
            ExchangeRateID = ReadRequiredLong(row, "ExchangeRateID", ExchangeRateID);
            RateSource = ReadRequiredString(row, "RateSource", RateSource);
            EntrySource = ReadRequiredString(row, "EntrySource", EntrySource);
            ProjectAccountingMode = ReadRequiredString(row, "ProjectAccountingMode", ProjectAccountingMode);
        }

        /// <summary>
        /// False both for an absent column and for a DBNull value, so all the readers below treat
        /// the two cases alike.
        /// </summary>
        private static bool HasDataTableColumn(DataRow row, string columnName)
        {
            return row.Table.Columns.Contains(columnName) && row[columnName] != DBNull.Value;
        }

        /// <summary>
        /// The readers convert with Convert.ToXxx, so a value that cannot be converted or is out of
        /// range throws instead of falling back.
        /// </summary>
        private static int ReadRequiredInt(DataRow row, string columnName, int currentValue = 0)
        {
            return HasDataTableColumn(row, columnName) ? Convert.ToInt32(row[columnName]) : currentValue;
        }

        private static long ReadRequiredLong(DataRow row, string columnName, long currentValue = 0)
        {
            return HasDataTableColumn(row, columnName) ? Convert.ToInt64(row[columnName]) : currentValue;
        }

        private static decimal ReadRequiredDecimal(DataRow row, string columnName, decimal currentValue = 0m)
        {
            return HasDataTableColumn(row, columnName) ? Convert.ToDecimal(row[columnName]) : currentValue;
        }

        private static string ReadRequiredString(DataRow row, string columnName, string currentValue = null)
        {
            return HasDataTableColumn(row, columnName) ? Convert.ToString(row[columnName]) : currentValue;
        }

        private static DateTime ReadRequiredDateTime(DataRow row, string columnName, DateTime currentValue)
        {
            return HasDataTableColumn(row, columnName) ? Convert.ToDateTime(row[columnName]) : currentValue;
        }

        /// <summary>
        /// Chosen for nullable properties such as RateDate; an absent column returns the current
        /// value, which may still be null.
        /// </summary>
        private static DateTime? ReadRequiredDateTime(DataRow row, string columnName, DateTime? currentValue)
        {
            return HasDataTableColumn(row, columnName) ? (DateTime?)Convert.ToDateTime(row[columnName]) : currentValue;
        }

        private static int? ReadRequiredInt(DataRow row, string columnName, int? currentValue)
        {
            return HasDataTableColumn(row, columnName) ? (int?)Convert.ToInt32(row[columnName]) : currentValue;
        }

        private static long? ReadRequiredLong(DataRow row, string columnName, long? currentValue)
        {
            return HasDataTableColumn(row, columnName) ? (long?)Convert.ToInt64(row[columnName]) : currentValue;
        }

        /// <summary>
        /// Replaces Dt_Details with the current ShID's lines in SbID order, each with its account
        /// code and title; the amount column is built over each line's own currency columns.
        /// </summary>
        public void Data_Get_Details()
        {
            var dateFilter = BuildAmountColumnSql(UiStrings.Lce(), "SbAmountFC", "CurrencyID", "BaseCurrencyID", "ExchangeRate", true);

            var columnsSql = dateFilter + @",
        a.AccACode,
        a.AccATitle";

            var sqlStr =
                "SELECT " + columnsSql + @"
        FROM " + MelroliaDatabase.SchemaQualified("accsanaddetail") + @" d
        INNER JOIN " + MelroliaDatabase.SchemaQualified("accacc") + @" a ON a.AccID = d.SbAccID
        WHERE d.ShID = @ShID
        ORDER BY d.SbID;";

            MySqlParameter[] parameters = new MySqlParameter[]
            {
                new MySqlParameter("@ShID", MySqlDbType.Int32) { Value = ShID }
            };

            Dt_Details = new DataTable();
            xClsDb.GetData(sqlStr, parameters, Dt_Details);
        }
        #endregion

        /// <summary>
        /// Runs the whole insert in a new transaction; the overload below expects the caller to own
        /// one.
        /// </summary>
        public void Insert() => xClsDb.InTransaction((connection, transaction) => Insert(transaction));

        /// <summary>
        /// The order matters. The rate is resolved, a code is generated under a named lock if
        /// needed, and the code is checked for duplicates. Then ShRef is taken, the header is
        /// inserted, and only afterwards are the lines written with the new ShID. The lock is
        /// released in finally before the lines are inserted, so it covers numbering and the header
        /// insert only.
        /// </summary>
        public void Insert(MySqlTransaction transaction)
        {
            this.PushAppliedExchangeRateToSession();

            var columns = new List<string>
        {
            "ShRef",
            "ShCode",
            "ShDate",
            "ShType",
            "ShCashBoxID",
            "ShNotes",
            "ShNoPaper",
            "FiscalYearID",
            "UserID",
            "CenterID",
        };
            columns.Add("CurrencyID");
            columns.Add("BaseCurrencyID");
            columns.Add("ExchangeRate");
            columns.Add("RateDate");
            columns.Add("RateType");
            columns.Add("ExchangeRateID");
            columns.Add("RateSource");
            columns.Add("EntrySource");
            columns.Add("ProjectAccountingMode");
            columns.Add("LastEditedOperation");
            columns.Add("LastEditedAt");

            // xSqlStr is inherited shared state. The statement is built with
            // includeCreatedDatetime: true and run through ExecuteScalar, whose first value is
            // read as the new ShID.
            xSqlStr = this.CurrencyCompat.BuildInsertSql("accsanad", columns, includeCreatedDatetime: true);

            // A blank code or one in the manual shape gets a generated code; any other code the
            // caller supplies is kept as typed and only checked for duplicates.
            bool needsGeneratedCode = string.IsNullOrWhiteSpace(ShCode) || IsManualSanadCode(ShCode);
            // There is one lock name per prefix and code date, so sanads of different types or
            // days are numbered in parallel, while two saves of the same kind and day wait for
            // each other.
            var lockKey = "melrolia:sanadcode:" + GetSanadCodePrefix() + RalveDor.Properties.Resources.SanadCodeSeparator + GetCodeDate().ToString("yyMMdd");
            bool lockAcquired = false;
            try
            {
                if (needsGeneratedCode)
                {
                    AcquireSanadCodeLock(lockKey, transaction);
                    lockAcquired = true;
                    ShCode = GenerateNextSanadCode(transaction);
                }

                // This also rejects a caller-supplied code that another sanad already uses.
                if (SanadCodeExists(ShCode, ShID, transaction))
                    throw new InvalidOperationException("رقم السند موجود مسبقًا. أعد المحاولة لتوليد رقم جديد.");

                // ShRef is replaced on every insert, whatever the property held before.
                ShRef = xClsMain.GetRefCode();
                // ShID is set from the header insert so Insert_Details can link the lines to it.
                ShID = Convert.ToInt32(ExecuteScalar(xSqlStr, BuildSanadHeaderInsertParameters(), transaction));
            }
            finally
            {
                // Only a lock that was actually acquired is released; a failed GET_LOCK throws
                // before lockAcquired is set.
                if (lockAcquired)
                    ReleaseSanadCodeLock(lockKey, transaction);
            }

            Insert_Details(transaction);
        }

        public void Update() => xClsDb.InTransaction((connection, transaction) => Update(transaction));

        /// <summary>
        /// ShRef is checked against the stored value first, so a stale copy fails before anything
        /// is written. The header is then updated in place, and all lines are deleted and
        /// re-inserted from Dt_Details. SbID is not among the inserted columns, so lines get new
        /// IDs on every update. An empty Dt_Details leaves the sanad with no lines.
        /// </summary>
        public void Update(MySqlTransaction transaction)
        {
            ValidateExpectedSanadRef(transaction);
            PushAppliedExchangeRateToSession();

            var columns = new List<string>
        {
            "ShCode",
            "ShDate",
            "ShType",
            "ShCashBoxID",
            "ShNotes",
            "ShNoPaper",
            "UserID",
            "LastEditedOperation",
            "LastEditedBy"
        };

            columns.Add("CurrencyID");
            columns.Add("BaseCurrencyID");
            columns.Add("ExchangeRate");
            columns.Add("RateDate");
            columns.Add("RateType");
            columns.Add("ExchangeRateID");
            columns.Add("RateSource");
            columns.Add("ProjectAccountingMode");
            columns.Add("LastEditedAt");

            // The WHERE clause binds @ShID, which BuildSanadHeaderUpdateParameters adds last;
            // ShRef is not among the updated columns, so an update never changes it.
            xSqlStr = CurrencyCompat.BuildUpdateSql("accsanad", columns, "ShID = @ShID");
            RunSql(xSqlStr, BuildSanadHeaderUpdateParameters(), transaction);
            this.Delete_Details(transaction);
            Insert_Details(transaction);
        }

        /// <summary>
        /// A new sanad (ShID 0 or less) passes, and so does a stored row without a ShRef. When this
        /// instance has no ShRef it adopts the stored one; otherwise the two must be equal or a
        /// user-facing error is thrown. Example: stored 5001 and loaded 5001 passes, while loaded
        /// 4990 fails.
        /// </summary>
        private void ValidateExpectedSanadRef(MySqlTransaction transaction)
        {
            if (ShID <= 0)
                return;

            var currentRef = ExecuteScalar(
                "SELECT ShRef FROM " + MelroliaDatabase.SchemaQualified("accsanad") + @" WHERE ShID = @ShID",
                new[] { new MySqlParameter("@ShID", MySqlDbType.Int32) { Value = ShID } },
                transaction);

            if (currentRef == null || currentRef == DBNull.Value)
                return;

            var currentRefValue = Convert.ToInt64(currentRef);
            if (ShRef <= 0)
            {
                ShRef = currentRefValue;
                return;
            }

            if (ShRef != currentRefValue)
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "تعذر حفظ السند رقم " + RefLabel(transaction) + " لأن المرجع المحمل " + currentRefValue.ToString(System.Globalization.CultureInfo.InvariantCulture) + " لا يطابق مرجع قاعدة البيانات الحالي " + ShRef.ToString(System.Globalization.CultureInfo.InvariantCulture) + "." + Environment.NewLine +
                    "لا تخترع مرجعاً محلياً. افتح السند من قاعدة البيانات، أعد تحميله، ثم عد التعديل بحسب آخر نسخة معروفة." + Environment.NewLine +
                    UiStrings.LcP()));
        }
        public void Delete_Regs() => xClsDb.InTransaction((connection, transaction) => Delete_Regs(transaction));


        /// <summary>
        /// Deletes every acchead row whose RegsHRef equals ShRef, through the same guards used by
        /// Delete; a ShRef of 0 or less throws before any query runs.
        /// </summary>
        public void Delete_Regs(MySqlTransaction transaction)
        {
            if (ShRef <= 0)
                throw new InvalidOperationException("لا يمكن حذف قيود غير مرتبطة بمرجع منشئ الموازنة.");

            var headIds = GetIntColumnList(
                "SELECT RegsHID FROM " + MelroliaDatabase.SchemaQualified("acchead") + @" WHERE RegsHRef = @RegsHRef",
                new[]
                {
                    new MySqlParameter("@RegsHRef", MySqlDbType.Int64) { Value = ShRef }
                },
                transaction);

            DeleteRegsHeads(headIds, transaction);
        }

        /// <summary>
        /// Null input, IDs of 0 or less and duplicates are dropped. Every guard runs before
        /// anything is deleted: the lock date is read once, each head is checked against it and
        /// against approved reconciliations, and cash balances are checked for the whole set. Only
        /// when all checks pass is each head removed, so one blocked head stops the batch.
        /// </summary>
        private void DeleteRegsHeads(IEnumerable<int> regsHIds, MySqlTransaction transaction)
        {
            var distinctIds = (regsHIds ?? Enumerable.Empty<int>()).Where(id => id > 0).Distinct().ToList();
            if (distinctIds.Count == 0)
                return;

            var lockDate = MelroliaPostingLockService.GetLockDate(transaction);
            foreach (var regsHId in distinctIds)
            {
                ProtectSanadPostingLock(regsHId, lockDate, transaction);
            }

            FailIfRelatedCashBoxBalanceWouldBecomeNegative(distinctIds, transaction);

            foreach (var regsHId in distinctIds)
            {
                DeleteRegsHead(regsHId, transaction);
            }
        }


        /// <summary>
        /// Skipped when AllowNegativeCashOverride is set. Otherwise it reads, for the listed heads
        /// that pass the posted filter, rows of an int, two decimals, CurrencyID and two more
        /// decimals. These go to Regs.CheckCashBalances together with this sanad's UserID and
        /// FiscalYearID.
        /// </summary>
        private void FailIfRelatedCashBoxBalanceWouldBecomeNegative(List<int> regsHIds, MySqlTransaction transaction)
        {
            if (regsHIds == null || regsHIds.Count == 0 || AllowNegativeCashOverride)
                return;

            var idList = string.Join(",", regsHIds);
            var sql = UiStrings.LcR() + idList + UiStrings.MT() + PostedEntriesSqlFilter.Clause(UiStrings.BDJ()) + UiStrings.axF();

            var dt = new DataTable();
            GetData(sql, null, dt, transaction);
            if (dt.Rows.Count == 0)
                return;

            var affected = new List<System.ValueTuple<int, decimal, decimal, int, decimal, decimal>>();
            foreach (DataRow row in dt.Rows)
            {
                affected.Add(new System.ValueTuple<int, decimal, decimal, int, decimal, decimal>(
                    Convert.ToInt32(row[UiStrings.BFe()]),
                    Convert.ToDecimal(row[UiStrings.Ww()]),
                    Convert.ToDecimal(row[UiStrings.WX()]),
                    Convert.ToInt32(row["CurrencyID"]),
                    Convert.ToDecimal(row[UiStrings.bIe()]),
                    Convert.ToDecimal(row[UiStrings.bIE()])));
            }

            var regs = new Regs
            {
                UserID = UserID,
                BypassNegativeCashGuard = AllowNegativeCashOverride
            };
            regs.CheckCashBalances(affected, FiscalYearID, 4, transaction);
        }

        /// <summary>
        /// Refuses a head dated on or before the lock date, checked only when a lock date exists,
        /// and any head with an approved reconciliation, whose identifier is put into the
        /// user-facing message.
        /// </summary>
        private void ProtectSanadPostingLock(int regsHId, DateTime? lockDate, MySqlTransaction transaction)
        {
            if (regsHId <= 0)
                return;

            if (lockDate.HasValue)
            {
                EnsureRegsHeadOutsideLockedPeriod(regsHId, lockDate.Value, transaction);
            }

            string reconciliation = AccountReconciliationService.FindApprovedReconciliationForRegHead(regsHId, transaction);
            if (!string.IsNullOrEmpty(reconciliation))
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "تعذر حذف السند رقم " + RefLabel(transaction) + UiStrings.LcS() + reconciliation + "." + Environment.NewLine +
                    UiStrings.Lcs()));
            }
        }

        /// <summary>
        /// A head without a date passes. Dates compare by day, so a head on the lock date itself is
        /// blocked and one a day later passes. Example: with the lock on the 31st, a head dated the
        /// 31st throws PostingPeriodLockedException carrying both dates.
        /// </summary>
        private void EnsureRegsHeadOutsideLockedPeriod(int regsHId, DateTime lockDate, MySqlTransaction transaction)
        {
            var headDateValue = ExecuteScalar(
                UiStrings.LAd(),
                new[] { new MySqlParameter("@RegsHID", MySqlDbType.Int32) { Value = regsHId } },
                transaction);

            if (headDateValue == null || headDateValue == DBNull.Value)
                return;

            var headDate = Convert.ToDateTime(headDateValue).Date;
            if (headDate > lockDate.Date)
                return;

            throw MelroliaErrorHandling.MarkUserFacing(new PostingPeriodLockedException(
                BuildPostingPeriodLockedMessage(regsHId, headDate, lockDate.Date, transaction),
                lockDate.Date,
                headDate));
        }

        private void DeleteRegsHead(int regsHId, MySqlTransaction transaction)
        {
            _cashFlowSync.SyncAfterDelete(regsHId, transaction);

            var parameters = new[] { new MySqlParameter("@RegsHID", MySqlDbType.Int32) { Value = regsHId } };
            RunSql(UiStrings.LBA(), parameters, transaction);
            RunSql(UiStrings.LBa(), parameters, transaction);
        }

        /// <summary>
        /// Builds the lock error text from the head's RegsHRef and RegsHTotalDebit. A missing head
        /// leaves the reference blank, so the text shows the numeric head ID and an amount of 0.
        /// The amount uses N0 with the invariant culture, so 12345.6 shows as 12,346.
        /// </summary>
        private string BuildPostingPeriodLockedMessage(int regsHId, DateTime headDate, DateTime lockDate, MySqlTransaction transaction)
        {
            var dt = new DataTable();
            GetData(@"
        SELECT RegsHRef, RegsHTotalDebit
        FROM " + MelroliaDatabase.SchemaQualified("acchead") + @" WHERE RegsHID = @RegsHID;
    ",
                new[] { new MySqlParameter("@RegsHID", MySqlDbType.Int32) { Value = regsHId } },
                dt,
                transaction);

            var refLabel = dt.Rows.Count > 0 ? Convert.ToString(dt.Rows[0]["RegsHRef"]) : string.Empty;
            var totalValue = dt.Rows.Count > 0 ? MelroliaDecimalPrecision.ToDecimalOrZero(dt.Rows[0]["RegsHTotalDebit"]) : 0m;
            return "تعذر حذف السند رقم " + RefLabel(transaction) + " لأنه داخل فترة مرحلة مغلقة." + Environment.NewLine + "مرجع السند: "
                   + (string.IsNullOrWhiteSpace(refLabel) ? UiStrings.BzQ() + regsHId.ToString(System.Globalization.CultureInfo.InvariantCulture) : UiStrings.lf() + refLabel + UiStrings.EU())
                   + Environment.NewLine + "المبلغ: " + totalValue.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
                   + Environment.NewLine + "تاريخ السند الحالي: " + FormatLockDate(headDate)
                   + Environment.NewLine + "يسمح التعديل لأصحاب الصلاحية من تاريخ: " + FormatLockDate(lockDate)
                   + "." + Environment.NewLine + "للعلم: إعدادات الترحيل لا يتم استرجاعها من العدادات."
                   + Environment.NewLine + UiStrings.Lcv();
        }

        /// <summary>
        /// Label used in error messages. When ShID is above 0 and a row is found inside the given
        /// transaction, the stored code and date are preferred over the in-memory ShCode. A blank
        /// code falls back to the ShID, or to ShRef for an unsaved sanad. A date is appended only
        /// when one was read from the database.
        /// </summary>
        private string RefLabel(MySqlTransaction transaction)
        {
            string code = ShCode;
            DateTime? sanadDate = null;
            if (ShID > 0)
            {
                var dt = new DataTable();
                GetData(
                    UiStrings.LcW(),
                    new[] { new MySqlParameter("@ShID", MySqlDbType.Int32) { Value = ShID } },
                    dt,
                    transaction);
                if (dt.Rows.Count > 0)
                {
                    string loadedCode = Convert.ToString(dt.Rows[0]["ShCode"]);
                    if (!string.IsNullOrWhiteSpace(loadedCode))
                        code = loadedCode;

                    if (dt.Rows[0]["ShDate"] != DBNull.Value)
                        sanadDate = Convert.ToDateTime(dt.Rows[0]["ShDate"]).Date;
                }
            }

            if (string.IsNullOrWhiteSpace(code))
            {
                code = ShID > 0
                    ? UiStrings.BCh() + ShID.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : UiStrings.Lcw() + ShRef.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            if (!sanadDate.HasValue)
                return UiStrings.lf() + code + UiStrings.EU();

            return UiStrings.lf() + code + UiStrings.beK() + FormatLockDate(sanadDate.Value);
        }

        /// <summary>
        /// The date is written as invariant yyyy-MM-dd after a fixed prefix, so the text does not
        /// change with the user's culture.
        /// </summary>
        private static string FormatLockDate(DateTime date)
        {
            return UiStrings.azq() + date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads column 0 of every row as an int and skips nulls; duplicates are kept, and
        /// DeleteRegsHeads removes them.
        /// </summary>
        private List<int> GetIntColumnList(string sql, MySqlParameter[] parameters, MySqlTransaction transaction)
        {
            var values = new List<int>();
            var dt = new DataTable();
            GetData(sql, parameters, dt, transaction);
            foreach (DataRow row in dt.Rows)
            {
                if (row[0] != DBNull.Value)
                    values.Add(Convert.ToInt32(row[0]));
            }

            return values;
        }

        /// <summary>
        /// With a transaction, the command runs on that transaction's connection and so sees the
        /// transaction's uncommitted changes; without one, it goes through xClsDb. RunSql and
        /// ExecuteScalar below follow the same rule.
        /// </summary>
        private void GetData(string sql, MySqlParameter[] parameters, DataTable table, MySqlTransaction transaction)
        {
            if (transaction != null)
            {
                using (var command = new MySqlCommand(sql, transaction.Connection, transaction))
                using (var adapter = new MySqlDataAdapter(command))
                {
                    if (parameters != null) command.Parameters.AddRange(parameters);
                    adapter.Fill(table);
                }
            }
            else
            {
                xClsDb.GetData(sql, parameters, table);
            }
        }


        /// <summary>
        /// The deletion guard runs before any transaction is opened. Inside the transaction,
        /// acchead rows are deleted by ShRef first and then the sanad itself. Delete_Regs throws
        /// when ShRef is 0 or less, so this path needs a saved reference.
        /// </summary>
        public void Delete()
        {
            MelroliaDeletionGuard.Ensure(UiStrings.aHa(), UiStrings.CUS());
            xClsDb.InTransaction((connection, transaction) =>
            {
                Delete_Regs(transaction);
                Delete(transaction);
            });
        }

        /// <summary>
        /// A sanad whose LastEditedAt is non-zero is refused, and so is one dated on or before the
        /// lock date. When the row is not found both checks are skipped and the deletes still run.
        /// Heads found by two lookups (by ShID, and by ShID with two fixed string parameters) go
        /// through DeleteRegsHeads. Finally three statements delete by ShID, the middle one
        /// removing the lines.
        /// </summary>
        public void Delete(MySqlTransaction transaction)
        {
            var sanadRow = new DataTable();
            GetData(@"SELECT ShDate, ShCode, ShRef, ShType, ShCashBoxID, ShNotes, ShNoPaper, LastEditedAt, LastEditedBy FROM " + MelroliaDatabase.SchemaQualified("accsanad") + @" WHERE ShID = @ShID LIMIT 1;", Get_Data_Parameter(), sanadRow, transaction);
            if (sanadRow.Rows.Count > 0)
            {
                var row = sanadRow.Rows[0];
                // LastEditedAt is read as a number; NULL or 0 lets the deletion continue, and any
                // other value blocks it.
                if (row["LastEditedAt"] != DBNull.Value && Convert.ToInt32(row["LastEditedAt"]) != 0)
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                        "تعذر حذف السند رقم " + RefLabel(transaction) + " لأنه تمت عليه عمليات تعديل مسجلة." + Environment.NewLine +
                        "استخدم التعديل بدلاً من الحذف لضمان سلامة المحاسبة والتدقيق."));

                var lockDate = MelroliaPostingLockService.GetLockDate(transaction);
                if (lockDate.HasValue && row["ShDate"] != DBNull.Value)
                {
                    var sanadDate = Convert.ToDateTime(row["ShDate"]).Date;
                    // Same day rule as EnsureRegsHeadOutsideLockedPeriod: a date on or before the
                    // lock date is locked.
                    if (sanadDate <= lockDate.Value.Date)
                    {
                        throw MelroliaErrorHandling.MarkUserFacing(new PostingPeriodLockedException(
                            "تعذر حذف السند رقم " + RefLabel(transaction) + " لأنه داخل فترة مرحلة مغلقة." + Environment.NewLine +
                            "آخر فترة مغلقة: " + FormatLockDate(lockDate.Value.Date) + "." + Environment.NewLine +
                            "للعلم: إعدادات الترحيل لا يتم استرجاعها من العدادات." + Environment.NewLine +
                            UiStrings.Lcv(),
                            lockDate.Value.Date,
                            sanadDate));
                    }
                }
            }

            var regsHIds = GetIntColumnList(UiStrings.LcZ(), Get_Data_Parameter(), transaction);

            var linkedHeadIds = GetIntColumnList(
                UiStrings.Lcz(),
                new[]
                {
                    new MySqlParameter(UiStrings.LDA(), MySqlDbType.VarChar) { Value = UiStrings.OJ() },
                    new MySqlParameter(UiStrings.LDa(), MySqlDbType.VarChar) { Value = UiStrings.OI() },
                    new MySqlParameter("@ShID", MySqlDbType.Int64) { Value = ShID }
                },
                transaction);

            // The two lists may overlap; DeleteRegsHeads drops the duplicates.
            var allRegsHeadIds = new List<int>(regsHIds);
            allRegsHeadIds.AddRange(linkedHeadIds);
            DeleteRegsHeads(allRegsHeadIds, transaction);

            RunSql(UiStrings.LDB(), Get_Data_Parameter(), transaction);
            RunSql("DELETE FROM " + MelroliaDatabase.SchemaQualified("accsanaddetail") + @" WHERE ShID=@ShID;", Get_Data_Parameter(), transaction);
            RunSql(UiStrings.LDC(), Get_Data_Parameter(), transaction);
        }

        #region Duplicates & Detail Helpers
        /// <summary>
        /// Compares the code against all rows, this sanad included, outside any transaction.
        /// </summary>
        public bool IsDuplicateForInsert()
        {
            string sql = @"SELECT COUNT(1) FROM " + MelroliaDatabase.SchemaQualified("accsanad") + @" WHERE ShCode=@ShCode;";
            MySqlParameter[] parameters = new MySqlParameter[]
            {
                new MySqlParameter("@ShCode", MySqlDbType.VarChar) { Value = ShCode }
            };
            return Convert.ToInt32(xClsDb.ExecuteScalar(sql, parameters)) > 0;
        }

        /// <summary>
        /// The current ShID is excluded, so keeping a sanad's own code does not count as a
        /// duplicate.
        /// </summary>
        public bool IsDuplicateForUpdate()
        {
            string sql = @"SELECT COUNT(1) FROM " + MelroliaDatabase.SchemaQualified("accsanad") + @" WHERE ShCode=@ShCode AND ShID<>@ShID;";
            MySqlParameter[] parameters = new MySqlParameter[]
            {
                new MySqlParameter("@ShCode", MySqlDbType.VarChar) { Value = ShCode },
                new MySqlParameter("@ShID", MySqlDbType.Int32) { Value = ShID }
            };
            return Convert.ToInt32(xClsDb.ExecuteScalar(sql, parameters)) > 0;
        }

        /// <summary>
        /// Only the account, amount and notes are set and the other columns stay DBNull. At insert
        /// time the line therefore takes the header's CenterID, and its base amount is derived from
        /// the amount.
        /// </summary>
        public void AddDetailRow(int accID, decimal amount, string notes)
        {
            EnsureDetailsTableInitialized();

            var row = Dt_Details.NewRow();
            row["SbAccID"] = accID;
            row["SbAmount"] = amount;
            row["SbNotes"] = notes;
            Dt_Details.Rows.Add(row);
        }

        /// <summary>
        /// Nets all lines not marked Deleted, so lines of 100 and -100 total 0; a null Dt_Details
        /// gives 0.
        /// </summary>
        public decimal GetTotalAmount()
        {
            if (Dt_Details == null) return 0;
            return Dt_Details.AsEnumerable()
                .Where(r => r.RowState != DataRowState.Deleted)
                .Sum(r => MelroliaDecimalPrecision.ToDecimalOrZero(r["SbAmount"]));
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Adds only the missing columns, so this can run on an empty table or on one loaded from
        /// the database without disturbing existing columns or rows; a null table is recreated as
        /// SanadDetails.
        /// </summary>
        private void EnsureDetailsTableInitialized()
        {
            if (Dt_Details == null)
                Dt_Details = new DataTable("SanadDetails");

            if (!Dt_Details.Columns.Contains("SbID"))
                Dt_Details.Columns.Add("SbID", typeof(int));

            if (!Dt_Details.Columns.Contains("ShID"))
                Dt_Details.Columns.Add("ShID", typeof(int));

            if (!Dt_Details.Columns.Contains("SbAmount"))
                Dt_Details.Columns.Add("SbAmount", typeof(decimal));

            if (!Dt_Details.Columns.Contains("SbAmountFC"))
                Dt_Details.Columns.Add("SbAmountFC", typeof(decimal));

            if (!Dt_Details.Columns.Contains(UiStrings.ERJ()))
                Dt_Details.Columns.Add(UiStrings.ERJ(), typeof(decimal));

            if (!Dt_Details.Columns.Contains("CurrencyID"))
                Dt_Details.Columns.Add("CurrencyID", typeof(int));

            if (!Dt_Details.Columns.Contains("BaseCurrencyID"))
                Dt_Details.Columns.Add("BaseCurrencyID", typeof(int));

            if (!Dt_Details.Columns.Contains("ExchangeRate"))
                Dt_Details.Columns.Add("ExchangeRate", typeof(decimal));

            if (!Dt_Details.Columns.Contains("SbAccID"))
                Dt_Details.Columns.Add("SbAccID", typeof(int));

            if (!Dt_Details.Columns.Contains("CenterID"))
                Dt_Details.Columns.Add("CenterID", typeof(int));

            if (!Dt_Details.Columns.Contains("SbNotes"))
                Dt_Details.Columns.Add("SbNotes", typeof(string));
        }

        /// <summary>
        /// Writes every line of Dt_Details not marked Deleted under the current ShID, and does
        /// nothing for a null or empty table. Parameters are built per row through
        /// ResolveAmountsForInsert. MelroliaMultiRowInsert then gets them with 100 as its batch
        /// argument, and each statement runs through RunSql in the caller's transaction.
        /// </summary>
        private void Insert_Details(MySqlTransaction transaction)
        {
            if (Dt_Details == null || Dt_Details.Rows.Count == 0) return;

            PushAppliedExchangeRateToSession();

            var columns = new List<string>
        {
            "ShID",
            "SbAmount",
            "SbAccID",
            "SbNotes",
            "SbAmountFC",
            UiStrings.ERJ(),
            "CurrencyID",
            "BaseCurrencyID",
            "ExchangeRate",
            "CenterID"
        };

            var rows = new List<MySqlParameter[]>();

            foreach (DataRow dr in Dt_Details.Rows)
            {
                if (dr == null || dr.RowState == DataRowState.Deleted)
                    continue;

                rows.Add(BuildSanadDetailInsertParameters(dr));
            }

            MelroliaMultiRowInsert.Execute(
                "accsanaddetail",
                columns,
                rows,
                (insertSql, rowParameters) =>
                {
                    RunSql(insertSql, rowParameters, transaction);
                },
                100);
        }

        private MySqlParameter[] BuildSanadDetailInsertParameters(DataRow row)
        {
            var resolved = ResolveAmountsForInsert(
                row.Table.Columns.Contains("SbAmount") ? row["SbAmount"] : DBNull.Value,
                row.Table.Columns.Contains("SbAmountFC") ? row["SbAmountFC"] : DBNull.Value,
                row.Table.Columns.Contains(UiStrings.ERJ()) ? row[UiStrings.ERJ()] : DBNull.Value);

            return new[]
            {
                new MySqlParameter("@ShID", MySqlDbType.Int32) { Value = ShID },
                new MySqlParameter("@SbAmount", MySqlDbType.Decimal) { Value = resolved.BaseDebit },
                new MySqlParameter("@SbAmountFC", MySqlDbType.Decimal) { Value = resolved.ResolvedFc },
                new MySqlParameter(UiStrings.LDF(), MySqlDbType.Decimal) { Value = resolved.BaseCredit },
                new MySqlParameter("@CurrencyID", MySqlDbType.Int32) { Value = CurrencyID },
                new MySqlParameter("@BaseCurrencyID", MySqlDbType.Int32) { Value = BaseCurrencyID },
                new MySqlParameter("@ExchangeRate", MySqlDbType.Decimal) { Value = ExchangeRate },
                new MySqlParameter("@CenterID", MySqlDbType.Int32) { Value = ResolveDetailCenterId(row) },
                new MySqlParameter("@SbAccID", MySqlDbType.Int32) { Value = row["SbAccID"] == DBNull.Value ? 0 : Convert.ToInt32(row["SbAccID"]) },
                new MySqlParameter("@SbNotes", MySqlDbType.Text)
                {
                    Value = row.Table.Columns.Contains("SbNotes") && row["SbNotes"] != DBNull.Value
                        ? row["SbNotes"]
                        : DBNull.Value
                }
            };
        }

        /// <summary>
        /// The line's own positive CenterID wins, then the header's positive CenterID, else NULL.
        /// Example: a line with 0 or null under a header with 5 gives 5, a line with 7 gives 7, and
        /// both unset gives NULL.
        /// </summary>
        private object ResolveDetailCenterId(DataRow row)
        {
            if (row != null && row.Table.Columns.Contains("CenterID") && row["CenterID"] != DBNull.Value)
            {
                int centerId = Convert.ToInt32(row["CenterID"]);
                if (centerId > 0)
                    return centerId;
            }

            return CenterID > 0 ? (object)CenterID : DBNull.Value;
        }

        /// <summary>
        /// Removes all lines of the current ShID; Update runs this just before re-inserting
        /// Dt_Details.
        /// </summary>
        private void Delete_Details(MySqlTransaction transaction)
        {
            xSqlStr = "DELETE FROM " + MelroliaDatabase.SchemaQualified("accsanaddetail") + @" WHERE ShID=@ShID;";
            MySqlParameter[] parameters = new MySqlParameter[]
            {
        new MySqlParameter("@ShID", MySqlDbType.Int32) { Value = ShID },
            };
            RunSql(xSqlStr, parameters, transaction);
        }

        private void RunSql(string sql, MySqlParameter[] parameters, MySqlTransaction transaction)
        {
            if (transaction != null)
            {
                using (var command = new MySqlCommand(sql, transaction.Connection, transaction))
                {
                    if (parameters != null) command.Parameters.AddRange(parameters);
                    command.ExecuteNonQuery();
                }
                return;
            }

            xClsDb.RunSql(sql, parameters);
        }

        private object ExecuteScalar(string sql, MySqlParameter[] parameters, MySqlTransaction transaction)
        {
            if (transaction != null)
            {
                using (var command = new MySqlCommand(sql, transaction.Connection, transaction))
                {
                    if (parameters != null) command.Parameters.AddRange(parameters);
                    return command.ExecuteScalar();
                }
            }

            return xClsDb.ExecuteScalar(sql, parameters);
        }

        /// <summary>
        /// A blank station ID becomes NULL; otherwise it is trimmed and cut to 40 characters, so a
        /// 45-character ID keeps its first 40.
        /// </summary>
        private static object GetStationIdValue()
        {
            string stationId = HybridSyncConfig.Load().StationID;
            if (string.IsNullOrWhiteSpace(stationId))
                return DBNull.Value;

            stationId = stationId.Trim();
            return stationId.Length <= 40 ? stationId : stationId.Substring(0, 40);
        }

        /// <summary>
        /// Every call creates a new GUID, so each header insert gets a fresh value. The create-time
        /// and current exchange rate parameters both receive the same rate. A CenterID or
        /// ExchangeRateID that is 0 or less (or null) becomes NULL, and a null RateSource is sent
        /// as an empty string.
        /// </summary>
        private MySqlParameter[] BuildSanadHeaderInsertParameters()
        {
            PushAppliedExchangeRateToSession();

            var resolvedRateDate = RateDate ?? ShDate;
            var resolvedRateType = DocumentExchangeRateService.NormalizeRateType(RateType);

            return new[]
            {
        new MySqlParameter(UiStrings.kYG(), MySqlDbType.VarChar) { Value = Guid.NewGuid().ToString() },
        new MySqlParameter(UiStrings.LDg(), MySqlDbType.VarChar) { Value = GetStationIdValue() },
        new MySqlParameter("@ShRef", MySqlDbType.Int64) { Value = ShRef },
        new MySqlParameter("@ShCode", MySqlDbType.VarChar) { Value = ShCode },
        new MySqlParameter("@ShDate", MySqlDbType.DateTime) { Value = ShDate },  
        new MySqlParameter("@ShType", MySqlDbType.VarChar) { Value = ShType },
        new MySqlParameter("@ShCashBoxID", MySqlDbType.Int32) { Value = ShCashBoxID },
        new MySqlParameter("@ShNotes", MySqlDbType.Text) { Value = (object)ShNotes ?? DBNull.Value },
        new MySqlParameter("@ShNoPaper", MySqlDbType.VarChar) { Value = (object)ShNoPaper ?? DBNull.Value },
        new MySqlParameter("@FiscalYearID", MySqlDbType.Int32) { Value = FiscalYearID },
        new MySqlParameter("@UserID", MySqlDbType.Int32) { Value = UserID },
        new MySqlParameter("@CenterID", MySqlDbType.Int32) { Value = (CenterID > 0 ? CenterID : (object)DBNull.Value) },
        new MySqlParameter("@CurrencyID", MySqlDbType.Int32) { Value = CurrencyID },
        new MySqlParameter("@BaseCurrencyID", MySqlDbType.Int32) { Value = BaseCurrencyID },
        new MySqlParameter("@CreateExchangeRate", MySqlDbType.Decimal) { Value = ExchangeRate },
        new MySqlParameter("@ExchangeRate", MySqlDbType.Decimal) { Value = ExchangeRate },
        new MySqlParameter("@RateDate", MySqlDbType.DateTime) { Value = resolvedRateDate },
        new MySqlParameter("@RateType", MySqlDbType.VarChar) { Value = resolvedRateType },
        new MySqlParameter("@ExchangeRateID", MySqlDbType.Int64) { Value = ExchangeRateID > 0 ? (object)ExchangeRateID : DBNull.Value },
        new MySqlParameter("@RateSource", MySqlDbType.VarChar) { Value = RateSource ?? string.Empty },
        new MySqlParameter("@EntrySource", MySqlDbType.VarChar) { Value = (object)EntrySource ?? DBNull.Value },
        new MySqlParameter("@ProjectAccountingMode", MySqlDbType.VarChar) { Value = NormalizeProjectAccountingMode(ProjectAccountingMode) }
    };
        }

        private MySqlParameter[] BuildSanadHeaderUpdateParameters()
        {
            PushAppliedExchangeRateToSession();

            return new[]
            {
        new MySqlParameter("@ShCode", MySqlDbType.VarChar) { Value = ShCode },
        new MySqlParameter("@ShDate", MySqlDbType.DateTime) { Value = ShDate },
        new MySqlParameter("@ShType", MySqlDbType.VarChar) { Value = ShType },
        new MySqlParameter("@ShCashBoxID", MySqlDbType.Int32) { Value = ShCashBoxID },
        new MySqlParameter("@ShNotes", MySqlDbType.Text) { Value = (object)ShNotes ?? DBNull.Value },
        new MySqlParameter("@ShNoPaper", MySqlDbType.VarChar) { Value = (object)ShNoPaper ?? DBNull.Value },
            new MySqlParameter("@FiscalYearID", MySqlDbType.Int32) { Value = FiscalYearID },
        new MySqlParameter("@UserID", MySqlDbType.Int32) { Value = UserID },
        new MySqlParameter("@CenterID", MySqlDbType.Int32) { Value = (CenterID > 0 ? CenterID : (object)DBNull.Value) },

        new MySqlParameter("@CurrencyID", MySqlDbType.Int32) { Value = CurrencyID },
        new MySqlParameter("@BaseCurrencyID", MySqlDbType.Int32) { Value = BaseCurrencyID },
        new MySqlParameter("@CreateExchangeRate", MySqlDbType.Decimal) { Value = ExchangeRate },
        new MySqlParameter("@ExchangeRate", MySqlDbType.Decimal) { Value = ExchangeRate },
        new MySqlParameter("@RateDate", MySqlDbType.DateTime) { Value = (object)RateDate ?? ShDate },
        new MySqlParameter("@RateType", MySqlDbType.VarChar) { Value = DocumentExchangeRateService.NormalizeRateType(RateType) },
        new MySqlParameter("@ExchangeRateID", MySqlDbType.Int64) { Value = ExchangeRateID > 0 ? (object)ExchangeRateID : DBNull.Value },
        new MySqlParameter("@RateSource", MySqlDbType.VarChar) { Value = RateSource ?? string.Empty },

        new MySqlParameter("@EntrySource", MySqlDbType.VarChar) { Value = (object)EntrySource ?? DBNull.Value },
        new MySqlParameter("@ProjectAccountingMode", MySqlDbType.VarChar) { Value = NormalizeProjectAccountingMode(ProjectAccountingMode) },
        new MySqlParameter("@ShID", MySqlDbType.Int32) { Value = ShID }

    };
        }

        /// <summary>
        /// After trimming, the value must match one of the first four mode constants exactly
        /// (case-sensitive); anything else, including null and the four modes declared after them,
        /// is stored as Normal. Example: " ProjectAdvanceReceipt " keeps ProjectAdvanceReceipt,
        /// while "projectadvancereceipt" or the value of ProjectAccountingModeWipAccount becomes
        /// Normal.
        /// </summary>
        public static string NormalizeProjectAccountingMode(string value)
        {
            var normalized = (value ?? string.Empty).Trim();
            return normalized == ProjectAccountingModeNormal
                || normalized == ProjectAccountingModeAdvanceReceipt
                || normalized == ProjectAccountingModeCapitalizedPayment
                || normalized == ProjectAccountingModeProjectExpensePayment
                    ? normalized
                    : ProjectAccountingModeNormal;
        }

        /// <summary>
        /// Returns a new parameter array on each call, so every command gets its own parameter
        /// objects.
        /// </summary>
        private MySqlParameter[] Get_Data_Parameter()
        {
            return new[] {
        new MySqlParameter("@ShID", MySqlDbType.Int32) { Value = ShID }
    };
        }

        #endregion
    }
}
