/*
 * Builds a CompanyPrintMedia from the company record by copying three image byte arrays from a
 * loaded CompanyInfo.
 */
namespace RalveDor.Classes
{
    public sealed partial class CompanyPrintMedia
    {
        /// <summary>The company row's print images, read through CompanyInfo.Data_Get.</summary>
        public static CompanyPrintMedia Load()
        {
            var company = new CompanyInfo();
            // Data_Get has to run before the copy below, or the images are whatever a new
            // CompanyInfo starts with.
            company.Data_Get();
            return new CompanyPrintMedia
            {
                StampImage = company.StampImage,
                SignatureImage = company.SignatureImage,
                SocialQrImage = company.SocialQrImage
            };
        }
    }
}
