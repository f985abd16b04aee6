/*
 * Finds the exchange rate a document should use for one currency against a base currency on a
 * given date. Resolve returns rate 1 for equal or unset currencies; otherwise it queries the
 * exchange_rate table for the newest active row of the normalized rate type, first in one
 * direction and then the opposite one, inverting the reverse rate. If both queries miss or one
 * throws, it can fall back to the rate stored on the currency row when the caller allows it, and
 * otherwise returns an unresolved result carrying a message. Each table query first checks that
 * two required columns exist, and the Safe helpers turn raw column values into typed result
 * fields.
 */
using System;
using System.Data;
using System.Globalization;
using MySql.Data.MySqlClient;
using RalveDor.Models;

namespace RalveDor.Classes
{
    /// <summary>
    /// Document-level exchange-rate resolver.
    /// </summary>
    public sealed class DocumentExchangeRateService
    {
        // Names the callers use: each is its own name (the hidden text is not in the repo).
        public const string LookupModeAccounting = nameof(LookupModeAccounting);
        public const string LookupModeSettlement = nameof(LookupModeSettlement);
        public const string RateTypeSpot = "SPOT";
        public const string RateTypeClosing = "CLOSING";
        public const string RateTypeRevaluation = "REVALUATION";
        /// <summary>The operational rate is the spot rate; the accounting rate is its own stored type.</summary>
        public const string RateTypeOperational = RateTypeSpot;
        public const string RateTypeAccounting = "ACCOUNTING";
        // Display names of the rate types: hidden, so each is its own name.
        public const string RateTypeOperationalArabic = nameof(RateTypeOperationalArabic);
        public const string RateTypeAccountingArabic = nameof(RateTypeAccountingArabic);
        public const string RateTypeClosingArabic = nameof(RateTypeClosingArabic);

        /// <summary>
        /// Values written to RateSource on results, so callers can tell how a rate was obtained:
        /// table row, inverted table row, same-currency shortcut, legacy currency-card rate, or
        /// nothing found.
        /// </summary>
        public const string RateSourceExchangeTable = "EXCHANGE_TABLE";
        public const string RateSourceExchangeTableReverse = "EXCHANGE_TABLE_REVERSE";
        public const string RateSourceBaseCurrency = "BASE_CURRENCY";
        public const string RateSourceManual = "MANUAL";
        public const string RateSourceLegacyFallback = "CURRENCY_RATE_TO_BASE_LEGACY";
        public const string RateSourceMissing = "MISSING_EXCHANGE_RATE";

        private readonly DatabaseAccess _db;
        /// <summary>
        /// Built over the same DatabaseAccess and used only to check that exchange_rate has the
        /// columns the lookup query filters on.
        /// </summary>
        private readonly MultiCurrencyDbCompat _compat;

        public DocumentExchangeRateService(DatabaseAccess db)
        {
            // A null db fails at construction, so every later call can assume _db is set.
            _db = db ?? throw new ArgumentNullException("db");
            _compat = new MultiCurrencyDbCompat(_db);
        }

        /// <summary>
        /// Tries, in order: the identity shortcut, the direct table row, the reverse table row,
        /// then the optional legacy rate; the first hit wins. An unresolved result has ExchangeRate
        /// 0 and IsResolved false, which IsMissing detects.
        /// </summary>
        public DocumentExchangeRateResult Resolve(int currencyId, int baseCurrencyId, DateTime documentDate, string rateType = null, bool allowCurrencyTableFallback = false)
        {
            // DateTime.MinValue is treated as "no date" and becomes today; any other date loses
            // its time part, so lookups compare whole days.
            var date = documentDate == DateTime.MinValue ? DateTime.Today : documentDate.Date;
            string normalizedType = NormalizeRateType(rateType);

            // Non-positive ids or a currency equal to its base resolve to rate 1. Example:
            // currencyId 0 with base 5 yields CurrencyID 5, BaseCurrencyID 5.
            if (currencyId <= 0 || baseCurrencyId <= 0 || currencyId == baseCurrencyId)
            {
                return new DocumentExchangeRateResult
                {
                    CurrencyID = currencyId > 0 ? currencyId : baseCurrencyId,
                    BaseCurrencyID = baseCurrencyId > 0 ? baseCurrencyId : currencyId,
                    RequestedDate = date,
                    ResolvedRateDate = date,
                    ExchangeRate = 1m,
                    RateType = normalizedType,
                    RateSource = RateSourceBaseCurrency,
                    Source = RateSourceBaseCurrency,
                    IsManual = false,
                    IsReverse = false,
                    IsResolved = true,
                    UserMessage = string.Empty
                };
            }

            // Separates a query that threw (true) from a query that ran and found nothing (false);
            // the final result and its message depend on which happened.
            bool lookupFailed = false;
            try
            {
                // If this direct query throws, control jumps to the catch and the reverse query is
                // never tried.
                var direct = ResolveExchangeTableRate(currencyId, baseCurrencyId, date, normalizedType, false);
                if (direct != null && direct.IsResolved && direct.ExchangeRate > 0m)
                {
                    return direct;
                }

                var reverse = ResolveExchangeTableRate(baseCurrencyId, currencyId, date, normalizedType, true);
                if (reverse != null && reverse.IsResolved && reverse.ExchangeRate > 0m)
                {
                    // Restores the caller's orientation on the result, whatever the reverse query
                    // put in these fields.
                    reverse.CurrencyID = currencyId;
                    reverse.BaseCurrencyID = baseCurrencyId;
                    return reverse;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged with the currency pair and date rather than rethrown,
                // including the user-facing error from the column check, so Resolve still returns
                // a result.
                lookupFailed = true;
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Currency,
                    "DocumentExchangeRate.Lookup",
                    null,
                    "DocumentExchangeRateService.cs",
                    "Resolve",
                    "EXCHANGE_RATE;SELECT",
                    "exchange_rate",
                    currencyId + ":" + baseCurrencyId + ":" + date.ToString("yyyy-MM-dd"),
                    MelroliaErrorSeverity.Error);
            }

            // The legacy rate is used after both a miss and a failed query; LookupFailed on the
            // result records which one occurred.
            if (allowCurrencyTableFallback)
            {
                var legacyRate = ResolveLegacyCurrencyRate(currencyId);
                if (legacyRate > 0m)
                {
                    // ResolvedRateDate stays null because the currency row gives no effective date
                    // for its rate.
                    return new DocumentExchangeRateResult
                    {
                        CurrencyID = currencyId,
                        BaseCurrencyID = baseCurrencyId,
                        RequestedDate = date,
                        ResolvedRateDate = null,
                        ExchangeRate = legacyRate,
                        RateType = normalizedType,
                        RateSource = RateSourceLegacyFallback,
                        Source = RateSourceLegacyFallback,
                        IsManual = false,
                        IsReverse = false,
                        IsResolved = true,
                        LookupFailed = lookupFailed,
                        UserMessage = "استخدام سعر الصرف المحفوظ في بطاقة العملة كخيار احتياطي."
                    };
                }
            }

            // When the query threw, the message is built from the currency id, its label and the
            // date; a plain miss gets a fixed message instead.
            return new DocumentExchangeRateResult
            {
                CurrencyID = currencyId,
                BaseCurrencyID = baseCurrencyId,
                RequestedDate = date,
                ResolvedRateDate = null,
                ExchangeRate = 0m,
                RateType = normalizedType,
                RateSource = RateSourceMissing,
                Source = RateSourceMissing,
                IsManual = false,
                IsReverse = false,
                IsResolved = false,
                LookupFailed = lookupFailed,
                UserMessage = lookupFailed
                    ? CurrencyRateContract.BuildLookupFailureMessage(currencyId, CurrencyRateContract.CurrencyLabel(_db, currencyId), date)
                    : "سعر الصرف غير موجود لهذا التاريخ."
            };
        }

        /// <summary>
        /// Checks exchange_type first and is_active second, so only the first missing column is
        /// named in the error.
        /// </summary>
        private void EnsureExchangeRateCompatible()
        {
            string missingColumn = null;
            if (!_compat.ColumnExists("exchange_rate", "exchange_type"))
            {
                missingColumn = "exchange_type";
            }
            else if (!_compat.ColumnExists("exchange_rate", "is_active"))
            {
                missingColumn = "is_active";
            }

            if (missingColumn == null)
            {
                return;
            }

            // Marked user-facing so the message can be shown to the user.
            throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                "نظام العملات يحتاج تحديث قاعدة البيانات: عمود جدول exchange_rate المفقود هو " + missingColumn + "." + Environment.NewLine +
                "شغل ملف سكربت قاعدة البيانات" + Environment.NewLine +
                "أو تشغيل قاعدة الاختبار console_smoke hash_integrity قبل الحفظ."));
        }

        private DocumentExchangeRateResult ResolveExchangeTableRate(int fromCurrencyId, int toCurrencyId, DateTime date, string rateType, bool reverseRequested)
        {
            // Runs before every table query, so a missing column turns into an exception here
            // rather than a SQL error.
            EnsureExchangeRateCompatible();

            // Takes the single newest active row of the exact type dated on or before the
            // requested day, breaking ties on the same day by the highest id. Example: rows
            // effective on day 1 and day 10, queried for day 7, return the day 1 row.
            // effective_date is aliased sale_date, which ResolvedRateDate reads below.
            const string sql = @"SELECT exchange_rate_id, from_currency_id, to_currency_id,
                                        effective_date AS sale_date, exchange_type, exchange_rate AS Exchange_Rate,
                                        is_manual, source, created_at, updated_at
                                 FROM exchange_rate
                                 WHERE from_currency_id=@baseCurrency AND to_currency_id=@currencyId
                                   AND exchange_type=@rateType AND is_active=1
                                   AND effective_date <= @date
                                 ORDER BY effective_date DESC, exchange_rate_id DESC
                                 LIMIT 1;";
            var dt = new DataTable();
            // The parameters cross over: @currencyId carries fromCurrencyId and @baseCurrency
            // carries toCurrencyId, so the matched row has from_currency_id = toCurrencyId and
            // to_currency_id = fromCurrencyId.
            _db.GetData(sql, new[]
            {
                new MySqlParameter("@currencyId", MySqlDbType.Int32){ Value=fromCurrencyId },
                new MySqlParameter("@baseCurrency", MySqlDbType.Int32){ Value=toCurrencyId },
                new MySqlParameter("@date", MySqlDbType.Date){ Value=date.Date },
                new MySqlParameter("@rateType", MySqlDbType.VarChar){ Value=rateType }
            }, dt);

            if (dt.Rows.Count == 0) return null;
            var row = dt.Rows[0];
            var rate = SafeDecimal(row["Exchange_Rate"], 0m);
            // A zero, negative or unconvertible stored rate counts as no row, so Resolve moves on
            // to the next step.
            if (rate <= 0m) return null;

            // A reverse row is inverted and rounded to 12 decimals. Example: stored 4 gives 0.25;
            // stored 3 gives 0.333333333333.
            decimal outputRate = reverseRequested ? Math.Round(1m / rate, 12, MidpointRounding.AwayFromZero) : rate;
            return new DocumentExchangeRateResult
            {
                ExchangeRateID = SafeNullableLong(row.Table.Columns.Contains("exchange_rate_id") ? row["exchange_rate_id"] : null),
                CurrencyID = reverseRequested ? toCurrencyId : fromCurrencyId,
                BaseCurrencyID = reverseRequested ? fromCurrencyId : toCurrencyId,
                RequestedDate = date.Date,
                ResolvedRateDate = SafeNullableDateTime(row.Table.Columns.Contains("sale_date") ? row["sale_date"] : null),
                ExchangeRate = outputRate,
                RateType = Convert.ToString(row.Table.Columns.Contains("exchange_type") ? row["exchange_type"] : rateType),
                RateSource = reverseRequested ? RateSourceExchangeTableReverse : RateSourceExchangeTable,
                Source = Convert.ToString(row.Table.Columns.Contains("source") ? row["source"] : null),
                IsManual = SafeBool(row.Table.Columns.Contains("is_manual") ? row["is_manual"] : null),
                IsReverse = reverseRequested,
                IsResolved = true,
                UserMessage = string.Empty
            };
        }

        /// <summary>
        /// Reads currency_rate_to_base for the currency; errors are logged and give 0, which
        /// Resolve treats as no fallback.
        /// </summary>
        private decimal ResolveLegacyCurrencyRate(int currencyId)
        {
            try
            {
                object value = _db.ExecuteScalar("SELECT currency_rate_to_base FROM currency WHERE currency_id=@id LIMIT 1;", new[] { new MySqlParameter("@id", MySqlDbType.Int32) { Value = currencyId } });
                return SafeDecimal(value, 0m);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Currency, "DocumentExchangeRate.LegacyFallback", null, "DocumentExchangeRateService.cs", "ResolveLegacyCurrencyRate", null, null, null, MelroliaErrorSeverity.Error);
                return 0m;
            }
        }

        /// <summary>
        /// Trims and upper-cases the type, then maps aliases. Examples: null, "default", "normal"
        /// or "base" give SPOT; "revaluation_rate" gives REVALUATION; "fx_closing" gives CLOSING; "
        /// accounting " passes through as "ACCOUNTING".
        /// </summary>
        public static string NormalizeRateType(string rateType)
        {
            string value = (rateType ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(value) || value == "DEFAULT" || value == "NORMAL" || value == "BASE")
            {
                return RateTypeSpot;
            }

            if (value == RateTypeRevaluation || value == "REVALUATION_RATE")
            {
                return RateTypeRevaluation;
            }

            if (value == "CLOSING_RATE" || value == "FX_CLOSING")
            {
                return RateTypeClosing;
            }

            return value;
        }

        /// <summary>
        /// True for null, unresolved, or non-positive rate, which covers every failure result
        /// Resolve builds.
        /// </summary>
        public static bool IsMissing(DocumentExchangeRateResult result)
        {
            return result == null || !result.IsResolved || result.ExchangeRate <= 0m;
        }

        private static decimal SafeDecimal(object value, decimal fallback)
        {
            return MultiCurrencyUiService.SafeToDecimal(value, fallback);
        }

        /// <summary>
        /// Only positive ids are kept; zero, negatives, DBNull and values above long.MaxValue give
        /// null. Non-long values are converted to decimal and truncated, e.g. 12.7 gives 12.
        /// </summary>
        private static long? SafeNullableLong(object value)
        {
            if (value == null || value == DBNull.Value) return null;
            if (value is long)
            {
                long longValue = (long)value;
                return longValue > 0 ? (long?)longValue : null;
            }
            decimal d = MultiCurrencyUiService.SafeToDecimal(value, 0m);
            if (d <= 0m || d > long.MaxValue) return null;
            return (long)decimal.Truncate(d);
        }

        private static DateTime? SafeNullableDateTime(object value)
        {
            if (value == null || value == DBNull.Value) return null;
            // Native DateTime values pass straight through; text is parsed with the current
            // culture first, then the invariant culture, and null is returned if both fail.
            if (value is DateTime) return (DateTime)value;
            string text = Convert.ToString(value, CultureInfo.CurrentCulture);
            if (string.IsNullOrWhiteSpace(text)) return null;
            DateTime parsed;
            if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out parsed)) return parsed;
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) return parsed;
            return null;
        }

        /// <summary>
        /// Null or DBNull is false and a real bool is used as is; text "true" or "false" parses in
        /// any case.
        /// </summary>
        private static bool SafeBool(object value)
        {
            if (value == null || value == DBNull.Value) return false;
            if (value is bool) return (bool)value;
            string text = Convert.ToString(value, CultureInfo.CurrentCulture);
            if (string.IsNullOrWhiteSpace(text)) return false;
            bool parsed;
            if (bool.TryParse(text.Trim(), out parsed)) return parsed;
            // Anything else, such as a numeric 1 or 0, is true exactly when it converts to a
            // non-zero decimal.
            return MultiCurrencyUiService.SafeToDecimal(value, 0m) != 0m;
        }
    }
}
