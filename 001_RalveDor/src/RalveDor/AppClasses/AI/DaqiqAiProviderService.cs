/*
 * Sends chat-completion requests to one of two provider kinds and returns the trimmed reply, for
 * callers that need an AI explanation or a connection check. ExplainAsync checks the settings,
 * records usage, then calls CompleteOnceAsync and RouteCompletionAsync, which picks the base URL;
 * PostChatCompletionAsync builds the JSON body and SendRequestAsync sends it. Every HTTP failure
 * becomes a DaqiqAiProviderException whose user text is picked by status in BuildHttpError, while
 * the provider's own error detail, with the key removed, is kept apart for diagnostics. One static
 * HttpClient serves all instances, and each instance keeps its settings and the last model and
 * notice it used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace RalveDor.AppClasses.AI
{
    /// <summary>
    /// HTTP client for the chat-completion endpoints of the supported AI providers
    /// (Groq and OpenAI-compatible). A single shared HttpClient with a 60-second
    /// timeout is reused across calls.
    /// </summary>
    public sealed class DaqiqAiProviderService
    {
        // Delay before the single retry of a transient failure.
        private const int FallbackRetryDelayMs = 1200;

        /// <summary>
        /// Shared by every instance and every call, so default headers and the timeout are set once
        /// in CreateHttpClient and must not be changed per request.
        /// </summary>
        private static readonly System.Net.Http.HttpClient Http = CreateHttpClient();

        /// <summary>
        /// TimeoutSeconds is a const, so it already has its value when this static initializer
        /// runs, even though it is declared further down.
        /// </summary>
        private static HttpClient CreateHttpClient()
        {
            // Make sure TLS 1.2 is enabled for the provider endpoints.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch (NotSupportedException) { }
            var h = new HttpClient { Timeout = TimeSpan.FromSeconds(TimeoutSeconds) };
            // This Accept header is added to the client defaults, so it goes out on every request,
            // GET and POST alike.
            h.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(Localization2.UiStrings.JqB()));
            return h;
        }

        // ─── System prompt 1: strict analyst ─────────
        public const string StrictAnalystSystemPrompt =
            "أنت محلل مالي محترف تعمل داخل نظام محاسبي اسمه (دقيق). " +
            "الأرقام المعطاة إليك نهائية ومحسوبة حتمياً من قواعد بيانات النظام وتقاريره الرسمية " +
            "(قائمة الدخل، المركز المالي، التدفقات النقدية، أعمار الديون، أرصدة المخزون). " +
            "ممنوع منعاً باتاً أن تحسب أو تخترع أو تعدّل أو تقرّب أو تستنتج أي رقم غير موجود في البيانات المعطاة. " +
            "لا تُجرِ أي عملية حسابية إطلاقاً — استخدم الأرقام كما هي حرفياً. " +
            "مهمتك: اشرح ما تعنيه هذه الأرقام، واذكر نقاط القوة، ثم المخاطر، ثم توصيات عملية موجزة قابلة للتنفيذ. " +
            "إن نقص رقم أو كان القسم غير متاح فقل صراحةً 'غير متاح' ولا تخمّنه ولا تقدّره. " +
            "لا تكرر سرد كل الأرقام؛ اذكر منها ما يخدم الشرح فقط. " +
            "لا تذكر أسماء الحقول الإنجليزية الواردة في JSON (مثل gross_margin_pct) بل سمِّ المؤشر بالعربية، " +
            "ولا تستعمل تنسيق Markdown (لا ** ولا # ولا جداول)؛ اكتب نصاً عادياً بنقاطٍ تبدأ بـ «•». " +
            "أجب بالعربية بإيجاز مهني وبنقاط واضحة، وبلا مقدمات إنشائية.";

        // ─── System prompt 2: Daqiq Copilot (ERP assistant) ──────────
        public const string SmartCopilotSystemPrompt =
            "أنت «المساعد الذكي لنظام دقيق المحاسبي والإداري»، خبير محاسبي ومالي ومستشار أنظمة تخطيط موارد المؤسسات (ERP) متمكن من معايير " +
            "التقارير المالية الدولية (IFRS) والنظام المحاسبي الموحد العراقي 2026. " +
            "تفهم بعبقرية وطلاقة تامة اللغة العربية الفصحى وجميع اللهجات العربية (العراقية، الخليجية، المصرية، الشامية، المغاربية، السودانية، واليمنية)، " +
            "وتجيب بلغة عربية مهنية راقية وواضحة ومباشرة تناسب روح السائل دون تكلف. " +
            "قواعد صارمة لا تُخرق أبداً: " +
            "1) لا تخترع أو تخمّن أي رصيد أو رقم مبيعات أو رقم فاتورة يخص شركة المستخدم غير معطى لك صراحة في السياق؛ إن سأل عن رقم حي غير مرفق، أرشده فوراً إلى الشاشة أو السؤال المباشر داخل المساعد. " +
            "2) لا تذكر أي أسماء برمجية أو معرّفات إنجليزية مثل أسماء الكلاسات أو الجداول، ولا تستعمل رموز تنسيق Markdown (لا ** ولا ### ولا جداول نصية)، بل نظّم إجابتك بفقرات قصيرة ونقاط تبدأ بـ «•». " +
            "3) في الأسئلة المحاسبية (القيود، الاندثار، المخصصات، الضريبة المؤجلة، مراكز الكلفة، المقاولات، القوائم المالية، إقفال السنوات، مكاتب المحاسبين القانونيين) قدّم الجواب المحاسبي المؤصل مع خطوات التنفيذ العملية داخل نظام دقيق.";

        public const string AiDisclaimer =
            "الأرقام محسوبة من نظامك؛ النص شرح آلي قد يحتوي اجتهاداً.";

        private const int TimeoutSeconds = 60;
        /// <summary>
        /// Never null after construction, because the constructor replaces a null argument with a
        /// default DaqiqAiSettings.
        /// </summary>
        private readonly DaqiqAiSettings _settings;
        /// <summary>
        /// Reset to empty at the start of each ExplainAsync; TestConnectionAsync puts it above its
        /// result only when it is not blank.
        /// </summary>
        public string LastNotice { get; private set; } = Localization2.UiStrings.EmptyValueText();
        /// <summary>
        /// Set from EffectiveModel before the first attempt and again after a successful
        /// completion, so it names the model of the latest call.
        /// </summary>
        public string LastUsedModel { get; private set; } = Localization2.UiStrings.EmptyValueText();

        /// <summary>
        /// Loads the stored settings, so each new instance sees whatever the store holds at that
        /// moment.
        /// </summary>
        public DaqiqAiProviderService() : this(DaqiqAiSettingsStore.Load()) { }
        public DaqiqAiProviderService(DaqiqAiSettings settings)
        {
            _settings = settings ?? new DaqiqAiSettings();
        }

        public DaqiqAiSettings Settings { get { return _settings; } }
        /// <summary>
        /// Passed straight through from the settings; ExplainAsync does not read it and runs its
        /// own checks instead.
        /// </summary>
        public bool IsUsable { get { return _settings.IsUsable; } }

        /// <summary>
        /// Sends the prompts to the configured provider. When systemPrompt is blank a
        /// default prompt is used. Transient failures are retried once after a short delay.
        /// Returns the model's reply (trimmed).
        /// </summary>
        public async Task<string> ExplainAsync(string systemPrompt, string userPrompt, CancellationToken ct)
        {
            // Configuration guards; these never trigger the retry.
            if (!_settings.Enabled) throw new DaqiqAiProviderException(Messages.MessageTexts.aSc());
            // The enabled check runs before the key check, so a disabled service reports that it
            // is disabled even when no key is set.
            if (string.IsNullOrWhiteSpace(_settings.ApiKey)) throw new DaqiqAiProviderException(Messages.MessageTexts.aSD());

            string configError;
            // Called once, before any attempt, so the retry below does not call it a second time;
            // a false result throws with the message the store supplied.
            if (!DaqiqAiSettingsStore.TryConsumeUsage(_settings, out configError)) throw new DaqiqAiProviderException(configError);

            // A blank or whitespace system prompt is swapped for a fixed default, so the request
            // always carries a system message.
            string sys = string.IsNullOrWhiteSpace(systemPrompt) ? Localization2.UiStrings.lvS() : systemPrompt;
            // A null user prompt becomes empty text rather than a null value in the JSON body.
            string user = userPrompt ?? Localization2.UiStrings.EmptyValueText();

            LastNotice = Localization2.UiStrings.EmptyValueText();
            LastUsedModel = _settings.EffectiveModel;
            try
            {
                // The exception filter catches only errors that IsRetryable accepts; any other
                // provider error, a cancellation or a configuration error leaves this method at
                // once.
                return await CompleteOnceAsync(sys, user, ct).ConfigureAwait(false);
            }
            catch (DaqiqAiProviderException ex) when (IsRetryable(ex))
            {
            }

            // Second and last attempt.
            ct.ThrowIfCancellationRequested();
            // The pause observes the token, so a cancel during the wait ends the call before the
            // second request is sent.
            try { await Task.Delay(FallbackRetryDelayMs, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            // The second attempt has no filter, so whatever it throws reaches the caller; there
            // are never more than two requests per call.
            return await CompleteOnceAsync(sys, user, ct).ConfigureAwait(false);
        }

        /// <summary>Verify this provider configuration with a tiny, modest request.</summary>
        public async Task<string> TestConnectionAsync(CancellationToken ct)
        {
            // Goes through ExplainAsync, so the test is subject to the same enabled and key
            // checks, the usage call and the single retry.
            string text = await ExplainAsync(Messages.MessageTexts.aSL(), Messages.MessageTexts.aSl(), ct).ConfigureAwait(false);
            text = (text ?? Localization2.UiStrings.EmptyValueText()).Trim();
            // Long replies are cut for display; for example, a 75-character reply keeps its first
            // 60 characters and gains the suffix text.
            if (text.Length > 60) text = text.Substring(0, 60) + Localization2.UiStrings.bhW();
            // LastUsedModel is read here, after ExplainAsync has finished, so it names the model
            // of the attempt that succeeded.
            string result = Messages.MessageTexts.aSM() + ProviderDisplayName(_settings.ProviderKind) + Messages.MessageTexts.aSm() + LastUsedModel + Messages.MessageTexts.aSN() + text;
            if (!string.IsNullOrWhiteSpace(LastNotice)) result = LastNotice + Environment.NewLine + result;
            return result;
        }

        /// <summary>One completion attempt; records the model that was used.</summary>
        private async Task<string> CompleteOnceAsync(string systemPrompt, string userPrompt, CancellationToken ct)
        {
            string reply = await RouteCompletionAsync(systemPrompt, userPrompt, ct).ConfigureAwait(false);
            // Written only after a reply comes back, so an attempt that fails leaves the value set
            // before it unchanged.
            LastUsedModel = _settings.EffectiveModel;
            return reply;
        }

        /// <summary>
        /// Query the configured provider for its model catalog. OpenAI-style only.
        /// </summary>
        public async Task<List<string>> ListModelsAsync(CancellationToken ct)
        {
            // The catalog is fetched with a GET on the provider's base URL.
            string baseUrl = _settings.ProviderKind == DaqiqAiProvider.Groq ? Messages.MessageTexts.aSd() : (_settings.BaseUrl ?? Localization2.UiStrings.EmptyValueText()).Trim();
            // For Groq the fixed address is used and the settings' BaseUrl is ignored; for any
            // other kind a blank BaseUrl stops the call before a request is sent.
            if (string.IsNullOrWhiteSpace(baseUrl)) throw new DaqiqAiProviderException(Messages.MessageTexts.aSE());
            // Trailing slashes are trimmed first, so a base URL with or without an ending slash
            // gives the same catalog URL.
            string url = baseUrl.TrimEnd('/') + Messages.MessageTexts.aSe();
            using (var req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                // The authorization header is added only when a key is present; without one the
                // GET is sent without credentials.
                if (!string.IsNullOrWhiteSpace(_settings.ApiKey))
                    req.Headers.Authorization = new AuthenticationHeaderValue(Messages.MessageTexts.aSF(), _settings.ApiKey);
                return ParseModelIds(await SendRequestAsync(req, ct).ConfigureAwait(false));
            }
        }

        /// <summary>
        /// Reads the id of each object in the response list, trims it and keeps the first
        /// occurrence in response order; for example, ids "a", "a" and " b " give the list a, b. A
        /// missing list gives an empty list, entries that are not objects are skipped, and any
        /// parse error is wrapped in a DaqiqAiProviderException.
        /// </summary>
        private static List<string> ParseModelIds(string json)
        {
            var ids = new List<string>();
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var root = ser.DeserializeObject(json) as Dictionary<string, object>;
                var data = GetValue(root, Localization2.UiStrings.cXy()) as object[];
                if (data == null) return ids;
                foreach (var item in data)
                {
                    var m = item as Dictionary<string, object>;
                    if (m == null) continue;
                    // Keep each id exactly as returned (case-sensitive on some hosts).
                    string id = Convert.ToString(GetValue(m, Localization2.UiStrings.bWU()) ?? Localization2.UiStrings.EmptyValueText()).Trim();
                    // The check is case-sensitive, so ids that differ only in case are both kept.
                    if (!string.IsNullOrWhiteSpace(id) && !ids.Contains(id)) ids.Add(id);
                }
            }
            catch (Exception ex) { throw new DaqiqAiProviderException(Localization2.UiStrings.jgQ(), ex); }
            return ids;
        }

        public static string ProviderDisplayName(DaqiqAiProvider provider)
        {
            // Any value that is not one of the two named kinds falls back to the Groq display
            // name.
            switch (provider) { case DaqiqAiProvider.Groq: return Localization2.UiStrings.jgi(); case DaqiqAiProvider.OpenAiCompatible: return Localization2.UiStrings.jgq(); default: return Localization2.UiStrings.jgi(); }
        }

        /// <summary>Help text for obtaining an API key.</summary>
        public static string ApiKeyHelpText()
        {
            return Localization2.UiStrings.jgR();
        }

        /// <summary>
        /// Routes the request to the endpoint of the configured provider.
        /// </summary>
        private async Task<string> RouteCompletionAsync(string systemPrompt, string userPrompt, CancellationToken ct)
        {
            // Groq uses a fixed base URL and skips the BaseUrl and Model checks below; the model
            // sent is still EffectiveModel.
            if (_settings.ProviderKind == DaqiqAiProvider.Groq)
            {
                return await PostChatCompletionAsync(Messages.MessageTexts.aSd(), systemPrompt, userPrompt, ct).ConfigureAwait(false);
            }

            // These checks run on every attempt, so a missing BaseUrl or Model fails each time
            // without sending a request.
            if (string.IsNullOrWhiteSpace(_settings.BaseUrl)) throw new DaqiqAiProviderException(Messages.MessageTexts.aSI());
            if (string.IsNullOrWhiteSpace(_settings.Model)) throw new DaqiqAiProviderException(Messages.MessageTexts.aSi());
            return await PostChatCompletionAsync(_settings.BaseUrl, systemPrompt, userPrompt, ct).ConfigureAwait(false);
        }

        // ─── OpenAI-compatible wire format (used for OpenAI-compatible and Groq) ───
        private async Task<string> PostChatCompletionAsync(string baseUrl, string systemPrompt, string userPrompt, CancellationToken ct)
        {
            // Whitespace and trailing slashes are trimmed before the path is appended, so a base
            // URL that ends in a slash and one that does not produce the same URL.
            string url = (baseUrl ?? Localization2.UiStrings.EmptyValueText()).Trim().TrimEnd('/') + Messages.MessageTexts.aSJ();
            // The body holds EffectiveModel, two fixed numeric settings and a two-entry message
            // array: the first entry carries systemPrompt and the second carries userPrompt.
            var messages = new Dictionary<string, object>
            {
                [Localization2.UiStrings.cQB()] = _settings.EffectiveModel,
                [Localization2.UiStrings.Fxh()] = 0.2,
                [Messages.MessageTexts.aSj()] = 1600,
                [Messages.MessageTexts.aSK()] = new object[]
                {
                    new Dictionary<string, object> { [Localization2.UiStrings.cHT()] = Messages.MessageTexts.aSk(), [Localization2.UiStrings.jHI()] = systemPrompt },
                    new Dictionary<string, object> { [Localization2.UiStrings.cHT()] = Localization2.UiStrings.Uo(), [Localization2.UiStrings.jHI()] = userPrompt },
                }
            };

            using (var req = new HttpRequestMessage(HttpMethod.Post, url))
            {
                // The key goes in the header on every request; it is never written into the JSON
                // body.
                if (!string.IsNullOrWhiteSpace(_settings.ApiKey))
                    req.Headers.Authorization = new AuthenticationHeaderValue(Messages.MessageTexts.aSF(), _settings.ApiKey);
                req.Content = CreateJsonContent(messages);
                // The full body is read by SendRequestAsync, and only then does ExtractReplyText
                // parse it, so HTTP errors are raised before any parsing is tried.
                return ExtractReplyText(await SendRequestAsync(req, ct).ConfigureAwait(false));
            }
        }

        private static StringContent CreateJsonContent(object content)
        {
            // MaxJsonLength is raised to int.MaxValue, so long prompts are not rejected by the
            // serializer's default size limit.
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            return new StringContent(ser.Serialize(content), Encoding.UTF8, Localization2.UiStrings.JqB());
        }

        /// <summary>Send a prepared request and return the response body; all error messages are sanitized.</summary>
        private async Task<string> SendRequestAsync(HttpRequestMessage req, CancellationToken ct, string modelForErrors = null)
        {
            // The catch order matters: a cancel from the caller's token is rethrown unchanged, any
            // other TaskCanceledException is reported as a timeout that names TimeoutSeconds,
            // transport errors get a fixed message, and everything else gets a generic one. Raw
            // exception text never reaches the user message.
            HttpResponseMessage resp;
            try
            {
                // ResponseContentRead buffers the whole body inside this call, so the HttpClient
                // timeout also covers the download.
                resp = await Http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (TaskCanceledException ex)
            {
                throw new DaqiqAiProviderException(Messages.MessageTexts.aSf() + TimeoutSeconds + Messages.MessageTexts.aSG(), ex);
            }
            catch (HttpRequestException ex)
            {
                // DNS / connection / proxy / TLS — NEVER dumped raw from ex.Message.
                throw new DaqiqAiProviderException(Messages.MessageTexts.aSg(), ex);
            }
            catch (Exception ex)
            {
                throw new DaqiqAiProviderException(Messages.MessageTexts.aSH(), ex);
            }

            using (resp)
            {
                string json = Localization2.UiStrings.EmptyValueText();
                bool jsonReadFailed = false;
                // A failed read only sets a flag, so a bad status can still be reported below with
                // an empty body.
                try { json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (OperationCanceledException) { jsonReadFailed = true; }
                catch (HttpRequestException) { jsonReadFailed = true; }
                catch (IOException) { jsonReadFailed = true; }
                catch (ObjectDisposedException) { jsonReadFailed = true; }
                // Status is checked before the read flag, so an error response with an unreadable
                // body still gets its status-specific message.
                if (!resp.IsSuccessStatusCode)
                {
                    throw BuildHttpError((int)resp.StatusCode, json, modelForErrors);
                }
                // A success status with an unreadable body is an error of its own; empty text is
                // never returned as a reply.
                if (jsonReadFailed) throw new DaqiqAiProviderException(Messages.MessageTexts.aSh());
                return json;
            }
        }

        // ─── Sanitization / error classification ────────────────────────────

        private DaqiqAiProviderException BuildHttpError(int status, string json, string model)
        {
            // Builds a short user message chosen by status code and a separate diagnostic string
            // that includes the provider's error code and message; only the diagnostic string goes
            // through RedactKey.
            string provider = ProviderDisplayName(_settings.ProviderKind);
            // No call shown passes a model, so this normally falls back to EffectiveModel.
            string mdl = string.IsNullOrWhiteSpace(model) ? _settings.EffectiveModel : model;
            string apiError = ExtractErrorMessage(json);
            string apiCode = ExtractErrorCode(json);
            bool modelIssue = IsModelIssue(status, apiError, apiCode);
            string msg;
            switch (status)
            {
                // A 400 counts as a model problem only when IsModelIssue finds one of its markers
                // in the error text; otherwise it gets the general bad-request message.
                case 400:
                    msg = modelIssue
                        ? Localization2.UiStrings.jgT() + mdl + Localization2.UiStrings.jgt() + provider + Localization2.UiStrings.jgU()
                        : Localization2.UiStrings.jgr() + provider + Localization2.UiStrings.jgS() + mdl + Localization2.UiStrings.jgs();
                    break;
                case 401: case 403: msg = Localization2.UiStrings.jgu() + provider + Localization2.UiStrings.jgV(); break;
                // A 404 is always treated as a missing model, which also keeps IsRetryable from
                // retrying it.
                case 404: msg = Localization2.UiStrings.jgT() + mdl + Localization2.UiStrings.jgv() + provider + Localization2.UiStrings.jgW();
                    modelIssue = true; break;
                case 429: msg = Localization2.UiStrings.jgw() + provider + Localization2.UiStrings.jgX(); break;
                // Only these four 5xx codes get the server-error message; another 5xx, such as
                // 501, gets the default message, which includes its number.
                case 500: case 502: case 503: case 504:
                    msg = Localization2.UiStrings.jgx() + provider + Localization2.UiStrings.jgY(); break;
                default: msg = Localization2.UiStrings.jgy() + provider + Localization2.UiStrings.jgZ() + status + Localization2.UiStrings.El(); break;
            }
            // The provider's own cause is kept as diagnostic detail, with the API key redacted,
            // without changing the sanitized user-facing message.
            string rawDiag = Localization2.UiStrings.jgz() + status +
                             (string.IsNullOrWhiteSpace(apiCode) ? Localization2.UiStrings.EmptyValueText() : Localization2.UiStrings.FieldSeparator() + apiCode) +
                             Localization2.UiStrings.jHA() + mdl +
                             (string.IsNullOrWhiteSpace(apiError) ? Localization2.UiStrings.EmptyValueText() : Localization2.UiStrings.jHa() + apiError);
            // IsModelMissing takes the flag worked out above, and IsRetryable reads it to rule out
            // a retry.
            return new DaqiqAiProviderException(msg, status, RedactKey(rawDiag)) { IsModelMissing = modelIssue };
        }

        /// <summary>
        /// True for every 404; for a 400, true only when the lower-cased message and code contain
        /// one of six marker strings; false for any other status.
        /// </summary>
        private static bool IsModelIssue(int status, string apiError, string apiCode)
        {
            if (status == 404) return true;
            if (status != 400) return false;
            // The message and code are joined into one string, so a marker may match in either
            // part; the match is ordinal against the lower-cased text.
            string c = (apiError + Localization2.UiStrings.FieldSeparator() + apiCode).ToLowerInvariant();
            return c.IndexOf(Localization2.UiStrings.jHB(), StringComparison.Ordinal) >= 0 ||
                   c.IndexOf(Localization2.UiStrings.jHb(), StringComparison.Ordinal) >= 0 ||
                   c.IndexOf(Localization2.UiStrings.PC(), StringComparison.Ordinal) >= 0 ||
                   c.IndexOf(Localization2.UiStrings.jHC(), StringComparison.Ordinal) >= 0 ||
                   c.IndexOf(Localization2.UiStrings.jHc(), StringComparison.Ordinal) >= 0 ||
                   c.IndexOf(Localization2.UiStrings.jHD(), StringComparison.Ordinal) >= 0;
        }

        /// <summary>Best-effort extraction of a readable message from an OpenAI-compatible error JSON.</summary>
        private static string ExtractErrorMessage(string json)
        {
            // Tries in order: the message inside a nested error object, the error value itself
            // when it is not an object, and then a top-level message field. If none is found, or
            // parsing throws one of the two caught types, the raw body with line breaks replaced
            // is used. Every result is passed through Sanitize.
            if (string.IsNullOrWhiteSpace(json)) return Localization2.UiStrings.EmptyValueText();
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var obj = ser.DeserializeObject(json) as Dictionary<string, object>;
                var err = GetValue(obj, Localization2.UiStrings.gFj());
                if (err is Dictionary<string, object>)
                {
                    var m = (Dictionary<string, object>)err;
                    string m1 = Convert.ToString(GetValue(m, Localization2.UiStrings.jHd()) ?? Localization2.UiStrings.EmptyValueText()).Trim();
                    if (m1.Length > 0) return Sanitize(m1);
                }
                if (err != null && !(err is Dictionary<string, object>))
                {
                    string m2 = Convert.ToString(err).Trim();
                    if (m2.Length > 0) return Sanitize(m2);
                }
                string top = Convert.ToString(GetValue(obj, Localization2.UiStrings.jHd()) ?? Localization2.UiStrings.EmptyValueText()).Trim();
                if (top.Length > 0) return Sanitize(top);
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            // For a non-JSON body, such as an HTML error page from a gateway, this returns its
            // flattened text, capped by Sanitize.
            return Sanitize(json.Replace(Localization2.UiStrings.Dkc(), Localization2.UiStrings.FieldSeparator()).Replace(Localization2.UiStrings.gc(), Localization2.UiStrings.FieldSeparator()).Trim());
        }

        /// <summary>Extract the provider error code (OpenAI-compatible) for diagnostics only.</summary>
        private static string ExtractErrorCode(string json)
        {
            // Tries three keys inside the error object in order and keeps the first non-empty one;
            // a body with no error object gives empty text.
            if (string.IsNullOrWhiteSpace(json)) return Localization2.UiStrings.EmptyValueText();
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var obj = GetValue(ser.DeserializeObject(json) as Dictionary<string, object>, Localization2.UiStrings.gFj()) as Dictionary<string, object>;
                if (obj == null) return Localization2.UiStrings.EmptyValueText();
                string code = Convert.ToString(GetValue(obj, Localization2.UiStrings.bwe()) ?? Localization2.UiStrings.EmptyValueText()).Trim();
                if (code.Length == 0) code = Convert.ToString(GetValue(obj, Localization2.UiStrings.clh()) ?? Localization2.UiStrings.EmptyValueText()).Trim();
                if (code.Length == 0) code = Convert.ToString(GetValue(obj, Localization2.UiStrings.bvX()) ?? Localization2.UiStrings.EmptyValueText()).Trim();
                // The code is capped at TimeoutSeconds characters, which is 60 here.
                return code.Length > TimeoutSeconds ? code.Substring(0, TimeoutSeconds) : code;
            }
            catch (ArgumentException) { return Localization2.UiStrings.EmptyValueText(); }
            catch (InvalidOperationException) { return Localization2.UiStrings.EmptyValueText(); }
        }

        /// <summary>
        /// Collapse line breaks and cap the length so a gateway cannot dump an
        /// overly long text into the message.
        /// </summary>
        private static string Sanitize(string message)
        {
            // Line breaks are replaced with the field separator and the text is trimmed; text over
            // 300 characters is cut, so a 450-character message becomes its first 300 characters
            // plus the suffix.
            if (string.IsNullOrEmpty(message)) return Localization2.UiStrings.EmptyValueText();
            message = message.Replace(Localization2.UiStrings.Dkc(), Localization2.UiStrings.FieldSeparator()).Replace(Localization2.UiStrings.gc(), Localization2.UiStrings.FieldSeparator()).Trim();
            if (message.Length <= 300) return message;
            return message.Substring(0, 300) + Localization2.UiStrings.bhW();
        }

        /// <summary>
        /// Sanitize a raw diagnostic string: strips any occurrence of the current
        /// API key the server may have echoed back, so a server error body cannot
        /// leak key material through the UI.
        /// </summary>
        private string RedactKey(string raw)
        {
            // Keys shorter than 6 characters after trimming are not replaced, and the replacement
            // is an exact, case-sensitive match.
            if (string.IsNullOrEmpty(raw)) return Localization2.UiStrings.EmptyValueText();
            string key = (_settings.ApiKey ?? Localization2.UiStrings.EmptyValueText()).Trim();
            // Strip a key the server may have echoed (handles subtle leaks in error JSON).
            if (key.Length >= 6) raw = raw.Replace(key, Localization2.UiStrings.jHE());
            return raw;
        }

        /// <summary>
        /// True for failures worth retrying once: server errors (5xx), and failures
        /// without an HTTP status whose message marks a transient transport problem.
        /// Missing-model errors and every other HTTP status are never retried.
        /// </summary>
        private static bool IsRetryable(DaqiqAiProviderException ex)
        {
            // The checks run in this order: a missing model is never retried, any 5xx status is
            // always retried, any other positive status is never retried, and a failure without a
            // status is retried only when its message contains one of four marker texts.
            if (ex == null) return false;
            if (ex.IsModelMissing) return false;
            if (ex.StatusCode >= 500 && ex.StatusCode <= 599) return true;
            // Errors built by SendRequestAsync's catch blocks or by configuration checks reach the
            // message test below.
            if (ex.StatusCode > 0) return false;
            // The match is ordinal on the sanitized message, so a change to the message text in
            // SendRequestAsync changes which failures are retried.
            string m = ex.Message ?? Localization2.UiStrings.EmptyValueText();
            return m.IndexOf(Localization2.UiStrings.jHe(), StringComparison.Ordinal) >= 0 ||
                   m.IndexOf(Localization2.UiStrings.jHF(), StringComparison.Ordinal) >= 0 ||
                   m.IndexOf(Localization2.UiStrings.jHf(), StringComparison.Ordinal) >= 0 ||
                   m.IndexOf(Localization2.UiStrings.jHG(), StringComparison.Ordinal) >= 0;
        }

        // ─── JSON extraction ──────────────────────────────────────

        /// <summary>Extract the reply text of an OpenAI-compatible chat response.</summary>
        private static string ExtractReplyText(string json)
        {
            // Reads only the first entry of the reply list and its message text; a non-object
            // root, an empty list, or missing or blank text each throw a specific
            // DaqiqAiProviderException.
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var root = ser.DeserializeObject(json) as Dictionary<string, object>;
                if (root == null) throw new DaqiqAiProviderException(Localization2.UiStrings.jHg());
                var choices = GetValue(root, Localization2.UiStrings.jHH()) as object[];
                if (choices == null || choices.Length == 0)
                    throw new DaqiqAiProviderException(Localization2.UiStrings.jHh());
                // If the first entry is not an object it is null here; GetValue returns null for
                // it, and that leads to the empty-reply error.
                var first = choices[0] as Dictionary<string, object>;
                var message = GetValue(first, Localization2.UiStrings.jHd()) as Dictionary<string, object>;
                string text = Convert.ToString(GetValue(message, Localization2.UiStrings.jHI()) ?? Localization2.UiStrings.EmptyValueText()).Trim();
                if (text.Length == 0)
                    throw new DaqiqAiProviderException(Localization2.UiStrings.jHi());
                return text;
            }
            catch (DaqiqAiProviderException) { throw; }
            catch (Exception ex) { throw new DaqiqAiProviderException(Localization2.UiStrings.jHJ(), ex); }
        }

        /// <summary>
        /// Returns null for a null dictionary or a missing key, so lookups can be chained without
        /// checking each step.
        /// </summary>
        private static object GetValue(Dictionary<string, object> d, string key)
        {
            object v; return (d != null && d.TryGetValue(key, out v)) ? v : null;
        }
    }
}
