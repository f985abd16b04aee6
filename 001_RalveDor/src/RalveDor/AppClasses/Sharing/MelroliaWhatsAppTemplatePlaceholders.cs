namespace RalveDor.AppClasses.Sharing
{
    /// <summary>
    /// Placeholders the campaign fills: the account and customer names are the template
    /// placeholders of MelroliaWhatsAppTemplateService; the offer body has none there, so it is its
    /// own name.
    /// </summary>
    public static class MelroliaWhatsAppTemplatePlaceholders
    {
        public const string PartyName = "{{اسم_الحساب}}";
        public const string CustomerName = "{{اسم_الزبون}}";
        public const string OfferBody = nameof(OfferBody);
    }
}
