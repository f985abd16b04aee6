/*
 * Swaps the invoice form's WinForms header, entry and bottom panels for two hosted WPF surfaces,
 * docked above and below the details grid, and keeps the two UI layers in step. InitializeWpfHosts
 * builds the ElementHosts, hides the old panels and sizes the hosts. It then copies header values
 * into WPF and wires events; after that, size, DPI, load, display and shown events start layout
 * refreshes. Host heights come from measuring the WPF roots in device-independent units, scaling
 * by DPI and applying screen-dependent minimums. ApplyHostHeights then places the hosts and the
 * details panel. WireWpfEvents routes WPF clicks and edits to the form's handlers and copies
 * values into the DevExpress editors, most followed by AutoSave.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Media;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Models;

namespace RalveDor.AppForms.Invoice
{

    public partial class FrmInvoicePro : DevExpress.XtraEditors.XtraForm, RalveDor.Classes.IDaqiqGridLayoutOwner
    {
        /// <summary>
        /// Returns the grid's in-place editor, opening one on the focused cell when the grid has
        /// focus but no editor is showing. It returns null while the WPF header holds keyboard
        /// focus, when there is no view, or when no row and column are focused.
        /// </summary>
        public System.Windows.Forms.Control GetActiveGridEditor()
        {
            // لا نُظهر محرر الشبكة أثناء تركيز عنصر WPF (الصنف/الباركود/…).
            // ظهوره بالتزامن مع تركيز WPF يسبّب تقطّعًا في الكتابة ومنع الأحداث.
            if (_headerWpfSurface is not null && _headerWpfSurface.IsKeyboardFocusWithin)
                return null;

            if (gridView is null)
                return null;

            // An editor that is already open is returned as is, without calling ShowEditor again.
            if (gridView.ActiveEditor is not null)
                return gridView.ActiveEditor;

            // The focused row handle must be zero or more and a column must be focused, so no
            // editor is forced open when no data row is focused.
            if (gridControl is not null && gridControl.ContainsFocus && gridView.FocusedRowHandle >= 0 && gridView.FocusedColumn is not null)
            {
                // ActiveEditor is read back after ShowEditor, so if no editor opens the caller
                // still gets null.
                gridView.ShowEditor();
                return gridView.ActiveEditor;
            }

            return null;
        }

        #region WPF Hybrid Layout

        /// <summary>
        /// Builds the two WPF surfaces and their hosts and takes over the form layout from the
        /// legacy panels. It then sizes the hosts, fills the header and wires all events. A failure
        /// at any step is logged as a UI warning and swallowed, so the form still opens, but every
        /// step after the failing one is skipped.
        /// </summary>
        private void InitializeWpfHosts()
        {
            try
            {
                _headerWpfSurface = new InvoiceProHeaderWpfSurface();
                _bottomWpfSurface = new InvoiceProBottomWpfSurface();

                // 195 and 126 are only starting pixel heights; UpdateHybridWpfHostHeights replaces
                // them once the WPF content has been measured.
                _headerElementHost = new ElementHost
                {
                    Dock = DockStyle.Top,
                    Height = 195,
                    Child = _headerWpfSurface,
                    BackColor = System.Drawing.Color.FromArgb(248, 250, 252)
                };

                _bottomElementHost = new ElementHost
                {
                    Dock = DockStyle.Bottom,
                    Height = 126,
                    Child = _bottomWpfSurface,
                    BackColor = System.Drawing.Color.FromArgb(248, 250, 252)
                };

                // Hidden and undocked, the legacy panels take no part in docking, so they leave no
                // gaps around the WPF hosts.
                pnlHeader.Visible = false;
                pnlHeader.Dock = DockStyle.None;
                pnlEntry.Visible = false;
                pnlEntry.Dock = DockStyle.None;
                pnlBottom.Visible = false;
                pnlBottom.Dock = DockStyle.None;

                // WinForms docks controls from the back of the z-order forward. Sending the hosts
                // to the back lets them claim the top and bottom edges before the Fill controls
                // take the rest.
                Controls.Add(_headerElementHost);
                Controls.Add(_bottomElementHost);
                _headerElementHost.SendToBack();
                _bottomElementHost.SendToBack();

                // Bringing the details panel and the grid to the front makes their Fill dock use
                // only the space left between the two hosts.
                detailsPanel.Visible = true;
                detailsPanel.Dock = DockStyle.Fill;
                detailsPanel.BringToFront();

                gridControl.Visible = true;
                gridControl.Dock = DockStyle.Fill;
                gridControl.BringToFront();
                // Layout is performed before measuring so ClientSize and the docked bounds are
                // current when the host heights are worked out.
                PerformLayout();
                UpdateHybridWpfHostHeights();
                detailsPanel.PerformLayout();
                gridControl.Refresh();

                UpdateHeaderTitle();
                UpdateTypeButton();
                UpdatePriceTierButton();
                WireWpfEvents();
                SyncHeaderFieldsToWpf();

                // These subscriptions are made once here, so later content, form, DPI, load and
                // display changes can redo the layout after construction.
                if (_headerWpfSurface.RootStack != null)
                    _headerWpfSurface.RootStack.SizeChanged += OnHeaderSizeChanged;
                if (_bottomWpfSurface.RootStack != null)
                    _bottomWpfSurface.RootStack.SizeChanged += OnBottomSizeChanged;
                SizeChanged += OnHybridHostHeightRefresh;
                DpiChangedAfterParent += OnDpiChangedAfterParentRefresh;
                DpiChanged += OnDpiChangedRefresh;
                Load += OnLoadRefresh;
                // DisplaySettingsChanged is a static event, so the handler is kept in a local and
                // removed on Disposed; otherwise the static event would hold the form alive and
                // call into it after disposal.
                EventHandler displayChanged = OnHandleCreatedRefresh;
                Microsoft.Win32.SystemEvents.DisplaySettingsChanged += displayChanged;
                Disposed += (_, __) => Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= displayChanged;
                Shown += OnFormShownSync;
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, nameof(FrmInvoicePro), nameof(InitializeWpfHosts),
                    null, Messages.MessageTexts.WpfHostsInitFailed(), null, null, null, DaqiqErrorSeverity.Warning);
            }
        }

        /// <summary>
        /// Copies the invoice number, its read-only state, the date, the current user name and the
        /// totals summary into the WPF header. _syncingToWpf stays true the whole time so listeners
        /// can tell the change came from the form. Errors are swallowed, and the flag is always
        /// cleared in finally.
        /// </summary>
        private void SyncHeaderFieldsToWpf()
        {
            if (_headerWpfSurface is null)
                return;

            _syncingToWpf = true;
            try
            {
                // A blank invoice number shows the loading text instead of an empty box.
                _headerWpfSurface.TxtInvoiceNo.Text = string.IsNullOrWhiteSpace(txtInvoiceNo?.Text)
                    ? Localization2.UiStrings.Loading()
                    : txtInvoiceNo.Text;
                // When the editor or its properties are null the WPF field defaults to read-only.
                _headerWpfSurface.TxtInvoiceNo.IsReadOnly = txtInvoiceNo?.Properties?.ReadOnly ?? true;
                // The date is copied only when the editor holds a DateTime; any other value leaves
                // the WPF picker unchanged.
                if (deDate?.EditValue is DateTime date)
                    _headerWpfSurface.DpDate.SelectedDate = date;
                if (_headerWpfSurface.TxtUserName != null)
                {
                    var un = Auth.CurrentUser?.UserName;
                    _headerWpfSurface.TxtUserName.Text = string.IsNullOrWhiteSpace(un) ? Localization2.UiStrings.UserEmpty() : un;
                }
                // The totals summary is refreshed while the sync flag is still raised, like the
                // other fields.
                RefreshTotalsSummary();
            }
            catch
            {
            }
            finally
            {
                _syncingToWpf = false;
            }
        }

        /// <summary>
        /// Runs the height update at once, then again through BeginInvoke after the current
        /// message. The second pass sees WPF content that has had time to re-arrange after a change
        /// such as a new payment type.
        /// </summary>
        private void QueueHostHeightUpdate()
        {
            UpdateHybridWpfHostHeights();
            // BeginInvoke needs a window handle, so queueing is skipped before the handle exists
            // or while the form is being disposed.
            if (!IsHandleCreated || IsDisposed || Disposing)
                return;
            try
            {
                BeginInvoke(new Action(UpdateHybridHostHeights));
            }
            catch
            {
            }
        }

        /// <summary>
        /// A lighter height pass that uses the roots' current desired and actual heights. Unlike
        /// UpdateHybridWpfHostHeights, it does not adapt the surfaces, re-measure them or check the
        /// cached inputs. Example at DPI scale 1.5: desired 150 DIP and actual 140 give max(150,
        /// 150) = 150, then 150 × 1.5 + 6 = 231 px. The non-compact minimum of 192 × 1.5 = 288
        /// wins, so the header becomes 288 px.
        /// </summary>
        private void RecalculateHostHeights()
        {
            // _updatingHybridHostHeights is shared with UpdateHybridWpfHostHeights, so a layout
            // pass that raises SizeChanged cannot start a nested height update.
            if (_updatingHybridHostHeights || IsDisposed || Disposing)
                return;
            if (_headerElementHost is null || _bottomElementHost is null ||
                _headerWpfSurface?.RootStack is null || _bottomWpfSurface?.RootStack is null)
            {
                return;
            }

            _updatingHybridHostHeights = true;
            try
            {
                var dpi = DaqiqLayoutInspector.GetWpfDpiScale(_headerWpfSurface, this);
                // If the WPF scale cannot be read, the form's DeviceDpi over 96 is used instead;
                // 144 DPI gives 1.5, and no DPI at all gives 1.
                if (dpi <= 0.1)
                    dpi = DeviceDpi > 0 ? DeviceDpi / 96d : 1d;

                // Adding 10 DIP to the header's actual height and 8 DIP to the bottom's keeps the
                // host from shrinking below what is already rendered.
                var headerDip = Math.Max(
                    _headerWpfSurface.RootStack.DesiredSize.Height,
                    _headerWpfSurface.RootStack.ActualHeight + 10);
                var bottomDip = Math.Max(
                    _bottomWpfSurface.RootStack.DesiredSize.Height,
                    _bottomWpfSurface.RootStack.ActualHeight + 8);

                // The screen's working-area height is turned into DIP to choose the minimums. For
                // example, 1080 px at scale 1.5 is 720 DIP, below 800, so the smaller compact
                // minimums of 174 and 58 apply.
                var wa = Screen.FromControl(this);
                var waHeightDip = wa != null ? wa.WorkingArea.Height / dpi : SystemParameters.WorkArea.Height;
                var compactScreen = waHeightDip > 0 && waHeightDip < 800;

                var minHeader = (int)Math.Ceiling((compactScreen ? 174 : 192) * dpi);
                var minBottom = (int)Math.Ceiling((compactScreen ? 58 : 96) * dpi);

                var requiredHeader = Math.Max(minHeader, (int)Math.Ceiling(headerDip * dpi) + 6);
                var requiredBottom = Math.Max(minBottom, (int)Math.Ceiling(bottomDip * dpi) + 6);

                ApplyHostHeights(requiredHeader, requiredBottom);
            }
            catch
            {
            }
            finally
            {
                _updatingHybridHostHeights = false;
            }
        }

        /// <summary>
        /// The full height pass. It adapts both surfaces to the current width, measures them with
        /// unlimited height, then turns the result into pixel heights no smaller than the
        /// DPI-scaled minimums. A dpiScaleOverride above 0.1 is used as the scale directly, and any
        /// override above zero also bypasses the cached-input shortcut.
        /// </summary>
        public void UpdateHybridWpfHostHeights(double dpiScaleOverride = 0)
        {
            if (_updatingHybridHostHeights || IsDisposed || Disposing)
                return;
            if (_headerElementHost is null || _bottomElementHost is null ||
                _headerWpfSurface is null || _bottomWpfSurface is null)
            {
                return;
            }

            _updatingHybridHostHeights = true;
            try
            {
                double dpi = dpiScaleOverride > 0.1
                    ? dpiScaleOverride
                    : DaqiqLayoutInspector.GetWpfDpiScale(_headerWpfSurface, this);
                if (dpi <= 0.1)
                    dpi = DeviceDpi > 0 ? DeviceDpi / 96d : 1d;

                var clientW = ClientSize.Width > 0 ? ClientSize.Width : Width;
                var botVis = _bottomWpfSurface.BtnInstallments != null
                    && _bottomWpfSurface.BtnInstallments.Visibility == Visibility.Visible;

                // When width, DPI (within 0.005), installments-button visibility and host sizes of
                // at least 180 and 110 px are all unchanged, the current heights are reused.
                // ApplyHostHeights still runs, so the details panel follows a changed client
                // height.
                if (dpiScaleOverride <= 0
                    && clientW == _lastMeasuredHostClientW
                    && Math.Abs(dpi - _lastMeasuredHostDpi) < 0.005
                    && botVis == _lastMeasuredInstallmentsVisible
                    && _headerElementHost.Height >= 180
                    && _bottomElementHost.Height >= 110)
                {
                    ApplyHostHeights(_headerElementHost.Height, _bottomElementHost.Height);
                    return;
                }

                // These inputs are kept so the next call can take the shortcut above.
                _lastMeasuredHostClientW = clientW;
                _lastMeasuredHostDpi = dpi;
                _lastMeasuredInstallmentsVisible = botVis;

                // Client width in DIP, never below 320. For example, 1200 px at scale 1.25 gives
                // 960.
                var viewportW = Math.Max(320, clientW / dpi);

                var wa = Screen.FromControl(this);
                var viewportHeightDip = wa != null ? wa.WorkingArea.Height / dpi : SystemParameters.WorkArea.Height;
                var compactScreen = viewportHeightDip > 0 && viewportHeightDip < 800;

                // Both surfaces re-arrange for the width first, so the measured height matches the
                // layout that will actually be shown.
                _headerWpfSurface.AdaptHeaderForWidth(viewportW);
                _bottomWpfSurface.AdaptForViewport(viewportW, viewportHeightDip);

                // If a surface has no RootStack, the surface itself is measured.
                UIElement headerRoot = (UIElement)_headerWpfSurface.RootStack ?? _headerWpfSurface;
                UIElement bottomRoot = (UIElement)_bottomWpfSurface.RootStack ?? _bottomWpfSurface;

                headerRoot.InvalidateMeasure();
                bottomRoot.InvalidateMeasure();
                // Infinite height makes DesiredSize report the natural content height rather than
                // one clipped to the current host.
                headerRoot.Measure(new Size(viewportW, double.PositiveInfinity));
                bottomRoot.Measure(new Size(viewportW, double.PositiveInfinity));

                var headerDesired = headerRoot.DesiredSize.Height;
                // The actual rendered height plus a margin acts as a floor, as in
                // RecalculateHostHeights.
                if (_headerWpfSurface.RootStack != null)
                    headerDesired = Math.Max(headerDesired, _headerWpfSurface.RootStack.ActualHeight + 10);

                var bottomDesired = bottomRoot.DesiredSize.Height;
                if (_bottomWpfSurface.RootStack != null)
                    bottomDesired = Math.Max(bottomDesired, _bottomWpfSurface.RootStack.ActualHeight + 8);

                var minHeader = (int)Math.Ceiling((compactScreen ? 174 : 192) * dpi);
                var minBottom = (int)Math.Ceiling((compactScreen ? 58 : 96) * dpi);

                // Example at scale 1.0 on a non-compact screen: a desired header of 170 DIP gives
                // 176 px, so the 192 px minimum is used.
                var requiredHeader = Math.Max(minHeader, (int)Math.Ceiling(headerDesired * dpi) + 6);
                var requiredBottom = Math.Max(minBottom, (int)Math.Ceiling(bottomDesired * dpi) + 6);

                ApplyHostHeights(requiredHeader, requiredBottom);
            }
            catch (Exception)
            {
            }
            finally
            {
                _updatingHybridHostHeights = false;
            }
        }

        /// <summary>
        /// Takes pixel heights for the two hosts and gives the grid area what remains, at least 60
        /// px. For example, a 900 px client with a 288 px header and a 144 px bottom leaves a 468
        /// px details panel starting at y = 288.
        /// </summary>
        private void ApplyHostHeights(int headerH, int bottomH)
        {
            var fw = ClientSize.Width;
            var fh = ClientSize.Height;
            var gridTop = headerH;
            var gridHeight = Math.Max(60, fh - headerH - bottomH);

            // Layout is touched only when a host height is off by more than 1 px or the details
            // panel is out of place. This stops repeated SizeChanged calls from looping through
            // needless layouts.
            if (Math.Abs(_headerElementHost.Height - headerH) > 1
                || Math.Abs(_bottomElementHost.Height - bottomH) > 1
                || (fw > 0 && fh > headerH + bottomH + 40
                    && detailsPanel is not null
                    && (detailsPanel.Top != gridTop || Math.Abs(detailsPanel.Height - gridHeight) > 1)))
            {
                _headerElementHost.Height = headerH;
                _bottomElementHost.Height = bottomH;
                // The z-order is set again before layout so docking still puts the hosts on the
                // edges and the details panel in the middle.
                _headerElementHost.SendToBack();
                _bottomElementHost.SendToBack();
                if (detailsPanel is not null)
                {
                    detailsPanel.Dock = DockStyle.Fill;
                    detailsPanel.BringToFront();
                }

                // Docking runs first; explicit bounds are then set only when at least 40 px is
                // left between the hosts, otherwise the docked result stands.
                PerformLayout();

                if (fw > 0 && fh > headerH + bottomH + 40)
                {
                    _headerElementHost.Bounds = new System.Drawing.Rectangle(0, 0, fw, headerH);
                    _bottomElementHost.Bounds = new System.Drawing.Rectangle(0, fh - bottomH, fw, bottomH);
                    if (detailsPanel is not null)
                        detailsPanel.Bounds = new System.Drawing.Rectangle(0, gridTop, fw, gridHeight);
                }
            }
        }

        /// <summary>
        /// Picks the header title in this order. Quotation mode on a sale or service-sale type
        /// shows the quotation title, and purchase-order mode on a purchase shows the
        /// purchase-order title. Adjustment types show their type label alone. Every other case
        /// shows the payment label, a separator and the type label.
        /// </summary>
        private void UpdateHeaderTitle()
        {
            if (_headerWpfSurface is null) return;
            try
            {
                var typeVal = GetCurrentTypeId();
                var saleMode = _orderContext?.SaleMode ?? InvoiceSaleMode.Normal;
                if (saleMode == InvoiceSaleMode.Quotation &&
                    (typeVal == InvoiceTypePolicy.Sale || typeVal == InvoiceTypePolicy.ServiceSale))
                {
                    _headerWpfSurface.LblTitle.Text = Localization2.UiStrings.ModeQuotation();
                    return;
                }

                if (saleMode == InvoiceSaleMode.PurchaseOrder && typeVal == InvoiceTypePolicy.Purchase)
                {
                    _headerWpfSurface.LblTitle.Text = Localization2.UiStrings.ModePurchaseOrder();
                    return;
                }

                var typeLbl = GetTypeLabel(typeVal);
                if (IsAdjustmentInvoiceType(typeVal))
                {
                    _headerWpfSurface.LblTitle.Text = typeLbl;
                    return;
                }

                // The payment type comes from the lookup when it holds a non-null value, otherwise
                // from the cached _payTypeId.
                var payVal = LkpPayType?.EditValue != null && LkpPayType.EditValue != DBNull.Value
                    ? SafeConvert.ToInt(LkpPayType.EditValue)
                    : _payTypeId;
                // 1 maps to cash, 2 to online payment, and any other value, including 0, to
                // credit.
                var payLbl = payVal == 1 ? Localization2.UiStrings.Cash() : payVal == 2 ? Localization2.UiStrings.PayOnLine() : Localization2.UiStrings.Credit();
                _headerWpfSurface.LblTitle.Text = payLbl + Localization2.UiStrings.PayTypeSeparator() + typeLbl;
            }
            catch
            {
                // On any error the title falls back to InvType, or to the simplified-invoice title
                // when InvType is empty. InvOfferSale is put in front of it unless it is empty or
                // equals the quotation-offer text.
                var fallback = !string.IsNullOrEmpty(InvType) ? InvType : Localization2.UiStrings.SimplifiedInvoiceTitle();
                if (!string.IsNullOrEmpty(InvOfferSale) && InvOfferSale != Localization2.UiStrings.QuotationOffer())
                    fallback = InvOfferSale + Localization2.UiStrings.PayTypeSeparator() + fallback;
                _headerWpfSurface.LblTitle.Text = fallback;
            }
        }

        /// <summary>
        /// The type button is shown only for sale, service-sale and purchase types and is disabled
        /// once the fiscal year is closed. A service sale always shows the restaurant label. Hall
        /// mode shows the table number when it is above zero, or the hall label otherwise. Other
        /// modes use their mode label, falling back to the normal label when it is blank.
        /// </summary>
        private void UpdateTypeButton()
        {
            if (_headerWpfSurface?.BtnType is null)
                return;
            try
            {
                var typeVal = GetCurrentTypeId();
                var editable = typeVal == InvoiceTypePolicy.Sale
                    || typeVal == InvoiceTypePolicy.ServiceSale
                    || typeVal == InvoiceTypePolicy.Purchase;
                _headerWpfSurface.BtnType.Visibility = editable ? Visibility.Visible : Visibility.Collapsed;
                _headerWpfSurface.BtnType.IsEnabled = !_isFiscalYearClosed;
                var saleMode = _orderContext?.SaleMode ?? InvoiceSaleMode.Normal;
                var useRestaurantLabel = typeVal == InvoiceTypePolicy.ServiceSale;
                string modeText;
                if (useRestaurantLabel)
                    modeText = Localization2.UiStrings.Restaurant();
                else if (saleMode == InvoiceSaleMode.Hall)
                    modeText = _orderContext?.TableNo > 0
                        ? string.Format(Messages.MessageTexts.TableFormat(), _orderContext.TableNo)
                        : Localization2.UiStrings.Hall();
                else
                {
                    modeText = GetSaleModeLabel(saleMode);
                    if (string.IsNullOrWhiteSpace(modeText))
                        modeText = Localization2.UiStrings.ModeNormal();
                }
                _headerWpfSurface.BtnType.Content = Localization2.UiStrings.ModePrefix() + modeText;
                // Any service sale or non-normal mode gets the highlighted style; normal mode gets
                // the neutral style with the standard text brush.
                if (useRestaurantLabel || saleMode != InvoiceSaleMode.Normal)
                {
                    InvoiceProWpfThemeHelper.ApplyRoundedButtonStyle(
                        _headerWpfSurface.BtnType,
                        new LinearGradientBrush(
                            Color.FromRgb(0xEF, 0xF6, 0xFF),
                            Color.FromRgb(0xDB, 0xEA, 0xFE),
                            new System.Windows.Point(0, 0),
                            new System.Windows.Point(0, 1)),
                        new LinearGradientBrush(
                            Color.FromRgb(0xDB, 0xEA, 0xFE),
                            Color.FromRgb(0xBF, 0xDB, 0xFE),
                            new System.Windows.Point(0, 0),
                            new System.Windows.Point(0, 1)),
                        new SolidColorBrush(Color.FromRgb(0x93, 0xC5, 0xFD)),
                        new SolidColorBrush(Color.FromRgb(0x1D, 0x4E, 0xD8)),
                        7,
                        _headerWpfSurface.BtnType.Padding,
                        new SolidColorBrush(Color.FromRgb(0x60, 0xA5, 0xFA)),
                        1);
                }
                else
                {
                    InvoiceProWpfThemeHelper.ApplyRoundedButtonStyle(
                        _headerWpfSurface.BtnType,
                        new LinearGradientBrush(Color.FromRgb(0xFF, 0xFF, 0xFF), Color.FromRgb(0xF1, 0xF5, 0xF9),
                            new System.Windows.Point(0, 0), new System.Windows.Point(0, 1)),
                        new LinearGradientBrush(Color.FromRgb(0xF8, 0xFA, 0xFC), Color.FromRgb(0xE2, 0xE8, 0xF0),
                            new System.Windows.Point(0, 0), new System.Windows.Point(0, 1)),
                        new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1)),
                        RalveDor.AppForms.WpfNative.FormKit.TextBrush(),
                        7,
                        _headerWpfSurface.BtnType.Padding,
                        new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1)),
                        1);
                }

                // The content text length changes, so the button is asked to measure again.
                _headerWpfSurface.BtnType.InvalidateMeasure();
            }
            catch
            {
                _headerWpfSurface.BtnType.Content = Localization2.UiStrings.TypeNormal();
                _headerWpfSurface.BtnType.InvalidateMeasure();
            }
        }

        /// <summary>
        /// Sets the price-tier button text from LkpDefaultPriceType. A null value counts as 1, and
        /// any value other than 2, 3 or 4 shows the first price label. If anything throws, the
        /// plain price-button text is shown instead.
        /// </summary>
        private void UpdatePriceTierButton()
        {
            if (_headerWpfSurface?.BtnPriceTier is null)
                return;
            try
            {
                var priceIdx = SafeConvert.ToInt(LkpDefaultPriceType?.EditValue ?? 1);
                var name = priceIdx switch
                {
                    2 => Localization2.UiStrings.PriceLabel2(),
                    3 => Messages.MessageTexts.PriceLabel3(),
                    4 => Localization2.UiStrings.OpeningStockPriceLabel4(),
                    _ => Localization2.UiStrings.PriceLabel1()
                };
                _headerWpfSurface.BtnPriceTier.Content = name + Messages.MessageTexts.PriceSuffix();
                _headerWpfSurface.BtnPriceTier.InvalidateMeasure();
            }
            catch
            {
                _headerWpfSurface.BtnPriceTier.Content = Messages.MessageTexts.PriceButton();
                _headerWpfSurface.BtnPriceTier.InvalidateMeasure();
            }
        }

        /// <summary>
        /// Connects WPF surface events to the form's handlers and DevExpress editor events to
        /// recalculation and AutoSave. Only the gridView handlers are removed before being added,
        /// and every other subscription is added on each call; InitializeWpfHosts calls it once.
        /// </summary>
        private void WireWpfEvents()
        {
            if (_headerWpfSurface is null || _bottomWpfSurface is null)
                return;

            // The shift buttons run the form's own KeyDown handler with fake F12 and F2 key
            // events, so a click does exactly what the key does.
            _headerWpfSurface.ShiftClicked += () => FrmInvoicePro_KeyDown(
                this, new System.Windows.Forms.KeyEventArgs(Keys.F12));
            _headerWpfSurface.ShiftCashClicked += () => FrmInvoicePro_KeyDown(
                this, new System.Windows.Forms.KeyEventArgs(Keys.F2));
            // Opening the more-popup flips the arrow and syncs the header fields again, so the
            // popup shows current values.
            _headerWpfSurface.MorePopupOpening += () =>
            {
                _headerWpfSurface.BtnMore.Content = "▲";
                SyncHeaderFieldsToWpf();
            };
            _headerWpfSurface.MorePopupClosed += () => _headerWpfSurface.BtnMore.Content = "▼";
            _headerWpfSurface.PrintInvoiceClicked += () => OfferWarrantyCertificates();
            _headerWpfSurface.TypeClicked += ShowSaleModeMenuFromWpf;
            _headerWpfSurface.PriceTierClicked += ShowPriceTierMenuFromWpf;
            UpdatePriceTierButton();
            if (LkpDefaultPriceType != null)
                LkpDefaultPriceType.EditValueChanged += (_, __) => UpdatePriceTierButton();
            _headerWpfSurface.AccountSelectionChanged += (_, __) => OnAccountSelectedFromWpf();
            _headerWpfSurface.AccountQuickAddRequested += (text) =>
            {
                QuickAddAccount(text);
            };
            _headerWpfSurface.AddAccountClicked += () =>
            {
                QuickAddAccount(null);
            };
            _headerWpfSurface.PickAccountClicked += () => OpenPickAccount();
            _headerWpfSurface.ItemPickerRequested += () => OpenPickItemsFromWpf();
            _headerWpfSurface.QuickAddItemClicked += QuickAddItemFromInput;
            _headerWpfSurface.AddInlineRowClicked += OpenInlineCreateFromToolbarFromWpf;
            if (gridView != null)
            {
                // Removing each grid handler before adding it keeps exactly one subscription per
                // handler.
                gridView.ShowingEditor -= OnInlineRowShowingEditor;
                gridView.ShowingEditor += OnInlineRowShowingEditor;
                gridView.KeyDown -= OnGridKeyDown;
                gridView.KeyDown += OnGridKeyDown;
                gridView.FocusedColumnChanged -= OnFocusedColumnChanged;
                gridView.FocusedColumnChanged += OnFocusedColumnChanged;
                gridView.PopupMenuShowing -= OnPopupMenuShowing;
                gridView.PopupMenuShowing += OnPopupMenuShowing;
            }
            _headerWpfSurface.TxtAccountName.TextChanged += (s, e) => OnAccountNameTextChanged();
            // A different payment type can change the header's height, so a height update is
            // queued.
            _headerWpfSurface.PaymentTypeSelectionChanged += (_, __) => QueueHostHeightUpdate();
            _headerWpfSurface.StoreSelectionChanged += (_, __) => AutoSave();
            _headerWpfSurface.DateChanged += (_, __) => AutoSave();
            _headerWpfSurface.ItemBarcodeTextChanged += (_, __) => QueueItemBarcodeLiveSearch();
            _headerWpfSurface.ItemBarcodeKeyDown += OnItemBarcodeKeyDownFromWpf;
            _headerWpfSurface.QuantityShortcutRequested += begin => BeginQuantityShortcutFromWpf(begin);
            _headerWpfSurface.ItemLiveSearchRequested += query => ApplyItemBarcodeLiveSearch(query);
            _headerWpfSurface.MeasureCalculatorClicked += () => OpenMeasureCalculator();
            _headerWpfSurface.CalculatorRequested += OpenPosCalculator;
            _headerWpfSurface.VirtualKeyboardRequested += () => OpenPosCalculator();
            _headerWpfSurface.AccountDetailsRequested += ToggleAccountFlyout;
            _bottomWpfSurface.PrevBalanceClicked += ToggleAccountFlyout;
            _headerWpfSurface.DismissPopupsRequested += () => DismissHeaderPopups();
            // The notes are copied to txtNote with the sync flag raised; AutoSave runs only after
            // the flag is cleared in finally.
            _headerWpfSurface.TxtNotes.TextChanged += (s, e) =>
            {
                _syncingToWpf = true;
                try { txtNote.Text = _headerWpfSurface.TxtNotes.Text ?? ""; }
                finally { _syncingToWpf = false; }
                AutoSave();
            };

            var more = _headerWpfSurface.MoreFlyout;
            if (more != null)
            {
                more.ProfitsClicked += OpenProfitsOptions;
                more.AttachmentClicked += OpenInvoiceAttachment;
                more.VirtualKeyboardClicked += () => OpenPosCalculator();
                more.SuspendedSalesClicked += OpenSuspendedSalesFromWpf;
                // WpfComboToDevEdit copies the WPF selection into the matching DevExpress lookup
                // before saving, so the save reads the new value.
                more.CboCostCenter.SelectionChanged += (_, __) => { WpfComboToDevEdit(more.CboCostCenter, LkpCostCenter); AutoSave(); };
                more.CboPriceTier.SelectionChanged += (_, __) =>
                {
                    WpfComboToDevEdit(more.CboPriceTier, LkpDefaultPriceType);
                    UpdatePriceTierButton();
                    AutoSave();
                    RefreshMoreFlyoutState();
                };
                more.CboCurrency.SelectionChanged += (_, __) =>
                {
                    WpfComboToDevEdit(more.CboCurrency, LkpCurrency);
                    // The exchange rate can only be edited when a currency other than the first
                    // item in the list is selected.
                    more.TxtExchangeRate.IsEnabled = more.CboCurrency.SelectedIndex > 0;
                    AutoSave();
                    RefreshMoreFlyoutState();
                };
                if (more.TxtExchangeRate != null)
                {
                    // Losing focus and pressing Enter both parse the typed rate into
                    // SpnExchangeRate and then save; Enter is marked handled so the key goes no
                    // further.
                    more.TxtExchangeRate.LostFocus += (_, __) =>
                    {
                        if (SpnExchangeRate != null)
                        {
                            var rate = ParseDecimalValue(more.TxtExchangeRate.Text, Localization2.UiStrings.ExchangeRateInvalid(), "exchange_rate", 1m);
                            SpnExchangeRate.EditValue = rate;
                        }
                        AutoSave();
                    };
                    more.TxtExchangeRate.PreviewKeyDown += (_, args) =>
                    {
                        if (args.Key == Key.Enter)
                        {
                            if (SpnExchangeRate != null)
                            {
                                var rate = ParseDecimalValue(more.TxtExchangeRate.Text, Localization2.UiStrings.ExchangeRateInvalid(), "exchange_rate", 1m);
                                SpnExchangeRate.EditValue = rate;
                            }
                            AutoSave();
                            args.Handled = true;
                        }
                    };
                }
                more.TxtPhone.TextChanged += (s, e) =>
                {
                    _syncingToWpf = true;
                    try { txtPhone.Text = more.TxtPhone.Text; }
                    finally { _syncingToWpf = false; }
                    AutoSave();
                };
                more.TxtAddress.TextChanged += (s, e) =>
                {
                    _syncingToWpf = true;
                    try { txtAddress.Text = more.TxtAddress.Text; }
                    finally { _syncingToWpf = false; }
                    AutoSave();
                };
                if (more.ChkPrintAfterSave != null)
                {
                    // Here the sync flag is raised and lowered around the chkPrint write without a
                    // try/finally, and AutoSave runs after it is lowered.
                    more.ChkPrintAfterSave.Checked += (_, __) => { _syncingToWpf = true; chkPrint.Checked = true; _syncingToWpf = false; AutoSave(); };
                    more.ChkPrintAfterSave.Unchecked += (_, __) => { _syncingToWpf = true; chkPrint.Checked = false; _syncingToWpf = false; AutoSave(); };
                }
            }

            // Bottom-bar buttons run the form's commands; delete and installments reuse the
            // existing click handlers with a null sender.
            _bottomWpfSurface.SaveClicked += SaveFromWpf;
            _bottomWpfSurface.NewClicked += StartNewInvoice;
            _bottomWpfSurface.DeleteClicked += () => OnDeleteClick(null, EventArgs.Empty);
            _bottomWpfSurface.InstallmentsClicked += () => OnInstallmentsClick(null, EventArgs.Empty);
            _bottomWpfSurface.HoldClicked += SuspendCurrentSale;
            // Changing the WPF checkbox sets chkInstallments, whose own CheckedChanged handler
            // below also refreshes installment and quick-cash state.
            _bottomWpfSurface.ChkInstallments.Checked += (_, __) => { chkInstallments.Checked = true; AutoSave(); ApplyPermissions(); };
            _bottomWpfSurface.ChkInstallments.Unchecked += (_, __) => { chkInstallments.Checked = false; AutoSave(); ApplyPermissions(); };
            _bottomWpfSurface.ChkTaxIncluded.Checked += (_, __) => { chkPricesIncludeTax.Checked = true; AutoSave(); CalculateValues(); };
            _bottomWpfSurface.ChkTaxIncluded.Unchecked += (_, __) => { chkPricesIncludeTax.Checked = false; AutoSave(); CalculateValues(); };
            _bottomWpfSurface.ChkPrint.Checked += (_, __) => { chkPrint.Checked = true; AutoSave(); };
            _bottomWpfSurface.ChkPrint.Unchecked += (_, __) => { chkPrint.Checked = false; AutoSave(); };
            if (_bottomWpfSurface.ChkShareWhatsApp != null)
            {
                _bottomWpfSurface.ChkShareWhatsApp.Checked += (_, __) => { _syncingToWpf = true; _chkShareWhatsApp.Checked = true; _syncingToWpf = false; AutoSave(); };
                _bottomWpfSurface.ChkShareWhatsApp.Unchecked += (_, __) => { _syncingToWpf = true; _chkShareWhatsApp.Checked = false; _syncingToWpf = false; AutoSave(); };
            }
            _bottomWpfSurface.ChkQuickCash.Checked += (_, __) => { chkQuickCash.Checked = true; UpdateQuickCashState(true); AutoSave(); };
            _bottomWpfSurface.ChkQuickCash.Unchecked += (_, __) => { chkQuickCash.Checked = false; UpdateQuickCashState(false); AutoSave(); };
            _bottomWpfSurface.ShortcutBadgeClicked += key => ShowShortcutHelp(key);

            // Changes to the total or the previous balance trigger a full recalculation of the
            // invoice values.
            spTotalInvoice.EditValueChanged += (_, __) => CalculateValues();
            spPrevBalance.EditValueChanged += (_, __) => CalculateValues();
            accountLookup.EditValueChanged += (_, __) => { RefreshAccountOnSelection(); AutoSave(); };
            LkpStore.EditValueChanged += (_, __) => AutoSave();
            // A new payment type is applied first, then a height update is queued, and the invoice
            // is saved last.
            LkpPayType.EditValueChanged += (_, __) => { ApplyPayTypeSelection(SafeConvert.ToInt(LkpPayType.EditValue)); QueueHostHeightUpdate(); AutoSave(); };
            if (LkpType != null)
                LkpType.EditValueChanged += (_, __) => { RecalculateHostHeights(); UpdateTypeButton(); };
            LkpCostCenter.EditValueChanged += (_, __) => AutoSave();
            LkpDefaultPriceType.EditValueChanged += (_, __) => UpdatePriceTierButton();
            LkpCurrency.EditValueChanged += (_, __) => AutoSave();
            if (SpnExchangeRate != null)
                SpnExchangeRate.EditValueChanged += (_, __) => AutoSave();
            // Toggling installments refreshes the installment state, enables or disables quick
            // cash to match, saves, and reapplies permissions.
            chkInstallments.CheckedChanged += (_, __) => { RefreshInstallmentsState(); UpdateQuickCashState(chkInstallments.Checked); AutoSave(); ApplyPermissions(); };
            chkPricesIncludeTax.CheckedChanged += (_, __) => AutoSave();
            chkPrint.CheckedChanged += (_, __) => AutoSave();
            chkQuickCash.CheckedChanged += (_, __) => { UpdateQuickCashState(chkQuickCash.Checked); AutoSave(); };
            txtInvoiceNo.TextChanged += (_, __) => AutoSave();
            txtAccName.TextChanged += (_, __) => AutoSave();
            txtNote.TextChanged += (_, __) => AutoSave();
        }

        #endregion
    }
}
