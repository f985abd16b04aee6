/*
 * Reads, validates, saves and deletes fixed-asset cards in MySQL, either through a gateway opened
 * per call or through a caller's connection and transaction. Schema probes are cached in nullable
 * flags and decide which optional columns, joins and parameters each query uses. Read paths map
 * rows with MapCard and then attach revision history and class names in batch queries. Every
 * posted-run query appends RunsActiveClauseWhere, so cancelled runs drop out once the cancel
 * columns exist. Saving runs ValidateFields, which includes the chart-dependent account-code
 * rules, then the duplicate, status and posted-run locks, then the insert or update and an audit
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using App;
using RalveDor.AppClasses.Accounts.Chart;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    /// <summary>خدمة السجل التفصيلي للأصول: استعلامات بطاقات الأصول.</summary>
    public sealed partial class FixedAssetService
    {
        // Column names its callers name: each is the column the card SQL selects under that name (AssetID, AssetCode, AssetName, AcquisitionDate, DisposalDate, Notes ...).
        public const string ColAccumulatedDepreciation = "AccumulatedDepreciation";
        public const string ColAcquisitionCost = "AcquisitionCost";
        public const string ColAcquisitionDate = "AcquisitionDate";
        public const string ColAssetCode = "AssetCode";
        public const string ColAssetID = "AssetID";
        public const string ColAssetName = "AssetName";
        public const string ColAssetStatus = "AssetStatus";
        public const string ColCardPending = "CardPending";
        public const string ColCategoryName = "CategoryName";
        public const string ColDisposalDate = "DisposalDate";
        public const string ColLastDepreciationPeriod = "LastDepreciationPeriod";
        public const string ColLastDepreciationPeriodOrder = "LastDepreciationPeriodOrder";
        public const string ColLastDepreciationYear = "LastDepreciationYear";
        public const string ColNetBookValue = "NetBookValue";
        public const string ColNotes = "Notes";

        /// <summary>
        /// Source for every query this service runs directly. OpenSession wraps it in a new
        /// DbGateway, and SuggestionHint builds a second service over a gateway's OwnDb.
        /// </summary>
        private readonly DatabaseAccess _db;
        // تُخزَّن نتيجة فحص الهيكل بعد التحقق الأول بدلاً من إعادة الاستعلام في كل مرة.
        private bool? _hasExtendedColumns;
        /// <summary>
        /// Null until HasEventsSchema is first read. After that it keeps the first result for the
        /// life of this instance, so a schema change made later is not seen here.
        /// </summary>
        private bool? _hasEventsSchema;
        /// <summary>
        /// Cached in the same way as the other two flags. HasRunCancelColumns fills it, and both
        /// RunsActiveClause and HasEventsSchema depend on it.
        /// </summary>
        private bool? _hasRunCancelColumns;

        /// <summary>
        /// A null argument makes the service create its own DatabaseAccess, so the parameterless
        /// form works on its own.
        /// </summary>
        public FixedAssetService(DatabaseAccess db = null)
        {
            _db = db ?? new DatabaseAccess();
        }

        internal DatabaseAccess Db => _db;
        /// <summary>
        /// Every call builds a fresh gateway over _db. Public wrappers such as GetCardById,
        /// SaveCard and DeleteCard use it, while the overloads that take a connection and
        /// transaction build a gateway over those instead.
        /// </summary>
        internal DbGateway OpenSession() => new DbGateway(_db);

        /// <summary>
        /// Has an empty body. GetCards, LoadCard, LoadAllCards, SaveCardCore and DeleteCardCore
        /// still call it first, so anything added here would run before each of them.
        /// </summary>
        public void EnsureSchema() { }

        /// <summary>هل مرّت قاعدة البيانات بترقية البطاقة المُفصَّلة (كل الأعمدة الموسّعة).</summary>
        public bool HasExtendedColumns =>
            _hasExtendedColumns ?? (_hasExtendedColumns = AllColumnsExist(Localization2.UiStrings.bKX(), RalveDor.AppClasses.SystemTools.DaqiqSchemaContract.AssetCardExtendedColumns)).Value;

        /// <summary>صحّة هيكل الأحداث: جداول الأحداث بالإضافة إلى الأعمدة الموسّعة وأعمدة إلغاء الإهلاك.</summary>
        public bool HasEventsSchema =>
            _hasEventsSchema ?? (_hasEventsSchema = MelroliaSchemaProbeCache.TableExists(_db, Localization2.UiStrings.bYJ())
                && MelroliaSchemaProbeCache.TableExists(_db, Localization2.UiStrings.bYr()) && HasExtendedColumns && HasRunCancelColumns).Value;

        /// <summary>هل يدعم هيكل النشر الحالي إلغاء سجل الإهلاك.</summary>
        public bool HasRunCancelColumns =>
            _hasRunCancelColumns ?? (_hasRunCancelColumns = AllColumnsExist(Localization2.UiStrings.bYS(), RalveDor.AppClasses.SystemTools.DaqiqSchemaContract.DepreciationRunCancelColumns)).Value;

        /// <summary>
        /// Probes one column on the same bKX() table that HasExtendedColumns checks. This class
        /// does not store the result in a field.
        /// </summary>
        internal bool HasColumn(string column) => MelroliaSchemaProbeCache.ColumnExists(_db, Localization2.UiStrings.bKX(), column);

        /// <summary>
        /// Returns true only when every listed column is reported present. An empty array returns
        /// true without any probe.
        /// </summary>
        private bool AllColumnsExist(string table, string[] columns)
        {
            foreach (string col in columns)
            {
                // Each column goes through MelroliaSchemaProbeCache. The first missing column
                // stops the loop.
                if (!MelroliaSchemaProbeCache.ColumnExists(_db, table, col))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// بند SQL الذي يُبقي منشورات الإهلاك الفعّالة فقط. لا يُضيف شيئاً قبل تحقّق هيكل الإلغاء.
        /// </summary>
        public string RunsActiveClause(string alias = null, bool leadingAnd = true)
        {
            // Returns an empty string until the cancel columns exist. Queries that append it then
            // count every run row, cancelled or not.
            if (!HasRunCancelColumns)
                return string.Empty;
            // A non-blank alias becomes a qualifier, so "r" gives "r." before AssetEntryRunID.
            // Null or whitespace gives an unqualified column.
            string p = string.IsNullOrWhiteSpace(alias) ? string.Empty : alias.Trim() + ".";
            // With leadingAnd the clause reads " AND r.AssetEntryRunID NOT IN (...)" and can
            // follow an existing condition. Without it, FieldSeparator() comes first instead, and
            // RunsActiveClauseWhere uses that form.
            return (leadingAnd ? " AND " : Localization2.UiStrings.FieldSeparator()) + p + "AssetEntryRunID NOT IN (SELECT AssetEntryRunID FROM magd_fixed_asset_depreciation_run_cancel)";
        }

        private string RunsActiveClauseWhere(string alias = null)
        {
            // Asks for the form without a leading AND, because this helper puts its own bYT()
            // prefix in front.
            string clause = RunsActiveClause(alias, false);
            // Stays empty when RunsActiveClause is empty, so callers can append the result after
            // their WHERE text without checking the schema first.
            return string.IsNullOrEmpty(clause) ? string.Empty : Localization2.UiStrings.bYT() + clause;
        }

        /// <summary>بطاقات الأصول مع اسم حساب الأصل والحقول المُجمَّعة.</summary>
        public DataTable GetCards(bool activeOnly = false, bool excludeDisposed = false)
        {
            EnsureSchema();
            // Filters are joined with AND. With neither flag set, no WHERE is added and every card
            // is listed.
            var where = new System.Collections.Generic.List<string>();
            if (activeOnly)
                where.Add("c.IsActive = 1");
            if (excludeDisposed)
                where.Add("c.DisposalDate IS NULL");
            bool ext = HasExtendedColumns;
            bool ev = HasEventsSchema;
            // The extended columns are selected only after the card upgrade. AssetClassName is
            // also gated on the events schema because the class join in extJoin exists only in
            // that case.
            string extCols = ext ? ",\n c.AssetClassID, c.IsDepreciable, c.OpeningAccumAsOf, c.`Status`, c.SerialNo, c.Location, c.Custodian, c.AnnualRate, c.TaxAnnualRate" + (ev ? ", ac.Class_Name AS AssetClassName" : "") : "";
            // With the events schema, the value is the ResidualValue of the latest 'revision' or
            // 'disposal' event, ordered by EffectiveMonth, then SetAt, then EventID, all
            // descending. It is NULL when no such event exists. Without events it is the card's
            // own ResidualValue. Both branches end right before the shared " AS
            // CurrentResidualValue" alias.
            string evCols = ev ? ",(SELECT rv1.ResidualValue FROM magd_fixed_asset_event rv1 WHERE rv1.AssetID = c.AssetID AND rv1.EventType IN ('revision','disposal') ORDER BY rv1.EffectiveMonth DESC, rv1.SetAt DESC, rv1.EventID DESC LIMIT 1)" : ",c.ResidualValue";
            // The class join is added under the same events-schema condition as the AssetClassName
            // column it feeds.
            string extJoin = ev ? "\n LEFT JOIN magd_fixed_asset_class ac ON ac.AssetClassID = c.AssetClassID" : "";
            var dt = new DataTable();
            // Rows are ordered so that active, undisposed cards come first and inactive or
            // disposed ones last, each group sorted by AssetCode. The rt subquery sums only active
            // runs per asset.
            _db.GetData(
                "SELECT c.AssetID, c.AssetCode, c.AssetName,\n" +
                "        c.AssetAccountID, ca.Acc_Code AS AssetAccountCode, ca.Acc_Name AS AssetAccountName,\n" +
                "        c.AccumDepAccountID, cad.Acc_Code AS AccumDepAccountCode,\n" +
                "        c.DepExpenseAccountID, cde.Acc_Code AS DepExpenseAccountCode,\n" +
                "        c.CostCenterID, cc.CostCenter_Name AS CostCenterName,\n" +
                "        c.AcquisitionDate, c.Cost, c.DepreciationMethod, c.OpeningAccumDep, c.DepreciationStart,\n" +
                "        c.EffectiveStart, c.IsActive, c.DisposalDate, c.Notes" + extCols + evCols + " AS CurrentResidualValue\n" +
                " FROM magd_fixed_asset_card c\n" +
                " LEFT JOIN magd_acc ca ON ca.Acc_ID = c.AssetAccountID\n" +
                " LEFT JOIN magd_acc cad ON cad.Acc_ID = c.AccumDepAccountID\n" +
                " LEFT JOIN magd_acc cde ON cde.Acc_ID = c.DepExpenseAccountID\n" +
                " LEFT JOIN magd_costcenter cc ON cc.CostCenter_ID = c.CostCenterID" + extJoin +
                " LEFT JOIN (SELECT AssetID, SUM(DepreciationAmount) AS RunsTotal\n" +
                "             FROM magd_fixed_asset_depreciation_run" + RunsActiveClauseWhere() + "\n" +
                "             GROUP BY AssetID) rt ON rt.AssetID = c.AssetID" +
                (where.Count == 0 ? "" : " WHERE " + string.Join(" AND ", where)) +
                " ORDER BY CASE WHEN c.IsActive = 0 OR c.DisposalDate IS NOT NULL THEN 1 ELSE 0 END, c.AssetCode",
                null, dt);
            // The SELECT list does not return rt.RunsTotal, so the column is added here and every
            // row gets its value in the loop below.
            if (!dt.Columns.Contains("RunsTotal"))
                dt.Columns.Add("RunsTotal", typeof(decimal));
            // With the events schema, this is a map keyed by AssetID built by
            // GetImpairmentBalancesByAsset(_db, true). Without it the map is empty, and every
            // RunsTotal becomes 0.
            var postedDep = ev ? FixedAssetPostingHelpers.GetImpairmentBalancesByAsset(_db, true)
                : new System.Collections.Generic.Dictionary<int, decimal>();
            // The Bva() column is made writable so that the loop can store the adjusted amount in
            // it.
            if (dt.Columns.Contains(Localization2.UiStrings.Bva()))
                dt.Columns[Localization2.UiStrings.Bva()].ReadOnly = false;
            foreach (DataRow row in dt.Rows)
            {
                decimal d;
                // An asset missing from the map, or one with a negative amount, is treated as 0.
                if (!postedDep.TryGetValue(Convert.ToInt32(row["AssetID"]), out d) || d < 0m) d = 0m;
                row["RunsTotal"] = d;
                // Only a positive amount on a non-null value is subtracted. For example, Bva() 500
                // with an amount of 120 becomes 380, and RunsTotal is 120.
                if (d > 0m && row[Localization2.UiStrings.Bva()] != DBNull.Value) row[Localization2.UiStrings.Bva()] = Convert.ToDecimal(row[Localization2.UiStrings.Bva()]) - d;
            }
            return dt;
        }

        /// <summary>
        /// Returns 0 for a null card. With no revision in effect for the month, it returns the
        /// card's ResidualValue. Otherwise it takes the revision's residual value minus the
        /// impairment posted for that event, rounds to 3 places away from zero, and floors the
        /// result at 0.
        /// </summary>
        public decimal NetResidualValue(FixedAssetCard card, DateTime month)
        {
            if (card == null)
                return 0m;
            var rev = DepreciationScheduleCalculator.RevisionForMonth(card, month);
            if (rev == null)
                return card.ResidualValue;
            // Impairment is looked up by event only when the events schema exists; otherwise
            // nothing is subtracted from the revision's value.
            decimal posted = HasEventsSchema ? FixedAssetPostingHelpers.GetImpairmentForEvent(_db, card.AssetID, rev.EventID) : 0m;
            // For example, 1000.0005 minus 200 gives 800.0005, which rounds to 800.001. A residual
            // of 150 minus 200 gives -50, which becomes 0.
            return Math.Max(0m, Math.Round(rev.ResidualValue - posted, 3, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Opens its own gateway. SaveCardCore and DeleteCardCore call LoadCard with their gateway
        /// instead, so the read joins their transaction.
        /// </summary>
        public FixedAssetCard GetCardById(int assetId) => LoadCard(assetId, OpenSession());

        /// <summary>
        /// Returns null when no row matches the id. The card is wrapped in a one-item list so the
        /// same batch loaders as LoadAllCards can fill its history and class name.
        /// </summary>
        internal FixedAssetCard LoadCard(int assetId, DbGateway d)
        {
            EnsureSchema();
            DataTable dt = d.Query(
                "SELECT * FROM magd_fixed_asset_card WHERE AssetID = @id",
                new[] { new MySqlParameter("@id", MySqlDbType.Int32) { Value = assetId } });
            if (dt.Rows.Count == 0)
                return null;
            FixedAssetCard card = MapCard(dt.Rows[0]);
            // Runs only with the events schema. It reads the whole event table even for one card
            // and keeps only this card's rows.
            LoadRevisionHistory(new List<FixedAssetCard> { card });
            LoadAssetClassNames(new List<FixedAssetCard> { card });
            return card;
        }

        /// <summary>مجموع مخصصات الإهلاك المُتراكم منذ بداية السجل متضمناً الرصيد الافتتاحي.</summary>
        public decimal GetAccumulatedDepreciation(int assetId)
        {
            // An unknown id returns 0 before any run query is made.
            var card = GetCardById(assetId);
            if (card == null)
                return 0;
            decimal posted = 0;
            string sql =
                "SELECT COALESCE(SUM(DepreciationAmount), 0) FROM magd_fixed_asset_depreciation_run WHERE AssetID = @id" +
                RunsActiveClauseWhere() + ";";
            // The using block disposes the returned table. A NULL sum leaves posted at 0, although
            // COALESCE already turns an empty sum into 0.
            using (var dt = _db.GetData(sql, new[] { new MySqlParameter("@id", MySqlDbType.Int32) { Value = assetId } }))
            {
                if (dt != null && dt.Rows.Count > 0 && dt.Rows[0][0] != DBNull.Value)
                    posted = Convert.ToDecimal(dt.Rows[0][0]);
            }
            // Opening balance plus active posted runs, for example 300 + 450 = 750.
            return card.OpeningAccumDep + posted;
        }

        /// <summary>قائمة البطاقات ككائنات (بدون أسماء حسابات للأداء).</summary>
        public List<FixedAssetCard> LoadAllCards()
        {
            // No account joins are made, so AssetAccountCode comes back empty through MapCard's
            // Has check.
            EnsureSchema();
            var dt = new DataTable();
            _db.GetData("SELECT * FROM magd_fixed_asset_card ORDER BY AssetCode", null, dt);
            var list = new List<FixedAssetCard>(dt.Rows.Count);
            foreach (DataRow row in dt.Rows)
                list.Add(MapCard(row));
            // Histories and class names are filled with one query each for the whole list, not one
            // query per card.
            LoadRevisionHistory(list);
            LoadAssetClassNames(list);
            return list;
        }

        /// <summary>
        /// The base columns are read directly. If one is absent the lookup throws, and a NULL in an
        /// int, date or decimal column makes the Convert call throw. Optional columns go through
        /// Has, so they stay at the type's defaults when missing. A NULL Notes becomes an empty
        /// string, because Convert.ToString returns String.Empty for DBNull.
        /// </summary>
        internal static FixedAssetCard MapCard(DataRow row)
        {
            var t = row.Table;
            // True only when the column exists in this table and is not NULL. GetCards' result, a
            // SELECT *, and older schemas can therefore all share this mapper.
            bool Has(string f) => t.Columns.Contains(f) && row[f] != DBNull.Value;
            var c = new FixedAssetCard
            {
                AssetID = Convert.ToInt32(row["AssetID"]),
                AssetCode = Convert.ToString(row["AssetCode"]),
                AssetName = Convert.ToString(row["AssetName"]),
                AssetAccountID = Convert.ToInt32(row["AssetAccountID"]),
                AccumDepAccountID = Convert.ToInt32(row["AccumDepAccountID"]),
                DepExpenseAccountID = Convert.ToInt32(row["DepExpenseAccountID"]),
                CostCenterID = row["CostCenterID"] == DBNull.Value ? (int?)null : Convert.ToInt32(row["CostCenterID"]),
                AcquisitionDate = Convert.ToDateTime(row["AcquisitionDate"]),
                Cost = Convert.ToDecimal(row["Cost"]),
                ResidualValue = Convert.ToDecimal(row["ResidualValue"]),
                UsefulLifeMonths = Convert.ToInt32(row["UsefulLifeMonths"]),
                OpeningAccumDep = Convert.ToDecimal(row["OpeningAccumDep"]),
                DepreciationStart = row["DepreciationStart"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(row["DepreciationStart"]),
                IsActive = Convert.ToInt32(row["IsActive"]) == 1,
                DisposalDate = row["DisposalDate"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(row["DisposalDate"]),
                Notes = Convert.ToString(row["Notes"]),
                // مخطط قديم بلا عمود الطريقة: تُستعمل الطريقة الافتراضية.
                DepreciationMethod = Has("DepreciationMethod") ? DepreciationScheduleCalculator.NormalizeMethod(Convert.ToString(row["DepreciationMethod"])) : Localization2.UiStrings.bxJ(),
                AssetAccountCode = Has("AssetAccountCode") ? (Convert.ToString(row["AssetAccountCode"]) ?? string.Empty) : string.Empty
            };
            // الأعمدة الموسّعة تأتي فقط بعد ترقية الهيكل (راجع HasExtendedColumns).
            if (Has("AssetClassID"))
                c.AssetClassID = Convert.ToInt32(row["AssetClassID"]);
            if (Has("IsDepreciable"))
                c.IsDepreciable = Convert.ToInt32(row["IsDepreciable"]) == 1;
            if (Has("OpeningAccumAsOf"))
                c.OpeningAccumAsOf = Convert.ToDateTime(row["OpeningAccumAsOf"]).Date;
            // The stored status text goes through AssetCardStatus.Normalize. SaveCardCore
            // normalizes it again before writing.
            if (Has("Status"))
                c.Status = AssetCardStatus.Normalize(Convert.ToString(row["Status"]));
            // روابط القيود على البطاقة نفسها: قيد الاستبعاد، قيد الاقتناء، والمورّد.
            if (Has("DisposalRegHeadID"))
                c.DisposalRegHeadID = Convert.ToInt32(row["DisposalRegHeadID"]);
            if (Has("AcquisitionRegHeadID"))
                c.AcquisitionRegHeadID = Convert.ToInt32(row["AcquisitionRegHeadID"]);
            if (Has("SupplierAccountID"))
                c.SupplierAccountID = Convert.ToInt32(row["SupplierAccountID"]);
            if (Has("SerialNo"))
                c.SerialNo = Convert.ToString(row["SerialNo"]) ?? string.Empty;
            if (Has("Location"))
                c.Location = Convert.ToString(row["Location"]) ?? string.Empty;
            if (Has("Custodian"))
                c.Custodian = Convert.ToString(row["Custodian"]) ?? string.Empty;
            if (Has("AnnualRate"))
                c.AnnualRate = Convert.ToDecimal(row["AnnualRate"]);
            if (Has("TaxAnnualRate"))
                c.TaxAnnualRate = Convert.ToDecimal(row["TaxAnnualRate"]);
            if (Has("AssetClassName"))
                c.AssetClassName = Convert.ToString(row["AssetClassName"]) ?? string.Empty;
            return c;
        }

        /// <summary>تاريخ أحداث الأصل مرتّب بوقت الضبط.</summary>
        private void LoadRevisionHistory(List<FixedAssetCard> cards)
        {
            // Without the events schema this returns early, and RevisionHistory and Revision keep
            // whatever the card already had.
            if (cards == null || cards.Count == 0 || !HasEventsSchema)
                return;
            var dt = new DataTable();
            // One query loads every event of every asset. Ordering by AssetID, SetAt and EventID
            // keeps each per-asset list in the order the events were set.
            _db.GetData("SELECT * FROM magd_fixed_asset_event ORDER BY AssetID, SetAt, EventID", null, dt);
            if (dt.Rows.Count == 0)
                return;
            // Groups the events by AssetID so each card can be matched with one lookup.
            var byAsset = new Dictionary<int, List<DepreciationRevision>>();
            foreach (DataRow row in dt.Rows)
            {
                int assetId = Convert.ToInt32(row["AssetID"]);
                List<DepreciationRevision> list;
                if (!byAsset.TryGetValue(assetId, out list))
                {
                    list = new List<DepreciationRevision>();
                    byAsset[assetId] = list;
                }
                // CapitalAddition is read only for events whose type equals byM() and is 0 for
                // every other type. A NULL ResidualValue becomes 0, a NULL AnnualRate stays null,
                // and EffectiveMonth is moved to its month start.
                list.Add(new DepreciationRevision
                {
                    EventID = Convert.ToInt64(row["EventID"]),
                    SourceEventKind = Convert.ToString(row["EventType"]) ?? string.Empty,
                    CapitalAddition = Convert.ToString(row["EventType"]) == Localization2.UiStrings.byM() && row["CapitalAddition"] != DBNull.Value ? Convert.ToDecimal(row["CapitalAddition"]) : 0m,
                    EffectiveMonth = DepreciationScheduleCalculator.MonthStart(Convert.ToDateTime(row["EffectiveMonth"])),
                    RemainingMonths = Convert.ToInt32(row["RemainingMonths"]),
                    ResidualValue = row["ResidualValue"] == DBNull.Value ? 0m : Convert.ToDecimal(row["ResidualValue"]),
                    Method = Convert.ToString(row["DepreciationMethod"]) ?? string.Empty,
                    AnnualRate = row["AnnualRate"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["AnnualRate"])
                });
            }
            // Events for assets not in the list are ignored. Cards with no events keep their
            // existing history.
            foreach (var card in cards)
            {
                List<DepreciationRevision> hist;
                if (!byAsset.TryGetValue(card.AssetID, out hist))
                    continue;
                card.RevisionHistory = hist;
                // Revision is set to the entry RevisionForMonth picks for today's date, so it can
                // differ between runs on different days.
                card.Revision = DepreciationScheduleCalculator.RevisionForMonth(card, DateTime.Today);
            }
        }

        /// <summary>
        /// يربط اسم التصنيف الحالي باستعلام واحد لكل التصنيفات. بطاقة لا يوجد تصنيفها يبقى اسمها كما هو.
        /// </summary>
        private void LoadAssetClassNames(List<FixedAssetCard> cards)
        {
            // Class names are read only with the events schema, matching GetCards, which joins the
            // class table only in that case.
            if (cards == null || cards.Count == 0 || !HasEventsSchema)
                return;
            // Only positive class ids are kept, and duplicates are removed. With none left, no
            // query is made.
            var ids = cards.Where(c => c.AssetClassID.GetValueOrDefault() > 0).Select(c => c.AssetClassID.Value).Distinct().ToList();
            if (ids.Count == 0)
                return;
            var dt = new DataTable();
            // The ids are ints, so the IN list is built as plain numbers separated by ", ".
            _db.GetData("SELECT AssetClassID, Class_Name FROM magd_fixed_asset_class WHERE AssetClassID IN (" + string.Join(", ", ids) + ")", null, dt);
            var nameById = new Dictionary<int, string>();
            foreach (DataRow row in dt.Rows)
                nameById[Convert.ToInt32(row["AssetClassID"])] = (Convert.ToString(row["Class_Name"]) ?? string.Empty).Trim();
            foreach (var card in cards)
            {
                string name;
                // A card whose class id is not found keeps its current AssetClassName.
                if (card.AssetClassID.GetValueOrDefault() > 0 && nameById.TryGetValue(card.AssetClassID.Value, out name))
                    card.AssetClassName = name;
            }
        }

        public bool HasRuns(int assetId) => HasPostedRuns(assetId, OpenSession());

        /// <summary>
        /// True when at least one active run exists for the asset. LIMIT 1 with ExecuteScalar stops
        /// after the first match, and a null or DBNull result means none.
        /// </summary>
        internal bool HasPostedRuns(int assetId, DbGateway d)
        {
            object v = d.ExecuteScalar(
                "SELECT AssetEntryRunID FROM magd_fixed_asset_depreciation_run WHERE AssetID = @id" + RunsActiveClauseWhere() + " LIMIT 1",
                new[] { new MySqlParameter("@id", MySqlDbType.Int32) { Value = assetId } });
            return v != null && v != DBNull.Value;
        }

        /// <summary>مجموع الأقساط المرحّلة للأصل.</summary>
        public decimal GetPostedRunsTotal(int assetId)
        {
            // Sums active runs. A null scalar or DBNull is reported as 0.
            object v = _db.ExecuteScalar("SELECT COALESCE(SUM(DepreciationAmount), 0) FROM magd_fixed_asset_depreciation_run WHERE AssetID = @id" + RunsActiveClauseWhere() + ";",
                new[] { new MySqlParameter("@id", MySqlDbType.Int32) { Value = assetId } });
            return v == null || v == DBNull.Value ? 0m : Convert.ToDecimal(v);
        }

        /// <summary>آخر فترة إهلاك منشورة للأصل.</summary>
        public (int year, int month)? GetLastPostedPeriod(int assetId)
        {
            // Picks the latest active run by year, then month. Returns null when the asset has no
            // active run.
            var dt = new DataTable();
            _db.GetData(
                "SELECT PeriodYear, PeriodMonth FROM magd_fixed_asset_depreciation_run WHERE AssetID = @id" + RunsActiveClauseWhere() +
                " ORDER BY PeriodYear DESC, PeriodMonth DESC LIMIT 1",
                new[] { new MySqlParameter("@id", MySqlDbType.Int32) { Value = assetId } }, dt);
            if (dt.Rows.Count == 0)
                return null;
            return (Convert.ToInt32(dt.Rows[0]["PeriodYear"]), Convert.ToInt32(dt.Rows[0]["PeriodMonth"]));
        }

        /// <summary>فترات الأصل المرحّلة.</summary>
        public HashSet<(int year, int month)> GetPostedPeriodSet(int assetId)
        {
            // Duplicate year and month pairs collapse into a single set entry.
            var dt = new DataTable();
            _db.GetData(
                "SELECT PeriodYear, PeriodMonth FROM magd_fixed_asset_depreciation_run WHERE AssetID = @id" + RunsActiveClauseWhere() + ";",
                new[] { new MySqlParameter("@id", MySqlDbType.Int32) { Value = assetId } }, dt);
            var set = new HashSet<(int, int)>();
            foreach (DataRow row in dt.Rows)
                set.Add((Convert.ToInt32(row["PeriodYear"]), Convert.ToInt32(row["PeriodMonth"])));
            return set;
        }

        public System.Data.DataTable GetPostedPeriodsAtOrAfter(int assetId, int year, int month)
        {
            var dt = new System.Data.DataTable();
            _db.GetData(
                Localization2.UiStrings.byT() + RunsActiveClauseWhere(Localization2.UiStrings.byt()) + Localization2.UiStrings.byU(),
                new[]
                {
                    new MySqlParameter("@id", MySqlDbType.Int32) { Value = assetId },
                    new MySqlParameter("@period", MySqlDbType.Int32) { Value = year * 100 + month }
                }, dt);
            return dt;
        }

        /// <summary>مجموع مرحّل للفترات السابقة فقط.</summary>
        public decimal GetPostedRunsTotalBefore(int assetId, DateTime month)
        {
            // The month is moved to its start, and then the same year*100+month encoding as
            // GetPostedPeriodsAtOrAfter is used.
            DateTime m = DepreciationScheduleCalculator.MonthStart(month);
            // The comparison is strictly less than, so runs for the given month itself are left
            // out.
            object v = _db.ExecuteScalar(
                "SELECT COALESCE(SUM(DepreciationAmount), 0) FROM magd_fixed_asset_depreciation_run WHERE AssetID = @id AND (PeriodYear * 100 + PeriodMonth) < @period" +
                RunsActiveClauseWhere() + ";",
                new[]
                {
                    new MySqlParameter("@id", MySqlDbType.Int32) { Value = assetId },
                    new MySqlParameter("@period", MySqlDbType.Int32) { Value = m.Year * 100 + m.Month }
                });
            return v == null || v == DBNull.Value ? 0m : Convert.ToDecimal(v);
        }

        /// <summary>السنوات المالية مرتبة من الأقدم للأحدث.</summary>
        public List<AssetFiscalYearInfo> LoadFiscalYears()
        {
            // Every fiscal year is loaded, ordered by StartDate, with start and end truncated to
            // the day. IsClosed is true only for the stored value 1.
            var dt = new DataTable();
            _db.GetData(
                "SELECT Fiscal_Year_ID, Name, StartDate, EndDate, IsClosed FROM magd_fiscal_year ORDER BY StartDate", null, dt);
            var list = new List<AssetFiscalYearInfo>(dt.Rows.Count);
            foreach (DataRow row in dt.Rows)
            {
                list.Add(new AssetFiscalYearInfo
                {
                    FiscalYearID = Convert.ToInt32(row["Fiscal_Year_ID"]),
                    Name = Convert.ToString(row["Name"]) ?? string.Empty,
                    StartDate = Convert.ToDateTime(row["StartDate"]).Date,
                    EndDate = Convert.ToDateTime(row["EndDate"]).Date,
                    IsClosed = Convert.ToInt32(row["IsClosed"]) == 1
                });
            }
            return list;
        }

        /// <summary>بداية أول سنة مالية في السجل.</summary>
        public static DateTime? SystemFloorMonth(List<AssetFiscalYearInfo> fiscalYears)
        {
            // Returns null for a null or empty list. The list is sorted again here, so the
            // caller's order does not matter, and the earliest StartDate is moved to its month
            // start.
            if (fiscalYears == null || fiscalYears.Count == 0)
                return null;
            return DepreciationScheduleCalculator.MonthStart(fiscalYears.OrderBy(fy => fy.StartDate).First().StartDate);
        }

        /// <summary>السنة المالية التي يقع فيها التاريخ، والمفتوحة أولاً.</summary>
        public static AssetFiscalYearInfo FindFiscalYearForDate(List<AssetFiscalYearInfo> fiscalYears, DateTime date)
        {
            // Among the years that contain the date, an open year is preferred, because false
            // sorts before true, and then the latest start wins. Returns null when nothing matches
            // or the list is null.
            if (fiscalYears == null)
                return null;
            return fiscalYears
                .Where(fy => fy.Contains(date))
                .OrderBy(fy => fy.IsClosed)
                .ThenByDescending(fy => fy.StartDate)
                .FirstOrDefault();
        }

        /// <summary>التحقق من حقول بطاقة الأصل.</summary>
        public string ValidateCard(FixedAssetCard c) => ValidateFields(c, OpenSession());

        /// <summary>
        /// Checks run in a fixed order and return the first failure message. Null means the card
        /// passed. SaveCardCore calls this after it has set defaults for non-depreciable cards.
        /// </summary>
        internal string ValidateFields(FixedAssetCard c, DbGateway d)
        {
            if (c == null)
                return "البطاقة فارغة.";
            if (string.IsNullOrWhiteSpace(c.AssetCode))
                return "رقم الأصل مطلوب.";
            if (string.IsNullOrWhiteSpace(c.AssetName))
                return "اسم الأصل مطلوب.";
            // Lengths are measured after trimming, matching the trimmed code and name that
            // SaveCardCore writes.
            if (c.AssetCode.Trim().Length > 30)
                return "رقم الأصل يجب ألا يتجاوز 30 حرفاً.";
            if (c.AssetName.Trim().Length > 200)
                return "اسم الأصل يجب ألا يتجاوز 200 حرف.";
            if (c.Cost <= 0)
                return "تكلفة الأصل يجب أن تكون موجبة.";
            if (c.ResidualValue < 0)
                return "القيمة التخريدية لا يمكن أن تكون سالبة.";
            if (c.AssetAccountID <= 0)
                return "حساب الأصل مطلوب.";
            // الأصل غير القابل للاهتلاك لا يحتاج حقول الاهتلاك.
            if (!c.IsDepreciable)
            {
                if (c.ResidualValue >= c.Cost)
                    return "القيمة التخريدية لا تتجاوز التكلفة.";
                if (c.OpeningAccumDep > 0)
                    return "الأصل غير القابل للاهتلاك لا يمكن أن يكون له رصيد اهتلاك مُتراكم افتتاحي.";
                string nrpTypeErr = ValidateCardAccounts(c, d);
                if (nrpTypeErr != null)
                    return nrpTypeErr;
                return null;
            }
            // Equal values are rejected too, so a depreciable card always has a positive gap
            // between cost and residual.
            if (c.ResidualValue >= c.Cost)
                return "القيمة التخريدية لا تتجاوز التكلفة.";
            if (c.UsefulLifeMonths <= 0)
                return "العمر الإنتاجي يجب أن يكون شهراً واحداً على الأقل.";
            if (c.OpeningAccumDep < 0)
                return "الرصيد الافتتاحي للاهتلاك لا يمكن أن يكون سالباً.";
            // The opening balance is compared against the card's DepreciableBase property, not
            // against Cost.
            if (c.OpeningAccumDep > c.DepreciableBase)
                return "الرصيد الافتتاحي للاهتلاك لا يتجاوز القاعدة الاهتلاكية.";
            if (c.AccumDepAccountID <= 0)
                return "حساب مجمّع الاهتلاك مطلوب.";
            if (c.DepExpenseAccountID <= 0)
                return "حساب مصروف الاهتلاك مطلوب.";
            // The expense and accumulation accounts must differ, and the next check also keeps the
            // asset account apart from both of them.
            if (c.AccumDepAccountID == c.DepExpenseAccountID)
                return "حساب مصروف الاهتلاك والحساب المقابل يجب أن يكونا مختلفين.";
            if (c.AssetAccountID == c.AccumDepAccountID || c.AssetAccountID == c.DepExpenseAccountID)
                return "يجب أن يكون حساب الأصل مختلفاً عن حسابي مجمّع الاهتلاك ومصروف الاهتلاك.";
            // Account existence, posting level and chart prefixes are checked only after the
            // simple id checks have passed.
            string typeErr = ValidateCardAccounts(c, d);
            if (typeErr != null)
                return typeErr;
            // Only the day counts. A depreciation start on the acquisition day is accepted.
            if (c.DepreciationStart.HasValue)
            {
                if (c.DepreciationStart.Value.Date < c.AcquisitionDate.Date)
                    return "تاريخ بداية الاهتلاك لا يقع قبل تاريخ الاقتناء.";
            }
            // With the extended columns, an opening balance needs OpeningAccumAsOf. The message
            // suggests the date DeriveOpeningAccumAsOf returns when it can derive one.
            if (c.OpeningAccumDep > 0 && HasExtendedColumns)
            {
                if (!c.OpeningAccumAsOf.HasValue)
                {
                    DateTime? derived = DepreciationScheduleCalculator.DeriveOpeningAccumAsOf(c);
                    return "الرصيد الافتتاحي للاهتلاك " + c.OpeningAccumDep.ToString(Localization2.UiStrings.baM()) + " يحتاج تاريخ الرصيد الافتتاحي للأصل: "
                        + Environment.NewLine + "فترة الأصل الجارية مستمرة من تاريخ الرصيد الافتتاحي الموجود" + (derived.HasValue ? " : " + derived.Value.ToString(Localization2.UiStrings.hy()) + Localization2.UiStrings.EU() : string.Empty) + "."
                        + Environment.NewLine + Localization2.UiStrings.bZH();
                }
                // An as-of date before acquisition is rejected, comparing by day.
                if (c.OpeningAccumAsOf.Value.Date < c.AcquisitionDate.Date)
                    return "تاريخ الرصيد الافتتاحي للأصل " + c.OpeningAccumAsOf.Value.ToString(Localization2.UiStrings.hy()) + " قبل تاريخ اقتنائه " + c.AcquisitionDate.ToString(Localization2.UiStrings.hy()) + ".";
            }
            else if (c.OpeningAccumDep > 0)
            {
                if (!c.DepreciationStart.HasValue)
                {
                    if (c.AssetID <= 0 || !HasPostedRuns(c.AssetID, d))
                    {
                        // The suggested start comes from the card's ResumeMonthWithoutRuns
                        // property and appears only in the message.
                        DateTime resume = c.ResumeMonthWithoutRuns;
                        return "الرصيد الافتتاحي للاهتلاك " + c.OpeningAccumDep.ToString(Localization2.UiStrings.baM()) + " يحتاج غطاء تاريخي قبل الحفظ: "
                            + Environment.NewLine + "عيّن تاريخ الرصيد الافتتاحي للأصل — أو لتعبئة الأصل الجارية: بداية الاهتلاك الشهر الذي يلي ختام هذا الرصيد = " + resume.ToString(Localization2.UiStrings.hy()) + ".";
                    }
                }
            }
            // A method passes when the engine supports it or when it is units-of-production.
            if (!DepreciationScheduleCalculator.IsEngineSupported(c.DepreciationMethod) && !DepreciationScheduleCalculator.IsUnitsOfProduction(c.DepreciationMethod))
                return "طريقة الاهتلاك " + c.DepreciationMethod + " غير مدعومة بعد.";
            // For declining balance, the ceiling applies only when AnnualRate is set above 0. The
            // rate from DecliningRatePercent must then stay below 100, so 100 or more is rejected.
            if (DepreciationScheduleCalculator.IsDecliningBalance(c.DepreciationMethod))
            {
                bool ceilingDefined = c.AnnualRate.HasValue && c.AnnualRate.Value > 0;
                decimal rateForCeiling = DepreciationScheduleCalculator.DecliningRatePercent(c, null);
                if (ceilingDefined && rateForCeiling >= 100m)
                    return "إجمالي النسبة السنوية " + rateForCeiling.ToString("0.#####", CultureInfo.InvariantCulture) + " 100% مع التناقص المنتظم: الطريقة تصبر من الصعق.";
            }
            return null;
        }

        /// <summary>حفظ مع التحقق من الصحة. تُعيَّن AssetID إن كانت البطاقة جديدة. يُعيد رسالة خطأ عند الفشل.</summary>
        public string SaveCard(FixedAssetCard c, int userId)
            => SaveCardCore(c, userId, OpenSession());

        /// <summary>الحفظ داخل معاملة خارجية.</summary>
        public string SaveCard(FixedAssetCard c, int userId, MySqlConnection connection, MySqlTransaction transaction)
        {
            // A null connection throws here instead of returning a message. The transaction is
            // passed through as given.
            if (connection == null)
                throw new ArgumentNullException(nameof(connection));
            return SaveCardCore(c, userId, new DbGateway(connection, transaction));
        }

        private string SaveCardCore(FixedAssetCard c, int userId, DbGateway d)
        {
            // Steps in order: defaults for non-depreciable cards, field validation, duplicate
            // code, existence and status, posted-run locks, write, audit. Each refusal returns a
            // message, and the write happens only after all checks pass.
            EnsureSchema();
            // الأصل غير القابل للاهتلاك: حسابا المجمّع والمصروف الفارغان يأخذان حساب الأصل.
            if (!c.IsDepreciable)
            {
                // Empty accumulation and expense ids take the asset account id, so the stored row
                // has non-zero account ids. This mutates the caller's card object.
                if (c.AccumDepAccountID <= 0) c.AccumDepAccountID = c.AssetAccountID;
                if (c.DepExpenseAccountID <= 0) c.DepExpenseAccountID = c.AssetAccountID;
                // A negative life becomes 0. AnnualRate is cleared so that no rate is kept for an
                // asset that is not depreciated.
                c.UsefulLifeMonths = Math.Max(0, c.UsefulLifeMonths);
                c.AnnualRate = null;
            }
            // Validation runs after those defaults, so it sees the values that will be written.
            string err = ValidateFields(c, d);
            if (err != null)
                return err;
            // Looks for the trimmed code on any other card. A new card carries AssetID ≤ 0, which
            // matches no stored id, so every existing card is compared.
            object dup = d.ExecuteScalar(
                "SELECT AssetID FROM magd_fixed_asset_card WHERE AssetCode = @code AND AssetID <> @id LIMIT 1",
                new[]
                {
                    new MySqlParameter("@code", MySqlDbType.VarChar) { Value = c.AssetCode.Trim() },
                    new MySqlParameter("@id", MySqlDbType.Int32) { Value = c.AssetID }
                });
            if (dup != null && dup != DBNull.Value)
                return "رقم الأصل " + c.AssetCode + " مستخدم في بطاقة أخرى.";
            // An id of 0 or below means insert. Any positive id must still exist in the table.
            bool create = c.AssetID <= 0;
            // The existing row is read through the same gateway, so the comparison sees the
            // caller's transaction.
            FixedAssetCard existing = create ? null : LoadCard(c.AssetID, d);
            if (!create && existing == null)
                return "البطاقة اختفت من قاعدة البيانات منذ فتحها.";
            if (create)
            {
                // New cards must start active and undisposed, and their Status is forced to bxf()
                // whatever the caller set.
                if (c.DisposalDate.HasValue)
                    return "بطاقة الأصل الجديدة لا تُنشأ مستبعدة؛ استعمل سجل تسجيل الأصل لتسجيل الاستبعاد.";
                if (!c.IsActive)
                    return "تسجيل بطاقة أصل جديدة مُعطَّلة غير مسموح؛ سجّل الأصل من سجل تسجيل الأصل.";
                c.Status = Localization2.UiStrings.bxf();
            }
            else
            {
                // Disposal and activation changes are screened first. The next lines then copy
                // Status, IsActive and DisposalDate back from the stored row, so a normal edit
                // never changes them.
                string rejection = ValidateStatusChange(existing, c, d);
                if (rejection != null)
                    return rejection;
                // الحالة والتفعيل وتاريخ الاستبعاد لا تتغيّر من هذا المسار.
                c.Status = existing.Status;
                c.IsActive = existing.IsActive;
                c.DisposalDate = existing.DisposalDate;
            }
            // بعد ترحيل إهلاك على الأصل تُرفض التغييرات التي تُفسد الحسابات اللاحقة.
            if (existing != null && HasPostedRuns(c.AssetID, d))
            {
                // The declining rate counts as changed only when the two rates differ by more than
                // 0.00005 percentage points. This test applies only when the edited method is
                // declining balance.
                if (existing.Cost != c.Cost || existing.ResidualValue != c.ResidualValue || existing.UsefulLifeMonths != c.UsefulLifeMonths
                    || existing.OpeningAccumDep != c.OpeningAccumDep || existing.EffectiveStart != c.EffectiveStart
                    || !SameDate(existing.OpeningAccumAsOf, c.OpeningAccumAsOf)
                    || !string.Equals(DepreciationScheduleCalculator.NormalizeMethod(existing.DepreciationMethod), DepreciationScheduleCalculator.NormalizeMethod(c.DepreciationMethod), StringComparison.Ordinal)
                    || (DepreciationScheduleCalculator.IsDecliningBalance(c.DepreciationMethod)
                        && Math.Abs(DepreciationScheduleCalculator.DecliningRatePercent(existing, null) - DepreciationScheduleCalculator.DecliningRatePercent(c, null)) > 0.00005m)
                    || existing.IsDepreciable != c.IsDepreciable)
                    return Localization2.UiStrings.bZo() + Environment.NewLine + Localization2.UiStrings.bZP() + Environment.NewLine + Localization2.UiStrings.bZp();
                if (existing.AssetAccountID != c.AssetAccountID || existing.AccumDepAccountID != c.AccumDepAccountID || existing.DepExpenseAccountID != c.DepExpenseAccountID)
                    return Localization2.UiStrings.bZQ() + Environment.NewLine + Localization2.UiStrings.bZq();
                if (existing.CostCenterID.GetValueOrDefault() != c.CostCenterID.GetValueOrDefault())
                    return Localization2.UiStrings.bZR() + Environment.NewLine + Localization2.UiStrings.bZr();
                if (existing.AssetClassID.GetValueOrDefault() != c.AssetClassID.GetValueOrDefault())
                    return Localization2.UiStrings.bZS() + Environment.NewLine + Localization2.UiStrings.bZs();
            }
            // The base parameters are shared by insert and update. Code and name are trimmed, null
            // ids and dates become DBNull, and Notes is trimmed to 500 characters, with an empty
            // value stored as NULL.
            var p = new List<MySqlParameter>
            {
                new MySqlParameter("@id", MySqlDbType.Int32) { Value = c.AssetID },
                new MySqlParameter("@code", MySqlDbType.VarChar) { Value = c.AssetCode.Trim() },
                new MySqlParameter("@p_AssetName", MySqlDbType.VarChar) { Value = c.AssetName.Trim() },
                new MySqlParameter("@p_AssetAccountID", MySqlDbType.Int32) { Value = c.AssetAccountID },
                new MySqlParameter("@p_AccumDepAccountID", MySqlDbType.Int32) { Value = c.AccumDepAccountID },
                new MySqlParameter("@p_DepExpenseAccountID", MySqlDbType.Int32) { Value = c.DepExpenseAccountID },
                new MySqlParameter("@p_CostCenterID", MySqlDbType.Int32) { Value = (object)c.CostCenterID ?? DBNull.Value },
                new MySqlParameter("@p_AcquisitionDate", MySqlDbType.Date) { Value = c.AcquisitionDate.Date },
                new MySqlParameter("@p_Cost", MySqlDbType.Decimal) { Value = c.Cost },
                new MySqlParameter("@p_ResidualValue", MySqlDbType.Decimal) { Value = c.ResidualValue },
                new MySqlParameter("@p_UsefulLifeMonths", MySqlDbType.Int32) { Value = c.UsefulLifeMonths },
                new MySqlParameter("@p_Method", MySqlDbType.VarChar) { Value = DepreciationScheduleCalculator.NormalizeMethod(c.DepreciationMethod) },
                new MySqlParameter("@p_OpeningAccumDep", MySqlDbType.Decimal) { Value = c.OpeningAccumDep },
                new MySqlParameter("@p_DepreciationStart", MySqlDbType.Date) { Value = (object)c.DepreciationStart ?? DBNull.Value },
                new MySqlParameter("@p_IsActive", MySqlDbType.Int32) { Value = c.IsActive ? 1 : 0 },
                new MySqlParameter("@p_DisposalDate", MySqlDbType.Date) { Value = (object)c.DisposalDate ?? DBNull.Value },
                new MySqlParameter("@p_Notes", MySqlDbType.VarChar) { Value = (object)TrimNotes(c.Notes) ?? DBNull.Value }
            };
            // The extended parameters are added only when the columns exist, the same condition
            // that adds extSet, extColumns and extValues to the SQL.
            bool ext = HasExtendedColumns;
            if (ext)
            {
                // تاريخ الرصيد الافتتاحي يرافق الرصيد فقط.
                p.AddRange(new[]
                {
                    new MySqlParameter("@p_AssetClassID", MySqlDbType.Int32) { Value = (object)c.AssetClassID ?? DBNull.Value },
                    new MySqlParameter("@p_IsDepreciable", MySqlDbType.Int32) { Value = c.IsDepreciable ? 1 : 0 },
                    new MySqlParameter("@p_OpeningAccumAsOf", MySqlDbType.Date) { Value = c.OpeningAccumDep > 0 && c.OpeningAccumAsOf.HasValue ? (object)c.OpeningAccumAsOf.Value.Date : DBNull.Value },
                    new MySqlParameter("@p_Status", MySqlDbType.VarChar) { Value = AssetCardStatus.Normalize(c.Status) },
                    new MySqlParameter("@p_SerialNo", MySqlDbType.VarChar) { Value = (object)TrimToLength(c.SerialNo, 120) ?? DBNull.Value },
                    new MySqlParameter("@p_Location", MySqlDbType.VarChar) { Value = (object)TrimToLength(c.Location, 250) ?? DBNull.Value },
                    new MySqlParameter("@p_Custodian", MySqlDbType.VarChar) { Value = (object)TrimToLength(c.Custodian, 150) ?? DBNull.Value },
                    new MySqlParameter("@p_AnnualRate", MySqlDbType.Decimal) { Value = c.IsDepreciable && c.UsefulLifeMonths > 0 ? (object)(DepreciationScheduleCalculator.IsDecliningBalance(c.DepreciationMethod) ? DepreciationScheduleCalculator.DecliningRatePercent(c, null) : c.AnnualRatePercent) : DBNull.Value },
                    new MySqlParameter("@p_TaxAnnualRate", MySqlDbType.Decimal) { Value = (object)c.TaxAnnualRate ?? DBNull.Value },
                    new MySqlParameter("@p_SupplierAccountID", MySqlDbType.Int32) { Value = (object)c.SupplierAccountID ?? DBNull.Value }
                });
            }

            string extSet = ext ? Localization2.UiStrings.bZZ() : string.Empty;
            if (!create)
            {
                // The update gets one more parameter, named by bZz(), that holds the disposal date
                // read before the write.
                MySqlParameter[] updateParams = p.Concat(new[]
                {
                    new MySqlParameter(Localization2.UiStrings.bZz(), MySqlDbType.Date) { Value = (object)existing.DisposalDate ?? DBNull.Value }
                }).ToArray();
                int affected = d.ExecuteNonQuery(Localization2.UiStrings.bzA() + extSet + Localization2.UiStrings.bza(), updateParams);
                // When the row count is not 1, the card is reloaded. The save is refused only if
                // the card is gone or its disposal date no longer matches the one read earlier.
                // Otherwise the update counts as done.
                if (affected != 1)
                {
                    FixedAssetCard after = LoadCard(c.AssetID, d);
                    if (after == null || !SameDate(after.DisposalDate, existing.DisposalDate))
                        return "تعذّر حفظ بطاقة الأصل كما هي (تغيّرت من شخص آخر أو لم يُوجد السجل).";
                }
            }
            else
            {
                string extColumns = ext ? Localization2.UiStrings.bzb() : string.Empty;
                string extValues = ext ? Localization2.UiStrings.bzC() : string.Empty;
                long newId = d.ExecuteInsertGetId(
                    Localization2.UiStrings.bzc() + extColumns + Localization2.UiStrings.bzD() + extValues + ")",
                    p.ToArray());
                // The new id is written back to the caller's card and cast to int.
                c.AssetID = (int)newId;
            }
            // The audit entry goes through the same gateway as the write. Life and method are
            // included only for depreciable cards, and the opening balance only when it is
            // positive, with the effective as-of date or EmptyMarker.
            d.CreateAuditTrail().Log(
                Localization2.UiStrings.bll(), Localization2.UiStrings.bKX(),
                Convert.ToString(c.AssetID),
                string.Format(Localization2.UiStrings.bzd(), c.AssetCode, c.AssetName, c.Cost, c.ResidualValue) + (c.IsDepreciable ? string.Format(Localization2.UiStrings.bze(), c.UsefulLifeMonths, DepreciationScheduleCalculator.MethodCaption(c.DepreciationMethod)) : Localization2.UiStrings.bzE()) + (c.OpeningAccumDep > 0 ? string.Format(Localization2.UiStrings.bzF(), c.OpeningAccumDep, c.EffectiveOpeningAccumAsOf.HasValue ? c.EffectiveOpeningAccumAsOf.Value.ToString(Localization2.UiStrings.hy()) : Localization2.UiStrings.EmptyMarker()) : string.Empty),
                userId, null, null);
            return null;
        }

        /// <summary>يرفض تغيير الاستبعاد أو التفعيل من تعديل البطاقة مباشرة.</summary>
        private string ValidateStatusChange(FixedAssetCard current, FixedAssetCard edited, DbGateway d)
        {
            // A change means the two dates differ by day, or one of them is null and the other is
            // not.
            bool disposalChange = !SameDate(current.DisposalDate, edited.DisposalDate);
            if (disposalChange)
            {
                // Setting a date on an undisposed card is refused, and so is moving an existing
                // date. Clearing a date is refused when FindDisposal finds a disposal entry.
                if (!current.DisposalDate.HasValue)
                    return "لا يمكن إلغاء الاستبعاد بتعديل بطاقة الأصل مباشرة." + Environment.NewLine + "استخدم تاريخ إلغاء استبعاد.";
                if (edited.DisposalDate.HasValue)
                    return "البطاقة مستبعدة بالفعل؛ تعديل تاريخ الاستبعاد غير مسموح بعد 2026-01-01.";
                var recostedProto = FindDisposal(current, d);
                if (recostedProto.HasValue)
                    return "العين «" + recostedProto.Value.Item2 + "» سبق استبعادها مع سجله البحطي (استقبال " + current.DisposalDate.Value.ToString(Localization2.UiStrings.hy()) + "). أي استبعاد لاحق يتم بعد قيود التكلفة ولصفاء سجل التسجيل، وهذا يمنع ازدواج البطاقة المضخمة القرار.";
            }
            // For a disposed card whose date is unchanged, reactivation is refused. Edits to core
            // fields are refused when a disposal entry exists.
            if (current.DisposalDate.HasValue && !disposalChange)
            {
                if (edited.IsActive && !current.IsActive)
                    return "بعد استبعاد الأصل " + current.DisposalDate.Value.ToString(Localization2.UiStrings.hy()) + " يجب تفعيل البطاقة: "
                        + Environment.NewLine + (FindDisposal(current, d).HasValue ? "الأصل سبق استبعاده بالنشر فيُضاف بدلاً من إهلاكه" : "الحفظ لا يُلتف على وجود سجل استبعاد مستقل (يطبّق المحافظ)");
                var buyBackProto = FindDisposal(current, d);
                if (buyBackProto.HasValue && HasCoreFieldChanges(current, edited))
                    return "العين «" + buyBackProto.Value.Item2 + Localization2.UiStrings.bzK();
            }
            else
            {
                // On this path deactivating an active card is refused, and so is activating an
                // inactive card whose IsIdle is true.
                if (current.IsActive && !edited.IsActive) return "إغلاق الأصل في " + Environment.NewLine + "راجع إنشاء أو نشر معاملة استبعاد بدلاً من إقالته.";
                if (current.IsIdle && edited.IsActive && !current.IsActive) return "إغلاق الأصل في مصر يُبقى البطاقة فعالة — لا تغلق مباشرة.";
            }
            return null;
        }

        /// <summary>
        /// Compares trimmed code, the three accounts, cost center (null treated as 0), acquisition
        /// date by day, cost, residual, life, opening balance, and depreciation start by day. Name,
        /// notes and the extended fields are not compared.
        /// </summary>
        private static bool HasCoreFieldChanges(FixedAssetCard left, FixedAssetCard right)
        {
            if (!string.Equals((left.AssetCode ?? string.Empty).Trim(), (right.AssetCode ?? string.Empty).Trim(), StringComparison.Ordinal)
                || left.AssetAccountID != right.AssetAccountID || left.AccumDepAccountID != right.AccumDepAccountID || left.DepExpenseAccountID != right.DepExpenseAccountID
                || left.CostCenterID.GetValueOrDefault() != right.CostCenterID.GetValueOrDefault()
                || left.AcquisitionDate.Date != right.AcquisitionDate.Date || left.Cost != right.Cost || left.ResidualValue != right.ResidualValue || left.UsefulLifeMonths != right.UsefulLifeMonths
                || left.OpeningAccumDep != right.OpeningAccumDep || !SameDate(left.DepreciationStart, right.DepreciationStart))
                return true;
            return false;
        }

        /// <summary>
        /// Two nulls are equal and one null is not. Otherwise times are ignored, so two values on
        /// the same day match.
        /// </summary>
        private static bool SameDate(DateTime? a, DateTime? b)
        {
            if (!a.HasValue && !b.HasValue) return true;
            if (a.HasValue != b.HasValue) return false;
            return a.Value.Date == b.Value.Date;
        }

        internal static string TrimNotes(string v) => TrimToLength(v, 500);

        /// <summary>
        /// Null, empty or whitespace input gives null, so the parameter becomes DBNull. Otherwise
        /// the text is trimmed and cut to max characters, so "  abcdef " with max 3 gives "abc".
        /// </summary>
        internal static string TrimToLength(string v, int max)
        {
            if (v == null)
                return null;
            string t = v.Trim();
            if (t.Length == 0)
                return null;
            return t.Length <= max ? t : t.Substring(0, max);
        }

        /// <summary>قيد استبعاد الأصل: بالرابط على البطاقة، ثم بوسم القيد، ثم برقم القيد المذكور في الملاحظات.</summary>
        public (int entryId, string entryNumber, DateTime date)? FindDisposalEntry(FixedAssetCard card)
            => FindDisposal(card, OpenSession());

        /// <summary>
        /// Returns null for a null or unsaved card. Sources are tried in order, the first hit wins:
        /// the DisposalRegHeadID link, then an entry carrying the asset's marker, then an entry
        /// number parsed from Notes.
        /// </summary>
        internal (int entryId, string entryNumber, DateTime date)? FindDisposal(FixedAssetCard card, DbGateway d)
        {
            if (card == null || card.AssetID <= 0)
                return null;
            if (card.DisposalRegHeadID.GetValueOrDefault() > 0)
            {
                var exact = LoadEntryHead(card.DisposalRegHeadID.Value, d);
                // A link to a missing entry head does not stop the search, which falls through to
                // the marker lookup.
                if (exact.HasValue) return exact;
            }
            var marked = FindDisposalByMarker(card.AssetID, d);
            if (marked.HasValue) return marked;
            int legacyId = ParseLegacyEntryId(card.Notes);
            return legacyId > 0 ? LoadEntryHead(legacyId, d) : null;
        }

        private static (int entryId, string entryNumber, DateTime date)? FindDisposalByMarker(int assetId, DbGateway d)
        {
            if (assetId <= 0) return null;
            // The query text comes from bzM(). The marker from
            // AssetEntryOwnership.DisposalMarkerFor is wrapped in % wildcards for a contains
            // match, and only the first row returned is used.
            DataTable marked = d.Query(
                Localization2.UiStrings.bzM(),
                new[] { new MySqlParameter("@m", MySqlDbType.VarChar) { Value = "%" + AssetEntryOwnership.DisposalMarkerFor(assetId) + "%" } });
            if (marked.Rows.Count == 0)
                return null;
            DataRow h = marked.Rows[0];
            // A NULL entry date becomes DateTime.MinValue rather than making the result null.
            return (Convert.ToInt32(h["EntryID"]), Convert.ToString(h["Entry_ID"]) ?? string.Empty,
                h["Entry_Date"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(h["Entry_Date"]));
        }

        private static (int entryId, string entryNumber, DateTime date)? LoadEntryHead(int entryId, DbGateway d)
        {
            // Ids of 0 or below return null without a query.
            if (entryId <= 0)
                return null;
            DataTable head = d.Query(
                "SELECT EntryID, Entry_Date, Entry_ID FROM magd_acc_head WHERE EntryID = @id",
                new[] { new MySqlParameter("@id", MySqlDbType.Int32) { Value = entryId } });
            if (head.Rows.Count == 0)
                return null;
            DataRow h = head.Rows[0];
            return (Convert.ToInt32(h["EntryID"]), Convert.ToString(h["Entry_ID"]) ?? string.Empty,
                h["Entry_Date"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(h["Entry_Date"]));
        }

        /// <summary>
        /// Finds the last occurrence of the bzN() marker and reads the digits right after it.
        /// Marker text followed by "123 x" gives 123. With no marker, no digits, or a number too
        /// large for int, the result is 0.
        /// </summary>
        private static int ParseLegacyEntryId(string notes)
        {
            if (string.IsNullOrEmpty(notes)) return 0;
            string marker = Localization2.UiStrings.bzN();
            int at = notes.LastIndexOf(marker, StringComparison.Ordinal);
            if (at < 0) return 0;
            int digitsStart = at + marker.Length;
            int digitsEnd = digitsStart;
            while (digitsEnd < notes.Length && char.IsDigit(notes[digitsEnd])) digitsEnd++;
            // When no digits follow, the substring is empty and TryParse fails, which gives 0.
            if (!int.TryParse(notes.Substring(digitsStart, digitsEnd - digitsStart), NumberStyles.Integer, CultureInfo.InvariantCulture, out int id)) return 0;
            return id;
        }

        public string DeleteCard(int assetId, int userId)
            => DeleteCardCore(assetId, userId, OpenSession());

        /// <summary>الحذف داخل معاملة خارجية.</summary>
        public string DeleteCard(int assetId, int userId, MySqlConnection connection, MySqlTransaction transaction)
        {
            // As in SaveCard, a null connection throws instead of returning a message.
            if (connection == null)
                throw new ArgumentNullException(nameof(connection));
            return DeleteCardCore(assetId, userId, new DbGateway(connection, transaction));
        }

        /// <summary>
        /// Refuses in order: a missing card, a disposed card, active posted runs, then blocking
        /// events when the events schema exists. Only after all of these does it delete the row and
        /// write the audit entry through the same gateway.
        /// </summary>
        private string DeleteCardCore(int assetId, int userId, DbGateway d)
        {
            EnsureSchema();
            FixedAssetCard card = LoadCard(assetId, d);
            if (card == null)
                return "البطاقة غير موجودة.";
            if (card.DisposalDate.HasValue)
            {
                // A disposed card is never deleted. The message names the disposal entry when
                // FindDisposal finds one and only the date otherwise.
                var proof = FindDisposal(card, d);
                if (!proof.HasValue)
                    return "الأصل مُستبعد بالفعل بتاريخ " + card.DisposalDate.Value.ToString(Localization2.UiStrings.hy()) + ".";
                return Localization2.UiStrings.bzP() + proof.Value.Item2 + Localization2.UiStrings.bzp();
            }
            if (HasPostedRuns(assetId, d))
                return "لا يمكن حذف الأصل بعد ترحيل قيد إهلاك له (historical discipline).";
            if (HasEventsSchema)
            {
                // The bzq() query returns rows per event. Their BDI() values are summed, and any
                // positive total blocks deletion.
                DataTable stopped = d.Query(
                    Localization2.UiStrings.bzq(),
                    new[] { new MySqlParameter("@id", MySqlDbType.Int32) { Value = assetId } });
                int fullUncovered = stopped.Rows.Cast<DataRow>().Sum(row => Convert.ToInt32(row[Localization2.UiStrings.BDI()]));
                if (fullUncovered > 0)
                {
                    // Reasons are built from the event types found. When no type matches the three
                    // groups, the single fallback reason is used.
                    var modes = stopped.Rows.Cast<DataRow>().Select(row => Convert.ToString(row["EventType"])).ToList();
                    var reasons = new List<string>();
                    if (modes.Any(m => m == Localization2.UiStrings.BvH() || m == Localization2.UiStrings.CbT())) reasons.Add("صيانة");
                    if (modes.Any(m => m == Localization2.UiStrings.CbU() || m == Localization2.UiStrings.Cbr() || m == Localization2.UiStrings.bxg())) reasons.Add("استعداد");
                    if (modes.Any(m => m == Localization2.UiStrings.aAZ() || m == Localization2.UiStrings.bxG() || m == Localization2.UiStrings.Cbt() || m == Localization2.UiStrings.byM())) reasons.Add("جاهز");
                    if (reasons.Count == 0) reasons.Add("إيقاف دفاعي");
                    return Localization2.UiStrings.bzT() + fullUncovered.ToString() + Localization2.UiStrings.bzt() + string.Join("، ", reasons) + ".";
                }
            }
            d.ExecuteNonQuery("DELETE FROM magd_fixed_asset_card WHERE AssetID = @id;",
                new[] { new MySqlParameter("@id", MySqlDbType.Int32) { Value = assetId } });
            d.CreateAuditTrail().Log(
                Localization2.UiStrings.blH(), Localization2.UiStrings.bKX(),
                Convert.ToString(assetId),
                Localization2.UiStrings.bzV() + card.AssetCode + " — " + card.AssetName,
                userId, null, null);
            return null;
        }

        /// <summary>
        /// Ids of 0 or below and duplicates are dropped, and the rest are loaded with one IN query.
        /// An id with no row is simply absent from the map.
        /// </summary>
        private static Dictionary<int, AccountInfo> LoadAccounts(DbGateway d, IEnumerable<int> accountIds)
        {
            var map = new Dictionary<int, AccountInfo>();
            var ids = accountIds.Where(id => id > 0).Distinct().ToList();
            if (ids.Count == 0)
                return map;
            DataTable dt = d.Query(
                "SELECT Acc_ID, Acc_Code, Acc_Name, Acc_Is_Main FROM magd_acc WHERE Acc_ID IN (" + string.Join(", ", ids) + ")", null);
            foreach (DataRow row in dt.Rows)
            {
                map[Convert.ToInt32(row["Acc_ID"])] = new AccountInfo
                {
                    Id = Convert.ToInt32(row["Acc_ID"]),
                    Code = (Convert.ToString(row["Acc_Code"]) ?? string.Empty).Trim(),
                    Name = Convert.ToString(row["Acc_Name"]) ?? string.Empty,
                    IsMain = Convert.ToInt32(row["Acc_Is_Main"]) == 1
                };
            }
            return map;
        }

        /// <summary>
        /// Any exception from ChartStandardResolver is treated as the older chart, so the older
        /// prefix rules apply.
        /// </summary>
        internal static bool IsUas2026Chart()
        {
            try
            {
                return ChartStandardResolver.Current == ChartStandard.Uas2026;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Ordinal prefix test. It is true when the code starts with at least one of the given
        /// prefixes.
        /// </summary>
        private static bool StartsWithAny(string code, params string[] prefixes)
            => prefixes.Any(prefix => code.StartsWith(prefix, StringComparison.Ordinal));

        /// <summary>
        /// A null code is treated as empty and is trimmed before the prefixes are tested.
        /// </summary>
        internal static bool IsAssetAccountCode(string v)
            => StartsWithAny((v ?? string.Empty).Trim(), Localization2.UiStrings.bzW(), Localization2.UiStrings.bzw(), Localization2.UiStrings.bzX(), Localization2.UiStrings.bzx());

        /// <summary>
        /// Non-depreciable cards pass 0 for the accumulation and expense ids, so
        /// ValidateAccountCodes checks only the asset account.
        /// </summary>
        private string ValidateCardAccounts(FixedAssetCard c, DbGateway d)
            => ValidateAccountCodes(d, c.AssetAccountID,
                 c.IsDepreciable ? c.AccumDepAccountID : 0,
                 c.IsDepreciable ? c.DepExpenseAccountID : 0, c.IsDepreciable);

        /// <summary>
        /// Wraps a DatabaseAccess in a gateway so that callers without a DbGateway can run the same
        /// checks.
        /// </summary>
        internal static string ValidateAccountCodes(DatabaseAccess db, int assetAccountId, int depAccumAccountId, int depExpenseAccountId, bool isDepreciable)
            => ValidateAccountCodes(new DbGateway(db), assetAccountId, depAccumAccountId, depExpenseAccountId, isDepreciable);

        /// <summary>يتحقق من أن حسابات الأصل والمجمّع والمصروف موجودة وفرعية وتتبع شجرة الحسابات المستعملة.</summary>
        internal static string ValidateAccountCodes(DbGateway d, int assetAccountId, int depAccumAccountId, int depExpenseAccountId, bool isDepreciable)
        {
            // Every account passed here must exist and must not be a main account. A zero
            // accumulation or expense id is skipped, but the asset account is always checked.
            var map = LoadAccounts(d, new[] { assetAccountId, depAccumAccountId, depExpenseAccountId });
            var checks = new List<(int Id, string Label)>
            {
                (assetAccountId, Localization2.UiStrings.bzY())
            };
            if (depAccumAccountId > 0) checks.Add((depAccumAccountId, Localization2.UiStrings.bzy()));
            if (depExpenseAccountId > 0) checks.Add((depExpenseAccountId, Localization2.UiStrings.bzZ()));
            foreach (var pair in checks)
            {
                AccountInfo account;
                if (!map.TryGetValue(pair.Id, out account))
                    return pair.Label + Localization2.UiStrings.bzz();
                if (account.IsMain)
                    return pair.Label + " " + account.Code + Localization2.UiStrings.CAA();
            }
            // The loop has already returned for any checked id missing from the map, so these
            // lookups find their entries. Unchecked accounts give empty codes.
            string acc = map[assetAccountId].Code;
            string dep = depAccumAccountId > 0 ? map[depAccumAccountId].Code : string.Empty;
            string exp = depExpenseAccountId > 0 ? map[depExpenseAccountId].Code : string.Empty;
            // Under the older chart only the leading prefixes are checked: the asset code against
            // CAa() or CAB(), a non-empty accumulation code against CAc(), and a non-empty expense
            // code against CAE().
            if (!IsUas2026Chart())
            {
                // الشجرة القديمة: فحص البادئات الرئيسية فقط.
                if (!acc.StartsWith(Localization2.UiStrings.CAa(), StringComparison.Ordinal) && !acc.StartsWith(Localization2.UiStrings.CAB(), StringComparison.Ordinal))
                    return Localization2.UiStrings.CAb() + acc + Localization2.UiStrings.CAC();
                if (dep.Length > 0 && !dep.StartsWith(Localization2.UiStrings.CAc(), StringComparison.Ordinal))
                    return Localization2.UiStrings.CAD() + dep + Localization2.UiStrings.CAd();
                if (exp.Length > 0 && !exp.StartsWith(Localization2.UiStrings.CAE(), StringComparison.Ordinal))
                    return Localization2.UiStrings.CAe() + exp + Localization2.UiStrings.CAF();
                return null;
            }
            // Under the Uas2026 chart, asset codes in the bzW(), bzw() or bzX() group, or under
            // bzx(), are refused for depreciable cards. Codes under CAh() are accepted only for
            // non-depreciable cards.
            bool accIsFixedGroup = StartsWithAny(acc, Localization2.UiStrings.bzW(), Localization2.UiStrings.bzw(), Localization2.UiStrings.bzX());
            bool accIsDiscount = acc.StartsWith(Localization2.UiStrings.bzx(), StringComparison.Ordinal);
            if (isDepreciable && accIsFixedGroup)
                return Localization2.UiStrings.CAb() + acc + Localization2.UiStrings.CAf() + System.Environment.NewLine + Localization2.UiStrings.CAG();
            if (isDepreciable && accIsDiscount)
                return Localization2.UiStrings.CAb() + acc + Localization2.UiStrings.CAg() + System.Environment.NewLine + Localization2.UiStrings.CAH();
            if (acc.StartsWith(Localization2.UiStrings.CAh(), StringComparison.Ordinal))
            {
                if (isDepreciable)
                    return Localization2.UiStrings.CAb() + acc + Localization2.UiStrings.CAI() + System.Environment.NewLine + Localization2.UiStrings.CAi();
                return null;
            }
            // A code under CAJ() is refused unless it is also under CAj(). Codes outside the
            // listed prefixes are refused whether or not the card depreciates.
            if (acc.StartsWith(Localization2.UiStrings.CAJ(), StringComparison.Ordinal) && !acc.StartsWith(Localization2.UiStrings.CAj(), StringComparison.Ordinal))
                return Localization2.UiStrings.CAb() + acc + Localization2.UiStrings.CAK();
            if (!StartsWithAny(acc, Localization2.UiStrings.CAk(), Localization2.UiStrings.RS(), Localization2.UiStrings.CAL(), Localization2.UiStrings.CAl(), Localization2.UiStrings.CAM(), Localization2.UiStrings.CAj(), Localization2.UiStrings.CAB()))
                return Localization2.UiStrings.CAb() + acc + Localization2.UiStrings.CAm();
            // Non-depreciable cards stop here, so the accumulation and expense rules below apply
            // only to depreciable ones.
            if (!isDepreciable)
                return null;
            string strictAcc, strictDep, strictExp;
            // The asset prefix chooses the expected triple of asset, accumulation and expense
            // prefixes. Prefixes are tested in this order, the first match wins, and any other
            // code takes the last branch.
            if (acc.StartsWith(Localization2.UiStrings.CAk(), StringComparison.Ordinal))
                (strictAcc, strictDep, strictExp) = (Localization2.UiStrings.CAN(), Localization2.UiStrings.CAn(), Localization2.UiStrings.CAO());
            else if (acc.StartsWith(Localization2.UiStrings.RS(), StringComparison.Ordinal))
                (strictAcc, strictDep, strictExp) = (Localization2.UiStrings.CAo(), Localization2.UiStrings.CAP(), Localization2.UiStrings.CAp());
            else if (acc.StartsWith(Localization2.UiStrings.CAL(), StringComparison.Ordinal))
                (strictAcc, strictDep, strictExp) = (Localization2.UiStrings.CAQ(), Localization2.UiStrings.CAq(), Localization2.UiStrings.CAR());
            else if (acc.StartsWith(Localization2.UiStrings.CAl(), StringComparison.Ordinal))
                (strictAcc, strictDep, strictExp) = (Localization2.UiStrings.CAr(), Localization2.UiStrings.CAc(), Localization2.UiStrings.CAE());
            else if (acc.StartsWith(Localization2.UiStrings.CAM(), StringComparison.Ordinal))
                (strictAcc, strictDep, strictExp) = (Localization2.UiStrings.CAS(), Localization2.UiStrings.CAs(), Localization2.UiStrings.CAE());
            else if (acc.StartsWith(Localization2.UiStrings.CAB(), StringComparison.Ordinal))
                (strictAcc, strictDep, strictExp) = (Localization2.UiStrings.CAT(), Localization2.UiStrings.CAt(), Localization2.UiStrings.CAU());
            else
                (strictAcc, strictDep, strictExp) = (Localization2.UiStrings.CAu(), Localization2.UiStrings.CAc(), Localization2.UiStrings.CAE());
            // The accumulation code must first pass the general CAc() rule and not sit under CAV()
            // or CAv(). Then it must match the strict prefix for this asset group, and the message
            // may append a suggested account.
            if (!dep.StartsWith(Localization2.UiStrings.CAc(), StringComparison.Ordinal) || StartsWithAny(dep, Localization2.UiStrings.CAV(), Localization2.UiStrings.CAv()))
                return Localization2.UiStrings.CAD() + dep + Localization2.UiStrings.CAW();
            if (!dep.StartsWith(strictDep, StringComparison.Ordinal))
                return Localization2.UiStrings.CAD() + dep + Localization2.UiStrings.CAw() + strictAcc + Localization2.UiStrings.CAX() + strictDep + SuggestionHint(d, acc, true) + ".";
            // The expense code goes through the same two steps: the general CAE() prefix first,
            // then the group's strict prefix with a suggestion hint.
            if (!exp.StartsWith(Localization2.UiStrings.CAE(), StringComparison.Ordinal))
                return Localization2.UiStrings.CAe() + exp + Localization2.UiStrings.CAx();
            if (!exp.StartsWith(strictExp, StringComparison.Ordinal))
                return Localization2.UiStrings.CAe() + exp + Localization2.UiStrings.CAw() + strictAcc + Localization2.UiStrings.CAX() + strictExp + SuggestionHint(d, acc, false) + ".";
            return null;
        }

        /// <summary>
        /// The hint is empty when the gateway has no OwnDb, when no expense or accumulation
        /// suggestion is found, or when any exception occurs. Validation messages therefore never
        /// fail because of the hint.
        /// </summary>
        private static string SuggestionHint(DbGateway d, string assetCode, bool forAccum)
        {
            try
            {
                if (d.OwnDb == null)
                    return string.Empty;
                var fa = new FixedAssetService(d.OwnDb);
                var (_, accumCode, _, _, expCode, _) = fa.SuggestCounterAccounts(assetCode);
                string suggested = forAccum ? accumCode : expCode;
                return string.IsNullOrWhiteSpace(suggested) ? string.Empty : Localization2.UiStrings.CAY() + suggested + Localization2.UiStrings.EU();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>يقترح حسابي المجمّع والمصروف الفرعيين المقابلين لرمز حساب الأصل.</summary>
        public (int accumId, string accumCode, string accumName, int expId, string expCode, string expName) SuggestCounterAccounts(string assetAccountCode)
        {
            // Starts with ids 0 and empty strings, which callers get back unchanged when the code
            // is shorter than 3 characters or matches no known prefix.
            var result = (0, string.Empty, string.Empty, 0, string.Empty, string.Empty);
            string code = (assetAccountCode ?? string.Empty).Trim();
            if (code.Length < 3)
                return result;
            var accumCandidates = new List<string>();
            var expCandidates = new List<string>();
            if (IsUas2026Chart())
            {
                if (code.StartsWith(Localization2.UiStrings.CAy(), StringComparison.Ordinal))
                {
                    // For codes under CAy(), the text after the first four characters is the
                    // suffix. Candidates go from the whole suffix down to none, so suffix "123"
                    // gives four candidates each: the CAZ() or CAz() base followed by "123", "12",
                    // "1" and "".
                    string suffix = code.Length > 4 ? code.Substring(4) : string.Empty;
                    for (int i = suffix.Length; i >= 0; i--)
                    {
                        accumCandidates.Add(Localization2.UiStrings.CAZ() + suffix.Substring(0, i));
                        expCandidates.Add(Localization2.UiStrings.CAz() + suffix.Substring(0, i));
                    }
                }
                else if (code.StartsWith(Localization2.UiStrings.CAk(), StringComparison.Ordinal) && code.Length >= 4)
                {
                    // The fourth character of the asset code selects the sub-account, added after
                    // CAn() and CAO().
                    string suffix = code.Substring(3, 1);
                    accumCandidates.Add(Localization2.UiStrings.CAn() + suffix);
                    expCandidates.Add(Localization2.UiStrings.CAO() + suffix);
                }
                else if (code.StartsWith(Localization2.UiStrings.RS(), StringComparison.Ordinal))
                {
                    accumCandidates.Add(Localization2.UiStrings.CAP());
                    expCandidates.Add(Localization2.UiStrings.CAp());
                }
                else if (code.StartsWith(Localization2.UiStrings.CAL(), StringComparison.Ordinal))
                {
                    accumCandidates.Add(Localization2.UiStrings.CAq());
                    expCandidates.Add(Localization2.UiStrings.CAR());
                }
                else if (code.StartsWith(Localization2.UiStrings.CAl(), StringComparison.Ordinal))
                {
                    accumCandidates.Add(Localization2.UiStrings.CAt());
                    expCandidates.Add(Localization2.UiStrings.CaA());
                }
                else if (code.StartsWith(Localization2.UiStrings.CAM(), StringComparison.Ordinal))
                {
                    accumCandidates.Add(Localization2.UiStrings.CAs());
                    expCandidates.Add(Localization2.UiStrings.Caa());
                }
                else if (code.StartsWith(Localization2.UiStrings.CAB(), StringComparison.Ordinal))
                {
                    accumCandidates.Add(Localization2.UiStrings.CAt());
                    expCandidates.Add(Localization2.UiStrings.CaA());
                }
                else
                    return result;
            }
            else
            {
                if (!code.StartsWith(Localization2.UiStrings.CAa(), StringComparison.Ordinal))
                    return result;
                // Under the older chart, the code must start with CAa(). CAc() plus the code from
                // its third character on is tried, shortened one character at a time while at
                // least 3 characters remain, so a 5-character candidate gives lengths 5, 4 and 3.
                for (string p = Localization2.UiStrings.CAc() + code.Substring(2); p.Length >= 3; p = p.Substring(0, p.Length - 1))
                    accumCandidates.Add(p);
                // Expense candidates are tried in order: CAE() plus the asset code's third
                // character, then CaB(), then CAE() alone.
                expCandidates.Add(Localization2.UiStrings.CAE() + code.Substring(2, 1));
                expCandidates.Add(Localization2.UiStrings.CaB());
                expCandidates.Add(Localization2.UiStrings.CAE());
            }
            // The first candidate that matches a posting account fills the accumulation part and
            // ends the loop. Later candidates are not queried.
            foreach (string candidate in accumCandidates)
            {
                var hit = FindPostingAccount(candidate);
                if (hit.accId > 0)
                {
                    result.Item1 = hit.accId;
                    result.Item2 = hit.code;
                    result.Item3 = hit.name;
                    break;
                }
            }
            // The expense part is filled in the same way, independently of whether an accumulation
            // account was found.
            foreach (string candidate in expCandidates)
            {
                var hit = FindPostingAccount(candidate);
                if (hit.accId > 0)
                {
                    result.Item4 = hit.accId;
                    result.Item5 = hit.code;
                    result.Item6 = hit.name;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Only non-main accounts with Acc_IsParent 0 or 2 match, and the stored code is compared
        /// after trailing spaces are removed. No match gives id 0 with empty strings.
        /// </summary>
        private (int accId, string code, string name) FindPostingAccount(string target)
        {
            var dt = new DataTable();
            _db.GetData(
                "SELECT Acc_ID, Acc_Code, Acc_Name FROM magd_acc WHERE Acc_IsParent IN (0, 2) AND Acc_Is_Main = 0 AND RTRIM(Acc_Code) = @code LIMIT 1",
                new[] { new MySqlParameter("@code", MySqlDbType.VarChar) { Value = target } }, dt);
            if (dt.Rows.Count == 0)
                return (0, string.Empty, string.Empty);
            return (Convert.ToInt32(dt.Rows[0]["Acc_ID"]), Convert.ToString(dt.Rows[0]["Acc_Code"]), Convert.ToString(dt.Rows[0]["Acc_Name"]));
        }

        /// <summary>رقم الأصل التالي المقترح تحت بادئة حساب الأصل.</summary>
        public string SuggestNextAssetCode(string assetAccountCode)
        {
            // A blank account code falls back to the prefix "FA". The code is trimmed, and the
            // pattern is built from it after replacing "%" and pF() and appending Cad().
            string prefix = string.IsNullOrWhiteSpace(assetAccountCode) ? "FA" : assetAccountCode.Trim();
            string having = prefix.Replace("%", Localization2.UiStrings.Cac()).Replace(Localization2.UiStrings.pF(), Localization2.UiStrings.CaD()) + Localization2.UiStrings.Cad();
            var dt = new DataTable();
            _db.GetData(
                "SELECT AssetCode FROM magd_fixed_asset_card WHERE AssetCode LIKE @pattern",
                new[] { new MySqlParameter("@pattern", MySqlDbType.VarChar) { Value = having } }, dt);
            int max = 0;
            foreach (DataRow row in dt.Rows)
            {
                string code = Convert.ToString(row["AssetCode"]) ?? string.Empty;
                // The part after the prefix and one more character is parsed as an integer. Codes
                // too short for that, or with a non-numeric tail, are skipped. Tails "007" and
                // "012" give a max of 12.
                if (code.Length > prefix.Length + 1
                    && int.TryParse(code.Substring(prefix.Length + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)
                    && n > max)
                {
                    max = n;
                }
            }
            // The next number is max + 1, formatted with Cae() and the invariant culture. With no
            // numbered codes found it is 1, and the prefix and EmptyMarker() come before it.
            return prefix + Localization2.UiStrings.EmptyMarker() + (max + 1).ToString(Localization2.UiStrings.Cae(), CultureInfo.InvariantCulture);
        }

        /// <summary>وصف قاعدة الرصيد الافتتاحي للاهتلاك وشهر استئناف الإهلاك.</summary>
        public static string DescribeOpeningRule(FixedAssetCard card)
        {
            // Returns an empty string for a null card or one with no positive opening balance.
            if (card == null || card.OpeningAccumDep <= 0)
                return string.Empty;
            var asOf = card.EffectiveOpeningAccumAsOf;
            DateTime resume = card.ResumeMonthWithoutRuns;
            // The closing phrase depends on where the rule comes from: Cah() when OpeningAccumAsOf
            // is set, CaH() when only DepreciationStart is set, and Cag() otherwise.
            return Localization2.UiStrings.CaF() + card.OpeningAccumDep.ToString(Localization2.UiStrings.baM()) + Localization2.UiStrings.Caf() + (asOf.HasValue ? asOf.Value.ToString(Localization2.UiStrings.hy()) : Localization2.UiStrings.EmptyMarker()) + Localization2.UiStrings.CaG() + resume.ToString(Localization2.UiStrings.bJv()) + (card.OpeningAccumAsOf.HasValue ? Localization2.UiStrings.Cah() : card.DepreciationStart.HasValue ? Localization2.UiStrings.CaH() : Localization2.UiStrings.Cag()) + ".";
        }

        /// <summary>
        /// Holds one chart row for ValidateAccountCodes. Code is trimmed on load, and IsMain is
        /// true only when Acc_Is_Main is 1.
        /// </summary>
        private sealed class AccountInfo
        {
            public int Id;
            public bool IsMain;
            public string Code = string.Empty;
            public string Name = string.Empty;
        }
    }
}
