/*
 * Finds the packaging item category's ID on the scope's connection and transaction, inserting the
 * category when none matches, and caches the ID in packagingCatId so later calls skip the
 * database.
 */
using MySqlConnector;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    private sealed partial class PackagingCategoryScope
    {
        internal async Task<int> EnsurePackagingCategoryIdAsync()
        {
            // A positive cached value means an earlier lookup or insert already succeeded in this
            // scope.
            if (packagingCatId > 0)
            {
                return packagingCatId;
            }

            // Matches the exact name or any name containing the substring, and takes the lowest ID
            // when several match.
            await using (var packCatCmd = new MySqlCommand(@"
SELECT CategoryID FROM itemcategories
WHERE CategoryName = 'مواد التعبئة والتغليف' OR CategoryName LIKE '%تغليف%'
ORDER BY CategoryID LIMIT 1", c, tx))
            {
                var packCatVal = await packCatCmd.ExecuteScalarAsync(ct);
                if (packCatVal != null && packCatVal != DBNull.Value && Convert.ToInt32(packCatVal) > 0)
                {
                    packagingCatId = Convert.ToInt32(packCatVal);
                    return packagingCatId;
                }
            }

            await using (var createCatCmd = new MySqlCommand(@"
INSERT INTO itemcategories (CategoryName)
VALUES ('مواد التعبئة والتغليف');
SELECT LAST_INSERT_ID();", c, tx))
            {
                // Uses defaultCatId only when the insert's scalar result is null.
                packagingCatId = Convert.ToInt32(await createCatCmd.ExecuteScalarAsync(ct) ?? defaultCatId);
                return packagingCatId;
            }
        }
    }
}
