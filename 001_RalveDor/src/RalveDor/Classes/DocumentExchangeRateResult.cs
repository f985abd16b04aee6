/*
 * Holds the outcome of resolving an exchange rate for a currency against a base currency on a
 * requested date; MultiCurrencyUiService returns it from ResolveDocumentExchangeRate and reads its
 * ExchangeRate.
 */
using System;
using RalveDor.Classes;

namespace RalveDor.Classes
{
    public sealed class DocumentExchangeRateResult
    {
        public long? ExchangeRateID { get; set; }

        public int CurrencyID { get; set; }
        public int BaseCurrencyID { get; set; }
        public DateTime RequestedDate { get; set; }
        public DateTime? ResolvedRateDate { get; set; }
        public string RateType { get; set; }
        public string RateSource { get; set; }
        public string Source { get; set; }
        public bool IsManual { get; set; }
        public bool IsReverse { get; set; }
        public bool IsResolved { get; set; }
        public decimal ExchangeRate { get; set; }
        public string UserMessage { get; set; }

        public bool LookupFailed { get; set; }

        /// <summary>
        /// True only when both IDs are positive and equal: 3 and 3 gives true, while 0 and 0 gives
        /// false.
        /// </summary>
        public bool IsBaseCurrency { get { return CurrencyID > 0 && BaseCurrencyID > 0 && CurrencyID == BaseCurrencyID; } }
    }
}
