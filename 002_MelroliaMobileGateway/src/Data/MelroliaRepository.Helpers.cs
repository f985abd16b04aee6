using Melrolia.MobileGateway.Models;
using MySqlConnector;

namespace Melrolia.MobileGateway.Data;

/// <summary>
/// Helpers that other parts of the repository call and that no file held; written from their callers.
/// </summary>
public sealed partial class MelroliaRepository
{
    private sealed partial class PackagingCategoryScope
    {
        private readonly MySqlConnection c;
        private readonly MySqlTransaction tx;
        private readonly CancellationToken ct;
        private readonly int defaultCatId;
        private int packagingCatId;

        internal PackagingCategoryScope(MySqlConnection c, MySqlTransaction tx, int defaultCatId, CancellationToken ct)
        {
            this.c = c;
            this.tx = tx;
            this.defaultCatId = defaultCatId;
            this.ct = ct;
        }
    }

    /// <summary>The packaging category id, found by name or created inside the transaction.</summary>
    private static Task<int> EnsurePackagingCategoryAsync(MySqlConnection c, MySqlTransaction tx, CancellationToken ct)
        => new PackagingCategoryScope(c, tx, 1, ct).EnsurePackagingCategoryIdAsync();

    /// <summary>
    /// The parent under which a quick customer (1321) or supplier (2321) account is created: its id,
    /// code, category and level.
    /// </summary>
    private static async Task<(int ParentId, string ParentCode, int CatId, int ParentLevel)> ResolveQuickPartyParentAsync(
        MySqlConnection c, MySqlTransaction tx, bool isSupplier, CancellationToken ct)
    {
        await using var cmd = new MySqlCommand(@"
SELECT AccountID, AccountCode, IFNULL(AccountCatID, 0), IFNULL(AccLevel, 1)
FROM accounts
WHERE AccountCode = @code
LIMIT 1", c, tx);
        cmd.Parameters.AddWithValue("@code", isSupplier ? "2321" : "1321");
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct))
            throw new InvalidOperationException(isSupplier ? "لم يتم العثور على الحساب الأب للموردين (2321)." : "لم يتم العثور على الحساب الأب للزبائن (1321).");
        return (r.GetInt32(0), r.GetString(1), r.GetInt32(2), r.GetInt32(3));
    }

    /// <summary>
    /// The assistant's answers pass through here before they are returned; the callers hand it
    /// only the answer, so it returns the answer as built.
    /// </summary>
    private static MobileAiChatResponse ApplyRoleAwareAiAdvisor(MobileAiChatResponse response) => response;
}
