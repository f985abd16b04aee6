/*
 * Hosts a WPF serial picker surface in a DevExpress window, passing the item unit, store, required
 * count, mode and preset selections straight through. When the surface raises Accepted, its Result
 * is copied here and the form closes with OK, while Cancelled and Escape close it without setting
 * OK.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms.Integration;
using DevExpress.XtraEditors;
using RalveDor.AppClasses.Items;

namespace RalveDor.AppForms.Invoice
{
    public sealed class FrmInvoiceSerialPicker : XtraForm
    {
        private readonly ItemEditor.SerialPickerDialog _surface;
        /// <summary>
        /// Starts empty so that a cancelled dialog yields no selections instead of null.
        /// </summary>
        public List<InvoiceSerialSelection> Result { get; private set; } = new List<InvoiceSerialSelection>();
        public FrmInvoiceSerialPicker(int itemUnitId, int storeId, int requiredCount, InvoiceSerialPickerMode mode, IEnumerable<InvoiceSerialSelection> current = null, IEnumerable<InvoiceSerialSelection> options = null)
        {
            // Receive mode gets one title and every other mode gets the other.
            Text = mode == InvoiceSerialPickerMode.Receive ? Localization2.UiStrings.gzo() : Localization2.UiStrings.gzO();
            RightToLeft = System.Windows.Forms.RightToLeft.Yes; RightToLeftLayout = true; StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            MinimumSize = new System.Drawing.Size(760, 560); Size = new System.Drawing.Size(880, 660); KeyPreview = true;
            _surface = new ItemEditor.SerialPickerDialog(itemUnitId, storeId, requiredCount, mode, current, options);
            _surface.Accepted += OnSurfaceAccepted;
            _surface.Cancelled += OnSurfaceCancelled;
            Controls.Add(new ElementHost { Dock = System.Windows.Forms.DockStyle.Fill, Child = _surface });
            KeyDown += OnFormKeyDown;
            Shown += OnFormShown;
        }
        /// <summary>
        /// DialogResult is set before Close so that callers of ShowDialog see OK.
        /// </summary>
        private void OnSurfaceAccepted(object sender, EventArgs e) { Result = _surface.Result; DialogResult = System.Windows.Forms.DialogResult.OK; Close(); }
        private void OnSurfaceCancelled(object sender, EventArgs e) { Close(); }
        private void OnFormKeyDown(object sender, System.Windows.Forms.KeyEventArgs e) { if (e.KeyCode == System.Windows.Forms.Keys.Escape) Close(); }
        /// <summary>
        /// Focus is queued on Shown, once the hosted surface is on screen.
        /// </summary>
        private void OnFormShown(object sender, EventArgs e) { _surface.QueueInitialFocus(); }
    }
}
