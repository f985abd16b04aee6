/*
 * Counts the product catalog and loads it one page at a time, with optional category and text
 * filters. Schema probes decide which query variant is used, depending on whether a column exists
 * in the probed table. Both methods accept a null connection and return 0 or an empty table. Each
 * method reports failures differently.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppClasses.Invoice
{
    public static class PosCatalogQueryService
    {
        public const int ServerModeThreshold = 3000;
        public const int DefaultPageSize = 300;

        /// <summary>
        /// Returns 0 for a null db, a null or DBNull scalar, or a MySqlException; other exceptions
        /// propagate.
        /// </summary>
        public static int CountCatalog(DatabaseAccess db)
        {
            if (db == null)
            {
                return 0;
            }
            try
            {
                string sql = MelroliaSchemaProbeCache.ColumnExists(db, Localization2.UiStrings.lC(), Localization2.UiStrings.HnT())
                    ? Localization2.UiStrings.KZJ()
                    : Localization2.UiStrings.KZi();
                object count = db.ExecuteScalar(sql, null);
                return count == null || count == DBNull.Value ? 0 : Convert.ToInt32(count);
            }
            catch (MySqlException)
            {
                return 0;
            }
        }

        /// <summary>
        /// Always returns a table, which is empty when db is null or the query fails. Example: take
        /// 0 and skip -5 become take 300 and skip 0.
        /// </summary>
        public static DataTable LoadPage(DatabaseAccess db, int storeId, int categoryId, string search, int skip, int take)
        {
            DataTable table = new DataTable();
            if (db == null)
            {
                return table;
            }
            if (take <= 0)
            {
                take = DefaultPageSize;
            }
            if (skip < 0)
            {
                skip = 0;
            }
            string term = (search ?? string.Empty).Trim();
            bool hasSearch = term.Length > 0;
            // Each optional SQL fragment is paired with parameters added further down, so a
            // fragment and its parameters must be added or removed together.
            string categoryFilter = categoryId > 0 ? Localization2.UiStrings.KZj() : string.Empty;
            string searchFilter = hasSearch ? Localization2.UiStrings.KZK() : string.Empty;
            string activeFilter = MelroliaSchemaProbeCache.ColumnExists(db, Localization2.UiStrings.eem(), Localization2.UiStrings.HnT())
                ? Localization2.UiStrings.KZL()
                : Localization2.UiStrings.KZk();
            // The stock-on-hand expression is built by MelroliaStockMovements and placed into the
            // select. The extra KZN() fragment is included only when a search term is present.
            string sql = Localization2.UiStrings.KZl()
                + MelroliaStockMovements.OnHandExpr(Localization2.UiStrings.ht(), Localization2.UiStrings.QuantityField())
                + Localization2.UiStrings.KZM()
                + activeFilter
                + categoryFilter
                + searchFilter
                + Localization2.UiStrings.KZm()
                + (hasSearch ? Localization2.UiStrings.KZN() : string.Empty)
                + Localization2.UiStrings.KZn();

            // Store, page size and offset are always bound as Int32, whatever filters are used.
            List<MySqlParameter> parameters = new List<MySqlParameter>
            {
                new MySqlParameter(Localization2.UiStrings.BzO(), MySqlDbType.Int32) { Value = storeId },
                new MySqlParameter(Localization2.UiStrings.Fze(), MySqlDbType.Int32) { Value = take },
                new MySqlParameter(Localization2.UiStrings.KZO(), MySqlDbType.Int32) { Value = skip }
            };
            if (categoryId > 0)
            {
                parameters.Add(new MySqlParameter(Localization2.UiStrings.axi(), MySqlDbType.Int32) { Value = categoryId });
            }
            if (hasSearch)
            {
                // The search term is bound twice: once wrapped in lh() on both sides and once as
                // typed.
                parameters.Add(new MySqlParameter(Localization2.UiStrings.GFN(), MySqlDbType.VarChar) { Value = Localization2.UiStrings.lh() + term + Localization2.UiStrings.lh() });
                parameters.Add(new MySqlParameter(Localization2.UiStrings.fAD(), MySqlDbType.VarChar) { Value = term });
            }

            try
            {
                db.GetData(sql, parameters.ToArray(), table);
            }
            catch (Exception ex)
            {
                // Failures are logged as Business errors with the category id in the context text
                // and not rethrown, so callers get an empty table.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Business,
                    Localization2.UiStrings.KZo(),
                    null,
                    Localization2.UiStrings.KZP(),
                    Localization2.UiStrings.KZp() + (categoryId > 0 ? Localization2.UiStrings.KZQ() + categoryId.ToString() : string.Empty) + Localization2.UiStrings.KZq(),
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
            }
            return table;
        }
    }
}
