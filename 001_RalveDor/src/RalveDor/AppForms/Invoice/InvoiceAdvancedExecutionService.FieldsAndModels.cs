/*
 * Holds the shared state and helpers for one part of a partial service class: null-tolerant
 * readers that pull typed values out of DataRow columns, the collaborator services, the caches and
 * working collections, and small private models for advances, item availability, payment
 * settlement lines, cost-center totals and ledger entries. Every cache and collection is an
 * instance field, so its contents last as long as one service object, and separate instances do
 * not share them. The movement column list and the payment tolerance are static and shared by all
 * instances.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace RalveDor.AppForms.Invoice
{
    public sealed partial class InvoiceAdvancedExecutionService
    {
        /// <summary>
        /// Returns 0 when the row is null, is not attached to a table, lacks the column, or holds
        /// DBNull, so a missing value and a stored 0 look the same. Convert.ToInt32 rounds to even,
        /// so a stored decimal 2.5 becomes 2 and 3.5 becomes 4, and non-numeric text throws.
        /// </summary>
        private static int GetIntColumn(DataRow row, string column)
        {
            if (row != null && row.Table != null && row.Table.Columns.Contains(column) && row[column] != DBNull.Value)
            {
                return Convert.ToInt32(row[column]);
            }
            return 0;
        }

        /// <summary>
        /// Uses the same guard chain as GetIntColumn and returns zero in every missing case.
        /// Convert.ToDecimal throws on text it cannot parse.
        /// </summary>
        private static decimal GetDecimalColumn(DataRow row, string column)
        {
            if (row != null && row.Table != null && row.Table.Columns.Contains(column) && row[column] != DBNull.Value)
            {
                return Convert.ToDecimal(row[column]);
            }
            return decimal.Zero;
        }

        /// <summary>
        /// Short-circuits to false before conversion, so a null row, a detached row, a missing
        /// column, a DBNull and a stored false all give false.
        /// </summary>
        private static bool GetBoolColumn(DataRow row, string column)
        {
            return row != null && row.Table != null && row.Table.Columns.Contains(column) && row[column] != DBNull.Value && Convert.ToBoolean(row[column]);
        }

        /// <summary>
        /// The null-coalesce keeps the result non-null even if the conversion yields null, so
        /// callers never need a null check.
        /// </summary>
        private static string GetStringColumn(DataRow row, string column)
        {
            if (row != null && row.Table != null && row.Table.Columns.Contains(column) && row[column] != DBNull.Value)
            {
                return Convert.ToString(row[column]) ?? string.Empty;
            }
            return string.Empty;
        }

        /// <summary>
        /// Each collaborator is created along with the service instance, not injected.
        /// </summary>
        private readonly InvoiceItemBehaviorResolverService _resolver = new InvoiceItemBehaviorResolverService();
        private readonly Settings.PostingAccountSettingsService _postingSettings = new Settings.PostingAccountSettingsService();
        private readonly Projects.ProjectAccountResolver _projectAccountResolver = new Projects.ProjectAccountResolver();
        private readonly Projects.ProjectCostCenterValidationService _projectCostCenterValidator = new Projects.ProjectCostCenterValidationService();
        private readonly List<string> _warnings = new List<string>();
        /// <summary>
        /// The caches below are keyed by id and are filled while this instance is used. They are
        /// never reset in this part, so a long-lived instance keeps earlier lookups.
        /// </summary>
        private readonly Dictionary<int, bool> _projectCenterCache = new Dictionary<int, bool>();
        private readonly Dictionary<long, bool> _billableProjectCache = new Dictionary<long, bool>();
        /// <summary>
        /// The ordinal comparer matches keys character by character, so keys that differ only in
        /// letter case are different entries.
        /// </summary>
        private readonly Dictionary<string, decimal> _componentLayerUnitCost = new Dictionary<string, decimal>(StringComparer.Ordinal);
        private readonly HashSet<int> _matchedCostAccounts = new HashSet<int>();
        /// <summary>
        /// Keyed by the DataRow object itself, so a different row that holds the same values is a
        /// separate key.
        /// </summary>
        private readonly Dictionary<DataRow, decimal> _advanceRateShareByRow = new Dictionary<DataRow, decimal>();
        /// <summary>
        /// The only collection field here that is not readonly, so the whole list can be swapped,
        /// not just its contents.
        /// </summary>
        private List<int> _postedAccountIds = new List<int>();
        private readonly Dictionary<int, (decimal FeePct, int FeeAccountID)> _paymentMethodFeeCache = new Dictionary<int, (decimal FeePct, int FeeAccountID)>();
        private readonly Dictionary<int, bool> _manufacturedByUnit = new Dictionary<int, bool>();
        private readonly Dictionary<int, string> _accountNoteLabels = new Dictionary<int, string>();

        /// <summary>
        /// The column names come from localization helpers and are fixed once, at type
        /// initialization, in this order. Code that pairs values with these names by position
        /// depends on the order.
        /// </summary>
        private static readonly string[] MovementInsertColumns = new[]
        {
            Localization2.UiStrings.UnitIdField(), Localization2.UiStrings.hW(), Localization2.UiStrings.QuantityField(), Localization2.UiStrings.IF(),
            Localization2.UiStrings.iO(), Localization2.UiStrings.nD(), Localization2.UiStrings.aEZ(), Localization2.UiStrings.aeA(),
            Localization2.UiStrings.aEz(), Localization2.UiStrings.IE(), Localization2.UiStrings.cYt(), Localization2.UiStrings.cVh(),
            Localization2.UiStrings.cVI(), Localization2.UiStrings.cYU(), Localization2.UiStrings.HA(), Localization2.UiStrings.tt(),
            Localization2.UiStrings.adj(), Localization2.UiStrings.DUh(), Localization2.UiStrings.HkP(), Localization2.UiStrings.Hkp(),
            Localization2.UiStrings.HkQ(), Localization2.UiStrings.mG(), Localization2.UiStrings.cVi(), Localization2.UiStrings.cVA()
        };

        /// <summary>
        /// A difference of at most 0.01 between amounts. For example, 99.995 against 100.00 differs
        /// by 0.005 and falls inside the bound.
        /// </summary>
        private const decimal PaymentSplitTolerance = 0.01m;

        /// <summary>
        /// Reads the same two columns as CreateRowValuePair, so both give the same amount for a row
        /// and must be changed together.
        /// </summary>
        private decimal GetRowAdvanceAmount(DataRow row)
        {
            return ReadDecimalColumn(row, Localization2.UiStrings.aEY(), Localization2.UiStrings.TotalField());
        }

        private AccountModels.RowValuePair<DataRow, decimal> CreateRowValuePair(DataRow row)
        {
            return new AccountModels.RowValuePair<DataRow, decimal>(row, ReadDecimalColumn(row, Localization2.UiStrings.aEY(), Localization2.UiStrings.TotalField()));
        }

        /// <summary>
        /// One record per applied advance, holding the party account, the currency, the purchase
        /// flag, the advance and covered amounts, the two rates and the resulting delta.
        /// </summary>
        private sealed class AdvanceApplication
        {
            public int PartyAccountId;
            public int CurrencyId;
            public bool IsPurchase;
            public decimal AdvanceFC;
            public decimal CoveredFC;
            public decimal AdvanceRate;
            public decimal InvoiceRate;
            public decimal DeltaBC;
        }

        private sealed class AvailableItemRow
        {
            public int ItemUnitID;
            public int ItemID;
            public decimal UnitFactory;
            public decimal PurPrice;
            public decimal Available;
            public string UnitName = string.Empty;
            public string ItemName = string.Empty;
        }

        private sealed class PaymentSettlementLine
        {
            public int CashBoxID { get; set; }
            public int SettlementAccountID { get; set; }
            public decimal Amount { get; set; }
            public int PaymentMethodID { get; set; }
            public bool IsCashDrawer { get; set; }
            /// <summary>
            /// Falls back to the cash box when no settlement account is set. For example,
            /// SettlementAccountID 0 and CashBoxID 12 give 12, while SettlementAccountID 40 gives
            /// 40.
            /// </summary>
            public int EffectiveAccountID => SettlementAccountID <= 0 ? CashBoxID : SettlementAccountID;
            public string CashBoxName { get; set; } = string.Empty;
            public string PayMethod { get; set; } = string.Empty;
            public string Notes { get; set; } = string.Empty;
            public string MethodKind { get; set; } = string.Empty;
        }

        private sealed class CostCenterTotals
        {
            /// <summary>
            /// Null stands for totals that belong to no cost center.
            /// </summary>
            public int? CostCenterID;
            public bool Finished;
            public decimal TotalCost;
            public decimal GiftCost;
            /// <summary>
            /// The field is readonly, but the dictionary's contents can still be changed. Amounts
            /// are grouped per account id.
            /// </summary>
            public readonly Dictionary<int, decimal> InventoryByAccount = new Dictionary<int, decimal>();
        }

        /// <summary>
        /// Debit and Credit are separate fields, so one entry can carry either side.
        /// </summary>
        private sealed class LedgerEntry
        {
            public int AccID { get; set; }
            public int? CostCenterID { get; set; }
            public decimal Debit { get; set; }
            public decimal Credit { get; set; }
            public string Note { get; set; } = string.Empty;
        }
    }
}
