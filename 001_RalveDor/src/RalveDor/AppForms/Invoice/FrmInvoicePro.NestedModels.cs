/*
 * Nested helpers of the invoice form: a flyout panel with fade, dismissal and rounded-corner
 * logic, plus plain data holders for drafts, suppression records, lookups and item details. The
 * flyout can register itself as an application-wide message filter through AddMessageFilter, and
 * PreFilterMessage then hides it on Escape or on a mouse press outside its bounds. A fade timer
 * moves opacity up or down according to two flags. HideImmediately, the end of a fade-out, Dispose
 * and the owner's close each unregister the filter, and the _filterAdded flag keeps registration
 * and removal paired. The data classes carry no logic except InvoiceItemInfo's derived flags and
 * store check.
 */
#pragma warning disable CS8602, CS8603, CS8604, CS8629

using System;
using System.Collections.Generic;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : DevExpress.XtraEditors.XtraForm, System.IDisposable, RalveDor.Classes.IDaqiqGridLayoutOwner
    {
        private sealed partial class FlyoutPanel : DevExpress.XtraEditors.XtraForm, System.Windows.Forms.IMessageFilter
        {
            /// <summary>
            /// Stops any running fade and clears both flags so a later tick cannot resume it. It
            /// unregisters the filter, hides the panel and resets opacity to 0 so the next show
            /// starts from zero. Any exception is swallowed.
            /// </summary>
            public void HideImmediately()
            {
                try
                {
                    _fadeTimer.Stop();
                    this.RemoveMessageFilter();
                    _isShowingSmooth = false;
                    _isClosingSmooth = false;
                    if (!base.IsDisposed && base.Visible)
                    {
                        base.Hide();
                    }
                    base.Opacity = 0d;
                }
                catch (System.Exception)
                {
                }
            }

            /// <summary>
            /// Every branch returns false, so no message is consumed. The filter only observes:
            /// Escape and outside clicks still reach their normal target.
            /// </summary>
            public bool PreFilterMessage(ref System.Windows.Forms.Message m)
            {
                // The filter can stay registered while the panel is hidden, or after disposal if
                // removal was skipped, so those states are ignored here.
                if (!base.Visible || base.IsDisposed)
                    return false;

                // Only the low 16 bits of WParam are compared with the Escape key code.
                if (m.Msg == WM_KEYDOWN && ((int)m.WParam & 0xFFFF) == (int)System.Windows.Forms.Keys.Escape)
                {
                    this.HideSmooth();
                    return false;
                }

                // Covers left, right and middle presses in a client area and left presses in a
                // non-client area. Control.MousePosition is in screen coordinates, which match
                // Bounds for a top-level form.
                if (m.Msg == WM_LBUTTONDOWN || m.Msg == WM_RBUTTONDOWN ||
                    m.Msg == WM_MBUTTONDOWN || m.Msg == WM_NCLBUTTONDOWN)
                {
                    System.Drawing.Point mousePosition = System.Windows.Forms.Control.MousePosition;
                    if (!base.Bounds.Contains(mousePosition))
                    {
                        this.HideSmooth();
                    }
                }

                return false;
            }

            /// <summary>
            /// Each tick moves opacity by 0.18, and fading in takes precedence if both flags are
            /// set. From 0 the steps are 0.18, 0.36, 0.54, 0.72, 0.90, then Min(0.98, 1.08) = 0.98,
            /// which stops the timer after six ticks. Fading out from 0.98 gives 0.80, 0.62, 0.44,
            /// 0.26, 0.08, then Max(0, -0.10) = 0.
            /// </summary>
            private void OnFadeTick(object sender, System.EventArgs e)
            {
                if (_isShowingSmooth)
                {
                    base.Opacity = System.Math.Min(0.98d, base.Opacity + 0.18d);
                    if (base.Opacity >= 0.98d)
                    {
                        _isShowingSmooth = false;
                        _fadeTimer.Stop();
                    }
                    return;
                }

                if (_isClosingSmooth)
                {
                    base.Opacity = System.Math.Max(0d, base.Opacity - 0.18d);
                    // Uses a 0.02 threshold instead of exactly zero. Hiding also unregisters the
                    // filter, so the hidden panel stops reacting to clicks.
                    if (base.Opacity <= 0.02d)
                    {
                        _fadeTimer.Stop();
                        this.RemoveMessageFilter();
                        _isClosingSmooth = false;
                        base.Hide();
                        base.Opacity = 0d;
                    }
                    return;
                }

                // With neither flag set, the timer is stopped so it does not keep ticking idle.
                _fadeTimer.Stop();
            }

            /// <summary>
            /// Guarded by _filterAdded so repeated calls never add this form to the application's
            /// filter list more than once.
            /// </summary>
            private void AddMessageFilter()
            {
                if (_filterAdded)
                {
                    return;
                }

                System.Windows.Forms.Application.AddMessageFilter(this);
                _filterAdded = true;
            }

            /// <summary>
            /// Removes the filter only when this form added it, and clears the flag so a later
            /// AddMessageFilter can register it again.
            /// </summary>
            private void RemoveMessageFilter()
            {
                if (!_filterAdded)
                {
                    return;
                }

                System.Windows.Forms.Application.RemoveMessageFilter(this);
                _filterAdded = false;
            }

            private void ApplyRoundedRegion()
            {
                // A zero or negative size would give a degenerate path, so the region is left
                // unchanged.
                if (base.Width <= 0 || base.Height <= 0)
                {
                    return;
                }

                using (System.Drawing.Drawing2D.GraphicsPath path = CreateRoundedPath(new System.Drawing.Rectangle(0, 0, base.Width, base.Height), CornerRadius))
                {
                    // The previous Region holds an unmanaged handle, so it is disposed before the
                    // new one replaces it.
                    System.Drawing.Region oldRegion = base.Region;
                    oldRegion?.Dispose();
                    base.Region = new System.Drawing.Region(path);
                }
            }

            /// <summary>
            /// The diameter is Max(4, radius) * 2, so any radius below 4 acts as 4. For radius 10
            /// each corner gets an arc in a 20×20 square, drawn clockwise: top-left from 180°,
            /// top-right from 270°, bottom-right from 0°, bottom-left from 90°. CloseFigure joins
            /// them with straight edges.
            /// </summary>
            private static System.Drawing.Drawing2D.GraphicsPath CreateRoundedPath(System.Drawing.Rectangle bounds, int radius)
            {
                int diameter = System.Math.Max(4, radius) * 2;
                System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
                path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180f, 90f);
                path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270f, 90f);
                path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0f, 90f);
                path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90f, 90f);
                path.CloseFigure();
                return path;
            }

            /// <summary>
            /// Unregisters the filter before disposal, because the application would otherwise keep
            /// a reference to this form and keep calling PreFilterMessage on it.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    this.RemoveMessageFilter();
                    _fadeTimer?.Dispose();
                }
                base.Dispose(disposing);
            }

            /// <summary>
            /// Makes sure the filter does not outlive the owner form, even if the panel itself is
            /// not hidden or disposed.
            /// </summary>
            private void OnOwnerFormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
            {
                this.RemoveMessageFilter();
            }
        }

        /// <summary>
        /// Holds an invoice header, its totals and its lines as one string. The last four
        /// properties record the schema version, database signature, user and save time.
        /// </summary>
        private sealed class DraftSnapshot
        {
            public int InvoiceType { get; set; }
            public string? InvoiceCode { get; set; }
            public System.DateTime InvoiceDate { get; set; }
            public int StoreId { get; set; }
            public System.Nullable<int> CostCenterId { get; set; }
            public System.Nullable<int> AccId { get; set; }
            public string? AccName { get; set; }
            public string? Phone { get; set; }
            public string? Address { get; set; }
            public string? Note { get; set; }
            public int PayTypeId { get; set; }
            public int CashBoxId { get; set; }
            public decimal Discount { get; set; }
            public System.Nullable<decimal> DiscountPercent { get; set; }
            public int ExpensesBearerId { get; set; }
            public decimal Expenses { get; set; }
            public decimal Additions { get; set; }
            public decimal TaxAmount { get; set; }
            public decimal WithholdingAmount { get; set; }
            public System.Nullable<decimal> WithholdingPercent { get; set; }
            public decimal Paid { get; set; }
            public decimal Net { get; set; }
            public decimal Remaining { get; set; }
            public string? LinesJson { get; set; }

            public int DraftSchemaVersion { get; set; }
            public string? DatabaseSignature { get; set; }
            public int UserId { get; set; }
            public System.DateTime SavedAt { get; set; }
        }

        /// <summary>
        /// Records a fingerprint for one database signature and user, valid from SuppressedAt until
        /// ExpiresAt.
        /// </summary>
        private sealed class SuppressionRecord
        {
            public string? Fingerprint { get; set; }
            public string? DatabaseSignature { get; set; }
            public int UserId { get; set; }
            public System.DateTime SuppressedAt { get; set; }
            public System.DateTime ExpiresAt { get; set; }
        }

        /// <summary>
        /// Colour.FromArgb with three arguments gives an opaque colour, alpha 255. Each component
        /// must be in 0–255, or it throws ArgumentException.
        /// </summary>
        private struct ColorPair
        {
            public System.Drawing.Color Back;
            public System.Drawing.Color Fore;

            public ColorPair(int backRed, int backGreen, int backBlue, int foreRed, int foreGreen, int foreBlue)
            {
                this.Back = System.Drawing.Color.FromArgb(backRed, backGreen, backBlue);
                this.Fore = System.Drawing.Color.FromArgb(foreRed, foreGreen, foreBlue);
            }
        }

        /// <summary>
        /// One item unit in one store, with its cost and four sale-price levels.
        /// </summary>
        private sealed class ItemLookupRow
        {
            public int StoreID { get; set; }
            public int ItemUnitID { get; set; }
            public string? Barcode { get; set; }
            public string? ItemName { get; set; }
            public string? UnitName { get; set; }
            public decimal Cost { get; set; }
            public decimal SalePrice1 { get; set; }
            public decimal SalePrice2 { get; set; }
            public decimal SalePrice3 { get; set; }
            public decimal SalePrice4 { get; set; }
        }

        private sealed class PriceTierItem
        {
            public int TierID { get; set; }
            public string? TierName { get; set; }
        }

        private class AccountInfo
        {
            public string AccountName { get; set; }
            public string Phone { get; set; }
            public string Address { get; set; }
            public decimal Balance { get; set; }
            public bool BalanceUnavailable { get; set; }
            public System.DateTime? LastTransactionDate { get; set; }
            public string LastTransactionType { get; set; }
            public string LastTransactionNotes { get; set; }
            public string AccountType { get; set; }
        }

        private sealed class ItemUnitConversion
        {
            public int ItemUnitID { get; set; }
            public int ItemID { get; set; }
            public decimal UnitFactory { get; set; }
        }

        private sealed class InvoiceLine
        {
            public int ItemUnitID { get; set; }
            public int StoreID { get; set; }
            public decimal Quantity { get; set; }
            public bool TracksExpiry { get; set; }
            public bool HasBatch { get; set; }
            public bool AllowEquivalentUnits { get; set; }
            public string DisplayName { get; set; } = Localization2.UiStrings.Pt();
        }

        /// <summary>
        /// Row is initialised with null! and must be assigned before use. Pairs the price on the
        /// document with the expected price for a unit and tier.
        /// </summary>
        private sealed class PendingInspectorMasterPrice
        {
            public System.Data.DataRow Row = null!;
            public int UnitId;
            public int Tier;
            public decimal DocumentPrice;
            public decimal ExpectedPriceBC;
        }

        internal sealed class ItemUnit
        {
            public int ItemUnitId;
            public string UnitName;
            public decimal UnitFactor;
            public string? Barcode;
            public decimal AvailableInCurrentStore;
        }

        internal sealed class StoreBalance
        {
            public int StoreId;
            public string StoreName;
            public decimal BaseQty;
            public string FormattedByUnits;
        }

        internal sealed class InvoiceItemInfo
        {
            public int ItemId;
            public int ItemType;
            public bool IsService;
            public bool IsPackaging;
            public bool IsAreaItem;
            public string AreaBadgeText;
            public bool IsDrugOrExpiry;
            public string DrugBadgeText;
            public bool TracksSerial;
            public string NatureBadgeText = Messages.MessageTexts.vd();
            public List<string> ExtraBarcodes = new List<string>();
            public List<ItemUnit> Units = new List<ItemUnit>();
            public List<StoreBalance> StoreBalances = new List<StoreBalance>();
            /// <summary>
            /// A null list counts as empty, and two or more units are needed for true.
            /// </summary>
            public bool HasMultipleUnits => this.Units != null && this.Units.Count > 1;
            public bool HasExtraBarcodes => this.ExtraBarcodes != null && this.ExtraBarcodes.Count > 0;
            /// <summary>
            /// An empty or null list gives false. More than one balance gives true without checking
            /// store IDs. A single balance gives true only when its store differs: a balance at
            /// store 3 gives false for storeId 3 and true for storeId 5.
            /// </summary>
            public bool IsInOtherStore(int storeId)
            {
                if (this.StoreBalances == null || this.StoreBalances.Count == 0)
                    return false;
                if (this.StoreBalances.Count > 1)
                    return true;
                return this.StoreBalances[0].StoreId != storeId;
            }
        }
    }
}
#pragma warning restore CS8602, CS8603, CS8604, CS8629
