/*
 * ClsMain is a process-wide helper reached through Instance, and its private constructor runs
 * once, when Instance is first read. The constructor configures an alert control and registers the
 * global exception handlers a single time. Alert text passes through redaction helpers before
 * DaqiqNotificationService shows it. Those helpers check for Arabic characters, stack-frame lines,
 * exception type names and marker words, and they log the raw text through DaqiqErrorHandling
 * whenever they replace or strip it. The export and report methods check permissions, choose a
 * format and template, build a report context from the grid and form, and hand the work to the
 * print-center services; their failures come back to the user through the same alert path.
 * GetRefCode and LogAction touch the database only when ClsDb.IsDatabaseApplied is set, and
 * GetRefCode serializes its callers on a static lock that guards a shared counter.
 */
using System;
using System.IO;
using System.Text;
using DevExpress.XtraReports.UI;

using DevExpress.XtraBars.Alerter;
using DevExpress.XtraEditors;
using System.Windows.Forms;
using System.Data;
using MySql.Data.MySqlClient;
using DevExpress.XtraGrid;
using RalveDor.Properties;
using RalveDor.AppReports.Accounts;
using System.Collections.Generic;
using RalveDor.AppReborts;
using System.Drawing;

using RalveDor.AppForms.Sales;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using System.Text.RegularExpressions;
using App;
using System.Linq;
using static RalveDor.Classes.SystemRecord;
using System.Globalization;
using System.Threading.Tasks;
using System.Threading;
using System.Media;

namespace RalveDor.Classes
{
    public class ClsMain
    {
        // Formats the services print dates and amounts with (as DaqiqFormats.Date and its seven money decimals).
        public const string DateFormat = "yyyy/MM/dd";
        /// <summary>
        /// Groups thousands and shows up to seven optional decimals with no trailing zeros, so
        /// 1234.5 prints as "1,234.5" and 1000 prints as "1,000".
        /// </summary>
        public const string DecimalFormat = "#,0.#######";
        /// <summary>The date mask and grid date format of the report screens (the program's yyyy/MM/dd date form).</summary>
        public const string EditMask = "yyyy/MM/dd";
        public const string GDateFormat = "yyyy/MM/dd";
        /// <summary>The signed-in user's name (named by Account's delete guard).</summary>
        public static string UserName => Auth.CurrentUser?.UserName;

        // Grid column names the item card's unit grid and type lookup use; hidden, each is its own name.
        public const string cUnitQStart = nameof(cUnitQStart), cUnitCostPriceA = nameof(cUnitCostPriceA),
            cUnitCostPriceB = nameof(cUnitCostPriceB), cUnitCostPriceC = nameof(cUnitCostPriceC),
            cUnitImage = nameof(cUnitImage), cUnitConv = nameof(cUnitConv);

        /// <summary>The program's font family (item screens build their fonts from it).</summary>
        public static string MainFontFamily => RalveDor.AppClasses.SystemTools.MelroliaFontProvider.ResolvedFamily;

        /// <summary>Source name the item screens log their failures under; hidden, it is its own name.</summary>
        public const string LoggerName = nameof(LoggerName);
        // Lookup column/path names the sanad review names; their text was not shipped: each is its own name.
        public const string Language = nameof(Language), Const_Text_Field_ID = nameof(Const_Text_Field_ID), Const_Text_Field_Title = nameof(Const_Text_Field_Title);

        // Message-box captions the item barcode screen uses; hidden, each is its own name.
        public const string Str_Msg_Caption = nameof(Str_Msg_Caption), Str_Msg_Caption_Warning = nameof(Str_Msg_Caption_Warning);

        /// <summary>
        /// Nested holder classes whose cGetName constant is the holder's own class name, so it
        /// reads "ID" or "Name".
        /// </summary>
        public static class cIDs
        {
            public static class ID { public const string cGetName = nameof(ID); }
            public static class Name { public const string cGetName = nameof(Name); }
        }
        /// <summary>The stored type of a project cost center, as the cost-center form normalizes it.</summary>
        public const string COST_CENTER_PROJECT = "Project";

        /// <summary>Hidden messages named by the store form: each returns its own name.</summary>
        public const string ServerdisconnectMessage = nameof(ServerdisconnectMessage);
        public const string DatabaseErrorMessage = nameof(DatabaseErrorMessage);
        public const string OperationErrorMessage = nameof(OperationErrorMessage);

        /// <summary>
        /// The DevExpress alert control whose BeforeFormShow sizing and placement and hyperlink
        /// handler are wired in the constructor.
        /// </summary>
        private readonly AlertControl alertControl;

        // الرسائل القصيرة (تأكيد حفظ، تم الاستيراد)
        private const int ALERT_WIDTH_SMALL = 420;

        // الرسائل المتوسطة (تحقق، تحذير)
        private const int ALERT_WIDTH_MEDIUM = 520;

        // الرسائل الطويلة (أخطاء)
        private const int ALERT_WIDTH_LARGE = 640;

        // الارتفاع خفيف لتجنب القص
        private const int ALERT_MIN_HEIGHT = 110;

        // الهامش الآمن
        private const int ALERT_MARGIN = 10;

        /// <summary>
        /// Both collaborators are created on first use through the XClsDb and StandardPrintExport
        /// properties below, so building the singleton opens no database object and no print
        /// service.
        /// </summary>
        private ClsDb _xClsDb;
        private RalveDor.AppReports.Common.StandardGridPrintExportService _standardPrintExport;
        private ClsMain()
        {
            // Alerts close after 4000 ms unless pinned, grow to fit their content, and accept HTML
            // text, which is what lets a hyperlink raise HyperlinkClick.
            alertControl = new AlertControl
            {
                AutoHeight = true,
                AutoFormDelay = 4000,
                ShowCloseButton = true,
                ShowPinButton = true,
                AllowHtmlText = true
            };
            // Runs before every alert form appears and fixes its size and position; the form's own
            // layout is otherwise left to the control.
            alertControl.BeforeFormShow += (s, a) =>
            {
                var alertForm = a.AlertForm;
                Rectangle workingArea = Screen.PrimaryScreen.WorkingArea;

                // RTL
                alertForm.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
                // Text flows right-to-left, but the layout is not mirrored, so the close and pin
                // buttons keep their usual places.
                alertForm.RightToLeftLayout = false;

                // عرض متوسط ثابت دائماً
                int width = 340;
                // Height is at least 140 and at most a third of the working area; on a
                // 1040-pixel-high working area the cap is 346. Width is fixed at 340 and narrowed
                // only when the screen is less than 380 wide.
                int height = Math.Max(alertForm.Height, 140); // ارتفاع مناسب

                // لا يتجاوز حدود الشاشة
                if (width > workingArea.Width - 40)
                    width = workingArea.Width - 40;

                if (height > workingArea.Height / 3)
                    height = workingArea.Height / 3;

                alertForm.Size = new Size(width, height);

                // تعيين الموضع: فوق أكبر شبكة ظاهرة إن وُجدت، وإلا أسفل يمين الشاشة بهامش ثابت
                try
                {
                    // Picks the form to anchor on in this order: the visible form that holds
                    // focus, then Form.ActiveForm, then the last visible open form.
                    var openForms = Application.OpenForms.Cast<Form>()
                                                           .Where(f => !f.IsDisposed && f.Visible)
                                                           .ToList();
                    Form targetForm = openForms.LastOrDefault(f => f.ContainsFocus)
                                      ?? Form.ActiveForm
                                      ?? openForms.LastOrDefault();
                    // Of all nested controls on that form, only grids that are visible and larger
                    // than 200x100 are considered, and the one with the largest area wins; the
                    // area is computed in long to avoid int overflow.
                    var grid = targetForm == null ? null : All(targetForm).OfType<GridControl>()
                        .Where(g => g.Visible && g.Width > 200 && g.Height > 100)
                        .OrderByDescending(g => (long)g.Width * (long)g.Height)
                        .FirstOrDefault();
                    if (grid != null)
                    {
                        var screenPoint = grid.PointToScreen(Point.Empty);
                        // Centers the alert horizontally over the grid and sits it 12 pixels above
                        // the grid's bottom edge. A grid shorter than the alert gives a negative
                        // offset, so Math.Max keeps the alert's top at the grid's top instead.
                        int x = screenPoint.X + (grid.Width - alertForm.Width) / 2;
                        int y = screenPoint.Y + Math.Max(0, grid.Height - alertForm.Height - 12);
                        alertForm.Location = new Point(x, y);
                        return;
                    }
                }
                catch { }

                // Fallback when no grid qualifies or the search throws: the bottom-right corner of
                // the primary screen's working area, inset by ALERT_MARGIN on both axes.
                int rightX = workingArea.Right - alertForm.Width - ALERT_MARGIN;
                int rightY = workingArea.Bottom - alertForm.Height - ALERT_MARGIN;
                alertForm.Location = new Point(rightX, rightY);
            };
            alertControl.HyperlinkClick += alertControl1_HyperlinkClick;
            // Global handlers are hooked here because the Lazy singleton guarantees the
            // constructor runs once; the static flag inside the method adds a second guard.
            RegisterGlobalErrorHandlers();
        }    

        /// <summary>
        /// lockObject serializes GetRefCode, and counter is the rolling 0-999 offset that
        /// GetRefCode adds to its time-based fallback code.
        /// </summary>
        static object lockObject = new object();
        static int counter = 0;
        /// <summary>
        /// Lazy with its default thread-safety mode builds exactly one ClsMain even when several
        /// threads read Instance at once.
        /// </summary>
        private static readonly Lazy<ClsMain> _instance = new Lazy<ClsMain>(() => new ClsMain());
        public static ClsMain Instance => _instance.Value;

        /// <summary>
        /// Matches a line that, after optional leading spaces, starts with "at" in any case or with
        /// "في", followed by whitespace. Such lines are treated as stack frames and dropped, and an
        /// Arabic line that begins with that word and a space is dropped as well.
        /// </summary>
        private static readonly Regex StackFrameLinePattern = new Regex(@"^\s*(?i:at|في)\s", RegexOptions.Compiled);
        /// <summary>
        /// Matches a possibly dotted identifier ending in "Exception", such as
        /// System.InvalidOperationException, so the name can be cut out of a line while the rest of
        /// the line is kept.
        /// </summary>
        private static readonly Regex ClrTypeNamePattern = new Regex(@"(?:[A-Za-z_][A-Za-z0-9_]*\.)*[A-Za-z_][A-Za-z0-9_]*Exception", RegexOptions.Compiled);
        /// <summary>
        /// Static so that the handlers are attached once per process, whichever instance calls the
        /// registration.
        /// </summary>
        private static bool _globalErrorHandlersRegistered;

        /// <summary>
        /// رسالة بديلة تُعرض للمستخدم بدل أي نص/معرّف فني غير عربي قبل تصفية الشاشة.
        /// </summary>
        internal const string NonArabicFaultMessage = "تعذّر إكمال العملية بسبب خلل غير متوقع، ولم يُعرض نصّه لأنه تقني. أعد المحاولة، وإن تكرر فأبلغ الدعم برمز التتبع.";

        /// <summary>
        /// Created on first access; GetRefCode is its only user in this class.
        /// </summary>
        private ClsDb XClsDb => _xClsDb ?? (_xClsDb = new ClsDb());
        private RalveDor.AppReports.Common.StandardGridPrintExportService StandardPrintExport => _standardPrintExport ??
                                                                                               (_standardPrintExport = new RalveDor.AppReports.Common.StandardGridPrintExportService());

        /// <summary>
        /// يسجّل معالجات عامة في الطبقة الثابتة التي تشترك فيها كل شاشات واجهة Windows Forms: أي خطأ
        /// يصل المعالج دون إمساك محلي (<see cref="Application.ThreadException"/> لخيط واجهة المستخدم)
        /// أو لم يُلاحَظ داخل مهمة (<see cref="TaskScheduler.UnobservedTaskException"/>) أو تسبّب
        /// في استثناء غير معالج داخل AppDomain (<see cref="AppDomain.UnhandledException"/>) يُسجَّل في
        /// <c>system_logs</c> تقنيًا.
        /// </summary>
        private void RegisterGlobalErrorHandlers()
        {
            // A second call returns here, because adding the handlers again would log and alert
            // every error twice.
            if (_globalErrorHandlersRegistered)
            {
                return;
            }

            _globalErrorHandlersRegistered = true;

            Application.ThreadException += Application_ThreadException;
            // ExceptionObject may be something other than an Exception; it is wrapped in a new
            // Exception carrying its string form so that LogException always gets an exception.
            // Any failure while logging is swallowed so the handler itself cannot throw.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                try
                {
                    string id = DaqiqErrorHandling.LogException(
                        e.ExceptionObject as Exception ?? new Exception(Convert.ToString(e.ExceptionObject)),
                        DaqiqErrorCategory.Ui,
                        "استثناء غير معالج داخل دورة حياة AppDomain.",
                        null, BugReportWindow.DefaultTargetVersion, "مخالفة في مسار التطبيق الرئيسي",
                        null, null, null, DaqiqErrorSeverity.Critical);
                }
                catch (Exception)
                {
                    // لا يُرمى خطأ من داخل معالج خطأ جاهز.
                }
            };

            // Tasks whose exceptions nobody observed are logged once and then marked observed; a
            // cancellation is marked observed without being logged.
            TaskScheduler.UnobservedTaskException += (sender, e) =>
            {
                try
                {
                    // مهمة مُلغاة تُعدّ متوقعة وتُلاحَظ صراحة دون تسجيلها خطأً جديدًا في <c>system_logs</c>.
                    if (IsOperationCanceledChain(e.Exception))
                    {
                        e.SetObserved();
                        return;
                    }

                    // Logged under the Ui category with the same target hint as the other global
                    // handlers, but without the Critical severity that the AppDomain handler
                    // passes.
                    DaqiqErrorHandling.LogException(
                        e.Exception, DaqiqErrorCategory.Ui,
                        "مهمة غير مُلاحظة نفدت استثناءاتها دون لحظها.",
                        null, BugReportWindow.DefaultTargetVersion, "مخالفة في مسار التطبيق الرئيسي");
                    e.SetObserved();
                }
                catch (Exception)
                {
                    // If logging throws, the exception is still marked observed so it is not
                    // escalated; a failure of that call is ignored as well.
                    try
                    {
                        e.SetObserved();
                    }
                    catch (Exception)
                    {
                        // متجاهل.
                    }
                }
            };
        }

        /// <summary>
        /// يحدّد إن كان النص الكامل للاستثناء يذكر إلغاء عملية أو مهمة.
        /// </summary>
        private static bool IsOperationCanceledChain(Exception ex)
        {
            if (ex == null)
            {
                return false;
            }

            // Searches the full ToString text, which includes inner exceptions, so an
            // AggregateException that wraps a TaskCanceledException is matched as well. The match
            // is by name text, not by type, and any text mentioning either name counts.
            string text = ex.ToString();
            return text.IndexOf(nameof(OperationCanceledException), StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf(nameof(TaskCanceledException), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Lazily yields every descendant of root depth-first, each child before its own children;
        /// a null root yields nothing.
        /// </summary>
        private static IEnumerable<Control> All(Control root)
        {
            if (root == null)
            {
                yield break;
            }

            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control nested in All(child))
                {
                    yield return nested;
                }
            }
        }

        private void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            // Exceptions that DaqiqErrorHandling classifies as user-facing validation are shown as
            // a validation alert and not logged. Every other exception is logged and then shown as
            // a fixed generic error alert.
            try
            {
                // فشل تحقق متوقع: رسالة عربية للمستخدم دون تسجيله كخطأ تقني جديد في <c>system_logs</c>.
                if (DaqiqErrorHandling.IsUserFacingValidation(e.Exception))
                {
                    ShowValidationAlert(DaqiqErrorHandling.ToUserFriendlyMessage(e.Exception, category: DaqiqErrorCategory.Validation));
                    return;
                }

                DaqiqErrorHandling.LogException(
                    e.Exception, DaqiqErrorCategory.Ui, "استثناء غير معالج على خيط واجهة المستخدم.",
                    null, BugReportWindow.DefaultTargetVersion, "مخالفة في مسار التطبيق الرئيسي");
                ShowErrorAlert("تعذّر إكمال العملية بسبب خلل غير متوقع. تمت كتابة التفاصيل في سجل النظام تلقائيًا؛ أعد المحاولة، وإن تكرر فأبلغ الدعم.");
            }
            catch (Exception)
            {
                // If classifying, logging or alerting throws, a plain MessageBox shows the same
                // generic text; a failure even there is swallowed so the UI thread keeps running.
                try
                {
                    MessageBox.Show("تعذّر إكمال العملية بسبب خلل غير متوقع. تمت كتابة التفاصيل في سجل النظام تلقائيًا؛ أعد المحاولة، وإن تكرر فأبلغ الدعم.", "خطأ",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch (Exception)
                {
                    // متجاهل.
                }
            }
        }

        /// <summary>
        /// يصفّي المقاطع التقنية غير العربية داخل رسالة الخطأ قبل عرضها: سطور تبدأ بـ «في/at» (هدف التتبع)،
        /// وأسماء فئات الاستثناء، والسطور غير العربية التي تحمل علامات تقنية. يُرجع ما إن كان قد حُذف أي مقطع.
        /// </summary>
        /// <param name="message">نص الرسالة الخام.</param>
        /// <param name="showsForeignEvidence">مرفوع إلى صحيح إن كان النص الخام قد حُذف منه أي مقطع.</param>
        private static string SanitizeErrorEvidence(string message, out bool showsForeignEvidence)
        {
            // Null, empty or whitespace input is returned unchanged with the flag false.
            showsForeignEvidence = false;
            if (string.IsNullOrWhiteSpace(message))
            {
                return message;
            }

            var kept = new StringBuilder();
            // Normalizes the platform newline to '\n' first, so messages with CRLF and LF line
            // endings split into the same lines.
            foreach (var line in message.Replace(Environment.NewLine, "\n").Split('\n'))
            {
                if (StackFrameLinePattern.IsMatch(line))
                {
                    showsForeignEvidence = true;
                    continue;
                }
                // Strips exception type names but keeps the rest of the line. For example, "خطأ:
                // System.InvalidOperationException" becomes "خطأ: ", then trims to "خطأ", is kept,
                // and raises the flag.
                string withoutTypeNames = ClrTypeNamePattern.Replace(line, string.Empty);
                if (!string.Equals(withoutTypeNames, line, StringComparison.Ordinal))
                {
                    showsForeignEvidence = true;
                }
                // Trims spaces, tabs, colons, hyphens and the Arabic comma from both ends, so the
                // separator left behind by a removed type name disappears too.
                string trimmed = withoutTypeNames.Replace("\t", " ").Trim(' ', '\t', ':', '-', '،');

                // A line that was blank from the start is skipped silently; a line that only
                // became empty through stripping raises the flag.
                if (trimmed.Length == 0)
                {
                    if (line.Trim().Length > 0)
                    {
                        showsForeignEvidence = true;
                    }
                    continue;
                }
                // A line is kept if it has any Arabic character, or if it has none of the marker
                // words HasForeignEvidence looks for. Only a line with no Arabic that contains a
                // marker word is dropped and flagged.
                if (ContainsArabic(trimmed) || !HasForeignEvidence(trimmed))
                {
                    if (kept.Length > 0)
                    {
                        kept.Append(Environment.NewLine);
                    }
                    kept.Append(trimmed);
                    continue;
                }

                showsForeignEvidence = true;
            }

            // Kept lines are rejoined with the platform newline; the result can be empty when
            // every line was dropped.
            return kept.ToString().Trim();
        }

        /// <summary>
        /// يصفّي الرسالة قبل عرضها: النص العربي الخالي من المقاطع التقنية يُعاد كما هو، وإلا تُسجَّل
        /// الرسالة الخام في سجل النظام ويُعاد النص المصفّى أو البديل العربي مع معرّف السجل.
        /// </summary>
        /// <param name="message">نص الرسالة الخام.</param>
        /// <param name="displayMessage">البديل العربي عند تجريدٍ كاملٍ إن لم يبقَ أي نص عربي.</param>
        /// <param name="targetHint">هدف التتبع في سجل الخطأ.</param>
        /// <param name="showsForeignEvidence">مرفوع إن لم يحوِ النص الخام أي حرف عربي.</param>
        private static string RedactTrustSurface(string message, string displayMessage, string targetHint, out bool showsForeignEvidence)
        {
            // The out flag is raised only on the non-Arabic path. An Arabic message that lost
            // lines returns with the flag still false, so ShowValidationAlert chooses its style
            // only by whether any Arabic was present.
            showsForeignEvidence = false;
            if (string.IsNullOrWhiteSpace(message))
            {
                return displayMessage;
            }

            string sanitized;
            // With Arabic present, SanitizeErrorEvidence decides the outcome. If it removed
            // nothing, the message is returned as is and nothing is logged. If it removed
            // something, the stripped text is used, or displayMessage when nothing readable is
            // left.
            if (ContainsArabic(message))
            {
                sanitized = SanitizeErrorEvidence(message, out bool showsArabicNoise);
                if (!showsArabicNoise)
                {
                    return message;
                }
                if (string.IsNullOrWhiteSpace(sanitized))
                {
                    sanitized = displayMessage;
                }
            }
            else
            {
                // A message with no Arabic character at all is replaced entirely by
                // NonArabicFaultMessage, regardless of its content.
                sanitized = NonArabicFaultMessage;
                showsForeignEvidence = true;
            }

            // The raw message is logged with the text actually shown as its user-facing
            // counterpart; a blank targetHint falls back to a generic display-fault hint.
            string trustErrorId = DaqiqErrorHandling.LogError(
                "رسالة بخلفية غير عربية قبل البديل المُترجم: " + message,
                DaqiqErrorCategory.Ui,
                string.IsNullOrWhiteSpace(targetHint) ? "مخالفة في عرض رسالة للمستخدم" : targetHint,
                null, BugReportWindow.DefaultTargetVersion, sanitized);
            // When logging returned an id, it is appended on a new line after a record-id label.
            // For example, a non-Arabic message that logs as id X displays NonArabicFaultMessage
            // followed by a line ending in X.
            return string.IsNullOrWhiteSpace(trustErrorId)
                ? sanitized
                : sanitized + Environment.NewLine + "معرّف السجل: " + trustErrorId;
        }

        public void ShowValidationAlert(string message)
        {
            // The fallback text is shown only when an Arabic message loses every line during
            // sanitizing; an empty or whitespace message also returns it, without logging.
            string safeMessage = RedactTrustSurface(
                message,
                "البيانات المدخلة غير مكتملة أو غير صحيحة. راجع الحقول المميزة ثم أعد إكمال العملية.",
                "مخالفة في تنبيه تحقق للمستخدم",
                out bool showsForeignEvidence);
                    SystemSounds.Exclamation.Play();
            // A message that had no Arabic is shown as a warning for 10000 ms with the
            // high-priority icon; otherwise it is shown as a notice for 5000 ms.
            if (showsForeignEvidence)
            {
                ShowAlertWithImage("تحذير", safeMessage, ImageResources.icons8_high_priority_32, 10000);
            }
            else
            {
                ShowAlertWithImage("تنبيه", safeMessage, ImageResources.icons8_box_important_32, 5000);
            }
        }
        public void ShowErrorAlert(string message)
        {
            // Same redaction as ShowValidationAlert, but the flag is discarded, because every
            // error uses the warning title, icon and 10-second duration.
            string safeMessage = RedactTrustSurface(
                message,
                "تعذّر إكمال العملية بسبب خلل غير متوقع. تمت كتابة التفاصيل في سجل النظام تلقائيًا؛ أعد المحاولة، وإن تكرر فأبلغ الدعم.",
                "مخالفة في تنبيه خطأ للمستخدم",
                out _);
            SystemSounds.Exclamation.Play();
            ShowAlertWithImage("تحذير", safeMessage, ImageResources.icons8_high_priority_32, 10000);
        }

        /// <summary>
        /// Logs the raw exception in detail for developers and displays a clear Arabic
        /// notification to the user. The raw exception message is never shown directly.
        /// يسجّل التفاصيل الخام في السجل، ويعرض تنبيهاً عربياً واضحاً، ويُرجع معرّف الخطأ
        /// لإظهاره للمستخدم كمفتاح بحث في سجل النظام.
        /// </summary>
        /// <param name="ex">الاستثناء الخام.</param>
        /// <param name="operation">وصف العملية التي فشلت.</param>
        /// <param name="owner">نافذة تابعة للتنبيه.</param>
        /// <returns>معرّف التسجيل.</returns>
        public string ShowErrorAlert(Exception ex, string operation, Form owner = null)
        {
            // This overload takes the exception itself and leaves logging, display and the
            // returned record id entirely to DaqiqErrorHandling.ShowErrorAlert.
            return DaqiqErrorHandling.ShowErrorAlert(ex, operation, owner);
        }

        public void ShowAlert(string message)
        {
            SystemSounds.Asterisk.Play();
            // Information alerts use the lighter SanitizeForDisplay check, which looks only for
            // Arabic characters and does not strip stack lines or type names from Arabic text.
            ShowAlertWithImage("استعلام", SanitizeForDisplay(
                message,
                "مخالفة في تنبيه معلومات للمستخدم"), ImageResources.icons8_ok_35, 5000);
        }
        public void ShowAlertWarin(string message)
        {
            SystemSounds.Asterisk.Play();
            // Uses the warning title with the same OK icon as ShowAlert and stays for 7000 ms
            // instead of 5000.
            ShowAlertWithImage("تحذير", SanitizeForDisplay(
                message,
                "مخالفة في تنبيه تحذير للمستخدم"), ImageResources.icons8_ok_35, 7000);
        }

        /// <summary>
        /// تُرجع النص كما هو حال وجود حرف عربي فيه، وإلا تُسجّل الرسالة الخام في السجل العام
        /// وتُعرض رسالة عربية بديلة وحدها.
        /// </summary>
        private static string SanitizeForDisplay(string text, string targetHint)
        {
            // Null, empty or whitespace text passes through unchanged, as does any text that
            // contains at least one Arabic character; only the remaining text is logged as a
            // warning and replaced.
            if (string.IsNullOrWhiteSpace(text) || ContainsArabic(text))
            {
                return text;
            }

            DaqiqErrorHandling.LogWarning(
                "نص غير عربي قبل عرض دائرة طرفية: " + text,
                DaqiqErrorCategory.Ui, targetHint, null, BugReportWindow.DefaultTargetVersion, NonArabicFaultMessage);
            return NonArabicFaultMessage;
        }

        private void ShowAlertWithImage(string title, string message, Image image, int duration = 5000)
        {
            // Title, message and duration go to DaqiqNotificationService.Show; the image argument
            // is not passed on.
            DaqiqNotificationService.Show(title, message, duration);
        }

        private void alertControl1_HyperlinkClick(object sender, DevExpress.Utils.HyperlinkClickEventArgs e)
        {
            try
            {
                // A null link becomes a fixed placeholder, so the whitespace check below only
                // stops links that are empty or blank.
                string resolvedTarget = e.Link ?? "غير محدد";
                if (string.IsNullOrWhiteSpace(resolvedTarget))
                {
                    return;
                }

                // Opening the log viewer requires view rights on System_Settings_Logs; without
                // them the user gets a validation alert that names the target, and no window
                // opens.
                var permission = RalveDor.Permission.PermissionService.For(RalveDor.Permission.PermissionCatalog.System_Settings_Logs);
                if (permission == null || !permission.CanView)
                {
                    ShowValidationAlert("لا تملك صلاحية عرض سجل النظام لهدف: " + resolvedTarget);
                    return;
                }

                // The log window opens modeless and is given the link text as its target.
                RalveDor.AppForms.Settings.FrmSystemLogWpfHost f = new AppForms.Settings.FrmSystemLogWpfHost(resolvedTarget);
                f.Show();
            }
            catch (Exception ex)
            {
                // نعرض للمستخدم المعرّف فقط؛ أما التفاصيل فتذهب إلى السجل.
                string errorId = DaqiqErrorHandling.LogException(ex, DaqiqErrorCategory.Ui, "فشل فتح نافذة سجل النظام من تنبيه.", null, BugReportWindow.DefaultTargetVersion, "رابط سجل النظام في التنبيه");
                // The error id returned by LogException is appended to the alert so the user can
                // quote it.
                ShowErrorAlert("تعذّر فتح سجل النظام. تم كتابة التفاصيل في سجل النظام تلقائيًا؛ أعد المحاولة وأبلغ الدعم عند التكرار. معرّف الخطأ: " + errorId);
            }
        }




        #region TRUST-I7

        /// <summary>
        /// Checks the Arabic (U+0600 to U+06FF) and Arabic Supplement (U+0750 to U+077F) blocks. A
        /// single matching character is enough, so mostly-English text with one Arabic letter
        /// counts as Arabic.
        /// </summary>
        private static bool ContainsArabic(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            foreach (char c in value)
            {
                if ((c >= '\u0600' && c <= '\u06FF') || (c >= '\u0750' && c <= '\u077F'))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Looks for any of a fixed list of Arabic marker words as a case-insensitive substring;
        /// SanitizeErrorEvidence drops a non-Arabic line only when this returns true.
        /// </summary>
        private static bool HasForeignEvidence(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            return new[]
            {
               "رقم", "المعرفي", "سجل", "كود", "كوده",
               "بطاقة عمل", "المرجع", "كانت إضافة مرجع", "جديد", "معرف",
               "حفظ رقم", "كود صنف", "فيما الكود"
            }.Any(marker => value.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0);
        }
        #endregion 1


        /// <summary>
        /// Exports the grid to Excel, CSV or PDF. A caller that passes format skips the format
        /// dialog; a caller that also passes pdfTemplate skips the template dialog. A failed
        /// permission check, a cancelled dialog or a PDF export reporting false all return without
        /// any message.
        /// </summary>
        public void ExportToExel(
            string Name,
            GridControl Gc,
            XtraForm xFrm,
            string reportTitle = null, 
            string subTitle = null,
            DateTime? dateFrom = null,
            DateTime? dateTo = null,
            string footerNote = null,
            string baseCurrencyName = null,
            string documentCurrencyName = null,
            decimal? exchangeRate = null,
            bool? preferLandscape = null, 
            RalveDor.AppForms.WpfNative.DaqiqExportFormat? format = null,
            string reportKey = null,
            RalveDor.AppForms.WpfNative.DaqiqPrintTemplate? pdfTemplate = null,
            RalveDor.AppForms.WpfNative.DaqiqPrintTemplate defaultTemplate = RalveDor.AppForms.WpfNative.DaqiqPrintTemplate.Analytical,
            RalveDor.AppForms.WpfNative.DaqiqExportFormats formats = RalveDor.AppForms.WpfNative.DaqiqExportFormats.Grid,
            string permissionKey = null)
        {
            if (!RalveDor.Models.MelroliaPrintCenterService.EnsureCanExport(xFrm, permissionKey))
            {
                return;
            }

            // The title falls back to Name. The report key falls back to the form's Name, and is
            // null when there is no form name, which the dialogs receive as given.
            string title = string.IsNullOrWhiteSpace(reportTitle) ? Name : reportTitle;
            string resolvedReportKey = !string.IsNullOrWhiteSpace(reportKey)
                ? reportKey
                : (xFrm != null && !string.IsNullOrWhiteSpace(xFrm.Name) ? xFrm.Name : null);
            RalveDor.AppForms.WpfNative.DaqiqExportFormat selectedFormat;
            RalveDor.AppForms.WpfNative.DaqiqPrintTemplate selectedTemplate = defaultTemplate;
            if (!format.HasValue)
            {
                // The caller's formats are intersected with the Grid flag set; an empty
                // intersection falls back to all Grid formats, so the dialog never opens with no
                // choices.
                var allowedFormats = formats & RalveDor.AppForms.WpfNative.DaqiqExportFormats.Grid;
                if (allowedFormats == RalveDor.AppForms.WpfNative.DaqiqExportFormats.None)
                {
                    allowedFormats = RalveDor.AppForms.WpfNative.DaqiqExportFormats.Grid;
                }
                var choice = RalveDor.AppForms.WpfNative.DaqiqPrintChoiceDialog.AskExport(
                    xFrm,
                    defaultTemplate,
                    resolvedReportKey,
                    title,
                    new RalveDor.AppForms.WpfNative.DaqiqExportOptions
                    {
                        Formats = allowedFormats,
                        DefaultFormat = RalveDor.AppForms.WpfNative.DaqiqExportFormat.Excel,
                        TemplateForPdf = !pdfTemplate.HasValue
                    });
                if (choice.IsCancelled)
                {
                    return;
                }
                selectedFormat = choice.Format;
                // A pdfTemplate passed by the caller overrides the template picked in the dialog,
                // which is why TemplateForPdf asks for one only when none was passed.
                selectedTemplate = pdfTemplate ?? choice.Template;
            }
            else
            {
                selectedFormat = format.Value;
                if (selectedFormat == RalveDor.AppForms.WpfNative.DaqiqExportFormat.Pdf)
                {
                    if (pdfTemplate.HasValue)
                    {
                        selectedTemplate = pdfTemplate.Value;
                    }
                    else
                    {
                        // With PDF fixed by the caller and no template given, a template-only
                        // dialog is shown; cancelling it aborts the export.
                        var choice = RalveDor.AppForms.WpfNative.DaqiqPrintChoiceDialog.Ask(xFrm, defaultTemplate, resolvedReportKey, title);
                        if (choice.IsCancelled)
                        {
                            return;
                        }
                        selectedTemplate = choice.Template;
                    }
                }
            }
            // Any template other than Official is normalized to Analytical, so only those two
            // reach the file name suffix and the PDF cast below.
            if (selectedTemplate != RalveDor.AppForms.WpfNative.DaqiqPrintTemplate.Official)
            {
                selectedTemplate = RalveDor.AppForms.WpfNative.DaqiqPrintTemplate.Analytical;
            }

            bool pdfRequested = selectedFormat == RalveDor.AppForms.WpfNative.DaqiqExportFormat.Pdf;
            bool csvRequested = selectedFormat == RalveDor.AppForms.WpfNative.DaqiqExportFormat.Csv;
            string extension = pdfRequested ? ".pdf" : csvRequested ? ".csv" : ".xlsx";
            SaveFileDialog objFileDilog = new SaveFileDialog();
            objFileDilog.Title = "حفظ كـ";
            objFileDilog.Filter = pdfRequested ? "ملفات PDF (*.pdf)|*.pdf" : csvRequested ? "ملفات CSV (*.csv)|*.csv" : "ملفات الإكسل (*.xlsx)|*.xlsx";
            objFileDilog.DefaultExt = extension.Substring(1);
            objFileDilog.AddExtension = true;
            // The file name is the sanitized report title, or a fixed Arabic default, followed by
            // a hyphen and the local time as yyyyMMdd-HHmm, plus an Arabic "official" or
            // "analytical" suffix for PDFs. Name is not used as the file name.
            objFileDilog.FileName = SanitizeFileName(string.IsNullOrWhiteSpace(reportTitle) ? "حفظ كـ" : reportTitle.Trim()) + "-"
                + DateTime.Now.ToString("yyyyMMdd-HHmm", System.Globalization.CultureInfo.InvariantCulture)
                + (pdfRequested ? (selectedTemplate == RalveDor.AppForms.WpfNative.DaqiqPrintTemplate.Official ? "-رسمي" : "-تحليلي") : string.Empty);

            try
            {
                if (objFileDilog.ShowDialog(xFrm) != DialogResult.OK)
                {
                    return;
                }

                // Forces the extension that matches the chosen format even if the user typed a
                // different one, so the exporter always receives the expected file type.
                string savePath = Path.ChangeExtension(objFileDilog.FileName, extension);
                try
                {
                    if (!pdfRequested)
                    {
                        // Excel and CSV both go through ExportGridControl, which receives only the
                        // grid and the path.
                        RalveDor.Models.MelroliaPrintCenterService.ExportGridControl(Gc, savePath);
                    }
                    else
                    {
                        // When preferLandscape is null, orientation comes from
                        // ShouldExportLandscape on the grid's main GridView. The template enum is
                        // cast to ReportTemplate by its underlying numeric value.
                        bool exported = RalveDor.AppReports.Common.UnifiedGridReportHelper.ExportPdfToFileFromGrid(
                            xFrm,
                            Gc,
                            savePath,
                            Name,
                            title,
                            subTitle,
                            dateFrom,
                            dateTo,
                            preferLandscape ?? ShouldExportLandscape(Gc?.MainView as DevExpress.XtraGrid.Views.Grid.GridView),
                            footerNote,
                            baseCurrencyName,
                            documentCurrencyName,
                            exchangeRate,
                            null,
                            (RalveDor.AppReports.Common.StandardGridPrintExportService.ReportTemplate)selectedTemplate);
                        if (!exported)
                        {
                            return;
                        }
                    }

                    // The success box is shown only after a non-PDF export that did not throw, or
                    // a PDF export that returned true.
                    MessageBox.Show("تم تصدير الملف بنجاح", "تم", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    // Export failures are logged under Printing and shown as a fixed error alert;
                    // the outer finally still disposes the dialog.
                    RalveDor.Models.DaqiqErrorHandling.LogException(ex, RalveDor.Models.DaqiqErrorCategory.Printing, "تصدير الملف.", null, BugReportWindow.DefaultTargetVersion, "نافذة تصدير الملفات");
                    ShowErrorAlert("تعذّر تصدير الملف. تحقّق من توفر مساحة القرص والصلاحيات، ثم أعد المحاولة.");
                }
            }
            finally
            {
                objFileDilog?.Dispose();
            }
        }

        private static string SanitizeFileName(string value)
        {
            // Every character that Path.GetInvalidFileNameChars lists becomes '_'; null becomes an
            // empty name.
            string text = value ?? string.Empty;
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                text = text.Replace(invalid, '_');
            }
            return text;
        }



        public void LogAction(string title, string details, RecordLevel level, string operation, string entityName, string entityRef)
        {
            // Without an applied database, the call is a silent no-op.
            if (!ClsDb.IsDatabaseApplied)
            {
                return;
            }

            try
            {
                SystemRecord record = new SystemRecord();
                record.Insert(title, details, level, operation, entityName, entityRef);
            }
            catch (Exception ex)
            {
                // Insert failures are passed to TryLogException and not rethrown, so a failed
                // audit write never interrupts the operation being recorded.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, "تعذّر تسجيل الحدث في system_logs.", null, BugReportWindow.DefaultTargetVersion, "تسجيل عملية النظام", null, entityName, entityRef);
            }
        }

        public long GetRefCode()
        {
            // The lock makes the fallback counter update and the code choice atomic across
            // threads.
            lock (lockObject)
            {
                if (ClsDb.IsDatabaseApplied)
                {
                    try
                    {
                        // نقرأ قيمة auto_increment المتوقعة دون إدراج صف جديد.
                        object value = XClsDb.ExecuteScalar("SELECT CAST(AUTO_INCREMENT AS UNSIGNED) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name = 'auto_code' LIMIT 1;");
                        if (value != null && value != DBNull.Value)
                        {
                            // Reads the next AUTO_INCREMENT of the auto_code table without
                            // inserting a row; two callers that run before a row is inserted
                            // receive the same value. The unsigned value is masked with
                            // long.MaxValue to clear the sign bit, so the result is never
                            // negative.
                            long code = (long)(value is ulong ? (ulong)value : Convert.ToUInt64(value)) & long.MaxValue;
                            // A zero result, or any of the listed database, cast or timeout
                            // exceptions, falls through to the time-based code; other exception
                            // types propagate.
                            if (code > 0L)
                            {
                                return code;
                            }
                        }
                    }
                    catch (OverflowException)
                    {
                    }
                    catch (InvalidCastException)
                    {
                    }
                    catch (MySqlException)
                    {
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }

                // رمز احتياطي موجب مبني على الوقت وعدّاد دوّار.
                counter = (counter + 1) % 1000;
                // Current UTC ticks plus the rolling counter, so calls within the same tick differ
                // by 1 until the counter wraps after 1000 calls. The Math.Abs branch keeps the
                // result non-negative.
                long raw = DateTime.UtcNow.Ticks + counter;
                return raw > 0L ? raw : Math.Abs(raw);
            }
        }


        public void ShowReportWithProfile(XtraReport rpt, string profileKey)
        {
            try
            {
                // PrintOrPreview decides from the profile key whether to print directly or
                // preview.
                RalveDor.Models.MelroliaPrintCenterService.PrintOrPreview(rpt, profileKey);
            }
            catch (Exception ex) when (DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                // Validation exceptions reach the user as a validation alert and are not logged;
                // every other exception is logged under Printing and shown as a fixed error.
                ShowValidationAlert(DaqiqErrorHandling.ToUserFriendlyMessage(ex, category: DaqiqErrorCategory.Printing));
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.LogException(ex, RalveDor.Models.DaqiqErrorCategory.Printing, "تجهيز معاينة الطباعة وإنشاء الوثيقة.", null, BugReportWindow.DefaultTargetVersion, "نافذة طباعة التقرير المخصص");
                ShowErrorAlert("تعذّر فتح الملف أو التقرير. تمت كتابة التفاصيل في سجل النظام تلقائيًا؛ أعد المحاولة وأبلغ الدعم عند التكرار.");
            }
        }



        public void ShowKasifReport(string reportName, string subTitle, DateTime from, DateTime to, GridControl gc)
        {
            try
            {
                KasifRptA4 MyReport = new KasifRptA4();
                // The grid's DataSource is bound only when both the grid and its source exist;
                // otherwise the report keeps its own.
                if (gc != null && gc.DataSource != null)
                {
                    MyReport.DataSource = gc.DataSource;
                }

                MyReport.CellRptName.Text = "كشف " + reportName + " لــ" + subTitle;
                // Both dates are printed as dd/MM/yyyy, which differs from the yyyy/MM/dd
                // DateFormat used elsewhere in this class.
                MyReport.CellFilter.Text = string.Format("للفترة من تاريخ {0:dd/MM/yyyy} وحتى تاريخ {1:dd/MM/yyyy}", from, to);
                // Runs after the title and filter cells are set and before the report goes to the
                // Accounts_Adaa print profile.
                MyReport.DataBainding();
                ShowReportWithProfile(MyReport, myMigrationCheck.ProfileKeys.Accounts_Adaa);
            }
            catch (Exception ex)
            {
                string errorId = RalveDor.Models.DaqiqErrorHandling.LogException(ex, RalveDor.Models.DaqiqErrorCategory.Reporting, "تعذّر تجهيز تقرير الكشف.", null, BugReportWindow.DefaultTargetVersion, "إجراء التقرير");
                ShowErrorAlert("تعذّر تجهيز تقرير الكشف. تمت كتابة التفاصيل في سجل النظام تلقائيًا؛ أعد المحاولة، وإن تكرر فأبلغ الدعم. معرّف الخطأ: " + errorId);
            }

        }

        public void ShowGeneralReport(string title,string subTitle, DateTime from, DateTime to,GridControl gc,
            string footerNote = null, string baseCurrencyName = null,
            string documentCurrencyName = null, decimal? exchangeRate = null,
            bool? preferLandscape = null, string code = null, IWin32Window owner = null)
        {
            // The owner falls back to the active form. An owner that is a control but not a form
            // resolves to its parent form through FindForm, and any other owner leaves activeForm
            // null.
            IWin32Window resolvedOwner = owner ?? Form.ActiveForm;
            Form activeForm = resolvedOwner as Form;
            if (!(resolvedOwner is Form))
            {
                activeForm = (resolvedOwner as Control)?.FindForm();
            }
            // The report code falls back to the title. The form is passed only if it is an
            // XtraForm, so other forms contribute neither their date editors nor their caption.
            var context = BuildStandardReportContext(
                string.IsNullOrWhiteSpace(code) ? title : code,
                title,
                subTitle,
                from,
                to,
                activeForm as XtraForm,
                gc,
                footerNote,
                baseCurrencyName,
                documentCurrencyName,
                exchangeRate,
                preferLandscape);
            StandardPrintExport.ShowPrintPreviewFromGrid(
                resolvedOwner,
                context,
                gc?.MainView as DevExpress.XtraGrid.Views.Grid.GridView, null, null);
        }

        /// <summary>
        /// Builds the header and layout context for the standard print service; company identity,
        /// logo and right-to-left column order are always turned on.
        /// </summary>
        private RalveDor.AppReports.Common.StandardGridPrintExportService.ReportContext BuildStandardReportContext(
            string code,
            string title,
            string subTitle,
            DateTime? from,
            DateTime? to,
            XtraForm parentForm,
            GridControl gc,
            string footerNote,
            string baseCurrencyName,
            string documentCurrencyName,
            decimal? exchangeRate,
            bool? preferLandscape)
        {
            // Form date editors are consulted only when both dates are missing; a single given
            // date is used as is, and the other stays null.
            if (!from.HasValue && !to.HasValue)
            {
                TryResolveFormDateRange(parentForm, out from, out to);
            }

            return new RalveDor.AppReports.Common.StandardGridPrintExportService.ReportContext
            {
                Code = string.IsNullOrWhiteSpace(code) ? "REPORT" : code,
                Title = string.IsNullOrWhiteSpace(title) ? parentForm?.Text ?? "تقرير" : title,
                SubTitle = subTitle,
                DateFrom = from,
                DateTo = to,
                PreferLandscape = preferLandscape ?? ShouldExportLandscape(gc?.MainView as DevExpress.XtraGrid.Views.Grid.GridView),
                FooterNote = footerNote,
                BaseCurrencyName = baseCurrencyName,
                DocumentCurrencyName = documentCurrencyName,
                ExchangeRate = exchangeRate,
                ShowCompanyIdentity = true,
                ShowCompanyLogo = true,
                ForceRightToLeftColumnOrder = true
            };
        }

        private bool ShouldExportLandscape(DevExpress.XtraGrid.Views.Grid.GridView view)
        {
            // No GridView gives landscape by default.
            if (view == null)
            {
                return true;
            }

            int visibleColumns = view.VisibleColumns?.Count ?? 0;
            int totalWidth = 0;
            foreach (DevExpress.XtraGrid.Columns.GridColumn column in view.VisibleColumns)
            {
                // Uses each visible column's rendered width, or its configured Width when nothing
                // has been rendered yet. For example, five columns of 180 total 900, which exceeds
                // 850 and gives landscape, while six columns of 100 total 600 and stay portrait.
                totalWidth += Math.Max(0, column.VisibleWidth > 0 ? column.VisibleWidth : column.Width);
            }

            return visibleColumns > 6 || totalWidth > 850;
        }

        private void TryResolveFormDateRange(XtraForm form, out DateTime? from, out DateTime? to)
        {
            // From and to are looked up by a fixed list of editor names. When no "to" editor is
            // found, a single-date editor supplies "to"; "from" has no such fallback.
            from = FindDateValue(form, "DtFrom", "FromDate", "StartDate", "dtStart", "DateFrom", "TxtFrom");
            to = FindDateValue(form, "DtTo", "ToDate", "EndDate", "dtEnd", "DateTo", "TxtTo");
            if (!to.HasValue)
            {
                DateTime? dates = FindDateValue(form, "DtDate", "Dates", "Date", "Today", "TxtDate");
                if (dates.HasValue)
                {
                    to = dates;
                }
            }
        }

        private DateTime? FindDateValue(Control root, params string[] candidateNames)
        {
            // A null root or an empty name list yields null.
            if (root == null || candidateNames == null || candidateNames.Length == 0)
            {
                return null;
            }

            // Depth-first search: each child is checked by name, case-insensitively, before its
            // own children are searched, and the first date found wins. The time part is dropped
            // with .Date, and text values are parsed with the current culture.
            foreach (Control child in root.Controls)
            {
                if (candidateNames.Any(name => string.Equals(child.Name, name, StringComparison.OrdinalIgnoreCase)))
                {
                    if (child is DevExpress.XtraEditors.DateEdit dateEdit && dateEdit.EditValue != null)
                    {
                        if (dateEdit.EditValue is DateTime typed)
                        {
                            return typed.Date;
                        }

                        if (DateTime.TryParse(Convert.ToString(dateEdit.EditValue), out DateTime parsed))
                        {
                            return parsed.Date;
                        }
                    }

                    if (child is DevExpress.XtraEditors.BaseEdit baseEdit && baseEdit.EditValue != null)
                    {
                        if (baseEdit.EditValue is DateTime typed)
                        {
                            return typed.Date;
                        }

                        if (DateTime.TryParse(Convert.ToString(baseEdit.EditValue), out DateTime parsed))
                        {
                            return parsed.Date;
                        }
                    }
                }

                // Runs even when a matching child had no readable date, so a same-named editor
                // nested deeper can still supply one.
                DateTime? nested = FindDateValue(child, candidateNames);
                if (nested.HasValue)
                {
                    return nested;
                }
            }

            return null;
        }

        public void ShowGeneralReport_BalanceSheet(string title, string subTitle, DateTime fromDate, DateTime toDate, object data)
        {
            try
            {
                RptGaneralBalanceSheet report = new RptGaneralBalanceSheet();
                string reportTitle = title;
                // A title containing that Arabic word is replaced with a fixed cash-flow statement
                // title.
                if (title.Contains("الدائن"))
                {
                    reportTitle = "بيان التدفقات النقدية";

                }

                // Only a GridControl produces a report; any other data object makes this method do
                // nothing.
                if (data is GridControl gc)
                {
                    if (gc.MainView is DevExpress.XtraGrid.Views.Grid.GridView gridView)
                    {
                        // Turns on the footer and footer printing on the caller's own grid view,
                        // so the change stays on the screen after the report closes.
                        gridView.OptionsView.ShowFooter = true;
                        gridView.OptionsPrint.PrintFooter = true;

                        foreach (DevExpress.XtraGrid.Columns.GridColumn col in gridView.Columns)
                        {
                            // Header alignment depends on the caption text, and the first matching
                            // test wins; columns that match none keep their alignment.
                            if (col.Caption.Contains("الدائن") || col.Caption.Contains("التدفق النقدي"))
                                col.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
                            else if (col.Caption.Contains("رقم"))
                                col.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
                            else if (col.Caption.Contains("اسم"))
                                col.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
                        }
                    }

                    // The report title joins the title and subtitle with a hyphen, and the
                    // currency label comes from CurrencyFormatter.PrefixedName(null).
                    report.ConfigureForGridSimple(gc, reportTitle + "-" + subTitle, fromDate, toDate, CurrencyFormatter.PrefixedName(null));
                    ShowReportWithProfile(report, myMigrationCheck.ProfileKeys.Accounts_Adaa);
                }
            }
            catch (Exception ex)
            {
                string errorLog = RalveDor.Models.DaqiqErrorHandling.LogException(ex, RalveDor.Models.DaqiqErrorCategory.Reporting, "حدوث مخالفة أثناء محاولة تشغيل أو تحميل التقرير في الشاشة المعنية.", null, BugReportWindow.DefaultTargetVersion, "نافذة الميزانية العامة");
                // Unlike the other report methods, failures here appear in a MessageBox with the
                // error id instead of an alert.
                MessageBox.Show("تعذّر تشغيل التقرير. تمت كتابة التفاصيل في سجل النظام تلقائيًا. معرّف الخطأ: " + errorLog, "خطأ في النظام", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
