/*
 * Reads and writes contract data in MySQL through a shared DatabaseAccess: contract headers, their
 * priced lines, billing milestones, amendments, versioned contract texts, templates and ready
 * clauses, plus a filtered register with derived figures and small account and currency lookups.
 * Each instance write first passes RequireAmbientTransaction, so a caller opens a transaction on
 * the same DatabaseAccess, makes several calls (for example insert a header, replace its lines,
 * insert milestones) and commits them together. Header updates use the RowVer column as an
 * optimistic version check, and UpdateCurrentValue and SetCenterId bump it so stale copies fail on
 * save. Rows become objects through Map methods built on null-tolerant Get helpers, and parameters
 * come from Build methods shared by insert and update statements.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using RalveDor.Classes;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.Contracts
{
    /// <summary>
    /// مستودع بيانات العقود عبر DatabaseAccess.
    /// <para>كل دالة تكتب (إدراج / تحديث / استبدال / حذف) تتطلب صفقة محيطة نشطة،
    /// وتنفَّذ عبر RunSql / ExecuteNonQuery / ExecuteInsertGetId.</para>
    /// </summary>
    public sealed class ContractRepository
    {
        /// <summary>
        /// The only instance state. Every query and command of the instance methods goes through
        /// it, and its CurrentAmbientTransaction is what RequireAmbientTransaction inspects, so the
        /// transaction must be opened on this same object, not on another DatabaseAccess.
        /// </summary>
        private readonly DatabaseAccess _db;

        // الأعمدة المنطقية تُقرأ عبر CAST(IFNULL(..., 0) AS UNSIGNED) لتُعاد رقماً غير فارغ.
        private const string HeaderColumns =
@"
    ContractID, ContractNo, DraftCode, NumberScope, ContractSeq, ExternalRef, Title,
    Direction, ActivityCode, RecognitionMode, PricingMode, CostPlusPercent, PartyAccountID,
    PartyRepresentative, PartyTitle, PartyPhone, PartyAddress, PartyEmail,
    OurRepresentative, OurTitle, CenterID, ParentContractID, RenewedFromContractID,
    SiteName, SiteAddress, TemplateID, ContractDate, SignedDate, StartDate, EndDate,
    HandoverDate, FinalAcceptanceDate, CurrencyID, ExchangeRate,
    CAST(IFNULL(ValueIncludesTax, 0) AS UNSIGNED) AS ValueIncludesTax,
    OriginalValue, CurrentValue, CurrentValueBC,
    AdvancePercent, AdvanceRecoveryPercent, RetentionPercent, RetentionRelease,
    PenaltyPerDay, PenaltyCapPercent, WarrantyMonths, WarrantyStartTrigger,
    MaintenanceProvisionPercent, CustomFieldsJson, Status, ApprovedBy, ApprovedAt,
    TerminatedAt, TerminationReason, Notes, CreatedBy, CreatedAt, UpdatedBy, UpdatedAt, RowVer";

        /// <summary>
        /// Like the other column lists, this starts with a line break, so "SELECT" plus the
        /// constant gives valid SQL. RegHeadID is not listed: MilestoneSelectColumns appends it
        /// only when the column exists, and MapMilestone reads it through HasColumn, so the same
        /// mapper works on both table layouts. IsAdvance is cast so MapMilestone can read it with
        /// GetInt and compare it to zero.
        /// </summary>
        private const string MilestoneColumns =
@"
    MilestoneID, ContractID, AmendmentID, SeqNo, Title, TriggerType, DueAfterDays, PlannedDate,
    Percent, Amount, CAST(IFNULL(IsAdvance, 0) AS UNSIGNED) AS IsAdvance, CarriedIn, AmountToBill,
    Status, AchievedDate, InvoiceID, SanadID, BilledAmount, SupersededByAmendmentID";

        /// <summary>
        /// PricePending is cast to an unsigned number so MapAmendment can read it with GetInt; a
        /// NULL becomes 0 and so false.
        /// </summary>
        private const string AmendmentColumns =
@"
    AmendmentID, ContractID, AmendmentNo, AmendmentCode, ExternalRef, AmendmentDate, EffectiveDate,
    KindFlags, IfrsTreatment, CAST(IFNULL(PricePending, 0) AS UNSIGNED) AS PricePending,
    ValueBefore, ValueChange, ValueAfter, EstimatedCostChange, EndDateBefore, EndDateAfter,
    Reason, Status, ApprovedBy, ApprovedAt, CreatedBy, CreatedAt";

        /// <summary>
        /// IsCurrent is cast the same way; GetCurrentText filters on IsCurrent = 1 and MapText
        /// turns any non-zero value into true.
        /// </summary>
        private const string TextColumns =
@"
    TextID, ContractID, AmendmentID, TemplateID, VersionNo, Format, Body, RenderedBody, BodyHash,
    CAST(IFNULL(IsCurrent, 0) AS UNSIGNED) AS IsCurrent, CreatedBy, CreatedAt, Note";

        /// <summary>
        /// IsSystem and IsActive are cast to numbers for MapTemplate; GetClauses writes its own
        /// column list and does not use this constant.
        /// </summary>
        private const string TemplateColumns =
@"
    TemplateID, TemplateCode, Name, DocKind, ActivityCode, Direction, Language, Body, BodyFormat,
    DefaultsJson, FieldsSchemaJson, NumberActivityCode,
    CAST(IFNULL(IsSystem, 0) AS UNSIGNED) AS IsSystem, CAST(IFNULL(IsActive, 0) AS UNSIGNED) AS IsActive,
    SortOrder, CreatedAt, UpdatedAt";

        /// <summary>
        /// Builds its own DatabaseAccess; writes then need a transaction begun on that new object,
        /// which a caller can reach through Db.
        /// </summary>
        public ContractRepository()
            : this(new DatabaseAccess())
        {
        }

        /// <summary>
        /// Takes the DatabaseAccess whose ambient transaction the write methods will check, so
        /// passing the caller's own object lets the caller's transaction cover the writes made
        /// here. A null argument throws at once rather than failing on first use.
        /// </summary>
        public ContractRepository(DatabaseAccess db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>كائن الوصول للبيانات المُمرَّر.</summary>
        public DatabaseAccess Db => _db;

        /// <summary>جداول العقود موجودة في قاعدة البيانات.</summary>
        public bool IsAvailable => SystemTools.DaqiqSchemaContract.HasContractsSchema(_db);

        // ====================================================================
        // Guards
        // ====================================================================
        internal void RequireAmbientTransaction(string operation)
        {
            // Called at the start of each instance write method, and by NextAmendmentNo, which
            // only reads. In SetCenterId, InsertMilestones, SupersedeMilestones and
            // ClearBillingLink it runs before the argument checks and early returns, so a call
            // without a transaction fails here even when its input is empty or would be rejected
            // later. The static ClearBillingByRegHead does not use it; it runs on the connection
            // and transaction passed to it.
            if (_db.CurrentAmbientTransaction == null)
            {
                // The message names the calling operation, passed in as nameof of that method, so
                // the exception text shows which write was attempted outside a transaction.
                throw new InvalidOperationException(
                    "ContractRepository." + operation + ": يجب تنفيذ أوامر الكتابة داخل " +
                    "صفقة (BeginTransaction) — السجل في هذا النظام خادمي حصراً.");
            }
        }

        // ====================================================================
        // Header
        // ====================================================================
        /// <summary>قراءة سجل العقد، اختيارياً مع قفل تحديث.</summary>
        public ContractHeader GetHeader(int contractId, bool forUpdate = false)
        {
            // Ids of zero or below never reach the database; the caller gets null, the same as for
            // an id with no row.
            if (contractId <= 0) return null;

            // With forUpdate the row lock comes from FOR UPDATE after LIMIT 1; it lasts only as
            // long as the surrounding transaction, so a caller that reads and then updates passes
            // true inside its open transaction.
            string sql = @"
SELECT" + HeaderColumns + @"
FROM ount_contracts
WHERE ContractID = @id
LIMIT 1" + (forUpdate ? " FOR UPDATE" : string.Empty);

            DataTable dt = _db.GetData(sql, new MySqlParameter("@id", MySqlDbType.Int32) { Value = contractId });
            if (dt.Rows.Count == 0) return null;
            return MapHeader(dt.Rows[0]);
        }

        /// <summary>قراءة عقد برقمه.</summary>
        public ContractHeader GetHeaderByNumber(string contractNo)
        {
            // Blank or whitespace-only numbers return null without a query; other numbers are
            // trimmed before the match, so " C-1 " finds "C-1".
            if (string.IsNullOrWhiteSpace(contractNo)) return null;

            DataTable dt = _db.GetData(@"
SELECT" + HeaderColumns + @"
FROM ount_contracts
WHERE ContractNo = @no
LIMIT 1",
                new MySqlParameter("@no", MySqlDbType.VarChar) { Value = contractNo.Trim() });

            return dt.Rows.Count == 0 ? null : MapHeader(dt.Rows[0]);
        }

        /// <summary>
        /// إضافة عقد (داخل صفقة نشطة).
        /// يُعاد المعرّف المولَّد، ويُحسب رمز المسودة DRF-{ContractID}.
        /// </summary>
        public int InsertHeader(ContractHeader h, int userId)
        {
            // The header is inserted without DraftCode, because that code is derived from the id
            // the insert produces; a second statement then writes it.
            if (h == null) throw new ArgumentNullException(nameof(h));
            RequireAmbientTransaction(nameof(InsertHeader));

            const string sql = @"
INSERT INTO ount_contracts
    (ContractNo, NumberScope, ContractSeq, ExternalRef, Title,
     Direction, ActivityCode, RecognitionMode, PricingMode, CostPlusPercent, PartyAccountID,
     PartyRepresentative, PartyTitle, PartyPhone, PartyAddress, PartyEmail,
     OurRepresentative, OurTitle, CenterID, ParentContractID, RenewedFromContractID,
     SiteName, SiteAddress, TemplateID, ContractDate, SignedDate, StartDate, EndDate,
     HandoverDate, FinalAcceptanceDate, CurrencyID, ExchangeRate, ValueIncludesTax,
     OriginalValue, CurrentValue, CurrentValueBC,
     AdvancePercent, AdvanceRecoveryPercent, RetentionPercent, RetentionRelease,
     PenaltyPerDay, PenaltyCapPercent, WarrantyMonths, WarrantyStartTrigger,
     MaintenanceProvisionPercent, CustomFieldsJson, Status, Notes, CreatedBy)
VALUES
    (@no, @scope, @seq, @ext, @title,
     @dir, @act, @rec, @price, @cp, @acc,
     @rep, @rept, @phone, @addr, @email,
     @orep, @orept, @center, @parent, @renew,
     @site, @siteaddr, @tpl, @cdate, @sdate, @start, @end,
     @handover, @final, @cur, @rate, @vat,
     @orig, @cur2, @curbc,
     @advp, @advr, @retp, @retr,
     @penp, @pencap, @wmonths, @wtrig,
     @maint, @json, @status, @notes, @user)";

            // ExecuteInsertGetId returns the new id as a long, narrowed to int to match
            // ContractID. The id is written back into h so the caller's object now identifies the
            // stored row.
            long newId = _db.ExecuteInsertGetId(sql, BuildHeaderParameters(h, userId));
            h.ContractID = (int)newId;
            // For a new id of 57 the code is "DRF-57"; InvariantCulture keeps the digits plain
            // whatever the current culture is.
            h.DraftCode  = "DRF-" + h.ContractID.ToString(CultureInfo.InvariantCulture);

            // رمز المسودة مشتق من المعرّف — يُكتب في السطر ذاته ضمن الصفقة.
            _db.RunSql("UPDATE ount_contracts SET DraftCode = @dc WHERE ContractID = @id",
                new MySqlParameter("@dc", MySqlDbType.VarChar) { Value = h.DraftCode },
                new MySqlParameter("@id", MySqlDbType.Int32) { Value = h.ContractID });

            // RowVer, CreatedAt and DraftCode-free columns aside, h now matches the row; RowVer on
            // h is left as it was, since it is not part of the insert.
            return h.ContractID;
        }

        /// <summary>
        /// تحديث رأس العقد مع تحقق التزامن: WHERE ... AND RowVer = @ver
        /// ثم RowVer = RowVer + 1 وتحديث الكائن بالإصدار الجديد. 0 صفوف = تغيّر
        /// في الخادم منذ القراءة → <see cref="ContractRuleException"/>.
        /// رقم العقد ونطاق الترقيم والتسلسل لا تُحدَّث هنا.
        /// </summary>
        public void UpdateHeader(ContractHeader h, int userId)
        {
            // ContractID must already be set from an earlier read or insert; zero or below throws
            // before any SQL.
            if (h == null) throw new ArgumentNullException(nameof(h));
            if (h.ContractID <= 0)
                throw new ArgumentException("معرّف العقد غير محدد.", nameof(h));
            RequireAmbientTransaction(nameof(UpdateHeader));

            // ContractNo, NumberScope and ContractSeq are absent from the SET list, as are
            // CreatedBy and DraftCode, so those columns keep their stored values whatever h holds.
            // Because RowVer is always incremented, a matching row always counts as changed, so an
            // affected count of 0 means only that no row had this id with this version.
            const string sql = @"
UPDATE ount_contracts SET
    ExternalRef = @ext, Title = @title,
    Direction = @dir, ActivityCode = @act, RecognitionMode = @rec, PricingMode = @price,
    CostPlusPercent = @cp, PartyAccountID = @acc,
    PartyRepresentative = @rep, PartyTitle = @rept, PartyPhone = @phone, PartyAddress = @addr, PartyEmail = @email,
    OurRepresentative = @orep, OurTitle = @orept, CenterID = @center, ParentContractID = @parent, RenewedFromContractID = @renew,
    SiteName = @site, SiteAddress = @siteaddr, TemplateID = @tpl,
    ContractDate = @cdate, SignedDate = @sdate, StartDate = @start, EndDate = @end,
    HandoverDate = @handover, FinalAcceptanceDate = @final,
    CurrencyID = @cur, ExchangeRate = @rate, ValueIncludesTax = @vat,
    OriginalValue = @orig, CurrentValue = @cur2, CurrentValueBC = @curbc,
    AdvancePercent = @advp, AdvanceRecoveryPercent = @advr, RetentionPercent = @retp, RetentionRelease = @retr,
    PenaltyPerDay = @penp, PenaltyCapPercent = @pencap, WarrantyMonths = @wmonths, WarrantyStartTrigger = @wtrig,
    MaintenanceProvisionPercent = @maint, CustomFieldsJson = @json,
    Status = @status, Notes = @notes,
    UpdatedBy = @user, UpdatedAt = CURRENT_TIMESTAMP, RowVer = RowVer + 1
WHERE ContractID = @id AND RowVer = @ver";

            // BuildHeaderParameters is shared with InsertHeader; Except drops the three numbering
            // parameters that this statement never names, and the initializer then appends @id and
            // @ver.
            var p = new List<MySqlParameter>(Except(BuildHeaderParameters(h, userId), "@no", "@scope", "@seq"))
            {
                new MySqlParameter("@id",  MySqlDbType.Int32) { Value = h.ContractID },
                new MySqlParameter("@ver", MySqlDbType.Int32) { Value = h.RowVer }
            };

            // Example: h.RowVer is 4 and the stored row is 4: the row becomes 5 and h.RowVer
            // becomes 5 below. If another save already moved the row to 5, nothing matches, the
            // exception is raised and h keeps 4.
            int affected = _db.ExecuteNonQuery(sql, p.ToArray());
            if (affected == 0)
                throw new ContractRuleException(
                    "تعذر حفظ العقد: تغيّر في قاعدة البيانات منذ آخر قراءة (تحقق من الإصدار).");

            // Mirroring the server increment lets the same object be saved again without a fresh
            // read.
            h.RowVer += 1;
        }

        /// <summary>
        /// تغيير حالة العقد مع تحقق الإصدار (RowVer).
        /// يُحدَّث الكائن بالحالة الجديدة وRowVer.
        /// </summary>
        public void UpdateStatus(ContractHeader h, ContractStatus newStatus, int userId)
        {
            // Only the header is checked for null. The approval, handover, final-acceptance,
            // termination and notes values are taken from h as it stands, so the caller sets those
            // on h before calling, while the status itself comes from newStatus.
            if (h == null) throw new ArgumentNullException(nameof(h));
            RequireAmbientTransaction(nameof(UpdateStatus));

            const string sql = @"
UPDATE ount_contracts SET
    Status = @status,
    ApprovedBy = @appuser, ApprovedAt = @appat,
    HandoverDate = @handover, FinalAcceptanceDate = @final, TerminatedAt = @term, TerminationReason = @reason,
    Notes = @notes,
    UpdatedBy = @user, UpdatedAt = CURRENT_TIMESTAMP, RowVer = RowVer + 1
WHERE ContractID = @id AND RowVer = @ver";

            // Dates other than ApprovedAt are sent with their time part cut off; ApprovedAt keeps
            // its time. ApprovedBy and userId of zero or below are stored as NULL, and blank
            // reason or notes become NULL through TextOrDbNull.
            int affected = _db.ExecuteNonQuery(sql,
                new MySqlParameter("@status", MySqlDbType.Byte)     { Value = (byte)newStatus },
                new MySqlParameter("@appuser", MySqlDbType.Int32)   { Value = h.ApprovedBy.HasValue && h.ApprovedBy.Value > 0 ? (object)h.ApprovedBy.Value : DBNull.Value },
                new MySqlParameter("@appat", MySqlDbType.DateTime)  { Value = (object)h.ApprovedAt ?? DBNull.Value },
                new MySqlParameter("@handover", MySqlDbType.Date)   { Value = h.HandoverDate.HasValue ? (object)h.HandoverDate.Value.Date : DBNull.Value },
                new MySqlParameter("@final", MySqlDbType.Date)      { Value = h.FinalAcceptanceDate.HasValue ? (object)h.FinalAcceptanceDate.Value.Date : DBNull.Value },
                new MySqlParameter("@term", MySqlDbType.Date)       { Value = h.TerminatedAt.HasValue ? (object)h.TerminatedAt.Value.Date : DBNull.Value },
                new MySqlParameter("@reason", MySqlDbType.VarChar)  { Value = TextOrDbNull(h.TerminationReason) },
                new MySqlParameter("@notes", MySqlDbType.VarChar)   { Value = TextOrDbNull(h.Notes) },
                new MySqlParameter("@user", MySqlDbType.Int32)      { Value = userId > 0 ? (object)userId : DBNull.Value },
                new MySqlParameter("@id", MySqlDbType.Int32)        { Value = h.ContractID },
                new MySqlParameter("@ver", MySqlDbType.Int32)       { Value = h.RowVer });

            // The exception comes before h is touched, so on a version clash h keeps its old
            // Status and RowVer.
            if (affected == 0)
                throw new ContractRuleException(
                    "تعذر تغيير حالة العقد: تغيّر العقد في قاعدة البيانات منذ آخر قراءة (تحقق من الإصدار).");

            // h.Status and h.RowVer change only after the row was updated, so the object matches
            // what was written.
            h.Status = newStatus;
            h.RowVer += 1;
        }

        /// <summary>
        /// تحديث القيمة الحالية للعقد (بعملة العقد وبالعملة الأساس) وتاريخ نهايته.
        /// </summary>
        public void UpdateCurrentValue(int contractId, decimal currentValue, decimal currentValueBC,
            DateTime? endDate, int userId)
        {
            // A null endDate is written as NULL, clearing any stored end date rather than keeping
            // it; a time part on endDate is dropped. A userId of zero or below stores NULL in
            // UpdatedBy.
            RequireAmbientTransaction(nameof(UpdateCurrentValue));

            // Unlike UpdateHeader and UpdateStatus, this write does not check RowVer, but it
            // increments it so a header read earlier fails its version check on save. It also has
            // no contract-id guard; an unknown id updates no row and raises nothing.
            _db.RunSql(@"
UPDATE ount_contracts SET
    CurrentValue = @cur, CurrentValueBC = @curbc, EndDate = @end,
    UpdatedBy = @user, UpdatedAt = CURRENT_TIMESTAMP, RowVer = RowVer + 1
WHERE ContractID = @id",
                new MySqlParameter("@cur", MySqlDbType.Decimal)   { Value = currentValue },
                new MySqlParameter("@curbc", MySqlDbType.Decimal) { Value = currentValueBC },
                new MySqlParameter("@end", MySqlDbType.Date)      { Value = endDate.HasValue ? (object)endDate.Value.Date : DBNull.Value },
                new MySqlParameter("@user", MySqlDbType.Int32)    { Value = userId > 0 ? (object)userId : DBNull.Value },
                new MySqlParameter("@id", MySqlDbType.Int32)      { Value = contractId });
        }
        /// <summary>ربط مركز التكلفة بالعقد دون تغيير حالته.</summary>
        public void SetCenterId(int contractId, int centerId, int userId)
        {
            // The transaction guard comes first, so a call without a transaction reports that
            // before any bad id; ids of zero or below then throw ArgumentException without
            // touching the database. A userId of zero or below stores NULL in UpdatedBy.
            RequireAmbientTransaction(nameof(SetCenterId));
            if (contractId <= 0) throw new ArgumentException("معرّف العقد غير محدد.", nameof(contractId));
            if (centerId <= 0) throw new ArgumentException("معرّف مركز التكلفة.", nameof(centerId));
            // RowVer is incremented, as in UpdateCurrentValue, so a header read before this call
            // fails its version check instead of writing its own CenterID back. UpdatedAt is not
            // changed.
            _db.RunSql(@"UPDATE ount_contracts
SET CenterID = @center, UpdatedBy = @user, RowVer = RowVer + 1
WHERE ContractID = @id",
                new MySqlParameter("@center", MySqlDbType.Int32) { Value = centerId },
                new MySqlParameter("@user", MySqlDbType.Int32) { Value = userId > 0 ? (object)userId : DBNull.Value },
                new MySqlParameter("@id", MySqlDbType.Int32) { Value = contractId });
        }

        /// <summary>حذف عقد بحالة المسودة فقط.</summary>
        public void DeleteDraft(int contractId)
        {
            // Only a row still in Draft status matches; for any other status, or an unknown id,
            // the statement removes nothing and the method reports nothing, so a caller that needs
            // to know checks the status first. This statement targets the ount_contracts row only.
            RequireAmbientTransaction(nameof(DeleteDraft));

            _db.RunSql(
                "DELETE FROM ount_contracts WHERE ContractID = @id AND Status = @st",
                new MySqlParameter("@id", MySqlDbType.Int32) { Value = contractId },
                new MySqlParameter("@st", MySqlDbType.Byte)  { Value = (byte)ContractStatus.Draft });
        }

        private MySqlParameter[] BuildHeaderParameters(ContractHeader h, int userId)
        {
            return new[]
            {
                new MySqlParameter("@no", MySqlDbType.VarChar)            { Value = TextOrDbNull(h.ContractNo) },
                new MySqlParameter("@scope", MySqlDbType.VarChar)         { Value = TextOrDbNull(h.NumberScope) },
                new MySqlParameter("@seq", MySqlDbType.Int32)             { Value = h.ContractSeq.HasValue ? (object)h.ContractSeq.Value : DBNull.Value },
                new MySqlParameter("@ext", MySqlDbType.VarChar)           { Value = TextOrDbNull(h.ExternalRef) },
                new MySqlParameter("@title", MySqlDbType.VarChar)         { Value = (h.Title ?? string.Empty).Trim() },
                new MySqlParameter("@dir", MySqlDbType.Byte)              { Value = (byte)h.Direction },
                new MySqlParameter("@act", MySqlDbType.VarChar)           { Value = ContractActivityCodes.Normalize(h.ActivityCode) },
                new MySqlParameter("@rec", MySqlDbType.Byte)              { Value = (byte)h.RecognitionMode },
                new MySqlParameter("@price", MySqlDbType.Byte)            { Value = (byte)h.PricingMode },
                new MySqlParameter("@cp", MySqlDbType.Decimal)            { Value = DecimalOrDbNull(h.CostPlusPercent) },
                new MySqlParameter("@acc", MySqlDbType.Int32)             { Value = h.PartyAccountID },
                new MySqlParameter("@rep", MySqlDbType.VarChar)           { Value = TextOrDbNull(h.PartyRepresentative) },
                new MySqlParameter("@rept", MySqlDbType.VarChar)          { Value = TextOrDbNull(h.PartyTitle) },
                new MySqlParameter("@phone", MySqlDbType.VarChar)         { Value = TextOrDbNull(h.PartyPhone) },
                new MySqlParameter("@addr", MySqlDbType.VarChar)          { Value = TextOrDbNull(h.PartyAddress) },
                new MySqlParameter("@email", MySqlDbType.VarChar)         { Value = TextOrDbNull(h.PartyEmail) },
                new MySqlParameter("@orep", MySqlDbType.VarChar)          { Value = TextOrDbNull(h.OurRepresentative) },
                new MySqlParameter("@orept", MySqlDbType.VarChar)         { Value = TextOrDbNull(h.OurTitle) },
                new MySqlParameter("@center", MySqlDbType.Int32)          { Value = h.CenterID.HasValue && h.CenterID.Value > 0 ? (object)h.CenterID.Value : DBNull.Value },
                new MySqlParameter("@parent", MySqlDbType.Int32)          { Value = h.ParentContractID.HasValue && h.ParentContractID.Value > 0 ? (object)h.ParentContractID.Value : DBNull.Value },
                new MySqlParameter("@renew", MySqlDbType.Int32)           { Value = h.RenewedFromContractID.HasValue && h.RenewedFromContractID.Value > 0 ? (object)h.RenewedFromContractID.Value : DBNull.Value },
                new MySqlParameter("@site", MySqlDbType.VarChar)          { Value = TextOrDbNull(h.SiteName) },
                new MySqlParameter("@siteaddr", MySqlDbType.VarChar)      { Value = TextOrDbNull(h.SiteAddress) },
                new MySqlParameter("@tpl", MySqlDbType.Int32)             { Value = h.TemplateID.HasValue && h.TemplateID.Value > 0 ? (object)h.TemplateID.Value : DBNull.Value },
                new MySqlParameter("@cdate", MySqlDbType.Date)            { Value = h.ContractDate.Date },
                new MySqlParameter("@sdate", MySqlDbType.Date)            { Value = h.SignedDate.HasValue ? (object)h.SignedDate.Value.Date : DBNull.Value },
                new MySqlParameter("@start", MySqlDbType.Date)            { Value = h.StartDate.HasValue ? (object)h.StartDate.Value.Date : DBNull.Value },
                new MySqlParameter("@end", MySqlDbType.Date)              { Value = h.EndDate.HasValue ? (object)h.EndDate.Value.Date : DBNull.Value },
                new MySqlParameter("@handover", MySqlDbType.Date)         { Value = h.HandoverDate.HasValue ? (object)h.HandoverDate.Value.Date : DBNull.Value },
                new MySqlParameter("@final", MySqlDbType.Date)            { Value = h.FinalAcceptanceDate.HasValue ? (object)h.FinalAcceptanceDate.Value.Date : DBNull.Value },
                new MySqlParameter("@cur", MySqlDbType.Int32)             { Value = h.CurrencyID },
                new MySqlParameter("@rate", MySqlDbType.Decimal)          { Value = h.ExchangeRate },
                new MySqlParameter("@vat", MySqlDbType.Bit)               { Value = h.ValueIncludesTax },
                new MySqlParameter("@orig", MySqlDbType.Decimal)          { Value = h.OriginalValue },
                new MySqlParameter("@cur2", MySqlDbType.Decimal)          { Value = h.CurrentValue },
                new MySqlParameter("@curbc", MySqlDbType.Decimal)         { Value = h.CurrentValueBC },
                new MySqlParameter("@advp", MySqlDbType.Decimal)          { Value = DecimalOrDbNull(h.AdvancePercent) },
                new MySqlParameter("@advr", MySqlDbType.Decimal)          { Value = DecimalOrDbNull(h.AdvanceRecoveryPercent) },
                new MySqlParameter("@retp", MySqlDbType.Decimal)          { Value = DecimalOrDbNull(h.RetentionPercent) },
                new MySqlParameter("@retr", MySqlDbType.Byte)             { Value = h.RetentionRelease.HasValue ? (object)(byte)h.RetentionRelease.Value : DBNull.Value },
                new MySqlParameter("@penp", MySqlDbType.Decimal)          { Value = DecimalOrDbNull(h.PenaltyPerDay) },
                new MySqlParameter("@pencap", MySqlDbType.Decimal)        { Value = DecimalOrDbNull(h.PenaltyCapPercent) },
                new MySqlParameter("@wmonths", MySqlDbType.Int32)         { Value = h.WarrantyMonths.HasValue ? (object)h.WarrantyMonths.Value : DBNull.Value },
                new MySqlParameter("@wtrig", MySqlDbType.Byte)            { Value = h.WarrantyStartTrigger.HasValue ? (object)(byte)h.WarrantyStartTrigger.Value : DBNull.Value },
                new MySqlParameter("@maint", MySqlDbType.Decimal)         { Value = DecimalOrDbNull(h.MaintenanceProvisionPercent) },
                new MySqlParameter("@json", MySqlDbType.Text)             { Value = TextOrDbNull(h.CustomFieldsJson) },
                new MySqlParameter("@status", MySqlDbType.Byte)           { Value = (byte)h.Status },
                new MySqlParameter("@notes", MySqlDbType.VarChar)         { Value = TextOrDbNull(h.Notes) },
                new MySqlParameter("@user", MySqlDbType.Int32)            { Value = userId > 0 ? (object)userId : DBNull.Value },
            };
        }

        /// <summary>
        /// NULL or missing columns fall back instead of throwing: DraftCode becomes an empty
        /// string, Direction Sales, RecognitionMode Silent, PricingMode IndependentPricing, Status
        /// Draft, ContractDate today's date, and plain numbers and RowVer 0. A byte column outside
        /// 0 to 255 also takes the fallback through GetByte. ActivityCode is normalized on read as
        /// on write, so stored and fresh values compare alike.
        /// </summary>
        private static ContractHeader MapHeader(DataRow row)
        {
            return new ContractHeader
            {
                ContractID = GetInt(row, "ContractID"),
                ContractNo = GetString(row, "ContractNo"),
                DraftCode = GetString(row, "DraftCode") ?? string.Empty,
                NumberScope = GetString(row, "NumberScope"),
                ContractSeq = GetIntNullable(row, "ContractSeq"),
                ExternalRef = GetString(row, "ExternalRef"),
                Title = GetString(row, "Title"),
                Direction = (ContractDirection)GetByte(row, "Direction", (byte)ContractDirection.Sales),
                ActivityCode = ContractActivityCodes.Normalize(GetString(row, "ActivityCode")),
                RecognitionMode = (ContractRecognitionMode)GetByte(row, "RecognitionMode", (byte)ContractRecognitionMode.Silent),
                PricingMode = (ContractPricingMode)GetByte(row, "PricingMode", (byte)ContractPricingMode.IndependentPricing),
                CostPlusPercent = GetDecimalNullable(row, "CostPlusPercent"),
                PartyAccountID = GetInt(row, "PartyAccountID"),
                PartyRepresentative = GetString(row, "PartyRepresentative"),
                PartyTitle = GetString(row, "PartyTitle"),
                PartyPhone = GetString(row, "PartyPhone"),
                PartyAddress = GetString(row, "PartyAddress"),
                PartyEmail = GetString(row, "PartyEmail"),
                OurRepresentative = GetString(row, "OurRepresentative"),
                OurTitle = GetString(row, "OurTitle"),
                CenterID = GetIntNullable(row, "CenterID"),
                ParentContractID = GetIntNullable(row, "ParentContractID"),
                RenewedFromContractID = GetIntNullable(row, "RenewedFromContractID"),
                SiteName = GetString(row, "SiteName"),
                SiteAddress = GetString(row, "SiteAddress"),
                TemplateID = GetIntNullable(row, "TemplateID"),
                ContractDate = GetDateTimeNullable(row, "ContractDate") ?? DateTime.Today,
                SignedDate = GetDateTimeNullable(row, "SignedDate"),
                StartDate = GetDateTimeNullable(row, "StartDate"),
                EndDate = GetDateTimeNullable(row, "EndDate"),
                HandoverDate = GetDateTimeNullable(row, "HandoverDate"),
                FinalAcceptanceDate = GetDateTimeNullable(row, "FinalAcceptanceDate"),
                CurrencyID = GetInt(row, "CurrencyID"),
                ExchangeRate = GetDecimal(row, "ExchangeRate"),
                ValueIncludesTax = GetInt(row, "ValueIncludesTax") != 0,
                OriginalValue = GetDecimal(row, "OriginalValue"),
                CurrentValue = GetDecimal(row, "CurrentValue"),
                CurrentValueBC = GetDecimal(row, "CurrentValueBC"),
                AdvancePercent = GetDecimalNullable(row, "AdvancePercent"),
                AdvanceRecoveryPercent = GetDecimalNullable(row, "AdvanceRecoveryPercent"),
                RetentionPercent = GetDecimalNullable(row, "RetentionPercent"),
                RetentionRelease = GetEnumNullable<ContractRetentionRelease>(row, "RetentionRelease"),
                PenaltyPerDay = GetDecimalNullable(row, "PenaltyPerDay"),
                PenaltyCapPercent = GetDecimalNullable(row, "PenaltyCapPercent"),
                WarrantyMonths = GetIntNullable(row, "WarrantyMonths"),
                WarrantyStartTrigger = GetEnumNullable<ContractWarrantyStartTrigger>(row, "WarrantyStartTrigger"),
                MaintenanceProvisionPercent = GetDecimalNullable(row, "MaintenanceProvisionPercent"),
                CustomFieldsJson = GetString(row, "CustomFieldsJson"),
                Status = (ContractStatus)GetByte(row, "Status", (byte)ContractStatus.Draft),
                ApprovedBy = GetIntNullable(row, "ApprovedBy"),
                ApprovedAt = GetDateTimeNullable(row, "ApprovedAt"),
                TerminatedAt = GetDateTimeNullable(row, "TerminatedAt"),
                TerminationReason = GetString(row, "TerminationReason"),
                Notes = GetString(row, "Notes"),
                CreatedBy = GetIntNullable(row, "CreatedBy"),
                CreatedAt = GetDateTimeNullable(row, "CreatedAt"),
                UpdatedBy = GetIntNullable(row, "UpdatedBy"),
                UpdatedAt = GetDateTimeNullable(row, "UpdatedAt"),
                RowVer = GetInt(row, "RowVer")
            };
        }

        // ====================================================================
        // Lines
        // ====================================================================
        /// <summary>
        /// بنود العقد: originalScopeOnly → بنود العقد الأساس فقط (AmendmentID IS NULL)؛
        /// amendmentId → بنود ذلك الملحق؛ وإلا كل بنود العقد.
        /// </summary>
        public List<ContractLine> GetLines(int contractId, int? amendmentId, bool originalScopeOnly = false)
        {
            // Its column list matches the one in GetApprovedAmendmentLines and both map through
            // MapLine, so a column added to one statement has to be added to the other as well.
            var sb = new StringBuilder(@"
SELECT LineID, ContractID, AmendmentID, LineNo, LineKind, ChangeType, ItemUnitID,
       Description, UnitName, Quantity, UnitPrice, LineTotal, WarrantyMonths, Notes
FROM ount_contractlines
WHERE ContractID = @c");

            var prm = new List<MySqlParameter> { new MySqlParameter("@c", MySqlDbType.Int32) { Value = contractId } };
            // originalScopeOnly wins over amendmentId: GetLines(10, 3, true) returns only the base
            // lines of contract 10 and ignores amendment 3. With no amendment and the flag false,
            // no scope condition is added, and lines of the base contract and of every amendment,
            // whatever its status, come back together.
            if (originalScopeOnly)
            {
                // بنود العقد الأساس فقط
                sb.Append(" AND AmendmentID IS NULL");
            }
            else if (amendmentId.HasValue)
            {
                // ملحق: بنود الملحق فقط
                sb.Append(" AND AmendmentID = @am");
                prm.Add(new MySqlParameter("@am", MySqlDbType.Int32) { Value = amendmentId.Value });
            }
            // LineID breaks ties between equal LineNo values, so the order is stable across reads.
            sb.Append(" ORDER BY LineNo, LineID");

            var list = new List<ContractLine>();
            foreach (DataRow r in _db.GetData(sb.ToString(), prm.ToArray()).Rows) list.Add(MapLine(r));
            return list;
        }

        /// <summary>بنود الملاحق المعتمدة للعقد.</summary>
        public List<ContractLine> GetApprovedAmendmentLines(int contractId)
        {
            // Base lines never appear here, since AmendmentID IN (...) is never true for NULL.
            // Amendments in any status other than Approved are left out, and rows come grouped by
            // amendment, then by LineNo and LineID. One @c parameter serves both places it appears
            // in the statement.
            var list = new List<ContractLine>();
            foreach (DataRow r in _db.GetData(@"
SELECT LineID, ContractID, AmendmentID, LineNo, LineKind, ChangeType, ItemUnitID,
       Description, UnitName, Quantity, UnitPrice, LineTotal, WarrantyMonths, Notes
FROM ount_contractlines
WHERE ContractID = @c AND AmendmentID IN
    (SELECT AmendmentID FROM ount_contractamendments
     WHERE ContractID = @c AND Status = @st)
ORDER BY AmendmentID, LineNo, LineID",
                new MySqlParameter("@c", MySqlDbType.Int32) { Value = contractId },
                new MySqlParameter("@st", MySqlDbType.Byte) { Value = (byte)ContractAmendmentStatus.Approved }).Rows)
                list.Add(MapLine(r));
            return list;
        }

        /// <summary>
        /// استبدال كل بنود النطاق (عقد: AmendmentID=NULL / ملحق محدد) دون المساس
        /// بالنطاقات الأخرى. يلزم صفقة نشطة. يُحسب LineTotal في كل سطر.
        /// </summary>
        public void ReplaceLines(int contractId, int? amendmentId, IList<ContractLine> lines)
        {
            // Deletes the whole scope first and then inserts, so the stored scope ends up equal to
            // lines while other scopes of the same contract are untouched. The guard makes both
            // steps part of one transaction, so a failed insert can be rolled back together with
            // the delete.
            RequireAmbientTransaction(nameof(ReplaceLines));

            // amendmentId selects the scope: a value clears that amendment's lines only; null
            // clears the base lines only (AmendmentID IS NULL), never amendment lines.
            if (amendmentId.HasValue)
            {
                _db.RunSql(@"
DELETE FROM ount_contractlines
WHERE ContractID = @c AND AmendmentID = @am",
                    new MySqlParameter("@c", MySqlDbType.Int32) { Value = contractId },
                    new MySqlParameter("@am", MySqlDbType.Int32) { Value = amendmentId.Value });
            }
            else
            {
                _db.RunSql(@"
DELETE FROM ount_contractlines
WHERE ContractID = @c AND AmendmentID IS NULL",
                    new MySqlParameter("@c", MySqlDbType.Int32) { Value = contractId });
            }

            // A null or empty list leaves the scope empty after the delete, which is how a caller
            // removes all lines of a scope.
            if (lines == null || lines.Count == 0) return;

            const string sql = @"
INSERT INTO ount_contractlines
    (ContractID, AmendmentID, LineNo, LineKind, ChangeType, ItemUnitID,
     Description, UnitName, Quantity, UnitPrice, LineTotal, WarrantyMonths, Notes)
VALUES
    (@c, @am, @no, @kind, @ch, @unit,
     @desc, @unitname, @qty, @up, @lt, @wm, @notes)";

            // lineNo counts only the non-null entries and is used when an entry has no positive
            // LineNo. Example: entries with LineNo 0, 0 and 5 are stored as 1, 2 and 5; positive
            // values are kept as given.
            int lineNo = 0;
            foreach (ContractLine ln in lines)
            {
                // A null entry is skipped without using up a number.
                if (ln == null) continue;

                lineNo++;
                // The caller's objects are updated in place with the scope, the chosen LineNo and
                // the recomputed LineTotal, so they match what is stored. Their LineID is not set,
                // since RunSql returns no id; a re-read through GetLines gives the stored ids.
                ln.ContractID = contractId;
                ln.AmendmentID = amendmentId;
                if (ln.LineNo <= 0) ln.LineNo = lineNo;

                // Any LineTotal the caller supplied is replaced; the stored total is always
                // Quantity and UnitPrice combined by ComputeLineTotal.
                ln.LineTotal = ComputeLineTotal(ln);

                _db.RunSql(sql,
                    new MySqlParameter("@c", MySqlDbType.Int32)        { Value = contractId },
                    new MySqlParameter("@am", MySqlDbType.Int32)       { Value = amendmentId.HasValue ? (object)amendmentId.Value : DBNull.Value },
                    new MySqlParameter("@no", MySqlDbType.Int32)       { Value = ln.LineNo },
                    new MySqlParameter("@kind", MySqlDbType.Byte)      { Value = (byte)ln.LineKind },
                    new MySqlParameter("@ch", MySqlDbType.Byte)        { Value = ln.ChangeType.HasValue ? (object)(byte)ln.ChangeType.Value : DBNull.Value },
                    new MySqlParameter("@unit", MySqlDbType.Int32)     { Value = ln.ItemUnitID.HasValue && ln.ItemUnitID.Value > 0 ? (object)ln.ItemUnitID.Value : DBNull.Value },
                    new MySqlParameter("@desc", MySqlDbType.VarChar)   { Value = (ln.Description ?? string.Empty).Trim() },
                    new MySqlParameter("@unitname", MySqlDbType.VarChar) { Value = TextOrDbNull(ln.UnitName) },
                    new MySqlParameter("@qty", MySqlDbType.Decimal)    { Value = ln.Quantity },
                    new MySqlParameter("@up", MySqlDbType.Decimal)     { Value = ln.UnitPrice },
                    new MySqlParameter("@lt", MySqlDbType.Decimal)     { Value = ln.LineTotal },
                    new MySqlParameter("@wm", MySqlDbType.Int32)       { Value = ln.WarrantyMonths.HasValue ? (object)ln.WarrantyMonths.Value : DBNull.Value },
                    new MySqlParameter("@notes", MySqlDbType.VarChar)  { Value = TextOrDbNull(ln.Notes) });
            }
        }

        /// <summary>
        /// LineTotal لسطر البند:
        /// بند مقطوع إجمالي: الكمية 0 → السعر × 1 ؛ غير ذلك الكمية × السعر.
        /// العناوين صفر. التقريب 7 منازل.
        /// </summary>
        public static decimal ComputeLineTotal(ContractLine l)
        {
            // A null line or a heading counts as zero, so headings can sit among priced lines
            // without changing totals.
            if (l == null || l.LineKind == ContractLineKind.Heading) return 0m;

            // A lump-sum line with quantity 0 is priced once: UnitPrice 1500 gives 1500. With
            // quantity 2 the same line falls through to 2 × 1500 = 3000.
            if (l.LineKind == ContractLineKind.LumpSum && l.Quantity == 0m)
                return Math.Round(l.UnitPrice, 7, MidpointRounding.AwayFromZero);

            // Every other case multiplies: quantity 2.5 at 40 gives 100. Rounding is to 7 places
            // with halves away from zero, so 0.33333335 becomes 0.3333334 and -0.33333335 becomes
            // -0.3333334.
            return Math.Round(l.Quantity * l.UnitPrice, 7, MidpointRounding.AwayFromZero);
        }

        /// <summary>مجموع LineTotal للبنود (العناوين مستثناة).</summary>
        public static decimal SumLines(IEnumerable<ContractLine> lines)
        {
            // A null sequence sums to 0 and null entries are skipped. Totals are recomputed from
            // quantity and price rather than read from each LineTotal, so unsaved edits count.
            // Example: a heading, a lump sum of 1500 with quantity 0 and a line of 2 × 40 sum to
            // 1580.
            decimal sum = 0m;
            if (lines == null) return sum;
            foreach (ContractLine l in lines)
            {
                if (l != null && !l.IsHeading) sum += ComputeLineTotal(l);
            }
            return sum;
        }

        /// <summary>
        /// LineKind falls back to Position when NULL or out of byte range; ChangeType becomes null
        /// when the stored value is NULL or not defined in ContractLineChangeType.
        /// </summary>
        private static ContractLine MapLine(DataRow row)
        {
            return new ContractLine
            {
                LineID = GetInt(row, "LineID"),
                ContractID = GetInt(row, "ContractID"),
                AmendmentID = GetIntNullable(row, "AmendmentID"),
                LineNo = GetInt(row, "LineNo"),
                LineKind = (ContractLineKind)GetByte(row, "LineKind", (byte)ContractLineKind.Position),
                ChangeType = GetEnumNullable<ContractLineChangeType>(row, "ChangeType"),
                ItemUnitID = GetIntNullable(row, "ItemUnitID"),
                Description = GetString(row, "Description"),
                UnitName = GetString(row, "UnitName"),
                Quantity = GetDecimal(row, "Quantity"),
                UnitPrice = GetDecimal(row, "UnitPrice"),
                LineTotal = GetDecimal(row, "LineTotal"),
                WarrantyMonths = GetIntNullable(row, "WarrantyMonths"),
                Notes = GetString(row, "Notes")
            };
        }
        // ====================================================================
        // Milestones
        // ====================================================================
        /// <summary>عمود RegHeadID اختياري — يُضاف للاستعلام إن وُجد.</summary>
        private string MilestoneSelectColumns =>
            MilestoneColumns + (HasMilestoneRegHeadColumn() ? ",\n    RegHeadID" : string.Empty);

        /// <summary>هل يوجد عمود RegHeadID في جدول المراحل.</summary>
        public bool HasMilestoneRegHeadColumn() =>
            MelroliaSchemaProbeCache.ColumnExists(_db, "ount_contractmilestones", "RegHeadID");

        /// <summary>
        /// مراحل العقد. activeOnly يستبعد المراحل المستبدَلة والملغاة؛
        /// effectiveOnly يقصرها على مراحل العقد الأساس ومراحل الملاحق المعتمدة.
        /// </summary>
        public List<ContractMilestone> GetMilestones(int contractId, bool activeOnly = true,
            bool effectiveOnly = true)
        {
            // Both flags default to true, returning what is in force. With activeOnly false and
            // effectiveOnly true, superseded and cancelled milestones of the base contract and of
            // approved amendments are included, but milestones of draft amendments are still left
            // out. With both false every milestone of the contract comes back.
            var sb = new StringBuilder(@"
SELECT" + MilestoneSelectColumns + @"
FROM ount_contractmilestones
WHERE ContractID = @c");
            var prm = new List<MySqlParameter> { new MySqlParameter("@c", MySqlDbType.Int32) { Value = contractId } };

            // Superseded and cancelled milestones are excluded by status value; every other
            // status, billed ones included, stays.
            if (activeOnly)
            {
                sb.Append(" AND Status NOT IN (@stSuperseded, @stCancelled)");
                prm.Add(new MySqlParameter("@stSuperseded", MySqlDbType.Byte) { Value = (byte)ContractMilestoneStatus.Superseded });
                prm.Add(new MySqlParameter("@stCancelled", MySqlDbType.Byte) { Value = (byte)ContractMilestoneStatus.Cancelled });
            }
            // Base milestones (AmendmentID NULL) always pass; amendment milestones pass only while
            // their amendment is Approved. The subquery reuses @c, so only amendments of this same
            // contract count.
            if (effectiveOnly)
            {
                sb.Append(@" AND (AmendmentID IS NULL OR AmendmentID IN
    (SELECT AmendmentID FROM ount_contractamendments
     WHERE ContractID = @c AND Status = @st))");
                prm.Add(new MySqlParameter("@st", MySqlDbType.Byte) { Value = (byte)ContractAmendmentStatus.Approved });
            }
            // MilestoneID breaks ties between equal SeqNo values.
            sb.Append(" ORDER BY SeqNo, MilestoneID");

            var list = new List<ContractMilestone>();
            foreach (DataRow r in _db.GetData(sb.ToString(), prm.ToArray()).Rows) list.Add(MapMilestone(r));
            return list;
        }

        /// <summary>قراءة مرحلة واحدة، اختيارياً بقفل FOR UPDATE.</summary>
        public ContractMilestone GetMilestone(int milestoneId, bool forUpdate = false)
        {
            // Ids of zero or below return null without a query. With forUpdate the row stays
            // locked until the caller's transaction ends, so a read, change and UpdateMilestone
            // can run while other transactions that lock or update the same row wait.
            if (milestoneId <= 0) return null;
            DataTable dt = _db.GetData(
                "SELECT" + MilestoneSelectColumns + " FROM ount_contractmilestones WHERE MilestoneID = @id LIMIT 1" + (forUpdate ? " FOR UPDATE" : string.Empty),
                new MySqlParameter("@id", MySqlDbType.Int32) { Value = milestoneId });
            return dt.Rows.Count == 0 ? null : MapMilestone(dt.Rows[0]);
        }

        /// <summary>استبدال مراحل العقد بالكامل بمراحل العقد الأساس المعطاة.</summary>
        public void ReplaceDraftMilestones(int contractId, IList<ContractMilestone> rows)
        {
            // Every milestone of the contract is deleted, including rows tied to amendments and
            // rows already billed or superseded, and the given rows are then inserted as base
            // milestones.
            RequireAmbientTransaction(nameof(ReplaceDraftMilestones));
            _db.RunSql("DELETE FROM ount_contractmilestones WHERE ContractID = @c",
                new MySqlParameter("@c", MySqlDbType.Int32) { Value = contractId });
            // Passing null as amendmentId makes all new rows base milestones; a null or empty list
            // leaves the contract with no milestones.
            InsertMilestones(contractId, null, rows);
        }

        /// <summary>
        /// إدراج مراحل (للعقد الأساس إن لم يُحدَّد amendmentId، وإلا للملحق).
        /// AmountToBill = Amount - CarriedIn.
        /// </summary>
        public void InsertMilestones(int contractId, int? amendmentId, IList<ContractMilestone> rows)
        {
            // The guard comes before the empty check, so even an empty list needs an open
            // transaction.
            RequireAmbientTransaction(nameof(InsertMilestones));
            if (rows == null || rows.Count == 0) return;

            // The column probe runs once per call, not once per row; the same answer shapes the
            // column list and the parameters of every insert.
            bool hasRegHead = HasMilestoneRegHeadColumn();

            // Same numbering rule as ReplaceLines: fallbackSeq counts non-null rows and fills
            // SeqNo only when it is zero or below, so rows with SeqNo 0, 0 and 7 get 1, 2 and 7.
            int fallbackSeq = 0;
            foreach (ContractMilestone ms in rows)
            {
                if (ms == null) continue;

                fallbackSeq++;
                // The caller's objects take the target contract and amendment, overriding whatever
                // they held.
                ms.ContractID = contractId;
                ms.AmendmentID = amendmentId;
                if (ms.SeqNo <= 0) ms.SeqNo = fallbackSeq;

                // AmountToBill is always derived, never taken from the caller: Amount 10000 with
                // CarriedIn 2500 gives 7500. A CarriedIn above Amount gives a negative value,
                // which is stored as computed.
                ms.AmountToBill = ms.Amount - ms.CarriedIn;

                // @c and @am lead the list and the rest come from BuildMilestoneParameters, shared
                // with UpdateMilestone. Parameters are matched by name, so their order does not
                // matter.
                var mps = new List<MySqlParameter> { new MySqlParameter("@c", MySqlDbType.Int32) { Value = contractId } };
                mps.Add(new MySqlParameter("@am", MySqlDbType.Int32)      { Value = amendmentId.HasValue ? (object)amendmentId.Value : DBNull.Value });
                mps.AddRange(BuildMilestoneParameters(ms, hasRegHead));

                // The column list and VALUES list gain RegHeadID and @regHead together, only when
                // the probe found the column, matching the parameter that BuildMilestoneParameters
                // adds under the same condition.
                long newId = _db.ExecuteInsertGetId(
                    "INSERT INTO ount_contractmilestones (ContractID, AmendmentID, SeqNo, Title, TriggerType, DueAfterDays, PlannedDate, Percent, Amount, IsAdvance, CarriedIn, AmountToBill, Status, AchievedDate, InvoiceID, SanadID, BilledAmount" + (hasRegHead ? ", RegHeadID" : string.Empty) + ") VALUES (@c, @am, @seq, @title, @trig, @days, @planned, @pct, @amt, @adv, @carried, @toBill, @status, @achieved, @invoice, @sanad, @billed" + (hasRegHead ? ", @regHead" : string.Empty) + ")",
                    mps.ToArray());
                // The new id is written back so the caller can link or update the milestone later.
                ms.MilestoneID = (int)newId;
            }
        }

        /// <summary>تحديث مرحلة واحدة مع إعادة حساب AmountToBill.</summary>
        public void UpdateMilestone(ContractMilestone m)
        {
            // Null throws before the transaction guard. The milestone is found by MilestoneID
            // alone; ContractID, AmendmentID and SupersededByAmendmentID are not in the SET list
            // and keep their stored values.
            if (m == null) throw new ArgumentNullException(nameof(m));
            RequireAmbientTransaction(nameof(UpdateMilestone));

            // AmountToBill is recomputed here as on insert, so changing Amount or CarriedIn
            // through this method keeps the three values consistent.
            m.AmountToBill = m.Amount - m.CarriedIn;

            bool hasRegHead = HasMilestoneRegHeadColumn();
            var ps = BuildMilestoneParameters(m, hasRegHead);
            var mpsUpdate = new List<MySqlParameter>(ps);
            // No row count is checked; an unknown MilestoneID updates nothing and raises nothing.
            mpsUpdate.Add(new MySqlParameter("@id", MySqlDbType.Int32) { Value = m.MilestoneID });

            _db.RunSql(@"
UPDATE ount_contractmilestones SET
    SeqNo = @seq, Title = @title, TriggerType = @trig, DueAfterDays = @days, PlannedDate = @planned,
    Percent = @pct, Amount = @amt, IsAdvance = @adv, CarriedIn = @carried, AmountToBill = @toBill,
    Status = @status, AchievedDate = @achieved, InvoiceID = @invoice, SanadID = @sanad, BilledAmount = @billed" + (hasRegHead ? ", RegHeadID = @regHead" : string.Empty) + @"
WHERE MilestoneID = @id", mpsUpdate.ToArray());
        }

        private static List<MySqlParameter> BuildMilestoneParameters(ContractMilestone m, bool hasRegHead)
        {
            var list = new List<MySqlParameter>
            {
                new MySqlParameter("@seq", MySqlDbType.Int32)         { Value = m.SeqNo },
                new MySqlParameter("@title", MySqlDbType.VarChar)     { Value = (m.Title ?? string.Empty).Trim() },
                new MySqlParameter("@trig", MySqlDbType.Byte)         { Value = (byte)m.TriggerType },
                new MySqlParameter("@days", MySqlDbType.Int32)        { Value = m.DueAfterDays.HasValue ? (object)m.DueAfterDays.Value : DBNull.Value },
                new MySqlParameter("@planned", MySqlDbType.Date)      { Value = m.PlannedDate.HasValue ? (object)m.PlannedDate.Value.Date : DBNull.Value },
                new MySqlParameter("@pct", MySqlDbType.Decimal)       { Value = DecimalOrDbNull(m.Percent) },
                new MySqlParameter("@amt", MySqlDbType.Decimal)       { Value = m.Amount },
                new MySqlParameter("@adv", MySqlDbType.Bit)           { Value = m.IsAdvance },
                new MySqlParameter("@carried", MySqlDbType.Decimal)   { Value = m.CarriedIn },
                new MySqlParameter("@toBill", MySqlDbType.Decimal)    { Value = m.AmountToBill },
                new MySqlParameter("@status", MySqlDbType.Byte)       { Value = (byte)m.Status },
                new MySqlParameter("@achieved", MySqlDbType.Date)     { Value = m.AchievedDate.HasValue ? (object)m.AchievedDate.Value.Date : DBNull.Value },
                new MySqlParameter("@invoice", MySqlDbType.Int32)     { Value = m.InvoiceID.HasValue && m.InvoiceID.Value > 0 ? (object)m.InvoiceID.Value : DBNull.Value },
                new MySqlParameter("@sanad", MySqlDbType.Int32)       { Value = m.SanadID.HasValue && m.SanadID.Value > 0 ? (object)m.SanadID.Value : DBNull.Value },
                new MySqlParameter("@billed", MySqlDbType.Decimal)    { Value = m.BilledAmount },
            };
            if (hasRegHead)
                list.Add(new MySqlParameter("@regHead", MySqlDbType.Int32) { Value = m.RegHeadID.HasValue && m.RegHeadID.Value > 0 ? (object)m.RegHeadID.Value : DBNull.Value });
            return list;
        }

        /// <summary>تعليم مراحل بأنها مستبدَلة بملحق (Status=Superseded + SupersededByAmendmentID).</summary>
        public void SupersedeMilestones(int contractId, IList<int> milestoneIds, int amendmentId)
        {
            // The guard comes before the empty-list return. Each id gets its own UPDATE; ids of
            // zero or below are skipped.
            RequireAmbientTransaction(nameof(SupersedeMilestones));
            if (milestoneIds == null || milestoneIds.Count == 0) return;

            foreach (int msId in milestoneIds)
            {
                if (msId <= 0) continue;
                // The ContractID condition means an id belonging to another contract changes
                // nothing. Only Status and SupersededByAmendmentID change; billing fields stay,
                // and GetMilestones with activeOnly then drops these rows.
                _db.RunSql(@"
UPDATE ount_contractmilestones SET
    Status = @status,
    SupersededByAmendmentID = @am
WHERE MilestoneID = @id AND ContractID = @c",
                    new MySqlParameter("@status", MySqlDbType.Byte)  { Value = (byte)ContractMilestoneStatus.Superseded },
                    new MySqlParameter("@am", MySqlDbType.Int32)     { Value = amendmentId },
                    new MySqlParameter("@id", MySqlDbType.Int32)     { Value = msId },
                    new MySqlParameter("@c", MySqlDbType.Int32)      { Value = contractId });
            }
        }

        /// <summary>
        /// تحرير المراحل المرتبطة بفاتورة أو سند أو قيد (RegHeadID) عند الإلغاء.
        /// يُتجاهل الاستدعاء بلا أي معرّف. النتيجة: عدد الصفوف المحدّثة.
        /// </summary>
        public int ClearBillingLink(int? invoiceId, int? sanadId, int? regHeadId = null)
        {
            // The guard runs before the early returns, so even a call with no ids needs a
            // transaction. With no id at all nothing is touched and 0 is returned.
            RequireAmbientTransaction(nameof(ClearBillingLink));
            if (!invoiceId.HasValue && !sanadId.HasValue && !regHeadId.HasValue) return 0;
            bool hasRegHead = HasMilestoneRegHeadColumn();
            // A RegHeadID-only call on a table without that column returns 0, since the filter
            // below would name a missing column.
            if (regHeadId.HasValue && !invoiceId.HasValue && !sanadId.HasValue && !hasRegHead) return 0;
            // Only one filter is used, in the order invoice, then sanad, then reg head. Example:
            // invoiceId 12 with sanadId 40 clears only rows whose InvoiceID is 12; rows linked
            // only to sanad 40 stay billed.
            string filter = invoiceId.HasValue ? "InvoiceID = @filterId"
                : sanadId.HasValue ? "SanadID = @filterId" : "RegHeadID = @filterId";
            // Each matching row goes back to Available with BilledAmount 0, AmountToBill
            // recomputed as Amount - CarriedIn, and every link cleared (RegHeadID too when the
            // column exists), so a row found by invoice loses its SanadID as well. Superseded and
            // cancelled rows are left alone. The result is the affected row count from
            // ExecuteNonQuery.
            return _db.ExecuteNonQuery(@"
UPDATE ount_contractmilestones SET
    Status = @avail, BilledAmount = 0, AmountToBill = Amount - CarriedIn,
    InvoiceID = NULL, SanadID = NULL" + (hasRegHead ? ", RegHeadID = NULL" : string.Empty) + @"
WHERE " + filter + @" AND Status NOT IN (@superseded, @cancelled)",
                new MySqlParameter("@avail", MySqlDbType.Byte) { Value = (byte)ContractMilestoneStatus.Available },
                new MySqlParameter("@partial", MySqlDbType.Byte) { Value = (byte)ContractMilestoneStatus.PartiallyBilled },
                new MySqlParameter("@superseded", MySqlDbType.Byte) { Value = (byte)ContractMilestoneStatus.Superseded },
                new MySqlParameter("@cancelled", MySqlDbType.Byte) { Value = (byte)ContractMilestoneStatus.Cancelled },
                new MySqlParameter("@filterId", MySqlDbType.Int32) { Value = (invoiceId ?? sanadId ?? regHeadId.Value) });
        }

        /// <summary>
        /// تحرير فوترة المراحل المرتبطة بقيد (RegHeadID) على اتصال وصفقة المستدعي.
        /// النتيجة: عدد المراحل المحرَّرة (0 إن لم يوجد العمود أو لا مراحل مرتبطة).
        /// </summary>
        public static int ClearBillingByRegHead(MySqlConnection con, MySqlTransaction tx, int regHeadId)
        {
            // Static and independent of DatabaseAccess: both commands run on the connection and
            // transaction the caller passes, so they join the caller's work without an ambient
            // transaction check. A null connection or an id of zero or below returns 0 with no
            // query.
            if (con == null || regHeadId <= 0) return 0;
            // The column check queries information_schema for the schema the connection is using
            // (DATABASE()) on every call, rather than through the probe cache the instance methods
            // use.
            using (var cmdHas = new MySqlCommand(@"
SELECT CASE WHEN COUNT(*) > 0 THEN 1 ELSE 0 END
FROM information_schema.COLUMNS
WHERE TABLE_SCHEMA = DATABASE()
  AND TABLE_NAME = 'ount_contractmilestones'
  AND COLUMN_NAME = 'RegHeadID'", con, tx))
            {
                // Without a RegHeadID column no milestone can be linked to a reg head, so 0 is
                // returned.
                if (Convert.ToInt32(cmdHas.ExecuteScalar(), CultureInfo.InvariantCulture) == 0) return 0;
            }
            // Same reset as ClearBillingLink, but only RegHeadID is cleared; any InvoiceID or
            // SanadID on the row stays. Superseded and cancelled rows are skipped.
            using (var cmd = new MySqlCommand(@"
UPDATE ount_contractmilestones SET
    Status = @avail, BilledAmount = 0, AmountToBill = Amount - CarriedIn,
    RegHeadID = NULL
WHERE RegHeadID = @reg AND Status NOT IN (@superseded, @cancelled)", con, tx))
            {
                cmd.Parameters.Add(new MySqlParameter("@avail", MySqlDbType.Byte) { Value = (byte)ContractMilestoneStatus.Available });
                cmd.Parameters.Add(new MySqlParameter("@partial", MySqlDbType.Byte) { Value = (byte)ContractMilestoneStatus.PartiallyBilled });
                cmd.Parameters.Add(new MySqlParameter("@superseded", MySqlDbType.Byte) { Value = (byte)ContractMilestoneStatus.Superseded });
                cmd.Parameters.Add(new MySqlParameter("@cancelled", MySqlDbType.Byte) { Value = (byte)ContractMilestoneStatus.Cancelled });
                cmd.Parameters.Add(new MySqlParameter("@reg", MySqlDbType.Int32) { Value = regHeadId });
                // The count of changed rows is returned for the caller to report.
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// طابور الفوترة: مراحل متاحة للفوترة (أو مفوترة جزئياً) من عقود معتمدة/قيد التنفيذ،
        /// من العقد الأساس أو من ملاحق معتمدة.
        /// </summary>
        public List<ContractBillingQueueItem> GetBillingQueue(int? contractId)
        {
            // Milestone and amendment statuses are passed as parameters; the contract status
            // filter in the statement uses the literal values 2 and 3 instead.
            var prm = new List<MySqlParameter>
            {
                new MySqlParameter("@stAvail", MySqlDbType.Byte) { Value = (byte)ContractMilestoneStatus.Available },
                new MySqlParameter("@stPartial", MySqlDbType.Byte) { Value = (byte)ContractMilestoneStatus.PartiallyBilled },
                new MySqlParameter("@st", MySqlDbType.Byte) { Value = (byte)ContractAmendmentStatus.Approved }
            };

            // A milestone enters the queue when its own status is Available or PartiallyBilled,
            // its contract has status 2 or 3, and it belongs to the base contract or to an
            // Approved amendment of that same contract. The contract's direction, party, center,
            // currency and rate come with it for the billing step, and ContractNo is returned as
            // DisplayNo.
            var sb = new StringBuilder(@"
SELECT
    m.MilestoneID, m.ContractID,
    c.ContractNo AS DisplayNo, c.Title AS ContractTitle,
    c.Direction, c.PartyAccountID, c.CenterID, c.CurrencyID, c.ExchangeRate,
    m.SeqNo, m.Title, m.Status, m.IsAdvance,
    m.Amount, m.CarriedIn, m.AmountToBill, m.PlannedDate, m.AchievedDate
FROM ount_contractmilestones m
JOIN ount_contracts c ON c.ContractID = m.ContractID
WHERE m.Status IN (@stAvail, @stPartial)
  AND c.Status IN (2, 3)
  AND (m.AmendmentID IS NULL OR m.AmendmentID IN
       (SELECT am.AmendmentID FROM ount_contractamendments am
        WHERE am.ContractID = m.ContractID AND am.Status = @st))");
            // A null or non-positive contractId means the whole queue across all contracts.
            if (contractId.HasValue && contractId.Value > 0)
            {
                sb.Append(" AND m.ContractID = @cid");
                prm.Add(new MySqlParameter("@cid", MySqlDbType.Int32) { Value = contractId.Value });
            }
            // Rows come grouped by contract number, then by SeqNo and MilestoneID.
            sb.Append(" ORDER BY c.ContractNo, m.SeqNo, m.MilestoneID");

            var list = new List<ContractBillingQueueItem>();
            foreach (DataRow r in _db.GetData(sb.ToString(), prm.ToArray()).Rows)
            {
                var item = new ContractBillingQueueItem
                {
                    MilestoneID = GetInt(r, "MilestoneID"),
                    ContractID = GetInt(r, "ContractID"),
                    ContractDisplayNo = GetString(r, "DisplayNo"),
                    ContractTitle = GetString(r, "ContractTitle"),
                    Direction = (ContractDirection)GetByte(r, "Direction", (byte)ContractDirection.Sales),
                    PartyAccountID = GetInt(r, "PartyAccountID"),
                    CenterID = GetIntNullable(r, "CenterID"),
                    CurrencyID = GetInt(r, "CurrencyID"),
                    ExchangeRate = GetDecimal(r, "ExchangeRate"),
                    SeqNo = GetInt(r, "SeqNo"),
                    Title = GetString(r, "Title"),
                    Status = (ContractMilestoneStatus)GetByte(r, "Status", (byte)ContractMilestoneStatus.Available),
                    IsAdvance = GetInt(r, "IsAdvance") != 0,
                    Amount = GetDecimal(r, "Amount"),
                    CarriedIn = GetDecimal(r, "CarriedIn"),
                    AmountToBill = GetDecimal(r, "AmountToBill"),
                    PlannedDate = GetDateTimeNullable(r, "PlannedDate"),
                    AchievedDate = GetDateTimeNullable(r, "AchievedDate")
                };
                // The description joins fixed Arabic words with the sequence, contract number and
                // title. Example: SeqNo 3, ContractNo C-7 and title Foundations give "مرحلة 3 —
                // عقد C-7 / Foundations"; a blank title drops the " / " part and a null number
                // leaves that place empty.
                item.BillingDescription = "مرحلة " + item.SeqNo.ToString(CultureInfo.InvariantCulture) +
                                          " — عقد " + (item.ContractDisplayNo ?? string.Empty) +
                                          (string.IsNullOrWhiteSpace(item.Title) ? string.Empty : " / " + item.Title);
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// RegHeadID is read through HasColumn, so it is null whenever the query did not select it.
        /// TriggerType falls back to Percentage and Status to Available when NULL or out of byte
        /// range.
        /// </summary>
        private static ContractMilestone MapMilestone(DataRow row)
        {
            return new ContractMilestone
            {
                MilestoneID = GetInt(row, "MilestoneID"),
                ContractID = GetInt(row, "ContractID"),
                AmendmentID = GetIntNullable(row, "AmendmentID"),
                SeqNo = GetInt(row, "SeqNo"),
                Title = GetString(row, "Title"),
                TriggerType = (ContractMilestoneTrigger)GetByte(row, "TriggerType", (byte)ContractMilestoneTrigger.Percentage),
                DueAfterDays = GetIntNullable(row, "DueAfterDays"),
                PlannedDate = GetDateTimeNullable(row, "PlannedDate"),
                Percent = GetDecimalNullable(row, "Percent"),
                Amount = GetDecimal(row, "Amount"),
                IsAdvance = GetInt(row, "IsAdvance") != 0,
                CarriedIn = GetDecimal(row, "CarriedIn"),
                AmountToBill = GetDecimal(row, "AmountToBill"),
                Status = (ContractMilestoneStatus)GetByte(row, "Status", (byte)ContractMilestoneStatus.Available),
                AchievedDate = GetDateTimeNullable(row, "AchievedDate"),
                InvoiceID = GetIntNullable(row, "InvoiceID"),
                SanadID = GetIntNullable(row, "SanadID"),
                BilledAmount = GetDecimal(row, "BilledAmount"),
                RegHeadID = GetIntNullable(row, "RegHeadID"),
                SupersededByAmendmentID = GetIntNullable(row, "SupersededByAmendmentID")
            };
        }
        // ====================================================================
        // Amendments
        // ====================================================================
        /// <summary>ملاحق العقد، مرتبة بالرقم؛ approvedOnly=true تُبقي المعتمدة فقط.</summary>
        public List<ContractAmendment> GetAmendments(int contractId, bool approvedOnly = false)
        {
            var sb = new StringBuilder(@"
SELECT" + AmendmentColumns + @"
FROM ount_contractamendments
WHERE ContractID = @c");

            var prm = new List<MySqlParameter> { new MySqlParameter("@c", MySqlDbType.Int32) { Value = contractId } };
            // With approvedOnly false, drafts and every other status are included.
            if (approvedOnly)
            {
                sb.Append(" AND Status = @st");
                prm.Add(new MySqlParameter("@st", MySqlDbType.Byte) { Value = (byte)ContractAmendmentStatus.Approved });
            }
            // Order follows AmendmentNo, not AmendmentID or any date column.
            sb.Append(" ORDER BY AmendmentNo");

            var list = new List<ContractAmendment>();
            foreach (DataRow r in _db.GetData(sb.ToString(), prm.ToArray()).Rows) list.Add(MapAmendment(r));
            return list;
        }

        /// <summary>قراءة ملحق واحد، اختيارياً بقفل FOR UPDATE.</summary>
        public ContractAmendment GetAmendment(int amendmentId, bool forUpdate = false)
        {
            // Ids of zero or below return null without a query; forUpdate locks the row for the
            // rest of the caller's transaction, as in GetHeader.
            if (amendmentId <= 0) return null;

            DataTable dt = _db.GetData(@"
SELECT" + AmendmentColumns + @"
FROM ount_contractamendments
WHERE AmendmentID = @id
LIMIT 1" + (forUpdate ? " FOR UPDATE" : string.Empty),
                new MySqlParameter("@id", MySqlDbType.Int32) { Value = amendmentId });

            return dt.Rows.Count == 0 ? null : MapAmendment(dt.Rows[0]);
        }

        /// <summary>
        /// الرقم التالي للملحق = MAX(AmendmentNo)+1 ضمن العقد (بما فيها المسودات والملغاة).
        /// </summary>
        public int NextAmendmentNo(int contractId)
        {
            // Though it only reads, it demands a transaction so the number is taken inside the
            // same transaction as the insert that uses it.
            RequireAmbientTransaction(nameof(NextAmendmentNo));

            // MAX covers every amendment of the contract whatever its status. Example: numbers 1,
            // 2 and 4 give 5. Deleting the highest draft frees its number: with 1, 2 and 3, where
            // draft 3 is deleted, the next is 3 again.
            object raw = _db.ExecuteScalar(
                "SELECT COALESCE(MAX(AmendmentNo), 0) FROM ount_contractamendments WHERE ContractID = @c",
                new MySqlParameter("@c", MySqlDbType.Int32) { Value = contractId });

            // A null or DBNull result counts as 0, so a contract with no amendments gets number 1.
            return (raw == null || raw == DBNull.Value ? 0 : Convert.ToInt32(raw, CultureInfo.InvariantCulture)) + 1;
        }

        /// <summary>إدخال ملحق (مسودة عادة؛ الاعتماد يضبط Status/ApprovedAt لاحقاً عبر UPDATE).</summary>
        public int InsertAmendment(ContractAmendment a)
        {
            // AmendmentNo, ContractID and CreatedBy are taken from a as given; the method does not
            // pick a number itself. ApprovedBy and ApprovedAt are not part of the insert.
            if (a == null) throw new ArgumentNullException(nameof(a));
            RequireAmbientTransaction(nameof(InsertAmendment));

            const string sql = @"
INSERT INTO ount_contractamendments
    (ContractID, AmendmentNo, AmendmentCode, ExternalRef, AmendmentDate, EffectiveDate,
     KindFlags, IfrsTreatment, PricePending,
     ValueBefore, ValueChange, ValueAfter, EstimatedCostChange, EndDateBefore, EndDateAfter,
     Reason, Status, CreatedBy)
VALUES
    (@c, @no, @code, @ext, @adate, @eff,
     @kind, @ifrs, @pend,
     @vb, @vc, @va, @estcost, @endb, @enda,
     @reason, @status, @user)";

            // The generated id is narrowed to int and written back into a.
            long newId = _db.ExecuteInsertGetId(sql, BuildAmendmentParameters(a));
            a.AmendmentID = (int)newId;
            return a.AmendmentID;
        }

        /// <summary>تحديث ملحق (العقد والرقم والمنشئ لا تتغير).</summary>
        public void UpdateAmendment(ContractAmendment a)
        {
            // The row is found by AmendmentID alone; Except drops @c, @no and @user, so
            // ContractID, AmendmentNo and CreatedBy keep their stored values, as do ApprovedBy and
            // ApprovedAt. No row count is checked, so an unknown id changes nothing and raises
            // nothing.
            if (a == null) throw new ArgumentNullException(nameof(a));
            RequireAmbientTransaction(nameof(UpdateAmendment));

            const string sql = @"
UPDATE ount_contractamendments SET
    AmendmentCode = @code, ExternalRef = @ext, AmendmentDate = @adate, EffectiveDate = @eff,
    KindFlags = @kind, IfrsTreatment = @ifrs, PricePending = @pend,
    ValueBefore = @vb, ValueChange = @vc, ValueAfter = @va, EstimatedCostChange = @estcost,
    EndDateBefore = @endb, EndDateAfter = @enda,
    Reason = @reason, Status = @status
WHERE AmendmentID = @id";

            var p = new List<MySqlParameter>(Except(BuildAmendmentParameters(a), "@c", "@no", "@user"))
            {
                new MySqlParameter("@id", MySqlDbType.Int32) { Value = a.AmendmentID }
            };
            _db.RunSql(sql, p.ToArray());
        }

        /// <summary>تحويل الملحق إلى معتمد (Status=Approved + ApprovedBy/At).</summary>
        public void MarkAmendmentApproved(int amendmentId, int userId, DateTime approvedAt)
        {
            // Sets only the status and approval fields, whatever the current status is. After
            // this, the amendment's lines appear in GetApprovedAmendmentLines and its milestones
            // pass the effectiveOnly filter of GetMilestones and the billing queue. The contract's
            // value and end date are not changed here; UpdateCurrentValue writes those.
            RequireAmbientTransaction(nameof(MarkAmendmentApproved));
            _db.RunSql(@"
UPDATE ount_contractamendments SET
    Status = @st,
    ApprovedBy = @user,
    ApprovedAt = @ap
WHERE AmendmentID = @id",
                new MySqlParameter("@st", MySqlDbType.Byte) { Value = (byte)ContractAmendmentStatus.Approved },
                new MySqlParameter("@user", MySqlDbType.Int32) { Value = userId > 0 ? (object)userId : DBNull.Value },
                new MySqlParameter("@ap", MySqlDbType.DateTime) { Value = approvedAt },
                new MySqlParameter("@id", MySqlDbType.Int32) { Value = amendmentId });
        }

        /// <summary>حذف ملحق مسودة فقط (Status=Draft).</summary>
        public void DeleteDraftAmendment(int amendmentId)
        {
            // Only a Draft amendment matches; approved ones stay, and the call reports nothing
            // either way. This statement touches only ount_contractamendments.
            RequireAmbientTransaction(nameof(DeleteDraftAmendment));
            _db.RunSql(
                "DELETE FROM ount_contractamendments WHERE AmendmentID = @id AND Status = @st",
                new MySqlParameter("@id", MySqlDbType.Int32) { Value = amendmentId },
                new MySqlParameter("@st", MySqlDbType.Byte)  { Value = (byte)ContractAmendmentStatus.Draft });
        }

        /// <summary>
        /// Shared by insert and update. KindFlags goes as an Int32 so combined flag values fit;
        /// AmendmentDate always has a value and keeps only its date; blank text becomes NULL;
        /// CreatedBy of zero or below becomes NULL; EstimatedCostChange becomes NULL when absent.
        /// </summary>
        private static MySqlParameter[] BuildAmendmentParameters(ContractAmendment a)
        {
            return new[]
            {
                new MySqlParameter("@c", MySqlDbType.Int32)            { Value = a.ContractID },
                new MySqlParameter("@no", MySqlDbType.Int32)           { Value = a.AmendmentNo },
                new MySqlParameter("@code", MySqlDbType.VarChar)       { Value = TextOrDbNull(a.AmendmentCode) },
                new MySqlParameter("@ext", MySqlDbType.VarChar)        { Value = TextOrDbNull(a.ExternalRef) },
                new MySqlParameter("@adate", MySqlDbType.Date)         { Value = a.AmendmentDate.Date },
                new MySqlParameter("@eff", MySqlDbType.Date)           { Value = a.EffectiveDate.HasValue ? (object)a.EffectiveDate.Value.Date : DBNull.Value },
                new MySqlParameter("@kind", MySqlDbType.Int32)         { Value = (int)a.KindFlags },
                new MySqlParameter("@ifrs", MySqlDbType.Byte)          { Value = (byte)a.IfrsTreatment },
                new MySqlParameter("@pend", MySqlDbType.Bit)           { Value = a.PricePending },
                new MySqlParameter("@vb", MySqlDbType.Decimal)         { Value = a.ValueBefore },
                new MySqlParameter("@vc", MySqlDbType.Decimal)         { Value = a.ValueChange },
                new MySqlParameter("@va", MySqlDbType.Decimal)         { Value = a.ValueAfter },
                new MySqlParameter("@estcost", MySqlDbType.Decimal)    { Value = DecimalOrDbNull(a.EstimatedCostChange) },
                new MySqlParameter("@endb", MySqlDbType.Date)          { Value = a.EndDateBefore.HasValue ? (object)a.EndDateBefore.Value.Date : DBNull.Value },
                new MySqlParameter("@enda", MySqlDbType.Date)          { Value = a.EndDateAfter.HasValue ? (object)a.EndDateAfter.Value.Date : DBNull.Value },
                new MySqlParameter("@reason", MySqlDbType.VarChar)     { Value = TextOrDbNull(a.Reason) },
                new MySqlParameter("@status", MySqlDbType.Byte)        { Value = (byte)a.Status },
                new MySqlParameter("@user", MySqlDbType.Int32)         { Value = a.CreatedBy.HasValue && a.CreatedBy.Value > 0 ? (object)a.CreatedBy.Value : DBNull.Value },
            };
        }

        /// <summary>
        /// AmendmentDate falls back to today when NULL, IfrsTreatment to Catchup and Status to
        /// Draft. KindFlags is read as a plain int and cast, so combined flags come back unchanged.
        /// </summary>
        private static ContractAmendment MapAmendment(DataRow row)
        {
            return new ContractAmendment
            {
                AmendmentID = GetInt(row, "AmendmentID"),
                ContractID = GetInt(row, "ContractID"),
                AmendmentNo = GetInt(row, "AmendmentNo"),
                AmendmentCode = GetString(row, "AmendmentCode"),
                ExternalRef = GetString(row, "ExternalRef"),
                AmendmentDate = GetDateTimeNullable(row, "AmendmentDate") ?? DateTime.Today,
                EffectiveDate = GetDateTimeNullable(row, "EffectiveDate"),
                KindFlags = (ContractAmendmentKind)GetInt(row, "KindFlags"),
                IfrsTreatment = (ContractIfrsTreatment)GetByte(row, "IfrsTreatment", (byte)ContractIfrsTreatment.Catchup),
                PricePending = GetInt(row, "PricePending") != 0,
                ValueBefore = GetDecimal(row, "ValueBefore"),
                ValueChange = GetDecimal(row, "ValueChange"),
                ValueAfter = GetDecimal(row, "ValueAfter"),
                EstimatedCostChange = GetDecimalNullable(row, "EstimatedCostChange"),
                EndDateBefore = GetDateTimeNullable(row, "EndDateBefore"),
                EndDateAfter = GetDateTimeNullable(row, "EndDateAfter"),
                Reason = GetString(row, "Reason"),
                Status = (ContractAmendmentStatus)GetByte(row, "Status", (byte)ContractAmendmentStatus.Draft),
                ApprovedBy = GetIntNullable(row, "ApprovedBy"),
                ApprovedAt = GetDateTimeNullable(row, "ApprovedAt"),
                CreatedBy = GetIntNullable(row, "CreatedBy"),
                CreatedAt = GetDateTimeNullable(row, "CreatedAt")
            };
        }

        // ====================================================================
        // Texts
        // ====================================================================
        /// <summary>
        /// النص الحالي: نص الملحق إن حُدِّد amendmentId، وإلا نص العقد.
        /// </summary>
        public ContractTextVersion GetCurrentText(int? contractId, int? amendmentId)
        {
            // With neither id there is no scope, and null is returned without a query.
            if (!contractId.HasValue && !amendmentId.HasValue) return null;

            // Under contract scope, only rows with this ContractID and no AmendmentID match.
            // DESC with LIMIT 1 picks the highest version if several rows are
            // flagged current.
            string scopeFilter = amendmentId.HasValue ? "AmendmentID = @id" : "ContractID = @id AND AmendmentID IS NULL";
            // The single parameter carries amendmentId when given, else contractId.
            DataTable dt = _db.GetData(@"
SELECT" + TextColumns + @"
FROM ount_contracttexts
WHERE " + scopeFilter + @" AND IsCurrent = 1
ORDER BY VersionNo DESC LIMIT 1",
                new MySqlParameter("@id", MySqlDbType.Int32) { Value = amendmentId ?? contractId.Value });

            // A scope with no current row also gives null, which is the case after
            // InsertTextVersion stored a version with IsCurrent false.
            return dt.Rows.Count == 0 ? null : MapText(dt.Rows[0]);
        }

        /// <summary>
        /// إصدارات النص مرتبة: للملحق إن حُدِّد amendmentId، وإلا للعقد.
        /// </summary>
        public List<ContractTextVersion> GetTextVersions(int? contractId, int? amendmentId)
        {
            // Both ids null gives an empty list, never null.
            var list = new List<ContractTextVersion>();
            if (!contractId.HasValue && !amendmentId.HasValue) return list;

            // The same scope rule as GetCurrentText: amendmentId wins, and contract scope matches
            // only rows with this ContractID and no AmendmentID.
            string filter = amendmentId.HasValue ? "AmendmentID = @id" : "ContractID = @id AND AmendmentID IS NULL";
            // Oldest version first; every version is returned whether or not it is current.
            foreach (DataRow r in _db.GetData(@"
SELECT" + TextColumns + @"
FROM ount_contracttexts
WHERE " + filter + @"
ORDER BY VersionNo",
                new MySqlParameter("@id", MySqlDbType.Int32) { Value = amendmentId ?? contractId.Value }).Rows)
                list.Add(MapText(r));
            return list;
        }

        /// <summary>قراءة نص بمعرّفه.</summary>
        public ContractTextVersion GetTextById(int textId)
        {
            // Ids of zero or below return null; otherwise the row is found by TextID whatever its
            // scope.
            if (textId <= 0) return null;
            DataTable dt = _db.GetData(
                "SELECT" + TextColumns + " FROM ount_contracttexts WHERE TextID = @id LIMIT 1",
                new MySqlParameter("@id", MySqlDbType.Int32) { Value = textId });
            return dt.Rows.Count == 0 ? null : MapText(dt.Rows[0]);
        }

        /// <summary>
        /// إدخال نص جديد: VersionNo محسوب MAX+1 ضمن النطاق (عقد/ملحق)،
        /// وقبل الإدخال تُلغى IsCurrent عن جميع نصوص النطاق. TextID المولَّد يُعاد عبر
        /// <see cref="ContractTextVersion.TextID"/>.
        /// AmendmentID الموفّر يحدد النطاق؛ وإلا فالعقد المحدد في ContractID.
        /// </summary>
        public int InsertTextVersion(ContractTextVersion t)
        {
            // The scope needs at least one id; with neither the method throws before any SQL.
            if (t == null) throw new ArgumentNullException(nameof(t));
            RequireAmbientTransaction(nameof(InsertTextVersion));

            if (!t.ContractID.HasValue && !t.AmendmentID.HasValue)
                throw new ArgumentException("إدخال نص بلا نطاق (عقد أو ملحق).", nameof(t));

            // The amendment scope matches on AmendmentID only; the contract scope excludes
            // amendment texts, so base and amendment versions are numbered separately.
            string scopeFilter = t.AmendmentID.HasValue ? "AmendmentID = @c" : "ContractID = @c AND AmendmentID IS NULL";
            MySqlParameter scopeParam = new MySqlParameter("@c", MySqlDbType.Int32) { Value = t.AmendmentID ?? t.ContractID.Value };

            // Example: versions 1 and 2 in the scope give VersionNo 3; an empty scope gives 0 from
            // COALESCE and so 1. The number is written into t before the insert.
            object maxObj = _db.ExecuteScalar(
                "SELECT COALESCE(MAX(VersionNo), 0) FROM ount_contracttexts WHERE " + scopeFilter,
                scopeParam);
            t.VersionNo = (maxObj == null || maxObj == DBNull.Value ? 0 : Convert.ToInt32(maxObj, CultureInfo.InvariantCulture)) + 1;

            // Every text in the scope loses IsCurrent before the new row goes in, so afterwards
            // only the new row can be current. If t.IsCurrent is false the scope then has no
            // current text and GetCurrentText returns null.
            _db.RunSql("UPDATE ount_contracttexts SET IsCurrent = 0 WHERE " + scopeFilter,
                new MySqlParameter("@c", MySqlDbType.Int32) { Value = t.AmendmentID ?? t.ContractID.Value });

            const string sql = @"
INSERT INTO ount_contracttexts
    (ContractID, AmendmentID, TemplateID, VersionNo, Format, Body, RenderedBody, BodyHash, IsCurrent, CreatedBy, Note)
VALUES
    (@c, @am, @tpl, @ver, @fmt, @body, @rend, @hash, @cur, @user, @note)";

            // ContractID is stored even for an amendment text; ids of zero or below become NULL.
            // Format defaults to "Markdown" when blank and is trimmed otherwise; a null Body is
            // stored as an empty string; RenderedBody is stored untouched, or NULL; a blank hash
            // or note becomes NULL.
            var mps = new List<MySqlParameter>
            {
                new MySqlParameter("@c", MySqlDbType.Int32)       { Value = t.ContractID.HasValue && t.ContractID.Value > 0 ? (object)t.ContractID.Value : DBNull.Value },
                new MySqlParameter("@am", MySqlDbType.Int32)      { Value = t.AmendmentID.HasValue && t.AmendmentID.Value > 0 ? (object)t.AmendmentID.Value : DBNull.Value },
                new MySqlParameter("@tpl", MySqlDbType.Int32)     { Value = t.TemplateID.HasValue && t.TemplateID.Value > 0 ? (object)t.TemplateID.Value : DBNull.Value },
                new MySqlParameter("@ver", MySqlDbType.Int32)     { Value = t.VersionNo },
                new MySqlParameter("@fmt", MySqlDbType.VarChar)   { Value = string.IsNullOrWhiteSpace(t.Format) ? "Markdown" : t.Format.Trim() },
                new MySqlParameter("@body", MySqlDbType.Text)     { Value = t.Body ?? string.Empty },
                new MySqlParameter("@rend", MySqlDbType.Text)     { Value = (object)t.RenderedBody ?? DBNull.Value },
                new MySqlParameter("@hash", MySqlDbType.VarChar)  { Value = TextOrDbNull(t.BodyHash) },
                new MySqlParameter("@cur", MySqlDbType.Bit)       { Value = t.IsCurrent },
                new MySqlParameter("@user", MySqlDbType.Int32)    { Value = t.CreatedBy.HasValue && t.CreatedBy.Value > 0 ? (object)t.CreatedBy.Value : DBNull.Value },
                new MySqlParameter("@note", MySqlDbType.VarChar)  { Value = TextOrDbNull(t.Note) }
            };

            long newId = _db.ExecuteInsertGetId(sql, mps.ToArray());
            // The new TextID is written back into t and returned.
            t.TextID = (int)newId;
            return t.TextID;
        }

        /// <summary>
        /// تثبيت النص المعروض وبصمته لإصدار نص.
        /// </summary>
        public void FreezeText(int textId, string renderedBody, string bodyHash)
        {
            // Stores the rendered text and hash as passed; nothing here computes the hash or
            // checks it against the body. A null body or blank hash stores NULL, and an unknown
            // textId changes nothing.
            RequireAmbientTransaction(nameof(FreezeText));
            _db.RunSql(@"
UPDATE ount_contracttexts SET
    RenderedBody = @rend,
    BodyHash = @hash
WHERE TextID = @id",
                new MySqlParameter("@rend", MySqlDbType.Text) { Value = (object)renderedBody ?? DBNull.Value },
                new MySqlParameter("@hash", MySqlDbType.VarChar) { Value = TextOrDbNull(bodyHash) },
                new MySqlParameter("@id", MySqlDbType.Int32) { Value = textId });
        }

        /// <summary>
        /// Format falls back to "Markdown" when NULL, the same default InsertTextVersion writes.
        /// </summary>
        private static ContractTextVersion MapText(DataRow row)
        {
            return new ContractTextVersion
            {
                TextID = GetInt(row, "TextID"),
                ContractID = GetIntNullable(row, "ContractID"),
                AmendmentID = GetIntNullable(row, "AmendmentID"),
                TemplateID = GetIntNullable(row, "TemplateID"),
                VersionNo = GetInt(row, "VersionNo"),
                Format = GetString(row, "Format") ?? "Markdown",
                Body = GetString(row, "Body"),
                RenderedBody = GetString(row, "RenderedBody"),
                BodyHash = GetString(row, "BodyHash"),
                IsCurrent = GetInt(row, "IsCurrent") != 0,
                CreatedBy = GetIntNullable(row, "CreatedBy"),
                CreatedAt = GetDateTimeNullable(row, "CreatedAt"),
                Note = GetString(row, "Note")
            };
        }

        // ====================================================================
        // Templates & clauses
        // ====================================================================
        /// <summary>القوالب؛ فلاتر اختيارية بالنشاط والاتجاه والنشاط الفعّال.</summary>
        public List<ContractTemplate> GetTemplates(byte docKind, string activityCode = null, ContractDirection? direction = null, bool activeOnly = true)
        {
            // docKind is always filtered. Templates with a NULL ActivityCode or Direction match
            // any requested activity or direction, so generic templates are listed with the
            // specific ones: asking for Sales returns templates with Direction NULL or Sales.
            var sb = new StringBuilder(@"
SELECT" + TemplateColumns + @"
FROM dbt_contracttemplates
WHERE DocKind = @k");
            var prm = new List<MySqlParameter> { new MySqlParameter("@k", MySqlDbType.Byte) { Value = docKind } };

            // activeOnly false also lists inactive templates.
            if (activeOnly) sb.Append(" AND IsActive = 1");
            if (!string.IsNullOrWhiteSpace(activityCode))
            {
                sb.Append(" AND (ActivityCode IS NULL OR ActivityCode = @act)");
                prm.Add(new MySqlParameter("@act", MySqlDbType.VarChar) { Value = ContractActivityCodes.Normalize(activityCode) });
            }
            if (direction.HasValue)
            {
                sb.Append(" AND (Direction IS NULL OR Direction = @dir)");
                prm.Add(new MySqlParameter("@dir", MySqlDbType.Byte) { Value = (byte)direction.Value });
            }
            // SortOrder first, then Name for ties.
            sb.Append(" ORDER BY SortOrder, Name");

            var list = new List<ContractTemplate>();
            foreach (DataRow r in _db.GetData(sb.ToString(), prm.ToArray()).Rows) list.Add(MapTemplate(r));
            return list;
        }

        /// <summary>قراءة قالب واحد بالمعرف.</summary>
        public ContractTemplate GetTemplate(int templateId)
        {
            // Ids of zero or below return null without a query.
            if (templateId <= 0) return null;
            DataTable dt = _db.GetData(
                "SELECT" + TemplateColumns + " FROM dbt_contracttemplates WHERE TemplateID = @id LIMIT 1",
                new MySqlParameter("@id", MySqlDbType.Int32) { Value = templateId });
            return dt.Rows.Count == 0 ? null : MapTemplate(dt.Rows[0]);
        }

        /// <summary>قراءة قالب واحد برمزه.</summary>
        public ContractTemplate GetTemplateByCode(string templateCode)
        {
            // Blank codes return null; others are trimmed before the match.
            if (string.IsNullOrWhiteSpace(templateCode)) return null;
            DataTable dt = _db.GetData(
                "SELECT" + TemplateColumns + " FROM dbt_contracttemplates WHERE TemplateCode = @code LIMIT 1",
                new MySqlParameter("@code", MySqlDbType.VarChar) { Value = templateCode.Trim() });
            return dt.Rows.Count == 0 ? null : MapTemplate(dt.Rows[0]);
        }

        /// <summary>
        /// NULL columns fall back: DocKind to 1, Language to "ar", BodyFormat to "Markdown";
        /// Direction becomes null when NULL or not defined in ContractDirection.
        /// </summary>
        private static ContractTemplate MapTemplate(DataRow row)
        {
            return new ContractTemplate
            {
                TemplateID = GetInt(row, "TemplateID"),
                TemplateCode = GetString(row, "TemplateCode"),
                Name = GetString(row, "Name"),
                DocKind = GetByte(row, "DocKind", (byte)1),
                ActivityCode = GetString(row, "ActivityCode"),
                Direction = GetEnumNullable<ContractDirection>(row, "Direction"),
                Language = GetString(row, "Language") ?? "ar",
                Body = GetString(row, "Body"),
                BodyFormat = GetString(row, "BodyFormat") ?? "Markdown",
                DefaultsJson = GetString(row, "DefaultsJson"),
                FieldsSchemaJson = GetString(row, "FieldsSchemaJson"),
                NumberActivityCode = GetString(row, "NumberActivityCode"),
                IsSystem = GetInt(row, "IsSystem") != 0,
                IsActive = GetInt(row, "IsActive") != 0,
                SortOrder = GetInt(row, "SortOrder"),
                CreatedAt = GetDateTimeNullable(row, "CreatedAt"),
                UpdatedAt = GetDateTimeNullable(row, "UpdatedAt")
            };
        }

        /// <summary>بنود جاهزة؛ فلاتر اختيارية بالفئة وبالنشاط.</summary>
        public List<ContractClause> GetClauses(string category = null, string activityCode = null, bool activeOnly = true)
        {
            // WHERE 1 = 1 lets each optional filter below be appended with AND whether or not an
            // earlier one was added. IsSystem and IsActive are selected without casts; GetInt
            // converts them during mapping.
            var sb = new StringBuilder(@"
SELECT ClauseID, ClauseCode, Title, Category, ActivityCode, Body, BodyFormat, IsSystem, IsActive, SortOrder
FROM dbt_contractclauses
WHERE 1 = 1");

            var prm = new List<MySqlParameter>();
            if (activeOnly) sb.Append(" AND IsActive = 1");
            // Category matches exactly after trimming. Activity follows the template rule: clauses
            // with a NULL ActivityCode match any activity.
            if (!string.IsNullOrWhiteSpace(category))
            {
                sb.Append(" AND Category = @cat");
                prm.Add(new MySqlParameter("@cat", MySqlDbType.VarChar) { Value = category.Trim() });
            }
            if (!string.IsNullOrWhiteSpace(activityCode))
            {
                sb.Append(" AND (ActivityCode IS NULL OR ActivityCode = @act)");
                prm.Add(new MySqlParameter("@act", MySqlDbType.VarChar) { Value = ContractActivityCodes.Normalize(activityCode) });
            }
            sb.Append(" ORDER BY SortOrder, Title");

            var list = new List<ContractClause>();
            foreach (DataRow r in _db.GetData(sb.ToString(), prm.ToArray()).Rows)
            {
                // A NULL Category becomes a fixed default label, and a NULL BodyFormat becomes
                // "Markdown".
                list.Add(new ContractClause
                {
                    ClauseID = GetInt(r, "ClauseID"),
                    ClauseCode = GetString(r, "ClauseCode"),
                    Title = GetString(r, "Title"),
                    Category = GetString(r, "Category") ?? "عام",
                    ActivityCode = GetString(r, "ActivityCode"),
                    Body = GetString(r, "Body"),
                    BodyFormat = GetString(r, "BodyFormat") ?? "Markdown",
                    IsSystem = GetInt(r, "IsSystem") != 0,
                    IsActive = GetInt(r, "IsActive") != 0,
                    SortOrder = GetInt(r, "SortOrder")
                });
            }
            return list;
        }
        // ====================================================================
        // Register
        // ====================================================================
        /// <summary>
        /// سجل العقود مع القيم المشتقة: المفوتر حتى تاريخه، المتبقي للفوترة، المراحل المفتوحة،
        /// فترة الضمان، الحالة المشتقة، أيام التأخير والغرامة المتراكمة. قراءة فقط.
        /// </summary>
        public List<ContractRegisterRow> QueryRegister(ContractRegisterFilter filter)
        {
            // A null filter is replaced by a new ContractRegisterFilter, whose default values then
            // decide which rows come back.
            filter = filter ?? new ContractRegisterFilter();
            // Parameters collected here belong only to the optional filters; the inner statement
            // takes none.
            var p = new List<MySqlParameter>();
            // The inner SELECT computes derived columns and is wrapped as c, so the filters below
            // can compare DerivedState, IsEnded and PartyName by name. BilledAmount is summed over
            // all milestones of the contract: billed 40000 at rate 1.5 gives BilledToDate 60000,
            // and with CurrentValueBC 100000 RemainingToBill is 40000, never below 0.
            // PenaltyAccrued is CurrentValueBC / 100 × PenaltyPerDay × days past EndDate, capped
            // at CurrentValueBC / 100 × PenaltyCapPercent, rounded to 2 places: 200000, 0.1 and 10
            // days give 2000; 60 days give 12000, capped at 10000 by a cap of 5.
            var sb = new StringBuilder(@"
SELECT * FROM (
SELECT
    c.ContractID, c.ContractNo, c.DraftCode, c.NumberScope, c.ContractSeq, c.ExternalRef,
    c.ContractNo AS DisplayNo, c.Title,
    c.Direction, c.ActivityCode, c.RecognitionMode, c.PricingMode, c.PartyAccountID,
    a.aName AS PartyName, c.CenterID,
    p.AccNo AS ProjectCode, p.AccName AS ProjectName,
    c.CurrencyID, cu.CurKey AS CurrencyCode, c.ExchangeRate, c.ContractDate,
    c.SignedDate, c.StartDate, c.EndDate, c.HandoverDate, c.FinalAcceptanceDate,
    c.OriginalValue, c.CurrentValue, c.CurrentValueBC,
    COALESCE(ms.Billed, 0) * c.ExchangeRate AS BilledToDate,
    0.0 AS AdvanceBilled,
    COALESCE(ms.OpenCount, 0) AS OpenMilestones,
    GREATEST(c.CurrentValueBC - COALESCE(ms.Billed, 0) * c.ExchangeRate, 0) AS RemainingToBill,
    c.WarrantyMonths,
    CASE WHEN c.WarrantyMonths IS NOT NULL AND NOT (c.HandoverDate IS NULL AND c.FinalAcceptanceDate IS NULL)
         THEN COALESCE(c.FinalAcceptanceDate, c.HandoverDate) ELSE NULL END AS WarrantyStart,
    CASE WHEN c.WarrantyMonths IS NOT NULL AND NOT (c.HandoverDate IS NULL AND c.FinalAcceptanceDate IS NULL)
         THEN DATE_ADD(COALESCE(c.FinalAcceptanceDate, c.HandoverDate), INTERVAL c.WarrantyMonths MONTH) ELSE NULL END AS WarrantyEnd,
    c.PenaltyPerDay, c.PenaltyCapPercent,
    c.Status,
    st.Descr AS StatusName,
    CASE WHEN c.Status IN (" + (byte)ContractStatus.Approved + ", " + (byte)ContractStatus.InProgress + @") THEN 1 ELSE 0 END AS IsExecutionContract,
    CASE WHEN c.Status = " + (byte)ContractStatus.Approved + @" AND c.StartDate IS NOT NULL
              AND c.StartDate > CURRENT_TIMESTAMP THEN 'معتمد — لم يبدأ'
         WHEN c.Status = " + (byte)ContractStatus.InProgress + @" AND c.EndDate IS NOT NULL
              AND DATEDIFF(CURRENT_DATE, c.EndDate) > 0
              AND COALESCE(ms.OpenCount, 0) > 0 THEN 'متخلف'
         WHEN c.Status = " + (byte)ContractStatus.InProgress + @" AND COALESCE(ms.Billed, 0) > 0 THEN 'تم الفوترة جزئياً'
         WHEN c.Status = " + (byte)ContractStatus.InProgress + @" THEN 'غير مفوتر'
         WHEN c.Status = " + (byte)ContractStatus.Completed + @" THEN
             CASE
                 WHEN c.RetentionPercent IS NOT NULL AND c.RetentionPercent > 0
                      AND c.FinalAcceptanceDate IS NULL THEN 'ضمانات محجوزة'
                 WHEN c.WarrantyMonths IS NOT NULL
                      AND NOT (c.HandoverDate IS NULL AND c.FinalAcceptanceDate IS NULL)
                      AND CURRENT_DATE <= DATE_ADD(
                          COALESCE(c.FinalAcceptanceDate, c.HandoverDate),
                          INTERVAL c.WarrantyMonths MONTH) THEN 'ضمان'
                 ELSE 'منتهي' END
         ELSE st.Descr END AS DerivedState,
    GREATEST(DATEDIFF(CURRENT_DATE, c.EndDate), 0) AS DaysOverdue,
    CASE WHEN c.PenaltyPerDay IS NOT NULL AND c.PenaltyPerDay > 0
             AND GREATEST(DATEDIFF(CURRENT_DATE, c.EndDate), 0) > 0
         THEN ROUND(LEAST((c.CurrentValueBC / 100) * c.PenaltyPerDay * GREATEST(DATEDIFF(CURRENT_DATE, c.EndDate), 0),
                    CASE WHEN c.PenaltyCapPercent IS NOT NULL
                         THEN (c.CurrentValueBC / 100) * c.PenaltyCapPercent
                         ELSE (c.CurrentValueBC / 100) * c.PenaltyPerDay * GREATEST(DATEDIFF(CURRENT_DATE, c.EndDate), 0) END), 2)
         ELSE 0 END AS PenaltyAccrued,
    CASE WHEN c.Status IN (" + (byte)ContractStatus.Completed + ", " + (byte)ContractStatus.Terminated + ", " + (byte)ContractStatus.Cancelled + @") THEN 1 ELSE 0 END AS IsEnded
FROM ount_contracts c
LEFT JOIN acc_head a ON a.ID = c.PartyAccountID
LEFT JOIN acc_head p ON p.ID = c.CenterID
LEFT JOIN a_currency cu ON cu.ID = c.CurrencyID
LEFT JOIN ous_statements_code st ON st.ID = c.Status
LEFT JOIN (SELECT ContractID, SUM(BilledAmount) AS Billed,
                  SUM(CASE WHEN Status IN (" + (byte)ContractMilestoneStatus.Available + ", " + (byte)ContractMilestoneStatus.PartiallyBilled + @") THEN 1 ELSE 0 END) AS OpenCount
           FROM ount_contractmilestones
           GROUP BY ContractID) ms ON ms.ContractID = c.ContractID
) c
WHERE 1 = 1");

            // A status list wins: when it has entries, IncludeCancelled is not consulted. One
            // parameter per entry is named @fStatus0, @fStatus1 and so on, so two statuses yield
            // IN (@fStatus0, @fStatus1).
            if (filter.Statuses.Count > 0)
            {
                var statusParams = new List<string>();
                for (int i = 0; i < filter.Statuses.Count; i++)
                {
                    string name = "@fStatus" + i.ToString(CultureInfo.InvariantCulture);
                    statusParams.Add(name);
                    p.Add(new MySqlParameter(name, MySqlDbType.Byte) { Value = (byte)filter.Statuses[i] });
                }
                sb.Append(" AND c.Status IN (" + string.Join(", ", statusParams) + ")");
            }
            else if (!filter.IncludeCancelled)
            {
                // Without a status list, cancelled contracts are hidden unless IncludeCancelled is
                // set.
                sb.Append(" AND c.Status <> @cancelled");
                p.Add(new MySqlParameter("@cancelled", MySqlDbType.Byte) { Value = (byte)ContractStatus.Cancelled });
            }
            // Matches the exact label the CASE produced, after trimming. The CASE is checked in
            // order: Approved with a future StartDate; InProgress past EndDate with open
            // milestones; InProgress with some billing; other InProgress; Completed with retention
            // and no final acceptance, then within warranty, then ended; every other row gets its
            // status description.
            if (!string.IsNullOrWhiteSpace(filter.DerivedState))
            {
                sb.Append(" AND c.DerivedState = @fDerivedState");
                p.Add(new MySqlParameter("@fDerivedState", MySqlDbType.VarChar) { Value = filter.DerivedState.Trim() });
            }
            // IsEnded covers Completed, Terminated and Cancelled; with the default cancelled
            // exclusion, EndedOnly alone returns Completed and Terminated rows only.
            if (filter.EndedOnly)
            {
                sb.Append(" AND c.IsEnded = 1");
            }
            ContractDirection? dirFilter = filter.Direction;
            if (dirFilter.HasValue)
            {
                sb.Append(" AND c.Direction = @fDirection");
                p.Add(new MySqlParameter("@fDirection", MySqlDbType.Byte) { Value = (byte)dirFilter.Value });
            }
            // The filter code is normalized like stored codes; unlike the template filter, only an
            // exact ActivityCode matches here.
            if (!string.IsNullOrWhiteSpace(filter.ActivityCode))
            {
                sb.Append(" AND c.ActivityCode = @fActivity");
                p.Add(new MySqlParameter("@fActivity", MySqlDbType.VarChar) { Value = ContractActivityCodes.Normalize(filter.ActivityCode) });
            }
            // Party, center and currency filters apply only for positive ids; zero or below means
            // no filter.
            if (filter.PartyAccountID.HasValue && filter.PartyAccountID.Value > 0)
            {
                sb.Append(" AND c.PartyAccountID = @fParty");
                p.Add(new MySqlParameter("@fParty", MySqlDbType.Int32) { Value = filter.PartyAccountID.Value });
            }
            if (filter.CenterID.HasValue && filter.CenterID.Value > 0)
            {
                sb.Append(" AND c.CenterID = @fCenter");
                p.Add(new MySqlParameter("@fCenter", MySqlDbType.Int32) { Value = filter.CenterID.Value });
            }
            if (filter.CurrencyID.HasValue && filter.CurrencyID.Value > 0)
            {
                sb.Append(" AND c.CurrencyID = @fCurrency");
                p.Add(new MySqlParameter("@fCurrency", MySqlDbType.Int32) { Value = filter.CurrencyID.Value });
            }
            // Both date bounds are inclusive and compare only the date part of ContractDate.
            if (filter.DateFrom.HasValue)
            {
                sb.Append(" AND c.ContractDate >= @fFrom");
                p.Add(new MySqlParameter("@fFrom", MySqlDbType.Date) { Value = filter.DateFrom.Value.Date });
            }
            if (filter.DateTo.HasValue)
            {
                sb.Append(" AND c.ContractDate <= @fTo");
                p.Add(new MySqlParameter("@fTo", MySqlDbType.Date) { Value = filter.DateTo.Value.Date });
            }
            // The trimmed text is wrapped in % on both sides and matched against number, draft
            // code, scope, sequence cast to text, title, party name and external reference, so a
            // match in any part of any of them is enough.
            if (!string.IsNullOrWhiteSpace(filter.SearchText))
            {
                sb.Append(" AND (c.ContractNo LIKE @fSearch OR c.DraftCode LIKE @fSearch"
                    + " OR c.NumberScope LIKE @fSearch OR CAST(c.ContractSeq AS CHAR) LIKE @fSearch"
                    + " OR c.Title LIKE @fSearch OR c.PartyName LIKE @fSearch OR c.ExternalRef LIKE @fSearch)");
                p.Add(new MySqlParameter("@fSearch", MySqlDbType.VarChar)
                {
                    Value = "%" + filter.SearchText.Trim() + "%"
                });
            }
            // Newest contract date first; ContractID breaks ties, higher first.
            sb.Append(" ORDER BY c.ContractDate DESC, c.ContractID DESC");

            var list = new List<ContractRegisterRow>();
            foreach (DataRow r in _db.GetData(sb.ToString(), p.ToArray()).Rows)
            {
                // WarrantyStart is FinalAcceptanceDate, or HandoverDate when that is NULL, and
                // WarrantyEnd adds WarrantyMonths to it; both stay null without WarrantyMonths or
                // without either date. DaysOverdue is 0 for contracts not yet past EndDate, and
                // for a NULL EndDate the NULL from GREATEST becomes 0 through GetInt.
                var row = new ContractRegisterRow
                {
                    ContractID = GetInt(r, "ContractID"),
                    ContractNo = GetString(r, "ContractNo"),
                    DraftCode = GetString(r, "DraftCode"),
                    DisplayNo = GetString(r, "DisplayNo"),
                    Title = GetString(r, "Title"),
                    Direction = (ContractDirection)GetByte(r, "Direction", (byte)ContractDirection.Sales),
                    ActivityCode = GetString(r, "ActivityCode"),
                    RecognitionMode = (ContractRecognitionMode)GetByte(r, "RecognitionMode", (byte)ContractRecognitionMode.Silent),
                    PricingMode = (ContractPricingMode)GetByte(r, "PricingMode", (byte)ContractPricingMode.IndependentPricing),
                    PartyAccountID = GetInt(r, "PartyAccountID"),
                    PartyName = GetString(r, "PartyName"),
                    CenterID = GetIntNullable(r, "CenterID"),
                    ProjectCode = GetString(r, "ProjectCode"),
                    ProjectName = GetString(r, "ProjectName"),
                    CurrencyID = GetInt(r, "CurrencyID"),
                    CurrencyCode = GetString(r, "CurrencyCode"),
                    ExchangeRate = GetDecimal(r, "ExchangeRate"),
                    ContractDate = GetDateTimeNullable(r, "ContractDate") ?? DateTime.Today,
                    SignedDate = GetDateTimeNullable(r, "SignedDate"),
                    StartDate = GetDateTimeNullable(r, "StartDate"),
                    EndDate = GetDateTimeNullable(r, "EndDate"),
                    HandoverDate = GetDateTimeNullable(r, "HandoverDate"),
                    FinalAcceptanceDate = GetDateTimeNullable(r, "FinalAcceptanceDate"),
                    OriginalValue = GetDecimal(r, "OriginalValue"),
                    CurrentValue = GetDecimal(r, "CurrentValue"),
                    CurrentValueBC = GetDecimal(r, "CurrentValueBC"),
                    BilledToDate = GetDecimal(r, "BilledToDate"),
                    AdvanceBilled = GetDecimal(r, "AdvanceBilled"),
                    RemainingToBill = GetDecimal(r, "RemainingToBill"),
                    OpenMilestones = GetInt(r, "OpenMilestones"),
                    WarrantyMonths = GetIntNullable(r, "WarrantyMonths"),
                    WarrantyStart = GetDateTimeNullable(r, "WarrantyStart"),
                    WarrantyEnd = GetDateTimeNullable(r, "WarrantyEnd"),
                    PenaltyPerDay = GetDecimalNullable(r, "PenaltyPerDay"),
                    PenaltyCapPercent = GetDecimalNullable(r, "PenaltyCapPercent"),
                    Status = (ContractStatus)GetByte(r, "Status", (byte)ContractStatus.Draft),
                    StatusName = GetString(r, "StatusName"),
                    IsExecutionContract = GetInt(r, "IsExecutionContract") != 0,
                    DerivedState = GetString(r, "DerivedState"),
                    DaysOverdue = GetInt(r, "DaysOverdue"),
                    PenaltyAccrued = GetDecimal(r, "PenaltyAccrued"),
                    IsEnded = GetInt(r, "IsEnded") != 0
                };
                list.Add(row);
            }
            return list;
        }

        /// <summary>
        /// إحصاءات السجل بفلاتر النطاق نفسها (دون فلاتر الحالات والحالة المشتقة والمنتهية).
        /// </summary>
        public ContractRegisterStats GetRegisterStats(ContractRegisterFilter filter)
        {
            // The stats cover every state in the chosen range, so the status list, DerivedState
            // and EndedOnly are not copied into the scope, while IncludeCancelled is, keeping
            // cancelled contracts out unless it is set.
            var stats = new ContractRegisterStats();
            ContractRegisterFilter source = filter ?? new ContractRegisterFilter();
            var scope = new ContractRegisterFilter
            {
                Direction = source.Direction,
                ActivityCode = source.ActivityCode,
                PartyAccountID = source.PartyAccountID,
                CenterID = source.CenterID,
                CurrencyID = source.CurrencyID,
                DateFrom = source.DateFrom,
                DateTo = source.DateTo,
                SearchText = source.SearchText,
                IncludeCancelled = source.IncludeCancelled
            };

            // One QueryRegister call supplies all rows and totals are added in memory, so they use
            // the same derived columns the register shows.
            foreach (var r in QueryRegister(scope))
            {
                stats.TotalCount++;
                // A row with no derived state is counted under "—".
                string key = r.DerivedState ?? "—";
                int n;
                // TryGetValue gives the running count; a new key starts at 1.
                stats.CountByDerivedState[key] = stats.CountByDerivedState.TryGetValue(key, out n) ? n + 1 : 1;
                if (r.IsEnded) stats.EndedCount++;
                // Only Approved and InProgress rows add to the active count, the active value and
                // the backlog taken from RemainingToBill.
                if (r.Status == ContractStatus.Approved || r.Status == ContractStatus.InProgress)
                {
                    stats.ActiveCount++;
                    stats.ActiveValueBC += r.CurrentValueBC;
                    stats.Backlog += r.RemainingToBill;
                }
                // Billed amounts and penalties are summed over every row in scope, not only the
                // active ones.
                stats.BilledToDate += r.BilledToDate;
                stats.PenaltyAccrued += r.PenaltyAccrued;
            }
            return stats;
        }

        /// <summary>آخر عقد مرتبط بمركز التكلفة.</summary>
        public ProjectContractInfo GetProjectContractInfo(int centerId)
        {
            // Picks the contract with the highest ContractID on this center, whatever its status,
            // drafts and cancelled included; a center with no contract, or an id of zero or below,
            // gives null.
            if (centerId <= 0) return null;
            DataTable dt = _db.GetData(@"
SELECT c.ContractID, c.ContractNo AS DisplayNo, c.Title, c.Status, c.CurrentValue, c.CurrentValueBC, c.CurrencyID,
       c.StartDate, c.EndDate, c.PartyAccountID
FROM ount_contracts c
WHERE c.CenterID = @center
ORDER BY c.ContractID DESC LIMIT 1",
                new MySqlParameter("@center", MySqlDbType.Int32) { Value = centerId });
            if (dt.Rows.Count == 0) return null;
            DataRow r = dt.Rows[0];
            return new ProjectContractInfo
            {
                CenterID = centerId,
                ContractID = GetInt(r, "ContractID"),
                DisplayNo = GetString(r, "DisplayNo"),
                Title = GetString(r, "Title"),
                Status = (ContractStatus)GetByte(r, "Status", (byte)ContractStatus.Draft),
                CurrentValue = GetDecimal(r, "CurrentValue"),
                CurrentValueBC = GetDecimal(r, "CurrentValueBC"),
                CurrencyID = GetInt(r, "CurrencyID"),
                StartDate = GetDateTimeNullable(r, "StartDate"),
                EndDate = GetDateTimeNullable(r, "EndDate"),
                PartyAccountID = GetInt(r, "PartyAccountID")
            };
        }

        /// <summary>
        /// Returns the highest ContractID on the center whose status is 2 or 3, skipping
        /// exceptContractId; 0 for exceptContractId skips nothing. Example: center 8 with matching
        /// contracts 12 and 15 and except 15 gives 12; no match gives 0, as does a non-positive
        /// center.
        /// </summary>
        public int GetProjectLinkedContractId(int centerId, int exceptContractId)
        {
            if (centerId <= 0) return 0;
            object val = _db.ExecuteScalar(@"
SELECT c.ContractID FROM ount_contracts c
WHERE c.CenterID = @center AND (@ex = 0 OR c.ContractID <> @ex)
  AND c.Status IN (2, 3)
ORDER BY c.ContractID DESC LIMIT 1",
                new MySqlParameter("@center", MySqlDbType.Int32) { Value = centerId },
                new MySqlParameter("@ex", MySqlDbType.Int32) { Value = exceptContractId });
            return val == null || val == DBNull.Value ? 0 : Convert.ToInt32(val, CultureInfo.InvariantCulture);
        }

        // ====================================================================
        // Accounts & currencies
        // ====================================================================
        /// <summary>بيانات الطرف الافتراضية من حسابه (false إن لم يوجد).</summary>
        public bool TryLoadPartyDefaults(int accountId, out string name, out string contact, out string phone, out string address, out string email)
        {
            // Every out parameter is set to null first so each early return leaves them assigned.
            // The result is true whenever the account row exists, even if all five values are
            // NULL.
            name = contact = phone = address = null;
            email = null;
            if (accountId <= 0) return false;
            DataTable dt = _db.GetData(@"
SELECT COALESCE(a.NoAccounts,0) AS NoAccounts,
       a.aName AS aName, a.EFX1 AS Contact, a.ATEL AS Phone,
       a.Address AS Address, a.EFM1 AS Email
FROM acc_head a WHERE a.ID = @id LIMIT 1",
                new MySqlParameter("@id", MySqlDbType.Int32) { Value = accountId });
            if (dt.Rows.Count == 0) return false;
            var r = dt.Rows[0];
            name = GetString(r, "aName");
            contact = GetString(r, "Contact");
            phone = GetString(r, "Phone");
            address = GetString(r, "Address");
            email = GetString(r, "Email");
            return true;
        }

        /// <summary>
        /// Returns null for an id of zero or below, a missing account or a NULL name.
        /// </summary>
        public string GetAccountName(int accountId)
        {
            if (accountId <= 0) return null;
            object val = _db.ExecuteScalar(
                "SELECT aName FROM acc_head WHERE ID = @id LIMIT 1",
                new MySqlParameter("@id", MySqlDbType.Int32) { Value = accountId });
            return val == null || val == DBNull.Value ? null : Convert.ToString(val);
        }

        /// <summary>
        /// True only when the row exists and NoAccounts is 0, with NULL counted as 0; a missing
        /// account gives false.
        /// </summary>
        public bool IsPostableAccount(int accountId)
        {
            if (accountId <= 0) return false;
            object val = _db.ExecuteScalar(
                "SELECT COALESCE(acc_head.NoAccounts,0) FROM acc_head WHERE ID = @id LIMIT 1",
                new MySqlParameter("@id", MySqlDbType.Int32) { Value = accountId });
            return val != null && val != DBNull.Value && Convert.ToInt32(val, CultureInfo.InvariantCulture) == 0;
        }

        /// <summary>
        /// Checks only that an acc_head row with this id exists; unlike IsProjectCenter it does not
        /// look at the row's type.
        /// </summary>
        public bool ProjectProfileExists(int centerId)
        {
            if (centerId <= 0) return false;
            object val = _db.ExecuteScalar(
                "SELECT 1 FROM acc_head WHERE ID = @id LIMIT 1",
                new MySqlParameter("@id", MySqlDbType.Int32) { Value = centerId });
            return val != null && val != DBNull.Value;
        }

        /// <summary>
        /// True when a row with this InvoiceID exists in invoices; ids of zero or below give false
        /// without a query.
        /// </summary>
        public bool InvoiceExists(int invoiceId)
        {
            if (invoiceId <= 0) return false;
            object val = _db.ExecuteScalar(
                "SELECT 1 FROM invoices WHERE InvoiceID = @id LIMIT 1",
                new MySqlParameter("@id", MySqlDbType.Int32) { Value = invoiceId });
            return val != null && val != DBNull.Value;
        }

        /// <summary>
        /// Compares TypeName, with NULL turned into an empty string, against a fixed label,
        /// ignoring case; a missing row gives null from ExecuteScalar and so false.
        /// </summary>
        public bool IsProjectCenter(int centerId)
        {
            if (centerId <= 0) return false;
            object val = _db.ExecuteScalar(
                "SELECT COALESCE(acc_head.TypeName,'') FROM acc_head WHERE ID = @id LIMIT 1",
                new MySqlParameter("@id", MySqlDbType.Int32) { Value = centerId });
            string typeName = val == null ? string.Empty : Convert.ToString(val);
            return string.Equals(typeName, "مشروع", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads Kurs2 for the currency and falls back to 1 for an id of zero or below, a missing
        /// row, NULL, or a value of zero or less. Example: 3.75 gives 3.75, 0 gives 1.
        /// </summary>
        public decimal GetCurrencyRateToBase(int currencyId)
        {
            if (currencyId <= 0) return 1m;
            object val = _db.ExecuteScalar(
                "SELECT Kurs2 FROM a_currency WHERE ID = @id LIMIT 1",
                new MySqlParameter("@id", MySqlDbType.Int32) { Value = currencyId });
            if (val == null || val == DBNull.Value) return 1m;
            decimal r = Convert.ToDecimal(val, CultureInfo.InvariantCulture);
            return r > 0 ? r : 1m;
        }

        /// <summary>عدد الخانات العشرية للعملة من a_currency.Points (محصور بين 0 و7).</summary>
        public int GetCurrencyDecimals(int currencyId)
        {
            // Points is clamped to 0 through 7, the same 7 places ComputeLineTotal rounds to: 9
            // gives 7, -1 gives 0; an unknown currency gives 0.
            if (currencyId <= 0) return 0;
            object val = _db.ExecuteScalar(
                "SELECT Points FROM a_currency WHERE ID = @id LIMIT 1",
                new MySqlParameter("@id", MySqlDbType.Int32) { Value = currencyId });
            if (val == null || val == DBNull.Value) return 0;
            int n = Convert.ToInt32(val, CultureInfo.InvariantCulture);
            if (n < 0) return 0;
            return n > 7 ? 7 : n;
        }

        /// <summary>
        /// Picks the row with the smallest CurrencyVal, skipping ID 0; 0 is returned when no such
        /// row exists.
        /// </summary>
        public int GetBaseCurrencyId()
        {
            object val = _db.ExecuteScalar(
                "SELECT ID FROM a_currency WHERE ID <> 0 ORDER BY CurrencyVal LIMIT 1", null);
            return val == null || val == DBNull.Value ? 0 : Convert.ToInt32(val, CultureInfo.InvariantCulture);
        }
        // ====================================================================
        // Helpers
        // ====================================================================
        private static object TextOrDbNull(string v)
        {
            // Blank or whitespace-only text becomes DBNull and other text is trimmed: "  A1 " is
            // stored as "A1".
            return string.IsNullOrWhiteSpace(v) ? (object)DBNull.Value : v.Trim();
        }

        private static object DecimalOrDbNull(decimal? v)
        {
            // Only a missing value becomes NULL; zero is stored as 0.
            return v.HasValue ? (object)v.Value : DBNull.Value;
        }

        /// <summary>
        /// يستبعد معاملات بأسمائها من القائمة.
        /// </summary>
        private static System.Collections.Generic.List<MySqlParameter> Except(
            System.Collections.Generic.IList<MySqlParameter> src, params string[] names)
        {
            // Keeps the order of src and the same parameter objects; names match ignoring case, so
            // "@NO" in names drops "@no" too.
            var list = new System.Collections.Generic.List<MySqlParameter>(src.Count);
            foreach (MySqlParameter p in src)
            {
                bool skip = false;
                foreach (string n in names)
                {
                    if (string.Equals(p.ParameterName, n, System.StringComparison.OrdinalIgnoreCase)) { skip = true; break; }
                }
                if (!skip) list.Add(p);
            }
            return list;
        }

        // ---------------------------------------------------------------
        // قراءة آمنة من DataRow
        // ---------------------------------------------------------------
        private static bool HasColumn(DataRow row, string name)
        {
            // False for a null row, a column the query did not select, or a DBNull value, so every
            // Get helper treats all three as absent; this lets MapMilestone read RegHeadID whether
            // or not it was selected.
            return row != null && row.Table.Columns.Contains(name) && row[name] != DBNull.Value;
        }

        private static string GetString(DataRow row, string name)
        {
            if (!HasColumn(row, name)) return null;
            return Convert.ToString(row[name]);
        }

        private static int GetInt(DataRow row, string name)
        {
            if (!HasColumn(row, name)) return 0;
            // Conversion uses InvariantCulture so textual numbers parse the same on every machine;
            // a value that cannot be converted throws.
            return Convert.ToInt32(row[name], CultureInfo.InvariantCulture);
        }

        private static int? GetIntNullable(DataRow row, string name)
        {
            if (!HasColumn(row, name)) return null;
            return Convert.ToInt32(row[name], CultureInfo.InvariantCulture);
        }

        private static decimal GetDecimal(DataRow row, string name)
        {
            if (!HasColumn(row, name)) return 0m;
            return Convert.ToDecimal(row[name], CultureInfo.InvariantCulture);
        }

        private static decimal? GetDecimalNullable(DataRow row, string name)
        {
            if (!HasColumn(row, name)) return null;
            return Convert.ToDecimal(row[name], CultureInfo.InvariantCulture);
        }

        private static DateTime? GetDateTimeNullable(DataRow row, string name)
        {
            if (!HasColumn(row, name)) return null;
            return Convert.ToDateTime(row[name], CultureInfo.InvariantCulture);
        }

        private static byte GetByte(DataRow row, string name, byte fallback)
        {
            if (!HasColumn(row, name)) return fallback;
            // Values outside 0 to 255 give the fallback instead of overflowing the cast: 300 or -1
            // yields the fallback.
            int v = Convert.ToInt32(row[name], CultureInfo.InvariantCulture);
            return (v < 0 || v > 255) ? fallback : (byte)v;
        }

        private static T? GetEnumNullable<T>(DataRow row, string name) where T : struct, Enum
        {
            if (!HasColumn(row, name)) return null;
            // Out-of-range values and values not defined in T give null: a stored 9 with no member
            // 9 returns null rather than an unnamed enum value. The check and the conversion both
            // go through a byte, the width the enum columns are written with.
            int v = Convert.ToInt32(row[name], CultureInfo.InvariantCulture);
            if (v < 0 || v > 255) return null;
            return Enum.IsDefined(typeof(T), (byte)v) ? (T?)Enum.ToObject(typeof(T), (byte)v) : null;
        }
    }
}
