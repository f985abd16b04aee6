/*
 * Looks up items by barcode, item code or name words, then shows the chosen items' variants and
 * per-store stock. SearchAsync reads the three edits, runs one parameterized query on a worker
 * thread through SearchMatchesAsync, and binds the matches grid. The distinct positive item ids
 * from the matches go to LoadItemDetailsAsync, which fills the header labels and loads variants
 * and stock in that order. The form keeps the three result tables in fields, and
 * RefreshSelectedVariantStores filters the stock table in memory whenever the focused variant or
 * the hide-zero box changes. Double-clicking a match reloads details for that single item.
 */
using RalveDor.AppClasses.Items.Measure;
using RalveDor.Classes;
using RalveDor.Models;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using UiStrings = Localization2.UiStrings;
using MessageTexts = Messages.MessageTexts;

namespace RalveDor.AppForms.Items
{
    public partial class FrmItemSearch : XtraForm
    {
        /// <summary>
        /// Variant rows for the loaded items; they feed gcVariants, and the focused row picks which
        /// stock rows are shown.
        /// </summary>
        private DataTable dtVariants;
        /// <summary>
        /// Stock rows for every loaded item and variant, fetched once per load and filtered in
        /// memory rather than queried again per variant.
        /// </summary>
        private DataTable dtStoresAll;
        private DataTable dtMatches;
        /// <summary>
        /// Token source for the current search; each new search cancels the previous one before
        /// making its own.
        /// </summary>
        private CancellationTokenSource _cts;

        private readonly DatabaseAccess xClsDb = new DatabaseAccess();

        /// <summary>
        /// InitializeComponent has to run first because InitializeUi configures and hooks the
        /// controls it creates.
        /// </summary>
        public FrmItemSearch()
        {
            InitializeComponent();
            InitializeUi();
        }

        /// <summary>
        /// Starts every opening from a blank state with the cursor in the barcode box.
        /// </summary>
        private void FrmItemSearch_Load(object sender, EventArgs e)
        {
            ClearForNewSearch();
            txtBarcode.Focus();
        }

        /// <summary>
        /// Sets the grids to read-only, wires the buttons, Enter key, focus, checkbox and
        /// double-click events, and turns on right-to-left layout; the async lambdas await handlers
        /// that catch their own errors.
        /// </summary>
        private void InitializeUi()
        {
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            KeyPreview = true;

            gvVariants.OptionsBehavior.Editable = false;
            gvVariants.OptionsView.ShowGroupPanel = false;
            gvVariants.OptionsView.ShowIndicator = false;
            gvVariants.OptionsView.ColumnAutoWidth = false;
            gvVariants.OptionsView.RowAutoHeight = true;

            gvStores.OptionsBehavior.Editable = false;
            gvStores.OptionsView.ShowGroupPanel = false;
            gvStores.OptionsView.ShowIndicator = false;
            gvStores.OptionsView.ColumnAutoWidth = false;

            gvMatches.OptionsBehavior.Editable = false;
            gvMatches.OptionsView.ShowGroupPanel = false;
            gvMatches.OptionsView.ShowIndicator = false;
            gvMatches.OptionsView.ColumnAutoWidth = false;

            btnSearch.Click += async (s, e) => await SearchAsync();
            btnClear.Click += (s, e) => ClearForNewSearch();

            // All three search boxes share one handler, so Enter in any of them starts the same
            // search over all three values.
            txtBarcode.KeyDown += async (_, e) => await TextBox_KeyDown(e);
            txtItemCode.KeyDown += async (_, e) => await TextBox_KeyDown(e);
            txtItemName.KeyDown += async (_, e) => await TextBox_KeyDown(e);

            gvVariants.FocusedRowChanged += GvVariants_FocusedRowChanged;
            // Toggling hide-zero only re-filters the stored stock table; nothing is read from the
            // database.
            chkHideZero.CheckedChanged += (s, e) => RefreshSelectedVariantStores();
            gvMatches.DoubleClick += async (s, e) => await SelectMatchAsync();
        }

        /// <summary>
        /// Resets inputs, labels, status, the three tables and all grid sources so no rows from an
        /// earlier search stay visible, and shows the matches panel again.
        /// </summary>
        private void ClearForNewSearch()
        {
            txtBarcode.Text = UiStrings.EmptyValueText();
            txtItemCode.Text = UiStrings.EmptyValueText();
            txtItemName.Text = UiStrings.EmptyValueText();

            lblItemID.Text = UiStrings.UnknownPlaceholder();
            lblItemCode.Text = UiStrings.UnknownPlaceholder();
            lblItemName.Text = UiStrings.UnknownPlaceholder();
            lblCategory.Text = UiStrings.UnknownPlaceholder();
            lblStatus.Text = UiStrings.ReadyForSearch();
            lblStatus.Appearance.ForeColor = Color.DimGray;

            dtVariants = null;
            dtStoresAll = null;
            dtMatches = null;
            gcVariants.DataSource = null;
            gcStores.DataSource = null;
            gcMatches.DataSource = null;
            pnlMatches.Visible = true;
            txtBarcode.Focus();
        }

        /// <summary>
        /// Status is green by default; pass false for a red failure message.
        /// </summary>
        private void SetStatus(string message, bool good = true)
        {
            lblStatus.Text = message;
            lblStatus.Appearance.ForeColor = good ? Color.ForestGreen : Color.DarkRed;
        }

        /// <summary>
        /// Disables the inputs and buttons while work runs and shows the progress bar at a fixed
        /// 70, not real progress; busy false puts it back to 0 and hidden.
        /// </summary>
        private void SetBusy(bool busy)
        {
            btnSearch.Enabled = !busy;
            btnClear.Enabled = !busy;
            txtBarcode.Enabled = !busy;
            txtItemCode.Enabled = !busy;
            txtItemName.Enabled = !busy;
            pbWork.Visible = busy;
            pbWork.EditValue = busy ? 70 : 0;
        }

        /// <summary>
        /// Maps null, whitespace and the listed placeholder or caption texts (compared
        /// case-insensitively after trimming) to EmptyValueText, so a field still showing one of
        /// those texts counts as no input; other values come back trimmed.
        /// </summary>
        private static string CleanValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return UiStrings.EmptyValueText();

            value = value.Trim();

            if (value.Equals(UiStrings.NullText(), StringComparison.OrdinalIgnoreCase) ||
                value.Equals(UiStrings.NameInputNullText(), StringComparison.OrdinalIgnoreCase) ||
                value.Equals(UiStrings.SearchButtonText(), StringComparison.OrdinalIgnoreCase))
                return UiStrings.EmptyValueText();

            return value;
        }

        /// <summary>
        /// Folds Arabic letter variants so different spellings match: alef with hamza above, hamza
        /// below or madda become bare alef, ta marbuta becomes ha, and alef maqsura becomes ya. For
        /// example "أحمد" becomes "احمد".
        /// </summary>
        private static string NormalizeArabicForSearch(string value)
        {
            if (string.IsNullOrEmpty(value))
                return UiStrings.EmptyValueText();

            return value
                .Replace('أ', 'ا')
                .Replace('إ', 'ا')
                .Replace('آ', 'ا')
                .Replace('ة', 'ه')
                .Replace('ى', 'ي');
        }

        /// <summary>
        /// Entry point for the Search button and the Enter key; cancelling the old token first
        /// means a slower earlier search ends in the swallowed OperationCanceledException instead
        /// of overwriting newer results.
        /// </summary>
        private async Task SearchAsync()
        {
            _cts?.Cancel();
            _cts = new CancellationTokenSource();

            string barcode = CleanValue(txtBarcode.Text);
            string itemCode = CleanValue(txtItemCode.Text);
            string name = CleanValue(txtItemName.Text);

            // All three criteria empty after cleaning stops here, before any query or busy state.
            if (string.IsNullOrWhiteSpace(barcode) && string.IsNullOrWhiteSpace(itemCode) && string.IsNullOrWhiteSpace(name))
            {
                SetStatus(MessageTexts.EnterSearchCriteria(), false);
                return;
            }

            SetBusy(true);

            try
            {
                dtMatches = await SearchMatchesAsync(barcode, itemCode, name, _cts.Token);

                // With no matches the panel is hidden and details are not loaded, so any earlier
                // variant grid is left as it was.
                if (dtMatches.Rows.Count == 0)
                {
                    pnlMatches.Visible = false;
                    SetStatus(MessageTexts.NoResultsFound(), false);
                    return;
                }

                gcMatches.DataSource = dtMatches;
                ShowMatchesColumns();
                // The match list is shown only when there is more than one match; a single match
                // goes straight to its details.
                pnlMatches.Visible = dtMatches.Rows.Count > 1;

                // Rows with a missing or unparsable id give 0 and are dropped, and repeated ids
                // collapse; match ids 5, 5, 0, 7 give [5, 7].
                int[] itemIds = dtMatches.AsEnumerable()
                    .Select(GetItemId)
                    .Where(id => id > 0)
                    .Distinct()
                    .ToArray();

                // The match-count message replaces the status LoadItemDetailsAsync set, and only
                // when loading succeeded; on failure its own error text stays.
                if (await LoadItemDetailsAsync(itemIds))
                    SetStatus(dtMatches.Rows.Count > 1 ? string.Format(MessageTexts.MatchCountFormat(), dtMatches.Rows.Count) : MessageTexts.ItemFound());
            }
            catch (OperationCanceledException)
            {
                // User started a new search.
            }
            catch (Exception ex)
            {
                // Unexpected errors are logged and shown as a red status; the finally block still
                // re-enables the inputs.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory, MessageTexts.SearchErrorMessage(), UiStrings.ItemSearchFormName(), null, MessageTexts.SearchErrorContext(), null, null, null, MelroliaErrorSeverity.Error);
                SetStatus(UiStrings.SearchFailed(), false);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Runs on the thread pool; the token is checked once at the start and given to Task.Run,
        /// but the database call itself is not handed the token, so a started query runs to its
        /// end.
        /// </summary>
        private Task<DataTable> SearchMatchesAsync(string barcode, string itemCode, string name, CancellationToken ct)
        {
            return Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();

                // Cleans again inside the task so the method gives the same result whether it is
                // passed raw or already cleaned text.
                barcode = CleanValue(barcode);
                itemCode = CleanValue(itemCode);
                name = CleanValue(name);

                List<MySqlParameter> prms = new List<MySqlParameter>();
                List<string> sqlParts = new List<string>();

                // Barcode and item code each add an exact and a wildcard-wrapped parameter plus
                // one condition fragment to sqlParts.
                if (!string.IsNullOrWhiteSpace(barcode))
                {
                    prms.Add(new MySqlParameter(MessageTexts.BarcodeExactParam(), MySqlDbType.VarChar) { Value = barcode });
                    prms.Add(new MySqlParameter(MessageTexts.BarcodeLikeParam(), MySqlDbType.VarChar) { Value = UiStrings.LikeWildcard() + barcode + UiStrings.LikeWildcard() });
                    string barcodeSql = MessageTexts.BarcodeCondition();
                    sqlParts.Add(barcodeSql);
                }

                if (!string.IsNullOrWhiteSpace(itemCode))
                {
                    prms.Add(new MySqlParameter(MessageTexts.ItemCodeExactParam(), MySqlDbType.VarChar) { Value = itemCode });
                    prms.Add(new MySqlParameter(MessageTexts.ItemCodeLikeParam(), MySqlDbType.VarChar) { Value = UiStrings.LikeWildcard() + itemCode + UiStrings.LikeWildcard() });
                    string itemCodeSql = MessageTexts.ItemCodeCondition();
                    sqlParts.Add(itemCodeSql);
                }

                // These defaults stay in the statement when no name is given; both are replaced
                // once a name is present.
                string whereName = UiStrings.DefaultNameCondition();
                string exactName = MessageTexts.DefaultExactCondition();

                if (!string.IsNullOrWhiteSpace(name))
                {
                    string safeName = NormalizeArabicForSearch(name);
                    // Words are split on space, tab and hyphen after folding, so "قلم-أزرق" gives
                    // two words.
                    string[] words = safeName.Split(new[] { ' ', '\t', '-' }, StringSplitOptions.RemoveEmptyEntries);

                    // Both the folded and the raw name are passed, each wrapped in the wildcard
                    // text, so either spelling can match.
                    prms.Add(new MySqlParameter(MessageTexts.NormalizedNameParam(), MySqlDbType.VarChar) { Value = UiStrings.LikeWildcard() + safeName + UiStrings.LikeWildcard() });
                    prms.Add(new MySqlParameter(MessageTexts.RawNameParam(), MySqlDbType.VarChar) { Value = UiStrings.LikeWildcard() + name + UiStrings.LikeWildcard() });

                    List<string> wordParts = new List<string> { MessageTexts.NameConditionStart() };
                    List<string> exactParts = new List<string>();

                    for (int i = 0; i < words.Length; i++)
                    {
                        string word = words[i].Trim();
                        if (string.IsNullOrEmpty(word)) continue;

                        // The parameter name uses the word's index in the split array, so each
                        // word gets its own parameter, reused several times inside its fragment.
                        string p = MessageTexts.WordParamPrefix() + i.ToString();

                        prms.Add(new MySqlParameter(p, MySqlDbType.VarChar) { Value = UiStrings.LikeWildcard() + word + UiStrings.LikeWildcard() });

                        string part =
                            MessageTexts.WordMatchPart1() + p + MessageTexts.WordMatchPart2() + p + MessageTexts.WordMatchPart3() +
                            p + MessageTexts.WordMatchPart4() + p + MessageTexts.WordMatchPart5() + p + MessageTexts.WordMatchPart6() +
                            p + MessageTexts.WordMatchPart7();

                        // Each word's fragment goes both into the name condition (with prefix and
                        // suffix) and into exactParts for the search condition.
                        wordParts.Add(UiStrings.WordConditionPrefix() + part + MessageTexts.WordConditionSuffix());
                        exactParts.Add(part);
                    }

                    whereName = string.Join(UiStrings.MeasureJoinSeparator(), wordParts);
                    exactName = MessageTexts.ExactNameCondition();

                    // One word adds its fragment as it is; several words are joined with
                    // ConditionJoiner and wrapped in a group, then combined with the barcode and
                    // code parts.
                    if (words.Length == 1)
                        sqlParts.Add(exactParts[0]);
                    else if (exactParts.Count > 0)
                        sqlParts.Add(UiStrings.GroupOpen() + string.Join(UiStrings.ConditionJoiner(), exactParts) + UiStrings.GroupClose());
                }

                // The criteria fragments are joined with OrJoiner, and NoSearchCondition is used
                // when none was built.
                string innerSearch =
                    sqlParts.Count > 0
                    ? string.Join(UiStrings.OrJoiner(), sqlParts)
                    : UiStrings.NoSearchCondition();

                // The name ordering expression is included only when a name was entered, since it
                // refers to the name parameters.
                string safeNameOrder =
                    !string.IsNullOrWhiteSpace(name)
                    ? MessageTexts.NameOrderExpression()
                    : UiStrings.EmptyValueText();

                // The statement is assembled from fixed fragments plus the built conditions; user
                // text only reaches the query through the parameters in prms.
                string sql =
                    MessageTexts.SearchSqlStart() + whereName +
                    MessageTexts.SearchSqlMiddle() + innerSearch +
                    UiStrings.SqlSegmentAfterSearch() + safeNameOrder +
                    UiStrings.SqlSegmentAfterOrder() + exactName + MessageTexts.SearchSqlEnd();

                DataTable dt = new DataTable();
                xClsDb.GetData(sql, prms.ToArray(), dt);
                return dt;
            }, ct);
        }

        /// <summary>
        /// Loads header, variants and stock for the given ids; returns false on an empty id list or
        /// any error, after setting a red status.
        /// </summary>
        private async Task<bool> LoadItemDetailsAsync(int[] itemIds)
        {
            if (itemIds == null || itemIds.Length == 0)
            {
                SetStatus(MessageTexts.NoValidItemIds(), false);
                return false;
            }

            // Because this also clears busy in its finally, the inputs are re-enabled when it
            // returns, before SearchAsync's own finally runs.
            SetBusy(true);

            try
            {
                DataTable dtItem = await Task.Run(() => GetItemHeader(itemIds));

                // Exactly one header row fills the labels from that row; any other count shows
                // dashes and the row count in the name label.
                if (dtItem.Rows.Count == 1)
                {
                    DataRow item = dtItem.Rows[0];

                    lblItemID.Text = item[UiStrings.ItemIdField()].ToString();
                    lblItemCode.Text = item[UiStrings.ItemNumberField()].ToString();
                    // The name label shows the field the variants grid captions as description,
                    // and the code label shows the item-number field, matching the grid columns.
                    lblItemName.Text = item[UiStrings.ItemCodeField()].ToString();
                    lblCategory.Text = item[UiStrings.CategoryField()].ToString();
                }
                else
                {
                    lblItemID.Text = UiStrings.MultipleValuesDash();
                    lblItemCode.Text = UiStrings.MultipleValuesDash();
                    lblItemName.Text = string.Format(UiStrings.ItemCountFormat(), dtItem.Rows.Count);
                    lblCategory.Text = UiStrings.UnknownPlaceholder();
                }

                dtVariants = await Task.Run(() => GetVariantsForItems(itemIds));

                // MeasureStockText is given the unit-id, total-quantity and display-quantity field
                // names before the table is bound.
                MeasureStockText.Apply(dtVariants, UiStrings.UnitIdField(), UiStrings.TotalQtyField(), UiStrings.DisplayQtyField());

                gcVariants.DataSource = dtVariants;
                ShowVariantsColumns();

                // Stock is loaded before a variant is focused, because moving focus raises
                // FocusedRowChanged, which filters dtStoresAll.
                dtStoresAll = await Task.Run(() => GetStockForItems(itemIds));

                MeasureStockText.Apply(dtStoresAll, UiStrings.UnitIdField(), UiStrings.QuantityAltField(), UiStrings.DisplayQtyField());

                // Focusing row 0 does not raise the event when it is already focused, so the
                // stores grid is refreshed explicitly afterward.
                if (dtVariants.Rows.Count > 0)
                    gvVariants.FocusedRowHandle = 0;

                RefreshSelectedVariantStores();
                SetStatus(string.Format(MessageTexts.ItemsLoadedFormat(), itemIds.Length));
                return true;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, MessageTexts.LoadErrorMessage(), UiStrings.ItemSearchFormName(), null, MessageTexts.LoadErrorContext(), null, null, null, MelroliaErrorSeverity.Error);
                SetStatus(MessageTexts.LoadFailed(), false);
                return false;
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Queries run off the UI thread; the id list is only parameter names, so no id text is put
        /// into the SQL.
        /// </summary>
        private DataTable GetItemHeader(int[] itemIds)
        {
            var (idList, prms) = BuildIntParams(UiStrings.ItemIdParamPrefix(), itemIds);

            string sql =
                UiStrings.ItemHeaderSqlStart() + idList +
                UiStrings.ItemHeaderSqlEnd();

            DataTable dt = new DataTable();
            xClsDb.GetData(sql, prms, dt);
            return dt;
        }

        private DataTable GetVariantsForItems(int[] itemIds)
        {
            var (idList, prms) = BuildIntParams(UiStrings.ItemIdParamPrefix(), itemIds);

            string sql =
                UiStrings.VariantsSqlStart() + idList +
                UiStrings.VariantsSqlEnd();

            DataTable dt = new DataTable();
            xClsDb.GetData(sql, prms, dt);
            return dt;
        }

        private DataTable GetStockForItems(int[] itemIds)
        {
            var (idList, prms) = BuildIntParams(UiStrings.ItemIdParamPrefix(), itemIds);

            string sql =
                UiStrings.StockSqlStart() + idList +
                UiStrings.StockSqlEnd();

            DataTable dt = new DataTable();
            xClsDb.GetData(sql, prms, dt);
            return dt;
        }

        /// <summary>
        /// Builds one Int32 parameter per id, named with the prefix and its index; ids [5, 7] give
        /// two parameters, indexes 0 and 1, whose names joined by ParameterListSeparator form
        /// idList. An empty array gives an empty list, which LoadItemDetailsAsync prevents.
        /// </summary>
        private static (string idList, MySqlParameter[] parameters) BuildIntParams(string paramPrefix, int[] itemIds)
        {
            MySqlParameter[] prms = itemIds
                .Select((id, i) => new MySqlParameter(string.Format(MessageTexts.ParameterNameFormat(), paramPrefix, i), MySqlDbType.Int32) { Value = id })
                .ToArray();

            string idList = string.Join(UiStrings.ParameterListSeparator(), prms.Select(p => p.ParameterName));
            return (idList, prms);
        }

        /// <summary>
        /// Columns are cleared and re-added on each bind so only the listed fields show, in this
        /// order and width.
        /// </summary>
        private void ShowVariantsColumns()
        {
            gvVariants.Columns.Clear();

            AddColumn(gvVariants, UiStrings.ItemCodeField(), UiStrings.DescriptionHeader(), 220);
            AddColumn(gvVariants, UiStrings.ItemNumberField(), UiStrings.CodeHeader(), 120);
            AddColumn(gvVariants, UiStrings.BarcodeField(), UiStrings.BarcodeHeader(), 170);
            AddColumn(gvVariants, UiStrings.ItemNameField(), UiStrings.UnitHeader(), 90);
            AddColumn(gvVariants, UiStrings.CostField(), UiStrings.CostHeader(), 90);
            AddColumn(gvVariants, UiStrings.CostMField(), UiStrings.CostMHeader(), 90);
            AddColumn(gvVariants, UiStrings.TotalQtyField(), UiStrings.TotalQtyHeader(), 90);

            // The measures column is added only when MeasureModuleGate reports measure items.
            if (MeasureModuleGate.HasMeasureItems())
                AddColumn(gvVariants, UiStrings.DisplayQtyField(), UiStrings.MeasuresHeader(), 130);

            AddColumn(gvVariants, UiStrings.QtyField(), UiStrings.QtyHeader(), 80);
            AddColumn(gvVariants, UiStrings.QtyMField(), UiStrings.QtyMHeader(), 80);
            AddColumn(gvVariants, UiStrings.PriceField(), UiStrings.PriceHeader(), 90);
            AddColumn(gvVariants, UiStrings.PriceMField(), UiStrings.PriceMHeader(), 80);
            AddColumn(gvVariants, UiStrings.TotalField(), UiStrings.TotalHeader(), 80);

            // The id columns are hidden only if present; the null checks cover fields that were
            // not added.
            GridColumn itemId = gvVariants.Columns.ColumnByFieldName(UiStrings.ItemIdField());
            if (itemId != null) itemId.Visible = false;

            GridColumn catId = gvVariants.Columns.ColumnByFieldName(UiStrings.UnitIdField());
            if (catId != null) catId.Visible = false;

            // Column widths are fitted through the helper, passing a context name and 100.
            MelroliaUiPerformanceHelper.SafeBestFitColumns(gvVariants, UiStrings.VariantsBestFitContext(), 100);
        }

        private void ShowStoresColumns()
        {
            gvStores.Columns.Clear();

            AddColumn(gvStores, UiStrings.StoreField(), UiStrings.StoreHeader(), 160);
            AddColumn(gvStores, UiStrings.QuantityAltField(), UiStrings.StockHeader(), 90);

            if (MeasureModuleGate.HasMeasureItems())
                AddColumn(gvStores, UiStrings.DisplayQtyField(), UiStrings.MeasuresHeader(), 130);

            GridColumn itemId = gvStores.Columns.ColumnByFieldName(UiStrings.ItemIdField());
            if (itemId != null) itemId.Visible = false;

            GridColumn catId = gvStores.Columns.ColumnByFieldName(UiStrings.UnitIdField());
            if (catId != null) catId.Visible = false;

            MelroliaUiPerformanceHelper.SafeBestFitColumns(gvStores, UiStrings.StoresBestFitContext(), 100);
        }

        private void ShowMatchesColumns()
        {
            gvMatches.Columns.Clear();

            AddColumn(gvMatches, UiStrings.ItemCodeField(), UiStrings.MatchNameHeader(), 280);
            AddColumn(gvMatches, UiStrings.ItemNumberField(), UiStrings.MatchCodeHeader(), 120);

            GridColumn itemId = gvMatches.Columns.ColumnByFieldName(UiStrings.ItemIdField());
            if (itemId != null) itemId.Visible = false;

            MelroliaUiPerformanceHelper.SafeBestFitColumns(gvMatches, UiStrings.MatchesBestFitContext(), 100);
        }

        /// <summary>
        /// AddField creates the column for the field name; caption, visibility and width are then
        /// set on it.
        /// </summary>
        private void AddColumn(GridView view, string field, string caption, int width)
        {
            GridColumn column = view.Columns.AddField(field);
            column.Caption = caption;
            column.Visible = true;
            column.Width = width;
        }

        /// <summary>
        /// Double-click on a match hides the list and reloads details for just that item; no
        /// focused row or an id of 0 or less does nothing.
        /// </summary>
        private async Task SelectMatchAsync()
        {
            DataRow row = gvMatches.GetFocusedDataRow();
            if (row == null)
                return;

            int itemId = GetItemId(row);
            if (itemId <= 0)
                return;

            pnlMatches.Visible = false;
            await LoadItemDetailsAsync(new[] { itemId });
        }

        /// <summary>
        /// Shows stock rows for the focused variant's item and unit ids, filtered from dtStoresAll
        /// with the optional hide-zero filter added; no stock table or no focused variant clears
        /// the grid.
        /// </summary>
        private void RefreshSelectedVariantStores()
        {
            if (dtStoresAll == null)
            {
                gcStores.DataSource = null;
                return;
            }

            DataRow variant = gvVariants.GetFocusedDataRow();

            if (variant == null)
            {
                gcStores.DataSource = null;
                return;
            }

            int itemId = GetItemId(variant);
            int variantId = GetVariantId(variant);

            // A new DataView over the shared table means filtering never changes dtStoresAll, so
            // other variants can still be shown.
            DataView view = new DataView(dtStoresAll);

            string filter = string.Format(UiStrings.StoreFilterFormat(), itemId, variantId);

            if (chkHideZero.Checked)
                filter += UiStrings.HideZeroFilter();

            view.RowFilter = filter;

            gcStores.DataSource = view;
            ShowStoresColumns();
        }

        private int GetItemId(DataRow row)
        {
            return GetIntFromRow(row, UiStrings.ItemIdField());
        }

        private int GetVariantId(DataRow row)
        {
            return GetIntFromRow(row, UiStrings.UnitIdField());
        }

        /// <summary>
        /// Returns 0 for null, DBNull or text that does not parse as an int, so "12" gives 12 and
        /// "abc" gives 0; a missing column still throws from the indexer.
        /// </summary>
        private int GetIntFromRow(DataRow row, string fieldName)
        {
            object value = row[fieldName];

            if (value == null || value == DBNull.Value)
                return 0;

            return int.TryParse(value.ToString(), out int number)
                ? number
                : 0;
        }

        private void GvVariants_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
        {
            RefreshSelectedVariantStores();
        }

        /// <summary>
        /// Enter starts a search; Handled and SuppressKeyPress stop the key being passed on to the
        /// editor.
        /// </summary>
        private async Task TextBox_KeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                await SearchAsync();
            }
        }
    }
}
