/*
 * Each property returns its own identifier through nameof, so the text is always exactly the
 * property name. For example, Active yields Active. Renaming a property changes the text every
 * caller receives.
 */
namespace App
{
    /// <summary>Hidden message strings FrmExchangeRates reads from this resource class: each returns its own name; nothing is decoded.</summary>
    internal partial class ImageResources
    {
        /// <summary>
        /// nameof is a compile-time constant, so each read returns the same fixed string and costs
        /// no lookup.
        /// </summary>
        internal static string Active => nameof(Active);
        internal static string AddItem => nameof(AddItem);
        internal static string CheckDate => nameof(CheckDate);
        internal static string ConfirmDelete => nameof(ConfirmDelete);
        internal static string DataExists => nameof(DataExists);
        internal static string Date => nameof(Date);
        internal static string DeleteItem => nameof(DeleteItem);
        internal static string Edit => nameof(Edit);
        internal static string Id => nameof(Id);
        internal static string No => nameof(No);
        internal static string NoData => nameof(NoData);
        internal static string NoSelectForm => nameof(NoSelectForm);
        internal static string NotActive => nameof(NotActive);
        internal static string NotAuthorized => nameof(NotAuthorized);
        internal static string ThisForm => nameof(ThisForm);
        internal static string UGroupName => nameof(UGroupName);
        internal static string UpdateItem => nameof(UpdateItem);
        internal static string Yes => nameof(Yes);
        internal static string txtInformtion => nameof(txtInformtion);
    }
}
