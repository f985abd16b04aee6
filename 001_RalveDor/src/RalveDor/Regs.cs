/*
 * Holds the journal-entry model: each entry is a header row in transaction_head with its lines in
 * transaction_details, and this class carries the fields of both together with the database work
 * on them. Status predicates classify the text statuses, compared after trimming and ignoring
 * case. GetRegsWithFilters, Data_Get, Data_Get_WithID and Data_Get_Details fill DataTables through
 * the shared xClsDb connection. Data_Get_WithID records a version signature that
 * VerifyLoadedVersion later compares inside a write transaction and that CaptureLoadedVersion
 * refreshes afterwards, so the guard only acts after a load or write on the same instance. Code
 * generation numbers new headers per type and period, and the write helpers run either on a
 * supplied MySqlTransaction or through xClsDb.
 */
using RalveDor.Classes;
using RalveDor.Classes.Classes_General;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;

namespace RalveDor
{
    public partial class Regs : ClsStatic
    {
        #region Constants

        /// <summary>
        /// Legacy migrated records may carry this status without being treated as temporary.
        /// </summary>
        public const string StatusLegacyNormal = "عادي";
        /// <summary>
        /// A null or blank status counts as StatusLegacyNormal in DescribeStatus,
        /// IsManualEditableStatus and IsFinanciallyEffectiveStatus, and any other unrecognised text
        /// fails every predicate below.
        /// </summary>
        public const string StatusTemporary = "مؤقت";
        public const string StatusPermanent = "دائمي";
        public const string StatusPosted = "مرحل";
        public const string StatusClosed = "مقفل";
        /// <summary>The project services' name for a new, not yet posted entry: the legacy normal status.</summary>
        public const string RegStatusUnposted = StatusLegacyNormal;
        /// <summary>Status an approved manual entry gets (the permanent status).</summary>
        public const string RegHeadStatus_Approved = StatusPermanent;
        /// <summary>Entity name of journal rows in the audit trail; its text was not shipped.</summary>
        public const string RegTablesForAudit = "RegTablesForAudit";
        /// <summary>Journal movement type of sales entries; hidden, so its own name.</summary>
        public const string REGS_UMODTY_Sales = nameof(REGS_UMODTY_Sales);
        /// <summary>
        /// Same text as the DocVersionStamp column alias that Data_Get_WithID computes from the
        /// header and line modification dates.
        /// </summary>
        public const string VersionStampColumn = "DocVersionStamp";
        private const int RegHeadNotesMaxLength = 500;
        private const int RegNotesMaxLength = 500;
        private const int RegNoPaperMaxLength = 50;
        private const int RegTypeMaxLength = 60;
        private const int SourceDocTypeMaxLength = 50;
        public const string NegativeCashViolationMarker = "[NEGATIVE_CASH]";

        /// <summary>
        /// Only StatusTemporary passes, so " X " padded with spaces or written in another letter
        /// case matches the same as the bare constant.
        /// </summary>
        public static bool IsTemporaryStatus(string status)
        {
            return string.Equals((status ?? string.Empty).Trim(), StatusTemporary,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True for StatusPermanent, StatusPosted and StatusClosed; a blank, legacy normal or
        /// temporary status is not locked.
        /// </summary>
        public static bool IsLockedAccountingStatus(string status)
        {
            var normalized = (status ?? string.Empty).Trim();
            return string.Equals(normalized, StatusPermanent, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, StatusPosted, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, StatusClosed, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A narrower set than IsLockedAccountingStatus: StatusPermanent is excluded here, so only
        /// posted and closed entries count as hard locked.
        /// </summary>
        public static bool IsHardLockedAccountingStatus(string status)
        {
            var normalized = (status ?? string.Empty).Trim();
            return string.Equals(normalized, StatusPosted, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, StatusClosed, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsPostedFromFinancialDocumentStatus(string status)
        {
            return string.Equals((status ?? string.Empty).Trim(), StatusPosted,
                StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsPermanentStatus(string status)
        {
            return string.Equals((status ?? string.Empty).Trim(), StatusPermanent,
                StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsClosedStatus(string status)
        {
            return string.Equals((status ?? string.Empty).Trim(), StatusClosed,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// StatusPermanent is both editable here and locked in IsLockedAccountingStatus; posted and
        /// closed entries are not editable, while blank, legacy normal and temporary ones are.
        /// </summary>
        public static bool IsManualEditableStatus(string status)
        {
            var normalized = (status ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(normalized) ||
                   string.Equals(normalized, StatusLegacyNormal, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, StatusTemporary, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, StatusPermanent, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gives a display value: null or blank becomes StatusLegacyNormal, anything else comes
        /// back trimmed, so "  X  " returns "X".
        /// </summary>
        public static string DescribeStatus(string status)
        {
            var normalized = (status ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(normalized) ? StatusLegacyNormal : normalized;
        }

        /// <summary>
        /// Every known status except StatusTemporary passes, and so does a blank one; unknown text
        /// does not.
        /// </summary>
        public static bool IsFinanciallyEffectiveStatus(string status)
        {
            var normalized = (status ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(normalized) ||
                   string.Equals(normalized, StatusLegacyNormal, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, StatusPermanent, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, StatusPosted, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, StatusClosed, StringComparison.OrdinalIgnoreCase);
        }
        #endregion [ Constants ]

        #region [properties]

        /// <summary>
        /// Database identity of the header; 0 or below means no header is chosen, which makes
        /// Delete throw and the version guard skip.
        /// </summary>
        [Key]
        public Int32 RegHeadID
        { get; set; }
        public Int64 RegHeadRef { get; set; }
        public Int64 ReservedRegHeadRef { get; set; }
        [Required]
        [MaxLength(20)]
        public string RegHeadCode
        { get; set; }
        [Required]
        public DateTime CreatedDate
        { get; set; }
        public DateTime? UpdatedDate
        { get; set; }
        /// <summary>
        /// Selects both the numbering scheme in GetNumberingScheme and whether BuildTypeDateCode is
        /// used instead.
        /// </summary>
        [Required]
        [MaxLength(2)]
        public int RegHeadType
        { get; set; }
        public string RegHeadNotes
        { get; set; }
        [Required]
        [MaxLength(20)]
        public string RegHeadStatus
        { get; set; }
        [Required]
        public int UserID
        { get; set; }
        public bool IsClosed
        { get; set; }
        [Required]
        public Int32 FiscalYearID
        { get; set; }
        /// <summary>
        /// Currency fields filled or normalised by ResolveCurrencyAndRates; a missing or
        /// non-positive BaseCurrencyID is resolved from the database there.
        /// </summary>
        public int? CurrencyID { get; set; }
        public int? BaseCurrencyID { get; set; }
        public DateTime? RateDate { get; set; }
        public string RateType { get; set; }
        public long? ExchangeRateID { get; set; }
        public string RateSource { get; set; }
        public bool IsFxRevaluation { get; set; }
        public string SourceDocType { get; set; }
        public long? SourceDocID { get; set; }

        /// <summary>
        /// From here on the members hold one line's values rather than header values.
        /// </summary>
        public int RegID
        { get; set; }
        [MaxLength(50)]
        public string RegNoPaper
        { get; set; }
        public int? RegAccID
        { get; set; }
        public int? CostCenterID
        { get; set; }
        public string RegNotes
        { get; set; }
        public decimal RegM
        { get; set; }
        /// <summary>
        /// Foreign-currency counterparts of RegM and RegD; ResolveCurrencyAndRates zeroes them when
        /// the document is in the base currency.
        /// </summary>
        public decimal RegMFC
        { get; set; }
        public decimal RegD
        { get; set; }
        public decimal RegDFC
        { get; set; }
        [MaxLength(20)]
        public string RegType
        { get; set; }
        public int RegNo
        { get; set; }
        #endregion ************* [Properties] *************


        #region [VersionStamp concurrency guard]

        /// <summary>
        /// Header id that LoadedVersionStamp belongs to, 0 when nothing is tracked;
        /// VerifyLoadedVersion only checks when this equals the id being written, so a stamp loaded
        /// for one header never blocks a write to another.
        /// </summary>
        private int _versionStampRegHeadId;

        /// <summary>
        /// Version stamp the header row carried when Data_Get_WithID ran.
        /// </summary>
        public string LoadedVersionStamp { get; private set; }

        /// <summary>
        /// Records the version stamp of a freshly loaded header row so that a later
        /// write can detect whether the document changed in the meantime.
        /// </summary>
        public void TrackLoadedVersion(DataRow loadedHeaderRow)
        {
            // Cleared first so a failed or empty load also drops any stamp kept from an earlier
            // header.
            _versionStampRegHeadId = 0;
            LoadedVersionStamp = null;

            // The stamp is kept only when the row exists and has both the id and a non-null
            // VersionStamp column; otherwise the guard stays inactive for this instance.
            if (loadedHeaderRow == null ||
                !loadedHeaderRow.Table.Columns.Contains("VersionStamp") ||
                !loadedHeaderRow.Table.Columns.Contains("reg_head_id") ||
                loadedHeaderRow["VersionStamp"] == DBNull.Value)
            {
                return;
            }

            _versionStampRegHeadId = Convert.ToInt32(loadedHeaderRow["reg_head_id"]);
            LoadedVersionStamp = Convert.ToString(loadedHeaderRow["VersionStamp"]);
        }

        /// <summary>
        /// Reads the current version signature of the given header.
        /// </summary>
        private string ReadVersionStamp(int regHeadId, bool forDocVersionStamp, MySqlTransaction transaction)
        {
            // The table name comes from a fixed choice of two literals, so interpolating it into
            // the SQL adds no outside text.
            string table = forDocVersionStamp ? "kqbc_docversionstamp" : "kqbc_yearversionstamp";

            var signatureParameters = new[]
            {
                new MySqlParameter("@Id", MySqlDbType.Int32) { Value = regHeadId }
            };
            // MAX and SUM of Version for the header, each defaulting to 0 when no rows exist.
            object maxVersion = ExecuteScalarCommand(
                $"SELECT IFNULL(MAX(Version), 0) FROM {table} WHERE ParentRegHeadID = @Id",
                signatureParameters, transaction);
            object versionSum = ExecuteScalarCommand(
                $"SELECT IFNULL(SUM(Version), 0) FROM {table} WHERE ParentRegHeadID = @Id",
                new[] { new MySqlParameter("@Id", MySqlDbType.Int32) { Value = regHeadId } }, transaction);

            // The signature takes the same "max:sum" shape as the VersionStamp column: versions 1,
            // 2 and 3 give "3:6", and no rows give "0:0". Any added or bumped row changes one of
            // the two numbers.
            return Convert.ToString(maxVersion) + ":" + Convert.ToString(versionSum);
        }

        /// <summary>
        /// Throws when the loaded version of the header no longer matches the database.
        /// Does nothing when no version was loaded for this header.
        /// </summary>
        private void VerifyLoadedVersion(int regHeadId, MySqlTransaction transaction)
        {
            // Without a positive id, a loaded stamp and a stamp for this very header there is
            // nothing to compare, so the write goes ahead unchecked.
            if (regHeadId <= 0 || string.IsNullOrEmpty(LoadedVersionStamp) ||
                _versionStampRegHeadId != regHeadId)
            {
                return;
            }

            // Read on the caller's transaction so the comparison sees the same data the following
            // write will change.
            string currentSignature = ReadVersionStamp(regHeadId, forDocVersionStamp: false, transaction);
            // An exact ordinal match is required; the exception is marked user-facing so its
            // message can be shown as-is.
            if (!string.Equals(currentSignature, LoadedVersionStamp, StringComparison.Ordinal))
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "هذا المستند تغيّر منذ أن فتحته." + Environment.NewLine + "أغلق الشاشة وافتحها مجدداً ثم أعد تطبيق تعديلاتك."));
            }
        }

        /// <summary>
        /// Stores the freshly recomputed signature of the just-written header.
        /// </summary>
        private void CaptureLoadedVersion(MySqlTransaction transaction)
        {
            // Nothing to record for a header that has no id yet.
            if (RegHeadID <= 0) return;
            _versionStampRegHeadId = RegHeadID;
            // This records a stamp read from kqbc_yearversionstamp. VerifyLoadedVersion compares
            // against kqbc_yearversionstamp, and Data_Get_WithID stores its VersionStamp column.
            LoadedVersionStamp = ReadVersionStamp(RegHeadID, forDocVersionStamp: false, transaction);
        }

        #endregion [ VersionStamp concurrency guard ]

        #region [Currency / exchange-rate fields]

        /// <summary>
        /// Created on first use of CurrencyCompat with the shared xClsDb and reused afterwards.
        /// </summary>
        private MultiCurrencyDbCompat _currencyCompat;
        /// <summary>
        /// When true, a foreign-currency document keeps the RegMFC and RegDFC it already has
        /// instead of having them recomputed from RegM and RegD.
        /// </summary>
        private bool _keepExplicitLineForeignAmounts;

        private MultiCurrencyDbCompat CurrencyCompat
        {
            get { return _currencyCompat ?? (_currencyCompat = new MultiCurrencyDbCompat(xClsDb)); }
        }

        /// <summary>
        /// Resolves the document currency and exchange rate and recalculates the
        /// foreign amounts of the header.
        /// </summary>
        private void ResolveCurrencyAndRates()
        {
            // An explicit base currency on the entry wins; only 0, negative or missing values fall
            // back to the database lookup.
            var baseCurrencyId = BaseCurrencyID.GetValueOrDefault();
            if (baseCurrencyId <= 0)
                baseCurrencyId = CurrencyCompat.ResolveBaseCurrencyId();

            var documentCurrencyId = CurrencyCompat.ResolveDocumentCurrencyId(CurrencyID, baseCurrencyId);
            // Rate date defaults to the entry date, or to the current time when CreatedDate was
            // never set.
            if (!RateDate.HasValue)
                RateDate = CreatedDate == default ? DateTime.Now : CreatedDate;

            var context = CurrencyRateContract.ResolveForDocument(
                xClsDb,
                ExchangeRate,
                documentCurrencyId,
                baseCurrencyId,
                RateDate.Value,
                RateType);
            // Checked before any property is assigned, so an unusable rate throws and leaves the
            // currency fields as they were (only RateDate may already have been filled).
            CurrencyRateContract.EnsureUsableOrThrow(
                context.Rate,
                documentCurrencyId,
                baseCurrencyId,
                CurrencyRateContract.CurrencyLabel(xClsDb, documentCurrencyId),
                RateDate);

            BaseCurrencyID = baseCurrencyId;
            CurrencyID = documentCurrencyId;
            ExchangeRate = context.Rate;
            // A resolved rate without a positive id does not clear an ExchangeRateID already on
            // the entry.
            if (context.ExchangeRateID.HasValue && context.ExchangeRateID.Value > 0)
                ExchangeRateID = context.ExchangeRateID;
            // Blank RateType and RateSource get defaults; RateSource is "base" when the document
            // currency equals the base currency and "global" otherwise, and existing values are
            // never overwritten.
            if (string.IsNullOrWhiteSpace(RateType))
                RateType = "operational";
            if (string.IsNullOrWhiteSpace(RateSource))
                RateSource = documentCurrencyId == baseCurrencyId
                    ? "base"
                    : "global";
            // A base-currency document has no foreign amounts, so both are zeroed and the rest is
            // skipped.
            if (documentCurrencyId == baseCurrencyId)
            {
                RegMFC = 0m;
                RegDFC = 0m;
                return;
            }

            // Foreign amounts entered explicitly on the lines are kept as they are.
            if (_keepExplicitLineForeignAmounts)
                return;

            var rate = context.Rate;
            // Amounts below 0.000001 in size give 0; otherwise a non-zero existing foreign amount
            // is passed as the explicit value and 0 is passed as DBNull, letting
            // ResolveForeignAmount decide between it and a conversion at the resolved rate.
            RegMFC = Math.Abs(RegM) < 0.000001m
                ? 0m
                : CurrencyCompat.ResolveForeignAmount(RegM, RegMFC != 0m ? (object)RegMFC : DBNull.Value, null, documentCurrencyId, baseCurrencyId, rate);
            RegDFC = Math.Abs(RegD) < 0.000001m
                ? 0m
                : CurrencyCompat.ResolveForeignAmount(RegD, RegDFC != 0m ? (object)RegDFC : DBNull.Value, null, documentCurrencyId, baseCurrencyId, rate);
        }

        #endregion [ Currency / exchange-rate fields ]


        #region [GET methods]

        /// <summary>
        /// Returns a DataSet with heads in DtTable and their lines in DtDetailsTable, linked by the
        /// HeadDetails relation; every filter is optional and only adds a parameterised condition
        /// when given.
        /// </summary>
        public DataSet GetRegsWithFilters(DateTime? dateFrom = null, DateTime? dateTo = null,
            int? accId = null, int? userId = null, int? regHeadType = null, string status = null)
        {
            DataSet DS = new DataSet("QueryDS");
            DataTable dtHeads = new DataTable("DtTable");
            DataTable dtDetails = new DataTable("DtDetailsTable");
            List<MySqlParameter> p = new List<MySqlParameter>();
            try
            {
                // Deleted heads are excluded, and a NULL approval_state counts as accepted, so
                // only accepted or unmarked heads are listed.
                string sql = @"SELECT h.* FROM transaction_head AS h
WHERE h.reg_deleted_date IS NULL
  AND COALESCE(h.approval_state, 'accepted') = 'accepted'";
                if (dateFrom.HasValue) { sql += " AND h.created_date >= @DateFrom"; p.Add(new MySqlParameter("@DateFrom", ((DateTime)dateFrom).Date)); }
                // The upper bound is moved to the last tick of the dateTo day, so every entry made
                // on that day is included whatever its time.
                if (dateTo.HasValue) { sql += " AND h.created_date <= @DateTo"; p.Add(new MySqlParameter("@DateTo", ((DateTime)dateTo).Date.AddDays(1).AddTicks(-1))); }
                if (accId.HasValue) { sql += " AND h.reg_acc_id = @AccID"; p.Add(new MySqlParameter("@AccID", (int)accId)); }
                if (userId.HasValue) { sql += " AND h.user_id = @UserID"; p.Add(new MySqlParameter("@UserID", (int)userId)); }
                if (regHeadType.HasValue) { sql += " AND h.reg_head_type = @HeadType"; p.Add(new MySqlParameter("@HeadType", MySqlDbType.Int32) { Value = (int)regHeadType }); }
                if (!string.IsNullOrEmpty(status)) { sql += " AND h.reg_head_status = @Status"; p.Add(new MySqlParameter("@Status", status)); }
                sql += " ORDER BY h.created_date DESC";
                xClsDb.GetData(sql, p.ToArray(), dtHeads);
                DS.Tables.Add(dtHeads);

                // With no heads an empty details table is still added, so callers always find both
                // tables; no relation is created in that case.
                if (dtHeads.Rows.Count == 0) { DS.Tables.Add(dtDetails); return DS; }
                var headIds = dtHeads.AsEnumerable().Select(r => r.Field<int>("reg_head_id")).ToList();
                var idParams = new List<string>();
                var detailParams = new List<MySqlParameter>();
                // One parameter per head id (@h0, @h1, and so on) builds the IN list, so no id
                // text is placed into the SQL.
                for (int i = 0; i < headIds.Count; i++)
                {
                    string pn = "@h" + i;
                    idParams.Add(pn);
                    detailParams.Add(new MySqlParameter(pn, headIds[i]));
                }
                string detailSql = "SELECT * FROM transaction_details WHERE reg_deleted_date IS NULL AND reg_head_id IN (" + string.Join(",", idParams) + ")";
                xClsDb.GetData(detailSql, detailParams.ToArray(), dtDetails);
                DS.Tables.Add(dtDetails);
                // The relation is created without constraints, so detail rows are not checked
                // against the heads by the DataSet.
                DS.Relations.Add("HeadDetails", DS.Tables["DtTable"].Columns["reg_head_id"], DS.Tables["DtDetailsTable"].Columns["reg_head_id"], false);
            }
            catch (Exception)
            {
                throw;
            }
            return DS;
        }


        /// <summary>
        ///  روتين جلب جميع القيود من قاعدة البيانات
        /// </summary>
        public void Data_Get()
        {
            // The inner joins drop any head whose user or account row is missing, in addition to
            // deleted and unaccepted heads.
            Dt_Get = new DataTable();
            xClsDb.GetData(@" SELECT h.*, u.user_name AS reg_user, 
                            a.acc_name AS reg_acc FROM transaction_head AS h
                            INNER JOIN users AS u ON h.user_id = u.user_id
                            INNER JOIN acc_tree AS a ON h.reg_acc_id = a.acc_id
                            WHERE h.reg_deleted_date IS NULL
                              AND COALESCE(h.approval_state, 'accepted') = 'accepted'
                            ORDER BY h.created_date DESC", null, Dt_Get);
        }

        /// <summary>
        /// روتين جلب قيد معين بالمعرف
        /// </summary>
        public void Data_Get_WithID()
        {
            // Loads the header chosen by RegHeadID into Dt_Get_WithID along with its version
            // signatures and the guard flags.
            MySqlParameter[] xParam = new MySqlParameter[] { new MySqlParameter("@Id", MySqlDbType.Int32) { Value = RegHeadID } };

            Dt_Get_WithID = new DataTable();
            // VersionStamp here follows the same "max:sum" shape that ReadVersionStamp builds,
            // which is what lets VerifyLoadedVersion compare them directly. The guard flags come
            // from the journal metadata rows for this header and read 0 when none exist.
            xClsDb.GetData(@"SELECT h.*, u.user_name AS reg_user, 
                                a.acc_name AS reg_acc,
                                CONCAT(COALESCE(h.updated_date, h.created_date), '|', COALESCE((SELECT MAX(d2.reg_date) FROM transaction_details AS d2 WHERE d2.reg_head_id = @Id), ''), '|', COALESCE((SELECT MAX(d3.last_modified_date) FROM transaction_details AS d3 WHERE d3.reg_head_id = @Id), '')) AS 'DocVersionStamp',
                                CONCAT(COALESCE((SELECT MAX(c.Version) FROM kqbc_yearversionstamp AS c WHERE c.ParentRegHeadID = @Id), 0), ':', COALESCE((SELECT SUM(c.Version) FROM kqbc_yearversionstamp AS c WHERE c.ParentRegHeadID = @Id), 0)) AS 'VersionStamp',
                                COALESCE(_grid_guard.post_lock_guard_enabled, 0) AS post_lock_guard_enabled,
                                COALESCE(_grid_guard.open_shift_guard_enabled, 0) AS open_shift_guard_enabled,
                                COALESCE(_grid_guard.is_open_shift_header, 0, 0) AS is_open_shift_header
                             FROM transaction_head AS h
                                 INNER JOIN users AS u ON h.user_id = u.user_id
                                 INNER JOIN acc_tree AS a ON h.reg_acc_id = a.acc_id
                                 LEFT JOIN (
                                     SELECT CAST(j.RegHeadId AS UNSIGNED) AS reg_head_id,
                                         MIN(CASE WHEN j.Payload = 'post_lock_guard_enabled' THEN j.NumberValue END) AS post_lock_guard_enabled,
                                         MIN(CASE WHEN j.Payload = 'open_shift_guard_enabled' THEN j.NumberValue END) AS open_shift_guard_enabled,
                                         MIN(CASE WHEN j.Payload = 'is_open_shift_header' THEN j.NumberValue END) AS is_open_shift_header
                                     FROM transactionjournal AS j
                                     WHERE j.OpType = 'writeheadledger-metadata'
                                       AND j.Method = 'headledger_data_service'
                                       AND CAST(j.RegHeadId AS UNSIGNED) = @Id
                                     GROUP BY CAST(j.RegHeadId AS UNSIGNED)
                                 ) AS _grid_guard ON _grid_guard.reg_head_id = h.reg_head_id
                             WHERE h.reg_head_id = @Id AND h.reg_deleted_date IS NULL
                               AND COALESCE(h.approval_state, 'accepted') = 'accepted'
                    UNION
                    SELECT h.*, u.user_name AS reg_user, 
                                a.acc_name AS reg_acc,
                                CONCAT(COALESCE(h.updated_date, h.created_date), '|', COALESCE((SELECT MAX(d2.reg_date) FROM transaction_details AS d2 WHERE d2.reg_head_id = @Id), ''), '|', COALESCE((SELECT MAX(d3.last_modified_date) FROM transaction_details AS d3 WHERE d3.reg_head_id = @Id), '')) AS 'DocVersionStamp',
                                CONCAT(COALESCE((SELECT MAX(c.Version) FROM kqbc_yearversionstamp AS c WHERE c.ParentRegHeadID = @Id), 0), ':', COALESCE((SELECT SUM(c.Version) FROM kqbc_yearversionstamp AS c WHERE c.ParentRegHeadID = @Id), 0)) AS 'VersionStamp',
                                COALESCE(_grid_guard.post_lock_guard_enabled, 0) AS post_lock_guard_enabled,
                                COALESCE(_grid_guard.open_shift_guard_enabled, 0) AS open_shift_guard_enabled,
                                COALESCE(_grid_guard.is_open_shift_header, 0, 0) AS is_open_shift_header
                             FROM transaction_head AS h
                                 INNER JOIN users AS u ON h.user_id = u.user_id
                                 INNER JOIN acc_tree AS a ON h.reg_acc_id = a.acc_id
                                 LEFT JOIN (
                                     SELECT CAST(j.RegHeadId AS UNSIGNED) AS reg_head_id,
                                         MIN(CASE WHEN j.Payload = 'post_lock_guard_enabled' THEN j.NumberValue END) AS post_lock_guard_enabled,
                                         MIN(CASE WHEN j.Payload = 'open_shift_guard_enabled' THEN j.NumberValue END) AS open_shift_guard_enabled,
                                         MIN(CASE WHEN j.Payload = 'is_open_shift_header' THEN j.NumberValue END) AS is_open_shift_header
                                     FROM transactionjournal AS j
                                     WHERE j.OpType = 'writeheadledger-metadata'
                                       AND j.Method = 'headledger_data_service'
                                       AND CAST(j.RegHeadId AS UNSIGNED) = @Id
                                     GROUP BY CAST(j.RegHeadId AS UNSIGNED)
                                 ) AS _grid_guard ON _grid_guard.reg_head_id = h.reg_head_id
                             WHERE h.reg_head_id = @Id AND h.reg_deleted_date IS NULL
                               AND COALESCE(h.approval_state, 'accepted') = 'accepted'",
                 xParam, Dt_Get_WithID);

            // Remember the loaded version so a later write on this instance can detect concurrent changes.
            TrackLoadedVersion(Dt_Get_WithID.Rows.Count > 0 ? Dt_Get_WithID.Rows[0] : null);
        }

        /// <summary>
        ///  روتين جلب تفاصيل القيد من قاعدة البيانات عن طريق معرف القيد
        /// </summary>
        public void Data_Get_Details()
        {
            // Lines come back in reg_serial order; lines whose account row is missing are left out
            // by the inner join.
            MySqlParameter[] xParam = new MySqlParameter[] { new MySqlParameter("@Id", MySqlDbType.Int32) { Value = RegHeadID } };

            Dt_Details = new DataTable();
            xClsDb.GetData(@" SELECT d.*, a.acc_name AS detail_acc FROM transaction_details AS d
                                INNER JOIN acc_tree AS a ON d.reg_acc_id = a.acc_id
                                WHERE d.reg_head_id = @Id AND d.reg_deleted_date IS NULL
                                ORDER BY d.reg_serial", xParam, Dt_Details);
        }

        /// <summary>
        /// تهيئة جدول التفاصيل لإضافة قيد جديد
        /// </summary>
        public void InitializeDetailsTable()
        {
            // An existing table keeps its columns and only loses its rows, so later AddDetailRow
            // calls find every column they write.
            if (Dt_Details == null)
            {
                Dt_Details = new DataTable("TransDetailDT");
            }
            
            // Add required columns to DataTable (will not duplicate if already exists)
            EnsureDetailColumns();
            
            // Clear existing rows
            Dt_Details.Clear();
        }

        #endregion [ GET methods ]
        #region [Code generation]

        /// <summary>
        /// Generates a new code for the current document type using the current time.
        /// </summary>
        public void GenerateNewRegCode()
        {
            // Resolves to this parameterless overload rather than the optional-parameter one, and
            // passes the current time explicitly.
            GenerateNewRegCode(DateTime.Now);
        }

        /// <summary>
        /// Generates a new code for the current document type using the given reference date
        /// (the current time when none is given).
        /// </summary>
        public void GenerateNewRegCode(DateTime? referenceDate = null)
        {
            var referenceTime = referenceDate ?? DateTime.Now;

            // The three transfer kinds use their own type-and-month numbering; every other type
            // goes through GetNumberingScheme.
            if (IsDateStampedType(RegHeadType))
            {
                RegHeadCode = BuildTypeDateCode(referenceTime);
                return;
            }

            var plan = GetNumberingScheme();
            string period = FormatPeriod(plan.Period, referenceTime);
            // The code takes the form prefix-period-number; for type 21 in some month this yields
            // "JV-yyyyMM-" and then a four-digit number, for instance the 13th code becoming
            // "JV-yyyyMM-0013".
            string prefix = plan.Prefix + "-" + period + "-";
            int next = NextDatedSequenceNumber(prefix, plan.Period, referenceTime);
            // DigitCount pads with zeros to at least that many digits, so 7 with 5 digits gives
            // "00007"; larger numbers simply print longer.
            RegHeadCode = prefix + next.ToString(string.Format("D{0}", plan.DigitCount));
        }

        private bool IsDateStampedType(int regHeadType)
        {
            return regHeadType == DaqiqRegHeadKinds.TransferWriteOff || regHeadType == DaqiqRegHeadKinds.TransferAdjustPlus || regHeadType == DaqiqRegHeadKinds.TransferAdjustMinus;
        }

        /// <summary>
        /// Types 71, 72 and 73 map to their own prefixes, and any other type falls back to REG.
        /// </summary>
        private string BuildTypeDateCode(DateTime referenceTime)
        {
            string prefix;
            switch (RegHeadType)
            {
                case 71:
                    prefix = "T71";
                    break;
                case 72:
                    prefix = "T72";
                    break;
                case 73:
                    prefix = "T73";
                    break;
                default:
                    prefix = "REG";
                    break;
            }

            string period = referenceTime.ToString("yyyyMM");
            // The next number is one more than the largest numeric last segment among codes
            // already using this prefix and month; unlike NextDatedSequenceNumber it does not
            // filter on created_date, and deleted heads are included.
            object result = xClsDb.ExecuteScalar(
                @"SELECT IFNULL(MAX(CAST(SUBSTRING_INDEX(reg_head_code, '-', -1) AS UNSIGNED)), 0) + 1
                  FROM transaction_head
                  WHERE reg_head_code LIKE CONCAT(@Prefix, '-', @Period, '-%')",
                new MySqlParameter[]
                {
                    new MySqlParameter("@Prefix", MySqlDbType.VarString) { Value = prefix },
                    new MySqlParameter("@Period", MySqlDbType.VarString) { Value = period }
                });
            // With no matching codes the query already returns 0 + 1; the null check covers a
            // missing result, giving 1 as well.
            int next = result == null || result == DBNull.Value ? 1 : Convert.ToInt32(result);
            // Four-digit zero padding: the 7th code becomes "T71-yyyyMM-0007".
            return string.Format("{0}-{1}-{2:D4}", prefix, period, next);
        }

        /// <summary>
        /// Each listed type is numbered monthly with four digits; types 21 and 70 share the JV
        /// prefix and so share one sequence, and any unlisted type uses REG with yearly periods and
        /// five digits.
        /// </summary>
        private NumberingScheme GetNumberingScheme()
        {
            switch (RegHeadType)
            {
                case 1:
                    return new NumberingScheme("T01", "M", 4, "Type 1");
                case 2:
                    return new NumberingScheme("T02", "M", 4, "Type 2");
                case 3:
                    return new NumberingScheme("T03", "M", 4, "Type 3");
                case 4:
                    return new NumberingScheme("T04", "M", 4, "Type 4");
                case 5:
                    return new NumberingScheme("T05", "M", 4, "Type 5");
                case 6:
                    return new NumberingScheme("T06", "M", 4, "Type 6");
                case 7:
                    return new NumberingScheme("T07", "M", 4, "Type 7");
                case 8:
                    return new NumberingScheme("T08", "M", 4, "Simplified Invoice");
                case 9:
                    return new NumberingScheme("T09", "M", 4, "Type 9");
                case 10:
                    return new NumberingScheme("T10", "M", 4, "Tax Invoice");
                case 11:
                    return new NumberingScheme("T11", "M", 4, "Type 11");
                case 20:
                    return new NumberingScheme("T20", "M", 4, "Type 20");
                case 21:
                case 70:
                    return new NumberingScheme("JV", "M", 4, "Journal");
                case 74:
                    return new NumberingScheme("T74", "M", 4, "Type 74");
                default:
                    return new NumberingScheme("REG", "Y", 5, "General");
            }
        }

        /// <summary>
        /// Uses the current local time rather than a reference date.
        /// </summary>
        private string FormatCurrentPeriod(string period)
        {
            return FormatPeriod(period, DateTime.Now);
        }

        /// <summary>
        /// Turns the scheme's period letter into the middle segment of the code; any letter other
        /// than M, Y or D falls back to the monthly form.
        /// </summary>
        private string FormatPeriod(string period, DateTime referenceTime)
        {
            switch (period)
            {
                case "M":
                    return referenceTime.ToString("yyyyMM");
                case "Y":
                    return referenceTime.ToString("yyyy");
                case "D":
                    return referenceTime.ToString("yyyyMMdd");
                default:
                    return referenceTime.ToString("yyyyMM");
            }
        }

        /// <summary>
        /// Counts codes by the server's current date (CURDATE), not by a caller-supplied date, so
        /// codes created in other periods are ignored.
        /// </summary>
        private int NextSequenceNumber(string prefix, string period)
        {
            string periodFilter;
            switch (period)
            {
                case "M":
                    periodFilter = " AND YEAR(created_date) = YEAR(CURDATE()) AND MONTH(created_date) = MONTH(CURDATE())";
                    break;
                case "Y":
                    periodFilter = " AND YEAR(created_date) = YEAR(CURDATE())";
                    break;
                case "D":
                    periodFilter = " AND DATE(created_date) = CURDATE()";
                    break;
                default:
                    periodFilter = "";
                    break;
            }

            // MySQL SUBSTRING is 1-based, so starting at prefix length + 1 takes the text after
            // the prefix; for "JV-yyyyMM-" (10 characters) it reads from position 11.
            string sql = string.Format(
                "SELECT MAX(CAST(SUBSTRING(reg_head_code, {0}) AS UNSIGNED)) FROM transaction_head WHERE reg_head_code LIKE @CodePrefix{1}",
                prefix.Length + 1, periodFilter);
            MySqlParameter[] parameters = new MySqlParameter[] { new MySqlParameter("@CodePrefix", prefix + "%") };
            object result = xClsDb.ExecuteScalar(sql, parameters);
            if (result != null && result != DBNull.Value)
                return Convert.ToInt32(result) + 1;
            return 1;
        }

        /// <summary>
        /// The same search as NextSequenceNumber, but the period filter uses the reference time, so
        /// a back-dated entry is numbered within its own period.
        /// </summary>
        private int NextDatedSequenceNumber(string prefix, string period, DateTime referenceTime)
        {
            string periodFilter;
            switch (period)
            {
                case "M":
                    periodFilter = " AND YEAR(created_date) = @Year AND MONTH(created_date) = @Month";
                    break;
                case "Y":
                    periodFilter = " AND YEAR(created_date) = @Year";
                    break;
                case "D":
                    periodFilter = " AND DATE(created_date) = @Date";
                    break;
                default:
                    periodFilter = "";
                    break;
            }

            string sql = string.Format(
                "SELECT MAX(CAST(SUBSTRING(reg_head_code, {0}) AS UNSIGNED)) FROM transaction_head WHERE reg_head_code LIKE @CodePrefix{1}",
                prefix.Length + 1, periodFilter);
            List<MySqlParameter> parameters = new List<MySqlParameter> { new MySqlParameter("@CodePrefix", prefix + "%") };
            // Only the parameters that the chosen filter names are added; an unknown period gets
            // no filter and no extra parameters.
            if (period == "M" || period == "Y")
                parameters.Add(new MySqlParameter("@Year", referenceTime.Year));
            if (period == "M")
                parameters.Add(new MySqlParameter("@Month", referenceTime.Month));
            if (period == "D")
                parameters.Add(new MySqlParameter("@Date", referenceTime.Date));

            object result = xClsDb.ExecuteScalar(sql, parameters.ToArray());
            // NULL means no matching code in the period, so numbering restarts at 1.
            if (result != null && result != DBNull.Value)
                return Convert.ToInt32(result) + 1;
            return 1;
        }

        #endregion [ Code generation ]

        #region [Write methods]

        public bool Delete()
        {
            // The deletion guard runs before the id is checked.
            DaqiqDeletionGuard.Ensure("transaction_head", "Regs.Delete");
            if (RegHeadID <= 0)
                throw new InvalidOperationException("لم يتم تحديد القيد المراد حذفه.");

            // ValidateBeforeDelete runs inside one transaction from xClsDb; any failure surfaces
            // as an exception, so the method returns true whenever it returns at all.
            xClsDb.InTransaction(ValidateBeforeDelete);
            return true;
        }

        /// <summary>
        /// Soft-deleted heads do not count, so their codes can be reused.
        /// </summary>
        public bool IsDuplicateForInsert()
        {
            MySqlParameter[] xParam = new MySqlParameter[]
            {
                new MySqlParameter("@Code", MySqlDbType.VarString) { Value = RegHeadCode }
            };
            return Convert.ToInt32(xClsDb.ExecuteScalar(
                "SELECT COUNT(*) FROM transaction_head WHERE reg_head_code = @Code AND reg_deleted_date IS NULL", xParam)) > 0;
        }

        /// <summary>
        /// The header's own row is excluded by id, so saving an unchanged code is not reported as a
        /// duplicate.
        /// </summary>
        public bool IsDuplicateForUpdate()
        {
            MySqlParameter[] xParam = new MySqlParameter[]
            {
                new MySqlParameter("@Code", MySqlDbType.VarString) { Value = RegHeadCode },
                new MySqlParameter("@Id", MySqlDbType.Int32) { Value = RegHeadID }
            };
            return Convert.ToInt32(xClsDb.ExecuteScalar(
                "SELECT COUNT(*) FROM transaction_head WHERE reg_head_code = @Code AND reg_head_id <> @Id AND reg_deleted_date IS NULL", xParam)) > 0;
        }

        public bool ValidateBalance()
        {
            // A difference under 0.001 counts as balanced: debits of 100.0005 against credits of
            // 100 pass. A null or empty details table gives 0 against 0 and passes.
            return Math.Abs(GetTotalDebit() - GetTotalCredit()) < 0.001m;
        }

        /// <summary>
        /// debit goes to reg_m and credit to reg_d; columns not written here keep their DataTable
        /// defaults.
        /// </summary>
        public void AddDetailRow(long accID, decimal debit, decimal credit, string notes, string regType, int regNo)
        {
            EnsureDetailColumns();
            DataRow row = Dt_Details.NewRow();
            row["reg_acc_id"] = accID;
            row["reg_m"] = debit;
            row["reg_d"] = credit;
            row["reg_notes"] = notes;
            row["reg_type"] = regType;
            row["reg_no"] = regNo;
            // Lines start with an empty status string rather than DBNull.
            row["reg_status"] = "";
            Dt_Details.Rows.Add(row);
        }

        public decimal GetTotalDebit()
        {
            if (Dt_Details == null)
                return 0m;
            // DBNull amounts count as 0, and a missing table gives 0 instead of throwing.
            return Dt_Details.AsEnumerable().Sum(r => r["reg_m"] == DBNull.Value ? 0m : Convert.ToDecimal(r["reg_m"]));
        }

        public decimal GetTotalCredit()
        {
            if (Dt_Details == null)
                return 0m;
            return Dt_Details.AsEnumerable().Sum(r => r["reg_d"] == DBNull.Value ? 0m : Convert.ToDecimal(r["reg_d"]));
        }

        public void Insert_Header()
        {
            // The date check runs before InsertHead, using the entry date or the current time when
            // CreatedDate was never set.
            ValidateDateInFiscalYear(FiscalYearID, CreatedDate == default ? DateTime.Now : CreatedDate, null);
            InsertHead(null, false);
        }

        /// <summary>
        /// A null transaction makes the check and insert run outside any caller transaction, the
        /// same as the parameterless overload.
        /// </summary>
        public void Insert_Header(MySqlTransaction transaction = null)
        {
            ValidateDateInFiscalYear(FiscalYearID, CreatedDate == default ? DateTime.Now : CreatedDate, transaction);
            InsertHead(transaction, false);
        }

        public void Update_Header()
        {
            // For an existing header DeleteEntryIfUnreferenced is called first, then the date
            // check, and UpdateHead last.
            if (RegHeadID > 0)
                DeleteEntryIfUnreferenced(RegHeadID, null);
            ValidateDateInFiscalYear(FiscalYearID, CreatedDate == default ? DateTime.Now : CreatedDate, null);
            UpdateHead(null);
        }

        private void RunCommand(string sql, MySqlParameter[] parameters, MySqlTransaction transaction)
        {
            // With a transaction the command is built on that transaction's connection with a
            // 30-second timeout, so it commits or rolls back with the caller's other work; without
            // one the work is delegated to xClsDb.RunSql.
            if (transaction != null)
            {
                using (MySqlCommand command = new MySqlCommand(sql, transaction.Connection, transaction))
                {
                    command.CommandTimeout = 30;
                    if (parameters != null)
                        command.Parameters.AddRange(parameters);
                    command.ExecuteNonQuery();
                }
            }
            else
            {
                xClsDb.RunSql(sql, parameters);
            }
        }

        /// <summary>
        /// Follows the same transaction rule as RunCommand but returns the first column of the
        /// first row.
        /// </summary>
        private object ExecuteScalarCommand(string sql, MySqlParameter[] parameters, MySqlTransaction transaction)
        {
            if (transaction == null)
                return xClsDb.ExecuteScalar(sql, parameters);

            using (MySqlCommand command = new MySqlCommand(sql, transaction.Connection, transaction))
            {
                command.CommandTimeout = 30;
                if (parameters != null)
                    command.Parameters.AddRange(parameters);
                return command.ExecuteScalar();
            }
        }

        private void EnsureNotReferenced(IEnumerable<int> headIds, MySqlTransaction transaction)
        {
            // Non-positive ids are dropped and repeats removed: [5, 5, 0, 8] becomes [5, 8];
            // nothing left means nothing to check.
            List<int> ids = headIds != null ? headIds.Where(id => id > 0).Distinct().ToList() : null;
            if (ids == null || ids.Count == 0)
                return;

            List<MySqlParameter> parameters = new List<MySqlParameter>();
            List<string> names = new List<string>();
            for (int i = 0; i < ids.Count; i++)
            {
                // One parameter per id (@ref0, @ref1, and so on) keeps the ids out of the SQL
                // text.
                string name = "@ref" + i;
                names.Add(name);
                parameters.Add(new MySqlParameter(name, ids[i]));
            }

            // Finds any live head whose reg_head_ref points at one of the ids; LIMIT 1 is enough
            // because the first match already blocks the operation.
            object referencingCode = ExecuteScalarCommand(
                "SELECT reg_head_code FROM transaction_head WHERE reg_deleted_date IS NULL AND reg_head_ref IN (" + string.Join(",", names) + ") LIMIT 1",
                parameters.ToArray(), transaction);
            // The message carries the code of the referencing entry so the user can find it.
            if (referencingCode != null && referencingCode != DBNull.Value)
                throw new InvalidOperationException("لا يمكن المتابعة لأن القيد مرتبط بالقيد رقم " + Convert.ToString(referencingCode) + ".");
        }

        /// <summary>
        /// Public entry point over ValidateDateInFiscalYear, with an optional caller transaction.
        /// </summary>
        public void EnsurePostingPeriodOpen(int fiscalYearId, DateTime entryDate, MySqlTransaction transaction = null)
        {
            ValidateDateInFiscalYear(fiscalYearId, entryDate, transaction);
        }

        #endregion [ Write methods ]
    }

    /// <summary>Entry review states named by the project close: an entry not yet reviewed carries the legacy normal status.</summary>
    public static class BondStatus
    {
        /// <summary>
        /// Same value as Regs.RegStatusUnposted, so an unreviewed entry and an unposted one carry
        /// identical status text.
        /// </summary>
        public const string Unreviewed = Regs.StatusLegacyNormal;
    }
}
