/*
 * Finds overdue debtors among the account tree and sends them WhatsApp payment reminders, either
 * as an automated batch through a configured provider or by recording a manual local queue.
 * LoadCandidates reads accounts, computes balances and debt ages in chunks, and joins each account
 * with its stored reminder state. It sorts the matches into sendable, missing-phone and opted-out
 * groups. SendAutomatedBatch and RunScheduledCycle consume that snapshot. Each run opens a run-log
 * row, claims a per-account cooldown slot in the database before sending, restores it when a send
 * fails, and closes the log with the counts. Settings getters clamp values and fall back to
 * defaults when reading fails.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using ProjectReports;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppClasses.Sharing
{
    /// <summary>
    /// تذكير متأخري السداد عبر واتساب: مؤهل → مختار → إرسال مع سجل وتهدئة،
    /// مع تأخير بين الرسائل وحد يومي، واحترام رغبة الجهة في عدم الاستلام.
    /// </summary>
    public static class OverdueReceivablesReminderService
    {
        /// <summary>
        /// Run-kind value written to the run log by every run this class records.
        /// </summary>
        public const string RunKindOverdue = "OverdueDebtors";

        /// <summary>Parameter name shared with the campaign service's promo-preference insert.</summary>
        public const string AccountIdParameterName = "@AccountId";

        /// <summary>
        /// Trigger kinds are compared case-insensitively; Daily and Startup also give the run log a
        /// per-day value, while Manual lets a batch continue when the log row cannot be created.
        /// </summary>
        public const string TriggerManual = "Manual";
        public const string TriggerDaily = "Daily";
        public const string TriggerStartup = "Startup";

        /// <summary>
        /// Reads the automatic-reminder switch, returning false if the settings read throws.
        /// </summary>
        public static bool AutoEnabled()
        {
            try { return MelroliaSettingsService.GetBool(SettingsFormKeys.WhatsAppOverdueAutoEnabled, false); }
            catch { return false; }
        }

        /// <summary>
        /// Minimum age of a debt in days, at least 1; a stored 0 becomes 1 and a failed read gives
        /// 30.
        /// </summary>
        public static int MinUnpaidDays()
        {
            try { return Math.Max(1, MelroliaSettingsService.GetInt(SettingsFormKeys.WhatsAppOverdueMinUnpaidDays, 30)); }
            catch { return 30; }
        }

        /// <summary>
        /// Minimum balance in base currency, never negative; LoadCandidates raises anything below
        /// 0.01 to 0.01.
        /// </summary>
        public static decimal MinBalanceBC()
        {
            try { return Math.Max(0m, MelroliaSettingsService.GetDecimal(SettingsFormKeys.WhatsAppOverdueMinBalanceBC, 1000m)); }
            catch { return 1000m; }
        }

        /// <summary>
        /// Days to wait before reminding the same account again; 0 turns the cooldown off in
        /// LoadCandidates.
        /// </summary>
        public static int RepeatDays()
        {
            try { return Math.Max(0, MelroliaSettingsService.GetInt(SettingsFormKeys.WhatsAppOverdueRepeatDays, 7)); }
            catch { return 7; }
        }

        /// <summary>
        /// Pause between automated sends, clamped to 500–60000 ms; for example a stored 100 gives
        /// 500 and 90000 gives 60000.
        /// </summary>
        public static int BulkDelayMs()
        {
            // A failed settings read gives 2500 ms.
            try { return Math.Max(500, Math.Min(60000, MelroliaSettingsService.GetInt(SettingsFormKeys.WhatsAppBulkDelayMs, 2500))); }
            catch { return 2500; }
        }

        /// <summary>
        /// Daily send limit, clamped to 1–5000; for example a stored 0 gives 1 and 10000 gives
        /// 5000. A failed read gives 250.
        /// </summary>
        public static int BulkDailyCap()
        {
            try { return Math.Max(1, Math.Min(5000, MelroliaSettingsService.GetInt(SettingsFormKeys.WhatsAppBulkDailyCap, 250))); }
            catch { return 250; }
        }

        /// <summary>هل يوجد مزوّد آلي مكتمل الإعداد للإرسال بدون نافذة المستخدم؟</summary>
        public static bool CanSendAutomatically()
        {
            // Any exception from the provider check counts as not configured, so scheduled runs
            // are blocked rather than failing.
            try { return WhatsAppShareService.IsAutomatedProviderConfigured(); }
            catch { return false; }
        }

        /// <summary>
        /// Builds the debtor snapshot. It filters accounts, reads balances in chunks of 800 ids,
        /// and derives each debt's start date and age. It merges opt-out and cooldown state, then
        /// classifies and sorts the results. It returns an empty snapshot, still carrying company
        /// name and currency, when there are no accounts, no qualifying accounts or no balance
        /// rows.
        /// </summary>
        public static OverdueDebtorSnapshot LoadCandidates(
            int minUnpaidDays,
            decimal minBalanceBc,
            int parentAccountId = 0,
            bool includeAllDebtorsRegardlessOfDays = false)
        {
            var snapshot = new OverdueDebtorSnapshot();
            // With includeAllDebtorsRegardlessOfDays the age filter is 0; otherwise a negative
            // minimum is raised to 0.
            int minimumDays = includeAllDebtorsRegardlessOfDays ? 0 : Math.Max(0, minUnpaidDays);
            // The balance floor is at least 0.01, so zero or credit balances are never requested
            // even when the setting is 0.
            decimal minimumBalance = Math.Max(0.01m, minBalanceBc);
            int repeatDays = RepeatDays();
            DateTime today = DateTime.Today;

            // Company name and formatted base-currency code are copied into the snapshot before
            // any database work, so early returns still carry them.
            MelroliaWhatsAppTemplateService.ResolveCompanyIdentity(out string companyName, out _, out string bcFormatted);
            snapshot.CompanyName = companyName;
            snapshot.BaseCurrencyCode = bcFormatted;

            using (var db = new DatabaseAccess())
            {
                Dictionary<int, AccountTreeHelper.AccountRecord> accounts = AccountTreeHelper.LoadAccounts(db);
                if (accounts.Count == 0)
                    return snapshot;
                HashSet<int> profileParentIds = AccountTreeHelper.LoadProfileParentIds();
                var qualifying = new List<AccountTreeHelper.AccountRecord>();
                foreach (AccountTreeHelper.AccountRecord account in accounts.Values)
                {
                    // Main accounts and non-positive ids are never candidates.
                    if (account.IsMainAccount || account.AccountId <= 0) continue;
                    // With a parent id, only that parent's descendants qualify. Without one, only
                    // accounts for which AccountTreeHelper.IsExcludedAccount returns true are
                    // kept.
                    if (parentAccountId > 0)
                    {
                        if (!AccountTreeHelper.IsDescendantOf(account, parentAccountId, accounts)) continue;
                    }
                    else if (!AccountTreeHelper.IsExcludedAccount(account, accounts, profileParentIds))
                        continue;
                    qualifying.Add(account);
                }

                if (qualifying.Count == 0)
                    return snapshot;

                var balances = new Dictionary<int, DebtorBalanceSnapshot>();
                List<int> ids = qualifying.Select(x => x.AccountId).ToList();
                // Ids are sent in chunks of 800 to keep the IN list bounded; for example 2000 ids
                // give chunks of 800, 800 and 400.
                for (int offset = 0; offset < ids.Count; offset += 800)
                {
                    List<int> chunk = ids.Skip(offset).Take(800).ToList();
                    // The id list is built from integers only and concatenated into the SQL text;
                    // the balance floor is passed as a parameter.
                    string idList = string.Join(UiStrings.ld(), chunk);
                    string sql = UiStrings.JSe() + idList + UiStrings.EU()
                        + AccountBalanceAnchorSql.LowerBoundClause(UiStrings.bgZ(), UiStrings.CWK())
                        + PostedEntriesSqlFilter.Clause(UiStrings.BDJ())
                        + UiStrings.JSF()
                        + AccountBalanceAnchorSql.LowerBoundClause(UiStrings.JSf(), UiStrings.CWK())
                        + PostedEntriesSqlFilter.Clause(UiStrings.bKS())
                        + UiStrings.JSG();

                    DataTable table = db.GetData(
                        sql,
                        new[]
                        {
                            new MySqlParameter(UiStrings.JSg(), MySqlDbType.Decimal) { Value = minimumBalance }
                        });
                    // A null result skips only this chunk; the other chunks are still read.
                    if (table == null) continue;

                    foreach (DataRow row in table.Rows)
                    {
                        int accountId = Convert.ToInt32(row[UiStrings.BFe()]);
                        decimal netBalance = Convert.ToDecimal(row[UiStrings.ImY()]);
                        DateTime? lastPaymentDate = row[UiStrings.JSH()] != DBNull.Value
                            ? Convert.ToDateTime(row[UiStrings.JSH()]).Date
                            : (DateTime?)null;
                        DateTime? firstDebitDate = row[UiStrings.JSh()] != DBNull.Value
                            ? Convert.ToDateTime(row[UiStrings.JSh()]).Date
                            : (DateTime?)null;
                        DateTime? debitAfterPaymentDate = row[UiStrings.JSI()] != DBNull.Value
                            ? Convert.ToDateTime(row[UiStrings.JSI()]).Date
                            : (DateTime?)null;
                        // A missing balance-after-payment is read as 0, which counts as settled in
                        // the start-date choice below.
                        decimal balanceAfterPayment = row[UiStrings.JSi()] == DBNull.Value
                            ? 0m
                            : Convert.ToDecimal(row[UiStrings.JSi()]);

                        DateTime debtStart;
                        string label;
                        // Picks where the debt started. If the last payment left the balance at or
                        // below 0.01 and a debit came after it, the debt starts at that debit.
                        // Otherwise it starts at the last payment, or at the first debit if there
                        // was never a payment, or today if neither date exists.
                        if (lastPaymentDate.HasValue)
                        {
                            // Example: a payment on 1 Jan cleared the account, and a new debit
                            // came on 15 Jan. With today 14 Feb, debtStart is 15 Jan and
                            // UnpaidDays is 30, not 44.
                            if (balanceAfterPayment <= 0.01m && debitAfterPaymentDate.HasValue)
                            {
                                debtStart = debitAfterPaymentDate.Value;
                                label = UiStrings.JSJ()
                                    + lastPaymentDate.Value.ToString(UiStrings.gv(), CultureInfo.InvariantCulture)
                                    + UiStrings.JSj()
                                    + debitAfterPaymentDate.Value.ToString(UiStrings.gv(), CultureInfo.InvariantCulture)
                                    + UiStrings.EU();
                            }
                            else
                            {
                                debtStart = lastPaymentDate.Value;
                                label = lastPaymentDate.Value.ToString(UiStrings.gv(), CultureInfo.InvariantCulture);
                            }
                        }
                        else if (firstDebitDate.HasValue)
                        {
                            debtStart = firstDebitDate.Value;
                            label = UiStrings.JSK()
                                + firstDebitDate.Value.ToString(UiStrings.gv(), CultureInfo.InvariantCulture)
                                + UiStrings.EU();
                        }
                        else
                        {
                            // With no payment or debit date the age is 0, so such accounts pass
                            // only when the minimum days is 0.
                            debtStart = today;
                            label = UiStrings.ea();
                        }

                        // A repeated account id in the result overwrites the earlier entry, so the
                        // last row wins.
                        balances[accountId] = new DebtorBalanceSnapshot
                        {
                            NetBalance = netBalance,
                            LastPaymentDate = lastPaymentDate,
                            EffectiveDebtStartDate = debtStart,
                            UnpaidDays = Math.Max(0, (int)(today - debtStart.Date).TotalDays),
                            LastPaymentLabel = label
                        };
                    }
                }

                if (balances.Count == 0) return snapshot;

                // Reminder state is loaded only for accounts that returned a balance. An account
                // with no state row is treated as not opted out and not in cooldown.
                Dictionary<int, PartyReminderState> states = LoadPartyStates(db, balances.Keys.ToList());
                Dictionary<int, AccountTreeHelper.AccountRecord> byAccountId =
                    qualifying.ToDictionary(x => x.AccountId);

                foreach (KeyValuePair<int, DebtorBalanceSnapshot> kv in balances)
                {
                    int accountId = kv.Key;
                    DebtorBalanceSnapshot debt = kv.Value;
                    // The age filter is applied here, after balances are known, because UnpaidDays
                    // is derived in the loop above.
                    if (!includeAllDebtorsRegardlessOfDays && debt.UnpaidDays < minimumDays)
                        continue;

                    // Skips ids returned by the query that were not in the qualifying list.
                    if (!byAccountId.TryGetValue(accountId, out AccountTreeHelper.AccountRecord acc))
                        continue;

                    bool hasValidPhone = WhatsAppShareService.TryNormalizeValidPhone(acc.Phone, out string normalized);
                    states.TryGetValue(accountId, out PartyReminderState state);
                    bool optedOut = state != null && state.IsOptedOut;
                    DateTime? lastOverdue = state?.LastOverdueAt;
                    // Cooldown example: with repeatDays 7 and the last reminder 3 days ago, the
                    // account is in cooldown. At 8 days ago it is not. With repeatDays 0 the
                    // account is never in cooldown.
                    bool inCooldown = repeatDays > 0 && lastOverdue.HasValue
                        && lastOverdue.Value > DateTime.Now.AddDays(-repeatDays);

                    // Only accounts with a valid phone, not opted out and out of cooldown start
                    // pre-selected.
                    var candidate = new OverdueDebtorCandidate
                    {
                        AccountId = accountId,
                        AccountCode = acc.AccountCode,
                        AccountName = acc.AccountName,
                        ParentAccountId = acc.ParentAccountId,
                        ParentDisplay = AccountTreeHelper.BuildAccountDisplay(acc.ParentAccountId, accounts),
                        RawPhone = acc.Phone ?? string.Empty,
                        NormalizedPhone = hasValidPhone ? normalized : string.Empty,
                        HasValidPhone = hasValidPhone,
                        NetBalanceBC = debt.NetBalance,
                        UnpaidDays = debt.UnpaidDays,
                        LastPaymentDate = debt.LastPaymentDate,
                        EffectiveDebtStartDate = debt.EffectiveDebtStartDate,
                        LastPaymentLabel = debt.LastPaymentLabel,
                        LastOverdueAt = lastOverdue,
                        IsOptedOut = optedOut,
                        OptOutReason = state?.OptOutReason ?? string.Empty,
                        IsInCooldown = inCooldown,
                        IsSelected = hasValidPhone && !optedOut && !inCooldown
                    };

                    // Every matched debtor goes into AllMatchedDebtors before classification, so
                    // the list includes opted-out and phoneless accounts.
                    snapshot.AllMatchedDebtors.Add(candidate);

                    // Opt-out is checked first, so an opted-out account without a phone is only
                    // counted here. It is not listed in MissingPhoneCandidates.
                    if (optedOut)
                    {
                        snapshot.OptedOutCount++;
                        continue;
                    }
                    if (!hasValidPhone)
                    {
                        snapshot.MissingPhoneCandidates.Add(candidate);
                        continue;
                    }
                    // Accounts in cooldown stay sendable but are counted; callers decide whether
                    // to exclude them.
                    if (inCooldown)
                        snapshot.CooldownCount++;

                    snapshot.SendableCandidates.Add(candidate);
                }

                snapshot.AllMatchedDebtors = snapshot.AllMatchedDebtors
                    .OrderByDescending(x => x.UnpaidDays)
                    .ThenByDescending(x => x.NetBalanceBC)
                    .ToList();

                // Accounts out of cooldown come first, then older and larger debts, so a batch cut
                // off by the daily cap reaches them first.
                snapshot.SendableCandidates = snapshot.SendableCandidates
                    .OrderBy(x => x.IsInCooldown ? 1 : 0)
                    .ThenByDescending(x => x.UnpaidDays)
                    .ThenByDescending(x => x.NetBalanceBC)
                    .ToList();

                snapshot.MissingPhoneCandidates = snapshot.MissingPhoneCandidates
                    .OrderByDescending(x => x.NetBalanceBC)
                    .ToList();
            }

            return snapshot;
        }

        /// <summary>
        /// Builds case-insensitive template tokens. Account name fills both the account and
        /// customer tokens. The balance uses the app amount format with invariant culture. A blank
        /// payment label is replaced by a fixed Arabic fallback.
        /// </summary>
        public static Dictionary<string, string> BuildTemplateVariables(OverdueDebtorCandidate c)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [MelroliaWhatsAppTemplateService.TokenAccountName] = c.AccountName,
                [MelroliaWhatsAppTemplateService.TokenCustomerName] = c.AccountName,
                [MelroliaWhatsAppTemplateService.TokenBalanceBC] = c.NetBalanceBC.ToString(AppConstants.AmountFormatRule, CultureInfo.InvariantCulture),
                [MelroliaWhatsAppTemplateService.TokenUnpaidDays] = c.UnpaidDays.ToString(CultureInfo.InvariantCulture),
                [MelroliaWhatsAppTemplateService.TokenLastPaymentDate] = string.IsNullOrWhiteSpace(c.LastPaymentLabel)
                    ? "لا يوجد سجل دفع" : c.LastPaymentLabel
            };
        }

        /// <summary>
        /// Returns an empty string for a null candidate; otherwise renders the overdue-debtor
        /// template, optionally replaced by customTemplateOverride.
        /// </summary>
        public static string BuildMessage(OverdueDebtorCandidate c, string customTemplateOverride = null)
        {
            if (c == null) return string.Empty;
            return MelroliaWhatsAppTemplateService.Render(
                MelroliaWhatsAppTemplateService.KeyOverdueDebtor,
                BuildTemplateVariables(c),
                customTemplateOverride);
        }

        /// <summary>
        /// إرسال آلي دفعة واحدة عبر مزوّد مكتمل الإعداد مع تسجيل التشغيل.
        /// يراعي: delay بين الرسائل، daily cap، cooldown محجوز في قاعدة البيانات وقت القرار.
        /// يُرجع النتيجة بدون أي نافذة تأكيد.
        /// </summary>
        public static OverdueReminderOutcome SendAutomatedBatch(
            IEnumerable<OverdueDebtorCandidate> candidates,
            string triggerKind,
            int repeatDays,
            bool ignoreCooldownForManualSelection = false,
            string customTemplateOverride = null,
            Action<int, int, string> onProgress = null)
        {
            // A null candidate list is treated as empty and returns an outcome with zero counts
            // and no run log.
            List<OverdueDebtorCandidate> list = candidates?.ToList() ?? new List<OverdueDebtorCandidate>();
            var outcome = new OverdueReminderOutcome { TotalMatched = list.Count };
            if (list.Count == 0) return outcome;

            // تسجيل البدء: التشغيل اليدوي يستمر حتى لو تعذّر التسجيل، وغيره يتوقف.
            string startSyncError;
            // The log is written before sending. Its total is the candidate count, and its key
            // records the current minimum-days setting.
            long runId = InsertRunLog(
                RunKindOverdue,
                triggerKind ?? TriggerManual,
                $"overdue_debtors_min_days:{MinUnpaidDays()}{UiStrings.wp()}",
                "واتساب — تذكير مسترضين جماعي",
                list.Count,
                out startSyncError);

            // Only a Manual trigger continues without a log row. A null triggerKind is logged as
            // Manual but does not match here, so it stops like the other triggers.
            if (runId <= 0 && !string.Equals(triggerKind, TriggerManual, StringComparison.OrdinalIgnoreCase))
            {
                outcome.FirstError = startSyncError ?? string.Empty;
                return outcome;
            }

            int delayMs = BulkDelayMs();
            int dailyCap = BulkDailyCap();
            // Budget example: cap 250 with 240 already sent today leaves 10. If the count query
            // fails it reads 0, which leaves the full cap.
            int sentToday = SentTodayCount();
            int remainingBudget = Math.Max(0, dailyCap - sentToday);
            var sender = new WhatsAppShareService();
            Exception firstException = null;

            try
            {
                using (var db = new DatabaseAccess())
                {
                    for (int index = 0; index < list.Count; index++)
                    {
                        OverdueDebtorCandidate candidate = list[index];
                        // Progress is reported with a 1-based index before any skip check, so
                        // skipped candidates also advance the progress.
                        onProgress?.Invoke(index + 1, list.Count, candidate.AccountName);

                        if (candidate.IsOptedOut) { outcome.SkippedOptOut++; continue; }
                        // The phone is normalized again from RawPhone instead of trusting the
                        // snapshot flags.
                        if (!WhatsAppShareService.TryNormalizeValidPhone(candidate.RawPhone, out string normalized))
                        {
                            outcome.SkippedNoPhone++;
                            continue;
                        }
                        // Only successful sends use up the budget; failed sends do not. Once the
                        // budget is used up, every remaining candidate is counted as skipped for
                        // the daily cap.
                        if (outcome.Sent >= remainingBudget)
                        {
                            outcome.SkippedDailyCap++;
                            continue;
                        }

                        // The previous last-reminder time is kept so a failed send can put it
                        // back.
                        object compensatingCooldown = candidate.LastOverdueAt.HasValue ? (object)candidate.LastOverdueAt.Value : DBNull.Value;
                        // A manual selection can ignore the cooldown by claiming with 0 days;
                        // otherwise a negative repeatDays becomes 0.
                        int cooldownDays = ignoreCooldownForManualSelection ? 0 : Math.Max(0, repeatDays);

                        // The slot is claimed in the database before sending, so a concurrent run
                        // that already claimed it makes this account skip. A claim that throws
                        // still counts as claimed.
                        if (!TryClaimOverdueCooldownSlot(db, candidate.AccountId, cooldownDays))
                        {
                            outcome.SkippedCooldown++;
                            continue;
                        }

                        // The pause runs only before the second and later successful sends, and
                        // after the claim. It blocks the calling thread.
                        if (outcome.Sent > 0 && delayMs > 0)
                            Thread.Sleep(delayMs);

                        try
                        {
                            Dictionary<string, string> vars = BuildTemplateVariables(candidate);
                            string message = MelroliaWhatsAppTemplateService.Render(
                                MelroliaWhatsAppTemplateService.KeyOverdueDebtor,
                                vars,
                                customTemplateOverride);

                            // The same token dictionary used to render the message is passed to
                            // the sender along with the template key.
                            sender.ShareText(
                                normalized,
                                message,
                                false,
                                MelroliaWhatsAppTemplateService.KeyOverdueDebtor,
                                vars);

                            outcome.Sent++;
                            // The in-memory candidate is updated so a caller reusing it sees the
                            // new cooldown.
                            candidate.LastOverdueAt = DateTime.Now;
                            candidate.IsInCooldown = true;
                        }
                        catch (Exception ex)
                        {
                            // On failure the previous cooldown time, or NULL, is written back so
                            // the account is not held in cooldown by a message that was never
                            // sent.
                            RestoreOverdueCooldown(db, candidate.AccountId, compensatingCooldown);
                            outcome.Failed++;
                            if (firstException == null) firstException = ex;
                            // Only the first failure's message is kept; later failures only add to
                            // the count.
                            if (string.IsNullOrWhiteSpace(outcome.FirstError))
                                outcome.FirstError = MelroliaErrorHandling.ToUserFriendlyMessage(
                                    ex, "تعذّر إرسال رسالة تذكير واحدة إلى الواتساب.", MelroliaErrorCategory.Business);
                        }
                    }
                }

                // At most one exception is logged per batch: the first one, with the failure count
                // in the note.
                if (outcome.Failed > 0 && firstException != null)
                {
                    MelroliaErrorHandling.TryLogException(
                        firstException,
                        MelroliaErrorCategory.Business,
                        "WhatsApp.OverdueReminder",
                        null,
                        "تذكير مسترضين واتساب",
                        $"فشل {outcome.Failed}. أول خطأ: {outcome.FirstError}{UiStrings.eP()}",
                        null,
                        null,
                        null,
                        MelroliaErrorSeverity.Error);
                }
            }
            finally
            {
                // The finally block closes the log even when the database work throws. The run is
                // marked failed only when something failed and nothing was sent; for example 3
                // sent and 2 failed is marked a success.
                if (runId > 0)
                {
                    string finalStatus = outcome.Failed > 0 && outcome.Sent == 0
                        ? WhatsAppShareService.SyncStatusFailed
                        : WhatsAppShareService.SyncStatusSuccess;
                    FinishRunLog(runId, outcome, finalStatus, null);
                }
            }

            return outcome;
        }

        /// <summary>
        /// تسجيل الإرسال اليدوي الجماعي المحلي (بدون API) في نفس سجل الحملات.
        /// </summary>
        public static void RecordManualLocalQueueRun(IList<int> openedAccountIds, int skippedNoPhone, int skippedOptOut, string notes)
        {
            // A null or empty id list records nothing.
            if (openedAccountIds == null || openedAccountIds.Count == 0) return;
            string ignoredError;
            long runId = InsertRunLog(
                RunKindOverdue,
                TriggerManual,
                "manual_local_whatsapp_queue",
                "واتساب — مسترضون (مجموعة يدوية محلية)",
                openedAccountIds.Count,
                out ignoredError);

            var outcome = new OverdueReminderOutcome
            {
                TotalMatched = openedAccountIds.Count,
                OpenedLocal = openedAccountIds.Count,
                Sent = openedAccountIds.Count,
                SkippedNoPhone = skippedNoPhone,
                SkippedOptOut = skippedOptOut
            };

            // حتى لو تعذر إنشاء سجل التشغيل نسجّل التهدئة للعناصر التي فُتح واتساب لها فقط.
            try
            {
                using (var db = new DatabaseAccess())
                {
                    // Duplicate ids are stamped once.
                    foreach (int id in openedAccountIds.Distinct())
                    {
                        MarkPartyAttempt(db, id);
                        // Links the stamp to the run id, or to NULL when the log row was not
                        // created.
                        db.ExecuteNonQuery(
                            @"UPDATE
                            x_whatsapp_overdue_reminder_state
                            SET last_overdue_at = NOW(), last_campaign_run_id = @RunID, updated_at = NOW()
                               WHERE account_id = @AccountID",
                            new[]
                            {
                                new MySqlParameter("@RunID", MySqlDbType.Int32) { Value = runId > 0 ? (object)runId : DBNull.Value },
                                new MySqlParameter("@AccountID", MySqlDbType.Int32) { Value = id }
                            });
                    }
                }
            }
            catch { }

            // The run is closed with the status from UiStrings.JSp() and the caller's notes.
            if (runId > 0)
                FinishRunLog(runId, outcome, UiStrings.JSp(), notes);
        }

        /// <summary>
        /// تشغيل دوري (حدث/تشغيل يومي) — يحسب المؤهلين ويرسل آلياً بدون نافذة.
        /// ملاحظة أمان: الإرسال يتم لجهات تحمل رقم هاتف صالح؛ لا bypass لـ opt-out أو cooldown.
        /// </summary>
        public static OverdueReminderOutcome RunScheduledCycle(string triggerKind, out string blockedReason)
        {
            blockedReason = null;
            if (!CanSendAutomatically())
            {
                blockedReason = "لا يوجد مزوّد واتساب آلي مكتمل الإعداد — النظام لن يدّعي إرساله تلقائياً.";
                return new OverdueReminderOutcome();
            }

            int minDays = MinUnpaidDays();
            decimal minBal = MinBalanceBC();
            int repeatDays = RepeatDays();
            // Uses the stored settings and no parent filter, so the age filter always applies.
            OverdueDebtorSnapshot snapshot = LoadCandidates(minDays, minBal);
            // Scheduled runs never send to accounts in cooldown, opted out or without a valid
            // phone.
            List<OverdueDebtorCandidate> sendable = snapshot.SendableCandidates.Where(c => !c.IsInCooldown && !c.IsOptedOut && c.HasValidPhone).ToList();
            // When nobody can be sent to, a run is still logged with the skip counts. Any
            // log-insert error is returned through blockedReason.
            if (sendable.Count == 0)
            {
                // دوّن سجل التخطي حتى يظهر في الشاشة.
                long skippedRunId = InsertRunLog(RunKindOverdue, triggerKind ?? TriggerDaily,
                    $"overdue_debtors_min_days:{minDays}{UiStrings.wp()}",
                    "واتساب — تذكير مسترضين (لا يوجد مؤهلون للإرسال)", snapshot.AllMatchedDebtors.Count, out blockedReason);
                var skipped = new OverdueReminderOutcome
                {
                    TotalMatched = snapshot.AllMatchedDebtors.Count,
                    SkippedNoPhone = snapshot.MissingPhoneCandidates.Count,
                    SkippedOptOut = snapshot.OptedOutCount,
                    SkippedCooldown = snapshot.CooldownCount
                };
                if (skippedRunId > 0)
                    FinishRunLog(skippedRunId, skipped, WhatsAppShareService.SyncStatusSuccess,
                        "تم التشغيل لكن لا يوجد مؤهلون جاهزون للإرسال (كل مطابق تحت الشروط أو cooldown).");
                return skipped;
            }

            // Sends with the configured repeatDays and without ignoring the cooldown.
            return SendAutomatedBatch(sendable, triggerKind ?? TriggerDaily, repeatDays);
        }

        /// <summary>تسجيل/إلغاء تسجيل عدم رغبة جهة في رسائل واتساب.</summary>
        public static void SetPartyOptOut(int accountId, bool isOptedOut, string reason, int userId)
        {
            if (accountId <= 0) return;
            using (var db = new DatabaseAccess())
            {
                db.ExecuteNonQuery(
                    UiStrings.JSr(),
                    new[]
                    {
                        new MySqlParameter("@AccountID", MySqlDbType.Int32) { Value = accountId },
                        new MySqlParameter("@Optout", MySqlDbType.Byte) { Value = isOptedOut ? 1 : 0 },
                        new MySqlParameter("@Reason", MySqlDbType.VarChar) { Value = string.IsNullOrWhiteSpace(reason) ? (object)DBNull.Value : TruncateText(reason.Trim(), 240) },
                        new MySqlParameter("@UserID", MySqlDbType.Int32) { Value = userId > 0 ? (object)userId : DBNull.Value }
                    });
            }
        }

        /// <summary>
        /// Returns an empty table instead of throwing when the query fails.
        /// </summary>
        public static DataTable LoadOptedOutParties()
        {
            try
            {
                return new DatabaseAccess().GetData(UiStrings.JSs());
            }
            catch
            {
                return new DataTable();
            }
        }

        public static DataTable LoadCampaignRuns(int maxRows = 100)
        {
            // Row count is clamped to 10–500; for example 5 gives 10 and 1000 gives 500. Being a
            // clamped integer, it is concatenated into the query as invariant digits.
            int rows = Math.Max(10, Math.Min(500, maxRows));
            try
            {
                return new DatabaseAccess().GetData(
                    UiStrings.JST() + rows.ToString(CultureInfo.InvariantCulture) + UiStrings.axF());
            }
            catch
            {
                return new DataTable();
            }
        }

        /// <summary>
        /// Inserts a run-log row and returns its id, or -1 when the insert returns nothing or
        /// throws. On failure startSyncError explains why.
        /// </summary>
        internal static long InsertRunLog(
            string runKind,
            string triggerKind,
            string runKey,
            string notes,
            int sentCount,
            out string startSyncError)
        {
            startSyncError = null;
            // Daily and Startup runs get a per-day value of run kind, trigger and date, for
            // example OverdueDebtors:Daily:2024-05-01. Other triggers store NULL.
            string sentNote = string.Equals(triggerKind, TriggerDaily, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(triggerKind, TriggerStartup, StringComparison.OrdinalIgnoreCase)
                ? runKind + ":" + triggerKind + ":" + DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : null;

            try
            {
                var db = new DatabaseAccess();
                string sql = UiStrings.JSt();

                object value = db.ExecuteScalar(
                    sql,
                    new[]
                    {
                        new MySqlParameter("@RunKind", MySqlDbType.VarChar) { Value = runKind ?? RunKindOverdue },
                        new MySqlParameter("@TriggerKind", MySqlDbType.VarChar) { Value = triggerKind ?? TriggerManual },
                        new MySqlParameter("@RunKey", MySqlDbType.VarChar)
                        {
                            Value = string.IsNullOrWhiteSpace(runKey) ? (object)DBNull.Value : (object)TruncateText(runKey, 48)
                        },
                        new MySqlParameter("@ExecutedBy", MySqlDbType.VarChar)
                        {
                            Value = string.IsNullOrWhiteSpace(notes) ? (object)DBNull.Value : (object)TruncateText(notes, 190)
                        },
                        new MySqlParameter("@SentDate", MySqlDbType.VarChar)
                        {
                            Value = sentNote != null ? (object)sentNote : DBNull.Value
                        },
                        new MySqlParameter("@Provider", MySqlDbType.VarChar) { Value = WhatsAppShareService.GetEffectiveProviderMode() },
                        new MySqlParameter("@Machine", MySqlDbType.VarChar)
                        {
                            Value = CurrentMachineName()
                        },
                        new MySqlParameter("@UserID", MySqlDbType.Int32)
                        {
                            Value = CurrentUserIdOrNull()
                        },
                        new MySqlParameter("@Total", MySqlDbType.Int32) { Value = Math.Max(0, sentCount) }
                    });

                return value == null || value == DBNull.Value ? -1L : Convert.ToInt64(value);
            }
            catch (MySqlException ex) when (ex.Number == 1062)
            {
                startSyncError = "تعذر التسجيل أولياً في شريط المزامنة الرئيسي (قفل إسناد).";
                return -1L;
            }
            catch (Exception ex)
            {
                startSyncError = MelroliaErrorHandling.ToUserFriendlyMessage(ex,
                    "تعذر التسجيل في شريط المزامنة الرئيسي.", MelroliaErrorCategory.Database);
                return -1L;
            }
        }

        /// <summary>
        /// Closes a run-log row with status and counts. It does nothing for a non-positive id. A
        /// null outcome writes zeros. Errors are swallowed so closing a log cannot fail a run.
        /// </summary>
        internal static void FinishRunLog(
            long runId,
            OverdueReminderOutcome outcome,
            string status,
            string errorNotes)
        {
            if (runId <= 0) return;
            try
            {
                var db = new DatabaseAccess();
                string sql = UiStrings.JSx();

                db.ExecuteNonQuery(
                    sql,
                    new[]
                    {
                        new MySqlParameter("@Status", MySqlDbType.VarChar) { Value = status ?? WhatsAppShareService.SyncStatusSuccess },
                        new MySqlParameter("@Sent", MySqlDbType.Int32) { Value = outcome == null ? 0 : outcome.Sent },
                        new MySqlParameter(UiStrings.CyA(), MySqlDbType.Int32) { Value = outcome == null ? 0 : outcome.SkippedNoPhone },
                        new MySqlParameter(UiStrings.JSY(), MySqlDbType.Int32) { Value = outcome == null ? 0 : outcome.SkippedOptOut },
                        new MySqlParameter(UiStrings.JSy(), MySqlDbType.Int32) { Value = outcome == null ? 0 : outcome.SkippedCooldown },
                        new MySqlParameter("@Failed", MySqlDbType.Int32) { Value = outcome == null ? 0 : outcome.Failed },
                        new MySqlParameter("@Err", MySqlDbType.VarChar)
                        {
                            Value = outcome != null && !string.IsNullOrWhiteSpace(outcome.FirstError)
                                ? (object)TruncateText(outcome.FirstError, 480)
                                : DBNull.Value
                        },
                        new MySqlParameter("@Result", MySqlDbType.VarChar)
                        {
                            Value = string.IsNullOrWhiteSpace(errorNotes)
                                ? DBNull.Value
                                : (object)TruncateText(errorNotes, 280)
                        },
                        new MySqlParameter("@ID", MySqlDbType.Int64) { Value = runId }
                    });
            }
            catch { }
        }

        /// <summary>
        /// Returns 0 when the count query returns nothing or throws.
        /// </summary>
        internal static int SentTodayCount()
        {
            try
            {
                object value = new DatabaseAccess().ExecuteScalar(UiStrings.JSz());
                return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Has no error handling of its own; its callers here catch its exceptions.
        /// </summary>
        internal static void MarkPartyAttempt(DatabaseAccess db, int accountId)
        {
            db.ExecuteNonQuery(
                UiStrings.JsA(),
                new[] { new MySqlParameter("@AccountID", MySqlDbType.Int32) { Value = accountId } });
        }

        /// <summary>
        /// Claims the cooldown slot. It returns true only when the update changes exactly one row.
        /// It also returns true when the update throws, so a database error does not block sending.
        /// </summary>
        private static bool TryClaimOverdueCooldownSlot(DatabaseAccess db, int accountId, int repeatDays)
        {
            try
            {
                MarkPartyAttempt(db, accountId);
                int changed = db.ExecuteNonQuery(
                    UiStrings.Jsa(),
                    new[]
                    {
                        new MySqlParameter("@AccountID", MySqlDbType.Int32) { Value = accountId },
                        new MySqlParameter("@RepeatDays", MySqlDbType.Int32) { Value = repeatDays },
                        new MySqlParameter("@UserID", MySqlDbType.Int32) { Value = CurrentUserIdOrNull() }
                    });

                return changed == 1;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Puts back the previous last-reminder time, or NULL, after a failed send; errors are
        /// ignored.
        /// </summary>
        private static void RestoreOverdueCooldown(DatabaseAccess db, int accountId, object previousIso)
        {
            try
            {
                db.ExecuteNonQuery(
                    UiStrings.JsB(),
                    new[]
                    {
                        new MySqlParameter("@PrevLastOverdue", MySqlDbType.DateTime) { Value = previousIso ?? DBNull.Value },
                        new MySqlParameter("@AccountID", MySqlDbType.Int32) { Value = accountId }
                    });
            }
            catch { }
        }

        /// <summary>
        /// Returns the current user id, or DBNull when it is not positive or cannot be read, ready
        /// to use as a parameter value.
        /// </summary>
        internal static object CurrentUserIdOrNull()
        {
            try
            {
                int id = global::App.AppSettings2.Default.CurrentUserID;
                return id > 0 ? (object)id : DBNull.Value;
            }
            catch { return DBNull.Value; }
        }

        internal static object CurrentMachineName()
        {
            try { return Environment.MachineName; }
            catch { return DBNull.Value; }
        }

        /// <summary>
        /// Null or empty input gives an empty string; for example 300 characters with length 280
        /// keep the first 280.
        /// </summary>
        internal static string TruncateText(string value, int length)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            if (value.Length <= length) return value;
            return value.Substring(0, length);
        }

        /// <summary>
        /// Reminder state for one account as read by LoadPartyStates.
        /// </summary>
        internal sealed class PartyReminderState
        {
            public int AccountId;
            public DateTime? LastOverdueAt;
            public DateTime? LastCampaignAt;
            public bool IsOptedOut;
            public string OptOutReason;
        }

        /// <summary>
        /// تحميل حالة التذكير والعزوف لكل حساب على دفعات.
        /// </summary>
        internal static Dictionary<int, PartyReminderState> LoadPartyStates(
            DatabaseAccess db,
            List<int> accountIds)
        {
            var result = new Dictionary<int, PartyReminderState>();
            if (accountIds == null || accountIds.Count == 0)
                return result;

            try
            {
                for (int offset = 0; offset < accountIds.Count; offset += 800)
                {
                    string idList = string.Join(UiStrings.ld(), accountIds.Skip(offset).Take(800));
                    DataTable table = db.GetData(UiStrings.Jsb() + idList + UiStrings.mc());
                    if (table == null) continue;

                    foreach (DataRow row in table.Rows)
                    {
                        int accountId = Convert.ToInt32(row[UiStrings.ey()]);
                        result[accountId] = new PartyReminderState
                        {
                            AccountId = accountId,
                            LastOverdueAt = row[UiStrings.JsC()] != DBNull.Value
                                ? Convert.ToDateTime(row[UiStrings.JsC()])
                                : (DateTime?)null,
                            LastCampaignAt = row[UiStrings.Jsc()] != DBNull.Value
                                ? Convert.ToDateTime(row[UiStrings.Jsc()])
                                : (DateTime?)null,
                            IsOptedOut = row[UiStrings.JsD()] != DBNull.Value && Convert.ToInt32(row[UiStrings.JsD()]) == 1,
                            OptOutReason = Convert.ToString(row[UiStrings.EHU()]) ?? string.Empty
                        };
                    }
                }
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Per-account balance and debt-age values used inside LoadCandidates before they are
        /// merged into a candidate.
        /// </summary>
        private sealed class DebtorBalanceSnapshot
        {
            public decimal NetBalance;
            public DateTime? LastPaymentDate;
            public DateTime? EffectiveDebtStartDate;
            public int UnpaidDays;
            public string LastPaymentLabel;
        }
    }
}
