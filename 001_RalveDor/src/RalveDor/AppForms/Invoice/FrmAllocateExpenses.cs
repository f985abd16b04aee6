/*
 * Spreads a fixed expense amount over invoice detail lines and writes the resulting unit and line
 * costs back into the caller's DataTable. The constructor copies the caller's table into a working
 * table, binds the grid to that copy and runs a first preview. Each preview first resets every
 * working row to its original cost, then gives each eligible line a share of the expenses, by
 * quantity or by net value, in base currency. Apply (by button, Ctrl+Enter or
 * ApplyByValueWithoutScreen) folds the per-unit share into the working rows' cost columns and
 * copies those columns to the caller's rows, pairing rows by position. When CanView is false for
 * this form, the dialog runs invisibly, applies by value on its own and closes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using RalveDor.AppForms.WpfNative;
using Localization2;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// Modal dialog over a DevExpress grid. The caller passes the detail table and the expense
    /// total, then reads DialogResult, Applied and the chosen settings.
    /// </summary>
    public class FrmAllocateExpenses : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Set once in OnLoad; when true, the form never becomes interactive and only runs
        /// ApplyByValueAutomatic.
        /// </summary>
        private bool _autoApplyByValue;

        protected override void OnLoad(EventArgs e)
        {
            // Auto mode is chosen when the permission service reports that this form's Name cannot
            // be viewed.
            _autoApplyByValue = !RalveDor.Permission.PermissionService.For(this.Name).CanView;
            // Opacity 0 keeps the window unseen for the brief time it exists before it closes
            // itself.
            if (_autoApplyByValue) Opacity = 0;
            base.OnLoad(e);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // BeginInvoke queues the automatic run, so it starts only after the Shown handling has
            // returned and Close is not called from inside the show sequence.
            if (_autoApplyByValue)
                BeginInvoke(new Action(ApplyByValueAutomatic));
        }

        private void ApplyByValueAutomatic()
        {
            // The queued call can arrive after the form was already closed and disposed, so it
            // stops there.
            if (IsDisposed) return;
            // On success the dialog closes with OK. Otherwise the owner gets a warning with the
            // reason and the dialog closes with Cancel, leaving the caller's table unchanged.
            if (ApplyByValueWithoutScreen(out string reason))
            {
                DialogResult = DialogResult.OK;
                this.Close();
                return;
            }
            MelroliaDialogs.Warn(Owner, "توزيع المصاريف", reason);
            DialogResult = DialogResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// Public entry that forces by-value mode and applies without user input. It returns false
        /// with a reason when no line qualifies; on success reason is empty.
        /// </summary>
        public bool ApplyByValueWithoutScreen(out string reason)
        {
            // Checking the radio button can itself trigger a recalculation through
            // RbByValue_CheckedChanged. The explicit call below still runs, so the preview is
            // current even if by-value was already selected.
            _rbByValue.Checked = true;
            SelectedMode = ExpenseAllocationMode.ByValue;
            RecalculatePreview();
            // CanApply depends on _btnApply.Enabled, which only RecalculatePreview sets, so the
            // recalculation must come first.
            if (!CanApply())
            {
                reason = "لا يوجد سطر صالح لتوزيع المصاريف حسب القيمة";
                return false;
            }
            ApplyToOriginalDetails();
            reason = string.Empty;
            return true;
        }
        // ═══════════════════ الإعدادات ═══════════════════
        public ExpenseAllocationMode SelectedMode { get; private set; }
        /// <summary>
        /// Filled in only by ApplyToOriginalDetails from the check box state at apply time.
        /// </summary>
        public bool IncludeGifts { get; private set; }
        /// <summary>
        /// Becomes true only after values have been copied into the caller's table.
        /// </summary>
        public bool Applied { get; private set; }
        /// <summary>
        /// Starts at 4, matching the initial value of the decimals spin editor; at apply time it is
        /// overwritten with the spin value without clamping.
        /// </summary>
        public int RoundDecimals { get; private set; } = 4;

        /// <summary>
        /// The numeric values 0 and 1 are explicit, so the mode can be stored or compared as an
        /// integer.
        /// </summary>
        public enum ExpenseAllocationMode
        {
            ByQuantity = 0,
            ByValue = 1
        }

        // ═══════════════════ البيانات ═══════════════════
        private readonly DataTable _details;
        /// <summary>
        /// The amount is treated as a document-currency figure: RecalculatePreview converts it to
        /// base currency using the first row's currency context.
        /// </summary>
        private readonly decimal _expenses;
        /// <summary>
        /// Every preview calculation writes here, and the grid shows this table. The caller's table
        /// is only touched in ApplyToOriginalDetails.
        /// </summary>
        private readonly DataTable _working;

        /// <summary>
        /// Throws on a null table. Note that the caller's table gains the three expense-per-unit
        /// columns during construction, even if the dialog is cancelled later.
        /// </summary>
        public FrmAllocateExpenses(DataTable details, decimal expenses)
        {
            if (details == null) throw new ArgumentNullException(nameof(details));
            InitializeComponent();

            _details = details;
            _expenses = expenses;
            // Copy keeps the row order, and ApplyToOriginalDetails depends on that when it pairs
            // working rows with caller rows by index.
            _working = _details.Copy();

            NormalizeInvoiceTable(_details);
            NormalizeInvoiceTable(_working);
            // The allocation result columns are added only to the working copy, so the caller's
            // table never gets them from here.
            EnsureAllocationColumns();

            // The data source is bound before the columns are populated, so PopulateColumns sees
            // every column, including the ones added just above.
            _gc.DataSource = _working;
            _gv.PopulateColumns();

            ConfigureGridLook();
            ConfigureGridColumns();
            ApplyPermissions();
            UpdateExpensesLabel();
            RecalculatePreview();
        }

        /// <summary>
        /// Without the allocate-expenses permission, the mode is locked to by-value and both radio
        /// buttons are disabled, with a tooltip explaining why. With the permission, nothing
        /// changes.
        /// </summary>
        private void ApplyPermissions()
        {
            if (RalveDor.Permission.PermissionService.Has(UiStrings.AllocateExpensesPermissionName(), PermAction.AllocateExpenses)) return;

            // Changing Checked here raises the radio buttons' CheckedChanged handlers, which
            // recalculate. The constructor recalculates again afterwards anyway.
            _rbByValue.Checked = true;
            _rbByQty.Enabled = false;
            _rbByValue.Enabled = false;
            SelectedMode = ExpenseAllocationMode.ByValue;

            var tip = new ToolTip();
            tip.SetToolTip(_rbByQty, UiStrings.NoPermissionMessage());
            tip.SetToolTip(_rbByValue, UiStrings.NoPermissionMessage());
        }

        // ───────────────── Grid Look ─────────────────
        private void ConfigureGridLook()
        {
            // Fixed header and row heights. The indicator column is 36 pixels wide to fit the row
            // numbers drawn by GridView_CustomDrawRowIndicator.
            _gv.ColumnPanelRowHeight = 30;
            _gv.RowHeight = 28;

            _gv.Appearance.HeaderPanel.TextOptions.HAlignment = HorzAlignment.Center;
            _gv.Appearance.Row.TextOptions.HAlignment = HorzAlignment.Near;

            _gv.OptionsView.EnableAppearanceEvenRow = true;
            _gv.Appearance.EvenRow.BackColor = Color.FromArgb(249, 250, 252);
            _gv.IndicatorWidth = 36;
            _gv.OptionsView.ShowIndicator = true;
            _gv.OptionsCustomization.AllowFilter = true;
            _gv.OptionsCustomization.AllowSort = true;

            // The handler is removed before it is added, so calling this more than once never
            // attaches it twice.
            _gv.CustomDrawRowIndicator -= GridView_CustomDrawRowIndicator;
            _gv.CustomDrawRowIndicator += GridView_CustomDrawRowIndicator;
        }

        /// <summary>
        /// Draws a 1-based row number in the indicator cell of data rows. Negative handles, such as
        /// group rows, and non-indicator cells keep their default text.
        /// </summary>
        private void GridView_CustomDrawRowIndicator(object sender, RowIndicatorCustomDrawEventArgs e)
        {
            if (!e.Info.IsRowIndicator) return;
            if (e.RowHandle < 0) return;
            e.Info.DisplayText = (e.RowHandle + 1).ToString();
        }

        // ───────────────── Columns ─────────────────
        private void ConfigureGridColumns()
        {
            // PopulateColumns rebuilds the column set from the data source. All captions, formats,
            // summaries and widths below are therefore reapplied on every call, and
            // RecalculatePreview calls this after each run.
            _gv.PopulateColumns();

            // أعمدة العرض المحاسبي: نعرض الأعمدة الأساسية دائمًا.
            var primaryColumns = new[]
            {
                UiStrings.ItemNumberField(), UiStrings.ItemCodeField(), UiStrings.ItemNameField(), UiStrings.QuantityField(),
                UiStrings.PriceField(), UiStrings.DiscountField(), UiStrings.UnitCostField(), UiStrings.LineCostField(),
                UiStrings.UnitCostInBaseField(), UiStrings.LineCostInBaseField(), UiStrings.ExpensePerUnitField(), UiStrings.ExpensePerUnitInBaseField(),
                UiStrings.AllocationBasisField(), UiStrings.AllocatedAmountField(), UiStrings.AllocatedPerUnitField(), UiStrings.FinalUnitCostField(),
                UiStrings.FinalLineCostField(), UiStrings.AllocatedAmountInBaseField(), UiStrings.AllocatedPerUnitInBaseField(),
                UiStrings.FinalUnitCostInBaseField(), UiStrings.FinalLineCostInBaseField()
            };
            // Only the listed accounting fields stay visible. If the table has none of them, every
            // column is shown instead, so the grid is not blank.
            bool anyPrimaryVisible = false;
            foreach (GridColumn col in _gv.Columns)
            {
                bool primary = primaryColumns.Contains(col.FieldName);
                col.Visible = primary;
                if (primary) anyPrimaryVisible = true;
            }
            if (!anyPrimaryVisible)
            {
                foreach (GridColumn col in _gv.Columns) col.Visible = true;
            }

            Col(UiStrings.ItemNumberField(), UiStrings.ItemNumberCaption(), FixedStyle.Left);
            Col(UiStrings.ItemCodeField(), UiStrings.ItemCodeCaption(), FixedStyle.Left);
            Col(UiStrings.ItemNameField(), UiStrings.ItemNameCaption(), FixedStyle.Left);
            Col(UiStrings.QuantityField(), UiStrings.QuantityCaption());
            Col(UiStrings.PriceField(), UiStrings.PriceCaption());
            Col(UiStrings.DiscountField(), UiStrings.ItemNameHeader());
            Col(UiStrings.UnitCostField(), UiStrings.UnitCostCaption());
            Col(UiStrings.LineCostField(), UiStrings.LineCostCaption());
            Col(UiStrings.UnitCostInBaseField(), UiStrings.UnitCostInBaseCaption());
            Col(UiStrings.LineCostInBaseField(), UiStrings.LineCostInBaseCaption());
            Col(UiStrings.ExpensePerUnitField(), UiStrings.ExpensePerUnitCaption());
            Col(UiStrings.ExpensePerUnitInBaseField(), UiStrings.ExpensePerUnitInBaseCaption());
            Col(UiStrings.AllocationBasisField(), UiStrings.AllocationBasisCaption());
            Col(UiStrings.AllocatedAmountField(), UiStrings.AllocatedAmountCaption());
            Col(UiStrings.AllocatedPerUnitField(), UiStrings.AllocatedPerUnitCaption());
            Col(UiStrings.FinalUnitCostField(), UiStrings.FinalUnitCostCaption());
            Col(UiStrings.FinalLineCostField(), UiStrings.FinalLineCostCaption());
            Col(UiStrings.AllocatedAmountInBaseField(), UiStrings.AllocatedAmountInBaseCaption());
            Col(UiStrings.AllocatedPerUnitInBaseField(), UiStrings.AllocatedPerUnitInBaseCaption());
            Col(UiStrings.FinalUnitCostInBaseField(), UiStrings.FinalUnitCostInBaseCaption());
            Col(UiStrings.FinalLineCostInBaseField(), UiStrings.FinalLineCostInBaseCaption());

            // The spin value is clamped to 0..6 decimals. For example, 2 gives the format "n2",
            // which is used only for the allocated-per-unit column in Dec.
            int decimals = Math.Max(0, Math.Min(6, (int)_spnDecimals.Value));
            string amountFormat = UiStrings.AmountFormat();
            string decimalFormat = "n" + decimals;
            string costFormat = UiStrings.CostFormat();

            // The first group keeps any summary it has. The second group has its summaries
            // cleared, and the Sum calls below then switch totals back on for the base-currency
            // line columns, so the Sum calls must come after Dec.
            Dec(new[]
            {
                UiStrings.QuantityField(), UiStrings.PriceField(), UiStrings.DiscountField(), UiStrings.UnitCostField(),
                UiStrings.LineCostField(), UiStrings.AllocationBasisField(), UiStrings.AllocatedAmountField(), UiStrings.FinalLineCostField()
            }, amountFormat, true);

            Dec(new[]
            {
                UiStrings.ExpensePerUnitField(), UiStrings.AllocatedPerUnitField(), UiStrings.FinalUnitCostField(),
                UiStrings.UnitCostInBaseField(), UiStrings.LineCostInBaseField(), UiStrings.ExpensePerUnitInBaseField(),
                UiStrings.AllocatedAmountInBaseField(), UiStrings.AllocatedPerUnitInBaseField(),
                UiStrings.FinalUnitCostInBaseField(), UiStrings.FinalLineCostInBaseField()
            }, costFormat, false);

            Sum(UiStrings.QuantityField(), amountFormat);
            Sum(UiStrings.LineCostField(), amountFormat);
            Sum(UiStrings.AllocatedAmountField(), amountFormat);
            Sum(UiStrings.FinalLineCostField(), amountFormat);
            Sum(UiStrings.LineCostInBaseField(), costFormat);
            Sum(UiStrings.AllocatedAmountInBaseField(), costFormat);
            Sum(UiStrings.FinalLineCostInBaseField(), costFormat);

            // Currency ids, the exchange rate and the in-currency mirror columns stay in the table
            // for the calculation but are not shown.
            Hide(UiStrings.CurrencyIdField());
            Hide(UiStrings.BaseCurrencyIdField());
            Hide(UiStrings.ExchangeRateField());
            Hide(UiStrings.ExpensePerUnitInCurrencyField());
            Hide(UiStrings.UnitCostInCurrencyField());
            Hide(UiStrings.LineCostInCurrencyField());

            // After best-fit sizing, Wid only ever widens a column: it takes the larger of the
            // fitted width and the given minimum.
            RalveDor.Classes.DaqiqUiPerformanceHelper.SafeBestFitColumns(_gv, UiStrings.AllocateExpensesBestFitKey(), 100);

            Wid(UiStrings.ItemCodeField(), 220);
            Wid(UiStrings.ItemNumberField(), 120);
            Wid(UiStrings.ItemNameField(), 90);
            Wid(UiStrings.QuantityField(), 90);
            Wid(UiStrings.UnitCostField(), 110);
            Wid(UiStrings.LineCostField(), 130);
            Wid(UiStrings.UnitCostInBaseField(), 130);
            Wid(UiStrings.LineCostInBaseField(), 145);
            Wid(UiStrings.FinalUnitCostField(), 125);
            Wid(UiStrings.FinalLineCostField(), 145);
            Wid(UiStrings.FinalUnitCostInBaseField(), 145);
            Wid(UiStrings.FinalLineCostInBaseField(), 160);

            // Each local helper looks a field up by name and silently skips fields the table
            // lacks.
            void Col(string field, string caption, FixedStyle fixedStyle = FixedStyle.None)
            {
                GridColumn col = _gv.Columns[field];
                if (col == null) return;
                col.Caption = caption;
                col.Fixed = fixedStyle;
            }

            void Dec(IEnumerable<string> fields, string format, bool keepSummary)
            {
                foreach (string field in fields)
                {
                    GridColumn col = _gv.Columns[field];
                    if (col == null) continue;
                    col.DisplayFormat.FormatType = FormatType.Numeric;
                    // Of all numeric columns, only the allocated per-unit column follows the
                    // decimals spin editor. The others use the shared amount or cost formats.
                    col.DisplayFormat.FormatString = field == UiStrings.AllocatedPerUnitField() ? decimalFormat : format;
                    col.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Far;
                    if (!keepSummary)
                    {
                        col.SummaryItem.SummaryType = SummaryItemType.None;
                        col.SummaryItem.DisplayFormat = string.Empty;
                    }
                }
            }

            void Sum(string field, string format)
            {
                GridColumn col = _gv.Columns[field];
                if (col == null) return;
                // The footer shows a column total, with the display format wrapped in the shared
                // prefix and suffix strings.
                col.SummaryItem.SummaryType = SummaryItemType.Sum;
                col.SummaryItem.DisplayFormat = UiStrings.SummaryFormatPrefix() + format + UiStrings.SummaryFormatSuffix();
            }

            void Hide(string field)
            {
                GridColumn col = _gv.Columns[field];
                if (col != null) col.Visible = false;
            }

            void Wid(string field, int width)
            {
                GridColumn col = _gv.Columns[field];
                if (col != null) col.Width = Math.Max(col.Width, width);
            }
        }

        /// <summary>
        /// Shows the expense total with two decimals. The formula note written here is replaced by
        /// RecalculatePreview's own result text on both of its paths.
        /// </summary>
        private void UpdateExpensesLabel()
        {
            _lblExpenses.Text = $"المصاريف المقسمة:  {_expenses:N2}";
            string mode = _rbByQty.Checked ? "حسب %" : "حسب القيمة";
            string gifts = _chkIncludeGifts.Checked ? "مع الهدايا" : "بدون هدايا";
            int dec = (int)_spnDecimals.Value;
            _lblResultNote.Text = $"يتم احتساب: النسبة = (المصاريف × الأساس) ÷ مجموع الأسس ({mode}) | {gifts} | تقريب: {dec}";
        }

        // ───────────────── Dynamic columns + currency helper based on current document currency ─────────────────
        private void NormalizeInvoiceTable(DataTable t)
        {
            if (t == null) return;
            EnsureColumn(t, UiStrings.ExpensePerUnitField(), typeof(decimal));
            EnsureColumn(t, UiStrings.ExpensePerUnitInBaseField(), typeof(decimal));
            EnsureColumn(t, UiStrings.ExpensePerUnitInCurrencyField(), typeof(decimal));
        }

        private void EnsureAllocationColumns()
        {
            EnsureAllocationColumn(UiStrings.AllocationBasisField());
            EnsureAllocationColumn(UiStrings.AllocatedAmountField());
            EnsureAllocationColumn(UiStrings.AllocatedPerUnitField());
            EnsureAllocationColumn(UiStrings.FinalUnitCostField());
            EnsureAllocationColumn(UiStrings.FinalLineCostField());
            EnsureAllocationColumn(UiStrings.AllocatedAmountInBaseField());
            EnsureAllocationColumn(UiStrings.AllocatedPerUnitInBaseField());
            EnsureAllocationColumn(UiStrings.FinalUnitCostInBaseField());
            EnsureAllocationColumn(UiStrings.FinalLineCostInBaseField());
        }

        /// <summary>
        /// Result columns are typed decimal, so the preview can store rounded decimals and DBNull
        /// in them.
        /// </summary>
        private void EnsureAllocationColumn(string col)
        {
            if (!_working.Columns.Contains(col)) _working.Columns.Add(col, typeof(decimal));
        }

        private static void EnsureColumn(DataTable t, string col, Type type)
        {
            if (!t.Columns.Contains(col)) t.Columns.Add(col, type);
        }

        /// <summary>
        /// Missing or DBNull fields give currency 0, a base equal to the currency, and rate 0. Each
        /// id also falls back to the other when it is not positive. For example, currency 0 with
        /// base 5 becomes currency 5, base 5, which counts as a base-currency document.
        /// </summary>
        private DocumentCurrency GetCurrencyContext(DataRow r)
        {
            int currencyId = r != null && r.Table.Columns.Contains(UiStrings.CurrencyIdField()) && r[UiStrings.CurrencyIdField()] != DBNull.Value ? ToInt(r[UiStrings.CurrencyIdField()]) : 0;
            int baseCurrencyId = r != null && r.Table.Columns.Contains(UiStrings.BaseCurrencyIdField()) && r[UiStrings.BaseCurrencyIdField()] != DBNull.Value ? ToInt(r[UiStrings.BaseCurrencyIdField()]) : currencyId;
            decimal exchangeRate = r != null && r.Table.Columns.Contains(UiStrings.ExchangeRateField()) && r[UiStrings.ExchangeRateField()] != DBNull.Value ? ToDec(r[UiStrings.ExchangeRateField()]) : 0m;
            if (baseCurrencyId <= 0) baseCurrencyId = currencyId;
            if (currencyId <= 0) currencyId = baseCurrencyId;
            return new DocumentCurrency { CurrencyID = currencyId, BaseCurrencyID = baseCurrencyId, ExchangeRate = exchangeRate };
        }

        /// <summary>
        /// The first non-deleted row stands for the whole document. With no such row, the context
        /// is zeros with rate 1, which IsBaseDocument treats as base currency.
        /// </summary>
        private DocumentCurrency GetHeaderContext()
        {
            var r = _working.Rows.Cast<DataRow>().FirstOrDefault(x => x.RowState != DataRowState.Deleted);
            if (r == null) return new DocumentCurrency { CurrencyID = 0, BaseCurrencyID = 0, ExchangeRate = 1m };
            return GetCurrencyContext(r);
        }

        /// <summary>
        /// Base-currency documents pass through unchanged. Otherwise the amount is multiplied by
        /// the effective rate; with a multiplier of 2, a document amount of 100 becomes 200 in
        /// base.
        /// </summary>
        private static decimal ToBaseAmount(decimal documentAmount, DocumentCurrency currency)
        {
            if (currency == null || currency.IsBaseDocument) return documentAmount;
            return documentAmount * GetExchangeRateMultiplier(currency);
        }

        /// <summary>
        /// This is the inverse of ToBaseAmount. A multiplier of zero or less leaves the amount
        /// unchanged instead of dividing by it.
        /// </summary>
        private static decimal ToDocumentAmount(decimal baseAmount, DocumentCurrency currency)
        {
            if (currency == null || currency.IsBaseDocument) return baseAmount;
            decimal multiplier = GetExchangeRateMultiplier(currency);
            return multiplier > 0m ? baseAmount / multiplier : baseAmount;
        }

        private static decimal GetExchangeRateMultiplier(DocumentCurrency currency)
        {
            if (currency == null) return 1m;
            // The rate used in every conversion comes from CurrencyRateContract.Effective, given
            // the stored rate and both currency ids.
            return RalveDor.Classes.CurrencyRateContract.Effective(currency.ExchangeRate, currency.CurrencyID, currency.BaseCurrencyID);
        }

        /// <summary>
        /// Every stored amount is rounded to 7 places, halves away from zero; for example,
        /// 0.12345675 becomes 0.1234568.
        /// </summary>
        private static decimal RoundStoredAmount(decimal value)
        {
            return Math.Round(value, 7, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Prefers the stored base unit cost and otherwise converts the document unit cost. Because
        /// each preview resets costs first, this reads the pre-allocation cost.
        /// </summary>
        private decimal CurrentUnitCostInBase(DataRow r)
        {
            if (r == null) return 0m;
            if (r.Table.Columns.Contains(UiStrings.UnitCostInBaseField()) && r[UiStrings.UnitCostInBaseField()] != DBNull.Value) return ToDec(r[UiStrings.UnitCostInBaseField()]);
            decimal unitCost = r.Table.Columns.Contains(UiStrings.UnitCostField()) ? ToDec(r[UiStrings.UnitCostField()]) : 0m;
            return ToBaseAmount(unitCost, GetCurrencyContext(r));
        }

        /// <summary>
        /// Rebuilds the cost before any allocation, trying sources in order. With a positive
        /// quantity, it first uses the base line total divided by quantity, then the document total
        /// converted to base and divided. After that it uses a positive base unit price, and
        /// finally the document price, floored at 0 and converted. For example, quantity 4 with a
        /// base line total of 100 gives 25. Negative totals, and a quantity of 0 or less, fall
        /// through to the price sources.
        /// </summary>
        private decimal GetOriginalUnitCostInBase(DataRow r)
        {
            if (r == null) return 0m;
            decimal qty = r.Table.Columns.Contains(UiStrings.QuantityField()) ? ToDec(r[UiStrings.QuantityField()]) : 0m;
            if (qty > 0)
            {
                if (r.Table.Columns.Contains(UiStrings.LineTotalInBaseField()) && r[UiStrings.LineTotalInBaseField()] != DBNull.Value)
                {
                    decimal lineTotalBase = ToDec(r[UiStrings.LineTotalInBaseField()]);
                    if (lineTotalBase >= 0) return decimal.Round(lineTotalBase / qty, 7, MidpointRounding.AwayFromZero);
                }
                if (r.Table.Columns.Contains(UiStrings.TotalField()) && r[UiStrings.TotalField()] != DBNull.Value)
                {
                    decimal total = ToDec(r[UiStrings.TotalField()]);
                    if (total >= 0) return decimal.Round(ToBaseAmount(total, GetCurrencyContext(r)) / qty, 7, MidpointRounding.AwayFromZero);
                }
            }
            if (r.Table.Columns.Contains(UiStrings.UnitPriceInBaseField()) && r[UiStrings.UnitPriceInBaseField()] != DBNull.Value)
            {
                decimal unitPriceBase = ToDec(r[UiStrings.UnitPriceInBaseField()]);
                if (unitPriceBase > 0) return unitPriceBase;
            }
            decimal price = r.Table.Columns.Contains(UiStrings.PriceField()) ? ToDec(r[UiStrings.PriceField()]) : 0m;
            if (price < 0) price = 0m;
            return ToBaseAmount(price, GetCurrencyContext(r));
        }

        /// <summary>
        /// Writes one base unit cost into every cost column of the row, in both currencies, and
        /// multiplies by the quantity, which is floored at 0. The row's currency fields are
        /// rewritten with the normalized ids, and the rate field is rewritten with the effective
        /// multiplier rounded to 7 places.
        /// </summary>
        private void ApplyAllocationToRow(DataRow r, decimal unitCostBase)
        {
            if (r == null) return;
            var c = GetCurrencyContext(r);
            decimal qty = r.Table.Columns.Contains(UiStrings.QuantityField()) ? ToDec(r[UiStrings.QuantityField()]) : 0m;
            if (qty < 0) qty = 0m;

            decimal unitCostDoc = ToDocumentAmount(unitCostBase, c);
            decimal lineCostBase = unitCostBase * qty;
            decimal lineCostDoc = unitCostDoc * qty;

            if (r.Table.Columns.Contains(UiStrings.UnitCostField())) r[UiStrings.UnitCostField()] = RoundStoredAmount(unitCostDoc);
            if (r.Table.Columns.Contains(UiStrings.LineCostField())) r[UiStrings.LineCostField()] = RoundStoredAmount(lineCostDoc);
            if (r.Table.Columns.Contains(UiStrings.UnitCostInBaseField())) r[UiStrings.UnitCostInBaseField()] = RoundStoredAmount(unitCostBase);
            if (r.Table.Columns.Contains(UiStrings.LineCostInBaseField())) r[UiStrings.LineCostInBaseField()] = RoundStoredAmount(lineCostBase);
            // The in-currency mirror columns take base figures for base-currency rows and document
            // figures otherwise.
            if (r.Table.Columns.Contains(UiStrings.UnitCostInCurrencyField())) r[UiStrings.UnitCostInCurrencyField()] = c.IsBaseDocument ? RoundStoredAmount(unitCostBase) : RoundStoredAmount(unitCostDoc);
            if (r.Table.Columns.Contains(UiStrings.LineCostInCurrencyField())) r[UiStrings.LineCostInCurrencyField()] = c.IsBaseDocument ? RoundStoredAmount(lineCostBase) : RoundStoredAmount(lineCostDoc);

            if (r.Table.Columns.Contains(UiStrings.CurrencyIdField())) r[UiStrings.CurrencyIdField()] = c.CurrencyID;
            if (r.Table.Columns.Contains(UiStrings.BaseCurrencyIdField())) r[UiStrings.BaseCurrencyIdField()] = c.BaseCurrencyID;
            if (r.Table.Columns.Contains(UiStrings.ExchangeRateField())) r[UiStrings.ExchangeRateField()] = RoundStoredAmount(GetExchangeRateMultiplier(c));
        }

        // ───────────────── Working table helpers ─────────────────
        private void ClearWorkingAllocationPreview()
        {
            NormalizeInvoiceTable(_working);
            foreach (var r in _working.Rows.Cast<DataRow>().Where(x => x.RowState != DataRowState.Deleted))
            {
                decimal qty = r.Table.Columns.Contains(UiStrings.QuantityField()) ? ToDec(r[UiStrings.QuantityField()]) : 0m;
                if (qty > 0)
                {
                    decimal unitCostBase = GetOriginalUnitCostInBase(r);
                    if (unitCostBase < 0) unitCostBase = 0m;
                    ApplyAllocationToRow(r, unitCostBase);
                }
                // The expense-per-unit field can be written unchecked because
                // NormalizeInvoiceTable, just above, guarantees the column exists.
                r[UiStrings.ExpensePerUnitField()] = 0m;
                if (_working.Columns.Contains(UiStrings.ExpensePerUnitInBaseField())) r[UiStrings.ExpensePerUnitInBaseField()] = 0m;
                if (_working.Columns.Contains(UiStrings.ExpensePerUnitInCurrencyField())) r[UiStrings.ExpensePerUnitInCurrencyField()] = 0m;
                // DBNull in these columns is what CanApply and ApplyToOriginalDetails read as
                // "this row received no allocation".
                ClearOptional(r, UiStrings.AllocationBasisField());
                ClearOptional(r, UiStrings.AllocatedAmountField());
                ClearOptional(r, UiStrings.AllocatedPerUnitField());
                ClearOptional(r, UiStrings.FinalUnitCostField());
                ClearOptional(r, UiStrings.FinalLineCostField());
                ClearOptional(r, UiStrings.AllocatedAmountInBaseField());
                ClearOptional(r, UiStrings.AllocatedPerUnitInBaseField());
                ClearOptional(r, UiStrings.FinalUnitCostInBaseField());
                ClearOptional(r, UiStrings.FinalLineCostInBaseField());
            }
        }

        private void ClearOptional(DataRow r, string col)
        {
            if (_working.Columns.Contains(col)) r[col] = DBNull.Value;
        }

        // ───────────────── Calculation ─────────────────
        private void RecalculatePreview()
        {
            NormalizeInvoiceTable(_working);
            EnsureAllocationColumns();
            ClearWorkingAllocationPreview();
            UpdateExpensesLabel();

            var mode = _rbByQty.Checked ? ExpenseAllocationMode.ByQuantity : ExpenseAllocationMode.ByValue;
            bool includeGifts = _chkIncludeGifts.Checked;
            int dec = Math.Max(0, Math.Min(6, (int)_spnDecimals.Value));

            decimal totalBasis = 0m;
            var eligible = new List<DataRow>();

            foreach (var r in _working.Rows.Cast<DataRow>().Where(x => x.RowState != DataRowState.Deleted))
            {
                decimal qty = r.Table.Columns.Contains(UiStrings.QuantityField()) ? ToDec(r[UiStrings.QuantityField()]) : 0m;
                // Lines with quantity 0 or less never receive expenses, in either mode.
                if (qty <= 0) continue;

                // Gift lines count only when the check box is ticked. Service, consumable, bundle,
                // recipe and bundle-component lines are always left out.
                bool gift = r.Table.Columns.Contains(UiStrings.IsGiftField()) && ToBool(r[UiStrings.IsGiftField()]);
                if (!includeGifts && gift) continue;
                if (IsExcludedLineFromExpenseAllocation(r)) continue;

                decimal basis;
                if (mode == ExpenseAllocationMode.ByQuantity)
                {
                    basis = qty;
                }
                else
                {
                    // The value basis is price times quantity minus the discount, treated as a
                    // line amount and floored at 0. For example, price 10, quantity 3 and discount
                    // 5 give 25. Lines whose value comes to 0 are skipped.
                    decimal unitPrice = r.Table.Columns.Contains(UiStrings.PriceField()) ? ToDec(r[UiStrings.PriceField()]) : 0m;
                    decimal discount = r.Table.Columns.Contains(UiStrings.DiscountField()) ? ToDec(r[UiStrings.DiscountField()]) : 0m;
                    basis = Math.Max(0m, unitPrice * qty - discount);
                    if (basis <= 0) continue;
                }

                // Only eligible rows get a basis value; every other row keeps the DBNull set by
                // the reset.
                r[UiStrings.AllocationBasisField()] = basis;
                totalBasis += basis;
                eligible.Add(r);
            }

            _lblBasis.Text = totalBasis > 0 ? $"مجموع أسس التوزيع: {totalBasis:N2}" : "لا يوجد سطر صالح للتوزيع";
            // The Apply button's enabled state also serves as the "valid allocation exists" flag
            // that CanApply reads.
            _btnApply.Enabled = totalBasis > 0 && eligible.Count > 0;

            if (totalBasis <= 0 || eligible.Count == 0)
            {
                _lblResultNote.Text = "لا يمكن توزيع المصاريف لعدم وجود أسس صحيحة.";
                ConfigureGridColumns();
                _gc.RefreshDataSource();
                return;
            }

            // The expense total is converted with the header row's currency, while each row's
            // results are converted back with that row's own currency.
            var currency = GetHeaderContext();
            decimal distributableBase = ToBaseAmount(_expenses, currency);
            decimal distributedBase = 0m;

            for (int i = 0; i < eligible.Count; i++)
            {
                var r = eligible[i];
                decimal qty = ToDec(r[UiStrings.QuantityField()]);
                decimal basis = ToDec(r[UiStrings.AllocationBasisField()]);
                var rowCurrency = GetCurrencyContext(r);

                // Each line's share is the expenses times its basis divided by the total basis.
                // For example, 100 over three equal bases gives 33.3333333 to each of the first
                // two lines.
                decimal allocationAmountBase = RoundStoredAmount(distributableBase * basis / totalBasis);
                decimal perUnitBase = qty > 0 ? RoundStoredAmount(allocationAmountBase / qty) : 0m;

                // The last eligible line takes whatever remains, 33.3333334 in that example. Its
                // amount is then rebuilt from the rounded per-unit figure, so with a remainder of
                // 10 and quantity 3, the per-unit share is 3.3333333 and the amount is 9.9999999.
                if (i == eligible.Count - 1)
                {
                    decimal lastAlloc = RoundStoredAmount(distributableBase - distributedBase);
                    perUnitBase = qty > 0 ? RoundStoredAmount(lastAlloc / qty) : 0m;
                    allocationAmountBase = RoundStoredAmount(perUnitBase * qty);
                }

                // The final unit cost is the original base unit cost plus the per-unit share of
                // the expenses.
                decimal finalUnitBase = CurrentUnitCostInBase(r) + perUnitBase;
                decimal finalLineBase = finalUnitBase * qty;

                decimal allocationAmountDoc = ToDocumentAmount(allocationAmountBase, rowCurrency);
                decimal perUnitDoc = ToDocumentAmount(perUnitBase, rowCurrency);
                decimal finalUnitDoc = ToDocumentAmount(finalUnitBase, rowCurrency);
                decimal finalLineDoc = ToDocumentAmount(finalLineBase, rowCurrency);

                r[UiStrings.AllocatedAmountField()] = RoundStoredAmount(allocationAmountDoc);
                // Only the displayed document per-unit share is rounded to the spin editor's
                // decimals. Apply stores this rounded value as the expense per unit, while base
                // and final costs keep 7 places.
                r[UiStrings.AllocatedPerUnitField()] = Math.Round(perUnitDoc, dec, MidpointRounding.AwayFromZero);
                r[UiStrings.FinalUnitCostField()] = RoundStoredAmount(finalUnitDoc);
                r[UiStrings.FinalLineCostField()] = RoundStoredAmount(finalLineDoc);
                r[UiStrings.AllocatedAmountInBaseField()] = RoundStoredAmount(allocationAmountBase);
                r[UiStrings.AllocatedPerUnitInBaseField()] = RoundStoredAmount(perUnitBase);
                r[UiStrings.FinalUnitCostInBaseField()] = RoundStoredAmount(finalUnitBase);
                r[UiStrings.FinalLineCostInBaseField()] = RoundStoredAmount(finalLineBase);

                distributedBase += allocationAmountBase;
            }

            // The result note converts the distributed base total back with the header currency,
            // so it can be compared with the expense total shown on the card.
            decimal distributedDoc = ToDocumentAmount(distributedBase, currency);
            _lblResultNote.Text = $"تم توزيع {distributedDoc:N2} من إجمالي {_expenses:N2} على الأسطر حسب طريقة التوزيع المختارة وبالعملة الحالية.";
            ConfigureGridColumns();
            _gc.RefreshDataSource();
        }

        /// <summary>
        /// A line is excluded when any service, consumable, bundle or recipe flag is set, when it
        /// points to a parent bundle row (id above 0), or when its line kind is one of the listed
        /// non-stock kinds.
        /// </summary>
        private bool IsExcludedLineFromExpenseAllocation(DataRow r)
        {
            if (r == null) return false;
            if (r.Table.Columns.Contains(UiStrings.IsServiceField()) && ToBool(r[UiStrings.IsServiceField()])) return true;
            if (r.Table.Columns.Contains(UiStrings.IsConsumablePurchaseField()) && ToBool(r[UiStrings.IsConsumablePurchaseField()])) return true;
            if (r.Table.Columns.Contains(UiStrings.IsBundleField()) && ToBool(r[UiStrings.IsBundleField()])) return true;
            if (r.Table.Columns.Contains(UiStrings.IsRecipeField()) && ToBool(r[UiStrings.IsRecipeField()])) return true;
            if (r.Table.Columns.Contains(UiStrings.BundleRowIdField()) && ToDec(r[UiStrings.BundleRowIdField()]) > 0) return true;
            if (r.Table.Columns.Contains(UiStrings.LineKindField()))
            {
                var kind = (InvoiceLineKind)(int)ToDec(r[UiStrings.LineKindField()]);
                if (kind == InvoiceLineKind.Service || kind == InvoiceLineKind.ConsumablePurchase || kind == InvoiceLineKind.Bundle || kind == InvoiceLineKind.Recipe || kind == InvoiceLineKind.OperationalOnly) return true;
            }
            return false;
        }

        // ───────────────── Apply ─────────────────
        private void Apply()
        {
            if (!CanApply())
            {
                MessageBox.Show(this, "لا يوجد سطر صالح لتوزيع المصاريف.", "توزيع المصاريف", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            ApplyToOriginalDetails();
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// Requires both an enabled Apply button from the last recalculation and at least one live
        /// row with a base per-unit allocation.
        /// </summary>
        private bool CanApply()
        {
            bool hasAllocation = _working.Columns.Contains(UiStrings.AllocatedPerUnitInBaseField()) &&
                _working.Rows.Cast<DataRow>().Any(r => r.RowState != DataRowState.Deleted && r[UiStrings.AllocatedPerUnitInBaseField()] != DBNull.Value);
            return _btnApply.Enabled && hasAllocation;
        }

        /// <summary>
        /// Works in two passes. First, each allocated working row has its final unit cost, which
        /// already includes the expense share, written into its cost columns, along with its
        /// expense-per-unit fields. Then the cost, currency and expense columns of every working
        /// row are copied to the caller's row at the same index. Unallocated rows are copied too,
        /// carrying the restored original costs and zero expense.
        /// </summary>
        private void ApplyToOriginalDetails()
        {
            NormalizeInvoiceTable(_details);

            foreach (var r in _working.Rows.Cast<DataRow>().Where(x => x.RowState != DataRowState.Deleted))
            {
                if (!_working.Columns.Contains(UiStrings.AllocatedPerUnitField())) break;
                if (!_working.Columns.Contains(UiStrings.AllocatedPerUnitInBaseField())) break;
                // Rows without a complete allocation keep the original cost restored by the last
                // preview.
                if (r[UiStrings.AllocatedPerUnitField()] == DBNull.Value || r[UiStrings.AllocatedPerUnitInBaseField()] == DBNull.Value || r[UiStrings.FinalUnitCostInBaseField()] == DBNull.Value) continue;

                decimal perUnitDoc = ToDec(r[UiStrings.AllocatedPerUnitField()]);
                decimal perUnitBase = ToDec(r[UiStrings.AllocatedPerUnitInBaseField()]);
                decimal finalUnitBase = ToDec(r[UiStrings.FinalUnitCostInBaseField()]);
                // The final cost already holds the expense exactly once, because each preview
                // restarts from the original cost.
                ApplyAllocationToRow(r, finalUnitBase);
                r[UiStrings.ExpensePerUnitField()] = perUnitDoc;
                if (_working.Columns.Contains(UiStrings.ExpensePerUnitInBaseField())) r[UiStrings.ExpensePerUnitInBaseField()] = perUnitBase;
                var c = GetCurrencyContext(r);
                // The in-currency expense mirror follows the same rule as the cost mirrors: base
                // figures for base-currency rows, document figures otherwise.
                if (_working.Columns.Contains(UiStrings.ExpensePerUnitInCurrencyField())) r[UiStrings.ExpensePerUnitInCurrencyField()] = c.IsBaseDocument ? perUnitBase : perUnitDoc;
            }

            // Rows are paired by position, which matches only because the working table was copied
            // from the caller's table in the same order. Surplus rows in either table are ignored.
            int count = Math.Min(_working.Rows.Count, _details.Rows.Count);
            for (int i = 0; i < count; i++)
            {
                var from = _working.Rows[i];
                var to = _details.Rows[i];
                // Deleted caller rows cannot be written, so they are skipped.
                if (to.RowState == DataRowState.Deleted) continue;

                CopyIfExists(from, to, UiStrings.UnitCostField());
                CopyIfExists(from, to, UiStrings.LineCostField());
                CopyIfExists(from, to, UiStrings.UnitCostInBaseField());
                CopyIfExists(from, to, UiStrings.LineCostInBaseField());
                CopyIfExists(from, to, UiStrings.UnitCostInCurrencyField());
                CopyIfExists(from, to, UiStrings.LineCostInCurrencyField());
                CopyIfExists(from, to, UiStrings.CurrencyIdField());
                CopyIfExists(from, to, UiStrings.BaseCurrencyIdField());
                CopyIfExists(from, to, UiStrings.ExchangeRateField());
                CopyIfExists(from, to, UiStrings.ExpensePerUnitField());
                CopyIfExists(from, to, UiStrings.ExpensePerUnitInBaseField());
                CopyIfExists(from, to, UiStrings.ExpensePerUnitInCurrencyField());
            }

            // The mode, gift setting and decimals are recorded only once the caller's table has
            // been updated, together with the Applied flag.
            SelectedMode = _rbByQty.Checked ? ExpenseAllocationMode.ByQuantity : ExpenseAllocationMode.ByValue;
            IncludeGifts = _chkIncludeGifts.Checked;
            RoundDecimals = (int)_spnDecimals.Value;
            Applied = true;
        }

        /// <summary>
        /// Copies a column only when both rows' tables have it, so columns that exist only in the
        /// working table never reach the caller.
        /// </summary>
        private static void CopyIfExists(DataRow from, DataRow to, string col)
        {
            if (from == null || to == null) return;
            if (!from.Table.Columns.Contains(col) || !to.Table.Columns.Contains(col)) return;
            to[col] = from[col];
        }

        /// <summary>
        /// Switching between the radio buttons raises CheckedChanged on both of them. Only the
        /// button that became checked recalculates, so each switch runs one preview.
        /// </summary>
        private void RbByQty_CheckedChanged(object sender, EventArgs e)
        {
            if (_rbByQty.Checked) RecalculatePreview();
        }

        private void RbByValue_CheckedChanged(object sender, EventArgs e)
        {
            if (_rbByValue.Checked) RecalculatePreview();
        }

        private void ChkIncludeGifts_CheckedChanged(object sender, EventArgs e)
        {
            RecalculatePreview();
        }

        /// <summary>
        /// The column formats depend on the decimals value, so the grid is reconfigured before the
        /// recalculation, which configures the columns once more at its end.
        /// </summary>
        private void SpnDecimals_EditValueChanged(object sender, EventArgs e)
        {
            ConfigureGridColumns();
            _gc.RefreshDataSource();
            RecalculatePreview();
        }

        private void BtnPreview_Click(object sender, EventArgs e)
        {
            RecalculatePreview();
        }

        /// <summary>
        /// The recalculation clears the preview itself, so a reset ends with the same preview as
        /// pressing Preview with the current options.
        /// </summary>
        private void BtnReset_Click(object sender, EventArgs e)
        {
            ClearWorkingAllocationPreview();
            RecalculatePreview();
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            this.Close();
        }

        private void BtnApply_Click(object sender, EventArgs e)
        {
            Apply();
        }

        // ═══════════════════ Helpers ═══════════════════
        private void FrmAllocateExpenses_KeyDown(object sender, KeyEventArgs e)
        {
            // KeyPreview is on, so these keys reach the form before any focused control: F5
            // previews, Ctrl+Enter applies, and Escape cancels.
            if (e.KeyCode == Keys.F5) { RecalculatePreview(); e.Handled = true; return; }
            if (e.Control && e.KeyCode == Keys.Return) { Apply(); e.Handled = true; return; }
            if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; this.Close(); e.Handled = true; }
        }

        /// <summary>
        /// Null and DBNull give false. A byte array is true when its first byte is non-zero. Text
        /// is read first as an invariant number, true when non-zero, and then as a Boolean word; so
        /// "1" is true, "False" is false, and "yes" is false.
        /// </summary>
        private static bool ToBool(object v)
        {
            if (v == null || v == DBNull.Value) return false;
            if (v is bool b) return b;
            if (v is byte[] arr) return arr.Length > 0 && arr[0] != 0;
            string s = Convert.ToString(v, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Trim();
            if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d)) return d != 0m;
            return bool.TryParse(s, out bool b2) && b2;
        }

        /// <summary>
        /// Parses the value's text; empty, missing or non-integer text gives 0, so a value whose
        /// text has a decimal point, such as 2.5, yields 0.
        /// </summary>
        private static int ToInt(object v)
        {
            if (v == null || v == DBNull.Value) return 0;
            return int.TryParse(v.ToString(), out int i) ? i : 0;
        }

        /// <summary>
        /// Every decimal read in this form goes through FormKit.ToDecimalOrThrow.
        /// </summary>
        private static decimal ToDec(object v)
        {
            return FormKit.ToDecimalOrThrow(v);
        }

        /// <summary>
        /// Currency context for one row. With IsBaseDocument true, the two conversion helpers
        /// return amounts unchanged.
        /// </summary>
        private sealed class DocumentCurrency
        {
            public int CurrencyID { get; set; }
            public int BaseCurrencyID { get; set; }
            public decimal ExchangeRate { get; set; }
            /// <summary>
            /// A non-positive id on either side counts as base currency, just as equal ids do.
            /// </summary>
            public bool IsBaseDocument => CurrencyID <= 0 || BaseCurrencyID <= 0 || CurrencyID == BaseCurrencyID;
        }

        // ═══════════════════ Form ═══════════════════
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TableLayoutPanel root;
        private System.Windows.Forms.TableLayoutPanel top;
        private System.Windows.Forms.FlowLayoutPanel strip;
        /// <summary>
        /// Its value sets the display decimals, the rounding of the allocated per-unit share, and
        /// RoundDecimals at apply time.
        /// </summary>
        private DevExpress.XtraEditors.SpinEdit _spnDecimals;
        private DevExpress.XtraEditors.LabelControl lblDec;
        private DevExpress.XtraEditors.CheckEdit _chkIncludeGifts;
        private System.Windows.Forms.RadioButton _rbByValue;
        private System.Windows.Forms.RadioButton _rbByQty;
        private System.Windows.Forms.Panel gapPanel;
        private DevExpress.XtraEditors.PanelControl card;
        private DevExpress.XtraEditors.LabelControl _lblExpenses;
        private DevExpress.XtraEditors.LabelControl _lblExpensesTitle;
        private System.Windows.Forms.TableLayoutPanel center;
        private DevExpress.XtraEditors.LabelControl _lblBasis;
        /// <summary>
        /// Bound to the working copy, never to the caller's table.
        /// </summary>
        private DevExpress.XtraGrid.GridControl _gc;
        private DevExpress.XtraGrid.Views.Grid.GridView _gv;
        private DevExpress.XtraEditors.LabelControl _lblResultNote;
        private System.Windows.Forms.TableLayoutPanel bottom;
        private System.Windows.Forms.FlowLayoutPanel leftBtns;
        private DevExpress.XtraEditors.SimpleButton _btnReset;
        private DevExpress.XtraEditors.SimpleButton _btnPreview;
        private System.Windows.Forms.FlowLayoutPanel rightBtns;
        private DevExpress.XtraEditors.SimpleButton _btnCancel;
        private DevExpress.XtraEditors.SimpleButton _btnApply;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout. By-quantity starts checked, the decimals editor starts at 4 with a
        /// maximum of 6, Enter triggers the Apply button and Escape the Cancel button, and the form
        /// lays out right to left.
        /// </summary>
        private void InitializeComponent()
        {
            this.root = new System.Windows.Forms.TableLayoutPanel();
            this.top = new System.Windows.Forms.TableLayoutPanel();
            this.strip = new System.Windows.Forms.FlowLayoutPanel();
            this._rbByQty = new System.Windows.Forms.RadioButton();
            this._rbByValue = new System.Windows.Forms.RadioButton();
            this._chkIncludeGifts = new DevExpress.XtraEditors.CheckEdit();
            this.lblDec = new DevExpress.XtraEditors.LabelControl();
            this._spnDecimals = new DevExpress.XtraEditors.SpinEdit();
            this.gapPanel = new System.Windows.Forms.Panel();
            this.card = new DevExpress.XtraEditors.PanelControl();
            this._lblExpenses = new DevExpress.XtraEditors.LabelControl();
            this._lblExpensesTitle = new DevExpress.XtraEditors.LabelControl();
            this.center = new System.Windows.Forms.TableLayoutPanel();
            this._lblBasis = new DevExpress.XtraEditors.LabelControl();
            this._gc = new DevExpress.XtraGrid.GridControl();
            this._gv = new DevExpress.XtraGrid.Views.Grid.GridView();
            this._lblResultNote = new DevExpress.XtraEditors.LabelControl();
            this.bottom = new System.Windows.Forms.TableLayoutPanel();
            this.leftBtns = new System.Windows.Forms.FlowLayoutPanel();
            this._btnReset = new DevExpress.XtraEditors.SimpleButton();
            this._btnPreview = new DevExpress.XtraEditors.SimpleButton();
            this.rightBtns = new System.Windows.Forms.FlowLayoutPanel();
            this._btnCancel = new DevExpress.XtraEditors.SimpleButton();
            this._btnApply = new DevExpress.XtraEditors.SimpleButton();
            this.root.SuspendLayout();
            this.top.SuspendLayout();
            this.strip.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._chkIncludeGifts.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._spnDecimals.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.card)).BeginInit();
            this.card.SuspendLayout();
            this.center.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._gc)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._gv)).BeginInit();
            this.bottom.SuspendLayout();
            this.leftBtns.SuspendLayout();
            this.rightBtns.SuspendLayout();
            this.SuspendLayout();
            // 
            // root
            // 
            this.root.ColumnCount = 1;
            this.root.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.root.Controls.Add(this.top, 0, 0);
            this.root.Controls.Add(this.center, 0, 1);
            this.root.Controls.Add(this.bottom, 0, 2);
            this.root.Dock = System.Windows.Forms.DockStyle.Fill;
            this.root.Location = new System.Drawing.Point(0, 0);
            this.root.Name = UiStrings.RootName();
            this.root.Padding = new System.Windows.Forms.Padding(10);
            this.root.RowCount = 3;
            this.root.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.root.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.root.Size = new System.Drawing.Size(1300, 740);
            this.root.TabIndex = 0;
            // 
            // top
            // 
            this.top.ColumnCount = 3;
            this.top.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.top.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 10F));
            this.top.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 240F));
            this.top.Controls.Add(this.strip, 0, 0);
            this.top.Controls.Add(this.gapPanel, 1, 0);
            this.top.Controls.Add(this.card, 2, 0);
            this.top.Dock = System.Windows.Forms.DockStyle.Top;
            this.top.Location = new System.Drawing.Point(10, 10);
            this.top.Margin = new System.Windows.Forms.Padding(0);
            this.top.Name = UiStrings.TopName();
            this.top.Padding = new System.Windows.Forms.Padding(0, 0, 0, 10);
            this.top.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 78F));
            this.top.Size = new System.Drawing.Size(1280, 88);
            this.top.TabIndex = 0;
            // 
            // strip
            // 
            this.strip.AutoScroll = true;
            this.strip.Controls.Add(this._rbByQty);
            this.strip.Controls.Add(this._rbByValue);
            this.strip.Controls.Add(this._chkIncludeGifts);
            this.strip.Controls.Add(this.lblDec);
            this.strip.Controls.Add(this._spnDecimals);
            this.strip.Dock = System.Windows.Forms.DockStyle.Fill;
            this.strip.Location = new System.Drawing.Point(250, 0);
            this.strip.Margin = new System.Windows.Forms.Padding(0);
            this.strip.Name = UiStrings.StripName();
            this.strip.Padding = new System.Windows.Forms.Padding(0, 28, 0, 0);
            this.strip.Size = new System.Drawing.Size(1030, 78);
            this.strip.TabIndex = 0;
            this.strip.WrapContents = false;
            // 
            // _rbByQty
            // 
            this._rbByQty.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this._rbByQty.AutoSize = true;
            this._rbByQty.Checked = true;
            this._rbByQty.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this._rbByQty.Location = new System.Drawing.Point(900, 28);
            this._rbByQty.Margin = new System.Windows.Forms.Padding(10, 0, 0, 0);
            this._rbByQty.Name = UiStrings.ByQuantityName();
            this._rbByQty.Size = new System.Drawing.Size(120, 27);
            this._rbByQty.TabIndex = 3;
            this._rbByQty.TabStop = true;
            this._rbByQty.Text = UiStrings.ByQuantityText();
            this._rbByQty.UseVisualStyleBackColor = true;
            this._rbByQty.CheckedChanged += new System.EventHandler(this.RbByQty_CheckedChanged);
            // 
            // _rbByValue
            // 
            this._rbByValue.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this._rbByValue.AutoSize = true;
            this._rbByValue.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this._rbByValue.Location = new System.Drawing.Point(633, 28);
            this._rbByValue.Margin = new System.Windows.Forms.Padding(20, 0, 0, 0);
            this._rbByValue.Name = UiStrings.ByValueName();
            this._rbByValue.Size = new System.Drawing.Size(247, 27);
            this._rbByValue.TabIndex = 2;
            this._rbByValue.Text = UiStrings.ByValueText();
            this._rbByValue.UseVisualStyleBackColor = true;
            this._rbByValue.CheckedChanged += new System.EventHandler(this.RbByValue_CheckedChanged);
            // 
            // _chkIncludeGifts
            // 
            this._chkIncludeGifts.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this._chkIncludeGifts.Location = new System.Drawing.Point(463, 28);
            this._chkIncludeGifts.Margin = new System.Windows.Forms.Padding(20, 0, 0, 0);
            this._chkIncludeGifts.Name = UiStrings.IncludeGiftsName();
            this._chkIncludeGifts.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this._chkIncludeGifts.Properties.Appearance.Options.UseFont = true;
            this._chkIncludeGifts.Properties.Caption = UiStrings.IncludeGiftsCaption();
            this._chkIncludeGifts.Size = new System.Drawing.Size(150, 27);
            this._chkIncludeGifts.TabIndex = 1;
            this._chkIncludeGifts.CheckedChanged += new System.EventHandler(this.ChkIncludeGifts_CheckedChanged);
            // 
            // lblDec
            // 
            this.lblDec.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblDec.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this.lblDec.Appearance.Options.UseFont = true;
            this.lblDec.Location = new System.Drawing.Point(299, 31);
            this.lblDec.Margin = new System.Windows.Forms.Padding(20, 3, 0, 0);
            this.lblDec.Name = UiStrings.DecimalsLabelName();
            this.lblDec.Size = new System.Drawing.Size(144, 23);
            this.lblDec.TabIndex = 1;
            this.lblDec.Text = UiStrings.DecimalsLabelText();
            // 
            // _spnDecimals
            // 
            this._spnDecimals.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this._spnDecimals.EditValue = new decimal(new int[] { 4, 0, 0, 0 });
            this._spnDecimals.Location = new System.Drawing.Point(233, 28);
            this._spnDecimals.Margin = new System.Windows.Forms.Padding(10, 0, 0, 0);
            this._spnDecimals.Name = UiStrings.DecimalsSpinName();
            this._spnDecimals.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this._spnDecimals.Properties.Appearance.Options.UseFont = true;
            this._spnDecimals.Properties.IsFloatValue = false;
            this._spnDecimals.Properties.MaxValue = new decimal(new int[] { 6, 0, 0, 0 });
            this._spnDecimals.Size = new System.Drawing.Size(56, 38);
            this._spnDecimals.TabIndex = 0;
            this._spnDecimals.EditValueChanged += new System.EventHandler(this.SpnDecimals_EditValueChanged);
            // 
            // gapPanel
            // 
            this.gapPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gapPanel.Location = new System.Drawing.Point(240, 0);
            this.gapPanel.Margin = new System.Windows.Forms.Padding(0);
            this.gapPanel.Name = UiStrings.GapPanelName();
            this.gapPanel.Size = new System.Drawing.Size(10, 78);
            this.gapPanel.TabIndex = 1;
            // 
            // card
            // 
            this.card.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Style3D;
            this.card.Controls.Add(this._lblExpenses);
            this.card.Controls.Add(this._lblExpensesTitle);
            this.card.Dock = System.Windows.Forms.DockStyle.Fill;
            this.card.Location = new System.Drawing.Point(3, 3);
            this.card.Name = UiStrings.CardName();
            this.card.Padding = new System.Windows.Forms.Padding(10);
            this.card.Size = new System.Drawing.Size(234, 72);
            this.card.TabIndex = 10;
            // 
            // _lblExpenses
            // 
            this._lblExpenses.Appearance.Font = new System.Drawing.Font(UiStrings.BoldFontFamily(), 13F, System.Drawing.FontStyle.Bold);
            this._lblExpenses.Appearance.ForeColor = System.Drawing.Color.FromArgb(34, 139, 34);
            this._lblExpenses.Appearance.Options.UseFont = true;
            this._lblExpenses.Appearance.Options.UseForeColor = true;
            this._lblExpenses.Appearance.Options.UseTextOptions = true;
            this._lblExpenses.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            this._lblExpenses.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this._lblExpenses.Dock = System.Windows.Forms.DockStyle.Top;
            this._lblExpenses.Location = new System.Drawing.Point(12, 32);
            this._lblExpenses.Name = UiStrings.ExpensesLabelName();
            this._lblExpenses.Size = new System.Drawing.Size(210, 34);
            this._lblExpenses.TabIndex = 0;
            this._lblExpenses.Text = UiStrings.ExpensesLabelText();
            // 
            // _lblExpensesTitle
            // 
            this._lblExpensesTitle.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this._lblExpensesTitle.Appearance.Options.UseFont = true;
            this._lblExpensesTitle.Appearance.Options.UseTextOptions = true;
            this._lblExpensesTitle.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            this._lblExpensesTitle.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this._lblExpensesTitle.Dock = System.Windows.Forms.DockStyle.Top;
            this._lblExpensesTitle.Location = new System.Drawing.Point(12, 12);
            this._lblExpensesTitle.Name = UiStrings.ExpensesTitleName();
            this._lblExpensesTitle.Size = new System.Drawing.Size(210, 20);
            this._lblExpensesTitle.TabIndex = 1;
            this._lblExpensesTitle.Text = UiStrings.ExpensesTitleText();
            // 
            // center
            // 
            this.center.ColumnCount = 1;
            this.center.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.center.Controls.Add(this._lblBasis, 0, 0);
            this.center.Controls.Add(this._gc, 0, 1);
            this.center.Controls.Add(this._lblResultNote, 0, 2);
            this.center.Dock = System.Windows.Forms.DockStyle.Fill;
            this.center.Location = new System.Drawing.Point(10, 98);
            this.center.Margin = new System.Windows.Forms.Padding(0);
            this.center.Name = UiStrings.CenterName();
            this.center.RowCount = 3;
            this.center.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.center.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.center.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.center.Size = new System.Drawing.Size(1280, 578);
            this.center.TabIndex = 1;
            // 
            // _lblBasis
            // 
            this._lblBasis.Appearance.Options.UseTextOptions = true;
            this._lblBasis.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            this._lblBasis.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._lblBasis.Location = new System.Drawing.Point(0, 0);
            this._lblBasis.Margin = new System.Windows.Forms.Padding(0);
            this._lblBasis.Name = UiStrings.BasisLabelName();
            this._lblBasis.Padding = new System.Windows.Forms.Padding(0, 0, 0, 10);
            this._lblBasis.Size = new System.Drawing.Size(1280, 10);
            this._lblBasis.TabIndex = 0;
            // 
            // _gc
            // 
            this._gc.Dock = System.Windows.Forms.DockStyle.Fill;
            this._gc.Location = new System.Drawing.Point(0, 10);
            this._gc.MainView = this._gv;
            this._gc.Margin = new System.Windows.Forms.Padding(0);
            this._gc.Name = UiStrings.GridControlName();
            this._gc.Size = new System.Drawing.Size(1280, 535);
            this._gc.TabIndex = 20;
            this._gc.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this._gv });
            // 
            // _gv
            // 
            this._gv.Appearance.HeaderPanel.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this._gv.Appearance.HeaderPanel.Options.UseFont = true;
            this._gv.Appearance.Row.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this._gv.Appearance.Row.Options.UseFont = true;
            this._gv.GridControl = this._gc;
            this._gv.Name = UiStrings.GridViewName();
            this._gv.OptionsBehavior.Editable = false;
            this._gv.OptionsView.ColumnAutoWidth = false;
            this._gv.OptionsView.ShowFooter = true;
            this._gv.OptionsView.ShowGroupPanel = false;
            // 
            // _lblResultNote
            // 
            this._lblResultNote.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this._lblResultNote.Appearance.ForeColor = System.Drawing.Color.DimGray;
            this._lblResultNote.Appearance.Options.UseFont = true;
            this._lblResultNote.Appearance.Options.UseForeColor = true;
            this._lblResultNote.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._lblResultNote.Location = new System.Drawing.Point(0, 545);
            this._lblResultNote.Margin = new System.Windows.Forms.Padding(0);
            this._lblResultNote.Name = UiStrings.ResultNoteName();
            this._lblResultNote.Padding = new System.Windows.Forms.Padding(0, 10, 0, 0);
            this._lblResultNote.Size = new System.Drawing.Size(1280, 33);
            this._lblResultNote.TabIndex = 21;
            this._lblResultNote.Text = UiStrings.ResultNoteText();
            // 
            // bottom
            // 
            this.bottom.ColumnCount = 2;
            this.bottom.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.bottom.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.bottom.Controls.Add(this.leftBtns, 0, 0);
            this.bottom.Controls.Add(this.rightBtns, 1, 0);
            this.bottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.bottom.Location = new System.Drawing.Point(10, 676);
            this.bottom.Margin = new System.Windows.Forms.Padding(0);
            this.bottom.Name = UiStrings.BottomName();
            this.bottom.Padding = new System.Windows.Forms.Padding(0, 10, 0, 0);
            this.bottom.RowCount = 1;
            this.bottom.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.bottom.Size = new System.Drawing.Size(1280, 54);
            this.bottom.TabIndex = 2;
            // 
            // leftBtns
            // 
            this.leftBtns.Controls.Add(this._btnReset);
            this.leftBtns.Controls.Add(this._btnPreview);
            this.leftBtns.Dock = System.Windows.Forms.DockStyle.Fill;
            this.leftBtns.Location = new System.Drawing.Point(640, 10);
            this.leftBtns.Margin = new System.Windows.Forms.Padding(0);
            this.leftBtns.Name = UiStrings.LeftButtonsName();
            this.leftBtns.Padding = new System.Windows.Forms.Padding(0, 8, 0, 0);
            this.leftBtns.Size = new System.Drawing.Size(640, 100);
            this.leftBtns.TabIndex = 0;
            this.leftBtns.WrapContents = false;
            // 
            // _btnReset
            // 
            this._btnReset.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this._btnReset.Appearance.Options.UseFont = true;
            this._btnReset.Location = new System.Drawing.Point(510, 8);
            this._btnReset.Margin = new System.Windows.Forms.Padding(10, 0, 0, 0);
            this._btnReset.Name = UiStrings.ResetButtonName();
            this._btnReset.Size = new System.Drawing.Size(120, 30);
            this._btnReset.TabIndex = 30;
            this._btnReset.Text = UiStrings.ResetButtonText();
            this._btnReset.Click += new System.EventHandler(this.BtnReset_Click);
            // 
            // _btnPreview
            // 
            this._btnPreview.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this._btnPreview.Appearance.Options.UseFont = true;
            this._btnPreview.Location = new System.Drawing.Point(390, 8);
            this._btnPreview.Margin = new System.Windows.Forms.Padding(10, 0, 0, 0);
            this._btnPreview.Name = UiStrings.PreviewButtonName();
            this._btnPreview.Size = new System.Drawing.Size(110, 30);
            this._btnPreview.TabIndex = 31;
            this._btnPreview.Text = UiStrings.PreviewButtonText();
            this._btnPreview.Click += new System.EventHandler(this.BtnPreview_Click);
            // 
            // rightBtns
            // 
            this.rightBtns.Controls.Add(this._btnCancel);
            this.rightBtns.Controls.Add(this._btnApply);
            this.rightBtns.Dock = System.Windows.Forms.DockStyle.Fill;
            this.rightBtns.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.rightBtns.Location = new System.Drawing.Point(0, 10);
            this.rightBtns.Margin = new System.Windows.Forms.Padding(0);
            this.rightBtns.Name = UiStrings.RightButtonsName();
            this.rightBtns.Padding = new System.Windows.Forms.Padding(8, 8, 0, 0);
            this.rightBtns.Size = new System.Drawing.Size(640, 100);
            this.rightBtns.TabIndex = 1;
            this.rightBtns.WrapContents = false;
            // 
            // _btnCancel
            // 
            this._btnCancel.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this._btnCancel.Appearance.Options.UseFont = true;
            this._btnCancel.Appearance.Options.UseTextOptions = true;
            this._btnCancel.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this._btnCancel.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this._btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._btnCancel.Location = new System.Drawing.Point(8, 8);
            this._btnCancel.Margin = new System.Windows.Forms.Padding(0);
            this._btnCancel.Name = UiStrings.CancelButtonName();
            this._btnCancel.Size = new System.Drawing.Size(110, 30);
            this._btnCancel.TabIndex = 40;
            this._btnCancel.Text = UiStrings.CancelButtonText();
            this._btnCancel.Click += new System.EventHandler(this.BtnCancel_Click);
            // 
            // _btnApply
            // 
            this._btnApply.Appearance.BackColor = DevExpress.LookAndFeel.DXSkinColors.FillColors.Primary;
            this._btnApply.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this._btnApply.Appearance.Options.UseBackColor = true;
            this._btnApply.Appearance.Options.UseFont = true;
            this._btnApply.Appearance.Options.UseTextOptions = true;
            this._btnApply.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this._btnApply.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this._btnApply.Location = new System.Drawing.Point(118, 8);
            this._btnApply.Margin = new System.Windows.Forms.Padding(0);
            this._btnApply.Name = UiStrings.ApplyButtonName();
            this._btnApply.Size = new System.Drawing.Size(130, 30);
            this._btnApply.TabIndex = 41;
            this._btnApply.Text = UiStrings.ApplyButtonText();
            this._btnApply.Click += new System.EventHandler(this.BtnApply_Click);
            // 
            // FrmAllocateExpenses
            // 
            this.AcceptButton = this._btnApply;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this._btnCancel;
            this.ClientSize = new System.Drawing.Size(1300, 740);
            this.Controls.Add(this.root);
            this.KeyPreview = true;
            this.MinimumSize = new System.Drawing.Size(1150, 700);
            this.Name = UiStrings.AllocateExpensesFormName();
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.RightToLeftLayout = true;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = UiStrings.AllocateExpensesFormTitle();
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.FrmAllocateExpenses_KeyDown);
            this.root.ResumeLayout(false);
            this.top.ResumeLayout(false);
            this.strip.ResumeLayout(false);
            this.strip.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._chkIncludeGifts.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._spnDecimals.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.card)).EndInit();
            this.card.ResumeLayout(false);
            this.center.ResumeLayout(false);
            this.center.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._gc)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._gv)).EndInit();
            this.bottom.ResumeLayout(false);
            this.leftBtns.ResumeLayout(false);
            this.rightBtns.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
