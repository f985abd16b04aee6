/*
 * Builds and prepares the invoice form's header and item entry: the F1 help content, the startup
 * sequence, the header lookups with their new-invoice defaults, caller-supplied prefills, the
 * sale-mode lookup for the chosen account, the share checkbox kept in step with the WPF bottom
 * surface, and the barcode input focus. When the form is shown, OnShown wires events and calls
 * LoadMasterData, which binds the header lookups through RefreshHeaderLookups, applies
 * ApplyDefaultInvoiceHeader and ends with ApplyPrefillValues. The flags _init, _loadingInvoice,
 * _isEditMode, _suspendInitialHeaderDefaults and _currentInvoiceId are shared by these methods.
 * They decide whether defaults may overwrite what an edited or restored invoice already holds.
 * Handlers that check _init skip their work while values are being set in code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraLayout;
using DevExpress.XtraReports.UI;
using DevExpress.Utils;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraEditors.Controls;
using RalveDor.AppClasses.Invoice;
using RalveDor.Classes;
using RalveDor.ReportForms;
using MySql.Data.MySqlClient;
using RalveDor.Models;
using RalveDor.ERP.Data;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : IDaqiqGridLayoutOwner
    {
        /// <summary>
        /// Returns the content of the F1 help flyout: a title, an intro line and a list of
        /// key-and-description pairs, in the order they are shown.
        /// </summary>
        private HelpFlyoutContent BuildHelpContent()
        {
            return new HelpFlyoutContent
            {
                Title = "دليل شاشة صفحة الفاتورة",
                Intro = "اضغط F1 في أي وقت لعرض اختصارات هذه الشاشة بدون مغادرة العمل.",
                Topics = new System.Collections.Generic.List<HelpTopicItem>
                {
                    new HelpTopicItem("F1", "فتح هذا الدليل."),
                    new HelpTopicItem("F4", "فتح بطاقة النشاط للحساب العام."),
                    new HelpTopicItem("F3", "أو Ctrl+Insert: إضافة حساب جديد."),
                    new HelpTopicItem("F5", "أو Ctrl+0: إضافة مخزن جديد."),
                    new HelpTopicItem("F6", "فتح حاسبة سريعة."),
                    new HelpTopicItem("F9", "اختيار مركز التكلفة من نافذة معاينة المراكز."),
                    new HelpTopicItem("تعديل سريع", "يمكن تحديد مركز التكلفة من القائمة بإدخال سطر واحد أو أكثر."),
                    new HelpTopicItem("F10", "أو Ctrl+P: إضافة/طباعة السهم الفوري."),
                    new HelpTopicItem("F11", "إضافة فاتورة جديدة."),
                    new HelpTopicItem("Ctrl+R", "أمر الأرباح للصنف المحدد؛ يظهر رأس مال الصنف وربحه في الرأس فقط."),
                    new HelpTopicItem("Ctrl+I", "إظهار أو إخفاء عمود ربح الصنف في شبكة الأصناف."),
                    new HelpTopicItem("Ctrl+K", "أو Ctrl+Alt: حفظ حساب الموظف الظاهر في شاشة تسجيل الدخول."),
                    new HelpTopicItem("Ctrl+D", "إخفاء الأعمدة غير المطلوبة."),
                    new HelpTopicItem("Ctrl+N", "الرجوع للتعديل في الصنف الذي كرره إدخال البارود."),
                    new HelpTopicItem("Ctrl+Q", "نقل الصنف المحدد إلى أعلى الفاتورة."),
                    new HelpTopicItem("Ctrl+W", "نقل الصنف المحدد إلى آخر الفاتورة."),
                    new HelpTopicItem("Ctrl+T", "حفظ الفاتورة في اللوجستي."),
                    new HelpTopicItem("Ctrl+Y", "مسح بيانات السطر."),
                    new HelpTopicItem("Ctrl+M", "حفظ الفاتورة ثم ميزانها."),
                    new HelpTopicItem("Ctrl+O / Ctrl+B", "تنقل صفحات السجلات جزئية الذاكرة يساراً."),
                    new HelpTopicItem("Ctrl+G", "أو Alt+G: طباعة فاتورة حجم A4."),
                    new HelpTopicItem("Ctrl+H", "طباعة فاتورة حجم نصف A4."),
                    new HelpTopicItem("Ctrl+U", "طباعة فاتورة حجم كراسة A5."),
                    new HelpTopicItem("Ctrl+S", "أو Ctrl+Alt+S: طباعة فاتورة حجم بالبارود."),
                    new HelpTopicItem("Ctrl+J", "أو Alt+F3: حفظ الفاتورة و طباعتها."),
                    new HelpTopicItem("Ctrl+P", "حفظ الفاتورة."),
                    new HelpTopicItem("Ctrl+L", "تأكيد بعد التعديل أو دفاتي."),
                    new HelpTopicItem("Ctrl+F", "تأكيد قبل التعديل."),
                    new HelpTopicItem("F12 / Enter", "فتح الشبكة و الانتقال للحقول أو حفظ السطر."),
                    new HelpTopicItem("Esc", "رجوع من التعديل فقط مع الحفاظ على المفهوم السابق."),
                    new HelpTopicItem("F7", "حذف السطس مع الربح."),
                    new HelpTopicItem("Shift+Delete", "العودة للتعديل في الصنف السابق لإمكانية تعديله.")
                }
            };
        }

        /// <summary>
        /// Saves the grid layout when the form closes. A failed save is swallowed so that closing,
        /// disposing the help flyout and the base close handling still run.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            try
            {
                SaveGridLayout();
            }
            catch (Exception)
            {
            }
            _helpFlyout?.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Despite its name, this handler saves the current invoice settings through
        /// InvoiceUserPreferenceService.RunWithBaseline. It does nothing while _init or
        /// _loadingInvoice is set, so values that code assigns during setup or invoice loading are
        /// never stored as user preferences.
        /// </summary>
        private void ApplyUserPreferencesOnLoad(object sender, EventArgs e)
        {
            if (_init || _loadingInvoice) return;
            try
            {
                InvoiceUserPreferenceService.RunWithBaseline(SaveInvoiceSettings);
            }
            catch (Exception ex)
            {
                DaqiqUiGuard.Report(ex, "InvoiceForm.ColumnSettings.Save", ThisForm, "حدث خطأ أثناء حفظ إعداد أعمدة فاتورة الأصناف.", RalveDor.Models.DaqiqErrorCategory.Ui, RalveDor.Models.DaqiqErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Runs the first-time setup in a fixed order: repository editors, then invoice data, then
        /// a reset to a blank invoice. An exception in any step skips the steps after it and is
        /// reported as a UI error.
        /// </summary>
        private void InitializeInvoiceForm()
        {
            try
            {
                ConfigureRepositoryItems();
                LoadInvoiceData();
                ResetInvoiceForNew();
            }
            catch (Exception ex)
            {
                DaqiqUiGuard.Report(ex, "InvoiceForm.Initialize", ThisForm, "حدث خطأ أثناء تهيئة شاشة الفاتورة.", RalveDor.Models.DaqiqErrorCategory.Ui, RalveDor.Models.DaqiqErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Runs on every show. The WPF and WinForms controls are wired before master data loads, so
        /// the lookups are filled while their handlers are attached and _init guards their side
        /// effects. Edited or loading invoices stop after the tax-mode state is applied. A new
        /// invoice checks for a saved draft only once per form, because _draftRestoreChecked is set
        /// first. A caller's prefill also sets that flag, which skips the draft check.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            WireReturnControls();
            WireEvents();
            UpdateMeasureCalculatorButton();
            LoadMasterData();
            ApplyPricesIncludeTaxState(_isEditMode);
            if (_isEditMode || _loadingInvoice)
                return;
            if (!_draftRestoreChecked)
            {
                _draftRestoreChecked = true;
                TryRestoreDraftOnStart();
            }
            ApplyFocusAfterSave();
        }

        /// <summary>
        /// Binds a grid lookup to a DataTable and lets the view build its columns from that table.
        /// The value column is hidden only when it differs from the display column and exists.
        /// Headers, indicator and footer are turned off. The selection is then cleared, so the
        /// caller must choose a value after binding.
        /// </summary>
        private void BindGridLookUp(DevExpress.XtraEditors.GridLookUpEdit lookup, System.Data.DataTable source, string displayMember, string valueMember)
        {
            lookup.Properties.DataSource = source;
            lookup.Properties.DisplayMember = displayMember;
            lookup.Properties.ValueMember = valueMember;
            lookup.Properties.PopulateViewColumns();
            var view = lookup.Properties.View;
            if (view != null)
            {
                if (displayMember != valueMember && view.Columns[valueMember] != null)
                    view.Columns[valueMember].Visible = false;
                view.OptionsView.ShowColumnHeaders = false;
                view.OptionsView.ShowIndicator = false;
                view.OptionsView.ShowFooter = false;
            }
            lookup.EditValue = null;
        }

        /// <summary>
        /// Loads the item, unit, batch and barcode tables in the background, then refreshes the
        /// grid and lookups on the UI thread. The per-item tables are set to null so that no subset
        /// taken from the earlier full tables stays in use. On failure only _allItemsTable is
        /// cleared, and the message is shown to the user.
        /// </summary>
        private async void LoadInvoiceAsync()
        {
            try
            {
                var lookups = await LineItems.LoadLookupsAsync();
                _allItemsTable = lookups.Items;
                _allItemUnitsTable = lookups.Units;
                _allItemBatchesTable = lookups.Batches;
                _allItemBarcodesTable = lookups.Barcodes;
                _itemUnitsTable = null;
                _itemBatchesTable = null;
                _itemBarcodesTable = null;
                RefreshGridData();
                RefreshLookups(true, "الأصناف");
            }
            catch (Exception ex)
            {
                _allItemsTable = null;
                ShowInfoMessage("خطأ تحميل الأصناف: " + ex.Message);
            }
        }

        private void BindLookupSources()
        {
            RefreshLookups(false, "العملات للصف المحدد");
        }

        /// <summary>
        /// Binds the header lookups only while one of the account, store or cost-center editors
        /// still has no data source, so a later show skips the rebinding. The type and pay-type
        /// lookups are set up separately whenever either of them is unbound.
        /// </summary>
        private void LoadMasterData()
        {
            try
            {
                bool needsMasterData = !HasGridLookUpDataSource(accountLookup) || !HasGridLookUpDataSource(LkpStore) || !HasGridLookUpDataSource(LkpCostCenter);
                if (!HasLookUpDataSource(LkpType) || !HasLookUpDataSource(LkpPayType)) { InitInvoiceTypeLookup(); SetupPayTypeLookup(); }
                if (needsMasterData)
                {
                    // The flag is set before the work runs and is reset to false in the catch
                    // block, so it stays true only when the load succeeded.
                    _masterDataLoadDone = true;
                    // A restored invoice is an edit, an invoice that is loading, or one that
                    // already has an id. For such an invoice the header defaults are held back
                    // during binding, so the stored header values are kept.
                    bool restoredInvoice = _isEditMode || _loadingInvoice || _currentInvoiceId > 0;
                    bool oldSuppress = _suspendInitialHeaderDefaults;
                    _suspendInitialHeaderDefaults = restoredInvoice;
                    try
                    {
                        BindLookupSources(); RefreshHeaderLookups();
                        if (!restoredInvoice)
                            ApplyDefaultInvoiceHeader();
                        SyncAllToHybridWpf();
                    }
                    finally
                    {
                        // Restores the caller's suppression flag even if binding throws, so one
                        // restored load does not keep defaults off for later new invoices.
                        _suspendInitialHeaderDefaults = oldSuppress;
                    }
                }
                else if (!_initialWpfSyncDone)
                {
                    SyncAllToHybridWpf();
                }
            }
            catch (Exception ex)
            {
                _masterDataLoadDone = false;
                DaqiqErrorHandling.ShowErrorAlert(ex, "تحميل البيانات الرئيسية", this, DaqiqErrorCategory.Business, "يتعذر تحميل بيانات الفاتورة الرئيسية.");
            }
        }

        /// <summary>
        /// An editor that is null counts as unbound, the same as an editor with no data source.
        /// </summary>
        private bool HasGridLookUpDataSource(DevExpress.XtraEditors.GridLookUpEdit lookup)
        {
            if (lookup == null)
                return false;
            return lookup.Properties.DataSource != null;
        }

        private bool HasLookUpDataSource(DevExpress.XtraEditors.LookUpEdit lookup)
        {
            if (lookup == null)
                return false;
            return lookup.Properties.DataSource != null;
        }

        /// <summary>
        /// Compares by reference, so a new table with the same rows still counts as a different
        /// source.
        /// </summary>
        private bool IsBoundToSource(DevExpress.XtraEditors.GridLookUpEdit lookup, object source)
        {
            return lookup?.Properties != null && lookup.Properties.DataSource == source;
        }

        /// <summary>
        /// Reports whether any row that is not deleted holds the value in the given column. Deleted
        /// rows are skipped because reading their current values throws. A second, string-based
        /// comparison covers type mismatches: for a long 5 in the column and an int 5 passed in,
        /// Equals is false but "5" equals "5", so the result is true. A null or DBNull value, or a
        /// missing column, returns false.
        /// </summary>
        private bool ContainsRowValue(DataTable table, string columnName, object value)
        {
            if (table == null || string.IsNullOrWhiteSpace(columnName) || value == null || value == DBNull.Value || !table.Columns.Contains(columnName))
                return false;

            foreach (DataRow row in table.Rows)
            {
                if (row.RowState == DataRowState.Deleted)
                    continue;

                if (Equals(row[columnName], value) || string.Equals(Convert.ToString(row[columnName]), Convert.ToString(value), StringComparison.Ordinal))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Selects the value only when the lookup's current table contains it. Otherwise the editor
        /// keeps whatever it already showed.
        /// </summary>
        private void SelectLookUpValue(DevExpress.XtraEditors.GridLookUpEdit lookup, string columnName, object value)
        {
            if (lookup == null || value == null || value == DBNull.Value)
                return;
            var source = lookup.Properties.DataSource as DataTable;
            if (ContainsRowValue(source, columnName, value))
                lookup.EditValue = value;
        }

        /// <summary>
        /// Sets the header of a new invoice: its type, the sale mode in the order context, the
        /// sales-type lookup, the default pay type and the installments UI. It returns at once for
        /// any edited, loading or saved invoice, or while defaults are suspended.
        /// </summary>
        private void ApplyDefaultInvoiceHeader()
        {
            if (_suspendInitialHeaderDefaults || _isEditMode || _loadingInvoice || _currentInvoiceId > 0)
                return;
            // _init is held for the header assignments so that handlers checking it skip their
            // work. It is cleared before the account reset and the prefill, so their changes are
            // handled normally.
            _init = true;
            try
            {
                // Sale is the result when InvType is empty or matches nothing. For example, an
                // InvType that is neither a known tier name nor one of the localized names below
                // ends as Sale.
                int invoiceType = InvoiceTypePolicy.Sale;

                if (!string.IsNullOrWhiteSpace(InvType))
                {
                    // A tier whose name matches is tried first, and any id of zero or more is
                    // accepted. The localized name comparisons below are used only when no tier
                    // matches.
                    int? typeId = FindTierIdByName(InvType);
                    if (typeId.HasValue && typeId.Value >= 0) invoiceType = typeId.Value;
                    else
                    {
                        string typeName = InvType;
                        if (typeName == Localization2.UiStrings.TaxInvoiceKeyword()) invoiceType = InvoiceTypePolicy.Purchase;
                        else if (typeName == Localization2.UiStrings.MN()) invoiceType = InvoiceTypePolicy.Sale;
                        else if (typeName == Localization2.UiStrings.fq()) invoiceType = InvoiceTypePolicy.PurchaseReturn;
                        else if (typeName == Localization2.UiStrings.fQ()) invoiceType = InvoiceTypePolicy.SaleReturn;
                        else if (typeName == Localization2.UiStrings.dYe()) invoiceType = InvoiceTypePolicy.OpeningGoods;
                        else if (typeName == Localization2.UiStrings.eB()) invoiceType = InvoiceTypePolicy.StockIssue;
                        else if (typeName == Localization2.UiStrings.MO()) invoiceType = InvoiceTypePolicy.ConsumablePurchase;
                        else if (typeName == Localization2.UiStrings.Mo()) invoiceType = InvoiceTypePolicy.ServiceSale;
                        else invoiceType = InvoiceTypePolicy.Sale;
                    }
                }

                if (HasLookUpDataSource(LkpType)) LkpType.EditValue = invoiceType;
                xInvoice.InvoiceType = invoiceType;
                _orderContext = new InvoiceOrderContextData { SaleMode = ResolveOfferSaleMode(invoiceType) };
                RebindSalesTypeLookup();

                // The default pay type is read from the type settings for the resolved invoice
                // type, with 2 as the key passed to LoadTypeSetting.
                _payTypeId = LoadTypeSetting(invoiceType, 2);
                if (HasLookUpDataSource(LkpPayType)) LkpPayType.EditValue = _payTypeId;

                RefreshInstallmentsUi();
            }
            finally { _init = false; }

            ResetAccountSection(true);
            RefreshDirtyIndicator();
            // Prefills run last, so a caller's account or cost center replaces the defaults set
            // above.
            ApplyPrefillValues();
        }

        /// <summary>
        /// Stores an account to preselect. Ids of zero or less are ignored. Setting
        /// _draftRestoreChecked stops OnShown from restoring a draft over the prefill. If the form
        /// already has a handle and is not initializing, the value is applied and synced now.
        /// Otherwise ApplyPrefillValues picks it up when the header defaults are applied.
        /// </summary>
        public void PrefillPartyAccount(int accountId)
        {
            if (accountId <= 0) return;
            _prefillAccountId = accountId;
            _draftRestoreChecked = true;
            if (IsHandleCreated && !_init)
            {
                ApplyPrefillValues();
                SyncAllToHybridWpf();
            }
        }

        /// <summary>
        /// Stores a cost center and an optional customer account. Values of zero or less are
        /// ignored. The draft check is turned off only when at least one prefill is now set. Unlike
        /// PrefillPartyAccount, this does not sync the WPF surfaces.
        /// </summary>
        public void PrefillProjectContext(int centerId, int? customerAccountId)
        {
            if (centerId > 0) _prefillCenterId = centerId;
            if (customerAccountId.HasValue && customerAccountId.Value > 0) _prefillAccountId = customerAccountId.Value;
            if (_prefillCenterId.HasValue || _prefillAccountId.HasValue) _draftRestoreChecked = true;
            if (IsHandleCreated && !_init) ApplyPrefillValues();
        }

        /// <summary>
        /// Applies the stored prefills to the header. The cost-center prefill is kept and applied
        /// again on every call, while the account prefill is cleared once used.
        /// </summary>
        private void ApplyPrefillValues()
        {
            bool invAdded = false;
            if (_prefillCenterId.HasValue && _prefillCenterId.Value > 0 && LkpCostCenter != null)
            {
                LkpCostCenter.EditValue = _prefillCenterId.Value;
                LkpCostCenter.Visible = true;
                invAdded = true;
            }

            if (_prefillAccountId.HasValue && _prefillAccountId.Value > 0 && accountLookup != null)
            {
                int id = _prefillAccountId.Value;
                _prefillAccountId = null; // مرة واحدة
                accountLookup.EditValue = id;
                invAdded = true;
            }

            // When a prefill changed a new invoice that has no real lines, the form is marked
            // clean, so the prefill alone does not count as an unsaved change.
            if (invAdded && !_isEditMode && _currentInvoiceId <= 0)
            {
                if (Lines == null || CountRealLines(Lines) == 0)
                    MarkClean();
            }
        }

        /// <summary>
        /// Rebuilds all five header lookups, then applies the new-invoice defaults under _init. The
        /// previous _init value is restored instead of being set to false, so a caller that was
        /// already initializing stays in that state.
        /// </summary>
        private void RefreshHeaderLookups()
        {
            InitAccountLookup(); InitStoreLookup(); InitInvoiceTypeLookup(); SetupCostCenterLookup(); SetupPayTypeLookup();
            bool oldInit = _init;
            _init = true;
            try { ApplyNewInvoiceDefaults(); }
            finally { _init = oldInit; }
        }

        /// <summary>
        /// Fills the pay-type lookup with three fixed options, keyed 0, 1 and 2. For edited,
        /// loading or saved invoices, or while defaults are suspended, a value the editor already
        /// held is kept. Otherwise the editor shows _payTypeId.
        /// </summary>
        private void SetupPayTypeLookup()
        {
            try
            {
                object originalValue = LkpPayType.EditValue;
                bool oldSuppress = _suspendInitialHeaderDefaults || _isEditMode || _loadingInvoice || _currentInvoiceId > 0;
                var rows = new[] { new AccountModels.IdNamePair<int, string>(0, "نقدا"), new AccountModels.IdNamePair<int, string>(1, "الي اجل"), new AccountModels.IdNamePair<int, string>(2, "غير مسددة") };
                LkpPayType.Properties.DataSource = rows;
                LkpPayType.Properties.DisplayMember = "value";
                LkpPayType.Properties.ValueMember = "key";
                LkpPayType.Properties.ShowFooter = false;
                LkpPayType.Properties.NullText = "اختر القيمة";
                LkpPayType.Properties.ImmediatePopup = true;
                LkpPayType.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
                LkpPayType.Properties.Columns.Clear();
                LkpPayType.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("value", "القيمة"));
                LkpPayType.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("key", "key", 0) { Visible = false });
                // A pay type outside 0 to 2 is replaced by 2. For example, a stored 5 becomes 2
                // before it is applied.
                if (_payTypeId < 0 || _payTypeId > 2) _payTypeId = 2;
                if (oldSuppress && originalValue != null) LkpPayType.EditValue = originalValue;
                else LkpPayType.EditValue = _payTypeId;
            }
            catch (Exception ex)
            {
                // A failure here is logged and shown as a message, and nothing is thrown, so the
                // rest of the header setup continues.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Business, "تهيئة نوع السداد", ThisForm, null, "خطأ أثناء تعبئة خيارات نوع السداد", null, null, null, DaqiqErrorSeverity.Error);
                ShowInfoMessage("تعذر تحميل خيارات نوع السداد.");
            }
        }

        /// <summary>
        /// Binds the cost-center lookup and keeps the current selection when it still exists. For a
        /// new invoice it picks a default center. When a center is locked for this user or
        /// computer, the list is narrowed to that center and the editor is made read-only.
        /// </summary>
        private void SetupCostCenterLookup()
        {
            object originalId = LkpCostCenter.EditValue;
            var dt = xCostCenter.Dt_Get_Lkp;
            int projectUserCenter = DaqiqCostCenterScope.GetLockedCenterId(ThisForm);

            // عرض المركز المقفل فقط
            if (projectUserCenter > 0 && dt != null && dt.Columns.Contains("Id"))
            {
                // For example, with locked center 7 and rows with ids 1 and 7, only row 7 is kept.
                // If no row matches, the full table stays bound.
                var scoped = dt.Clone();
                foreach (DataRow dr in dt.Rows)
                {
                    if (dr["Id"] != DBNull.Value && SafeConvert.ToInt(dr["Id"]) == projectUserCenter)
                        scoped.ImportRow(dr);
                }
                if (scoped.Rows.Count > 0)
                    dt = scoped;
            }

            // The data source is replaced only when the table object differs. A scoped table is a
            // new clone on each call, so while a center is locked this is always true.
            bool sourceChanged = !IsBoundToSource(LkpCostCenter, dt);
            if (sourceChanged)
                LkpCostCenter.Properties.DataSource = dt;
            LkpCostCenter.Properties.DisplayMember = "Ar_Name";
            LkpCostCenter.Properties.ValueMember = "Id";
            LkpCostCenter.Properties.NullText = "اختر القيمة";
            LkpCostCenter.Properties.ImmediatePopup = true;
            LkpCostCenter.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
            if (projectUserCenter > 0)
            {
                LkpCostCenter.Properties.ReadOnly = true;
                LkpCostCenter.ToolTip = "مركز التكلفة مقفول حسب إعدادات الحاسوب أو المشروع المخصص للمستخدم";
            }

            // Columns are regenerated only for a new source or an empty view. The visibility calls
            // below then hide every column except the name and short name.
            if (sourceChanged || LkpCostCenter.Properties.View.Columns.Count == 0)
                LkpCostCenter.Properties.PopulateViewColumns();
            var view = LkpCostCenter.Properties.View;
            if (view != null)
            {
                view.OptionsView.ShowIndicator = false;
                view.OptionsView.ShowGroupPanel = false;
                HideAllGridColumns(view);
                ShowGridColumn(view, "Ar_Name", "الاسم", 220, HorzAlignment.Near, null);
                ShowGridColumn(view, "Short_Name", "اختصار", 100, HorzAlignment.Near, null);
                HideGridColumn(view, "Id");
            }

            SelectLookUpValue(LkpCostCenter, "Id", originalId);

            bool oldInit = _init;
            _init = true;
            try
            {
                // A new invoice with no center chosen gets the center from the app settings, or
                // center 1 when that setting is zero or less.
                if (!_suspendInitialHeaderDefaults && !_isEditMode && !_loadingInvoice && _currentInvoiceId <= 0)
                {
                    if (LkpCostCenter.EditValue == null || SafeConvert.ToInt(LkpCostCenter.EditValue) <= 0)
                        LkpCostCenter.EditValue = global::App.AppSettings2.Default.CurrentCostCenterID > 0 ? global::App.AppSettings2.Default.CurrentCostCenterID : 1;
                }
                SyncCostCenterWithSingleRow();
            }
            finally { _init = oldInit; }
            UpdateCostCenterVisibility();
        }

        /// <summary>
        /// When the cost-center table has exactly one row, that center is selected for a new
        /// invoice. Edited, loading and saved invoices are never changed here. Disposed or
        /// invalid-state errors from the editor are ignored.
        /// </summary>
        private void SyncCostCenterWithSingleRow()
        {
            try
            {
                if (LkpCostCenter == null || LkpCostCenter.IsDisposed) return;
                if (_suspendInitialHeaderDefaults || _isEditMode || _loadingInvoice || _currentInvoiceId > 0) return;
                DataTable tbl = xCostCenter?.Dt_Get_Lkp;
                if (tbl == null || tbl.Rows.Count != 1) return;
                if (!tbl.Columns.Contains("Id")) return;
                object id = tbl.Rows[0]["Id"];
                if (id == null || id == DBNull.Value) return;

                int centerId = SafeConvert.ToInt(id);
                if (SafeConvert.ToInt(LkpCostCenter.EditValue) == centerId) return;

                LkpCostCenter.EditValue = centerId;
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Shows or hides the cost-center editor and its label together, using the stored
        /// visibility setting with a default of shown and whether any cost-center rows exist.
        /// </summary>
        private void UpdateCostCenterVisibility()
        {
            try
            {
                if (LkpCostCenter == null) return;
                bool show = InvoiceFieldVisibilityService.ShouldShow("CostCenterVisibility", true, HasCostCenterRows);
                LkpCostCenter.Visible = show;
                if (labelControl5 != null && !labelControl5.IsDisposed)
                {
                    labelControl5.Visible = show;
                    labelControl5.ToolTip = "مركز التكلفة محدد بواسطة الحاسوب الحالي";
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Always returns a usable mode, because the fallback to the effective tier is allowed.
        /// </summary>
        private int GetInvoiceSaleMode()
        {
            return ResolveSaleMode(true);
        }

        /// <summary>
        /// Finds the sale mode stored in the selected account's DataValue. Three sources are tried
        /// in turn: the selected lookup row, then the lookup's table searched by Id, then a
        /// database query in which a null reads as 0. Only a positive value that normalizes to 1
        /// through 4 is returned. Anything else gives ScreenNone, or the effective tier when
        /// allowDefault is true. With no account selected (id 0) the database is not queried, so
        /// the result falls straight to the default.
        /// </summary>
        private int ResolveSaleMode(bool allowDefault)
        {
            int accId = SafeConvert.ToInt(accountLookup?.EditValue);
            object dataValue = null;
            var row = GetSelectedAccountRow();
            if (row != null && row.Table.Columns.Contains("DataValue"))
                dataValue = row["DataValue"];
            if ((dataValue == null || dataValue == DBNull.Value) && accId > 0)
            {
                var accTable = accountLookup?.Properties?.DataSource as System.Data.DataTable;
                if (accTable != null && accTable.Columns.Contains("Id") && accTable.Columns.Contains("DataValue"))
                {
                    var accRow = accTable.AsEnumerable().FirstOrDefault(r => SafeConvert.ToInt(r["Id"]) == accId);
                    if (accRow != null) dataValue = accRow["DataValue"];
                }
            }
            if ((dataValue == null || dataValue == DBNull.Value) && accId > 0)
            {
                dataValue = database.ExecuteScalar(
                    "SELECT IFNULL(DataValue,0) FROM Gени_Jadual_Account WHERE Id=@Id",
                    new MySql.Data.MySqlClient.MySqlParameter("@Id", MySqlDbType.Int32) { Value = accId });
            }

            int screen = SafeConvert.ToInt(dataValue);
            if (screen > 0)
            {
                int normalized = InvDataValueConstants.NormalizeSavedScreenValue(screen);
                if (normalized >= 1 && normalized <= 4)
                    return normalized;
            }

            if (!allowDefault)
                return InvDataValueConstants.ScreenNone;

            return GetEffectiveTier();
        }

        /// <summary>
        /// True only when the account itself carries a mode from 1 to 4. A fallback to the tier
        /// does not count.
        /// </summary>
        private bool IsSaleModeResolved()
        {
            int screen = ResolveSaleMode(false);
            return screen >= 1 && screen <= 4;
        }

        /// <summary>
        /// Creates the share checkbox at most once and places it in the bottom panel. When no
        /// permission record is loaded, the checkbox starts disabled. The profit button is shown
        /// only when the record allows viewing profit, so it stays hidden when no record is loaded.
        /// </summary>
        private void EnsureShareWhatsAppCheckBox()
        {
            if (_chkShareWhatsApp != null && !_chkShareWhatsApp.IsDisposed) return;
            if (pnlBottom == null) return;
            _chkShareWhatsApp = new DevExpress.XtraEditors.CheckEdit
            {
                Name = "chkShareWhatsApp",
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Location = new Point(717, 34),
                Size = new Size(129, 27),
                RightToLeft = System.Windows.Forms.RightToLeft.Yes
            };
            _chkShareWhatsApp.Properties.Caption = "مشاركة عبر واتساب";
            _chkShareWhatsApp.Properties.Appearance.Font = new Font("Segoe UI", 9F);
            _chkShareWhatsApp.Properties.Appearance.Options.UseFont = true;
            _chkShareWhatsApp.ToolTip = "مشاركة ملف PDF للفاتورة عبر واتساب بعد الحفظ والطباعة";
            bool canPrint = _permissionRecord != null && _permissionRecord.CanPrint;
            _chkShareWhatsApp.Enabled = canPrint;
            if (!canPrint)
            {
                _chkShareWhatsApp.Checked = false;
                _chkShareWhatsApp.ToolTip = "غير مسموح بالطباعة أو المشاركة حسب صلاحيات المستخدم";
            }
            pnlBottom.Controls.Add(_chkShareWhatsApp);
            // Applying the saved state here also enables the checkbox and attaches its change
            // handler. That call treats a missing permission record as allowed, so it sets the
            // final enabled state.
            ApplyShareWhatsAppState();

            bool canShowCost = _permissionRecord != null && _permissionRecord.CanViewProfit;
            if (BtnShowArbahItems != null)
            {
                BtnShowArbahItems.Visible = canShowCost;
                BtnShowArbahItems.Enabled = canShowCost;
            }
        }

        /// <summary>
        /// Loads the saved share preference into the WinForms checkbox and the WPF checkbox. The
        /// preference counts only when printing is allowed. A failure reading the setting leaves it
        /// unchecked.
        /// </summary>
        private void ApplyShareWhatsAppState()
        {
            bool canShare = _permissionRecord == null || _permissionRecord.CanPrint;
            bool savedChecked = false;
            try { savedChecked = canShare && global::App.AppSettings2.Default.InvShareWhatsAppChecked; } catch { }

            if (_chkShareWhatsApp != null && !_chkShareWhatsApp.IsDisposed)
            {
                // The handler is detached while Checked is set, so loading the saved value does
                // not save it again. Detaching before attaching also means repeated calls never
                // add a second subscription.
                _chkShareWhatsApp.CheckedChanged -= OnShareWhatsAppCheckedChanged;
                _chkShareWhatsApp.Enabled = canShare;
                _chkShareWhatsApp.Checked = savedChecked;
                _chkShareWhatsApp.CheckedChanged += OnShareWhatsAppCheckedChanged;
            }

            if (_bottomWpfSurface?.ChkShareWhatsApp != null)
            {
                // _syncingToWpf marks these writes as a sync from this form. Its previous value is
                // restored in finally, so a sync already in progress keeps its state.
                bool oldSyncing = _syncingToWpf;
                _syncingToWpf = true;
                try
                {
                    _bottomWpfSurface.ChkShareWhatsApp.IsEnabled = canShare;
                    _bottomWpfSurface.ChkShareWhatsApp.IsChecked = savedChecked;
                }
                finally
                {
                    _syncingToWpf = oldSyncing;
                }
            }
        }

        /// <summary>
        /// Sets the share option, forced to false when printing is not allowed. If the WinForms
        /// checkbox exists and changes, its CheckedChanged handler mirrors and saves the value, so
        /// this method returns. Otherwise the value is saved directly.
        /// </summary>
        private void SetShareWhatsAppChecked(bool isChecked)
        {
            bool allowed = (_permissionRecord == null || _permissionRecord.CanPrint) && isChecked;
            if (_chkShareWhatsApp != null && !_chkShareWhatsApp.IsDisposed)
            {
                if (_chkShareWhatsApp.Checked != allowed)
                {
                    _chkShareWhatsApp.Checked = allowed;
                    return;
                }
            }
            SaveShareWhatsAppPreference(allowed);
        }

        /// <summary>
        /// Mirrors the WinForms checkbox into the WPF checkbox and saves the preference, unless the
        /// form is initializing or loading an invoice.
        /// </summary>
        private void OnShareWhatsAppCheckedChanged(object sender, EventArgs e)
        {
            bool isChecked = (_permissionRecord == null || _permissionRecord.CanPrint) && _chkShareWhatsApp != null && _chkShareWhatsApp.Checked;
            if (_bottomWpfSurface?.ChkShareWhatsApp != null)
            {
                bool? cur = _bottomWpfSurface.ChkShareWhatsApp.IsChecked;
                bool next = isChecked;
                // The WPF checkbox is written only when it differs. A null state counts as
                // different: with cur null and next false, GetValueOrDefault matches but HasValue
                // fails, so the null is replaced with false.
                if (!(cur.GetValueOrDefault() == next && cur.HasValue))
                {
                    bool oldSyncing = _syncingToWpf;
                    _syncingToWpf = true;
                    try { _bottomWpfSurface.ChkShareWhatsApp.IsChecked = isChecked; }
                    finally { _syncingToWpf = oldSyncing; }
                }
            }
            if (!_init && !_loadingInvoice)
                SaveShareWhatsAppPreference(isChecked);
        }

        /// <summary>
        /// Saves the share preference through RunWithBaseline. A failure is reported and not
        /// thrown.
        /// </summary>
        private void SaveShareWhatsAppPreference(bool isChecked)
        {
            try
            {
                InvoiceUserPreferenceService.RunWithBaseline(settings => settings.InvShareWhatsAppChecked = isChecked);
            }
            catch (Exception ex)
            {
                DaqiqUiGuard.Report(ex, "InvoiceForm.WhatsAppSettings.Save", ThisForm, "تعذر حفظ حالة خيار مشاركة واتساب.", RalveDor.Models.DaqiqErrorCategory.Ui, RalveDor.Models.DaqiqErrorSeverity.Error);
            }
        }

        /// <summary>ترك التركيز في إدخال الصنف.</summary>
        public void FocusWpfItemInput(bool selectAll = true)
        {
            try
            {
                // The WPF barcode box is preferred when it exists. The WinForms txtItem box is
                // used only when the WPF surface has none.
                if (_headerWpfSurface?.TxtItemBarcode != null)
                {
                    // قد يظل التركيز في عنصر WinForms؛ انقل التركيز إلى WPF داخل الفورم نفسه.
                    if (_headerElementHost != null && !_headerElementHost.Focused)
                        _headerElementHost.Focus();

                    _headerWpfSurface.TxtItemBarcode.Focus();
                    System.Windows.Input.Keyboard.Focus(_headerWpfSurface.TxtItemBarcode);
                    // With selectAll false the caret goes to the end of the text, so typing
                    // continues after what is already there.
                    if (selectAll)
                        _headerWpfSurface.TxtItemBarcode.SelectAll();
                    else
                        _headerWpfSurface.TxtItemBarcode.CaretIndex = (_headerWpfSurface.TxtItemBarcode.Text ?? string.Empty).Length;
                    return;
                }

                if (txtItem != null && !txtItem.IsDisposed)
                {
                    txtItem.Focus();
                    if (selectAll)
                        txtItem.SelectAll();
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>تنظيف حقل صنف الحائل فقط — لا يمس رأس الفاتورة ولا الحسابات ولا العملة.</summary>
        public void ClearAndFocusItemInput()
        {
            // The live-search timer is stopped and the picker is closed before the text is
            // cleared, so no search step runs against the text being emptied.
            try
            {
                _liveItemTimer?.Stop();
                if (GetLiveItemPicker() != null) CloseItemPicker();

                if (txtItem != null && !txtItem.IsDisposed)
                    txtItem.Text = string.Empty;

                if (_headerWpfSurface?.TxtItemBarcode != null)
                    _headerWpfSurface.TxtItemBarcode.Text = string.Empty;

                // The caret lands after the empty text, and nothing is selected.
                FocusWpfItemInput(selectAll: false);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Enters a barcode from global search into the item input and adds it as a line. Blank
        /// barcodes and disposed forms are ignored. The work is posted with BeginInvoke. If the
        /// form has no handle yet, it is subscribed to Shown, so it runs only once the form can
        /// take input.
        /// </summary>
        public void AddItemFromGlobalSearch(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode) || IsDisposed)
                return;

            Action apply = delegate
            {
                // Checked again when the delegate runs, because the form may have closed or been
                // hidden after the call was queued.
                if (IsDisposed || !Visible)
                    return;

                if (_headerWpfSurface?.TxtItemBarcode != null)
                    _headerWpfSurface.TxtItemBarcode.Text = barcode;
                else if (txtItem != null && !txtItem.IsDisposed)
                    txtItem.Text = barcode;

                // When the barcode was not added, it stays in the input and focus returns there so
                // the user can correct it. Totals are recalculated only after a successful add.
                if (SearchAndAddByBarcode(barcode) != BarcodeSearchResult.AddedSuccessfully)
                {
                    FocusWpfItemInput();
                    return;
                }

                RecalculateTotals();
                FocusWpfItemInput();
            };

            if (IsHandleCreated)
            {
                BeginInvoke(apply);
                return;
            }

            Shown += delegate
            {
                BeginInvoke(apply);
            };
        }
    }
}
