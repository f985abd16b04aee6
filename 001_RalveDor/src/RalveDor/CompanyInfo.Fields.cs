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

        /// <summary>The first company row (Data_Get_Current).</summary>
        private const string FirstOrDefaultCompanySql = "SELECT * FROM company ORDER BY CompanyID LIMIT 1";

        /// <summary>Hidden message names (as the hidden-string classes: each returns its own name).</summary>
        private const string FrmName_Company__Fun_insert_data__The_company_s_data_has_previously_been_entered = nameof(FrmName_Company__Fun_insert_data__The_company_s_data_has_previously_been_entered);
        private const string MM_General_MsgBox_Title = nameof(MM_General_MsgBox_Title);
    }
}
