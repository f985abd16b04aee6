/*
 * Builds a tuned MySQL connection string, with a database name and a short hash fingerprint, for
 * the gateway. It also reads the remote profile for cloud sync. Resolve tries an explicit
 * connection string first, from configuration or an environment variable. Failing that, it reads
 * DatabaseProfiles from the desktop appsettings.json that ResolveDesktopConfigPath locates. Both
 * paths pass through TuneConnectionStringBuilder and ComputeFingerprint. Stored passwords prefixed
 * "enc:" are decrypted through Windows DPAPI via crypt32, so encrypted passwords only work on
 * Windows.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using MySqlConnector;

namespace Melrolia.MobileGateway.Security;

/// <summary>
/// يقرأ اتصال MySQL من الإعدادات أو من appsettings.json الخاص بالتطبيق المكتبي.
/// أولوية الاتصال: ConnectionStrings:Melrolia (أو MELROLIA_GATEWAY_CS) → DatabaseProfiles\Remote|Local حسب DefaultProfile.
/// اسم القاعدة: DatabaseOverride ثم LastDatabase ثم Profile.Database.
/// </summary>
public static class MelroliaConnectionResolver
{
    /// <summary>
    /// Must match the entropy used when the desktop side protected the password, or
    /// CryptUnprotectData fails.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Melrolia-Entropy-v1");

    /// <summary>
    /// Throws InvalidOperationException only when neither source yields a usable result; parse or
    /// read errors in either path fall through silently.
    /// </summary>
    public static (string ConnectionString, string Database, string Fingerprint) Resolve(IConfiguration configuration)
    {
        // 1) ConnectionStrings:Melrolia أولاً (بدون تخمين اسم قاعدة)
        var explicitCs = configuration.GetConnectionString("Melrolia");
        if (string.IsNullOrWhiteSpace(explicitCs))
            explicitCs = Environment.GetEnvironmentVariable("MELROLIA_GATEWAY_CS");

        // The override applies to both paths: it replaces the database inside an explicit
        // connection string as well as the profile's database.
        string? dbFromCfg = configuration["Melrolia:DatabaseOverride"];
        if (string.IsNullOrWhiteSpace(dbFromCfg))
            dbFromCfg = Environment.GetEnvironmentVariable("MELROLIA_TEST_DB");

        if (!string.IsNullOrWhiteSpace(explicitCs))
        {
            try
            {
                // A malformed string makes this constructor throw; the empty catch below then
                // falls back to the desktop file.
                var csb = new MySqlConnectionStringBuilder(explicitCs);
                if (!string.IsNullOrWhiteSpace(dbFromCfg))
                    csb.Database = dbFromCfg.Trim();
                // An explicit string with no database and no override is not returned; control
                // moves to the desktop profile instead.
                if (!string.IsNullOrWhiteSpace(csb.Database))
                {
                    // Called without an SSL override, so SslMode is forced to None for local hosts
                    // and Preferred otherwise, whatever the explicit string said; pool and timeout
                    // values are overwritten too.
                    TuneConnectionStringBuilder(csb);
                    return (csb.ConnectionString, csb.Database ?? "", ComputeFingerprint(csb.Server, csb.Port, csb.Database));
                }
            }
            catch { /* fall through */ }
        }

        var configPath = ResolveDesktopConfigPath();
        if (!string.IsNullOrWhiteSpace(configPath) && File.Exists(configPath))
        {
            try
            {
                var json = File.ReadAllText(configPath, Encoding.UTF8);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                if (root.TryGetProperty("DatabaseProfiles", out var profiles))
                {
                    var defaultName = profiles.TryGetProperty("DefaultProfile", out var dp) ? dp.GetString() : "Local";
                    // Any value other than "Remote" (case-insensitive), including a missing or
                    // null DefaultProfile, selects the Local profile.
                    var profileKey = string.Equals(defaultName, "Remote", StringComparison.OrdinalIgnoreCase) ? "Remote" : "Local";
                    if (profiles.TryGetProperty(profileKey, out var prof))
                    {
                        var server = prof.TryGetProperty("Server", out var s) ? s.GetString() ?? "127.0.0.1" : "127.0.0.1";
                        // A missing, non-numeric or negative Port falls back to 3307;
                        // ResolveCloudConfig uses 3306 instead.
                        var port = prof.TryGetProperty("Port", out var pr) && pr.TryGetUInt32(out var p) ? (int)p : 3307;
                        var user = prof.TryGetProperty("UserID", out var u) ? u.GetString() ?? "melrolia_app" : "melrolia_app";
                        var passRaw = prof.TryGetProperty("Password", out var ps) ? ps.GetString() ?? "" : "";
                        var dbInProfile = prof.TryGetProperty("Database", out var dbVal) ? dbVal.GetString() ?? "" : "";
                        var lastDb = prof.TryGetProperty("LastDatabase", out var ld) ? ld.GetString() ?? "" : "";
                        // Only a JSON true/false counts; a string such as "true" leaves the
                        // override null so the host-based default applies.
                        bool? useSsl = prof.TryGetProperty("UseSsl", out var ssl) && ssl.ValueKind is JsonValueKind.True or JsonValueKind.False
                            ? ssl.GetBoolean()
                            : null;

                        // Example: override "test_db" always wins; otherwise LastDatabase "shop"
                        // is used; if LastDatabase is empty or "information_schema", Database from
                        // the profile is used, which may itself be empty.
                        var database = !string.IsNullOrWhiteSpace(dbFromCfg)
                            ? dbFromCfg.Trim()
                            : !string.IsNullOrWhiteSpace(lastDb) && !string.Equals(lastDb, "information_schema", StringComparison.OrdinalIgnoreCase)
                                ? lastDb
                                : dbInProfile;

                        // On non-Windows an "enc:" password becomes empty; bad Base64 or a DPAPI
                        // failure throws and is swallowed by the catch below.
                        var pass = UnprotectMelroliaPassword(passRaw);
                        var csb = new MySqlConnectionStringBuilder
                        {
                            Server = server,
                            Port = (uint)port,
                            Database = database,
                            UserID = user,
                            Password = pass,
                        };

                        TuneConnectionStringBuilder(csb, useSsl);
                        return (csb.ConnectionString, csb.Database ?? "", ComputeFingerprint(csb.Server, csb.Port, csb.Database));
                    }
                }
            }
            catch { /* fall through */ }
        }

        throw new InvalidOperationException("تعذر العثور على إعدادات الاتصال بقاعدة بيانات دقيق. اضبط ConnectionStrings:Melrolia أو تأكد من إعداد اتصال دقيق المكتبي.");
    }

    /// <summary>
    /// يقرأ إعدادات السحابي (ملف التكوين المكتبي) للمزامنة إلى السيرفر السحابي.
    /// يعيد <c>IsConfigured=false</c> إذا لم يكن هناك مشروع سحابي مُهيّأ (Server فارغ/محلي أو بيانات ناقصة أو كلمة سر تعذّر فكّها).
    /// </summary>
    public static (bool IsConfigured, string Server, uint Port, string Database, string UserId, string Password, bool UseSsl) ResolveCloudConfig()
    {
        try
        {
            var configPath = ResolveDesktopConfigPath();
            if (string.IsNullOrWhiteSpace(configPath) || !File.Exists(configPath))
                return (false, "", 3306u, "", "", "", false);

            var json = File.ReadAllText(configPath, Encoding.UTF8);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("DatabaseProfiles", out var profiles))
                return (false, "", 3306u, "", "", "", false);
            if (!profiles.TryGetProperty("Remote", out var remote))
                return (false, "", 3306u, "", "", "", false);

            var server = (remote.TryGetProperty("Server", out var s) ? s.GetString() ?? "" : "").Trim();
            // Port 0 or an unparsable value becomes 3306.
            var port = remote.TryGetProperty("Port", out var pr) && pr.TryGetUInt32(out var p) && p > 0 ? (int)p : 3306;
            var user = (remote.TryGetProperty("UserID", out var u) ? u.GetString() ?? "" : "").Trim();
            var passRaw = remote.TryGetProperty("Password", out var ps) ? ps.GetString() ?? "" : "";
            var dbInProfile = (remote.TryGetProperty("Database", out var dbVal) ? dbVal.GetString() ?? "" : "").Trim();
            var lastDb = (remote.TryGetProperty("LastDatabase", out var ld) ? ld.GetString() ?? "" : "").Trim();
            // Unlike Resolve, a missing or non-boolean UseSsl means false here, not "decide by
            // host".
            var useSsl = remote.TryGetProperty("UseSsl", out var ssl) && ssl.ValueKind == JsonValueKind.True;

            var database = !string.IsNullOrWhiteSpace(lastDb) && !string.Equals(lastDb, "information_schema", StringComparison.OrdinalIgnoreCase)
                ? lastDb
                : dbInProfile;

            // Loopback or empty servers, a missing database or a missing user all mean no cloud
            // project; other LAN addresses are still accepted.
            if (string.IsNullOrWhiteSpace(server)
                || string.Equals(server, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(server, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(database)
                || string.IsNullOrWhiteSpace(user))
                return (false, "", 3306u, "", "", "", false);

            // Decryption errors throw into the catch, reporting not configured; on non-Windows an
            // encrypted password comes back empty while IsConfigured stays true.
            var pass = UnprotectMelroliaPassword(passRaw);
            return (true, server, (uint)port, database, user, pass, useSsl);
        }
        catch
        {
            return (false, "", 3306u, "", "", "", false);
        }
    }

    /// <summary>
    /// Local and LAN hosts keep a warm pool of 2 with shorter timeouts and no SSL unless asked for.
    /// Other hosts start with an empty pool, a 15-second keepalive, longer timeouts and Preferred
    /// SSL unless explicitly disabled.
    /// </summary>
    private static void TuneConnectionStringBuilder(MySqlConnectionStringBuilder csb, bool? useSslOverride = null)
    {
        var isLocal = IsLocalOrLanHost(csb.Server);
        csb.CharacterSet = "utf8mb4";
        csb.AllowUserVariables = true;
        csb.Pooling = true;
        csb.ConnectionReset = false;
        csb.MaximumPoolSize = 100;

        if (isLocal)
        {
            csb.UseCompression = false;
            csb.MinimumPoolSize = 2;
            csb.ConnectionTimeout = 10;
            csb.DefaultCommandTimeout = 60;
            csb.SslMode = (useSslOverride ?? false) ? MySqlSslMode.Preferred : MySqlSslMode.None;
            return;
        }

        csb.UseCompression = false;
        csb.MinimumPoolSize = 0;
        csb.Keepalive = 15;
        csb.ConnectionTimeout = 20;
        csb.DefaultCommandTimeout = 120;
        // Only an explicit false disables SSL for remote hosts; null and true both give Preferred.
        csb.SslMode = useSslOverride == false ? MySqlSslMode.None : MySqlSslMode.Preferred;
    }

    /// <summary>ملف التكوين المكتبي الذي تُقرأ منه ملفات تعريف الاتصال.</summary>
    private static string ResolveDesktopConfigPath()
    {
        // يبحث في AppData\Roaming ثم في ProgramData
        var candidates = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Melrolia", "appsettings.json"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Melrolia Software Solution", "Melrolia Accounting & Inventory", "appsettings.json"),
        };
        // The AppData copy takes precedence over the ProgramData copy when both exist.
        foreach (var c in candidates)
            if (File.Exists(c))
                return c;
        // Returns the ProgramData path even when it does not exist; callers check File.Exists
        // themselves.
        return candidates[1];
    }

    private static bool IsLocalOrLanHost(string host)
    {
        var h = (host ?? "").Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(h) || h == "localhost" || h == "127.0.0.1" || h == "::1" || h == ".")
            return true;
        if (h.StartsWith("192.168.") || h.StartsWith("10."))
            return true;
        if (h.StartsWith("172."))
        {
            var parts = h.Split('.');
            if (parts.Length == 4 && int.TryParse(parts[1], out var second) && second is >= 16 and <= 31)
                return true;
        }
        // Any host without a dot, such as a bare machine name or an IPv6 literal like "fe80::1",
        // is treated as local.
        return !h.Contains('.');
    }

    /// <summary>
    /// The machine name is part of the input, so the same server, port and database give different
    /// fingerprints on different machines. A null database hashes as "melrolia".
    /// </summary>
    private static string ComputeFingerprint(string server, uint port, string? database)
    {
        var raw = $"{Environment.MachineName}|{server ?? "127.0.0.1"}:{port}/{database ?? "melrolia"}";
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        // Keeps the first 24 hex characters, i.e. 12 of the 32 digest bytes, prefixed with
        // "SHA256:".
        return "SHA256:" + Convert.ToHexString(digest)[..24];
    }

    private static string UnprotectMelroliaPassword(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return "";
        // Values without the "enc:" prefix (case-insensitive) are plain text and returned
        // unchanged.
        if (!raw.StartsWith("enc:", StringComparison.OrdinalIgnoreCase)) return raw;

        var payload = raw[4..];
        bool currentUser = true;
        // Example: "enc:cu:QUJD" decrypts "QUJD" with current-user scope; "enc:QUJD" uses
        // local-machine scope.
        if (payload.StartsWith("cu:", StringComparison.OrdinalIgnoreCase))
        {
            payload = payload[3..];
            currentUser = true;
        }
        else
        {
            currentUser = false;
        }

        if (!OperatingSystem.IsWindows())
            return "";

        // Invalid Base64 throws FormatException to the caller.
        var protectedBytes = Convert.FromBase64String(payload);
        var plain = Win32DpapiUnprotect(protectedBytes, Entropy, currentUser);
        return Encoding.UTF8.GetString(plain);
    }

    private static byte[] Win32DpapiUnprotect(byte[] cipherText, byte[] entropy, bool currentUser)
    {
        const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;
        var flags = CRYPTPROTECT_UI_FORBIDDEN;
        // Requests machine scope so data protected for the machine rather than the user can be
        // decrypted; the UI flag prevents any prompt in a service process.
        if (!currentUser)
            flags |= 0x4; // CRYPTPROTECT_LOCAL_MACHINE

        var dataIn = AllocBlob(cipherText);
        var entropyBlob = AllocBlob(entropy);
        var dataOut = new DATA_BLOB();
        try
        {
            // Win32 error details from SetLastError are not read; failure is reported only as this
            // exception.
            if (!CryptUnprotectData(ref dataIn, nint.Zero, ref entropyBlob, nint.Zero, nint.Zero, flags, ref dataOut))
                throw new InvalidOperationException("DPAPI CryptUnprotectData failed.");
            var outBytes = new byte[dataOut.cbData];
            Marshal.Copy(dataOut.pbData, outBytes, 0, dataOut.cbData);
            return outBytes;
        }
        finally
        {
            // Inputs were allocated with AllocHGlobal and are freed with FreeHGlobal; the output
            // buffer is allocated by DPAPI and must go through LocalFree, and finally runs this on
            // both success and failure.
            if (dataIn.pbData != nint.Zero) Marshal.FreeHGlobal(dataIn.pbData);
            if (entropyBlob.pbData != nint.Zero) Marshal.FreeHGlobal(entropyBlob.pbData);
            if (dataOut.pbData != nint.Zero) LocalFree(dataOut.pbData);
        }
    }

    /// <summary>
    /// Copies the managed bytes into unmanaged memory that the caller owns and must free with
    /// FreeHGlobal.
    /// </summary>
    private static DATA_BLOB AllocBlob(byte[] data)
    {
        var ptr = Marshal.AllocHGlobal(data.Length);
        Marshal.Copy(data, 0, ptr, data.Length);
        return new DATA_BLOB { cbData = data.Length, pbData = ptr };
    }

    /// <summary>
    /// Sequential layout mirrors the native DATA_BLOB: a 32-bit byte count followed by a data
    /// pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DATA_BLOB
    {
        public int cbData;
        public nint pbData;
    }

    /// <summary>
    /// Entropy is passed by reference here, so a blob is always supplied.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DATA_BLOB pDataIn,
        nint ppszDataDescr,
        ref DATA_BLOB pOptionalEntropy,
        nint pvReserved,
        nint pPromptStruct,
        int dwFlags,
        ref DATA_BLOB pDataOut);

    /// <summary>
    /// Needed because buffers returned by CryptUnprotectData are allocated with LocalAlloc.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint LocalFree(nint hMem);
}
