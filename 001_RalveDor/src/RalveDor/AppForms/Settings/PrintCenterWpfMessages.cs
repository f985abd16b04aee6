/*
 * Supplies print center message keys as compile-time constants, each set by nameof to its own
 * identifier, so CopiesLabel holds "CopiesLabel". Renaming a member changes its value with it, and
 * because the members are const, code that uses them has the value compiled in. The class keeps no
 * state and needs no call order.
 */
namespace RalveDor.AppForms.Settings
{
    /// <summary>Hidden-string holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    internal static class PrintCenterWpfMessages
    {
        /// <summary>
        /// Distinct identifiers give distinct values, so no two constants here compare equal and
        /// each can serve as a unique key.
        /// </summary>
        internal const string ApplyCurrentReceiptButton = nameof(ApplyCurrentReceiptButton);
        internal const string CopiesLabel = nameof(CopiesLabel);
        /// <summary>
        /// Prefix and suffix members hold only their names, so DefaultRollPrinterPrefix + "P1" +
        /// DefaultRollPrinterSuffix gives "DefaultRollPrinterPrefixP1DefaultRollPrinterSuffix".
        /// </summary>
        internal const string DefaultRollPrinterPrefix = nameof(DefaultRollPrinterPrefix);
        internal const string DefaultRollPrinterSuffix = nameof(DefaultRollPrinterSuffix);
        internal const string GeneralSettingsLabel = nameof(GeneralSettingsLabel);
        internal const string InvoicesAtSameTimeText = nameof(InvoicesAtSameTimeText);
        internal const string LandscapeHint = nameof(LandscapeHint);
        internal const string LandscapeText = nameof(LandscapeText);
        internal const string LoadPrintersFailedToast = nameof(LoadPrintersFailedToast);
        internal const string MarginAndInfix = nameof(MarginAndInfix);
        internal const string MarginBottomLabel = nameof(MarginBottomLabel);
        internal const string MarginLeftLabel = nameof(MarginLeftLabel);
        /// <summary>
        /// Holds no digits or placeholders, only its name, so any range bounds joined with it
        /// appear beside that name in the result.
        /// </summary>
        internal const string MarginMustBeBetweenInfix = nameof(MarginMustBeBetweenInfix);
        internal const string MarginRightLabel = nameof(MarginRightLabel);
        internal const string MarginTopLabel = nameof(MarginTopLabel);
        internal const string MarginsLabel = nameof(MarginsLabel);
        /// <summary>
        /// Appending MmSuffix to "5" gives "5MmSuffix".
        /// </summary>
        internal const string MmSuffix = nameof(MmSuffix);
        internal const string MoveMouseLabel = nameof(MoveMouseLabel);
        internal const string MoveMouseText = nameof(MoveMouseText);
        internal const string NoPrinterForTest = nameof(NoPrinterForTest);
        internal const string NoPrinterSelectedNote = nameof(NoPrinterSelectedNote);
        internal const string PolicyLabelGeneral = nameof(PolicyLabelGeneral);
        internal const string PosTemplateLabel = nameof(PosTemplateLabel);
        internal const string PreviewBeforePrintHint = nameof(PreviewBeforePrintHint);
        internal const string PreviewBeforePrintText = nameof(PreviewBeforePrintText);
        internal const string PrinterConfiguredNotInstalledSuffix = nameof(PrinterConfiguredNotInstalledSuffix);
        internal const string PrinterLabel = nameof(PrinterLabel);
        internal const string PrinterNotInstalledNote = nameof(PrinterNotInstalledNote);
        internal const string PrinterNotInstalledSuffix = nameof(PrinterNotInstalledSuffix);
        internal const string PrinterNoteForProfile = nameof(PrinterNoteForProfile);
        /// <summary>
        /// Differs from PrinterNoteForProfile above even though both names start with PrinterNote,
        /// so the two values never match.
        /// </summary>
        internal const string PrinterNoteProfileKey = nameof(PrinterNoteProfileKey);
        internal const string PrinterSystemDefault = nameof(PrinterSystemDefault);
        internal const string PrinterWindowsDefault = nameof(PrinterWindowsDefault);
        internal const string ProductionOrdersLabel = nameof(ProductionOrdersLabel);
        internal const string ProductionOrdersText = nameof(ProductionOrdersText);
        internal const string ProfileLabel = nameof(ProfileLabel);
        internal const string ProfilesCardHint = nameof(ProfilesCardHint);
        internal const string ReceiptPrintersCardSubtitle = nameof(ReceiptPrintersCardSubtitle);
        internal const string ReceiptPrintersCardTitle = nameof(ReceiptPrintersCardTitle);
        internal const string ReceiptPrintersFieldLabel = nameof(ReceiptPrintersFieldLabel);
        internal const string ReceiptSettingsCardHint = nameof(ReceiptSettingsCardHint);
        internal const string ReceiptSettingsCardSubtitle = nameof(ReceiptSettingsCardSubtitle);
        internal const string ReceiptSettingsCardTitle = nameof(ReceiptSettingsCardTitle);
        internal const string RefreshPrintersButton = nameof(RefreshPrintersButton);
        /// <summary>
        /// With no braces in its text, string.Format(RefreshedCountFormat, 3) returns
        /// "RefreshedCountFormat", leaving the 3 unused.
        /// </summary>
        internal const string RefreshedCountFormat = nameof(RefreshedCountFormat);
        internal const string ResetFailed = nameof(ResetFailed);
        internal const string ResetTimeout = nameof(ResetTimeout);
        /// <summary>
        /// RollPrinterPrefix, RollPrinterInfix and RollPrinterSuffix are three separate names, so
        /// joining them gives "RollPrinterPrefixRollPrinterInfixRollPrinterSuffix" plus whatever
        /// values sit between.
        /// </summary>
        internal const string RollPrinterInfix = nameof(RollPrinterInfix);
        internal const string RollPrinterPrefix = nameof(RollPrinterPrefix);
        internal const string RollPrinterSuffix = nameof(RollPrinterSuffix);
        internal const string TestFailed = nameof(TestFailed);
        internal const string TestReceiptButton = nameof(TestReceiptButton);
        /// <summary>
        /// Like RefreshedCountFormat, this format text holds no placeholders, so string.Format
        /// returns it unchanged whatever arguments are passed.
        /// </summary>
        internal const string TestSubmittedFormat = nameof(TestSubmittedFormat);
        /// <summary>
        /// WriteFailedInfix and WriteFailedSuffix each hold only their names, so a message built
        /// from them shows both names around the inserted text.
        /// </summary>
        internal const string WriteFailedInfix = nameof(WriteFailedInfix);
        internal const string WriteFailedSuffix = nameof(WriteFailedSuffix);
    }
}
