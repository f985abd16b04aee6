/*
 * Reads, validates, saves and deletes asset class rows in asset_classes through DatabaseAccess,
 * and logs each save and delete to the audit trail. Each public entry point first consults
 * HasSchema. Without the schema, reads return nothing and writes return a message. Save and Delete
 * report failure as a localized message string and return null on success. Save fills a missing
 * code, validates the class, rejects duplicate codes, derives life from rate or rate from life,
 * and then updates or inserts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using RalveDor.AppClasses.SystemTools;
using MySql.Data.MySqlClient;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.Classes
{
    public sealed class AssetClassService
    {
        public const string AuditActionClassSaved = "ASSET_CLASS_SAVED";
        public const string AuditActionClassDeleted = "ASSET_CLASS_DELETED";

        private readonly DatabaseAccess _db;
        /// <summary>
        /// Null until HasSchema is first read; the answer is then kept for the lifetime of this
        /// instance.
        /// </summary>
        private bool? _hasSchema;

        /// <summary>
        /// Without an injected DatabaseAccess, the service creates its own.
        /// </summary>
        public AssetClassService(DatabaseAccess db = null) => _db = db ?? new DatabaseAccess();
        internal DatabaseAccess Db => _db;

        public bool HasSchema
        {
            get
            {
                if (!_hasSchema.HasValue)
                {
                    // A probe that throws counts as no schema, and that false result is cached
                    // too, so this instance keeps reporting no schema afterwards.
                    try { _hasSchema = MelroliaSchemaContract.HasAssetEventsSchema(_db); }
                    catch (Exception) { _hasSchema = false; }
                }
                return _hasSchema.Value;
            }
        }

        public DataTable GetClasses(bool activeOnly = false)
        {
            var dt = new DataTable();
            if (!HasSchema) return dt;
            // COALESCE makes rows whose asc_active is NULL pass the active filter.
            string where = activeOnly ? " WHERE COALESCE(asc_active,1)=1" : string.Empty;
            // Rows without a sort value sort as 999, and asc_id breaks ties.
            _db.GetData(
                "SELECT asc_id,asc_code,asc_name,asc_group,asc_depreciable,asc_method,asc_life_months,asc_rate," +
                "asc_tax_rate,asc_residual_pct,asc_asset_acc,asc_accum_acc,asc_exp_acc,asc_system,asc_active,asc_sort,asc_notes" +
                " FROM asset_classes" + where + " ORDER BY COALESCE(asc_sort,999),asc_id", null, dt);
            return dt;
        }

        public List<AssetClass> LoadClasses(bool activeOnly = false)
        {
            var list = new List<AssetClass>();
            foreach (DataRow r in GetClasses(activeOnly).Rows)
                list.Add(FromRow(r));
            return list;
        }

        public AssetClass GetById(int assetClassId)
        {
            // Returns null for a non-positive id, a missing schema or no match. Otherwise it loads
            // every class, inactive ones included, and scans the list.
            if (assetClassId <= 0 || !HasSchema) return null;
            foreach (var row in LoadClasses())
                if (row.AssetClassID == assetClassId) return row;
            return null;
        }

        /// <summary>
        /// NULL flags read as false, and NULL optional numbers stay null, except residual percent
        /// and sort order, which become 0. The method string is normalized on the way in.
        /// </summary>
        private static AssetClass FromRow(DataRow r) => new AssetClass
        {
            AssetClassID = Convert.ToInt32(r["asc_id"]),
            ClassCode = Convert.ToString(r["asc_code"]) ?? string.Empty,
            ClassName = Convert.ToString(r["asc_name"]) ?? string.Empty,
            GuideFamilyCode = Convert.ToString(r["asc_group"]) ?? string.Empty,
            IsDepreciable = r["asc_depreciable"] != DBNull.Value && Convert.ToInt32(r["asc_depreciable"]) == 1,
            DepreciationMethod = DepreciationScheduleCalculator.NormalizeMethod(Convert.ToString(r["asc_method"])),
            DefaultUsefulLifeMonths = r["asc_life_months"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["asc_life_months"]),
            DefaultAnnualRate = r["asc_rate"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(r["asc_rate"]),
            DefaultTaxAnnualRate = r["asc_tax_rate"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(r["asc_tax_rate"]),
            DefaultResidualPercent = r["asc_residual_pct"] == DBNull.Value ? 0m : Convert.ToDecimal(r["asc_residual_pct"]),
            DefaultAssetAccountID = r["asc_asset_acc"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["asc_asset_acc"]),
            DefaultAccumDepAccountID = r["asc_accum_acc"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["asc_accum_acc"]),
            DefaultDepExpenseAccountID = r["asc_exp_acc"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["asc_exp_acc"]),
            DefaultAssetAccountCode = r.Table.Columns.Contains("asc_asset_acc_code") ? Convert.ToString(r["asc_asset_acc_code"]) ?? string.Empty : string.Empty,
            DefaultAccumDepAccountCode = r.Table.Columns.Contains("asc_accum_acc_code") ? Convert.ToString(r["asc_accum_acc_code"]) ?? string.Empty : string.Empty,
            DefaultDepExpenseAccountCode = r.Table.Columns.Contains("asc_exp_acc_code") ? Convert.ToString(r["asc_exp_acc_code"]) ?? string.Empty : string.Empty,
            IsSystem = r["asc_system"] != DBNull.Value && Convert.ToInt32(r["asc_system"]) == 1,
            IsActive = r["asc_active"] != DBNull.Value && Convert.ToInt32(r["asc_active"]) == 1,
            SortOrder = r["asc_sort"] == DBNull.Value ? 0 : Convert.ToInt32(r["asc_sort"]),
            Notes = Convert.ToString(r["asc_notes"]) ?? string.Empty
        };

        /// <summary>التحقق من بيانات الفئة (الرمز، الاسم، نسبة الانقاض، العمر أو المعدّل،
        /// الطريقة المدعومة، والحسابات) — لا يحسب مبلغ الاستهلاك.</summary>
        public string Validate(AssetClass c)
        {
            // Checks run in a fixed order and the first failing message is returned. Save treats
            // any non-null result as a rejection.
            if (c == null) return UiStrings.lblNoRecord();
            if (string.IsNullOrWhiteSpace(c.ClassCode)) return UiStrings.lblEnterCode();
            if (string.IsNullOrWhiteSpace(c.ClassName)) return UiStrings.lblEnterName();
            // For example, 99.99 passes but 100 or -1 is rejected.
            if (c.DefaultResidualPercent < 0m || c.DefaultResidualPercent >= 100m)
                return UiStrings.lblBadResidual();
            if (c.IsDepreciable)
            {
                // A depreciable class needs a positive life or a positive rate. Both null, or both
                // zero, fails.
                if (!(c.DefaultUsefulLifeMonths.GetValueOrDefault() > 0)
                    && !(c.DefaultAnnualRate.GetValueOrDefault() > 0m))
                    return UiStrings.lblNeedLifeOrRate();
                // Units of production gets its own two-line message; any other unsupported method
                // gets a message that names it.
                if (!DepreciationScheduleCalculator.IsEngineSupported(c.DepreciationMethod))
                    return DepreciationScheduleCalculator.IsUnitsOfProduction(c.DepreciationMethod)
                        ? UiStrings.lblMethodUopDeferred() + Environment.NewLine + UiStrings.lblUopAdmin()
                        : UiStrings.lblMethodNotSupported() + c.DepreciationMethod + UiStrings.lblMethodPick();
                if (!c.DefaultAccumDepAccountID.HasValue || c.DefaultAccumDepAccountID.Value <= 0)
                    return UiStrings.lblAccumFuncIncName();
                if (!c.DefaultDepExpenseAccountID.HasValue || c.DefaultDepExpenseAccountID.Value <= 0)
                    return UiStrings.lblDepExpIncName();
            }
            // Non-depreciable classes skip the method and expense checks above but still need an
            // asset account.
            if (!c.DefaultAssetAccountID.HasValue || c.DefaultAssetAccountID.Value <= 0)
                return UiStrings.lblAssetFuncIncName();
            // Missing accumulated or expense accounts are passed as 0 along with the depreciable
            // flag.
            return FixedAssetService.ValidateAccountCodes(
                _db, c.DefaultAssetAccountID.Value,
                c.DefaultAccumDepAccountID.GetValueOrDefault(),
                c.DefaultDepExpenseAccountID.GetValueOrDefault(),
                c.IsDepreciable);
        }

        /// <summary>حفظ فئة (إضافة/تعديل) — يُعاد null عند النجاح أو رسالة التحقق.</summary>
        public string Save(AssetClass c, int userId)
        {
            if (!HasSchema) return UiStrings.clsFollowLaw();
            // A blank code on an existing class is replaced by its stored code, or by empty if the
            // row is gone. A new class gets the next generated numeric code. A null class falls
            // through to Validate's no-record message.
            if (c != null && string.IsNullOrWhiteSpace(c.ClassCode))
                c.ClassCode = c.AssetClassID > 0
                    ? GetById(c.AssetClassID)?.ClassCode ?? string.Empty
                    : NextGeneratedClassCode();
            string err = Validate(c);
            if (err != null) return err;

            // The match is case-insensitive and excludes the class's own row. A new class has id
            // 0, so every row is compared.
            object dup = _db.ExecuteScalar(
                "SELECT COUNT(*) FROM asset_classes WHERE UPPER(asc_code)=UPPER(@code) AND asc_id<>@id",
                new[] { new MySqlParameter("@code", MySqlDbType.VarChar) { Value = c.ClassCode.Trim() },
                    new MySqlParameter("@id", MySqlDbType.Int32) { Value = c.AssetClassID } });
            if (dup != null && dup != DBNull.Value && Convert.ToInt64(dup, CultureInfo.InvariantCulture) != 0)
                return UiStrings.lblClassDuplicate() + c.ClassCode.Trim() + UiStrings.lblDupSuffix();

            // Only one of life and rate needs to be given; the other is derived. For example, life
            // 60 with rate 0 stores AnnualRatePercent(60) as the rate. The derived values go to
            // the database and the audit text, while c keeps the values as entered.
            int life = c.DefaultUsefulLifeMonths.GetValueOrDefault();
            decimal rate = c.DefaultAnnualRate.GetValueOrDefault();
            if (c.IsDepreciable)
            {
                if (life <= 0 && rate > 0m)
                    life = DepreciationScheduleCalculator.UsefulLifeMonthsFromRate(rate);
                if (rate <= 0m && life > 0)
                    rate = DepreciationScheduleCalculator.AnnualRatePercent(life);
            }
            else
            {
                // Non-depreciable classes store NULL life and rate, and NULL accumulated and
                // expense accounts.
                life = 0;
                rate = 0m;
            }
            // One list serves both statements; INSERT ignores @id. Zero life or rate becomes NULL,
            // a blank group becomes NULL, and notes are trimmed and cut to 500 characters.
            var pars = new List<MySqlParameter>
            {
                new MySqlParameter("@id", MySqlDbType.Int32) { Value = c.AssetClassID },
                new MySqlParameter("@code", MySqlDbType.VarChar) { Value = c.ClassCode.Trim() },
                new MySqlParameter("@name", MySqlDbType.VarChar) { Value = c.ClassName.Trim() },
                new MySqlParameter("@group", MySqlDbType.VarChar) { Value = (object)Nz(c.GuideFamilyCode) ?? DBNull.Value },
                new MySqlParameter("@dep", MySqlDbType.Int32) { Value = c.IsDepreciable ? 1 : 0 },
                new MySqlParameter("@method", MySqlDbType.VarChar) { Value = DepreciationScheduleCalculator.NormalizeMethod(c.DepreciationMethod) },
                new MySqlParameter("@life", MySqlDbType.Int32) { Value = life > 0 ? life : (object)DBNull.Value },
                new MySqlParameter("@rate", MySqlDbType.Decimal) { Value = rate > 0m ? rate : (object)DBNull.Value },
                new MySqlParameter("@trate", MySqlDbType.Decimal) { Value = (object)c.DefaultTaxAnnualRate ?? DBNull.Value },
                new MySqlParameter("@resid", MySqlDbType.Decimal) { Value = c.DefaultResidualPercent },
                new MySqlParameter("@asset", MySqlDbType.Int32) { Value = (object)c.DefaultAssetAccountID ?? DBNull.Value },
                new MySqlParameter("@accum", MySqlDbType.Int32) { Value = c.IsDepreciable ? (object)c.DefaultAccumDepAccountID ?? DBNull.Value : DBNull.Value },
                new MySqlParameter("@exp", MySqlDbType.Int32) { Value = c.IsDepreciable ? (object)c.DefaultDepExpenseAccountID ?? DBNull.Value : DBNull.Value },
                new MySqlParameter("@active", MySqlDbType.Int32) { Value = c.IsActive ? 1 : 0 },
                new MySqlParameter("@sort", MySqlDbType.Int32) { Value = c.SortOrder },
                new MySqlParameter("@notes", MySqlDbType.VarChar) { Value = (object)Trunc(c.Notes, 500) ?? DBNull.Value }
            };

            if (c.AssetClassID > 0)
            {
                _db.ExecuteNonQuery(
                    "UPDATE asset_classes SET asc_code=@code,asc_name=@name,asc_group=@group,asc_depreciable=@dep," +
                    "asc_method=@method,asc_life_months=@life,asc_rate=@rate,asc_tax_rate=@trate,asc_residual_pct=@resid," +
                    "asc_asset_acc=@asset,asc_accum_acc=@accum,asc_exp_acc=@exp,asc_active=@active,asc_sort=@sort,asc_notes=@notes" +
                    " WHERE asc_id=@id", pars.ToArray());
            }
            else
            {
                // Classes created here are never system classes. The new id is written back into c
                // so the caller holds the saved key.
                long newId = _db.ExecuteInsertGetId(
                    "INSERT INTO asset_classes(asc_code,asc_name,asc_group,asc_depreciable,asc_method,asc_life_months,asc_rate,asc_tax_rate," +
                    "asc_residual_pct,asc_asset_acc,asc_accum_acc,asc_exp_acc,asc_system,asc_active,asc_sort,asc_notes)" +
                    " VALUES(@code,@name,@group,@dep,@method,@life,@rate,@trate,@resid,@asset,@accum,@exp,0,@active,@sort,@notes)", pars.ToArray());
                c.AssetClassID = (int)newId;
            }
            // The audit text shows the derived life and rate, with the rate formatted to at most
            // two decimals in invariant culture.
            new AuditTrailService(_db).Log(AuditActionClassSaved, AppAuditActions.SettingsChange, Convert.ToString(c.AssetClassID),
                UiStrings.lblSaveClassAudit() + c.Caption + (c.IsDepreciable ? UiStrings.lblSaveClassMethodPart() + DepreciationScheduleCalculator.MethodCaption(c.DepreciationMethod) + UiStrings.lblSaveClassLifePart() + life + UiStrings.lblSaveClassRatePart() + rate.ToString("0.##", CultureInfo.InvariantCulture) + UiStrings.lblEndParen() : UiStrings.lblSaveClassNonDepSuffix()),
                userId, null, null);
            return null;
        }

        /// <summary>توليد رمز رقمي تالٍ غير مستخدم للفئة، بحدّ أقصى 200 محاولة.</summary>
        private string NextGeneratedClassCode()
        {
            // Takes the highest code read as a signed number and adds 1, starting from 1 when the
            // table is empty.
            object maxObj = _db.ExecuteScalar("SELECT MAX(CAST(asc_code AS SIGNED)) FROM asset_classes", null);
            long next = maxObj == null || maxObj == DBNull.Value ? 1 : Convert.ToInt64(maxObj, CultureInfo.InvariantCulture) + 1;
            string code = next.ToString(CultureInfo.InvariantCulture);
            const int maxProbe = 200;
            // Probes up to 200 consecutive numbers with an exact match on asc_code; if the max is
            // 41, it tries 42, then 43, and so on. If all 200 are taken, the last candidate is
            // returned and Save's duplicate check then reports it.
            for (int i = 0; i < maxProbe; i++)
            {
                code = (next + i).ToString(CultureInfo.InvariantCulture);
                object collide = _db.ExecuteScalar("SELECT COUNT(*) FROM asset_classes WHERE asc_code=@code",
                    new[] { new MySqlParameter("@code", MySqlDbType.VarChar) { Value = code } });
                if (collide == null || collide == DBNull.Value || Convert.ToInt64(collide, CultureInfo.InvariantCulture) == 0) break;
            }
            return code;
        }

        /// <summary>
        /// Turns blank text into null so the column gets NULL instead of an empty string.
        /// </summary>
        private static string Nz(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        /// <summary>
        /// Trims before measuring: 600 characters after trimming keeps the first 500, while null
        /// stays null.
        /// </summary>
        private static string Trunc(string s, int max)
        {
            if (s == null) return null;
            string t = s.Trim();
            return t.Length <= max ? t : t.Substring(0, max);
        }

        /// <summary>حذف فئة غير نظامية وغير مستخدمة — يُعاد null عند النجاح أو رسالة السبب.</summary>
        public string Delete(int assetClassId, int userId)
        {
            // Checks run in this order: schema, existence, system flag, then use by fixed_assets.
            // Only then are the row deleted and the audit entry written.
            if (!HasSchema) return UiStrings.clsTransBlockedSchema();
            AssetClass c = GetById(assetClassId);
            if (c == null) return UiStrings.lblClassNotExistDeleted();
            if (c.IsSystem)
                return UiStrings.lblBuiltinClassPrefix() + c.Caption + UiStrings.lblBuiltinClassSuffix();
            object inUse = _db.ExecuteScalar("SELECT COUNT(*) FROM fixed_assets WHERE asset_class_id=@id", new[] { new MySqlParameter("@id", MySqlDbType.Int32) { Value = assetClassId } });
            // The in-use count is placed into the refusal message.
            int used = inUse == null || inUse == DBNull.Value ? 0 : Convert.ToInt32(inUse);
            if (used > 0)
                return UiStrings.lblBuiltinClassPrefix() + c.Caption + UiStrings.lblClassInUseBefore2() + used.ToString() + UiStrings.lblClassInUseAfter();
            _db.RunSql("DELETE FROM asset_classes WHERE asc_id=@id", new[] { new MySqlParameter("@id", MySqlDbType.Int32) { Value = assetClassId } });
            new AuditTrailService(_db).Log(AuditActionClassDeleted, AppAuditActions.SettingsChange, Convert.ToString(assetClassId),
                UiStrings.clsAssetClassAudit() + c.Caption, userId, null, null);
            return null;
        }
    }
}
