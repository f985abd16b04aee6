/*
 * Answers existence and uniqueness questions for the item editor with scalar queries on the
 * database connection taken from the given Item. Barcode checks are delegated to the Item itself,
 * and item-code checks run their own parameterized query. The category, unit, store, account, cost
 * center and item unit checks all go through ExistsById, each with a different table and id
 * column.
 */
using MySql.Data.MySqlClient;

namespace RalveDor
{
    /// <summary>IItemEditorDbChecks — wraps Item and simple DB checks.</summary>
    public sealed class ItemEditorDbChecks : IItemEditorDbChecks
    {
        private readonly RalveDor.Classes.DatabaseAccess _db;
        private readonly Item _item;

        public ItemEditorDbChecks(Item item)
        {
            // A null item is rejected at construction, so every later call can use _item and its
            // connection without further checks.
            _item = item ?? throw new System.ArgumentNullException(Localization2.UiStrings.bWd());
            _db = _item.xClsDb;
        }

        public bool IsBarcodeUsedGlobally(string barcode, int exceptItemUnitId)
        {
            return _item.IsBarcodeDuplicateForUpdate(barcode, exceptItemUnitId);
        }

        public bool CategoryExists(int categoryId)
        {
            return ExistsById(Localization2.UiStrings.bod(), Localization2.UiStrings.Bze(), categoryId);
        }

        public bool IsItemCodeUsed(string code, int exceptItemId)
        {
            string c = (code ?? string.Empty).Trim();
            // Blank or whitespace-only codes are reported as unused without querying.
            if (c.Length == 0) { return false; }
            string sql = Localization2.UiStrings.LiW();
            object r = _db.ExecuteScalar(sql,
                new MySql.Data.MySqlClient.MySqlParameter(Localization2.UiStrings.aDw(), c),
                new MySql.Data.MySqlClient.MySqlParameter(Localization2.UiStrings.Liw(), exceptItemId));
            // A null scalar counts as 0, and any positive result means the code is taken.
            return System.Convert.ToInt32(r ?? 0) > 0;
        }

        public bool UnitExists(int unitId)
        {
            return ExistsById(Localization2.UiStrings.boD(), Localization2.UiStrings.boR(), unitId);
        }

        public bool StoreExists(int storeId)
        {
            return ExistsById(Localization2.UiStrings.boc(), Localization2.UiStrings.hW(), storeId);
        }

        public bool AccountExists(int accountId)
        {
            return ExistsById(Localization2.UiStrings.BAc(), Localization2.UiStrings.ey(), accountId);
        }

        public bool CostCenterExists(int costCenterId)
        {
            return ExistsById(Localization2.UiStrings.BjN(), Localization2.UiStrings.adj(), costCenterId);
        }

        public bool ItemUnitExists(int itemUnitId)
        {
            return ExistsById(Localization2.UiStrings.Bav(), Localization2.UiStrings.hv(), itemUnitId);
        }

        private bool ExistsById(string table, string idColumn, int id)
        {
            // Ids of zero or below count as absent without a query; for example, CategoryExists(0)
            // returns false.
            if (id <= 0) { return false; }
            // Table and column names cannot be bound as parameters, so both pass through
            // EnsureSafeSqlIdentifier before being concatenated into the SQL. Only the id is sent
            // as a parameter.
            string tbl = RalveDor.Classes.DatabaseAccess.EnsureSafeSqlIdentifier(table, Localization2.UiStrings.LiX());
            string col = RalveDor.Classes.DatabaseAccess.EnsureSafeSqlIdentifier(idColumn, Localization2.UiStrings.Lix());
            object r = _db.ExecuteScalar(Localization2.UiStrings.cea() + tbl + Localization2.UiStrings.cNp() + col + Localization2.UiStrings.LiY(),
                new MySql.Data.MySqlClient.MySqlParameter(Localization2.UiStrings.adn(), id));
            return System.Convert.ToInt32(r ?? 0) > 0;
        }
    }
}
