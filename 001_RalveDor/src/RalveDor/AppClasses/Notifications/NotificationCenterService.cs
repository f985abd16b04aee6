/*
 * Builds a NotificationSnapshot for the notification center by running a series of independent
 * probes. Each probe reads current data through count or summary queries and adds NotificationItem
 * entries only when there is something to report. Load decides which probes run from the
 * permission flags in NotificationLoadOptions, the active fiscal year, the business-type
 * visibility checks and the sync mode, and the fiscal-year probes share one connection opened
 * through InConnection. Probe failures are collected by name instead of being thrown.
 * ReportFailuresSafely turns them into one warning item, plus a log entry that is written only
 * when the set of failing probes changes between loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppClasses.UserAndLogin;
using RalveDor.Classes;
using RalveDor.AppClasses.Replenishment;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.Sync;

namespace RalveDor.AppClasses.Notifications
{
    /// <summary>
    /// مركز الإشعارات التشغيلية.
    /// لا يستخدم جداول جديدة؛ يقرأ الحالات الحالية باستعلامات عدّ خفيفة فقط.
    /// </summary>
    public sealed class NotificationCenterService
    {
        /// <summary>
        /// Guards _reportedFailureSignature, which is static and therefore shared by every instance
        /// and every concurrent Load call.
        /// </summary>
        private static readonly object ProbeSync = new object();
        /// <summary>
        /// Holds the failure signature of the previous load. An empty value means that load had no
        /// failures, so a recurring failure is logged again after one clean load.
        /// </summary>
        private static string _reportedFailureSignature = string.Empty;

        public NotificationSnapshot Load(NotificationLoadOptions options)
        {
            // A null options object is replaced by defaults, so callers may pass null.
            options = options ?? new NotificationLoadOptions();
            NotificationSnapshot snapshot = new NotificationSnapshot();
            // Without an applied database the snapshot is returned empty, with no warning item and
            // no change to the remembered failure signature.
            if (!DatabaseAccess.IsDatabaseApplied) return snapshot;

            // Collects the display names of probes that threw. Its order follows the fixed probe
            // order below, which keeps the signature stable between loads.
            List<string> failedParts = new List<string>();

            ProbeRetainedDocumentVocabulary(snapshot, failedParts);
            ProbeDepreciationDue(snapshot, options, failedParts);
            // Only users allowed to view settings get the configuration readiness items.
            if (options.CanViewSettings) ProbeRegionalReadiness(snapshot);

            // A fiscal year id of zero or below skips every probe in the block below, including
            // inventory and replenishment, which do not themselves filter by year.
            int fiscalYearId = global::App.AppSettings2.Default.ActiveFiscalYearID;
            if (fiscalYearId > 0)
            {
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    // InConnection keeps one connection open for all the probes inside the lambda,
                    // and they all receive the same db instance.
                    db.InConnection(() =>
                    {
                        bool isInventoryView = MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();

                        // كل جزء يتحقق من قدرته ثم يُنفَّذ داخل اختبار الجزء نفسه.
                        // هذا يمنع إظهار قيمة صفر لاختبار لم يُقرأ فعلياً.
                        if (options.CanViewPendingJournals) RunQuietly(failedParts, "انتظار الترحيل", () => ProbePendingJournals(db, snapshot, fiscalYearId));
                        // Partial invoices are not gated on the inventory view, unlike sales,
                        // inventory and replenishment.
                        if (options.CanViewInvoices) RunQuietly(failedParts, "فواتير جزئية", () => ProbePartialInvoices(db, snapshot, fiscalYearId));
                        if (isInventoryView && options.CanViewSales) RunQuietly(failedParts, "فواتير المبيعات", () => ProbeSales(db, snapshot, fiscalYearId));
                        // ProbeInventory and ProbeReplenishment catch and record their own
                        // failures, so they are called directly rather than through RunQuietly.
                        if (isInventoryView && options.CanViewInventory) ProbeInventory(db, snapshot, failedParts);
                        if (isInventoryView && options.CanViewInventory) ProbeReplenishment(snapshot, failedParts);
                    });
                }
            }

            // تذكير المزامنة القائمة على الحدث: عدد الصفوف المعلّقة من المحفظة المحلية. يُظهَر فقط في النظام المعلن
            // المختلط، ولا يُعدّ خطأ عندما يكون الصندوق فارغاً، وتظل كل اختبارات النظام السحابي الصريح غير متأثرة.
            if (MelroliaSyncSettings.CurrentSyncMode == SystemSyncMode.HybridSync) ProbePendingSync(snapshot, failedParts);

            // Runs after every probe, so the signature covers all failures of this load.
            ReportFailuresSafely(snapshot, failedParts);
            return snapshot;
        }

        /// <summary>
        /// Runs one probe and turns any exception into its report name in failedParts, so one
        /// failing query does not stop the probes after it. A null list simply discards the
        /// failure.
        /// </summary>
        private static void RunQuietly(List<string> failedParts, string reportName, Action action)
        {
            try { action(); }
            catch (Exception) { if (failedParts != null) failedParts.Add(reportName); }
        }

        private static void ReportFailuresSafely(NotificationSnapshot snapshot, List<string> failedParts)
        {
            // Joins failure names with a pipe in probe order. For example, a failed depreciation
            // probe and a failed sync probe give "فحص إهلاك الأصول|المزامنة"; no failures give an
            // empty string.
            string failureSignature = failedParts.Count == 0 ? string.Empty : string.Join("|", failedParts);
            bool newFailure;

            // The comparison and the update happen together under the lock, so two concurrent
            // loads with the same new failure do not both treat it as new.
            lock (ProbeSync)
            {
                // A failure is new only when the signature is non-empty and differs from the
                // remembered one. An empty signature is still stored, so the next failure counts
                // as new.
                newFailure = failureSignature.Length > 0
                    && !string.Equals(failureSignature, _reportedFailureSignature, StringComparison.Ordinal);
                _reportedFailureSignature = failureSignature;
            }

            // The warning item is added on every load that has failures, while the logging below
            // happens only for a new signature.
            if (failureSignature.Length == 0) return;

            // Count is the number of failed probes, not of affected records.
            snapshot.Items.Add(new NotificationItem
            {
                Key = "notification-load-warning",
                Severity = NotificationSeverity.Warning,
                Category = "النظام",
                Title = "بعض عناصر الإشعار لم تُحمّل",
                Message = "تعذر قراءة الفحوص التالية ولم يُعرض نتيجة مصطنعة لها: " + failureSignature + ".",
                Count = failedParts.Count,
                ActionNavName = "mDiagnostics",
                ActionTitle = "فحص الدخول والبيانات"
            });

            if (newFailure) MelroliaErrorHandling.LogError("فشل جزئي في تحميل مركز الإشعارات: " + failureSignature, MelroliaErrorCategory.Ui, "AppClasses.Notifications.NotificationCenterService.Load", null, "NotificationCenterService.Load.PartialFailure", "فشل جزئي في تحميل عناصر الإشعارات: " + failureSignature + ".");
        }

        /// <summary>
        /// Warns about journal documents that match a fixed marker query, until the vocabulary
        /// setting reads exactly "2". The message and the action depend on whether the current user
        /// is an administrator.
        /// </summary>
        private static void ProbeRetainedDocumentVocabulary(NotificationSnapshot snapshot, List<string> failedParts)
        {
            try
            {
                // Any value other than the exact string "2", including a missing setting, lets the
                // check run.
                if (string.Equals(MelroliaSettingsService.GetString("AccountingVocabularyVersion", string.Empty), "2", StringComparison.Ordinal)) return;

                bool remains;
                // Opens its own connection because it runs before, and independently of, the
                // fiscal-year block in Load.
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    // Counts active, undeleted, unposted headers of kind 2 whose DerivedFrom
                    // equals the marker and whose Notes contain "cash-out" in any letter case. No
                    // fiscal year filter is applied.
                    remains = AsInt(db.ExecuteScalar(
                        "SELECT COUNT(*) FROM journalentryheader WHERE COALESCE(IsActive,1)=1 AND JournalKindID=2 " +
                        "AND COALESCE(IsDeleted,0)=0 AND StatusCode<>'Posted' AND COALESCE(DerivedFrom,'')='Melrolia_Employee_DirectPayable_Legacy_20260506' " +
                        "AND LOWER(COALESCE(Notes,'')) LIKE '%cash-out%'")) > 0;
                }
                // The notice is added only when the count query finds at least one document.
                if (!remains) return;

                // Administrators get a navigation action to the journal screen. For other users
                // ActionNavName and ActionTitle are null, and the message asks them to refer the
                // document to the administrator.
                bool admin = MelroliaPasswordRecoveryService.IsAdminUser((global::App.AppSettings2.Default.CurrUserName ?? string.Empty).Trim());
                // Count is fixed at 1 whatever the number of matching documents.
                snapshot.Items.Add(new NotificationItem
                {
                    Key = "retained-document-vocabulary-notice",
                    Severity = NotificationSeverity.Warning,
                    Category = "النظام",
                    Title = "مراجعة مصطلحات مستند قائم",
                    Message = admin
                        ? "راجع المستند يدوياً من مساعد الارتفاع حتى لا يمر سطر الموظف إلى الذمة ولا إلى الصندوق؛ ثم احفظ مرة واحدة."
                        : "راجع المدير المستند من مساعد الارتفاع قبل الترحيل؛ البرنامج لا يعدّل مبالغ المستند تلقائياً عند بدء التشغيل.",
                    Count = 1,
                    ActionNavName = admin ? "mJournalEntriesSimple" : null,
                    ActionTitle = admin ? "مراجعة المستند" : null
                });
            }
            catch (Exception) { failedParts.Add("مصطلحات المستندات القائمة"); }
        }
        /// <summary>
        /// يعرض تنبيه إهلاك الأصول الثابتة فقط إن كان الشهر المهلكة فترته لم يُرحَّل بعد.
        /// يستخدم نفس محرك الإهلاك (<see cref="DepreciationEngineService"/>) بوصفه مرجع الحقيقة، ولا يفتح تقارير موازية.
        /// </summary>
        private static void ProbeDepreciationDue(NotificationSnapshot snapshot, NotificationLoadOptions options, List<string> failedParts)
        {
            try
            {
                if (!options.CanRunDepreciation) return;   // يظهر لمن يملك تشغيل الإهلاك فقط

                DateTime today = DateTime.Today;
                // True when tomorrow falls in another month, which handles every month length and
                // leap years.
                bool isLastDayOfMonth = today.AddDays(1).Month != today.Month;
                DateTime dueYm0 = new DateTime(today.Year, today.Month, 1);
                // Example: on the 15th of a month the previous month is due and the cutoff is that
                // month's last day. On the last day of a month the current month is due and the
                // cutoff is today.
                if (!isLastDayOfMonth) dueYm0 = dueYm0.AddMonths(-1);   // الشهر الماضي فقط حتى يُنهى وآخر يوم.
                DateTime cutoff = dueYm0.AddMonths(1).AddDays(-1);

                // Used here only to obtain the RunsActiveClause SQL fragment, which is spliced
                // between the JOIN and the WHERE of the count query.
                FixedAssetService probe = new FixedAssetService(null);

                int candidates;
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    // فلتر عدد الاحتمالات قبل تفحص حساب كل أصل؛ يستبعد الأصول التي اكتمل إهلاكها
                    // أو تمّ استبعادها من الإهلاك. باقي الفلتر (المجموع المرحّل مقابل مبلغ الإهلاك) يُفحص لكل أصل في كود الحساب.
                    candidates = AsInt(db.ExecuteScalar(
                        "SELECT COUNT(*) FROM fixedassets a " +
                        "JOIN fixedassetdepreciation d ON d.FADepID = (SELECT MAX(FADepID) FROM fixedassetdepreciation dx WHERE dx.AssetID = a.AssetID AND COALESCE(dx.IsActive,1)=1) " +
                        probe.RunsActiveClause(null, true) +
                        " WHERE COALESCE(a.IsActive,1)=1 AND COALESCE(a.IsDeleted,0)=0 AND COALESCE(a.IsDisposed,0)=0 AND NOT a.Status IN('Completed','Disposed','NotDepreciable') " +
                        "AND (a.AcquisitionDate IS NULL OR a.AcquisitionDate <= @AssetDepCutoff)",
                        new[] { new MySqlParameter("@AssetDepCutoff", cutoff) }));
                }
                // The count joins each asset to its latest active depreciation row by highest
                // FADepID. It keeps assets acquired by the cutoff or with no acquisition date, and
                // a zero count returns before the engine evaluates each asset.
                if (candidates <= 0) return;

                // أصول الإيقاف المؤقت لا تدخل الاحتساب البشري، ولا بطاقة الإشعار.
                // منطق التأجيل (IdleSince، IsHeldForSale، NotDepreciable، انتهاء العمر، الخ) يُحسب في المحرك، حتى لا يختلف العداد مع نافذة العرض والتنفيذ لاحقاً.
                List<DepreciationEngineService.AssetDueStatus> due = new DepreciationEngineService()
                    .GetDueStatus(cutoff)
                    .Where(c => !c.IsDisposed && !c.IsHeldForSale && !c.IsNotDepreciable && !c.IsIdleStopped && !c.NeedsManualUsage
                                 && !c.IsCompleted && c.DueMonthsNotPosted.Count > 0).ToList();
                if (due.Count == 0) return;

                // Oldest is the earliest unposted month over all due assets. due.Count counts
                // assets, not months.
                DateTime oldest = due.SelectMany(c => c.DueMonthsNotPosted).Min();
                int maxCatchUp = due.Max(c => c.DueMonthsNotPosted.Count);   // الأصل صاحب أكبر تراكم ليُذكر في نص الإشعار

                // The title shows dueYm0. The catch-up sentence is included only when some asset
                // has more than one unposted month.
                snapshot.Items.Add(new NotificationItem
                {
                    Key = "depreciation-due",
                    Severity = NotificationSeverity.Warning,
                    Category = "الأصول الثابتة",
                    Title = "تنبيه – تذكير لإهلاك الأصول " + dueYm0.ToString("yyyy-MM") + " ضمن السنة",
                    Message = due.Count.ToString() + " أصل بحاجة إلى إهلاك. الأقدم: " + oldest.ToString("yyyy-MM") + "." +
                              (maxCatchUp > 1 ? " أطول تراكم لقسط واحد متدرج: " + maxCatchUp.ToString() + " أشهر." : string.Empty) +
                              " استعرضها من قائمة الأصول وشاشة الإهلاك.",
                    Count = due.Count,
                    ActionNavName = "mFixedAssets",
                    ActionTitle = "استعراض الأصول"
                });
            }
            catch (Exception) { failedParts.Add("فحص إهلاك الأصول"); }
        }

        /// <summary>
        /// Reports unsent local changes from the sync outbox. A zero count adds nothing and is not
        /// a failure, and a missing last sync time is shown as fixed text.
        /// </summary>
        private static void ProbePendingSync(NotificationSnapshot snapshot, List<string> failedParts)
        {
            try
            {
                int pendingCount = MelroliaSyncOutboxService.GetPendingCount();
                if (pendingCount > 0)
                {
                    string lastSync = MelroliaSyncSettings.LastSyncTime.HasValue
                        ? MelroliaSyncSettings.LastSyncTime.Value.ToString("yyyy-MM-dd HH:mm")
                        : "لم تتم بعد";

                    snapshot.Items.Add(new NotificationItem
                    {
                        Key = "sync-pending",
                        Severity = NotificationSeverity.Warning,
                        Category = "المزامنة",
                        Title = "تغييرات بانتظار المزامنة",
                        Message = string.Format("يوجد {0} تغيير محلي لم يُرفع بعد. آخر مزامنة: {1}.", pendingCount, lastSync),
                        Count = pendingCount,
                        ActionNavName = null,
                        ActionTitle = "مزامنة الآن"
                    });
                }
            }
            catch (Exception) { failedParts.Add("المزامنة"); }
        }

        /// <summary>
        /// عناصر التهيئة الضرورية فقط: قواعد الترحيل، ونقاط البيع، وشبكات الدفع، وحسابات النقد.
        /// </summary>
        private static void ProbeRegionalReadiness(NotificationSnapshot snapshot)
        {
            // Each counter in the summary follows the AddRegionalItem convention: zero means
            // nothing to report, a positive value is the number of problems, and a negative value
            // means the check could not be made.
            CriticalSettingsService.CriticalSummary summary = CriticalSettingsService.GetSummary();

            // قواعد الترحيل
            AddRegionalItem(snapshot, "posting-rules-missing", "قواعد الترحيل",
                summary.MissingPostingRules, "يرجى استكمال قواعد الترحيل المحاسبي المطلوبة قبل إصدار المستندات.");

            // خزائن ونقاط بيع
            if (MelroliaBusinessTypeService.IsPosVisible())
            {
                // Point-of-sale terminals are checked only when the POS screens are visible for
                // the business type.
                AddRegionalItem(snapshot, "pos-context-missing", "نقاط البيع",
                    summary.InvalidPosTerminals, "يرجى تعيين صندوق ومركز تكلفة وحساب إيراد ومرجع بيع لكل نقطة بيع نشطة لتمكين المطابقة قبل إصدار فاتورة مبيعات.");
            }

            // مخزون ومحصّلات
            if (MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible())
            {
                // Payment card settlement is checked only when inventory and warehouses are
                // visible.
                AddRegionalItem(snapshot, "payment-settlement-config-missing", "شبكات الدفع", summary.InvalidPaymentCards, "يرجى تعيين حساب ورسوم وإعداد ترحيل لشبكة الدفع ومرجع تسريد وحساب دفع مقابل لكل بطاقة نشطة تُستخدم في المحصلات.");
            }

            // خزائن
            AddRegionalItem(snapshot, "cash-account-config-missing", "حسابات النقد",
                summary.UncoveredCashAccounts, "يرجى تعيين الحجم الرقابي لكل خزينة أو صندوق نقد أو حساب بنكي أو شبكة دفع أو حساب دفع حتى يكتمل التحقق من المعالجة.");
        }

        /// <summary>
        /// Example: count 3 adds a Critical item with the issue message and Count 3. Count -1 adds
        /// a Warning titled "تنبيه " plus the category, with a fixed could-not-verify message and
        /// Count 1. Count 0 adds nothing. The item's Category is always "النظام"; the category
        /// argument only goes into the title.
        /// </summary>
        private static void AddRegionalItem(NotificationSnapshot snapshot, string key, string category, int count, string issueMessage)
        {
            if (count == 0) return;
            bool isInvalid = count < 0;
            snapshot.Items.Add(new NotificationItem
            {
                Key = key,
                Severity = isInvalid ? NotificationSeverity.Warning : NotificationSeverity.Critical,
                Category = "النظام",
                Title = isInvalid ? "تنبيه " + category : category,
                Message = isInvalid ? "تعذر التحقق من هذا الإعداد حالياً." : issueMessage,
                Count = isInvalid ? 1 : count,
                ActionNavName = "mDiagnostics",
                ActionTitle = "فحص الدخول والبيانات"
            });
        }

        /// <summary>
        /// Counts active, undeleted, unposted journal headers in the given fiscal year, leaving out
        /// kind 4. A null kind counts as 0 and is included. Exceptions propagate to RunQuietly.
        /// </summary>
        private static void ProbePendingJournals(DatabaseAccess db, NotificationSnapshot snapshot, int fiscalYearId)
        {
            int count = AsInt(db.ExecuteScalar(
                "SELECT COUNT(*) FROM journalentryheader WHERE COALESCE(IsActive,1) = 1 AND COALESCE(IsDeleted,0)=0 AND StatusCode <> 'Posted' AND COALESCE(JournalKindID,0) <> 4 AND FiscalYearID = @FiscalYearID", new[] { new MySqlParameter("@FiscalYearID", fiscalYearId) }));
            if (count <= 0) return;

            snapshot.Items.Add(new NotificationItem
            {
                Key = "journals-pending-posting",
                Severity = NotificationSeverity.Warning,
                Category = "قيود",
                Title = "قيود لم تُرحَّل",
                Message = "توجد قيود غير مرحّلة في السنة الحالية.",
                Count = count,
                ActionNavName = "mJournalEntriesPro",
                ActionTitle = "فتح القيود"
            });
        }

        /// <summary>
        /// Counts active, undeleted headers with RegHeadFlag 1 in the fiscal year whose RegHeadType
        /// is not in the list built by InvoiceTypePolicy, and reports them as Critical.
        /// </summary>
        private static void ProbePartialInvoices(DatabaseAccess db, NotificationSnapshot snapshot, int fiscalYearId)
        {
            int count = AsInt(db.ExecuteScalar(
                "SELECT COUNT(*) FROM inventoryheader WHERE COALESCE(IsActive,1) = 1 AND RegHeadFlag = 1 AND COALESCE(IsDeleted,0)=0 " +
                "AND RegHeadType NOT IN(" + InvoiceTypePolicy.BuildRegHeadTypeSqlCase("inventoryheader") + ") AND FiscalYearID = @FiscalYearID", new[] { new MySqlParameter("@FiscalYearID", fiscalYearId) }));
            if (count <= 0) return;

            snapshot.Items.Add(new NotificationItem
            {
                Key = "partial-invoices",
                Severity = NotificationSeverity.Critical,
                Category = "فواتير",
                Title = "فواتير غير مؤكدة",
                Message = "توجد فواتير غير مؤكدة.",
                Count = count,
                ActionNavName = "mInvoices",
                ActionTitle = "فتح الفواتير"
            });
        }

        /// <summary>
        /// Unlike the other probes, this one always adds an Info item, even when the count is zero.
        /// </summary>
        private static void ProbeSales(DatabaseAccess db, NotificationSnapshot snapshot, int fiscalYearId)
        {
            string sql =
                "SELECT COUNT(*) " +
                "FROM inventoryheader " +
                "WHERE COALESCE(IsActive,1)=1 " +
                "AND COALESCE(IsDeleted,0)=0 " +
                "AND RegHeadFlag=2 " +
                "AND RegHeadType IN (" + RalveDor.Classes.DaqiqInvoiceKinds.In("t", RalveDor.Classes.DaqiqInvoiceKinds.SaleKinds) + ") " +
                "AND FiscalYearID=@FiscalYearID";
            int count = AsInt(db.ExecuteScalar(
                sql, new[] { new MySqlParameter("@FiscalYearID", fiscalYearId) }));

            // A zero count picks the general summary message; otherwise the message states the
            // number of sales invoices.
            string message = count == 0
                ? "عرض ملخص المبيعات والعمليات المعلقة."
                : "يوجد " + count.ToString() + " فاتورة مبيعات ضمن السنة الحالية.";

            snapshot.Items.Add(new NotificationItem
            {
                Key = "sales-current-year",
                Severity = NotificationSeverity.Info,
                Category = "المبيعات",
                Title = "فواتير المبيعات",
                Message = message,
                Count = count,
                ActionNavName = "mOrderModule",
                ActionTitle = "فتح المبيعات"
            });
        }

        /// <summary>
        /// Uses the caller's open connection. One query returns three totals in a single row, and
        /// up to three items are added from them.
        /// </summary>
        private static void ProbeInventory(DatabaseAccess db, NotificationSnapshot snapshot, List<string> failedParts)
        {
            // The inner query computes each active item's on-hand stock from its transactions with
            // OnHandExpr, and the LEFT JOIN keeps items with no movements. The outer sums classify
            // each item: stock 0 with MinStock 5 counts as out of stock and as having a threshold,
            // but not as low. Stock 3 with MinStock 5 counts as low and as having a threshold.
            // Stock 7 with MinStock 0 counts in none.
            string sql =
                "SELECT " +
                "SUM(CASE WHEN a.Stock <= 0 THEN 1 ELSE 0 END) AS OutOfStockCount, " +
                "SUM(CASE WHEN a.Stock > 0 AND a.MinStock > 0 AND a.Stock <= a.MinStock THEN 1 ELSE 0 END) AS LowStockCount, " +
                "SUM(CASE WHEN a.MinStock > 0 THEN 1 ELSE 0 END) AS ThresholdCount " +
                "FROM ( " +
                "SELECT itm.ItemID, COALESCE(itm.MinStock,0) AS MinStock, " + MelroliaStockMovements.OnHandExpr("t", "itm") + " AS Stock " +
                "FROM tbl_itemmasterfile itm " +
                "LEFT JOIN inventorytransaction t ON t.ItemID=itm.ItemID " +
                "WHERE COALESCE(itm.IsActive,1)=1 AND COALESCE(itm.IsDeleted,0)=0 " +
                "GROUP BY itm.ItemID, itm.MinStock ) a";

            try
            {
                using (MySqlDataReader r = db.ExecuteReader(sql))
                {
                    if (r != null && r.Read())
                    {
                        // SUM over no rows yields NULL, which is read as 0 here.
                        int outCount = r["OutOfStockCount"] == DBNull.Value ? 0 : Convert.ToInt32(r["OutOfStockCount"]);
                        int lowCount = r["LowStockCount"] == DBNull.Value ? 0 : Convert.ToInt32(r["LowStockCount"]);
                        int thresholdCount = r["ThresholdCount"] == DBNull.Value ? 0 : Convert.ToInt32(r["ThresholdCount"]);
                        // The out-of-stock count includes negative stock as well as zero.
                        if (outCount > 0)
                        {
                            string outMessage =
                                "يوجد " + outCount.ToString() + " صنف قارب على النفاذ أو انتهى الرصيد المتاح فيه." +
                                " الرصيد يعتمد على الحركة المخزنية النشطة، ولا يوجد عمود أرصدة مستقل.";

                            snapshot.Items.Add(new NotificationItem
                            {
                                Key = "inventory-out-of-stock",
                                Severity = NotificationSeverity.Critical,
                                Category = "مخزون",
                                Title = "أصناف قاربت على النفاذ",
                                Message = outMessage,
                                Count = outCount,
                                ActionNavName = "mInventoryMovementReports",
                                ActionTitle = "فتح تقارير حركة الصنف"
                            });
                        }

                        // Low stock excludes items at zero or below, so an item is never in both
                        // the out-of-stock and the low-stock counts.
                        if (lowCount > 0)
                        {
                            snapshot.Items.Add(new NotificationItem
                            {
                                Key = "inventory-low-stock",
                                Severity = NotificationSeverity.Warning,
                                Category = "مخزون",
                                Title = "أصناف تحت الحد الأدنى",
                                Message =
                                    "يوجد " + lowCount.ToString() + " صنف رصيده المتاح أقل من أو يساوي حد إعادة الطلب (MinStock) في بطاقة الصنف.",
                                Count = lowCount,
                                ActionNavName = "mReorderPurchaseInvoice",
                                ActionTitle = "توليد فاتورة مشتريات"
                            });
                        }

                        // The threshold count overlaps the two counts above, since it includes
                        // every item with a positive MinStock whatever its stock.
                        if (thresholdCount > 0)
                        {
                            snapshot.Items.Add(new NotificationItem
                            {
                                Key = "inventory-thresholds",
                                Severity = NotificationSeverity.Info,
                                Category = "مخزون",
                                Title = "أصناف لها حد أدنى",
                                Message =
                                    "يوجد " + thresholdCount.ToString() + " صنف له حد إعادة طلب محدد في بطاقة الصنف.",
                                Count = thresholdCount,
                                ActionNavName = "mInventoryMovementReports",
                                ActionTitle = "فتح بطاقات الأصناف"
                            });
                        }
                    }
                }
            }
            catch (Exception) { failedParts.Add("عتبات المخزون"); }
        }

        /// <summary>
        /// Adds purchasing items from ReplenishmentAlertService only when in-app alerts are enabled
        /// and the built summary is non-null and reports something.
        /// </summary>
        private static void ProbeReplenishment(NotificationSnapshot snapshot, List<string> failedParts)
        {
            try
            {
                if (!ReplenishmentAlertService.InAppEnabled()) return;

                ReplenishmentAlertService.AlertSummary summary = new ReplenishmentAlertService().Build();
                if (summary == null || !summary.HasAnything) return;

                // Urgent cases are Critical and late shipments are Warning. Each message switches
                // to singular wording when its count is exactly 1.
                if (summary.UrgentCount > 0)
                {
                    snapshot.Items.Add(new NotificationItem
                    {
                        Key = "replenishment-urgent",
                        Severity = NotificationSeverity.Critical,
                        Category = "مخزون",
                        Title = "حالات تموين عاجلة",
                        Message = summary.UrgentCount.ToString() + (summary.UrgentCount == 1 ? " حالة تموين بحاجة" : " حالات تموين بحاجة") + " إلى تدخل شراء كاشف الاستقبال وفتح الطلب.",
                        Count = summary.UrgentCount,
                        ActionNavName = "mPurchaseOrders",
                        ActionTitle = "فتح طلبات الشراء"
                    });
                }

                if (summary.LateShipments > 0)
                {
                    snapshot.Items.Add(new NotificationItem
                    {
                        Key = "replenishment-late",
                        Severity = NotificationSeverity.Warning,
                        Category = "مخزون",
                        Title = "شحنات تأخرت عن الموعد",
                        Message = summary.LateShipments.ToString() + (summary.LateShipments == 1 ? " طلب شراء وصل موعده المتوقع وما زال مفتوحاً" : " طلبات شراء وصل موعدها المتوقع وما زالت مفتوحة") + " — يراجع فتح الطلب.",
                        Count = summary.LateShipments,
                        ActionNavName = "mShipmentTracking",
                        ActionTitle = "فتح متابعة الواردات"
                    });
                }
            }
            catch (Exception) { failedParts.Add("تموين الأصناف"); }
        }

        /// <summary>
        /// Reads a scalar through its string form, so a MySQL COUNT result such as a long 12
        /// becomes 12. Null, DBNull, text that is not a whole number and values outside the int
        /// range all become 0.
        /// </summary>
        private static int AsInt(object value)
        {
            if (value == null || value == DBNull.Value) return 0;

            int parsedValue;
            if (!int.TryParse(Convert.ToString(value), out parsedValue)) return 0;
            return parsedValue;
        }
    }
}
