/*
 * Shows a catalog of disclosure reports as colored tiles in groups and opens the chosen report for
 * the active fiscal year, compared with the year before it. The first time the form is shown,
 * LoadData runs once through BeginInvoke. It works out the current and previous fiscal years and
 * their as-of dates, rebuilds the tile group list, and then renders that list into the tile
 * control. The fiscal years table is cached in a field and reused by every lookup helper until the
 * refresh button forces a reload. Each tile keeps its DisclosureTileItem in Tag, so a click sends
 * that item, together with the stored fiscal-year fields, to DisclosureReportLauncher.
 */
namespace RalveDor.AppForms.Home
{
    using App;
    using RalveDor;
    using RalveDor.AppForms.WpfNative;
    using RalveDor.AppReports.Accounts;
    using RalveDor.Classes;
    using RalveDor.Models;
    using DevExpress.XtraEditors;
    using MySql.Data.MySqlClient;
    using System;
    using System.ComponentModel;
    using System.Data;
    using System.Drawing;
    using System.Globalization;
    using System.Linq;
    using System.Windows.Forms;
    using MessageBox = RalveDor.MessageBox;
    using UiStrings = Localization2.UiStrings;

    /// <summary>
    /// The form keeps the fiscal-year context as fields so that every tile click opens its report
    /// against the same years and dates that the header label shows.
    /// </summary>
    public class FrmDisclosureCatalog : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Used for the cached fiscal years query and for the single-value fallback queries on end
        /// date and title.
        /// </summary>
        private readonly DatabaseAccess xClsDb = new DatabaseAccess();
        
        /// <summary>
        /// Stays null until LoadFiscalYearsTable first runs. A table with zero rows counts as not
        /// loaded, so the next lookup queries the database again.
        /// </summary>
        private DataTable _fiscalYearsTable;
        /// <summary>
        /// Created on first use and shared by every tile caption element. Because of that sharing
        /// it is disposed once, in the Disposed handler, and not per tile.
        /// </summary>
        private Font _tileCaptionFont;
        /// <summary>
        /// Guards against re-entrant loading, for example a refresh click arriving while a load is
        /// still running.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// Set by LoadCurrentFiscalYearInfo and passed unchanged to the launcher on every click. It
        /// stays 0 or below when no fiscal year can be found.
        /// </summary>
        private int _currentFiscalYearId;
        /// <summary>
        /// Null when no fiscal year ends before the current one. The launcher then gets no
        /// comparison year.
        /// </summary>
        private int? _previousFiscalYearId;
        private DateTime _currentAsOfDate;
        private DateTime? _previousAsOfDate;
        /// <summary>
        /// Cleared and refilled by BuildTileGroups on each load, so a refresh never adds duplicate
        /// groups.
        /// </summary>
        private readonly System.Collections.Generic.List<DisclosureTileGroup> _tileGroups = new System.Collections.Generic.List<DisclosureTileGroup>();
        /// <summary>
        /// Makes sure only the first Shown event schedules a load.
        /// </summary>
        private bool _initialized;

        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraEditors.PanelControl PnlTop;
        private DevExpress.XtraEditors.LabelControl LblTitle;
        private DevExpress.XtraEditors.LabelControl LblInfo;
        private DevExpress.XtraEditors.SimpleButton BtnRefresh;
        private System.Windows.Forms.Panel PnlMain;
        private DevExpress.XtraEditors.TileControl tileControlCatalog;

        #region Tile Definitions
        
        /// <summary>
        /// تعريف مجموعات وبلاطات الإفصاحات.
        /// كل بلاطة تحدد:
        /// - Code: الكود القياسي
        /// - Caption: الاسم بالعربي
        /// - Kind: نوع التقرير
        /// - IsIncomeStatement: هل هو قائمة دخل
        /// </summary>
        public class DisclosureTileGroup
        {
            public string GroupName { get; set; }
            public Color GroupColor { get; set; }
            /// <summary>
            /// The declared tiles of a group. BuildTileGroups fills this list and
            /// NormalizeTileGroup reads it.
            /// </summary>
            public System.Collections.Generic.List<DisclosureTileItem> Tiles { get; set; } = new System.Collections.Generic.List<DisclosureTileItem>();
            /// <summary>
            /// The filtered tiles that RenderTiles actually draws, rebuilt from Tiles by
            /// NormalizeTileGroup on every render.
            /// </summary>
            public System.Collections.Generic.List<DisclosureTileItem> TileItems { get; set; } = new System.Collections.Generic.List<DisclosureTileItem>();
        }

        /// <summary>
        /// A tile is kept for display only when it has a Definition or a Kind. Tiles with neither
        /// are dropped by NormalizeTileGroup.
        /// </summary>
        public class DisclosureTileItem
        {
            public string Code { get; set; }
            public string Caption { get; set; }
            /// <summary>
            /// التعريف الموحد للتقرير.
            /// إذا كان موجوداً يُستخدم مباشرة كما أعاده DisclosureCatalogHelper.GetByCode.
            /// </summary>
            public DisclosureDefinition Definition { get; set; }
            /// <summary>
            /// للتعريفات المؤقتة — يُستخدم فقط إذا كان Definition == null.
            /// </summary>
            public DisclosureReportKind? Kind { get; set; }
            /// <summary>
            /// Read only when a temporary definition is built from Kind.
            /// </summary>
            public bool IsIncomeStatement { get; set; }
        }

        #endregion

        /// <summary>
        /// Loading is tied to Shown rather than run in the constructor, so designer setup finishes
        /// and the form is visible before any database work starts.
        /// </summary>
        public FrmDisclosureCatalog()
        {
            this.InitializeComponent();
            this.Shown += this.FrmDisclosureCatalog_Shown;
            this.Disposed += this.FrmDisclosureCatalog_Disposed;
        }

        private void FrmDisclosureCatalog_Shown(object sender, EventArgs e)
        {
            // Shown can fire again for the same instance, and this flag keeps the load from
            // repeating.
            if (_initialized) return;
            _initialized = true;
            // BeginInvoke queues LoadData on the UI message loop, so it runs after the Shown
            // handler returns and the empty form has had a chance to paint.
            this.BeginInvoke(new Action(this.LoadData));
        }

        private void FrmDisclosureCatalog_Disposed(object sender, EventArgs e)
        {
            // Releases the lazily created caption font. The null check covers forms that were
            // closed before any tile was rendered.
            if (_tileCaptionFont != null)
            {
                _tileCaptionFont.Dispose();
                _tileCaptionFont = null;
            }
        }

        private void LoadData()
        {
            // A second call while loading returns at once instead of rebuilding tiles that are
            // already being built.
            if (_isLoading)
            {
                return;
            }
            _isLoading = true;
            this.UseWaitCursor = true;
            try
            {
                // Layout is suspended so that clearing and adding dozens of tiles does not
                // relayout after each one. The finally block resumes layout and clears the wait
                // cursor even if tile building throws.
                this.SuspendLayout();
                this.tileControlCatalog?.SuspendLayout();
                // This must run before BuildTileGroups and RenderTiles so the fiscal-year fields
                // are set before any tile can be clicked.
                this.LoadCurrentFiscalYearInfo();
                this.BuildTileGroups();
                this.RenderTiles();
            }
            finally
            {
                this.tileControlCatalog?.ResumeLayout();
                this.ResumeLayout();
                this.UseWaitCursor = false;
                _isLoading = false;
            }
        }

        private void LoadFiscalYearsTable(bool force = false)
        {
            // Returns the cached table unless force is set. An empty cached table is treated like
            // a missing one and queried again.
            if (!force && _fiscalYearsTable != null && _fiscalYearsTable.Rows.Count > 0)
            {
                return;
            }
            // The new table replaces the cached one only after GetData has filled it.
            DataTable table = new DataTable();
            xClsDb.GetData(UiStrings.FiscalYearsSelectSql(), null, table);
            _fiscalYearsTable = table;
        }

        DataRow GetFiscalYearRow(int fiscalYearId)
        {
            // Makes sure the cache is loaded, so this lookup and the helpers that call it all
            // search the same table.
            LoadFiscalYearsTable();
            if (_fiscalYearsTable == null)
            {
                return null;
            }
            // Returns the first row whose id matches, skipping rows with a null id. Returns null
            // when no row matches, and callers then fall back to a direct query.
            return _fiscalYearsTable.AsEnumerable().FirstOrDefault(row =>
                row[FldFiscalYears.fiscal_year_id] != DBNull.Value &&
                Convert.ToInt32(row[FldFiscalYears.fiscal_year_id]) == fiscalYearId);
        }

        private Font GetTileCaptionFont()
        {
            if (_tileCaptionFont == null)
            {
                // Falls back to the system message box font when the form has no font set.
                Font baseFont = this.Font ?? SystemFonts.MessageBoxFont;
                // The caption font is 10 pt bold in the family of the base font. One instance is
                // built and then returned on every later call.
                _tileCaptionFont = new Font(baseFont.FontFamily, 10, FontStyle.Bold, GraphicsUnit.Point);
            }
            return _tileCaptionFont;
        }

        private void LoadCurrentFiscalYearInfo()
        {
            try
            {
                LoadFiscalYearsTable();
                
                // Get active fiscal year
                _currentFiscalYearId = AppSettings2.Default.ActiveFiscalYearID;
                // The current year is chosen in order: the ActiveFiscalYearID setting, then the
                // first row of the cached table, then the first row of FiscalYear.GetAll. If all
                // three fail, the id stays at or below 0.
                if (_currentFiscalYearId <= 0 && _fiscalYearsTable != null && _fiscalYearsTable.Rows.Count > 0)
                {
                    // Takes the first row in whatever order the fiscal years query returns it.
                    _currentFiscalYearId = Convert.ToInt32(_fiscalYearsTable.Rows[0][FldFiscalYears.fiscal_year_id]);
                }
                if (_currentFiscalYearId <= 0)
                {
                    FiscalYear fiscalYear = new FiscalYear();
                    DataTable tbl = fiscalYear.GetAll();
                    if (tbl.Rows.Count > 0)
                    {
                        _currentFiscalYearId = Convert.ToInt32(tbl.Rows[0][FldFiscalYears.fiscal_year_id]);
                    }
                }

                // Find previous fiscal year (comparison)
                _previousFiscalYearId = GetPreviousFiscalYearId(_currentFiscalYearId);

                // Determine as-of date (year-end or current date)
                _currentAsOfDate = GetFiscalYearEndDate(_currentFiscalYearId) ?? DateTime.Now.Date;
                // A previous as-of date is looked up only when a previous year was found.
                // Otherwise it stays null.
                _previousAsOfDate = _previousFiscalYearId.HasValue ? GetFiscalYearEndDate(_previousFiscalYearId.Value) : default(DateTime?);
                
                // If as-of date is in the future, use today
                if (_currentAsOfDate > DateTime.Now.Date)
                {
                    // An end date in the future is clamped to today. For example, a year that ends
                    // at the close of December, viewed in June, is reported as of today's June
                    // date.
                    _currentAsOfDate = DateTime.Now.Date;
                }
                // The comparison date is clamped the same way.
                if (_previousAsOfDate.HasValue && _previousAsOfDate.Value > DateTime.Now.Date)
                {
                    _previousAsOfDate = DateTime.Now.Date;
                }

                // The title of the current year, or its id as text when no title is found.
                string currentFiscalYearText = GetFiscalYearDisplayText(_currentFiscalYearId);
                string previousFiscalYearText = _previousFiscalYearId.HasValue
                    ? GetFiscalYearDisplayText(_previousFiscalYearId.Value)
                    : RalveDor.AppForms.WpfNative.MelroliaTerms.NotAvailable;
                // Builds the header line from the current year, its as-of date and the comparison
                // year with its date. When no previous year exists, the comparison part shows only
                // the not-available text, with no as-of date after it.
                LblInfo.Text = RalveDor.AppForms.WpfNative.MelroliaTerms.CurrentFiscalYear + currentFiscalYearText + RalveDor.AppForms.WpfNative.MelroliaTerms.AsOf + RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDate(_currentAsOfDate)
                               + RalveDor.AppForms.WpfNative.MelroliaTerms.ComparisonFiscalYear + (previousFiscalYearText == RalveDor.AppForms.WpfNative.MelroliaTerms.NotAvailable
                                    ? RalveDor.AppForms.WpfNative.MelroliaTerms.NotAvailable : previousFiscalYearText + RalveDor.AppForms.WpfNative.MelroliaTerms.AsOf + (_previousAsOfDate?.ToString(MelroliaFormats.Date, CultureInfo.InvariantCulture)));
            }
            catch (Exception ex)
            {
                // A failure is logged with the current year id and shown to the user. Fields that
                // were assigned before the failure keep their values and are used by later clicks.
                MelroliaErrorHandling.TryLogException(ex,
                    MelroliaErrorCategory.Accounting,
                    "FrmDisclosureCatalog.LoadCurrentFiscalYearInfo",
                    nameof(FrmDisclosureCatalog),
                    null,
                    MelroliaTerms.FailedToLoadFiscalYearInfo,
                    null,
                    null,
                    _currentFiscalYearId.ToString(),
                    MelroliaErrorSeverity.Error);
                MessageBox.Show(
                    MelroliaTerms.FailedToLoadFiscalYearInfo,
                    MelroliaTerms.ProgramErrorTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// البحث عن السنة المالية السابقة (للمقارنة):
        /// السنة ذات أكبر تاريخ نهاية يسبق تاريخ نهاية السنة الحالية.
        /// </summary>
        private int? GetPreviousFiscalYearId(int currentYearId)
        {
            // The previous year is the row with the latest end date that falls strictly before the
            // current year's end date.
            LoadFiscalYearsTable();
            if (_fiscalYearsTable == null || _fiscalYearsTable.Rows.Count == 0)
            {
                return null;
            }

            DataRow current = _fiscalYearsTable.AsEnumerable().FirstOrDefault(row =>
                row[FldFiscalYears.fiscal_year_id] != DBNull.Value &&
                Convert.ToInt32(row[FldFiscalYears.fiscal_year_id]) == currentYearId);
            // Returns null when the current id is missing from the table or has no end date. This
            // covers the id-0 case in which no year was found.
            if (current == null || current[FldFiscalYears.end_date] == DBNull.Value)
            {
                return null;
            }
            DateTime currentEnd = Convert.ToDateTime(current[FldFiscalYears.end_date]).Date;

            // Rows with a null id or null end date are left out. With end dates E1 < E2 < E3 and a
            // current year ending at E3, E1 and E2 qualify and E2 is chosen. A row that also ends
            // at E3 is excluded by the strict comparison. Ties on the same date keep table order
            // because OrderByDescending is stable.
            DataRow previous = _fiscalYearsTable.AsEnumerable()
                .Where(row =>
                    row[FldFiscalYears.end_date] != DBNull.Value &&
                    row[FldFiscalYears.fiscal_year_id] != DBNull.Value &&
                    Convert.ToDateTime(row[FldFiscalYears.end_date]).Date < currentEnd)
                .OrderByDescending(row => Convert.ToDateTime(row[FldFiscalYears.end_date]).Date)
                .FirstOrDefault();

            return previous == null
                ? (int?)null
                : Convert.ToInt32(previous[FldFiscalYears.fiscal_year_id]);
        }

        /// <summary>
        /// Get fiscal year end date.
        /// </summary>
        private DateTime? GetFiscalYearEndDate(int fiscalYearId)
        {
            // The cached row is tried first. A missing row, or a row with a null end date, falls
            // through to a direct query.
            DataRow row = GetFiscalYearRow(fiscalYearId);
            if (row != null && row[FldFiscalYears.end_date] != DBNull.Value)
            {
                return Convert.ToDateTime(row[FldFiscalYears.end_date]).Date;
            }

            // The id is passed as a typed MySQL parameter rather than joined into the SQL text.
            object result = xClsDb.ExecuteScalar(
                "SELECT end_date FROM FiscalYears WHERE fiscal_year_id = @FiscalYearID",
                new MySqlParameter("@FiscalYearID", MySqlDbType.Int32) { Value = fiscalYearId });
            // Null when the query returns no row or a null end date. The caller then uses today.
            return result != null && result != DBNull.Value ? Convert.ToDateTime(result).Date : default(DateTime?);
        }

        /// <summary>
        /// Get fiscal year text (name or dates).
        /// </summary>
        private string GetFiscalYearDisplayText(int fiscalYearId)
        {
            // The title is used only when the cached table has a title column and a non-null value
            // in it.
            DataRow row = GetFiscalYearRow(fiscalYearId);
            if (row != null && row.Table.Columns.Contains(FldFiscalYears.title) && row[FldFiscalYears.title] != DBNull.Value)
            {
                return row[FldFiscalYears.title].ToString();
            }

            object result = xClsDb.ExecuteScalar(
                "SELECT title FROM FiscalYears WHERE fiscal_year_id = @FiscalYearID",
                new MySqlParameter("@FiscalYearID", MySqlDbType.Int32) { Value = fiscalYearId });
            // When no title exists anywhere, the numeric id is shown instead. For example, id 7
            // shows as "7".
            return result != null && result != DBNull.Value ? result.ToString() : fiscalYearId.ToString();
        }

        private void BtnRefresh_Click(object sender, EventArgs e)
        {
            // Forcing the reload first means the LoadFiscalYearsTable call inside LoadData finds a
            // fresh, filled cache and reuses it. The message appears only after LoadData returns.
            LoadFiscalYearsTable(force: true);
            LoadData();
            MessageBox.Show(
                RalveDor.AppForms.WpfNative.MelroliaTerms.DisclosuresRefreshMessage,
                RalveDor.AppForms.WpfNative.MelroliaTerms.ReportAssistantTitle,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        private void BuildTileGroups()
        {
            // Clearing first keeps repeated loads from stacking copies of the groups.
            _tileGroups.Clear();

            // In the first group each tile looks up its Definition with the same code it displays.
            // GetByCode may return null, and NormalizeTileGroup then drops that tile because it
            // has no Kind.
            _tileGroups.Add(new DisclosureTileGroup
            {
                GroupName = UiStrings.CatalogGroup1Name(),
                GroupColor = Color.FromArgb(52, 73, 94),
                Tiles = new System.Collections.Generic.List<DisclosureTileItem>
                {
                    new DisclosureTileItem { Code = UiStrings.CatalogGroup1Code1(), Caption = UiStrings.CatalogGroup1Caption1(), Definition = DisclosureCatalogHelper.GetByCode(UiStrings.CatalogGroup1Code1()) },
                    new DisclosureTileItem { Code = UiStrings.CatalogGroup1Code2(), Caption = UiStrings.CatalogGroup1Caption2(), Definition = DisclosureCatalogHelper.GetByCode(UiStrings.CatalogGroup1Code2()) },
                    new DisclosureTileItem { Code = UiStrings.CatalogGroup1Code3(), Caption = UiStrings.CatalogGroup1Caption3(), Definition = DisclosureCatalogHelper.GetByCode(UiStrings.CatalogGroup1Code3()) },
                    new DisclosureTileItem { Code = UiStrings.CatalogGroup1Code4(), Caption = UiStrings.CatalogGroup1Caption4(), Definition = DisclosureCatalogHelper.GetByCode(UiStrings.CatalogGroup1Code4()) },
                    new DisclosureTileItem { Code = UiStrings.CatalogGroup1Code5(), Caption = UiStrings.CatalogGroup1Caption5(), Definition = DisclosureCatalogHelper.GetByCode(UiStrings.CatalogGroup1Code5()) },
                    new DisclosureTileItem { Code = UiStrings.CatalogGroup1Code6(), Caption = UiStrings.CatalogGroup1Caption6(), Definition = DisclosureCatalogHelper.GetByCode(UiStrings.CatalogGroup1Code6()) },
                    new DisclosureTileItem { Code = UiStrings.CatalogGroup1Code7(), Caption = UiStrings.CatalogGroup1Caption7(), Definition = DisclosureCatalogHelper.GetByCode(UiStrings.CatalogGroup1Code7()) },
                    new DisclosureTileItem { Code = UiStrings.CatalogGroup1Code8(), Caption = UiStrings.CatalogGroup1Caption8(), Definition = DisclosureCatalogHelper.GetByCode(UiStrings.CatalogGroup1Code8()) },
                    new DisclosureTileItem { Code = UiStrings.CatalogGroup1Code9(), Caption = UiStrings.CatalogGroup1Caption9(), Definition = DisclosureCatalogHelper.GetByCode(UiStrings.CatalogGroup1Code9()) },
                    new DisclosureTileItem { Code = UiStrings.CatalogGroup1Code10(), Caption = UiStrings.CatalogGroup1Caption10(), Definition = DisclosureCatalogHelper.GetByCode(UiStrings.CatalogGroup1Code10()) },
                    new DisclosureTileItem { Code = UiStrings.CatalogGroup1Code11(), Caption = UiStrings.CatalogGroup1Caption11(), Definition = DisclosureCatalogHelper.GetByCode(UiStrings.CatalogGroup1Code11()) }
                }
            });

            _tileGroups.Add(new DisclosureTileGroup
            {
                GroupName = UiStrings.CatalogGroup2Name(),
                GroupColor = Color.FromArgb(192, 57, 43),
                Tiles = new System.Collections.Generic.List<DisclosureTileItem>
                {
                    new DisclosureTileItem { Code = UiStrings.CatalogGroup2Code1(), Caption = UiStrings.CatalogGroup2Caption1(), Definition = DisclosureCatalogHelper.GetByCode(UiStrings.CatalogGroup2Code1()) },
                    new DisclosureTileItem { Code = UiStrings.CatalogGroup2Code2(), Caption = UiStrings.CatalogGroup2Caption2(), Definition = DisclosureCatalogHelper.GetByCode(UiStrings.CatalogGroup2Code2()) },
                    new DisclosureTileItem { Code = UiStrings.CatalogGroup2Code3(), Caption = UiStrings.CatalogGroup2Caption3(), Definition = DisclosureCatalogHelper.GetByCode(UiStrings.CatalogGroup2Code3()) }
                }
            });

            _tileGroups.Add(new DisclosureTileGroup
            {
                GroupName = UiStrings.CatalogGroup3Name(),
                GroupColor = Color.FromArgb(39, 174, 96),
                Tiles = new System.Collections.Generic.List<DisclosureTileItem>
                {
                    new DisclosureTileItem { Code = UiStrings.CatalogGroup3Code1(), Caption = UiStrings.CatalogGroup3Caption1(), Definition = DisclosureCatalogHelper.GetByCode(UiStrings.CatalogGroup3Code1()) },
                    new DisclosureTileItem { Code = UiStrings.CatalogGroup3Code2(), Caption = UiStrings.CatalogGroup3Caption2(), Definition = DisclosureCatalogHelper.GetByCode(UiStrings.CatalogGroup3Code2()) },
                    new DisclosureTileItem { Code = UiStrings.CatalogGroup3Code3(), Caption = UiStrings.CatalogGroup3Caption3(), Definition = DisclosureCatalogHelper.GetByCode(UiStrings.CatalogGroup3Code3()) },
                    new DisclosureTileItem { Code = UiStrings.CatalogGroup3Code4(), Caption = UiStrings.CatalogGroup3Caption4(), Definition = DisclosureCatalogHelper.GetByCode(UiStrings.CatalogGroup3Code4()) },
                    new DisclosureTileItem { Code = UiStrings.CatalogGroup3Code5(), Caption = UiStrings.CatalogGroup3Caption5(), Definition = DisclosureCatalogHelper.GetByCode(UiStrings.CatalogGroup3Code5()) },
                    new DisclosureTileItem { Code = UiStrings.CatalogGroup3Code6(), Caption = UiStrings.CatalogGroup3Caption6(), Definition = DisclosureCatalogHelper.GetByCode(UiStrings.CatalogGroup3Code6()) }
                }
            });

            _tileGroups.Add(new DisclosureTileGroup
            {
                GroupName = UiStrings.CatalogGroup4Name(),
                GroupColor = Color.FromArgb(155, 89, 182),
                Tiles = new System.Collections.Generic.List<DisclosureTileItem>
                {
                    new DisclosureTileItem { Code = UiStrings.CatalogGroup4Code1(), Caption = UiStrings.CatalogGroup4Caption1(), Definition = DisclosureCatalogHelper.GetByCode(UiStrings.CatalogGroup4Code1()) },
                    new DisclosureTileItem { Code = UiStrings.CatalogGroup4Code2(), Caption = UiStrings.CatalogGroup4Caption2(), Definition = DisclosureCatalogHelper.GetByCode(UiStrings.CatalogGroup4Code2()) },
                    new DisclosureTileItem { Code = UiStrings.CatalogGroup4Code3(), Caption = UiStrings.CatalogGroup4Caption3(), Definition = DisclosureCatalogHelper.GetByCode(UiStrings.CatalogGroup4Code3()) },
                    new DisclosureTileItem { Code = UiStrings.CatalogGroup4Code4(), Caption = UiStrings.CatalogGroup4Caption4(), Definition = DisclosureCatalogHelper.GetByCode(UiStrings.CatalogGroup4Code4()) },
                    new DisclosureTileItem { Code = UiStrings.CatalogGroup4Code5(), Caption = UiStrings.CatalogGroup4Caption5(), Definition = DisclosureCatalogHelper.GetByCode(UiStrings.CatalogGroup4Code5()) }
                }
            });

            // Here the first tile's definition is looked up with a separate lookup code, not the
            // displayed code. The two aging tiles have no Definition and carry only a Kind, so
            // they are opened through a temporary definition.
            _tileGroups.Add(new DisclosureTileGroup
            {
                GroupName = UiStrings.CatalogGroup5Name(),
                GroupColor = Color.FromArgb(241, 196, 15),
                Tiles = new System.Collections.Generic.List<DisclosureTileItem>
                {
                    new DisclosureTileItem { Code = UiStrings.CatalogGroup5Code1(), Caption = UiStrings.CatalogGroup5Caption1(), Definition = DisclosureCatalogHelper.GetByCode(UiStrings.CatalogGroup5LookupCode1()) },
                    new DisclosureTileItem { Code = UiStrings.CatalogGroup5Code2(), Caption = UiStrings.CatalogGroup5Caption2(), Kind = DisclosureReportKind.AgingReceivables, IsIncomeStatement = false },
                    new DisclosureTileItem { Code = UiStrings.CatalogGroup5Code3(), Caption = UiStrings.CatalogGroup5Caption3(), Kind = DisclosureReportKind.AgingPayables, IsIncomeStatement = false }
                }
            });
        }

        private void RenderTiles()
        {
            // Returns quietly if the designer control was never created.
            if (this.tileControlCatalog == null)
            return;

            // Groups are rebuilt from scratch on every render, so the control always matches
            // _tileGroups.
            this.tileControlCatalog.Groups.Clear();
            
            foreach (DisclosureTileGroup group in _tileGroups)
            {
                // Normalization runs before the tile group is created, so TileItems holds only
                // tiles that can be opened.
                NormalizeTileGroup(group);
                var tileGroup = new DevExpress.XtraEditors.TileGroup
                {
                    Name = "tg_" + group.GroupName,
                    Text = group.GroupName
                };
                
                // The group is added to the control before its items are added.
                this.tileControlCatalog.Groups.Add(tileGroup);
                
                // Iterates TileItems, the filtered list, not the declared Tiles.
                foreach (var tiles in group.TileItems)
                {
                    var tileItem = CreateTileItem(tiles, group.GroupColor);
                    tileGroup.Items.Add(tileItem);
                }
            }
        }

        private void NormalizeTileGroup(DisclosureTileGroup group)
        {
            // A null group is skipped. Its TileItems list is left untouched.
            if (group == null)
            {
                return;
            }
            // Clearing keeps repeated renders from appending the same tiles twice.
            group.TileItems.Clear();
            foreach (DisclosureTileItem tile in group.Tiles)
            {
                // Tiles without either a definition or a kind are skipped because a click would
                // have nothing to open.
                if (tile.Definition == null && !tile.Kind.HasValue)
                {
                    continue;
                }
                // بناء Definition مؤقتة لتقرير البنود الجذرية عند غيابها
                if (tile.Definition == null && tile.Kind == DisclosureReportKind.RootComparison)
                {
                    // The built definition is stored on the tile itself, so later clicks take the
                    // Definition branch of OpenDisclosureReport. Drill-down is off, and zero rows
                    // are hidden by default.
                    tile.Definition = new RalveDor.AppReports.Accounts.DisclosureDefinition
                    {
                        Code = tile.Code,
                        Name = tile.Caption,
                        Kind = tile.Kind.GetValueOrDefault(DisclosureReportKind.GroupComparison),
                        IsIncomeStatement = tile.IsIncomeStatement,
                        AllowDrillDown = false,
                        HideZeroRowsDefault = true
                    };
                }
                // Tiles that already have a definition, and tiles that have only a Kind, are both
                // added here.
                group.TileItems.Add(tile);
            }
        }

        private TileItem CreateTileItem(DisclosureTileItem tile, Color groupColor)
        {
            var item = new TileItem();
            // Tag holds the source item, and that is the only link the click handler uses to find
            // the report.
            item.Tag = tile;
            // Tile names come from the item code, so two tiles with the same code get the same
            // name.
            item.Name = "tileItem_" + tile.Code;
            item.ItemSize = TileItemSize.Medium;
            item.Checked = false;
            
            // The group color fills every tile in the group. DevExpress applies BackColor only
            // when UseBackColor is also set.
            item.AppearanceItem.Normal.BackColor = groupColor;
            item.AppearanceItem.Normal.Options.UseBackColor = true;
            
            var element = new TileItemElement();
            element.Text = tile.Caption;
            element.TextAlignment = TileItemContentAlignment.MiddleCenter;
            // Every element shares the one cached font instance.
            element.Appearance.Normal.Font = GetTileCaptionFont();
            element.Appearance.Normal.ForeColor = Color.White;
            element.Appearance.Normal.Options.UseFont = true;
            element.Appearance.Normal.Options.UseForeColor = true;
            item.Elements.Add(element);
            
            // Each tile gets its own subscription to the same handler, which reads that tile's
            // Tag.
            item.ItemClick += TileItem_ItemClick;
            return item;
        }

        private void TileItem_ItemClick(object sender, DevExpress.XtraEditors.TileItemEventArgs e)
        {
            try
            {
                // A tile whose Tag is missing or of another type is ignored without any message.
                var item = e.Item?.Tag as DisclosureTileItem;
                if (item != null)
                {
                    OpenDisclosureReport(item);
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown while opening the report is logged with the tile's code and
                // then shown to the user, so it does not reach the message loop.
                MelroliaErrorHandling.TryLogException(ex,
                    MelroliaErrorCategory.Accounting,
                    "FrmDisclosureCatalog.TileItem_ItemClick",
                    nameof(FrmDisclosureCatalog),
                    null,
                    MelroliaTerms.InvalidPointerCanvasTile,
                    null,
                    null,
                    (e.Item?.Tag as DisclosureTileItem)?.Code,
                    MelroliaErrorSeverity.Error);
                MessageBox.Show(
                    MelroliaTerms.InvalidPointerCanvasTile,
                    MelroliaTerms.ProgramErrorTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private void OpenDisclosureReport(DisclosureTileItem item)
        {
            // A stored definition is always preferred. A tile with only a Kind gets a new
            // temporary definition on each click.
            if (item.Definition != null)
            {
                // التعريف الموحد من DisclosureCatalogHelper.GetByCode
                DisclosureReportLauncher.OpenDisclosure(
                    item.Definition,
                    _currentFiscalYearId,
                    _previousFiscalYearId,
                    _currentAsOfDate,
                    _previousAsOfDate,
                    false,
                    this);
            }
            else if (item.Kind.HasValue)
            {
                // تعريف مؤقت فقط إذا لم يُحدد Definition الموحد
                DisclosureReportLauncher.OpenDisclosure(
                    new RalveDor.AppReports.Accounts.DisclosureDefinition
                    {
                        Code = item.Code,
                        Name = item.Caption,
                        Kind = item.Kind.Value,
                        IsIncomeStatement = item.IsIncomeStatement,
                        AllowDrillDown = false,
                        HideZeroRowsDefault = true
                    },
                    _currentFiscalYearId,
                    _previousFiscalYearId,
                    _currentAsOfDate,
                    _previousAsOfDate,
                    false,
                    this);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Only designer components are disposed here. The caption font is released by the
            // Disposed handler.
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The top panel holds the title docked right, with the info label and refresh button
        /// docked left. The main panel fills the rest and hosts the right-to-left tile control with
        /// dragging turned off.
        /// </summary>
        private void InitializeComponent()
        {
            this.PnlTop = new DevExpress.XtraEditors.PanelControl();
            this.LblInfo = new DevExpress.XtraEditors.LabelControl();
            this.LblTitle = new DevExpress.XtraEditors.LabelControl();
            this.BtnRefresh = new DevExpress.XtraEditors.SimpleButton();
            this.PnlMain = new System.Windows.Forms.Panel();
            this.tileControlCatalog = new DevExpress.XtraEditors.TileControl();
            ((System.ComponentModel.ISupportInitialize)(this.PnlTop)).BeginInit();
            this.PnlTop.SuspendLayout();
            this.PnlMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // PnlTop
            // 
            this.PnlTop.Appearance.BackColor = Color.White;
            this.PnlTop.Appearance.Options.UseBackColor = true;
            this.PnlTop.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.PnlTop.Controls.Add(this.LblInfo);
            this.PnlTop.Controls.Add(this.LblTitle);
            this.PnlTop.Controls.Add(this.BtnRefresh);
            this.PnlTop.Dock = DockStyle.Top;
            this.PnlTop.Location = new Point(0, 0);
            this.PnlTop.Name = nameof(PnlTop);
            this.PnlTop.Size = new Size(1100, 70);
            this.PnlTop.TabIndex = 0;
            // 
            // LblInfo
            // 
            this.LblInfo.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            this.LblInfo.Appearance.ForeColor = Color.DimGray;
            this.LblInfo.Appearance.Options.UseFont = true;
            this.LblInfo.Appearance.Options.UseForeColor = true;
            this.LblInfo.Appearance.Options.UseTextOptions = true;
            this.LblInfo.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            this.LblInfo.AutoSizeMode = LabelAutoSizeMode.None;
            this.LblInfo.Dock = DockStyle.Left;
            this.LblInfo.Location = new Point(60, 0);
            this.LblInfo.Name = nameof(LblInfo);
            this.LblInfo.Padding = new Padding(10, 0, 0, 0);
            this.LblInfo.Size = new Size(474, 70);
            this.LblInfo.TabIndex = 1;
            this.LblInfo.Text = UiStrings.CatalogInfoText();
            // 
            // LblTitle
            // 
            this.LblTitle.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 16F, FontStyle.Bold);
            this.LblTitle.Appearance.ForeColor = Color.FromArgb(52, 73, 94);
            this.LblTitle.Appearance.Options.UseFont = true;
            this.LblTitle.Appearance.Options.UseForeColor = true;
            this.LblTitle.AutoSizeMode = LabelAutoSizeMode.None;
            this.LblTitle.Dock = DockStyle.Right;
            this.LblTitle.Location = new Point(571, 0);
            this.LblTitle.Name = nameof(LblTitle);
            this.LblTitle.Size = new Size(529, 70);
            this.LblTitle.TabIndex = 0;
            this.LblTitle.Text = UiStrings.CatalogTitleText();
            // 
            // BtnRefresh
            // 
            this.BtnRefresh.AutoSize = true;
            this.BtnRefresh.AutoWidthInLayoutControl = true;
            this.BtnRefresh.Dock = DockStyle.Left;
            this.BtnRefresh.ImageOptions.SvgImage = ImageResources.Refresh;
            this.BtnRefresh.Location = new Point(0, 0);
            this.BtnRefresh.Name = nameof(BtnRefresh);
            this.BtnRefresh.Padding = new Padding(10, 0, 10, 0);
            this.BtnRefresh.Size = new Size(60, 70);
            this.BtnRefresh.TabIndex = 2;
            this.BtnRefresh.Click += this.BtnRefresh_Click;
            // 
            // PnlMain
            // 
            this.PnlMain.BackColor = Color.White;
            this.PnlMain.Controls.Add(this.tileControlCatalog);
            this.PnlMain.Dock = DockStyle.Fill;
            this.PnlMain.Location = new Point(0, 70);
            this.PnlMain.Name = nameof(PnlMain);
            this.PnlMain.Padding = new Padding(10);
            this.PnlMain.Size = new Size(1100, 530);
            this.PnlMain.TabIndex = 1;
            // 
            // tileControlCatalog
            // 
            this.tileControlCatalog.AllowDrag = false;
            this.tileControlCatalog.AppearanceItem.Normal.Font = new Font(UiStrings.DefaultFontFamily(), 10F, FontStyle.Bold);
            this.tileControlCatalog.AppearanceItem.Normal.Options.UseFont = true;
            this.tileControlCatalog.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Default;
            this.tileControlCatalog.Dock = DockStyle.Fill;
            this.tileControlCatalog.IndentBetweenGroups = 20;
            this.tileControlCatalog.IndentBetweenItems = 10;
            this.tileControlCatalog.ItemBorderVisibility = TileItemBorderVisibility.Never;
            this.tileControlCatalog.ItemSize = 130;
            this.tileControlCatalog.Location = new Point(10, 10);
            this.tileControlCatalog.Name = nameof(tileControlCatalog);
            this.tileControlCatalog.RightToLeft = RightToLeft.Yes;
            this.tileControlCatalog.Size = new Size(1080, 510);
            this.tileControlCatalog.TabIndex = 0;
            this.tileControlCatalog.Text = nameof(tileControlCatalog);
            // 
            // FrmDisclosureCatalog
            // 
            this.AutoScaleDimensions = new SizeF(7F, 14F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(1100, 600);
            this.Controls.Add(this.PnlMain);
            this.Controls.Add(this.PnlTop);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Name = nameof(FrmDisclosureCatalog);
            this.RightToLeft = RightToLeft.Yes;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = UiStrings.CatalogFormText();
            ((System.ComponentModel.ISupportInitialize)(this.PnlTop)).EndInit();
            this.PnlTop.ResumeLayout(false);
            this.PnlTop.PerformLayout();
            this.PnlMain.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
