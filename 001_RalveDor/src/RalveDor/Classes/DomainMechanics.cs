/*
 * Holds static helpers for the active fiscal year, invoice-type SQL and print scopes.
 * DaqiqFiscalYearContext resolves the active year through a fallback chain: the per-user setting,
 * the session setting, the database app-state row, then queries on the year table. It stores the
 * chosen id in the application settings and caches that year's bounds behind a lock, so date
 * defaults avoid repeated queries; SetActiveFiscalYear and the registered reset callback clear
 * that cache. DaqiqInvoiceKinds names the numeric invoice_type codes, groups them into sets, and
 * builds SQL fragments (IN lists, signed CASE sums, type names) from those sets. DaqiqPrintScopes
 * maps an invoice type to the print scope that selects dialog options, and
 * ItemLookupRefreshService only forwards to DaqiqLookupCacheService.
 */
global using MelroliaFiscalYearContext = RalveDor.Classes.DaqiqFiscalYearContext;
global using MelroliaInvoiceKinds = RalveDor.Classes.DaqiqInvoiceKinds;
global using MelroliaPrintScopes = RalveDor.Classes.DaqiqPrintScopes;
using System;
using System.Data;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using RalveDor.AppClasses.FiscalYears;
using RalveDor.Classes.Audit;
using RalveDor.Classes.AutoCompleteStyle;
using RalveDor.Classes.Printing;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    /// <summary>
    /// Process-wide fiscal-year context shared by all moods and MDI tabs.
    /// Resolution order: in-memory property -> Accounting Office UserID settings ->
    /// AppState.active_fiscal_year_id -> first open year.
    /// </summary>
    public static class DaqiqFiscalYearContext
    {
        /// <summary>
        /// The bare key holds the last year chosen by any user. The key with "." and a user id
        /// appended holds that user's choice, which TryGetCpaActiveFiscalYearId reads first.
        /// </summary>
        private const string CpaActiveFySettingPrefix = "AccountingOffice.ActiveFiscalYear";

        /// <summary>
        /// Guards all five cached fields together, so a reader never sees the id of one year with
        /// the bounds of another. A zero id or MinValue bounds mean the cache is empty.
        /// </summary>
        private static readonly object CacheSync = new object();
        private static int _cachedFyId;
        private static DateTime _cachedStart;
        private static DateTime _cachedEnd;
        private static string _cachedName = string.Empty;
        private static bool _cachedClosed;

        /// <summary>
        /// Registers a reset callback with DaqiqDatabaseContext under this class's name. When it
        /// runs, the stored active year becomes 0 and the cache is cleared, so the next lookup
        /// resolves again from the database.
        /// </summary>
        static DaqiqFiscalYearContext()
        {
            DaqiqDatabaseContext.Register("DaqiqFiscalYearContext", () => { App.AppSettings2.Default.ActiveFiscalYearID = 0; InvalidateCache(); });
        }

        /// <summary>
        /// Returns the cache to its empty state; the next TryGetActiveFiscalYearBounds call rereads
        /// the year row.
        /// </summary>
        public static void InvalidateCache()
        {
            lock (CacheSync)
            {
                _cachedFyId = 0;
                _cachedStart = DateTime.MinValue;
                _cachedEnd = DateTime.MinValue;
                _cachedName = string.Empty;
                _cachedClosed = false;
            }
        }

        /// <summary>
        /// Returns the year id from the first rule that yields one. It returns 0 when no rule does
        /// or when a query throws, and the exception is logged. Without an applied database, the
        /// stored setting is returned unchecked.
        /// </summary>
        public static int Resolve()
        {
            if (!DatabaseAccess.IsDatabaseApplied) return App.AppSettings2.Default.ActiveFiscalYearID;

            try
            {
                DatabaseAccess db = new DatabaseAccess();

                // In Accounting Office mode the user's saved year is tried first, then the session
                // year. Both checks pass false, so a closed but undeleted year is accepted here.
                // If no open year exists either, control falls through to the shared chain below.
                if (DaqiqFiscalYearPolicyService.IsAccountingOfficeMode(null))
                {
                    int cpaUserFy = TryGetCpaActiveFiscalYearId(db);
                    if (cpaUserFy > 0 && IsOpenFiscalYear(db, cpaUserFy, false))
                        return cpaUserFy;

                    int cpaSessionFy = App.AppSettings2.Default.ActiveFiscalYearID;
                    if (cpaSessionFy > 0 && IsOpenFiscalYear(db, cpaSessionFy, false))
                        return cpaSessionFy;

                    // Picks the newest open year by start date; ties go to the higher id.
                    object cpaFirstOpen = db.ExecuteScalar(
                        @"SELECT fiscal_year_id FROM accounting_fiscal_years
                          WHERE IS_DELETED = 0 AND IS_CLOSED = 0
                          ORDER BY `start_date` DESC, fiscal_year_id DESC LIMIT 1");
                    if (cpaFirstOpen != null && cpaFirstOpen != DBNull.Value)
                        return Convert.ToInt32(cpaFirstOpen);
                }

                // The app-state row's year is returned as stored, with no further query on the
                // year table.
                object appState = db.ExecuteScalar(
                    "SELECT active_fiscal_year_id FROM accounting_app_state WHERE state_id = 1 LIMIT 1");
                if (appState != null && appState != DBNull.Value)
                    return Convert.ToInt32(appState);

                // Outside office mode this session check requires the year to be open, unlike the
                // office-mode checks above.
                int sessionFy = App.AppSettings2.Default.ActiveFiscalYearID;
                if (sessionFy > 0 && IsOpenFiscalYear(db, sessionFy, true))
                    return sessionFy;

                object firstOpen = db.ExecuteScalar(
                    @"SELECT fiscal_year_id FROM accounting_fiscal_years
                      WHERE IS_DELETED = 0 AND IS_CLOSED = 0
                      ORDER BY `start_date` DESC, fiscal_year_id DESC LIMIT 1");
                if (firstOpen != null && firstOpen != DBNull.Value)
                    return Convert.ToInt32(firstOpen);

                // Last resort is the oldest undeleted year, even a closed one, so a database
                // holding only closed years still yields an id.
                object anyYear = db.ExecuteScalar(
                    "SELECT fiscal_year_id FROM accounting_fiscal_years WHERE IS_DELETED = 0 ORDER BY `start_date` ASC LIMIT 1");
                if (anyYear != null && anyYear != DBNull.Value)
                    return Convert.ToInt32(anyYear);

                return 0;
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, "FiscalYear.Resolve", null,
                    "DaqiqFiscalYearContext", "تعذر تحديد السنة المالية النشطة", null, null, null, DaqiqErrorSeverity.Error);
                return 0;
            }
        }

        /// <summary>Switch active FY for the whole process (all moods). Accounting Office: stored per user.</summary>
        public static void SetActiveFiscalYear(int fiscalYearId)
        {
            // Zero or negative ids are ignored, leaving the current year and the cache as they
            // are.
            if (fiscalYearId <= 0) return;

            // The setting is updated and the cache cleared before the database writes. The process
            // therefore switches years even if saving the office settings fails, and those
            // failures are swallowed.
            App.AppSettings2.Default.ActiveFiscalYearID = fiscalYearId;
            InvalidateCache();

            if (DatabaseAccess.IsDatabaseApplied && DaqiqFiscalYearPolicyService.IsAccountingOfficeMode(null))
            {
                try
                {
                    int uid = 0;
                    try { uid = App.AppSettings2.Default.CurrentUserID; } catch { uid = 0; }

                    string val = fiscalYearId.ToString(CultureInfo.InvariantCulture);
                    // Writes the per-user key only when a current user id is known, then always
                    // writes the shared key. TryGetCpaActiveFiscalYearId reads the shared key when
                    // no per-user value exists.
                    if (uid > 0)
                        DaqiqSettingsService.Set(CpaActiveFySettingPrefix + "." + uid.ToString(CultureInfo.InvariantCulture), val, uid,
                            "النطاق الحالي للسنة المالية لكل مستخدم");
                    DaqiqSettingsService.Set(CpaActiveFySettingPrefix, val, uid,
                        "آخر سنة مالية مختارة (افتراضي عند الدخول)");
                }
                catch { }
            }

            // Runs in every mode, so open main shells refresh their year lists after each switch.
            NotifyMainShellsFiscalYearChanged();
        }

        /// <summary>Update year combos on modern and optional launch ribbon shells.</summary>
        public static void NotifyMainShellsFiscalYearChanged()
        {
            try
            {
                // Forms that need it are updated through BeginInvoke, which queues the refresh on
                // their own thread without waiting. Any exception during the scan is swallowed.
                foreach (Form f in Application.OpenForms)
                {
                    if (f == null || f.IsDisposed) continue;
                    if (f is RalveDor.AppForms.Home.FrmMainNew legacy)
                    {
                        if (legacy.InvokeRequired) legacy.BeginInvoke((Action)legacy.RefreshFiscalYears);
                        else legacy.RefreshFiscalYears();
                    }
                    else if (f is RalveDor.AppForms.Home.Modern.FrmDaqiqModernMain modern)
                    {
                        if (modern.InvokeRequired) modern.BeginInvoke((Action)modern.RefreshFiscalYearData);
                        else modern.RefreshFiscalYearData();
                    }
                }
            }
            catch { }
        }

        /// <summary>Call once after database boot / helper rebind (login splash).</summary>
        public static void ApplyAtLogin()
        {
            // Only a positive result is stored; when Resolve returns 0, the previous setting and
            // cache stay untouched.
            int effective = Resolve();
            if (effective > 0)
            {
                App.AppSettings2.Default.ActiveFiscalYearID = effective;
                InvalidateCache();
            }
        }

        /// <summary>
        /// New document date: today when inside the active FY; FY start if before it;
        /// the last day of the FY if after it. Keeps the time-of-day.
        /// </summary>
        public static DateTime GetDefaultDocumentDate()
        {
            // Example: if today is three days after the year's end, the result is the end day at
            // today's time of day. If today is before the start, the result is the start day at
            // today's time. Without resolvable bounds the result is simply now.
            DateTime today = DateTime.Now;
            if (!TryGetActiveFiscalYearBounds(out _, out DateTime start, out DateTime end, out _, out _))
                return today;

            if (today.Date >= start.Date && today.Date <= end.Date)
                return today;
            if (today.Date > end.Date)
                return end.Date.Add(today.TimeOfDay);

            return start.Date.Add(today.TimeOfDay);
        }

        /// <summary>
        /// Cached FY bounds for pickers, date editors and print footers. Call InvalidateCache
        /// after editing an FY's dates. Returns false when nothing is resolved.
        /// </summary>
        public static bool TryGetActiveFiscalYearBounds(
            out int fiscalYearId,
            out DateTime startDate,
            out DateTime endDate,
            out string name,
            out bool isClosed)
        {
            // All outputs get empty values first, so every false return leaves them defined.
            fiscalYearId = 0;
            startDate = DateTime.MinValue;
            endDate = DateTime.MinValue;
            name = string.Empty;
            isClosed = false;

            if (!DatabaseAccess.IsDatabaseApplied)
                return false;

            int id;
            // The stored setting wins. Resolve runs only when the setting is zero or negative, and
            // its result is not written back here.
            try { id = App.AppSettings2.Default.ActiveFiscalYearID; }
            catch { id = 0; }

            if (id <= 0)
                id = Resolve();

            if (id <= 0)
                return false;

            lock (CacheSync)
            {
                // A cache hit needs the same id and both bounds set. A changed id, as after
                // SetActiveFiscalYear, forces a new query.
                if (_cachedFyId == id &&
                    _cachedStart != DateTime.MinValue &&
                    _cachedEnd != DateTime.MinValue)
                {
                    fiscalYearId = _cachedFyId;
                    startDate = _cachedStart;
                    endDate = _cachedEnd;
                    name = _cachedName;
                    isClosed = _cachedClosed;
                    return true;
                }
            }

            try
            {
                // The query runs outside the lock; the cache is filled only after a row is read.
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    DataTable dt = db.GetData(
                        "SELECT fiscal_year_id, `start_date`, `end_date`, name, is_closed " +
                        "FROM accounting_fiscal_years WHERE fiscal_year_id = @fy_id AND IS_DELETED = 0 LIMIT 1",
                        new MySqlParameter("@fy_id", MySqlDbType.Int32) { Value = id });

                    // A deleted or missing year returns false without touching the cache.
                    if (dt == null || dt.Rows.Count == 0)
                        return false;

                    DataRow r = dt.Rows[0];
                    int fyId = Convert.ToInt32(r["fiscal_year_id"]);
                    // Both bounds are cut to whole days, so callers always compare time-free
                    // values.
                    DateTime sd = Convert.ToDateTime(r["start_date"]).Date;
                    DateTime ed = Convert.ToDateTime(r["end_date"]).Date;
                    string fyName = Convert.ToString(r["name"]) ?? string.Empty;
                    bool closed = Convert.ToInt32(r["is_closed"]) != 0;

                    lock (CacheSync)
                    {
                        _cachedFyId = fyId;
                        _cachedStart = sd;
                        _cachedEnd = ed;
                        _cachedName = fyName;
                        _cachedClosed = closed;
                    }

                    fiscalYearId = fyId;
                    startDate = sd;
                    endDate = ed;
                    name = fyName;
                    isClosed = closed;
                    return true;
                }
            }
            catch
            {
                // Any query or conversion failure returns false, with the empty outputs set above.
                return false;
            }
        }

        /// <summary>
        /// With requireOpen false, only existence and IS_DELETED = 0 are checked, so closed years
        /// pass. With true, IS_CLOSED = 0 is also required.
        /// </summary>
        private static bool IsOpenFiscalYear(DatabaseAccess db, int fyId, bool requireOpen)
        {
            string sql = requireOpen
                ? "SELECT 1 FROM accounting_fiscal_years WHERE fiscal_year_id = @fy_id AND IS_DELETED = 0 AND IS_CLOSED = 0 LIMIT 1"
                : "SELECT 1 FROM accounting_fiscal_years WHERE fiscal_year_id = @fy_id AND IS_DELETED = 0 LIMIT 1";
            object value = db.ExecuteScalar(sql,
                new MySqlParameter("@fy_id", MySqlDbType.Int32) { Value = fyId });
            return value != null && value != DBNull.Value;
        }

        /// <summary>
        /// Reads the per-user value first, then the shared value, skipping empty, non-numeric or
        /// non-positive strings. Returns 0 when neither parses. Example: a per-user value of "abc"
        /// with a shared value of "7" returns 7.
        /// </summary>
        private static int TryGetCpaActiveFiscalYearId(DatabaseAccess db)
        {
            int uid = 0;
            try { uid = App.AppSettings2.Default.CurrentUserID; } catch { uid = 0; }
            if (uid > 0)
            {
                string forUser = DaqiqSettingsService.GetString(
                    CpaActiveFySettingPrefix + "." + uid.ToString(CultureInfo.InvariantCulture), string.Empty);
                if (int.TryParse(forUser, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedUser) && parsedUser > 0)
                    return parsedUser;
            }

            string global = DaqiqSettingsService.GetString(CpaActiveFySettingPrefix, string.Empty);
            if (int.TryParse(global, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedGlobal) && parsedGlobal > 0)
                return parsedGlobal;

            return 0;
        }
    }

    /// <summary>
    /// Thin forwarders to DaqiqLookupCacheService; forceReload is passed through unchanged.
    /// </summary>
    public static class ItemLookupRefreshService
    {
        public static DataTable GetItemCategories(bool forceReload = false)
        {
            return DaqiqLookupCacheService.GetItemCategories(forceReload);
        }

        public static DataTable GetStores(bool forceReload = false)
        {
            return DaqiqLookupCacheService.GetStores(forceReload);
        }

        public static DataTable GetUnits(bool forceReload = false)
        {
            return DaqiqLookupCacheService.GetUnits(forceReload);
        }

        public static DataTable GetItemLookup(bool forceReload = false)
        {
            return DaqiqLookupCacheService.GetItemLookup(forceReload);
        }
    }

    /// <summary>
    /// مصدر واحد لتصنيف فواتير المبيعات والمشتريات داخل قاعدة البيانات.
    ///
    /// 0 مشتريات، 1 مبيعات، 2 مرتجع مشتريات، 3 مرتجع مبيعات،
    /// 4 رصيد افتتاحي، 5 صرف مخزني، 6 مشتريات مستهلك، 7 مبيعات خدمة.
    ///
    /// ملاحظة مهمة: لا يجوز اعتماد invoice_type = 1 وحده لأن المبيعات تشمل 7 أيضاً.
    /// ولا تستخدم هذه الدوال في أماكن لا يوجد فيها عمود نوع فاتورة.
    /// </summary>
    public static class DaqiqInvoiceKinds
    {
        /// <summary>
        /// Stored invoice_type codes; the grouped arrays and SQL builders below all derive from
        /// these values.
        /// </summary>
        public const int Purchase = 0;
        public const int Sale = 1;
        public const int PurchaseReturn = 2;
        public const int SaleReturn = 3;
        public const int OpeningStock = 4;
        public const int StockIssue = 5;
        public const int ConsumablePurchase = 6;
        public const int ServiceSale = 7;

        // Report column, formula and metric names read by the insights service; hidden, so each is its own name.
        public const string AccCashNetChange = nameof(AccCashNetChange);
        public const string AccCreditColumn = nameof(AccCreditColumn);
        public const string AccCurrentRatio = nameof(AccCurrentRatio);
        public const string AccDebitColumn = nameof(AccDebitColumn);
        public const string AccReceivablesAgingMetric = nameof(AccReceivablesAgingMetric);
        public const string AccReceivablesNetFormulaName = nameof(AccReceivablesNetFormulaName);
        public const string AgingAccountIdColumn = nameof(AgingAccountIdColumn);
        public const string AgingAccountNameColumn = nameof(AgingAccountNameColumn);
        public const string AgingBalanceColumn = nameof(AgingBalanceColumn);
        public const string AgingBucket0_30Column = nameof(AgingBucket0_30Column);
        public const string AgingBucket31_60Column = nameof(AgingBucket31_60Column);
        public const string AgingBucket61_90Column = nameof(AgingBucket61_90Column);
        public const string AgingBucket90PlusColumn = nameof(AgingBucket90PlusColumn);
        public const string BaseItemIdColumn = nameof(BaseItemIdColumn);
        public const string BaseItemNameColumn = nameof(BaseItemNameColumn);
        public const string ReportCostOfSalesFormulaName = nameof(ReportCostOfSalesFormulaName);
        public const string ReportGrossProfitFormulaName = nameof(ReportGrossProfitFormulaName);
        public const string ReportIncomeTaxFormulaName = nameof(ReportIncomeTaxFormulaName);
        public const string ReportNetProfitFormulaName = nameof(ReportNetProfitFormulaName);
        public const string ReportOperatingExpensesFormulaName = nameof(ReportOperatingExpensesFormulaName);
        public const string ReportOtherExpensesFormulaName = nameof(ReportOtherExpensesFormulaName);
        public const string ReportProfitBeforeTaxFormulaName = nameof(ReportProfitBeforeTaxFormulaName);
        public const string ReportSalesFormulaName = nameof(ReportSalesFormulaName);
        public const string StockQuantityColumn = nameof(StockQuantityColumn);
        public const string StockValueColumn = nameof(StockValueColumn);

        /// <summary>
        /// These sets feed both the In/CASE builders and the Is* checks. SaleKinds holds 1 and 7,
        /// so a filter on type 1 alone would miss service sales.
        /// </summary>
        public static readonly int[] SaleKinds = { Sale, ServiceSale };
        public static readonly int[] SaleReturnKinds = { SaleReturn };
        public static readonly int[] SaleScopeKinds = { Sale, SaleReturn, ServiceSale };
        public static readonly int[] PurchaseKinds = { Purchase, ConsumablePurchase };
        public static readonly int[] PurchaseReturnKinds = { PurchaseReturn };
        public static readonly int[] PurchaseScopeKinds = { Purchase, PurchaseReturn, ConsumablePurchase };
        public static readonly int[] StockIssueKinds = { StockIssue };
        public static readonly int[] ReturnKinds = { PurchaseReturn, SaleReturn };

        /// <summary>
        /// InboundKinds and OutboundKinds split the eight types by stock direction.
        /// OutflowQuantityScopeKinds also includes sale return 3, which SignedOutflowQuantity
        /// counts negative.
        /// </summary>
        public static readonly int[] InboundKinds = { Purchase, SaleReturn, OpeningStock, ConsumablePurchase };
        public static readonly int[] OutboundKinds = { Sale, PurchaseReturn, StockIssue, ServiceSale };
        public static readonly int[] OutflowQuantityScopeKinds = { Sale, SaleReturn, StockIssue, ServiceSale };
        public static readonly int[] AllKinds = { Purchase, Sale, PurchaseReturn, SaleReturn, OpeningStock, StockIssue, ConsumablePurchase, ServiceSale };

        /// <summary>
        /// IsActive is true only when both account ids are positive. The setters are internal, so
        /// outside code only reads pairs filled by ResolveGiftSellingPricePair.
        /// </summary>
        public sealed class GiftSellingPricePair
        {
            public int RevenueAccountId { get; internal set; }
            public string RevenueAccountCode { get; internal set; } = string.Empty;
            public int ExpenseAccountId { get; internal set; }
            public string ExpenseAccountCode { get; internal set; } = string.Empty;

            public bool IsActive
            {
                get { return RevenueAccountId > 0 && ExpenseAccountId > 0; }
            }
        }

        /// <summary>
        /// Normalizes a table alias to "x." form: "h", " h. " and "h." all give "h.". A blank alias
        /// gives an empty prefix, leaving the column unqualified.
        /// </summary>
        private static string AliasPrefix(string alias)
        {
            return string.IsNullOrWhiteSpace(alias)
                ? string.Empty
                : alias.Trim().TrimEnd('.') + ".";
        }

        /// <summary>
        /// A blank column name falls back to "t". Example: NullSafeColumn("d", "Qty") yields
        /// "ISNULL(d.Qty, 0)".
        /// </summary>
        private static string NullSafeColumn(string alias, string column)
        {
            string name = string.IsNullOrWhiteSpace(column) ? "t" : column.Trim();
            return "ISNULL(" + AliasPrefix(alias) + name + ", 0)";
        }

        /// <summary>
        /// Comma-joins the codes with invariant formatting; for example, {1, 7} becomes "1,7".
        /// </summary>
        private static string JoinKinds(int[] kinds)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < kinds.Length; i++)
            {
                if (i > 0) builder.Append(",");
                builder.Append(kinds[i].ToString(CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Example: In("h", SaleKinds) returns "h.invoice_type IN (1,7)". A null or empty set
        /// throws rather than emitting an empty IN list.
        /// </summary>
        public static string In(string alias, int[] kinds)
        {
            if (kinds == null || kinds.Length == 0)
                throw new ArgumentException("يجب تحديد قائمة أنواع فواتير واحدة على الأقل.", "kinds");

            return AliasPrefix(alias) + "invoice_type IN (" + JoinKinds(kinds) + ")";
        }

        /// <summary>
        /// The scope clauses begin on a new line with "  AND ", so they are meant to be appended
        /// after an existing WHERE condition.
        /// </summary>
        public static string SaleScopeClause(string alias)
        {
            return Environment.NewLine + "  AND " + In(alias, SaleScopeKinds);
        }

        public static string PurchaseScopeClause(string alias)
        {
            return Environment.NewLine + "  AND " + In(alias, PurchaseScopeKinds);
        }

        public static string OutflowQuantityScopeClause(string alias)
        {
            return Environment.NewLine + "  AND " + In(alias, OutflowQuantityScopeKinds);
        }

        /// <summary>
        /// A null IS_GIFT_LINE counts as zero, so lines without the flag count as non-gift.
        /// </summary>
        public static string NonGiftLine(string alias)
        {
            return "ISNULL(" + AliasPrefix(alias) + "IS_GIFT_LINE, 0) = 0";
        }

        /// <summary>
        /// Any failure reading the posting settings is rethrown as InvalidOperationException rather
        /// than returning a pair. An inactive pair is returned when either rule is unresolved, when
        /// either resolves as an alias of another rule key, or when both point to the same account.
        /// </summary>
        public static GiftSellingPricePair ResolveGiftSellingPricePair()
        {
            GiftSellingPricePair pair = new GiftSellingPricePair();

            RalveDor.AppForms.Settings.PostingAccountSettingsService.PostingRuleResolution revenue;
            RalveDor.AppForms.Settings.PostingAccountSettingsService.PostingRuleResolution expense;
            try
            {
                RalveDor.AppForms.Settings.PostingAccountSettingsService settings =
                    new RalveDor.AppForms.Settings.PostingAccountSettingsService();
                revenue = settings.GetRuleResolution("sales.gift.revenue", 0, null, false);
                expense = settings.GetRuleResolution("sales.gift.expense", 0, null, false);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "تعذر قراءة حسابي الهدايا من إعدادات الترحيل. لا يجوز افتراض 42/43 — راجع الإعدادات: " + ex.Message, ex);
            }

            if (revenue == null || !revenue.IsResolved || expense == null || !expense.IsResolved)
                return pair;

            if (!string.IsNullOrEmpty(revenue.AliasOfRuleKey) || !string.IsNullOrEmpty(expense.AliasOfRuleKey))
                return pair;

            if (revenue.EffectiveAccountID == expense.EffectiveAccountID)
                return pair;

            pair.RevenueAccountId = revenue.EffectiveAccountID;
            pair.RevenueAccountCode = revenue.EffectiveAccountCode ?? string.Empty;
            pair.ExpenseAccountId = expense.EffectiveAccountID;
            pair.ExpenseAccountCode = expense.EffectiveAccountCode ?? string.Empty;
            return pair;
        }

        /// <summary>
        /// Returns empty when the pair is inactive or no column is named, so callers can append the
        /// result unconditionally. Otherwise, for ids 40 and 41, it yields "AND col NOT IN (40,41)"
        /// on a new line.
        /// </summary>
        public static string ExcludeGiftSellingPricePair(string accountIdColumn, GiftSellingPricePair pair)
        {
            if (pair == null || !pair.IsActive || string.IsNullOrWhiteSpace(accountIdColumn))
                return string.Empty;

            return Environment.NewLine + "  AND " +
                   accountIdColumn.Trim() + " NOT IN (" +
                   pair.RevenueAccountId.ToString(CultureInfo.InvariantCulture) + "," +
                   pair.ExpenseAccountId.ToString(CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>
        /// مجموع مالي محايد لنوع الفاتورة: لا يرث الإشارة من المصدر، ولا من قيمة سطر مرتجع موجبة.
        /// أي تمثيل خازن موجب مخالف للعقد يجب أن يظهر ولا يختفي.
        /// </summary>
        public static string BaseMoney(string alias, string baseColumn)
        {
            // Column names ending in "Amount" or "VatAmt" are rejected, checked case-sensitively.
            // The result is the aliased column wrapped in ISNULL, without ABS.
            if (string.IsNullOrWhiteSpace(baseColumn))
                throw new ArgumentException("يجب تحديد عمود المبلغ الأساسي.", "baseColumn");

            string column = baseColumn.Trim();
            if (column.EndsWith("Amount", StringComparison.Ordinal) ||
                column.EndsWith("VatAmt", StringComparison.Ordinal))
                throw new ArgumentException(
                    "مجاميع السطور قد تحمل إشارة قديمة في المرتجع; استخدم عموداً أساسياً موجباً: " + column, "baseColumn");

            string prefix = AliasPrefix(alias);
            return "ISNULL(" + prefix + column + ", 0)";
        }

        public static string SignedSaleMoney(string alias, string baseColumn)
        {
            return SignedSaleMoney(alias, alias, baseColumn);
        }

        /// <summary>
        /// The two-alias form takes invoice_type from typeAlias and the money column from
        /// valueAlias. Example: ("h","d","Net") gives "CASE WHEN h.invoice_type IN (1,7) THEN
        /// ISNULL(d.Net, 0) WHEN h.invoice_type = 3 THEN -ISNULL(d.Net, 0) ELSE 0 END". Every other
        /// type contributes 0.
        /// </summary>
        public static string SignedSaleMoney(string typeAlias, string valueAlias, string baseColumn)
        {
            string type = AliasPrefix(typeAlias);
            string money = BaseMoney(valueAlias, baseColumn);
            return "CASE WHEN " + In(typeAlias, SaleKinds) +
                   " THEN " + money +
                   " WHEN " + type + "invoice_type = " + 3 +
                   " THEN -" + money + " ELSE 0 END";
        }

        /// <summary>
        /// يغلف عبارة بحثت فيها الحسابات عن عمود مبلغ أساسي موجب؛ لا يُستخدم لقراءة
        /// GrandAmount أو VatAmt من جدول تفصيل قديم قد يحمل إشارة مرتجع سالبة.
        /// </summary>
        public static string SignedSaleAmount(string alias, string baseExpression)
        {
            // Unlike BaseMoney, any expression is accepted and wrapped in ABS, so the stored sign
            // is dropped and the sign comes from invoice_type alone. On a type 3 row, both a
            // stored -50 and a stored +50 sum as -50.
            if (string.IsNullOrWhiteSpace(baseExpression))
                throw new ArgumentException("يجب تحديد عبارة المبلغ الأساسي.", "baseExpression");

            string prefix = AliasPrefix(alias);
            string money = "ABS(ISNULL(" + baseExpression.Trim() + ", 0))";
            return "CASE WHEN " + In(alias, SaleKinds) +
                   " THEN " + money +
                   " WHEN " + prefix + "invoice_type = " + 3 +
                   " THEN -" + money + " ELSE 0 END";
        }

        /// <summary>
        /// Purchase mirror of SignedSaleAmount: types 0 and 6 count positive, purchase return 2
        /// counts negative, and all other types give 0.
        /// </summary>
        public static string SignedPurchaseAmount(string alias, string baseExpression)
        {
            if (string.IsNullOrWhiteSpace(baseExpression))
                throw new ArgumentException("يجب تحديد عبارة المبلغ الأساسي.", "baseExpression");

            string prefix = AliasPrefix(alias);
            string money = "ABS(ISNULL(" + baseExpression.Trim() + ", 0))";
            return "CASE WHEN " + In(alias, PurchaseKinds) +
                   " THEN " + money +
                   " WHEN " + prefix + "invoice_type = " + 2 +
                   " THEN -" + money + " ELSE 0 END";
        }

        public static string SignedPurchaseMoney(string alias, string baseColumn)
        {
            return SignedPurchaseMoney(alias, alias, baseColumn);
        }

        /// <summary>
        /// Purchase version of SignedSaleMoney, with the same BaseMoney validation: types 0 and 6
        /// count positive and 2 counts negative.
        /// </summary>
        public static string SignedPurchaseMoney(string typeAlias, string valueAlias, string baseColumn)
        {
            string type = AliasPrefix(typeAlias);
            string money = BaseMoney(valueAlias, baseColumn);
            return "CASE WHEN " + In(typeAlias, PurchaseKinds) +
                   " THEN " + money +
                   " WHEN " + type + "invoice_type = " + 2 +
                   " THEN -" + money + " ELSE 0 END";
        }

        public static string SignedSaleQuantity(string alias, string quantityColumn)
        {
            return SignedSaleQuantity(alias, alias, quantityColumn);
        }

        /// <summary>
        /// Quantities go through NullSafeColumn rather than BaseMoney, so no column-name check or
        /// ABS applies. Types 1 and 7 count positive and 3 counts negative.
        /// </summary>
        public static string SignedSaleQuantity(string typeAlias, string valueAlias, string quantityColumn)
        {
            string type = AliasPrefix(typeAlias);
            string quantity = NullSafeColumn(valueAlias, quantityColumn);
            return "CASE WHEN " + In(typeAlias, SaleKinds) +
                   " THEN " + quantity +
                   " WHEN " + type + "invoice_type = " + 3 +
                   " THEN -" + quantity + " ELSE 0 END";
        }

        public static string SignedPurchaseQuantity(string alias, string quantityColumn)
        {
            return SignedPurchaseQuantity(alias, alias, quantityColumn);
        }

        /// <summary>
        /// Types 0 and 6 count positive, 2 counts negative, and others give 0. A blank quantity
        /// column falls back to "t".
        /// </summary>
        public static string SignedPurchaseQuantity(string typeAlias, string valueAlias, string quantityColumn)
        {
            string type = AliasPrefix(typeAlias);
            string quantity = NullSafeColumn(valueAlias, quantityColumn);
            return "CASE WHEN " + In(typeAlias, PurchaseKinds) +
                   " THEN " + quantity +
                   " WHEN " + type + "invoice_type = " + 2 +
                   " THEN -" + quantity + " ELSE 0 END";
        }

        /// <summary>
        /// كمية الخارج موقَّعة حسب نوع الفاتورة:
        /// المبيعات 1 و7 والصرف المخزني 5 موجبة، ومرتجع المبيعات 3 سالب.
        /// </summary>
        public static string SignedOutflowQuantity(string alias, string quantityColumn)
        {
            return SignedOutflowQuantity(alias, alias, quantityColumn);
        }

        /// <summary>
        /// Builds its own IN list from SaleKinds plus stock issue 5 instead of calling In, giving
        /// "IN (1,7,5)".
        /// </summary>
        public static string SignedOutflowQuantity(string typeAlias, string valueAlias, string quantityColumn)
        {
            string type = AliasPrefix(typeAlias);
            string quantity = NullSafeColumn(valueAlias, quantityColumn);
            return "CASE WHEN " + type + "invoice_type IN (" + JoinKinds(SaleKinds) +
                   "," + 5 + ")" +
                   " THEN " + quantity +
                   " WHEN " + type + "invoice_type = " + 3 +
                   " THEN -" + quantity + " ELSE 0 END";
        }

        /// <summary>
        /// A non-blank typeExpression replaces the aliased invoice_type column. Each code from 0 to
        /// 7 gets its display name as a quoted SQL literal, with single quotes doubled. Any other
        /// value falls to ELSE and appears as its number cast to text.
        /// </summary>
        public static string TypeNameCase(string alias, string typeExpression = null)
        {
            string type = string.IsNullOrWhiteSpace(typeExpression)
                ? AliasPrefix(alias) + "invoice_type"
                : typeExpression.Trim();

            StringBuilder sql = new StringBuilder();
            sql.Append("CASE ").Append(type);
            for (int i = 0; i <= 7; i++)
            {
                string label = InvoiceAccountNaturePolicy.InvoiceTypeName(i)
                    .Replace("'", "''");
                sql.Append(" WHEN ")
                    .Append(i.ToString(CultureInfo.InvariantCulture))
                    .Append(" THEN '")
                    .Append(label)
                    .Append('\'');
            }
            sql.Append(" ELSE CAST(").Append(type).Append(" AS CHAR) END");
            return sql.ToString();
        }

        public static string Name(int invoiceType)
        {
            return InvoiceAccountNaturePolicy.InvoiceTypeName(invoiceType);
        }

        // Code prefixes of the invoice kinds the invoice screen recognises in an invoice code;
        // hidden texts, so each holds its own name.
        public const string AbbrServiceOut = nameof(AbbrServiceOut);
        public const string AbbrDamagedGoodsOut = nameof(AbbrDamagedGoodsOut);
        public const string AbbrGiftOut = nameof(AbbrGiftOut);
        public const string AbbrDiscountPlusToCustomers = nameof(AbbrDiscountPlusToCustomers);
        public const string AbbrSampleIn = nameof(AbbrSampleIn);
        public const string AbbrDiscountMinesOut = nameof(AbbrDiscountMinesOut);
        public const string AbbrDiscountPlusOut = nameof(AbbrDiscountPlusOut);
        public const string AbbrSampleOut = nameof(AbbrSampleOut);
        public const string AbbrSalesWithoutPayment = nameof(AbbrSalesWithoutPayment);

        /// <summary>The invoice pay type of a cash document (0 cash, 1 credit, 2 unpaid).</summary>
        public const int PayCash = 0;

        /// <summary>An invoice type with its display name.</summary>
        public sealed class KindInfo
        {
            public int Type { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Builds a fresh KindInfo on each call; Name comes from the same policy lookup as
        /// TypeNameCase and accepts any integer.
        /// </summary>
        public static KindInfo ByType(int invoiceType)
        {
            return new KindInfo { Type = invoiceType, Name = Name(invoiceType) };
        }

        /// <summary>
        /// Only 2 and 3 count as returns. IsSale and IsPurchase below exclude them, so a return is
        /// neither a sale nor a purchase here.
        /// </summary>
        public static bool IsReturn(int invoiceType)
        {
            return invoiceType == PurchaseReturn || invoiceType == SaleReturn;
        }

        public static bool IsSale(int invoiceType)
        {
            return invoiceType == Sale || invoiceType == ServiceSale;
        }

        public static bool IsPurchase(int invoiceType)
        {
            return invoiceType == Purchase || invoiceType == ConsumablePurchase;
        }

        /// <summary>
        /// OpeningStock 4 is inbound and StockIssue 5 is outbound, though neither counts as a sale
        /// or purchase.
        /// </summary>
        public static bool IsInbound(int invoiceType)
        {
            return Contains(InboundKinds, invoiceType);
        }

        public static bool IsOutbound(int invoiceType)
        {
            return Contains(OutboundKinds, invoiceType);
        }

        /// <summary>
        /// Linear scan; the sets hold at most eight entries.
        /// </summary>
        private static bool Contains(int[] values, int value)
        {
            for (int i = 0; i < values.Length; i++)
                if (values[i] == value) return true;
            return false;
        }
    }

    public static class DaqiqPrintScopes
    {
        /// <summary>
        /// Returns and quotations or orders are checked first, so a sale return 3 maps to
        /// InvoiceOther, not InvoiceSale. Opening stock, stock issue and unknown codes also end in
        /// InvoiceOther.
        /// </summary>
        public static DaqiqPrintScope ForInvoiceType(int invoiceType, bool isQuotationOrOrder = false)
        {
            if (isQuotationOrOrder || DaqiqInvoiceKinds.IsReturn(invoiceType))
                return DaqiqPrintScope.InvoiceOther;
            if (DaqiqInvoiceKinds.IsSale(invoiceType))
                return DaqiqPrintScope.InvoiceSale;
            if (DaqiqInvoiceKinds.IsPurchase(invoiceType))
                return DaqiqPrintScope.InvoicePurchase;
            return DaqiqPrintScope.InvoiceOther;
        }
    }
}
