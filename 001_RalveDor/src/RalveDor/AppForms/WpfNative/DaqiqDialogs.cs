/*
 * Builds dialog descriptions (a model plus its buttons, each tied to an integer result) for
 * notices, errors, confirmations, choices and text input. It passes them with a resolved owner
 * window to ItemEditor.MessageDialog.ShowDialog and maps the returned integer back to a bool,
 * enum, index or string. Warning and Error content made through DialogModel.Create, and toasts,
 * whose text has no Arabic letters are logged and replaced by a fixed Arabic message. A logging
 * reference is attached when one is returned. Exception details are masked for secrets before
 * display. The global alias lets every file in the project reach this class as MelroliaDialogs.
 */
global using MelroliaDialogs = RalveDor.AppForms.WpfNative.DaqiqDialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using RalveDor.Models;

namespace RalveDor.AppForms.WpfNative
{
    // Daqiq dialog family.
    // Use this for ALL application popups — informational (ShowAlert/Success/Warn),
    // errors (Error/ErrorFromException), confirmations (Confirm), and
    // destructive choices (ConfirmYesNoCancel, Choose).
    public static class DaqiqDialogs
    {
        /// <summary>
        /// Group 1 captures the keyword and its separator (for example "token = "), and \S+ takes
        /// the value up to the next whitespace. So Sanitize turns "password=abc123 next" into
        /// "password=[contained] next". No IgnoreCase option is set, so only the lowercase keywords
        /// match.
        /// </summary>
        private static readonly Regex SecretPattern = new Regex(
            "(\\b(?:password|passwd|pwd|pin|token|secret|api[_-]?key|access[_-]?token|refresh[_-]?token)\\s*[:=]\\s*)\\S+",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Default titles apply only when the caller passes null; an empty or whitespace title is
        /// kept as given because the methods use ?? rather than a blank check.
        /// </summary>
        public const string DefaultInfoTitle = "معلومة";
        public const string DefaultWarnTitle = "تنبيه";
        public const string DefaultErrorTitle = "تعذّر إكمال العملية";
        public const string DefaultConfirmTitle = "تأكيد";
        public const string DefaultAskTitle = "إدخال";
        public const string DefaultChooseTitle = "اختيار";

        /// <summary>
        /// Button captions; TextOrDefault falls back to these when a caller-supplied caption is
        /// null, empty or whitespace.
        /// </summary>
        public const string OkText = "موافق";
        public const string YesText = "نعم";
        public const string NoText = "لا";
        public const string CancelText = "إلغاء";
        // Texts MessageBox names whose values were not shipped: each returns its own name.
        public const string DialogTitle = "DialogTitle";
        public const string AbortText = "AbortText";
        public const string IgnoreText = "IgnoreText";
        // Choice labels of the attachment delete dialog; their text is not in the repo, so each is its own name.
        public const string DeleteLinkOnlyLabel = nameof(DeleteLinkOnlyLabel);
        public const string DeleteLinkAndFileLabel = nameof(DeleteLinkAndFileLabel);
        public const string SaveText = "حفظ";
        public const string DiscardText = "تجاهل";
        public const string RetryText = "إعادة المحاولة";
        public const string DetailsHeader = "التفاصيل الفنية (للدعم)";

        /// <summary>
        /// Replaces user text with no Arabic letters, both in toasts and in Warning/Error dialogs
        /// built by Create; it is also passed to the logger alongside the original text.
        /// </summary>
        internal const string NonArabicFaultText =
            "تعذّر إكمال العملية بسبب خلل غير متوقع، ولم يُعرض نصّه لأنه تقني (تجده في التفاصيل الفنية). " +
            "أعد المحاولة، وإن تكرر فأبلغ الدعم برمز التتبع.";

        // ──────────────── Informational + error ────────────────

        public static void Info(object owner, string title, string text, string details = null)
        {
            // Create's content check only touches Warning and Error, so Info text is shown as
            // given even when it has no Arabic letters.
            ShowDialog(owner, DialogModel.Create(DaqiqDialogKind.Info,
                title ?? DefaultInfoTitle, text, null, details));
        }

        public static void Warn(object owner, string title, string text, string details = null)
        {
            // A Warning whose text has no Arabic letters leaves Create as an Error carrying the
            // fixed Arabic message, with the original text moved to the details.
            ShowDialog(owner, DialogModel.Create(DaqiqDialogKind.Warning,
                title ?? DefaultWarnTitle, text, null, details));
        }

        public static void Error(string text, string whatToDo)
        {
            // Owner-less shortcut: default error title and no technical details.
            Error(null, DefaultErrorTitle, text, whatToDo, null);
        }

        public static void Error(object owner, string title, string text, string whatToDo = null, string details = null)
        {
            ShowDialog(owner, DialogModel.Create(DaqiqDialogKind.Error,
                title ?? DefaultErrorTitle, text, whatToDo, details));
        }

        // For catch blocks: business rules -> friendly Warning; everything else -> Error
        // with a diagnostic description in the details.
        public static void ErrorFromException(
            object owner,
            string title,
            string text,
            string whatToDo,
            Exception exception)
        {
            // Validation-style exceptions show only their own message as a Warning, with no
            // details; if that message has no Arabic letters Create still turns it into an Error.
            if (exception != null && DaqiqErrorHandling.IsUserFacingValidation(exception))
            {
                Warn(owner, title, exception.Message);
                return;
            }

            // A null exception also lands here, and DescribeException returns an empty string for
            // it, so the dialog has no details.
            Error(owner, title, text, whatToDo, DescribeException(exception));
        }

        /// <summary>ErrorFromException without a what-to-do line.</summary>
        public static void ErrorFromException(object owner, string title, string text, Exception exception)
        {
            // Passes null for the what-to-do line and otherwise follows the five-argument
            // overload.
            ErrorFromException(owner, title, text, null, exception);
        }

        // ──────────────── Decisions ────────────────

        public static bool Confirm(object owner, string text)
        {
            // Uses the default title, Yes/No captions, No as default and a non-destructive style.
            return Confirm(owner, DefaultConfirmTitle, text, YesText, NoText);
        }

        public static bool Confirm(
            object owner,
            string title,
            string text,
            string yesText = YesText,
            string noText = NoText,
            bool defaultYes = false,
            bool destructive = false)
        {
            // CancelResult 0 equals the No button's result, so dismissing the dialog reads as No;
            // only a result of 1 returns true.
            DialogModel spec = new DialogModel
            {
                Kind = DaqiqDialogKind.Question,
                Title = title ?? DefaultConfirmTitle,
                Text = text,
                CancelResult = 0
            };

            // defaultYes moves IsDefault between the two buttons, so exactly one of them is the
            // default; the Yes button is always the primary one.
            spec.Buttons.Add(new DialogButton
            {
                Text = TextOrDefault(yesText, YesText),
                Result = 1,
                IsPrimary = true,
                IsDestructive = destructive,
                IsDefault = defaultYes
            });

            spec.Buttons.Add(new DialogButton
            {
                Text = TextOrDefault(noText, NoText),
                Result = 0,
                IsDefault = !defaultYes,
                IsCancel = true
            });

            return ShowDialog(owner, spec) == 1;
        }

        // Cancel / No / Yes  (Save / Discard-Close / Cancel)
        public static DaqiqDialogResult ConfirmYesNoCancel(
            object owner,
            string title,
            string text,
            string yesText = SaveText,
            string noText = DiscardText,
            string cancelText = CancelText)
        {
            DialogModel spec = new DialogModel
            {
                Kind = DaqiqDialogKind.Question,
                Title = title ?? DefaultConfirmTitle,
                Text = text,
                CancelResult = 0
            };

            // Results: 1 for the Yes/Save button, 2 for No/Discard, 0 for Cancel, and CancelResult
            // 0 makes a dismissal count as Cancel.
            spec.Buttons.Add(new DialogButton
            {
                Text = TextOrDefault(yesText, SaveText),
                Result = 1,
                IsPrimary = true,
                IsDefault = true
            });

            spec.Buttons.Add(new DialogButton
            {
                Text = TextOrDefault(noText, DiscardText),
                Result = 2
            });

            spec.Buttons.Add(new DialogButton
            {
                Text = TextOrDefault(cancelText, CancelText),
                Result = 0,
                IsCancel = true
            });

            int result = ShowDialog(owner, spec);
            // Any result other than 1 or 2, including 0 from a dismissal, falls through to Cancel.
            if (result == 2)
            {
                return DaqiqDialogResult.No;
            }

            if (result == 1)
            {
                return DaqiqDialogResult.Yes;
            }

            return DaqiqDialogResult.Cancel;
        }

        public static int Choose(string title, params string[] options)
        {
            // params lets callers list options inline; no owner and no body text are passed.
            return Choose(null, title, null, options);
        }

        public static int Choose(object owner, string title, string text, string[] options)
        {
            // With no options nothing is shown and -1 is returned, the same value as a cancel.
            if (options == null || options.Length == 0)
            {
                return -1;
            }

            // The options travel in Choices and the model's only button is Cancel. The value
            // returned for a picked option comes from ItemEditor.MessageDialog; -1 means cancel or
            // dismissal.
            DialogModel spec = new DialogModel
            {
                Kind = DaqiqDialogKind.Question,
                Title = title ?? DefaultChooseTitle,
                Text = text,
                Choices = options,
                CancelResult = -1
            };

            spec.Buttons.Add(new DialogButton
            {
                Text = CancelText,
                Result = -1,
                IsCancel = true
            });

            return ShowDialog(owner, spec);
        }

        public static string Ask(string text, string defaultValue)
        {
            // Owner-less shortcut with the default input title and OK caption.
            return Ask(null, DefaultAskTitle, text, defaultValue, OkText);
        }

        // Single-line input. Returns trimmed text, or null when canceled.
        public static string Ask(object owner, string title, string text, string defaultValue = null, string okText = OkText)
        {
            // A null default becomes an empty string, so the input box always starts with a
            // non-null value.
            DialogModel spec = new DialogModel
            {
                Kind = DaqiqDialogKind.Question,
                Title = title ?? DefaultAskTitle,
                Text = text,
                HasInput = true,
                InputDefault = defaultValue ?? string.Empty,
                CancelResult = 0
            };

            spec.Buttons.Add(new DialogButton
            {
                Text = TextOrDefault(okText, OkText),
                Result = 1,
                IsPrimary = true,
                IsDefault = true
            });

            spec.Buttons.Add(new DialogButton
            {
                Text = CancelText,
                Result = 0,
                IsCancel = true
            });

            // The model is a class instance, so the dialog writes InputText onto this same object
            // and it is read back below; anything other than result 1 means canceled.
            if (ShowDialog(owner, spec) != 1)
            {
                return null;
            }

            // Trimmed result, e.g. "  abc " becomes "abc". Pressing OK on an empty box returns ""
            // rather than null, so callers can tell an empty answer from a cancel.
            return (spec.InputText ?? string.Empty).Trim();
        }

        // ──────────────── Quick alerts ────────────────

        public static void ShowAlert(object owner, string message, bool success = true)
        {
            // Null, empty or whitespace messages show no toast at all.
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            // Text with no Arabic letters is logged and replaced. A success toast is logged as a
            // warning and gets the fixed message with no reference. A failure toast is logged as
            // an error and gets the fixed message plus the returned reference.
            if (!ContainsArabic(message))
            {
                if (success)
                {
                    DaqiqErrorHandling.LogWarning(
                        "Non-Arabic success alert suppressed: " + message,
                        DaqiqErrorCategory.Ui,
                        "DaqiqDialogs",
                        null,
                        "Open the technical details or support email and send this reference.",
                        NonArabicFaultText);
                    message = NonArabicFaultText;
                }
                else
                {
                    message = BuildNonArabicErrorText(message, "DaqiqDialogs");
                }
            }

            string safeMessage = message.Trim();

            try
            {
                // Only these two exception types are swallowed, so a toast that cannot be shown
                // never interrupts the caller; other exceptions still propagate.
                ItemEditor.ToastWindow.ShowToast(owner, safeMessage, success);
            }
            catch (InvalidOperationException)
            {
            }
            catch (Win32Exception)
            {
            }
        }

        public static void Success(object owner, string message)
        {
            // Always a success-style toast.
            ShowAlert(owner, message, true);
        }

        // English from the framework, sanitized. Stays in the Details toggle.
        public static string DescribeException(Exception exception)
        {
            // Null yields an empty string, so callers can pass the result straight into the
            // details field.
            if (exception == null)
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder();
            int depth = 0;

            // Walks at most six exceptions (the outer one plus five inner ones), one "TypeName:
            // message" line each. Lines after the first are prefixed "Inner: ", and deeper inner
            // exceptions are left out.
            for (Exception current = exception; current != null && depth < 6; current = current.InnerException, depth++)
            {
                if (depth > 0)
                {
                    builder.Append("Inner: ");
                }

                builder.Append(current.GetType().Name).Append(": ").AppendLine(current.Message);
            }

            // Only the outermost exception's stack trace is added; it is null for an exception
            // that was never thrown, and then this block is skipped.
            string stack = exception.StackTrace;
            if (!string.IsNullOrWhiteSpace(stack))
            {
                builder.AppendLine();
                builder.AppendLine(stack.Trim());
            }

            // Secret masking runs over the whole assembled text, including messages and the stack
            // trace.
            return Sanitize(builder.ToString());
        }

        // ──────────────── Non-Arabic hardening ────────────────

        private static bool ContainsArabic(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            foreach (char character in text)
            {
                // Covers the Arabic block U+0600–U+06FF and Arabic Supplement U+0750–U+077F; one
                // such character anywhere is enough, so mixed Arabic and English text counts as
                // Arabic.
                if ((character >= '\u0600' && character <= '\u06FF') ||
                    (character >= '\u0750' && character <= '\u077F'))
                {
                    return true;
                }
            }

            return false;
        }

        private static string BuildNonArabicErrorText(string message, string module)
        {
            // LogError returns a reference string; it is shown to the user so support can match
            // the alert to the log entry holding the message as passed in.
            string reference = DaqiqErrorHandling.LogError(
                "Non-Arabic error alert blocked: " + message,
                DaqiqErrorCategory.Ui,
                module,
                null,
                "Open the technical details or support email and send this reference.",
                NonArabicFaultText);

            // An empty or whitespace reference leaves just the fixed message, with no reference
            // line.
            if (!string.IsNullOrWhiteSpace(reference))
            {
                return NonArabicFaultText + Environment.NewLine + "رمز التتبع: " + reference;
            }

            return NonArabicFaultText;
        }

        /// <summary>
        /// Hardens dialog content in place: a Warning/Error whose user text is not Arabic
        /// is turned into an Arabic Error and its original text is preserved in the
        /// technical details.
        /// </summary>
        internal static void SanitizeDialogContent(ref DaqiqDialogKind kind, ref string text, ref string details)
        {
            // Info and Question content is never altered here.
            if (kind != DaqiqDialogKind.Warning && kind != DaqiqDialogKind.Error)
            {
                return;
            }

            // Blank text and text already containing Arabic letters stay as they are.
            if (string.IsNullOrWhiteSpace(text) || ContainsArabic(text))
            {
                return;
            }

            // The original text is masked and placed before any existing details, separated by a
            // blank line. For example, text "Disk full" with details "X" gives details "Disk
            // full", a blank line, then "X".
            string preserved = Sanitize(text.Trim());
            details = string.IsNullOrWhiteSpace(details)
                ? preserved
                : preserved + Environment.NewLine + Environment.NewLine + details;

            // The user text becomes the fixed message plus reference, and a Warning is raised to
            // an Error.
            text = BuildNonArabicErrorText(preserved, "DaqiqDialogs");
            kind = DaqiqDialogKind.Error;
        }

        private static string Sanitize(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            // Keeps group 1 (keyword and separator) and replaces only the value.
            return SecretPattern.Replace(text, m => m.Groups[1].Value + "[contained]");
        }

        // ──────────────── Owner / language plumbing ────────────────

        public static System.Windows.Forms.IWin32Window ResolveOwner(object owner)
        {
            // Null means no owner; the dialog is then shown unowned.
            if (owner == null)
            {
                return null;
            }

            // Forms are IWin32Window too - check them FIRST so we always anchor on
            // the top-level Form rather than a child control's relative handle.
            var control = owner as System.Windows.Forms.Control;
            // A disposed control yields no owner rather than a handle that no longer exists.
            if (control != null)
            {
                if (control.IsDisposed)
                {
                    return null;
                }

                // Prefers the control itself if it is a Form, then its containing Form; if it sits
                // in no Form the control is used directly.
                var form = owner as System.Windows.Forms.Form ?? control.FindForm();
                return (System.Windows.Forms.IWin32Window)form ?? control;
            }

            var win32 = owner as System.Windows.Forms.IWin32Window;
            if (win32 != null)
            {
                // Any other IWin32Window is used only when its handle is non-zero.
                return win32.Handle != IntPtr.Zero ? win32 : null;
            }

            // A raw window handle is wrapped; IntPtr.Zero means no owner.
            if (owner is IntPtr)
            {
                IntPtr handle = (IntPtr)owner;
                return handle != IntPtr.Zero ? new HandleWrapper(handle) : null;
            }

            // A WPF Window is used directly; any other DependencyObject is mapped to the Window
            // that hosts it, if there is one.
            var window = owner as Window;
            if (window == null)
            {
                var dependencyObject = owner as DependencyObject;
                if (dependencyObject != null)
                {
                    window = Window.GetWindow(dependencyObject);
                }
            }

            if (window != null)
            {
                // The interop handle is zero until the window's native handle has been created,
                // and then no owner is returned.
                IntPtr handle = new WindowInteropHelper(window).Handle;
                return handle != IntPtr.Zero ? new HandleWrapper(handle) : null;
            }

            // Covers WPF visuals that are not inside a WPF Window, such as content hosted in a
            // Windows Forms control. The HwndSource handle is mapped to the Windows Forms control
            // that owns it, then to that control's Form.
            var visual = owner as Visual;
            if (visual != null)
            {
                var source = PresentationSource.FromVisual(visual) as HwndSource;
                if (source != null && source.Handle != IntPtr.Zero)
                {
                    var hostControl = System.Windows.Forms.Control.FromChildHandle(source.Handle);
                    if (hostControl != null)
                    {
                        return (System.Windows.Forms.IWin32Window)hostControl.FindForm() ?? hostControl;
                    }

                    return new HandleWrapper(source.Handle);
                }
            }

            // Any other owner type gives no owner.
            return null;
        }

        /// <summary>
        /// Presents a bare handle through the IWin32Window interface that
        /// ItemEditor.MessageDialog.ShowDialog receives.
        /// </summary>
        private sealed class HandleWrapper : System.Windows.Forms.IWin32Window
        {
            public HandleWrapper(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; private set; }
        }

        /// <summary>
        /// Result is the integer the callers here compare against ShowDialog's return value; the
        /// flags mark the button's role.
        /// </summary>
        internal sealed class DialogButton
        {
            public string Text;
            public int Result;
            public bool IsPrimary;
            public bool IsDestructive;
            public bool IsDefault;
            public bool IsCancel;
        }

        /// <summary>
        /// CancelResult is the value each builder pairs with dismissal, matching its cancel
        /// button's Result. InputText is read back by Ask after the dialog closes.
        /// </summary>
        internal sealed class DialogModel
        {
            public DaqiqDialogKind Kind;
            public string Title;
            public string Text;
            public string WhatToDo;
            public string Details;
            public string[] Choices;
            public bool HasInput;
            public string InputDefault;
            public string InputText;
            public int CancelResult;
            public readonly List<DialogButton> Buttons = new List<DialogButton>();

            public static DialogModel Create(DaqiqDialogKind kind, string title, string text, string whatToDo, string details)
            {
                // Content is hardened before the model is filled, so Kind, Text and Details
                // already reflect any Arabic-text replacement.
                SanitizeDialogContent(ref kind, ref text, ref details);

                DialogModel model = new DialogModel
                {
                    Kind = kind,
                    Title = title,
                    Text = text,
                    WhatToDo = whatToDo,
                    Details = details,
                    CancelResult = 1
                };

                // The single OK button is default and cancel at once, and CancelResult 1 matches
                // its Result, so every way of closing gives 1.
                model.Buttons.Add(new DialogButton
                {
                    Text = OkText,
                    Result = 1,
                    IsPrimary = true,
                    IsDefault = true,
                    IsCancel = true
                });

                return model;
            }
        }

        internal static int ShowDialog(object owner, DialogModel spec)
        {
            // The owner is resolved on every call and may become null, in which case the dialog is
            // shown without an owner.
            return ItemEditor.MessageDialog.ShowDialog(ResolveOwner(owner), spec);
        }

        internal static string TextOrDefault(string candidate, string fallback)
        {
            // Returns the trimmed caption, e.g. "  Save " becomes "Save"; null, empty or
            // whitespace-only input returns the fallback unchanged.
            if (!string.IsNullOrWhiteSpace(candidate))
            {
                return candidate.Trim();
            }

            return fallback;
        }
    }
}
