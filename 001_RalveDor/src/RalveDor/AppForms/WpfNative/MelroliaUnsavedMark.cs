global using DaqiqUnsavedMark = RalveDor.AppForms.WpfNative.MelroliaUnsavedMark;
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Windows.Media;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>
    /// Keeps the "dirty" state of open forms and raises <see cref="Changed"/> when it changes.
    /// </summary>
    public static class MelroliaUnsavedMark
    {
        public static event Action<Form, bool> Changed;

        public static bool IsDirty(Form form) => form != null && _marks.TryGetValue(form, out var state) && state.Dirty;

        /// <summary>Overload for WPF screens: the hosting form is recovered from the visual.</summary>
        public static void Set(Visual surface, bool dirty) => Set(MelroliaUserInputSentinel.KeyOf(surface) as Form, dirty);

        /// <summary>Set a form's dirty flag; no-op if unchanged.</summary>
        public static void Set(Form form, bool dirty)
        {
            if (form == null || form.IsDisposed)
                return;

            // New state starts clean, so clearing a form never seen before raises no event.
            var state = _marks.GetOrCreateValue(form);
            if (state.Dirty == dirty)
                return;
            state.Dirty = dirty;
            Changed?.Invoke(form, dirty);
        }

        /// <summary>Bind a MelroliaDirtyTracker so the form's dirty flag follows it.</summary>
        public static void Bind(Form form, MelroliaDirtyTracker tracker)
        {
            if (form == null || tracker == null)
                return;
            // The handler captures the form, so the tracker's event keeps a reference to it.
            tracker.DirtyChanged += dirty => Set(form, dirty);
            Set(form, tracker.IsDirty);
        }

        /// <summary>
        /// Forms are held weakly, so a closed form and its state can be collected without any
        /// removal step.
        /// </summary>
        private static readonly ConditionalWeakTable<Form, MarkState> _marks = new ConditionalWeakTable<Form, MarkState>();
        private sealed class MarkState { public bool Dirty; }
    }
}
