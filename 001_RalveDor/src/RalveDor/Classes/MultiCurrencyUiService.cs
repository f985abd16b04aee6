using System;
using System.Data;
using System.Globalization;
using System.Collections.Generic;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Views.Grid;
using MySql.Data.MySqlClient;
using RalveDor.Models;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.Classes
{
    /// <summary>
    /// Builds currency data and sets up editors on top of DatabaseAccess. The flag cache and the
    /// failure set are static, so every instance shares them, and FlagCacheSync guards both.
    /// </summary>
    public sealed class MultiCurrencyUiService
    {
        // الوظيفة: هذا الحقل يمثل كائن التزامن المستخدم لمنع سباقات الخيوط في العملات.
        private static readonly object FlagCacheSync = new object();
        // الوظيفة: هذا الحقل يجمع بيانات MultiCurrencyFlag Cache كي يحافظ على تتبع العملات.
        private static readonly Dictionary<string, Tuple<bool, DateTime>> MultiCurrencyFlagCache = new Dictionary<string, Tuple<bool, DateTime>>(StringComparer.Ordinal);
        // الوظيفة: هذا الحقل يحدد المدة الزمنية المسموح بها لعمليات FlagCache Ttl.
        private static readonly TimeSpan FlagCacheTtl = TimeSpan.FromSeconds(30);
        // الوظيفة: هذا الحقل يجمع بيانات MultiCurrencyFlag Failed Keys كي يحافظ على تتبع العملات.
        private static readonly HashSet<string> MultiCurrencyFlagFailedKeys = new HashSet<string>(StringComparer.Ordinal);
        // الوظيفة: هذا الحقل يمثل وصول قاعدة البيانات المستخدم داخل هذه الفئة.
        private readonly DatabaseAccess _db;
        // الوظيفة: هذا الحقل يقوم بتنفيذ عملية Compat.
        private readonly MultiCurrencyDbCompat _compat;

        // الوظيفة: هذا البناء يهيئ كائن MultiCurrencyUiService ويحفظ القيم التي يحتاجها لاحقاً.
        public MultiCurrencyUiService() : this(new DatabaseAccess())
        {
        }

        public MultiCurrencyUiService(DatabaseAccess db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _compat = new MultiCurrencyDbCompat(_db);
        }

        // الوظيفة: هذه الدالة تعيد قيمة تدل على ما إذا كان IsCurrencyFeatureAvailable.
        public bool IsCurrencyFeatureAvailable()
        {
            return _compat.TableExists(UiStrings.CurrencyTable()) &&
                   _compat.ColumnExists(UiStrings.CurrencyTable(), UiStrings.IdColumn());
        }

        // الوظيفة: هذه الدالة تقوم بقراءة Base Currency Id.
        public int GetBaseCurrencyId()
        {
            return _compat.ResolveBaseCurrencyId();
        }

        // الوظيفة: هذه الدالة تعيد قيمة تدل على ما إذا كان IsSystemMultiCurrencyEnabled.
        public bool IsSystemMultiCurrencyEnabled()
        {
            if (!DatabaseAccess.IsDatabaseApplied) return false;
            if (!IsCurrencyFeatureAvailable()) return false;

            // The cache is keyed per connection, so each database keeps its own flag and its own
            // failure state.
            string key = _db.ConnectionCacheKey;
            // Only the dictionary access is locked. The query runs outside the lock, so two
            // threads holding an expired entry can both query, and the later write wins.
            lock (FlagCacheSync)
            {
                // An entry younger than 30 seconds is returned without touching the database. An
                // older entry is refreshed below but kept for the failure path.
                if (MultiCurrencyFlagCache.TryGetValue(key, out Tuple<bool, DateTime> cached) &&
                    (DateTime.UtcNow - cached.Item2) < FlagCacheTtl)
                {
                    return cached.Item1;
                }
            }

            try
            {
                // The flag is on only when the scalar converts to exactly 1. Null, DBNull or an
                // unconvertible value becomes 0 and reads as off, while a boolean true counts as
                // 1.
                bool result = SafeToInt(_db.ExecuteScalar(UiStrings.MultiCurrencyFlagQuery()), 0) == 1;

                lock (FlagCacheSync)
                {
                    // A successful read restamps the entry and clears the failure marker, so the
                    // next failure for this key is logged again.
                    MultiCurrencyFlagCache[key] = Tuple.Create(result, DateTime.UtcNow);
                    MultiCurrencyFlagFailedKeys.Remove(key);
                }

                return result;
            }
            catch (MySqlException ex)
            {
                // Only MySqlException and InvalidOperationException fall back to the cache; any
                // other exception reaches the caller.
                return HandleMultiCurrencyFlagReadFailure(key, ex);
            }
            catch (InvalidOperationException ex)
            {
                return HandleMultiCurrencyFlagReadFailure(key, ex);
            }
        }

        // الوظيفة: هذه الدالة تعيد قيمة تدل على ما إذا كان HandleMultiCurrencyFlagReadFailure.
        private static bool HandleMultiCurrencyFlagReadFailure(string key, Exception ex)
        {
            bool firstFailureForKey;
            bool hasCachedValue;
            bool cachedValue = false;

            lock (FlagCacheSync)
            {
                // HashSet.Add returns true only when the key was absent. Consecutive failures are
                // therefore logged once, until a successful read removes the key.
                firstFailureForKey = MultiCurrencyFlagFailedKeys.Add(key);
                // The TTL is not checked here, so an expired value is still returned rather than
                // failing the caller.
                hasCachedValue = MultiCurrencyFlagCache.TryGetValue(key, out Tuple<bool, DateTime> cached);
                if (hasCachedValue)
                    cachedValue = cached.Item1;
            }

            if (firstFailureForKey)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Currency,
                    UiStrings.FlagProbeSource(),
                    sourceService: UiStrings.CurrencyProbeOperation(),
                    userMessage: hasCachedValue ? UiStrings.FlagVerifyFailedMessage() : UiStrings.FlagResolveFailedMessage());
            }

            // If nothing was ever cached for this connection, there is no value to fall back on.
            // The caller gets a user-facing exception instead of a guessed flag.
            if (!hasCachedValue)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    UiStrings.FlagUnavailableMessage() + Environment.NewLine +
                    UiStrings.FlagUnavailableHint() + Environment.NewLine +
                    UiStrings.FlagUnavailableRetry()));
            }

            return cachedValue;
        }

        // الوظيفة: هذه الدالة تعيد قيمة تدل على ما إذا كان HasAccountingMovements.
        public bool HasAccountingMovements()
        {
            // An exception while counting one table is logged and that table is skipped, so the
            // later tables are still checked. With no positive count the method answers false, the
            // same answer as for an empty database.
            if (!DatabaseAccess.IsDatabaseApplied) return false;
            string[] safetables = new[]
            {
                 UiStrings.SalesInvoiceTable(),
                 UiStrings.PurchaseInvoiceTable(),
                 UiStrings.TransferTable(),
                 UiStrings.PaymentsTable(),
                 UiStrings.CashCollectionTable(),
                 UiStrings.JournalVoucherTable()
             };
            foreach (string tbl in safetables)
            {
                try
                {
                    // Tables are checked in list order, and the loop stops at the first one with a
                    // positive count. The table name is concatenated into the SQL, and only names
                    // from the fixed list above reach it.
                    if (SafeToInt(_db.ExecuteScalar(UiStrings.MovementCountQueryStart() + tbl + UiStrings.MovementCountQueryEnd()), 0) > 0) return true;
                }
                catch (Exception ex)
                {
                    MelroliaErrorHandling.TryLogException(
                        ex,
                        MelroliaErrorCategory.Currency,
                        UiStrings.MovementProbeSource(),
                        sourceService: UiStrings.CurrencyProbeOperation(),
                        userMessage: UiStrings.MovementProbeFailedMessage());
                }
            }
            return false;
        }

        // الوظيفة: هذه الدالة تقوم بقراءة Currencies.
        public DataTable GetCurrencies(bool activeOnly)
        {
            DataTable dt = new DataTable();
            // When the feature is missing, the table comes back with no columns and no rows, not
            // null.
            if (!IsCurrencyFeatureAvailable()) return dt;

            string extraWhere = activeOnly ? UiStrings.ActiveCurrencyFilter() : string.Empty;
            string sql = UiStrings.CurrencySelectQuery() + extraWhere + UiStrings.CurrencyOrderBy();

            _db.GetData(sql, null, dt);
            EnsureCurrencyDisplayColumn(dt);
            return dt;
        }

        // الوظيفة: هذه الدالة تقوم بقراءة Currencies.
        public DataTable GetCurrencies()
        {
            return GetCurrencies(true);
        }

        // الوظيفة: تضيف عمود عرض العملة إلى الجدول إن لم يكن موجوداً وتملؤه لكل صف
        // بنص العرض (الاسم ثم الرمز ثم قيمة العمود الحالية).
        private static void EnsureCurrencyDisplayColumn(DataTable dt)
        {
            if (dt == null) return;

            // Calling this again adds no second column, but each row's text is recomputed.
            // FormatCurrencyDisplayText reads this column only when name and code are blank, so
            // only then does an earlier value survive.
            if (!dt.Columns.Contains(UiStrings.CurrencyDisplayColumn()))
            {
                dt.Columns.Add(UiStrings.CurrencyDisplayColumn(), typeof(string));
            }

            foreach (DataRow row in dt.Rows)
            {
                row[UiStrings.CurrencyDisplayColumn()] = FormatCurrencyDisplayText(row);
            }
        }

        // الوظيفة: تربط GridLookUpEdit وعرض القائمة المنسدلة بجدول العملات: عمود العرض
        // للنص، والمعرف للقيمة، ثم تعيد بناء أعمدة القائمة وتخفي الأعمدة الداخلية
        // وتضبط العناوين والترتيب والعرض وتنسيق عمود السعر.
        public void BindCurrencyLookup(GridLookUpEdit lkp, GridView view, DataTable dt)
        {
            if (lkp == null) return;

            EnsureCurrencyDisplayColumn(dt);

            lkp.Properties.DataSource = dt;
            lkp.Properties.DisplayMember = UiStrings.CurrencyDisplayColumn();
            lkp.Properties.ValueMember = UiStrings.IdColumn();
            lkp.Properties.NullText = string.Empty;
            lkp.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
            lkp.Properties.PopupFilterMode = PopupFilterMode.StartsWith;
            lkp.Properties.ImmediatePopup = true;
            lkp.Properties.PopupSizeable = true;
            lkp.Properties.BestFitMode = DevExpress.XtraEditors.Controls.BestFitMode.BestFitResizePopup;

            if (view != null)
            {
                lkp.Properties.PopupView = view;
                // Existing columns are cleared before PopulateColumns, so binding the same view
                // again does not keep columns from an earlier table.
                view.Columns.Clear();
                view.OptionsView.ShowGroupPanel = false;
                view.OptionsSelection.EnableAppearanceFocusedCell = false;
                view.OptionsView.ShowAutoFilterRow = true;
                view.PopulateColumns(dt);

                // Each column is checked for null because the popup has only the columns the
                // loaded table has.
                if (view.Columns[UiStrings.IdColumn()] != null) view.Columns[UiStrings.IdColumn()].Visible = false;
                if (view.Columns[UiStrings.IsActiveColumn()] != null) view.Columns[UiStrings.IsActiveColumn()].Visible = false;
                if (view.Columns[UiStrings.DefaultRateToBaseColumn()] != null) view.Columns[UiStrings.DefaultRateToBaseColumn()].Visible = false;
                if (view.Columns[UiStrings.DefaultPurchaseRateToBaseColumn()] != null) view.Columns[UiStrings.DefaultPurchaseRateToBaseColumn()].Visible = false;
                if (view.Columns[UiStrings.UsesMultiUnitsColumn()] != null) view.Columns[UiStrings.UsesMultiUnitsColumn()].Visible = false;
                if (view.Columns[UiStrings.CurrencyDisplayColumn()] != null) view.Columns[UiStrings.CurrencyDisplayColumn()].Visible = false;

                if (view.Columns[UiStrings.CurrencyNameColumn()] != null)
                {
                    view.Columns[UiStrings.CurrencyNameColumn()].Caption = UiStrings.CurrencyNameCaption();
                    view.Columns[UiStrings.CurrencyNameColumn()].VisibleIndex = 0;
                    view.Columns[UiStrings.CurrencyNameColumn()].Width = 160;
                }
                if (view.Columns[UiStrings.SaleRateColumn()] != null)
                {
                    view.Columns[UiStrings.SaleRateColumn()].Caption = UiStrings.SaleRateCaption();
                    view.Columns[UiStrings.SaleRateColumn()].VisibleIndex = 1;
                    view.Columns[UiStrings.SaleRateColumn()].DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    view.Columns[UiStrings.SaleRateColumn()].DisplayFormat.FormatString = UiStrings.RateFormat();
                    view.Columns[UiStrings.SaleRateColumn()].Width = 105;
                }
                if (view.Columns[UiStrings.ExternalRefColumn()] != null)
                {
                    view.Columns[UiStrings.ExternalRefColumn()].Caption = UiStrings.ExternalRefCaption();
                    view.Columns[UiStrings.ExternalRefColumn()].VisibleIndex = 2;
                    view.Columns[UiStrings.ExternalRefColumn()].Width = 120;
                }
                if (view.Columns[UiStrings.CurrencyCodeColumn()] != null)
                {
                    view.Columns[UiStrings.CurrencyCodeColumn()].Caption = UiStrings.CurrencyCodeCaption();
                    view.Columns[UiStrings.CurrencyCodeColumn()].VisibleIndex = 3;
                    view.Columns[UiStrings.CurrencyCodeColumn()].Width = 90;
                }
                if (view.Columns[UiStrings.CurrencySymbolColumn()] != null)
                {
                    view.Columns[UiStrings.CurrencySymbolColumn()].Caption = UiStrings.CurrencySymbolCaption();
                    view.Columns[UiStrings.CurrencySymbolColumn()].VisibleIndex = 4;
                    view.Columns[UiStrings.CurrencySymbolColumn()].Width = 70;
                }

                // BestFitColumns runs after the fixed widths above and can change them to fit the
                // content.
                view.BestFitColumns();
            }
        }

        // الوظيفة: هذه الدالة تقوم بقراءة CurrencyName.
        public string GetCurrencyName(DataTable dt, object currencyId)
        {
            int id = SafeToInt(currencyId);
            // An id of zero or below, or anything SafeToInt cannot convert, counts as no selection
            // and gives an empty string.
            if (dt == null || dt.Rows.Count == 0 || id <= 0) return string.Empty;

            foreach (DataRow row in dt.Rows)
            {
                if (SafeToInt(row[UiStrings.IdColumn()]) == id)
                {
                    string name = Convert.ToString(row[UiStrings.CurrencyNameColumn()]);
                    string code = Convert.ToString(row[UiStrings.CurrencyCodeColumn()]);
                    // The code stands in when the name is blank.
                    return !string.IsNullOrWhiteSpace(name) ? name : code;
                }
            }
            return string.Empty;
        }

        // الوظيفة: هذه الدالة تقوم بقراءة CurrencySymbol.
        public string GetCurrencySymbol(DataTable dt, object currencyId)
        {
            int id = SafeToInt(currencyId);
            if (dt == null || dt.Rows.Count == 0 || id <= 0) return string.Empty;

            foreach (DataRow row in dt.Rows)
            {
                // The first row with the id decides. A blank or missing symbol gives an empty
                // string without looking at later rows.
                if (SafeToInt(row[UiStrings.IdColumn()]) != id)
                    continue;

                if (row.Table.Columns.Contains(UiStrings.CurrencySymbolColumn()))
                {
                    string symbol = Convert.ToString(row[UiStrings.CurrencySymbolColumn()]);
                    if (!string.IsNullOrWhiteSpace(symbol))
                        return symbol.Trim();
                }
                return string.Empty;
            }
            return string.Empty;
        }

        // الوظيفة: هذه الدالة تقوم بقراءة CurrencyDisplay.
        public string GetCurrencyDisplay(DataTable dt, object currencyId)
        {
            int id = SafeToInt(currencyId);
            if (dt == null || dt.Rows.Count == 0 || id <= 0) return string.Empty;

            foreach (DataRow row in dt.Rows)
            {
                if (SafeToInt(row[UiStrings.IdColumn()]) == id)
                {
                    return FormatCurrencyDisplayText(row);
                }
            }
            return string.Empty;
        }

        // الوظيفة: يحسم معرف العملة المختار فعلياً من شاشة GridLookUpEdit/نص العرض.
        public int ResolveCurrencyIdFromLookup(DataTable dt, object editValue, string displayText, int fallbackId)
        {
            // A positive edit value always wins. The display text is matched only when the editor
            // holds no usable id.
            int resolved = SafeToInt(editValue, 0);
            if (resolved > 0) return resolved;

            string rawDisplay = (displayText ?? string.Empty).Trim();
            string cleanDisplay = SanitizeCurrencyLookupText(rawDisplay);
            // An empty table or blank text returns fallbackId unchanged.
            if (dt == null || dt.Rows.Count == 0 || string.IsNullOrWhiteSpace(rawDisplay))
                return fallbackId;

            foreach (DataRow row in dt.Rows)
            {
                string display = FormatCurrencyDisplayText(row);
                string symbol = row.Table.Columns.Contains(UiStrings.CurrencySymbolColumn())
                    ? Convert.ToString(row[UiStrings.CurrencySymbolColumn()])
                    : string.Empty;
                string code = row.Table.Columns.Contains(UiStrings.CurrencyCodeColumn())
                    ? Convert.ToString(row[UiStrings.CurrencyCodeColumn()])
                    : string.Empty;
                string name = row.Table.Columns.Contains(UiStrings.CurrencyNameColumn())
                    ? Convert.ToString(row[UiStrings.CurrencyNameColumn()])
                    : string.Empty;

                // Rows are tried in table order, ignoring case and outer spaces. The first row
                // whose display, name, code or symbol matches the raw or cleaned text wins.
                if (TextEquals(display, rawDisplay) ||
                    TextEquals(display, cleanDisplay) ||
                    TextEquals(name, rawDisplay) ||
                    TextEquals(name, cleanDisplay) ||
                    TextEquals(code, rawDisplay) ||
                    TextEquals(code, cleanDisplay) ||
                    TextEquals(symbol, rawDisplay) ||
                    TextEquals(symbol, cleanDisplay))
                {
                    // A row whose id cannot be converted yields fallbackId instead of 0.
                    return SafeToInt(row[UiStrings.IdColumn()], fallbackId);
                }

                // The combined form is tried only after the single fields. For example, name
                // "Dollar" and code "USD" give "Dollar", then PayTypeSeparator, then "USD".
                if (TextEquals(JoinDistinct(name, code), cleanDisplay))
                {
                    return SafeToInt(row[UiStrings.IdColumn()], fallbackId);
                }
            }

            return fallbackId;
        }

        // الوظيفة: ينظف نص العرض بقطع ما بعد الفاصل '|' قبل مطابقته مع قائمة العملات.
        private static string SanitizeCurrencyLookupText(string value)
        {
            string text = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;

            // Text from the first '|' onward is dropped, so "Dollar | USD" is matched as "Dollar".
            int markerIndex = text.IndexOf('|');
            if (markerIndex >= 0)
                text = text.Substring(0, markerIndex).Trim();

            return text;
        }

        // الوظيفة: مقارنة نصوص العملات مع تجاهل المسافات والحالة.
        private static bool TextEquals(string left, string right)
        {
            return string.Equals((left ?? string.Empty).Trim(), (right ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        // الوظيفة: دمج الاسم والرمز بدون تكرار عند توافقهما.
        private static string JoinDistinct(string first, string second)
        {
            // The first non-blank value leads. The second is appended only if the first does not
            // already contain it, using an ordinal, case-sensitive Contains. So "US Dollar" with
            // "Dollar" stays "US Dollar".
            string id = !string.IsNullOrWhiteSpace(first) ? first.Trim() : (!string.IsNullOrWhiteSpace(second) ? second.Trim() : string.Empty);
            if (!string.IsNullOrWhiteSpace(second) && !id.Contains(second.Trim()))
                id = id + UiStrings.PayTypeSeparator() + second.Trim();
            return id.Trim();
        }

        // الوظيفة: هذه الدالة تقوم بتحويل Format Currency Display Text.
        private static string FormatCurrencyDisplayText(DataRow row)
        {
            if (row == null) return string.Empty;

            string name = row.Table.Columns.Contains(UiStrings.CurrencyNameColumn()) ? Convert.ToString(row[UiStrings.CurrencyNameColumn()]) : string.Empty;
            string code = row.Table.Columns.Contains(UiStrings.CurrencyCodeColumn()) ? Convert.ToString(row[UiStrings.CurrencyCodeColumn()]) : string.Empty;
            string displayColumn = row.Table.Columns.Contains(UiStrings.CurrencyDisplayColumn()) ? Convert.ToString(row[UiStrings.CurrencyDisplayColumn()]) : string.Empty;

            // The name wins over the code, and the stored display column is used only when both
            // are blank.
            if (!string.IsNullOrWhiteSpace(name)) return name.Trim();
            if (!string.IsNullOrWhiteSpace(code)) return code.Trim();
            if (string.IsNullOrWhiteSpace(displayColumn)) return string.Empty;

            return displayColumn.Trim();
        }

        // الوظيفة: Resolves the exchange rate for a currency and date through
        // DocumentExchangeRateService.Resolve with the given rate type and
        // currency-table fallback option.
        public DocumentExchangeRateResult ResolveDocumentExchangeRate(int currencyId, DateTime rateDate, int baseCurrencyId, string rateType = null, bool allowCurrencyTableFallback = false)
        {
            DocumentExchangeRateService service = new DocumentExchangeRateService(_db);
            return service.Resolve(currencyId, baseCurrencyId, rateDate, rateType, allowCurrencyTableFallback);
        }

        // الوظيفة: Resolves the operational rate (with currency-table fallback)
        // for the given date, fails through CurrencyRateContract when the lookup
        // did not succeed, and returns the effective rate to base.
        public decimal ResolveRateToBase(int currencyId, DateTime rateDate, int baseCurrencyId)
        {
            // Uses the operational rate type and allows falling back to the currency table's own
            // rate.
            var result = ResolveDocumentExchangeRate(currencyId, rateDate, baseCurrencyId, UiStrings.OperationalRateType(), true);
            string label = CurrencyRateContract.CurrencyLabel(_db, currencyId);
            // The lookup check runs before any rate is computed. If result is null, Effective
            // receives a rate of 0.
            CurrencyRateContract.EnsureLookupSucceededOrThrow(result, currencyId, label, rateDate.Date);
            return CurrencyRateContract.Effective(
                result == null ? 0m : result.ExchangeRate,
                currencyId,
                baseCurrencyId,
                label,
                rateDate.Date);
        }

        // الوظيفة: Synchronises an exchange-rate SpinEdit to a currency: forces
        // 1 / read-only for the base currency, otherwise shows the resolved
        // rate (or 0 when none was resolved / not positive), clamps min/max and
        // sets the 0.001 increment.
        public void ApplyCurrencyToRateEditor(SpinEdit editor, int currencyId, int baseCurrencyId, decimal resolvedRate)
        {
            if (editor == null) return;

            // The base currency is always shown as 1. A zero or negative resolved rate shows as 0.
            decimal effectiveRate = currencyId == baseCurrencyId
                ? 1m
                : (resolvedRate > 0m ? resolvedRate : 0m);

            editor.EditValue = effectiveRate;
            editor.Properties.MinValue = 0m;
            editor.Properties.MaxValue = 999999999m;
            editor.Properties.Increment = 0.001m;
            editor.Properties.Mask.EditMask = UiStrings.RateFormat();
            // Only the base currency rate is locked. The editor is re-enabled on every call, so an
            // earlier disable does not carry over.
            editor.Properties.ReadOnly = (currencyId == baseCurrencyId);
            editor.Enabled = true;
        }

        // الوظيفة: Converts a grid cell value via SafeToDecimal, rounds to the
        // nearest integer with MidpointRounding.ToEven, clamps to
        // int.MinValue/int.MaxValue and falls back to def on failure.
        public static int SafeToInt(object value, int def)
        {
            // A boxed int returns before any decimal work, so it is never rounded or clamped.
            if (value is int intValue)
                return intValue;

            if (value == null || value == DBNull.Value)
                return def;

            // decimal.MinValue serves as the failure marker, standing for the def that
            // SafeToDecimal returns when it cannot convert.
            decimal dec = SafeToDecimal(value, decimal.MinValue);
            if (dec == decimal.MinValue)
                return def;

            // Values beyond the int range are clamped rather than overflowing; for example,
            // 3000000000 gives int.MaxValue.
            if (dec >= int.MaxValue)
                return int.MaxValue;

            if (dec <= int.MinValue)
                return int.MinValue;

            // Midpoints round to even: 2.5 gives 2, 3.5 gives 4 and -2.5 gives -2.
            return (int)Math.Round(dec, MidpointRounding.ToEven);
        }

        // الوظيفة: Convenience overload — SafeToInt with a fallback default of 0.
        public static int SafeToInt(object value)
        {
            return SafeToInt(value, 0);
        }

        // الوظيفة: Converts a grid cell value to decimal, type-by-type (decimal,
        // int, long, short, byte, bool, double, float range-checked against
        // the decimal range) then via a current/invariant-culture string
        // parse with def as the final fallback.
        public static decimal SafeToDecimal(object value, decimal def)
        {
            if (value == null || value == DBNull.Value) return def;

            if (value is decimal decValue) return decValue;
            if (value is int intValue) return intValue;
            if (value is long longValue) return longValue;
            if (value is short shortValue) return shortValue;
            if (value is byte byteValue) return byteValue;
            if (value is bool boolValue) return boolValue ? 1m : 0m;

            if (value is double dblValue)
            {
                // The bound sits just inside decimal's range of about 7.92E+28, so the cast cannot
                // overflow. The comparisons are negated so that NaN also fails and returns def, as
                // do both infinities.
                if (!(dblValue >= -7.9E+28) || !(dblValue <= 7.9E+28)) return def;
                return (decimal)dblValue;
            }

            if (value is float fltValue)
            {
                // Same range guard for float, including NaN and infinities.
                if (!(fltValue >= -7.9E+28f) || !(fltValue <= 7.9E+28f)) return def;
                return (decimal)fltValue;
            }

            // Other types, strings included, go through text. NumberStyles.Any accepts currency
            // symbols, thousands separators and parentheses for negatives.
            string text = Convert.ToString(value, CultureInfo.CurrentCulture);
            if (string.IsNullOrWhiteSpace(text)) return def;

            decimal parsed;
            // The current culture is tried first, so "1,5" reads as 1.5 where a comma is the
            // decimal separator. The invariant culture is a second chance for text the current
            // culture rejects.
            if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out parsed))
                return parsed;
            if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out parsed))
                return parsed;

            return def;
        }

        // الوظيفة: Convenience overload — SafeToDecimal with a fallback default of 0.
        public static decimal SafeToDecimal(object value)
        {
            return SafeToDecimal(value, 0m);
        }
    }
}
