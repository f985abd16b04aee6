/*
 * Loads and stores the PayrollParameters used by Ias19PayrollEngine as key/value rows in the
 * app_settings table. LoadParameters starts from the engine's defaults and replaces five scalar
 * values with stored ones, falling back key by key when a row is missing or does not parse.
 * SaveParameters writes the same five keys back as invariant-culture text. The tax brackets are
 * not stored, so loaded parameters always carry the default bracket list.
 */
using System;
using MySql.Data.MySqlClient;
using RalveDor.Classes;

namespace RalveDor.AppClasses.Payroll
{
    /// <summary>
    /// خدمة إدارة وقراءة إعدادات الرواتب والرسوم الضريبية والضمان الاجتماعي بانتقائية تفصيلية
    /// </summary>
    public sealed class PayrollSettingsService
    {
        /// <summary>
        /// Supplied by the caller, or created by the constructor when none is given.
        /// </summary>
        private readonly DatabaseAccess _db;

        // الأسماء الفنية للمفاتيح في قاعدة البيانات
        public const string KeyEmployeeContribution = "PAYROLL_EMP_SS_RATE";      // نسبة ضمان الموظف (افتراضي 5%)
        public const string KeyEmployerContribution = "PAYROLL_EMPR_SS_RATE";    // نسبة ضمان الجهة العمل (افتراضي 12%)
        public const string KeySocialSecurityBasicOnly = "PAYROLL_SS_BASIC_ONLY"; // الضمان على الراتب الأساسي فقط (true/false)
        public const string KeySocialSecurityWageCeiling = "PAYROLL_SS_CEILING";    // سقف الاشتراك الشهري
        public const string KeyMonthlyTaxExemption = "PAYROLL_TAX_EXEMPTION";      // إعفاء ضريبة الدخل الشهري

        public PayrollSettingsService(DatabaseAccess db = null)
        {
            _db = db ?? new DatabaseAccess();
        }

        public Ias19PayrollEngine.PayrollParameters LoadParameters()
        {
            var p = new Ias19PayrollEngine.PayrollParameters();
            // All five reads complete before any field is assigned, so an exception from any read
            // leaves every value at its default rather than a mix of stored and default values.
            try
            {
                // قراءة النسب من قاعدة البيانات (إدارة تشغيلية مرنة)
                decimal ee = GetDecimalSetting(KeyEmployeeContribution, 0.05m);
                decimal er = GetDecimalSetting(KeyEmployerContribution, 0.12m);
                bool basicOnly = GetBoolSetting(KeySocialSecurityBasicOnly, true);
                decimal ceiling = GetDecimalSetting(KeySocialSecurityWageCeiling, 0m);
                decimal taxEx = GetDecimalSetting(KeyMonthlyTaxExemption, 250000m);

                p.EmployeeContributionRate = ee;
                p.EmployerContributionRate = er;
                p.SocialSecurityOnBasicOnly = basicOnly;
                p.SocialSecurityWageCeiling = ceiling;
                p.MonthlyTaxExemption = taxEx;
            }
            catch
            {
                // العودة للقيم الافتراضية حال تعذر الوصول
            }
            return p;
        }

        /// <summary>
        /// A null argument does nothing. Each key is written by its own statement, with decimals
        /// formatted in invariant culture so GetDecimalSetting parses them back whatever the
        /// machine's locale; for example, 0.05 is stored as "0.05".
        /// </summary>
        public void SaveParameters(Ias19PayrollEngine.PayrollParameters p)
        {
            if (p == null) return;
            SetSetting(KeyEmployeeContribution, p.EmployeeContributionRate.ToString(System.Globalization.CultureInfo.InvariantCulture), "نسبة الضمان الاجتماعي للعامل");
            SetSetting(KeyEmployerContribution, p.EmployerContributionRate.ToString(System.Globalization.CultureInfo.InvariantCulture), "نسبة الضمان الاجتماعي للجهة صاحبة العمل");
            // Written as "1" or "0", and GetBoolSetting reads both back correctly.
            SetSetting(KeySocialSecurityBasicOnly, p.SocialSecurityOnBasicOnly ? "1" : "0", "احتساب الضمان على الراتب الأساسي فقط");
            SetSetting(KeySocialSecurityWageCeiling, p.SocialSecurityWageCeiling.ToString(System.Globalization.CultureInfo.InvariantCulture), "سقف أرباح الضمان الاجتماعي");
            SetSetting(KeyMonthlyTaxExemption, p.MonthlyTaxExemption.ToString(System.Globalization.CultureInfo.InvariantCulture), "الإعفاء الشخصي من ضريبة الدخل الشهرية");
        }

        private decimal GetDecimalSetting(string key, decimal defaultValue)
        {
            var scalar = _db.ExecuteScalar("SELECT setting_value FROM app_settings WHERE setting_key=@key", new MySqlParameter("@key", MySqlDbType.VarChar) { Value = key });
            if (scalar == null || scalar == DBNull.Value) return defaultValue;
            decimal val;
            // NumberStyles.Any with invariant culture accepts forms such as "1,000,000" or "0.05";
            // text that still fails to parse yields the default.
            if (decimal.TryParse(Convert.ToString(scalar), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out val))
                return val;
            return defaultValue;
        }

        private bool GetBoolSetting(string key, bool defaultValue)
        {
            var scalar = _db.ExecuteScalar("SELECT setting_value FROM app_settings WHERE setting_key=@key", new MySqlParameter("@key", MySqlDbType.VarChar) { Value = key });
            if (scalar == null || scalar == DBNull.Value) return defaultValue;
            string val = Convert.ToString(scalar).Trim();
            // Unlike a missing row, any stored value other than "1" or "true" (in any case)
            // returns false rather than the default.
            return val == "1" || val.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        private void SetSetting(string key, string value, string description)
        {
            // ON DUPLICATE KEY UPDATE overwrites an existing row for the key in place, which
            // depends on setting_key carrying a unique or primary key.
            _db.RunSql("INSERT INTO app_settings (setting_key, setting_value, description) VALUES (@key,@val,@desc) ON DUPLICATE KEY UPDATE setting_value=@val, description=@desc",
                new MySqlParameter("@key", MySqlDbType.VarChar) { Value = key },
                new MySqlParameter("@val", MySqlDbType.VarChar) { Value = value },
                new MySqlParameter("@desc", MySqlDbType.VarChar) { Value = description });
        }
    }
}
