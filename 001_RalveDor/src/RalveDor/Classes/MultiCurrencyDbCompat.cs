/*
 * Gathers the multi-currency code's name keys and the helpers it uses to read amounts on databases
 * that may or may not have the currency columns. The only state is the DatabaseAccess given to the
 * constructor; the static helpers do not use it. A caller first gets the base currency id from
 * ResolveBaseCurrencyId and passes it to ResolveDocumentCurrencyId, NormalizeRate and the two
 * amount resolvers. Row fields are read through GetRowValue, so a missing column yields the
 * caller's fallback. The two SQL builders name each parameter after its column, and the caller
 * must add parameters with those exact names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace RalveDor.Classes
{
    /// <summary>
    /// Column, parameter and SQL names of the multi-currency code, each named by its key, and the
    /// helpers that read document and base amounts on databases with or without the currency columns.
    /// </summary>
    public class MultiCurrencyDbCompat
    {
        /// <summary>
        /// Used by ResolveBaseCurrencyId and by the two schema probes; it is stored as given and
        /// never replaced.
        /// </summary>
        private readonly DatabaseAccess _db;

        /// <summary>
        /// The connection is not checked here; a problem with it only shows when a method that uses
        /// it runs.
        /// </summary>
        public MultiCurrencyDbCompat(DatabaseAccess db)
        {
            _db = db;
        }

        /// <summary>
        /// Each value is a string literal equal to its identifier, so renaming a constant does not
        /// change the stored string, and no two keys share a value.
        /// </summary>
        public const string Alias_RegsH = "Alias_RegsH";
        public const string AvgRateDocTypePrimary = "AvgRateDocTypePrimary";
        public const string AvgRateDocTypeSecondary = "AvgRateDocTypeSecondary";
        public const string BaseFxRateType = "BaseFxRateType";
        public const string Bp_AccId = "Bp_AccId";
        public const string Bp_BalanceInvoiceId = "Bp_BalanceInvoiceId";
        public const string Bp_BeforeDate = "Bp_BeforeDate";
        public const string Bp_CarryInvoiceId = "Bp_CarryInvoiceId";
        public const string Bp_CurrencyId = "Bp_CurrencyId";
        public const string Bp_DiscountAmountBC = "Bp_DiscountAmountBC";
        public const string Bp_DiscountAmountInvoiceFC = "Bp_DiscountAmountInvoiceFC";
        public const string Bp_DiscountAmountSettlementFC = "Bp_DiscountAmountSettlementFC";
        public const string Bp_DocId = "Bp_DocId";
        public const string Bp_DocType = "Bp_DocType";
        public const string Bp_ExcludeRef = "Bp_ExcludeRef";
        public const string Bp_ExcludeSh = "Bp_ExcludeSh";
        public const string Bp_FiscalYearId = "Bp_FiscalYearId";
        public const string Bp_FxRegHeadId = "Bp_FxRegHeadId";
        public const string Bp_Id = "Bp_Id";
        public const string Bp_InvoiceCurrencyId = "Bp_InvoiceCurrencyId";
        public const string Bp_InvoiceDate = "Bp_InvoiceDate";
        public const string Bp_InvoiceId = "Bp_InvoiceId";
        public const string Bp_InvoiceRate = "Bp_InvoiceRate";
        public const string Bp_Notes = "Bp_Notes";
        public const string Bp_PaidAmountBC = "Bp_PaidAmountBC";
        public const string Bp_PaidAmountInvoiceFC = "Bp_PaidAmountInvoiceFC";
        public const string Bp_PaidAmountSettlementFC = "Bp_PaidAmountSettlementFC";
        public const string Bp_RealizedFxDiffBC = "Bp_RealizedFxDiffBC";
        public const string Bp_RegHeadId = "Bp_RegHeadId";
        public const string Bp_SameDate = "Bp_SameDate";
        public const string Bp_SettledAmountBC = "Bp_SettledAmountBC";
        public const string Bp_SettledAmountInvoiceFC = "Bp_SettledAmountInvoiceFC";
        public const string Bp_SettledDiscountBC = "Bp_SettledDiscountBC";
        public const string Bp_SettledDiscountInvoiceFC = "Bp_SettledDiscountInvoiceFC";
        public const string Bp_SettlementCurrencyId = "Bp_SettlementCurrencyId";
        public const string Bp_SettlementDate = "Bp_SettlementDate";
        public const string Bp_SettlementInvoiceId = "Bp_SettlementInvoiceId";
        public const string Bp_SettlementRate = "Bp_SettlementRate";
        public const string Bp_ShId = "Bp_ShId";
        public const string Bp_UserId = "Bp_UserId";
        public const string Col_AccCode = "Col_AccCode";
        public const string Col_AccID = "Col_AccID";
        public const string Col_BaseCurrencyID = "Col_BaseCurrencyID";
        public const string Col_CostCenterID = "Col_CostCenterID";
        public const string Col_CreditAmountBC = "Col_CreditAmountBC";
        public const string Col_CreditAmountFC = "Col_CreditAmountFC";
        public const string Col_CurrentExchangeRate = "Col_CurrentExchangeRate";
        public const string Col_DebitAmountBC = "Col_DebitAmountBC";
        public const string Col_DebitAmountFC = "Col_DebitAmountFC";
        public const string Col_DocType = "Col_DocType";
        public const string Col_ExchangeRateInv = "Col_ExchangeRateInv";
        public const string Col_FenderCurrencyID = "Col_FenderCurrencyID";
        public const string Col_FineRef = "Col_FineRef";
        public const string Col_GenericAccountId = "Col_GenericAccountId";
        public const string Col_InvoiceCode = "Col_InvoiceCode";
        public const string Col_InvoiceCurrency = "Col_InvoiceCurrency";
        public const string Col_InvoiceCurrencyID = "Col_InvoiceCurrencyID";
        public const string Col_InvoiceDate = "Col_InvoiceDate";
        public const string Col_InvoiceID = "Col_InvoiceID";
        public const string Col_InvoiceRemainingBC = "Col_InvoiceRemainingBC";
        public const string Col_InvoiceRemainingFC = "Col_InvoiceRemainingFC";
        public const string Col_InvoiceType = "Col_InvoiceType";
        public const string Col_IsApproved = "Col_IsApproved";
        public const string Col_IsPosted = "Col_IsPosted";
        public const string Col_PayNow = "Col_PayNow";
        public const string Col_RegType = "Col_RegType";
        public const string Col_RemainingBC = "Col_RemainingBC";
        public const string Col_RemainingFC = "Col_RemainingFC";
        public const string Col_SetDim_RemainingAmountBC = "Col_SetDim_RemainingAmountBC";
        public const string Col_SetDim_RemainingAmountFC = "Col_SetDim_RemainingAmountFC";
        public const string Col_SumAmountBC = "Col_SumAmountBC";
        public const string Col_SumFeed = "Col_SumFeed";
        public const string Col_SumFenderRecite = "Col_SumFenderRecite";
        public const string Col_TotalBeforExchange = "Col_TotalBeforExchange";
        public const string IdInCommaClose = "IdInCommaClose";
        public const string LabelInvoiceRate = "LabelInvoiceRate";
        public const string LabelSettlementRate = "LabelSettlementRate";
        public const string LegacyFxRealizedGainSetccaKind = "LegacyFxRealizedGainSetccaKind";
        public const string LegacyFxRealizedLossSetccaKind = "LegacyFxRealizedLossSetccaKind";
        public const string LineNoteFxGain = "LineNoteFxGain";
        public const string LineNoteFxLoss = "LineNoteFxLoss";
        public const string LineNoteFxSettlementParty = "LineNoteFxSettlementParty";
        public const string MsgAllocationExceedsRemainingFormat = "MsgAllocationExceedsRemainingFormat";
        public const string MsgConnectionError = "MsgConnectionError";
        public const string MsgContactAdmin = "MsgContactAdmin";
        public const string MsgDeleteOldRestRowsOrReduceDiscount = "MsgDeleteOldRestRowsOrReduceDiscount";
        public const string MsgDistributionExceedsInvoiceBalance = "MsgDistributionExceedsInvoiceBalance";
        public const string MsgFxAccountMissing = "MsgFxAccountMissing";
        public const string MsgFxAccountRequiredForRealizedDiff = "MsgFxAccountRequiredForRealizedDiff";
        public const string MsgFxRealDiffAccountMissing = "MsgFxRealDiffAccountMissing";
        public const string MsgFxRealDiffSetupHint = "MsgFxRealDiffSetupHint";
        public const string MsgFxSetccaDefaultsReminder = "MsgFxSetccaDefaultsReminder";
        public const string MsgInvoiceFetchFailedMid = "MsgInvoiceFetchFailedMid";
        public const string MsgInvoiceFetchFailedPrefix = "MsgInvoiceFetchFailedPrefix";
        public const string MsgRateMissingDatePrefix = "MsgRateMissingDatePrefix";
        public const string MsgRateMissingDateSuffix = "MsgRateMissingDateSuffix";
        public const string MsgRateMissingForCurrency = "MsgRateMissingForCurrency";
        public const string MsgRateMissingHint = "MsgRateMissingHint";
        public const string MsgRateMissingSuffix = "MsgRateMissingSuffix";
        public const string NoteFxAvgRatePrefix = "NoteFxAvgRatePrefix";
        public const string NotePrefixFxSettlement = "NotePrefixFxSettlement";
        public const string NotesPaymentAgainstInvoicePrefix = "NotesPaymentAgainstInvoicePrefix";
        public const string SqlAccountForeignBalanceSummaryFrom = "SqlAccountForeignBalanceSummaryFrom";
        public const string SqlDistinctAccIdFromGlEntriesByRegHeadIn = "SqlDistinctAccIdFromGlEntriesByRegHeadIn";
        public const string SqlFxRealizedGainAccountByWallet = "SqlFxRealizedGainAccountByWallet";
        public const string SqlFxRealizedLossAccountByWallet = "SqlFxRealizedLossAccountByWallet";
        public const string SqlInsertSettlementRow = "SqlInsertSettlementRow";
        public const string SqlInvoicesBalanceBcByIds = "SqlInvoicesBalanceBcByIds";
        public const string SqlInvoicesBalanceBcByIdsClose = "SqlInvoicesBalanceBcByIdsClose";
        public const string SqlInvoicesIdCcCpByIds = "SqlInvoicesIdCcCpByIds";
        public const string SqlParamListClose = "SqlParamListClose";
        public const string SqlRegsForeignBalanceSameDay = "SqlRegsForeignBalanceSameDay";
        public const string SqlRegsForeignBalanceSummaryAnd = "SqlRegsForeignBalanceSummaryAnd";
        public const string SqlRegsForeignBalanceSummaryFrom = "SqlRegsForeignBalanceSummaryFrom";
        public const string SqlRegsFxAvgSourceByHead = "SqlRegsFxAvgSourceByHead";
        public const string SqlRegsRefTypeByDoc = "SqlRegsRefTypeByDoc";
        public const string SqlSettInvoiceTypesByIds = "SqlSettInvoiceTypesByIds";
        public const string SqlSettSthSumBcParty = "SqlSettSthSumBcParty";
        public const string SqlSettSthTotalsSumByStatus = "SqlSettSthTotalsSumByStatus";
        public const string SqlSumSthByStatusExcludeShClose = "SqlSumSthByStatusExcludeShClose";

        /// <summary>The value as a decimal, or the fallback when it is null or DBNull.</summary>
        public static decimal ToDecimal(object value, decimal fallback)
        {
            // Convert.ToDecimal throws on a value it cannot convert, and converts strings with the
            // current culture. For example, ToDecimal(DBNull.Value, 0m) gives 0 and ToDecimal(12,
            // 0m) gives 12.
            return HasValue(value) ? Convert.ToDecimal(value) : fallback;
        }

        public static bool HasValue(object value)
        {
            // Null and DBNull.Value both count as missing, because a DataRow cell and an
            // ExecuteScalar result can be either one.
            return value != null && value != DBNull.Value;
        }

        public bool TableExists(string tableName)
        {
            // The answer comes from MelroliaSchemaProbeCache, which is given this instance's
            // connection.
            return MelroliaSchemaProbeCache.TableExists(_db, tableName);
        }

        public bool ColumnExists(string tableName, string columnName)
        {
            // BuildInsertSql calls this to decide whether to add CreatedDatetime, so it tracks the
            // same schema answer.
            return MelroliaSchemaProbeCache.ColumnExists(_db, tableName, columnName);
        }

        /// <summary>The currency marked as base, or 0 when none is.</summary>
        public int ResolveBaseCurrencyId()
        {
            // LIMIT 1 keeps a single row when several currencies are flagged IsBase. When no row
            // is flagged the scalar is missing, and the result falls to 0.
            object id = _db.ExecuteScalar("SELECT CurrencyID FROM currencies WHERE IsBase = 1 LIMIT 1");
            // A result of 0 means no base currency; the methods below then treat any positive
            // currency id as foreign.
            return HasValue(id) ? Convert.ToInt32(id) : 0;
        }

        /// <summary>A document without its own currency is in the base currency.</summary>
        public int ResolveDocumentCurrencyId(int? currencyId, int baseCurrencyId)
        {
            // GetValueOrDefault turns null into 0, so null, zero and negative ids all fall back to
            // the base currency. For example, (null, 1) gives 1, (-2, 1) gives 1 and (5, 1) gives
            // 5.
            return currencyId.GetValueOrDefault() > 0 ? currencyId.Value : baseCurrencyId;
        }

        /// <summary>The base currency always has rate 1.</summary>
        public decimal NormalizeRate(decimal rate, int currencyId, int baseCurrencyId)
        {
            // A non-positive id is treated as the base currency. For example, (3.75, 1, 1) gives
            // 1, (3.75, 0, 1) gives 1 and (3.75, 5, 1) gives 3.75. A foreign currency's rate is
            // passed through unchecked, even when it is 0 or negative.
            return currencyId <= 0 || currencyId == baseCurrencyId ? 1m : rate;
        }

        public object GetRowValue(DataRow row, string field, object fallback)
        {
            // The fallback is returned for a null row, a null or empty field name, or a column the
            // table does not have. A column that exists but holds DBNull returns DBNull.Value, not
            // the fallback, so callers still need HasValue or ToDecimal.
            return row != null && !string.IsNullOrEmpty(field) && row.Table.Columns.Contains(field) ? row[field] : fallback;
        }

        /// <summary>
        /// The stored base amount when there is one; otherwise the foreign amount times the rate, or the
        /// legacy amount when the document is in the base currency or has no rate.
        /// </summary>
        public decimal ResolveBaseAmount(decimal legacyAmount, object foreignValue, object baseValue, int currencyId, int baseCurrencyId, decimal rate)
        {
            // A stored base value wins even when it is 0, unlike ResolveForeignAmount, which skips
            // a stored zero.
            if (HasValue(baseValue)) return Convert.ToDecimal(baseValue);
            // The document counts as foreign only with a positive currency id that differs from
            // the base and a positive rate, so a zero rate never multiplies an amount.
            bool foreign = currencyId > 0 && currencyId != baseCurrencyId && rate > 0m;
            // There is no rounding here. For example, a foreign value of 100 at rate 3.75 gives
            // 375.
            if (foreign && HasValue(foreignValue)) return Convert.ToDecimal(foreignValue) * rate;
            // This is reached for a base-currency document, a rate of 0 or less, or a missing
            // foreign value.
            return legacyAmount;
        }

        /// <summary>
        /// The stored foreign amount when there is one (and not zero); otherwise the base amount (stored or
        /// legacy) divided by the rate, or unchanged when the document is in the base currency.
        /// </summary>
        public decimal ResolveForeignAmount(decimal legacyAmount, object foreignValue, object baseValue, int currencyId, int baseCurrencyId, decimal rate)
        {
            // A stored zero is treated like a missing value, so the amount is rebuilt from the
            // base side.
            if (HasValue(foreignValue) && Convert.ToDecimal(foreignValue) != 0m) return Convert.ToDecimal(foreignValue);
            // A stored base value is preferred; the legacy amount is used only when none is
            // stored.
            decimal baseAmount = HasValue(baseValue) ? Convert.ToDecimal(baseValue) : legacyAmount;
            bool foreign = currencyId > 0 && currencyId != baseCurrencyId && rate > 0m;
            // Division is guarded by rate > 0 and rounded to 6 places, with midpoints away from
            // zero. For example, 375 at rate 3.75 gives 100, and 100 at rate 3 gives 33.333333.
            // For a base-currency document the base amount is returned as the foreign amount.
            return foreign ? Math.Round(baseAmount / rate, 6, MidpointRounding.AwayFromZero) : baseAmount;
        }

        /// <summary>
        /// INSERT of the given columns, each from the parameter of the same name; CreatedDatetime gets
        /// the current time when asked for and the table has it. The scalar result is the new id.
        /// </summary>
        public string BuildInsertSql(string table, IEnumerable<string> columns, bool includeCreatedDatetime)
        {
            // The column sequence is read once into a list, so a lazy sequence is enumerated only
            // one time and CreatedDatetime can be appended.
            var cols = columns.ToList();
            // Each value is the parameter "@" plus the column name. For example, columns A and B
            // give @A and @B.
            var values = cols.Select(c => "@" + c).ToList();
            // The schema probe runs only when includeCreatedDatetime is true, because && stops
            // early.
            if (includeCreatedDatetime && ColumnExists(table, "CreatedDatetime"))
            {
                cols.Add("CreatedDatetime");
                // NOW() is evaluated by the database server, so no parameter is needed for it.
                values.Add("NOW()");
            }
            // Two statements are joined by ";". For table t and columns A, B this gives "INSERT
            // INTO t (A, B) VALUES (@A, @B); SELECT LAST_INSERT_ID();", and the scalar result is
            // the id the insert generated.
            return "INSERT INTO " + table + " (" + string.Join(", ", cols) + ") VALUES (" + string.Join(", ", values) + "); SELECT LAST_INSERT_ID();";
        }

        /// <summary>
        /// UPDATE of the given columns, each from the parameter of the same name. The condition is a
        /// WHERE clause, or a bare key column that is matched to its own parameter.
        /// </summary>
        public string BuildUpdateSql(string table, IEnumerable<string> columns, string whereClause)
        {
            // A clause with any '=' is kept as written. A bare name is matched to itself, so
            // "InvoiceID" becomes "InvoiceID = @InvoiceID".
            if (whereClause.IndexOf('=') < 0) whereClause = whereClause + " = @" + whereClause;
            // For table t, columns A and B and key Id, this gives "UPDATE t SET A = @A, B = @B
            // WHERE Id = @Id". If the key is also listed among the columns, SET and WHERE share
            // one parameter.
            return "UPDATE " + table + " SET " + string.Join(", ", columns.Select(c => c + " = @" + c)) + " WHERE " + whereClause;
        }
    }
}
