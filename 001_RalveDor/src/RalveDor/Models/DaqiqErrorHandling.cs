/*
 * Turns exceptions and plain messages into Arabic text for users, sorts them by category and
 * severity, and records them to trace output, a local log file and a database table. Callers enter
 * through ShowErrorAlert, SafeExecute, LogFaultForResult, LogException or the other Log methods.
 * IsUserCancellation, IsUserFacingValidation and IsInternalDefect decide whether the user sees
 * nothing, a warning with no token, or an error message carrying a code-and-correlation token.
 * LogEntry is the only route to the file and the database: it classifies, redacts, throttles
 * repeats, appends Error-and-above entries to the file and queues them for one background writer
 * thread.
 */
global using MelroliaErrorHandling = RalveDor.Models.DaqiqErrorHandling;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RalveDor.Classes;
using Localization2;
using MySql.Data.MySqlClient;

namespace RalveDor.Models
{
    public static partial class DaqiqErrorHandling
    {
        /// <summary>
        /// GetMySqlFriendlyMessage returns this for numbers in IsMissingSchemaObjectError.
        /// MaskInternalDefect recognises it only by exact ordinal equality, so text built elsewhere
        /// that merely looks the same is not rewritten.
        /// </summary>
        internal const string InternalObjectDefectMessage = "تعذّر تنفيذ العملية بسبب خلل داخلي في تعريف الاستعلام (كائن غير موجود في قاعدة البيانات). لم يُحفَظ شيء، ولا يوجد إجراء من جهتك - أبلغ الدعم برمز التتبع.";
        internal const string InternalQueryDefectMessage = "تعذّر تنفيذ العملية بسبب خلل داخلي في صياغة الاستعلام. لم يُحفَظ شيء، ولا يوجد إجراء من جهتك - أبلغ الدعم برمز التتبع.";
        /// <summary>
        /// The first constant is the text ToUserFriendlyMessage gives for code defects. The second
        /// is the MySQL default case. MaskInternalDefect rewrites both, again by exact equality, to
        /// name the operation.
        /// </summary>
        internal const string InternalCodeDefectMessage = "حدث خلل داخلي في النظام ولم تكتمل العملية. لا يوجد إجراء من جهتك - أبلغ الدعم برمز التتبع."; internal const string DatabaseGenericFailureMessage = "تعذر تنفيذ العملية على قاعدة البيانات ولم تكتمل. أبلغ الدعم برمز التتبع، أو افتح شاشة «سجل النظام» للاطلاع على التفاصيل.";
        /// <summary>
        /// Returned for the connection-class MySQL numbers, and for number 0 when
        /// IsTransientConnectionException finds a socket, timeout or connection keyword.
        /// </summary>
        internal const string ConnectionFailureMessage = "تعذر الاتصال بخادم قاعدة البيانات. تحقق من إعدادات السيرفر والمنفذ وحالة خدمة قاعدة البيانات.";
        /// <summary>
        /// Key that MarkUserFacing puts into Exception.Data. Its presence alone makes
        /// IsUserFacingValidation true and lets ToUserFriendlyMessage pass an Arabic message
        /// through. The value stored under it is never read.
        /// </summary>
        private const string UserFacingMarker = "DaqiqUserFacing";
        /// <summary>
        /// Key that MarkUserCancelled puts into Exception.Data. IsUserCancellation only honours it
        /// on an exception whose exact type is OperationCanceledException or TaskCanceledException.
        /// </summary>
        private const string UserCancelledMarker = "DaqiqUserCancelled";
        /// <summary>
        /// Used by GetCategoryFallbackMessage for the Ui category when severity is below Error.
        /// </summary>
        private const string DaqiqUiGuardDefaultMessage = "لم تكتمل العملية. راجع البيانات المدخلة ثم أعد المحاولة.";
        /// <summary>
        /// Guards only the one-time start of the background log writer in EnsureAsyncLogWorker.
        /// File access uses _errorFileSync instead.
        /// </summary>
        private static readonly object _sync = new object();
        /// <summary>
        /// RedactSecrets applies these by index, and each replacement string refers to the groups
        /// of its own pattern, so reordering the array breaks the masking. Pattern 0 handles
        /// connection-string style password=...; up to the next semicolon. Pattern 1 handles quoted
        /// 'key': 'value' pairs. Pattern 2 handles key: value or key=value forms with an optional
        /// Bearer prefix.
        /// </summary>
        private static readonly Regex[] SecretPatterns = new[]
        {
            new Regex(@"(?i)\b(password|pwd)\b(\s*=)[^;]*", RegexOptions.Compiled),
            new Regex(@"(?i)('(?:x-access-token|password|pwd|token|secret|api[-_ ]?key|authorization)'\s*:\s*')[^']*(')", RegexOptions.Compiled),
            new Regex(@"(?i)(x-access-token|password|pwd|token|secret|api[-_ ]?key)(\s*[:=]\s*)(Bearer\s+)?[^\s;,']+", RegexOptions.Compiled)
        };
        /// <summary>
        /// Captures the first single-quoted run of ASCII letters, digits and underscores in a
        /// server message. Only that first match is used as the column name.
        /// </summary>
        private static readonly Regex ColumnNamePattern = new Regex(@"'([A-Za-z0-9_]+)'", RegexOptions.Compiled);
        /// <summary>
        /// Whole-name lookups, case-insensitive. TryTranslateColumn tries this before any token
        /// splitting, so an entry here overrides the composed attribute-plus-subject label.
        /// </summary>
        private static readonly Dictionary<string, string> ExactFieldLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["UserName"] = "اسم المستخدم",
            ["ItemCode"] = "كود الصنف",
            ["AccountCode"] = "كود الحساب",
            ["Account_Code"] = "كود الحساب",
            ["CostCenter"] = "مركز التكلفة",
            ["UserGroupRef"] = "مجموعة المستخدم",
            ["CurrencyRef"] = "العملة",
            [UiStrings.ExtraExactFieldKeyOne()] = UiStrings.ExtraExactFieldLabelOne(),
            [UiStrings.ExtraExactFieldKeyTwo()] = UiStrings.ExtraExactFieldLabelTwo()
        };

        /// <summary>
        /// Each value is a pair. Index 0 is prefixed to a subject label when one is found. Index 1
        /// stands alone when no subject token matches.
        /// </summary>
        private static readonly Dictionary<string, string[]> FieldAttributeLabels = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["Name"] = new[] { "الاسم", "قيمة" },
            ["LastName"] = new[] { "الاسم الأخير", "قيمة" },
            ["TotalAmount"] = new[] { "المبلغ الإجمالي", "المبلغ" },
            ["AmountWithoutTax"] = new[] { "القيمة بدون ضريبة", "القيمة" },
            ["Date"] = new[] { "التاريخ", "قيمة" },
            ["DateStr"] = new[] { "التاريخ", "قيمة" },
            ["ParentRef"] = new[] { "المجموعة الأب", "قيمة" },
            ["CostCenter"] = new[] { "مركز التكلفة", "قيمة" },
            ["AccountRef"] = new[] { "الحساب", "قيمة" },
            ["Account_Code"] = new[] { "الحساب", "قيمة" },
            ["UserGroupRef"] = new[] { "مجموعة المستخدم", "قيمة" },
            ["CurrencyRef"] = new[] { "العملة", "قيمة" },
            ["AccountRefTrader"] = new[] { "حساب المورد", "قيمة" },
            ["AccountRefTrader2"] = new[] { "حساب العميل", "قيمة" },
            ["CodeV"] = new[] { "الكود", "قيمة" },
            ["Code"] = new[] { "الكود", "قيمة" },
            ["ItemCode"] = new[] { "كود الصنف", "قيمة" },
            ["ItemTypeRef"] = new[] { "نوع الصنف", "قيمة" },
            ["ItemId"] = new[] { "الصنف", "قيمة" },
            ["DiameterRef"] = new[] { "القطر", "قيمة" },
            ["TaxAmount"] = new[] { "قيمة الضريبة", "قيمة" },
            ["AdevTax"] = new[] { "الضريبة الإضافية", "قيمة" },
            ["StockVoucherRef"] = new[] { "الفاتورة", "قيمة" },
            ["UserName"] = new[] { "اسم المستخدم", "قيمة" },
            ["CameraName"] = new[] { "اسم الكاميرا", "قيمة" },
            ["SupplierRef"] = new[] { "المورد", "قيمة" },
            ["SellerRef"] = new[] { "البائع", "قيمة" },
            ["CustomerRef"] = new[] { "العميل", "قيمة" },
            [UiStrings.ExtraAttributeKeyOne()] = new[] { UiStrings.ExtraAttributeLabel(), UiStrings.ExtraAttributeFallbackLabel() },
            [UiStrings.ExtraAttributeKeyTwo()] = new[] { UiStrings.ExtraAttributeLabel(), UiStrings.ExtraAttributeFallbackLabel() }
        };

        /// <summary>
        /// Subject nouns that TryTranslateColumn appends after the attribute label. The first token
        /// in left-to-right order that matches wins.
        /// </summary>
        private static readonly Dictionary<string, string> FieldSubjectLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["AccountRefTrader"] = "المورد",
            ["AccountRefTrader2"] = "العميل",
            ["AccountRef"] = "الحساب",
            ["Account_Code"] = "الحساب",
            ["CostCenter"] = "مركز التكلفة",
            ["UserGroupRef"] = "مجموعة المستخدم",
            ["CurrencyRef"] = "العملة",
            ["DiameterRef"] = "القطر",
            ["ItemTypeRef"] = "نوع الصنف",
            ["ItemId"] = "الصنف",
            ["TotalAmount"] = "المبلغ الإجمالي",
            ["AmountWithoutTax"] = "المبلغ بدون ضريبة",
            ["TaxAmount"] = "قيمة الضريبة",
            ["AdevTax"] = "الضريبة الإضافية",
            ["StockVoucherRef"] = "الفاتورة",
            ["SupplierRef"] = "المورد",
            ["SellerRef"] = "البائع",
            ["CustomerRef"] = "العميل",
            [UiStrings.ExtraSubjectKeyOne()] = UiStrings.ExtraSubjectLabelOne(),
            [UiStrings.ExtraSubjectKeyTwo()] = UiStrings.ExtraSubjectLabelTwo()
        };
        /// <summary>
        /// Compared against TargetSite.Module.Assembly in IsFromThisAssembly to tell exceptions
        /// thrown by this program's own code from library ones.
        /// </summary>
        private static readonly Assembly DaqiqAssembly = typeof(DaqiqErrorHandling).Assembly;
        /// <summary>
        /// Matches a dangling separator, preceded by whitespace, at the very end of the text.
        /// EnrichValidationMessageWithDetail uses it to tidy what is left after cutting an inner
        /// message out.
        /// </summary>
        private static readonly Regex LeftoverPunctuationPattern = new Regex(@"\s+[:\-–—،|]\s*$", RegexOptions.Compiled);

        /// <summary>
        /// Splits on every run of characters that are not ASCII letters, digits or underscore.
        /// GetErrorTokens uses it, so Arabic text yields no tokens there.
        /// </summary>
        private static readonly Regex TokenSplitPattern = new Regex(@"[^A-Za-z0-9_]+", RegexOptions.Compiled);
        /// <summary>
        /// Built from a pattern supplied by UiStrings. It splits compound identifiers into parts,
        /// and IsPlainCodeToken also uses it to detect identifiers that would split.
        /// </summary>
        private static readonly Regex CamelBoundaryPattern = new Regex(UiStrings.CamelBoundaryRegex(), RegexOptions.Compiled);
        /// <summary>
        /// Serialises initialisation of the log path and every append or rotation of the log file,
        /// so concurrent writers never interleave lines or race on the rename.
        /// </summary>
        private static readonly object _errorFileSync = new object();
        /// <summary>
        /// Applies the three SecretPatterns in order and returns the masked text; null or empty
        /// input is returned as-is. Example: "Server=s;Pwd = abc;Db=d" becomes "Server=s;Pwd=" plus
        /// the mask plus ";Db=d". Pattern 0 rewrites the key with a bare "=", which drops the
        /// spaces around it.
        /// </summary>
        public static string RedactSecrets(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            try
            {
                var redacted = text;
                redacted = SecretPatterns[0].Replace(redacted, "$1=[مخفي]");
                redacted = SecretPatterns[1].Replace(redacted, "$1[مخفي]$2");
                redacted = SecretPatterns[2].Replace(redacted, "$1$2$3[مخفي]");
                return redacted;
            }
            catch
            {
                // On any regex failure a fixed placeholder is returned rather than the input, so
                // text that could not be masked is never passed on.
                return "[تعذر إخفاء البيانات الحساسة]";
            }
        }

        /// <summary>
        /// Number groups that GetMySqlFriendlyMessage maps to InternalObjectDefectMessage and that
        /// IsInternalDefect treats as defects. It is checked before IsQueryDefectError, so a number
        /// must not appear in both.
        /// </summary>
        private static bool IsMissingSchemaObjectError(int errorNumber)
        {
            switch (errorNumber)
            {
                case 1054:
                case 1146:
                    return true;
            }

            switch (errorNumber)
            {
                case 1109:
                case 1305:
                case 1370:
                case 1419:
                    return true;
            }

            return errorNumber == 1364;
        }

        /// <summary>
        /// Number groups that map to InternalQueryDefectMessage and also count as internal defects.
        /// These are tested ahead of the switch in GetMySqlFriendlyMessage, so listing one of them
        /// in that switch too would have no effect.
        /// </summary>
        private static bool IsQueryDefectError(int errorNumber)
        {
            switch (errorNumber)
            {
                case 1064:
                case 1066:
                    return true;
            }
            switch (errorNumber)
            {
                case 1052:
                case 1247:
                case 1267:
                    return true;
            }
            return errorNumber == 1630;
        }
        /// <summary>
        /// Returns the first quoted identifier or empty. Empty input, no match and regex failure
        /// all give empty, so callers only need to test for empty.
        /// </summary>
        private static string TryExtractColumnName(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return string.Empty;
            }
            try
            {
                var match = ColumnNamePattern.Match(message);
                return match.Success ? match.Groups[1].Value.Trim() : string.Empty;
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TraceIfNonCritical("TryExtractColumnName", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Produces an Arabic label for a database column name, or empty when nothing is known.
        /// Arabic input is returned trimmed as it is. An exact dictionary hit wins. Otherwise the
        /// name is split into tokens, and the attribute label comes from the last token found in
        /// FieldAttributeLabels.
        /// </summary>
        private static string TryTranslateColumn(string column)
        {
            if (string.IsNullOrWhiteSpace(column))
            {
                return string.Empty;
            }
            try
            {
                var cleaned = column.Trim();
                if (LooksLikeArabic(cleaned))
                {
                    return cleaned;
                }

                if (ExactFieldLabels.TryGetValue(cleaned, out var exactLabel))
                {
                    return exactLabel;
                }

                // Splits first on underscore, dot and space, then splits each part with the
                // boundary pattern. Empty pieces are dropped, so the loops below only ever see
                // non-empty tokens.
                var tokens = new List<string>();
                foreach (var part in cleaned.Split(new[] { '_', '.', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    tokens.AddRange(CamelBoundaryPattern.Split(part).Where(x => x.Length > 0));
                }

                // A token equal to Ref, or to id in any case, marks the column as a reference. The
                // label then gains a note that the identifier is not valid.
                var hasForeignKeySuffix = tokens.Any(x => string.Equals(x, "Ref", StringComparison.OrdinalIgnoreCase) || string.Equals(x, "REF", StringComparison.OrdinalIgnoreCase) || string.Equals(x, "id", StringComparison.OrdinalIgnoreCase));
                string[] attributeLabels = null;
                // Scans from the last token backwards and stops at the first hit. Example: tokens
                // CostCenter and Date pick the Date entry, not the CostCenter entry.
                for (var index = tokens.Count - 1; index >= 0 && attributeLabels == null; index--)
                {
                    FieldAttributeLabels.TryGetValue(tokens[index], out attributeLabels);
                }

                // With no attribute match the column stays untranslated. GetMySqlFriendlyMessage
                // then omits the field hint entirely.
                if (attributeLabels == null)
                {
                    return string.Empty;
                }

                // The subject search runs forward from the first token. Continuing the example,
                // CostCenter is found as a subject, giving the Date attribute's first label, a
                // space, then the cost-centre subject. There is no reference suffix because
                // neither Ref nor id is a token.
                string subjectLabel = null;
                foreach (var token in tokens)
                {
                    if (FieldSubjectLabels.TryGetValue(token, out subjectLabel))
                    {
                        break;
                    }
                }

                var result = string.IsNullOrEmpty(subjectLabel) ? attributeLabels[1] : attributeLabels[0] + " " + subjectLabel;
                return hasForeignKeySuffix ? result + " (الرقم التعريفي غير صالح)" : result;
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TraceIfNonCritical("TryTranslateColumn", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Walks the exception and up to three inner exceptions (depth 0 to 3) looking for socket,
        /// end-of-stream or timeout types. A plain IOException counts only when it is nested, not
        /// at the top level. Failing that, it searches the outer message for connection keywords.
        /// </summary>
        private static bool IsTransientConnectionException(Exception ex)
        {
            var current = ex;
            for (var depth = 0; current != null && depth < 4; current = current.InnerException, depth++)
            {
                if (current is SocketException || current is System.IO.EndOfStreamException || current is TimeoutException)
                {
                    return true;
                }

                if (depth > 0 && current is System.IO.IOException)
                {
                    return true;
                }
            }

            // The keyword fallback reads only the outermost message, not the inner chain. A null
            // exception reaches here with a null message and returns false.
            return ContainsKeyword(ex?.Message, "SocketException", "timed out", "Connection refused", "connection actively refused", "distributed transaction", "ECONNREFUSED", "connection reset", "unable to connect", UiStrings.ConnectionKeywordNine(), UiStrings.ConnectionKeywordTen());
        }

        /// <summary>
        /// Maps a MySqlException to a fixed Arabic message. The defect groups are tested first,
        /// then the switch on the server error number. The column hint is computed up front but
        /// only the length, format and required-field cases splice it in.
        /// </summary>
        private static string GetMySqlFriendlyMessage(MySqlException ex, string originalMessage)
        {
            var number = ex.Number;
            // The column name comes from the already-redacted message, so anything that redaction
            // masked cannot become a hint.
            var column = TryTranslateColumn(TryExtractColumnName(originalMessage));
            var columnHint = string.IsNullOrEmpty(column) ? string.Empty : "حقل «" + column + "» — ";
            if (IsMissingSchemaObjectError(number))
            {
                return InternalObjectDefectMessage;
            }
            if (IsQueryDefectError(number))
            {
                return InternalQueryDefectMessage;
            }
            switch (number)
            {
                case 1042:
                case 2002:
                case 2003:
                case 2005:
                case 2006:
                case 2013:
                case 2055:
                case 4031:
                    return ConnectionFailureMessage;

                // Number 0 carries no server code. It is treated as a connection failure when the
                // exception chain or message looks transient, and otherwise as a query defect.
                case 0:
                    return IsTransientConnectionException(ex) ? ConnectionFailureMessage : InternalQueryDefectMessage;

                case 1040:
                    return "عدد الاتصالات المفتوحة بالسيرفر تجاوز الحد المسموح. حاول مرة أخرى بعد قليل.";

                case 1045:
                case 1698:
                    return "بيانات الدخول إلى قاعدة البيانات (اسم المستخدم/كلمة المرور) غير صحيحة.";

                case 1044:
                    return "المستخدم لا يملك صلاحية الوصول إلى قاعدة البيانات المحددة.";

                case 1142:
                case 1143:
                    return "المستخدم لا يملك الصلاحيات المطلوبة لتنفيذ هذه العملية على قاعدة البيانات.";

                case 1049:
                    return "قاعدة البيانات المحددة غير موجودة في السيرفر.";

                case 1062:
                case 1586:
                    return "البيانات مكررة: هناك سجل بنفس هذه القيمة موجود مسبقاً.";

                case 1217:
                case 1451:
                    return "لا يمكن حذف هذا السجل لأنه مرتبط بسجلات أخرى. احذف أو عدّل السجلات المرتبطة أولاً.";

                case 1216:
                case 1452:
                    return "القيمة المدخلة غير مطابقة لسجل مرتبط غير موجود.";

                case 1406:
                    return "البيانات المدخلة تجاوزت الحد الأقصى لطول الحقل " + columnHint + "استخدم نصاً أقصر.";

                case 1264:
                case 1265:
                case 1292:
                case 1366:
                case 1690:
                    return "القيمة المدخلة لا تطابق الشكل المطلوب للحقل " + columnHint + "تأكد من صيغة الرقم/النص/التاريخ.";

                case 1048:
                    return "الحقل " + columnHint + "إلزامي ولم يُدخل. عبّئ القيمة المطلوبة ثم أعد المحاولة.";

                case 1205:
                case 1213:
                    return "السجل مستخدم من عملية أخرى حالياً. أعد المحاولة بعد لحظات.";

                case 1317:
                    return "تم إلغاء العملية من مستخدم آخر بعد تجاوز زمن التنفيذ المسموح.";

                case 3:
                case 1021:
                case 1114:
                    return "لا يمكن تسجيل البيانات: مساحة القرص ممتلئة في السيرفر. حرر مساحة ثم أعد المحاولة.";

                case 1290:
                case 1836:
                    return "سياسة قاعدة البيانات تمنع هذه العملية في الوقت الحالي.";

                default:
                    return DatabaseGenericFailureMessage;
            }
        }

        /// <summary>
        /// Chooses the text a user sees for an exception. A missing or blank fallbackMessage
        /// becomes the category's Warning-level fallback. MySQL errors go through their own
        /// mapping; other exceptions are tested in a fixed order: own Arabic message, cancellation,
        /// network, access, file, IO, timeout, then keyword checks. Any error inside this method
        /// yields the fallback.
        /// </summary>
        public static string ToUserFriendlyMessage(Exception ex, string fallbackMessage = null, DaqiqErrorCategory category = DaqiqErrorCategory.General)
        {
            var fallback = string.IsNullOrWhiteSpace(fallbackMessage) ? GetCategoryFallbackMessage(category, DaqiqErrorSeverity.Warning) : fallbackMessage.Trim();
            if (ex == null)
            {
                return fallback;
            }

            try
            {
                var mySql = ex as MySqlException;
                if (mySql != null)
                {
                    // A MySQL message is passed through verbatim only when IsUserFacingMySqlError
                    // accepts it. It is redacted first and cut to its first 700 characters.
                    var mySqlMessage = RedactSecrets(mySql.Message ?? string.Empty);
                    if (IsUserFacingMySqlError(mySql))
                    {
                        return mySqlMessage.Length <= 700 ? mySqlMessage : mySqlMessage.Substring(0, 700);
                    }

                    return GetMySqlFriendlyMessage(mySql, mySqlMessage);
                }

                var message = RedactSecrets(ex.Message ?? string.Empty);
                // An Arabic message of at most 700 characters is shown only when it was raised by
                // this assembly or marked user-facing. Arabic text from a library falls through to
                // the type checks below.
                if (LooksLikeArabic(message) && message.Length <= 700)
                {
                    if (IsFromThisAssembly(ex) || HasMarker(ex, UserFacingMarker))
                    {
                        return EnrichValidationMessageWithDetail(message, ex);
                    }
                }

                // This check follows the Arabic-message test, so a marked cancellation with its
                // own Arabic text shows that text instead of the generic cancelled message.
                if (ex is OperationCanceledException)
                {
                    return "العملية أُلغيت.";
                }

                if (IsTransientNetworkException(ex))
                {
                    return UiStrings.NetworkFailureMessage();
                }

                if (ex is UnauthorizedAccessException)
                {
                    return "ليست لديك صلاحية كافية لتنفيذ هذه العملية.";
                }

                if (ex is System.IO.DirectoryNotFoundException || ex is System.IO.FileNotFoundException)
                {
                    return "الملف أو المسار المطلوب غير موجود في الجهاز. تحقق من المسار وأعد المحاولة.";
                }

                if (ex is System.IO.IOException)
                {
                    return "تعذر الوصول إلى الملف (قد يكون مستخدماً في برنامج آخر). أغلق أي نسخة مفتوحة منه ثم أعد المحاولة.";
                }

                if (ex is TimeoutException)
                {
                    return "استغرقت العملية وقتاً أطول من المعتاد فانتهت مهلتها. أعد المحاولة.";
                }

                // IsInternalDefect is checked before the keyword tests. An
                // InvalidOperationException or ArgumentException therefore gets the
                // internal-defect text even if its message contains a schema or connection
                // keyword.
                if (IsInternalDefect(ex) || ContainsKeyword(message, "has no matching", "has invalid members"))
                {
                    return InternalCodeDefectMessage;
                }

                if (ContainsKeyword(message, "Unknown column", "Table '", "doesn't exist"))
                {
                    return UiStrings.SchemaFailureMessage();
                }

                if (ContainsKeyword(message, "SocketException", UiStrings.ConnectionKeywordTen(), "connection actively refused", UiStrings.ServerConnectionKeyword()))
                {
                    return UiStrings.ServerConnectionFailureMessage();
                }

                if (ContainsKeyword(message, "Duplicate entry", "Cannot add or update a child row"))
                {
                    return UiStrings.DataConflictMessage();
                }

                if (ContainsKeyword(message, UiStrings.AccessKeywordOne(), UiStrings.AccessKeywordTwo()))
                {
                    return UiStrings.AccessFailureMessage();
                }

                // Nothing matched, so the caller's fallback, or the category default, is returned.
                return fallback;
            }
            catch (Exception friendlyMessageException)
            {
                TraceIfNonCritical("ToUserFriendlyMessage", friendlyMessageException);
                return fallback;
            }
        }

        /// <summary>
        /// Reports whether Exception.Data holds the given key; a null exception gives false.
        /// Exceptions thrown while reading Data are traced and treated as absent.
        /// </summary>
        private static bool HasMarker(Exception ex, string marker)
        {
            try
            {
                return ex != null && ex.Data != null && ex.Data.Contains(marker);
            }
            catch (Exception markerException)
            {
                TraceIfNonCritical(UiStrings.HasMarkerOperation(), markerException);
                return false;
            }
        }

        /// <summary>
        /// Sets the user-facing key on the exception and returns the same instance, so a caller can
        /// write throw MarkUserFacing(new ...). A null argument is returned unchanged.
        /// </summary>
        public static TException MarkUserFacing<TException>(TException ex) where TException : Exception
        {
            try
            {
                if (ex != null && ex.Data != null)
                {
                    ex.Data[UserFacingMarker] = true;
                }
            }
            catch (Exception markException)
            {
                TraceIfNonCritical(UiStrings.MarkUserFacingOperation(), markException);
            }
            return ex;
        }

        /// <summary>
        /// Same pattern as MarkUserFacing but with the cancellation key. It only takes effect if
        /// the exception's exact type is one IsUserCancellation accepts.
        /// </summary>
        public static TException MarkUserCancelled<TException>(TException ex) where TException : Exception
        {
            try
            {
                if (ex != null && ex.Data != null)
                {
                    ex.Data[UserCancelledMarker] = true;
                }
            }
            catch (Exception markException)
            {
                TraceIfNonCritical(UiStrings.MarkUserCancelledOperation(), markException);
            }
            return ex;
        }

        /// <summary>
        /// Decides whether an exception means the user cancelled. For an AggregateException, every
        /// flattened inner exception must itself qualify, and an aggregate with none gives false.
        /// For a single exception, only the exact types OperationCanceledException and
        /// TaskCanceledException count, and then only with the marker or a cancelled token.
        /// </summary>
        public static bool IsUserCancellation(Exception ex)
        {
            if (ex == null)
            {
                return false;
            }

            try
            {
                var aggregate = ex as AggregateException;
                if (aggregate != null)
                {
                    var flattened = aggregate.Flatten();
                    if (flattened.InnerExceptions.Count == 0)
                    {
                        return false;
                    }
                    foreach (var inner in flattened.InnerExceptions)
                    {
                        if (!IsUserCancellation(inner))
                        {
                            return false;
                        }
                    }
                    return true;
                }

                var canceled = ex as OperationCanceledException;
                if (canceled == null)
                {
                    return false;
                }

                // The exact-type test excludes subclasses other than TaskCanceledException. A
                // marked exception of a derived type is therefore not a user cancellation.
                var canceledType = canceled.GetType();
                if (canceledType != typeof(OperationCanceledException) && canceledType != typeof(TaskCanceledException))
                {
                    return false;
                }

                if (HasMarker(canceled, UserCancelledMarker))
                {
                    return true;
                }

                // Without the marker, the result depends on the token carried by the exception.
                // One created with no token reports false here.
                return canceled.CancellationToken.IsCancellationRequested;
            }
            catch (Exception cancellationException)
            {
                TraceIfNonCritical(UiStrings.UserCancellationCheckOperation(), cancellationException);
                return false;
            }
        }

        /// <summary>
        /// Returns true when the method that threw belongs to this assembly. When TargetSite is
        /// null, an empty stack trace is taken to mean the exception was constructed but never
        /// thrown, and that also counts as true.
        /// </summary>
        internal static bool IsFromThisAssembly(Exception ex)
        {
            if (ex == null)
            {
                return false;
            }

            try
            {
                var targetSite = ex.TargetSite;
                if (targetSite != null)
                {
                    return targetSite.Module != null && targetSite.Module.Assembly == DaqiqAssembly;
                }

                return string.IsNullOrEmpty(ex.StackTrace);
            }
            catch (Exception ex2)
            {
                TraceIfNonCritical("TargetSiteProbe", ex2);
                return false;
            }
        }

        /// <summary>
        /// A MySQL error is shown verbatim when its number is the one checked below. Otherwise it
        /// must have no inner exception, must not look transient, and must be mostly Arabic per
        /// IsMostlyArabic, which lets Arabic text raised by server-side code reach the user.
        /// </summary>
        private static bool IsUserFacingMySqlError(MySqlException ex)
        {
            if (ex == null)
            {
                return false;
            }

            if (ex.Number == 1644)
            {
                return true;
            }

            return ex.InnerException == null && !IsTransientConnectionException(ex) && IsMostlyArabic(ex.Message);
        }

        /// <summary>
        /// Looks through the exception and up to four inner exceptions for socket or HTTP/web
        /// request types. The message text is not consulted here, unlike
        /// IsTransientConnectionException.
        /// </summary>
        private static bool IsTransientNetworkException(Exception ex)
        {
            var current = ex;
            for (var depth = 0; current != null && depth < 5; current = current.InnerException, depth++)
            {
                if (current is SocketException || current is System.Net.WebException || current is System.Net.Http.HttpRequestException)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only the top-level exception type is tested, not inner exceptions.
        /// IsUserFacingValidation uses this to refuse such exceptions as validation messages.
        /// </summary>
        private static bool IsInfrastructureException(Exception ex)
        {
            return ex is System.Runtime.InteropServices.ExternalException ||
                   ex is System.Net.WebException ||
                   ex is System.Net.Http.HttpRequestException ||
                   ex is System.Security.SecurityException ||
                   ex is ConfigurationException ||
                   ex is TypeInitializationException ||
                   ex is System.Reflection.TargetInvocationException ||
                   ex is BadImageFormatException ||
                   ex is System.Threading.ThreadAbortException;
        }

        /// <summary>
        /// When an Arabic outer message has a non-Arabic inner message embedded in it, this cuts
        /// that inner text out so the user sees only the Arabic part. Example: an outer message of
        /// Arabic text, a colon, then "Timeout expired", with an inner message of "Timeout
        /// expired", ends up as the Arabic text alone.
        /// </summary>
        private static string EnrichValidationMessageWithDetail(string message, Exception ex)
        {
            if (string.IsNullOrEmpty(message) || ex?.InnerException == null)
            {
                return message;
            }
            try
            {
                var cleaned = message;
                var current = ex.InnerException;
                for (var depth = 0; current != null && depth < 4; current = current.InnerException, depth++)
                {
                    var inner = (current.Message ?? string.Empty).Trim();
                    // Inner messages shorter than 6 characters are skipped so short words are not
                    // cut out of the middle of the sentence. Arabic inner messages are kept
                    // because they are meant for the user.
                    if (inner.Length < 6 || LooksLikeArabic(inner))
                    {
                        continue;
                    }
                    var index = cleaned.IndexOf(inner, StringComparison.Ordinal);
                    if (index >= 0)
                    {
                        cleaned = cleaned.Remove(index, inner.Length);
                    }
                }
                // If nothing was removed, the original string is returned untouched, without the
                // punctuation and line clean-up below.
                if (string.Equals(cleaned, message, StringComparison.Ordinal))
                {
                    return message;
                }
                // First the dangling separator at the end is dropped. Then every line is stripped
                // of trailing separators and blank lines are removed, and the lines are rejoined
                // with the platform newline.
                cleaned = LeftoverPunctuationPattern.Replace(cleaned, string.Empty);
                var lines = cleaned.Replace("\r\n", "\n").Split('\n')
                                   .Select(l => l.TrimEnd(' ', '\t', ':', '-', '–', '—', '،', '|'))
                                   .Where(l => l.Trim().Length > 0);
                cleaned = string.Join(Environment.NewLine, lines).Trim();
                // If the removals leave no Arabic at all, the untouched message is returned
                // instead of an empty or foreign remainder.
                return LooksLikeArabic(cleaned) ? cleaned : message;
            }
            catch (Exception ex2)
            {
                TraceIfNonCritical("EnrichValidationMessageWithDetail", ex2);
                return message;
            }
        }

        /// <summary>
        /// Broad list of types treated as program or environment faults. IsUserFacingValidation
        /// rejects any exception of these types even if it carries an Arabic message, unless it was
        /// marked user-facing first.
        /// </summary>
        private static bool IsCodeFaultException(Exception ex)
        {
            return ex is NullReferenceException
                || ex is InvalidCastException
                || ex is IndexOutOfRangeException
                || ex is ArgumentNullException
                || ex is ArgumentOutOfRangeException
                || ex is KeyNotFoundException
                || ex is FormatException
                || ex is OverflowException
                || ex is DivideByZeroException
                || ex is OutOfMemoryException
                || ex is StackOverflowException
                || ex is System.IO.IOException
                || ex is UnauthorizedAccessException
                || ex is TimeoutException
                || ex is ObjectDisposedException
                || ex is System.Data.DataException
                || ex is MissingMemberException
                || ex is NotImplementedException
                || ex is AggregateException;
        }

        /// <summary>
        /// The gate used by ShowErrorAlert, SafeExecute and LogException to treat an exception as
        /// an expected validation message. The marker wins outright, and MySQL errors defer to
        /// IsUserFacingMySqlError. For anything else it must have no inner exception, be none of
        /// the database, fault or infrastructure types, come from this assembly, and carry an
        /// Arabic message of at most 700 characters.
        /// </summary>
        public static bool IsUserFacingValidation(Exception ex)
        {
            if (ex == null)
            {
                return false;
            }

            try
            {
                if (HasMarker(ex, UserFacingMarker))
                {
                    return true;
                }

                var mySql = ex as MySqlException;
                if (mySql != null)
                {
                    return IsUserFacingMySqlError(mySql);
                }

                // Any wrapped exception is rejected, so validation exceptions need to be raised
                // directly or be marked.
                if (ex.InnerException != null)
                {
                    return false;
                }

                if (IsDatabaseException(ex) || IsCodeFaultException(ex) || IsInfrastructureException(ex))
                {
                    return false;
                }

                if (!IsFromThisAssembly(ex))
                {
                    return false;
                }

                var message = ex.Message ?? string.Empty;
                return LooksLikeArabic(message) && message.Length <= 700;
            }
            catch (Exception isUserFacingValidationException)
            {
                TraceIfNonCritical("IsUserFacingValidation", isUserFacingValidationException);
                return false;
            }
        }

        /// <summary>
        /// Decides whether an exception is a program defect, which raises logging to Critical and
        /// selects the internal-defect wording. For MySQL it is the schema and query number groups,
        /// plus number 0 when the error does not look transient. For other exceptions, validations
        /// and cancellations are excluded first, then a type list and message keywords are checked.
        /// </summary>
        public static bool IsInternalDefect(Exception ex)
        {
            if (ex == null)
            {
                return false;
            }

            try
            {
                if (ex is MySqlException mySql)
                {
                    if (IsUserFacingMySqlError(mySql))
                    {
                        return false;
                    }

                    if (IsMissingSchemaObjectError(mySql.Number) || IsQueryDefectError(mySql.Number))
                    {
                        return true;
                    }

                    return mySql.Number == 0 && !IsTransientConnectionException(mySql);
                }

                // This must come before the type tests. Otherwise a marked user-facing
                // ArgumentException, for example, would be reported as a defect.
                if (IsUserFacingValidation(ex) || IsUserCancellation(ex))
                {
                    return false;
                }

                if (ex is NullReferenceException
                    || ex is InvalidCastException
                    || ex is IndexOutOfRangeException
                    || ex is ArgumentException
                    || ex is KeyNotFoundException
                    || ex is FormatException
                    || ex is OverflowException
                    || ex is DivideByZeroException
                    || ex is MissingMemberException
                    || ex is NotImplementedException
                    || ex is NotSupportedException
                    || ex is System.Data.DataException)
                {
                    return true;
                }

                // Every InvalidOperationException counts, including derived types such as
                // ObjectDisposedException.
                if (ex is InvalidOperationException)
                {
                    return true;
                }

                return ContainsKeyword(ex.Message, "Unknown column", "Table '", "doesn't exist", "Data truncated", "out of range");
            }
            catch (Exception isInternalDefectException)
            {
                TraceIfNonCritical("IsInternalDefect", isInternalDefectException);
                return false;
            }
        }

        /// <summary>
        /// Rewrites one of the four generic defect or database messages so it names the operation.
        /// It applies only when the operation text contains Arabic, and messages are matched by
        /// exact equality with the constants. Any other message, or non-Arabic operation text,
        /// comes back unchanged.
        /// </summary>
        private static string MaskInternalDefect(string message, string operationText)
        {
            if (string.IsNullOrWhiteSpace(operationText) || !LooksLikeArabic(operationText))
            {
                return message;
            }

            if (string.Equals(message, InternalCodeDefectMessage, StringComparison.Ordinal))
            {
                return "حدثت مشكلة غير متوقعة (" + operationText.Trim() + "). لا يوجد إجراء من جهتك - أبلغ الدعم برمز التتبع.";
            }

            if (string.Equals(message, InternalObjectDefectMessage, StringComparison.Ordinal)
                || string.Equals(message, InternalQueryDefectMessage, StringComparison.Ordinal))
            {
                return "تعذّر تنفيذ العملية على قاعدة البيانات (الخطأ " + operationText.Trim() + UiStrings.InternalDefectSuffix();
            }

            if (string.Equals(message, DatabaseGenericFailureMessage, StringComparison.Ordinal))
            {
                return "تعذّر تنفيذ العملية على قاعدة البيانات (الخطأ " + operationText.Trim() +
                       "). لم يُحفَظ شيء - أبلغ الدعم برمز التتبع، أو راجع شاشة «سجل النظام» للتفاصيل.";
            }

            return message;
        }

        /// <summary>
        /// Main UI entry point for a caught exception. Cancellations show nothing and return empty.
        /// Validations show a warning with no log entry or token. Everything else is logged,
        /// Critical if an internal defect and Error otherwise, then shown with the token appended,
        /// and the token is returned.
        /// </summary>
        public static string ShowErrorAlert(Exception ex, string operation, Form owner = null, DaqiqErrorCategory category = DaqiqErrorCategory.General, string userMessage = null)
        {
            if (ex == null)
            {
                return string.Empty;
            }

            try
            {
                if (IsUserCancellation(ex))
                {
                    return string.Empty;
                }

                var sourceForm = owner != null && !string.IsNullOrWhiteSpace(owner.Name) ? owner.Name : null;
                // In the validation path the redacted raw message is shown, not the
                // ToUserFriendlyMessage text. userMessage, or the default prompt, is used only
                // when that message is blank.
                if (IsUserFacingValidation(ex))
                {
                    var message = RedactSecrets(ex.Message ?? string.Empty);
                    if (string.IsNullOrWhiteSpace(message))
                    {
                        message = string.IsNullOrWhiteSpace(userMessage) ? "راجع البيانات المدخلة ثم أعد المحاولة." : userMessage;
                    }
                    PresentToUser(ClsMain.Instance, message, null, DaqiqErrorSeverity.Warning);
                    return string.Empty;
                }

                var severity = IsInternalDefect(ex) ? DaqiqErrorSeverity.Critical : DaqiqErrorSeverity.Error;
                // The operation name wins if it contains Arabic, else the owner form's caption if
                // that does. Otherwise null is passed, which leaves MaskInternalDefect inert.
                var ownerText = LooksLikeArabic(operation) ? operation : owner != null && LooksLikeArabic(owner.Text) ? owner.Text : null;
                var visible = MaskInternalDefect(ToUserFriendlyMessage(ex, userMessage, category), ownerText);
                var token = LogException(ex, category, string.IsNullOrWhiteSpace(operation) ? "ShowErrorAlert" : operation, sourceForm, null, visible, null, null, null, severity);
                PresentToUser(ClsMain.Instance, visible, token, severity);
                return token;
            }
            catch (Exception showErrorAlertException)
            {
                // If anything above failed, the failure and the original exception are traced, and
                // a plain message box shows the friendly text with no token. The returned value is
                // empty, so callers cannot rely on receiving a token.
                DaqiqErrorHandling.TraceIfNonCritical("ShowErrorAlert", showErrorAlertException, ex.ToString());
                try
                {
                    MessageBox.Show(ToUserFriendlyMessage(ex, userMessage, category), "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch (Exception messageBoxException)
                {
                    DaqiqErrorHandling.TraceIfNonCritical("ShowErrorAlertFallback", messageBoxException);
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// For service-style methods that return a message instead of showing UI. It logs at
        /// Critical for internal defects, otherwise at the given severity. The log token, when one
        /// is produced, is appended on a new line. A null exception just returns the cleaned
        /// message.
        /// </summary>
        public static string LogFaultForResult(Exception ex, DaqiqErrorCategory category, string operationName, string sourceService, string userMessage, DaqiqErrorSeverity severity = DaqiqErrorSeverity.Error)
        {
            var visible = string.IsNullOrWhiteSpace(userMessage) ? "تعذر إكمال العملية." : userMessage.Trim();
            if (ex == null)
            {
                return visible;
            }
            string token = null;
            try
            {
                var logSeverity = IsInternalDefect(ex) ? DaqiqErrorSeverity.Critical : severity;
                token = LogException(ex, category, operationName, null, sourceService, visible, null, null, null, logSeverity);
            }
            catch (Exception logFaultForResultException)
            {
                DaqiqErrorHandling.TraceIfNonCritical("LogFaultForResult", logFaultForResultException, ex.ToString());
            }
            // The token is added only when LogException returned one. A logging failure leaves
            // token null, and the caller gets the bare message.
            return !string.IsNullOrWhiteSpace(token) ? visible + Environment.NewLine + "رمز متابعة الخطأ: " + token : visible;
        }

        /// <summary>
        /// Last-resort reporting for failures inside this class. It writes only to Trace, redacted,
        /// so that an error while logging cannot recurse into the normal log path.
        /// </summary>
        internal static void TraceIfNonCritical(string operationName, Exception loggingException, string originalFailure = null)
        {
            Trace.WriteLine("[DaqiqErrorHandling." + operationName + "] " + RedactSecrets(Convert.ToString(loggingException)));
            if (!string.IsNullOrWhiteSpace(originalFailure))
            {
                Trace.WriteLine(RedactSecrets(originalFailure));
            }
        }

        /// <summary>
        /// Detects design-time execution in three ways: the license manager's usage mode, the
        /// control's own site or its top-level control's site in design mode, and finally the
        /// current process name. Logging and UI methods use it to stay trace-only inside a
        /// designer.
        /// </summary>
        public static bool IsDesignTime(object owner = null)
        {
            try
            {
                if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
                {
                    return true;
                }

                if (owner is Control control)
                {
                    if (control.Site != null && control.Site.DesignMode)
                    {
                        return true;
                    }

                    if (control.TopLevelControl != null && control.TopLevelControl.Site != null && control.TopLevelControl.Site.DesignMode)
                    {
                        return true;
                    }
                }

                return string.Equals(Process.GetCurrentProcess().ProcessName, "devenv", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                TraceIfNonCritical("DesignTimeCheck", ex);
                return false;
            }
        }

        /// <summary>
        /// 12 upper-case hex characters taken from the 32-digit form of a new GUID. This is used as
        /// the correlation part of the visible token.
        /// </summary>
        private static string CreateErrorToken()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
        }
        /// <summary>
        /// Builds the code part of the token: a lead from UiStrings, a category prefix, a dash, and
        /// up to 6 ASCII letters or digits of the operation name, upper-cased. Example: Posting
        /// with "Save_Invoice-2" keeps "SaveInvoice2", takes "SaveIn", and yields the lead followed
        /// by POST-SAVEIN.
        /// </summary>
        private static string GetCode(DaqiqErrorCategory category, string operationName)
        {
            string prefix;
            switch (category)
            {
                case DaqiqErrorCategory.Printing:
                    prefix = UiStrings.PrintingCodePrefix();
                    break;
                case DaqiqErrorCategory.Posting:
                    prefix = "POST";
                    break;
                case DaqiqErrorCategory.Inventory:
                    prefix = "STK";
                    break;
                case DaqiqErrorCategory.Currency:
                    prefix = "CUR";
                    break;
                case DaqiqErrorCategory.Database:
                    prefix = "DB";
                    break;
                case DaqiqErrorCategory.Concurrency:
                    prefix = "CONC";
                    break;
                case DaqiqErrorCategory.Validation:
                    prefix = "VAL";
                    break;
                case DaqiqErrorCategory.Business:
                    prefix = "BUS";
                    break;
                case DaqiqErrorCategory.Ui:
                    prefix = "UI";
                    break;
                case DaqiqErrorCategory.Accounting:
                    prefix = "ACC";
                    break;
                case DaqiqErrorCategory.Security:
                    prefix = "SEC";
                    break;
                case DaqiqErrorCategory.Reporting:
                    prefix = "RPT";
                    break;
                default:
                    prefix = "ERR";
                    break;
            }

            // A name with no ASCII letters or digits, such as an all-Arabic operation name,
            // produces an empty string here. The check below replaces that with OP.
            var operation = string.IsNullOrWhiteSpace(operationName)
                ? "OP"
                : new string(operationName.Where(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')).Take(6).ToArray()).ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(operation))
            {
                operation = "OP";
            }

            return UiStrings.ErrorCodeLead() + prefix + "-" + operation;
        }

        /// <summary>
        /// Code plus a fresh correlation token. It is used where the entry is only traced and not
        /// stored, so the token is not saved anywhere else.
        /// </summary>
        private static string FormatVisibleError(DaqiqErrorCategory category, string operationName)
        {
            var code = GetCode(category, operationName);
            var token = CreateErrorToken();
            return code + "-" + token;
        }

        /// <summary>
        /// True as soon as any character falls in the Unicode Arabic block or the Arabic Supplement
        /// block. A single Arabic letter in otherwise Latin text is enough.
        /// </summary>
        private static bool LooksLikeArabic(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            for (var index = 0; index < value.Length; index++)
            {
                var character = value[index];
                if ((character >= 0x0600 && character <= 0x06FF) || (character >= 0x0750 && character <= 0x077F))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Counts characters in the two Arabic blocks against ASCII letters; digits, spaces and
        /// punctuation count for neither. Example: 10 Arabic and 25 Latin letters gives false. 12
        /// and 12 gives true, because ties favour Arabic, but there must be at least one Arabic
        /// character.
        /// </summary>
        private static bool IsMostlyArabic(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            var arabicCount = 0;
            var latinCount = 0;
            for (var index = 0; index < value.Length; index++)
            {
                var character = value[index];
                if ((character >= 0x0600 && character <= 0x06FF) || (character >= 0x0750 && character <= 0x077F))
                {
                    arabicCount++;
                }
                else if ((character >= 'a' && character <= 'z') || (character >= 'A' && character <= 'Z'))
                {
                    latinCount++;
                }
            }
            return arabicCount > 0 && arabicCount >= latinCount;
        }

        /// <summary>
        /// Case-insensitive substring test for any of the keywords. Blank keywords are skipped, and
        /// a blank value or a null list gives false.
        /// </summary>
        private static bool ContainsKeyword(string value, params string[] keywords)
        {
            if (string.IsNullOrWhiteSpace(value) || keywords == null)
            {
                return false;
            }

            foreach (var keyword in keywords)
            {
                if (!string.IsNullOrWhiteSpace(keyword) && value.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds the case-insensitive token set that PopulateEntryMetadata matches code-like
        /// keywords against. Each chunk between non-identifier characters is added whole, and so is
        /// each of its boundary-split parts.
        /// </summary>
        private static HashSet<string> GetErrorTokens(string value)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(value))
            {
                return result;
            }
            foreach (var chunk in TokenSplitPattern.Split(value))
            {
                if (chunk.Length == 0)
                {
                    continue;
                }
                result.Add(chunk);
                foreach (var part in CamelBoundaryPattern.Split(chunk))
                {
                    if (part.Length > 0)
                    {
                        result.Add(part);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// A keyword made only of letters and digits that the boundary pattern does not split. Such
        /// keywords are matched as whole tokens instead of substrings. Arabic keywords are excluded
        /// up front and always use substring search.
        /// </summary>
        private static bool IsPlainCodeToken(string keyword)
        {
            if (string.IsNullOrEmpty(keyword) || LooksLikeArabic(keyword))
            {
                return false;
            }
            for (var characterIndex = 0; characterIndex < keyword.Length; characterIndex++)
            {
                if (!char.IsLetterOrDigit(keyword[characterIndex]))
                {
                    return false;
                }
            }
            return !CamelBoundaryPattern.IsMatch(keyword);
        }

        /// <summary>
        /// Plain code tokens must equal a whole token, so a keyword cannot fire from inside a
        /// longer identifier. All other keywords, including ones with spaces, punctuation or
        /// Arabic, use ContainsKeyword against the full text.
        /// </summary>
        private static bool ContainsErrorKeyword(string value, HashSet<string> tokens, params string[] keywords)
        {
            if (keywords == null)
            {
                return false;
            }
            foreach (var keyword in keywords)
            {
                if (string.IsNullOrWhiteSpace(keyword))
                {
                    continue;
                }
                if (IsPlainCodeToken(keyword) ? tokens != null && tokens.Contains(keyword) : ContainsKeyword(value, keyword))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The text that PopulateEntryMetadata classifies: non-blank context fields and both
        /// messages joined with a separator. Keywords can therefore match in operation names and
        /// form names as well as in messages.
        /// </summary>
        private static string BuildLogText(DaqiqErrorLogEntry entry)
        {
            if (entry == null)
            {
                return string.Empty;
            }
            return string.Join(" › ", new[]
            {
                entry.OperationName,
                entry.SourceForm,
                entry.SourceService,
                entry.EntityName,
                entry.UserMessage,
                entry.TechnicalMessage,
                entry.Exception?.Message
            }.Where(s => !string.IsNullOrWhiteSpace(s)));
        }

        /// <summary>
        /// Texts that report a non-failure outcome. When found, PopulateEntryMetadata can demote
        /// the entry to Info.
        /// </summary>
        private static bool LooksLikeFalseAlarmSuccess(string text)
        {
            return ContainsKeyword(text, "Operation completed without error", "Accounting already posted earlier", "Zero amount skipped", "Publish complete:");
        }

        /// <summary>
        /// Treats as benign: user cancellations, disposed-object errors whose text points at a data
        /// adapter or table, and texts that name schema-update or already-posted operations.
        /// </summary>
        private static bool IsBenignFailure(string message, Exception exception)
        {
            if (IsUserCancellation(exception))
            {
                return true;
            }

            if (exception is ObjectDisposedException
                && ContainsKeyword(message, "_da.", "DataAdapter", "ObjectDisposedException", "_dt.", UiStrings.DisposedAdapterKeyword()))
            {
                return true;
            }

            return ContainsKeyword(message, "Publish complete:", "UpdateDatabaseSchema", "UpdateTableDa", "DatabaseAccess.RunSql", "ALTER TABLE", "Accounting already posted earlier");
        }

        /// <summary>
        /// Raises severity only, never lowers it. This relies on the severity enum's numeric order
        /// running from Info up to Critical, as the comparisons throughout this class assume.
        /// </summary>
        private static void UpgradeSeverityIfNeeded(DaqiqErrorLogEntry entry, DaqiqErrorSeverity severity)
        {
            if (entry != null && entry.Severity < severity)
            {
                entry.Severity = severity;
            }
        }

        /// <summary>
        /// Default user text per category. Ui and unlisted categories also depend on severity:
        /// below Error they get the milder message. ToUserFriendlyMessage always asks at Warning
        /// level, so it gets the milder one.
        /// </summary>
        private static string GetCategoryFallbackMessage(DaqiqErrorCategory category, DaqiqErrorSeverity severity)
        {
            switch (category)
            {
                case DaqiqErrorCategory.Database:
                    return "لم تكتمل حفظ البيانات. راجع قاعدة البيانات أو أعد المحاولة.";
                case DaqiqErrorCategory.Posting:
                    return "لم يتم ترحيل القيد المحاسبي. راجع اتصال قاعدة البيانات والعمليات المحاسبية.";
                case DaqiqErrorCategory.Inventory:
                    return "لم يتم تحديث رصيد المخزون. راجع البيانات والاتصال بقاعدة البيانات.";
                case DaqiqErrorCategory.Currency:
                    return "لم تكتمل عملية العملة. راجع إعدادات الأسعار والعملات.";
                case DaqiqErrorCategory.Concurrency:
                    return "تعذر إكمال العملية لأن السجل تغيّر أثناء التنفيذ. أعد المحاولة بعد التحديث.";
                case DaqiqErrorCategory.Security:
                    return "لا توجد صلاحية كافية لتنفيذ هذه العملية. راجع اسم المستخدم أو المجموعة.";
                case DaqiqErrorCategory.Printing:
                    return UiStrings.PrintingFallbackMessage();
                case DaqiqErrorCategory.Reporting:
                    return "لم يكتمل تجهيز الطباعة أو التقرير.";
                case DaqiqErrorCategory.Accounting:
                    return "لم تكتمل عملية محاسبية. راجع الحسابات والعملية المرتبطة.";
                case DaqiqErrorCategory.Validation:
                    return "راجع البيانات المدخلة ثم أعد المحاولة.";
                case DaqiqErrorCategory.Ui:
                    if (severity < DaqiqErrorSeverity.Error)
                    {
                        return DaqiqUiGuardDefaultMessage;
                    }
                    return UiStrings.UiErrorFallbackMessage();
                default:
                    if (severity < DaqiqErrorSeverity.Error)
                    {
                        return UiStrings.GeneralWarningFallbackMessage();
                    }
                    return "حدث خطأ أثناء تنفيذ العملية.";
            }
        }

        /// <summary>
        /// Fills in an entry's category, severity and user message from its text before it is
        /// stored. Steps run in this order: reclassify database exceptions, guess a category for
        /// General entries, demote expected outcomes, then raise severity for real failures.
        /// Changing the order changes which rule wins.
        /// </summary>
        private static void PopulateEntryMetadata(DaqiqErrorLogEntry entry)
        {
            if (entry == null)
            {
                return;
            }

            var text = BuildLogText(entry);
            var isExpected = LooksLikeFalseAlarmSuccess(entry.UserMessage) || LooksLikeFalseAlarmSuccess(text) || IsBenignFailure(text, entry.Exception);
            var hasException = entry.Exception != null;
            var structuralSeverity = entry.Severity >= DaqiqErrorSeverity.Error;
            var errorTokens = GetErrorTokens(text);
            // An exception that is, or wraps within four levels, a database exception moves the
            // entry to Database. This applies only from the General, Business, Ui or Integration
            // categories; more specific categories are kept.
            if (hasException && entry.Category != DaqiqErrorCategory.Database && IsDatabaseException(entry.Exception))
            {
                if (entry.Category == DaqiqErrorCategory.General || entry.Category == DaqiqErrorCategory.Business || entry.Category == DaqiqErrorCategory.Ui || entry.Category == DaqiqErrorCategory.Integration)
                {
                    entry.Category = DaqiqErrorCategory.Database;
                }
            }

            // Only General entries are re-categorised by keyword, and the first matching group
            // wins. Text that names both a deadlock and a posting method therefore becomes
            // Concurrency.
            if (entry.Category == DaqiqErrorCategory.General)
            {
                if (ContainsErrorKeyword(text, errorTokens, "Lock wait timeout", "Deadlock found", "Record has changed", "concurrency", "ConcurrencyVersion", "Stale"))
                {
                    entry.Category = DaqiqErrorCategory.Concurrency;
                }
                else if (ContainsErrorKeyword(text, errorTokens, "Cannot add or update a child row", "Cannot delete or update a parent row", "Duplicate entry", "Unknown column", "doesn't exist", "Data truncated", "Column count", "Table '", "out of range", "BatchCommand", "Cannot update DataSet", UiStrings.DatabaseKeywordTwelve()))
                {
                    entry.Category = DaqiqErrorCategory.Database;
                }
                else if (ContainsErrorKeyword(text, errorTokens, "PostOrderCreateMeddAcc", "PostDeleteMeddAcc", "PostMeddAcc", "PostHawlTransaction", "SubmitPayrollVoucher", "PublishTransaction"))
                {
                    entry.Category = DaqiqErrorCategory.Posting;
                }
                else if (ContainsErrorKeyword(text, errorTokens, "CurrentStock", "GetWantestItemAmount", "GetExpTransfer", "GetExpPOA", "StorageRef", "Negative stock", "NegativeStock", "ItemMovement", "StockQuantity"))
                {
                    entry.Category = DaqiqErrorCategory.Inventory;
                }
                else if (ContainsErrorKeyword(text, errorTokens, "CurrencyValue", "PClassPrice", "تخفيض", "الحد الأعلى", UiStrings.CurrencyKeywordFive(), UiStrings.CurrencyKeywordSix()))
                {
                    entry.Category = DaqiqErrorCategory.Currency;
                }
                else if (ContainsErrorKeyword(text, errorTokens, "UserName", "UserGroup", "MD1F8U3", "Unauthorized", "Access denied", UiStrings.SecurityKeywordSix(), UiStrings.SecurityKeywordSeven(), UiStrings.SecurityKeywordEight()))
                {
                    entry.Category = DaqiqErrorCategory.Security;
                }
                else if (ContainsErrorKeyword(text, errorTokens, "PrintVoucher", "SetPrintingData", "FattoraZein"))
                {
                    entry.Category = DaqiqErrorCategory.Printing;
                }
                else if (ContainsErrorKeyword(text, errorTokens, "DataSource", "DataMember", "RdlQuery", "RtlQuery"))
                {
                    entry.Category = DaqiqErrorCategory.Reporting;
                }
            }

            var businessReasonMessage = ContainsErrorKeyword(text, errorTokens, "مفتوحة في الفرع", "مفتوحة لكل الفروع", "معلقة من المحاسب", "غير مرحّلة", "غير مرحلة", "قيمة الإقفال", "قيمة الاقفال", "قيمة التخفيض أعلى", "حجز", "سند الصرف غير موجود", "لا يمكن تعديل", "لا يمكن الحذف", "SupplierRef1", "rdbOpen");
            // An expected outcome below Error becomes Info, and its user message is replaced by
            // the category fallback. That replaces any message the caller supplied. LogEntry then
            // only traces it.
            if (isExpected && !structuralSeverity)
            {
                entry.Severity = DaqiqErrorSeverity.Info;
                entry.UserMessage = GetCategoryFallbackMessage(entry.Category, entry.Severity);
                return;
            }

            var hasBusinessFailure = ContainsErrorKeyword(text, errorTokens,
                "returned false", "returned zero", "refused", "insufficient", "not enough",
                "BatchCommand", "Cannot update DataSet", "out of range", UiStrings.DatabaseKeywordTwelve(),
                "no linked entries", "operation is required", "target is required", "PostMeddAcc",
                "missing value", "Old stock entry not found", "Err_EmptyParameter",
                "GetExpTransfer", "GetExpPOA", "PostOrderCreateMeddAcc", "PostOrderCreateMeddAcc = -1",
                UiStrings.BusinessFailureKeywordOne(), UiStrings.BusinessFailureKeywordTwo(),
                "CurrencyValue", "PClassPrice", "تخفيض",
                "UserName", "Unauthorized", "MD1F8U3",
                UiStrings.BusinessFailureKeywordThree(), UiStrings.BusinessFailureKeywordFour(), UiStrings.BusinessFailureKeywordFive(),
                "PublishTransaction",
                UiStrings.BusinessFailureKeywordSix(), UiStrings.BusinessFailureKeywordSeven(), UiStrings.BusinessFailureKeywordEight(), UiStrings.BusinessFailureKeywordNine(),
                UiStrings.CurrencyKeywordFive(), UiStrings.SecurityKeywordSeven());

            // Severity is raised when the entry is not expected and either it is already Error or
            // above and has an exception or business-reason text, or it has an exception plus a
            // business-failure keyword. Example: a Warning with a database exception and "out of
            // range" in its text moves to Database and becomes Critical.
            if (!isExpected && ((structuralSeverity && (hasException || businessReasonMessage)) || (hasException && hasBusinessFailure)))
            {
                switch (entry.Category)
                {
                    case DaqiqErrorCategory.Database:
                    case DaqiqErrorCategory.Posting:
                    case DaqiqErrorCategory.Concurrency:
                        UpgradeSeverityIfNeeded(entry, hasBusinessFailure ? DaqiqErrorSeverity.Critical : DaqiqErrorSeverity.Error);
                        break;
                    case DaqiqErrorCategory.Inventory:
                    case DaqiqErrorCategory.Currency:
                    case DaqiqErrorCategory.Accounting:
                    case DaqiqErrorCategory.Security:
                        UpgradeSeverityIfNeeded(entry, hasBusinessFailure ? DaqiqErrorSeverity.Error : DaqiqErrorSeverity.Warning);
                        break;
                    case DaqiqErrorCategory.Printing:
                    case DaqiqErrorCategory.Reporting:
                        UpgradeSeverityIfNeeded(entry, DaqiqErrorSeverity.Warning);
                        break;
                    case DaqiqErrorCategory.Validation:
                        UpgradeSeverityIfNeeded(entry, DaqiqErrorSeverity.Warning);
                        break;
                    case DaqiqErrorCategory.Ui:
                        if (hasBusinessFailure) UpgradeSeverityIfNeeded(entry, DaqiqErrorSeverity.Error);
                        break;
                    case DaqiqErrorCategory.General:
                    case DaqiqErrorCategory.Business:
                    case DaqiqErrorCategory.Startup:
                    case DaqiqErrorCategory.Activation:
                    case DaqiqErrorCategory.Integration:
                        if (hasBusinessFailure) UpgradeSeverityIfNeeded(entry, DaqiqErrorSeverity.Error);
                        break;
                }
            }

            // Only fills a blank message. Entries built by the Log methods already carry a
            // default, so in practice this catches messages blanked elsewhere.
            if (string.IsNullOrWhiteSpace(entry.UserMessage))
            {
                entry.UserMessage = GetCategoryFallbackMessage(entry.Category, entry.Severity);
            }
        }

        /// <summary>
        /// True when the exception or one of its first three inner exceptions is a MySqlException
        /// or any ADO.NET DbException.
        /// </summary>
        private static bool IsDatabaseException(Exception ex)
        {
            var current = ex;
            for (var depth = 0; current != null && depth < 4; current = current.InnerException, depth++)
            {
                if (current is MySqlException || current is System.Data.Common.DbException)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Records an exception and returns the visible token. The return is empty for a null
        /// exception. In design time the entry is only traced. User-facing validations at Warning
        /// or above are only traced with a fresh token, so nothing is stored for them. Everything
        /// else becomes an entry with a redacted technical message and goes through LogEntry.
        /// </summary>
        public static string LogException(Exception ex, DaqiqErrorCategory category, string operationName, string sourceForm = null, string sourceService = null, string userMessage = null, string suggestedFix = null, string entityName = null, string entityRef = null, DaqiqErrorSeverity severity = DaqiqErrorSeverity.Error, string did = null, string why = null, string handlingAction = null)
        {
            if (ex == null)
            {
                return string.Empty;
            }

            if (IsDesignTime())
            {
                var designToken = FormatVisibleError(category, operationName);
                Trace.WriteLine("[خطأ_في_وضع_التصميم] " + designToken);
                Trace.WriteLine(RedactSecrets(ex.ToString()));
                return designToken;
            }

            // The severity test means a validation exception logged at Info still takes the full
            // LogEntry path.
            if (severity >= DaqiqErrorSeverity.Warning && IsUserFacingValidation(ex))
            {
                var expectedToken = FormatVisibleError(category, operationName);
                Trace.WriteLine("[تحقق_متوقع] " + expectedToken + " › " + (operationName ?? string.Empty) + " › " + RedactSecrets(ex.Message ?? string.Empty));
                return expectedToken;
            }

            var errorEntry = new DaqiqErrorLogEntry();
            errorEntry.Category = category;
            errorEntry.Severity = severity;
            errorEntry.OperationName = operationName;
            errorEntry.SourceForm = sourceForm;
            errorEntry.SourceService = sourceService;
            errorEntry.UserMessage = string.IsNullOrWhiteSpace(userMessage) ? "تعذر إكمال العملية." : userMessage;
            // What was done, why, and how it was handled stand in for the fix when none is given.
            errorEntry.SuggestedFix = suggestedFix ?? JoinHandlingNotes(did, why, handlingAction);
            errorEntry.EntityName = entityName;
            errorEntry.EntityRef = entityRef;
            errorEntry.Exception = ex;
            errorEntry.TechnicalMessage = RedactSecrets(ex.ToString());
            return LogEntry(errorEntry);
        }

        /// <summary>TryLogException under the parameter names the unit screen gives them, in the same order.</summary>
        public static void TryLogException(Exception ex, DaqiqErrorCategory category, string sourceContext, string formName, string activeRecordId, string recommendedAction, string tableName, string operationCode, string customerId, DaqiqErrorSeverity severity)
        {
            // Forwards every argument by position to the overload below with handlingAction set to
            // null, so each value lands in the parameter at the same position there.
            TryLogException(ex, category, sourceContext, formName, activeRecordId, recommendedAction, tableName, operationCode, customerId, severity, handlingAction: null);
        }

        /// <summary>
        /// Wrapper that never throws. A failure inside LogException is traced together with the
        /// original exception text, and no token is returned.
        /// </summary>
        public static void TryLogException(Exception ex, DaqiqErrorCategory category, string operationName, string sourceForm = null, string sourceService = null, string userMessage = null, string suggestedFix = null, string entityName = null, string entityRef = null, DaqiqErrorSeverity severity = DaqiqErrorSeverity.Error, string handlingAction = null)
        {
            try
            {
                LogException(ex, category, operationName, sourceForm, sourceService, userMessage, suggestedFix, entityName, entityRef, severity, handlingAction: handlingAction);
            }
            catch (Exception tryLogException)
            {
                var originalFailure = ex != null ? ex.ToString() : null;
                TraceIfNonCritical(UiStrings.TryLogExceptionOperation(), tryLogException, originalFailure ?? string.Empty);
            }
        }

        /// <summary>
        /// Trace-only record for failures that need no storage or UI. It never creates an entry, is
        /// not throttled, and ignores the severity argument.
        /// </summary>
        public static void LogNonCritical(Exception ex, string operationName, DaqiqErrorCategory category = DaqiqErrorCategory.General, string sourceForm = null, string sourceService = null, DaqiqErrorSeverity severity = DaqiqErrorSeverity.Info)
        {
            if (ex == null)
            {
                return;
            }
            var safeOperation = string.IsNullOrWhiteSpace(operationName) ? "Unknown" : operationName;
            Trace.WriteLine("[غير_حرج] " + safeOperation + " › " + category.ToString() + " › " + sourceForm + " › " + sourceService);
            Trace.WriteLine(RedactSecrets(ex.ToString()));
        }

        /// <summary>
        /// Builds a Warning entry with no exception. PopulateEntryMetadata has no exception and no
        /// Error-level severity to raise it with, so it stays below Error, and LogEntry only traces
        /// it. The returned token is therefore not stored in the file or the database.
        /// </summary>
        public static string LogWarning(string technicalMessage, DaqiqErrorCategory category, string operationName, string sourceForm = null, string sourceService = null, string userMessage = null, string suggestedFix = null, string entityName = null, string entityRef = null)
        {
            if (IsDesignTime())
            {
                var designToken = FormatVisibleError(category, operationName);
                Trace.WriteLine("[تحذير_وضع_التصميم] " + designToken);
                Trace.WriteLine(technicalMessage ?? string.Empty);
                return designToken;
            }

            var warningEntry = new DaqiqErrorLogEntry();
            warningEntry.Category = category;
            warningEntry.Severity = DaqiqErrorSeverity.Warning;
            warningEntry.OperationName = operationName;
            warningEntry.SourceForm = sourceForm;
            warningEntry.SourceService = sourceService;
            warningEntry.UserMessage = string.IsNullOrWhiteSpace(userMessage) ? "تعذر إكمال العملية." : userMessage;
            warningEntry.SuggestedFix = suggestedFix;
            warningEntry.EntityName = entityName;
            warningEntry.EntityRef = entityRef;
            warningEntry.TechnicalMessage = technicalMessage ?? string.Empty;
            return LogEntry(warningEntry);
        }

        /// <summary>
        /// Same path as LogWarning at Info level: the entry is classified, throttled and traced,
        /// but never written to the file or the queue.
        /// </summary>
        public static string LogInfo(string technicalMessage, DaqiqErrorCategory category, string operationName, string sourceForm = null, string sourceService = null, string userMessage = null)
        {
            if (IsDesignTime())
            {
                var designToken = FormatVisibleError(category, operationName);
                Trace.WriteLine("[معلومة_وضع_التصميم] " + designToken);
                Trace.WriteLine(technicalMessage ?? string.Empty);
                return designToken;
            }

            var infoEntry = new DaqiqErrorLogEntry();
            infoEntry.Category = category;
            infoEntry.Severity = DaqiqErrorSeverity.Info;
            infoEntry.OperationName = operationName;
            infoEntry.SourceForm = sourceForm;
            infoEntry.SourceService = sourceService;
            infoEntry.UserMessage = string.IsNullOrWhiteSpace(userMessage) ? "معلومة للمستخدم." : userMessage;
            infoEntry.TechnicalMessage = technicalMessage ?? string.Empty;
            return LogEntry(infoEntry);
        }

        /// <summary>
        /// Error-level entry without an exception. It stays at Error or above, so unless throttled
        /// it reaches both the log file and the database queue.
        /// </summary>
        public static string LogError(string technicalMessage, DaqiqErrorCategory category, string operationName, string sourceForm = null, string sourceService = null, string userMessage = null)
        {
            if (IsDesignTime())
            {
                var designToken = FormatVisibleError(category, operationName);
                Trace.WriteLine("[خطأ_في_وضع_التصميم] " + designToken);
                Trace.WriteLine(technicalMessage ?? string.Empty);
                return designToken;
            }

            var errorEntry = new DaqiqErrorLogEntry();
            errorEntry.Category = category;
            errorEntry.Severity = DaqiqErrorSeverity.Error;
            errorEntry.OperationName = operationName;
            errorEntry.SourceForm = sourceForm;
            errorEntry.SourceService = sourceService;
            errorEntry.UserMessage = string.IsNullOrWhiteSpace(userMessage) ? "تعذر إكمال العملية." : userMessage;
            errorEntry.TechnicalMessage = technicalMessage ?? string.Empty;
            return LogEntry(errorEntry);
        }

        /// <summary>
        /// Entries waiting for the database. Only LogEntry enqueues, and both the worker thread and
        /// FlushPending dequeue. TryDequeue hands each entry out once, so the two never insert the
        /// same entry twice.
        /// </summary>
        private static readonly ConcurrentQueue<DaqiqErrorLogEntry> _asyncLogQueue = new ConcurrentQueue<DaqiqErrorLogEntry>();
        /// <summary>
        /// Auto-reset, so each Set wakes the worker once. The worker also wakes every 3 seconds
        /// without a signal, so a missed Set only delays insertion.
        /// </summary>
        private static readonly AutoResetEvent _asyncLogSignal = new AutoResetEvent(false);
        private static Thread _asyncLogWorkerThread;
        private static bool _asyncLogWorkerInitialized;

        /// <summary>
        /// Starts the writer thread the first time an Error-level entry is queued. The flag is
        /// checked before and again inside the lock so only one thread is ever created. It is a
        /// background thread, so it does not keep the process alive; FlushPending exists to drain
        /// the queue before exit.
        /// </summary>
        private static void EnsureAsyncLogWorker()
        {
            if (_asyncLogWorkerInitialized)
            {
                return;
            }
            lock (_sync)
            {
                if (_asyncLogWorkerInitialized)
                {
                    return;
                }
                _asyncLogWorkerInitialized = true;
                _asyncLogWorkerThread = new Thread(ProcessAsyncLogQueue)
                {
                    IsBackground = true,
                    Name = "DaqiqErrorLogWriter",
                    Priority = ThreadPriority.BelowNormal
                };
                _asyncLogWorkerThread.Start();
            }
        }

        /// <summary>
        /// Runs for the life of the process. It waits up to 3000 ms for a signal, then drains the
        /// whole queue into the database. Errors are traced and the loop continues, so one bad
        /// entry cannot stop the writer.
        /// </summary>
        private static void ProcessAsyncLogQueue()
        {
            while (true)
            {
                try
                {
                    _asyncLogSignal.WaitOne(3000);
                    while (_asyncLogQueue.TryDequeue(out var entry))
                    {
                        InsertLogToDatabase(entry);
                    }
                }
                catch (Exception exception)
                {
                    DaqiqErrorHandling.TraceIfNonCritical("AsyncLogWriter", exception);
                }
            }
        }

        /// <summary>
        /// Length of the window during which identical non-critical entries are suppressed, counted
        /// from the first occurrence, not the latest.
        /// </summary>
        private const int ThrottleWindowSeconds = 30;
        /// <summary>
        /// Maps an entry signature to when its window started, how many repeats were suppressed,
        /// and the token returned for the first occurrence.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Tuple<DateTime, int, string>> _throttleMap = new ConcurrentDictionary<string, Tuple<DateTime, int, string>>();

        /// <summary>
        /// Returns true when an identical entry was logged less than 30 seconds before. The caller
        /// then reuses the earlier token instead of storing a duplicate. When a window has expired,
        /// suppressedCount reports how many were dropped in it. Critical entries are never
        /// throttled.
        /// </summary>
        private static bool ShouldThrottleLogging(DaqiqErrorLogEntry entry, string token, out int suppressedCount, out string originalToken)
        {
            suppressedCount = 0;
            originalToken = string.Empty;
            if (entry.Severity == DaqiqErrorSeverity.Critical)
            {
                return false;
            }

            try
            {
                // The signature is operation name, numeric severity, and the first 160 characters
                // of the technical message, or of the user message if there is none. The same
                // error from two different operations is therefore counted separately.
                var signature = entry.OperationName + "|" + ((int)entry.Severity) + "|"
                    + (entry.TechnicalMessage ?? entry.UserMessage ?? "اسم حدث").Substring(0, Math.Min(160, (entry.TechnicalMessage ?? entry.UserMessage ?? "اسم حدث").Length));
                var now = DateTime.UtcNow;
                var shouldThrottle = false;
                var seen = 0;
                var keptToken = string.Empty;
                // Example: first call adds a count of 0 and the call is not throttled. Three more
                // within 30 seconds each raise the count and return true with the first token. The
                // next call after the window resets the count and reports 3 suppressed, and
                // LogEntry prepends a repeat note.
                _throttleMap.AddOrUpdate(signature,
                    _ => Tuple.Create(now, 0, token ?? string.Empty),
                    (_, existing) =>
                    {
                        if ((now - existing.Item1).TotalSeconds < ThrottleWindowSeconds)
                        {
                            shouldThrottle = true;
                            keptToken = existing.Item3;
                            return Tuple.Create(existing.Item1, existing.Item2 + 1, existing.Item3);
                        }
                        seen = existing.Item2;
                        return Tuple.Create(now, 0, token ?? string.Empty);
                    });
                // Once more than 500 signatures accumulate, all windows are dropped at once.
                // Repeats in progress start over and their suppressed counts are lost.
                if (_throttleMap.Count > 500)
                {
                    _throttleMap.Clear();
                }
                suppressedCount = seen;
                originalToken = keptToken;
                return shouldThrottle;
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TraceIfNonCritical("ShouldThrottleLogging", ex);
                return false;
            }
        }

        /// <summary>
        /// The single pipeline for stored entries, returning the visible token formed from error
        /// code and correlation id. The order matters. Classification runs before redaction. Ids
        /// and the database key are fixed before throttling, so the token is known. Only Error and
        /// above reach the file and the queue.
        /// </summary>
        private static string LogEntry(DaqiqErrorLogEntry entry)
        {
            if (entry == null)
            {
                return string.Empty;
            }

            // Classification must run before redaction and before the throttle signature is built,
            // because it can rewrite the user message and severity that the signature and level
            // checks depend on.
            PopulateEntryMetadata(entry);
            entry.TechnicalMessage = RedactSecrets(entry.TechnicalMessage);
            entry.UserMessage = RedactSecrets(entry.UserMessage);
            var correlationId = string.IsNullOrWhiteSpace(entry.CorrelationId) ? CreateErrorToken() : entry.CorrelationId.Trim();
            var errorCode = string.IsNullOrWhiteSpace(entry.ErrorCode) ? GetCode(entry.Category, entry.OperationName) : entry.ErrorCode.Trim();
            entry.CorrelationId = correlationId;
            entry.ErrorCode = errorCode;
            // Captured at log time so the background insert can tell whether the active database
            // has changed since, and skip the insert if so.
            if (string.IsNullOrEmpty(entry.DatabaseKey))
            {
                entry.DatabaseKey = GetCurrentDatabaseKey();
            }

            var visibleToken = errorCode + "-" + correlationId;
            int suppressedCount;
            string originalTokenForLog;
            // A throttled call returns the first occurrence's token, so every user who hit the
            // same error within the window reports the same reference.
            if (ShouldThrottleLogging(entry, visibleToken, out suppressedCount, out originalTokenForLog))
            {
                return string.IsNullOrWhiteSpace(originalTokenForLog) ? visibleToken : originalTokenForLog;
            }

            if (suppressedCount > 0)
            {
                entry.TechnicalMessage = "[تكرار مكثف هذا الخطأ، قيد " + suppressedCount.ToString() + " حادثة مكررة خلال الدقائق الماضية]" + Environment.NewLine + (entry.TechnicalMessage ?? string.Empty);
            }

            // Info and Warning entries end here as a trace line. This is also why LogWarning and
            // LogInfo never reach the file or the database.
            if (entry.Severity < DaqiqErrorSeverity.Error)
            {
                Trace.WriteLine("[DaqiqErrorHandling." + entry.Severity.ToString() + "] " + (entry.OperationName ?? string.Empty) + " › " + visibleToken + " › " + entry.Category.ToString() + " › " + (entry.UserMessage ?? string.Empty) + " › " + (entry.TechnicalMessage ?? string.Empty));
                return visibleToken;
            }

            // The file is written synchronously before queuing, so the entry survives even if the
            // database insert fails or the process exits before the worker runs.
            AppendErrorToLogFile(entry, errorCode, correlationId);

            // The worker is started lazily, the entry is queued, and the signal wakes the worker
            // immediately instead of waiting for its 3-second timeout.
            EnsureAsyncLogWorker();
            _asyncLogQueue.Enqueue(entry);
            _asyncLogSignal.Set();
            return visibleToken;
        }

        /// <summary>
        /// Cached once resolved. TryWriteErrorLogFallback can repoint it to the fallback file after
        /// a failed write.
        /// </summary>
        private static string _errorLogPath;
        /// <summary>
        /// Threshold checked before each append. The rotated copy's full name is the current path
        /// with ".1.log" appended.
        /// </summary>
        private const long ErrorLogMaxBytes = 5L * 1024 * 1024; // 5 ميجابايت، عند تجاوزها يُنقل الملف الحالي إلى <اسم>.1.log (يفقد القديم الأسبق) ويبدأ ملف جديد.
        /// <summary>
        /// Set before the first fallback attempt, so the fallback file is tried at most once per
        /// process whatever the outcome.
        /// </summary>
        private static bool _errorLogFallbackTried;

        /// <summary>
        /// Resolves the log path once: a log folder under the common application data directory,
        /// else a log folder beside the executable, else a relative log folder. It checks the
        /// cache, then takes the file lock and checks again, so concurrent first calls agree on one
        /// path.
        /// </summary>
        private static string GetSharedErrorLogPath()
        {
            if (_errorLogPath != null)
            {
                return _errorLogPath;
            }
            lock (_errorFileSync)
            {
                if (_errorLogPath != null)
                {
                    return _errorLogPath;
                }
                string folder = null;
                try
                {
                    var commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    if (!string.IsNullOrWhiteSpace(commonData))
                    {
                        folder = Path.Combine(commonData, UiStrings.LogVendorFolder(), UiStrings.LogProductFolder(), "log");
                    }
                }
                catch (Exception ex)
                {
                    TraceIfNonCritical("GetSharedErrorLogPath", ex);
                }
                if (string.IsNullOrWhiteSpace(folder))
                {
                    try
                    {
                        folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
                    }
                    catch (Exception ex)
                    {
                        TraceIfNonCritical("GetSharedErrorLogFallback", ex);
                        folder = "log";
                    }
                }
                _errorLogPath = Path.Combine(folder, "error_log.log");
                return _errorLogPath;
            }
        }

        /// <summary>
        /// Appends a multi-line, human-readable block for the entry. Under the file lock it creates
        /// the folder, rotates when the file is over 5 MB, then appends in UTF-8 with a byte-order
        /// mark. Any failure falls back once to a per-user location.
        /// </summary>
        private static void AppendErrorToLogFile(DaqiqErrorLogEntry entry, string errorCode, string correlationId)
        {
            if (entry == null)
            {
                return;
            }

            // The line is built before the try, so the same text is available to the fallback
            // writer if the primary write fails.
            var line = UiStrings.LogEntryLead() + entry.OccurredAt.ToString("yyyy-MM-dd HH:mm:ss.fff") + " › " + entry.Severity.ToString() + " › " + errorCode + "-" + correlationId + UiStrings.LogEntryHeaderEnd() + Environment.NewLine
                + "قاعدة البيانات: " + (string.IsNullOrEmpty(entry.DatabaseKey) ? "—" : entry.DatabaseKey) + Environment.NewLine
                + "الفئة: " + entry.Category.ToString() + " • العملية: " + (entry.OperationName ?? string.Empty) + " • النموذج: " + (entry.SourceForm ?? string.Empty) + " • الخدمة: " + (entry.SourceService ?? string.Empty) + Environment.NewLine
                + "الرسالة للمستخدم: " + (entry.UserMessage ?? string.Empty) + Environment.NewLine
                + "الرسالة التقنية: " + (entry.TechnicalMessage ?? string.Empty) + Environment.NewLine + Environment.NewLine;
            try
            {
                var logFilePath = GetSharedErrorLogPath();
                var folder = Path.GetDirectoryName(logFilePath);
                lock (_errorFileSync)
                {
                    if (!string.IsNullOrWhiteSpace(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }

                    // Rotation keeps one previous file. An existing rotated copy is deleted before
                    // the current file is renamed, so at most about two size limits' worth of
                    // history remain.
                    var existing = new FileInfo(logFilePath);
                    if (existing.Exists && existing.Length > ErrorLogMaxBytes)
                    {
                        var rotated = logFilePath + ".1.log";
                        if (File.Exists(rotated))
                        {
                            File.Delete(rotated);
                        }
                        File.Move(logFilePath, rotated);
                    }

                    using (var writer = new StreamWriter(logFilePath, true, new UTF8Encoding(true)))
                    {
                        writer.Write(line);
                        writer.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TraceIfNonCritical("AppendErrorToLogFile", ex);
                TryWriteErrorLogFallback(line);
            }
        }

        /// <summary>
        /// Writes the line under the local application data folder, outside the file lock. On
        /// success it redirects the cached log path there, so later appends and rotation use the
        /// per-user file.
        /// </summary>
        private static void TryWriteErrorLogFallback(string line)
        {
            if (_errorLogFallbackTried)
            {
                return;
            }
            _errorLogFallbackTried = true;
            try
            {
                var localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrWhiteSpace(localData))
                {
                    return;
                }
                var folder = Path.Combine(localData, "4m.ssa.Web", "log");
                Directory.CreateDirectory(folder);
                var logPath = Path.Combine(folder, "error_log.log");
                using (var writer = new StreamWriter(logPath, true, new UTF8Encoding(true)))
                {
                    writer.Write(line);
                    writer.Flush();
                }
                lock (_errorFileSync)
                {
                    _errorLogPath = logPath;
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TraceIfNonCritical("TryWriteErrorLogFallback", ex);
            }
        }

        /// <summary>
        /// Builds an identifier for the configured database as "server:port-database", lower-cased.
        /// Example: server DB1, port 3306, database Sales gives "db1:3306-sales". It returns empty
        /// when no database is applied or the settings cannot be parsed.
        /// </summary>
        private static string GetCurrentDatabaseKey()
        {
            try
            {
                if (!DatabaseAccess.IsDatabaseApplied)
                {
                    return string.Empty;
                }
                var builder = new MySqlConnectionStringBuilder(global::App.AppSettingsStore.Default.DbPath, false);
                return (builder.Server + ":" + builder.Port.ToString() + "-" + builder.Database).ToLowerInvariant();
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TraceIfNonCritical("GetCurrentDatabaseKey", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Drains queued entries on the caller's thread until the queue is empty or the time limit
        /// passes. The limit is checked between inserts only, so one slow insert can overrun it. A
        /// negative timeout is clamped to 0, which still allows one insert when ElapsedMilliseconds
        /// reads 0.
        /// </summary>
        public static void FlushPending(int timeoutMilliseconds = 3000)
        {
            try
            {
                if (timeoutMilliseconds < 0)
                {
                    timeoutMilliseconds = 0;
                }
                var watch = Stopwatch.StartNew();
                while (watch.ElapsedMilliseconds <= timeoutMilliseconds && _asyncLogQueue.TryDequeue(out var entry))
                {
                    InsertLogToDatabase(entry);
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TraceIfNonCritical("FlushPending", ex);
            }
        }

        /// <summary>
        /// Writes one queued entry as a row in qsys_error_logs. The entry is dropped with a trace
        /// line when no database is applied, or when the entry's recorded database key differs from
        /// the current one. Insert errors are traced together with the technical message, and the
        /// entry is not retried.
        /// </summary>
        private static void InsertLogToDatabase(DaqiqErrorLogEntry entry)
        {
            if (entry == null)
            {
                return;
            }
            var correlationId = entry.CorrelationId;
            var errorCode = entry.ErrorCode;

            if (!DatabaseAccess.IsDatabaseApplied)
            {
                Trace.WriteLine("[خطأ_للتشخيص_فقط] " + errorCode + "-" + correlationId + " (لم يُسجَّل في قاعدة بيانات بسبب حالة عدم \"page.switchalert\")");
                return;
            }

            // Both keys must be non-empty to compare. An entry logged before any database was
            // applied has an empty key and is inserted into whatever database is current.
            var currentDatabaseKey = GetCurrentDatabaseKey();
            if (!string.IsNullOrEmpty(entry.DatabaseKey) && !string.IsNullOrEmpty(currentDatabaseKey)
                && !string.Equals(entry.DatabaseKey, currentDatabaseKey, StringComparison.OrdinalIgnoreCase))
            {
                Trace.WriteLine("[خطأ_للتشخيص_فقط] " + errorCode + "-" + correlationId + " (لم يُسجَّل في قاعدة بيانات بسبب مرور الوقت وتغيير قاعدة البيانات الحالية)");
                return;
            }

            try
            {
                var database = new DatabaseAccess();
                var bodyMessage = BuildLogMessageBody(entry, correlationId, errorCode);
                // Maps severity to a three-level number: 3 for Error and Critical, 2 for Warning,
                // 1 otherwise.
                var severity = entry.Severity >= DaqiqErrorSeverity.Error
                    ? (short)3
                    : (entry.Severity == DaqiqErrorSeverity.Warning ? (short)2 : (short)1);

                // The column list, the parameter-name list and the parameter objects are parallel
                // and must stay in the same order and length. AddColumn appends to all three
                // together for that reason.
                var columnNames = new List<string> { "device_id", "user_id", "data_send", "license_key", "ip", "MessageBody", "ip_address", "DeviceName", "`level`", "EventId", UiStrings.EntityNameColumn(), UiStrings.EntityRefColumn(), UiStrings.ReservedColumn(), "application_version", UiStrings.TraceIdColumn() };
                var parameterNames = new List<string> { "@device_id", "@user_id", "@data_send", "@license_key", "@ip", "@MessageBody", "@ip_address", "@DeviceName", "@level", "@EventId", UiStrings.EntityNameParameter(), UiStrings.EntityRefParameter(), UiStrings.ReservedParameter(), "@application_version", UiStrings.TraceIdParameter() };
                var parameters = new List<MySqlParameter>
                {
                    new MySqlParameter("@device_id", MySqlDbType.Int64) { Value = ClsMain.Instance.GetRefCode() },
                    new MySqlParameter("@user_id", MySqlDbType.Int32) { Value = global::App.AppSettings2.Default.CurrentUserID },
                    new MySqlParameter("@data_send", MySqlDbType.DateTime) { Value = DateTime.Now },
                    new MySqlParameter("@license_key", MySqlDbType.VarChar) { Value = ColumnPart(global::App.AppSettings2.Default.IdentifyingNumber ?? string.Empty, 64) },
                    new MySqlParameter("@ip", MySqlDbType.VarChar) { Value = ColumnPart(entry.UserMessage + " (" + errorCode + ")", 200) },
                    new MySqlParameter("@MessageBody", MySqlDbType.LongText) { Value = bodyMessage },
                    new MySqlParameter("@ip_address", MySqlDbType.VarChar) { Value = ColumnPart(global::App.AppSettings2.Default.MacAddress ?? string.Empty, 32) },
                    new MySqlParameter("@DeviceName", MySqlDbType.VarChar) { Value = ColumnPart(global::App.AppSettings2.Default.DeviceName ?? Environment.MachineName, 50) },
                    new MySqlParameter("@level", MySqlDbType.Int16) { Value = severity },
                    new MySqlParameter("@EventId", MySqlDbType.VarChar) { Value = ColumnPart(entry.OperationName ?? string.Empty, 100) },
                    new MySqlParameter(UiStrings.EntityNameParameter(), MySqlDbType.VarChar) { Value = (object)ColumnPart(entry.EntityName, 100) ?? DBNull.Value },
                    new MySqlParameter(UiStrings.EntityRefParameter(), MySqlDbType.VarChar) { Value = (object)ColumnPart(entry.EntityRef, 100) ?? DBNull.Value },
                    new MySqlParameter(UiStrings.ReservedParameter(), MySqlDbType.VarChar) { Value = DBNull.Value },
                    new MySqlParameter("@application_version", MySqlDbType.VarChar) { Value = ColumnPart(RalveDor.AppClasses.SystemTools.AppVersionInfo.Version, 50) },
                    new MySqlParameter(UiStrings.TraceIdParameter(), MySqlDbType.VarChar) { Value = ColumnPart(correlationId, 64) }
                };

                // Every AddColumn call extends all three lists, so the INSERT built below always
                // has matching column and value counts.
                AddColumn(columnNames, parameterNames, parameters, "Reference_Code", "@Reference_Code", MySqlDbType.VarChar, ColumnPart(errorCode, 50));
                AddColumn(columnNames, parameterNames, parameters, "App_Id", "@App_Id", MySqlDbType.VarChar, ColumnPart(correlationId, 50));
                AddColumn(columnNames, parameterNames, parameters, "categories", "@categories", MySqlDbType.VarChar, ColumnPart(entry.Category.ToString(), 50));
                AddColumn(columnNames, parameterNames, parameters, "severity", "@severity", MySqlDbType.VarChar, ColumnPart(entry.Severity.ToString(), 30));
                AddColumn(columnNames, parameterNames, parameters, "user_message", "@user_message", MySqlDbType.LongText, entry.UserMessage ?? string.Empty);
                AddColumn(columnNames, parameterNames, parameters, "technical_message", "@technical_message", MySqlDbType.LongText, entry.TechnicalMessage ?? string.Empty);
                AddColumn(columnNames, parameterNames, parameters, "suggested_fix", "@suggested_fix", MySqlDbType.LongText, (object)entry.SuggestedFix ?? DBNull.Value);
                AddColumn(columnNames, parameterNames, parameters, "source_form", "@source_form", MySqlDbType.VarChar, (object)ColumnPart(entry.SourceForm, 150) ?? DBNull.Value);
                AddColumn(columnNames, parameterNames, parameters, "source_service", "@source_service", MySqlDbType.VarChar, (object)ColumnPart(entry.SourceService, 150) ?? DBNull.Value);
                AddColumn(columnNames, parameterNames, parameters, "exception_type", "@exception_type", MySqlDbType.VarChar, (object)ColumnPart(entry.OperationName, 150) ?? DBNull.Value);

                // Values travel only as parameters. The table and column names come from the fixed
                // lists above and the UiStrings providers.
                var sql = "INSERT INTO `qsys_error_logs` (" + string.Join(", ", columnNames) + ") VALUES (" + string.Join(", ", parameterNames) + ");";

                database.RunSql(sql, parameters.ToArray());
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TraceIfNonCritical("InsertLogToDatabase", ex, entry.TechnicalMessage ?? string.Empty);
            }
        }

        /// <summary>
        /// Adds a column, its placeholder and a typed parameter in one step. A null value is stored
        /// as DBNull.
        /// </summary>
        private static void AddColumn(List<string> columnNames, List<string> parameterNames, List<MySqlParameter> parameters, string columnName, string parameterName, MySqlDbType mySqlDbType, object value)
        {
            columnNames.Add(columnName);
            parameterNames.Add(parameterName);
            parameters.Add(new MySqlParameter(parameterName, mySqlDbType) { Value = value ?? DBNull.Value });
        }

        /// <summary>
        /// Cuts a value to its first maxLength characters to fit the column width. Null, empty and
        /// short values are returned unchanged, so a null stays null for the ?? DBNull.Value checks
        /// in the callers.
        /// </summary>
        private static string ColumnPart(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value) || maxLength <= 0 || value.Length <= maxLength)
            {
                return value;
            }
            return value.Substring(0, maxLength);
        }

        /// <summary>
        /// Builds the long-text body stored with the row. Each label line carries its value, and
        /// blank results are dropped. Labels are never blank, so a label line stays even when its
        /// value is empty; only a blank technical message line disappears.
        /// </summary>
        private static string BuildLogMessageBody(DaqiqErrorLogEntry entry, string correlationId, string errorCode)
        {
            var lines = new List<string>
            {
                "رمز الخطأ: " + errorCode,
                "مرجع الارتباط: " + correlationId,
                string.Format("الفئة: {0}", entry.Category),
                string.Format("الشدة: {0}", entry.Severity),
                "العملية: " + entry.OperationName,
                "النموذج: " + entry.SourceForm,
                "الخدمة: " + entry.SourceService,
                "الكيان: " + entry.EntityName,
                "مرجع الكيان: " + entry.EntityRef,
                "الرسالة للمستخدم: " + entry.UserMessage,
                "الحل المقترح: " + entry.SuggestedFix,
                UiStrings.LogBodyDeviceLine(),
                entry.TechnicalMessage ?? string.Empty
            };
            return string.Join(Environment.NewLine, lines.Where(l => !string.IsNullOrWhiteSpace(l)));
        }

        /// <summary>
        /// Shows a message to the user. It trims it to 1500 characters, and for Error or above with
        /// no token it logs a new Error entry so the user still gets a reference. Info uses the
        /// plain alert, Warning the validation alert, and every other severity the error alert.
        /// With no UI object available it falls back to a message box.
        /// </summary>
        public static void PresentToUser(ClsMain ui, string userMessage, string errorToken, DaqiqErrorSeverity severity = DaqiqErrorSeverity.Error, bool requiresUserAction = false, bool showDetails = false)
    {
            if (IsDesignTime())
            {
                Trace.WriteLine("[تنبيه_المستخدم_وضع_التصميم] " + userMessage + " › " + errorToken);
                return;
            }

            // Error-level messages, or those that need action or details, must be shown. For
            // these, a null ui goes straight to the message box instead of the shared ClsMain
            // instance.
            var mustPresent = severity >= DaqiqErrorSeverity.Error || requiresUserAction || showDetails;
            var visibleMessage = string.IsNullOrWhiteSpace(userMessage) ? "تعذر إكمال العملية." : userMessage;
            if (visibleMessage.Length > 1500)
            {
                visibleMessage = visibleMessage.Substring(0, 1500) + "…";
            }

            // LogError is Error level, so this creates a stored entry, Ui category, whose token is
            // then appended to the message shown.
            if (string.IsNullOrWhiteSpace(errorToken) && severity >= DaqiqErrorSeverity.Error)
            {
                errorToken = LogError("بلاغ خدمة بدون بيانات تشخيص: " + visibleMessage, DaqiqErrorCategory.Ui, "تنبيه_بدون_تشخيص", null, null, visibleMessage);
            }

            var finalMessage = visibleMessage;
            if (!string.IsNullOrWhiteSpace(errorToken))
            {
                finalMessage += Environment.NewLine + "رمز البلاغ: " + errorToken;
            }

            // Only low-severity, optional messages pick up the shared instance. If that is also
            // null, the message box below still shows them.
            if (ui == null && !mustPresent)
            {
                ui = ClsMain.Instance;
            }

            if (ui == null)
            {
                var messageBoxIcon = severity == DaqiqErrorSeverity.Warning ? MessageBoxIcon.Warning : severity == DaqiqErrorSeverity.Info ? MessageBoxIcon.Information : MessageBoxIcon.Error;
                MessageBox.Show(finalMessage, "دقيق", MessageBoxButtons.OK, messageBoxIcon);
                return;
            }

            switch (severity)
            {
                case DaqiqErrorSeverity.Info:
                    ui.ShowAlert(finalMessage);
                    break;
                case DaqiqErrorSeverity.Warning:
                    ui.ShowValidationAlert(finalMessage);
                    break;
                default:
                    ui.ShowErrorAlert(finalMessage);
                    break;
            }
        }

        /// <summary>
        /// Runs an action and returns true on success; a null action also counts as success. On
        /// failure a user-facing validation is shown as a Warning with no log entry. Any other
        /// exception is logged with the given category and severity, and the caller's userMessage
        /// is shown with the token; that message is not derived from the exception.
        /// </summary>
        public static bool SafeExecute(Action action, ClsMain ui, DaqiqErrorCategory category, string operationName, string sourceForm, string userMessage, string suggestedFix = null, bool requiresUserAction = false, DaqiqErrorSeverity severity = DaqiqErrorSeverity.Error)
        {
            try
            {
                if (action != null)
                {
                    action();
                }

                return true;
            }
            catch (Exception ex)
            {
                // The warning text comes from ToUserFriendlyMessage with the Validation category.
                // userMessage is used only if the exception's own text cannot be shown.
                if (IsUserFacingValidation(ex))
                {
                    var guardMessage = ToUserFriendlyMessage(ex, userMessage, DaqiqErrorCategory.Validation);
                    PresentToUser(ui, guardMessage, null, DaqiqErrorSeverity.Warning, requiresUserAction);
                    return false;
                }
                var token = LogException(ex, category, operationName, sourceForm, null, userMessage, suggestedFix, null, null, severity);
                PresentToUser(ui, userMessage, token, severity, requiresUserAction);
                return false;
            }
        }

    }
}
