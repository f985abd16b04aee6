namespace RalveDor
{
    /// <summary>
    /// The table and column names of the company row. The columns double as the parameter names of
    /// the insert and update, and as the names CompanyPrintMedia reports a rejected image under.
    /// </summary>
    public partial class CompanyInfo
    {
        private const string FieldTableCompany = "company";
        private const string FieldCompanyId = "CompanyID";
        private const string FieldCompanyName = "CompanyName";
        private const string FieldAddress = "Address";
        private const string FieldPhone = "Phone";
        private const string FieldEmail = "Email";
        private const string FieldCurrencyName = "CurrName";
        private const string FieldActivity = "Activity";
        private const string FieldLogo = "Logo";
        private const string FieldStampImage = "StampImage";
        private const string FieldSignatureImage = "SignatureImage";
        private const string FieldSocialQr = "SocialQrImage";
        private const string FieldSocialQrImage = "SocialQrImage";
        private const string FieldBaseCurrencyId = "BaseCurrencyID";
        private const string FieldAllowMultiCurrency = "AllowMultiCurrency";
        private const string FieldRealizedFxGainAccId = "RealizedFxGainAccID";
        private const string FieldRealizedFxLossAccId = "RealizedFxLossAccID";
        private const string FieldUnrealizedFxGainAccId = "UnrealizedFxGainAccID";
        private const string FieldUnrealizedFxLossAccId = "UnrealizedFxLossAccID";
    }
}
