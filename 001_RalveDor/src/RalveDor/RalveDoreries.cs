/*
 * Gives the item category code its fixed text through one nested class, ItemCategory, whose
 * members come in two shapes: methods that take any arguments, and constants. Every value is the
 * member's own identifier via nameof, so values are distinct within the class and follow a rename.
 */
namespace RalveDor
{
    /// <summary>Hidden strings named by the callers: each member returns its own name; nothing is decoded.</summary>
    public static class RalveDoreries
    {
        public static class ItemCategory
        {
            /// <summary>
            /// The params arguments are never read, so each method returns the same text for any
            /// arguments, including none or null.
            /// </summary>
            public static string CountChildren(params object[] args) => nameof(CountChildren);
            public static string Delete(params object[] args) => nameof(Delete);
            /// <summary>
            /// These constants are copied into each caller when it compiles, whereas the methods
            /// above are called at run time.
            /// </summary>
            public const string DeleteBlockedActionMessage = nameof(DeleteBlockedActionMessage);
            public const string DeleteBlockedByChildMessage = nameof(DeleteBlockedByChildMessage);
            public const string DeleteBlockedByItemsMessage = nameof(DeleteBlockedByItemsMessage);
            public const string DeleteEntityType = nameof(DeleteEntityType);
            public const string DeleteReason = nameof(DeleteReason);
            /// <summary>
            /// The four DirtyReason values differ from one another, so a stored reason matches at
            /// most one of them.
            /// </summary>
            public const string DirtyReasonDelete = nameof(DirtyReasonDelete);
            public const string DirtyReasonInsert = nameof(DirtyReasonInsert);
            public const string DirtyReasonQuickAdd = nameof(DirtyReasonQuickAdd);
            public const string DirtyReasonUpdate = nameof(DirtyReasonUpdate);
            public static string ExistsByName(params object[] args) => nameof(ExistsByName);
            public static string ExistsByNameAndIdNot(params object[] args) => nameof(ExistsByNameAndIdNot);
            public static string ExistsInItems(params object[] args) => nameof(ExistsInItems);
            public static string GetAll(params object[] args) => nameof(GetAll);
            public static string GetById(params object[] args) => nameof(GetById);
            public const string InfoTitle = nameof(InfoTitle);
            public static string Insert(params object[] args) => nameof(Insert);
            public const string ParamId = nameof(ParamId);
            public const string ParamName = nameof(ParamName);
            public const string QuickAddFailedContext = nameof(QuickAddFailedContext);
            public const string QuickAddFailedMessage = nameof(QuickAddFailedMessage);
            public const string QuickAddFailedTitle = nameof(QuickAddFailedTitle);
            public static string Update(params object[] args) => nameof(Update);
        }
    }
}
