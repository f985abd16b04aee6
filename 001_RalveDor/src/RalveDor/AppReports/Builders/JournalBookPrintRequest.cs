/*
 * Extends a statement print request with a subtitle, passing template and company name to the
 * base.
 */
namespace RalveDor.AppReports.Builders
{
    public sealed class JournalBookPrintRequest : StatementPrintRequest
    {
        public JournalBookPrintRequest(StatementPrintTemplate template, string subTitle, string companyName)
            : base(template, companyName)
        {
            SubTitle = subTitle;
        }

        /// <summary>
        /// Set only in the constructor and stored unchecked, so it can be null or empty.
        /// </summary>
        public string SubTitle { get; }
    }
}
