/*
 * Posts receipt and payment vouchers as double-entry journal lines, reposts them, and handles a
 * few other entry requests. PostSanadDocument filters the voucher's account lines and checks the
 * cash box and any discount. It then lets ApplyProjectAccounting move lines to project accounts,
 * fills in default cost centers, and builds cash, line and discount lines. It hands these to
 * PostFromLines and then syncs cash flow. RepostSanadDocument and DeleteEntryByRefAndType find
 * existing entry heads, let DeleteEntryIfUnreferenced refuse any head that a khalons row marks as
 * original or that is locked, and then delete the head's lines; reposting then calls
 * PostSanadDocument in the same transaction. Invoice posting requests always throw, and the
 * store-transfer overloads reduce their input to a list of cost lines for another overload.
 */
using MySql.Data.MySqlClient;
using RalveDor.AppForms.Assets;
using RalveDor.AppForms.Accounting;
using RalveDor.AppForms.Invoices;
using RalveDor.AppForms.Projects;
using RalveDor.AppForms.Settings;
using RalveDor;
using RalveDor.Classes;
using RalveDor.Classes.Classes_General;
using RalveDor.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace RalveDor
{
    public partial class Regs : global::RalveDor.Classes.Classes_General.ClsStatic
    {
        /// <summary>Quantity column of the transfer lines; its name was not shipped, so it is its own name.</summary>
        private const string TifQuantityColumn = "TifQuantityColumn";

        /// <summary>
        /// دالة موحدة لترحيل السندات (قبض / صرف).
        /// </summary>
        public int PostSanadDocument(
            Sanad sanad,
            List<SanadPostingAccountLine> accounts,
            MySqlTransaction transaction,
            decimal discountAmount = 0m,
            Sanad.TasdedDiscountKind discountKind = Sanad.TasdedDiscountKind.None)
        {
            // A null voucher posts nothing and returns 0 instead of throwing; RepostSanadDocument
            // follows the same rule.
            if (sanad == null) return 0;

            // Snapshot the per-document approved-override flag.
            this.BypassNegativeCashGuard = sanad.AllowNegativeCashOverride;

            // Lines with a null or non-positive account, or with a zero or negative amount, are
            // dropped. A null list becomes empty, so a voucher whose lines are all invalid reaches
            // the throw below.
            accounts = (accounts ?? new List<SanadPostingAccountLine>())
                .Where(a => a.AccID > 0 && a.Amount > 0m)
                .ToList();
            if (accounts.Count == 0)
                throw new InvalidOperationException("لا توجد حسابات صالحة في السند.");

            // Runs before any line is built or any row is updated, so a cash-box failure stops
            // posting before the document center can be written back.
            ValidateCashBox(sanad, transaction);

            // Computed on the lines before ApplyProjectAccounting may rewrite their accounts;
            // allLinesShareParty below repeats the test on the rewritten lines.
            bool allLinesShareFirstAccount = accounts[0].AccID.HasValue
                                  && accounts.All(a => a.AccID == accounts[0].AccID);

            decimal grossAmount = accounts.Sum(a => a.Amount);
            // The discount may exceed the gross sum by at most 0.0005 to absorb rounding. With
            // lines totalling 100.00, a discount of 100.0004 passes and 100.001 throws. Vouchers
            // spread over several accounts skip this check here.
            if (allLinesShareFirstAccount && discountAmount > 0m
                && discountAmount > grossAmount + 0.0005m)
            {
                throw new InvalidOperationException(
                    "قيمة الخصم (" + discountAmount.ToString("N2")
                    + ") أكبر من قيمة البند الأصلي (" + grossAmount.ToString("N2") + ").");
            }

            // Project modes may overwrite AccID and fill CostCenterID on every line, so
            // cost-center resolution and the discount decision below see the project accounts.
            accounts = ApplyProjectAccounting(sanad, accounts);

            // Bulk-resolve default cost centers for all accounts in one query;
            // they are applied only to lines without a center of their own.
            var resolvedCostCenters = Account.ResolveDefaultCostCentersForAccounts(
                xClsDb,
                accounts.Where(a => a.AccID.HasValue)
                        .Select(a => a.AccID!.Value),
                transaction);

            // A line takes a resolved default only when it has an account and no positive center
            // of its own; a resolved value of 0 or less is ignored.
            if (resolvedCostCenters.Count > 0)
            {
                foreach (var a in accounts)
                {
                    if ((a.CostCenterID.HasValue && a.CostCenterID.Value > 0)
                        || !a.AccID.HasValue)
                        continue;

                    if (resolvedCostCenters.TryGetValue(a.AccID.Value, out int ccId) && ccId > 0)
                        a.CostCenterID = ccId;
                }

                // Mirror a single resolved center back to the document when it has none.
                if (sanad.CenterID <= 0)
                {
                    // Only exactly one distinct positive center is copied to the document. Lines
                    // on centers 7 and 7 set it to 7; lines on 7 and 9, or on no center, leave it
                    // unset.
                    var distinctCenters = accounts
                        .Where(a => a.CostCenterID.HasValue && a.CostCenterID.Value > 0)
                        .Select(a => a.CostCenterID!.Value)
                        .Distinct()
                        .ToList();

                    if (distinctCenters.Count == 1)
                    {
                        sanad.CenterID = distinctCenters[0];
                        // The stored voucher row is updated inside the same transaction only when
                        // the voucher already has a positive id and a connection is available;
                        // otherwise only the in-memory value changes.
                        if (sanad.ShID > 0 && transaction?.Connection != null)
                        {
                            using var cmd = new MySqlCommand(
                                "UPDATE son8ty_80_some9a SET ShCenter = @cen WHERE ShID = @id",
                                transaction.Connection, transaction);
                            cmd.Parameters.AddWithValue("@cen", sanad.CenterID);
                            cmd.Parameters.AddWithValue("@id", sanad.ShID);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }

            // ShType 1 maps to type 4 and every other ShType maps to 5. This value is the finType
            // passed to PostFromLines and to the cash-flow sync.
            var regType = sanad.ShType == 1 ? 4 : 5;
            var list = new List<RegPostingLine>();
            // Only ShType 2 gets the receipt label; any other ShType is labelled as a payment.
            var regTypeText = sanad.ShType == 2 ? "وصل قبض" : "وصل صرف";
            // A blank paper number falls back to the voucher code, so every line carries a
            // reference.
            var noPaper = string.IsNullOrWhiteSpace(sanad.ShNoPaper) ? sanad.ShCode : sanad.ShNoPaper;
            int lineNo = 1;

            // One voucher line of an account: the side it is posted on, its center, and its foreign
            // amount on that same side.
            RegPostingLine CreatePostingLine(SanadPostingAccountLine account, decimal debit, decimal credit, int? centerId)
            {
                // The foreign amount is copied only to the side that carries the base amount. The
                // captured lineNo counter advances on each call, so line numbers follow the order
                // in which lines are added to list.
                return new RegPostingLine
                {
                    AccID = account.AccID,
                    Debit = debit,
                    Credit = credit,
                    DebitFC = debit != 0 ? account.AmountFC : null,
                    CreditFC = credit != 0 ? account.AmountFC : null,
                    CurrencyID = account.CurrencyID,
                    ExchangeRate = account.ExchangeRate,
                    RegType = regTypeText,
                    Notes = sanad.ShNotes,
                    NoPaper = noPaper,
                    LineNo = lineNo++,
                    CostCenterID = centerId
                };
            }
            // applied starts as the full sum of the filtered lines; the cash line in the plain
            // paths posts exactly this amount.
            decimal total = accounts.Sum(a => a.Amount);
            int? partyAcc = accounts[0].AccID;
            decimal applied = total;

            // The discount paths put every line on this one center, taken from the first line or
            // else from the document. The plain paths below instead use each line's own center.
            int? costCenterID = accounts[0].CostCenterID ?? sanad.CenterID;

            bool allLinesShareParty = partyAcc.HasValue && accounts.All(a => a.AccID == partyAcc);

            // The discount routes apply only when every line is on the same account. A discount on
            // a voucher spread over several accounts produces no lines here and falls through to
            // the throw after this block.
            if (allLinesShareParty && discountAmount > 0m)
            {
                var settings = new PostingAccountSettingsService();

                int? discountAccountId = null;
                if (discountKind == Sanad.TasdedDiscountKind.AllowedSale)
                {
                    discountAccountId = settings.ResolveAccount(PostingAccountSettingsService.SalesDiscountAllowedKey, 0);
                }
                else if (discountKind == Sanad.TasdedDiscountKind.EarnedPurchase)
                {
                    discountAccountId = settings.ResolveAccount(PostingAccountSettingsService.PurchaseDiscountEarnedKey, 0);
                }

                // A setting that resolves to 0 or less counts as unset, which later turns the
                // discount into an error.
                if (discountAccountId.HasValue && discountAccountId.Value <= 0) discountAccountId = null;

                decimal paidAmount = applied;
                // Net cash is never below zero. For lines totalling 1000 and a discount of 50, the
                // cash side is 950.
                decimal netPaid = Math.Max(0m, paidAmount - discountAmount);

                // Traced with a total of 1000 and a discount of 50: cash is debited 950, the
                // discount account is debited 50, and the party is credited 1000, so debits equal
                // credits.
                if (sanad.ShType == 2
                    && discountKind == Sanad.TasdedDiscountKind.AllowedSale
                    && discountAccountId.HasValue)
                {
                    // خصم بيع ممنوح (مقبوضات):
                    // نقد صافي مدين + خصم مسموح به مدين = المبلغ الأصلي الدائن لمركز الزبون.
                    list.Add(new RegPostingLine
                    {
                        AccID = sanad.ShCashBoxID,
                        Debit = netPaid,
                        Credit = 0,
                        RegType = regTypeText,
                        Notes = sanad.ShNotes,
                        NoPaper = noPaper,
                        LineNo = lineNo++,
                        CostCenterID = costCenterID
                    });

                    list.Add(new RegPostingLine
                    {
                        AccID = discountAccountId.Value,
                        Debit = discountAmount,
                        Credit = 0,
                        RegType = regTypeText,
                        Notes = "خصم بيع ممنوح",
                        NoPaper = noPaper,
                        LineNo = lineNo++,
                        CostCenterID = costCenterID
                    });

                    foreach (var account in accounts)
                    {
                        list.Add(CreatePostingLine(account, 0, account.Amount, costCenterID));
                    }
                }
                else if (sanad.ShType == 1
                         && discountKind == Sanad.TasdedDiscountKind.EarnedPurchase
                         && discountAccountId.HasValue)
                {
                    // خصم شراء مكتسب (مدفوعات):
                    // مركز المورد مدين + نقد صافي دائن + خصم مكتسب دائن.
                    foreach (var account in accounts)
                    {
                        // With the same numbers, the party is debited 1000, cash is credited 950
                        // and the discount account is credited 50.
                        list.Add(CreatePostingLine(account, account.Amount, 0, costCenterID));
                    }

                    list.Add(new RegPostingLine
                    {
                        AccID = sanad.ShCashBoxID,
                        Debit = 0,
                        Credit = netPaid,
                        RegType = regTypeText,
                        Notes = sanad.ShNotes,
                        NoPaper = noPaper,
                        LineNo = lineNo++,
                        CostCenterID = costCenterID
                    });

                    list.Add(new RegPostingLine
                    {
                        AccID = discountAccountId.Value,
                        Debit = 0,
                        Credit = discountAmount,
                        RegType = regTypeText,
                        Notes = "خصم شراء مكتسب",
                        NoPaper = noPaper,
                        LineNo = lineNo++,
                        CostCenterID = costCenterID
                    });
                }
            }

            // A discount with no lines built means one of three things: the kind did not match the
            // voucher type (AllowedSale needs ShType 2, EarnedPurchase needs ShType 1), the
            // discount account was unset, or the lines were on different accounts. The message's
            // second line tells apart only the last case.
            if (discountAmount > 0m && list.Count == 0)
            {
                throw new InvalidOperationException(
                    "تعذر ترحيل سند الخصم (" + discountAmount.ToString("N2")
                    + "): لم يتم ضبط حساب الخصم المسموح/المكتسب في الإعدادات المحاسبية."
                    + Environment.NewLine
                    + (!allLinesShareParty
                        ? "الخصم مسجل على الصندوق لكن حسابات السند لا تتضمن صندوقاً/بنكاً — لا يمكن بناء مسار الخصم التحليلي."
                        : "يرجى ضبط MapKey = 'SalesDiscountAllowed' أو 'PurchaseDiscountEarned' قبل المحاولة."));
            }

            // Without a discount the voucher is posted plainly: cash on one side and each line on
            // the other, each line keeping its own center or else the document's.
            if (list.Count == 0)
            {
                if (sanad.ShType == 2)
                {
                    // قبض: الصندوق مدين للمبلغ الإجمالي على مركز الزبون،
                    // كل حساب في السند دائن بمبلغه (حساب واحد أو عدة حسابات بجانب مركز واحد)
                    list.Add(new RegPostingLine { AccID = sanad.ShCashBoxID, Debit = applied, Credit = 0, RegType = regTypeText, Notes = sanad.ShNotes, NoPaper = noPaper, LineNo = lineNo++, CostCenterID = sanad.CenterID });
                    // The credits sum to the cash debit because both come from the same filtered
                    // list.
                    foreach (var account in accounts)
                    {
                        var lineCenter = account.CostCenterID ?? sanad.CenterID;
                        list.Add(CreatePostingLine(account, 0, account.Amount, lineCenter));
                    }
                }
                else
                {
                    // صرف: كل حساب في السند مدين بمبلغه (حساب واحد أو عدة حسابات بجانب مركز واحد).
                    // الصندوق دائن بالمجموع.
                    foreach (var account in accounts)
                    {
                        var lineCenter = account.CostCenterID ?? sanad.CenterID;
                        list.Add(CreatePostingLine(account, account.Amount, 0, lineCenter));
                    }
                    // The cash credit is added after the account lines, so on payments it takes
                    // the last line number.
                    list.Add(new RegPostingLine { AccID = sanad.ShCashBoxID, Debit = 0, Credit = applied, RegType = regTypeText, Notes = sanad.ShNotes, NoPaper = noPaper, LineNo = lineNo++, CostCenterID = sanad.CenterID });
                }
            }

            long regRef = sanad.ShRef;
            int finType = regType;
            string notes = sanad.ShNotes;
            string code = RalveDor.Classes.Constants.DEFAULT_REFERENCE_CODE;
            // A voucher without a positive user id is posted under the application's current user.
            int userId = sanad.UserID > 0 ? sanad.UserID : global::App.AppSettings2.Default.CurrentUserID;
            int fiscalYearId = sanad.FiscalYearID;
            int? centerId = sanad.CenterID;
            DateTime date = sanad.ShDate;
            IEnumerable<RegPostingLine> items = list;
            bool refresh = false;
            MySqlTransaction trans = transaction;
            int? currency = sanad.CurrencyID;
            int? baseCurrency = sanad.BaseCurrencyID;
            decimal? exchangeRate = sanad.ExchangeRate;
            // A missing rate date falls back to the voucher date.
            DateTime? rateDate = sanad.RateDate ?? sanad.ShDate;
            string rateType = DocumentExchangeRateService.NormalizeRateType(sanad.RateType);
            long? exchangeRateId = sanad.ExchangeRateID;
            string rateSource = sanad.RateSource;
            bool syncTransactionsTable = false;
            string transactionAccountLabel = null;
            long? transactionSourceId = null;
            // Refresh and transactions-table sync are both off here; the cash-flow sync is done by
            // the next call, using this result.
            int finTypeResult = PostFromLines(regRef, finType, notes, code, userId, fiscalYearId, centerId, date, items, refresh, trans, currency, baseCurrency, exchangeRate, rateDate, rateType, exchangeRateId, rateSource, syncTransactionsTable, transactionAccountLabel, transactionSourceId);
            // Runs in the caller's transaction after the entry is written, keyed by the posting
            // result, the type and the voucher id.
            _cashFlowSync.SyncAfterSaveOrUpdate(finTypeResult, finType, Localization2.UiStrings.fG(), (long)sanad.ShID, transaction);
            return finTypeResult;
        }

        /// <summary>
        /// Copies currency data from an account line onto a journal line. It returns unchanged for
        /// null input, for an account without a positive currency, or for an account in the
        /// document currency with no foreign amount. The document currency falls back to the base
        /// currency when it is not positive.
        /// </summary>
        private static void ApplyForeignCurrency(Sanad sanad, SanadPostingAccountLine account, RegPostingLine line)
        {
            if (sanad == null || account == null || line == null) return;
            if (!account.CurrencyID.HasValue || account.CurrencyID.Value <= 0) return;

            int accountCurrencyId = account.CurrencyID.Value;
            int baseCurrencyId = sanad.BaseCurrencyID ?? 0;
            int documentCurrencyId = sanad.CurrencyID.GetValueOrDefault() > 0 ? sanad.CurrencyID.GetValueOrDefault() : baseCurrencyId;
            if (accountCurrencyId == documentCurrencyId && !account.AmountFC.HasValue) return;

            line.CurrencyID = accountCurrencyId;
            if (baseCurrencyId > 0) line.BaseCurrencyID = baseCurrencyId;

            // A line in the base currency gets rate 1 and zero foreign amounts on both sides.
            if (baseCurrencyId > 0 && accountCurrencyId == baseCurrencyId)
            {
                line.ExchangeRate = 1m;
                line.DebitFC = 0m;
                line.CreditFC = 0m;
                return;
            }

            decimal amountFc = account.AmountFC.HasValue ? Math.Abs(account.AmountFC.Value) : 0m;
            decimal rate = account.ExchangeRate ?? 0m;
            // When no positive rate is given, one is derived from the base amount over the foreign
            // amount and rounded to 7 places: Amount 1460 over AmountFC 1000 gives 1.46. A foreign
            // amount of 0.000001 or less leaves the rate unset.
            if (rate <= 0m && amountFc > 0.000001m) rate = Math.Round(Math.Abs(account.Amount) / amountFc, 7, MidpointRounding.AwayFromZero);
            if (rate > 0m) line.ExchangeRate = rate;

            // The absolute foreign amount goes only to the side with a positive base amount;
            // without AmountFC, the line's foreign sides keep their existing values.
            if (account.AmountFC.HasValue)
            {
                line.DebitFC = line.Debit > 0m ? amountFc : 0m;
                line.CreditFC = line.Credit > 0m ? amountFc : 0m;
            }
        }

        /// <summary>
        /// يطبّق ترتيب الأب → الابن على حسابات السند من مركز تكلفة المشروع:
        /// الدفعة الجارية / الدفعة اللاحقة → حساب أعمال تحت التنفيذ فرعي للمشروع؛
        /// الدفعة المقدمة → حساب سلف العملاء الفرعي للمشروع.
        /// الوضع «مركز ربح فقط» يبقي الحسابات كما هي ويحافظ على مركز المشروع.
        /// عند تعذر التحديد في الترحيل النهائي نمنع الترحيل وقت حفظ السند.
        /// </summary>
        private List<SanadPostingAccountLine> ApplyProjectAccounting(
            Sanad sanad,
            List<SanadPostingAccountLine> accounts)
        {
            // There is nothing to map for a null voucher or an empty list; a null list comes back
            // as a new empty list.
            if (sanad == null || accounts == null || accounts.Count == 0)
                return accounts ?? new List<SanadPostingAccountLine>();

            string mode = Sanad.NormalizeProjectAccountingMode(sanad.ProjectAccountingMode);
            if (string.Equals(mode, Sanad.ProjectAccountingModeProfitCenterOnly, StringComparison.OrdinalIgnoreCase))
                return accounts;

            // A document center of 0 or less is passed as null. Every mode except
            // profit-center-only must find an approved project behind the center or throw.
            int? resolvedCenter = sanad.CenterID > 0 ? sanad.CenterID : (int?)null;
            var projectResolver = new ProjectAccountResolver(xClsDb);
            ProjectAccountResolver.ProjectAccountingContext context = projectResolver.LoadProjectContext(resolvedCenter);
            if (context == null || !context.IsProject)
                throw new InvalidOperationException("تعذر اعتماد قاعدة المشروع: مركز التكلفة المحدد ليس مركزاً لمشروع معتمد.");

            // This mode is for ShType 2 only. It moves every line to the project's Advances role
            // account and keeps a line's own center, filling in the document center otherwise. The
            // same list is changed in place and returned.
            if (string.Equals(mode, Sanad.ProjectAccountingModeWipAccount, StringComparison.OrdinalIgnoreCase))
            {
                if (sanad.ShType != 2)
                    throw new InvalidOperationException("دفعة التقدم المقدمة تُستخدم في سند قبض مع مشروع.");

                int advanceAccountId = projectResolver.ResolveProjectAccount(
                    resolvedCenter,
                    ProjectAccountResolver.ProjectAccountRole.Advances,
                    required: true);

                foreach (SanadPostingAccountLine account in accounts)
                {
                    account.AccID = advanceAccountId;
                    account.CostCenterID = account.CostCenterID.HasValue ? account.CostCenterID : resolvedCenter;
                    account.ProjectAccountingMode = mode;
                }
                return accounts;
            }

            // This mode is for ShType 1 only. Every line is moved to the project's Wip role
            // account, with centers filled the same way.
            if (string.Equals(mode, Sanad.ProjectAccountingModeRevenueRecognition, StringComparison.OrdinalIgnoreCase))
            {
                if (sanad.ShType != 1)
                    throw new InvalidOperationException("دفعة تقدم الأشغال الجارية تُستخدم في سند صرف مع مشروع.");

                int wipAccountId = projectResolver.ResolveProjectAccount(
                    resolvedCenter,
                    ProjectAccountResolver.ProjectAccountRole.Wip,
                    required: true);

                foreach (SanadPostingAccountLine account in accounts)
                {
                    account.AccID = wipAccountId;
                    account.CostCenterID = account.CostCenterID.HasValue ? account.CostCenterID : resolvedCenter;
                    account.ProjectAccountingMode = mode;
                }
                return accounts;
            }

            // This mode is for ShType 1 only. Accounts stay as entered; only missing centers and
            // the mode are stamped on each line.
            if (string.Equals(mode, Sanad.ProjectAccountingModePostCompletion, StringComparison.OrdinalIgnoreCase))
            {
                if (sanad.ShType != 1)
                    throw new InvalidOperationException("الدفعة اللاحقة/إغلاق خزينة الإنجاز تُستخدم في سند صرف مع مشروع.");

                foreach (SanadPostingAccountLine account in accounts)
                {
                    account.CostCenterID = account.CostCenterID.HasValue ? account.CostCenterID : resolvedCenter;
                    account.ProjectAccountingMode = mode;
                }
                return accounts;
            }

            // A mode matching none of the three names leaves the lines unchanged, but only after
            // the project check above has passed.
            return accounts;
        }

        /// <summary>
        /// إعادة الترحيل: يحذف قيد التسجيل السابق ثم يعيد ترحيل السند بالحسابات الحالية.
        /// </summary>
        public int RepostSanadDocument(
            Sanad sanad,
            List<(int? accId, decimal amount)> accounts,
            MySqlTransaction transaction,
            decimal discountAmount = 0m,
            Sanad.TasdedDiscountKind discountKind = Sanad.TasdedDiscountKind.None)
        {
            // Each (account, amount) pair becomes one account line. A null list becomes empty,
            // which PostSanadDocument then rejects.
            var normalizedAccounts = accounts == null
                ? new List<SanadPostingAccountLine>()
                : accounts.Select(a => new SanadPostingAccountLine(a.accId, a.amount)).ToList();
            return RepostSanadDocument(sanad, normalizedAccounts, transaction, discountAmount, discountKind);
        }

        /// <summary>
        /// إعادة الترحيل: يحذف قيد التسجيل السابق ثم يعيد ترحيل السند بالحسابات الحالية.
        /// </summary>
        public int RepostSanadDocument(
            Sanad sanad,
            List<SanadPostingAccountLine> accounts,
            MySqlTransaction transaction,
            decimal discountAmount = 0m,
            Sanad.TasdedDiscountKind discountKind = Sanad.TasdedDiscountKind.None)
        {
            if (sanad == null) return 0;
            // Only a voucher with a positive ShRef can be reposted; any other voucher throws
            // before anything is deleted.
            if (sanad.ShRef <= 0) throw new InvalidOperationException("لا يمكن إعادة ترحيل سند غير مرحل.");

            // Set before the deletions so the flag holds for the whole repost; PostSanadDocument
            // assigns the same value again.
            this.BypassNegativeCashGuard = sanad.AllowNegativeCashOverride;

            // Each found head is checked before its lines are deleted, so a head marked as
            // original in khalons, or a locked head, stops the repost with an exception; the
            // caller owns the transaction. All old heads are removed before the new entry is
            // written.
            foreach (int oldHid in FindSanadEntryIds(sanad.ShRef, transaction))
            {
                DeleteEntryIfUnreferenced(oldHid, transaction);
                _cashFlowSync.SyncAfterDelete(oldHid, transaction);
                DeleteLinesById(oldHid, transaction);
            }

            return PostSanadDocument(sanad, accounts, transaction, discountAmount, discountKind);
        }

        /// <summary>
        /// حذف قيود التسجيل المرتبطة بهوية مصدر واحدة (مرجع السند + نوع المصدر).
        /// يتحقق لكل رأس مطابق قبل حذف صفوفه.
        /// </summary>
        public void DeleteEntryByRefAndType(long regHeadRef, int regHeadType, MySqlTransaction transaction)
        {
            // This lookup can return several heads, each checked, synced and deleted in turn; an
            // empty result does nothing.
            foreach (int oldHid in FindEntryIdsByRefAndType(regHeadRef, regHeadType, transaction))
            {
                DeleteEntryIfUnreferenced(oldHid, transaction);
                _cashFlowSync.SyncAfterDelete(oldHid, transaction);
                DeleteLinesById(oldHid, transaction);
            }
        }

        /// <summary>
        /// معرّفات رؤوس التسجيل المرتبطة بمصدر واحد (مرجع السند + نوع المصدر FinType).
        /// </summary>
        private List<int> FindEntryIdsByRefAndType(long regHeadRef, int regHeadType, MySqlTransaction transaction)
        {
            MySqlParameter[] parameters = new[]
            {
                new MySqlParameter("@ref", MySqlDbType.Int64) { Value = regHeadRef },
                new MySqlParameter("@type", MySqlDbType.Int32) { Value = regHeadType }
            };

            var ids = new List<int>();
            DataTable table = new DataTable();
            string sql = "SELECT HID FROM regs WHERE HeadRef=@ref AND FinType=@type";
            // With a transaction, the query runs on that transaction's connection, so heads
            // written earlier in the same transaction are found; without one, it goes through
            // xClsDb.
            if (transaction != null)
            {
                using var cmd = new MySqlCommand(sql, transaction.Connection, transaction);
                using var adapter = new MySqlDataAdapter(cmd);
                cmd.Parameters.AddRange(parameters);
                adapter.Fill(table);
            }
            else
            {
                xClsDb.GetData(sql, parameters, table);
            }
            foreach (DataRow row in table.Rows) ids.Add(Convert.ToInt32(row[0]));
            return ids;
        }

        /// <summary>
        /// Reads the stored BuondRef of one voucher row. LIMIT 1 gives at most one id, and a
        /// missing row or a null BuondRef gives an empty list, so the repost deletes nothing.
        /// </summary>
        private List<int> FindSanadEntryIds(long sanadRef, MySqlTransaction transaction)
        {
            MySqlParameter[] parameters = new[]
            {
                new MySqlParameter("@ref", MySqlDbType.Int64) { Value = sanadRef }
            };
            DataTable dt = new DataTable();
            if (transaction != null)
            {
                using var cmd = new MySqlCommand("SELECT BuondRef FROM son8ty_80_some9a WHERE ShID=@ref LIMIT 1", transaction.Connection, transaction);
                using var adapter = new MySqlDataAdapter(cmd);
                cmd.Parameters.AddRange(parameters);
                adapter.Fill(dt);
            }
            else
            {
                xClsDb.GetData("SELECT BuondRef FROM son8ty_80_some9a WHERE ShID=@ref LIMIT 1", parameters, dt);
            }

            var regs = new List<int>();
            if (dt.Rows.Count == 0) return regs;

            foreach (DataRow r in dt.Rows)
            {
                if (r[0] != DBNull.Value) regs.Add(Convert.ToInt32(r[0]));
            }
            return regs;
        }

        /// <summary>
        /// التحقق من أن قيد التسجيل ليس مُنشَأً من خلون، ثم التحقق من قفل الترحيل
        /// — نمنع الحذف في حالة وجود هذه التبعيات.
        /// </summary>
        private void DeleteEntryIfUnreferenced(int regHeadId, MySqlTransaction transaction)
        {
            MySqlParameter[] parameters = new[]
            {
                new MySqlParameter("@hid", MySqlDbType.Int32) { Value = regHeadId }
            };

            // خلون منشؤه هذا القيد كقيد أصلي
            object orig = ExecuteScalarCommand(
                "SELECT COUNT(*) FROM khalons WHERE khHeadRef=@hid AND khIsOriginal=1",
                parameters,
                transaction);

            // Any nonzero count throws; a null result counts as zero. The method deletes nothing
            // itself and only checks before the caller deletes.
            if (orig != null && orig != DBNull.Value && Convert.ToInt32(orig) != 0)
            {
                throw new InvalidOperationException("لا يمكن حذف قيد تم إنشاؤه من خلون؛ يرجى عكس الخلون أولاً.");
            }

            // Called last, so an entry marked as original in khalons is reported before a posting
            // lock.
            CheckPostingLock(regHeadId, transaction);
        }

        /// <summary>
        /// Always throws, whatever the invoice or transaction; invoice entries are not rebuilt
        /// through this class. PostInvoiceDocument below behaves the same way.
        /// </summary>
        public int RepostInvoiceDocument(Invoice inv, MySqlTransaction transaction = null)
        {
            throw new NotSupportedException(
                "قيود الفواتير تُدار من حذف/عكس الفاتورة نفسها داخل معاملة واحدة؛ حذف السجلات المختارة منفصلاً غير مسموح.");
        }

        public int PostInvoiceDocument(Invoice inv, MySqlTransaction transaction = null)
        {
            throw new NotSupportedException(
                "قيود الفواتير تُرحل من شاشة الفاتورة الروتينية داخل معاملة واحدة؛ لا يسمح بإعادة بنائها من Regs.");
        }

        /// <summary>
        /// ترحيل قيد الخسارة/العجز/الزيادة لحركة تحويل بين المخازن بتكلفة إجمالية واحدة.
        /// </summary>
        public int PostStoreTransferAdjustment(long movementRef, InventoryMovements.MovementKind kind, decimal totalCost,
            string notes, int fiscalYearId, int? costCenterId, MySqlTransaction transaction)
            => PostStoreTransferAdjustment(movementRef, kind, totalCost, notes, fiscalYearId, costCenterId,
                transferId: null, createdDate: DateTime.Now, transaction: transaction);

        /// <summary>التوسيع بجدول تفاصيل الوحدات لكل صف.</summary>
        public int PostStoreTransferAdjustment(long movementRef, InventoryMovements.MovementKind kind, DataTable linesTable,
            string notes, int fiscalYearId, int? costCenterId, int? transferId, DateTime createdDate,
            MySqlTransaction transaction)
        {
            // A null table yields an empty list, which is still passed on to the list overload.
            var lines = new List<StoreAdjustmentCostLine>();
            if (linesTable != null)
            {
                // The unit column is optional; rows get ItemUnitID 0 when the column is missing or
                // the value is null.
                bool hasItemUnitCol = linesTable.Columns.Contains("TifItemUnitID");
                foreach (DataRow row in linesTable.Rows)
                {
                    // Deleted rows are skipped because their current values cannot be read.
                    if (row.RowState == DataRowState.Deleted) continue;
                    // A null quantity or unit cost counts as 0, which gives a zero-cost line
                    // instead of skipping the row. A quantity of 3 at 2.5 gives 7.5, and products
                    // are rounded to 7 places away from zero.
                    decimal qty = row[TifQuantityColumn]  == DBNull.Value ? 0 : Convert.ToDecimal(row[TifQuantityColumn]);
                    decimal cost = row["TifCostPerUnit"] == DBNull.Value ? 0 : Convert.ToDecimal(row["TifCostPerUnit"]);
                    lines.Add(new StoreAdjustmentCostLine
                    {
                        ItemUnitID = hasItemUnitCol && row["TifItemUnitID"] != DBNull.Value ? Convert.ToInt32(row["TifItemUnitID"]) : 0,
                        TotalCost = Math.Round(qty * cost, 7, MidpointRounding.AwayFromZero),
                    });
                }
            }
            // Every overload ends in the list overload, with transferId and createdDate passed
            // through unchanged.
            return PostStoreTransferAdjustment(movementRef, kind, lines, notes, fiscalYearId, costCenterId,
                transferId, createdDate, transaction);
        }

        /// <summary>
        /// Wraps a single total cost so it can take the same path as the per-row table.
        /// </summary>
        public int PostStoreTransferAdjustment(long movementRef, InventoryMovements.MovementKind kind, decimal totalCost,
            string notes, int fiscalYearId, int? costCenterId, int? transferId, DateTime createdDate,
            MySqlTransaction transaction)
        {
            // يُرفع سطر واحد ItemUnitID=0 بالتكلفة الإجمالية.
            var lines = new List<StoreAdjustmentCostLine>
            {
                new StoreAdjustmentCostLine { ItemUnitID = 0, TotalCost = totalCost },
            };
            // The whole cost is carried on a single line with ItemUnitID 0.
            return PostStoreTransferAdjustment(movementRef, kind, lines, notes, fiscalYearId, costCenterId,
                transferId, createdDate, transaction);
        }
    }
}
