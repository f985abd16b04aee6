/*
 * Holds string constants whose value is each constant's own identifier, produced by nameof, so a
 * caller gets exactly the member name as text. Because they are compile-time constants, their text
 * is built into the code that uses them, and renaming a member changes its value too.
 */
namespace RalveDor.AppForms.Partner
{
    /// <summary>Hidden-string holder named by FrmAccountCategory.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class UiMessages
    {
        /// <summary>
        /// Each member follows the same pattern, so a new one is declared as nameof of itself.
        /// Nothing here maps a name to any other text.
        /// </summary>
        internal const string AccCatDi_Q1C_2831e50c = nameof(AccCatDi_Q1C_2831e50c);
        internal const string AccCatDi_qhy_5f22f715 = nameof(AccCatDi_qhy_5f22f715);
        internal const string Cat_4eG_487c20d0 = nameof(Cat_4eG_487c20d0);
        internal const string Cat_8F5_a80eae14 = nameof(Cat_8F5_a80eae14);
        internal const string Cat_Ken_4c4a231f = nameof(Cat_Ken_4c4a231f);
        internal const string Cat_MU5_cec11c4d = nameof(Cat_MU5_cec11c4d);
        internal const string Cat_Oci_18359ca0 = nameof(Cat_Oci_18359ca0);
        internal const string Cat_Q1C_f3317b46 = nameof(Cat_Q1C_f3317b46);
        internal const string Cat_UqT_0dbe3f09 = nameof(Cat_UqT_0dbe3f09);
        internal const string Cat_gdK_b3cf409f = nameof(Cat_gdK_b3cf409f);
        internal const string Cat_kJZ_2272dcf9 = nameof(Cat_kJZ_2272dcf9);
        internal const string Cat_urM_2e3e9bad = nameof(Cat_urM_2e3e9bad);
        internal const string Cat_xUF_6851f838 = nameof(Cat_xUF_6851f838);
        internal const string CloseFy_ByQn_5b465a3a = nameof(CloseFy_ByQn_5b465a3a);
        internal const string Dlg_Idq_350d6fa1 = nameof(Dlg_Idq_350d6fa1);
        internal const string Dlg_InB_2D62DF4F = nameof(Dlg_InB_2D62DF4F);
        internal const string Dlg_kEC_270f8649 = nameof(Dlg_kEC_270f8649);
        internal const string Dlg_n3y_100953af = nameof(Dlg_n3y_100953af);
        internal const string Generic_Drz_9ec82565 = nameof(Generic_Drz_9ec82565);
        internal const string ItmBal_N45_150ba36a = nameof(ItmBal_N45_150ba36a);
    }
}
