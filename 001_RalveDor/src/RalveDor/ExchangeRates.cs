/*
 * Holds one manual exchange rate record and reads, inserts, updates and deletes it in MySQL
 * through the inherited xClsDb, with SQL text and parameter names taken from
 * Localization2.UiStrings. Every public data method validates the schema before touching the
 * table. Writes check that the affected dates lie in an open posting period, and changes that
 * would alter a rate already used by vouchers, invoices or cash records are refused. Update and
 * Delete capture the stored rate before writing so the audit entry shows old and new values, and
 * rate lookups for documents go to DocumentExchangeRateService.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;
using RalveDor.Classes.Classes_General;
using RalveDor.Models;

namespace RalveDor
{
    /// <summary>
    /// كلاس إدارة أسعار الصرف اليدوية
    /// Manual Exchange Rates Management
    /// </summary>
    public class ExchangeRates : ClsStatic
    {
        private MultiCurrencyDbCompat _compat;

        [Key]
        public long RateID { get; set; }
        public int FromCurrencyID { get; set; }
        public int ToCurrencyID { get; set; }
        /// <summary>
        /// Defaults make a fresh object a manual, active rate of 1 dated today; a null CreatedBy is
        /// written as DBNull.
        /// </summary>
        public DateTime RateDate { get; set; } = DateTime.Today;
        public string RateType { get; set; } = Localization2.UiStrings.bPY();
        public decimal ExchangeRate { get; set; } = 1m;
        public bool IsManual { get; set; } = true;
        public string Source { get; set; }
        public string Notes { get; set; }
        public int? CreatedBy { get; set; }
        public bool IsActive { get; set; } = true;

        /// <summary>
        /// Both tables are replaced rather than cleared on each read, so references taken before a
        /// reload keep the old rows.
        /// </summary>
        public DataTable Dt_Get = new DataTable();
        public DataTable Dt_Get_WithID = new DataTable();

        /// <summary>
        /// Created on first read and reused for the life of this object.
        /// </summary>
        private MultiCurrencyDbCompat Compat =>
            _compat ?? (_compat = new MultiCurrencyDbCompat(xClsDb));

        /// <summary>
        /// التأكد من تهيئة أعمدة العملات قبل أي استعلام تشغيلي يخص أسعار الصرف.
        /// </summary>
        public void EnsureSchema()
        {
            MelroliaSchemaContract.ValidateApplicationSchema(xClsDb, false);
        }

        #region عرض وإدارة البيانات

        /// <summary>
        /// جلب جميع أسعار الصرف
        /// </summary>
        public void Data_Get()
        {
            EnsureSchema();
            string sql = Localization2.UiStrings.kwj();
            Dt_Get = new DataTable();
            xClsDb.GetData(sql, null, Dt_Get);
            // RecordsCount, inherited from ClsStatic, is refreshed from the new table on every
            // load.
            RecordsCount = Dt_Get.Rows.Count;
        }

        /// <summary>
        /// جلب سعر صرف محدد
        /// </summary>
        public void Data_Get_WithID()
        {
            // Looks up by RateID alone, so set RateID first; RecordsCount is not touched here.
            EnsureSchema();
            string sql = Localization2.UiStrings.kwK();
            Dt_Get_WithID = new DataTable();
            MySqlParameter[] parameters = new[]
            {
                new MySqlParameter(Localization2.UiStrings.kwk(), MySqlDbType.Int64) { Value = RateID }
            };
            xClsDb.GetData(sql, parameters, Dt_Get_WithID);
        }

        #endregion

        #region العمليات الأساسية

        /// <summary>
        /// إضافة سعر صرف جديد
        /// </summary>
        public void Insert()
        {
            EnsureSchema();
            // An exception from the period check stops the insert before anything is written.
            AssertPostingPeriodOpen(RateDate);

            string sql = Localization2.UiStrings.kwL();
            List<MySqlParameter> parameters = Get_Parameter(false);
            long newId = xClsDb.ExecuteInsertGetId(sql, parameters.ToArray());
            // A non-positive id from the insert leaves RateID unchanged.
            if (newId > 0)
                RateID = newId;
            WriteAuditLog(Localization2.UiStrings.cge(), Localization2.UiStrings.cgE());
        }

        /// <summary>
        /// تعديل سعر صرف
        /// </summary>
        public void Update()
        {
            EnsureSchema();
            // The stored row is read first so the checks compare against values before this edit,
            // not the edited properties.
            DataTable oldData = new DataTable();
            xClsDb.GetData(Localization2.UiStrings.kwl(),
                new[]
                {
                    new MySqlParameter(Localization2.UiStrings.kwk(), MySqlDbType.Int64) { Value = RateID }
                }, oldData);

            // With no stored row the old-value checks are skipped and the update statement still
            // runs.
            if (oldData.Rows.Count > 0)
            {
                DateTime oldRateDate = Convert.ToDateTime(oldData.Rows[0][Localization2.UiStrings.biA()]).Date;
                // The original date must be open too, so a rate cannot be moved out of a closed
                // period by changing its date.
                AssertPostingPeriodOpen(oldRateDate);

                string oldType = RalveDor.Classes.DocumentExchangeRateService.NormalizeRateType(
                    Convert.ToString(oldData.Rows[0][Localization2.UiStrings.bia()]));
                decimal oldValue = Convert.ToDecimal(oldData.Rows[0][Localization2.UiStrings.nD()]);
                bool oldActive = Convert.ToInt32(oldData.Rows[0][Localization2.UiStrings.tR()]) != 0;

                // Example: 3.75 to 3.7500000 is no change, 3.75 to 3.76 is; the type compares
                // after normalizing, ignoring case. Reactivating an inactive rate never triggers
                // the usage check, but deactivating an active one does.
                bool invalidatesPostedUsage =
                    Convert.ToInt32(oldData.Rows[0][Localization2.UiStrings.HVp()]) != FromCurrencyID ||
                    Convert.ToInt32(oldData.Rows[0][Localization2.UiStrings.HVQ()]) != ToCurrencyID ||
                    oldRateDate != RateDate.Date ||
                    !string.Equals(oldType, RalveDor.Classes.DocumentExchangeRateService.NormalizeRateType(RateType), StringComparison.OrdinalIgnoreCase) ||
                    Math.Abs(oldValue - ExchangeRate) > 0.0000001m ||
                    (oldActive && !IsActive);

                if (invalidatesPostedUsage)
                    AssertRateNotUsed(Localization2.UiStrings.kwM());
            }

            AssertPostingPeriodOpen(RateDate);

            string sql = Localization2.UiStrings.kwm();
            // Read before RunSql so the audit records the stored rate, not the one being written.
            string oldValueString = GetRecordData();
            xClsDb.RunSql(sql, Get_Parameter(true).ToArray());
            WriteAuditLog(Localization2.UiStrings.cgf(), Localization2.UiStrings.cgF(), oldValueString);
        }

        /// <summary>
        /// التحقق من التكرار عند الإدخال: عملة مصدر + عملة هدف + تاريخ + نوع سعر.
        /// </summary>
        public bool IsDuplicateForInsert()
        {
            EnsureSchema();
            string sql = Localization2.UiStrings.kwN();
            List<MySqlParameter> parameters = Get_Parameter(false);
            // Get_Parameter builds all ten insert parameters; only the currency pair, date and
            // type are kept, matched by parameter name, as the duplicate key.
            parameters.RemoveAll(p => p.ParameterName != Localization2.UiStrings.bpg() &&
                                      p.ParameterName != Localization2.UiStrings.bpH() &&
                                      p.ParameterName != Localization2.UiStrings.bph() &&
                                      p.ParameterName != Localization2.UiStrings.bpI());
            // A null scalar counts as 0, meaning no duplicate.
            return Convert.ToInt32(xClsDb.ExecuteScalar(sql, parameters.ToArray()) ?? 0) > 0;
        }

        /// <summary>
        /// التحقق من التكرار عند التعديل
        /// </summary>
        public bool IsDuplicateForUpdate()
        {
            EnsureSchema();
            string sql = Localization2.UiStrings.kwn();
            // Same four key values as the insert check plus RateID, bound directly instead of
            // filtered from Get_Parameter.
            MySqlParameter[] parameters = new[]
            {
                new MySqlParameter(Localization2.UiStrings.bpg(), MySqlDbType.Int32) { Value = FromCurrencyID },
                new MySqlParameter(Localization2.UiStrings.bpH(), MySqlDbType.Int32) { Value = ToCurrencyID },
                new MySqlParameter(Localization2.UiStrings.bph(), MySqlDbType.Date) { Value = RateDate.Date },
                new MySqlParameter(Localization2.UiStrings.bpI(), MySqlDbType.VarChar) { Value = RalveDor.Classes.DocumentExchangeRateService.NormalizeRateType(RateType) },
                new MySqlParameter(Localization2.UiStrings.kwk(), MySqlDbType.Int64) { Value = RateID }
            };
            return Convert.ToInt32(xClsDb.ExecuteScalar(sql, parameters) ?? 0) > 0;
        }

        /// <summary>
        /// حذف سعر صرف
        /// </summary>
        public bool Delete()
        {
            // The deletion guard runs before the schema check and any read, so a refused delete
            // touches nothing.
            MelroliaDeletionGuard.Ensure(Localization2.UiStrings.aee(), Localization2.UiStrings.awo());
            EnsureSchema();
            DataTable oldData = new DataTable();
            xClsDb.GetData(Localization2.UiStrings.kwO(),
                new[]
                {
                    new MySqlParameter(Localization2.UiStrings.kwk(), MySqlDbType.Int64) { Value = RateID }
                }, oldData);

            // A missing row or null date skips the period check, but the usage check below still
            // runs.
            if (oldData.Rows.Count > 0 && oldData.Rows[0][Localization2.UiStrings.biA()] != DBNull.Value)
                AssertPostingPeriodOpen(Convert.ToDateTime(oldData.Rows[0][Localization2.UiStrings.biA()]).Date);

            // Unlike Update, Delete refuses any used rate regardless of what changed.
            AssertRateNotUsed(Localization2.UiStrings.kwo());

            string oldValue = GetRecordData();
            xClsDb.RunSql(Localization2.UiStrings.kwP(),
                new[]
                {
                    new MySqlParameter(Localization2.UiStrings.kwk(), MySqlDbType.Int64) { Value = RateID }
                });
            WriteAuditLog(Localization2.UiStrings.bNj(), Localization2.UiStrings.cgG(), oldValue);
            // Always true on completion; each refusal surfaces as an exception instead.
            return true;
        }

        /// <summary>
        /// Two gates, each ending in a user-facing exception: the posting lock for the date, then
        /// the fiscal year containing it. A date outside any fiscal year, id 0 or less, passes the
        /// second gate.
        /// </summary>
        private void AssertPostingPeriodOpen(DateTime date)
        {
            DateTime postingDate = date.Date;
            MelroliaPostingLockService.EnsureDateNotLocked(
                postingDate,
                null);

            FiscalYear fiscalYear = new FiscalYear();
            int fiscalYearId = fiscalYear.GetFiscalYearIdByDate(postingDate);
            if (fiscalYearId > 0 && fiscalYear.IsClosedById(fiscalYearId))
            {
                throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(
                    new InvalidOperationException(string.Format(
                        Localization2.UiStrings.kwp(),
                        postingDate)));
            }
        }

        /// <summary>
        /// A record with RateID 0 or less is never checked. Otherwise all three usage counts are
        /// queried, and the error lists each count along with the operation name.
        /// </summary>
        private void AssertRateNotUsed(string operation)
        {
            if (RateID <= 0)
            {
                return;
            }

            MySqlParameter[] parameters =
            {
                new MySqlParameter(Localization2.UiStrings.kwk(), MySqlDbType.Int64)
                {
                    Value = RateID
                }
            };

            // A null scalar counts as zero usages, here and in the two queries below.
            long voucherUsages = Convert.ToInt64(xClsDb.ExecuteScalar(
                Localization2.UiStrings.kwQ(),
                parameters) ?? 0L);

            long invoiceUsages = Convert.ToInt64(xClsDb.ExecuteScalar(
                Localization2.UiStrings.kwq(),
                parameters) ?? 0L);

            long cashUsages = Convert.ToInt64(xClsDb.ExecuteScalar(
                Localization2.UiStrings.kwR(),
                parameters) ?? 0L);

            if (voucherUsages > 0 || invoiceUsages > 0 || cashUsages > 0)
            {
                throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(
                    new InvalidOperationException(string.Format(
                        Localization2.UiStrings.kwr(),
                        operation,
                        voucherUsages,
                        invoiceUsages,
                        cashUsages)));
            }
        }

        /// <summary>
        /// جلب قيمة سعر الصرف المخزنة للسجل الحالي كنص
        /// </summary>
        private string GetRecordData()
        {
            // Returns null when the row or value is missing or any error occurs, so capturing the
            // old value never stops the write that follows.
            try
            {
                object dateStr = xClsDb.ExecuteScalar(Localization2.UiStrings.kwS(),
                    new[]
                    {
                        new MySqlParameter(Localization2.UiStrings.kwk(), MySqlDbType.Int64) { Value = RateID }
                    });
                if (dateStr != null && dateStr != DBNull.Value)
                {
                    decimal rate = Convert.ToDecimal(dateStr);
                   return rate.ToString(Localization2.UiStrings.bPt());
                }
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// تسجيل في سجل التدقيق
        /// </summary>
        private void WriteAuditLog(string action, string recordType, string oldValue = null)
        {
            // Parts are joined in fixed order: currency ids, formatted date, raw RateType, then
            // the value section. With no old value that section is the new rate; otherwise it is
            // the old value, a separator, and either the new rate or, when action equals the cgG()
            // text, the kwt() text.
            try
            {
                string newValue = ExchangeRate.ToString(Localization2.UiStrings.bPt());
                ClsMain.Instance.LogAction(action,
                    Localization2.UiStrings.kws() + FromCurrencyID.ToString() + 
                    Localization2.UiStrings.aYe() + ToCurrencyID.ToString() + 
                    Localization2.UiStrings.BBJ() + RateDate.ToString(Localization2.UiStrings.hy()) + 
                    Localization2.UiStrings.kwT() + RateType + 
                    Localization2.UiStrings.KC() + (oldValue == null ? newValue : oldValue + Localization2.UiStrings.LO() + (action == Localization2.UiStrings.cgG() ? Localization2.UiStrings.kwt() : newValue)),
                    SystemRecord.RecordLevel.Informational,
                    recordType, Localization2.UiStrings.bpB(), RateID.ToString());
            }
            catch (Exception)
            {
                // التسجيل اختياري لا يبعثر عملية الحفظ.
            }
        }

        /// <summary>
        /// الحصول على سعر الصرف بين عملتين في تاريخ معين
        /// </summary>
        /// <param name="fromCurrencyId">معرف العملة المصدر</param>
        /// <param name="toCurrencyId">معرف العملة الهدف</param>
        /// <param name="rateDate">تاريخ الصرف</param>
        public RalveDor.Classes.DocumentExchangeRateResult GetRateInfo(
            int fromCurrencyId,
            int toCurrencyId,
            DateTime rateDate,
            string rateType = null,
            bool allowCurrencyTableFallback = false)
        {
            // A new service is built per call over the same database object; the type is
            // normalized the same way stored rates are, and the fallback flag passes through
            // unchanged.
            EnsureSchema();
            RalveDor.Classes.DocumentExchangeRateService service =
                new RalveDor.Classes.DocumentExchangeRateService(xClsDb);
            return service.Resolve(
                fromCurrencyId,
                toCurrencyId,
                rateDate,
                RalveDor.Classes.DocumentExchangeRateService.NormalizeRateType(rateType),
                allowCurrencyTableFallback);
        }

        /// <summary>
        /// حل سعر الصرف بدون Fallback لسعر الأساس.
        /// </summary>
        public decimal GetRateValue(int fromCurrencyId, int toCurrencyId, DateTime rateDate, string rateType = null)
        {
            // Fallback is always off here. Null, unresolved and non-positive results all return 0,
            // so callers must read 0 as no usable rate.
            RalveDor.Classes.DocumentExchangeRateResult result =
                GetRateInfo(fromCurrencyId, toCurrencyId, rateDate, rateType, false);
            if (result == null || !result.IsResolved || result.ExchangeRate <= 0m)
            {
                return 0m;
            }

            return result.ExchangeRate;
        }

        /// <summary>
        /// جمع معاملات MySQL
        /// </summary>
        private List<MySqlParameter> Get_Parameter(bool isUpdate)
        {
            // RateType is normalized so stored values match the comparison Update makes; null
            // Source and Notes become empty strings.
            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter(Localization2.UiStrings.bpg(), MySqlDbType.Int32) { Value = FromCurrencyID },
                new MySqlParameter(Localization2.UiStrings.bpH(), MySqlDbType.Int32) { Value = ToCurrencyID },
                new MySqlParameter(Localization2.UiStrings.bph(), MySqlDbType.Date) { Value = RateDate.Date },
                new MySqlParameter(Localization2.UiStrings.bpI(), MySqlDbType.VarChar) { Value = RalveDor.Classes.DocumentExchangeRateService.NormalizeRateType(RateType) },
                new MySqlParameter(Localization2.UiStrings.bEq(), MySqlDbType.Decimal) { Value = ExchangeRate },
                new MySqlParameter(Localization2.UiStrings.kwU(), MySqlDbType.VarChar) { Value = Source ?? string.Empty },
                new MySqlParameter(Localization2.UiStrings.BZf(), MySqlDbType.VarChar) { Value = Notes ?? string.Empty },
                new MySqlParameter(Localization2.UiStrings.kwu(), MySqlDbType.Bit) { Value = IsManual },
                new MySqlParameter(Localization2.UiStrings.fpl(), MySqlDbType.Bit) { Value = IsActive },
                new MySqlParameter(Localization2.UiStrings.BZG(), MySqlDbType.Int32) { Value = (object)CreatedBy ?? DBNull.Value }
            };
            // Only the update form carries RateID, as an eleventh parameter.
            if (isUpdate)
                parameters.Add(new MySqlParameter(Localization2.UiStrings.kwk(), MySqlDbType.Int64) { Value = RateID });
            return parameters;
        }
        #endregion
    }
}
