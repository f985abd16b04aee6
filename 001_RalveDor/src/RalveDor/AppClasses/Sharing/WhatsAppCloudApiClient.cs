/*
 * Sends files, template messages and plain text to a customer through the WhatsApp Business Cloud
 * API (Meta Graph API) using HttpWebRequest, with JSON payloads built by string concatenation. The
 * token, phone-number id and API version are read from DaqiqSettingsService on every call, so a
 * settings change takes effect on the next send. For SendDocument, and for a template with a
 * header file, the file is first uploaded as multipart form data to the media endpoint; the
 * returned media id is then referenced in the message posted to the messages endpoint. Every
 * request goes through ReadResponse, which turns transport and HTTP errors into
 * InvalidOperationException with a user-facing message and the shortened API body in
 * Data["WA.ErrorDetails"]; IsOutside24HourWindowException reads that entry back. The only state
 * touched outside settings is the process-wide ServicePointManager.SecurityProtocol, which
 * EnsureTls12 changes before the first request of each public send.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using RalveDor.Models;

namespace RalveDor.AppClasses.Sharing
{
    /// <summary>
    /// WhatsApp Business Cloud API (سيرفر رسمي) — رفع ملف (PDF) ثم إرسال document نحو العميل.
    /// الإعدادات من DaqiqSettings: WhatsApp.CloudApiToken و WhatsApp.CloudApiPhoneNumberId
    /// </summary>
    public static class WhatsAppCloudApiClient
    {
        /// <summary>
        /// Settings keys read through DaqiqSettingsService; nothing here caches their values.
        /// </summary>
        public const string SettingToken = "WhatsApp.CloudApiToken";
        public const string SettingPhoneNumberId = "WhatsApp.CloudApiPhoneNumberId";
        public const string SettingApiVersion = "WhatsApp.CloudApiVersion";
        /// <summary>
        /// Used as the version path segment of every URL whenever the version setting is missing or
        /// whitespace.
        /// </summary>
        public const string DefaultApiVersion = "v21.0";

        /// <summary>
        /// Every public send method checks this first and throws InvalidOperationException when
        /// either value is empty or whitespace; the API version is not required because it has a
        /// default.
        /// </summary>
        public static bool IsConfigured()
        {
            return !string.IsNullOrWhiteSpace(GetToken()) && !string.IsNullOrWhiteSpace(GetPhoneNumberId());
        }

        internal static string GetToken()
        {
            // Yields an empty string when no token is stored, so callers can test it with
            // IsNullOrWhiteSpace.
            return DaqiqSettingsService.GetString(SettingToken, string.Empty);
        }

        /// <summary>هل يوجد رمز محفوظ؟ (للاستخدام في شاشة الإعداد دون عرض الرمز)</summary>
        public static bool HasToken()
        {
            return !string.IsNullOrWhiteSpace(GetToken());
        }

        public static string GetPhoneNumberId()
        {
            // Inserted into every URL as the path segment before /messages or /media.
            return DaqiqSettingsService.GetString(SettingPhoneNumberId, string.Empty);
        }

        public static string GetApiVersion()
        {
            // Whitespace is trimmed; a blank stored value also falls back, e.g. " v20.0 " gives
            // "v20.0" and "" gives DefaultApiVersion.
            var v = DaqiqSettingsService.GetString(SettingApiVersion, DefaultApiVersion);
            return string.IsNullOrWhiteSpace(v) ? DefaultApiVersion : v.Trim();
        }

        /// <summary>رفع الملف ثم إرساله إلى الرقم E.164 بدون + </summary>
        public static void SendDocument(string phoneE164Digits, string filePath, string caption)
        {
            // Configuration is checked before the file, so an unconfigured client reports that
            // error even when the path is also bad.
            if (!IsConfigured())
                throw new InvalidOperationException("WhatsApp Cloud API غير مضبوط (التوكن و Phone Number ID في الإعدادات).");
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                throw new FileNotFoundException("الملف غير موجود.", filePath);

            // Must run before the first request of this call, because the protocol setting only
            // affects connections opened afterwards.
            EnsureTls12();

            // Only .jpg, .jpeg and .png count as images; e.g. "invoice.PDF" maps to
            // application/pdf and goes out as a document named "invoice.PDF", and an unknown
            // extension also goes out as a document.
            var contentType = GetContentType(filePath);
            var isImage = contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
            // The upload runs before any message; if it throws, nothing is sent to the customer,
            // and if the message post fails afterwards the uploaded media id is not kept for
            // reuse.
            var mediaId = UploadMedia(filePath, contentType);
            if (isImage)
                SendImageMessage(phoneE164Digits, mediaId, caption);
            else
                SendDocumentMessage(phoneE164Digits, mediaId, Path.GetFileName(filePath), caption);
        }

        /// <summary>قالب قبل 24 ساعة. الصورة اختيارية في الهيدر لكل طلب.</summary>
        public static void SendTemplateMessage(string phoneE164Digits, string templateName, string languageCode,
            IList<string> bodyParameters, string optionalHeaderMediaFilePath = null)
        {
            if (!IsConfigured())
                throw new InvalidOperationException("WhatsApp Cloud API غير مضبوط (التوكن و Phone Number ID في الإعدادات).");
            if (string.IsNullOrWhiteSpace(phoneE164Digits))
                throw new InvalidOperationException("رقم العميل غير صالح.");
            if (string.IsNullOrWhiteSpace(templateName))
                throw new InvalidOperationException("لا يوجد قالب معتمد. عين ديق يطلب القالب تلقائياً.");

            EnsureTls12();
            // An empty or whitespace language code defaults to "ar"; otherwise the trimmed code is
            // sent.
            var lang = string.IsNullOrWhiteSpace(languageCode) ? "ar" : languageCode.Trim();
            var components = new List<string>();
            // A header path that is blank or does not exist is skipped silently, and the template
            // is sent without a header instead of throwing.
            if (!string.IsNullOrWhiteSpace(optionalHeaderMediaFilePath) && File.Exists(optionalHeaderMediaFilePath))
            {
                var contentType = GetContentType(optionalHeaderMediaFilePath);
                var isImage = contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
                var mediaId = UploadMedia(optionalHeaderMediaFilePath, contentType);
                // Image files become an image header; every other type becomes a document header
                // that also carries the file name.
                if (isImage)
                    components.Add("{\"type\":\"header\",\"parameters\":[{\"type\":\"image\",\"image\":{\"id\":\"" + EscapeJsonString(mediaId) + "\"}}]}");
                else
                    components.Add("{\"type\":\"header\",\"parameters\":[{\"type\":\"document\",\"document\":{\"id\":\"" + EscapeJsonString(mediaId) + "\",\"filename\":\"" + EscapeJsonString(Path.GetFileName(optionalHeaderMediaFilePath)) + "\"}}]}");
            }
            // A null or empty list adds no body component at all.
            if (bodyParameters != null && bodyParameters.Count > 0)
            {
                var bp = new List<string>(bodyParameters.Count);
                foreach (var raw in bodyParameters)
                {
                    // Empty or whitespace entries become "N/A", and line breaks become spaces;
                    // e.g. " 12\r\n34 " turns into " 12  34 " and is trimmed to "12  34".
                    var v = string.IsNullOrWhiteSpace(raw) ? "N/A" : raw.Replace("\r", " ").Replace("\n", " ").Trim();
                    bp.Add("{\"type\":\"text\",\"text\":\"" + EscapeJsonString(v) + "\"}");
                }
                // Parameters keep their list order, and the body component always follows the
                // header component when both exist.
                components.Add("{\"type\":\"body\",\"parameters\":[" + string.Join(",", bp) + "]}");
            }
            var url = "https://graph.facebook.com/" + GetApiVersion() + "/" + GetPhoneNumberId() + "/messages";
            var sb = new StringBuilder(512);
            sb.Append("{\"messaging_product\":\"whatsapp\",");
            sb.Append("\"to\":\"").Append(EscapeJsonString(phoneE164Digits)).Append("\",");
            sb.Append("\"type\":\"template\",");
            sb.Append("\"template\":{\"name\":\"").Append(EscapeJsonString(templateName.Trim())).Append("\",");
            sb.Append("\"language\":{\"code\":\"").Append(EscapeJsonString(lang)).Append("\"}");
            // The components array is left out entirely when neither a header nor body parameters
            // were added.
            if (components.Count > 0)
                sb.Append(",\"components\":[").Append(string.Join(",", components)).Append("]");
            // Closes the template object and then the root object.
            sb.Append("}}");
            // ContentLength must be the UTF-8 byte count, not the character count; Arabic text
            // takes two bytes per letter, so sb.Length would be too small.
            var payload = Encoding.UTF8.GetBytes(sb.ToString());
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            req.Headers.Add("Authorization", "Bearer " + GetToken());
            req.ContentLength = payload.Length;
            req.Timeout = 60000;
            using (var s = req.GetRequestStream())
                s.Write(payload, 0, payload.Length);
            // ReadResponse already throws on HTTP errors; a successful reply is also treated as a
            // failure when it lacks a "messages" key, which is found by substring search rather
            // than JSON parsing.
            var response = ReadResponse(req);
            if (response.IndexOf("\"messages\"", StringComparison.OrdinalIgnoreCase) < 0)
                throw CreateFriendlyApiException("فشل إرسال قالب WhatsApp Cloud API", response, null);
        }

        /// <summary>
        /// Reports whether a failure from this client carries the API error code 131047.
        /// </summary>
        public static bool IsOutside24HourWindowException(Exception ex)
        {
            if (ex == null)
                return false;
            // The error code is parsed first from the details that CreateFriendlyApiException
            // stored in Data; if that text is empty or holds no code, the method falls back to
            // finding the digits anywhere in the exception message.
            var codeRaw = ex.Data != null && ex.Data.Contains("WA.ErrorDetails") ? Convert.ToString(ex.Data["WA.ErrorDetails"]) : string.Empty;
            // Because the stored details are cut to 600 characters, a "code" key beyond that point
            // is not seen here and only the message fallback applies.
            if (!string.IsNullOrEmpty(codeRaw) && TryReadApiErrorCode(codeRaw, "code") == 131047)
                return true;
            return (ex.Message ?? string.Empty).IndexOf("131047", StringComparison.Ordinal) >= 0;
        }

        private static string GetContentType(string filePath)
        {
            // The extension is compared case-insensitively; a path with no extension, or an
            // extension not listed, maps to application/octet-stream.
            switch ((Path.GetExtension(filePath) ?? string.Empty).ToLowerInvariant())
            {
                case ".pdf": return "application/pdf";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".png": return "image/png";
                default: return "application/octet-stream";
            }
        }

        /// <summary>
        /// Posts a plain text message; unlike template parameters, line breaks in text are kept and
        /// sent as JSON \n escapes.
        /// </summary>
        public static void SendTextMessage(string phoneE164Digits, string text)
        {
            if (!IsConfigured())
                throw new InvalidOperationException("WhatsApp Cloud API غير مضبوط (التوكن و Phone Number ID في الإعدادات).");
            if (string.IsNullOrWhiteSpace(phoneE164Digits))
                throw new InvalidOperationException("رقم العميل غير صالح.");
            if (string.IsNullOrWhiteSpace(text))
                throw new InvalidOperationException("نص الرسالة فارغ.");

            EnsureTls12();
            var url = "https://graph.facebook.com/" + GetApiVersion() + "/" + GetPhoneNumberId() + "/messages";
            // The phone digits and the text are JSON-escaped before being spliced into the
            // payload.
            var payload = "{\"messaging_product\":\"whatsapp\",\"to\":\"" + EscapeJsonString(phoneE164Digits) + "\",\"type\":\"text\",\"text\":{\"body\":\"" + EscapeJsonString(text) + "\"}}";
            var bytes = Encoding.UTF8.GetBytes(payload);
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            req.Headers.Add("Authorization", "Bearer " + GetToken());
            req.ContentLength = bytes.Length;
            req.Timeout = 60000;
            using (var s = req.GetRequestStream())
                s.Write(bytes, 0, bytes.Length);
            var response = ReadResponse(req);
            if (response.IndexOf("\"messages\"", StringComparison.OrdinalIgnoreCase) < 0)
                throw CreateFriendlyApiException("فشل إرسال رسالة WhatsApp Cloud API", response, null);
        }

        /// <summary>
        /// The mimeOverride default only applies to callers that omit it; the send methods in this
        /// class pass the type from GetContentType.
        /// </summary>
        private static string UploadMedia(string filePath, string mimeOverride = "application/pdf")
        {
            var url = "https://graph.facebook.com/" + GetApiVersion() + "/" + GetPhoneNumberId() + "/media";
            // The "N" format gives 32 hex digits without hyphens, so each upload gets a fresh
            // boundary that is unlikely to appear in the file bytes.
            var boundary = "----DaqiqBoundary" + Guid.NewGuid().ToString("N");
            var body = BuildMultipart(boundary, filePath, mimeOverride);
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "multipart/form-data; boundary=" + boundary;
            req.Headers.Add("Authorization", "Bearer " + GetToken());
            req.ContentLength = body.Length;
            // Uploads get 120 seconds, twice the 60 seconds used for message posts, because the
            // whole file travels in this request.
            req.Timeout = 120000;
            using (var s = req.GetRequestStream())
                s.Write(body, 0, body.Length);
            var response = ReadResponse(req);
            // JsonValue takes the quoted value of the first "id" key in the reply; an empty result
            // is turned into an exception, so callers always receive a non-blank id.
            var mediaId = JsonValue(response, "id");
            if (string.IsNullOrWhiteSpace(mediaId))
                throw CreateFriendlyApiException("لم يرجع Meta id للملف المرفوع.", response, null);
            return mediaId;
        }

        /// <summary>
        /// Sends an uploaded file as a document message with file name and caption; a null caption
        /// is sent as an empty caption string.
        /// </summary>
        private static void SendDocumentMessage(string phoneE164Digits, string mediaId, string documentFilename, string caption)
        {
            var url = "https://graph.facebook.com/" + GetApiVersion() + "/" + GetPhoneNumberId() + "/messages";
            var payload =
                "{" +
                "\"messaging_product\":\"whatsapp\"," +
                "\"to\":\"" + EscapeJsonString(phoneE164Digits) + "\"," +
                "\"type\":\"document\"," +
                "\"document\":{\"id\":\"" + EscapeJsonString(mediaId) + "\",\"filename\":\"" + EscapeJsonString(documentFilename) + "\",\"caption\":\"" + EscapeJsonString(caption ?? string.Empty) + "\"}" +
                "}";
            var bytes = Encoding.UTF8.GetBytes(payload);
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            req.Headers.Add("Authorization", "Bearer " + GetToken());
            req.ContentLength = bytes.Length;
            req.Timeout = 60000;
            using (var s = req.GetRequestStream())
                s.Write(bytes, 0, bytes.Length);
            var response = ReadResponse(req);
            if (response.IndexOf("\"messages\"", StringComparison.OrdinalIgnoreCase) < 0)
                throw CreateFriendlyApiException("فشل إرسال document عبر WhatsApp Cloud API", response, null);
        }

        /// <summary>
        /// Same request shape as SendDocumentMessage, but an image message carries no file name,
        /// only the media id and caption.
        /// </summary>
        private static void SendImageMessage(string phoneE164Digits, string mediaId, string caption)
        {
            var url = "https://graph.facebook.com/" + GetApiVersion() + "/" + GetPhoneNumberId() + "/messages";
            var payload =
                "{" +
                "\"messaging_product\":\"whatsapp\"," +
                "\"to\":\"" + EscapeJsonString(phoneE164Digits) + "\"," +
                "\"type\":\"image\"," +
                "\"image\":{\"id\":\"" + EscapeJsonString(mediaId) + "\",\"caption\":\"" + EscapeJsonString(caption ?? string.Empty) + "\"}" +
                "}";
            var bytes = Encoding.UTF8.GetBytes(payload);
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            req.Headers.Add("Authorization", "Bearer " + GetToken());
            req.ContentLength = bytes.Length;
            req.Timeout = 60000;
            using (var s = req.GetRequestStream())
                s.Write(bytes, 0, bytes.Length);
            var response = ReadResponse(req);
            if (response.IndexOf("\"messages\"", StringComparison.OrdinalIgnoreCase) < 0)
                throw CreateFriendlyApiException("فشل إرسال image عبر WhatsApp Cloud API", response, null);
        }

        /// <summary>
        /// Builds the whole multipart body in memory as three form fields followed by the file
        /// bytes, so the total length is known before anything is written.
        /// </summary>
        private static byte[] BuildMultipart(string boundary, string filePath, string mimeOverride)
        {
            // A blank type falls back to application/octet-stream; the same value is used both for
            // the "type" field and for the file part's Content-Type.
            var contentType = string.IsNullOrWhiteSpace(mimeOverride) ? "application/octet-stream" : mimeOverride;
            var parts = new List<byte[]>();
            var b = "--" + boundary + "\r\n";
            parts.Add(Encoding.UTF8.GetBytes(b + "Content-Disposition: form-data; name=\"messaging_product\"\r\n\r\nwhatsapp\r\n"));
            parts.Add(Encoding.UTF8.GetBytes(b + "Content-Disposition: form-data; name=\"type\"\r\n\r\n" + contentType + "\r\n"));
            parts.Add(Encoding.UTF8.GetBytes(b + "Content-Disposition: form-data; name=\"file\"; filename=\"" + Path.GetFileName(filePath) + "\"\r\nContent-Type: " + contentType + "\r\n\r\n"));
            // The entire file is read at once, and a file removed since the existence check makes
            // this call throw.
            parts.Add(File.ReadAllBytes(filePath));
            // The closing delimiter is the boundary with two trailing dashes, preceded by the CRLF
            // that ends the file content.
            parts.Add(Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n"));
            // The parts are summed and then copied end to end into one array, whose length becomes
            // the request ContentLength.
            var total = 0;
            foreach (var p in parts) total += p.Length;
            var result = new byte[total];
            var offset = 0;
            foreach (var p in parts)
            {
                Buffer.BlockCopy(p, 0, result, offset, p.Length);
                offset += p.Length;
            }
            return result;
        }

        /// <summary>
        /// Returns the response body as UTF-8 text on success; exceptions other than WebException
        /// pass through unchanged.
        /// </summary>
        private static string ReadResponse(HttpWebRequest req)
        {
            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            catch (WebException ex)
            {
                string body = string.Empty;
                int statusCode = 0;
                // A WebException may carry no response, e.g. on DNS or connect failures; in that
                // case the body stays empty and the status code stays 0.
                if (ex.Response != null)
                {
                    var httpResp = ex.Response as HttpWebResponse;
                    if (httpResp != null) statusCode = (int)httpResp.StatusCode;
                    using (var sr = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                        body = sr.ReadToEnd();
                }
                // The technical detail is the API body or, when there is none, the WebException
                // status name followed by its message; the original WebException is kept as the
                // innermost exception.
                throw CreateFriendlyApiException(BuildFriendlyMessage(ex, statusCode, body), string.IsNullOrWhiteSpace(body) ? ex.Status + ": " + ex.Message : body, ex);
            }
        }

        /// <summary>
        /// Builds a two-level exception: the outer one has the user message, its inner one holds
        /// the prefixed shortened body, and that one wraps the original exception, if any.
        /// </summary>
        private static InvalidOperationException CreateFriendlyApiException(string friendlyMessage, string responseBody, Exception inner)
        {
            var wrapped = new InvalidOperationException("تفاصيل API: " + (string.IsNullOrWhiteSpace(responseBody) ? "No response body" : ShortenForTechnicalMessage(responseBody)), inner);
            var ex = new InvalidOperationException(friendlyMessage, wrapped);
            // Stored on the outer exception so IsOutside24HourWindowException can read the code;
            // an empty body is stored as an empty string.
            ex.Data["WA.ErrorDetails"] = ShortenForTechnicalMessage(responseBody);
            return ex;
        }

        /// <summary>
        /// Transport status is considered only when there is no body; otherwise the API error code
        /// comes first, then the template code range, then the HTTP status, then a generic message.
        /// E.g. a 401 reply whose body has code 190 gets the case 190 text, not the 401/403 text.
        /// </summary>
        private static string BuildFriendlyMessage(WebException webEx, int statusCode, string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                // A null exception maps to UnknownError, which is not listed, so it and any other
                // unlisted status such as ProtocolError fall through to the checks below.
                switch (webEx == null ? WebExceptionStatus.UnknownError : webEx.Status)
                {
                    case WebExceptionStatus.NameResolutionFailure:
                    case WebExceptionStatus.ConnectFailure:
                    case WebExceptionStatus.ReceiveFailure:
                    case WebExceptionStatus.SendFailure:
                    case WebExceptionStatus.ConnectionClosed:
                    case WebExceptionStatus.KeepAliveFailure:
                    case WebExceptionStatus.ProxyNameResolutionFailure:
                        return "تعذّر الاتصال بشبكة واتساب. تحقق من الإنترنت و DNS و أي جدار حماية يمنع الدخول إلى graph.facebook.com.";
                    case WebExceptionStatus.Timeout:
                        return "انتهت مهلة الاتصال بـ WhatsApp (Meta). جرّب مرة أخرى بعد ثوانٍ.";
                    case WebExceptionStatus.TrustFailure:
                    case WebExceptionStatus.SecureChannelFailure:
                        return "فشل إنشاء اتصال آمن (TLS) مع WhatsApp. تأكد من أن TLS 1.2 متاح على هذا الجهاز.";
                }
            }

            // An empty body or a body with no readable code yields 0, which matches no case and
            // leads on to the HTTP status checks.
            var errorCode = TryReadApiErrorCode(body, "code");
            switch (errorCode)
            {
                case 190:
                    return "رمز الـ API (Token) غير صحيح أو منتهي. جدّد التوكن من Meta Business وحدّث الإعدادات.";
                case 131047:
                    return "خارج نافذة 24 ساعة. تم إرسال رسالة نصية أولاً ثم عين ديق (دقيق) يحاول نفس طلب الملف تلقائياً مرة واحدة. لا حاجة للضغط مرتين عادة؛ لو استمر الخطأ تأكد أن رسالة النص وصلت للعميل.";
                case 131026:
                case 133010:
                    return "رقم العميل غير مسجّل أو غير متوفر على واتساب. تأكد من صحة الرقم.";
                case 131030:
                    return "القائمة البيضاء فعّالة في إعدادات الرقم وهذا العميل غير مدرج فيها.";
                case 4:
                case 80007:
                case 130429:
                case 131048:
                case 131056:
                    return "تم الوصول إلى حد معدل الإرسال (Rate Limit). حاول مرة أخرى لاحقاً.";
                case 131052:
                case 131053:
                    return "تعذّر معالجة ملف الوسائط. تأكد أن امتداد الملف (PDF/JPG/PNG) وحجمه مدعوم من واتساب.";
                case 368:
                case 131031:
                    return "تم حظر هذا الحساب من بيئة Business الرسمية (مخالفة سياسة الرسائل).";
                case 10:
                case 200:
                    return "ليس للحساب صلاحية إرسال رسائل عبر API. تأكد من الأذونات في Meta Business.";
                case 33:
                case 100:
                    return "المعرف (Phone Number ID أو الـ Token) غير معروف لدى Meta. راجع الإعدادات.";
            }

            // Any code from 132000 to 132999 inclusive shares one message about the message
            // template.
            if (errorCode >= 132000 && errorCode <= 132999)
                return "حدثت مشكلة مع قالب الرسالة (Template). تأكد من اسم القالب والبارامترات وأنه معتمد في Meta.";

            if (statusCode == 401 || statusCode == 403)
                return "تم رفض الطلب من Meta (401/403). غالباً التوكن غير صحيح أو الحساب لا يملك الصلاحيات.";
            if (statusCode == 429)
                return "تم الوصول إلى حد معدل الإرسال (Rate Limit). حاول مرة أخرى لاحقاً.";
            // Every status from 500 upward gets the same retry message.
            if (statusCode >= 500)
                return "خطأ مؤقت من سيرفرات WhatsApp (5xx). جرّب مرة أخرى بعد دقيقة.";

            return "فشلت العملية عبر WhatsApp Cloud API. افتح قسم تقنية التواصل في إعدادات عين ديق لمراجعة التفاصيل.";
        }

        /// <summary>
        /// جلب رقم الخطأ المُرجع من Meta بدون حاجة إلى تحميل JavaScriptSerializer.
        /// Meta يعيد الشكل: {"error":{"code":131047,"message":"..."}}
        /// </summary>
        private static int TryReadApiErrorCode(string jsonBody, string nestedKey)
        {
            if (string.IsNullOrWhiteSpace(jsonBody)) return 0;
            var needle = "\"" + nestedKey + "\"";
            var start = jsonBody.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
            if (start < 0) return 0;
            start = jsonBody.IndexOf(':', start + needle.Length);
            if (start < 0) return 0;
            int i = start + 1;
            // Spaces and quote characters are skipped, so both "code":131047 and "code":"131047"
            // parse.
            for (; i < jsonBody.Length && (jsonBody[i] == ' ' || jsonBody[i] == '"'); i++) { }
            int j = i;
            for (; j < jsonBody.Length && char.IsDigit(jsonBody[j]); j++) { }
            int parsed;
            // No digits right after the colon, e.g. a minus sign, yields 0.
            if (j <= i) return 0;
            // NumberStyles.None allows only plain digits; a value too large for int, or non-ASCII
            // digits that char.IsDigit accepts, makes TryParse fail and the method returns 0.
            if (!int.TryParse(jsonBody.Substring(i, j - i), NumberStyles.None, CultureInfo.InvariantCulture, out parsed))
                return 0;
            return parsed;
        }

        /// <summary>
        /// The change is process-wide, so it also affects every other HttpWebRequest in the
        /// application.
        /// </summary>
        private static void EnsureTls12()
        {
            if ((ServicePointManager.SecurityProtocol & SecurityProtocolType.Tls12) == SecurityProtocolType.Tls12)
                return;
            try
            {
                // The OR keeps whatever protocols were already enabled and only adds TLS 1.2.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch (NotSupportedException) { }
        }

        /// <summary>
        /// Reads a string value by text search: after the first occurrence of the quoted key and
        /// its colon, it takes everything between the next two quote characters. E.g. {"id":"123"}
        /// gives "123". Escape sequences are not interpreted, and any missing piece returns an
        /// empty string.
        /// </summary>
        private static string JsonValue(string json, string key)
        {
            if (string.IsNullOrWhiteSpace(json)) return string.Empty;
            var needle = "\"" + key + "\"";
            var start = json.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
            if (start < 0) return string.Empty;
            start = json.IndexOf(':', start + needle.Length);
            if (start < 0) return string.Empty;
            var q1 = json.IndexOf('"', start + 1);
            if (q1 < 0) return string.Empty;
            var q2 = json.IndexOf('"', q1 + 1);
            return q2 >= 0 ? json.Substring(q1 + 1, q2 - q1 - 1) : string.Empty;
        }

        /// <summary>
        /// Null or empty input returns an empty string; the result is meant to be placed between
        /// quotes in a JSON string literal.
        /// </summary>
        private static string EscapeJsonString(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            var sb = new StringBuilder(value.Length + 16);
            foreach (var ch in value)
            {
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (ch < 0x20) sb.Append("\\u").Append(((int)ch).ToString("x4"));
                        else sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Whitespace-only input returns an empty string; otherwise the text is trimmed and cut to
        /// its first 600 characters plus "...", so the result never exceeds 603 characters.
        /// </summary>
        private static string ShortenForTechnicalMessage(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            text = text.Trim();
            if (text.Length > 600) return text.Substring(0, 600) + "...";
            return text;
        }
    }
}
