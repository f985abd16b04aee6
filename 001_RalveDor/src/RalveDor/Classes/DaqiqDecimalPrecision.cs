global using MelroliaDecimalPrecision = RalveDor.Classes.DaqiqDecimalPrecision;
global using MelroliaMoneyPrint = RalveDor.Classes.DaqiqMoneyPrint;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using MySql.Data.MySqlClient;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;

namespace RalveDor.Classes
{
    /// <summary>
    /// ★★ نظام الدقة المركزي (Precision Control) ★★
    ///
    /// أدوات موحّدة لدقة الأرقام العشرية: مواصفات أعمدة DECIMAL(20,7) في قاعدة البيانات،
    /// التحويل الآمن إلى decimal، معاملات MySql بدقة ثابتة، والتقريب القياسي.
    /// </summary>
    public static class DaqiqDecimalPrecision
    {
        // ================================================================
        //  ★ مواصفات قاعدة البيانات (Database Decimal Specs)
        // ================================================================

        /// <summary>دقة عمود DECIMAL في قاعدة البيانات (عدد الأرقام الكلية).</summary>
        public const int DbPrecision = 20;

        /// <summary>المقياس الداخلي لقاعدة البيانات (عدد الأرقام العشرية).</summary>
        public const int DbScale = 7;

        /// <summary>المقياس القياسي (Standard Scale) للمبالغ النقدية في RoundToMoney.</summary>
        public const int MoneyScale = 3;

        /// <summary>Number format of a money amount in messages, at MoneyScale places.</summary>
        public const string Money = "N3";

        /// <summary>القيمة صفر.</summary>
        public const decimal Zero = 0m;

        /// <summary>القيمة واحد.</summary>
        public const decimal One = 1m;

        /// <summary>
        /// تقريب مبلغ نقدي إلى MoneyScale منازل (round-half-away-from-zero).
        /// </summary>
        public static decimal RoundToMoney(this decimal value)
        {
            // The scale is fixed at 3 places regardless of currency, e.g. 2.0005 becomes 2.001 and
            // -2.0005 becomes -2.001.
            return Math.Round(value, MoneyScale, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// ★ دقة العملة الأساسية كما هي مُعرفة في قاعدة البيانات.
        /// تعيد 0 إذا تعذّرت قراءتها.
        /// </summary>
        public static int BaseCurrencyDecimals
        {
            get
            {
                try { return MoneyPrintFormat.Base().Decimals; }
                catch (Exception ex)
                {
                    RalveDor.Models.DaqiqErrorHandling.LogNonCritical(ex, "reading base currency decimals", RalveDor.Models.DaqiqErrorCategory.Accounting, null, "falling back to MoneyScale=3", RalveDor.Models.DaqiqErrorSeverity.Info);
                    // Any failure yields 0, so RoundToBaseCurrency and RoundStatement then round
                    // to whole units.
                    return 0;
                }
            }
        }

        /// <summary>دقة الترحيل (decimal_places للعملة الأساسية).</summary>
        public static int StatementDecimals => BaseCurrencyDecimals;

        /// <summary>
        /// ★★ تقريب كشف الحساب والطباعة بدقة العملة الأساسية ★★
        /// </summary>
        public static decimal RoundStatement(decimal value)
        {
            return RoundToBaseCurrency(value);
        }

        /// <summary>
        /// ★★ التقريب بدقة العملة الأساسية (محصورة بين 0 و 6 منازل) ★★
        /// </summary>
        public static decimal RoundToBaseCurrency(decimal value)
        {
            int scale = BaseCurrencyDecimals;
            if (scale < 0) scale = 0;
            // This is the same 0..6 range the format constructor already enforces on Decimals.
            if (scale > 6) scale = 6;
            return Math.Round(value, scale, MidpointRounding.AwayFromZero);
        }

        // ================================================================
        //  ★ استخراج decimal من DB بدقة (Round-Trip Safe Conversion) ★
        //
        //  إذا كان الرقم NULL أو DBNull أو خطأ تحويل، يُعاد القيمة الافتراضية (0)
        // ================================================================
        /// <summary>
        /// تحويل من (null/DBNull/أي قيمة) إلى decimal بدقة كاملة، مع 0 كقيمة افتراضية.
        /// </summary>
        public static decimal ToDecimalOrZero(this object value)
            => ToDecimalOrDefault(value, Zero);

        /// <summary>
        /// نسخة موسّعة مع IFormatProvider مخصص — لتحويل قيم بتنسيقات ثقافية مختلفة.
        ///
        /// إذا الحقل فارغ تماماً أو null → يُعاد 0.
        /// إذا فشل التحليل بالمزوّد → محاولة عبر ToDecimalOrZero العادية.
        /// </summary>
        public static decimal ToDecimalOrZero(object value, IFormatProvider provider)
        {
            if (value is null || value is DBNull) return Zero;
            if (value is decimal v) return v;
            var s = Convert.ToString(value, provider ?? CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(s)) return Zero;
            // Only a CultureInfo provider is used for parsing. Any other provider formats the
            // text, but parsing then uses the invariant culture.
            if (decimal.TryParse(s.Trim(), NumberStyles.Any, provider as CultureInfo ?? CultureInfo.InvariantCulture, out var p))
                return p;
            // The single-argument overload goes through ToDecimalOrDefault, retrying invariant
            // then current culture, and returns 0 if both fail.
            return ToDecimalOrZero(value); // retry without exact provider
        }

        /// <summary>
        /// تحويل آمن من أي قيمة DB إلى decimal مع قيمة افتراضية مخصصة.
        /// </summary>
        public static decimal ToDecimalOrDefault(object value, decimal defaultValue)
        {
            // ★ الحالات الأساسية ★
            if (value is null || value is DBNull) return defaultValue;

            if (value is decimal dec) return dec;

            if (value is int i)        return i;
            if (value is long l)       return l;
            if (value is short s)      return s;
            if (value is byte b)       return b;
            // Converting a double keeps at most 15 significant digits. NaN, infinity or values
            // beyond the decimal range throw OverflowException instead of returning the default.
            if (value is double d)     return Convert.ToDecimal(d, CultureInfo.InvariantCulture);
            if (value is float f)      return Convert.ToDecimal(f, CultureInfo.InvariantCulture);

            // أي نوع آخر (مثل النصوص): تحليل بالثقافة غير المقيدة أولاً ثم الثقافة الحالية
            var asString = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(asString)) return defaultValue;
            asString = asString.Trim();
            // Invariant culture comes first, so "1.5" reads as 1.5 under any UI culture.
            // NumberStyles.Any allows thousands separators, so "1,5" is read as 15 here. Current
            // culture is tried only for text the invariant parse rejects.
            if (decimal.TryParse(asString, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)) return parsed;
            if (decimal.TryParse(asString, NumberStyles.Any, CultureInfo.CurrentCulture, out parsed)) return parsed;
            return defaultValue;
        }

        /// <summary>
        /// استخراج decimal من DataRow.
        /// تعيد defaultValue إذا كان الصف أو العمود غير موجود أو تعذّر التحويل.
        /// </summary>
        public static decimal ReadDecimal(DataRow row, string columnName, decimal defaultValue = 0m)
        {
            // A missing row, table or column gives the default without reading the row.
            if (row is null || row.Table is null || !row.Table.Columns.Contains(columnName)) return defaultValue;
            return ToDecimalOrDefault(row[columnName], defaultValue);
        }

        /// <summary>
        /// استخراج decimal من IDataRecord بالبحث عن العمود بالاسم (دون تمييز حالة الأحرف).
        /// تعيد defaultValue إذا كان العمود غير موجود أو قيمته DBNull أو تعذّر التحويل.
        /// </summary>
        public static decimal ReadDecimal(IDataRecord reader, string columnName, decimal defaultValue = 0m)
        {
            if (reader is null || string.IsNullOrWhiteSpace(columnName)) return defaultValue;
            int ordinal = -1;
            // Each call rescans every field, and the first case-insensitive name match wins when
            // names repeat.
            for (int j = 0; j < reader.FieldCount; j++) if (string.Equals(reader.GetName(j), columnName, StringComparison.OrdinalIgnoreCase)) { ordinal = j; break; }
            if (ordinal < 0) return defaultValue;
            if (reader.IsDBNull(ordinal)) return defaultValue;
            return ToDecimalOrDefault(reader.GetValue(ordinal), defaultValue);
        }


        /// <summary>تحويل decimal? إلى قيمة معامل: null يصبح DBNull.Value.</summary>
        public static object DbValue(decimal? value)
            => value.HasValue ? (object)value.Value : DBNull.Value;

        /// <summary>إضافة معامل MySql بدقة موحّدة (precision=20, scale=7) — بدل new MySqlParameter(...) بدون دقة.</summary>
        public static MySqlParameter AddDecimalParameter(MySqlCommand cmd, string name, decimal? value)
        {
            if (cmd is null) throw new ArgumentNullException(nameof(cmd));
            var p = cmd.Parameters.Add(name, MySqlDbType.Decimal);
            // Precision 20 and scale 7 match the DECIMAL(20,7) columns, and a null value is sent
            // as DBNull.
            p.Precision = (byte)DbPrecision;
            p.Scale = (byte)DbScale;
            p.Value = value.HasValue ? (object)value.Value : (object)DBNull.Value;
            return p;
        }

        /// <summary>إنشاء معامل دقة بدون إضافته لأمر.</summary>
        public static MySqlParameter DecimalParameter(string name, decimal? value)
            => new MySqlParameter(name, MySqlDbType.Decimal)
            {
                Precision = (byte)DbPrecision,
                Scale = (byte)DbScale,
                Value = value.HasValue ? (object)value.Value : DBNull.Value
            };

        /// <summary>تقريب قياسي للمبالغ (7 منازل).</summary>
        public static decimal RoundMoney(decimal value) => Math.Round(value, DbScale, MidpointRounding.AwayFromZero);

        /// <summary>تقريب قياسي للكميات (7 منازل).</summary>
        public static decimal RoundQty(decimal value) => Math.Round(value, DbScale, MidpointRounding.AwayFromZero);

        /// <summary>تنسيق ذكي: يزيل الأصفار الزائدة من اليمين.</summary>
        public static string FormatSmart(decimal value) => value.ToString("0.######", CultureInfo.InvariantCulture);

        /// <summary>تنسيق ذكي عام يقبل أي قيمة خام من قاعدة البيانات.</summary>
        public static string FormatSmart(object value) => FormatSmart(ToDecimalOrZero(value));

        /// <summary>اضافة عمود decimal آمن (يتحقق من عدم تكرار العمود).</summary>
        public static void EnsureDecimalColumn(DataTable table, string columnName, decimal defaultValue = 0m)
        {
            if (table is null) throw new ArgumentNullException(nameof(table));
            // An existing column is left as it is, including its type and default.
            if (table.Columns.Contains(columnName)) return;
            var column = table.Columns.Add(columnName, typeof(decimal));
            column.DefaultValue = defaultValue;
        }
    }

    /// <summary>
    /// ★★ MoneyPrintFormat — تنسيق الأرقام بحسب دقة العملة ★★
    ///
    /// الدقة الأساسية تأتي من إعدادات العملة، وتُرفع تلقائياً (حتى 3 منازل) إذا كانت
    /// القيمة نفسها تحتاج منازل أكثر، حتى لا تُقص الكسور بصمت.
    /// </summary>
    public sealed class MoneyPrintFormat
    {
        /// <summary>الحد الأقصى لخانات الوحدة الفرعية (حماية من قيم دقيقة غير متوقعة).</summary>
        public const int MaxDecimals = 6;

        public string CurrencyDisplay { get; private set; }
        /// <summary>عدد خانات الوحدة الفرعية المطلوبة.</summary>
        public int Decimals { get; private set; }
        public string MajorUnitName { get; private set; }
        public string MinorUnitName { get; private set; }

        /// <summary>صيغة .NET مثل "0.000" أو "0" بدون منازل.</summary>
        public string NumericFormat { get; private set; }
        /// <summary>السلسلة الجاهزة لخصائص DisplayFormat في DevExpress مثل "N3".</summary>
        public string DisplayFormatString { get; private set; }

        private MoneyPrintFormat(string currency, int decimals, string major, string minor)
        {
            CurrencyDisplay = (currency ?? string.Empty).Trim();
            // Decimals is clamped to 0..6, e.g. 8 becomes 6 and -1 becomes 0. NumericFormat,
            // DisplayFormatString and Split all rely on this range.
            Decimals = decimals < 0 ? 0 : decimals > MaxDecimals ? MaxDecimals : decimals;
            MajorUnitName = (major ?? string.Empty).Trim();
            MinorUnitName = (minor ?? string.Empty).Trim();
            // For 3 decimals this gives "0.000" and "N3". The N form adds group separators;
            // NumericFormat does not.
            NumericFormat = Decimals <= 0 ? "0" : "0." + new string('0', Decimals);
            DisplayFormatString = "N" + Decimals.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>تقريب بدقة العملة هذه (round-half-away-from-zero).</summary>
        public decimal Round(decimal value)
        {
            return Math.Round(value, Decimals, MidpointRounding.AwayFromZero);
        }

        /// <summary>تنسيق الرقم مع الفصل العشري بنقطة إنجليزية بغض النظر عن الثقافة.</summary>
        public string Format(decimal value)
        {
            decimal r = Round(value);
            // نتجنب الصفر السالب مثل "-0.000"
            if (r == 0m) r = 0m;
            return r.ToString(NumericFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>تنسيق مع لاحقة نصية (مثل اسم العملة). بدون لاحقة يعاد الرقم وحده.</summary>
        public string FormatWithSuffix(decimal value, string suffix)
        {
            string n = Format(value);
            string s = (suffix ?? string.Empty).Trim();
            return s.Length == 0 ? n : n + " " + s;
        }

        /// <summary>
        /// تجزئة المبلغ إلى (إشارة سالبة، جزء صحيح، جزء كسري بوحدة الخانات الفرعية).
        /// </summary>
        public void Split(decimal value, out bool isNegative, out long whole, out long fraction)
        {
            decimal r = Round(value);
            isNegative = r < 0m;
            decimal abs = Math.Abs(r);
            // Example with Decimals 3: -12.3456 rounds to -12.346, giving isNegative true, whole
            // 12 and fraction 346. The explicit decimal-to-long conversion throws
            // OverflowException when the rounded magnitude exceeds long.MaxValue.
            whole = (long)Math.Truncate(abs);
            long factor = Pow10(Decimals);
            fraction = Decimals <= 0
                ? 0L
                : (long)Math.Round((abs - whole) * factor, 0, MidpointRounding.AwayFromZero);
            // حماية: إذا وصل الجزء الكسري بعد التقريب إلى factor → نرفع الصحيح
            if (factor > 0 && fraction >= factor)
            {
                // Carry into the whole part: with factor 1000 a fraction of 1000 becomes whole + 1
                // and fraction 0, so the fraction stays below factor.
                whole += 1;
                fraction = 0;
            }
        }

        private static long Pow10(int n)
        {
            if (n <= 0) return 1L;
            // The factor is at most 10^6, so multiplying a fraction below 1 by it stays well
            // inside long.
            if (n > MaxDecimals) n = MaxDecimals;
            long r = 1L;
            for (int i = 0; i < n; i++) r *= 10L;
            return r;
        }

        /// <summary>
        /// عدد المنازل العشرية اللازم إظهاره فعلاً لقيمة واحدة (من 0 حتى 3).
        ///
        /// المنطق: أول دقة d يبقى فيها تقريب القيمة مطابقاً لتقريبها على 3 منازل
        /// (مثلاً 50.755 → 3، و 50.750 → 2).
        /// </summary>
        public static int SignificantDecimals(decimal value)
        {
            decimal abs = Math.Abs(value);
            for (int d = 0; d < 3; d++)
            {
                // Decimal equality ignores trailing zeros, so 50.750 rounded to 2 places equals it
                // rounded to 3 and gives 2. 50.755 differs at 0, 1 and 2 places and gives 3.
                // Anything finer than 3 places, e.g. 1.2345, also gives 3.
                if (Math.Round(abs, d, MidpointRounding.AwayFromZero) == Math.Round(abs, 3, MidpointRounding.AwayFromZero))
                    return d;
            }
            return 3;
        }

        /// <summary>
        /// دقة عرض/تقريب لمبلغ واحد: دقة العملة كحد أدنى، وترفع إلى دقة القيمة نفسها.
        /// </summary>
        public static MoneyPrintFormat ForValue(string currencyDisplay, decimal value)
        {
            var baseFormat = For(currencyDisplay);
            // A currency with no decimals keeps whole-unit display even when the value has
            // fractions.
            if (baseFormat.Decimals <= 0) return baseFormat; // عملة بلا منازل لا تُرفع دقتها
            int sig = SignificantDecimals(value);
            if (sig > baseFormat.Decimals)
                return baseFormat.WithDecimals(sig);
            return baseFormat;
        }

        /// <summary>
        /// دقة عمود واحد مشترك لعدة قيم بحيث لا تختلف الدقة بين الصفوف
        /// (إذا كان في إحدى القيم 3 منازل، كل الصفوف تُعرض بـ 3 منازل).
        /// </summary>
        public static MoneyPrintFormat ForValues(string currencyDisplay, params decimal[] values)
        {
            return ForValues(currencyDisplay, (IEnumerable<decimal>)values);
        }

        public static MoneyPrintFormat ForValues(string currencyDisplay, IEnumerable<decimal> values)
        {
            var baseFormat = For(currencyDisplay);
            if (baseFormat.Decimals <= 0 || values == null) return baseFormat;
            // The scan starts at the currency's own decimals, so the column can only widen from
            // it, never narrow. An empty or null sequence returns the base format unchanged.
            int maxSig = baseFormat.Decimals;
            foreach (var v in values)
            {
                int sig = SignificantDecimals(v);
                if (sig > maxSig) maxSig = sig;
                // SignificantDecimals never returns more than 3, so once the widest reaches 3 the
                // remaining values cannot change the result and are not enumerated.
                if (maxSig >= 3) break;
            }
            if (maxSig > baseFormat.Decimals)
                return baseFormat.WithDecimals(maxSig);
            return baseFormat;
        }

        private MoneyPrintFormat WithDecimals(int decimals)
            => new MoneyPrintFormat(CurrencyDisplay, decimals, MajorUnitName, MinorUnitName);

        // ------------------------
        //  مصدر وحيد مع تخزين مؤقت
        // ------------------------
        private static readonly object CacheLock = new object();
        private static readonly Dictionary<string, MoneyPrintFormat> Cache
            = new Dictionary<string, MoneyPrintFormat>(StringComparer.OrdinalIgnoreCase);

        /// <summary>صيغة العملة المطلوبة (مخزنة مؤقتاً حسب اسم العملة).</summary>
        public static MoneyPrintFormat For(string currencyDisplay)
        {
            string key = (currencyDisplay ?? string.Empty).Trim();
            lock (CacheLock)
            {
                if (Cache.TryGetValue(key, out var hit) && hit != null) return hit;
            }
            // The lock is held only for the lookup and the store, not while reading the currency
            // settings. Two callers that miss at the same time both build a format, and the later
            // store replaces the earlier. Keys are trimmed and compared case-insensitively, and
            // null becomes the empty key.
            int decimals; string major, minor;
            global::App.CurrencyFormatter.GetCurrencyFormat(key, out decimals, out major, out minor);
            var fmt = new MoneyPrintFormat(key, decimals, major, minor);
            lock (CacheLock) { Cache[key] = fmt; }
            return fmt;
        }

        private static MoneyPrintFormat _base;
        private static MoneyPrintFormat _mixed;

        /// <summary>★ صيغة العملة الأساسية.</summary>
        public static MoneyPrintFormat Base()
        {
            // This uses the same pattern as For: the base format is resolved outside the lock and
            // then stored. ResetCache nulls it, so the next call reads the default currency again.
            lock (CacheLock) { if (_base != null) return _base; }
            string baseDisplay = global::App.CurrencyFormatter.GetDefaultCurrencyName(null);
            var f = For(baseDisplay);
            lock (CacheLock) { _base = f; }
            return f;
        }

        /// <summary>★ صيغة العملة الأساسية مرفوعة إلى أوسع دقة بين العملات المعرّفة.</summary>
        public static MoneyPrintFormat Mixed()
        {
            lock (CacheLock) { if (_mixed != null) return _mixed; }
            var baseFormat = Base();
            // The mixed format is the base format widened, never narrowed. If the widest currency
            // precision is at or below the base decimals, the base instance itself is cached.
            int sig = global::App.CurrencyFormatter.GetWidestDecimals(baseFormat.Decimals);
            MoneyPrintFormat mixedResult;
            if (sig <= baseFormat.Decimals)
            {
                mixedResult = baseFormat;
            }
            else
            {
                mixedResult = baseFormat.WithDecimals(sig);
            }
            lock (CacheLock) { _mixed = mixedResult; }
            return mixedResult;
        }

        /// <summary>مسح الذاكرة المؤقتة (مثلاً بعد تعديل العملات أو تبديل قاعدة البيانات).</summary>
        public static void ResetCache()
        {
            lock (CacheLock)
            {
                Cache.Clear();
                _base = null;
                _mixed = null;
            }
        }

        // تسجيل مسح الذاكرة المؤقتة عند تبديل قاعدة البيانات
        // لتجنب الطباعة بالدقة القديمة بعد تغيير الإعدادات.
        static MoneyPrintFormat()
        {
            // This runs once, before the first use of MoneyPrintFormat, so every cache here is
            // cleared on database switches from the start.
            DaqiqDatabaseContext.Register("Money formatting cache", ResetCache);
        }
    }

    /// <summary>
    /// خدمات الطباعة والعرض الموحدة المعتمدة على MoneyPrintFormat:
    /// أعمدة الشبكات، محررات الأرقام، وسطور المجاميع.
    /// </summary>
    public static class DaqiqMoneyPrint
    {
        /// <summary>عدد منازل العملة المحددة.</summary>
        public static int Decimals(string currencyDisplay) => MoneyPrintFormat.For(currencyDisplay).Decimals;

        /// <summary>نص مطابق للطباعة: "50.750" مع نقطة إنجليزية.</summary>
        public static string Format(decimal value, string currencyDisplay)
            => MoneyPrintFormat.ForValue(currencyDisplay, value).Format(value);

        /// <summary>نص مطابق للطباعة بدقة العملة الأساسية (ترفع عند حاجة القيمة).</summary>
        public static string FormatBase(decimal value)
        {
            var baseFormat = MoneyPrintFormat.Base();
            if (baseFormat.Decimals <= 0) return baseFormat.Format(value);
            // The widened path rebuilds the format through ForValue from the base currency name,
            // so it differs from the base format only in decimals.
            if (MoneyPrintFormat.SignificantDecimals(value) > baseFormat.Decimals)
                return Format(value, baseFormat.CurrencyDisplay);
            return baseFormat.Format(value);
        }

        /// <summary>صيغة عرض عمود حسب القيم التي يحويها.</summary>
        public static string ColumnFormat(IEnumerable<decimal> values)
            => MoneyPrintFormat.ForValues(MoneyPrintFormat.Base().CurrencyDisplay, values).DisplayFormatString;

        /// <summary>
        /// صيغة العرض بدقة العملة الأساسية مرفوعة إلى أوسع دقة بين العملات.
        /// </summary>
        public static string MixedColumnFormat => MoneyPrintFormat.Mixed().DisplayFormatString;

        /// <summary>صيغة العرض الثابتة بدقة العملة الأساسية فقط.</summary>
        public static string BaseColumnFormat => MoneyPrintFormat.Base().DisplayFormatString;

        /// <summary>The names the report grids use: the base column format and the footer sum line without a caption.</summary>
        public static string AmountFormatStringLong => BaseColumnFormat;
        public static string FooterSumDisplayFormat => SummaryFormat(string.Empty);

        /// <summary>
        /// صيغة العرض لأعمدة مالية حسب قيمها في جدول البيانات.
        /// </summary>
        public static string ColumnFormatFor(DataTable table, params string[] fieldNames)
        {
            return MoneyPrintFormat.ForValues(MoneyPrintFormat.Base().CurrencyDisplay, EnumerateColumnValuesSafe(table, fieldNames)).DisplayFormatString;
        }

        /// <summary>بنفس القاعدة إنما مباشرة على مجموعة قيم جاهزة.</summary>
        public static string ColumnFormatFor(IEnumerable<decimal> values)
        {
            return MoneyPrintFormat.ForValues(MoneyPrintFormat.Base().CurrencyDisplay, values).DisplayFormatString;
        }

        /// <summary>تنسيق سطر مجموع (مثلاً: "الإجمالي = 1,250.750"). يتبع دقة الأعمدة المحددة في الجدول.</summary>
        public static string SummaryFormat(string caption, DataTable table, params string[] fieldNames)
        {
            string fmt = ColumnFormatFor(table, fieldNames);
            string cap = (caption ?? string.Empty).Trim();
            // With no caption only the placeholder remains. The result is a composite format
            // string whose {0} receives the summary value.
            return cap.Length == 0 ? "{0:" + fmt + "}" : cap + " = {0:" + fmt + "}";
        }

        /// <summary>تنسيق سطر مجموع بدقة العملة الأساسية فقط.</summary>
        public static string SummaryFormat(string caption)
        {
            string fmt = BaseColumnFormat;
            string cap = (caption ?? string.Empty).Trim();
            return cap.Length == 0 ? "{0:" + fmt + "}" : cap + " = {0:" + fmt + "}";
        }

        private static IEnumerable<decimal> EnumerateColumnValuesSafe(DataTable table, string[] columns)
        {
            if (table == null || columns == null) yield break;
            foreach (DataRow r in table.Rows)
            {
                // Deleted rows are skipped because reading their current values throws.
                if (r == null || r.RowState == DataRowState.Deleted) continue;
                foreach (var c in columns)
                {
                    if (string.IsNullOrWhiteSpace(c) || !table.Columns.Contains(c)) continue;
                    var raw = r[c];
                    if (raw == null || raw == (object)DBNull.Value) continue;
                    // Values that do not parse from their invariant text are skipped rather than
                    // counted as zero. The enumeration is lazy and runs only as far as ForValues
                    // reads it.
                    if (decimal.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var dv))
                        yield return dv;
                }
            }
        }

        /// <summary>تطبيق صيغة العرض المالية على أعمدة GridView حسب قيمها في الجدول.</summary>
        public static void ApplyMoneyColumns(GridView view, DataTable data, params string[] fieldNames)
        {
            if (view == null || fieldNames == null) return;
            // One format is computed across all listed fields so they share a precision. A null
            // table yields the base currency format.
            var fmt = ColumnFormatFor(data, fieldNames);
            foreach (var fieldName in fieldNames)
            {
                if (string.IsNullOrWhiteSpace(fieldName)) continue;
                var col = view.Columns.ColumnByFieldName(fieldName);
                if (col == null) continue;
                col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                col.DisplayFormat.FormatString = fmt;
            }
        }

        /// <summary>صيغة عرض وتحرير بدقة العملة الأساسية لمحررات الأرقام داخل الشبكة.</summary>
        public static void ApplyMoneyEditors(params RepositoryItemTextEdit[] editors)
        {
            if (editors == null) return;
            // Editors get the fixed base precision for both display and editing, without per-value
            // widening.
            var fmt = BaseColumnFormat;
            foreach (var ed in editors)
            {
                if (ed == null) continue;
                ed.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                ed.DisplayFormat.FormatString = fmt;
                ed.EditFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                ed.EditFormat.FormatString = fmt;
            }
        }

        /// <summary>تقريب بدقة العملة المحددة.</summary>
        public static decimal Round(decimal value, string currencyDisplay)
            => MoneyPrintFormat.For(currencyDisplay).Round(value);

        /// <summary>صيغة DevExpress لعرض المبالغ: "N2" أو "N3" حسب العملة.</summary>
        public static string DisplayFormatString(string currencyDisplay)
            => MoneyPrintFormat.For(currencyDisplay).DisplayFormatString;
    }
}
