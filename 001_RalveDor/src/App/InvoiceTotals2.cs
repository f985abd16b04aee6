/*
 * Builds an invoice summary from one DataRow, with every amount held twice: once in a document
 * currency and once in a base currency. FromDataRow first reads the currency ids and the exchange
 * rate. It then resolves currency names and symbols and reads the base amounts, and computes the
 * base net through InvoiceNetCalculator. IsBaseCurrency then picks how the document side is
 * filled: either copied from the base side, or read from the row with a per-amount fallback to
 * base. The net figures and ExpensesOnCustomerDocument both depend on InvoiceType and
 * ExpensesBearerId, so those must be set before either is used.
 */
using System;
using System.Data;
using RalveDor;

namespace App
{
    /// <summary>
    /// Instances are normally produced by FromDataRow. The setters are public, so a caller that
    /// builds one by hand must keep the Document and Base pairs consistent itself.
    /// </summary>
    internal sealed class InvoiceTotals2
    {
        public int CurrencyID { get; set; }
        public int BaseCurrencyID { get; set; }
        /// <summary>
        /// Defaults to 1 so that a new instance with no rate counts as base currency in
        /// IsBaseCurrency.
        /// </summary>
        public decimal ExchangeRate { get; set; } = 1m;
        public string DocumentCurrencyName { get; set; }
        public string BaseCurrencyName { get; set; }
        public string DocumentCurrencySymbol { get; set; }
        public string BaseCurrencySymbol { get; set; }

        public decimal TotalDocument { get; set; }
        public decimal PaidDocument { get; set; }
        public decimal RemainingDocument { get; set; }
        public decimal NetDocument { get; set; }
        public decimal DiscountDocument { get; set; }
        public decimal AdditionsDocument { get; set; }
        public decimal TaxDocument { get; set; }
        public decimal WithholdingDocument { get; set; }

        public decimal TotalBase { get; set; }
        public decimal PaidBase { get; set; }
        public decimal RemainingBase { get; set; }
        public decimal NetBase { get; set; }
        public decimal DiscountBase { get; set; }
        public decimal AdditionsBase { get; set; }
        public decimal TaxBase { get; set; }
        public decimal WithholdingBase { get; set; }
        /// <summary>
        /// Nullable because it is read with TryGetRowDecimal rather than GetRowDecimal, and it is
        /// set on both paths of FromDataRow.
        /// </summary>
        public decimal? WithholdingPercent { get; set; }

        public decimal ExpensesBase { get; set; }
        public decimal ExpensesDocument { get; set; }
        public int ExpensesBearerId { get; set; }
        /// <summary>
        /// Evaluated on each read from the current InvoiceType and ExpensesBearerId. It returns 0
        /// when InvoiceNetCalculator says the expenses are not part of the customer amount;
        /// otherwise it returns PositiveMoney applied to ExpensesDocument.
        /// </summary>
        public decimal ExpensesOnCustomerDocument
        {
            get
            {
                if (!InvoiceNetCalculator.IncludeExpensesInCustomerAmount(InvoiceType, ExpensesBearerId, false))
                {
                    return 0m;
                }

                return InvoiceNetCalculator.PositiveMoney(ExpensesDocument);
            }
        }

        /// <summary>
        /// FromDataRow overwrites this default only after the base amounts are read. A null row
        /// therefore leaves it as InvoiceTypePolicy.Sale.
        /// </summary>
        public int InvoiceType { get; set; } = InvoiceTypePolicy.Sale;

        public bool IsBaseCurrency
        {
            get
            {
                // Any one condition is enough. A missing id (zero or negative) or equal ids count
                // as base currency. So does a rate within one millionth of 1: for ids 3 and 1 with
                // rate 1.0000005, the gap is 0.0000005, so the result is true.
                return CurrencyID <= 0 ||
                       BaseCurrencyID <= 0 ||
                       CurrencyID == BaseCurrencyID ||
                       Math.Abs(ExchangeRate - 1m) < 0.000001m;
            }
        }

        /// <summary>
        /// The row values are read through ReportHelpers with arrays of keys from
        /// Localization2.UiStrings. The ids and the bearer are read as decimals and cast to int.
        /// </summary>
        public static InvoiceTotals2 FromDataRow(DataRow row)
        {
            InvoiceTotals2 result;
            int invoiceType;
            result = new InvoiceTotals2();
            // A null row yields defaults: ids 0, rate 1, all amounts 0 and names null.
            // IsBaseCurrency is therefore true for it.
            if (row == null)
            {
                return result;
            }

            // Kept in a local and assigned to result.InvoiceType only after the base amounts are
            // read. The net calls below use this local.
            invoiceType = (int)ReportHelpers.GetRowDecimal(row, new[] { Localization2.UiStrings.mO() });
            result.CurrencyID = (int)ReportHelpers.GetRowDecimal(row, new[] { Localization2.UiStrings.iO() });
            result.BaseCurrencyID = (int)ReportHelpers.GetRowDecimal(row, new[] { Localization2.UiStrings.io() });
            result.ExchangeRate = ReportHelpers.GetRowDecimal(row, new[] { Localization2.UiStrings.nc(), Localization2.UiStrings.nD(), Localization2.UiStrings.nd() });
            // A zero or negative rate becomes 1. This makes IsBaseCurrency true for that row even
            // when the two ids differ.
            if (result.ExchangeRate <= 0m)
            {
                result.ExchangeRate = 1m;
            }

            // The base name and symbol are resolved first because the document name and symbol
            // take them as their last fallback.
            result.BaseCurrencyName = CurrencyFormatter.LookupNameByIdOrFallback(result.BaseCurrencyID,
                ReportHelpers.GetRowText(row, new[] { Localization2.UiStrings.nE(), Localization2.UiStrings.iY() }),
                ReportHelpers.GetRowText(row, new[] { Localization2.UiStrings.ne() }), ReportHelpers.TrimOrFallback(null));
            result.BaseCurrencySymbol = CurrencyFormatter.LookupSymbolById(result.BaseCurrencyID,
                ReportHelpers.GetRowText(row, new[] { Localization2.UiStrings.nF(), Localization2.UiStrings.nf() }),
                ReportHelpers.GetRowText(row, new[] { Localization2.UiStrings.ne() }), CurrencyFormatter.ResolveDefaultCurrencyName(null));

            result.DocumentCurrencyName = CurrencyFormatter.LookupNameByIdOrFallback(result.CurrencyID,
                ReportHelpers.GetRowText(row, new[] { Localization2.UiStrings.mu(), Localization2.UiStrings.iY() }),
                ReportHelpers.GetRowText(row, new[] { Localization2.UiStrings.nG() }), result.BaseCurrencyName);
            // ChooseCurrencyName gets the base name and the exchange rate, so it can replace the
            // name just resolved for the document currency.
            result.DocumentCurrencyName = ReportHelpers.ChooseCurrencyName(result.DocumentCurrencyName, result.BaseCurrencyName, result.ExchangeRate);
            result.DocumentCurrencySymbol = CurrencyFormatter.LookupSymbolById(result.CurrencyID,
                ReportHelpers.GetRowText(row, new[] { Localization2.UiStrings.mV(), Localization2.UiStrings.nf() }),
                ReportHelpers.GetRowText(row, new[] { Localization2.UiStrings.nG() }), result.BaseCurrencySymbol);
            // In the base-currency case, the document symbol is forced to match the base symbol,
            // whatever the id lookup returned.
            if (result.IsBaseCurrency)
            {
                result.DocumentCurrencySymbol = result.BaseCurrencySymbol;
            }

            result.TotalBase = ReportHelpers.GetRowDecimal(row, new[] { Localization2.UiStrings.eN() });
            result.PaidBase = ReportHelpers.GetRowDecimal(row, new[] { Localization2.UiStrings.ng() });
            result.RemainingBase = ReportHelpers.GetRowDecimal(row, new[] { Localization2.UiStrings.nH(), Localization2.UiStrings.nh() });
            result.DiscountBase = ReportHelpers.GetRowDecimal(row, new[] { Localization2.UiStrings.nI() });
            result.AdditionsBase = ReportHelpers.GetRowDecimal(row, new[] { Localization2.UiStrings.ni() });
            result.TaxBase = ReportHelpers.GetRowDecimal(row, new[] { Localization2.UiStrings.nJ() });
            result.WithholdingBase = ReportHelpers.GetRowDecimal(row, new[] { Localization2.UiStrings.adu() });
            result.ExpensesBase = ReportHelpers.GetRowDecimal(row, new[] { Localization2.UiStrings.nj(), Localization2.UiStrings.nK(), Localization2.UiStrings.my() });
            result.ExpensesBearerId = (int)ReportHelpers.GetRowDecimal(row, new[] { Localization2.UiStrings.nk(), Localization2.UiStrings.nL() });
            result.InvoiceType = invoiceType;
            bool includeBaseExpenses = InvoiceNetCalculator.IncludeExpensesInCustomerAmount(invoiceType, result.ExpensesBearerId, false);
            // NetBase is computed before the branch, so both paths set it the same way.
            result.NetBase = InvoiceNetCalculator.Net(result.TotalBase, result.DiscountBase, result.AdditionsBase, result.ExpensesBase, result.TaxBase, includeBaseExpenses);

            // When IsBaseCurrency holds, every document amount is copied from its base value and
            // no document-specific keys are read, so the two sides match exactly.
            if (result.IsBaseCurrency)
            {
                result.TotalDocument = result.TotalBase;
                result.PaidDocument = result.PaidBase;
                result.RemainingDocument = result.RemainingBase;
                result.DiscountDocument = result.DiscountBase;
                result.AdditionsDocument = result.AdditionsBase;
                result.TaxDocument = result.TaxBase;
                result.WithholdingDocument = result.WithholdingBase;
                // The withholding percent is not a currency amount, so it is read from the row on
                // this path too rather than copied.
                result.WithholdingPercent = ReportHelpers.TryGetRowDecimal(row, new[] { Localization2.UiStrings.adW() });
                result.ExpensesDocument = result.ExpensesBase;
                bool includeSameCurrencyExpenses = InvoiceNetCalculator.IncludeExpensesInCustomerAmount(invoiceType, result.ExpensesBearerId, false);
                result.NetDocument = InvoiceNetCalculator.Net(result.TotalDocument, result.DiscountDocument, result.AdditionsDocument, result.ExpensesDocument, result.TaxDocument, includeSameCurrencyExpenses);
                return result;
            }

            // The total, paid and remaining document amounts have no fallback. If the row lacks
            // them, they stay at whatever GetRowDecimal returns, even when the base values are
            // non-zero.
            result.TotalDocument = ReportHelpers.GetRowDecimal(row, new[] { Localization2.UiStrings.nl(), Localization2.UiStrings.nM() });
            result.PaidDocument = ReportHelpers.GetRowDecimal(row, new[] { Localization2.UiStrings.nm(), Localization2.UiStrings.nN() });
            result.RemainingDocument = ReportHelpers.GetRowDecimal(row, new[] { Localization2.UiStrings.nn(), Localization2.UiStrings.nO(), Localization2.UiStrings.no() });
            result.DiscountDocument = ReportHelpers.GetRowDecimal(row, new[] { Localization2.UiStrings.nP() });
            // A document amount within one millionth of zero is taken to be missing and replaced
            // by the base value as is, without applying ExchangeRate. For example, a read of 0
            // with DiscountBase 50 gives DiscountDocument 50. The same rule follows for additions,
            // tax, withholding and expenses.
            if (Math.Abs(result.DiscountDocument) < 0.000001m)
            {
                result.DiscountDocument = result.DiscountBase;
            }

            result.AdditionsDocument = ReportHelpers.GetRowDecimal(row, new[] { Localization2.UiStrings.np() });
            if (Math.Abs(result.AdditionsDocument) < 0.000001m)
            {
                result.AdditionsDocument = result.AdditionsBase;
            }

            result.TaxDocument = ReportHelpers.GetRowDecimal(row, new[] { Localization2.UiStrings.nQ(), Localization2.UiStrings.nq() });
            if (Math.Abs(result.TaxDocument) < 0.000001m)
            {
                result.TaxDocument = result.TaxBase;
            }

            result.WithholdingDocument = ReportHelpers.GetRowDecimal(row, new[] { Localization2.UiStrings.adV(), Localization2.UiStrings.adv() });
            if (Math.Abs(result.WithholdingDocument) < 0.000001m)
            {
                result.WithholdingDocument = result.WithholdingBase;
            }
            result.WithholdingPercent = ReportHelpers.TryGetRowDecimal(row, new[] { Localization2.UiStrings.adW() });

            result.ExpensesDocument = ReportHelpers.GetRowDecimal(row, new[] { Localization2.UiStrings.nR(), Localization2.UiStrings.nr(), Localization2.UiStrings.nS() });
            if (Math.Abs(result.ExpensesDocument) < 0.000001m)
            {
                result.ExpensesDocument = result.ExpensesBase;
            }
            // The net is recomputed from the document amounts after the fallbacks, so any base
            // values substituted above are included in NetDocument.
            bool includeDocumentExpenses = InvoiceNetCalculator.IncludeExpensesInCustomerAmount(invoiceType, result.ExpensesBearerId, false);
            result.NetDocument = InvoiceNetCalculator.Net(result.TotalDocument, result.DiscountDocument, result.AdditionsDocument, result.ExpensesDocument, result.TaxDocument, includeDocumentExpenses);
            return result;
        }
    }
}
