using System.Data;
using System.Linq;

namespace RalveDor.AppReports.Accounts {
   public class FrmRootDisclosuresComparison
      : global::DevExpress.XtraEditors.XtraForm {
      private readonly FiscalYear _fiscalYear;
      private readonly global::RalveDor.AppReports.Accounts.RootDisclosureComparisonHelper _helper;
      private global::System.Data.DataTable _dataSource;
      private global::DevExpress.XtraSplashScreen.IOverlaySplashScreenHandle _overlay;
      private int _currentYearId;
      private global::System.Nullable<int> _previousYearId;
      private global::System.DateTime _currentAsOfDate;
      private global::System.Nullable<global::System.DateTime> _previousAsOfDate;
      private int _selectedCenterId;
      private bool _useForcedRootCodes;
      private bool _useManualPrevious;
      private bool _asOfSyncFailed;
      private global::System.Exception _asOfSyncFailure;
      private bool _suspendAsOfSyncReport;
      private global::System.Collections.Generic.HashSet<string> _visibleParents;
      private const string GridReportCode = "FrmRootDisclosuresComparison";
      private global::System.ComponentModel.IContainer components = null;
      private global::DevExpress.XtraLayout.LayoutControl layoutControl1;
      private global::DevExpress.XtraEditors.LabelControl LblTitle;
      private global::DevExpress.XtraEditors.LabelControl LblReportInfo;
      private global::DevExpress.XtraEditors.ComboBoxEdit CmbStatementType;
      private global::DevExpress.XtraEditors.ComboBoxEdit CmbRootCategory;
      private global::DevExpress.XtraEditors.ComboBoxEdit CmbLevel;
      private global::DevExpress.XtraEditors.GridLookUpEdit CboCurrentYear;
      private global::DevExpress.XtraGrid.Views.Grid.GridView gridLookUpEditCurrentView;
      private global::DevExpress.XtraEditors.GridLookUpEdit CboPreviousYear;
      private global::DevExpress.XtraGrid.Views.Grid.GridView gridLookUpEditPrevView;
      private global::DevExpress.XtraEditors.CheckEdit ChkHideZeroRows;
      private global::DevExpress.XtraEditors.SimpleButton BtnLoad;
      private global::DevExpress.XtraEditors.SimpleButton BtnPrint;
      private global::DevExpress.XtraEditors.SimpleButton BtnExport;
      private global::DevExpress.XtraEditors.SimpleButton BtnExportPdf;
      private global::DevExpress.XtraGrid.GridControl GcMain;
      private global::DevExpress.XtraGrid.Views.Grid.GridView GvMain;
      private global::DevExpress.XtraLayout.LayoutControlGroup Root;
      private global::DevExpress.XtraLayout.LayoutControlGroup layoutControlGroupFilters;
      private global::DevExpress.XtraLayout.LayoutControlItem layoutControlItemStatementType;
      private global::DevExpress.XtraLayout.LayoutControlItem layoutControlItemRootCategory;
      private global::DevExpress.XtraLayout.LayoutControlItem layoutControlItemCurrentYear;
      private global::DevExpress.XtraLayout.LayoutControlItem layoutControlItemPreviousYear;
      private global::DevExpress.XtraLayout.LayoutControlItem layoutControlItemLevel;
      private global::DevExpress.XtraLayout.LayoutControlItem layoutControlItemHideZero;
      private global::DevExpress.XtraLayout.LayoutControlItem layoutControlItemLoad;
      private global::DevExpress.XtraLayout.LayoutControlItem layoutControlItemPrint;
      private global::DevExpress.XtraLayout.LayoutControlItem layoutControlItemExportExcel;
      private global::DevExpress.XtraLayout.LayoutControlItem layoutControlItemExportPdf;
      private global::DevExpress.XtraLayout.LayoutControlItem layoutControlItemTitle;
      private global::DevExpress.XtraLayout.LayoutControlItem layoutControlItemReportInfo;
      private global::DevExpress.XtraLayout.LayoutControlItem layoutControlItemGrid;
      private global::DevExpress.XtraEditors.GridLookUpEdit LkpCostCenters;
      private global::DevExpress.XtraGrid.Views.Grid.GridView gridView2;
      private global::DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;

      protected override void OnShown(global::System.EventArgs e) {
         base.OnShown(e);

         if (!global::RalveDor.Permission.PermissionUI.EnsureCanView("FrmRootDisclosuresComparison", this)) {
            this.BeginInvoke((global::System.Action)this.Close);
         }
      }

      private readonly CompanyInfo _companyInfo = new CompanyInfo();
      private readonly global::RalveDor.Classes.DatabaseAccess xClsDb = new global::RalveDor.Classes.DatabaseAccess();
      private readonly global::RalveDor.Models.CostCenter xCostCenter = new global::RalveDor.Models.CostCenter();
      private string _selectedCenterName = global::Localization2.UiStrings.cIl();
      private readonly bool _isInitializing = true;
      private global::System.Collections.Generic.List<string> _forcedRootCodes = new global::System.Collections.Generic.List<string>();
      private string _drillDownTitle = global::Localization2.UiStrings.EmptyValueText();
      private string _asOfSyncFailedYearLabel = global::Localization2.UiStrings.EmptyValueText();
      private string _asOfSyncFailedYearRef = global::Localization2.UiStrings.EmptyValueText();
      private int _maxLevelFromRoot = 1;

      public FrmRootDisclosuresComparison() {
         InitializeComponent();

         this.layoutControlItemExportPdf.Visibility = global::DevExpress.XtraLayout.Utils.LayoutVisibility.Never;

         _fiscalYear = new FiscalYear();
         _helper = new global::RalveDor.AppReports.Accounts.RootDisclosureComparisonHelper();

         InitializeReport();
         RegisterEvents();
      }

      private void InitializeReport() {
         this.ChkHideZeroRows.Checked = true;

         this.CmbStatementType.Properties.Items.Clear();
         this.CmbStatementType.Properties.Items.AddRange(new object[] { global::Localization2.UiStrings.bQi(), global::Localization2.UiStrings.ahA() });
         this.CmbStatementType.SelectedIndex = 0;

         InitializeMaxLevelCombo();

         LoadFiscalYears();
         LoadCostCenters();
         LoadRootCategories();
         InitializeGridLayout();
         UpdateReportInfo();
      }

      private void RegisterEvents() {
         this.CmbStatementType.SelectedIndexChanged += new global::System.EventHandler(this.CmbStatementType_SelectedIndexChanged);
         this.BtnLoad.Click += new global::System.EventHandler(this.BtnLoad_Click);
         this.BtnPrint.Click += new global::System.EventHandler(this.BtnPrint_Click);
         this.BtnExport.Click += new global::System.EventHandler(this.BtnExport_Click);
         this.BtnExportPdf.Click += new global::System.EventHandler(this.BtnExportPdf_Click);
         this.CboCurrentYear.EditValueChanged += new global::System.EventHandler(this.CboCurrentYear_EditValueChanged);
         this.CboPreviousYear.EditValueChanged += new global::System.EventHandler(this.CboPreviousYear_EditValueChanged);
         this.ChkHideZeroRows.CheckedChanged += new global::System.EventHandler(this.ChkHideZeroRows_CheckedChanged);
         this.CmbRootCategory.SelectedIndexChanged += new global::System.EventHandler(this.CmbRootCategory_SelectedIndexChanged);
         this.CmbLevel.SelectedIndexChanged += new global::System.EventHandler(this.CmbLevel_SelectedIndexChanged);
      }

      private int GetMaxRootLevelCount() {
         try {
            string query = global::Localization2.UiStrings.dpC();

            object value = xClsDb.ExecuteScalar(query, null);

            int maxLevelCount = value == null || value == global::System.DBNull.Value ? 1 : global::System.Convert.ToInt32(value);

            if (maxLevelCount < 1) {
               maxLevelCount = 1;
            }

            return maxLevelCount;
         } catch (global::System.Exception exReportInfo) {
            try {
               object value = xClsDb.ExecuteScalar(global::Localization2.UiStrings.dpc(), null);

               int maxLevelCount = value == null || value == global::System.DBNull.Value ? 1 : global::System.Convert.ToInt32(value);

               if (maxLevelCount < 1) {
                  maxLevelCount = 1;
               }

               return maxLevelCount;
            } catch (global::System.Exception ex) {
               global::RalveDor.Models.DaqiqErrorHandling.TryLogException(
                  new global::System.AggregateException(
                     global::Localization2.UiStrings.dpD(),
                     exReportInfo,
                     ex),
                  global::RalveDor.Models.DaqiqErrorCategory.Accounting,
                  global::Localization2.UiStrings.dpd(),
                  global::Localization2.UiStrings.ahg(),
                  null,
                  global::Localization2.UiStrings.dpE(),
                  null,
                  null,
                  null,
                  global::RalveDor.Models.DaqiqErrorSeverity.Error);

               global::RalveDor.MessageBox.Show(
                  global::Localization2.UiStrings.dpe(),
                  global::Localization2.UiStrings.dpF(),
                  global::System.Windows.Forms.MessageBoxButtons.OK,
                  global::System.Windows.Forms.MessageBoxIcon.Error);

               return 5;
            }

         }
      }

      private int GetRootMaxLevelCount(string rootIdentifier) {
         try {
            if (string.IsNullOrWhiteSpace(rootIdentifier)) {
               return 1;
            }

            string query = global::Localization2.UiStrings.dpf();

            object value = xClsDb.ExecuteScalar(
               query,
               new global::MySql.Data.MySqlClient.MySqlParameter(global::Localization2.UiStrings.dpG(), global::MySql.Data.MySqlClient.MySqlDbType.VarChar) { Value = rootIdentifier });

            int maxLevelCount = value == null || value == global::System.DBNull.Value ? 0 : global::System.Convert.ToInt32(value);

            if (maxLevelCount < 1) {
               maxLevelCount = 1;
            }

            return maxLevelCount;
         } catch (global::System.Exception exReportInfo) {
            try {
               string query = global::Localization2.UiStrings.dpg();

               object value = xClsDb.ExecuteScalar(
                  query,
                  new global::MySql.Data.MySqlClient.MySqlParameter(global::Localization2.UiStrings.dpG(), global::MySql.Data.MySqlClient.MySqlDbType.VarChar) { Value = rootIdentifier });

               int maxLevelCount = value == null || value == global::System.DBNull.Value ? 1 : global::System.Convert.ToInt32(value);

               if (maxLevelCount < 1) {
                  maxLevelCount = 1;
               }

               return maxLevelCount;
            } catch (global::System.Exception ex) {
               global::RalveDor.Models.DaqiqErrorHandling.TryLogException(
                  new global::System.AggregateException(
                     global::Localization2.UiStrings.dpH() + rootIdentifier + global::Localization2.UiStrings.dph(),
                     exReportInfo,
                     ex),
                  global::RalveDor.Models.DaqiqErrorCategory.Accounting,
                  global::Localization2.UiStrings.dpI(),
                  global::Localization2.UiStrings.ahg(),
                  null,
                  global::Localization2.UiStrings.dpi() + rootIdentifier + global::Localization2.UiStrings.dpJ(),
                  null,
                  global::Localization2.UiStrings.BAc(),
                  rootIdentifier,
                  global::RalveDor.Models.DaqiqErrorSeverity.Error);

               global::RalveDor.MessageBox.Show(
                  global::Localization2.UiStrings.dpj(),
                  global::Localization2.UiStrings.dpF(),
                  global::System.Windows.Forms.MessageBoxButtons.OK,
                  global::System.Windows.Forms.MessageBoxIcon.Error);

               return 1;
            }

         }
      }

      private void InitializeMaxLevelCombo(string rootIdentifier = null) {
         this.CmbLevel.Properties.Items.Clear();

         int maxLevelCount = string.IsNullOrWhiteSpace(rootIdentifier) ? GetMaxRootLevelCount() : GetRootMaxLevelCount(rootIdentifier);
         const int hardMaxLevels = 12;
         if (maxLevelCount > hardMaxLevels) {
            maxLevelCount = hardMaxLevels;
         }

         for (int level = 1; level <= maxLevelCount; level++) {
            string label = level == 1 ? global::Localization2.UiStrings.dpk() : string.Format(global::Localization2.UiStrings.dpK(), level, level);
            this.CmbLevel.Properties.Items.Add(label);
         }

         this.CmbLevel.Properties.Items.Add(global::Localization2.UiStrings.dpL());
         this.CmbLevel.SelectedIndex = 0;

         _maxLevelFromRoot = 1;
      }

#pragma warning disable S107
#pragma warning disable S3444
      public void LoadFromIncomeStatementLineContext(
         string title,
         global::System.Collections.Generic.IEnumerable<string> rootCodes,
         int currentFiscalYearId,
         global::System.Nullable<int> previousFiscalYearId,
         global::System.DateTime currentAsOfDate,
         global::System.Nullable<global::System.DateTime> previousAsOfDate) {
         _useForcedRootCodes = true;
         _forcedRootCodes = (rootCodes ?? global::System.Linq.Enumerable.Empty<string>())
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .Select(code => code.Trim())
            .Distinct(global::System.StringComparer.Ordinal)
            .ToList();
         _drillDownTitle = title ?? global::Localization2.UiStrings.EmptyValueText();

         CmbStatementType.SelectedIndex = 0;
         LoadRootCategories();

         this.CmbRootCategory.Properties.Items.Clear();
         this.CmbRootCategory.Properties.Items.Add(!string.IsNullOrWhiteSpace(_drillDownTitle) ? _drillDownTitle : string.Join(global::Localization2.UiStrings.MeasureJoinSeparator(), _forcedRootCodes));
         this.CmbRootCategory.SelectedIndex = 0;
         this.CmbRootCategory.Enabled = false;

         _suspendAsOfSyncReport = true;
         try {
            this.CboCurrentYear.EditValue = currentFiscalYearId;
            this.CboPreviousYear.EditValue = previousFiscalYearId.HasValue ? (object)previousFiscalYearId.Value : null;
            _currentAsOfDate = currentAsOfDate.Date;
            _previousAsOfDate = previousAsOfDate.HasValue ? (global::System.Nullable<global::System.DateTime>)previousAsOfDate.Value.Date : default(global::System.Nullable<global::System.DateTime>);
            this.ClearAsOfSyncFailure();
         } finally {
            _suspendAsOfSyncReport = false;
         }

         UpdateReportInfo();

         this.UpdateReportTitle();
         this.LoadDataGrid();
      }

      private void UpdateReportTitle() {
         string statementTypeText = this.CmbStatementType.SelectedIndex == 0
            ? global::Localization2.UiStrings.bQi()
            : global::Localization2.UiStrings.ahA();

         if (_useForcedRootCodes
             && !string.IsNullOrWhiteSpace(_drillDownTitle)) {
            this.LblTitle.Text = global::Localization2.UiStrings.dpl() + _drillDownTitle + global::Localization2.UiStrings.Er() + statementTypeText + global::Localization2.UiStrings.EU();
            this.Text = global::Localization2.UiStrings.dpl() + _drillDownTitle;
            return;
         }

         string selectedCategoryText = this.CmbRootCategory.Text ?? global::Localization2.UiStrings.EmptyValueText();
         int rootCode = ParseFirstInt(selectedCategoryText);
         string rootName = global::Localization2.UiStrings.EmptyValueText();

         if (!string.IsNullOrWhiteSpace(selectedCategoryText)
             && selectedCategoryText.Contains(global::Localization2.UiStrings.EmptyMarker()))
            rootName = selectedCategoryText.Substring(selectedCategoryText.IndexOf('-') + 1).Trim();

         this.LblTitle.Text = string.Format(global::Localization2.UiStrings.dpM(), rootCode, rootName, statementTypeText);
         this.Text = string.Format(global::Localization2.UiStrings.dpm(), rootCode, rootName);
      }

      /// <summary>
      /// قائمة الدخل: فتح هذا التقرير مباشرة من شاشة القائمة.
      /// </summary>
      public void LoadFromIncomeStatementContext(
         int rootCode,
         int currentFiscalYearId,
         global::System.Nullable<int> previousFiscalYearId,
         global::System.DateTime currentAsOfDate,
         global::System.Nullable<global::System.DateTime> previousAsOfDate,
         bool useManualPrevious = false) {
         LoadFromStatementContext(rootCode, true, currentFiscalYearId,
            previousFiscalYearId, currentAsOfDate, previousAsOfDate,
            null, 0, useManualPrevious);
      }

      private bool SelectRootCategoryItem(int rootCode, string rootName = null) {
         if (rootCode <= 0) {
            return false;
         }

         // Prefer exact root name from the report row so combo sits on "63 - …" instead of the first "6 - …" containing root.
         if (!string.IsNullOrWhiteSpace(rootName)) {
            string exactCategory = string.Format(global::Localization2.UiStrings.CBr(), rootCode, rootName).Trim();
            for (int index = 0; index < this.CmbRootCategory.Properties.Items.Count; index++) {
               if (string.Equals(
                     (this.CmbRootCategory.Properties.Items[index]?.ToString() ?? global::Localization2.UiStrings.EmptyValueText()).Trim(),
                     exactCategory,
                     global::System.StringComparison.OrdinalIgnoreCase)) {
                  this.CmbRootCategory.SelectedIndex = index;
                  return true;
               }
            }
         }

         string resolvedRootName = GetRootNameByCode(rootCode.ToString());

         if (!string.IsNullOrWhiteSpace(resolvedRootName)) {
            string category = string.Format(global::Localization2.UiStrings.CBr(), rootCode, resolvedRootName).Trim();
            for (int index = 0; index < this.CmbRootCategory.Properties.Items.Count; index++) {
               if (string.Equals(
                     (this.CmbRootCategory.Properties.Items[index]?.ToString() ?? global::Localization2.UiStrings.EmptyValueText()).Trim(),
                     category,
                     global::System.StringComparison.OrdinalIgnoreCase)) {
                  this.CmbRootCategory.SelectedIndex = index;
                  return true;
               }
            }
         }

         string prefix = rootCode.ToString() + global::Localization2.UiStrings.dpN();
         for (int index = 0; index < this.CmbRootCategory.Properties.Items.Count; index++) {
            string itemText = (this.CmbRootCategory.Properties.Items[index]?.ToString() ?? global::Localization2.UiStrings.EmptyValueText()).TrimStart();
            if (itemText.StartsWith(prefix, global::System.StringComparison.Ordinal)) {
               this.CmbRootCategory.SelectedIndex = index;
               return true;
            }
         }

         return false;
      }

      private global::System.Data.DataTable GetRootDataSource(global::System.Collections.Generic.IEnumerable<string> rootCodes, int currentFiscalYearId, global::System.Nullable<int> previousFiscalYearId, global::System.DateTime currentAsOfDate, global::System.Nullable<global::System.DateTime> previousAsOfDate, bool isIncomeStatement, bool hideZeroBalances) {
         global::System.Data.DataTable combinedDataSource = null;
         string combinedPrimaryCurrencyCode = global::Localization2.UiStrings.EmptyValueText();
         object combinedExchangeRateContext = null;
         int rootOrder = 1;
         var failedRootCodes = new global::System.Collections.Generic.List<string>();
         global::System.Exception firstFailure = null;

         foreach (string rootCode in global::System.Linq.Enumerable.Distinct(
                     rootCodes,
                     global::System.StringComparer.Ordinal)) {
            global::System.Data.DataTable rootDataSource = _helper.GetRootDisclosureComparison(
               currentFiscalYearId,
               previousFiscalYearId,
               currentAsOfDate,
               previousAsOfDate,
               rootCode,
               isIncomeStatement,
               _selectedCenterId,
               hideZeroBalances,
               _maxLevelFromRoot,
               true,
               _useManualPrevious);

            if (rootDataSource == null) {
               continue;
            }

            if (combinedDataSource == null) {
               combinedDataSource = rootDataSource.Clone();
               if (!combinedDataSource.Columns.Contains(global::Localization2.UiStrings.DfI())) {
                  combinedDataSource.Columns.Add(global::Localization2.UiStrings.DfI(), typeof(string));
               }
            }

            string rowCenterName = GetRootNameByCode(rootCode, out global::System.Exception centerNameFailure);
            if (centerNameFailure != null) {
               failedRootCodes.Add(rootCode);
               if (firstFailure == null) {
                  firstFailure = centerNameFailure;
               }
            }

            global::System.Data.DataRow rootRow = combinedDataSource.NewRow();
            rootRow[global::Localization2.UiStrings.DGF()] = rootCode;
            rootRow[global::Localization2.UiStrings.bpU()] = rootCode + global::Localization2.UiStrings.PayTypeSeparator() + rowCenterName;
            rootRow[global::Localization2.UiStrings.DfI()] = rootCode + global::Localization2.UiStrings.PayTypeSeparator() + rowCenterName;
            rootRow[global::Localization2.UiStrings.bpV()] = 0m;
            rootRow[global::Localization2.UiStrings.DGm()] = 0m;
            rootRow[global::Localization2.UiStrings.DGk()] = 0m;
            rootRow[global::Localization2.UiStrings.DGL()] = 0m;
            rootRow[global::Localization2.UiStrings.bxt()] = rootOrder * 100000;
            if (combinedDataSource.Columns.Contains(global::Localization2.UiStrings.DGn())) {
               rootRow[global::Localization2.UiStrings.DGn()] = false;
            }

            if (combinedDataSource.Columns.Contains(global::Localization2.UiStrings.Dfi())) {
               rootRow[global::Localization2.UiStrings.Dfi()] = 1;
            }

            if (combinedDataSource.Columns.Contains(global::Localization2.UiStrings.Dep())) {
               rootRow[global::Localization2.UiStrings.Dep()] = 1;
            }

            if (combinedDataSource.Columns.Contains(global::Localization2.UiStrings.DSd())) {
               rootRow[global::Localization2.UiStrings.DSd()] = global::System.DBNull.Value; // Root has no parent
            }

            if (combinedDataSource.Columns.Contains(global::Localization2.UiStrings.DSD())) {
               rootRow[global::Localization2.UiStrings.DSD()] = string.Format(global::Localization2.UiStrings.dpn(), rootOrder);
            }

            if (combinedDataSource.Columns.Contains(global::Localization2.UiStrings.DSE())) {
               rootRow[global::Localization2.UiStrings.DSE()] = true;
            }

            if (combinedDataSource.Columns.Contains(global::Localization2.UiStrings.DSe())) {
               rootRow[global::Localization2.UiStrings.DSe()] = false;
            }

            if (combinedDataSource.Columns.Contains(global::Localization2.UiStrings.DFk())) {
               rootRow[global::Localization2.UiStrings.DFk()] = global::Localization2.UiStrings.aLt();
            }

            combinedDataSource.Rows.Add(rootRow);

            foreach (global::System.Data.DataRow row in rootDataSource.Rows) {
               global::System.Data.DataRow newRow = combinedDataSource.NewRow();
               foreach (global::System.Data.DataColumn column in rootDataSource.Columns) {
                  if (combinedDataSource.Columns.Contains(column.ColumnName)) {
                     newRow[column.ColumnName] = row[column.ColumnName];
                  }
               }

               if (combinedDataSource.Columns.Contains(global::Localization2.UiStrings.bxt())
                   && row[global::Localization2.UiStrings.bxt()] != global::System.DBNull.Value) {
                  newRow[global::Localization2.UiStrings.bxt()] = rootOrder * 100000 + global::System.Convert.ToInt32(row[global::Localization2.UiStrings.bxt()]);
               }

               if (combinedDataSource.Columns.Contains(global::Localization2.UiStrings.Dfi())) {
                  int sourceLevelCount = row.Table.Columns.Contains(global::Localization2.UiStrings.Dfi())
                     && row[global::Localization2.UiStrings.Dfi()] != global::System.DBNull.Value
                        ? global::System.Convert.ToInt32(row[global::Localization2.UiStrings.Dfi()])
                        : 1;
                  newRow[global::Localization2.UiStrings.Dfi()] = sourceLevelCount + 1;
               }

               if (combinedDataSource.Columns.Contains(global::Localization2.UiStrings.DSd())) {
                  string sourceParentCompositeId = row.Table.Columns.Contains(global::Localization2.UiStrings.DSd())
                     ? global::System.Convert.ToString(row[global::Localization2.UiStrings.DSd()]) ?? global::Localization2.UiStrings.EmptyValueText()
                     : global::Localization2.UiStrings.EmptyValueText();
                  newRow[global::Localization2.UiStrings.DSd()] = string.IsNullOrWhiteSpace(sourceParentCompositeId) ? rootCode : sourceParentCompositeId;
               }

               combinedDataSource.Rows.Add(newRow);
            }

            if (rootDataSource.ExtendedProperties.Contains(global::Localization2.UiStrings.Dfl())) {
               combinedPrimaryCurrencyCode = global::System.Convert.ToString(
                                                rootDataSource.ExtendedProperties[global::Localization2.UiStrings.Dfl()]) ??
                                            combinedPrimaryCurrencyCode;
            }

            if (rootDataSource.ExtendedProperties.Contains(global::Localization2.UiStrings.DGu())) {
               combinedExchangeRateContext = rootDataSource.ExtendedProperties[global::Localization2.UiStrings.DGu()];
            }

            rootOrder++;
         }

         if (combinedDataSource == null) {
            combinedDataSource = new global::System.Data.DataTable();
         }

         if (!string.IsNullOrWhiteSpace(combinedPrimaryCurrencyCode)) {
            combinedDataSource.ExtendedProperties[global::Localization2.UiStrings.Dfl()] = combinedPrimaryCurrencyCode;
         }

         if (combinedExchangeRateContext != null) {
            combinedDataSource.ExtendedProperties[global::Localization2.UiStrings.DGu()] = combinedExchangeRateContext;
         }

         combinedDataSource.ExtendedProperties[global::Localization2.UiStrings.adK()] = _selectedCenterId;
         combinedDataSource.ExtendedProperties[global::Localization2.UiStrings.deD()] = _selectedCenterId > 0;

         if (failedRootCodes.Count > 0) {
            string failedCodes = string.Join(global::Localization2.UiStrings.Lh(), failedRootCodes);
            global::RalveDor.Models.DaqiqErrorHandling.TryLogException(
               firstFailure ?? new global::System.InvalidOperationException(global::Localization2.UiStrings.dpO() + failedCodes),
               global::RalveDor.Models.DaqiqErrorCategory.Accounting,
               global::Localization2.UiStrings.dpo(),
               global::Localization2.UiStrings.ahg(),
               null,
               global::Localization2.UiStrings.dpP() + failedCodes + global::Localization2.UiStrings.dpp(),
               null,
               global::Localization2.UiStrings.BAc(),
               failedCodes,
               global::RalveDor.Models.DaqiqErrorSeverity.Error);
            global::RalveDor.MessageBox.Show(
               global::Localization2.UiStrings.dpQ() + failedCodes + global::Localization2.UiStrings.dpq(),
               global::Localization2.UiStrings.dpF(),
               global::System.Windows.Forms.MessageBoxButtons.OK,
               global::System.Windows.Forms.MessageBoxIcon.Warning);
         }

         return combinedDataSource;
      }

#pragma warning restore S107
#pragma warning restore S3444
      public void LoadFromStatementContext(
         int rootCode,
         bool isIncomeStatement,
         int currentFiscalYearId,
         global::System.Nullable<int> previousFiscalYearId,
         global::System.DateTime currentAsOfDate,
         global::System.Nullable<global::System.DateTime> previousAsOfDate,
         string rootName = null,
         int costCenterId = 0,
         bool useManualPrevious = false)
      {
         _useForcedRootCodes = false;
         _forcedRootCodes.Clear();
         _drillDownTitle = global::Localization2.UiStrings.EmptyValueText();
         _useManualPrevious = useManualPrevious;
         CmbRootCategory.Enabled = true;

         if (costCenterId > 0 && LkpCostCenters.EditValue != null) {
            _selectedCenterId = costCenterId;
            LkpCostCenters.EditValue = costCenterId;
         }
         CmbStatementType.SelectedIndex = isIncomeStatement ? 0 : 1;
         LoadRootCategories();

         if (!SelectRootCategoryItem(rootCode, rootName)) {
            CmbRootCategory.Properties.Items.Insert(0, string.Format(global::Localization2.UiStrings.dpR(), rootCode));
            CmbRootCategory.SelectedIndex = 0;
         }

         _suspendAsOfSyncReport = true;
         try {
            CboCurrentYear.EditValue = currentFiscalYearId;
            CboPreviousYear.EditValue = previousFiscalYearId.HasValue ? (object)previousFiscalYearId.Value : null;
            _currentAsOfDate = currentAsOfDate.Date;
            _previousAsOfDate = previousAsOfDate.HasValue ? (global::System.Nullable<global::System.DateTime>)previousAsOfDate.Value.Date : default(global::System.Nullable<global::System.DateTime>);
            ClearAsOfSyncFailure();
         } finally {
            _suspendAsOfSyncReport = false;
         }

         UpdateReportInfo();

         this.UpdateReportTitle();
         this.LoadDataGrid();
      }

      private void LoadCostCenters() {
         xCostCenter.Data_Get_Lkp();

         if (xCostCenter.Dt_Get_Lkp != null) {
            bool hasAllRow = global::System.Linq.Enumerable.Any(
               xCostCenter.Dt_Get_Lkp.AsEnumerable(),
               row => global::System.Convert.ToInt32(row[global::Localization2.UiStrings.adj()]) == 0);

            if (!hasAllRow) {
               global::System.Data.DataRow allRow = xCostCenter.Dt_Get_Lkp.NewRow();
               allRow[global::Localization2.UiStrings.adj()] = 0;
               allRow[global::Localization2.UiStrings.btw()] = global::Localization2.UiStrings.cIl();

               if (xCostCenter.Dt_Get_Lkp.Columns.Contains(global::Localization2.UiStrings.CiD())) {
                  allRow[global::Localization2.UiStrings.CiD()] = global::System.DBNull.Value;
               }

               xCostCenter.Dt_Get_Lkp.Rows.InsertAt(allRow, 0);
            }
         }

         ConfigureGridLookUpEdit(LkpCostCenters, xCostCenter.Dt_Get_Lkp, global::Localization2.UiStrings.btw(), global::Localization2.UiStrings.adj());

         // Keep one runtime subscription only.
         LkpCostCenters.EditValueChanged -= LkpCostCenters_EditValueChanged;
         LkpCostCenters.EditValueChanged += LkpCostCenters_EditValueChanged;
         LkpCostCenters.EditValue = 0;
         _selectedCenterId = 0;
         _selectedCenterName = global::Localization2.UiStrings.cIl();
      }

      private void ConfigureGridLookUpEdit(global::DevExpress.XtraEditors.GridLookUpEdit lookUpEdit, global::System.Data.DataTable dataSource, string displayMember, string valueMember) {
         lookUpEdit.Properties.DataSource = dataSource;
         lookUpEdit.Properties.DisplayMember = displayMember;
         lookUpEdit.Properties.ValueMember = valueMember;
         lookUpEdit.Properties.NullText = global::Localization2.UiStrings.EmptyValueText();
         lookUpEdit.Properties.PopupSizeable = false;
         lookUpEdit.Properties.PopulateViewColumns();

         global::DevExpress.XtraGrid.Views.Grid.GridView view = lookUpEdit.Properties.View;
         if (view != null) {
            if (view.Columns[valueMember] != null) {
               view.Columns[valueMember].Visible = false;
            }

            if (view.Columns[global::Localization2.UiStrings.CiD()] != null) {
               view.Columns[global::Localization2.UiStrings.CiD()].Caption = global::Localization2.UiStrings.aA();
            }

            if (view.Columns[global::Localization2.UiStrings.btw()] != null) {
               view.Columns[global::Localization2.UiStrings.btw()].Caption = global::Localization2.UiStrings.dCT();
            }

            view.OptionsView.ShowGroupPanel = false;
            view.OptionsView.ShowIndicator = false;
            view.OptionsView.ColumnAutoWidth = false;
            view.OptionsSelection.EnableAppearanceFocusedCell = false;
            view.FocusRectStyle = global::DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
         }
      }

      private void LkpCostCenters_EditValueChanged(object sender, global::System.EventArgs e) {
         _selectedCenterId = 0;
         _selectedCenterName = global::Localization2.UiStrings.cIl();

         if (LkpCostCenters.EditValue != null && int.TryParse(LkpCostCenters.EditValue.ToString(), out int centerId)) {
            _selectedCenterId = centerId;
         }

         if (!string.IsNullOrWhiteSpace(LkpCostCenters.Text)) {
            _selectedCenterName = LkpCostCenters.Text.Trim();
         }

         if (_isInitializing) {
            return;
         }

         LoadDataGrid();
      }

      private global::System.Data.DataTable BuildFiscalYearLookupTable(global::System.Data.DataTable source) {
         global::System.Data.DataTable result = new global::System.Data.DataTable();
         result.Columns.Add(global::Localization2.UiStrings.gC(), typeof(int));
         result.Columns.Add(global::Localization2.UiStrings.gN(), typeof(string));
         result.Columns.Add(global::Localization2.UiStrings.cvm(), typeof(string));
         result.Columns.Add(global::Localization2.UiStrings.gX(), typeof(global::System.DateTime));
         result.Columns.Add(global::Localization2.UiStrings.gY(), typeof(global::System.DateTime));
         result.Columns.Add(global::Localization2.UiStrings.aF(), typeof(string));

         if (source == null) {
            return result;
         }

         foreach (global::System.Data.DataRow row in source.Rows) {
            int id = global::System.Convert.ToInt32(row[global::Localization2.UiStrings.gC()]);
            string name = global::System.Convert.ToString(row[global::Localization2.UiStrings.gN()]) ?? global::Localization2.UiStrings.EmptyValueText();
            global::System.DateTime fromDate = row[global::Localization2.UiStrings.gX()] != global::System.DBNull.Value
               ? global::System.Convert.ToDateTime(row[global::Localization2.UiStrings.gX()]).Date
               : global::System.DateTime.MinValue;
            global::System.DateTime toDate = row[global::Localization2.UiStrings.gY()] != global::System.DBNull.Value
               ? global::System.Convert.ToDateTime(row[global::Localization2.UiStrings.gY()]).Date
               : global::System.DateTime.MinValue;

            bool isClosed = false;
            if (source.Columns.Contains(global::Localization2.UiStrings.gZ()) && row[global::Localization2.UiStrings.gZ()] != global::System.DBNull.Value) {
               isClosed = global::System.Convert.ToBoolean(row[global::Localization2.UiStrings.gZ()]);
            } else if (toDate != global::System.DateTime.MinValue) {
               isClosed = toDate.Date < global::System.DateTime.Today;
            }

            string stateText = isClosed ? global::Localization2.UiStrings.dCt() : global::Localization2.UiStrings.CZN();
            string displayText = name + global::Localization2.UiStrings.PayTypeSeparator() + stateText;
            result.Rows.Add(id, name, stateText, fromDate, toDate, displayText);
         }

         return result;
      }

      private void ConfigureFiscalYearPopupAsGrid(global::DevExpress.XtraEditors.GridLookUpEdit lookUpEdit, global::System.Data.DataTable dataSource) {
         if (lookUpEdit == null) {
            return;
         }

         global::DevExpress.XtraGrid.Views.Grid.GridView view = lookUpEdit.Properties.View;

         view.OptionsBehavior.AutoPopulateColumns = false;
         view.Columns.Clear();

         lookUpEdit.Properties.DataSource = dataSource;
         lookUpEdit.Properties.DisplayMember = global::Localization2.UiStrings.aF();
         lookUpEdit.Properties.ValueMember = global::Localization2.UiStrings.gC();
         lookUpEdit.Properties.NullText = global::Localization2.UiStrings.EmptyValueText();
         lookUpEdit.Properties.PopupFormSize = new global::System.Drawing.Size(540, 260);
         lookUpEdit.Properties.ImmediatePopup = true;
         lookUpEdit.Properties.TextEditStyle = global::DevExpress.XtraEditors.Controls.TextEditStyles.Standard;

         view.Columns.Clear();
         view.OptionsBehavior.AutoPopulateColumns = false;
         view.OptionsView.ShowAutoFilterRow = false;
         view.OptionsView.ShowGroupPanel = false;
         view.OptionsView.ColumnAutoWidth = false;
         view.OptionsBehavior.Editable = false;
         view.FocusRectStyle = global::DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
         view.OptionsSelection.EnableAppearanceFocusedCell = false;
         view.RowHeight = 28;

         view.Columns.AddVisible(global::Localization2.UiStrings.gN(), global::Localization2.UiStrings.HJ()).Width = 190;
         view.Columns.AddVisible(global::Localization2.UiStrings.cvm(), global::Localization2.UiStrings.bUC()).Width = 90;

         global::DevExpress.XtraGrid.Columns.GridColumn colFrom = view.Columns.AddVisible(global::Localization2.UiStrings.gX(), global::Localization2.UiStrings.cUF());
         colFrom.Width = 115;
         colFrom.DisplayFormat.FormatType = global::DevExpress.Utils.FormatType.DateTime;
         colFrom.DisplayFormat.FormatString = global::Localization2.UiStrings.gv();

         global::DevExpress.XtraGrid.Columns.GridColumn colTo = view.Columns.AddVisible(global::Localization2.UiStrings.gY(), global::Localization2.UiStrings.cZJ());
         colTo.Width = 115;
         colTo.DisplayFormat.FormatType = global::DevExpress.Utils.FormatType.DateTime;
         colTo.DisplayFormat.FormatString = global::Localization2.UiStrings.gv();
      }

      private void LoadFiscalYears() {
         _suspendAsOfSyncReport = true;
         try {
            global::System.Data.DataTable raw = _fiscalYear.GetAll();
            global::System.Data.DataTable fiscalYears = BuildFiscalYearLookupTable(raw);

            ConfigureFiscalYearPopupAsGrid(CboCurrentYear, fiscalYears);
            ConfigureFiscalYearPopupAsGrid(CboPreviousYear, fiscalYears.Copy());

            if (fiscalYears.Rows.Count == 0) {
               return;
            }

            _currentYearId = global::App.AppSettings2.Default.ActiveFiscalYearID > 0 ? global::App.AppSettings2.Default.ActiveFiscalYearID : global::System.Convert.ToInt32(fiscalYears.Rows[0][global::Localization2.UiStrings.gC()]);
            CboCurrentYear.EditValue = _currentYearId;

            int inferredPreviousYearId = GetPreviousFiscalYearId(fiscalYears, _currentYearId);
            _previousYearId = inferredPreviousYearId > 0 ? (global::System.Nullable<int>)inferredPreviousYearId : default(global::System.Nullable<int>);
            CboPreviousYear.EditValue = _previousYearId.HasValue ? (object)_previousYearId.Value : null;

            UpdateAsOfDateFromCurrentYearFromDatabase();
            UpdatePreviousAsOfDateFromPreviousYear();
         } catch (global::System.Exception ex) {
            global::RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, global::RalveDor.Models.DaqiqErrorCategory.Accounting, global::Localization2.UiStrings.dpr(), global::Localization2.UiStrings.ahg(), null, global::Localization2.UiStrings.dpS(), null, global::Localization2.UiStrings.bDj(), null, global::RalveDor.Models.DaqiqErrorSeverity.Error);

            global::RalveDor.MessageBox.Show(
               global::Localization2.UiStrings.dCV(),
               global::Localization2.UiStrings.dpF(),
               global::System.Windows.Forms.MessageBoxButtons.OK,
               global::System.Windows.Forms.MessageBoxIcon.Error);

            ClearAsOfSyncFailure();
         } finally {
            _suspendAsOfSyncReport = false;
            FlushDeferredReportErrors();
         }
      }

      private int GetPreviousFiscalYearId(global::System.Data.DataTable fiscalYears, int currentYearId) {
         if (fiscalYears == null) {
            return 0;
         }

         global::System.Data.DataRow currentRow = global::System.Linq.Enumerable.FirstOrDefault(
            fiscalYears.AsEnumerable(),
            row => global::System.Convert.ToInt32(row[global::Localization2.UiStrings.gC()]) == currentYearId);

         if (currentRow == null || currentRow[global::Localization2.UiStrings.gY()] == global::System.DBNull.Value) {
            return 0;
         }

         global::System.DateTime currentEnd = global::System.Convert.ToDateTime(currentRow[global::Localization2.UiStrings.gY()]).Date;

         global::System.Data.DataRow previousRow = global::System.Linq.Enumerable.FirstOrDefault(
            global::System.Linq.Enumerable.OrderByDescending(
               global::System.Linq.Enumerable.Where(
                  fiscalYears.AsEnumerable(),
                  row => row[global::Localization2.UiStrings.gY()] != global::System.DBNull.Value
                         && global::System.Convert.ToDateTime(row[global::Localization2.UiStrings.gY()]).Date < currentEnd),
               row => global::System.Convert.ToDateTime(row[global::Localization2.UiStrings.gY()]).Date));

         if (previousRow == null) {
            return 0;
         }

         return global::System.Convert.ToInt32(previousRow[global::Localization2.UiStrings.gC()]);
      }

      private global::System.Nullable<global::System.DateTime> GetFiscalYearToDate(int fiscalYearId) {
         string sql = global::Localization2.UiStrings.Ctu();

         global::MySql.Data.MySqlClient.MySqlParameter[] prms = {
        new global::MySql.Data.MySqlClient.MySqlParameter(global::Localization2.UiStrings.NL(), fiscalYearId)
    };

         object result = xClsDb.ExecuteScalar(sql, prms);

         if (result != null && result != global::System.DBNull.Value) {
            return global::System.Convert.ToDateTime(result);
         }

         return default(global::System.Nullable<global::System.DateTime>);
      }

      private void UpdateAsOfDateFromCurrentYearFromDatabase() {
         try {
            if (CboCurrentYear.EditValue == null) {
               return;
            }

            _currentYearId = global::System.Convert.ToInt32(CboCurrentYear.EditValue);

            global::System.Nullable<global::System.DateTime> fiscalYearEnd = GetFiscalYearToDate(_currentYearId);
            _currentAsOfDate = (fiscalYearEnd.HasValue ? fiscalYearEnd.Value : global::System.DateTime.Now.Date).Date;

            if (_currentAsOfDate > global::System.DateTime.Now.Date) {
               _currentAsOfDate = global::System.DateTime.Now.Date;
            }
         } catch (global::System.Exception ex) {
            _currentAsOfDate = global::System.DateTime.Now.Date;
            CaptureDeferredReportError(ex, global::Localization2.UiStrings.DHn(), _currentYearId.ToString());
         }

         UpdateReportInfo();
      }

      /// <summary>
      /// Errors raised while the year combos are loading are remembered here and
      /// reported once loading has finished (see FlushDeferredReportErrors).
      /// Only the first error is kept.
      /// </summary>
      private void CaptureDeferredReportError(global::System.Exception ex, string yearLabel, string yearReference) {
         _asOfSyncFailed = true;

         if (_asOfSyncFailure == null) {
            _asOfSyncFailure = ex;
            _asOfSyncFailedYearLabel = yearLabel ?? global::Localization2.UiStrings.EmptyValueText();
            _asOfSyncFailedYearRef = yearReference ?? global::Localization2.UiStrings.EmptyValueText();
         }
      }

      private void ClearAsOfSyncFailure() {
         _asOfSyncFailed = false;
         _asOfSyncFailure = null;
         _asOfSyncFailedYearLabel = global::Localization2.UiStrings.EmptyValueText();
         _asOfSyncFailedYearRef = global::Localization2.UiStrings.EmptyValueText();
      }

      private void FlushDeferredReportErrors() {
         if (!_asOfSyncFailed || _suspendAsOfSyncReport) {
            return;
         }

         global::System.Exception deferredEx = _asOfSyncFailure;
         string yearLabel = _asOfSyncFailedYearLabel;
         string yearRef = _asOfSyncFailedYearRef;
         ClearAsOfSyncFailure();

         if (deferredEx == null) {
            deferredEx = new global::System.InvalidOperationException(global::Localization2.UiStrings.dps() + yearLabel + global::Localization2.UiStrings.El());
         }

         global::RalveDor.Models.DaqiqErrorHandling.TryLogException(
            deferredEx,
            global::RalveDor.Models.DaqiqErrorCategory.Accounting,
            global::Localization2.UiStrings.dpT(),
            global::Localization2.UiStrings.ahg(),
            null,
            global::Localization2.UiStrings.dps() + yearLabel + global::Localization2.UiStrings.dpt(),
            null,
            global::Localization2.UiStrings.bDj(),
            yearRef,
            global::RalveDor.Models.DaqiqErrorSeverity.Error);

         global::RalveDor.MessageBox.Show(
            global::Localization2.UiStrings.dps() + yearLabel + global::Localization2.UiStrings.dpU(),
            global::Localization2.UiStrings.dpF(),
            global::System.Windows.Forms.MessageBoxButtons.OK,
            global::System.Windows.Forms.MessageBoxIcon.Error);
      }

      private void UpdatePreviousAsOfDateFromPreviousYear() {
         try {
            _previousYearId = CboPreviousYear.EditValue == null ? (global::System.Nullable<int>)null : global::System.Convert.ToInt32(CboPreviousYear.EditValue);

            if (_previousYearId.HasValue) {
               global::System.Nullable<global::System.DateTime> selectedToDate = GetFiscalYearToDate(_previousYearId.Value);

               _previousAsOfDate = selectedToDate.HasValue ? (global::System.Nullable<global::System.DateTime>)selectedToDate.Value.Date : default(global::System.Nullable<global::System.DateTime>);
            } else {
               _previousAsOfDate = default(global::System.Nullable<global::System.DateTime>);
            }
         } catch (global::System.Exception ex) {
            _previousAsOfDate = default(global::System.Nullable<global::System.DateTime>);
            CaptureDeferredReportError(ex, global::Localization2.UiStrings.DHO(), _previousYearId.HasValue ? _previousYearId.Value.ToString() : global::Localization2.UiStrings.EmptyValueText());
         }

         UpdateReportInfo();
      }

      private void LoadRootCategories() {
         this.CmbRootCategory.Properties.Items.Clear();

         bool isIncomeStatement = this.CmbStatementType.SelectedIndex == 0;
         global::System.Data.DataTable rootTypes = GetRootTypes(isIncomeStatement);

         if (rootTypes != null && rootTypes.Rows.Count > 0) {
            foreach (global::System.Data.DataRow rootRow in rootTypes.Rows) {
               int rootCode = rootRow[global::Localization2.UiStrings.DSf()] == global::System.DBNull.Value ? 0 : global::System.Convert.ToInt32(rootRow[global::Localization2.UiStrings.DSf()]);
               string rootName = global::System.Convert.ToString(rootRow[global::Localization2.UiStrings.DAt()]) ?? global::Localization2.UiStrings.EmptyValueText();

               if (rootCode > 0) {
                  AddRootCategoryIfMissing(rootCode, rootName);
               }
            }
         }

         if (this.CmbRootCategory.Properties.Items.Count > 0) {
            this.CmbRootCategory.SelectedIndex = 0;
         }

         UpdateReportInfo();
      }

      private global::System.Collections.Generic.Dictionary<int, string> GetIncomeStatementRootTypes() {
         return new global::System.Collections.Generic.Dictionary<int, string> {
                {3, global::Localization2.UiStrings.dnD()},
                {4, global::Localization2.UiStrings.dpu()},
                {31, global::Localization2.UiStrings.DoV()},
                {32, global::Localization2.UiStrings.Dov()},
                {33, global::Localization2.UiStrings.Dow()},
                {34, global::Localization2.UiStrings.DoX()},
                {36, global::Localization2.UiStrings.dpV()},
                {37, global::Localization2.UiStrings.dpv()},
                {38, global::Localization2.UiStrings.DrQ()},
                {39, global::Localization2.UiStrings.dpW()},
                {41, global::Localization2.UiStrings.dk()},
                {42, global::Localization2.UiStrings.dk()},
                {43, global::Localization2.UiStrings.dk()},
                {44, global::Localization2.UiStrings.dk()},
                {45, global::Localization2.UiStrings.dk()},
                {46, global::Localization2.UiStrings.dk()},
                {48, global::Localization2.UiStrings.DPI()},
                {49, global::Localization2.UiStrings.aSF()},
                {264, global::Localization2.UiStrings.Dlk()},
                {3841, global::Localization2.UiStrings.dpw()}
            };
      }

      private global::System.Collections.Generic.Dictionary<int, string> GetBalanceSheetRootTypes() {
         return new global::System.Collections.Generic.Dictionary<int, string> {
                {1, global::Localization2.UiStrings.DTm()},
                {2, global::Localization2.UiStrings.dpX()},
                {11, global::Localization2.UiStrings.DoN()},
                {12, global::Localization2.UiStrings.dpx()},
                {13, global::Localization2.UiStrings.dpY()},
                {14, global::Localization2.UiStrings.DoP()},
                {15, global::Localization2.UiStrings.Dop()},
                {18, global::Localization2.UiStrings.DoQ()},
                {19, global::Localization2.UiStrings.Doq()},
                {21, global::Localization2.UiStrings.DoR()},
                {22, global::Localization2.UiStrings.CDc()},
                {23, global::Localization2.UiStrings.dpy()},
                {24, global::Localization2.UiStrings.Dos()},
                {25, global::Localization2.UiStrings.dGA()},
                {26, global::Localization2.UiStrings.dg()},
                {28, global::Localization2.UiStrings.DoU()},
                {29, global::Localization2.UiStrings.Dou()},
                {111, global::Localization2.UiStrings.aSb()},
                {112, global::Localization2.UiStrings.aRC()},
                {113, global::Localization2.UiStrings.dpZ()},
                {114, global::Localization2.UiStrings.dpz()},
                {1151, global::Localization2.UiStrings.dQA()},
                {1152, global::Localization2.UiStrings.dQa()},
                {116, global::Localization2.UiStrings.dQB()},
                {117, global::Localization2.UiStrings.dQb()},
                {121, global::Localization2.UiStrings.dQC()},
                {122, global::Localization2.UiStrings.dQc()},
                {123, global::Localization2.UiStrings.dQD()},
                {124, global::Localization2.UiStrings.dQd()},
                {125, global::Localization2.UiStrings.dQE()},
                {126, global::Localization2.UiStrings.dQB()},
                {127, global::Localization2.UiStrings.dQb()},
                {131, global::Localization2.UiStrings.Dm()},
                {1318, global::Localization2.UiStrings.dQe()},
                {132, global::Localization2.UiStrings.bQQ()},
                {133, global::Localization2.UiStrings.dQF()},
                {134, global::Localization2.UiStrings.dQf()},
                {135, global::Localization2.UiStrings.dQG()},
                {141, global::Localization2.UiStrings.dQg()},
                {142, global::Localization2.UiStrings.dQH()},
                {143, global::Localization2.UiStrings.dQh()},
                {145, global::Localization2.UiStrings.dQI()},
                {146, global::Localization2.UiStrings.dQi()},
                {147, global::Localization2.UiStrings.dQJ()},
                {148, global::Localization2.UiStrings.dQj()},
                {151, global::Localization2.UiStrings.dQK()},
                {152, global::Localization2.UiStrings.dQk()},
                {153, global::Localization2.UiStrings.dQL()},
                {154, global::Localization2.UiStrings.dQl()},
                {155, global::Localization2.UiStrings.dQM()},
                {156, global::Localization2.UiStrings.dQm()},
                {157, global::Localization2.UiStrings.dQN()},
                {158, global::Localization2.UiStrings.dQn()},
                {191, global::Localization2.UiStrings.Doq()},
                {192, global::Localization2.UiStrings.Doq()},
                {193, global::Localization2.UiStrings.Doq()},
                {194, global::Localization2.UiStrings.Doq()},
                {195, global::Localization2.UiStrings.Doq()},
                {196, global::Localization2.UiStrings.Doq()},
                {211, global::Localization2.UiStrings.dQO()},
                {212, global::Localization2.UiStrings.dQo()},
                {213, global::Localization2.UiStrings.dQP()},
                {214, global::Localization2.UiStrings.dQp()},
                {215, global::Localization2.UiStrings.dQQ()},
                {221, global::Localization2.UiStrings.dQq()},
                {222, global::Localization2.UiStrings.dQR()},
                {223, global::Localization2.UiStrings.dQr()},
                {224, global::Localization2.UiStrings.dQS()},
                {225, global::Localization2.UiStrings.dGJ()},
                {226, global::Localization2.UiStrings.dQs()},
                {227, global::Localization2.UiStrings.dQT()},
                {232, global::Localization2.UiStrings.bQR()},
                {234, global::Localization2.UiStrings.dQt()},
                {235, global::Localization2.UiStrings.dQU()},
                {241, global::Localization2.UiStrings.dQu()},
                {242, global::Localization2.UiStrings.dQV()},
                {243, global::Localization2.UiStrings.dQv()},
                {245, global::Localization2.UiStrings.dQW()},
                {246, global::Localization2.UiStrings.dQw()},
                {247, global::Localization2.UiStrings.dQX()},
                {248, global::Localization2.UiStrings.dQx()},
                {251, global::Localization2.UiStrings.dQY()},
                {252, global::Localization2.UiStrings.dQy()},
                {253, global::Localization2.UiStrings.dQZ()},
                {254, global::Localization2.UiStrings.DRP()},
                {255, global::Localization2.UiStrings.DRQ()},
                {258, global::Localization2.UiStrings.DRR()},
                {261, global::Localization2.UiStrings.Dzp()},
                {262, global::Localization2.UiStrings.dQz()},
                {263, global::Localization2.UiStrings.Dll()},
                {2631, global::Localization2.UiStrings.bHM()},
                {2632, global::Localization2.UiStrings.bHN()},
                {2633, global::Localization2.UiStrings.dqA()},
                {264, global::Localization2.UiStrings.Dlk()},
                {281, global::Localization2.UiStrings.DoU()},
                {282, global::Localization2.UiStrings.DoU()},
                {291, global::Localization2.UiStrings.Dou()},
                {292, global::Localization2.UiStrings.Dou()},
                {293, global::Localization2.UiStrings.Dou()},
                {294, global::Localization2.UiStrings.Dou()},
                {295, global::Localization2.UiStrings.Dou()},
                {296, global::Localization2.UiStrings.Dou()}
            };
      }

      /// <summary>
      /// Display name of one root by its code.
      /// </summary>
      private string GetRootNameByCode(string rootIdentifier) {
         return GetRootNameByCode(rootIdentifier, out _);
      }

      private string GetRootNameByCode(string rootIdentifier, out global::System.Exception queryException) {
         queryException = null;

         if (string.IsNullOrWhiteSpace(rootIdentifier)) {
            return global::Localization2.UiStrings.EmptyValueText();
         }

         try {
            string sql = global::Localization2.UiStrings.dqa();

            global::MySql.Data.MySqlClient.MySqlParameter[] prms = {
        new global::MySql.Data.MySqlClient.MySqlParameter(global::Localization2.UiStrings.DUe(), rootIdentifier)
    };

            object result = xClsDb.ExecuteScalar(sql, prms);

            return result != null && result != global::System.DBNull.Value
               ? result.ToString()
               : global::Localization2.UiStrings.EmptyValueText();
         } catch (global::System.Exception ex) {
            queryException = ex;
            return global::Localization2.UiStrings.EmptyValueText();
         }
      }

      /// <summary>
      /// Add one root (by code) to the dropdown, skipping duplicates. Known codes take
      /// their name from the fixed root maps; other codes keep the given name.
      /// </summary>
      private void AddRootCategoryIfMissing(int rootCode, string rootName) {
         var rootNameMap = GetIncomeStatementRootTypes();

         var balanceSheetRootNameMap = GetBalanceSheetRootTypes();

         string resolvedRootName = rootNameMap.ContainsKey(rootCode)
            ? rootNameMap[rootCode]
            : balanceSheetRootNameMap.ContainsKey(rootCode)
               ? balanceSheetRootNameMap[rootCode]
               : rootName;

         if (string.IsNullOrWhiteSpace(resolvedRootName)) {
            resolvedRootName = rootName;
         }

         if (string.IsNullOrWhiteSpace(resolvedRootName)) {
            return;
         }

         string category = string.Format(global::Localization2.UiStrings.CBr(), rootCode, resolvedRootName).Trim();

         for (int index = 0; index < this.CmbRootCategory.Properties.Items.Count; index++) {
            string existingCategory = (this.CmbRootCategory.Properties.Items[index]?.ToString() ?? global::Localization2.UiStrings.EmptyValueText()).Trim();

            if (existingCategory.StartsWith(rootCode.ToString() + global::Localization2.UiStrings.dpN())) {
               return;
            }
         }

         this.CmbRootCategory.Properties.Items.Add(category);
      }

      private global::System.Data.DataTable GetRootTypes(bool isIncomeStatement) {
         global::System.Data.DataTable dataTable = new global::System.Data.DataTable();
         dataTable.Columns.Add(global::Localization2.UiStrings.DSf(), typeof(int));
         dataTable.Columns.Add(global::Localization2.UiStrings.DAt(), typeof(string));

         global::System.Collections.Generic.Dictionary<int, string> rootTypes = isIncomeStatement ? GetIncomeStatementRootTypes() : GetBalanceSheetRootTypes();

         foreach (global::System.Collections.Generic.KeyValuePair<int, string> rootType in global::System.Linq.Enumerable.OrderBy(rootTypes, h => h.Key)) {
            global::System.Data.DataRow row = dataTable.NewRow();
            row[global::Localization2.UiStrings.DSf()] = rootType.Key;
            row[global::Localization2.UiStrings.DAt()] = rootType.Value;
            dataTable.Rows.Add(row);
         }

         return dataTable;
      }

      private global::System.Data.DataTable GetSelectedRootRows(global::System.Data.DataTable rootTypes) {
         if (rootTypes == null || rootTypes.Rows.Count == 0) {
            return rootTypes;
         }

         global::System.Data.DataTable reportRows = rootTypes.Clone();
         global::System.Collections.Generic.HashSet<int> rootCodes = new global::System.Collections.Generic.HashSet<int>();

         foreach (global::System.Data.DataRow rootRow in rootTypes.Rows) {
            int rootCode = rootRow[global::Localization2.UiStrings.DSf()] == global::System.DBNull.Value ? 0 : global::System.Convert.ToInt32(rootRow[global::Localization2.UiStrings.DSf()]);
            if (rootCode > 0 && rootCodes.Add(rootCode)) {
               reportRows.ImportRow(rootRow);
            }
         }

         return reportRows;
      }

      private int ParseFirstInt(string text) {
         if (string.IsNullOrWhiteSpace(text)) {
            return 0;
         }

         string[] parts = text.Split('-');
         return int.TryParse(parts[0].Trim(), out int value) ? value : 0;
      }

      /// <summary>
      /// Extracts the level cap from the combo label - defaults to 1 on any unparseable
      /// input rather than throwing (matches ParseFirstInt's own never-throws contract).
      /// </summary>
      private int ParseMaxLevelLabel(string text) {
         if (string.IsNullOrWhiteSpace(text)) {
            return 1;
         }

         string[] parts = text.Split('-');
         return int.TryParse(parts[0].Trim(), out int value) ? value : 1;
      }

      private void InitializeGridLayout() {
         global::DevExpress.XtraGrid.Views.Grid.GridView view = this.GvMain;

         view.BeginUpdate();
         view.Columns.Clear();

         view.OptionsView.ShowGroupPanel = false;

         view.OptionsBehavior.ReadOnly = true;
         view.OptionsBehavior.Editable = false;

         view.OptionsView.ColumnAutoWidth = false;
         view.OptionsView.ShowFooter = false;
         view.OptionsView.ShowFooter = true;
         view.OptionsView.RowAutoHeight = true;
         view.OptionsView.ShowIndicator = false;
         view.OptionsView.EnableAppearanceEvenRow = false;
         view.OptionsView.EnableAppearanceOddRow = false;

         view.OptionsCustomization.AllowSort = false;
         view.OptionsCustomization.AllowGroup = false;

         view.OptionsBehavior.AutoPopulateColumns = false;
         view.CustomSummaryCalculate -= GV_CustomSummaryCalculate;
         view.CustomSummaryCalculate += GV_CustomSummaryCalculate;

         view.Appearance.Row.Font = new global::System.Drawing.Font(global::Localization2.UiStrings.IK(), 10);
         view.Appearance.Row.BackColor = global::System.Drawing.Color.White;
         view.Appearance.Row.ForeColor = global::System.Drawing.Color.Black;
         view.Appearance.Row.Options.UseBackColor = true;
         view.Appearance.Row.Options.UseForeColor = true;

         view.Appearance.HeaderPanel.Font = new global::System.Drawing.Font(global::Localization2.UiStrings.IK(), 10, global::System.Drawing.FontStyle.Bold);
         view.Appearance.HeaderPanel.TextOptions.HAlignment = global::DevExpress.Utils.HorzAlignment.Center;
         view.Appearance.HeaderPanel.BackColor = global::System.Drawing.Color.FromArgb(236, 236, 236);
         view.Appearance.HeaderPanel.ForeColor = global::System.Drawing.Color.Black;
         view.Appearance.HeaderPanel.Options.UseBackColor = true;
         view.Appearance.HeaderPanel.Options.UseForeColor = true;
         view.Appearance.HeaderPanel.Options.UseFont = true;

         view.OptionsView.ShowVerticalLines = global::DevExpress.Utils.DefaultBoolean.True;
         view.OptionsView.ShowHorizontalLines = global::DevExpress.Utils.DefaultBoolean.True;

         view.Appearance.VertLine.BackColor = global::System.Drawing.Color.FromArgb(220, 220, 220);
         view.Appearance.HorzLine.BackColor = global::System.Drawing.Color.FromArgb(220, 220, 220);

         view.CustomColumnDisplayText += delegate (object sender, global::DevExpress.XtraGrid.Views.Base.CustomColumnDisplayTextEventArgs e) {
            if (e.Value == null || e.Value == global::System.DBNull.Value) {
               e.DisplayText = global::Localization2.UiStrings.EmptyValueText();
            }
         };

         global::DevExpress.XtraGrid.Columns.GridColumn accountCodeColumn = view.Columns.AddVisible(global::Localization2.UiStrings.DGF(), global::Localization2.UiStrings.DCK());
         accountCodeColumn.Width = 130;
         accountCodeColumn.AppearanceCell.TextOptions.HAlignment = global::DevExpress.Utils.HorzAlignment.Center;

         global::DevExpress.XtraGrid.Columns.GridColumn accountNameColumn = view.Columns.AddVisible(global::Localization2.UiStrings.DfI(), global::Localization2.UiStrings.aB());
         accountNameColumn.Width = 500;

         global::DevExpress.XtraGrid.Columns.GridColumn currentYearColumn = view.Columns.AddVisible(global::Localization2.UiStrings.bpV(), global::Localization2.UiStrings.DHk());
         currentYearColumn.Width = 150;
         currentYearColumn.DisplayFormat.FormatType = global::DevExpress.Utils.FormatType.Numeric;
         currentYearColumn.DisplayFormat.FormatString = global::RalveDor.Classes.DaqiqMoneyPrint.BaseColumnFormat;
         currentYearColumn.AppearanceCell.TextOptions.HAlignment = global::DevExpress.Utils.HorzAlignment.Near;

         global::DevExpress.XtraGrid.Columns.GridColumn prevYearColumn = view.Columns.AddVisible(global::Localization2.UiStrings.DGm(), global::Localization2.UiStrings.DHc());
         prevYearColumn.Width = 150;
         prevYearColumn.DisplayFormat.FormatType = global::DevExpress.Utils.FormatType.Numeric;
         prevYearColumn.DisplayFormat.FormatString = global::RalveDor.Classes.DaqiqMoneyPrint.BaseColumnFormat;
         prevYearColumn.AppearanceCell.TextOptions.HAlignment = global::DevExpress.Utils.HorzAlignment.Near;

         global::DevExpress.XtraGrid.Columns.GridColumn varianceColumn = view.Columns.AddVisible(global::Localization2.UiStrings.DGk(), global::Localization2.UiStrings.cLY());
         varianceColumn.Width = 130;
         varianceColumn.DisplayFormat.FormatType = global::DevExpress.Utils.FormatType.Numeric;
         varianceColumn.DisplayFormat.FormatString = global::RalveDor.Classes.DaqiqMoneyPrint.BaseColumnFormat;
         varianceColumn.AppearanceCell.TextOptions.HAlignment = global::DevExpress.Utils.HorzAlignment.Near;

         global::DevExpress.XtraGrid.Columns.GridColumn percentColumn = view.Columns.AddVisible(global::Localization2.UiStrings.DGL(), global::Localization2.UiStrings.DeF());
         percentColumn.Width = 120;
         percentColumn.DisplayFormat.FormatType = global::DevExpress.Utils.FormatType.Numeric;
         percentColumn.DisplayFormat.FormatString = global::Localization2.UiStrings.bEG();
         percentColumn.AppearanceCell.TextOptions.HAlignment = global::DevExpress.Utils.HorzAlignment.Near;
         percentColumn.Summary.Clear();
         varianceColumn.Summary.Clear();
         currentYearColumn.Summary.Clear();
         prevYearColumn.Summary.Clear();

         if (view.Columns[global::Localization2.UiStrings.bpU()] == null) {
            view.Columns.AddField(global::Localization2.UiStrings.bpU()).Visible = false;
         } else {
            view.Columns[global::Localization2.UiStrings.bpU()].Visible = false;
         }

         if (view.Columns[global::Localization2.UiStrings.bxt()] == null) {
            view.Columns.AddField(global::Localization2.UiStrings.bxt());
         }
         view.Columns[global::Localization2.UiStrings.bxt()].Visible = false;

         if (view.Columns[global::Localization2.UiStrings.DGn()] == null) {
            view.Columns.AddField(global::Localization2.UiStrings.DGn());
         }
         view.Columns[global::Localization2.UiStrings.DGn()].Visible = false;

         if (view.Columns[global::Localization2.UiStrings.Dfi()] == null) {
            view.Columns.AddField(global::Localization2.UiStrings.Dfi());
         }
         view.Columns[global::Localization2.UiStrings.Dfi()].Visible = false;

         if (view.Columns[global::Localization2.UiStrings.Dep()] == null) {
            view.Columns.AddField(global::Localization2.UiStrings.Dep());
         }
         view.Columns[global::Localization2.UiStrings.Dep()].Visible = false;

         if (view.Columns[global::Localization2.UiStrings.DSd()] == null) {
            view.Columns.AddField(global::Localization2.UiStrings.DSd());
         }
         view.Columns[global::Localization2.UiStrings.DSd()].Visible = false;

         if (view.Columns[global::Localization2.UiStrings.DSD()] == null) {
            view.Columns.AddField(global::Localization2.UiStrings.DSD());
         }
         view.Columns[global::Localization2.UiStrings.DSD()].Visible = false;

         if (view.Columns[global::Localization2.UiStrings.DSE()] == null) {
            view.Columns.AddField(global::Localization2.UiStrings.DSE());
         }
         view.Columns[global::Localization2.UiStrings.DSE()].Visible = false;

         if (view.Columns[global::Localization2.UiStrings.DSe()] == null) {
            view.Columns.AddField(global::Localization2.UiStrings.DSe());
         }
         view.Columns[global::Localization2.UiStrings.DSe()].Visible = false;

         if (view.Columns[global::Localization2.UiStrings.DFk()] == null) {
            view.Columns.AddField(global::Localization2.UiStrings.DFk());
         }
         view.Columns[global::Localization2.UiStrings.DFk()].Visible = false;

         view.RowStyle -= GV_RowStyle;
         view.RowStyle += GV_RowStyle;

         view.CustomDrawCell -= GV_CustomDrawCell;
         view.CustomDrawCell += GV_CustomDrawCell;

         view.SortInfo.Clear();
         global::DevExpress.XtraGrid.Columns.GridColumn sortColumn = view.Columns[global::Localization2.UiStrings.bxt()];
         if (sortColumn != null) {
            sortColumn.SortMode = global::DevExpress.XtraGrid.ColumnSortMode.Value;
            view.SortInfo.Add(sortColumn, global::DevExpress.Data.ColumnSortOrder.Ascending);
         }
         global::RalveDor.Classes.ArabicReportLayoutHelper.ApplyGridLayout(view);

         view.EndUpdate();
      }

      private void ApplyParentNameIndentation() {
         if (_dataSource == null || _dataSource.Rows.Count == 0) {
            return;
         }

         if (!_dataSource.Columns.Contains(global::Localization2.UiStrings.DfI())) {
            _dataSource.Columns.Add(global::Localization2.UiStrings.DfI(), typeof(string));
         }

         foreach (global::System.Data.DataRow row in _dataSource.Rows) {
            bool isGroupHeader = _dataSource.Columns.Contains(global::Localization2.UiStrings.DGn()) && row[global::Localization2.UiStrings.DGn()] != global::System.DBNull.Value && global::System.Convert.ToBoolean(row[global::Localization2.UiStrings.DGn()]);
            string displayName = _dataSource.Columns.Contains(global::Localization2.UiStrings.bpU()) && row[global::Localization2.UiStrings.bpU()] != global::System.DBNull.Value ? global::System.Convert.ToString(row[global::Localization2.UiStrings.bpU()]) ?? global::Localization2.UiStrings.EmptyValueText() : global::Localization2.UiStrings.EmptyValueText();
            if (isGroupHeader) {
               row[global::Localization2.UiStrings.DfI()] = displayName;
               continue;
            }

            int levelCount = 1;
            if (_dataSource.Columns.Contains(global::Localization2.UiStrings.Dfi()) && row[global::Localization2.UiStrings.Dfi()] != global::System.DBNull.Value) {
               levelCount = global::System.Convert.ToInt32(row[global::Localization2.UiStrings.Dfi()]);
            }

            string rowType = _dataSource.Columns.Contains(global::Localization2.UiStrings.DFk()) && row[global::Localization2.UiStrings.DFk()] != global::System.DBNull.Value ? global::System.Convert.ToString(row[global::Localization2.UiStrings.DFk()]) ?? global::Localization2.UiStrings.EmptyValueText() : global::Localization2.UiStrings.EmptyValueText();
            string indent = levelCount <= 1 ? global::Localization2.UiStrings.EmptyValueText() : new string('\u00A0', (levelCount - 1) * 6);
            string prefix = string.Equals(rowType, global::Localization2.UiStrings.aLt(), global::System.StringComparison.OrdinalIgnoreCase) ? global::Localization2.UiStrings.dqB() : (levelCount <= 1 ? global::Localization2.UiStrings.EQ() : global::Localization2.UiStrings.dqb());

            row[global::Localization2.UiStrings.DfI()] = indent + prefix + displayName;
         }
      }

      private void GV_RowStyle(object sender, global::DevExpress.XtraGrid.Views.Grid.RowStyleEventArgs e) {
         if (e.RowHandle < 0) {
            return;
         }

         global::DevExpress.XtraGrid.Views.Grid.GridView view = sender as global::DevExpress.XtraGrid.Views.Grid.GridView;
         if (view == null) {
            return;
         }

         bool isGroupHeader = view.GetRowCellValue(e.RowHandle, global::Localization2.UiStrings.DGn()) != global::System.DBNull.Value && global::System.Convert.ToBoolean(view.GetRowCellValue(e.RowHandle, global::Localization2.UiStrings.DGn()));
         string rowType = global::System.Convert.ToString(view.GetRowCellValue(e.RowHandle, global::Localization2.UiStrings.DFk())) ?? global::Localization2.UiStrings.EmptyValueText();
         int levelCount = 1;
         object levelCountValue = view.GetRowCellValue(e.RowHandle, global::Localization2.UiStrings.Dfi());
         if (levelCountValue != null && levelCountValue != global::System.DBNull.Value) {
            levelCount = global::System.Convert.ToInt32(levelCountValue);
         }

         if (isGroupHeader || rowType.Equals(global::Localization2.UiStrings.TotalField(), global::System.StringComparison.OrdinalIgnoreCase)) {
            e.Appearance.BackColor = global::System.Drawing.Color.FromArgb(220, 230, 250);
            e.Appearance.ForeColor = global::System.Drawing.Color.FromArgb(0, 0, 150);
            e.Appearance.Font = new global::System.Drawing.Font(global::Localization2.UiStrings.IK(), 10, global::System.Drawing.FontStyle.Bold);
            e.HighPriority = true;
         } else if (rowType.Equals(global::Localization2.UiStrings.aLt(), global::System.StringComparison.OrdinalIgnoreCase)) {
            if (levelCount <= 1) {
               e.Appearance.BackColor = global::System.Drawing.Color.FromArgb(245, 247, 250);
            } else if (levelCount == 2) {
               e.Appearance.BackColor = global::System.Drawing.Color.FromArgb(248, 248, 248);
            } else {
               e.Appearance.BackColor = global::System.Drawing.Color.FromArgb(251, 251, 251);
            }

            e.Appearance.Font = new global::System.Drawing.Font(global::Localization2.UiStrings.IK(), 10, global::System.Drawing.FontStyle.Bold);
            e.Appearance.ForeColor = global::System.Drawing.Color.FromArgb(55, 55, 55);
            e.HighPriority = true;
         } else {
            if (levelCount >= 2) {
               e.Appearance.BackColor = global::System.Drawing.Color.FromArgb(252, 252, 252);
            }

            if (levelCount >= 3) {
               e.Appearance.BackColor = global::System.Drawing.Color.FromArgb(250, 250, 250);
            }
         }
      }

      private void GV_CustomDrawCell(object sender, global::DevExpress.XtraGrid.Views.Base.RowCellCustomDrawEventArgs e) {
         if (e.RowHandle < 0) {
            return;
         }

         if (e.Column.FieldName == global::Localization2.UiStrings.DGk() || e.Column.FieldName == global::Localization2.UiStrings.DGL()) {
            if (e.CellValue != null && e.CellValue != global::System.DBNull.Value) {
               decimal value = global::System.Convert.ToDecimal(e.CellValue);
               if (value < 0) {
                  e.Appearance.ForeColor = global::System.Drawing.Color.Red;
                  e.Appearance.Font = new global::System.Drawing.Font(e.Appearance.Font, global::System.Drawing.FontStyle.Bold);
               } else if (value > 0) {
                  e.Appearance.ForeColor = global::System.Drawing.Color.Green;
               }
            }
         }
      }

      private void GV_CustomSummaryCalculate(object sender, global::DevExpress.Data.CustomSummaryEventArgs e) {
         global::DevExpress.XtraGrid.Views.Grid.GridView view = sender as global::DevExpress.XtraGrid.Views.Grid.GridView;
         if (view == null) {
            return;
         }

         global::DevExpress.XtraGrid.GridSummaryItem summaryItem = e.Item as global::DevExpress.XtraGrid.GridSummaryItem;
         if (summaryItem == null) {
            return;
         }

         if (e.SummaryProcess == global::DevExpress.Data.CustomSummaryProcess.Start) {
            e.TotalValue = 0.0m;
            _visibleParents = new global::System.Collections.Generic.HashSet<string>(global::System.StringComparer.Ordinal);
            for (int visibleIndex = 0; visibleIndex < view.DataRowCount; visibleIndex++) {
               int rowHandle = view.GetVisibleRowHandle(visibleIndex);
               if (rowHandle < 0) {
                  continue;
               }

               bool isGroupHeader = view.GetRowCellValue(rowHandle, global::Localization2.UiStrings.DGn()) != global::System.DBNull.Value && global::System.Convert.ToBoolean(view.GetRowCellValue(rowHandle, global::Localization2.UiStrings.DGn()));
               if (isGroupHeader) {
                  continue;
               }

               string rowParentCompositeId = global::System.Convert.ToString(view.GetRowCellValue(rowHandle, global::Localization2.UiStrings.DSd())) ?? global::Localization2.UiStrings.EmptyValueText();
               if (!string.IsNullOrWhiteSpace(rowParentCompositeId)) {
                  _visibleParents.Add(rowParentCompositeId);
               }
            }
         } else if (e.SummaryProcess == global::DevExpress.Data.CustomSummaryProcess.Calculate) {
            int rowHandle = e.RowHandle;
            if (rowHandle < 0) {
               return;
            }

            bool isGroupHeader = view.GetRowCellValue(rowHandle, global::Localization2.UiStrings.DGn()) != global::System.DBNull.Value && global::System.Convert.ToBoolean(view.GetRowCellValue(rowHandle, global::Localization2.UiStrings.DGn()));
            if (isGroupHeader) {
               return;
            }

            // Only rows that are not the parent of another visible row are totaled.
            string rowCode = global::System.Convert.ToString(view.GetRowCellValue(rowHandle, global::Localization2.UiStrings.DGF())) ?? global::Localization2.UiStrings.EmptyValueText();
            if (string.IsNullOrWhiteSpace(rowCode) || (_visibleParents != null && _visibleParents.Contains(rowCode))) {
               return;
            }

            object rowValue = view.GetRowCellValue(rowHandle, summaryItem.FieldName);
            if (rowValue == null || rowValue == global::System.DBNull.Value) {
               return;
            }

            decimal currentTotal = e.TotalValue == null ? 0.0m : global::System.Convert.ToDecimal(e.TotalValue);
            decimal rowNumericValue = global::System.Convert.ToDecimal(rowValue);
            e.TotalValue = currentTotal + rowNumericValue;
         }
      }

      private void UpdateReportInfo() {
         string reportType = this.CmbStatementType.SelectedIndex == 0 ? global::Localization2.UiStrings.bQi() : global::Localization2.UiStrings.ahA();
         string currentDate = _currentAsOfDate != global::System.DateTime.MinValue ? _currentAsOfDate.ToString(global::Localization2.UiStrings.gv(), global::System.Globalization.CultureInfo.InvariantCulture) : global::Localization2.UiStrings.li();
         string previousDate = _previousAsOfDate.HasValue ? _previousAsOfDate.Value.ToString(global::Localization2.UiStrings.gv(), global::System.Globalization.CultureInfo.InvariantCulture) : global::Localization2.UiStrings.li();
         string centerText = _selectedCenterId > 0 ? global::Localization2.UiStrings.beD() + _selectedCenterName : global::Localization2.UiStrings.dqC();
         this.LblReportInfo.Text = reportType + global::Localization2.UiStrings.dqc() + currentDate + global::Localization2.UiStrings.dqD() + previousDate + global::Localization2.UiStrings.LB() + centerText;
      }

      private string GetFiscalYearPeriodText(object yearIdValue) {
         if (yearIdValue == null || yearIdValue == global::System.DBNull.Value) {
            return global::Localization2.UiStrings.EmptyMarker();
         }

         int id;
         if (!int.TryParse(global::System.Convert.ToString(yearIdValue), out id)) {
            return global::System.Convert.ToString(yearIdValue) ?? global::Localization2.UiStrings.EmptyMarker();
         }

         global::System.Data.DataTable fiscalYears = CboCurrentYear.Properties.DataSource as global::System.Data.DataTable;
         if (fiscalYears == null || !fiscalYears.Columns.Contains(global::Localization2.UiStrings.gC()) || !fiscalYears.Columns.Contains(global::Localization2.UiStrings.gN())) {
            return id.ToString();
         }

         global::System.Data.DataRow row = global::System.Linq.Enumerable.FirstOrDefault(
            fiscalYears.AsEnumerable(),
            r => r[global::Localization2.UiStrings.gC()] != global::System.DBNull.Value && global::System.Convert.ToInt32(r[global::Localization2.UiStrings.gC()]) == id);

         if (row == null) {
            return id.ToString();
         }

         return global::System.Convert.ToString(row[global::Localization2.UiStrings.gN()]);
      }

      private void UpdateGridCaptions() {
         global::DevExpress.XtraGrid.Views.Grid.GridView view = this.GvMain;
         if (view == null) {
            return;
         }

         string columnFromText = this.GetFiscalYearPeriodText(this.CboCurrentYear.EditValue);
         string columnToText = this.GetFiscalYearPeriodText(this.CboPreviousYear.EditValue);

         string fromCaption;
         if (_currentAsOfDate != global::System.DateTime.MinValue) {
            fromCaption = global::RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDate(_currentAsOfDate);
         } else {
            fromCaption = columnFromText;
         }

         string toCaption;
         if (_previousAsOfDate.HasValue) {
            toCaption = global::RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDate(_previousAsOfDate.Value);
         } else if (!string.IsNullOrWhiteSpace(columnToText)) {
            toCaption = columnToText;
         } else {
            toCaption = global::Localization2.UiStrings.DHc();
         }

         if (view.Columns[global::Localization2.UiStrings.bpV()] != null) {
            view.Columns[global::Localization2.UiStrings.bpV()].Caption = fromCaption;
         }

         if (view.Columns[global::Localization2.UiStrings.DGm()] != null) {
            view.Columns[global::Localization2.UiStrings.DGm()].Caption = toCaption;
         }
      }

      private void BtnLoad_Click(object sender, global::System.EventArgs e) {
         LoadDataGrid();
      }

      private void LoadDataGrid() {
         try {
            if (_overlay != null) {
               global::DevExpress.XtraSplashScreen.SplashScreenManager.CloseOverlayForm(_overlay);
            }
            if (this.GcMain != null && this.GcMain.IsHandleCreated && this.GcMain.Visible) {
               _overlay = global::DevExpress.XtraSplashScreen.SplashScreenManager.ShowOverlayForm(this.GcMain);
            } else if (this.IsHandleCreated && this.Visible) {
               _overlay = global::DevExpress.XtraSplashScreen.SplashScreenManager.ShowOverlayForm(this);
            }

            bool isIncomeStatement = this.CmbStatementType.SelectedIndex == 0;
            bool hideZeroBalances = this.ChkHideZeroRows.Checked;

            _currentYearId = CboCurrentYear.EditValue != null ? global::System.Convert.ToInt32(CboCurrentYear.EditValue) : 0;
            _previousYearId = CboPreviousYear.EditValue == null
               ? (global::System.Nullable<int>)null
               : global::System.Convert.ToInt32(CboPreviousYear.EditValue);

            if (_currentYearId <= 0)
               return;

            if (_useForcedRootCodes && _forcedRootCodes != null && _forcedRootCodes.Count > 0) {
               _dataSource = GetRootDataSource(
                  _forcedRootCodes,
                  _currentYearId,
                  _previousYearId,
                  _currentAsOfDate,
                  _previousAsOfDate,
                  isIncomeStatement,
                  hideZeroBalances);
            } else {
               int rootCode = ParseFirstInt(this.CmbRootCategory.Text);
               if (rootCode <= 0)
                  return;

               _dataSource = _helper.GetRootDisclosureComparison(
                  _currentYearId,
                  _previousYearId,
                  _currentAsOfDate,
                  _previousAsOfDate,
                  rootCode.ToString(),
                  isIncomeStatement,
                  _selectedCenterId,
                  hideZeroBalances,
                  _maxLevelFromRoot,
                  true,
                  _useManualPrevious);
            }

            this.GcMain.DataSource = _dataSource;

            if (_dataSource == null || _dataSource.Rows.Count == 0) {
               this.GvMain.Columns.Clear();
               global::RalveDor.MessageBox.Show(
                  global::Localization2.UiStrings.dqd(),
                  global::Localization2.UiStrings.chY(),
                  global::System.Windows.Forms.MessageBoxButtons.OK,
                  global::System.Windows.Forms.MessageBoxIcon.Information);
               return;
            }

            ApplyParentNameIndentation();
            this.GcMain.RefreshDataSource();
            this.UpdateGridCaptions();
            this.UpdateReportInfo();
            this.UpdateReportTitle();
         } catch (global::System.Exception ex) {
            global::RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, global::RalveDor.Models.DaqiqErrorCategory.Accounting, global::Localization2.UiStrings.dqE(), global::Localization2.UiStrings.ahg(), null, global::Localization2.UiStrings.dqe(), null, null, null, global::RalveDor.Models.DaqiqErrorSeverity.Error);
            global::RalveDor.MessageBox.Show(
               global::Localization2.UiStrings.dqF(),
               global::Localization2.UiStrings.dpF(),
               global::System.Windows.Forms.MessageBoxButtons.OK,
               global::System.Windows.Forms.MessageBoxIcon.Error);
         } finally {
            if (_overlay != null) {
               global::DevExpress.XtraSplashScreen.SplashScreenManager.CloseOverlayForm(_overlay);
               _overlay = null;
            }
         }
      }

      private void BtnPrint_Click(object sender, global::System.EventArgs e) {
         if (_dataSource == null || _dataSource.Rows.Count == 0) {
            global::RalveDor.MessageBox.Show(
               global::Localization2.UiStrings.dCY(),
               global::Localization2.UiStrings.aL(),
               global::System.Windows.Forms.MessageBoxButtons.OK,
               global::System.Windows.Forms.MessageBoxIcon.Warning);
            return;
         }

         try {
            string reportTitle = this.Text;
            string period = this.LblReportInfo.Text;

            global::RalveDor.Classes.ClsMain.Instance.ShowGeneralReport(
               title: reportTitle,
               subTitle: period,
               from: _currentAsOfDate,
               to: _currentAsOfDate,
               gc: this.GcMain,
               preferLandscape: null,
               code: "FrmRootDisclosuresComparison",
               owner: this);
         } catch (global::System.Exception ex) {
            global::RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, global::RalveDor.Models.DaqiqErrorCategory.Printing, global::Localization2.UiStrings.dqf(), global::Localization2.UiStrings.ahg(), null, global::Localization2.UiStrings.dqG(), null, null, null, global::RalveDor.Models.DaqiqErrorSeverity.Error);
            global::RalveDor.MessageBox.Show(
               global::Localization2.UiStrings.dqg(),
               global::Localization2.UiStrings.ajY(),
               global::System.Windows.Forms.MessageBoxButtons.OK,
               global::System.Windows.Forms.MessageBoxIcon.Error);
         }
      }

      private void BtnExport_Click(object sender, global::System.EventArgs e) {
         if (_dataSource == null || _dataSource.Rows.Count == 0) {
            global::RalveDor.MessageBox.Show(
               global::Localization2.UiStrings.dOn(),
               global::Localization2.UiStrings.aL(),
               global::System.Windows.Forms.MessageBoxButtons.OK,
               global::System.Windows.Forms.MessageBoxIcon.Warning);
            return;
         }

         try {
            if (!global::RalveDor.Models.MelroliaPrintCenterService.EnsureCanExport(this, null)) {
               return;
            }

            global::RalveDor.AppForms.WpfNative.MelroliaPrintChoiceResult pdfChoice =
               global::RalveDor.AppForms.WpfNative.MelroliaPrintChoiceDialog.AskExport(
                  this,
                  global::RalveDor.AppForms.WpfNative.DaqiqPrintTemplate.Analytical,
                  "FrmRootDisclosuresComparison",
                  this.Text,
                  new global::RalveDor.AppForms.WpfNative.MelroliaExportOptions { Formats = global::RalveDor.AppForms.WpfNative.DaqiqExportFormats.Grid });
            if (pdfChoice.IsCancelled) {
               return;
            }

            if (pdfChoice.Format == global::RalveDor.AppForms.WpfNative.DaqiqExportFormat.Pdf) {
               ExportReportToPdfInternal((global::RalveDor.AppReports.Common.StandardGridPrintExportService.ReportTemplate)pdfChoice.Template);
            } else {
               global::RalveDor.Classes.ClsMain.Instance.ExportToExel(
                  this.Text,
                  this.GcMain,
                  this,
                  null,
                  null,
                  default(global::System.Nullable<global::System.DateTime>),
                  default(global::System.Nullable<global::System.DateTime>),
                  null,
                  null,
                  null,
                  default(global::System.Nullable<decimal>),
                  default(global::System.Nullable<bool>),
                  pdfChoice.Format,
                  null,
                  default(global::System.Nullable<global::RalveDor.AppForms.WpfNative.DaqiqPrintTemplate>),
                  global::RalveDor.AppForms.WpfNative.DaqiqPrintTemplate.Analytical,
                  global::RalveDor.AppForms.WpfNative.DaqiqExportFormats.Grid,
                  null);
            }
         } catch (global::System.Exception ex) {
            global::RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, global::RalveDor.Models.DaqiqErrorCategory.Printing, global::Localization2.UiStrings.dqH(), global::Localization2.UiStrings.ahg(), null, global::Localization2.UiStrings.dqh(), null, null, null, global::RalveDor.Models.DaqiqErrorSeverity.Error);
            global::RalveDor.MessageBox.Show(
               global::Localization2.UiStrings.dqI(),
               global::Localization2.UiStrings.aLy(),
               global::System.Windows.Forms.MessageBoxButtons.OK,
               global::System.Windows.Forms.MessageBoxIcon.Error);
         }
      }

      private bool ExportReportToPdfInternal(global::RalveDor.AppReports.Common.StandardGridPrintExportService.ReportTemplate? template)
      {
         global::RalveDor.AppReports.Common.StandardGridPrintExportService.ReportContext context = new global::RalveDor.AppReports.Common.StandardGridPrintExportService.ReportContext { Code = global::Localization2.UiStrings.ahg(), Title = this.Text, SubTitle = this.LblReportInfo.Text, DateFrom = _currentAsOfDate, DateTo = _currentAsOfDate };
         return new global::RalveDor.AppReports.Common.StandardGridPrintExportService().ExportToPdfWithDialogFromGrid(this, context, this.GcMain.MainView as global::DevExpress.XtraGrid.Views.Grid.GridView, null, template);
      }

      private void BtnExportPdf_Click(object sender, global::System.EventArgs e) {
         if (_dataSource == null || _dataSource.Rows.Count == 0) {
            global::RalveDor.MessageBox.Show(global::Localization2.UiStrings.dOn(), global::Localization2.UiStrings.aL(), global::System.Windows.Forms.MessageBoxButtons.OK, global::System.Windows.Forms.MessageBoxIcon.Warning);
            return;
         }

         try {
            ExportReportToPdfInternal(default(global::RalveDor.AppReports.Common.StandardGridPrintExportService.ReportTemplate?));
         } catch (global::System.Exception ex) {
            global::RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, global::RalveDor.Models.DaqiqErrorCategory.Printing, global::Localization2.UiStrings.dqi(), global::Localization2.UiStrings.ahg(), null, global::Localization2.UiStrings.dqJ(), null, null, null, global::RalveDor.Models.DaqiqErrorSeverity.Error);
            global::RalveDor.MessageBox.Show(global::Localization2.UiStrings.dqj(), global::Localization2.UiStrings.cZG(), global::System.Windows.Forms.MessageBoxButtons.OK, global::System.Windows.Forms.MessageBoxIcon.Error);
         } finally {
            if (_overlay != null) {
               global::DevExpress.XtraSplashScreen.SplashScreenManager.CloseOverlayForm(_overlay);
            }
            _overlay = null;
         }
      }

      private void ExportReportToPdfFile(string filePath) {
         using (global::DevExpress.XtraReports.UI.XtraReport report = BuildReport()) {
            report.ExportToPdf(filePath, (global::DevExpress.XtraPrinting.PdfExportOptions)null);
         }
      }

      internal global::DevExpress.XtraReports.UI.XtraReport BuildReport() {
         return global::RalveDor.AppReports.Builders.RootDisclosureComparisonReportBuilder.Build(
            _dataSource,
            new global::RalveDor.AppReports.Builders.RootDisclosureComparisonPrintRequest(
               isIncomeStatement: CmbStatementType.SelectedIndex == 0,
               currentAsOfDate: _currentAsOfDate,
               previousAsOfDate: _previousAsOfDate,
               subTitle: LblReportInfo.Text));
      }

      protected override void Dispose(bool disposing) {
         if (disposing && (components != null)) {
            components.Dispose();
         }
         base.Dispose(disposing);
      }

      private void InitializeComponent() {
         this.layoutControl1 = new global::DevExpress.XtraLayout.LayoutControl();
         this.LkpCostCenters = new global::DevExpress.XtraEditors.GridLookUpEdit();
         this.gridView2 = new global::DevExpress.XtraGrid.Views.Grid.GridView();
         this.LblTitle = new global::DevExpress.XtraEditors.LabelControl();
         this.LblReportInfo = new global::DevExpress.XtraEditors.LabelControl();
         this.BtnExportPdf = new global::DevExpress.XtraEditors.SimpleButton();
         this.BtnExport = new global::DevExpress.XtraEditors.SimpleButton();
         this.BtnPrint = new global::DevExpress.XtraEditors.SimpleButton();
         this.BtnLoad = new global::DevExpress.XtraEditors.SimpleButton();
         this.ChkHideZeroRows = new global::DevExpress.XtraEditors.CheckEdit();
         this.CboPreviousYear = new global::DevExpress.XtraEditors.GridLookUpEdit();
         this.gridLookUpEditPrevView = new global::DevExpress.XtraGrid.Views.Grid.GridView();
         this.CboCurrentYear = new global::DevExpress.XtraEditors.GridLookUpEdit();
         this.gridLookUpEditCurrentView = new global::DevExpress.XtraGrid.Views.Grid.GridView();
         this.CmbRootCategory = new global::DevExpress.XtraEditors.ComboBoxEdit();
         this.CmbStatementType = new global::DevExpress.XtraEditors.ComboBoxEdit();
         this.CmbLevel = new global::DevExpress.XtraEditors.ComboBoxEdit();
         this.GcMain = new global::DevExpress.XtraGrid.GridControl();
         this.GvMain = new global::DevExpress.XtraGrid.Views.Grid.GridView();
         this.Root = new global::DevExpress.XtraLayout.LayoutControlGroup();
         this.layoutControlItemTitle = new global::DevExpress.XtraLayout.LayoutControlItem();
         this.layoutControlGroupFilters = new global::DevExpress.XtraLayout.LayoutControlGroup();
         this.layoutControlItemStatementType = new global::DevExpress.XtraLayout.LayoutControlItem();
         this.layoutControlItemRootCategory = new global::DevExpress.XtraLayout.LayoutControlItem();
         this.layoutControlItemCurrentYear = new global::DevExpress.XtraLayout.LayoutControlItem();
         this.layoutControlItemPreviousYear = new global::DevExpress.XtraLayout.LayoutControlItem();
         this.layoutControlItemHideZero = new global::DevExpress.XtraLayout.LayoutControlItem();
         this.layoutControlItemLoad = new global::DevExpress.XtraLayout.LayoutControlItem();
         this.layoutControlItemPrint = new global::DevExpress.XtraLayout.LayoutControlItem();
         this.layoutControlItemExportPdf = new global::DevExpress.XtraLayout.LayoutControlItem();
         this.layoutControlItemLevel = new global::DevExpress.XtraLayout.LayoutControlItem();
         this.layoutControlItemExportExcel = new global::DevExpress.XtraLayout.LayoutControlItem();
         this.layoutControlItem1 = new global::DevExpress.XtraLayout.LayoutControlItem();
         this.layoutControlItemReportInfo = new global::DevExpress.XtraLayout.LayoutControlItem();
         this.layoutControlItemGrid = new global::DevExpress.XtraLayout.LayoutControlItem();
         ((global::System.ComponentModel.ISupportInitialize)(this.layoutControl1)).BeginInit();
         this.layoutControl1.SuspendLayout();
         ((global::System.ComponentModel.ISupportInitialize)(this.LkpCostCenters.Properties)).BeginInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.gridView2)).BeginInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.ChkHideZeroRows.Properties)).BeginInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.CboPreviousYear.Properties)).BeginInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.gridLookUpEditPrevView)).BeginInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.CboCurrentYear.Properties)).BeginInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.gridLookUpEditCurrentView)).BeginInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.CmbRootCategory.Properties)).BeginInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.CmbStatementType.Properties)).BeginInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.CmbLevel.Properties)).BeginInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.GcMain)).BeginInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.GvMain)).BeginInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.Root)).BeginInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.layoutControlItemTitle)).BeginInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.layoutControlGroupFilters)).BeginInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.layoutControlItemStatementType)).BeginInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.layoutControlItemRootCategory)).BeginInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.layoutControlItemCurrentYear)).BeginInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.layoutControlItemPreviousYear)).BeginInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.layoutControlItemHideZero)).BeginInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.layoutControlItemLoad)).BeginInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.layoutControlItemPrint)).BeginInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.layoutControlItemExportPdf)).BeginInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.layoutControlItemLevel)).BeginInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.layoutControlItemExportExcel)).BeginInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).BeginInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.layoutControlItemReportInfo)).BeginInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.layoutControlItemGrid)).BeginInit();
         this.SuspendLayout();
         //
         // layoutControl1
         //
         this.layoutControl1.Controls.Add(this.LkpCostCenters);
         this.layoutControl1.Controls.Add(this.LblTitle);
         this.layoutControl1.Controls.Add(this.LblReportInfo);
         this.layoutControl1.Controls.Add(this.BtnExportPdf);
         this.layoutControl1.Controls.Add(this.BtnExport);
         this.layoutControl1.Controls.Add(this.BtnPrint);
         this.layoutControl1.Controls.Add(this.BtnLoad);
         this.layoutControl1.Controls.Add(this.ChkHideZeroRows);
         this.layoutControl1.Controls.Add(this.CboPreviousYear);
         this.layoutControl1.Controls.Add(this.CboCurrentYear);
         this.layoutControl1.Controls.Add(this.CmbRootCategory);
         this.layoutControl1.Controls.Add(this.CmbStatementType);
         this.layoutControl1.Controls.Add(this.CmbLevel);
         this.layoutControl1.Controls.Add(this.GcMain);
         this.layoutControl1.Dock = global::System.Windows.Forms.DockStyle.Fill;
         this.layoutControl1.Location = new global::System.Drawing.Point(0, 0);
         this.layoutControl1.Name = "layoutControl1";
         this.layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
         this.layoutControl1.Root = this.Root;
         this.layoutControl1.Size = new global::System.Drawing.Size(1280, 760);
         this.layoutControl1.TabIndex = 0;
         //
         // LkpCostCenters
         //
         this.LkpCostCenters.Location = new global::System.Drawing.Point(867, 92);
         this.LkpCostCenters.Name = "LkpCostCenters";
         this.LkpCostCenters.Properties.Appearance.Font = new global::System.Drawing.Font("Cairo", 9.0f);
         this.LkpCostCenters.Properties.Appearance.Options.UseFont = true;
         this.LkpCostCenters.Properties.Buttons.AddRange(new global::DevExpress.XtraEditors.Controls.EditorButton[] { new global::DevExpress.XtraEditors.Controls.EditorButton(global::DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
         this.LkpCostCenters.Properties.NullText = "";
         this.LkpCostCenters.Properties.PopupSizeable = false;
         this.LkpCostCenters.Properties.PopupView = this.gridView2;
         this.LkpCostCenters.Size = new global::System.Drawing.Size(130, 38);
         this.LkpCostCenters.StyleController = this.layoutControl1;
         this.LkpCostCenters.TabIndex = 26;
         //
         // gridView2
         //
         this.gridView2.FocusRectStyle = global::DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
         this.gridView2.Name = "gridView2";
         this.gridView2.OptionsSelection.EnableAppearanceFocusedCell = false;
         this.gridView2.OptionsView.ShowGroupPanel = false;
         //
         // LblTitle
         //
         this.LblTitle.Appearance.Font = new global::System.Drawing.Font("Cairo", 14.0f, global::System.Drawing.FontStyle.Bold);
         this.LblTitle.Appearance.Options.UseFont = true;
         this.LblTitle.AutoSizeMode = global::DevExpress.XtraEditors.LabelAutoSizeMode.None;
         this.LblTitle.Location = new global::System.Drawing.Point(16, 16);
         this.LblTitle.Name = "LblTitle";
         this.LblTitle.Size = new global::System.Drawing.Size(1248, 36);
         this.LblTitle.StyleController = this.layoutControl1;
         this.LblTitle.TabIndex = 4;
         this.LblTitle.Text = "تفصيل جذر بالسنوات الحالية والسابقة";
         //
         // LblReportInfo
         //
         this.LblReportInfo.Appearance.Font = new global::System.Drawing.Font("Times New Roman", 9.75f, global::System.Drawing.FontStyle.Bold, global::System.Drawing.GraphicsUnit.Point, ((byte)(0)));
         this.LblReportInfo.Appearance.ForeColor = global::System.Drawing.Color.FromArgb(0, 0, 150);
         this.LblReportInfo.Appearance.Options.UseFont = true;
         this.LblReportInfo.Appearance.Options.UseForeColor = true;
         this.LblReportInfo.AutoSizeMode = global::DevExpress.XtraEditors.LabelAutoSizeMode.None;
         this.LblReportInfo.Location = new global::System.Drawing.Point(16, 184);
         this.LblReportInfo.Name = "LblReportInfo";
         this.LblReportInfo.Size = new global::System.Drawing.Size(1248, 24);
         this.LblReportInfo.StyleController = this.layoutControl1;
         this.LblReportInfo.TabIndex = 5;
         //
         // BtnExportPdf
         //
         this.BtnExportPdf.Appearance.Font = new global::System.Drawing.Font("Cairo", 9.0f);
         this.BtnExportPdf.Appearance.Options.UseFont = true;
         this.BtnExportPdf.Location = new global::System.Drawing.Point(262, 136);
         this.BtnExportPdf.Name = "BtnExportPdf";
         this.BtnExportPdf.Size = new global::System.Drawing.Size(201, 30);
         this.BtnExportPdf.StyleController = this.layoutControl1;
         this.BtnExportPdf.TabIndex = 6;
         this.BtnExportPdf.Text = "تصدير PDF";
         //
         // BtnExport
         //
         this.BtnExport.Appearance.Font = new global::System.Drawing.Font("Cairo", 9.0f);
         this.BtnExport.Appearance.Options.UseFont = true;
         this.BtnExport.Location = new global::System.Drawing.Point(469, 136);
         this.BtnExport.Name = "BtnExport";
         this.BtnExport.Size = new global::System.Drawing.Size(202, 30);
         this.BtnExport.StyleController = this.layoutControl1;
         this.BtnExport.TabIndex = 7;
         this.BtnExport.Text = "تصدير Excel";
         //
         // BtnPrint
         //
         this.BtnPrint.Appearance.Font = new global::System.Drawing.Font("Cairo", 9.0f);
         this.BtnPrint.Appearance.Options.UseFont = true;
         this.BtnPrint.Location = new global::System.Drawing.Point(677, 136);
         this.BtnPrint.Name = "BtnPrint";
         this.BtnPrint.Size = new global::System.Drawing.Size(184, 30);
         this.BtnPrint.StyleController = this.layoutControl1;
         this.BtnPrint.TabIndex = 8;
         this.BtnPrint.Text = "طباعة";
         //
         // BtnLoad
         //
         this.BtnLoad.Appearance.Font = new global::System.Drawing.Font("Cairo", 9.0f);
         this.BtnLoad.Appearance.Options.UseFont = true;
         this.BtnLoad.Location = new global::System.Drawing.Point(867, 136);
         this.BtnLoad.Name = "BtnLoad";
         this.BtnLoad.Size = new global::System.Drawing.Size(385, 30);
         this.BtnLoad.StyleController = this.layoutControl1;
         this.BtnLoad.TabIndex = 9;
         this.BtnLoad.Text = "تحميل التقرير";
         //
         // ChkHideZeroRows
         //
         this.ChkHideZeroRows.Location = new global::System.Drawing.Point(28, 136);
         this.ChkHideZeroRows.Name = "ChkHideZeroRows";
         this.ChkHideZeroRows.Properties.Appearance.Font = new global::System.Drawing.Font("Cairo", 9.0f);
         this.ChkHideZeroRows.Properties.Appearance.Options.UseFont = true;
         this.ChkHideZeroRows.Properties.Caption = "إخفاء الأصفار";
         this.ChkHideZeroRows.Size = new global::System.Drawing.Size(228, 27);
         this.ChkHideZeroRows.StyleController = this.layoutControl1;
         this.ChkHideZeroRows.TabIndex = 10;
         //
         // CboPreviousYear
         //
         this.CboPreviousYear.Location = new global::System.Drawing.Point(28, 92);
         this.CboPreviousYear.Name = "CboPreviousYear";
         this.CboPreviousYear.Properties.Appearance.Font = new global::System.Drawing.Font("Cairo", 9.0f);
         this.CboPreviousYear.Properties.Appearance.Options.UseFont = true;
         this.CboPreviousYear.Properties.Buttons.AddRange(new global::DevExpress.XtraEditors.Controls.EditorButton[] { new global::DevExpress.XtraEditors.Controls.EditorButton(global::DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
         this.CboPreviousYear.Properties.NullText = "";
         this.CboPreviousYear.Properties.PopupView = this.gridLookUpEditPrevView;
         this.CboPreviousYear.Size = new global::System.Drawing.Size(155, 38);
         this.CboPreviousYear.StyleController = this.layoutControl1;
         this.CboPreviousYear.TabIndex = 11;
         //
         // gridLookUpEditPrevView
         //
         this.gridLookUpEditPrevView.FocusRectStyle = global::DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
         this.gridLookUpEditPrevView.Name = "gridLookUpEditPrevView";
         this.gridLookUpEditPrevView.OptionsSelection.EnableAppearanceFocusedCell = false;
         this.gridLookUpEditPrevView.OptionsView.ShowGroupPanel = false;
         //
         // CboCurrentYear
         //
         this.CboCurrentYear.Location = new global::System.Drawing.Point(262, 92);
         this.CboCurrentYear.Name = "CboCurrentYear";
         this.CboCurrentYear.Properties.Appearance.Font = new global::System.Drawing.Font("Cairo", 9.0f);
         this.CboCurrentYear.Properties.Appearance.Options.UseFont = true;
         this.CboCurrentYear.Properties.Buttons.AddRange(new global::DevExpress.XtraEditors.Controls.EditorButton[] { new global::DevExpress.XtraEditors.Controls.EditorButton(global::DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
         this.CboCurrentYear.Properties.NullText = "";
         this.CboCurrentYear.Properties.PopupView = this.gridLookUpEditCurrentView;
         this.CboCurrentYear.Size = new global::System.Drawing.Size(134, 38);
         this.CboCurrentYear.StyleController = this.layoutControl1;
         this.CboCurrentYear.TabIndex = 12;
         //
         // gridLookUpEditCurrentView
         //
         this.gridLookUpEditCurrentView.FocusRectStyle = global::DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
         this.gridLookUpEditCurrentView.Name = "gridLookUpEditCurrentView";
         this.gridLookUpEditCurrentView.OptionsSelection.EnableAppearanceFocusedCell = false;
         this.gridLookUpEditCurrentView.OptionsView.ShowGroupPanel = false;
         //
         // CmbRootCategory
         //
         this.CmbRootCategory.Location = new global::System.Drawing.Point(677, 92);
         this.CmbRootCategory.Name = "CmbRootCategory";
         this.CmbRootCategory.Properties.Appearance.Font = new global::System.Drawing.Font("Cairo", 9.0f);
         this.CmbRootCategory.Properties.Appearance.Options.UseFont = true;
         this.CmbRootCategory.Properties.Buttons.AddRange(new global::DevExpress.XtraEditors.Controls.EditorButton[] { new global::DevExpress.XtraEditors.Controls.EditorButton(global::DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
         this.CmbRootCategory.Properties.TextEditStyle = global::DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
         this.CmbRootCategory.Size = new global::System.Drawing.Size(129, 38);
         this.CmbRootCategory.StyleController = this.layoutControl1;
         this.CmbRootCategory.TabIndex = 13;
         //
         // CmbStatementType
         //
         this.CmbStatementType.Location = new global::System.Drawing.Point(1068, 92);
         this.CmbStatementType.Name = "CmbStatementType";
         this.CmbStatementType.Properties.Appearance.Font = new global::System.Drawing.Font("Cairo", 9.0f);
         this.CmbStatementType.Properties.Appearance.Options.UseFont = true;
         this.CmbStatementType.Properties.Buttons.AddRange(new global::DevExpress.XtraEditors.Controls.EditorButton[] { new global::DevExpress.XtraEditors.Controls.EditorButton(global::DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
         this.CmbStatementType.Properties.TextEditStyle = global::DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
         this.CmbStatementType.Size = new global::System.Drawing.Size(113, 38);
         this.CmbStatementType.StyleController = this.layoutControl1;
         this.CmbStatementType.TabIndex = 14;
         //
         // CmbLevel
         //
         this.CmbLevel.Location = new global::System.Drawing.Point(469, 92);
         this.CmbLevel.Name = "CmbLevel";
         this.CmbLevel.Properties.Appearance.Font = new global::System.Drawing.Font("Cairo", 9.0f);
         this.CmbLevel.Properties.Appearance.Options.UseFont = true;
         this.CmbLevel.Properties.Buttons.AddRange(new global::DevExpress.XtraEditors.Controls.EditorButton[] { new global::DevExpress.XtraEditors.Controls.EditorButton(global::DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
         this.CmbLevel.Properties.TextEditStyle = global::DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
         this.CmbLevel.Size = new global::System.Drawing.Size(122, 38);
         this.CmbLevel.StyleController = this.layoutControl1;
         this.CmbLevel.TabIndex = 15;
         //
         // GcMain
         //
         this.GcMain.Location = new global::System.Drawing.Point(16, 214);
         this.GcMain.MainView = this.GvMain;
         this.GcMain.Name = "GcMain";
         this.GcMain.Size = new global::System.Drawing.Size(1248, 530);
         this.GcMain.TabIndex = 16;
         this.GcMain.ViewCollection.AddRange(new global::DevExpress.XtraGrid.Views.Base.BaseView[] { this.GvMain });
         //
         // GvMain
         //
         this.GvMain.Appearance.HeaderPanel.Font = new global::System.Drawing.Font("Cairo", 9.0f);
         this.GvMain.Appearance.HeaderPanel.Options.UseFont = true;
         this.GvMain.Appearance.Row.Font = new global::System.Drawing.Font("Cairo", 9.0f);
         this.GvMain.Appearance.Row.Options.UseFont = true;
         this.GvMain.GridControl = this.GcMain;
         this.GvMain.Name = "GvMain";
         this.GvMain.OptionsBehavior.ReadOnly = true;
         this.GvMain.OptionsView.ShowFooter = true;
         this.GvMain.OptionsView.ShowGroupPanel = false;
         //
         // Root
         //
         this.Root.EnableIndentsWithoutBorders = global::DevExpress.Utils.DefaultBoolean.True;
         this.Root.GroupBordersVisible = false;
         this.Root.Items.AddRange(new global::DevExpress.XtraLayout.BaseLayoutItem[] { this.layoutControlItemTitle, this.layoutControlGroupFilters, this.layoutControlItemReportInfo, this.layoutControlItemGrid });
         this.Root.Name = "Root";
         this.Root.Size = new global::System.Drawing.Size(1280, 760);
         this.Root.TextVisible = false;
         //
         // layoutControlItemTitle
         //
         this.layoutControlItemTitle.Control = this.LblTitle;
         this.layoutControlItemTitle.Location = new global::System.Drawing.Point(0, 0);
         this.layoutControlItemTitle.Name = "layoutControlItemTitle";
         this.layoutControlItemTitle.Size = new global::System.Drawing.Size(1254, 42);
         this.layoutControlItemTitle.TextVisible = false;
         //
         // layoutControlGroupFilters
         //
         this.layoutControlGroupFilters.AppearanceGroup.Font = new global::System.Drawing.Font("Cairo", 9.0f);
         this.layoutControlGroupFilters.AppearanceGroup.Options.UseFont = true;
         this.layoutControlGroupFilters.AppearanceItemCaption.Font = new global::System.Drawing.Font("Cairo", 9.0f);
         this.layoutControlGroupFilters.AppearanceItemCaption.Options.UseFont = true;
         this.layoutControlGroupFilters.GroupStyle = global::DevExpress.Utils.GroupStyle.Title;
         this.layoutControlGroupFilters.Items.AddRange(new global::DevExpress.XtraLayout.BaseLayoutItem[] { this.layoutControlItemStatementType, this.layoutControlItemRootCategory, this.layoutControlItemCurrentYear, this.layoutControlItemPreviousYear, this.layoutControlItemHideZero, this.layoutControlItemLoad, this.layoutControlItemPrint, this.layoutControlItemExportPdf, this.layoutControlItemLevel, this.layoutControlItemExportExcel, this.layoutControlItem1 });
         this.layoutControlGroupFilters.Location = new global::System.Drawing.Point(0, 42);
         this.layoutControlGroupFilters.Name = "layoutControlGroupFilters";
         this.layoutControlGroupFilters.Padding = new global::DevExpress.XtraLayout.Utils.Padding(8, 8, 8, 8);
         this.layoutControlGroupFilters.Size = new global::System.Drawing.Size(1254, 126);
         this.layoutControlGroupFilters.Text = "أدوات التشغيل";
         //
         // layoutControlItemStatementType
         //
         this.layoutControlItemStatementType.Control = this.CmbStatementType;
         this.layoutControlItemStatementType.Location = new global::System.Drawing.Point(1040, 0);
         this.layoutControlItemStatementType.Name = "layoutControlItemStatementType";
         this.layoutControlItemStatementType.Size = new global::System.Drawing.Size(190, 44);
         this.layoutControlItemStatementType.Text = "نوع القائمة";
         //
         // layoutControlItemRootCategory
         //
         this.layoutControlItemRootCategory.Control = this.CmbRootCategory;
         this.layoutControlItemRootCategory.Location = new global::System.Drawing.Point(649, 0);
         this.layoutControlItemRootCategory.Name = "layoutControlItemRootCategory";
         this.layoutControlItemRootCategory.Size = new global::System.Drawing.Size(190, 44);
         this.layoutControlItemRootCategory.Text = "فئة الجذر";
         this.layoutControlItemRootCategory.TextAlignMode = global::DevExpress.XtraLayout.TextAlignModeItem.CustomSize;
         this.layoutControlItemRootCategory.TextToControlDistance = 5;
         //
         // layoutControlItemCurrentYear
         //
         this.layoutControlItemCurrentYear.Control = this.CboCurrentYear;
         this.layoutControlItemCurrentYear.Location = new global::System.Drawing.Point(234, 0);
         this.layoutControlItemCurrentYear.Name = "layoutControlItemCurrentYear";
         this.layoutControlItemCurrentYear.Size = new global::System.Drawing.Size(207, 44);
         this.layoutControlItemCurrentYear.Text = "السنة الحالية";
         this.layoutControlItemCurrentYear.TextAlignMode = global::DevExpress.XtraLayout.TextAlignModeItem.CustomSize;
         this.layoutControlItemCurrentYear.TextToControlDistance = 5;
         //
         // layoutControlItemPreviousYear
         //
         this.layoutControlItemPreviousYear.Control = this.CboPreviousYear;
         this.layoutControlItemPreviousYear.Location = new global::System.Drawing.Point(0, 0);
         this.layoutControlItemPreviousYear.Name = "layoutControlItemPreviousYear";
         this.layoutControlItemPreviousYear.Size = new global::System.Drawing.Size(234, 44);
         this.layoutControlItemPreviousYear.Text = "السنة السابقة";
         this.layoutControlItemPreviousYear.TextAlignMode = global::DevExpress.XtraLayout.TextAlignModeItem.CustomSize;
         this.layoutControlItemPreviousYear.TextToControlDistance = 5;
         //
         // layoutControlItemHideZero
         //
         this.layoutControlItemHideZero.Control = this.ChkHideZeroRows;
         this.layoutControlItemHideZero.Location = new global::System.Drawing.Point(0, 44);
         this.layoutControlItemHideZero.Name = "layoutControlItemHideZero";
         this.layoutControlItemHideZero.Size = new global::System.Drawing.Size(234, 36);
         this.layoutControlItemHideZero.TextVisible = false;
         //
         // layoutControlItemLoad
         //
         this.layoutControlItemLoad.Control = this.BtnLoad;
         this.layoutControlItemLoad.Location = new global::System.Drawing.Point(839, 44);
         this.layoutControlItemLoad.Name = "layoutControlItemLoad";
         this.layoutControlItemLoad.Size = new global::System.Drawing.Size(391, 36);
         this.layoutControlItemLoad.TextVisible = false;
         //
         // layoutControlItemPrint
         //
         this.layoutControlItemPrint.Control = this.BtnPrint;
         this.layoutControlItemPrint.Location = new global::System.Drawing.Point(649, 44);
         this.layoutControlItemPrint.Name = "layoutControlItemPrint";
         this.layoutControlItemPrint.Size = new global::System.Drawing.Size(190, 36);
         this.layoutControlItemPrint.TextVisible = false;
         //
         // layoutControlItemExportPdf
         //
         this.layoutControlItemExportPdf.Control = this.BtnExportPdf;
         this.layoutControlItemExportPdf.Location = new global::System.Drawing.Point(234, 44);
         this.layoutControlItemExportPdf.Name = "layoutControlItemExportPdf";
         this.layoutControlItemExportPdf.Size = new global::System.Drawing.Size(207, 36);
         this.layoutControlItemExportPdf.TextVisible = false;
         //
         // layoutControlItemLevel
         //
         this.layoutControlItemLevel.Control = this.CmbLevel;
         this.layoutControlItemLevel.Location = new global::System.Drawing.Point(441, 0);
         this.layoutControlItemLevel.Name = "layoutControlItemLevel";
         this.layoutControlItemLevel.Size = new global::System.Drawing.Size(208, 44);
         this.layoutControlItemLevel.Text = "عدد المستويات";
         this.layoutControlItemLevel.TextAlignMode = global::DevExpress.XtraLayout.TextAlignModeItem.CustomSize;
         this.layoutControlItemLevel.TextToControlDistance = 5;
         //
         // layoutControlItemExportExcel
         //
         this.layoutControlItemExportExcel.Control = this.BtnExport;
         this.layoutControlItemExportExcel.Location = new global::System.Drawing.Point(441, 44);
         this.layoutControlItemExportExcel.Name = "layoutControlItemExportExcel";
         this.layoutControlItemExportExcel.Size = new global::System.Drawing.Size(208, 36);
         this.layoutControlItemExportExcel.TextVisible = false;
         //
         // layoutControlItem1
         //
         this.layoutControlItem1.Control = this.LkpCostCenters;
         this.layoutControlItem1.Location = new global::System.Drawing.Point(839, 0);
         this.layoutControlItem1.Name = "layoutControlItem1";
         this.layoutControlItem1.Size = new global::System.Drawing.Size(201, 44);
         this.layoutControlItem1.Text = "مركز التكلفة";
         this.layoutControlItem1.TextAlignMode = global::DevExpress.XtraLayout.TextAlignModeItem.CustomSize;
         this.layoutControlItem1.TextToControlDistance = 5;
         //
         // layoutControlItemReportInfo
         //
         this.layoutControlItemReportInfo.Control = this.LblReportInfo;
         this.layoutControlItemReportInfo.Location = new global::System.Drawing.Point(0, 168);
         this.layoutControlItemReportInfo.Name = "layoutControlItemReportInfo";
         this.layoutControlItemReportInfo.Size = new global::System.Drawing.Size(1254, 30);
         this.layoutControlItemReportInfo.TextVisible = false;
         //
         // layoutControlItemGrid
         //
         this.layoutControlItemGrid.Control = this.GcMain;
         this.layoutControlItemGrid.Location = new global::System.Drawing.Point(0, 198);
         this.layoutControlItemGrid.Name = "layoutControlItemGrid";
         this.layoutControlItemGrid.Size = new global::System.Drawing.Size(1254, 536);
         this.layoutControlItemGrid.TextVisible = false;
         //
         // FrmRootDisclosuresComparison
         //
         this.AutoScaleDimensions = new global::System.Drawing.SizeF(7.0f, 14.0f);
         this.AutoScaleMode = global::System.Windows.Forms.AutoScaleMode.Font;
         this.ClientSize = new global::System.Drawing.Size(1280, 760);
         this.Controls.Add(this.layoutControl1);
         this.FormBorderStyle = global::System.Windows.Forms.FormBorderStyle.None;
         this.Name = "FrmRootDisclosuresComparison";
         this.RightToLeft = global::System.Windows.Forms.RightToLeft.Yes;
         this.StartPosition = global::System.Windows.Forms.FormStartPosition.CenterScreen;
         this.Text = "تفصيل جذر بالسنوات الحالية والسابقة";
         ((global::System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
         this.layoutControl1.ResumeLayout(false);
         ((global::System.ComponentModel.ISupportInitialize)(this.LkpCostCenters.Properties)).EndInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.gridView2)).EndInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.ChkHideZeroRows.Properties)).EndInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.CboPreviousYear.Properties)).EndInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.gridLookUpEditPrevView)).EndInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.CboCurrentYear.Properties)).EndInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.gridLookUpEditCurrentView)).EndInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.CmbRootCategory.Properties)).EndInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.CmbStatementType.Properties)).EndInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.CmbLevel.Properties)).EndInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.GcMain)).EndInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.GvMain)).EndInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.Root)).EndInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.layoutControlItemTitle)).EndInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.layoutControlGroupFilters)).EndInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.layoutControlItemStatementType)).EndInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.layoutControlItemRootCategory)).EndInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.layoutControlItemCurrentYear)).EndInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.layoutControlItemPreviousYear)).EndInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.layoutControlItemHideZero)).EndInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.layoutControlItemLoad)).EndInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.layoutControlItemPrint)).EndInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.layoutControlItemExportPdf)).EndInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.layoutControlItemLevel)).EndInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.layoutControlItemExportExcel)).EndInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).EndInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.layoutControlItemReportInfo)).EndInit();
         ((global::System.ComponentModel.ISupportInitialize)(this.layoutControlItemGrid)).EndInit();
         this.ResumeLayout(false);
      }

      private void CmbStatementType_SelectedIndexChanged(object sender, global::System.EventArgs e) {
         LoadRootCategories();
         UpdateReportInfo();
      }

      private void CboCurrentYear_EditValueChanged(object sender, global::System.EventArgs e) {
         UpdateAsOfDateFromCurrentYearFromDatabase();
         FlushDeferredReportErrors();
      }

      private void CboPreviousYear_EditValueChanged(object sender, global::System.EventArgs e) {
         UpdatePreviousAsOfDateFromPreviousYear();
         FlushDeferredReportErrors();
      }

      private void ChkHideZeroRows_CheckedChanged(object sender, global::System.EventArgs e) {
         UpdateReportInfo();
      }

      private void CmbRootCategory_SelectedIndexChanged(object sender, global::System.EventArgs e) {
         if (!_useForcedRootCodes && CmbRootCategory.SelectedItem != null) {
            int rootCode = ParseFirstInt(CmbRootCategory.SelectedItem.ToString());
            if (rootCode > 0) {
               InitializeMaxLevelCombo(rootCode.ToString());
            } else {
               InitializeMaxLevelCombo();
            }
         }

         UpdateReportInfo();
         this.UpdateReportTitle();
      }

      private void CmbLevel_SelectedIndexChanged(object sender, global::System.EventArgs e) {
         _maxLevelFromRoot = ParseMaxLevelLabel(this.CmbLevel.Text);
         UpdateReportInfo();
      }
   }

}
