/*
 * Stands in for the platform message box at every call site that resolves to RalveDor.MessageBox,
 * accepting both the WinForms and WPF overload shapes and sending all of them into ShowCore.
 * ShowCore returns a fixed answer in test mode, moves calls made off an STA thread onto an open
 * form's thread, and otherwise picks a themed DaqiqDialogs call by button set and icon. WPF button
 * sets and default results are converted to WinForms enums on the way in. The WinForms
 * DialogResult is converted back on the way out. Any exception from the themed path, except
 * out-of-memory and thread-abort, is logged and answered by the native dialog with right-to-left
 * options.
 */
using System;
using System.Threading;
using System.Windows;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using WinForms = System.Windows.Forms;
using MBResult = System.Windows.MessageBoxResult;

namespace RalveDor
{
    /// Global message-box replacement.
    /// Every existing MessageBox.Show(...) call in the app — typed without a
    /// "using System.Windows.Forms" — resolves to this class, so the app shows a
    /// themed dialog instead of the plain Windows one while the call sites stay
    /// untouched.
    /// On an STA thread the themed dialog is shown directly; off an STA thread the
    /// call is marshalled to an open form's UI thread, and without one the native
    /// Windows dialog is used.
    /// Return values follow real MessageBox semantics. Test runs
    /// (SuppressForTests) never open a dialog.
    public static class MessageBox
    {
        /// Test mode only: when true, no dialog is shown; every call returns
        /// immediately with the "affirmative" answer for the buttons given (OK,
        /// Yes or OKCancel → OK/Yes).
        public static bool SuppressForTests { get; set; }

        #region Themed dialog builder

        /// Builds the themed dialog model used for the multi-button sets.
        /// Button order follows the message-box button set; the default parameter
        /// marks the matching button as primary, exactly like a real message box.
        internal static DaqiqDialogs.DialogModel BuildDialogRequest(string title, string text,
                                                     WinForms.MessageBoxButtons buttons,
                                                     WinForms.MessageBoxDefaultButton defaultButton)
        {
            // The incoming title wins, and only its absence falls back to the
            // generic dialog title.
            var model = new DaqiqDialogs.DialogModel
            {
                Kind = DaqiqDialogKind.Question,
                Title = title ?? DaqiqDialogs.DialogTitle,
                Text = text,
            };
            // results and labels are parallel arrays: the label at index i is shown on the button
            // that returns results[i].
            WinForms.DialogResult[] results;
            string[] labels;
            // RetryCancel and AbortRetryIgnore get their own sets and every other value falls to
            // Yes/No/Cancel. ShowCore only calls this for those two and YesNoCancel, so the final
            // branch serves YesNoCancel there.
            if (buttons == WinForms.MessageBoxButtons.RetryCancel)
            {
                results = new[] { WinForms.DialogResult.Retry, WinForms.DialogResult.Cancel };
                labels = new[] { "إعادة المحاولة", DaqiqDialogs.CancelText };
            } else if (buttons == WinForms.MessageBoxButtons.AbortRetryIgnore) {
                results = new[] { WinForms.DialogResult.Abort, WinForms.DialogResult.Retry, WinForms.DialogResult.Ignore };
                labels = new[] { DaqiqDialogs.AbortText, "إعادة المحاولة", DaqiqDialogs.IgnoreText };
            } else {
                results = new[] { WinForms.DialogResult.Yes, WinForms.DialogResult.No, WinForms.DialogResult.Cancel };
                labels = new[] { DaqiqDialogs.YesText, DaqiqDialogs.NoText, DaqiqDialogs.CancelText };
            }
            // Button3 gives index 2, Button2 gives 1, and Button1 or any other value gives 0.
            int defIndex = defaultButton == WinForms.MessageBoxDefaultButton.Button3 ? 2
                : (defaultButton == WinForms.MessageBoxDefaultButton.Button2 ? 1 : 0);
            // Clamps to the last button, so Button3 with RetryCancel gives index 2, is clamped to
            // 1 and lands on Cancel.
            defIndex = Math.Min(defIndex, results.Length - 1);
            for (int i = 0; i < results.Length; i++)
            {
                // The default button is also the primary one. Both Cancel and Abort are flagged as
                // cancel buttons, and Result stores the DialogResult as an int, which ShowCore
                // casts back.
                model.Buttons.Add(new DaqiqDialogs.DialogButton
                {
                    Text = labels[i],
                    Result = (int)results[i],
                    IsDefault = i == defIndex,
                    IsPrimary = i == defIndex,
                    IsCancel = results[i] == WinForms.DialogResult.Cancel
                               || results[i] == WinForms.DialogResult.Abort,
                });
            }
            return model;
        }

        #endregion

        /// <summary>
        /// All WinForms-shaped overloads pass straight to ShowCore, filling Button1 as the default
        /// button and no icon where the caller gives none.
        /// </summary>
        public static WinForms.DialogResult Show(string text)
            => ShowCore(null, text, null, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.None, WinForms.MessageBoxDefaultButton.Button1);

        public static WinForms.DialogResult Show(string text, string caption)
            => ShowCore(null, text, caption, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.None, WinForms.MessageBoxDefaultButton.Button1);

        public static WinForms.DialogResult Show(string text, string caption, WinForms.MessageBoxButtons buttons)
            => ShowCore(null, text, caption, buttons, WinForms.MessageBoxIcon.None, WinForms.MessageBoxDefaultButton.Button1);

        public static WinForms.DialogResult Show(string text, string caption, WinForms.MessageBoxButtons buttons, WinForms.MessageBoxIcon icon)
            => ShowCore(null, text, caption, buttons, icon, WinForms.MessageBoxDefaultButton.Button1);

        public static WinForms.DialogResult Show(string text, string caption, WinForms.MessageBoxButtons buttons, WinForms.MessageBoxIcon icon, WinForms.MessageBoxDefaultButton defaultButton)
            => ShowCore(null, text, caption, buttons, icon, defaultButton);

        public static WinForms.DialogResult Show(string text, string caption, WinForms.MessageBoxButtons buttons, WinForms.MessageBoxIcon icon, WinForms.MessageBoxDefaultButton defaultButton, WinForms.MessageBoxOptions options)
            => ShowCore(null, text, caption, buttons, icon, defaultButton);

        public static WinForms.DialogResult Show(WinForms.IWin32Window owner, string text)
            => ShowCore(owner, text, null, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.None, WinForms.MessageBoxDefaultButton.Button1);

        public static WinForms.DialogResult Show(WinForms.IWin32Window owner, string text, string caption)
            => ShowCore(owner, text, caption, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.None, WinForms.MessageBoxDefaultButton.Button1);

        public static WinForms.DialogResult Show(WinForms.IWin32Window owner, string text, string caption, WinForms.MessageBoxButtons buttons)
            => ShowCore(owner, text, caption, buttons, WinForms.MessageBoxIcon.None, WinForms.MessageBoxDefaultButton.Button1);

        public static WinForms.DialogResult Show(WinForms.IWin32Window owner, string text, string caption, WinForms.MessageBoxButtons buttons, WinForms.MessageBoxIcon icon)
            => ShowCore(owner, text, caption, buttons, icon, WinForms.MessageBoxDefaultButton.Button1);

        public static WinForms.DialogResult Show(WinForms.IWin32Window owner, string text, string caption, WinForms.MessageBoxButtons buttons, WinForms.MessageBoxIcon icon, WinForms.MessageBoxDefaultButton defaultButton)
            => ShowCore(owner, text, caption, buttons, icon, defaultButton);

        public static WinForms.DialogResult Show(WinForms.IWin32Window owner, string text, string caption, WinForms.MessageBoxButtons buttons, WinForms.MessageBoxIcon icon, WinForms.MessageBoxDefaultButton defaultButton, WinForms.MessageBoxOptions options)
            => ShowCore(owner, text, caption, buttons, icon, defaultButton);

        // WPF: System.Windows message dialogs route to the same themed dialog.
        public static MBResult Show(string text, string caption, MessageBoxButton button)
            => Show(text, caption, button, MessageBoxImage.None, MBResult.OK);

        /// <summary>
        /// The cast keeps the numeric value of the WPF image, which ShowCore then compares with the
        /// WinForms Hand and Exclamation values. Without a default result, the default button is
        /// always Button1.
        /// </summary>
        public static MBResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon)
            => Map(ShowCore(null, text, caption, Map(button), (WinForms.MessageBoxIcon)icon, WinForms.MessageBoxDefaultButton.Button1));

        public static MBResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon, MBResult defaultResult)
            => Show(text, caption, button, icon, defaultResult, default);

        /// <summary>
        /// MapDefaultButton places the requested WPF default result on its WinForms button position
        /// before the shared path runs.
        /// </summary>
        public static MBResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon, MBResult defaultResult, MessageBoxOptions options)
            => Map(ShowCore(null, text, caption, Map(button), (WinForms.MessageBoxIcon)icon, MapDefaultButton(button, defaultResult)));

        /// <summary>
        /// A WPF Window reaches ShowCore only as an object. It is not a WinForms IWin32Window, so
        /// if the native fallback is used the dialog there has no owner.
        /// </summary>
        public static MBResult Show(Window owner, string text)
            => Map(ShowCore(owner, text, null, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.None, WinForms.MessageBoxDefaultButton.Button1));

        public static MBResult Show(Window owner, string text, string caption)
            => Map(ShowCore(owner, text, caption, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.None, WinForms.MessageBoxDefaultButton.Button1));

        public static MBResult Show(Window owner, string text, string caption, MessageBoxButton button)
            => Map(ShowCore(owner, text, caption, Map(button), WinForms.MessageBoxIcon.None, WinForms.MessageBoxDefaultButton.Button1));

        public static MBResult Show(Window owner, string text, string caption, MessageBoxButton button, MessageBoxImage icon)
            => Map(ShowCore(owner, text, caption, Map(button), (WinForms.MessageBoxIcon)icon, WinForms.MessageBoxDefaultButton.Button1));

        public static MBResult Show(Window owner, string text, string caption, MessageBoxButton button, MessageBoxImage icon, MBResult defaultResult)
            => Map(ShowCore(owner, text, caption, Map(button), (WinForms.MessageBoxIcon)icon, MapDefaultButton(button, defaultResult)));

        public static MBResult Show(Window owner, string text, string caption, MessageBoxButton button, MessageBoxImage icon, MBResult defaultResult, MessageBoxOptions options)
            => Map(ShowCore(owner, text, caption, Map(button), (WinForms.MessageBoxIcon)icon, MapDefaultButton(button, defaultResult)));

        /// <summary>
        /// The single path every overload ends in. It returns a WinForms DialogResult that the WPF
        /// overloads convert with Map.
        /// </summary>
        private static WinForms.DialogResult ShowCore(object owner, string text, string caption, WinForms.MessageBoxButtons buttons, WinForms.MessageBoxIcon icon, WinForms.MessageBoxDefaultButton defaultButton)
        {
            // Answers without any UI: OK for OK and OKCancel, Yes for YesNo and YesNoCancel, and
            // OK for every other set such as RetryCancel.
            if (SuppressForTests)
            {
                if (buttons == WinForms.MessageBoxButtons.OK || buttons == WinForms.MessageBoxButtons.OKCancel)
                    return WinForms.DialogResult.OK;
                if (buttons == WinForms.MessageBoxButtons.YesNo || buttons == WinForms.MessageBoxButtons.YesNoCancel)
                    return WinForms.DialogResult.Yes;
                return WinForms.DialogResult.OK;
            }

            // Off an STA thread the themed dialog cannot be hosted here: marshal
            // the call to an open form's UI thread, or else fall back to the
            // native Windows dialog.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                // The first usable open form, not necessarily the focused one; null when none
                // qualifies.
                WinForms.Form activeForm = ActiveForm();
                // InvokeRequired is true only when the form belongs to a different thread. The
                // delegate re-enters ShowCore on that thread with the owner dropped, so the themed
                // path runs there if that thread is STA.
                if (activeForm != null && activeForm.InvokeRequired)
                {
                    try
                    {
                        // Invoke blocks this thread until the dialog on the form's thread closes,
                        // and returns the boxed DialogResult that is cast back here.
                        return (WinForms.DialogResult)activeForm.Invoke((Func<WinForms.DialogResult>)(() =>
                            ShowCore(null, text, caption, buttons, icon, defaultButton)));
                    }
                    catch (InvalidOperationException)
                    {
                        // Owner disposed between the check and Invoke — fall through.
                    }
                }
                // Reached when no form is open, when the form lives on this same thread, or when
                // Invoke threw; the native dialog then runs on this non-STA thread.
                return ShowOnCurrentThread(owner, text, caption, buttons, icon, defaultButton);
            }

            // A blank or whitespace caption becomes null, so each branch below can apply its own
            // default title.
            string themeTitle = string.IsNullOrWhiteSpace(caption) ? null : caption;
            try
            {
                switch (buttons)
                {
                    case WinForms.MessageBoxButtons.OK:
                        // Single-button case: Hand (which Error and Stop share) shows the error
                        // dialog and Exclamation (shared by Warning) shows the warning. Every
                        // other icon shows the info dialog, and the answer is always OK.
                        if (icon == WinForms.MessageBoxIcon.Hand)
                        {
                            DaqiqDialogs.Error(owner,
                                themeTitle ?? "خطأ",
                                text, null, null);
                        }
                        else if (icon == WinForms.MessageBoxIcon.Exclamation)
                        {
                            DaqiqDialogs.Warn(owner,
                                themeTitle ?? "تنبيه",
                                text, null);
                        }
                        else
                        {
                            RalveDor.AppForms.WpfNative.DaqiqDialogs.Info(owner,
                                themeTitle ?? RalveDor.AppForms.WpfNative.DaqiqDialogs.DialogTitle,
                                text, null);
                        }
                        return WinForms.DialogResult.OK;

                    case WinForms.MessageBoxButtons.OKCancel:
                        // A true answer from Confirm maps to OK and anything else to Cancel. The
                        // flag passed is true only when Button1 was requested as the default.
                        return DaqiqDialogs.Confirm(owner,
                            themeTitle,
                            text,
                            "موافق",
                            DaqiqDialogs.CancelText,
                            defaultButton == WinForms.MessageBoxDefaultButton.Button1,
                            false)
                            ? WinForms.DialogResult.OK
                            : WinForms.DialogResult.Cancel;

                    // A true answer from Confirm maps to Yes and anything else to No, mirroring
                    // the OKCancel case.
                    case WinForms.MessageBoxButtons.YesNo:
                        // Only an explicit Yes answers Yes — No/Escape answer No.
                        return DaqiqDialogs.Confirm(owner,
                            themeTitle,
                            text,
                            DaqiqDialogs.YesText,
                            DaqiqDialogs.NoText,
                            defaultButton == WinForms.MessageBoxDefaultButton.Button1,
                            false)
                            ? WinForms.DialogResult.Yes
                            : WinForms.DialogResult.No;

                    // Sets with three buttons, or labels without a fixed Confirm shape, go through
                    // BuildDialogRequest. The int returned by ShowDialog is cast back to
                    // DialogResult, which works because each button's Result was stored as
                    // (int)DialogResult.
                    case WinForms.MessageBoxButtons.AbortRetryIgnore:
                    case WinForms.MessageBoxButtons.YesNoCancel:
                    case WinForms.MessageBoxButtons.RetryCancel:
                        return (WinForms.DialogResult)DaqiqDialogs.ShowDialog(owner, BuildDialogRequest(themeTitle, text,
                            buttons, defaultButton));

                    default:
                        // This exception is caught by the handler below, so an unsupported button
                        // set is logged and then shown by the native dialog instead of reaching
                        // the caller.
                        throw new ArgumentOutOfRangeException(nameof(buttons));
                }
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException)
                                       && !(ex is ThreadAbortException))
            {
                // A message box is never a failure path: log the themed-host
                // problem and let the native Windows dialog answer instead.
                DaqiqErrorHandling.TryLogException(
                    ex, DaqiqErrorCategory.Ui,
                    "MessageBox.Show",
                    null,
                    "native_fallback",
                    $"buttons={buttons},icon={icon},caption={caption ?? ""}",
                    null, null, null,
                    DaqiqErrorSeverity.Warning);
                // Runs on the current thread, which is STA here because the non-STA case returned
                // earlier.
                return ShowOnCurrentThread(owner, text, caption, buttons, icon, defaultButton);
            }
        }

        /// Fallback: the native Windows dialog. RightAlign +
        /// RtlReading keep the Arabic text and its punctuation correct.
        private static WinForms.DialogResult ShowOnCurrentThread(object owner, string text, string caption, WinForms.MessageBoxButtons buttons, WinForms.MessageBoxIcon icon, WinForms.MessageBoxDefaultButton defaultButton)
        {
            // Owners that are not WinForms windows, including null and WPF Windows, use the
            // unowned native overload.
            WinForms.IWin32Window win32Owner = owner as WinForms.IWin32Window;
            // The native dialog receives an empty title rather than null when no caption was
            // given.
            string titleText = caption ?? string.Empty;
            const WinForms.MessageBoxOptions rtlOptions =
                WinForms.MessageBoxOptions.RightAlign | WinForms.MessageBoxOptions.RtlReading;
            return win32Owner == null
                ? WinForms.MessageBox.Show(text, titleText, buttons, icon, defaultButton, rtlOptions)
                : WinForms.MessageBox.Show(win32Owner, text, titleText, buttons, icon,
                                           defaultButton, rtlOptions);
        }

        /// Host discovery for redirection. Null only when no form
        /// is open — then the direct path is used.
        private static WinForms.Form ActiveForm()
        {
            try
            {
                // Returns the first form in OpenForms order that is not disposed and already has a
                // window handle, since Invoke needs a live handle.
                foreach (WinForms.Form f in WinForms.Application.OpenForms)
                {
                    if (f != null && !f.IsDisposed && f.IsHandleCreated)
                        return f;
                }
            }
            catch (InvalidOperationException)
            {
                // Form collection mutated concurrently — use the direct path.
            }
            return null;
        }

        /// WPF button group → WinForms group.
        private static WinForms.MessageBoxButtons Map(MessageBoxButton button)
        {
            // WPF OK and any value not listed map to the WinForms OK set.
            switch (button)
            {
                case MessageBoxButton.OKCancel: return WinForms.MessageBoxButtons.OKCancel;
                case MessageBoxButton.YesNo: return WinForms.MessageBoxButtons.YesNo;
                case MessageBoxButton.YesNoCancel: return WinForms.MessageBoxButtons.YesNoCancel;
                default: return WinForms.MessageBoxButtons.OK;
            }
        }

        /// The default button follows the requested default result — a WPF No/Cancel
        /// default lands on its WinForms position instead of silently becoming OK.
        private static WinForms.MessageBoxDefaultButton MapDefaultButton(MessageBoxButton button, MBResult defaultResult)
        {
            // YesNoCancel with a Cancel default gives Button3, and OKCancel with a Cancel default
            // gives Button2. A No default gives Button2, and Yes, OK or None gives Button1.
            switch (defaultResult)
            {
                case MBResult.Cancel: return button == MessageBoxButton.YesNoCancel
                    ? WinForms.MessageBoxDefaultButton.Button3 : WinForms.MessageBoxDefaultButton.Button2;
                case MBResult.No: return WinForms.MessageBoxDefaultButton.Button2;
                default: return WinForms.MessageBoxDefaultButton.Button1;
            }
        }

        private static MBResult Map(WinForms.DialogResult result)
        {
            // Retry, Abort, Ignore and any other result have no WPF counterpart here and become
            // None. The WPF overloads only ever request OK, OKCancel, YesNo or YesNoCancel sets.
            switch (result)
            {
                case WinForms.DialogResult.OK: return MBResult.OK;
                case WinForms.DialogResult.Cancel: return MBResult.Cancel;
                case WinForms.DialogResult.Yes: return MBResult.Yes;
                case WinForms.DialogResult.No: return MBResult.No;
                default: return MBResult.None;
            }
        }
    }
}
