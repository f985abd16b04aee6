/*
 * Repository methods for the mobile gateway's dashboard figures, chart-of-accounts category labels
 * and sub-account creation, all working against MySQL tables for accounts, invoices, items and
 * stock counts. DashboardAsync computes every figure on one connection and then zeroes the ones
 * that the caller's EffectivePermissionsDto does not cover. ClassifyAccountCategoryLabel is a pure
 * rule chain that both GetParentAccountsAsync and CreateSubAccountAsync use to label accounts.
 * CreateSubAccountAsync checks permissions, reads the parent inside a transaction, holds a
 * server-wide named lock while it generates the code and inserts, commits, releases the lock and
 * then logs. The two cash-prefix helpers build an AccountCode LIKE filter from database rules or
 * from the default roots.
 */
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using Melrolia.MobileGateway.Models;
using BCrypt.Net;
using MySqlConnector;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    /// <summary>
    /// Gathers all figures regardless of permissions and masks them only at the end. Account
    /// figures need CanViewAccounts, invoice figures need create or view sales invoices, and item,
    /// store, low-stock and open-session counts need inventory view or stock counting. Masked
    /// numbers are returned as 0 rather than left out, so a zero can mean either no data or no
    /// permission.
    /// </summary>
    public async Task<DashboardSummary> DashboardAsync(EffectivePermissionsDto perms, CancellationToken ct)
    {
        await using var c = Connection();
        await c.OpenAsync(ct);
        int accCount, itemsCount, storesCount, todayInvCount, openCountSessions;
        decimal receivables, payables, todaySales, todayCollected;
        // The reader is scoped to this block so that it closes before the next command runs on the
        // same connection, because a MySqlConnector connection allows only one open reader at a
        // time.
        await using (var cmd = c.CreateCommand())
        {
            // Returns a single row of scalar subqueries, and "today" runs from CURDATE() to the
            // next midnight on the database server's clock. For receivables and payables, each
            // non-main account's balance is SUM(RegM - RegD) over registers whose status is in the
            // listed set. Only accounts passing the same code, category and parent tests as the
            // 1321 and 2321 branches of ClassifyAccountCategoryLabel are included. Positive
            // balances add to receivables and negative ones to payables: balances 100, -40 and 25
            // give 125 and 40. IFNULL turns empty sums into 0 so GetDecimal never reads NULL.
            cmd.CommandText = @"
SELECT
 (SELECT COUNT(*) FROM accounts WHERE IFNULL(IsMainAccount, b'0') = b'0'),
 (SELECT COUNT(*) FROM items WHERE IFNULL(IsActive, 1) = 1),
 (SELECT COUNT(*) FROM stores),
 (SELECT COUNT(*) FROM invoices WHERE InvoiceType = 1 AND InvoiceDate >= CURDATE() AND InvoiceDate < CURDATE() + INTERVAL 1 DAY),
 IFNULL((SELECT SUM(GREATEST(b.Balance, 0))
         FROM accounts a
         JOIN (SELECT AccountID, SUM(RegM - RegD) AS Balance FROM vw_accountsregs WHERE TRIM(IFNULL(RegHeadStatus, '')) IN ('', 'عادي', 'دائمي', 'مرحل', 'مقفل') GROUP BY AccountID) b
           ON b.AccountID = a.AccountID
         WHERE IFNULL(a.IsMainAccount, b'0') = b'0'
           AND (a.AccountCode LIKE '1321%' OR a.AccountCatID = 156 OR a.ParentAccountID IN (656, 1044)
                OR a.AccountCode LIKE '2321%' OR ((a.AccountCatID = 172 OR a.ParentAccountID = 1046) AND a.AccountCode NOT LIKE '26%'))), 0),
 IFNULL((SELECT SUM(GREATEST(-b.Balance, 0))
         FROM accounts a
         JOIN (SELECT AccountID, SUM(RegM - RegD) AS Balance FROM vw_accountsregs WHERE TRIM(IFNULL(RegHeadStatus, '')) IN ('', 'عادي', 'دائمي', 'مرحل', 'مقفل') GROUP BY AccountID) b
           ON b.AccountID = a.AccountID
         WHERE IFNULL(a.IsMainAccount, b'0') = b'0'
           AND (a.AccountCode LIKE '1321%' OR a.AccountCatID = 156 OR a.ParentAccountID IN (656, 1044)
                OR a.AccountCode LIKE '2321%' OR ((a.AccountCatID = 172 OR a.ParentAccountID = 1046) AND a.AccountCode NOT LIKE '26%'))), 0),
 IFNULL((SELECT SUM(TotalAmount - TotalDiscount + TaxAmount) FROM invoices WHERE InvoiceType = 1 AND InvoiceDate >= CURDATE() AND InvoiceDate < CURDATE() + INTERVAL 1 DAY), 0),
 IFNULL((SELECT SUM(PaidAmount) FROM invoices WHERE InvoiceType = 1 AND InvoiceDate >= CURDATE() AND InvoiceDate < CURDATE() + INTERVAL 1 DAY), 0),
 (SELECT COUNT(*) FROM melrolia_stock_count_sessions WHERE Status = 'مفتوحة' AND ExpiresAt > NOW())";
            await using var r = await cmd.ExecuteReaderAsync(ct);
            // A SELECT made only of scalar subqueries always yields exactly one row, so the result
            // of ReadAsync is not checked.
            await r.ReadAsync(ct);
            accCount = r.GetInt32(0);
            itemsCount = r.GetInt32(1);
            storesCount = r.GetInt32(2);
            todayInvCount = r.GetInt32(3);
            receivables = r.GetDecimal(4);
            payables = r.GetDecimal(5);
            todaySales = r.GetDecimal(6);
            todayCollected = r.GetDecimal(7);
            openCountSessions = r.GetInt32(8);
        }

        await using (var cmd = c.CreateCommand())
        {
            // Counts default units of active items whose net stock is zero or below. TransType 1
            // adds quantity, TransType 0 subtracts it, and other types and non-stock rows are
            // ignored. A unit with no transactions gets Qty 0 through the LEFT JOIN and IFNULL, so
            // it is counted. For example, in 10 and out 12 gives -2 and is counted, while in 5 and
            // out 3 gives 2 and is not.
            cmd.CommandText = @"
SELECT COUNT(*)
FROM (
  SELECT iu.ItemUnitID,
         IFNULL(SUM(CASE WHEN t.TransType = 1 THEN t.Quantity WHEN t.TransType = 0 THEN -t.Quantity ELSE 0 END), 0) AS Qty
  FROM itemsunit iu
  INNER JOIN items i ON i.ItemID = iu.ItemID AND IFNULL(i.IsActive, 1) = 1
  LEFT JOIN itemtransactions t ON t.ItemUnitID = iu.ItemUnitID AND t.AffectsStock = b'1'
  WHERE iu.IsDefault = 1
  GROUP BY iu.ItemUnitID
  HAVING Qty <= 0
) x";
            var lowStockCount = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct) ?? 0);

            var activities = new List<RecentActivityDto>();
            await using var ar = c.CreateCommand();
            // Takes the six newest sales invoices and the four newest stock counts by ID, merges
            // them by date and keeps eight. Permission filtering happens afterwards in C#, so
            // fewer than eight rows can reach the client, and a hidden kind does not free slots
            // for the other kind.
            ar.CommandText = @"
(SELECT 'invoice' AS Kind, IFNULL(InvoiceCode, '') AS Code, CONCAT('فاتورة مبيعات - ', IFNULL(AccName, 'زبون نقدي')) AS Title,
        (TotalAmount - TotalDiscount + TaxAmount) AS Amount, InvoiceDate AS Dt,
        CASE WHEN InvoicePayType = 0 THEN 'نقدي' ELSE 'آجل' END AS Status
 FROM invoices
 WHERE InvoiceType = 1
 ORDER BY InvoiceID DESC
 LIMIT 6)
UNION ALL
(SELECT 'stock_count' AS Kind, IFNULL(CountCode, '') AS Code, CONCAT('جرد مخزني - مخزن #', StoreID) AS Title,
        (PlusCost + MinusCost) AS Amount, CountDate AS Dt, Status
 FROM melrolia_stock_counts
 ORDER BY CountID DESC
 LIMIT 4)
ORDER BY Dt DESC
LIMIT 8";
            await using var rr = await ar.ExecuteReaderAsync(ct);
            while (await rr.ReadAsync(ct))
            {
                var kind = rr.GetString(0);
                // Rows of a kind the user may not see are dropped entirely rather than masked.
                if (kind == "invoice" && !perms.CanCreateSalesInvoice && !perms.CanViewSalesInvoices) continue;
                if (kind == "stock_count" && !perms.CanCountStock && !perms.CanViewInventory) continue;
                var amount = rr.GetDecimal(3);
                // A stock-count amount is PlusCost + MinusCost, so users without cost-price
                // permission still see the row but with amount 0.
                if (kind == "stock_count" && !perms.CanViewCostPrice) amount = 0;
                activities.Add(new RecentActivityDto(
                    kind, rr.GetString(1), rr.GetString(2), amount, rr.GetDateTime(4), rr.GetString(5)));
            }

            var invVisible = perms.CanCreateSalesInvoice || perms.CanViewSalesInvoices;
            var accVisible = perms.CanViewAccounts;
            var invItemsVisible = perms.CanViewInventory || perms.CanCountStock;

            return new DashboardSummary(
                accVisible ? accCount : 0,
                invItemsVisible ? itemsCount : 0,
                invItemsVisible ? storesCount : 0,
                invVisible ? todayInvCount : 0,
                accVisible ? receivables : 0m,
                accVisible ? payables : 0m,
                invVisible ? todaySales : 0m,
                invVisible ? todayCollected : 0m,
                invItemsVisible ? lowStockCount : 0,
                (perms.CanCountStock || perms.CanViewInventory) ? openCountSessions : 0,
                activities);
        }
    }

    /// <summary>
    /// Reads active StatementRole rules in the ROLE_CASH bucket with MatchMode 1 or 2, in priority
    /// order. It keeps trimmed values that are all digits, at least three characters long and not
    /// already collected. Any error while reading is swallowed, keeping whatever was collected
    /// before it; if nothing was collected, the result is DefaultUasCashAccountRoots. For example,
    /// the values ' 1341 ', '13', '1341' and '13A4' yield just ['1341'].
    /// </summary>
    private static async Task<IReadOnlyList<string>> GetCashAccountPrefixesAsync(
        MySqlConnection c, MySqlTransaction tx, CancellationToken ct)
    {
        var prefixes = new List<string>();
        try
        {
            await using var cmd = new MySqlCommand(@"
SELECT MatchValue
FROM cashflow_classification_rules
WHERE IFNULL(IsActive, b'1') = b'1'
  AND SourceModule = 'StatementRole'
  AND CashFlowBucket = 'ROLE_CASH'
  AND MatchMode IN (1, 2)
ORDER BY Priority, RuleID", c, tx);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                if (r.IsDBNull(0)) continue;
                var v = r.GetString(0).Trim();
                if (v.Length < 3) continue;
                if (v.All(char.IsDigit) && !prefixes.Contains(v, StringComparer.Ordinal))
                    prefixes.Add(v);
            }
        }
        catch { }
        return prefixes.Count > 0 ? prefixes : DefaultUasCashAccountRoots;
    }

    /// <summary>
    /// Turns prefixes into a parenthesised OR of LIKE tests on AccountCode. The given prefixes, or
    /// the defaults when the list is null or empty, are stripped to their digits. Results shorter
    /// than three digits and duplicates are then dropped. If nothing survives,
    /// DefaultUasCashAccountRoots is added as it stands. For example, ['1341', '13-42', '13'] with
    /// alias 'a' gives (a.AccountCode LIKE '1341%' OR a.AccountCode LIKE '1342%'). An empty alias
    /// leaves the column unqualified.
    /// </summary>
    private static string BuildCashAccountsSqlCondition(IReadOnlyList<string>? prefixes, string alias = "a")
    {
        var clean = (prefixes is { Count: > 0 } ? prefixes : DefaultUasCashAccountRoots)
            .Select(p => new string(p.Where(char.IsDigit).ToArray()))
            .Where(p => p.Length >= 3)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (clean.Count == 0) clean.AddRange(DefaultUasCashAccountRoots);
        var col = string.IsNullOrEmpty(alias) ? "AccountCode" : $"{alias}.AccountCode";
        return "(" + string.Join(" OR ", clean.Select(p => $"{col} LIKE '{p}%'")) + ")";
    }

    /// <summary>
    /// Performs a trimmed, ordinal prefix test, treating null as empty, which returns false. For
    /// example, '13421' matches, while '1344' does not, because under 1344 only 13441 and 13442
    /// qualify.
    /// </summary>
    public static bool IsCanonicalCashCode(string? code)
    {
        var c = (code ?? "").Trim();
        return c.StartsWith("1341", StringComparison.Ordinal)
            || c.StartsWith("1342", StringComparison.Ordinal)
            || c.StartsWith("1343", StringComparison.Ordinal)
            || c.StartsWith("13441", StringComparison.Ordinal)
            || c.StartsWith("13442", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the label of the first matching branch, so order settles overlaps. The order is:
    /// main account, then codes 26 or 21 or Equity type, then the 1321 and 2321 rules, then the
    /// 1327/2322/31 rule, then cash, then broad tests on the first digit or account type, and
    /// finally the fallback label. For example, '3105' hits the 31 rule before the expense rule for
    /// 3, and '1341' counts as cash before the asset rule for 1. A null code becomes empty, leaving
    /// only catId, parentId and accountType able to match.
    /// </summary>
    public static string ClassifyAccountCategoryLabel(
        string? code,
        int? catId,
        int? parentId,
        string? accountType,
        bool isMainAccount = false)
    {
        var c = (code ?? "").Trim();
        if (isMainAccount) return "حساب رئيسي";
        if (c.StartsWith("26", StringComparison.OrdinalIgnoreCase)
            || c.StartsWith("21", StringComparison.OrdinalIgnoreCase)
            || string.Equals(accountType, "Equity", StringComparison.OrdinalIgnoreCase)) return "حقوق ملكية";
        if (c.StartsWith("1321", StringComparison.OrdinalIgnoreCase) || catId == 156 || parentId == 656 || parentId == 1044) return "زبون";
        if (c.StartsWith("2321", StringComparison.OrdinalIgnoreCase) || ((catId == 172 || parentId == 1046) && !c.StartsWith("26", StringComparison.OrdinalIgnoreCase))) return "مورد / دائن";
        if (c.StartsWith("1327", StringComparison.OrdinalIgnoreCase) || c.StartsWith("2322", StringComparison.OrdinalIgnoreCase)
            || c.StartsWith("31", StringComparison.OrdinalIgnoreCase) || catId == 19 || catId == 161 || parentId == 347 || parentId == 676)
            return "موظف / أجور وسلف";
        if (IsCanonicalCashCode(c) || parentId == 937 || parentId == 681) return "صندوق / مصرف";
        if (c.StartsWith("3", StringComparison.OrdinalIgnoreCase) || string.Equals(accountType, "Expense", StringComparison.OrdinalIgnoreCase)) return "مصروف";
        if (c.StartsWith("4", StringComparison.OrdinalIgnoreCase) || string.Equals(accountType, "Revenue", StringComparison.OrdinalIgnoreCase)) return "إيراد";
        if (c.StartsWith("131", StringComparison.OrdinalIgnoreCase) || c.StartsWith("133", StringComparison.OrdinalIgnoreCase)) return "مخزون";
        if (c.StartsWith("132", StringComparison.OrdinalIgnoreCase)) return "مدينون";
        if (c.StartsWith("232", StringComparison.OrdinalIgnoreCase)) return "دائنون";
        if (string.Equals(accountType, "Asset", StringComparison.OrdinalIgnoreCase) || c.StartsWith("1", StringComparison.OrdinalIgnoreCase)) return "أصول";
        if (string.Equals(accountType, "Liability", StringComparison.OrdinalIgnoreCase) || c.StartsWith("2", StringComparison.OrdinalIgnoreCase)) return "التزامات";
        return "حساب فرعي";
    }

    /// <summary>
    /// Lists only main accounts, since only these pass the parent check in CreateSubAccountAsync.
    /// The label is computed without isMainAccount, so each parent is labelled by its code,
    /// category and parent rather than as a main account. A missing type defaults to 'Asset'.
    /// </summary>
    public async Task<IReadOnlyList<ParentAccountLookupDto>> GetParentAccountsAsync(CancellationToken ct)
    {
        await using var c = Connection();
        await c.OpenAsync(ct);
        var list = new List<ParentAccountLookupDto>();
        await using var cmd = new MySqlCommand(@"
SELECT AccountID,
       IFNULL(AccountCode, ''),
       IFNULL(AccountName, ''),
       IFNULL(AccountType, 'Asset'),
       AccountCatID,
       ParentAccountID
FROM accounts
WHERE IFNULL(IsMainAccount, b'0') = b'1'
ORDER BY AccountCode, AccountID", c);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var code = r.GetString(1);
            var type = r.GetString(3);
            int? catId = r.IsDBNull(4) ? null : r.GetInt32(4);
            int? parentId = r.IsDBNull(5) ? null : r.GetInt32(5);
            list.Add(new ParentAccountLookupDto(
                r.GetInt32(0),
                code,
                r.GetString(2),
                type,
                ClassifyAccountCategoryLabel(code, catId, parentId, type)));
        }

        return list;
    }

    /// <summary>
    /// The steps run in a fixed order: the permission check and input validation come before any
    /// connection is opened. The duplicate check and parent read follow inside the transaction,
    /// then the named lock is taken around code generation and insert, then the commit, the lock
    /// release and finally the audit log. It throws UnauthorizedAccessException without
    /// CanManageParties, and InvalidOperationException for a blank name, a non-positive parent ID,
    /// a missing or non-main parent, or a lock that cannot be obtained.
    /// </summary>
    public async Task<AccountSummary> CreateSubAccountAsync(
        SessionUser user,
        CreateSubAccountRequest request,
        CancellationToken ct)
    {
        var eff = await GetEffectivePermissionsAsync(user, ct);
        if (!eff.CanManageParties)
            throw new UnauthorizedAccessException("ليست لديك صلاحية إضافة حساب جديد في دليل الحسابات.");

        var cleanName = (request.AccountName ?? "").Trim();
        if (string.IsNullOrWhiteSpace(cleanName))
            throw new InvalidOperationException("يرجى إدخال اسم الحساب.");
        if (request.ParentAccountId <= 0)
            throw new InvalidOperationException("يرجى اختيار الحساب الرئيسي (الأب) أولاً.");

        // A blank phone or address becomes null and is stored as NULL.
        var cleanPhone = string.IsNullOrWhiteSpace(request.Phone) ? null : request.Phone.Trim();
        var cleanAddress = string.IsNullOrWhiteSpace(request.Address) ? null : request.Address.Trim();

        await using var c = Connection();
        await c.OpenAsync(ct);
        await using var tx = await c.BeginTransactionAsync(ct);

        // Runs on the transaction's connection before the lock is taken, so a duplicate stops
        // creation without waiting for the lock.
        await EnsurePartyNoDuplicateAsync(c, tx, cleanName, cleanPhone, 0, ct);

        string parentCode;
        string parentType;
        int parentDm;
        int parentCatId;
        int parentLevel;
        int parentIsMonetary;
        int parentAllowReval;
        string parentUasFamily;

        // Reads the parent within the transaction. The IFNULL defaults mean a parent with empty
        // columns still yields usable values: type Asset, level 1 and family CORE.
        await using (var pCmd = new MySqlCommand(@"
SELECT IFNULL(AccountCode, ''),
       IFNULL(AccountType, 'Asset'),
       IFNULL(DMType, 0),
       IFNULL(AccountCatID, 0),
       IFNULL(IsMainAccount, b'0'),
       IFNULL(AccLevel, 1),
       IFNULL(IsMonetary, 0),
       IFNULL(AllowRevaluation, 0),
       IFNULL(UasFamily, 'CORE')
FROM accounts
WHERE AccountID = @pid
LIMIT 1", c, tx))
        {
            pCmd.Parameters.AddWithValue("@pid", request.ParentAccountId);
            await using var pr = await pCmd.ExecuteReaderAsync(ct);
            if (!await pr.ReadAsync(ct))
                throw new InvalidOperationException("الحساب الأب المحدد غير موجود في دليل الحسابات.");
            // The bit column is read as a raw value and passed through ToBool before the
            // main-account test; only main accounts may receive children.
            var isMain = ToBool(pr.GetValue(4));
            if (!isMain)
                throw new InvalidOperationException("يمكن التفريع تحت الحسابات الرئيسية فقط.");
            parentCode = pr.GetString(0).Trim();
            parentType = pr.GetString(1).Trim();
            parentDm = Convert.ToInt32(pr.GetValue(2));
            parentCatId = pr.GetInt32(3);
            // The parent level is clamped to at least 1, so a child always lands at level 2 or
            // deeper.
            parentLevel = Math.Max(1, Convert.ToInt32(pr.GetValue(5)));
            parentIsMonetary = ToBool(pr.GetValue(6)) == true ? 1 : 0;
            parentAllowReval = ToBool(pr.GetValue(7)) == true ? 1 : 0;
            parentUasFamily = string.IsNullOrWhiteSpace(pr.GetString(8)) ? "CORE" : pr.GetString(8).Trim();
        }

        const string lockName = "MELROLIA_ACCOUNTS_NATIVE_CODE_LOCK";
        var lockTaken = false;
        var childLevel = parentLevel + 1;
        // Children under parent codes starting with 1321 or 2321 are always created monetary and
        // revaluable, whatever the parent's own flags say.
        var isReceivableOrPayable = parentCode.StartsWith("1321", StringComparison.Ordinal)
            || parentCode.StartsWith("2321", StringComparison.Ordinal);
        string newAccountCode;
        int newAccountId;

        try
        {
            // GET_LOCK waits up to 10 seconds for a server-wide named lock, and any result other
            // than 1 stops creation. Holding it makes concurrent creations run the next-code
            // lookup and the insert one at a time. A MySQL named lock belongs to the session, not
            // the transaction, so the commit does not release it and the finally block must.
            await using (var lkCmd = new MySqlCommand("SELECT GET_LOCK(@lk, 10)", c, tx))
            {
                lkCmd.Parameters.AddWithValue("@lk", lockName);
                var lk = Convert.ToInt32(await lkCmd.ExecuteScalarAsync(ct) ?? 0);
                if (lk != 1)
                    throw new InvalidOperationException("النظام مشغول بإضافة حساب آخر حالياً. أعد المحاولة بعد لحظة.");
                lockTaken = true;
            }

            newAccountCode = await GetNextSubAccountCodeAsync(
                c, tx, request.ParentAccountId, parentCode, ct);

            // Both statements run in one batch, and the trailing SELECT returns the AccountID
            // generated on this connection. A category of 0 is stored as NULL, a blank type as
            // 'Asset' and a negative credit limit as 0.
            await using (var pCmd = new MySqlCommand(@"
INSERT INTO accounts
(AccountCode, AccLevel, AccountName, ParentAccountID, AccountType, DMType, AccountCatID, Notes,
 IsMainAccount, Phone, Address, CurrencyPolicy, IsMonetary, AllowRevaluation, CreditLimit, DefaultPriceTier, IsSystem, UasFamily)
VALUES
(@code, @lvl, @name, @pid, @type, @dm, @catId, NULL,
 b'0', @phone, @addr, 0, @isMon, @allowRev, @limit, 1, 0, @uas);
SELECT LAST_INSERT_ID();", c, tx))
            {
                pCmd.Parameters.AddWithValue("@code", newAccountCode);
                pCmd.Parameters.AddWithValue("@lvl", childLevel);
                pCmd.Parameters.AddWithValue("@name", cleanName);
                pCmd.Parameters.AddWithValue("@pid", request.ParentAccountId);
                pCmd.Parameters.AddWithValue("@type", string.IsNullOrWhiteSpace(parentType) ? "Asset" : parentType);
                pCmd.Parameters.AddWithValue("@dm", parentDm);
                pCmd.Parameters.AddWithValue("@catId", parentCatId > 0 ? parentCatId : DBNull.Value);
                pCmd.Parameters.AddWithValue("@phone", cleanPhone ?? (object)DBNull.Value);
                pCmd.Parameters.AddWithValue("@addr", cleanAddress ?? (object)DBNull.Value);
                pCmd.Parameters.AddWithValue("@isMon", isReceivableOrPayable ? 1 : parentIsMonetary);
                pCmd.Parameters.AddWithValue("@allowRev", isReceivableOrPayable ? 1 : parentAllowReval);
                pCmd.Parameters.AddWithValue("@limit", Math.Max(0, request.CreditLimit));
                pCmd.Parameters.AddWithValue("@uas", parentUasFamily);
                var q = await pCmd.ExecuteScalarAsync(ct);
                newAccountId = Convert.ToInt32(q);
            }

            // Any throw before this line leaves the transaction uncommitted when it is disposed.
            // The commit happens while the lock is still held.
            await tx.CommitAsync(ct);
        }
        finally
        {
            if (lockTaken)
            {
                try
                {
                    // Uses CancellationToken.None so that a cancelled request still releases the
                    // lock. When the transaction no longer reports a connection, as after it
                    // completes, the command is sent without it. Errors are swallowed so they
                    // cannot replace an exception already thrown in the try block.
                    await using var rCmd = new MySqlCommand("SELECT RELEASE_LOCK(@lk)", c, tx.Connection is null ? null : tx);
                    rCmd.Parameters.AddWithValue("@lk", lockName);
                    await rCmd.ExecuteScalarAsync(CancellationToken.None);
                }
                catch { }
            }
        }

        // Logging comes after the commit, so the account already exists if logging fails.
        await LogSystemRecordAsync(
            user.Id, $"إضافة حساب فرعي [{cleanName}]",
            $"تم إنشاء حساب فرعي ({newAccountCode} - {cleanName}) تحت الحساب الأب ({parentCode}) عبر تطبيق الموبايل.",
            "MOBILE_ACCOUNT_CREATE", "accounts", newAccountId.ToString(CultureInfo.InvariantCulture),
            "Info", user.DeviceName, null, ct);

        // The balance is reported as 0 because the account has just been created. The label is
        // computed with the parent's ID as parentId and with the parent's category only when it is
        // positive.
        return new AccountSummary(
            newAccountId, newAccountCode, cleanName, cleanPhone, parentType, 0m, cleanAddress,
            Math.Max(0, request.CreditLimit),
            ClassifyAccountCategoryLabel(newAccountCode, parentCatId > 0 ? parentCatId : null, request.ParentAccountId, parentType),
            false,
            request.ParentAccountId,
            childLevel,
            null,
            false);
    }
}
