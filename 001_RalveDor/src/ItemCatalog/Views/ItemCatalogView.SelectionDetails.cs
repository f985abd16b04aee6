/*
 * Refreshes the WPF item catalog's status bar, totals, paging and footer from the view model,
 * tracks the selected row, enables the toolbar by permission, drives a side details card and
 * builds export tables. RefreshView reads the view model's error, totals, page and row state,
 * keeps the selection in step, then redraws the card view, the header check box and the buttons.
 * SelectRow and ToggleDetails both lead to RefreshDetailsAsync, which loads inspector data off the
 * UI thread and hands it to ShowInspector. BuildDetailsCard must run first, because it creates the
 * status text and the panel that the details code writes into. BuildExportTable returns a
 * DataTable together with a matching list of column definitions, and the same inventory and cost
 * switches shape both.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RalveDor;
using RalveDor.AppClasses;
using RalveDor.AppForms.Items;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Common;
using RalveDor.Permission;
using WinFormsForm = System.Windows.Forms.Form;

namespace ItemCatalog.Views
{
    /// <summary>
    /// WPF version of item catalog wired to existing ItemCatalogViewModel.
    /// </summary>
    internal sealed partial class ItemCatalogView : UserControl
    {
        /// <summary>
        /// Rebuilds every status element from the view model's current state. When the view model
        /// reports an error, only the error bar and status text change and the method returns
        /// early, so stats, paging, footer and buttons keep their previous values. A lookup
        /// failure, by contrast, shows the bar but lets the rest of the refresh continue.
        /// </summary>
        private void RefreshView()
        {
            if (!string.IsNullOrEmpty(viewModel.LastError))
            {
                _errorText.Text = viewModel.LastError!;
                _errorBar.Visibility = Visibility.Visible;
                _statusText.Text = "خطأ";
                return;
            }
            else if (_lookupsFailed)
            {
                _errorText.Text = "تعذّر تحميل التصنيفات أو المخازن — قد ملء القوائم فاضياً";
                _errorBar.Visibility = Visibility.Visible;
            }
            else
            {
                _errorBar.Visibility = Visibility.Collapsed;
            }

            // The stat labels after the first two are null-checked, so the refresh still runs when
            // those labels were never created.
            _statMatching.Text = viewModel.Totals.MatchingCount.ToString("N0");
            _statActive.Text = viewModel.Totals.ActiveCount.ToString("N0");
            if (_statLowStock != null)
                _statLowStock.Text = viewModel.Totals.LowStockCount.ToString("N0");
            if (_statOutOrExpiry != null)
                _statOutOrExpiry.Text = viewModel.Totals.OutOfStockOrNearExpiryCount.ToString("N0");
            if (_statInvValue != null)
                _statInvValue.Text = FormatPrice(viewModel.Totals.TotalInventoryValue);

            // PageIndex is zero-based and is shown plus one. For example, PageIndex 2 with
            // PageCount 5 displays as page 3 of 5.
            _pageInfo.Text = "صفحة " + (viewModel.PageIndex + 1).ToString("N0") + " من " + viewModel.PageCount.ToString("N0");
            _statusText.Text = "جاهز";

            // With PageCount 0, atLast compares PageIndex >= -1 and atFirst is true, so all four
            // navigation buttons are disabled. With one page, both flags are true as well.
            bool atFirst = viewModel.PageIndex <= 0;
            bool atLast = viewModel.PageIndex >= viewModel.PageCount - 1;
            _btnFirst.IsEnabled = !atFirst;
            _btnPrev.IsEnabled = !atFirst;
            _btnNext.IsEnabled = !atLast;
            _btnLast.IsEnabled = !atLast;

            RenderPageButtons();

            // Rows are replaced on reload, so the old row object is matched to its new counterpart
            // by ItemUnitId. If that unit is no longer on the page, the lookup yields null.
            if (_selectedRow != null)
            {
                _selectedRow = viewModel.Rows.FirstOrDefault(r => r.Dto.ItemUnitId == _selectedRow.Dto.ItemUnitId);
            }
            // Falls back to the first row on the page, so a selection exists whenever the page has
            // rows. On an empty page it stays null.
            if (_selectedRow == null && viewModel.Rows.Count > 0)
            {
                _selectedRow = viewModel.Rows[0];
            }

            string footer = "عدد الأصناف في الصفحة الحالية: " + viewModel.Rows.Count.ToString("N0");

            // The quantity total covers only the rows on the current page. The page cost total is
            // added only for users whose permission allows viewing cost.
            if (HasInventory)
            {
                decimal pageInv = viewModel.Rows.Sum(r => r.Dto.CurrentQuantity);
                footer += "  ·  إجمالي الكمية: " + pageInv.ToString("N0");
                if (CurrentPermission != null && CurrentPermission.CanViewCost)
                {
                    footer += "  ·  إجمالي تكلفة الصفحة: " +
                              viewModel.Rows.Sum(r => r.TotalCost).ToString("N2");
                }
            }

            _footerText.Text = footer;

            // The empty-state panel shows only when both the overall match count and the page row
            // count are zero.
            bool hasResults = viewModel.Totals.MatchingCount > 0 || viewModel.Rows.Count > 0;
            if (_emptyState != null)
            {
                _emptyState.Visibility = hasResults ? Visibility.Collapsed : Visibility.Visible;
            }
            // These run after _selectedRow has been settled, so the card view and the button
            // states see the final selection.
            ApplyViewModeStyles();
            RefreshCardView();
            RefreshHeaderCheckState();
            UpdateButtonStates();
        }

        /// <summary>
        /// Prefers the row tracked in code, and falls back to the grid's own selection when nothing
        /// has been tracked yet.
        /// </summary>
        private ItemCatalogRowVm? SelectedRow
        {
            get => _selectedRow ?? _grid?.SelectedItem as ItemCatalogRowVm;
        }

        /// <summary>
        /// Records the row as the current selection and pushes it into the grid only when the grid
        /// holds a different object. The details card and card view reload only while they are in
        /// use.
        /// </summary>
        private void SelectRow(ItemCatalogRowVm row)
        {
            _selectedRow = row;
            if (_grid != null && !ReferenceEquals(_grid.SelectedItem, row))
                _grid.SelectedItem = row;
            UpdateButtonStates();
            if (_detailsVisible) RefreshDetailsAsync();
            if (_isCardViewMode) RefreshCardView();
        }

        /// <summary>
        /// Recomputes each toolbar button's enabled state from the busy flag, the selection, the
        /// checked rows and the permission records. Every button is disabled while the view model
        /// is busy.
        /// </summary>
        private void UpdateButtonStates()
        {
            bool busy = viewModel.IsBusy;
            bool hasSelection = SelectedRow != null;
            // Checked entries map unit ids to item ids, so units of the same item are counted
            // once. For example, three checked units belonging to two items give a count of 2.
            int checkedItemCount = viewModel.CheckedUnitToItemId.Values.Distinct().Count();
            // Delete needs either a selected row or at least one checked item.
            bool canDelete = hasSelection || checkedItemCount > 0;

            bool canAdd = !busy && (CurrentPermission != null && CurrentPermission.CanAdd);

            // The quick-add popup is enabled by the catalog's own add right or by the add right on
            // the quick-add form's own permission record.
            PermissionRecord? quickAddPr = PermissionService.For(nameof(FrmItemsQuickAdd));
            bool quickAddVisible =
                !busy && (canAdd || (quickAddPr != null && quickAddPr.CanAdd));

            // The bulk import button accepts either view or add rights on that form's record, or
            // the catalog's add right.
            PermissionRecord? importPr = PermissionService.For(FrmItemsQuickAddWpf.FormName);
            bool importBulkCellsOk =
                !busy && (canAdd || (importPr != null && (importPr.CanView || importPr.CanAdd)));

            if (_btnNew != null) _btnNew.IsEnabled = canAdd;

            if (_btnQuickAddPopup != null)
                _btnQuickAddPopup.IsEnabled = quickAddVisible;

            if (_btnBulkQuickImport != null)
                _btnBulkQuickImport.IsEnabled = importBulkCellsOk;

            if (_btnEdit != null)
                _btnEdit.IsEnabled = !busy && hasSelection && CurrentPermission != null && CurrentPermission.CanEdit;

            if (_btnDelete != null)
            {
                _btnDelete.IsEnabled = !busy && canDelete && CurrentPermission != null && CurrentPermission.CanDelete;
                // When items are checked, the delete label shows their distinct-item count, which
                // signals that delete acts on the checked set.
                _btnDelete.Content = checkedItemCount > 0
                    ? $"حذف المحدد ({checkedItemCount})"
                    : "حذف";
            }

            if (_btnMovement != null)
                _btnMovement.IsEnabled = !busy && hasSelection && CurrentPermission != null && CurrentPermission.CanView;
            if (_btnRefresh != null) _btnRefresh.IsEnabled = !busy;
            // Export and print each accept their own right or the plain view right.
            if (_btnExport != null)
                _btnExport.IsEnabled = !busy && CurrentPermission != null && (CurrentPermission.CanExport || CurrentPermission.CanView);
            if (_btnPrint != null)
                _btnPrint.IsEnabled = !busy && CurrentPermission != null && (CurrentPermission.CanPrint || CurrentPermission.CanView);
        }

        private void AddNewItem()
        {
            // Repeats the busy and add-permission checks that enable the New button, so any other
            // caller is gated the same way. Nothing happens when no navigation target is set.
            if (viewModel.IsBusy || CurrentPermission is not { CanAdd: true })
                return;
            _navigation?.OpenNewItem();
        }

        /// <summary>
        /// Opens the WinForms quick-add form after the same permission rule the bulk import button
        /// uses. When that rule fails, a warning dialog is shown instead of the form.
        /// </summary>
        private void OpenQuickAdd()
        {
            if (viewModel.IsBusy)
                return;

            PermissionRecord? importPr = PermissionService.For(FrmItemsQuickAddWpf.FormName);
            bool canOpen =
                importPr != null && (importPr.CanView || importPr.CanAdd) ||
                CurrentPermission != null && CurrentPermission.CanAdd;

            if (!canOpen)
            {
                MelroliaDialogs.Warn(this, "الصلاحية", "ليس لديك صلاحية إضافة أصناف.", null);
                return;
            }

            var frm = new FrmItemsQuickAddWpf();

            if (frm.Surface != null)
                frm.Surface.OpeningQuantitiesReady += OnOpeningQtyCommitted;
            // Handlers are attached before the form is shown, so closing it always reaches
            // OnQuickAddClosed.
            frm.FormClosed += OnQuickAddClosed;
            void OnOpeningQtyCommitted(List<ItemsQuickAddWpfSurface.OpeningQtyLine> lines)
            {
            }
            // Closing the form reloads the catalog, so items added there appear in the list.
            void OnQuickAddClosed(object? sender, System.Windows.Forms.FormClosedEventArgs args)
            {
                ReloadCatalog();
            }

            // Chooses how to host the form. It becomes an MDI child of the active form's MDI
            // parent, or of the active form itself when that form is an MDI container. Otherwise
            // it is shown owned by the active form, or standalone when no form is active.
            var owner = WinFormsForm.ActiveForm;
            var mdiParent = owner?.MdiParent ?? (owner != null && owner.IsMdiContainer ? owner : null);
            if (mdiParent != null)
            {
                frm.MdiParent = mdiParent;
                frm.Show();
            }
            else if (owner != null)
            {
                frm.Show(owner);
            }
            else
            {
                frm.Show();
            }

            // Called after every hosting branch, so the new form ends up in front.
            frm.BringToFront();
        }

        /// <summary>
        /// Opens the item, not the unit, so editing any unit row of an item leads to the same item
        /// form.
        /// </summary>
        private void EditSelectedItem()
        {
            var row = SelectedRow;
            if (viewModel.IsBusy || row == null || CurrentPermission == null || !CurrentPermission.CanEdit)
                return;

            _navigation?.OpenItem(row.Dto.ItemId);
        }

        /// <summary>
        /// Movement is opened per unit and per store, using the selected row's ItemUnitId and
        /// StoreId.
        /// </summary>
        private void OpenSelectedMovement()
        {
            var row = SelectedRow;
            if (row == null || CurrentPermission == null || !CurrentPermission.CanView)
                return;

            _navigation?.OpenItemMovement(row.Dto.ItemUnitId, row.Dto.StoreId);
        }

        /// <summary>
        /// Builds the details side card, which starts collapsed and has a fixed width of 360. It
        /// assigns _detailsStatus, _detailsPanel and _btnInspectorMove as side effects, and
        /// RefreshDetailsAsync and ShowInspector rely on those fields, so this must run before
        /// details are shown.
        /// </summary>
        private Border BuildDetailsCard()
        {
            var stack = new DockPanel { Width = 360 };

            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            DockPanel.SetDock(head, Dock.Top);
            var title = new TextBlock
            {
                Text = "تفاصيل الصنف",
                FontWeight = FontWeights.Bold,
                FontSize = 14,
                Foreground = FormKit.TextBrush(),
                VerticalAlignment = VerticalAlignment.Center
            };
            head.Children.Add(title);
            var hideBtn = FormKit.OutlineActionButton("✕", 34, false);
            hideBtn.ToolTip = "إخفاء التفاصيل";
            // The close button calls ToggleDetails, which also flips _detailsVisible. Setting
            // Visibility directly would leave that flag stale.
            hideBtn.Click += (_, _) => ToggleDetails();
            DockPanel.SetDock(hideBtn, Dock.Left);
            head.Children.Add(hideBtn);
            stack.Children.Add(head);

            var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            var btnEditRow = FormKit.OutlineActionButton("✏️ تعديل الصنف", 80);
            btnEditRow.Click += (_, _) => EditSelectedItem();
            var btnMove = FormKit.OutlineActionButton("حركة الصنف", 100);
            // The movement button is hidden when inventory is off, and the field keeps a reference
            // to it for later changes.
            btnMove.Visibility = HasInventory ? Visibility.Visible : Visibility.Collapsed;
            btnMove.Click += (_, _) => OpenSelectedMovement();
            _btnInspectorMove = btnMove;
            var btnPrice = FormKit.OutlineActionButton("🏷️ تسعير الصنف", 105);
            btnPrice.Click += (_, _) => OpenInspectorPricing();
            var btnBc = FormKit.OutlineActionButton("🔗 باركود الصنف", 90);
            btnBc.Click += (_, _) => OpenInspectorBarcodes();
            foreach (var b in new[] { btnEditRow, btnMove, btnPrice, btnBc })
            {
                b.Margin = new Thickness(0, 0, 6, 6);
                actions.Children.Add(b);
            }
            DockPanel.SetDock(actions, Dock.Top);
            stack.Children.Add(actions);

            _detailsStatus = new TextBlock
            {
                Foreground = FormKit.MutedBrush(),
                Margin = new Thickness(2, 0, 2, 6),
                TextWrapping = TextWrapping.Wrap
            };
            DockPanel.SetDock(_detailsStatus, Dock.Top);
            stack.Children.Add(_detailsStatus);

            _detailsPanel = new StackPanel();
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = _detailsPanel
            };
            // The scroll viewer is added last with no dock set, so under DockPanel's default
            // last-child fill it takes the remaining height below the header, actions and status.
            stack.Children.Add(scroll);

            var card = FormKit.Card(new Thickness(12), 12, stack);
            card.Margin = new Thickness(12, 0, 0, 0);
            card.Visibility = Visibility.Collapsed;
            return card;
        }

        /// <summary>
        /// Flips the visibility flag, applies it to the card, recalculates the card-view columns to
        /// account for the space the card takes, and loads details only when the card has just
        /// become visible.
        /// </summary>
        private void ToggleDetails()
        {
            _detailsVisible = !_detailsVisible;
            _detailsCard.Visibility = _detailsVisible ? Visibility.Visible : Visibility.Collapsed;
            UpdateCardColumns();
            if (_detailsVisible) RefreshDetailsAsync();
        }

        /// <summary>
        /// Blank or whitespace values show a failure toast naming the field instead of clearing the
        /// clipboard.
        /// </summary>
        private void CopyToClipboard(string value, string label)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                _toast.Show("لا توجد قيمة لنسخها في: " + label, false);
                return;
            }

            // Any exception from the clipboard call is turned into a failure toast, so a busy
            // clipboard does not escape this method.
            try
            {
                System.Windows.Clipboard.SetText(value);
                _toast.Show("تم نسخ " + label + ": " + value, true);
            }
            catch (Exception)
            {
                _toast.Show("تعذر نسخ النص حالياً", false);
            }
        }

        /// <summary>
        /// Returns without loading unless the details flag is set and the card exists and is
        /// actually visible. Being async void, it is started without being awaited by SelectRow and
        /// ToggleDetails.
        /// </summary>
        private async void RefreshDetailsAsync()
        {
            if (!_detailsVisible || _detailsCard == null || _detailsCard.Visibility != Visibility.Visible)
            {
                return;
            }

            var row = SelectedRow;

            // With no selection, the panel is cleared and a prompt to pick an item is shown.
            if (row == null)
            {
                _detailsPanel.Children.Clear();
                _detailsStatus.Text = "اختر صنفاً من الجدول لعرض تفاصيله";
                return;
            }

            // Each load takes a new generation number before awaiting. For example, selecting item
            // A takes 5 and item B then takes 6; when A's result arrives later it sees 6, not 5,
            // and is dropped, so only the latest selection is drawn.
            int myGen = ++_detailsLoadGeneration;
            _detailsPanel.Children.Clear();
            _detailsStatus.Text = "جارٍ تحميل تفاصيل الصنف…";

            // The field access built from the current permission goes into the request. The
            // returned Included flags are what ShowInspector checks before showing cost and
            // account data.
            var dto = await new ItemCatalogReadService().GetInspectorAsync(row.Dto.ItemId, row.Dto.ItemUnitId, viewModel.StoreId, viewModel.BuildFieldAccess(CurrentPermission), System.Threading.CancellationToken.None).ConfigureAwait(false);
            
            if (myGen != _detailsLoadGeneration)
                return;

            // ConfigureAwait(false) lets the continuation resume off the UI thread, so rendering
            // is marshalled back through the dispatcher when needed.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => ShowInspector(dto)));
                return;
            }
            ShowInspector(dto);
        }

        /// <summary>
        /// Clears the panel and rebuilds the inspector sections in a fixed order. A null or
        /// not-found result leaves only a failure message.
        /// </summary>
        private void ShowInspector(ItemInspectorDto? dto)
        {
            _detailsPanel.Children.Clear();

            if (dto == null || !dto.Found)
            {
                _detailsStatus.Text = "تعذر تحميل تفاصيل الصنف";
                return;
            }

            _detailsStatus.Text = "جاهز";

            AddDetailHeader("الهوية");
            AddDetailRow("الاسم", dto.ItemName);
            AddDetailRow("الاسم باللاتيني", dto.ItemNameLatin);
            AddDetailRow("الكود", dto.ItemCode);
            AddDetailRow("نوع الصنف", dto.ItemTypeName);
            AddDetailRow("التصنيف", dto.CategoryName);
            AddDetailRow("الحالة", dto.IsActive ? "مفعل" : "غير مفعل");
            AddDetailRow("الدور التشغيلي", dto.OperationalRole);
            AddDetailRow("علاقة التركيب", dto.CompositionRelation);

            bool isStockVisible = HasInventory;
            bool isExpiryVisible = HasExpiry;

            AddDetailHeader("الوحدة");
            AddDetailRow("الاسم", dto.UnitName + (dto.IsDefaultUnit ? "(افتراضي)" : ""));
            // The format keeps up to six decimals and drops trailing zeros: 12.5 prints as 12.5
            // and 1 prints as 1.
            AddDetailRow("معامل التحويل", dto.UnitFactor.ToString("0.######"));
            AddDetailRow("الباركود", dto.Barcode);

            // Expiry and batch rows need both the HasExpiry switch and the item's own flag. The
            // shelf-life note appears only when the default days are above zero.
            if (isExpiryVisible && dto.TrackExpiry)
            {
                AddDetailRow("الصلاحية", "قابل للتتبع" + (dto.DefaultShelfLifeDays > 0 ? " · عمر افتراضي: " + dto.DefaultShelfLifeDays.ToString() + " يوم" : ""));
            }
            if (isExpiryVisible && dto.RequireBatchNo)
            {
                AddDetailRow("الدفعة", "إلزامي");
            }

            AddDetailHeader("بيانات السعر");
            // Purchase price needs both cost fields returned by the service and inventory enabled.
            if (dto.CostFieldsIncluded && isStockVisible)
            {
                AddDetailRow("سعر الشراء", dto.PurchasePrice.ToString("N2"));
            }
            AddDetailRow("سعر 1", dto.SalePrice1.ToString("N2"));
            AddDetailRow("سعر 2", dto.SalePrice2.ToString("N2"));
            // The first two sale prices are always listed, while the third and fourth appear only
            // when they are non-zero.
            if (dto.SalePrice3 != 0) AddDetailRow("سعر 3", dto.SalePrice3.ToString("N2"));
            if (dto.SalePrice4 != 0) AddDetailRow("سعر 4", dto.SalePrice4.ToString("N2"));

            if (dto.AccountFieldsIncluded)
            {
                // The accounting section is added only when at least one of the three names is
                // non-blank. Its rows are then listed even if some of them are empty.
                if (!string.IsNullOrWhiteSpace(dto.RevenueAccountName) || !string.IsNullOrWhiteSpace(dto.ExpenseAccountName) || !string.IsNullOrWhiteSpace(dto.CostCenterName))
                {
                    AddDetailHeader("التوجيه المحسابي");
                    AddDetailRow("حساب الإيراد", dto.RevenueAccountName);
                    AddDetailRow("حساب المصروف", dto.ExpenseAccountName);
                    AddDetailRow("مركز التكلفة", dto.CostCenterName);
                    if (dto.UseDirectExpenseOnPurchase)
                        AddDetailRow("مصاريف مباشرة", "مفعلة للمشتريات");
                    AddDetailRow("ملاحظات", dto.AccountSettingsNotes);
                }
            }

            // The scale section needs the business-type switch and at least one of PLU or scale
            // profile.
            if (RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsBarcodeScalesVisible())
            {
                if (!string.IsNullOrWhiteSpace(dto.ScalePlu) || !string.IsNullOrWhiteSpace(dto.ScaleProfileName))
                {
                    AddDetailHeader("ميزان الباركود");
                    AddDetailRow("رقم PLU", dto.ScalePlu);
                    AddDetailRow("ملف الميزان", dto.ScaleProfileName);
                    AddDetailRow("صيغة الملصق", dto.LabelPrintName);
                }
            }

            // Units are listed only when the item has more than one unit, and the header shows
            // their count.
            if (dto.Units != null && dto.Units.Count > 1)
            {
                AddDetailHeader("الوحدات البديلة (" + dto.Units.Count.ToString() + "):");
                foreach (var u in dto.Units)
                {
                    AddDetailRow(u.UnitName + (u.IsDefault ? "(افتراضي)" : ""), "معامل: " + u.UnitFactor.ToString("0.######") + (string.IsNullOrWhiteSpace(u.Barcode) ? "" : "، باركود: " + u.Barcode));
                }
            }

            // Null barcode entries are skipped, and the header appears only when at least one
            // non-null entry exists.
            if (dto.Barcodes != null && dto.Barcodes.Any(x => x != null))
            {
                AddDetailHeader("الباركودات البديلة:");
                foreach (var bc in dto.Barcodes.Where(x => x != null))
                {
                    AddDetailRow(bc.UnitName, bc.Barcode);
                }
            }

            // Store balances are shown only with inventory enabled, and the preferred store is
            // marked in its label.
            if (isStockVisible && dto.StoreBalances != null && dto.StoreBalances.Count > 0)
            {
                AddDetailHeader("الأرصدة بحسب المخزن");
                foreach (var sb in dto.StoreBalances.Where(x => x != null))
                {
                    AddDetailRow(sb.StoreName + (sb.IsPreferred ? "  · مفضّل" : ""), sb.Quantity.ToString("N2"));
                }
            }

            if (dto.ParentCompositions != null && dto.ParentCompositions.Count > 0)
            {
                AddDetailHeader("تركيبات الصنف (الأب):");
                foreach (var pc in dto.ParentCompositions)
                {
                    AddDetailRow(pc.TypeName, pc.Name + " → ناتج: " + pc.OutputQty.ToString("N2") + "، " + (pc.IsActive ? "فعّالة" : "غير فعّالة"));
                }
            }

            if (dto.ComponentUsages != null && dto.ComponentUsages.Count > 0)
            {
                AddDetailHeader("استخدام الصنف كمكون:");
                foreach (var cu in dto.ComponentUsages)
                {
                    AddDetailRow(cu.TypeName, cu.ParentItemName + "، الوحدة: " + cu.ParentUnitName + (cu.IsActive ? "" : "  ·  غير مفعّلة"));
                }
            }
        }

        /// <summary>
        /// Opens pricing for the selected item. It shows a toast when there is no selection or no
        /// navigation target.
        /// </summary>
        private void OpenInspectorPricing()
        {
            var row = SelectedRow;
            if (row == null)
            {
                _toast.Show("اختر صنفاً أولاً", false);
                return;
            }

            if (_navigation != null)
            {
                _navigation.OpenItemPricing(row.Dto.ItemId);
                return;
            }

            _toast.Show("التنقل للتسعير غير متاح", false);
        }

        /// <summary>
        /// Opens the alternate barcodes for the selected item. It falls back to toasts in the same
        /// two cases as pricing.
        /// </summary>
        private void OpenInspectorBarcodes()
        {
            var row = SelectedRow;
            if (row == null)
            {
                _toast.Show("اختر صنفاً أولاً", false);
                return;
            }

            if (_navigation != null)
            {
                _navigation.OpenItemAliases(row.Dto.ItemId);
                return;
            }

            _toast.Show("التنقل للباركود غير متاح", false);
        }


        /// <summary>
        /// Builds an export table for the given rows along with column definitions in the same
        /// order. Stock columns need inventory, and cost columns need both includeCost and
        /// inventory.
        /// </summary>
        private DataTable BuildExportTable(
            IReadOnlyList<ItemCatalogRowDto> rows,
            bool includeCost,
            out List<StandardGridPrintExportService.GridColumnDefinition> columns)
        {
            bool showStock = HasInventory;
            // The non-short-circuit & gives the same result as && here because both operands are
            // plain bools.
            bool showCost = includeCost & showStock;

            var table = new DataTable("ItemCatalog");
            table.Columns.Add("RowNo", typeof(int));
            table.Columns.Add("Barcode", typeof(string));
            table.Columns.Add("ItemCode", typeof(string));
            table.Columns.Add("ItemName", typeof(string));
            table.Columns.Add("UnitName", typeof(string));
            // Every conditional column here has a matching conditional entry in the columns list
            // under the same flag, which keeps table fields and definitions aligned.
            if (showStock)
            {
                table.Columns.Add("Quantity", typeof(decimal));
                table.Columns.Add("StoreName", typeof(string));
            }
            if (showCost)
            {
                table.Columns.Add("PurchasePrice", typeof(decimal));
            }
            table.Columns.Add("SalePrice1", typeof(decimal));
            table.Columns.Add("SalePrice2", typeof(decimal));
            table.Columns.Add("CategoryName", typeof(string));
            if (showCost)
            {
                table.Columns.Add("DisplayCost", typeof(decimal));
                table.Columns.Add("TotalCost", typeof(decimal));
            }
            table.Columns.Add("Status", typeof(string));

            for (int i = 0; i < rows.Count; i++)
            {
                var dto = rows[i];
                var row = table.NewRow();
                // Row numbers restart at 1 for each export, following the order of the passed list
                // rather than the catalog's paging.
                row["RowNo"] = i + 1;
                // Null text fields are written as empty strings, so the export never holds DBNull
                // for them.
                row["Barcode"] = dto.Barcode ?? "";
                row["ItemCode"] = dto.ItemCode ?? "";
                row["ItemName"] = dto.ItemName ?? "";
                row["UnitName"] = dto.UnitName ?? "";
                if (showStock)
                {
                    row["Quantity"] = dto.CurrentQuantity;
                    row["StoreName"] = dto.StoreName ?? "";
                }
                if (showCost)
                {
                    row["PurchasePrice"] = dto.PurchasePrice;
                }
                row["SalePrice1"] = dto.SalePrice1;
                row["SalePrice2"] = dto.SalePrice2;
                row["CategoryName"] = dto.CategoryName ?? "";
                if (showCost)
                {
                    row["DisplayCost"] = dto.DisplayCost;
                    row["TotalCost"] = dto.TotalCost;
                }
                row["Status"] = dto.IsActive ? "مفعل" : "غير مفعل";
                table.Rows.Add(row);
            }

            // WidthWeight values are relative; ItemName at 2.4 gets roughly five times the share
            // of RowNo at 0.5.
            columns = new List<StandardGridPrintExportService.GridColumnDefinition>
            {
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = "RowNo", Caption = "#", DataType = StandardGridPrintExportService.ColumnDataType.Integer, WidthWeight = 0.5f },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = "Barcode", Caption = "الباركود", DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 1.2f },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = "ItemCode", Caption = "الكود", DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 0.9f },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = "ItemName", Caption = "اسم الصنف", DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 2.4f },
                new StandardGridPrintExportService.GridColumnDefinition { FieldName = "UnitName", Caption = "الاسم", DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 0.8f }
            };
            if (showStock)
            {
                columns.Add(new StandardGridPrintExportService.GridColumnDefinition { FieldName = "Quantity", Caption = "الكمية", DataType = StandardGridPrintExportService.ColumnDataType.Number, WidthWeight = 1f });
                columns.Add(new StandardGridPrintExportService.GridColumnDefinition { FieldName = "StoreName", Caption = "المخزن", DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 1.1f });
            }
            if (showCost)
            {
                columns.Add(new StandardGridPrintExportService.GridColumnDefinition { FieldName = "PurchasePrice", Caption = "سعر الشراء", DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 1f });
            }
            columns.Add(new StandardGridPrintExportService.GridColumnDefinition { FieldName = "SalePrice1", Caption = "سعر البيع 1", DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 1f });
            columns.Add(new StandardGridPrintExportService.GridColumnDefinition { FieldName = "SalePrice2", Caption = "سعر البيع 2", DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 1f });
            columns.Add(new StandardGridPrintExportService.GridColumnDefinition { FieldName = "CategoryName", Caption = "التصنيف", DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 1.1f });
            if (showCost)
            {
                columns.Add(new StandardGridPrintExportService.GridColumnDefinition { FieldName = "DisplayCost", Caption = "التكلفة", DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 1f });
                columns.Add(new StandardGridPrintExportService.GridColumnDefinition { FieldName = "TotalCost", Caption = "إجمالي التكلفة", DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 1.2f });
            }
            // Status is always last, matching its position as the final table column.
            columns.Add(new StandardGridPrintExportService.GridColumnDefinition { FieldName = "Status", Caption = "الحالة", DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 0.7f });
            return table;
        }
    }
}
