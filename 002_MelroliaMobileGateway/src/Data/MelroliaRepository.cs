/*
 * Reads and writes the mobile gateway's MySQL database. The constructor resolves the connection
 * string, database name and server fingerprint once, and every public method opens and disposes
 * its own connection. Health, capabilities and company summary read the first companyinfo row and
 * the newest open fiscal year, each with fallback values. Audit logging and the connectivity probe
 * swallow all errors. Helpers turn operation keys into GUIDs, device ids into station ids and raw
 * column values into booleans, and stamp a source station on rows inside a caller's transaction.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Melrolia.MobileGateway.Models;
using MySqlConnector;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    /// <summary>
    /// These three values are set only in the constructor and never change afterwards.
    /// </summary>
    private readonly string _connectionString;
    private readonly string _databaseName;
    private readonly string _serverFingerprint;
    public MelroliaRepository(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        var resolved = Melrolia.MobileGateway.Security.MelroliaConnectionResolver.Resolve(configuration);
        _connectionString = resolved.ConnectionString;
        _databaseName = resolved.Database;
        _serverFingerprint = resolved.Fingerprint;
    }

    public string DatabaseName => _databaseName;
    public string ServerFingerprint => _serverFingerprint;

    /// <summary>
    /// Returns a new, unopened connection on each call, so no connection is shared between methods;
    /// the caller opens and disposes it.
    /// </summary>
    private MySqlConnection Connection() => new(_connectionString);

    private static decimal RoundToMoney(decimal value)
    {
        // Rounds to three decimals with midpoints away from zero: 2.0005 becomes 2.001 and -2.0005
        // becomes -2.001.
        return Math.Round(value, 3, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// A blank key gets a fresh random GUID, so the same blank key gives a different result on
    /// every call. A GUID-shaped key returns its canonical form. Any other key returns the first 16
    /// bytes of a SHA-256 hash, so the same text always maps to the same GUID.
    /// </summary>
    private static string ResolveSyncGuidFromOperationKey(string opKey)
    {
        var raw = (opKey ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(raw))
            return Guid.NewGuid().ToString();
        if (Guid.TryParse(raw, out var parsed))
            return parsed.ToString();
        // The fixed prefix is hashed with the key, so the derived GUID differs from one hashed
        // from the bare key.
        var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("MELROLIA-OPKEY|" + raw));
        return new Guid(hash.AsSpan(0, 16)).ToString();
    }

    private static string BuildMobileStationId(string deviceId)
    {
        // A null device id becomes "MOBILE" and so yields "MOB-MOBILE".
        var raw = (deviceId ?? "MOBILE").Trim();
        // Keeps letters and digits, uppercased, then keeps the last ten. For example
        // "ab-12:cd:34:ef:56:78" becomes "AB12CD34EF5678" (14 chars) and then "MOB-CD34EF5678".
        var compact = new string(raw.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (compact.Length == 0) return "MOB-DEFAULT";
        return "MOB-" + (compact.Length <= 10 ? compact : compact.Substring(compact.Length - 10));
    }

    /// <summary>
    /// Fills SourceStationID on one row, using the caller's connection and transaction. It does
    /// nothing when the table lacks that column, and it never overwrites a non-empty value.
    /// </summary>
    private async Task StampMobileSourceStationAsync(MySqlConnection c, MySqlTransaction tx, string table, string pkColumn, long rowId, string deviceId, System.Threading.CancellationToken ct)
    {
        // The database name is part of the key, so the same table name in different databases is
        // checked separately.
        var cacheKey = _databaseName + "|" + table + "|SourceStationID";
        if (!SourceStationColumnCache.TryGetValue(cacheKey, out var hasCol))
        {
            await using var chk = new MySqlCommand(@"
SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @tbl AND COLUMN_NAME = 'SourceStationID'", c, tx);
            chk.Parameters.AddWithValue("@tbl", table);
            // A null scalar counts as zero, so the column is treated as absent.
            var cnt = Convert.ToInt32(await chk.ExecuteScalarAsync(ct) ?? 0);
            hasCol = cnt > 0;
            // The column lookup is stored, so the INFORMATION_SCHEMA query runs only when this key
            // has no cached answer.
            SourceStationColumnCache[cacheKey] = hasCol;
        }
        if (!hasCol) return;

        // Table and column names cannot be bound as parameters. Doubling backticks lets them sit
        // inside backtick-quoted identifiers.
        var safeTable = (table ?? string.Empty).Replace("`", "``");
        var safePk = (pkColumn ?? string.Empty).Replace("`", "``");
        await using var upd = new MySqlCommand($"UPDATE `{safeTable}` SET SourceStationID = @st WHERE `{safePk}` = @id AND (SourceStationID IS NULL OR SourceStationID = '')", c, tx);
        upd.Parameters.AddWithValue("@st", BuildMobileStationId(deviceId));
        upd.Parameters.AddWithValue("@id", rowId);
        await upd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Bit columns read as byte arrays are true when any byte is non-zero. Strings accept only "1"
    /// and three casings of "true", so "yes" is false. Other types go through bool.TryParse of
    /// their text: a float 1.0 prints "1", fails to parse, and returns false.
    /// </summary>
    private static bool ToBool(object value)
    {
        return value switch
        {
            null or DBNull => false,
            bool b => b,
            byte[] bytes => bytes.Length > 0 && bytes.Any(x => x != 0),
            sbyte sb => sb != 0,
            byte b => b != 0,
            short s => s != 0,
            ushort us => us != 0,
            int i => i != 0,
            uint ui => ui != 0,
            long l => l != 0,
            ulong ul => ul != 0,
            decimal de => de != 0,
            string st => st.Trim() is "1" or "true" or "True" or "TRUE",
            _ => bool.TryParse(value.ToString(), out var parsed) && parsed
        };
    }

    /// <summary>
    /// The same status filter comes in three forms: unaliased, and for tables aliased v and h.
    /// Status is trimmed and NULL is treated as empty, so rows with no status pass the filter.
    /// </summary>
    public const string PostedEntriesClause = @"TRIM(IFNULL(RegHeadStatus, '')) IN ('', 'عادي', 'دائمي', 'مرحل', 'مقفل')";
    public const string PostedEntriesAliasVClause = @"TRIM(IFNULL(v.RegHeadStatus, '')) IN ('', 'عادي', 'دائمي', 'مرحل', 'مقفل')";
    public const string PostedEntriesAliasHClause = @"TRIM(IFNULL(h.RegHeadStatus, '')) IN ('', 'عادي', 'دائمي', 'مرحل', 'مقفل')";
    /// <summary>
    /// Compares against a bit literal, matching a BIT(1) column.
    /// </summary>
    public const string AffectsStockClause = @"AffectsStock = b'1'";

    /// <summary>
    /// Any failure, including cancellation, yields false instead of an exception.
    /// </summary>
    public async Task<bool> CanConnectAsync(System.Threading.CancellationToken ct)
    {
        try
        {
            await using var c = Connection();
            await c.OpenAsync(ct);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// With no open fiscal year the result is still "ok", with id 0 and an empty name. Any
    /// exception yields "degraded" with the connected flag false.
    /// </summary>
    public async Task<HealthResponse> GetHealthAsync(System.Threading.CancellationToken ct)
    {
        try
        {
            await using var c = Connection();
            await c.OpenAsync(ct);
            await using var cmd = c.CreateCommand();
            // A NULL IsClosed counts as open, and the highest id wins when several years are open.
            cmd.CommandText = "SELECT FiscalYearID, IFNULL(Name, '') FROM fiscal_years WHERE IFNULL(IsClosed, 0) = 0 ORDER BY FiscalYearID DESC LIMIT 1";
            var fyId = 0;
            var fyName = "";
            await using (var r = await cmd.ExecuteReaderAsync(ct))
            {
                if (await r.ReadAsync(ct))
                {
                    fyId = r.GetInt32(0);
                    fyName = r.GetString(1);
                }
            }
            return new HealthResponse(
                "ok",
                "1.0.0",
                true,
                "lan-gateway",
                Environment.MachineName,
                fyId,
                fyName,
                DateTimeOffset.UtcNow);
        }
        catch
        {
            return new HealthResponse(
                "degraded",
                "1.0.0",
                false,
                "lan-gateway",
                Environment.MachineName,
                0,
                "",
                DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// Has no catch, so a failure in GetCompanySummaryAsync reaches the caller.
    /// </summary>
    public async Task<CapabilitiesResponse> GetCapabilitiesAsync(System.Threading.CancellationToken ct)
    {
        var c = await GetCompanySummaryAsync(ct);
        return new CapabilitiesResponse(
            "1.0.0",
            "v1",
            Environment.MachineName,
            c.Name,
            _databaseName,
            _serverFingerprint,
            true,
            true,
            c.ActiveFiscalYearId,
            c.ActiveFiscalYearName,
            c.BaseCurrencyId,
            c.CurrencyName,
            new[]
            {
                "pairing.qr",
                "dashboard.kpis",
                "accounts.statement",
                "inventory.stock",
                "inventory.barcode",
                "stockcount.freeze",
                "stockcount.post",
                "invoices.sales.post",
                "offline.outbox.idempotency"
            });
    }

    /// <summary>
    /// Without a companyinfo row the placeholder name, "IQD" and base currency 1 are used. Without
    /// an open fiscal year the id is 1 and the name is the current local year, unlike the health
    /// check, which reports 0.
    /// </summary>
    public async Task<CompanySummary> GetCompanySummaryAsync(System.Threading.CancellationToken ct)
    {
        await using var c = Connection();
        await c.OpenAsync(ct);
        string name = "نموذج", curr = "IQD";
        string? phone = null, address = null;
        int baseCurrId = 1;
        await using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "SELECT IFNULL(CompanyName,'نموذج'), IFNULL(CurrName,'IQD'), Phone, Address, IFNULL(BaseCurrencyID,1) FROM companyinfo ORDER BY CompanyID LIMIT 1";
            await using var r = await cmd.ExecuteReaderAsync(ct);
            if (await r.ReadAsync(ct))
            {
                name = r.GetString(0);
                curr = r.GetString(1);
                phone = r.IsDBNull(2) ? null : r.GetString(2);
                address = r.IsDBNull(3) ? null : r.GetString(3);
                // IFNULL in the query gives 1 for a NULL column, so GetInt32 gets a value whenever
                // the row exists.
                baseCurrId = r.GetInt32(4);
            }
        }
        int fyId = 1;
        string fyName = DateTime.Now.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);
        await using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "SELECT FiscalYearID, IFNULL(Name,'') FROM fiscal_years WHERE IFNULL(IsClosed, 0) = 0 ORDER BY FiscalYearID DESC LIMIT 1";
            await using var r = await cmd.ExecuteReaderAsync(ct);
            if (await r.ReadAsync(ct))
            {
                fyId = r.GetInt32(0);
                fyName = r.GetString(1);
            }
        }
        return new CompanySummary(name, curr, phone, address, baseCurrId, fyId, fyName);
    }

    /// <summary>
    /// Any failure, including opening the connection, is swallowed, and the method returns
    /// normally.
    /// </summary>
    public async Task LogSystemRecordAsync(
        int? userId,
        string title,
        string details,
        string operation,
        string entityName,
        string? entityRef,
        string level = "Info",
        string? deviceName = null,
        string? correlationId = null,
        System.Threading.CancellationToken ct = default)
    {
        try
        {
            await using var c = Connection();
            await c.OpenAsync(ct);
            await using var cmd = c.CreateCommand();
            cmd.CommandText = @"
INSERT INTO systemrecords
(SysRecordRef, SysRecordUserID, SysRecordDate, SysRecordSN, SysRecordTitel, SysRecordDetails, SysRecordMacAdd, SysDeviceName, SysRecordLevel, Operation, EntityName, EntityRef, AppVersion, CorrelationId, SourceService)
VALUES
(@ref, @uid, NOW(), '', @title, @details, '', @dev, @lvl, @op, @ent, @eref, 'MelroliaMobile/1.0', @corr, 'Melrolia.MobileGateway')";
            // "Error" maps to 3 and "Warning" to 2, in any casing; every other level, unknown ones
            // included, maps to 1.
            var lvl = level.Equals("Error", StringComparison.OrdinalIgnoreCase) ? 3
                : level.Equals("Warning", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
            // The record ref is the current Unix time in milliseconds, so two records written in
            // the same millisecond share a ref.
            cmd.Parameters.AddWithValue("@ref", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            // A missing, zero or negative user id is stored as NULL.
            cmd.Parameters.AddWithValue("@uid", userId.HasValue && userId.Value > 0 ? userId.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@title", title);
            cmd.Parameters.AddWithValue("@details", details);
            cmd.Parameters.AddWithValue("@dev", deviceName ?? "MelroliaMobile");
            cmd.Parameters.AddWithValue("@lvl", lvl);
            cmd.Parameters.AddWithValue("@op", operation);
            cmd.Parameters.AddWithValue("@ent", entityName);
            cmd.Parameters.AddWithValue("@eref", entityRef ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@corr", correlationId ?? (object)DBNull.Value);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        catch { /* سجل النظام لا يعطل تدفق الجوال */ }
    }

    public async Task<(int? WarehouseId, int? CashboxAccountId)> GetUserDefaultsAsync(int userId, System.Threading.CancellationToken ct = default)
    {
        // Returns both values as null without touching the database when the user id is not
        // positive.
        if (userId <= 0) return (null, null);
        await using var c = Connection();
        await c.OpenAsync(ct);
        return await ReadUserDefaultsInternalAsync(c, null, userId, ct);
    }

    /// <summary>
    /// Reads the user's default store and cash drawer, then fills any value that is null or not
    /// positive from the first companyinfo row. For example, user values (5, NULL) keep 5 and take
    /// the cash drawer from companyinfo.
    /// </summary>
    private static async Task<(int? warehouseId, int? cashboxAccountId)> ReadUserDefaultsInternalAsync(
        MySqlConnection c,
        MySqlTransaction? tx,
        int userId,
        System.Threading.CancellationToken ct)
    {
        int? warehouseId = null, cashboxAccountId = null;
        // With a transaction, the command is built through the constructor so it joins that
        // transaction. Without one, CreateCommand is used and the same SQL is set just below.
        await using (var cmd = tx is null ? c.CreateCommand() : new MySqlCommand("SELECT DefaltStoreID, DefaltCashDrawrID FROM systemusers WHERE SystemAccountID = @id LIMIT 1", c, tx))
        {
            if (tx is null)
            {
                cmd.CommandText = "SELECT DefaltStoreID, DefaltCashDrawrID FROM systemusers WHERE SystemAccountID = @id LIMIT 1";
                cmd.Parameters.AddWithValue("@id", userId);
            }
            else
            {
                cmd.Parameters.AddWithValue("@id", userId);
            }

            await using var r = await cmd.ExecuteReaderAsync(ct);
            if (await r.ReadAsync(ct))
            {
                if (!r.IsDBNull(0)) warehouseId = r.GetInt32(0);
                if (!r.IsDBNull(1)) cashboxAccountId = r.GetInt32(1);
            }
        }

        // The company query runs only when at least one value still needs a fallback.
        if (!warehouseId.HasValue || warehouseId.Value <= 0 || !cashboxAccountId.HasValue || cashboxAccountId.Value <= 0)
        {
            await using var cmd2 = tx is null ? c.CreateCommand() : new MySqlCommand("SELECT DefaltStoreID, DefaltCashDrawrID FROM companyinfo ORDER BY CompanyID LIMIT 1", c, tx);
            if (tx is null)
            {
                cmd2.CommandText = "SELECT DefaltStoreID, DefaltCashDrawrID FROM companyinfo ORDER BY CompanyID LIMIT 1";
            }

            await using var r2 = await cmd2.ExecuteReaderAsync(ct);
            if (await r2.ReadAsync(ct))
            {
                // A company value is copied only when it is non-NULL. It is not checked for being
                // positive, so zero can be returned.
                if ((!warehouseId.HasValue || warehouseId.Value <= 0) && !r2.IsDBNull(0))
                    warehouseId = r2.GetInt32(0);
                if ((!cashboxAccountId.HasValue || cashboxAccountId.Value <= 0) && !r2.IsDBNull(1))
                    cashboxAccountId = r2.GetInt32(1);
            }
        }

        // Either value can still be null when neither source had it.
        return (warehouseId, cashboxAccountId);
    }

}
