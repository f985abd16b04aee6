/*
 * Holds one configured payment method, with its settlement and fee accounts, fee rates and
 * reference, terminal, cash-drawer and change-return flags. ToString returns MethodName, so a list
 * that shows items by their ToString text shows the method name.
 */
using RalveDor.AppClasses;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Invoice
{
    public sealed class MelroliaPaymentMethodInfo
    {
        public int PaymentMethodID { get; set; }
        public string MethodCode { get; set; } = string.Empty;
        public string MethodName { get; set; } = string.Empty;
        /// <summary>
        /// Starts as Other until a kind is assigned. IsActive likewise starts as true.
        /// </summary>
        public string MethodKind { get; set; } = MelroliaPaymentMethodKind.Other;
        public int SettlementAccountID { get; set; }
        public int FeeAccountID { get; set; }
        public string SettlementAccountName { get; set; } = string.Empty;
        public decimal FeePercent { get; set; }
        public decimal FeeFixed { get; set; }
        public bool RequiresReference { get; set; }
        public bool RequiresTerminal { get; set; }
        public bool IsCashDrawer { get; set; }
        public bool AllowChangeReturn { get; set; }
        public int DisplayOrder { get; set; }
        public bool IsActive { get; set; } = true;

        public override string ToString()
        {
            return MethodName;
        }
    }

    /// <summary>Kinds a payment method is stored as ("Cash" as the invoice screen writes it).</summary>
    public static class MelroliaPaymentMethodKind
    {
        public const string Cash = "Cash";
        public const string Other = "Other";
    }
}
