/*
 * Finds the cash account for the supplier or customer side, returning its ID and trimmed name from
 * the first of four lookups that yields a non-main account. It tries the side's posting rule
 * first, then a fixed account code, then two code prefixes from longer to shorter. It throws if
 * every lookup is empty.
 */
using MySqlConnector;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    /// <summary>
    /// Every query runs on c within tx, so tx must belong to c; a null account name comes back as
    /// an empty string.
    /// </summary>
    public async Task<(int cashAccountId, string cashAccountName)> ResolveCashAccountByNumberAsync(
        MySqlConnection c, MySqlTransaction tx, bool isSupplier, CancellationToken ct)
    {
        string rk = isSupplier ? "POS_CASH_SUPPLIER" : "POS_CASH_CUSTOMER";
        // The override account wins unless it is null or 0; otherwise the default is used, and if
        // both are 0 or null the join matches nothing.
        const string sqlRule = @"
SELECT a.AccountID, IFNULL(a.AccountName, '')
FROM posting_account_rules r
INNER JOIN accounts a ON a.AccountID = COALESCE(NULLIF(r.OverrideAccountID, 0), NULLIF(r.DefaultAccountID, 0))
WHERE r.RuleKey = @rk
  AND IFNULL(a.IsMainAccount, b'0') = b'0'
LIMIT 1";
        await using (var cmdRule = new MySqlCommand(sqlRule, c, tx))
        {
            cmdRule.Parameters.AddWithValue("@rk", rk);
            await using (var rr = await cmdRule.ExecuteReaderAsync(ct))
            {
                if (await rr.ReadAsync(ct))
                    return (rr.GetInt32(0), rr.GetString(1).Trim());
            }
        }

        // Reached only when no rule row resolves to a non-main account.
        string code = isSupplier ? "232140001" : "132140001";
        const string sqlCode = @"
SELECT AccountID, IFNULL(AccountName, '')
FROM accounts
WHERE AccountCode = @code
  AND IFNULL(IsMainAccount, b'0') = b'0'
LIMIT 1";
        await using (var cmdCode = new MySqlCommand(sqlCode, c, tx))
        {
            cmdCode.Parameters.AddWithValue("@code", code);
            await using (var rc = await cmdCode.ExecuteReaderAsync(ct))
            {
                if (await rc.ReadAsync(ct))
                    return (rc.GetInt32(0), rc.GetString(1).Trim());
            }
        }

        string pref = isSupplier ? "23214%" : "13214%";
        string fallbackPref = isSupplier ? "2321%" : "1321%";
        // For a supplier, "23214%" is tried before "2321%"; within a prefix, the lowest
        // AccountCode wins, with AccountID breaking ties.
        foreach (string p in new[] { pref, fallbackPref })
        {
            const string sqlPref = @"
SELECT AccountID, IFNULL(AccountName, '')
FROM accounts
WHERE IFNULL(IsMainAccount, b'0') = b'0'
  AND CAST(AccountCode AS CHAR) LIKE @pref
ORDER BY AccountCode, AccountID
LIMIT 1";
            // These using declarations dispose the command and reader at the end of each
            // iteration, before the next prefix is tried.
            await using var cmd = new MySqlCommand(sqlPref, c, tx);
            cmd.Parameters.AddWithValue("@pref", p);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            if (await r.ReadAsync(ct))
                return (r.GetInt32(0), r.GetString(1).Trim());
        }

        // Reached only when the rule, exact-code and both prefix lookups all find no row.
        throw new InvalidOperationException(isSupplier
            ? "لم يتم العثور على حساب المورد النقدي الافتراضي (232140001) في دليل الحسابات."
            : "لم يتم العثور على حساب الزبون النقدي الافتراضي (132140001) في دليل الحسابات.");
    }
}
