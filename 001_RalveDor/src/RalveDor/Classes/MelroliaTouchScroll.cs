/*
 * Adds click-and-drag scrolling to any AutoScroll ScrollableControl in open forms. A throttled
 * Application.Idle sweep walks every open form's control tree, recording each control once in a
 * weak table and attaching mouse handlers to suitable ones. The mouse handlers share one static
 * drag state: MouseDown captures the mouse and records the start cursor and scroll offset,
 * MouseMove scrolls by the cursor delta once it passes a threshold, and MouseUp or an error resets
 * it. Exclude marks a control as already seen so the sweep never wires it.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace RalveDor.Classes
{
    /// <summary>
    /// Global mouse "click-and-drag" scrolling for the whole app, no per-control
    /// wiring. Left-button press on any AutoScroll container captures the mouse,
    /// and a small throttled sweep (driven from Application.Idle) wires every
    /// scrollable control in every open form. Mouse move scrolls without
    /// needing CaptureChanged.
    ///
    /// Forms that already implement their own drag call Exclude(...) so this
    /// never fights the bespoke logic.
    /// </summary>
    public static class MelroliaTouchScroll
    {
        /// <summary>
        /// Screen pixels on either axis before a press becomes a drag, e.g. dx 5, dy 11 still
        /// counts as a click; dx 12 starts scrolling.
        /// </summary>
        public const int DragThreshold = 12;

        /// <summary>
        /// Minimum gap in milliseconds between sweeps, measured with Environment.TickCount.
        /// </summary>
        private const int SweepThrottleMs = 250;

        private static bool _globalEnabled;
        private static int _lastSweepTick;

        /// <summary>
        /// Only one drag can run at a time; this state belongs to whichever control got the last
        /// left-button press.
        /// </summary>
        private static Control _active;
        private static Point _startCursor;
        private static Point _startScroll;
        private static bool _dragging;

        /// <summary>Idempotent: enables mouse drag scrolling on all forms (hooks the idle sweep once).</summary>
        public static void EnableGlobal()
        {
            // Repeated calls return at once, so the Idle handler is attached only once.
            if (_globalEnabled) return;
            _globalEnabled = true;
            Application.Idle += App_Idle_MelroliaTouchScroll_Wire;
        }

        private static void App_Idle_MelroliaTouchScroll_Wire(object sender, EventArgs e)
        {
            var now = Environment.TickCount;
            if (now - _lastSweepTick < SweepThrottleMs) return;
            _lastSweepTick = now;

            // Clears a drag whose control was disposed before a MouseUp arrived.
            if (_active != null && _active.IsDisposed)
                Reset();

            Form[] forms;
            try
            {
                // Copying OpenForms into an array first means forms opening or closing during
                // wiring cannot disturb the loop. If copying fails, this sweep is skipped and the
                // next one retries.
                var open = Application.OpenForms;
                forms = new Form[open.Count];
                for (int i = 0; i < forms.Length; i++) forms[i] = open[i];
            }
            catch (InvalidOperationException)
            {
                return;
            }
            catch (ArgumentException)
            {
                return;
            }

            for (int i = 0; i < forms.Length; i++)
            {
                var form = forms[i];
                if (form == null || form.IsDisposed) continue;
                try
                {
                    Wire(form);
                }
                catch (ObjectDisposedException) { /* form closed mid-walk */ }
                catch (Exception) { /* never let a sweep crash Application.Idle */ }
            }
        }

        /// <summary>Mark a control as already managed by its own drag logic so this
        /// component leaves it alone. Also prevents it from being wired.</summary>
        public static void Exclude(Control control)
        {
            if (control == null) return;
            try
            {
                // Removing handlers that were never added has no effect, so Exclude works before
                // or after a sweep has wired the control.
                control.MouseDown      -= OnMouseDown;
                control.MouseMove      -= OnMouseMove;
                control.MouseUp        -= OnMouseUp;
                // Checked first because ConditionalWeakTable.Add throws when the key already
                // exists. Only this control is excluded: Wire still recurses into its children and
                // may wire them.
                if (!Attached.TryGetValue(control, out _))
                    Attached.Add(control, new object());
            }
            catch (ArgumentException) { }
            catch (ObjectDisposedException) { }
        }

        #region Discovery

        private static void Wire(Control root)
        {
            if (root == null || root.IsDisposed) return;

            object ignored;
            // Every control is recorded on its first visit, candidate or not, so handlers are
            // never added twice. Children are still walked on every sweep, which picks up controls
            // added later.
            if (!Attached.TryGetValue(root, out ignored))
            {
                Attached.Add(root, new object());
                if (IsCandidate(root))
                {
                    root.MouseDown += OnMouseDown;
                    root.MouseMove += OnMouseMove;
                    root.MouseUp   += OnMouseUp;
                }
            }

            var kids = root.Controls;
            for (int i = 0; i < kids.Count; i++)
                Wire(kids[i]);
        }

        private static bool IsCandidate(Control c)
        {
            // Type names in the listed DevExpress namespaces are skipped, matched as substrings of
            // the full type name.
            if (!(c is ScrollableControl)) return false;
            string tn = c.GetType().FullName ?? string.Empty;
            if (tn.IndexOf("DevExpress.XtraGrid", StringComparison.Ordinal) >= 0) return false;
            if (tn.IndexOf("DevExpress.XtraLayout", StringComparison.Ordinal) >= 0) return false;
            if (tn.IndexOf("DevExpress.XtraEditors", StringComparison.Ordinal) >= 0) return false;
            if (tn.IndexOf("DevExpress.XtraRichEdit", StringComparison.Ordinal) >= 0) return false;
            return true;
        }

        #endregion

        #region Drag

        private static void OnMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            var sc = sender as ScrollableControl;
            // AutoScroll is read at press time, so a container that turns AutoScroll off
            // afterwards simply stops starting drags.
            if (sc == null || !sc.AutoScroll) return;

            _active     = sc;
            _dragging   = false;
            _startCursor = Cursor.Position;
            // Capture keeps MouseMove and MouseUp coming to this control after the cursor leaves
            // it.
            sc.Capture  = true;
            // AutoScrollPosition reads as negative offsets but is set with positive ones, so the
            // start is negated, e.g. scrolled 120 down reads (0, -120) and is stored as (0, 120).
            _startScroll = new Point(-sc.AutoScrollPosition.X, -sc.AutoScrollPosition.Y);
        }

        private static void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (_active == null || sender != _active) return;
            if (e.Button != MouseButtons.Left) return;

            try
            {
                // Screen cursor coordinates are used, so the delta does not shift as the content
                // under the cursor scrolls.
                var now = Cursor.Position;
                int dx  = now.X - _startCursor.X;
                int dy  = now.Y - _startCursor.Y;

                if (!_dragging)
                {
                    if (Math.Abs(dx) < DragThreshold && Math.Abs(dy) < DragThreshold) return;
                    _dragging = true;
                }

                var sc = _active as ScrollableControl;
                if (sc == null) return;
                // Content follows the cursor, e.g. start 120 and a 30-pixel drag down sets 90.
                sc.AutoScrollPosition = new Point(_startScroll.X - dx, _startScroll.Y - dy);
            }
            catch (ObjectDisposedException) { Reset(); }
            catch (InvalidOperationException) { Reset(); }
        }

        private static void OnMouseUp(object sender, MouseEventArgs e)
        {
            // Any button release on any wired control ends the current drag.
            Reset();
        }

        private static void Reset()
        {
            var was = _active;
            _active   = null;
            _dragging = false;
            try
            {
                // Capture is released only on a live control that still holds it; errors are
                // ignored because the control may be disposed mid-drag.
                if (was != null && !was.IsDisposed && was.Capture)
                    was.Capture = false;
            }
            catch { /* control may have been disposed mid-drag */ }
        }

        #endregion

        /// <summary>
        /// Weak keys let closed and collected controls drop out without being removed by hand; the
        /// value is only a marker.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, object> Attached = new ConditionalWeakTable<Control, object>();
    }
}
