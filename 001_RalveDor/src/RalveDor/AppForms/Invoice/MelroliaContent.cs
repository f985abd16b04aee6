/*
 * Holds the fixed text keys that the invoice screens pass around instead of literal strings. Every
 * constant is set with nameof, so its value is exactly its own identifier: renaming a constant
 * changes the string it carries, and any stored or compared copy of the old text will then stop
 * matching. The keys fall into families by prefix: buttons, grid columns, document titles,
 * headers, messages, the PurLnd set and the Wac set. Callers read them as compile-time constants,
 * so they can appear in switch cases and attribute arguments.
 */
namespace RalveDor.AppForms.Invoice
{
    /// <summary>Hidden strings named by the callers: each member returns its own name; nothing is decoded.</summary>
    public static class MelroliaContent
    {
        /// <summary>
        /// The value is "BtnClose". The same holds for every member below: the value equals the
        /// name, letter for letter and with the same case.
        /// </summary>
        public const string BtnClose = nameof(BtnClose);
        public const string BtnDate = nameof(BtnDate);
        public const string ColAmount = nameof(ColAmount);
        public const string ColId = nameof(ColId);
        public const string ColIsGroup = nameof(ColIsGroup);
        public const string ColItem = nameof(ColItem);
        public const string ColNotes = nameof(ColNotes);
        public const string ColQty = nameof(ColQty);
        /// <summary>
        /// The Doc keys name document titles and one build failure. They differ from each other
        /// only by their suffix, so a typo in the identifier gives a new, distinct value rather
        /// than a compile error wherever the text is compared as a string.
        /// </summary>
        public const string DocDiscountPlansTitle = nameof(DocDiscountPlansTitle);
        public const string DocInstallmentsPlanTitle = nameof(DocInstallmentsPlanTitle);
        public const string DocInvoiceReviewBuildFailed = nameof(DocInvoiceReviewBuildFailed);
        public const string DocInvoiceReviewTitle = nameof(DocInvoiceReviewTitle);
        public const string HdrDate = nameof(HdrDate);
        public const string HdrNotes = nameof(HdrNotes);
        public const string InvoiceTraceSourceShell = nameof(InvoiceTraceSourceShell);
        public const string MsgMemberStatusTitle = nameof(MsgMemberStatusTitle);
        public const string MsgNoAccess = nameof(MsgNoAccess);
        public const string PaidLabelStatus = nameof(PaidLabelStatus);
        public const string PrintShellSurfaceFailTitle = nameof(PrintShellSurfaceFailTitle);
        /// <summary>
        /// The PurLnd family keeps to one naming scheme. Btn keys are buttons, Col keys are grid
        /// columns, Field keys are input captions and Status keys are row states. The rest are
        /// messages and labels.
        /// </summary>
        public const string PurLndAdjustBase = nameof(PurLndAdjustBase);
        public const string PurLndAlreadyUndone = nameof(PurLndAlreadyUndone);
        public const string PurLndBasisQty = nameof(PurLndBasisQty);
        public const string PurLndBasisValue = nameof(PurLndBasisValue);
        public const string PurLndBlocked = nameof(PurLndBlocked);
        public const string PurLndBtnPost = nameof(PurLndBtnPost);
        public const string PurLndBtnPreview = nameof(PurLndBtnPreview);
        public const string PurLndBtnUndo = nameof(PurLndBtnUndo);
        public const string PurLndColCharge = nameof(PurLndColCharge);
        public const string PurLndColCode = nameof(PurLndColCode);
        public const string PurLndColCogs = nameof(PurLndColCogs);
        public const string PurLndColCogsPart = nameof(PurLndColCogsPart);
        public const string PurLndColInventory = nameof(PurLndColInventory);
        public const string PurLndColInventoryPart = nameof(PurLndColInventoryPart);
        public const string PurLndColItem = nameof(PurLndColItem);
        public const string PurLndColQty = nameof(PurLndColQty);
        public const string PurLndColReason = nameof(PurLndColReason);
        public const string PurLndColShare = nameof(PurLndColShare);
        public const string PurLndColStatus = nameof(PurLndColStatus);
        public const string PurLndFieldAmount = nameof(PurLndFieldAmount);
        public const string PurLndFieldBasis = nameof(PurLndFieldBasis);
        public const string PurLndFieldCreditAccount = nameof(PurLndFieldCreditAccount);
        public const string PurLndInfo = nameof(PurLndInfo);
        public const string PurLndInvalidAmount = nameof(PurLndInvalidAmount);
        /// <summary>
        /// The Prefix and Suffix keys form a pair, so a caller needs both values to build one
        /// confirmation text.
        /// </summary>
        public const string PurLndPostConfirmPrefix = nameof(PurLndPostConfirmPrefix);
        public const string PurLndPostConfirmSuffix = nameof(PurLndPostConfirmSuffix);
        public const string PurLndSelectCredit = nameof(PurLndSelectCredit);
        public const string PurLndSelectDoc = nameof(PurLndSelectDoc);
        public const string PurLndSelectedDocLabel = nameof(PurLndSelectedDocLabel);
        public const string PurLndShareCol = nameof(PurLndShareCol);
        public const string PurLndStatusPosted = nameof(PurLndStatusPosted);
        public const string PurLndStatusPreview = nameof(PurLndStatusPreview);
        public const string PurLndTitlePrefix = nameof(PurLndTitlePrefix);
        public const string PurLndTotalCogsLabel = nameof(PurLndTotalCogsLabel);
        public const string PurLndTotalInventoryLabel = nameof(PurLndTotalInventoryLabel);
        public const string PurLndUndoConfirm = nameof(PurLndUndoConfirm);
        public const string PurLndUndoConfirmTitle = nameof(PurLndUndoConfirmTitle);
        public const string PurLndUndoHint = nameof(PurLndUndoHint);
        /// <summary>
        /// The Wac keys are column names, separate from the PurLnd column keys just above, so
        /// changing one family leaves the other's values unchanged.
        /// </summary>
        public const string WacColCogs = nameof(WacColCogs);
        public const string WacColInventory = nameof(WacColInventory);
    }
}
