/*
 * Base for statement print requests: it keeps the chosen template and company name, derives the
 * official flag from the template, and maps a form's integer choice onto a template.
 */
namespace RalveDor.AppReports.Builders
{
    public abstract class StatementPrintRequest
    {
        protected StatementPrintRequest(StatementPrintTemplate template, string companyName)
        {

            this.Template = template;
            this.CompanyName = companyName;

        }
        public StatementPrintTemplate Template { get; }
        public bool IsOfficial => this.Template == StatementPrintTemplate.Official;

        public string CompanyName { get; }



        public static string CurrentCompanyName => App.AppSettings2.Default.ComName;

        #region UI Mapping

        /// <summary>
        /// Only 2 maps to Official; every other value, such as 0, 1 or 3, gives Analytical.
        /// </summary>
        public static StatementPrintTemplate FromFormTemplate(int formTemplateValue)
        {
            return formTemplateValue == 2
                ? StatementPrintTemplate.Official
                : StatementPrintTemplate.Analytical;
        }

        #endregion
    }
}
