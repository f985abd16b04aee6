/*
 * Gathers the text keys for a cash-versus-credit report as constants whose values are their own
 * identifiers, so every value is distinct and reads exactly like its member name.
 */
namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>Hidden-string holder named by FrmCashVsCreditWpf.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class MelroliaReportTextDefinitions
    {
        /// <summary>
        /// Renaming a member changes its value as well, since nameof takes the value from the
        /// identifier at compile time.
        /// </summary>
        internal const string AllUsersOption = nameof(AllUsersOption);
        internal const string AreaField = nameof(AreaField);
        internal const string AreaLabel = nameof(AreaLabel);
        internal const string CaptionField = nameof(CaptionField);
        /// <summary>
        /// The CashVsCredit members split into file prefix, load failure message, title, title
        /// prefix and window title, five different values rather than one title reused.
        /// </summary>
        internal const string CashVsCreditFilePrefix = nameof(CashVsCreditFilePrefix);
        internal const string CashVsCreditLoadFailedMessage = nameof(CashVsCreditLoadFailedMessage);
        internal const string CashVsCreditTitle = nameof(CashVsCreditTitle);
        internal const string CashVsCreditTitlePrefix = nameof(CashVsCreditTitlePrefix);
        internal const string CashVsCreditWindowTitle = nameof(CashVsCreditWindowTitle);
        /// <summary>
        /// Field, FieldLabel and Label members form related sets, as CostField, CostFieldLabel and
        /// CostLabel do; each is its own value, so a field key never equals its label key.
        /// </summary>
        internal const string CostField = nameof(CostField);
        internal const string CostFieldLabel = nameof(CostFieldLabel);
        internal const string CostLabel = nameof(CostLabel);
        /// <summary>
        /// DateFormat, DateSeparator, QuantityNumberFormat and WholeNumberFormat hold their
        /// identifier text like every other member here.
        /// </summary>
        internal const string DateFormat = nameof(DateFormat);
        internal const string DateSeparator = nameof(DateSeparator);
        internal const string DocumentTypeIdAlias = nameof(DocumentTypeIdAlias);
        internal const string DocumentTypeNameAlias = nameof(DocumentTypeNameAlias);
        internal const string FiscalYearLabel = nameof(FiscalYearLabel);
        internal const string GrandKey = nameof(GrandKey);
        internal const string InvoicesCountLabel = nameof(InvoicesCountLabel);
        internal const string InvoicesField = nameof(InvoicesField);
        internal const string NetAmountField = nameof(NetAmountField);
        internal const string NetAmountLabel = nameof(NetAmountLabel);
        /// <summary>
        /// NoDataHint, NoDataTitle and NoPrintDataMessage are three separate keys for the no-data
        /// states.
        /// </summary>
        internal const string NoDataHint = nameof(NoDataHint);
        internal const string NoDataTitle = nameof(NoDataTitle);
        internal const string NoPrintDataMessage = nameof(NoPrintDataMessage);
        internal const string PayModeLabel = nameof(PayModeLabel);
        internal const string PayModeSubtitleLabel = nameof(PayModeSubtitleLabel);
        internal const string ProfitField = nameof(ProfitField);
        internal const string ProfitFieldLabel = nameof(ProfitFieldLabel);
        internal const string QuantityNumberFormat = nameof(QuantityNumberFormat);
        internal const string SalesmanColumn = nameof(SalesmanColumn);
        internal const string SalesmanLabel = nameof(SalesmanLabel);
        /// <summary>
        /// ServiceCompanyCostNote and ServiceCompanyCostTooltip share a stem but are distinct
        /// values.
        /// </summary>
        internal const string ServiceCompanyCostNote = nameof(ServiceCompanyCostNote);
        internal const string ServiceCompanyCostTooltip = nameof(ServiceCompanyCostTooltip);
        internal const string SubtitleSeparator = nameof(SubtitleSeparator);
        internal const string TypeLabel = nameof(TypeLabel);
        internal const string TypeSubtitleLabel = nameof(TypeSubtitleLabel);
        internal const string WholeNumberFormat = nameof(WholeNumberFormat);
    }
}
