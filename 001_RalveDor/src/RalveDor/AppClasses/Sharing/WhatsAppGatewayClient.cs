/*
 * Sends WhatsApp text messages and files by POSTing a hand-built JSON body to a gateway URL read
 * from settings. The URL, body and auth headers are shaped for one of four payload formats.
 * SendTextMessage and SendMediaFile each validate their input, enable TLS 1.2 and re-read the
 * format, endpoint and token on every call. They then go through BuildRequestUrl, a body builder
 * and PostJson. Any failure, whether an HTTP error or a 2xx reply that looks like an error,
 * surfaces as an InvalidOperationException whose inner exception carries a trimmed copy of the
 * server text.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using RalveDor.Models;

namespace RalveDor.AppClasses.Sharing
{
    /// <summary>
    /// Holds no fields; the only shared state it changes is the process-wide
    /// ServicePointManager.SecurityProtocol.
    /// </summary>
    public static class WhatsAppGatewayClient
    {
        /// <summary>
        /// Values expected in SETTING_WA_API_FORMAT, always compared ignoring case; a value
        /// matching none of them takes the generic branches in the URL, body and header logic.
        /// </summary>
        public const string FormatGenericJson = "GenericJson";
        public const string FormatUltraMsg    = "UltraMsg";
        public const string FormatWaSender    = "WaSender";
        public const string FormatEvolution   = "Evolution";

        public static string GetEndpointUrl()
        {
            // The URL is trimmed so a value stored with surrounding spaces still parses in
            // IsConfigured; any exception from the settings read counts as no URL.
            try { return (MelroliaSettingsService.GetString("SETTING_WA_API_URL", string.Empty) ?? string.Empty).Trim(); }
            catch { return string.Empty; }
        }

        internal static string GetToken()
        {
            // Unlike the URL, the token is not trimmed; a read failure yields an empty token,
            // which PostJson and the generic bodies treat as no token.
            try { return MelroliaSettingsService.GetString("SETTING_WA_API_TOKEN", string.Empty) ?? string.Empty; }
            catch { return string.Empty; }
        }

        public static bool HasToken()
        {
            return !string.IsNullOrWhiteSpace(GetToken());
        }

        public static string GetFormat()
        {
            try
            {
                string f = MelroliaSettingsService.GetString("SETTING_WA_API_FORMAT", FormatGenericJson);
                // A blank stored value falls back to FormatGenericJson, so callers never see an
                // empty format.
                return string.IsNullOrWhiteSpace(f) ? FormatGenericJson : f.Trim();
            }
            catch { return FormatGenericJson; }
        }

        public static bool IsConfigured()
        {
            string u = GetEndpointUrl();
            if (string.IsNullOrWhiteSpace(u)) return false;
            Uri parsed;
            return Uri.TryCreate(u, UriKind.Absolute, out parsed)
                   && (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps);
        }

        public static void SendTextMessage(string phoneE164Digits, string text)
        {
            if (!IsConfigured())
                throw new InvalidOperationException("?? ???? URL ???? ??? ???? ???? ?? ??????.");
            if (string.IsNullOrWhiteSpace(phoneE164Digits))
                throw new InvalidOperationException("??? ?? ??? ????? ?????? ??? ?????.");
            if (string.IsNullOrWhiteSpace(text))
                throw new InvalidOperationException("???? ??????? ?????.");

            // Runs before PostJson creates the request so TLS 1.2 is available for an https
            // endpoint.
            ForceTls12();

            string format = GetFormat();
            string url    = GetEndpointUrl();
            string token  = GetToken();
            // A null kind gives the chat path for FormatUltraMsg and leaves Evolution URLs
            // unchanged.
            string reqUrl = BuildRequestUrl(url, format, null);
            string body   = BuildTextBody(format, phoneE164Digits, text, token);

            // 45-second timeout for text; media allows 120 seconds because the whole file travels
            // base64-encoded in the body.
            PostJson(reqUrl, format, token, body, 45000);
        }

        public static void SendMediaFile(string phoneE164Digits, string filePath, string caption)
        {
            if (!IsConfigured())
                throw new InvalidOperationException("?? ???? URL ???? ??? ???? ???? ?? ??????.");
            if (string.IsNullOrWhiteSpace(phoneE164Digits))
                throw new InvalidOperationException("??? ?? ??? ????? ?????? ??? ?????.");
            // Unlike the other checks, this throws FileNotFoundException carrying the path.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                throw new FileNotFoundException("???? ?????? ??? ?????.", filePath);

            ForceTls12();

            string format = GetFormat();
            string url    = GetEndpointUrl();
            string token  = GetToken();

            string ext  = (Path.GetExtension(filePath) ?? string.Empty).ToLowerInvariant();
            // Only .png, .jpg, .jpeg and .gif, in any case, count as images; any other extension,
            // or none, is sent as a document with type application/octet-stream.
            bool isImage = (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".gif");

            string mime = ext == ".png"  ? "image/png" :
                          (ext == ".jpg" || ext == ".jpeg") ? "image/jpeg" :
                          ext == ".gif"  ? "image/gif" : "application/octet-stream";

            // The whole file is read into memory and encoded; a PNG's data URI is
            // "data:image/png;base64," followed by that text. Both forms are kept because the
            // formats differ in which one they send.
            string base64 = Convert.ToBase64String(File.ReadAllBytes(filePath));
            string dataUri = "data:" + mime + ";base64," + base64;
            string name   = Path.GetFileName(filePath);

            // kind selects the UltraMsg endpoint suffix and triggers the Evolution
            // sendText-to-sendMedia rewrite.
            string reqUrl = BuildRequestUrl(url, format, isImage ? "image" : "document");
            string body   = BuildMediaBody(format, phoneE164Digits, caption ?? string.Empty, name, mime, base64, dataUri, isImage, token);

            PostJson(reqUrl, format, token, body, 120000);
        }

        // ---------------- helpers ----------------

        private static string BuildRequestUrl(string baseUrl, string format, string kind)
        {
            // Trailing slashes are stripped only for the checks and rebuilt URLs below; the
            // fall-through returns the untouched baseUrl.
            string u = baseUrl.TrimEnd('/');
            if (string.Equals(format, FormatUltraMsg, StringComparison.OrdinalIgnoreCase))
            {
                if (u.EndsWith("/messages/chat", StringComparison.OrdinalIgnoreCase) ||
                    u.EndsWith("/messages/document", StringComparison.OrdinalIgnoreCase) ||
                    u.EndsWith("/messages/image", StringComparison.OrdinalIgnoreCase))
                {
                    int p = u.LastIndexOf("/messages/", StringComparison.OrdinalIgnoreCase);
                    u = u.Substring(0, p);
                }
                // If some other "/messages/" segment remains, no suffix is added and the original
                // baseUrl is returned.
                if (!u.Contains("/messages/"))
                {
                    if (kind == "image")    return u + "/messages/image";
                    if (kind == "document") return u + "/messages/document";
                    return u + "/messages/chat";
                }
            }
            else if (string.Equals(format, FormatEvolution, StringComparison.OrdinalIgnoreCase))
            {
                if (kind != null && u.IndexOf("/sendText/", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return u.Replace("/sendText/", "/sendMedia/");
                }
            }
            return baseUrl;
        }

        private static string BuildTextBody(string format, string to, string text, string token)
        {
            // Each branch concatenates JSON by hand, passing every value through Esc. UltraMsg
            // always carries the token in the body, because PostJson adds no auth header for that
            // format.
            if (string.Equals(format, FormatUltraMsg, StringComparison.OrdinalIgnoreCase))
                return "{"
                     + "\"token\":\"" + Esc(token) + "\","
                     + "\"to\":\"" + Esc(to) + "\","
                     + "\"body\":\"" + Esc(text) + "\""
                     + "}";
            if (string.Equals(format, FormatWaSender, StringComparison.OrdinalIgnoreCase))
            {
                // WaSender prefixes the digits with "+", so "15551234567" is sent as
                // "+15551234567".
                return "{\"to\":\"+" + Esc(to) + "\",\"text\":\"" + Esc(text) + "\"}";
            }
            if (string.Equals(format, FormatEvolution, StringComparison.OrdinalIgnoreCase))
            {
                return "{"
                     + "\"number\":\"" + Esc(to) + "\","
                     + "\"text\":\"" + Esc(text) + "\""
                     + "}";
            }
            // The generic body repeats the recipient under to and phone and the text under
            // message, body and text, so a gateway reading any one of those names finds it. The
            // token field is added only when non-blank.
            return "{"
                 + "\"to\":\"" + Esc(to) + "\","
                 + "\"phone\":\"" + Esc(to) + "\","
                 + "\"message\":\"" + Esc(text) + "\","
                 + "\"body\":\"" + Esc(text) + "\","
                 + "\"text\":\"" + Esc(text) + "\""
                 + (string.IsNullOrWhiteSpace(token) ? string.Empty : ",\"token\":\"" + Esc(token) + "\"")
                 + "}";
        }

        private static string BuildMediaBody(string format, string to, string caption,
                                             string name, string mime, string base64,
                                             string dataUri, bool isImage, string token)
        {
            // UltraMsg receives the data URI rather than bare base64, under image or document
            // according to isImage; filename is sent only for documents.
            if (string.Equals(format, FormatUltraMsg, StringComparison.OrdinalIgnoreCase))
            {
                if (isImage)
                    return "{"
                         + "\"token\":\"" + Esc(token) + "\","
                         + "\"to\":\"" + Esc(to) + "\","
                         + "\"image\":\"" + Esc(dataUri) + "\","
                         + "\"caption\":\"" + Esc(caption) + "\""
                         + "}";
                return "{"
                     + "\"token\":\"" + Esc(token) + "\","
                     + "\"to\":\"" + Esc(to) + "\","
                     + "\"filename\":\"" + Esc(name) + "\","
                     + "\"document\":\"" + Esc(dataUri) + "\","
                     + "\"caption\":\"" + Esc(caption) + "\""
                     + "}";
            }
            // Evolution is the only format sent bare base64 without the data: prefix, with media
            // type and MIME type as separate fields.
            if (string.Equals(format, FormatEvolution, StringComparison.OrdinalIgnoreCase))
            {
                return "{"
                     + "\"number\":\"" + Esc(to) + "\","
                     + "\"mediatype\":\"" + (isImage ? "image" : "document") + "\","
                     + "\"mimetype\":\"" + Esc(mime) + "\","
                     + "\"caption\":\"" + Esc(caption) + "\","
                     + "\"media\":\"" + Esc(base64) + "\","
                     + "\"fileName\":\"" + Esc(name) + "\""
                     + "}";
            }
            if (string.Equals(format, FormatWaSender, StringComparison.OrdinalIgnoreCase))
            {
                // WaSender puts the caption in text and the data URI under image or file, with the
                // same "+" prefix on to as its text body.
                string field = isImage ? "image" : "file";
                return "{"
                     + "\"to\":\"+" + Esc(to) + "\","
                     + "\"text\":\"" + Esc(caption) + "\","
                     + "\"" + field + "\":\"" + Esc(dataUri) + "\","
                     + "\"fileName\":\"" + Esc(name) + "\""
                     + "}";
            }
            // The generic body sends both the bare base64 (file) and the data URI (dataUri), and
            // duplicates the recipient and caption under two names each.
            return "{"
                 + "\"to\":\"" + Esc(to) + "\","
                 + "\"phone\":\"" + Esc(to) + "\","
                 + "\"caption\":\"" + Esc(caption) + "\","
                 + "\"message\":\"" + Esc(caption) + "\","
                 + "\"filename\":\"" + Esc(name) + "\","
                 + "\"mime\":\"" + Esc(mime) + "\","
                 + "\"file\":\"" + Esc(base64) + "\","
                 + "\"dataUri\":\"" + Esc(dataUri) + "\""
                 + (string.IsNullOrWhiteSpace(token) ? string.Empty : ",\"token\":\"" + Esc(token) + "\"")
                 + "}";
        }

        private static void PostJson(string url, string format, string token, string body, int timeoutMs)
        {
            // ContentLength comes from the UTF-8 byte count, not the string length, since
            // non-ASCII characters take more than one byte.
            byte[] payload = Encoding.UTF8.GetBytes(body);
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            req.Accept      = "application/json, */*;q=0.8";
            // Timeout applies to GetRequestStream and GetResponse; when it expires a WebException
            // with status Timeout is raised, which the catch below handles.
            req.Timeout     = timeoutMs;
            req.ContentLength = payload.Length;

            if (!string.IsNullOrWhiteSpace(token))
            {
                // Auth placement depends on format: Evolution gets an apikey header and UltraMsg
                // gets none, its body already holding the token. Every other format gets both a
                // Bearer Authorization header and X-API-KEY.
                if (string.Equals(format, FormatEvolution, StringComparison.OrdinalIgnoreCase))
                    req.Headers["apikey"] = token;
                else if (!string.Equals(format, FormatUltraMsg, StringComparison.OrdinalIgnoreCase))
                {
                    req.Headers.Add("Authorization", "Bearer " + token);
                    req.Headers["X-API-KEY"] = token;
                }
            }

            try
            {
                using (Stream s = req.GetRequestStream())
                    s.Write(payload, 0, payload.Length);

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string raw = rd.ReadToEnd() ?? string.Empty;
                    // A 2xx reply still fails when its text contains "error" in quotes but neither
                    // "success":true nor "sent":"true". {"error":"bad number"} throws, while
                    // {"sent":"true","error":null} passes.
                    if (raw.IndexOf("\"error\"", StringComparison.OrdinalIgnoreCase) >= 0 &&
                        raw.IndexOf("\"success\":true", StringComparison.OrdinalIgnoreCase) < 0 &&
                        raw.IndexOf("\"sent\":\"true\"", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        // This InvalidOperationException is not a WebException, so it leaves the
                        // method without passing through the catch below.
                        throw WrapError("?? ???? ?????? API ???? ??????.", raw, null);
                    }
                }
            }
            catch (WebException wex)
            {
                string serverMsg = string.Empty;
                int    code      = 0;
                // Failures with no HTTP response, such as DNS or connection errors, keep code at 0
                // and serverMsg empty, so the default reason and wex.Message are used.
                var httpResp = wex.Response as HttpWebResponse;
                if (httpResp != null)
                {
                    code = (int)httpResp.StatusCode;
                    // Reading the error body is best effort; if it fails, the message stays empty
                    // and the original WebException is still reported.
                    try
                    {
                        using (var rd = new StreamReader(httpResp.GetResponseStream(), Encoding.UTF8))
                            serverMsg = rd.ReadToEnd();
                    }
                    catch { }
                }
                string reason;
                // Only 429, 401 and 403 get dedicated reasons; any other code, including 0,
                // chooses between a timeout reason and a general one using wex.Status.
                switch (code)
                {
                    case 429: reason = "??? ???? (429)?. ?????? ?? ????? ??????.";
                              break;
                    case 401: case 403: reason = "???? ???? (Token) ??? ????.";
                              break;
                    default:  reason = wex.Status == WebExceptionStatus.Timeout
                                       ? "?????? ?? ?????? ?? ???? ????? ???? (30-120 ??????)."
                                       : "??? ?? ?????? ?? API.";
                              break;
                }
                // The server body is preferred as the detail text, and wex is kept as the
                // innermost exception.
                throw WrapError(reason, string.IsNullOrWhiteSpace(serverMsg) ? wex.Message : serverMsg, wex);
            }
        }

        private static InvalidOperationException WrapError(string reason, string serverMsg, Exception inner)
        {
            // Detail text is cut to 600 characters plus "..."; a 1,000-character body keeps its
            // first 600. The outer exception's message is the reason, its inner exception holds
            // the detail, and the original exception, if any, sits below that.
            string preview = string.IsNullOrWhiteSpace(serverMsg)
                                 ? "(?? ???)"
                                 : (serverMsg.Length <= 600 ? serverMsg : serverMsg.Substring(0, 600) + "...");
            var detailed = new InvalidOperationException("??? ?????/API: " + preview, inner);
            return new InvalidOperationException(reason, detailed);
        }

        private static void ForceTls12()
        {
            // Returns early when TLS 1.2 is already on; otherwise it is ORed in so protocols
            // already enabled stay enabled. A NotSupportedException from the setter is ignored,
            // and the request goes ahead with the existing protocols.
            if ((ServicePointManager.SecurityProtocol & SecurityProtocolType.Tls12) == SecurityProtocolType.Tls12)
                return;
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch (NotSupportedException) { }
        }

        private static string Esc(string s)
        {
            // Null becomes an empty JSON string value rather than causing an exception.
            if (s == null) return string.Empty;
            var sb = new StringBuilder(s.Length + 16);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u" + ((int)c).ToString("x4"));
                        else          sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
