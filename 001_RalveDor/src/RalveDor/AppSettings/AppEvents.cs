/*
 * Static event hub for connection, context, appearance, print, settings and operational-state
 * changes, raised with static Raise methods. Most Raise methods take a local copy of the delegate
 * and call each subscriber separately through GetInvocationList. That way one failing handler does
 * not stop the rest, and its failure is logged with the subscriber's type and method name from
 * GetSubscriberName. RaiseContextChanged is the exception: it uses a plain Invoke, so the first
 * exception propagates to the caller and skips the remaining handlers.
 */
using RalveDor.Models;
using System;
using System.Reflection;

namespace RalveDor.AppSettings
{
    public static class AppEvents
    {
        public static event Action ConnectionChanged;
        public static void RaiseConnectionChanged()
        {
            // Copies the delegate first, so a subscriber removed on another thread during the
            // raise cannot null the field under the loop.
            var handlers = ConnectionChanged;
            if (handlers == null) return;

            foreach (Action handler in handlers.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (ObjectDisposedException)
                {
                    // subscriber disposed منطقی است؛ لاگ ضروری نیست.
                }
                catch (Exception ex)
                {
                    // Connection failures are logged through LogException at Error severity, while
                    // the settings, appearance and print paths use TryLogException at Warning.
                    MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Database, global::Localization2.UiStrings.VC() + GetSubscriberName(handler), null, global::Localization2.UiStrings.Vc(), global::Localization2.UiStrings.VD(), null, null, null, MelroliaErrorSeverity.Error);
                }
            }
        }

        public static event Action ContextChanged;
        public static void RaiseContextChanged()
        {
            // Any subscriber exception goes straight to the caller here, including
            // ObjectDisposedException.
            ContextChanged?.Invoke();
        }

        public static event Action AppearanceChanged;
        public static void RaiseAppearanceChanged()
        {
            RaiseAction(AppearanceChanged, global::Localization2.UiStrings.Vd());
        }

        public static event Action PrintSettingsChanged;
        public static void RaisePrintSettingsChanged()
        {
            RaiseAction(PrintSettingsChanged, global::Localization2.UiStrings.VE());
        }

        public static event Action<string> SettingsChanged;
        public static void RaiseSettingsChanged(string settingKey = null)
        {
            var handlers = SettingsChanged;
            if (handlers == null) return;

            foreach (Action<string> handler in handlers.GetInvocationList())
            {
                try
                {
                    // A null key reaches subscribers as an empty string, so handlers never see
                    // null.
                    handler(settingKey ?? string.Empty);
                }
                catch (ObjectDisposedException)
                {
                    // subscriber disposed منطقی است؛ لاگ ضروری نیست.
                }
                catch (Exception ex)
                {
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, global::Localization2.UiStrings.Ve() + GetSubscriberName(handler), null, global::Localization2.UiStrings.Vc(), global::Localization2.UiStrings.VF(), null, null, null, MelroliaErrorSeverity.Warning);
                }
            }
        }

        public static event Action OperationalStateChanged;
        public static void RaiseOperationalStateChanged()
        {
            var handlers = OperationalStateChanged;
            if (handlers == null) return;

            foreach (Action handler in handlers.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (ObjectDisposedException)
                {
                    // subscriber disposed منطقی است؛ لاگ ضروری نیست.
                }
                catch (Exception ex)
                {
                    MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Ui, global::Localization2.UiStrings.VH() + GetSubscriberName(handler), null, global::Localization2.UiStrings.Vc(), global::Localization2.UiStrings.Vh(), null, null, null, MelroliaErrorSeverity.Error);
                }
            }
        }

        /// <summary>
        /// Shared by RaiseAppearanceChanged and RaisePrintSettingsChanged. The event name is put
        /// into the log message so the two can be told apart.
        /// </summary>
        private static void RaiseAction(Action action, string eventName)
        {
            if (action == null) return;
            foreach (Action handler in action.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (ObjectDisposedException)
                {
                    // subscriber disposed منطقی است؛ لاگ ضروری نیست.
                }
                catch (Exception ex)
                {
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, global::Localization2.UiStrings.Vf() + eventName + global::Localization2.UiStrings.ColonSuffix() + GetSubscriberName(handler), null, global::Localization2.UiStrings.Vc(), global::Localization2.UiStrings.VG(), null, null, null, MelroliaErrorSeverity.Warning);
                }
            }
        }

        /// <summary>
        /// Builds the declaring type's name, El(), then the method name, with Vg() standing in for
        /// any part that is unavailable. The Action overload below has the same body; calls with an
        /// Action bind to it as the more specific match.
        /// </summary>
        private static string GetSubscriberName(Delegate handler)
        {
            if (handler == null) return global::Localization2.UiStrings.Vg();
            try
            {
                MethodInfo method = handler.Method;
                if (method == null) return global::Localization2.UiStrings.Vg();
                return (method.DeclaringType != null ? method.DeclaringType.Name : global::Localization2.UiStrings.Vg()) + global::Localization2.UiStrings.El() + method.Name;
            }
            catch (MemberAccessException)
            {
                return global::Localization2.UiStrings.Vg();
            }
        }

        private static string GetSubscriberName(Action handler)
        {
            if (handler == null) return global::Localization2.UiStrings.Vg();
            try
            {
                MethodInfo method = handler.Method;
                if (method == null) return global::Localization2.UiStrings.Vg();
                return (method.DeclaringType != null ? method.DeclaringType.Name : global::Localization2.UiStrings.Vg()) + global::Localization2.UiStrings.El() + method.Name;
            }
            catch (MemberAccessException)
            {
                return global::Localization2.UiStrings.Vg();
            }
        }
    }

}
