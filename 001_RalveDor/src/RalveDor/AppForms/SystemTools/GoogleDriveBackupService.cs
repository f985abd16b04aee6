/*
 * Connects the application to a user's Google Drive through OAuth and uploads backup files there.
 * LoadClientConfig finds the OAuth client id and optional secret in a local JSON file.
 * ConnectInteractive runs a browser sign-in with PKCE, catches the redirect on a loopback TCP
 * listener, and stores the tokens in token.dat, encrypted with DPAPI for the current Windows user.
 * Each Drive operation first goes through AccessToken, which reuses the stored access token until
 * its recorded expiry and otherwise refreshes it. UploadBackupFile ensures a root folder and an
 * optional per-database subfolder, uploads through a resumable session, then deletes files older
 * than the retention window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RalveDor.Models;

namespace RalveDor.AppForms.SystemTools
{
    // خدمة رفع النسخ الاحتياطية إلى Google Drive.
    public sealed class GoogleDriveBackupService
    {
        private const string ServiceName = "GoogleDriveBackupService";

        /// <summary>
        /// Runs once, before the type is first used. OR-ing in Tls12 adds TLS 1.2 and keeps any
        /// protocols that are already enabled. The setting is process-wide, so it applies to every
        /// HttpWebRequest in the process, not only to this class.
        /// </summary>
        static GoogleDriveBackupService()
        {
            // خادم Google Drive لا يقبل الاتصالات عبر بروتوكولات قديمة؛ نرفع مستوى الأمان.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch (NotSupportedException) { /* يتحول النظام تلقائيًا إلى البروتوكول المدعوم من المنصة. */ }
        }
        /// <summary>
        /// The drive.file scope grants access only to files the app creates or opens. The listing
        /// queries in EnsureFolder and PruneOldBackups therefore see those files rather than the
        /// user's whole drive.
        /// </summary>
        private const string Scope = "https://www.googleapis.com/auth/drive.file";
        private const string AuthEndpoint = "https://accounts.google.com/o/oauth2/v2/auth";
        private const string TokenEndpoint = "https://oauth2.googleapis.com/token";
        private const string RevokeEndpoint = "https://oauth2.googleapis.com/revoke";
        private const string DriveApi = "https://www.googleapis.com/drive/v3";
        /// <summary>
        /// With uploadType=resumable, the first POST stores no data and returns a session URL in
        /// the Location header. fields=id trims the final response down to the new file's id.
        /// </summary>
        private const string UploadApi = "https://www.googleapis.com/upload/drive/v3/files?uploadType=resumable&fields=id";
        /// <summary>
        /// Name of the top-level Drive folder that holds every backup. EnsureFolder creates it
        /// under the user's My Drive root on the first upload.
        /// </summary>
        private const string RootFolderName = "Melrolia Backups";
        /// <summary>
        /// Exact file name checked first in each explicit location. The later wildcard scan also
        /// accepts other GoogleDrive.*.json names.
        /// </summary>
        private const string ClientFileName = "GoogleDrive.client.json";


        // العنوان والسر مأخوذان حصرًا من ملف تكوين محلي.
        public ClientConfig LoadClientConfig()
        {
            // تُفحص المسارات الصريحة أولًا، ثم تُمسح المجلدات المرشحة بحثًا عن ملفات تكوين مطابقة.
            string[] explicitDirectories =
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ClientFileName),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tmp", ClientFileName),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melrolia", ClientFileName)
            };
            // The first candidate that exists and yields a client_id wins. A file that is present
            // but unusable falls through to the next candidate instead of ending the search.
            foreach (string candidate in explicitDirectories)
            {
                ClientConfig direct = ReadClientConfigFile(candidate);
                if (direct != null)
                {
                    return direct;
                }
            }

            // The same three folders are now scanned by pattern. Folder order, then pattern order,
            // decides which file wins; within one folder the order comes from Directory.GetFiles,
            // which does not promise any sorting.
            string[] directories =
            {
                AppDomain.CurrentDomain.BaseDirectory,
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tmp"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melrolia")
            };
            // The first pattern also matches the exact file name tried above. The second pattern
            // has no extension filter, so a file such as Google_Drive_credentials.json is accepted
            // too.
            string[] patterns = { "GoogleDrive.*.json", "Google_Drive_*" };

            foreach (string directory in directories)
            {
                try
                {
                    if (!Directory.Exists(directory)) { continue; }
                    foreach (string pattern in patterns)
                    {
                        foreach (string candidate in Directory.GetFiles(directory, pattern, SearchOption.TopDirectoryOnly))
                        {
                            ClientConfig config = ReadClientConfigFile(candidate);
                            if (config != null) { return config; }
                        }
                    }

                }
                catch (IOException)
                {
                    // مسحٍ اختياريٍّ؛ فشله لا يعني انعدام التكوين.
                }
                catch (UnauthorizedAccessException)
                {
                    // المجلد غير متاح للوصول هنا — لا يعني استحالة وجود التكوين.
                }
            }
            // Null means no usable configuration was found in any location. GetState reports this
            // as not configured, and ConnectInteractive and AccessToken throw.
            return null;
        }

        /// <summary>
        /// Returns null for a blank or missing path, an unreadable file, malformed JSON or an empty
        /// client_id, so each kind of failure simply moves the search on.
        /// </summary>
        private static ClientConfig ReadClientConfigFile(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    return null;
                }

                JObject root = JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
                // Accepts a file wrapped in an "installed" or "web" object, or a flat object with
                // client_id at the top level. For example, {"installed":{"client_id":"x"}} and
                // {"client_id":"x"} both yield ClientId x.
                JObject installed = root["installed"] as JObject ?? root["web"] as JObject ?? root;
                // A missing key gives a null token. Convert.ToString turns null into an empty
                // string, which the check below rejects.
                string clientId = Convert.ToString(installed["client_id"]);
                if (string.IsNullOrWhiteSpace(clientId))
                {
                    return null;
                }

                // ClientSecret may be null or empty. In that case token requests omit
                // client_secret and rely on the PKCE verifier alone.
                return new ClientConfig
                {
                    ClientId = clientId.Trim(),
                    ClientSecret = Convert.ToString(installed["client_secret"])?.Trim(),
                    SourcePath = path
                };
            }
            catch (JsonException) { return null; }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// The location that ConnectInteractive's error message tells the user to use for the
        /// client file. It is also the first path LoadClientConfig checks.
        /// </summary>
        public string SuggestedClientConfigPath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ClientFileName);
        }

        /// <summary>
        /// Creates the folder on every call, which does nothing if it already exists, so SaveToken
        /// never fails because the directory is missing.
        /// </summary>
        private static string TokenStoreFile()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melrolia", "GoogleDrive");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "token.dat");
        }

        /// <summary>
        /// DPAPI with CurrentUser scope ties the ciphertext to the Windows user account. The whole
        /// record, including the refresh token, is written as one blob and replaces any previous
        /// file.
        /// </summary>
        private static void SaveToken(StoredTokens token)
        {
            byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(token)), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(TokenStoreFile(), encrypted);
        }

        /// <summary>
        /// Any decryption, parse, IO or access error returns null, exactly as a missing file does.
        /// A damaged file, or one written by another user, therefore reads as disconnected instead
        /// of throwing.
        /// </summary>
        private static StoredTokens LoadToken()
        {
            try
            {
                string path = TokenStoreFile();
                if (!File.Exists(path))
                {
                    return null;
                }

                byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
                return JsonConvert.DeserializeObject<StoredTokens>(Encoding.UTF8.GetString(data));
            }
            catch (CryptographicException) { return null; }
            catch (JsonException) { return null; }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// Best-effort removal. Callers carry on whether or not the file was actually deleted.
        /// </summary>
        private static void ForgetToken()
        {
            try
            {
                string path = TokenStoreFile();
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (IOException)
            {
                // تعذر حذف ملف التوكن؛ لا يوقف ذلك التطبيق.
            }
            catch (UnauthorizedAccessException)
            {
                // تعذر حذف ملف التوكن؛ لا يوقف ذلك التطبيق.
            }
        }

        /// <summary>
        /// Reads only local files and makes no network call. Connected therefore means a refresh
        /// token is stored, not that Google still accepts it. Any failure lands in Error instead of
        /// being thrown.
        /// </summary>
        public AccountState GetState()
        {
            AccountState state = new AccountState();
            try
            {
                state.ClientConfigured = LoadClientConfig() != null;
                StoredTokens token = LoadToken();
                // An access token without a refresh token counts as disconnected, because
                // AccessToken needs the refresh token to renew access.
                if (token != null && !string.IsNullOrWhiteSpace(token.RefreshToken))
                {
                    state.Connected = true;
                    state.Email = token.Email;
                    state.DisplayName = token.DisplayName;
                }
            }
            catch (Exception ex)
            {
                state.Error = MelroliaErrorHandling.ToUserFriendlyMessage(ex, "قراءة حالة Google Drive", MelroliaErrorCategory.Integration);
            }
            return state;
        }

        // تدفق OAuth التفاعلي: يفتح المتصفح ويستقبل الرجعة عبر خادم محلي مؤقت (127.0.0.1 فقط)
        // مع غلاف حالة ‎state‎ و PKCE.
        public AccountState ConnectInteractive(int timeoutSeconds = 240)
        {
            ClientConfig config = LoadClientConfig();
            if (config == null)
            {
                throw new InvalidOperationException("تكوين عميل Google Drive غير موجود. ضع ملف GoogleDrive.client.json قرب التطبيق على: " + SuggestedClientConfigPath());
            }

            // PKCE: 64 random bytes encode to an 86-character base64url verifier (88 characters
            // minus two padding characters), which fits the 43 to 128 characters PKCE allows. The
            // challenge is the base64url SHA-256 of the verifier's ASCII bytes, which matches
            // code_challenge_method=S256.
            string verifier = Base64Url(RandomBytes(64));
            string challenge;
            using (SHA256 sha = SHA256.Create())
            {
                challenge = Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
            }
            // 24 random bytes give a 32-character value with no padding. The redirect must return
            // this value unchanged.
            string state = Base64Url(RandomBytes(24));

            // منفذ رجوع ديناميكي على عنوان الحلقة المحلية.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the OS choose a free port. The listener is started before the browser
            // opens, so the redirect cannot arrive before anything is listening.
            listener.Start();
            try
            {
                // The assigned port is known only after Start. The redirectUri built from it must
                // be sent again, character for character, in the token exchange below.
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                string redirectUri = "http://127.0.0.1:" + port + "/";
                // access_type=offline with prompt=consent asks for a refresh token on every
                // sign-in. Without consent, a repeat sign-in may return only an access token,
                // which the check further down rejects. challenge and state are base64url strings,
                // so they need no escaping.
                string authUrl = AuthEndpoint +
                    "?response_type=code" +
                    "&client_id=" + Uri.EscapeDataString(config.ClientId) +
                    "&redirect_uri=" + Uri.EscapeDataString(redirectUri) +
                    "&scope=" + Uri.EscapeDataString(Scope) +
                    "&access_type=offline" +
                    "&prompt=consent" +
                    "&include_granted_scopes=true" +
                    "&code_challenge=" + challenge +
                    "&code_challenge_method=S256" +
                    "&state=" + state;
                // UseShellExecute opens the URL in the default browser. On .NET Core this must be
                // set explicitly, because it defaults to false there.
                Process.Start(new ProcessStartInfo(authUrl) { UseShellExecute = true });

                // Blocks the calling thread for up to timeoutSeconds (240 by default) while the
                // user signs in.
                string code = AwaitAuthorizationCode(listener, state, timeoutSeconds);

                var dict = new Dictionary<string, string>
                {
                    { "code", code },
                    { "client_id", config.ClientId },
                    { "redirect_uri", redirectUri },
                    { "grant_type", "authorization_code" },
                    { "code_verifier", verifier }
                };
                if (!string.IsNullOrWhiteSpace(config.ClientSecret))
                {
                    dict["client_secret"] = config.ClientSecret;
                }
                string response = PostForm(TokenEndpoint, dict);
                JObject obj = JObject.Parse(response);
                string refresh = Convert.ToString(obj["refresh_token"]);
                string access = Convert.ToString(obj["access_token"]);
                // expires_in defaults to 3600 when it is absent. The stored expiry is moved 60
                // seconds earlier so a token is renewed before it lapses mid-request, with a floor
                // of 60 seconds. For example, 3600 gives 3540 and 90 gives 60.
                int expiresIn = obj["expires_in"] != null ? Convert.ToInt32(obj["expires_in"]) : 3600;
                if (string.IsNullOrWhiteSpace(refresh) || string.IsNullOrWhiteSpace(access))
                {
                    throw new InvalidOperationException("لم يرجع Google توكنًا صالحًا للمصادقة");
                }

                StoredTokens token = new StoredTokens
                {
                    RefreshToken = refresh,
                    AccessToken = access,
                    AccessTokenExpiresUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, expiresIn - 60))
                };
                // Failure here leaves Email and DisplayName null but still saves a working
                // connection.
                try
                {
                    JObject about = JObject.Parse(HttpGet("GET", DriveApi + "/about?fields=user(emailAddress,displayName)", token.AccessToken, null));
                    token.Email = Convert.ToString(about["user"]?["emailAddress"]);
                    token.DisplayName = Convert.ToString(about["user"]?["displayName"]);
                }
                catch (WebException)
                {
                    // المصادقة نجحت عبر التوكن؛ هذا الاستعلام اختياري لحفظ البريد الإلكتروني فقط.
                }
                catch (JsonException)
                {
                    // المصادقة نجحت عبر التوكن؛ هذا الاستعلام اختياري لحفظ البريد الإلكتروني فقط.
                }
                // Written only after a successful exchange, replacing any earlier connection.
                SaveToken(token);
                return new AccountState { ClientConfigured = true, Connected = true, Email = token.Email, DisplayName = token.DisplayName };
            }
            finally
            {
                // Runs on every path, including timeout and validation errors, so the port is
                // freed. Stopping the listener also makes a still-pending accept fault.
                try { listener.Stop(); }
                catch (SocketException) { /* الخادم انتهى مسبقًا بعد الاستقبال. */ }
                catch (ObjectDisposedException) { /* تم التخلص من الخادم عبر مسار آخر. */ }
            }
        }

        /// <summary>
        /// Accepts exactly one connection and sends the success page before validating anything.
        /// Because of that, the browser shows the same page even when the checks below then throw.
        /// </summary>
        private static string AwaitAuthorizationCode(TcpListener listener, string expectedState, int timeoutSeconds)
        {
            Task<TcpClient> acceptTask = listener.AcceptTcpClientAsync();
            // On timeout the accept task keeps running. The continuation observes its eventual
            // exception so it never surfaces as unobserved, and closes any client accepted too
            // late.
            if (!acceptTask.Wait(TimeSpan.FromSeconds(timeoutSeconds)))
            {
                // نستهلك الاستثناء/العميل المقبول لاحقًا لكي لا يبقى وعد خاسر يخفي تفاصيل انتهاء المهلة.
                acceptTask.ContinueWith(drained =>
                {
                    _ = drained.Exception;
                    if (drained.Status == TaskStatus.RanToCompletion)
                    {
                        try { drained.Result?.Close(); }
                        catch { /* لا شيء يمكن فعله بعد انتهاء الانتظار الأصلي. */ }
                    }
                }, TaskScheduler.Default);
                throw new TimeoutException("انتهت مهلة انتظار تسجيل الدخول في Google Drive");
            }
            using (TcpClient client = acceptTask.Result)
            using (NetworkStream stream = client.GetStream())
            {
                // Each read or write on the stream stalls for at most 15 seconds, so a connection
                // that never sends a request line cannot hang sign-in forever.
                client.ReceiveTimeout = 15000;
                client.SendTimeout = 15000;
                // قراءة سطر الطلب الأول فقط، ثم إرسال استجابة 200 مع صفحة تعريفية بسيطة.
                string requestLine = ReadLine(stream);
                string body = "<!doctype html><meta charset=utf-8><title>تمت المصادقة</title>"
                            + "<body dir=rtl style=\"font-family:Tahoma,Arial;text-align:center;padding-top:48px\">"
                            + "<h2>تم تسجيل الدخول إلى Google Drive</h2><p>يمكنك إغلاق هذه النافذة والعودة إلى برنامج دقيق.</p></body>";
                byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
                // Content-Length is the UTF-8 byte count, not the character count, because the
                // Arabic text takes more than one byte per character. Connection: close tells the
                // browser that no further requests will be served.
                string header = "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + bodyBytes.Length + "\r\nConnection: close\r\n\r\n";
                byte[] headerBytes = Encoding.ASCII.GetBytes(header);
                stream.Write(headerBytes, 0, headerBytes.Length);
                stream.Write(bodyBytes, 0, bodyBytes.Length);
                stream.Flush();

                // For a request line such as "GET /?state=abc&code=xyz HTTP/1.1", q points at '?'
                // and sp at " HTTP/", so the substring between them is "state=abc&code=xyz".
                int q = requestLine.IndexOf('?');
                int sp = requestLine.LastIndexOf(" HTTP/", StringComparison.OrdinalIgnoreCase);
                if (q < 0 || sp < 0 || sp <= q)
                {
                    throw new InvalidOperationException("رد الخادم المحلي غير صالح");
                }
                Dictionary<string, string> qs = ParseQuery(requestLine.Substring(q + 1, sp - q - 1));
                string err;
                // Google reports a cancelled or refused consent with an error parameter, such as
                // access_denied, instead of a code.
                if (qs.TryGetValue("error", out err))
                {
                    throw new InvalidOperationException("رُفض التصريح: " + err);
                }
                string recvState;
                // An exact, case-sensitive comparison rejects any redirect that was not produced
                // by this sign-in attempt.
                if (!qs.TryGetValue("state", out recvState) || recvState != expectedState)
                {
                    throw new InvalidOperationException("لم يطابق غلاف الحالة؛ إيقاف لأسباب أمنية");
                }
                string code;
                if (!qs.TryGetValue("code", out code) || string.IsNullOrWhiteSpace(code))
                {
                    throw new InvalidOperationException("لم يصل رمز التصريح من Google");
                }
                return code;
            }
        }

        /// <summary>
        /// Reads byte by byte until CR LF, dropping every CR. A lone LF is kept as a character.
        /// Each byte becomes one char, so only ASCII text, such as a percent-encoded URL, comes
        /// through unchanged.
        /// </summary>
        private static string ReadLine(NetworkStream stream)
        {
            StringBuilder sb = new StringBuilder(512);
            int b;
            int prev = -1;
            while ((b = stream.ReadByte()) != -1)
            {
                if (prev == 13 && b == 10)
                {
                    break;
                }
                if (b != 13)
                {
                    sb.Append((char)b);
                }
                prev = b;
                // Stops after 8192 characters, or at end of stream, and returns whatever was
                // gathered; the caller's checks then reject a truncated line.
                if (sb.Length > 8192)
                {
                    break; // سطر طلب غير طبيعي.
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Keys compare case-insensitively, and a later duplicate overwrites an earlier one. Pairs
        /// without '=' or with an empty name are skipped. '+' becomes a space in values before
        /// percent-decoding, so "a+b%2B" decodes to "a b+".
        /// </summary>
        private static Dictionary<string, string> ParseQuery(string q)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in (q ?? string.Empty).Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0)
                {
                    dict[Uri.UnescapeDataString(pair.Substring(0, eq))] = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                }
            }
            return dict;
        }

        /// <summary>
        /// Revokes the stored refresh token at Google when there is one, then deletes the local
        /// file. A network failure during revocation does not stop the local disconnect.
        /// </summary>
        public void Disconnect()
        {
            StoredTokens token = LoadToken();
            if (token != null && !string.IsNullOrWhiteSpace(token.RefreshToken))
            {
                try
                {
                    PostForm(RevokeEndpoint, new Dictionary<string, string> { { "token", token.RefreshToken } });
                }
                catch (WebException)
                {
                    // إلغاء التوكن في Google اختياري؛ سنحذف الاتصال المحلي بغض النظر عن قطع الإنترنت.
                }
            }
            ForgetToken();
        }

        /// <summary>
        /// Returns the cached access token while its stored expiry lies in the future. Otherwise it
        /// redeems the refresh token and persists the new access token and expiry. A refresh keeps
        /// the existing refresh token, because the response's refresh_token is not read.
        /// </summary>
        private string AccessToken()
        {
            StoredTokens token = LoadToken();
            if (token == null || string.IsNullOrWhiteSpace(token.RefreshToken))
            {
                throw new InvalidOperationException("Google Drive غير متصل");
            }
            if (!string.IsNullOrWhiteSpace(token.AccessToken) && DateTime.UtcNow < token.AccessTokenExpiresUtc)
            {
                return token.AccessToken;
            }

            ClientConfig config = LoadClientConfig();
            if (config == null)
            {
                throw new InvalidOperationException("تكوين عميل Google Drive غير متاح");
            }
            var dict = new Dictionary<string, string>
            {
                { "refresh_token", token.RefreshToken },
                { "client_id", config.ClientId },
                { "grant_type", "refresh_token" }
            };
            if (!string.IsNullOrWhiteSpace(config.ClientSecret))
            {
                dict["client_secret"] = config.ClientSecret;
            }
            string response;
            try
            {
                response = PostForm(TokenEndpoint, dict);
            }
            catch (WebException webEx)
            {
                // invalid_grant in the error body means Google no longer accepts the refresh
                // token. The stored tokens are deleted so GetState reports disconnected and the
                // user must reconnect. Any other HTTP error is rethrown unchanged, and the token
                // file is kept.
                string detail = ReadErrorBody(webEx);
                if (detail != null && detail.Contains("invalid_grant"))
                {
                    ForgetToken();
                    throw new InvalidOperationException("انتهت صلاحية حساب Google Drive؛ أعد ربطه");
                }
                throw;
            }
            JObject obj = JObject.Parse(response);
            token.AccessToken = Convert.ToString(obj["access_token"]);
            int expiresIn = obj["expires_in"] != null ? Convert.ToInt32(obj["expires_in"]) : 3600;
            // Uses the same 60-second margin and 60-second floor as ConnectInteractive.
            token.AccessTokenExpiresUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, expiresIn - 60));
            SaveToken(token);
            if (string.IsNullOrWhiteSpace(token.AccessToken))
            {
                throw new InvalidOperationException("لم يرجع Google توكن وصول");
            }
            return token.AccessToken;
        }

        /// <summary>
        /// Fetches one access token and reuses it for the folder lookups, the upload and the
        /// pruning. An upload that throws propagates before pruning, so old backups are never
        /// deleted after a failed upload.
        /// </summary>
        public string UploadBackupFile(string filePath, string databaseName, int retentionDays)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                throw new FileNotFoundException("ملف النسخة غير موجود", filePath ?? string.Empty);
            }
            string token = AccessToken();
            // "root" is the Drive alias for the user's My Drive root folder.
            string rootId = EnsureFolder(token, RootFolderName, "root");
            // dbFolderName holds a folder id. It is the root folder's id when no database name is
            // given, and otherwise the id of a subfolder named after the trimmed database name.
            string dbFolderName = string.IsNullOrWhiteSpace(databaseName) ? rootId : EnsureFolder(token, databaseName.Trim(), rootId);
            string result = UploadResumable(token, filePath, dbFolderName);
            // A retentionDays of 0 or less turns pruning off.
            if (retentionDays >= 1)
            {
                try
                {
                    PruneOldBackups(token, dbFolderName, retentionDays);
                }
                catch (WebException)
                {
                    // تنظيف النسخ القديمة اختياري ولا يمس النسخة التي رُفعت بنجاح.
                }
                catch (JsonException)
                {
                    // تنظيف النسخ القديمة اختياري ولا يمس النسخة التي رُفعت بنجاح.
                }
            }
            return result;
        }

        // ينشئ المجلد أو يجده ضمن الأصل؛ يرجع معرّف المجلد. البحث مقصور على غير الموسوم بالحذف.
        private string EnsureFolder(string token, string name, string parentId)
        {
            // Both the name and the parent id are escaped for Drive query syntax. Trashed folders
            // are ignored, and if several folders match, the first one returned is used.
            string query = "name = '" + EscapeDriveName(name) + "' and '" + EscapeDriveName(parentId) + "' in parents and mimeType = 'application/vnd.google-apps.folder' and trashed = false";
            string listUrl = DriveApi + "/files?q=" + Uri.EscapeDataString(query) + "&spaces=drive&fields=" + Uri.EscapeDataString("files(id)");
            JObject obj = JObject.Parse(HttpGet("GET", listUrl, token, null));
            JArray files = obj["files"] as JArray;
            if (files != null && files.Count > 0)
            {
                return Convert.ToString(files[0]["id"]);
            }
            // Reached only when no folder matched; creates it directly under parentId and returns
            // the new id.
            JObject meta = new JObject
            {
                ["name"] = name,
                ["mimeType"] = "application/vnd.google-apps.folder",
                ["parents"] = new JArray(parentId)
            };
            JObject created = JObject.Parse(HttpGet("POST", DriveApi + "/files?fields=id", token, meta.ToString(Formatting.None)));
            return Convert.ToString(created["id"]);
        }

        /// <summary>
        /// Escapes backslashes first, then single quotes, so the backslashes added before quotes
        /// are not doubled. O'Neil becomes O\'Neil, and a\b becomes a\\b.
        /// </summary>
        private static string EscapeDriveName(string name)
        {
            return (name ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Two-step upload. A POST carrying only JSON metadata opens a session whose URL comes back
        /// in Location, and a PUT to that URL streams the file bytes. The PUT response's JSON holds
        /// the new file id. The whole file goes in one PUT, and an interrupted transfer surfaces as
        /// an exception rather than being resumed.
        /// </summary>
        private static string UploadResumable(string token, string filePath, string parentFolderId)
        {
            FileInfo info = new FileInfo(filePath);
            JObject meta = new JObject
            {
                ["name"] = Path.GetFileName(filePath),
                ["parents"] = new JArray(parentFolderId)
            };
            byte[] metaBytes = Encoding.UTF8.GetBytes(meta.ToString(Formatting.None));
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(UploadApi);
            req.Method = "POST";
            req.Headers["Authorization"] = "Bearer " + token;
            req.ContentType = "application/json; charset=UTF-8";
            req.ContentLength = metaBytes.Length;
            // Announces the total file size for the session, which must match the ContentLength of
            // the later PUT.
            req.Headers["X-Upload-Content-Length"] = info.Length.ToString();
            req.Timeout = 60000;
            using (Stream s = req.GetRequestStream())
            {
                s.Write(metaBytes, 0, metaBytes.Length);
            }
            string session;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                session = resp.Headers["Location"];
                if (string.IsNullOrWhiteSpace(session))
                {
                    throw new InvalidOperationException("لم يرجع Google جلسة رفع");
                }
            }
            // The PUT carries no Authorization header and goes straight to the session URL
            // returned above.
            HttpWebRequest put = (HttpWebRequest)WebRequest.Create(session);
            put.Method = "PUT";
            put.ContentLength = info.Length;
            // With buffering off and an explicit ContentLength, the body streams from disk in
            // chunks instead of being held in memory. The bytes written must equal ContentLength
            // or the request fails.
            put.AllowWriteStreamBuffering = false;
            // Timeout -1 removes the overall limit for large files, while ReadWriteTimeout still
            // caps any single stalled read or write at 10 minutes.
            put.Timeout = -1;
            put.ReadWriteTimeout = 600000;
            using (FileStream fs = File.OpenRead(filePath))
            using (Stream rs = put.GetRequestStream())
            {
                byte[] buf = new byte[256 * 1024];
                int r;
                while ((r = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    rs.Write(buf, 0, r);
                }
            }
            using (HttpWebResponse res = (HttpWebResponse)put.GetResponse())
            using (StreamReader sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
            {
                string text = sr.ReadToEnd();
                JObject obj = JObject.Parse(text);
                string fileId = Convert.ToString(obj["id"]);
                if (string.IsNullOrWhiteSpace(fileId))
                {
                    throw new InvalidOperationException("فشل رفع الملف إلى Google Drive");
                }
                return fileId;
            }
        }

        /// <summary>
        /// Deletes non-folder files in the folder whose modifiedTime is older than the current UTC
        /// time minus retentionDays. Only the first page of up to 100 matches is read per call, so
        /// a larger backlog shrinks over several uploads. The Drive DELETE removes files
        /// permanently instead of moving them to trash, and a failure on one file does not stop the
        /// rest.
        /// </summary>
        private void PruneOldBackups(string token, string parentFolderId, int retentionDays)
        {
            DateTime cutoff = DateTime.UtcNow;
            cutoff = cutoff.AddDays(-retentionDays);
            // The invariant culture keeps Gregorian dates, ASCII digits and ':' separators even
            // when the user's culture uses another calendar or other digit forms, so Drive can
            // parse the timestamp.
            string cutoffText = cutoff.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            string parent = "'" + EscapeDriveName(parentFolderId) + "'";
            // The file just uploaded has a current modifiedTime, so it cannot match while
            // retentionDays is at least 1.
            string query = parent + " in parents and mimeType != 'application/vnd.google-apps.folder' and modifiedTime < '" + cutoffText + "' and trashed = false";
            string listUrl = DriveApi + "/files?q=" + Uri.EscapeDataString(query) + "&spaces=drive&fields=" + Uri.EscapeDataString("files(id)") + "&pageSize=100";
            JObject obj = JObject.Parse(HttpGet("GET", listUrl, token, null));
            JArray files = obj["files"] as JArray;
            if (files == null)
            {
                return;
            }
            foreach (JToken f in files)
            {
                try
                {
                    HttpGet("DELETE", DriveApi + "/files/" + Convert.ToString(f["id"]), token, null);
                }
                catch (WebException)
                {
                }
            }
        }

        /// <summary>
        /// Never throws. It returns one of three fixed status strings (not connected, uploaded,
        /// error) and sets gdriveFileId only on success. Failures are logged through the shared
        /// error handler with the file name as context.
        /// </summary>
        public string TryUploadAfterBackup(string filePath, string databaseName, int retentionDays, out string gdriveFileId)
        {
            gdriveFileId = null;
            try
            {
                // This is a local check only, so an expired or revoked token still reaches
                // UploadBackupFile and fails there.
                if (!GetState().Connected)
                {
                    return "غير متصل";
                }
                gdriveFileId = UploadBackupFile(filePath, databaseName, retentionDays);
                return "تم الرفع";
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Integration, "ONLINE:GoogleDrive:UPLOAD", null,
                    "رفع النسخة الاحتياطية إلى Google Drive",
                    "تعذر رفع النسخة الاحتياطية إلى Google Drive:",
                    "تحقق من الاتصال بالإنترنت ومن ربط حساب Google Drive ثم أعد المحاولة.",
                    null, Path.GetFileName(filePath ?? string.Empty), MelroliaErrorSeverity.Error);
                return "خطأ";
            }
        }

        /// <summary>
        /// Builds an application/x-www-form-urlencoded body. EscapeDataString leaves only ASCII
        /// characters, so encoding the payload as ASCII loses nothing. Null values are sent as
        /// empty, and a non-success status makes GetResponse throw a WebException.
        /// </summary>
        private static string PostForm(string url, Dictionary<string, string> fields)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in fields)
            {
                if (sb.Length > 0)
                {
                    sb.Append('&');
                }
                sb.Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value ?? string.Empty));
            }
            byte[] payload = Encoding.ASCII.GetBytes(sb.ToString());
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            req.ContentLength = payload.Length;
            req.Timeout = 60000;
            using (Stream s = req.GetRequestStream())
            {
                s.Write(payload, 0, payload.Length);
            }
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// Sends an authorised request with the given method (GET, POST or DELETE here) and returns
        /// the response body as text. A JSON body is attached only when one is given. Non-success
        /// statuses throw a WebException.
        /// </summary>
        private static string HttpGet(string method, string url, string token, string body = null)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Headers["Authorization"] = "Bearer " + token;
            // Allows 120 seconds for metadata calls, longer than the 60 seconds PostForm allows.
            req.Timeout = 120000;
            if (body != null)
            {
                byte[] payload = Encoding.UTF8.GetBytes(body);
                req.ContentType = "application/json; charset=UTF-8";
                req.ContentLength = payload.Length;
                using (Stream s = req.GetRequestStream())
                {
                    s.Write(payload, 0, payload.Length);
                }
            }
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// Returns the body of a failed request's response, or null when there is no response or
        /// reading it fails. AccessToken uses it only to look for invalid_grant.
        /// </summary>
        private static string ReadErrorBody(WebException ex)
        {
            try
            {
                WebResponse resp = ex.Response;
                if (resp == null)
                {
                    return null;
                }
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the cryptographic generator, because the PKCE verifier and the state value must be
        /// unpredictable.
        /// </summary>
        private static byte[] RandomBytes(int length)
        {
            byte[] data = new byte[length];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(data);
            }
            return data;
        }

        /// <summary>
        /// Makes standard base64 URL-friendly by stripping the padding, turning '+' into '-' and
        /// '/' into '_'. For example, bytes FB FF give "+/8=", which becomes "-_8".
        /// </summary>
        private static string Base64Url(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// SourcePath records which file supplied the settings.
        /// </summary>
        public sealed class ClientConfig
        {
            public string ClientId { get; set; }
            public string ClientSecret { get; set; }
            public string SourcePath { get; set; }
        }

        /// <summary>
        /// A snapshot returned to callers. Error is set only by GetState, when reading the local
        /// state throws.
        /// </summary>
        public sealed class AccountState
        {
            public bool ClientConfigured { get; set; }
            public bool Connected { get; set; }
            public string Email { get; set; }
            public string DisplayName { get; set; }
            public string Error { get; set; }
        }

        /// <summary>
        /// Serialized as JSON inside the DPAPI blob, with property names as the JSON keys. Renaming
        /// a property makes existing token files read back with that field null or default.
        /// </summary>
        private sealed class StoredTokens
        {
            public string RefreshToken { get; set; }
            public string AccessToken { get; set; }
            /// <summary>
            /// Already reduced by the 60-second margin, so comparing it with DateTime.UtcNow needs
            /// no further slack.
            /// </summary>
            public DateTime AccessTokenExpiresUtc { get; set; }
            public string Email { get; set; }
            public string DisplayName { get; set; }
        }
    }
}
