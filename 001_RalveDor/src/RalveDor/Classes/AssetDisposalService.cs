using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.Models;

namespace RalveDor.Classes
{
    /// <summary>
    /// تخريج الأصول الثابتة: بيع / إتلاف / هبة / مبادلة / فقدان، تخريجاً كلياً أو جزئياً بنسبة مئوية،
    /// مع معاينة القيد والإهلاك المتأخر وترحيله، وإلغاء التخريج بقيد عكسي.
    /// </summary>
    public sealed class AssetDisposalService
    {
        // Column names its callers name, each the name after the Col prefix (as FixedAssetService's columns are).
        public const string ColDisposalMethod = "DisposalMethod";
        public const string ColDisposalReason = "DisposalReason";
        public const string ColGLRowCredit = "GLRowCredit";
        public const string ColGLRowDebit = "GLRowDebit";
        public const string ColGLRowTitle = "GLRowTitle";

        private readonly FixedAssetService _assets = new FixedAssetService(null);
        private readonly RalveDor.AppForms.Settings.PostingAccountSettingsService _posting = new RalveDor.AppForms.Settings.PostingAccountSettingsService();

        public const string ReasonSale = "بيع";
        public const string ReasonScrap = "إتلاف";
        public const string ReasonDonation = "هبة";
        public const string ReasonExchange = "مبادلة";
        public const string ReasonLoss = "فقدان أو سرقة";
        /// <summary>
        /// The reason texts are written into narrations, card notes and events, and are compared
        /// ordinally. Changing one changes the wording of new entries and breaks the comparisons
        /// with earlier values.
        /// </summary>
        public static readonly string[] AllReasons = { ReasonSale, ReasonExchange, ReasonScrap, ReasonDonation, ReasonLoss };

        public const string ProceedsMethodCash = "نقداً (صندوق/مصرف)";
        public const string ProceedsMethodCredit = "آجلاً (ذمة على المشتري)";

        public const string DisposalMarker = "[ASSET_DISPOSAL]";

        public const string SuggestedLossAccountCode = "1326823";
        public const string SuggestedScrapAccountCode = "131542";

        internal const string PartialBasisMarker = "[DISPOSAL_BASIS]";

        public static bool OwnsRegHead(int regHeadId)
        {
            // An entry is owned by this service when its markers describe a disposal.
            return AssetEntryMarkers.Describe(regHeadId, null).IsDisposal;
        }

        public DataTable GetProceedsAccounts(int keepAccountId = 0)
        {
            return QueryChildAccountsByPrefixes(CashFlowRuleRepository.GetCashAccountPrefixesForSql()
                .Concat(new[] { FixedAssetService.AssetsInTransitRoot }).ToArray(), keepAccountId);
        }

        public DataTable GetChargeAccounts(int keepAccountId = 0)
        {
            return QueryChildAccountsByPrefixes(new[] { FixedAssetService.AccumulatedDepreciationRoot, FixedAssetService.AmortizationExpenseAccountDescendant }, keepAccountId);
        }

        public DataTable GetExchangeAssetAccounts(int keepAccountId = 0)
        {
            return QueryChildAccountsByPrefixes(new[]
            {
                FixedAssetService.ConstructionInProgressRoot,
                FixedAssetService.AdvancePaymentsForFixedAssetsRoot,
                FixedAssetService.IntangibleAssetsAccountDescendant
            }, keepAccountId);
        }

        private DataTable QueryChildAccountsByPrefixes(string[] prefixes, int keepAccountId)
        {
            string visibility;
            try
            {
                // A null clause or any exception falls back to active, non-main accounts.
                visibility = RalveDor.AppClasses.Accounts.Chart.ChartFamilyService.SqlVisibilityClauseKeeping("t", new[] { keepAccountId })
                             ?? "t.isActive = 1 AND t.IsMainAccount = 0";
            }
            catch (Exception)
            {
                visibility = "t.isActive = 1 AND t.IsMainAccount = 0";
            }

            var ps = new List<MySqlParameter>();
            var conds = new List<string>();
            for (int i = 0; i < prefixes.Length; i++)
            {
                conds.Add("t.code LIKE @dp" + i.ToString(CultureInfo.InvariantCulture));
                ps.Add(new MySqlParameter("@dp" + i.ToString(CultureInfo.InvariantCulture), MySqlDbType.VarChar) { Value = prefixes[i] + "%" });
            }

            var dt = new DataTable();
            // Rows without a Mid value are excluded. Results are ordered by account code, so the
            // "first" account chosen by the Suggest methods is the lowest code.
            _assets.Db.GetData("SELECT t.Aid AS id, t.code, t.name FROM ACC_Accounts_tree t WHERE t.Mid IS NOT NULL AND (" + string.Join(" OR ", conds) + ") AND " + visibility + " ORDER BY t.code", ps.ToArray(), dt);
            return dt;
        }

        /// <summary>حساب الاستلام المقترح: حساب الذمة للبيع الآجل، وإلا صندوق المستخدم ثم أول صندوق ثم أول مصرف.</summary>
        public static int SuggestProceedsAccount(DataTable accounts, bool creditSale)
        {
            if (accounts == null) return 0;
            var rows = ReadAccountRows(accounts);
            // For a credit sale, an exact account code match wins over the first account under
            // that code. A default tuple has id 0, so 0 is returned when nothing matches.
            if (creditSale)
            {
                // Codes were trimmed in ReadAccountRows, so stray spaces do not prevent an exact
                // match.
                var preferred = rows.FirstOrDefault(x => x.code == FixedAssetService.FinancialAssetsAccountDescendant);
                if (preferred.id > 0) return preferred.id;
                return rows.FirstOrDefault(x => x.code.StartsWith(FixedAssetService.FinancialAssetsAccountDescendant, StringComparison.Ordinal)).id;
            }
            // صندوق المستخدم أولاً إن كان ضمن الناتج
            int userBox = 0;
            // A failure to read the user's cash box setting falls back to no preference.
            try { userBox = global::App.AppSettings2.Default.AccCashBoxID; } catch (Exception) { userBox = 0; }
            // The user's box is chosen only when it appears in the list and lies under the cash or
            // bank branch.
            if (userBox > 0 && rows.Any(x => x.id == userBox && (x.code.StartsWith(FixedAssetService.CashOnHandAccountDescendant, StringComparison.Ordinal) || x.code.StartsWith(AppCashBoxImportService.BankAccountsBranchCode, StringComparison.Ordinal)))) return userBox;
            var chosen = rows.FirstOrDefault(x => x.code.StartsWith(FixedAssetService.CashOnHandAccountDescendant, StringComparison.Ordinal));
            if (chosen.id > 0) return chosen.id;
            return rows.FirstOrDefault(x => x.code.StartsWith(AppCashBoxImportService.BankAccountsBranchCode, StringComparison.Ordinal)).id;
        }

        /// <summary>حساب التحميل المناسب حسب السبب، وإلا أول حساب من فرعه.</summary>
        public static int SuggestChargeAccount(DataTable accounts, string reason)
        {
            if (accounts == null) return 0;
            // A donation looks for the scrap account code. Every other reason looks for the loss
            // account code.
            string wanted = string.Equals(reason, AssetDisposalService.ReasonDonation, StringComparison.Ordinal)
                ? SuggestedScrapAccountCode : SuggestedLossAccountCode;
            var rows = ReadAccountRows(accounts);
            var match = rows.FirstOrDefault(x => x.code == wanted);
            if (match.id > 0) return match.id;
            var matchPfx = rows.FirstOrDefault(x => x.code.StartsWith(wanted, StringComparison.Ordinal));
            if (matchPfx.id > 0) return matchPfx.id;
            if (string.Equals(reason, AssetDisposalService.ReasonDonation, StringComparison.Ordinal)) wanted = FixedAssetService.AmortizationExpenseAccountDescendant; else wanted = FixedAssetService.AccumulatedDepreciationRoot;
            return rows.FirstOrDefault(x => x.code.StartsWith(wanted, StringComparison.Ordinal)).id;
        }

        private static List<(int id, string code)> ReadAccountRows(DataTable accounts)
        {
            return accounts.Rows.Cast<DataRow>()
                .Select(r => (id: Convert.ToInt32(r["id"]), code: (Convert.ToString(r["code"]) ?? string.Empty).Trim()))
                .ToList();
        }

        /// <summary>معاينة التخريج (كلي أو جزئي حسب نسبة التخريج). لا تكتب شيئاً في قاعدة البيانات.</summary>
        /// <param name="assetId">الأصل المراد تخريجه.</param>
        /// <param name="disposalDate">تاريخ التخريج.</param>
        /// <param name="proceeds">قيمة العوض إن وُجد.</param>
        /// <param name="proceedsAccountId">حساب الاستلام.</param>
        /// <param name="reason">السبب: بيع / إتلاف / هبة / مبادلة / فقدان.</param>
        public AssetDisposalPreview BuildPreview(int assetId, DateTime disposalDate, decimal proceeds, int proceedsAccountId = 0, string reason = null)
        {
            return BuildPreview(new AssetDisposalRequest
            {
                AssetID = assetId,
                DisposalDate = disposalDate,
                Reason = reason,
                Proceeds = proceeds,
                ProceedsAccountID = proceedsAccountId
            });
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure sets BlockReason and returns. Nothing
        /// is written to the database.
        /// </summary>
        public AssetDisposalPreview BuildPreview(AssetDisposalRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // A blank reason is treated as a sale.
            string reason = string.IsNullOrWhiteSpace(request.Reason) ? ReasonSale : request.Reason.Trim();
            var p = new AssetDisposalPreview
            {
                AssetID = request.AssetID,
                DisposalDate = request.DisposalDate.Date,
                Reason = reason,
                Proceeds = DisposalMath(Math.Max(0m, request.Proceeds)),
                SellingCosts = DisposalMath(Math.Max(0m, request.SellingCosts)),
                ExchangeAssetValue = DisposalMath(Math.Max(0m, request.ExchangeAssetValue)),
                ExchangeCashPaid = DisposalMath(Math.Max(0m, request.ExchangeCashPaid)),
                ExchangeAssetAccountID = request.ExchangeAssetAccountID,
                ProceedsAccountID = request.ProceedsAccountID,
                ChargeAccountID = request.ChargeAccountID,
                PortionPercent = request.PortionPercent
            };

            FixedAssetCard card = _assets.GetCardById(request.AssetID);
            if (card == null) { p.BlockReason = "لم يُعثر على الأصل"; return p; }
            // The card takes the depreciation revision in force in the disposal month. Catch-up
            // amounts and the partial basis are then computed on that schedule.
            card.Revision = DepreciationScheduleCalculator.RevisionForMonth(card, request.DisposalDate);
            p.AssetCode = card.AssetCode;
            p.AssetName = card.AssetName;
            p.Cost = card.Cost;
            p.IsHeldForSale = card.IsHeldForSale;
            p.Category = AssetDisposalCategories.FromAssetAccountCode(card.AssetAccountCode);
            p.CategoryCaption = AssetDisposalCategories.Caption(p.Category);

            // A card with a disposal date and a matching marked entry is blocked. A card with a
            // disposal date but no such entry is allowed through, and the full disposal then
            // resets the card.
            if (card.DisposalDate.HasValue)
            {
                var existing = _assets.FindDisposalEntry(card);
                if (existing.HasValue)
                {
                    p.BlockReason = "أُخرج هذا الأصل من الخدمة بتاريخ " + card.DisposalDate.Value.ToString("yyyy-MM-dd")
                        + " (قيد " + existing.Value.Item2 + ")." + Environment.NewLine
                        + "لإصلاح تعريف أصل غير منتج بعد خطأ في التخريج: عدّل البطاقة وأزل تاريخ/سبب التخريج، ثم عدّل بيانات التخريج نفسها إن كانت خاطئة.";
                    return p;
                }
                p.Infos.Add("البطاقة مؤرخة بالتخريج " + card.DisposalDate.Value.ToString("yyyy-MM-dd") + " بلا قيد مميز مطابق (ربما أصلحت يدوياً) — سيُرحَّل القيد بتاريخ التخريج ويُعاد ضبط البطاقة كلياً.");
            }
            // An asset that is both idle and inactive is blocked. An inactive asset that is not
            // idle may still be disposed.
            if (card.IsIdle && !card.IsActive) { p.BlockReason = "الأصل معطل (خارج الخدمة) — فعّله أولاً قبل تخريجه."; return p; }
            if (!card.IsActive) p.Infos.Add("الأصل معطل (خارج الخدمة) — يُتابَع هنا.");
            if (request.DisposalDate.Date < card.AcquisitionDate.Date) { p.BlockReason = "تاريخ التخريج قبل تاريخ اقتناء الأصل (" + card.AcquisitionDate.ToString("yyyy-MM-dd") + ")."; return p; }

            string portionError = ValidatePortionRequest(request, p, card);
            if (portionError != null) { p.BlockReason = portionError; return p; }

            var years = _assets.LoadFiscalYears();
            AssetFiscalYearInfo fy = FixedAssetService.FindFiscalYearForDate(years, request.DisposalDate.Date);
            if (fy == null) { p.BlockReason = "تاريخ التخريج (" + request.DisposalDate.ToString("yyyy-MM-dd") + ") خارج نطاق السنوات المالية."; return p; }
            if (fy.IsClosed) { p.BlockReason = "السنة المالية «" + fy.Name + "» مقفلة — لا يُرحَّل قيد التخريج فيها."; return p; }
            p.FiscalYearID = fy.FiscalYearID;
            p.FiscalYearName = fy.Name;
            DateTime? lockDate = RalveDor.Models.DaqiqPostingLockService.GetLockDate(null);
            // The lock date is inclusive: an entry dated on the lock date itself is blocked.
            if (lockDate.HasValue && request.DisposalDate.Date <= lockDate.Value.Date)
            {
                p.BlockReason = "تاريخ القيد " + request.DisposalDate.ToString("yyyy-MM-dd") + " يقع ضمن فترة مغلقة من إعدادات النظام (" + lockDate.Value.ToString("yyyy-MM-dd") + ")." +
                                " يجب اختيار تاريخ بعد نهاية فترة الإغلاق، أو إلغاء إغلاق الفترة من الإعدادات قبل التخريج.";
                return p;
            }

            decimal postedRunsTotal = _assets.GetPostedRunsTotal(request.AssetID);
            // Posted accumulation is the card's opening accumulation plus all posted runs.
            // Catch-up adds on top of this.
            p.PostedAccumDep = card.OpeningAccumDep + postedRunsTotal;
            DateTime disposalMonth = DepreciationScheduleCalculator.MonthStart(request.DisposalDate);
            // Any run posted in the disposal month or later blocks the disposal. The disposal
            // month itself is never depreciated, so those runs would overlap the entry.
            DataTable laterRuns = _assets.GetPostedPeriodsAtOrAfter(request.AssetID, disposalMonth.Year, disposalMonth.Month);
            if (laterRuns.Rows.Count > 0)
            {
                var months = laterRuns.Rows.Cast<DataRow>().Select(r => DepreciationScheduleCalculator.MonthText(Convert.ToInt32(r["yearNo"]), Convert.ToInt32(r["monthNo"]))).Distinct().ToList();
                var codes = laterRuns.Rows.Cast<DataRow>().Select(r => Convert.ToString(r["regCode"])).Distinct().ToList();
                p.BlockReason = "للأصل أشهر إهلاك مُرحّلة في شهر التخريج أو بعده: (" + global::App.AssetCardNotices.FormatLimitedList(months, 6) + ")." + Environment.NewLine +
                                "القيود: (" + global::App.AssetCardNotices.FormatLimitedList(codes, 6) + ")." + Environment.NewLine +
                                "لا يُمكن التخريج في فترة أسبق — ألغِ ترحيل هذه الأشهر أولاً ثم أعد طلب التخريج.";
                return p;
            }

            // Catch-up must run first. It sets TotalAccumDep, which is checked on the next line,
            // and it may set BlockReason.
            BuildCatchUpDepreciation(card, p, years, fy);
            if (!p.CanPost) return p;

            // A tolerance of 0.001 matches the 3-decimal rounding, so a rounding difference alone
            // does not block.
            if (p.TotalAccumDep > card.Cost + 0.001m) { p.BlockReason = "مجموع الإهلاك (" + p.TotalAccumDep.ToString("#,##0.000") + ") أكبر من أصل الأصل — بطاقة الأصل سيئة."; return p; }

            // The shares must exist before BuildProvisionPreview checks NetBookValue against them.
            // BuildDisposalBasis then reads ProvisionPortion, so the three calls must keep this
            // order.
            ApplyPortions(card, p, postedRunsTotal);
            string provisionError = BuildProvisionPreview(card, p);
            if (provisionError != null) { p.BlockReason = provisionError; return p; }
            if (p.IsPartial)
            {
                string basisError = BuildDisposalBasis(card, p, disposalMonth);
                if (basisError != null) { p.BlockReason = basisError; return p; }
            }

            // A charge account replaces the gain/loss accounts: donation and loss or theft carry
            // the book value to it instead of recognising a gain or loss.
            p.UsesChargeAccount = request.UsesChargeAccount;
            if (p.UsesChargeAccount)
            {
                string chargeError = ValidateCounterParty(request.ChargeAccountID, "حساب التحميل", out string ccode, out string ccap);
                if (chargeError != null) { p.BlockReason = chargeError; return p; }
                p.ChargeAccountCaption = ccap;
                p.Infos.Add((request.IsLossOrTheft
                    ? "فقدان/سرقة: تُحمَّل القيمة الدفترية " + p.NetBookValue.ToString("#,##0.000") + " على الحساب " + ccode + " (لا يوجد عوض)"
                    : "هبة: تُحمَّل القيمة الدفترية " + p.NetBookValue.ToString("#,##0.000") + " على الحساب " + ccode + " مصروفاً") + ".");
            }
            else
            {
                string saleError = ResolveGainLossAccounts(p);
                if (saleError != null) { p.BlockReason = saleError; return p; }
            }
            if (p.NetProceeds > 0m || p.ExchangeCashPaid > 0m)
            {
                // A missing proceeds account is only a warning in the preview. PostDisposal
                // refuses to post at 635, 637 or 657.
                if (request.ProceedsAccountID <= 0) p.Warnings.Add(p.ExchangeCashPaid > 0m ? "فرق نقدي مدفوع في المبادلة بلا حساب صندوق/مصرف محدد — سيُرصد على 1442 ديون على المبادلة وقت الترحيل." : "لم يُحدَّد حساب استلام — سيُرصد الدين/المبلغ على 1425 مستحقات أخرى وقت الترحيل.");
                else
                {
                    string acctErr = ValidateProceedsAccount(request.ProceedsAccountID, p);
                    if (acctErr != null) { p.BlockReason = acctErr; return p; }
                }
            }
            else if (reason == AssetDisposalService.ReasonSale && !p.UsesChargeAccount) p.Infos.Add("بيع/نقل بلا عوض — لا يوجد فرق على 1425 مستحقات أخرى من حركات التخريج؛ المتحصّل المستقبلي يُسجَّل بقيد استلام بالذمّة.");

            if (p.ExchangeAssetValue > 0m)
            {
                string exchangeAccountError = ValidateCounterParty(request.ExchangeAssetAccountID, "حساب الأصل المستلم في المبادلة", out string ecode, out string ecap);
                if (exchangeAccountError != null) { p.BlockReason = exchangeAccountError; return p; }
                p.ExchangeAssetAccountCaption = ecap;
                p.Infos.Add("المبادلة تجعل بند الأصل الجديد " + p.ExchangeAssetValue.ToString("#,##0.000")
                    + " ر.ع على الحساب (" + ecode + ")"
                    + (p.ExchangeCashPaid > 0m ? " مع فرق نقدي مدفوع (" + p.ExchangeCashPaid.ToString("#,##0.000") + ")" : string.Empty)
                    + "، ولا يؤثر على 1407 الذي يكون قد أُنشئ أو يرقى كلياً مرة واحدة فقط.");
                if (request.CreateExchangeCard)
                    p.Infos.Add("سيُنشأ بطاقة أصل جديد كتقدم مستقل بالكود " + (request.ExchangeCardCode ?? global::Localization2.UiStrings.EmptyValueText()).Trim() + " وتكلفة " + p.ExchangeAssetValue.ToString("#,##0.000") + " ر.ع قابلة للإهلاك بعمرها ونسبها وحصر ذاته؛ لا تضاف كشراء في 1407.");
                else
                    p.Infos.Add("لن تنشأ بطاقة أصل — في هذه الحالة عليك تسجيل الأصل المستلم يدوياً.");
            }
            if (p.SellingCosts > 0m)
                p.Infos.Add("تكاليف البيع " + p.SellingCosts.ToString("#,##0.000") + " تخصم من المقبوض الخالص " + p.NetProceeds.ToString("#,##0.000") + " وتبقى مصروفاً مستقلاً؛ لا تحسم من العوض المزيف أو تكلفة البند المستلم.");
            if (p.IsPartial) p.Infos.Add("تخريج جزئي " + p.PortionPercent.ToString("0.##") + "٪: القيد بتكلفة " + p.CostPortion.ToString("#,##0.000") + " ومجمع إهلاك " + p.AccumPortion.ToString("#,##0.000") + " — الأصل الأصلي يبقى مُقيَّداً بـ" + (p.Cost - p.CostPortion).ToString("#,##0.000") + " ومجمع إهلاك " + (p.TotalAccumDep - p.AccumPortion).ToString("#,##0.000") + " (يُصحَّح المبلغ المُعلَن بالكامل في الرسالة/البرامج).");
            if (p.Category == AssetDisposalCategory.HeldForSale && p.GainLoss < 0m)
                p.Infos.Add("أصل محتفظ به للبيع: حساب الخسارة/التبرع المقترح هنا هو «" + AssetDisposalCategories.RoleCaption(p.LossRoleKey) + "» تبعاً لفئة الأصل؛ اختر بدلاً منه خسائر استبعاد إن كانت المنشأة تطبق 1482 وهذا التخريج لا يدخل في حساب المتوسطة.");
            // Entry lines are built last, after every account id (gain, loss, proceeds, charge,
            // exchange, provision) has been resolved.
            BuildEntryLines(card, p, reason);

            // The card warning check can still block posting after the lines are built. The
            // preview keeps its lines for display.
            string warningError = global::App.AssetCardNotices.BuildAssetCardWarning(_assets.Db, p.EntryLines.Select(l => l.AccountID), card);
            if (warningError != null) p.BlockReason = warningError;
            return p;
        }

        private string BuildProvisionPreview(FixedAssetCard card, AssetDisposalPreview p)
        {
            if (!_assets.HasEventsSchema) return null;
            p.ProvisionBalance = global::App.FixedAssetPostingHelpers.GetAssetImpairmentBalance(_assets.Db, true, card.AssetID);
            if (p.ProvisionBalance <= 0m) return null;
            // The provision share follows the disposal percentage and is rounded to 3 decimals. A
            // full disposal closes the whole balance.
            p.ProvisionPortion = p.IsPartial ? DisposalMath(p.ProvisionBalance * p.PortionPercent / 100m) : p.ProvisionBalance;
            p.ProvisionAccountID = global::App.FixedAssetPostingHelpers.GetPostedRunCount(_assets.Db, true, card.AssetID);
            if (p.ProvisionAccountID <= 0)
                return "للأصل مخصص انخفاض قيمة قائم (" + p.ProvisionBalance.ToString("#,##0.000") + ") بلا حساب مخصص معروف." + Environment.NewLine + "صحّح حركة الانخفاض أو حسابها قبل التخريج.";
            // A negative book value means accumulation plus provision exceed the disposed cost.
            // This cannot be posted as a balanced disposal.
            if (p.NetBookValue < 0m) return "مجمع الإهلاك والانخفاض (" + (p.AccumPortion + p.ProvisionPortion).ToString("#,##0.000") + ") أكبر من تكلفة الأصل (" + p.CostPortion.ToString("#,##0.000") + ").";
            p.Infos.Add("سيُرحَّل مخصص الانخفاض الحالي " + p.ProvisionBalance.ToString("#,##0.000") + (p.IsPartial ? " (حصة التخريج " + p.ProvisionPortion.ToString("#,##0.000") : string.Empty) + ") مع قيد التخريج.");
            return null;
        }

        private string BuildDisposalBasis(FixedAssetCard card, AssetDisposalPreview p, DateTime disposalMonth)
        {
            // Revisions dated after the disposal month block a partial disposal. The new basis is
            // built only from the revision in force in the disposal month.
            var ignored = (card.RevisionHistory ?? new List<DepreciationRevision>())
                .Where(r => DepreciationScheduleCalculator.MonthStart(r.EffectiveMonth) > disposalMonth).Select(r => DepreciationScheduleCalculator.MonthText(r.EffectiveMonth)).ToList();
            if (ignored.Count > 0)
                return "تُنسب الأشهر ١–" + global::App.AssetCardNotices.FormatLimitedList(ignored, 6) + " إلى الأصل قبل الإزالة، ومراجعاتها بعد شهر التخريج لا تؤثر نسبة قبل قرارها."
                    + Environment.NewLine + "لإقامة الأسبوع والأيام توضع في شهر التخريج مراجعة مستقلة ولا يستحوذ الوريث عليها.";
            DepreciationRevision rev = DepreciationScheduleCalculator.RevisionForMonth(card, disposalMonth); if (rev == null) return null;
            decimal portion = p.PortionPercent / 100m;
            decimal residual = _assets.NetResidualValue(card, disposalMonth);
            // At least one month is always left. For example, 60 remaining months and a
            // MonthsBetween result of 3 give 57.
            p.HasPartialBasis = true; p.PartialBasisRemainingMonths = Math.Max(1, rev.RemainingMonths - DepreciationScheduleCalculator.MonthsBetween(rev.EffectiveMonth, disposalMonth));
            // The remaining residual is the undisposed share. PartialBasisResidual also adds the
            // provision share left on the asset, clamped at zero. For example, residual 200 at 25%
            // leaves 150, and a provision of 80 with 20 disposed adds 60, giving 210.
            p.PartialBasisResidualNet = DisposalMath(residual * (1m - portion));
            p.PartialBasisResidual = DisposalMath(p.PartialBasisResidualNet + Math.Max(0m, p.ProvisionBalance - p.ProvisionPortion));
            p.PartialBasisMethod = DepreciationScheduleCalculator.NormalizeMethod(string.IsNullOrWhiteSpace(rev.Method) ? card.DepreciationMethod : rev.Method);
            // An explicit positive rate on the revision is used. Otherwise the rate is derived
            // from the revision's remaining months.
            p.PartialBasisRate = rev.AnnualRate.HasValue && rev.AnnualRate.Value > 0 ? rev.AnnualRate.Value : DepreciationScheduleCalculator.AnnualRatePercent(rev.RemainingMonths);
            p.Infos.Add("القيد الباقي (الجدول 4) سيُسجَّل بأساس ضمن الأصل المباع بدءاً من " + DepreciationScheduleCalculator.MonthText(rev.EffectiveMonth)
                      + ": " + p.PartialBasisRemainingMonths.ToString(CultureInfo.InvariantCulture) + " شهراً، قيمة متبقية " + p.PartialBasisResidualNet.ToString("#,##0.000") + " — النسخة السابقة (الجدول 13) تبقى ولا تُلغى.");
            return null;
        }

        private string ValidatePortionRequest(AssetDisposalRequest request, AssetDisposalPreview p, FixedAssetCard card)
        {
            // The percentage must be greater than 0 and at most 100.
            if (request.PortionPercent <= 0m || request.PortionPercent > 100m) return "نسبة التخريج يجب أن تكون أكبر من 0 وحتى 100٪.";
            if (p.SellingCosts > p.Proceeds) return "تكاليف البيع " + p.SellingCosts.ToString("#,##0.000") + " أكبر من الإيراد الإجمالي (" + p.Proceeds.ToString("#,##0.000") + ") — القيمة الصافية موجبة دائماً.";
            if (request.IsExchange)
            {
                if (p.ExchangeAssetValue <= 0m) return "المبادلة تتطلب القيمة العادلة للبند المخرَج (1481 — إعداد ← الهيكل الحكومي و13.9٪) التي حلّت محل قيمته العادلة.";
                // An exchange carries either cash paid or proceeds, never both. This keeps the
                // proceeds account used in one direction only.
                if (p.ExchangeCashPaid > 0m && p.Proceeds > 0m) return "المبادلة تنشئ بنداً واحداً في القيد: إما القيمة العادلة المحسوبة أو عوض نقدي معلوم، لا كلاهما.";
                if (request.CreateExchangeCard)
                {
                    if (string.IsNullOrWhiteSpace(request.ExchangeCardCode)) return "كود بطاقة الأصل الجديد في المبادلة مطلوب.";
                    if (string.IsNullOrWhiteSpace(request.ExchangeCardName)) return "اسم بطاقة الأصل الجديد في المبادلة مطلوب.";
                }
            }
            else if (p.ExchangeAssetValue > 0m || p.ExchangeCashPaid > 0m) return "حقول المبادلة لا تُرحَّل إلا مع سبب المبادلة.";
            if (request.IsLossOrTheft)
            {
                if (p.Proceeds > 0m) return "الفقدان أو السرقة لا يقبل عوضاً — سجّل التأمين/التعويض باستلام مستقل بعد التخريج.";
                if (request.ChargeAccountID <= 0) return "الفقدان أو السرقة يتطلب تحديد حساب التحميل.";
            }
            if (request.IsScrap && p.Proceeds > 0m) return "الإتلاف لا يقبل عوضاً.";
            if (request.IsDonation && p.Proceeds > 0m) return "الهبة للغير لا تدخل قيداً بعوض.";
            // Zero or negative cost is rejected last, after the request-level checks, so their
            // messages take priority.
            if (card.Cost <= 0m) return "تكلفة الأصل صفر أو أقل — لا يُخرَّج.";
            return null;
        }

        /// <summary>يحدد حسابي ربح وخسارة التخريج من قواعد الترحيل حسب فئة الأصل.</summary>
        private string ResolveGainLossAccounts(AssetDisposalPreview p)
        {
            // When consideration equals book value exactly, neither account is resolved and no
            // gain or loss line is posted.
            bool hasGain = p.Consideration - p.NetBookValue > 0m;
            bool hasLoss = p.Consideration - p.NetBookValue < 0m;
            string gainRole = AssetDisposalCategories.GainRoleKey(p.Category);
            string lossRole = AssetDisposalCategories.LossRoleKey(p.Category);

            if (hasGain)
            {
                var resolution = ResolveStrategicDisposalAccount(gainRole, AssetDisposalCategories.LegacyGainRoleKey, p, "ربح التخريج");
                if (resolution.AccountID <= 0) return resolution.Message;
                p.GainAccountID = resolution.AccountID;
                p.GainRoleKey = resolution.RoleKey;
            }
            if (hasLoss)
            {
                var resolution = ResolveStrategicDisposalAccount(lossRole, AssetDisposalCategories.LegacyLossRoleKey, p, "خسارة التخريج");
                if (resolution.AccountID <= 0) return resolution.Message;
                p.LossAccountID = resolution.AccountID;
                p.LossRoleKey = resolution.RoleKey;
            }
            return null;
        }

        /// <summary>
        /// The category rule is tried first. The legacy role is tried only when it differs from the
        /// category rule, and using it adds a warning. When neither rule resolves to an account,
        /// the returned id is 0 and the message explains why.
        /// </summary>
        private (int AccountID, string RoleKey, string Message) ResolveStrategicDisposalAccount(string primaryRole, string legacyRole, AssetDisposalPreview p, string intendedUse)
        {
            var primary = _posting.GetRuleResolution(primaryRole, 0, null, false);
            if (primary != null && primary.IsResolved)
            {
                if (primaryRole != legacyRole)
                    p.Infos.Add("فئة " + p.CategoryCaption + ": القاعدة النشطة لـ" + intendedUse + " هي «" + AssetDisposalCategories.RoleCaption(primaryRole) + "».");
                return (primary.EffectiveAccountID, primaryRole, null);
            }
            if (primaryRole != legacyRole)
            {
                var legacy = _posting.GetRuleResolution(legacyRole, 0, null, false);
                if (legacy != null && legacy.IsResolved)
                {
                    p.Warnings.Add("القاعدة «" + AssetDisposalCategories.RoleCaption(primaryRole) + "» غير مربوطة لفئة «" + p.CategoryCaption + "» لـ" + intendedUse + "؛ استُخدم الحساب الانتقالي «" + AssetDisposalCategories.RoleCaption(legacyRole) + "».");
                    return (legacy.EffectiveAccountID, legacyRole, null);
                }
            }
            return (0, primaryRole, "القاعدة «" + AssetDisposalCategories.RoleCaption(primaryRole) + "» غير مربوطة بحساب نشط في إعداد الحسابات.");
        }

        private static void ApplyPortions(FixedAssetCard card, AssetDisposalPreview p, decimal postedRunsTotal)
        {
            if (!p.IsPartial)
            {
                p.CostPortion = card.Cost;
                p.AccumPortion = p.TotalAccumDep;
                p.ResidualPortion = card.ResidualValue;
                p.OpeningAccumPortion = card.OpeningAccumDep;
                p.RunsAccumPortion = postedRunsTotal + p.CatchUpDepreciation;
                return;
            }
            decimal frac = p.PortionPercent / 100m;
            // Each share is rounded to 3 decimals on its own. The amounts left on the card at
            // 816–818 are the plain differences, so the share and the remainder always add back to
            // the original card values.
            p.CostPortion = DisposalMath(card.Cost * frac);
            p.AccumPortion = DisposalMath(p.TotalAccumDep * frac);
            p.ResidualPortion = DisposalMath(card.ResidualValue * frac);
            // For a held-for-sale asset, the opening accumulation is consumed first, capped at the
            // disposed accumulation, instead of being split pro rata. For example, opening 800 and
            // total 1,000 at 30% give AccumPortion 300. Held for sale, that is opening 300 and
            // runs 0. Otherwise it is opening 240 and runs 60.
            p.OpeningAccumPortion = card.IsHeldForSale ? Math.Min(card.OpeningAccumDep, p.AccumPortion) : DisposalMath(card.OpeningAccumDep * frac);
            // RunsAccumPortion is derived before AccumPortion is capped at CostPortion, so it is
            // based on the uncapped share. Keep this order if the cap moves.
            p.RunsAccumPortion = p.AccumPortion - p.OpeningAccumPortion;
            if (p.RunsAccumPortion < 0m) p.RunsAccumPortion = 0m;
            if (p.AccumPortion > p.CostPortion) p.AccumPortion = p.CostPortion;
        }

        /// <summary>حساب الاستلام: نقدية/مصرف تزيد الرصيد مباشرة، وحساب ذمم يجعل البيع آجلاً.</summary>
        private string ValidateProceedsAccount(int proceedsAccountId, AssetDisposalPreview p)
        {
            string proceedsError = ValidateCounterParty(proceedsAccountId, "حساب الاستلام/التسديد", out string receiptCode, out string receiptCaption);
            if (proceedsError != null) return proceedsError;
            p.ProceedsAccountID = proceedsAccountId;
            p.ProceedsAccountCode = receiptCode;
            p.ProceedsAccountCaption = receiptCaption;
            // Cash codes are tested first. A code under both a cash prefix and a receivable prefix
            // is treated as cash.
            if (CashFlowRuleRepository.IsCashAccountCode(receiptCode))
            {
                p.IsCreditSale = false;
                p.Infos.Add(p.ExchangeCashPaid > 0m
                    ? "فرق المبادلة النقدي يُدفع من الحساب " + receiptCode + "."
                    : "الاستلام نقداً على الحساب " + receiptCode + ".");
                return null;
            }
            if (receiptCode.StartsWith(FixedAssetService.FinancialAssetsAccountDescendant, StringComparison.Ordinal))
            {
                p.IsCreditSale = true;
                p.Infos.Add("بيع آجل: يُثبت الدين على المشتري في الحساب " + receiptCode + ".");
                return null;
            }
            if (receiptCode.StartsWith(FixedAssetService.OtherReceivablesAccountDescendant, StringComparison.Ordinal))
            {
                p.IsCreditSale = true;
                p.Warnings.Add("الحساب " + receiptCode + " ليس حساب ذمم المشترين المعتاد للبيع الآجل — تأكد من صحته.");
                return null;
            }
            if (receiptCode.StartsWith(FixedAssetService.AssetsInTransitRoot, StringComparison.Ordinal))
            {
                p.IsCreditSale = true;
                p.Infos.Add("يُثبت العوض ذمةً على الحساب " + receiptCode + ".");
                return null;
            }
            return "الحساب " + receiptCode + " لا يصلح حساب استلام — اختر حساباً نقدياً من الفروع ("
                + string.Join("، ", CashFlowRuleRepository.GetCashAccountPrefixesForSql().OrderBy(x => x, StringComparer.Ordinal))
                + ") أو حساب ذمم مدينة.";
        }

        /// <summary>
        /// Returns null when the account exists and is not a main account. The code is filled in
        /// even on the main-account error so the message can name it.
        /// </summary>
        private string ValidateCounterParty(int accountId, string label, out string code, out string caption)
        {
            code = string.Empty;
            caption = string.Empty;
            if (accountId <= 0)
                return "لم يُحدَّد " + label + ".";
            DataTable t = new DataTable();
            _assets.Db.GetData("SELECT code, name, IsMainAccount FROM ACC_Accounts_tree WHERE Aid=@a", new MySqlParameter[] { new MySqlParameter("@a", MySqlDbType.Int32) { Value = accountId } }, t);
            if (t.Rows.Count == 0) return label + " غير موجود.";
            var r = t.Rows[0];
            code = (Convert.ToString(r["code"]) ?? string.Empty).Trim();
            if (Convert.ToInt32(r["IsMainAccount"]) == 1) return label + " (" + code + ") حساب تجميعي — اختر حساباً فرعياً.";
            caption = code + global::Localization2.UiStrings.PayTypeSeparator() + Convert.ToString(r["name"]);
            return null;
        }

        /// <summary>الإهلاك المتأخر من آخر شهر مُرحَّل حتى الشهر السابق لشهر التخريج.</summary>
        private void BuildCatchUpDepreciation(FixedAssetCard card, AssetDisposalPreview p, List<AssetFiscalYearInfo> years, AssetFiscalYearInfo fy)
        {
            // Held-for-sale assets get no catch-up. TotalAccumDep then stays at the posted figure.
            if (card.IsHeldForSale)
            {
                p.Infos.Add("أصل محتفظ به للبيع (" + card.AssetAccountCode + ") — لا يُحتسب له إهلاك متأخر حتى تاريخ التخريج.");
                return;
            }
            // Without a monthly installment or a depreciable base there is nothing to catch up,
            // and no message is added.
            if (card.MonthlyInstallment <= 0m || card.DepreciableBase <= 0m) return;

            DateTime disposalMonth = DepreciationScheduleCalculator.MonthStart(p.DisposalDate);
            DateTime lastMonth = disposalMonth.AddMonths(-1);
            DateTime? floor = FixedAssetService.SystemFloorMonth(years);
            // With no system floor month, catch-up cannot start earlier than the disposal fiscal
            // year.
            DateTime floorMonth = floor.HasValue ? floor.GetValueOrDefault() : DepreciationScheduleCalculator.MonthStart(fy.StartDate);
            DateTime fromMonth = card.ResumeMonthWithoutRuns;
            if (fromMonth < floorMonth) fromMonth = floorMonth;
            if (fromMonth > lastMonth)
            {
                var lastPosted = _assets.GetLastPostedPeriod(card.AssetID);
                p.Infos.Add("لا إهلاك متأخر قبل التخريج ("
                    + (lastPosted.HasValue ? "آخر شهر مُرحَّل " + DepreciationScheduleCalculator.MonthText(lastPosted.Value.Item1, lastPosted.Value.Item2) + ")" : "يبدأ الإهلاك من " + DepreciationScheduleCalculator.MonthText(card.ResumeMonthWithoutRuns) + ")")
                    + "؛ شهر التخريج " + DepreciationScheduleCalculator.MonthText(disposalMonth) + " لا يُهلَك.");
                return;
            }

            var posted = _assets.GetPostedPeriodSet(card.AssetID);
            DateTime yearStart = DepreciationScheduleCalculator.MonthStart(fy.StartDate);
            var openPriorMonths = new List<(DateTime month, string yearName)>();
            var closedPriorMonths = new List<DateTime>();
            // Accumulation grows month by month, so each month's amount is computed on what has
            // accumulated before it, as methods based on book value require.
            decimal accum = p.PostedAccumDep;
            for (DateTime month = fromMonth; month <= lastMonth; month = month.AddMonths(1))
            {
                if (posted.Contains((month.Year, month.Month))) continue;
                // Unposted months in an earlier fiscal year block the disposal if that year is
                // open and must be posted there first. Months in a closed year are skipped.
                if (month < yearStart)
                {
                    AssetFiscalYearInfo monthYear = FixedAssetService.FindFiscalYearForDate(years, month);
                    if (monthYear != null && !monthYear.IsClosed) openPriorMonths.Add((month, monthYear.Name));
                    else closedPriorMonths.Add(month);
                }
                else
                {
                    decimal amount = DepreciationScheduleCalculator.MonthAmount(card, accum, month);
                    if (amount <= 0m) continue;
                    p.CatchUpMonths.Add((month.Year, month.Month, amount));
                    p.CatchUpDepreciation += amount;
                    accum += amount;
                }
            }

            if (openPriorMonths.Count > 0)
            {
                p.BlockReason = "يوجد " + openPriorMonths.Count.ToString() + " شهر إهلاك غير مُرحَّل في سنة مالية سابقة مفتوحة ("
                    + DepreciationScheduleCalculator.MonthText(openPriorMonths.First().month) + " – " + DepreciationScheduleCalculator.MonthText(openPriorMonths.Last().month)
                    + "، السنة «" + openPriorMonths.Last().yearName + "»)." + Environment.NewLine
                    + "رحّل إهلاك هذه الأشهر حتى " + DepreciationScheduleCalculator.MonthText(openPriorMonths.Last().month) + " أولاً ثم أعد طلب التخريج.";
                // On a block, partial catch-up results are cleared so no stale months reach the
                // preview.
                p.CatchUpMonths.Clear();
                p.CatchUpDepreciation = 0m;
                return;
            }
            if (closedPriorMonths.Count > 0)
                p.Infos.Add("أشهر غير مُرحَّلة في سنوات مقفلة (" + DepreciationScheduleCalculator.MonthText(closedPriorMonths.First()) + " – " + DepreciationScheduleCalculator.MonthText(closedPriorMonths.Last()) + ") لا يُحتسب لها إهلاك متأخر.");
            if (p.CatchUpMonths.Count > 0)
            {
                var first = p.CatchUpMonths.First();
                var last = p.CatchUpMonths.Last();
                p.Infos.Add("إهلاك متأخر يُرحَّل مع قيد التخريج: " + DepreciationScheduleCalculator.MonthText(first.Item1, first.Item2) + " – " + DepreciationScheduleCalculator.MonthText(last.Item1, last.Item2)
                    + " (" + p.CatchUpMonths.Count.ToString() + " شهر = " + p.CatchUpDepreciation.ToString("#,##0.000") + ")؛ شهر التخريج " + DepreciationScheduleCalculator.MonthText(disposalMonth) + " لا يُهلَك.");
                return;
            }
            p.Infos.Add("الإهلاك مُرحَّل حتى ما قبل شهر التخريج — لا إهلاك متأخر.");
        }

        /// <summary>يبني بنود قيد التخريج للمعاينة والترحيل.</summary>
        private void BuildEntryLines(FixedAssetCard card, AssetDisposalPreview p, string reason)
        {
            p.EntryLines.Clear();
            var accountIds = new List<int> { card.DepExpenseAccountID, card.AccumDepAccountID, card.AssetAccountID, p.GainAccountID, p.LossAccountID, p.ProceedsAccountID, p.ChargeAccountID, p.ExchangeAssetAccountID, p.ProvisionAccountID };
            Dictionary<int, string> captions = LoadAccountCaptions(accountIds);
            string portionNote = p.IsPartial ? " — تخريج جزئي " + p.PortionPercent.ToString("0.##") + "٪" : string.Empty;

            AddLine(card.DepExpenseAccountID, p.CatchUpDepreciation, 0m, "إهلاك متأخر حتى تاريخ التخريج");
            // Catch-up depreciation is debited to expense on its own line, so only the rest of the
            // closed accumulation is debited here. With AccumPortion 1,200 and catch-up 100,
            // expense takes 100 and this line debits 1,100. In a partial disposal AccumPortion is
            // only a share of the total, so catch-up can exceed it. For example, a total of 1,000
            // that includes 300 catch-up, at 20%, gives AccumPortion 200 and accumDebit −100,
            // which is posted as a 100 credit.
            decimal accumDebit = p.AccumPortion - p.CatchUpDepreciation;
            // When the impairment provision sits in the accumulated depreciation account, both
            // amounts go on one net line. This keeps that account from being debited and credited
            // in the same entry.
            if (p.ProvisionPortion > 0m && p.ProvisionAccountID == card.AccumDepAccountID)
            {
                decimal combined = accumDebit + p.ProvisionPortion;
                AddLine(card.AccumDepAccountID, combined > 0m ? combined : 0m, combined < 0m ? -combined : 0m,
                    "إقفال مجمع الإهلاك والانخفاض" + portionNote + (p.CatchUpDepreciation > 0m ? " (صافي بعد الإهلاك المتأخر)" : string.Empty));
            }
            else
            {
                AddLine(card.AccumDepAccountID, accumDebit > 0m ? accumDebit : 0m, accumDebit < 0m ? -accumDebit : 0m,
                    accumDebit >= 0m ? "إقفال مجمع الإهلاك" + portionNote + (p.CatchUpDepreciation > 0m ? " (صافي بعد الإهلاك المتأخر)" : string.Empty) : "الإهلاك المتأخر على مجمع الإهلاك" + portionNote);
                AddLine(p.ProvisionAccountID, p.ProvisionPortion, 0m, "إقفال مخصص الانخفاض" + portionNote);
            }
            AddLine(p.ProceedsAccountID, p.NetProceeds, 0m, "عوض التخريج (" + reason + ")" + (p.SellingCosts > 0m ? " بعد تكاليف البيع" : string.Empty), true);
            AddLine(p.ExchangeAssetAccountID, p.ExchangeAssetValue, 0m, "الأصل المستلم في المبادلة");
            AddLine(p.ChargeAccountID, p.UsesChargeAccount ? p.NetBookValue : 0m, 0m, p.Reason == ReasonDonation ? "القيمة الدفترية للأصل الموهوب" : "القيمة الدفترية للأصل المفقود");
            if (p.GainLoss < 0m)
                AddLine(p.LossAccountID, -p.GainLoss, 0m, "خسارة التخريج — " + AssetDisposalCategories.RoleCaption(p.LossRoleKey));
            AddLine(card.AssetAccountID, 0m, p.CostPortion, "إخراج تكلفة الأصل" + portionNote);
            // The cash paid in an exchange is credited to the same account that receives proceeds.
            // ValidatePortionRequest rejects an exchange that has both cash paid and proceeds, so
            // this account is used in only one direction.
            AddLine(p.ProceedsAccountID, 0m, p.ExchangeCashPaid, "فرق نقدي مدفوع في المبادلة", true);
            if (p.GainLoss > 0m)
                AddLine(p.GainAccountID, 0m, p.GainLoss, "ربح التخريج — " + AssetDisposalCategories.RoleCaption(p.GainRoleKey));

            string CaptionOf(int accountId)
            {
                if (accountId <= 0 || !captions.TryGetValue(accountId, out string caption))
                {
                    if (accountId <= 0) return "(بلا حساب)";
                    return "حساب #" + accountId.ToString();
                }
                return caption;
            }

            void AddLine(int accountId, decimal debit, decimal credit, string note, bool allowMissingAccount = false)
            {
                // Amounts below 0.0005 are treated as zero, in line with the 3-decimal rounding of
                // DisposalMath. A line with no account is dropped unless allowMissingAccount is
                // set. The proceeds lines set it, so the preview shows them as having no account,
                // and PostDisposal then refuses to post.
                if (Math.Abs(debit) < 0.0005m && Math.Abs(credit) < 0.0005m || accountId <= 0 && !allowMissingAccount) return;
                p.EntryLines.Add(new AssetDisposalEntryLine { AccountID = accountId, Account = CaptionOf(accountId), Debit = debit, Credit = credit, Note = note });
            }
        }

        private Dictionary<int, string> LoadAccountCaptions(IEnumerable<int> accountIds)
        {
            var captions = new Dictionary<int, string>();
            var ids = accountIds.Where(x => x > 0).Distinct().ToList();
            if (ids.Count == 0) return captions;
            var t = new DataTable();
            // Only positive, distinct ids are queried. With none, no query runs.
            _assets.Db.GetData("SELECT Aid AS id, code, name FROM ACC_Accounts_tree WHERE Aid IN (" + string.Join(",", ids) + ")", null, t);
            foreach (DataRow r in t.Rows)
                captions[Convert.ToInt32(r["id"])] = Convert.ToString(r["code"]) + global::Localization2.UiStrings.PayTypeSeparator() + Convert.ToString(r["name"]);
            return captions;
        }

        /// <summary>ترحيل قيد التخريج وتحديث بطاقة الأصل داخل معاملة واحدة.</summary>
        /// <param name="proceedsAccountId">حساب الاستلام.</param>
        /// <returns>نتيجة الترحيل (الرقم والكود والرسالة).</returns>
        public AssetDisposalPostResult PostDisposal(int assetId, DateTime disposalDate, string reason, decimal proceeds, int proceedsAccountId, int userId, string notes)
        {
            return PostDisposal(new AssetDisposalRequest
            {
                AssetID = assetId,
                DisposalDate = disposalDate,
                Reason = reason,
                Proceeds = proceeds,
                ProceedsAccountID = proceedsAccountId,
                Notes = notes
            }, userId);
        }

        public AssetDisposalPostResult PostDisposal(AssetDisposalRequest request, int userId)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // The request is cloned so the caller's object is never changed. The normalized values
            // (default reason, amounts clamped to zero and rounded) are the ones BuildPreview sees
            // at 655, so the posted figures use the same rounding as the checks here.
            request = request.Clone();
            request.Reason = string.IsNullOrWhiteSpace(request.Reason) ? ReasonSale : request.Reason.Trim();
            request.Proceeds = DisposalMath(Math.Max(0m, request.Proceeds));
            request.SellingCosts = DisposalMath(Math.Max(0m, request.SellingCosts));
            request.ExchangeAssetValue = DisposalMath(Math.Max(0m, request.ExchangeAssetValue));
            request.ExchangeCashPaid = DisposalMath(Math.Max(0m, request.ExchangeCashPaid));
            // These checks run before a fiscal year is ensured or a transaction is opened, so an
            // incomplete request writes nothing.
            if (request.Proceeds - request.SellingCosts > 0m && request.ProceedsAccountID <= 0)
                throw new InvalidOperationException("اختر حساب الاستلام/التسديد ثم أعد المطابقة — لن نثبت قيماً في جسم يظهر عدمها في اللوحة.");
            if (request.ExchangeCashPaid > 0m && request.ProceedsAccountID <= 0)
                throw new InvalidOperationException("اختر حساب صندوق/مصرف يخرج منه فرق المبادلة قبل الترحيل.");
            // The open year is resolved before the transaction. EnsurePostingPeriodOpen at 663
            // then checks the period inside it.
            int fiscalYearId = new FiscalYear().EnsureOpenYearForDate(request.DisposalDate.Date);
            var result = new AssetDisposalPostResult();

            using (var ctx = new DatabaseAccess())
            {
                ctx.InTransaction((conn, tx) =>
                {
                    FixedAssetCard card = LoadCard(conn, tx, request.AssetID);
                    if (card == null) throw new InvalidOperationException("لم يُعثر على الأصل");
                    if (card.DisposalDate.HasValue)
                    {
                        var existing = _assets.FindDisposalEntry(card);
                        if (existing.HasValue)
                            throw new InvalidOperationException("أُخرج هذا الأصل من الخدمة بتاريخ " + card.DisposalDate.Value.ToString("yyyy-MM-dd") + " — يُلغى القيد من تعليق البطاقة أولاً");
                    }

                    // The preview is rebuilt here from current data, and its EntryLines are what
                    // gets posted. Any block found now aborts the transaction before anything is
                    // written.
                    AssetDisposalPreview p = BuildPreview(request);
                    if (!p.CanPost) throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(p.BlockReason));
                    if (p.NetProceeds > 0m && p.ProceedsAccountID <= 0)
                        throw new InvalidOperationException("اختر حساب الاستلام/التسديد ثم أعد المطابقة — لا يُرحَّل فرق على حساب ناقل بلا صف تفصيلي");
                    // Every posted line must have an account. AddLine lets the proceeds lines
                    // through without one only for display.
                    if (p.EntryLines.Any(l => l.AccountID <= 0))
                        throw new InvalidOperationException("يوجد بند بلا حساب في قيد التخريج — سيُرفض الترحيل لمنع ظهور أصفار في معاينة التأكيد");

                    var reg = new Regs();
                    reg.EnsurePostingPeriodOpen(fiscalYearId, request.DisposalDate.Date, tx);
                    FixedAssetCard exchangeCard = null;
                    // A card for the received asset is created only for an exchange that asks for
                    // one and has a positive fair value. Its id goes into the marker, so a
                    // reversal can delete it.
                    if (request.IsExchange && request.CreateExchangeCard && p.ExchangeAssetValue > 0m)
                    {
                        exchangeCard = CreateExchangeCard(conn, tx, card, p, request, userId);
                        result.NewAssetID = exchangeCard.AssetID;
                        result.NewAssetCode = exchangeCard.AssetCode;
                    }
                    int exchangeAssetId = exchangeCard != null ? exchangeCard.AssetID : 0;

                    string noPaper = card.AssetCode;
                    int lineNo = 1;
                    // lineNo++ runs once per line because ToList forces the Select immediately.
                    // The lines are numbered from 1 in the order BuildEntryLines added them.
                    var headBaseLines = p.EntryLines.Select(l => new Regs.RegPostingLine { AccID = l.AccountID, Debit = l.Debit, Credit = l.Credit, RegType = FixedAssetService.FixedAssetRegType, Notes = Truncate(l.Note + global::Localization2.UiStrings.PayTypeSeparator() + card.AssetName + " (" + card.AssetCode + ")", 500), NoPaper = noPaper, LineNo = lineNo++, CostCenterID = card.CostCenterID }).ToList();
                    string marker = p.IsPartial
                        ? AssetDisposalMarkerData.BuildPartial(request.AssetID, p.PortionPercent, p.CostPortion, p.ResidualPortion, p.OpeningAccumPortion, exchangeAssetId)
                        : AssetDisposalMarkerData.BuildFull(request.AssetID, exchangeAssetId);
                    // The asset name is cut to 90 characters so that, together with the other
                    // narration parts, less of the narration is lost to the 500-character limit.
                    string assetName = card.AssetName.Length > 90 ? card.AssetName.Substring(0, 90) : card.AssetName;
                    string narration = "تخريج أصل (" + request.Reason + "): " + assetName + " (" + card.AssetCode + ") بتاريخ " + request.DisposalDate.ToString("yyyy-MM-dd")
                        + (p.IsPartial ? " — جزئي " + p.PortionPercent.ToString("0.##") + "%" : string.Empty)
                        + " — القيمة الدفترية " + p.NetBookValue.ToString("#,##0.000")
                        + " — العوض " + p.Consideration.ToString("#,##0.000")
                        + " — ربح/خسارة " + p.GainLoss.ToString("#,##0.000")
                        + (string.IsNullOrWhiteSpace(request.Notes) ? string.Empty : " — " + request.Notes.Trim());
                    // Space for the narration is what remains of 500 characters after the marker
                    // and one separator character. This keeps the marker at the end from ever
                    // being cut off. OwnsRegHead and FetchDisposalMarkerRow find the entry only
                    // through that marker. For example, a 60-character marker leaves 439
                    // characters for the narration.
                    int room = Math.Max(0, 500 - marker.Length - 1);
                    string headNotes = Truncate(narration, room) + global::Localization2.UiStrings.FieldSeparator() + marker;
                    // A return value of zero or less means the entry was not posted. The
                    // transaction is then aborted before run rows or card changes are written.
                    int regHeadId = reg.PostFromLines(ClsMain.Instance.GetRefCode(), 6, headNotes, "تخريج أصل ثابت", userId, fiscalYearId, card.CostCenterID, request.DisposalDate.Date, headBaseLines, false, tx, null, null, null, null, null, null, null, false, null, null);
                    if (regHeadId <= 0) throw new InvalidOperationException("تعذر ترحيل قيد التخريج.");

                    string regCode = reg.RegHeadCode ?? string.Empty;
                    new CashFlowSyncService().SyncAfterSaveOrUpdate(regHeadId, 6, CashFlowSyncService.ResolveSourceModule(6), (long)request.AssetID, tx);
                    foreach (var cu in p.CatchUpMonths)
                        InsertRunRow(conn, tx, request.AssetID, cu.Item1, cu.Item2, fiscalYearId, regHeadId, cu.Item3, userId);
                    DateTime disposalMonth = DepreciationScheduleCalculator.MonthStart(request.DisposalDate);
                    // In a partial disposal, a negative run row in the disposal month removes the
                    // disposed share of run-based depreciation from the asset's run totals. It
                    // carries this entry's regHeadId, so reversal deletes it together with the
                    // catch-up rows.
                    if (p.IsPartial && p.RunsAccumPortion > 0m)
                        InsertRunRow(conn, tx, request.AssetID, disposalMonth.Year, disposalMonth.Month, fiscalYearId, regHeadId, -p.RunsAccumPortion, userId);

                    long provisionEventId = 0;
                    // Event ids stay 0 when the matching event is not written.
                    long basisEventId = 0;
                    if (p.ProvisionPortion > 0m)
                    {
                        provisionEventId = global::App.FixedAssetPostingHelpers.InsertAssetEvent(conn, tx, new global::App.FixedAssetPostingHelpers.AssetEventRecord
                        {
                            AssetID = request.AssetID,
                            Kind = AssetEventKinds.ImpairmentDisposed,
                            EffectiveDate = request.DisposalDate.Date,
                            Amount = p.ProvisionPortion,
                            FromAssetAccountID = card.AssetAccountID,
                            ToAccumDepAccountID = p.ProvisionAccountID,
                            FromStatus = AssetCardStatus.Normalize(card.Status),
                            Notes = FixedAssetService.TrimToLength("إقفال مخصص الانخفاض مع تخريج الأصل" + (p.IsPartial ? " بنسبة " + p.PortionPercent.ToString("0.##") + "%" : string.Empty) + " — القيد " + (reg.RegHeadCode ?? string.Empty) + ".", 500),
                            UserID = userId
                        });
                    }
                    if (p.HasPartialBasis)
                    {
                        basisEventId = global::App.FixedAssetPostingHelpers.InsertAssetEvent(conn, tx, new global::App.FixedAssetPostingHelpers.AssetEventRecord
                        {
                            AssetID = request.AssetID,
                            Kind = AssetEventKinds.DisposalBasis,
                            EffectiveDate = request.DisposalDate.Date,
                            UsefulLifeMonthsAfter = p.PartialBasisRemainingMonths,
                            ResidualValueAfter = p.PartialBasisResidual,
                            AnnualRateAfter = p.PartialBasisRate,
                            DepreciationMethodAfter = p.PartialBasisMethod,
                            FromAssetAccountID = card.AssetAccountID,
                            FromAccumDepAccountID = card.AccumDepAccountID,
                            FromDepExpenseAccountID = card.DepExpenseAccountID,
                            FromStatus = AssetCardStatus.Normalize(card.Status),
                            Notes = FixedAssetService.TrimToLength("أساس إهلاك جديد بعد تخريج جزئي " + p.PortionPercent.ToString("0.##") + "٪: " + p.PartialBasisRemainingMonths.ToString(CultureInfo.InvariantCulture) + " شهراً، قيمة متبقية " + p.PartialBasisResidualNet.ToString("#,##0.000") + " — القيد " + (reg.RegHeadCode ?? string.Empty) + ".", 500),
                            UserID = userId
                        });
                    }
                    global::App.FixedAssetPostingHelpers.DeleteEventsByIds(conn, tx, regHeadId, new[] { provisionEventId, basisEventId });
                    if (p.IsPartial) ApplyPartialDisposalToCard(conn, tx, card, p, regCode, request);
                    else MarkCardDisposed(conn, tx, card, p, regHeadId, regCode, request);

                    string status = AssetCardStatus.Normalize(card.Status);
                    // The Disposed event records the disposed cost share. A partial disposal keeps
                    // the card's status on both sides.
                    RecordEvent(conn, tx, request.AssetID, AssetEventKinds.Disposed, request.DisposalDate.Date, p.CostPortion, regHeadId, null,
                        "تخريج (" + request.Reason + ")" + (p.IsPartial ? " جزئي " + p.PortionPercent.ToString("0.##") + "%" : string.Empty) + " — القيد " + regCode,
                        userId, status, p.IsPartial ? status : AssetCardStatus.Disposed);
                    result.Success = true;
                    result.RegHeadID = regHeadId;
                    result.RegHeadCode = regCode;
                    result.Message = FormatDisposalMessage(card, p, request, regCode, result);
                    new AuditTrailService(conn, tx).Log("UPDATE_FIXED_ASSET", "FIXED_ASSET_CARDS", request.AssetID.ToString(),
                        "تخريج (" + request.Reason + ")"
                        + (p.IsPartial ? " جزئي " + p.PortionPercent.ToString("0.##") + "%" : string.Empty)
                        + global::Localization2.UiStrings.FieldSeparator() + card.AssetName + " — كود " + card.AssetCode + " — قيد " + regCode
                        + " — القيمة الدفترية " + p.NetBookValue.ToString("#,##0.000")
                        + " — العوض " + p.Consideration.ToString("#,##0.000")
                        + " — خسارة/ربح " + p.GainLoss.ToString("#,##0.000")
                        + (p.CatchUpMonths.Count > 0 ? " — إهلاك متأخر " + p.CatchUpMonths.Count.ToString() + " شهر = " + p.CatchUpDepreciation.ToString("#,##0.000") : string.Empty), userId, fiscalYearId, null);
                });
            }
            return result;
        }

        /// <summary>رسالة الحفظ بعد الترحيل.</summary>
        private static string FormatDisposalMessage(FixedAssetCard card, AssetDisposalPreview p, AssetDisposalRequest req, string regCode, AssetDisposalPostResult result)
        {
            string head = (p.IsPartial ? "تم تخريج " + p.PortionPercent.ToString("0.##") + "٪ من الأصل وترحيل القيد" : "تم تخريج الأصل وترحيل القيد") + Environment.NewLine
                + "القيد: " + regCode + "   •   التاريخ: " + req.DisposalDate.ToString("yyyy-MM-dd") + Environment.NewLine
                + "التكلفة المُخرَجة: " + p.CostPortion.ToString("#,##0.000") + "   •   مجمع الإهلاك: " + p.AccumPortion.ToString("#,##0.000") + "   •   القيمة الدفترية: " + p.NetBookValue.ToString("#,##0.000");
            if (p.ProvisionPortion > 0m)
                head = head + Environment.NewLine + "مخصص الانخفاض المُقفل: " + p.ProvisionPortion.ToString("#,##0.000");
            string outcome = p.UsesChargeAccount
                ? Environment.NewLine + "حُمِّلت القيمة الدفترية على الحساب " + p.ChargeAccountCaption + "."
                : Environment.NewLine + "العوض: " + p.Consideration.ToString("#,##0.000")
                  + (p.SellingCosts > 0m ? " (بعد تكاليف بيع " + p.SellingCosts.ToString("#,##0.000") + ")" : string.Empty)
                  + "   •   " + (p.GainLoss >= 0m ? "ربح: " : "خسارة: ") + Math.Abs(p.GainLoss).ToString("#,##0.000");
            string tail = (p.CatchUpDepreciation > 0m ? Environment.NewLine + "إهلاك متأخر مُرحَّل: " + p.CatchUpDepreciation.ToString("#,##0.000") + " (" + p.CatchUpMonths.Count.ToString() + " شهر)" : string.Empty)
                + (p.IsPartial ? Environment.NewLine + "المتبقي على البطاقة: تكلفة " + (p.Cost - p.CostPortion).ToString("#,##0.000") + " ومجمع إهلاك " + (p.TotalAccumDep - p.AccumPortion).ToString("#,##0.000") : string.Empty)
                + (result.NewAssetID > 0 ? Environment.NewLine + "بطاقة الأصل الجديد: " + result.NewAssetCode : string.Empty);
            return head + outcome + tail;
        }

        private static void InsertRunRow(MySqlConnection conn, MySqlTransaction tx, int assetId, int year, int month, int fiscalYearId, int regHeadId, decimal amount, int userId)
        {
            using (var cmd = new MySqlCommand("INSERT INTO FIXED_ASSET_DEPRECIATION_RUNS (AssetID, YearNo, MonthNo, FiscalYearID, RegHeadID, Amount, UserID) VALUES (@aid, @y, @m, @fy, @r, @amt, @u)", conn, tx))
            {
                cmd.Parameters.AddWithValue("@aid", assetId);
                cmd.Parameters.AddWithValue("@y", year);
                cmd.Parameters.AddWithValue("@m", month);
                cmd.Parameters.AddWithValue("@fy", fiscalYearId);
                cmd.Parameters.AddWithValue("@r", regHeadId);
                cmd.Parameters.AddWithValue("@amt", amount);
                cmd.Parameters.AddWithValue("@u", userId);
                cmd.ExecuteNonQuery();
            }
        }

        private void MarkCardDisposed(MySqlConnection conn, MySqlTransaction tx, FixedAssetCard card, AssetDisposalPreview p, int regHeadId, string regCode, AssetDisposalRequest req)
        {
            string notes = (card.Notes ?? string.Empty) + " [تخريج: " + req.Reason + " بتاريخ " + req.DisposalDate.ToString("yyyy-MM-dd") + " — القيد " + regCode;
            // DisposalRegHeadID and Status are written only when those columns exist, so the
            // statement works on databases with either card table layout.
            bool hasRegColumn = HasCardColumn("DisposalRegHeadID");
            bool hasStatusColumn = HasCardColumn("Status");
            // The same null-safe DisposalDate check stops a second disposal from overwriting a
            // card that another session has already marked disposed.
            using (var cmd = new MySqlCommand("UPDATE FIXED_ASSET_CARDS SET DisposalDate=@d, IsActive=0, Notes=@no"
                + (hasRegColumn ? ", DisposalRegHeadID=@r" : string.Empty)
                + (hasStatusColumn ? ", Status='disposed'" : string.Empty)
                + " WHERE AssetID=@a AND DisposalDate <=> @od", conn, tx))
            {
                cmd.Parameters.AddWithValue("@d", req.DisposalDate.Date);
                cmd.Parameters.AddWithValue("@no", FixedAssetService.TrimNotes(notes));
                cmd.Parameters.AddWithValue("@a", card.AssetID);
                cmd.Parameters.AddWithValue("@od", (object)card.DisposalDate ?? DBNull.Value);
                if (hasRegColumn) cmd.Parameters.AddWithValue("@r", regHeadId);
                if (cmd.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("تعذر تحديث بطاقة الأصل — ربما عدّلها مستخدم آخر. أعد المحاولة.");
            }
        }

        private void ApplyPartialDisposalToCard(MySqlConnection conn, MySqlTransaction tx, FixedAssetCard card, AssetDisposalPreview p, string regCode, AssetDisposalRequest req)
        {
            decimal newCost = card.Cost - p.CostPortion;
            decimal newResidual = card.ResidualValue - p.ResidualPortion;
            decimal newOpeningAccum = card.OpeningAccumDep - p.OpeningAccumPortion;
            // A partial disposal must leave some cost on the card, and the residual must stay
            // below the cost. For example, cost 1,000 and residual 100 at 40% leave cost 600 and
            // residual 60.
            if (newCost <= 0m) throw new InvalidOperationException("التخريج الجزئي لا يُبقي تكلفة على الأصل — استخدم التخريج الكلي.");
            if (newResidual < 0m) newResidual = 0m;
            if (newOpeningAccum < 0m) newOpeningAccum = 0m;
            if (newResidual >= newCost)
                throw new InvalidOperationException("القيمة المتبقية بعد التخريج الجزئي (" + newResidual.ToString("#,##0.000") + ") لا تقل عن التكلفة المتبقية — صحّح بطاقة الأصل.");
            string notes = (card.Notes ?? string.Empty) + " [تخريج جزئي " + p.PortionPercent.ToString("0.##") + "٪: " + req.Reason + " بتاريخ " + req.DisposalDate.ToString("yyyy-MM-dd") + " — القيد " + regCode;
            // This is an optimistic check. The update applies only if Cost and DisposalDate still
            // match what was loaded. `<=>` is MySQL's null-safe equality, so a null DisposalDate
            // matches a null parameter. Anything other than exactly one row aborts the
            // transaction.
            using (var cmd = new MySqlCommand("UPDATE FIXED_ASSET_CARDS SET Cost=@cost, ResidualValue=@res, OpeningAccumDep=@oad, Notes=@no WHERE AssetID=@a AND Cost=@oldCost AND DisposalDate <=> @od", conn, tx))
            {
                cmd.Parameters.AddWithValue("@cost", newCost);
                cmd.Parameters.AddWithValue("@res", newResidual);
                cmd.Parameters.AddWithValue("@oad", newOpeningAccum);
                cmd.Parameters.AddWithValue("@no", FixedAssetService.TrimNotes(notes));
                cmd.Parameters.AddWithValue("@a", card.AssetID);
                cmd.Parameters.AddWithValue("@oldCost", card.Cost);
                cmd.Parameters.AddWithValue("@od", (object)card.DisposalDate ?? DBNull.Value);
                if (cmd.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("تعذر تحديث بطاقة الأصل بعد التخريج الجزئي — ربما عدّلها مستخدم آخر. أعد المحاولة.");
            }
        }

        private FixedAssetCard CreateExchangeCard(MySqlConnection conn, MySqlTransaction tx, FixedAssetCard card, AssetDisposalPreview p, AssetDisposalRequest req, int userId)
        {
            string cardCode = (req.ExchangeCardCode ?? string.Empty).Trim();
            string cardName = (req.ExchangeCardName ?? string.Empty).Trim();
            var counter = _assets.SuggestCounterAccounts(GetAccountCode(p.ExchangeAssetAccountID));
            FixedAssetCard newCard = new FixedAssetCard
            {
                AssetCode = cardCode,
                AssetName = cardName,
                AssetAccountID = p.ExchangeAssetAccountID,
                AccumDepAccountID = counter.Item1 > 0 ? counter.Item1 : card.AccumDepAccountID,
                DepExpenseAccountID = counter.Item4 > 0 ? counter.Item4 : card.DepExpenseAccountID,
                CostCenterID = card.CostCenterID,
                AcquisitionDate = req.DisposalDate.Date,
                Cost = p.ExchangeAssetValue,
                ResidualValue = 0m,
                UsefulLifeMonths = req.ExchangeCardLifeMonths > 0 ? req.ExchangeCardLifeMonths : card.UsefulLifeMonths,
                OpeningAccumDep = 0m,
                DepreciationStart = null,
                IsActive = true,
                Notes = "بطاقة بديلة في مبادلة الأصل " + card.AssetCode + " بتاريخ " + req.DisposalDate.ToString("yyyy-MM-dd")
            };
            string err = _assets.ValidateCard(newCard);
            if (err != null) throw new InvalidOperationException("بطاقة الأصل الجديد في المبادلة غير قابلة للترحيل: " + err + Environment.NewLine + "صحّح بيانات البطاقة الجديدة (العمر/الحساب/نموذج كلفتها) ثم أعد المبادلة، أو ألغِ خيار إنشاء البطاقة لتسجيله يدوياً.");
            // The code check runs inside the posting transaction, so a duplicate code aborts the
            // disposal before the card is inserted.
            using (var chk = new MySqlCommand("SELECT AssetID FROM FIXED_ASSET_CARDS WHERE AssetCode=@c LIMIT 1", conn, tx))
            {
                chk.Parameters.AddWithValue("@c", cardCode);
                object d = chk.ExecuteScalar();
                if (d != null && d != DBNull.Value) throw new InvalidOperationException("لا يمكن إنشاء الأصل الجديد لأن الكود «" + cardCode + "» مستخدم لبطاقة أصل أخرى. اختر كوداً آخر.");
            }
            using (var insCmd = new MySqlCommand("INSERT INTO FIXED_ASSET_CARDS (AssetCode, AssetName, AssetAccountID, AccumDepAccountID, DepExpenseAccountID, CostCenterID, AcquisitionDate, Cost, ResidualValue, UsefulLifeMonths, Notes, IsActive) VALUES (@c, @n, @aa, @ad, @de, @cc, @ed, @cost, @res, @lf, @no, 1)", conn, tx))
            {
                insCmd.Parameters.AddWithValue("@c", newCard.AssetCode);
                insCmd.Parameters.AddWithValue("@n", newCard.AssetName);
                insCmd.Parameters.AddWithValue("@aa", newCard.AssetAccountID);
                insCmd.Parameters.AddWithValue("@ad", newCard.AccumDepAccountID);
                insCmd.Parameters.AddWithValue("@de", newCard.DepExpenseAccountID);
                insCmd.Parameters.AddWithValue("@cc", (object)newCard.CostCenterID ?? DBNull.Value);
                insCmd.Parameters.AddWithValue("@ed", newCard.AcquisitionDate);
                insCmd.Parameters.AddWithValue("@cost", newCard.Cost);
                insCmd.Parameters.AddWithValue("@res", newCard.ResidualValue);
                insCmd.Parameters.AddWithValue("@lf", newCard.UsefulLifeMonths);
                insCmd.Parameters.AddWithValue("@no", FixedAssetService.TrimNotes(newCard.Notes));
                insCmd.ExecuteNonQuery();
                newCard.AssetID = (int)insCmd.LastInsertedId;
            }
            new AuditTrailService(conn, tx).Log("INSERT_FIXED_ASSET", "FIXED_ASSET_CARDS", newCard.AssetID.ToString(), "بطاقة أصل جديد للمبادلة: " + newCard.AssetCode + global::Localization2.UiStrings.PayTypeSeparator() + newCard.AssetName + " — تكلفة " + newCard.Cost.ToString("#,##0.000"), userId, null, null);
            return newCard;
        }

        private string GetAccountCode(int accountId)
        {
            if (accountId <= 0) return string.Empty;
            object code = _assets.Db.ExecuteScalar("SELECT code FROM ACC_Accounts_tree WHERE Aid=@a", new MySqlParameter[] { new MySqlParameter("@a", MySqlDbType.Int32) { Value = accountId } });
            if (code != null && code != DBNull.Value) return Convert.ToString(code);
            return string.Empty;
        }

        public DataTable GetDisposedCards()
        {
            string regColumn = HasCardColumn("DisposalRegHeadID") ? "c.DisposalRegHeadID" : "NULL";
            var t = new DataTable();
            _assets.Db.GetData("SELECT c.AssetID, c.AssetCode, c.AssetName, c.DisposalDate, c.Cost, " + regColumn + " AS DisposalRegHeadID FROM FIXED_ASSET_CARDS c WHERE c.DisposalDate IS NOT NULL ORDER BY c.DisposalDate DESC, c.AssetCode", null, t);
            return t;
        }

        // ───────────── إلغاء التخريج (عكس) ─────────────

        public AssetDisposalUndoResult ReverseDisposal(int assetId, int userId, string reason)
        {
            var result = new AssetDisposalUndoResult();
            if (assetId <= 0)
            {
                result.Message = "اختر الأصل المراد إلغاء تخريجه.";
                return result;
            }
            if (string.IsNullOrWhiteSpace(reason))
            {
                result.Message = "أدخل سبب الإلغاء.";
                return result;
            }
            try
            {
                var reg = new Regs();
                DatabaseAccess regDb = reg.xClsDb;
                regDb.InConnection(() =>
                {
                    // A MySQL named lock serializes reversals across all sessions and waits up to
                    // 10 seconds. GET_LOCK returns 1 only when the lock is acquired, 0 on timeout
                    // and NULL on error. The lock belongs to the connection, which is why the work
                    // runs inside InConnection and the release in the finally block uses the same
                    // connection.
                    object acquired = regDb.ExecuteScalar("SELECT GET_LOCK(@n, 10)", new[] { new MySqlParameter("@n", MySqlDbType.VarChar) { Value = "asset_disposal_reverse" } });
                    if (acquired == null || acquired == DBNull.Value || Convert.ToInt32(acquired) != 1)
                    {
                        result.Message = "عملية إلغاء تخريج أخرى قيد التنفيذ — أعد المحاولة بعد قليل.";
                        return;
                    }
                    try
                    {
                        FixedAssetCard card = _assets.GetCardById(assetId);
                        if (card == null)
                        {
                            result.Message = "لم يُعثر على الأصل";
                            return;
                        }
                        DataRow head = FetchDisposalMarkerRow(regDb, assetId, true);
                        if (head == null)
                        {
                            DataRow anyHead = FetchDisposalMarkerRow(regDb, assetId, false);
                            if (anyHead != null)
                            {
                                result.Message = "القيد " + Convert.ToString(anyHead["regCode"]) + " مُلغى أو معكوس مسبقاً." + Environment.NewLine + "لا يوجد قيد تخريج قائم لإلغائه.";
                                return;
                            }
                            if (card.DisposalDate.HasValue)
                            {
                                result.Message = "البطاقة مؤرخة بالتخريج " + card.DisposalDate.Value.ToString("yyyy-MM-dd") + " بلا قيد تخريج مميز." + Environment.NewLine + "عدّل البطاقة يدوياً لإزالة تاريخ التخريج.";
                                return;
                            }
                            result.Message = "الأصل " + card.AssetCode + " غير مُخرَّج.";
                            return;
                        }

                        int regHeadId = Convert.ToInt32(head["regHeadId"]);
                        DateTime entryDate = Convert.ToDateTime(head["entryDate"]).Date;
                        string regCode = Convert.ToString(head["regCode"]) ?? string.Empty;
                        string headNotes = Convert.ToString(head["note"]) ?? string.Empty;
                        int entryFyIdStored = head["fyId"] == DBNull.Value ? 0 : Convert.ToInt32(head["fyId"]);
                        result.DisposalRegHeadCode = regCode;
                        // A closed entry cannot be reversed even when its fiscal year is open.
                        if (Convert.ToInt32(head["isClosed"]) == 1)
                        {
                            result.Message = "القيد " + regCode + " مقفل — لا يمكن عكسه.";
                            return;
                        }
                        if (!new FiscalYear().TryGetOpenFiscalYearIdForDate(entryDate, out int entryFyId, out string fyError))
                        {
                            result.Message = "القيد " + regCode + " بتاريخ " + entryDate.ToString("yyyy-MM-dd") + " لا يقع في سنة مالية مفتوحة: " + fyError + Environment.NewLine + "افتح السنة المالية أولاً ثم أعد المحاولة.";
                            return;
                        }
                        DateTime? lockDate = RalveDor.Models.DaqiqPostingLockService.GetLockDate(null);
                        if (lockDate.HasValue && entryDate <= lockDate.Value.Date)
                        {
                            result.Message = "القيد " + regCode + " بتاريخ " + entryDate.ToString("yyyy-MM-dd") + " يقع ضمن فترة مغلقة (" + lockDate.Value.ToString("yyyy-MM-dd") + ")." + Environment.NewLine + "ألغِ إغلاق الفترة من الإعدادات قبل إلغاء التخريج.";
                            return;
                        }
                        string runsError = CheckLaterRuns(regDb, assetId, regHeadId);
                        if (runsError != null)
                        {
                            result.Message = runsError;
                            return;
                        }
                        // A partial disposal does not set DisposalDate on the card, so the entry
                        // date is used as the cut-off for later events.
                        string eventsError = CheckLaterEvents(regDb, assetId, card.DisposalDate.GetValueOrDefault(entryDate), regHeadId);
                        if (eventsError != null)
                        {
                            result.Message = eventsError;
                            return;
                        }

                        // When the marker cannot be parsed, it is treated as a full disposal of
                        // 100% of this asset. That path clears the disposal date instead of adding
                        // amounts back.
                        AssetDisposalMarkerData marker = AssetDisposalMarkerData.Parse(headNotes) ?? new AssetDisposalMarkerData { AssetID = assetId, PortionPercent = 100m };
                        int reversalId = 0;
                        string reversalCode = string.Empty;
                        string deletedExchangeCode = string.Empty;
                        string restoredStatus = AssetCardStatus.Active;
                        regDb.InTransaction((conn, tx) =>
                        {
                            if (LoadCard(conn, tx, assetId) == null)
                                throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("لم يُعثر على الأصل"));
                            // The marker row is fetched again inside the transaction. If another
                            // session reversed or replaced the disposal entry after the checks
                            // above, the transaction aborts instead of reversing the wrong entry.
                            DataRow current = FetchDisposalMarkerRow(regDb, assetId, true);
                            if (current == null || Convert.ToInt32(current["regHeadId"]) != regHeadId)
                                throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("تغيّر قيد التخريج أثناء الإلغاء — أعد فتح الشاشة."));
                            // The later-run and later-event checks are repeated inside the
                            // transaction because the earlier ones ran before it started.
                            string runsCheck = CheckLaterRuns(regDb, assetId, regHeadId);
                            if (runsCheck != null)
                                throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(runsCheck));
                            string eventsCheck = CheckLaterEvents(regDb, assetId, card.DisposalDate.GetValueOrDefault(entryDate), regHeadId);
                            if (eventsCheck != null)
                                throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(eventsCheck));

                            // The open fiscal year found for the entry date is preferred. The year
                            // stored on the entry is used only when that lookup yields no id.
                            reg.EnsurePostingPeriodOpen(entryFyId > 0 ? entryFyId : entryFyIdStored, entryDate, tx);
                            // The mirrored reversal entry is posted before the card is restored.
                            // Its code is written into the card notes and the event, and any
                            // failure rolls back both.
                            reversalId = new ReversalEntryService().PostReversalMirrored(regHeadId, userId, "إلغاء تخريج أصل: " + reason.Trim(), tx, out reversalCode, true, "عكس قيد تخريج أصل");
                            int removedRuns;
                            // This removes every run row this entry wrote: the catch-up months
                            // and, for a partial disposal, the negative correction row. The count
                            // goes into the audit text.
                            using (var cmd = new MySqlCommand("DELETE FROM FIXED_ASSET_DEPRECIATION_RUNS WHERE RegHeadID=@a", conn, tx))
                            {
                                cmd.Parameters.AddWithValue("@a", regHeadId);
                                removedRuns = cmd.ExecuteNonQuery();
                            }
                            // The status to restore is read from the newest event on this entry,
                            // which is the Disposed event recorded at 740 with the pre-disposal
                            // status. Without the events schema, or when that status is already
                            // Disposed, the card returns to Active.
                            string status = GetRestoredStatus(regDb, assetId, regHeadId);
                            restoredStatus = status;
                            RestoreCardAfterReversal(conn, tx, card, marker, regCode, reversalCode, status);
                            if (EventsSchemaAvailable())
                            {
                                // Only events of this entry that are not yet reversed are marked.
                                // The reversal entry id is stored as null when
                                // PostReversalMirrored returned 0.
                                using (var cmd = new MySqlCommand("UPDATE FIXED_ASSET_EVENTS SET ReversedBy=@u, ReversedAt=NOW(), ReversalNotes=@rn, ReversalRegHeadID=@rr WHERE RegHeadID=@r AND ReversedBy IS NULL", conn, tx))
                                {
                                    cmd.Parameters.AddWithValue("@u", userId);
                                    cmd.Parameters.AddWithValue("@rn", Truncate("إلغاء التخريج: " + reason.Trim(), 500));
                                    cmd.Parameters.AddWithValue("@rr", reversalId > 0 ? (object)reversalId : DBNull.Value);
                                    cmd.Parameters.AddWithValue("@r", regHeadId);
                                    cmd.ExecuteNonQuery();
                                }
                            }
                            if (marker.NewAssetID > 0)
                            {
                                // The exchange card is deleted only if it still exists. If
                                // DeleteCard reports an error, the whole reversal is rolled back
                                // so the two assets stay consistent.
                                FixedAssetCard exchangeCard = _assets.LoadCard(marker.NewAssetID, new global::App.DbGateway(conn, tx));
                                if (exchangeCard != null)
                                {
                                    string deleteError = _assets.DeleteCard(marker.NewAssetID, userId, conn, tx);
                                    if (deleteError != null)
                                        throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("تعذر حذف بطاقة الأصل المستلم في المبادلة «" + exchangeCard.AssetCode + "»: " + deleteError + Environment.NewLine + "عالج حركات تلك البطاقة أولاً ثم أعد الإلغاء."));
                                    deletedExchangeCode = exchangeCard.AssetCode;
                                }
                            }
                            // A full disposal moves the card from Disposed back to the restored
                            // status. A partial disposal never changed the status, so both sides
                            // are the same.
                            RecordEvent(conn, tx, assetId, AssetEventKinds.DisposalReversed, entryDate, marker.CostRemoved, regHeadId, reversalId,
                                "إلغاء التخريج بالقيد " + reversalCode + " — " + reason.Trim(), userId, marker.IsPartial ? status : AssetCardStatus.Disposed, status);
                            new AuditTrailService(conn, tx).Log("UPDATE_FIXED_ASSET", "FIXED_ASSET_CARDS", assetId.ToString(),
                                "إلغاء تخريج: " + card.AssetName + " — كود " + card.AssetCode + " — قيد التخريج " + regCode + " — القيد العكسي " + reversalCode + "   •   التاريخ: " + entryDate.ToString("yyyy-MM-dd")
                                + " — أشهر إهلاك محذوفة " + removedRuns.ToString() + " — " + reason.Trim(), userId, entryFyId > 0 ? entryFyId : entryFyIdStored, null);
                        });

                        result.Success = true;
                        result.ReversalRegHeadID = reversalId;
                        result.ReversalRegHeadCode = reversalCode;
                        // The reversal is dated on the original entry date, not the current date.
                        result.ReversalDate = entryDate;
                        result.Message = "تم إلغاء تخريج الأصل " + card.AssetCode + "." + Environment.NewLine
                            + "قيد التخريج " + regCode + " عُكس بالقيد " + reversalCode + "   •   التاريخ: " + entryDate.ToString("yyyy-MM-dd") + Environment.NewLine
                            + (marker.IsPartial
                                ? "أُعيدت إلى البطاقة تكلفة " + marker.CostRemoved.ToString("#,##0.000") + " ومجمع إهلاك افتتاحي " + marker.OpeningAccumRemoved.ToString("#,##0.000") + "."
                                : "أُعيدت البطاقة إلى الحالة «" + AssetCardStatus.Caption(restoredStatus) + "».")
                            + Environment.NewLine
                            + (deletedExchangeCode.Length > 0 ? "حُذفت بطاقة الأصل المستلم في المبادلة «" + deletedExchangeCode + "»." + Environment.NewLine : string.Empty)
                            + "راجع الإهلاك المُرحَّل بعد تاريخ الإلغاء.";
                    }
                    finally
                    {
                        try
                        {
                            // Errors while releasing the lock are swallowed so they cannot replace
                            // the result or the exception already produced. MySQL also releases a
                            // named lock when the connection closes.
                            regDb.ExecuteScalar("SELECT RELEASE_LOCK(@n)", new[] { new MySqlParameter("@n", MySqlDbType.VarChar) { Value = "asset_disposal_reverse" } });
                        }
                        catch (MySqlException) { }
                        catch (InvalidOperationException) { }
                    }
                });
                return result;
            }
            catch (OperationCanceledException ex) when (RalveDor.Models.DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
                return result;
            }
            catch (InvalidOperationException ex) when (RalveDor.Models.DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                string reference = RalveDor.Models.DaqiqErrorHandling.LogException(ex, RalveDor.Models.DaqiqErrorCategory.Accounting, "AssetDisposalService", null, "ReverseDisposal", "إلغاء تخريج الأصل", null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                result.Message = "تعذر إلغاء تخريج الأصل." + (string.IsNullOrWhiteSpace(reference) ? string.Empty : Environment.NewLine + "رقم المرجع: " + reference + ".");
                return result;
            }
        }

        /// <summary>صف قيد التخريج الذي يحمل علامة الأصل — يُرجع null إن لم يُوجد.</summary>
        private static DataRow FetchDisposalMarkerRow(DatabaseAccess db, int assetId, bool activeOnly)
        {
            var t = new DataTable();
            // The newest entry carrying this asset's marker wins. activeOnly excludes reversed
            // entries, so the second call can tell "already reversed" apart from "never disposed".
            db.GetData("SELECT rh.regHeadId, rh.fyId, rh.regCode, rh.entryDate, rh.note, rh.isClosed FROM REG_Head rh WHERE COALESCE(rh.note,'') LIKE @mk"
                + (activeOnly ? " AND COALESCE(rh.isReversed,0)=0" : string.Empty)
                + " ORDER BY rh.regHeadId DESC LIMIT 1", new[] { new MySqlParameter("@mk", MySqlDbType.VarChar) { Value = "%" + AssetEntryMarkers.DisposalMarkerFor(assetId) + "%" } }, t);
            return t.Rows.Count != 0 ? t.Rows[0] : null;
        }

        /// <summary>الحالة التي كانت عليها البطاقة قبل التخريج.</summary>
        private string GetRestoredStatus(DatabaseAccess db, int assetId, int regHeadId)
        {
            // Without the events schema there is no recorded prior status, so Active is used.
            if (!EventsSchemaAvailable()) return AssetCardStatus.Active;
            object st = db.ExecuteScalar("SELECT FromStatus FROM FIXED_ASSET_EVENTS WHERE AssetID=@a AND RegHeadID=@r ORDER BY EventID DESC LIMIT 1", new[]
            {
                new MySqlParameter("@a", MySqlDbType.Int32) { Value = assetId },
                new MySqlParameter("@r", MySqlDbType.Int32) { Value = regHeadId }
            });
            string status = st == null || st == DBNull.Value ? string.Empty : Convert.ToString(st);
            status = AssetCardStatus.Normalize(status);
            // Disposed is never restored as a prior status.
            if (status != AssetCardStatus.Disposed) return status;
            return AssetCardStatus.Active;
        }

        private void RestoreCardAfterReversal(MySqlConnection conn, MySqlTransaction tx, FixedAssetCard card, AssetDisposalMarkerData marker, string regCode, string reversalCode, string restoredStatus)
        {
            string notes = FixedAssetService.TrimNotes((card.Notes ?? string.Empty) + " [أُلغي التخريج: القيد " + regCode + " عُكس بالقيد " + reversalCode + "]");
            if (marker.IsPartial)
            {
                // The partial reversal adds back the amounts recorded in the entry's marker, not
                // amounts recomputed from the card. A later change to the card's cost therefore
                // does not change what is restored.
                using (var cmd = new MySqlCommand("UPDATE FIXED_ASSET_CARDS SET Cost=Cost+@cost, ResidualValue=ResidualValue+@res, OpeningAccumDep=OpeningAccumDep+@oad, Notes=@no WHERE AssetID=@a", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@cost", marker.CostRemoved);
                    cmd.Parameters.AddWithValue("@res", marker.ResidualRemoved);
                    cmd.Parameters.AddWithValue("@oad", marker.OpeningAccumRemoved);
                    cmd.Parameters.AddWithValue("@no", notes);
                    cmd.Parameters.AddWithValue("@a", card.AssetID);
                    if (cmd.ExecuteNonQuery() != 1)
                        throw new InvalidOperationException("تعذر إعادة الحصة المُخرَجة إلى بطاقة الأصل.");
                }
                return;
            }
            bool hasRegColumn = HasCardColumn("DisposalRegHeadID");
            bool hasStatusColumn = HasCardColumn("Status");
            using (var cmd = new MySqlCommand("UPDATE FIXED_ASSET_CARDS SET DisposalDate=NULL, IsActive=1, Notes=@no"
                + (hasRegColumn ? ", DisposalRegHeadID=NULL" : string.Empty)
                + (hasStatusColumn ? ", Status=@st" : string.Empty)
                + " WHERE AssetID=@a", conn, tx))
            {
                cmd.Parameters.AddWithValue("@no", notes);
                cmd.Parameters.AddWithValue("@a", card.AssetID);
                if (hasStatusColumn)
                    cmd.Parameters.AddWithValue("@st", string.IsNullOrWhiteSpace(restoredStatus) ? AssetCardStatus.Active : restoredStatus);
                if (cmd.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("تعذر إعادة بطاقة الأصل إلى الخدمة.");
            }
        }

        /// <summary>أشهر إهلاك مُرحَّلة للأصل بعد قيد التخريج — تمنع الإلغاء.</summary>
        private string CheckLaterRuns(DatabaseAccess db, int assetId, int regHeadId)
        {
            var t = new DataTable();
            db.GetData("SELECT r.YearNo AS yearNo, r.MonthNo AS monthNo, rh.regCode FROM FIXED_ASSET_DEPRECIATION_RUNS r JOIN REG_Head rh ON rh.regHeadId=r.RegHeadID"
                + " WHERE r.AssetID=@a AND r.RegHeadID<>@r AND " + _assets.RunsActiveClause("r", true)
                + " AND (r.YearNo*100+r.MonthNo) >= (SELECT YEAR(h.entryDate)*100+MONTH(h.entryDate) FROM REG_Head h WHERE h.regHeadId=@r)"
                + " AND NOT EXISTS (SELECT 1 FROM FIXED_ASSET_DEPRECIATION_RUNS r2 WHERE r2.AssetID=r.AssetID AND r2.RegHeadID=@r AND r2.YearNo=r.YearNo AND r2.MonthNo=r.MonthNo AND " + _assets.RunsActiveClause("r2", true) + ")"
                + " ORDER BY r.YearNo, r.MonthNo", new[]
            {
                new MySqlParameter("@a", MySqlDbType.Int32) { Value = assetId },
                new MySqlParameter("@r", MySqlDbType.Int32) { Value = regHeadId }
            }, t);
            if (t.Rows.Count == 0) return null;
            var months = t.Rows.Cast<DataRow>().Select(r => DepreciationScheduleCalculator.MonthText(Convert.ToInt32(r["yearNo"]), Convert.ToInt32(r["monthNo"]))).Distinct().ToList();
            var codes = t.Rows.Cast<DataRow>().Select(r => Convert.ToString(r["regCode"])).Distinct().ToList();
            return "للأصل إهلاك مُرحَّل بعد التخريج: (" + global::App.AssetCardNotices.FormatLimitedList(months, 6) + ")." + Environment.NewLine
                + "ألغِ ترحيل هذه الأشهر أولاً (القيود: " + global::App.AssetCardNotices.FormatLimitedList(codes, 6) + ") ثم أعد إلغاء التخريج.";
        }

        /// <summary>أحداث لاحقة على الأصل بعد التخريج — تمنع الإلغاء.</summary>
        private string CheckLaterEvents(DatabaseAccess db, int assetId, DateTime disposalDate, int regHeadId)
        {
            if (!EventsSchemaAvailable()) return null;
            var t = new DataTable();
            // COALESCE turns a null RegHeadID into 0, so events with no entry still count as later
            // events. Only events of this disposal entry are exempt. Already reversed events are
            // ignored.
            db.GetData("SELECT Kind, EffectiveDate FROM FIXED_ASSET_EVENTS WHERE AssetID=@a AND EffectiveDate>=@d AND COALESCE(RegHeadID,0)<>@r AND ReversedBy IS NULL ORDER BY EffectiveDate", new[]
            {
                new MySqlParameter("@a", MySqlDbType.Int32) { Value = assetId },
                new MySqlParameter("@d", MySqlDbType.Date) { Value = disposalDate },
                new MySqlParameter("@r", MySqlDbType.Int32) { Value = regHeadId }
            }, t);
            if (t.Rows.Count == 0) return null;
            var captions = t.Rows.Cast<DataRow>().Select(r => AssetEventKinds.Caption(Convert.ToString(r["Kind"])) + " (" + Convert.ToDateTime(r["EffectiveDate"]).ToString("yyyy-MM-dd") + ")").Distinct().ToList();
            return "للأصل أحداث لاحقة للتخريج: " + global::App.AssetCardNotices.FormatLimitedList(captions, 6) + "." + Environment.NewLine
                + "ألغِ هذه الأحداث أولاً ثم أعد إلغاء التخريج.";
        }

        private void RecordEvent(MySqlConnection conn, MySqlTransaction tx, int assetId, string kind, DateTime effectiveDate, decimal amount, int regHeadId, int? reversalRegHeadId, string notes, int userId, string fromStatus, string toStatus)
        {
            // Without the events schema, events are skipped and the posting still succeeds.
            if (!EventsSchemaAvailable()) return;
            using (var cmd = new MySqlCommand("INSERT INTO FIXED_ASSET_EVENTS (AssetID, Kind, EffectiveDate, Amount, FromStatus, ToStatus, RegHeadID, ReversalRegHeadID, Notes, UserID) VALUES (@aid, @k, @d, @amt, @fs, @ts, @r, @rr, @no, @u)", conn, tx))
            {
                cmd.Parameters.AddWithValue("@aid", assetId);
                cmd.Parameters.AddWithValue("@k", kind);
                cmd.Parameters.AddWithValue("@d", effectiveDate.Date);
                cmd.Parameters.AddWithValue("@amt", amount);
                cmd.Parameters.AddWithValue("@fs", fromStatus);
                cmd.Parameters.AddWithValue("@ts", toStatus);
                cmd.Parameters.AddWithValue("@r", regHeadId);
                cmd.Parameters.AddWithValue("@rr", (object)reversalRegHeadId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@no", Truncate(notes, 500));
                cmd.Parameters.AddWithValue("@u", userId);
                cmd.ExecuteNonQuery();
            }
        }

        private bool EventsSchemaAvailable()
        {
            return _assets.HasEventsSchema;
        }

        private bool HasCardColumn(string column)
        {
            return _assets.HasColumn(column);
        }

        private static decimal DisposalMath(decimal value)
        {
            // Rounds to 3 decimals with midpoints away from zero. For example, 0.0005 becomes
            // 0.001 and −2.3455 becomes −2.346.
            return Math.Round(value, 3, MidpointRounding.AwayFromZero);
        }

        private static string Truncate(string value, int maxLength)
        {
            // Null becomes empty text, so callers can concatenate the result.
            if (value == null) return string.Empty;
            if (value.Length > maxLength) return value.Substring(0, maxLength);
            return value;
        }

        /// <summary>
        /// Reads the card through the given transaction so that checks made inside it see that
        /// transaction's view of the card.
        /// </summary>
        private static FixedAssetCard LoadCard(MySqlConnection conn, MySqlTransaction tx, int assetId)
        {
            using (var cmd = new MySqlCommand("SELECT * FROM FIXED_ASSET_CARDS WHERE AssetID=@a", conn, tx))
            {
                cmd.Parameters.AddWithValue("@a", assetId);
                var t = new DataTable();
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    t.Load(reader);
                }
                if (t.Rows.Count == 0) return null;
                return FixedAssetService.MapCard(t.Rows[0]);
            }
        }
    }
}
