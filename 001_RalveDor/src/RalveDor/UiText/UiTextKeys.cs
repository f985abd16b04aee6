/*
 * Gathers the text keys of the installments screens and one shared cancel button as const strings,
 * usable in switch labels and attribute arguments as well as at run time. Every value equals its
 * member name, so each key is distinct, and a rename also changes the key string. Members are kept
 * in ordinal string order.
 */
namespace RalveDor.UiText
{
    /// <summary>Hidden strings named by the callers: each member returns its own name; nothing is decoded.</summary>
    public static class UiTextKeys
    {
        /// <summary>
        /// ButtonsCancel is the only key without the Installments prefix.
        /// </summary>
        public const string ButtonsCancel = nameof(ButtonsCancel);
        /// <summary>
        /// Keys with the InstallmentsCol prefix come first among the Installments keys. Then come
        /// the InstallmentsDlg keys, then the plain InstallmentsHint, then the InstallmentsKpi
        /// keys, and last InstallmentsPrintPreviewBtn, as ordinal order places them.
        /// </summary>
        public const string InstallmentsColAmountBC = nameof(InstallmentsColAmountBC);
        public const string InstallmentsColDue = nameof(InstallmentsColDue);
        public const string InstallmentsColOverdueDays = nameof(InstallmentsColOverdueDays);
        public const string InstallmentsColPaid = nameof(InstallmentsColPaid);
        public const string InstallmentsColRemaining = nameof(InstallmentsColRemaining);
        public const string InstallmentsColSeq = nameof(InstallmentsColSeq);
        public const string InstallmentsColState = nameof(InstallmentsColState);
        public const string InstallmentsDlgBtnRebuild = nameof(InstallmentsDlgBtnRebuild);
        public const string InstallmentsDlgBtnSaveApply = nameof(InstallmentsDlgBtnSaveApply);
        public const string InstallmentsDlgDefaultsMissing = nameof(InstallmentsDlgDefaultsMissing);
        public const string InstallmentsDlgFirstDue = nameof(InstallmentsDlgFirstDue);
        public const string InstallmentsDlgInterest = nameof(InstallmentsDlgInterest);
        public const string InstallmentsDlgInterestBase = nameof(InstallmentsDlgInterestBase);
        public const string InstallmentsDlgManualHint = nameof(InstallmentsDlgManualHint);
        public const string InstallmentsDlgManualInterestBtn = nameof(InstallmentsDlgManualInterestBtn);
        public const string InstallmentsDlgManualInterestNotAllowed = nameof(InstallmentsDlgManualInterestNotAllowed);
        public const string InstallmentsDlgManualInterestRequiresSupervisor = nameof(InstallmentsDlgManualInterestRequiresSupervisor);
        public const string InstallmentsDlgMonthsCount = nameof(InstallmentsDlgMonthsCount);
        public const string InstallmentsDlgMonthsRequired = nameof(InstallmentsDlgMonthsRequired);
        public const string InstallmentsDlgNothingToPrint = nameof(InstallmentsDlgNothingToPrint);
        public const string InstallmentsDlgPrintFailed = nameof(InstallmentsDlgPrintFailed);
        public const string InstallmentsDlgPrintSubTitle = nameof(InstallmentsDlgPrintSubTitle);
        public const string InstallmentsDlgPrintTitle = nameof(InstallmentsDlgPrintTitle);
        public const string InstallmentsDlgProfile = nameof(InstallmentsDlgProfile);
        public const string InstallmentsDlgProfileNone = nameof(InstallmentsDlgProfileNone);
        public const string InstallmentsDlgProfilesLoadFailed = nameof(InstallmentsDlgProfilesLoadFailed);
        public const string InstallmentsDlgRebalanceFailed = nameof(InstallmentsDlgRebalanceFailed);
        /// <summary>
        /// The Round keys follow text order, not numeric order: "1000" sorts before "10000", which
        /// sorts before "250", because characters are compared one at a time. A key added here
        /// should follow the same rule.
        /// </summary>
        public const string InstallmentsDlgRound1000 = nameof(InstallmentsDlgRound1000);
        public const string InstallmentsDlgRound10000 = nameof(InstallmentsDlgRound10000);
        public const string InstallmentsDlgRound250 = nameof(InstallmentsDlgRound250);
        public const string InstallmentsDlgRound25000 = nameof(InstallmentsDlgRound25000);
        public const string InstallmentsDlgRound500 = nameof(InstallmentsDlgRound500);
        public const string InstallmentsDlgRound5000 = nameof(InstallmentsDlgRound5000);
        /// <summary>
        /// RoundNone sorts before Rounding because upper-case N comes before lower-case i in
        /// ordinal order.
        /// </summary>
        public const string InstallmentsDlgRoundNone = nameof(InstallmentsDlgRoundNone);
        public const string InstallmentsDlgRounding = nameof(InstallmentsDlgRounding);
        public const string InstallmentsDlgRowCountMismatch = nameof(InstallmentsDlgRowCountMismatch);
        public const string InstallmentsDlgSummaryLine = nameof(InstallmentsDlgSummaryLine);
        public const string InstallmentsDlgTitle = nameof(InstallmentsDlgTitle);
        public const string InstallmentsDlgTotalMismatch = nameof(InstallmentsDlgTotalMismatch);
        public const string InstallmentsHint = nameof(InstallmentsHint);
        public const string InstallmentsKpiOverdue = nameof(InstallmentsKpiOverdue);
        public const string InstallmentsKpiPaid = nameof(InstallmentsKpiPaid);
        /// <summary>
        /// InstallmentsKpiPair sits among the other Kpi keys in its alphabetical place, between
        /// Paid and Remaining.
        /// </summary>
        public const string InstallmentsKpiPair = nameof(InstallmentsKpiPair);
        public const string InstallmentsKpiRemaining = nameof(InstallmentsKpiRemaining);
        public const string InstallmentsKpiTotal = nameof(InstallmentsKpiTotal);
        public const string InstallmentsPrintPreviewBtn = nameof(InstallmentsPrintPreviewBtn);
    }
}
