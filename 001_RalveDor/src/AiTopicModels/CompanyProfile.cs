/*
 * Company-level settings: name, whether multiple currencies are allowed, and the base currency
 * code and names.
 */
namespace AiTopicModels
{
    internal sealed class CompanyProfile
    {
        public string CompanyName { get; set; }
        public bool AllowMultiCurrency { get; set; }
        public string BaseCurrencyCode { get; set; }
        public string BaseCurrencyName { get; set; }
        public string CurrNameFallback { get; set; }
    }
}
