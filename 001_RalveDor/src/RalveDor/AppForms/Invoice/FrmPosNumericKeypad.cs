/*
 * Shows a borderless numeric keypad dialog built around a hosted WPF surface, and returns either
 * one decimal or the list of confirmed fields. The static Ask and AskFields methods get a form
 * from Acquire, place it over the owner, show it modally and always hand it back through Release
 * in a finally block. Acquire reuses the calling thread's cached form when it is idle and hidden,
 * and builds a new one otherwise. The surface raises confirm, cancel and drag events: the first
 * two set DialogResult and close the form, and the third starts a native caption drag. Prewarm
 * fills the per-thread cache ahead of time, and ReleaseCache empties it on teardown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using DevExpress.XtraEditors;

namespace RalveDor.AppForms.Invoice
{
    public class FrmPosNumericKeypad : XtraForm
    {
        /// <summary>
        /// Owned by the form; Dispose detaches its child before disposing it.
        /// </summary>
        private ElementHost _host;
        /// <summary>
        /// The WPF content; its confirm event is the only path that closes the dialog as OK.
        /// </summary>
        private PosNumericKeypadWpfSurface _surface;

        /// <summary>
        /// One cache slot per thread, since the form and its WPF child belong to the thread that
        /// created them; each thread's slot starts null.
        /// </summary>
        [ThreadStatic]
        private static FrmPosNumericKeypad _cached;
        /// <summary>
        /// Set from Acquire until Release; while true, Acquire will not hand this form out again
        /// and ReleaseCache will not dispose it.
        /// </summary>
        private bool _inUse;

        /// <summary>
        /// Window message values shared by the WndProc overrides and BeginOsDrag; HTCAPTION makes a
        /// button press act as a press on the title bar.
        /// </summary>
        private const int WM_MOUSEACTIVATE = 0x0021;
        private const int MA_ACTIVATE = 1;
        private const int WM_NCLBUTTONDOWN = 0x00A1;
        private const int HTCAPTION = 2;

        /// <summary>
        /// Native calls used only by BeginOsDrag to hand a mouse drag over to Windows.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// First confirmed field's value; ApplyFields resets it to 0, so it is meaningful only
        /// after an OK result.
        /// </summary>
        public decimal Value { get; private set; }

        /// <summary>
        /// Null until the surface confirms, and reset to null each time the form is reused.
        /// </summary>
        public IReadOnlyList<PosKeypadField> Fields { get; private set; }

        // Builds the keypad window around the hosted WPF surface.
        public FrmPosNumericKeypad(IEnumerable<PosKeypadField> fields)
        {
            // Same filtering as NormalizeFields: input {null, f} keeps only f, and {null} throws
            // ArgumentException.
            if (fields == null)
                throw new ArgumentNullException(nameof(fields));

            List<PosKeypadField> safeFields = new List<PosKeypadField>();
            foreach (PosKeypadField field in fields)
            {
                if (field != null)
                    safeFields.Add(field);
            }

            if (safeFields.Count == 0)
                throw new ArgumentException("At least one keypad field is required.", nameof(fields));

            Name = nameof(FrmPosNumericKeypad);
            // Manual start position lets LocateNearOwner set the location; KeyPreview lets the
            // form see Esc before the hosted control does.
            StartPosition = FormStartPosition.Manual;
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            KeyPreview = true;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            BackColor = Color.White;

            // Width is fixed at 430; the height is 702 for several fields and 632 for one.
            Size targetClientSize = new Size(430, safeFields.Count > 1 ? 702 : 632);
            if (ClientSize != targetClientSize)
                ClientSize = targetClientSize;

            _surface = new PosNumericKeypadWpfSurface(safeFields);
            // These handlers are attached once per instance and stay attached across every reuse
            // of a cached form.
            _surface.ConfirmedFields += Surface_ConfirmedFields;
            _surface.CancelRequested += Surface_CancelRequested;
            _surface.DragRequested += BeginOsDrag;
            KeyDown += FrmPosNumericKeypad_KeyDown;

            // This host answers mouse activation itself, like the form's own WndProc.
            _host = new NoActivateElementHost
            {
                Dock = DockStyle.Fill,
                Child = _surface
            };
            Controls.Add(_host);
        }

        // Handles Windows form state and user interaction events.
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_MOUSEACTIVATE)
            {
                // Answer mouse activation directly without further processing.
                m.Result = (IntPtr)MA_ACTIVATE;
                return;
            }
            base.WndProc(ref m);
        }

        // Releases native/managed resources owned by this object.
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Clears the thread's cache slot so it does not go on holding a disposed form.
                if (ReferenceEquals(_cached, this))
                    _cached = null;
                if (_host != null)
                {
                    _host.Child = null;
                    _host.Dispose();
                    _host = null;
                }
                // Only the reference to the surface is dropped here; nothing in this method
                // disposes it.
                _surface = null;
            }
            base.Dispose(disposing);
        }

        // Centres the keypad over the owner form, kept inside the screen's working area.
        private void LocateNearOwner(IWin32Window owner)
        {
            try
            {
                // The owner may be a Control or only a window handle; if neither resolves to a
                // form, the keypad centres on the working area of the screen under the mouse.
                Control ownerControl = owner as Control ??
                    (owner != null && owner.Handle != IntPtr.Zero
                        ? Control.FromHandle(owner.Handle)
                        : null);
                Form ownerForm = ownerControl as Form ?? ownerControl?.FindForm();
                Rectangle anchor = ownerForm != null && ownerForm.IsHandleCreated
                    ? ownerForm.Bounds
                    : Screen.FromPoint(Control.MousePosition).WorkingArea;
                Screen screen = ownerForm != null && ownerForm.IsHandleCreated
                    ? Screen.FromControl(ownerForm)
                    : Screen.FromPoint(Control.MousePosition);
                Rectangle work = screen.WorkingArea;

                // Example: anchor at 0,0 and 1920 wide with Width 430 gives left = (1920-430)/2 =
                // 745. An owner at left -200 and 400 wide gives -200 + (-30/2) = -215, which the
                // next line clamps to work.Left.
                int left = anchor.Left + ((anchor.Width - Width) / 2);
                int top = anchor.Top + ((anchor.Height - Height) / 2);
                left = Math.Max(work.Left, Math.Min(left, work.Right - Width));
                top = Math.Max(work.Top, Math.Min(top, work.Bottom - Height));
                Location = new Point(left, top);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        // Applies caller-supplied values before the cached keypad is shown.
        private void ApplyFields(List<PosKeypadField> fields)
        {
            // Safe to index: NormalizeFields guarantees at least one field.
            Text = fields.Count > 1 ? "ادخال العددية" : fields[0].Caption;
            Size targetClientSize = new Size(430, fields.Count > 1 ? 702 : 632);
            if (ClientSize != targetClientSize)
                ClientSize = targetClientSize;

            // Clears the previous prompt's outcome so a cancelled reuse cannot return a stale
            // Value or Fields.
            Value = 0m;
            Fields = null;
            DialogResult = DialogResult.None;
            // The surface is null once the form has been disposed.
            _surface?.LoadFields(fields);
        }

        // Drops null fields from the caller's input and requires at least one.
        private static List<PosKeypadField> NormalizeFields(IEnumerable<PosKeypadField> fields)
        {
            if (fields == null)
                throw new ArgumentNullException(nameof(fields));

            List<PosKeypadField> safeFields = new List<PosKeypadField>();
            foreach (PosKeypadField field in fields)
            {
                if (field != null)
                    safeFields.Add(field);
            }

            if (safeFields.Count == 0)
                throw new ArgumentException("At least one keypad field is required.", nameof(fields));

            return safeFields;
        }

        // Uses the reusable POS keypad of the calling thread. If a nested
        // request arrives on the same thread, it receives a temporary second
        // instance instead of corrupting the active prompt.
        private static FrmPosNumericKeypad Acquire(IEnumerable<PosKeypadField> fields)
        {
            // Validates first so bad input throws before the cache is touched.
            List<PosKeypadField> safeFields = NormalizeFields(fields);
            FrmPosNumericKeypad cached = _cached;
            // A nested request made while a prompt is open fails the _inUse and Visible checks and
            // falls through to a new instance.
            if (cached != null && !cached.IsDisposed && !cached._inUse &&
                !cached.Visible && cached._surface != null)
            {
                try
                {
                    // If the reused form throws ObjectDisposedException or
                    // InvalidOperationException, it is discarded and a fresh form is built below.
                    cached.ApplyFields(safeFields);
                    cached._inUse = true;
                    return cached;
                }
                catch (ObjectDisposedException)
                {
                    DisposeCached(cached);
                }
                catch (InvalidOperationException)
                {
                    DisposeCached(cached);
                }
            }

            // The new form is not cached here; Release decides whether to keep it.
            return new FrmPosNumericKeypad(safeFields)
            {
                _inUse = true
            };
        }

        // Removes a cached native window and its embedded WPF surface after a
        // cross-thread or disposal fault. The caller can safely recreate a
        // keypad on the requesting thread afterwards.
        private static void DisposeCached(FrmPosNumericKeypad keypad)
        {
            if (ReferenceEquals(_cached, keypad))
                _cached = null;
            try
            {
                // Disposing a form that was already disposed is tolerated.
                keypad.Dispose();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        // Returns the reusable keypad to its owner thread cache on OK/Cancel/X.
        private static void Release(FrmPosNumericKeypad keypad)
        {
            if (keypad == null)
                return;

            // Cleared first, so even a disposed keypad stops counting as mid-prompt.
            keypad._inUse = false;
            try
            {
                // Detach the owner so a stale owner cannot later dispose
                // the cached keypad.
                keypad.Owner = null;
            }
            catch { }

            // A disposed form is never kept in the cache.
            if (keypad.IsDisposed)
            {
                if (ReferenceEquals(_cached, keypad))
                    _cached = null;
                return;
            }

            // Nested example: the outer prompt holds cached A and the inner one gets new B.
            // Releasing B finds A in the slot, so B is disposed; releasing A keeps it. With an
            // empty slot, the released form becomes the cached one.
            if (_cached == null)
                _cached = keypad;
            else if (!ReferenceEquals(_cached, keypad))
                keypad.Dispose();
        }

        // Creates the native handles and WPF surface ahead of the first prompt
        // and keeps the keypad in the thread cache.
        public static void Prewarm()
        {
            // A live cached form, even one in use, makes this a no-op.
            if (_cached != null && !_cached.IsDisposed)
                return;

            FrmPosNumericKeypad keypad = null;
            try
            {
                keypad = new FrmPosNumericKeypad(new[]
                {
                    new PosKeypadField("الكعك", 0m, null, null, 3, true)
                });
                // Reading Handle forces the native window to be created without showing the form;
                // the host is forced the same way.
                if (!keypad.IsHandleCreated)
                    _ = keypad.Handle;
                if (keypad._host != null && !keypad._host.IsHandleCreated)
                    _ = keypad._host.Handle;
                // _inUse stays false, so the next Acquire on this thread can reuse this form.
                _cached = keypad;
            }
            catch (Exception)
            {
                _cached = null;
                if (keypad != null)
                {
                    try { keypad.Dispose(); } catch (ObjectDisposedException) { }
                }
            }
        }

        // Disposes the cached keypad on app teardown (only if not mid-prompt).
        public static void ReleaseCache()
        {
            FrmPosNumericKeypad cached = _cached;
            // The slot is cleared before the checks; a form that is mid-prompt is not disposed and
            // is left for its prompt to finish.
            _cached = null;
            if (cached == null || cached._inUse || cached.IsDisposed)
                return;
            try { cached.Dispose(); } catch (ObjectDisposedException) { }
        }

        // Preserves the historic single-value signature for legacy call sites.
        public FrmPosNumericKeypad(PosKeypadPurpose purpose,
                                   decimal initialValue,
                                   decimal? maxValue,
                                   decimal? minValue = null,
                                   int decimals = 3)
            : this(new[]
            {
                new PosKeypadField(PosNumericKeypadWpfSurface.PurposeCaption(purpose),
                                   initialValue, maxValue, minValue, decimals, true)
            })
        {
        }

        // Moves the undecorated modal from the WPF header through Windows.
        private void BeginOsDrag()
        {
            // Sending a message needs a live window handle.
            if (IsDisposed || Disposing || !IsHandleCreated)
                return;

            // Ends the current mouse capture, then posts a title-bar press so Windows runs its own
            // move loop for the undecorated window.
            ReleaseCapture();
            SendMessage(Handle, WM_NCLBUTTONDOWN, new IntPtr(HTCAPTION), IntPtr.Zero);
        }

        public static decimal? Ask(
            IWin32Window owner,
            PosKeypadPurpose purpose,
            decimal initialValue,
            decimal? maxValue,
            decimal? minValue = null,
            int decimals = 3)
        {
            // Wraps the single value as one field; any close other than OK returns null.
            FrmPosNumericKeypad keypad = Acquire(new[]
            {
                new PosKeypadField(PosNumericKeypadWpfSurface.PurposeCaption(purpose),
                    initialValue, maxValue, minValue, decimals, true)
            });

            try
            {
                keypad.LocateNearOwner(owner);
                // ShowDialog blocks until a handler sets DialogResult and calls Close.
                return keypad.ShowDialog(owner) == DialogResult.OK
                    ? (decimal?)keypad.Value
                    : null;
            }
            finally
            {
                // Runs on exceptions too, so _inUse is always cleared.
                Release(keypad);
            }
        }

        public static IReadOnlyList<PosKeypadField> AskFields(IWin32Window owner, params PosKeypadField[] fields)
        {
            FrmPosNumericKeypad keypad = Acquire(fields);
            try
            {
                keypad.LocateNearOwner(owner);
                // Returns the surface's confirmed list, or null on cancel, Esc or the window's
                // close button.
                return keypad.ShowDialog(owner) == DialogResult.OK
                    ? keypad.Fields
                    : null;
            }
            finally
            {
                Release(keypad);
            }
        }

        // Stores the confirmed fields and closes the keypad as OK.
        private void Surface_ConfirmedFields(IReadOnlyList<PosKeypadField> fields)
        {
            Fields = fields;
            // Mirrors the first field so Ask can return one decimal; an empty list yields 0.
            Value = fields.Count > 0 ? fields[0].Value : 0m;
            DialogResult = DialogResult.OK;
            Close();
        }

        // Handles the visible WPF cancel action without allowing Enter/click
        // bubbling ambiguity to close as OK.
        private void Surface_CancelRequested()
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        // Closes the keypad as cancelled on Esc.
        private void FrmPosNumericKeypad_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Esc is handled here; other keys reach the surface untouched.
            if (e.KeyCode != Keys.Escape)
                return;

            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Applies the form's mouse-activation answer to the window that hosts the WPF content.
        /// </summary>
        private sealed class NoActivateElementHost : ElementHost
        {
            private const int WM_MOUSEACTIVATE = 0x0021;
            private const int MA_ACTIVATE = 1;

            // Handles Windows form state and user interaction events.
            protected override void WndProc(ref Message m)
            {
                if (m.Msg == WM_MOUSEACTIVATE)
                {
                    m.Result = (IntPtr)MA_ACTIVATE;
                    return;
                }
                base.WndProc(ref m);
            }
        }
    }
}
