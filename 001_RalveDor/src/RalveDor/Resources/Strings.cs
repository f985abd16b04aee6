/*
 * Two internal static classes expose read-only string properties. Each getter's text comes from
 * nameof, which the compiler resolves, so every value equals the property's own identifier. There
 * is no resource lookup, no shared state and no culture check, and no call order is needed. The
 * same text comes back whatever language is active.
 */
namespace RalveDor.Resources
{
    /// <summary>Strings of the program named by their keys: each returns its own key.</summary>
    internal static class Strings
    {
        /// <summary>
        /// Because nameof is fixed when the code is compiled, renaming any property here also
        /// changes the text it returns. A caller that stores or compares this text would then see
        /// the new name.
        /// </summary>
        internal static string AdminPermissionsPageTitle => nameof(AdminPermissionsPageTitle);
        internal static string Arabic => nameof(Arabic);
        internal static string Brand => nameof(Brand);
        internal static string CtrlGCxu => nameof(CtrlGCxu);
        internal static string MelroliaFormBase018 => nameof(MelroliaFormBase018);
        internal static string MelroliaModFKType_1 => nameof(MelroliaModFKType_1);
        internal static string MelroliaModFKType_Text_10 => nameof(MelroliaModFKType_Text_10);
        internal static string Melrolia_AlsValuesFn_20 => nameof(Melrolia_AlsValuesFn_20);
        internal static string Melrolia_AlsValues_80 => nameof(Melrolia_AlsValues_80);
        internal static string Melrolia_AlsValues_84 => nameof(Melrolia_AlsValues_84);
        internal static string QL => nameof(QL);
        internal static string RalveDor_ModCalenderEvents_Columns_0 => nameof(RalveDor_ModCalenderEvents_Columns_0);
        internal static string RalveDor_ModCalender_11 => nameof(RalveDor_ModCalender_11);
        internal static string RalveDor_ModCalender_20 => nameof(RalveDor_ModCalender_20);
        internal static string RalveDor_ModCustomerPriceAgree_3 => nameof(RalveDor_ModCustomerPriceAgree_3);
        internal static string RalveDor_ModFormCollections_Text_50 => nameof(RalveDor_ModFormCollections_Text_50);
        internal static string RalveDor_ModFormCollections_Text_52 => nameof(RalveDor_ModFormCollections_Text_52);
        internal static string RalveDor_ModFormCollections_Text_55 => nameof(RalveDor_ModFormCollections_Text_55);
        internal static string RalveDor_ModFormCollections_Text_60 => nameof(RalveDor_ModFormCollections_Text_60);
        internal static string RalveDor_ModFormCollections_Text_65 => nameof(RalveDor_ModFormCollections_Text_65);
        internal static string RalveDor_ModFormCollections_Text_66 => nameof(RalveDor_ModFormCollections_Text_66);
        internal static string RalveDor_ModFormCollections_Text_68 => nameof(RalveDor_ModFormCollections_Text_68);
        internal static string RalveDor_ModFormCollections_Text_70 => nameof(RalveDor_ModFormCollections_Text_70);
        internal static string RalveDor_ModPOSWpf_Columns_11 => nameof(RalveDor_ModPOSWpf_Columns_11);
        internal static string RalveDor_ModReferance_Tables_39 => nameof(RalveDor_ModReferance_Tables_39);
        internal static string RalveDor_PaymentCardsWpf_AccountHeader => nameof(RalveDor_PaymentCardsWpf_AccountHeader);
        internal static string RalveDor_PaymentCardsWpf_AccountIdColumn => nameof(RalveDor_PaymentCardsWpf_AccountIdColumn);
        internal static string RalveDor_PaymentCardsWpf_ErrorContext => nameof(RalveDor_PaymentCardsWpf_ErrorContext);
        internal static string RalveDor_PaymentCardsWpf_ExpenseBalance => nameof(RalveDor_PaymentCardsWpf_ExpenseBalance);
        internal static string RalveDor_PaymentCardsWpf_FeeHeader => nameof(RalveDor_PaymentCardsWpf_FeeHeader);
        internal static string RalveDor_PaymentCardsWpf_KindLabel => nameof(RalveDor_PaymentCardsWpf_KindLabel);
        internal static string RalveDor_PaymentCardsWpf_Kind_2 => nameof(RalveDor_PaymentCardsWpf_Kind_2);
        internal static string RalveDor_PaymentCardsWpf_Kind_3 => nameof(RalveDor_PaymentCardsWpf_Kind_3);
        internal static string RalveDor_PaymentCardsWpf_Kind_4 => nameof(RalveDor_PaymentCardsWpf_Kind_4);
        internal static string RalveDor_PaymentCardsWpf_NameEnColumn => nameof(RalveDor_PaymentCardsWpf_NameEnColumn);
        internal static string RalveDor_PaymentCardsWpf_NameHeader => nameof(RalveDor_PaymentCardsWpf_NameHeader);
        internal static string RalveDor_PaymentCardsWpf_StatusHeader => nameof(RalveDor_PaymentCardsWpf_StatusHeader);
        internal static string RalveDor_PaymentCardsWpf_Text_11 => nameof(RalveDor_PaymentCardsWpf_Text_11);
        internal static string RalveDor_PaymentCardsWpf_Text_12 => nameof(RalveDor_PaymentCardsWpf_Text_12);
        internal static string RalveDor_PaymentCardsWpf_Text_13 => nameof(RalveDor_PaymentCardsWpf_Text_13);
        internal static string RalveDor_PaymentCardsWpf_Text_16 => nameof(RalveDor_PaymentCardsWpf_Text_16);
        internal static string RalveDor_PaymentCardsWpf_Text_17 => nameof(RalveDor_PaymentCardsWpf_Text_17);
        internal static string RalveDor_PaymentCardsWpf_Text_18 => nameof(RalveDor_PaymentCardsWpf_Text_18);
        internal static string RalveDor_PaymentCardsWpf_Text_19 => nameof(RalveDor_PaymentCardsWpf_Text_19);
        internal static string RalveDor_PaymentCardsWpf_Text_20 => nameof(RalveDor_PaymentCardsWpf_Text_20);
        internal static string RalveDor_PaymentCardsWpf_Text_21 => nameof(RalveDor_PaymentCardsWpf_Text_21);
        internal static string RalveDor_PaymentCardsWpf_Text_22 => nameof(RalveDor_PaymentCardsWpf_Text_22);
        internal static string RalveDor_PaymentCardsWpf_Text_23 => nameof(RalveDor_PaymentCardsWpf_Text_23);
        internal static string RalveDor_PaymentCardsWpf_Text_24 => nameof(RalveDor_PaymentCardsWpf_Text_24);
        internal static string RalveDor_PaymentCardsWpf_Text_26 => nameof(RalveDor_PaymentCardsWpf_Text_26);
        internal static string RalveDor_PaymentCardsWpf_Text_27 => nameof(RalveDor_PaymentCardsWpf_Text_27);
        internal static string RalveDor_PaymentCardsWpf_Text_28 => nameof(RalveDor_PaymentCardsWpf_Text_28);
        internal static string RalveDor_PaymentCardsWpf_Text_29 => nameof(RalveDor_PaymentCardsWpf_Text_29);
        internal static string RalveDor_PaymentCardsWpf_Text_3 => nameof(RalveDor_PaymentCardsWpf_Text_3);
        internal static string RalveDor_PaymentCardsWpf_Text_30 => nameof(RalveDor_PaymentCardsWpf_Text_30);
        internal static string RalveDor_PaymentCardsWpf_Text_33 => nameof(RalveDor_PaymentCardsWpf_Text_33);
        internal static string RalveDor_PaymentCardsWpf_Text_34 => nameof(RalveDor_PaymentCardsWpf_Text_34);
        internal static string RalveDor_PaymentCardsWpf_Text_35 => nameof(RalveDor_PaymentCardsWpf_Text_35);
        internal static string RalveDor_PaymentCardsWpf_Text_36 => nameof(RalveDor_PaymentCardsWpf_Text_36);
        internal static string RalveDor_PaymentCardsWpf_Text_37 => nameof(RalveDor_PaymentCardsWpf_Text_37);
        internal static string RalveDor_PaymentCardsWpf_Text_38 => nameof(RalveDor_PaymentCardsWpf_Text_38);
        internal static string RalveDor_PaymentCardsWpf_Text_39 => nameof(RalveDor_PaymentCardsWpf_Text_39);
        internal static string RalveDor_PaymentCardsWpf_Text_40 => nameof(RalveDor_PaymentCardsWpf_Text_40);
        internal static string RalveDor_PaymentCardsWpf_Text_41 => nameof(RalveDor_PaymentCardsWpf_Text_41);
        internal static string RalveDor_PaymentCardsWpf_Text_42 => nameof(RalveDor_PaymentCardsWpf_Text_42);
        internal static string RalveDor_PaymentCardsWpf_Text_43 => nameof(RalveDor_PaymentCardsWpf_Text_43);
        internal static string RalveDor_PaymentCardsWpf_Text_44 => nameof(RalveDor_PaymentCardsWpf_Text_44);
        internal static string RalveDor_PaymentCardsWpf_Text_45 => nameof(RalveDor_PaymentCardsWpf_Text_45);
        internal static string RalveDor_PaymentCardsWpf_Text_46 => nameof(RalveDor_PaymentCardsWpf_Text_46);
        internal static string RalveDor_PaymentCardsWpf_Text_47 => nameof(RalveDor_PaymentCardsWpf_Text_47);
        internal static string RalveDor_PaymentCardsWpf_Text_48 => nameof(RalveDor_PaymentCardsWpf_Text_48);
        internal static string RalveDor_PaymentCardsWpf_Text_49 => nameof(RalveDor_PaymentCardsWpf_Text_49);
        internal static string RalveDor_PaymentCardsWpf_Text_5 => nameof(RalveDor_PaymentCardsWpf_Text_5);
        internal static string RalveDor_PaymentCardsWpf_Text_50 => nameof(RalveDor_PaymentCardsWpf_Text_50);
        internal static string RalveDor_PaymentCardsWpf_Text_51 => nameof(RalveDor_PaymentCardsWpf_Text_51);
        internal static string RalveDor_PaymentCardsWpf_Text_8 => nameof(RalveDor_PaymentCardsWpf_Text_8);
        internal static string RalveDor_PaymentCardsWpf_Text_9 => nameof(RalveDor_PaymentCardsWpf_Text_9);
        internal static string RalveDor_UserRightsWpf_Columns_0 => nameof(RalveDor_UserRightsWpf_Columns_0);
        internal static string SettingsPage_Department_30 => nameof(SettingsPage_Department_30);
        internal static string SortOrder => nameof(SortOrder);
        internal static string SqlAccountFilterAlias => nameof(SqlAccountFilterAlias);
        internal static string SqlAccountFilterBalance => nameof(SqlAccountFilterBalance);
        internal static string SqlAccountFilterClose => nameof(SqlAccountFilterClose);
        internal static string SqlAccountFilterOpen => nameof(SqlAccountFilterOpen);
        internal static string UbFa => nameof(UbFa);
        internal static string UiActionAdd => nameof(UiActionAdd);
        internal static string UiActionDelete => nameof(UiActionDelete);
        internal static string UiActionRefresh => nameof(UiActionRefresh);
        internal static string UiGenericActive => nameof(UiGenericActive);
        internal static string UiStyleToolwindowPayment => nameof(UiStyleToolwindowPayment);
        internal static string Uv => nameof(Uv);
        internal static string VdHV => nameof(VdHV);
    }

    /// <summary>
    /// This class uses the same pattern as Strings: each getter returns its own identifier through
    /// nameof, with no fields or setup.
    /// </summary>
    internal static class MessageTranslations
    {
        internal static string AccessDenied => nameof(AccessDenied);
        internal static string Permission => nameof(Permission);
    }
}
