/*
 * Builds the home-screen sector panel. ResolveMode maps the business type to one of three modes,
 * and every public method branches on that mode to choose the title, the default quick-access
 * keys, the placeholder cards or the loader. LoadSnapshot sends the work to one of three private
 * loaders. Each loader reads figures from a different data service, derives totals, and fills a
 * HomeSectorSnapshot with pills, four cards and note lines. GetCalculatingCards returns
 * placeholders with the same captions and glyphs, in the same order as the loaders' cards, so a
 * caller can show them first and replace them when the real snapshot arrives. A loader throws
 * InvalidOperationException when its main source returns null, but failures of secondary queries
 * are swallowed and leave zero counts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.Projects;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    /// <summary>
    /// Header badge of a snapshot; in this service IsWarning is true only for the pending-voucher
    /// pill and the project-alert pill.
    /// </summary>
    public sealed class HomeSectorPill
    {
        public string Text { get; set; }
        public string TargetNavKey { get; set; }
        public bool IsWarning { get; set; }
    }

    /// <summary>
    /// One KPI card. IsCalculating is set only on placeholders from CreateCalculatingCard, and
    /// IsUnavailable only on the daily cash and receivables cards when balances failed to load.
    /// </summary>
    public sealed class HomeSectorKpiItem
    {
        public string Caption { get; set; }
        public string Glyph { get; set; }
        public string ValueText { get; set; }
        public string SubText { get; set; }
        public string TargetNavKey { get; set; }
        public HomeSectorCardTone Tone { get; set; }
        public bool IsUnavailable { get; set; }
        public bool IsCalculating { get; set; }
    }

    /// <summary>
    /// Result of LoadSnapshot. Cards and NoteParts start as empty lists so the loaders can Add to
    /// them directly. PrimaryPill stays null in daily mode, SecondaryPill is null in contracting
    /// mode when there are no alerts, and only the daily loader sets NumbersFiscalYearName and the
    /// Balances fields.
    /// </summary>
    public sealed class HomeSectorSnapshot
    {
        public HomeSectorMode Mode { get; set; }
        public DaqiqBusinessType BusinessType { get; set; }
        public string SectionTitle { get; set; }
        public HomeSectorPill? PrimaryPill { get; set; }
        public HomeSectorPill? SecondaryPill { get; set; }
        public List<HomeSectorKpiItem> Cards { get; set; } = new List<HomeSectorKpiItem>();
        public List<string> NoteParts { get; set; } = new List<string>();
        public bool IsWarningNote { get; set; }
        public bool BalancesUnavailable { get; set; }
        public string? BalancesReason { get; set; }
        public int NumbersFiscalYearId { get; set; }
        public string? NumbersFiscalYearName { get; set; }
    }

    public static class HomeSectorKpiService
    {
        /// <summary>
        /// Default quick-access navigation keys per mode, eight in each list, returned by
        /// GetDefaultQuickAccessKeys.
        /// </summary>
        private static readonly string[] DefaultDailyQuickKeys =
        {
            "DASHBOARD", "VoucherForm", "EntrySlip", "SalesInvoice", "WORKFORCE_INBOX", "PurchaseInvoice", "Customers", "Accounts"
        };

        private static readonly string[] AccountingOfficeQuickKeys =
        {
            "ACCT_HUB", "WORKFORCE_INBOX", "VoucherForm", "ACCT_INTEGRITY", "RPT_PL", "RPT_BS", "ACCT_EVIDENCE_QUEUE", "PRJ_FIN"
        };

        private static readonly string[] ContractingQuickKeys =
        {
            "PRJ_HUB", "PRJ_DOC_VAULT", "PRJ_FIN", "PRJ_RPT", "PRJ_GOV", "EntrySlip", "ACCT_POSTING_APPROVAL", "ACCT_HUB"
        };

        /// <summary>
        /// Only Contracting and AccountingOffice get their own modes; any other business type value
        /// falls through to DailyOperations.
        /// </summary>
        public static HomeSectorMode ResolveMode(DaqiqBusinessType businessType) =>
            businessType switch
            {
                DaqiqBusinessType.Contracting => HomeSectorMode.Contracting,
                DaqiqBusinessType.AccountingOffice => HomeSectorMode.AccountingOffice,
                _ => HomeSectorMode.DailyOperations
            };

        public static string GetSectionTitle(DaqiqBusinessType businessType) =>
            ResolveMode(businessType) switch
            {
                HomeSectorMode.AccountingOffice => "⚖️ مكتب المحاسبة — نظرة المكتب",
                HomeSectorMode.Contracting => "🏗️ شركة المقاولات — نظرة سريعة للمخاطر",
                _ => "📦 الأعمال اليومية — نظرة سريعة"
            };

        /// <summary>
        /// Returns the shared static array itself, so every call hands back the same instance
        /// rather than a new list.
        /// </summary>
        public static IReadOnlyList<string> GetDefaultQuickAccessKeys(DaqiqBusinessType businessType) =>
            ResolveMode(businessType) switch
            {
                HomeSectorMode.AccountingOffice => AccountingOfficeQuickKeys,
                HomeSectorMode.Contracting => ContractingQuickKeys,
                _ => DefaultDailyQuickKeys
            };

        /// <summary>
        /// Placeholder cards shown while LoadSnapshot runs; a new list is built on each call, so
        /// callers may change it freely.
        /// </summary>
        public static List<HomeSectorKpiItem> GetCalculatingCards(DaqiqBusinessType businessType)
        {
            return ResolveMode(businessType) switch
            {
                HomeSectorMode.AccountingOffice => new List<HomeSectorKpiItem>
                {
                    CreateCalculatingCard("صافي الربح", "📊", HomeSectorCardTone.Emerald),
                    CreateCalculatingCard("الأصول", "🏦", HomeSectorCardTone.Blue),
                    CreateCalculatingCard("حقوق الملكية", "⚖️", HomeSectorCardTone.Violet),
                    CreateCalculatingCard("السيولة", "💵", HomeSectorCardTone.Amber)
                },
                HomeSectorMode.Contracting => new List<HomeSectorKpiItem>
                {
                    CreateCalculatingCard("المشاريع المفعلة", "🏗️", HomeSectorCardTone.Blue),
                    CreateCalculatingCard("عقود العملاء", "🤝", HomeSectorCardTone.Violet),
                    CreateCalculatingCard("أوامر التغيير", "📄", HomeSectorCardTone.Amber),
                    CreateCalculatingCard("العمليات", "📊", HomeSectorCardTone.Emerald)
                },
                _ => new List<HomeSectorKpiItem>
                {
                    CreateCalculatingCard("مبيعات اليوم", "📈", HomeSectorCardTone.Emerald),
                    CreateCalculatingCard("مصروفات اليوم", "💵", HomeSectorCardTone.Amber),
                    CreateCalculatingCard("النقدية", "🏦", HomeSectorCardTone.Blue),
                    CreateCalculatingCard("المدينون", "👥", HomeSectorCardTone.Violet)
                }
            };
        }

        /// <summary>
        /// TargetNavKey is left null, so a placeholder card has no navigation target until the real
        /// card replaces it.
        /// </summary>
        private static HomeSectorKpiItem CreateCalculatingCard(string caption, string glyph, HomeSectorCardTone tone)
        {
            return new HomeSectorKpiItem
            {
                Caption = caption,
                Glyph = glyph,
                ValueText = "…",
                SubText = string.Empty,
                Tone = tone,
                IsCalculating = true
            };
        }

        /// <summary>
        /// forceRefresh matters only on the AccountingOffice path, where it is passed to
        /// HomeDashboardDataService.GetSnapshot; the other two loaders ignore it. All three loaders
        /// query synchronously on the calling thread.
        /// </summary>
        public static HomeSectorSnapshot LoadSnapshot(
            DaqiqBusinessType businessType,
            int activeFiscalYearId,
            bool forceRefresh = false)
        {
            switch (ResolveMode(businessType))
            {
                case HomeSectorMode.AccountingOffice:
                    return LoadAccountingOffice(businessType, activeFiscalYearId, forceRefresh);
                case HomeSectorMode.Contracting:
                    return LoadContracting(businessType, activeFiscalYearId);
                default:
                    return LoadDailyOperations(businessType, activeFiscalYearId);
            }
        }

        /// <summary>
        /// Combines the shared dashboard snapshot with one extra count query, then derives the four
        /// office cards and the balance check.
        /// </summary>
        private static HomeSectorSnapshot LoadAccountingOffice(DaqiqBusinessType businessType, int activeFiscalYearId, bool forceRefresh)
        {
            var cls = new DatabaseAccess();
            // The dashboard snapshot is required, so a null result aborts the whole load with an
            // exception, unlike the secondary counts below.
            var homeSnapshot = new HomeDashboardDataService(cls).GetSnapshot(forceRefresh);
            if (homeSnapshot == null)
            {
                throw new InvalidOperationException("تعذّر تحميل المؤشرات المالية.");
            }

            // Prefers the fiscal year reported by the snapshot and falls back to the caller's year
            // only when it is zero or negative; for example, a snapshot year of 0 with an active
            // year of 7 queries year 7.
            int fiscalYearId = homeSnapshot.FiscalYearId > 0 ? homeSnapshot.FiscalYearId : activeFiscalYearId;
            int refCount = 0;
            int uncommittedVoucherCount = 0;
            // A positive locked cost-centre id narrows the pending-voucher count; zero or less
            // means no centre filter.
            int costCenterId = DaqiqCostCenterScope.LockedCenterId;

            try
            {
                var posting = new DataTable();
                // The centre filter is applied only to the PendingVouchers subquery, not to
                // RefLinked. @cc is always sent even when the filter text is empty.
                var costCenterWhere = costCenterId > 0 ? " AND par_Jvc_CostId = @cc " : string.Empty;
                // One round trip with two scalar subqueries. RefLinked counts payment slips in the
                // year whose pay_TheosRefNo is non-blank after trimming. PendingVouchers counts
                // tb_par rows in the year with a null par_CommittedAtUtc whose trimmed,
                // lower-cased source equals manual_form, with a null source treated as empty.
                cls.GetData(
                    $@"SELECT
                        (SELECT COUNT(1) FROM tb_Rec_PaymentSlib WHERE pay_FiscalYear_id=@fy AND pay_TheosRefNo IS NOT NULL AND LENGTH(TRIM(pay_TheosRefNo))>0) AS RefLinked,
                        (SELECT COUNT(1) FROM tb_par
                         WHERE par_FiscalYearID=@fy
                           AND par_CommittedAtUtc IS NULL
                           AND LOWER(TRIM(IFNULL(par_Source,'')))='manual_form'
                           {costCenterWhere}) AS PendingVouchers",
                    new[]
                    {
                        new MySqlParameter("@fy", fiscalYearId),
                        new MySqlParameter("@cc", costCenterId)
                    },
                    posting);

                // If the query returns no row or throws, both counts stay 0, so the pills then
                // read as zero or as having nothing pending.
                if (posting.Rows.Count > 0)
                {
                    refCount = Convert.ToInt32(posting.Rows[0]["RefLinked"]);
                    uncommittedVoucherCount = Convert.ToInt32(posting.Rows[0]["PendingVouchers"]);
                }
            }
            catch (Exception)
            {
                // secondary metrics — do not block dashboard
            }

            // Total expenses for the net-profit subtext add cost of goods, operating expenses and
            // other expenses together.
            decimal totalOpex = homeSnapshot.Cogs + homeSnapshot.TotalOpex + homeSnapshot.OtherExpenses;
            decimal liabEquity = homeSnapshot.Liabilities + homeSnapshot.Equity;
            // The balance check compares total assets with liabilities plus equity, allowing a
            // difference of up to 1. For example, assets 1000.4 against 600 + 399 gives a
            // difference of 1.4, which fails and turns the equity card Rose.
            decimal equationDiff = Math.Abs(homeSnapshot.TotalAssets - liabEquity);
            bool equationOk = equationDiff <= 1m;
            // Current assets minus all liabilities, since no current-liabilities figure is used;
            // for example, 500 − 700 gives −200.
            decimal liquidityGap = homeSnapshot.CurrentAssets - homeSnapshot.Liabilities;

            var snap = new HomeSectorSnapshot
            {
                Mode = HomeSectorMode.AccountingOffice,
                BusinessType = businessType,
                SectionTitle = GetSectionTitle(businessType),
                NumbersFiscalYearId = fiscalYearId,
                PrimaryPill = new HomeSectorPill
                {
                    Text = "✍️ قيود مُكتبية: " + refCount,
                    TargetNavKey = "VoucherForm",
                    IsWarning = false
                },
                SecondaryPill = uncommittedVoucherCount <= 0
                    ? new HomeSectorPill { Text = "لا قيود معلّقة من النماذج", TargetNavKey = "ACCT_HUB", IsWarning = false }
                    : new HomeSectorPill
                    {
                        Text = "⚠️ قيود معلّقة: " + uncommittedVoucherCount,
                        TargetNavKey = "WORKFORCE_INBOX",
                        IsWarning = true
                    }
            };

            snap.Cards.Add(new HomeSectorKpiItem
            {
                Caption = "صافي الربح",
                Glyph = "📊",
                ValueText = DaqiqFormats.FormatMoney(homeSnapshot.NetProfit, 0),
                SubText = "الإيرادات " + DaqiqFormats.FormatMoney(homeSnapshot.Revenue, 0) + " − المصروفات " +
                          DaqiqFormats.FormatMoney(totalOpex, 0),
                TargetNavKey = "RPT_PL",
                Tone = homeSnapshot.NetProfit >= 0 ? HomeSectorCardTone.Emerald : HomeSectorCardTone.Rose
            });

            // Non-current assets are clamped at zero, so a snapshot whose current assets exceed
            // its total assets never shows a negative figure.
            decimal nonCurrentAssets = Math.Max(0m, homeSnapshot.TotalAssets - homeSnapshot.CurrentAssets);
            snap.Cards.Add(new HomeSectorKpiItem
            {
                Caption = "الأصول",
                Glyph = "🏦",
                ValueText = DaqiqFormats.FormatMoney(homeSnapshot.TotalAssets, 0),
                SubText = "متداولة " + DaqiqFormats.FormatMoney(homeSnapshot.CurrentAssets, 0) + " / غير متداولة " +
                          DaqiqFormats.FormatMoney(nonCurrentAssets, 0),
                TargetNavKey = "RPT_BS",
                Tone = HomeSectorCardTone.Blue
            });

            // ValueText shows liabilities plus equity, the right side of the balance equation,
            // rather than equity alone.
            snap.Cards.Add(new HomeSectorKpiItem
            {
                Caption = "حقوق الملكية",
                Glyph = "⚖️",
                ValueText = DaqiqFormats.FormatMoney(liabEquity, 0),
                SubText = equationOk
                    ? "الميزانية متوازنة عند التقريب على الخوادم"
                    : "الفرق " + DaqiqFormats.FormatMoney(equationDiff, 0),
                TargetNavKey = "ACCT_INTEGRITY",
                Tone = equationOk ? HomeSectorCardTone.Violet : HomeSectorCardTone.Rose
            });

            snap.Cards.Add(new HomeSectorKpiItem
            {
                Caption = "السيولة",
                Glyph = "💵",
                ValueText = DaqiqFormats.FormatMoney(homeSnapshot.CashValue, 0),
                SubText = "هامش سيولة " + DaqiqFormats.FormatMoney(liquidityGap, 0),
                TargetNavKey = "RPT_CASHFLOW",
                Tone = HomeSectorCardTone.Amber
            });

            snap.NoteParts.Add("مؤشرات إدارية من أرصدة الحسابات — لا يُستخدم المنطق الضريبي هذا.");
            // The pending-voucher note appears only when the balance check passes. An imbalance
            // replaces it with the difference note and sets IsWarningNote.
            if (equationOk)
            {
                snap.NoteParts.Add(uncommittedVoucherCount <= 0
                    ? "لا توجد قيود مكتبية معلّقة (NOT_COMMITTED) من النماذج بالسنة النشطة."
                    : "راجع «قيود معلّقة»: " + uncommittedVoucherCount + " — قد تكون مسودات قبل الترحيل الرسمي.");
            }
            else
            {
                snap.IsWarningNote = true;
                snap.NoteParts.Add("فرق الميزانية: " + DaqiqFormats.FormatMoney(equationDiff, 0) + " ريال — راجع الإقفال والترحيل.");
            }

            return snap;
        }

        /// <summary>
        /// Uses today's date as the anchor for both the ledger load and the alert rules.
        /// activeFiscalYearId is only copied into the snapshot and does not filter any figures.
        /// </summary>
        private static HomeSectorSnapshot LoadContracting(DaqiqBusinessType businessType, int activeFiscalYearId)
        {
            var cls = new DatabaseAccess();
            var anchorOnDate = DateTime.Today;
            // A null ledger result is treated as an empty list, so every sum is 0 and the
            // open-project count reads 0.
            var ledgerRows = ProjectLedgerFigures.Load(cls, anchorOnDate) ?? new List<ProjectLedgerFigures>();
            // Active means a non-null, not-closed row whose normalized status equals "Active",
            // compared without regard to case.
            var active = ledgerRows.Where(f => f != null && !f.IsClosed && string.Equals(ProjectProfileService.NormalizeProjectStatus(f.Status), "Active", StringComparison.OrdinalIgnoreCase)).ToList();
            // When no row is Active, every non-closed row is used instead, so projects with other
            // statuses still count toward the open figures.
            var openForRisk = active.Count > 0
                ? active
                : ledgerRows.Where(f => f != null && !f.IsClosed).ToList();

            // Counts projects, not individual alerts: a non-closed row adds one if the rules
            // return at least one entry. A row whose evaluation throws is simply left uncounted.
            int alertCount = 0;
            foreach (var f in ledgerRows)
            {
                if (f == null || f.IsClosed)
                {
                    continue;
                }

                try
                {
                    if (ProjectAlertRules.Evaluate(f, anchorOnDate).Count > 0)
                    {
                        alertCount++;
                    }
                }
                catch (Exception)
                {
                    // partial ledger row
                }
            }

            // Contract value, remaining obligation and estimated cost are summed over openForRisk
            // only. Billed, collected, receivable, cost and profit are summed over every ledger
            // row, including closed projects.
            decimal contractSum = openForRisk.Sum(f => f.ContractValue);
            decimal remainingSum = openForRisk.Sum(f => f.RemainingPerformanceObligation);
            decimal billedSum = ledgerRows.Sum(f => f.BilledToDate);
            decimal collectedSum = ledgerRows.Sum(f => f.CollectionsToDate);
            decimal receivableSum = ledgerRows.Sum(f => f.CustomerBalance);
            decimal costSum = ledgerRows.Sum(f => f.CostIncurred);
            decimal estimatedCostSum = openForRisk.Sum(f => f.EstimatedTotalCost);
            decimal marginSum = ledgerRows.Sum(f => f.ProfitToDate);

            // Progress divides cost across all rows by estimated cost across open rows, then
            // rounds to one decimal and formats it with the invariant culture. For example, 250 /
            // 1000 gives "25", and 333.33 / 1000 gives "33.3". With no estimate, the note shows
            // the total row count instead.
            string progressNote = estimatedCostSum > 0
                ? "نسبة الإنجاز " + Math.Round(costSum / estimatedCostSum * 100m, 1).ToString("0.#", CultureInfo.InvariantCulture) + "٪"
                : "حجم مشاريع " + ledgerRows.Count;
            // Margin is profit divided by billed, both over all rows; for example, 120 / 800 gives
            // "15". With nothing billed, the note is a dash, which avoids dividing by zero.
            string marginNote = billedSum > 0
                ? "الهامش " + Math.Round(marginSum / billedSum * 100m, 1).ToString("0.#", CultureInfo.InvariantCulture) + "٪"
                : "—";

            var snapshot = new HomeSectorSnapshot
            {
                Mode = HomeSectorMode.Contracting,
                BusinessType = businessType,
                SectionTitle = GetSectionTitle(businessType),
                NumbersFiscalYearId = activeFiscalYearId,
                PrimaryPill = new HomeSectorPill
                {
                    Text = "🏗️ مشاريع مفتوحة (" + openForRisk.Count + ")",
                    TargetNavKey = "PRJ_HUB",
                    IsWarning = false
                },
                SecondaryPill = alertCount <= 0
                    ? null
                    : new HomeSectorPill
                    {
                        Text = "🚨 مشاريع تحتاج متابعة: " + alertCount,
                        TargetNavKey = "PRJ_CONTROL",
                        IsWarning = true
                    }
            };

            // The cards in order show the open contract sum, the billed total, the cost incurred
            // with the progress note, and the profit with the margin note.
            snapshot.Cards.Add(new HomeSectorKpiItem
            {
                Caption = "المشاريع المفعلة",
                Glyph = "🏗️",
                ValueText = DaqiqFormats.FormatMoney(contractSum, 0),
                SubText = "عدد المشاريع النشطة " + openForRisk.Count + " — المتبقي للتنفيذ " + DaqiqFormats.FormatMoney(remainingSum, 0),
                TargetNavKey = "PRJ_HUB",
                Tone = HomeSectorCardTone.Blue
            });
            snapshot.Cards.Add(new HomeSectorKpiItem
            {
                Caption = "عقود العملاء",
                Glyph = "🤝",
                ValueText = DaqiqFormats.FormatMoney(billedSum, 0),
                SubText = "محصل " + DaqiqFormats.FormatMoney(collectedSum, 0) + " — مديونية " + DaqiqFormats.FormatMoney(receivableSum, 0),
                TargetNavKey = "PRJ_FIN",
                Tone = HomeSectorCardTone.Violet
            });
            snapshot.Cards.Add(new HomeSectorKpiItem
            {
                Caption = "أوامر التغيير",
                Glyph = "📄",
                ValueText = DaqiqFormats.FormatMoney(costSum, 0),
                SubText = progressNote,
                TargetNavKey = "PRJ_GOV",
                Tone = HomeSectorCardTone.Amber
            });
            // The Rose tone marks negative total profit; zero stays Emerald.
            snapshot.Cards.Add(new HomeSectorKpiItem
            {
                Caption = "العمليات",
                Glyph = "📊",
                ValueText = DaqiqFormats.FormatMoney(marginSum, 0),
                SubText = marginNote,
                TargetNavKey = "PRJ_FIN",
                Tone = marginSum >= 0 ? HomeSectorCardTone.Emerald : HomeSectorCardTone.Rose
            });

            snapshot.NoteParts.Add("سلسلة التنفيذ: تعاقد ← مستخلصات ← تحصيل ← ربحية — تحقّق من باقي المستندات قبل الإقفال.");
            // The warning note and IsWarningNote depend only on alertCount; otherwise a neutral
            // all-clear note is added.
            if (alertCount > 0)
            {
                snapshot.IsWarningNote = true;
                snapshot.NoteParts.Add("⚠️ يوجد " + alertCount + " مشاريع تظهر عليها أهداف عددية غير مكتملة (موعد/مسؤول/إنجاز/ميزانية) — راجع الإنذارات.");
            }
            else
            {
                snapshot.NoteParts.Add("لم تُكتشف تنبيهات من الإنذارات الأساسية (موعد/مسؤول/إنجاز/ميزانية).");
            }

            return snapshot;
        }

        /// <summary>
        /// Loads today's summary only, from today to today with the Today period code. It passes
        /// CancellationToken.None, so the load cannot be cancelled from here.
        /// </summary>
        private static HomeSectorSnapshot LoadDailyOperations(DaqiqBusinessType businessType, int activeFiscalYearId)
        {
            var filter = new DashboardFilterDto
            {
                DateFrom = DateTime.Today,
                DateTo = DateTime.Today,
                PeriodCode = OperationPeriodCodes.Today
            };

            var summary = new DashboardDataService().LoadSummary(filter, System.Threading.CancellationToken.None);
            // The summary is required; a null result aborts with an exception instead of producing
            // empty cards.
            if (summary == null)
            {
                throw new InvalidOperationException("تعذّر تحميل لوحة الأعمال اليومية.");
            }

            bool balancesUnavailable = false;
            string? balancesReason = null;
            // Only a failure of the CashAndEquivalents KPI is checked, yet it marks both the cash
            // and receivables cards unavailable. A non-blank trace code is trimmed and appended in
            // parentheses to the reason.
            if (summary.Failures != null && summary.Failures.Has(OperationKpiKeys.CashAndEquivalents))
            {
                balancesUnavailable = true;
                balancesReason = "الأرصدة غير متاحة الآن";
                if (!string.IsNullOrWhiteSpace(summary.Failures.TraceCode))
                {
                    balancesReason += " (" + summary.Failures.TraceCode.Trim() + ")";
                }
            }

            var snapshot = new HomeSectorSnapshot
            {
                Mode = HomeSectorMode.DailyOperations,
                BusinessType = businessType,
                SectionTitle = GetSectionTitle(businessType),
                BalancesUnavailable = balancesUnavailable,
                BalancesReason = balancesReason,
                NumbersFiscalYearId = summary.FiscalYearId,
                NumbersFiscalYearName = summary.FiscalYearName
            };

            // The sales and expense cards get no SubText or TargetNavKey, so they carry no
            // navigation target.
            snapshot.Cards.Add(new HomeSectorKpiItem
            {
                Caption = "مبيعات اليوم",
                Glyph = "📈",
                ValueText = DaqiqFormats.FormatMoney(summary.Sales, 0),
                Tone = HomeSectorCardTone.Emerald
            });
            snapshot.Cards.Add(new HomeSectorKpiItem
            {
                Caption = "مصروفات اليوم",
                Glyph = "💵",
                ValueText = DaqiqFormats.FormatMoney(summary.Expenses, 0),
                Tone = HomeSectorCardTone.Amber
            });
            // An unavailable balance shows a dash with the Neutral tone instead of a possibly
            // stale figure.
            snapshot.Cards.Add(new HomeSectorKpiItem
            {
                Caption = "النقدية",
                Glyph = "🏦",
                ValueText = balancesUnavailable ? "—" : DaqiqFormats.FormatMoney(summary.CashAndEquivalents, 0),
                Tone = balancesUnavailable ? HomeSectorCardTone.Neutral : HomeSectorCardTone.Blue,
                IsUnavailable = balancesUnavailable
            });
            snapshot.Cards.Add(new HomeSectorKpiItem
            {
                Caption = "المدينون",
                Glyph = "👥",
                ValueText = balancesUnavailable ? "—" : DaqiqFormats.FormatMoney(summary.Receivables, 0),
                Tone = balancesUnavailable ? HomeSectorCardTone.Neutral : HomeSectorCardTone.Violet,
                IsUnavailable = balancesUnavailable
            });

            // The scope note names the locked cost centre when one is locked; otherwise it reports
            // the whole company.
            snapshot.NoteParts.Add(DaqiqCostCenterScope.IsLocked
                ? "إطار العرض: مركز تكلفة مقفول (" + DaqiqCostCenterScope.GetCenterName(DaqiqCostCenterScope.LockedCenterId) + ")."
                : "إطار العرض: شركة موحدة.");
            snapshot.NoteParts.Add("من لوحة العهد اليومية.");
            // The refresh interval in this note is fixed text; nothing in this class schedules a
            // refresh.
            snapshot.NoteParts.Add("تحديث تلقائي كل 25 ثانية على الشاشة الرئيسية.");

            // At most one extra note is added, and the balances reason takes priority. Otherwise a
            // mismatch note appears when both years are positive and differ; for example, a
            // summary year of 5 with an active year of 6 adds it. A blank year name falls back to
            // a generic note.
            if (balancesUnavailable && !string.IsNullOrWhiteSpace(balancesReason))
            {
                snapshot.NoteParts.Add(balancesReason);
            }
            else if (summary.FiscalYearId > 0 && activeFiscalYearId > 0 && summary.FiscalYearId != activeFiscalYearId)
            {
                snapshot.NoteParts.Add(string.IsNullOrWhiteSpace(summary.FiscalYearName)
                    ? "بيانات غير مكتملة — يُفضل ضبط السنة المالية النشطة."
                    : "عرض الأرقام بسنة " + summary.FiscalYearName + " (غير مطابقة لسنة العمل النشطة).");
            }

            return snapshot;
        }
    }
}
