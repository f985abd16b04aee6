using System;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    /// <summary>
    /// Resolution result for a sales/treasury document header.
    /// RateSource is stored for audit; ExchangeRateID links to the resolved
    /// table row when the rate came from the officially maintained exchange
    /// table — the link a later change to that table cannot silently rewrite.
    /// </summary>
    public sealed class ResolvedDocumentRate
    {
        public decimal Rate { get; set; }
        public string RateSource { get; set; }
        public long? ExchangeRateID { get; set; }
        public DateTime? ResolvedRateDate { get; set; }

        /// <summary>
        /// Only a positive rate is usable. A Missing result carries 0.
        /// </summary>
        public bool IsUsable
        {
            get { return Rate > 0m; }
        }
    }

    /// <summary>
    /// Invoice and voucher documents store ExchangeRate beside CurrencyID.
    /// A foreign-currency document without a positive saved rate is incomplete.
    /// </summary>
    public static class CurrencyRateContract
    {
        /// <summary>
        /// Fiscal numeric rates cannot be materialized from a missing base
        /// currency. Every document/report path sharing those rates therefore
        /// remains blocked until the base currency is restored.
        /// </summary>
        public static bool IsUsable(decimal rate, int currencyId, int baseCurrencyId)
        {
            // No currency, or the base currency itself, needs no rate. This check precedes the
            // missing-base check, so a document with no currency passes even without a base
            // currency.
            if (currencyId <= 0 || currencyId == baseCurrencyId)
                return true;

            if (baseCurrencyId <= 0)
                return false;

            return rate > 0m;
        }

        /// <summary>
        /// Canonical Arabic message used when the fiscal year's base currency
        /// is missing. Every save dialog and validation throw must agree on
        /// this exact sentence.
        /// </summary>
        public static string BuildMissingBaseCurrencyMessage()
        {
            return
                "لا يمكن تحديد العملة الأساسية للسنة المالية المحددة." + Environment.NewLine +
                "يجب تحديد عملة أساسية واحدة قبل الاعتماد على أسعار الصرف في حفظ الفواتير أو السندات أو التقارير أو العمليات المؤصلة." + Environment.NewLine +
                "فعّل معالجة رأس المال في الإعدادات ثم أعد المحاولة.";
        }

        public static InvalidOperationException BuildMissingBaseCurrency()
        {
            return MelroliaErrorHandling.MarkUserFacing(
                new InvalidOperationException(BuildMissingBaseCurrencyMessage()));
        }

        /// <summary>
        /// Returns the multiplier to apply: 1 for no currency or the base currency, otherwise the
        /// given rate unchanged, e.g. 3.75 stays 3.75. A foreign currency with a non-positive rate
        /// throws instead of defaulting to 1.
        /// </summary>
        public static decimal Effective(
            decimal rate,
            int currencyId,
            int baseCurrencyId,
            string currencyLabel = null,
            DateTime? rateDate = null)
        {
            if (currencyId <= 0 || currencyId == baseCurrencyId)
                return 1m;

            if (baseCurrencyId <= 0)
                throw BuildMissingBaseCurrency();

            if (rate > 0m)
                return rate;

            throw new InvalidOperationException(
                BuildMissingMessage(currencyId, currencyLabel, rateDate));
        }

        /// <summary>
        /// Resolution order: base currency at rate 1, then a positive supplied rate marked Manual,
        /// then the exchange-rate table. Base and Manual results carry no ExchangeRateID.
        /// </summary>
        public static ResolvedDocumentRate ResolveForDocument(
            DatabaseAccess db,
            decimal suppliedRate,
            int currencyId,
            int baseCurrencyId,
            DateTime rateDate,
            string rateType)
        {
            if (currencyId <= 0 || currencyId == baseCurrencyId)
            {
                return new ResolvedDocumentRate
                {
                    Rate = 1m,
                    RateSource = "Base",
                    ResolvedRateDate = rateDate.Date
                };
            }

            // Checked before the supplied rate, so a manual rate cannot bypass a missing base
            // currency.
            if (baseCurrencyId <= 0)
                throw BuildMissingBaseCurrency();

            if (suppliedRate > 0m)
            {
                return new ResolvedDocumentRate
                {
                    Rate = suppliedRate,
                    RateSource = "Manual",
                    ResolvedRateDate = rateDate.Date
                };
            }

            // With no database the table lookup is skipped and the result falls through to
            // Missing.
            if (db != null)
            {
                DocumentExchangeRateResult resolved = null;
                try
                {
                    resolved = new DocumentExchangeRateService(db).Resolve(
                        currencyId,
                        baseCurrencyId,
                        rateDate,
                        DocumentExchangeRateService.NormalizeRateType(rateType),
                        false);

                    // A lookup that returns without a positive rate falls through to Missing
                    // unless it is flagged LookupFailed below.
                    if (resolved != null && resolved.IsResolved && resolved.ExchangeRate > 0m)
                    {
                        return new ResolvedDocumentRate
                        {
                            Rate = resolved.ExchangeRate,
                            RateSource = resolved.RateSource,
                            ExchangeRateID = resolved.ExchangeRateID,
                            ResolvedRateDate = resolved.ResolvedRateDate
                        };
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the lookup, including rate-type normalization, is
                    // rethrown as a user-facing lookup failure with the original as inner
                    // exception.
                    throw BuildLookupFailure(
                        currencyId,
                        CurrencyLabel(db, currencyId),
                        rateDate,
                        ex);
                }

                // A lookup that failed without throwing is reported as a
                // failure, not as a missing rate.
                if (resolved != null && resolved.LookupFailed)
                {
                    throw BuildLookupFailure(
                        currencyId,
                        CurrencyLabel(db, currencyId),
                        rateDate,
                        null);
                }
            }

            // Rate 0 makes IsUsable false. Callers decide whether a missing rate blocks the save.
            return new ResolvedDocumentRate
            {
                Rate = 0m,
                RateSource = "Missing",
                ResolvedRateDate = null
            };
        }

        /// <summary>
        /// Arabic message for a rate-table query that failed. Distinct from the
        /// no-rate-found message on purpose: a failed query told users to enter
        /// the rate, which is exactly wrong when the rate table may not exist.
        /// </summary>
        public static string BuildLookupFailureMessage(
            int currencyId,
            string currencyLabel,
            DateTime? rateDate)
        {
            string name = string.IsNullOrWhiteSpace(currencyLabel)
                ? "العملة #" + currencyId
                : currencyLabel.Trim();

            string date = rateDate.HasValue
                ? rateDate.Value.ToString("yyyy-MM-dd")
                : "غير محدد";

            return
                "تعذّر قراءة جدول أسعار الصرف للعملة " + name + " بتاريخ " + date + "." + Environment.NewLine +
                "تعذّر تنفيذ الاستعلام عن سعر الصرف، ولم نتمكن من التأكد من عدم وجوده." + Environment.NewLine +
                "سيجري ربط الحساب الحالي بالعملة الأساسية/عملة الحساب، ويمكن تعديل السعر يدويًا من سعر الصرف.";
        }

        public static InvalidOperationException BuildLookupFailure(
            int currencyId,
            string currencyLabel,
            DateTime? rateDate,
            Exception inner)
        {
            string message = BuildLookupFailureMessage(currencyId, currencyLabel, rateDate);
            // Inner is null when the failure was reported through the result rather than thrown.
            var wrapped = inner == null
                ? new InvalidOperationException(message)
                : new InvalidOperationException(message, inner);
            return MelroliaErrorHandling.MarkUserFacing(wrapped);
        }

        /// <summary>
        /// Guards save paths that acted on a raw rate lookup (notably the
        /// journal-currency resolver) which could not distinguish a genuinely
        /// missing rate from a failed query.
        /// </summary>
        public static void EnsureLookupSucceededOrThrow(
            DocumentExchangeRateResult result,
            int currencyId,
            string currencyLabel,
            DateTime? rateDate)
        {
            if (result != null && result.LookupFailed)
            {
                throw BuildLookupFailure(currencyId, currencyLabel, rateDate, null);
            }
        }

        public static void EnsureUsableOrThrow(
            decimal rate,
            int currencyId,
            int baseCurrencyId,
            string currencyLabel = null,
            DateTime? rateDate = null)
        {
            if (IsUsable(rate, currencyId, baseCurrencyId))
                return;

            // IsUsable has already failed, so the foreign currency lacks either a base currency or
            // a positive rate. The base-currency case gets its own message.
            if (currencyId > 0 && currencyId != baseCurrencyId && baseCurrencyId <= 0)
                throw BuildMissingBaseCurrency();

            throw new InvalidOperationException(
                BuildMissingMessage(currencyId, currencyLabel, rateDate));
        }

        /// <summary>
        /// Arabic message for a document currency without an entered exchange
        /// rate. Exposed for callers/tests that format the message without
        /// performing a save or close.
        /// </summary>
        public static string BuildMissingMessage(
            int currencyId,
            string currencyLabel,
            DateTime? rateDate)
        {
            string name = string.IsNullOrWhiteSpace(currencyLabel)
                ? "العملة #" + currencyId
                : currencyLabel.Trim();

            string date = rateDate.HasValue
                ? rateDate.Value.ToString("yyyy-MM-dd")
                : "غير محدد";

            return
                "لا يتوفر سعر صرف للسند بعملة " + name + " بتاريخ " + date + "." + Environment.NewLine +
                "أدخل المبلغ بالعملة الأجنبية الأصلية وسعر الصرف اليدوي؛ عند توفر السعر سيُحسب المعادل وقت العرض أو السحب أو الإغلاق." + Environment.NewLine +
                "تبقى السندات المحاسبية والإغلاق والتقارير المؤصلة بالعملة الأساسية مقيدة إلى حين توفر أو إدخال سعر الصرف.";
        }

        public static string CurrencyLabel(DatabaseAccess db, int currencyId)
        {
            if (db == null || currencyId <= 0)
                return "العملة #" + currencyId;

            // A failed name query falls back to the id label instead of throwing. Other exception
            // types still propagate.
            try
            {
                object scalar = db.ExecuteScalar(
                    "SELECT CurrencyName FROM currencies WHERE CurrencyID = @currencyId;",
                    new[] { new MySqlParameter("@currencyId", MySqlDbType.Int32) { Value = currencyId } });

                string label = scalar == null || scalar == DBNull.Value
                    ? string.Empty
                    : Convert.ToString(scalar);

                return string.IsNullOrWhiteSpace(label)
                    ? "العملة #" + currencyId
                    : label.Trim();
            }
            catch (MySqlException)
            {
                return "العملة #" + currencyId;
            }
            catch (InvalidOperationException)
            {
                return "العملة #" + currencyId;
            }
        }

        /// <summary>
        /// Equals the rate Effective and ResolveForDocument return for the base currency.
        /// </summary>
        public const decimal SameCurrencyRate = 1m;
    }
}
