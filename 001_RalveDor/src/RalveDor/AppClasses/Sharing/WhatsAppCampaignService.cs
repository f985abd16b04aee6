/*
 * Builds audiences for WhatsApp promotional campaigns from the account tree and sales invoices,
 * renders each message from a template, and either sends it through WhatsAppShareService or
 * records a run whose chats were opened locally. LoadCustomerParentGroups feeds a group picker.
 * BuildAudiencePreview filters customer accounts by segment, opt-out state and phone validity, and
 * returns the eligible rows with exclusion counts. The caller passes those rows and counts to
 * SendCampaignAutomated, or to RecordLocalQueueCampaignRun after a local queue. Both log the run
 * through OverdueReceivablesReminderService and stamp each reached account through
 * MarkCampaignSent. Pacing and the daily cap also come from that service.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using RalveDor.Classes;
using RalveDor.Constants;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.Sharing
{
    /// <summary>
    /// One entry in the parent-group picker; AccountId 0 is the "all groups" choice, which
    /// BuildAudiencePreview treats as no group filter.
    /// </summary>
    public sealed class CustomerParentGroupOption
    {
        public int AccountId { get; set; }
        public string Display { get; set; } = string.Empty;
    }

    /// <summary>
    /// One candidate recipient; IsSelected starts true, so every eligible row is selected until the
    /// caller clears it.
    /// </summary>
    public sealed class CampaignRecipientRow
    {
        public int AccountId { get; set; }
        public string AccountCode { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public string ParentDisplay { get; set; } = string.Empty;
        public string RawPhone { get; set; } = string.Empty;
        public string NormalizedPhone { get; set; } = string.Empty;
        /// <summary>
        /// Recomputed on each read from NormalizedPhone, so it follows any change to that property.
        /// </summary>
        public string PhoneDisplay => InternationalPhoneNumber.ToDisplay(NormalizedPhone);
        public bool IsSelected { get; set; } = true;
        public DateTime? LastSaleDate { get; set; }
        public int? DaysSinceLastSale { get; set; }
        public int SalesInvoicesCount { get; set; }
        public decimal TotalSalesAmountBC { get; set; }
        public DateTime? LastCampaignAt { get; set; }

        public string ActivityLabel
        {
            get
            {
                // With no sale date the label says the customer never bought. Otherwise it joins
                // the localized prefix, the date in invariant yyyy-MM-dd form, the day count (0
                // when DaysSinceLastSale is null) and the suffix.
                if (!LastSaleDate.HasValue) return LocalizationHelper.GetString("DormantNeverSold");
                return LocalizationHelper.GetString("DormantLastSale") + LastSaleDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    + LocalizationHelper.GetString("DormantDaysAgo") + (DaysSinceLastSale ?? 0) + LocalizationHelper.GetString("DormantDaysSuffix");
            }
        }
    }

    /// <summary>
    /// TotalSegmentCustomers counts every account that passed the segment test, so before any
    /// top-count trimming it equals the eligible rows plus both exclusion counts.
    /// </summary>
    public sealed class CampaignAudiencePreview
    {
        public CampaignSegmentKind Segment { get; set; }
        public int TotalSegmentCustomers { get; set; }
        public int ExcludedMissingPhoneCount { get; set; }
        public int ExcludedOptOutCount { get; set; }
        public List<CampaignRecipientRow> EligibleRecipients { get; set; } = new List<CampaignRecipientRow>();
    }

    /// <summary>
    /// Segmented WhatsApp promo/offer campaigns (local wa.me or fully automated provider).
    /// </summary>
    public static class WhatsAppCampaignService
    {
        /// <summary>
        /// Run kind written to the run log by both send paths.
        /// </summary>
        public const string RunKindPromo = "PromoOffer";

        private const string RunChannel = "WhatsApp";

        public static List<CustomerParentGroupOption> LoadCustomerParentGroups()
        {
            // The "all groups" option is added before the try, so it is returned even when loading
            // fails.
            var options = new List<CustomerParentGroupOption>
            {
                new CustomerParentGroupOption { AccountId = 0, Display = LocalizationHelper.GetString("CampaignAllParentGroups") }
            };

            try
            {
                using (var db = new DatabaseAccess())
                {
                    var cache = ProjectReports.AccountTreeHelper.LoadAccounts(db);
                    var customerIndicators = ProjectReports.AccountTreeHelper.LoadProfileParentIds();
                    var parentIds = new HashSet<int>();
                    foreach (var acc in cache.Values)
                    {
                        // Collects the parents of non-main customer accounts as judged by
                        // IsExcludedAccount; the HashSet keeps each parent once, however many
                        // customers share it.
                        if (!acc.IsMainAccount && acc.AccountId > 0
                            && ProjectReports.AccountTreeHelper.IsExcludedAccount(acc, cache, customerIndicators)
                            && acc.ParentAccountId > 0)
                        {
                            parentIds.Add(acc.ParentAccountId);
                        }
                    }

                    foreach (int pid in parentIds)
                    {
                        // A parent id that is not in the dictionary produces no option.
                        if (!cache.TryGetValue(pid, out var parent) || parent == null)
                            continue;
                        options.Add(new CustomerParentGroupOption
                        {
                            AccountId = pid,
                            Display = parent.AccountCode + " - " + parent.AccountName
                        });
                    }
                }
            }
            catch
            {
                // يُعرض الخيار الأول فقط عند الخطأ
            }

            // Sorting puts the id-0 option first, then orders the rest by display text, ignoring
            // case.
            return options.OrderBy(x => x.AccountId == 0 ? 0 : 1).ThenBy(x => x.Display, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static CampaignAudiencePreview BuildAudiencePreview(
            CampaignSegmentKind segment,
            int dormantDays = 60,
            int parentAccountId = 0,
            int topCount = 100)
        {
            var result = new CampaignAudiencePreview { Segment = segment };
            // A dormancy threshold below 1 is raised to 1.
            int days = Math.Max(1, dormantDays);
            DateTime today = DateTime.Today;

            using (var db = new DatabaseAccess())
            {
                var cache = ProjectReports.AccountTreeHelper.LoadAccounts(db);
                // With no accounts loaded, the preview comes back with zero counts and no
                // recipients.
                if (cache.Count == 0)
                    return result;

                var customerIndicators = ProjectReports.AccountTreeHelper.LoadProfileParentIds();

                var accounts = new List<ProjectReports.AccountTreeHelper.AccountRecord>();
                foreach (var acc in cache.Values)
                {
                    if (acc.IsMainAccount || acc.AccountId <= 0) continue;
                    // A CustomerParentGroup with a positive parent keeps any non-main account
                    // under that parent, with no customer test. Any other segment, including a
                    // parent-group request with id 0, keeps only accounts IsExcludedAccount
                    // accepts.
                    if (segment == CampaignSegmentKind.CustomerParentGroup && parentAccountId > 0)
                    {
                        if (!ProjectReports.AccountTreeHelper.IsDescendantOf(acc, parentAccountId, cache))
                            continue;
                    }
                    else
                    {
                        if (!ProjectReports.AccountTreeHelper.IsExcludedAccount(acc, cache, customerIndicators))
                            continue;
                    }

                    accounts.Add(acc);
                }

                if (accounts.Count == 0)
                    return result;

                // Sales totals and opt-out states are each fetched once, in bulk, for the whole
                // filtered list, instead of per account.
                var salesByAccount = LoadSalesStatistics(
                    db,
                    accounts.Select(a => a.AccountId).ToList());
                var optOutByAccount = OverdueReceivablesReminderService.LoadPartyStates(
                    db,
                    accounts.Select(a => a.AccountId).ToList());

                var rows = new List<CampaignRecipientRow>();
                foreach (var acc in accounts)
                {
                    salesByAccount.TryGetValue(acc.AccountId, out var sales);
                    DateTime? lastSale = sales?.LastSaleDate;
                    // Counts whole days between today and the sale date; a sale dated in the
                    // future is clamped to 0.
                    int? daysSince = lastSale.HasValue
                        ? Math.Max(0, (int)(today - lastSale.Value.Date).TotalDays)
                        : (int?)null;

                    if (segment == CampaignSegmentKind.DormantCustomers)
                    {
                        // Example with days = 60: a last sale 75 days ago is kept, one 30 days ago
                        // is dropped, and an account that never sold is kept.
                        if (daysSince.HasValue && daysSince.Value < days)
                            continue;
                    }
                    else if (segment == CampaignSegmentKind.TopActiveCustomers)
                    {
                        // Top customers need at least one matching invoice; accounts absent from
                        // the sales map are dropped.
                        if (sales == null || sales.InvoicesCount <= 0)
                            continue;
                    }

                    // Counted before the opt-out and phone checks, so excluded accounts still add
                    // to the segment total.
                    result.TotalSegmentCustomers++;
                    optOutByAccount.TryGetValue(acc.AccountId, out var optOut);
                    if (optOut != null && optOut.IsOptedOut)
                    {
                        result.ExcludedOptOutCount++;
                        continue;
                    }

                    // A missing or invalid phone is counted under ExcludedMissingPhoneCount; only
                    // numbers that normalize become recipients.
                    if (!WhatsAppShareService.TryNormalizeValidPhone(acc.Phone, out string normalizedPhone))
                    {
                        result.ExcludedMissingPhoneCount++;
                        continue;
                    }

                    rows.Add(new CampaignRecipientRow
                    {
                        IsSelected = true,
                        AccountId = acc.AccountId,
                        AccountCode = acc.AccountCode,
                        AccountName = acc.AccountName,
                        ParentDisplay = ProjectReports.AccountTreeHelper.BuildAccountDisplay(acc.ParentAccountId, cache),
                        RawPhone = acc.Phone,
                        NormalizedPhone = normalizedPhone,
                        LastSaleDate = lastSale,
                        DaysSinceLastSale = daysSince,
                        SalesInvoicesCount = sales?.InvoicesCount ?? 0,
                        TotalSalesAmountBC = sales?.TotalSalesBC ?? 0m,
                        LastCampaignAt = optOut?.LastCampaignAt
                    });
                }

                if (segment == CampaignSegmentKind.TopActiveCustomers)
                {
                    // Ranks by sales total, then invoice count, and keeps max(1, topCount) rows.
                    // TotalSegmentCustomers and the exclusion counts are not reduced by this trim.
                    rows = rows
                        .OrderByDescending(x => x.TotalSalesAmountBC)
                        .ThenByDescending(x => x.SalesInvoicesCount)
                        .Take(Math.Max(1, topCount))
                        .ToList();
                }
                else if (segment == CampaignSegmentKind.DormantCustomers)
                {
                    // A customer who never sold is ranked as 999999 days idle, so never-sold
                    // accounts come first, then the longest gaps, with ties broken by code.
                    rows = rows
                        .OrderByDescending(x => x.DaysSinceLastSale ?? 999999)
                        .ThenBy(x => x.AccountCode, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }
                else
                {
                    // All other segments are ordered by account code, ignoring case.
                    rows = rows.OrderBy(x => x.AccountCode, StringComparer.OrdinalIgnoreCase).ToList();
                }

                result.EligibleRecipients = rows;
            }

            return result;
        }

        public static System.Collections.Generic.Dictionary<string, string> BuildOfferVariables(string partyName, string offerBodyText)
        {
            // Keys match case-insensitively; the party-name and customer-name placeholders both
            // get the same name, and the offer body is trimmed.
            return new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [MelroliaWhatsAppTemplatePlaceholders.PartyName] = partyName ?? string.Empty,
                [MelroliaWhatsAppTemplatePlaceholders.CustomerName] = partyName ?? string.Empty,
                [MelroliaWhatsAppTemplatePlaceholders.OfferBody] = (offerBodyText ?? string.Empty).Trim()
            };
        }

        /// <summary>
        /// Renders the same variables the automated send uses, so a preview built this way matches
        /// a sent message for the same name and body.
        /// </summary>
        public static string RenderCampaignMessage(string partyName, string offerBodyText, string customFullTemplate = null)
        {
            var variables = BuildOfferVariables(partyName, offerBodyText);
            return MelroliaWhatsAppTemplateService.Render(
                MelroliaWhatsAppTemplateService.KeyPromoOffer,
                variables,
                customFullTemplate);
        }

        public static OverdueReminderOutcome SendCampaignAutomated(
            IList<CampaignRecipientRow> recipients,
            CampaignSegmentKind segment,
            string campaignTitle,
            string offerBodyText,
            string customFullTemplate,
            string attachmentPath,
            int excludedNoPhone,
            int excludedOptOut,
            Action<int, int, string> onProgress = null)
        {
            // Null recipients are treated as an empty list; the copy keeps a fixed count for the
            // loop while still sharing the caller's row objects.
            var rows = (recipients ?? new List<CampaignRecipientRow>()).ToList();
            // TotalMatched adds back the counts excluded during preview, so the run log reports
            // the whole segment.
            var outcome = new OverdueReminderOutcome
            {
                TotalMatched = rows.Count + excludedNoPhone + excludedOptOut,
                SkippedNoPhone = excludedNoPhone,
                SkippedOptOut = excludedOptOut
            };

            // With nothing to send, no run log row is written.
            if (rows.Count == 0)
                return outcome;

            // The attachment is checked once, before the loop; a file removed mid-run is still
            // passed to Share.
            bool hasAttachment = !string.IsNullOrWhiteSpace(attachmentPath) && File.Exists(attachmentPath);
            // The run is logged before any message goes out, so a crash mid-send still leaves a
            // run row; only a positive id is finished later.
            long runId = OverdueReceivablesReminderService.InsertRunLog(
                RunKindPromo,
                RunChannel,
                segment.ToString(),
                string.IsNullOrWhiteSpace(campaignTitle) ? LocalizationHelper.GetString("CampaignTitlePlaceholder") : campaignTitle.Trim(),
                outcome.TotalMatched,
                out _);

            int delayMs = OverdueReceivablesReminderService.BulkDelayMs();
            int dailyCap = OverdueReceivablesReminderService.BulkDailyCap();
            int alreadyToday = OverdueReceivablesReminderService.SentTodayCount();
            // Example: cap 200 with 180 already sent today leaves 20, so after 20 successes every
            // further recipient counts as SkippedDailyCap.
            int remainingToday = Math.Max(0, dailyCap - alreadyToday);

            var shareService = new WhatsAppShareService();
            Exception firstException = null;
            try
            {
                using (var db = new DatabaseAccess())
                {
                    for (int i = 0; i < rows.Count; i++)
                    {
                        var recipient = rows[i];
                        // Progress is 1-based and is reported before the checks, so skipped
                        // recipients still advance it.
                        onProgress?.Invoke(i + 1, rows.Count, recipient.AccountName);

                        // The phone is normalized again from RawPhone; failures here add to
                        // SkippedNoPhone on top of the preview's excluded count.
                        if (!WhatsAppShareService.TryNormalizeValidPhone(recipient.RawPhone, out string phone))
                        {
                            outcome.SkippedNoPhone++;
                            continue;
                        }

                        // Once the cap is reached the loop continues, so each remaining recipient
                        // is still counted as skipped.
                        if (outcome.Sent >= remainingToday)
                        {
                            outcome.SkippedDailyCap++;
                            continue;
                        }

                        // The pause only applies after at least one success, so the first message
                        // and runs of failures before it are not delayed.
                        if (outcome.Sent > 0 && delayMs > 0)
                            System.Threading.Thread.Sleep(delayMs);

                        try
                        {
                            // The message is rendered per recipient so each one carries that
                            // account's name.
                            var variables = BuildOfferVariables(recipient.AccountName, offerBodyText);
                            string message = MelroliaWhatsAppTemplateService.Render(
                                MelroliaWhatsAppTemplateService.KeyPromoOffer,
                                variables,
                                customFullTemplate);

                            if (hasAttachment)
                            {
                                shareService.Share(
                                    phone,
                                    message,
                                    attachmentPath,
                                    false,
                                    MelroliaWhatsAppTemplateService.KeyPromoOffer,
                                    variables);
                            }
                            else
                            {
                                shareService.ShareText(
                                    phone,
                                    message,
                                    false,
                                    MelroliaWhatsAppTemplateService.KeyPromoOffer,
                                    variables);
                            }

                            // Sent and the row's LastCampaignAt are updated only after the share
                            // call returns without throwing; MarkCampaignSent catches its own
                            // errors, so a logging failure cannot turn a send into a failure.
                            outcome.Sent++;
                            recipient.LastCampaignAt = DateTime.Now;
                            MarkCampaignSent(db, recipient.AccountId);
                        }
                        catch (Exception ex)
                        {
                            // One recipient's exception is counted and the loop moves on. The
                            // first exception is kept for logging, and its user-friendly text
                            // becomes FirstError.
                            outcome.Failed++;
                            if (firstException == null)
                                firstException = ex;
                            if (string.IsNullOrWhiteSpace(outcome.FirstError))
                            {
                                outcome.FirstError = MelroliaErrorHandling.ToUserFriendlyMessage(
                                    ex,
                                    LocalizationHelper.GetString("WhatsAppCampaignErrCategory"),
                                    MelroliaErrorCategory.Business);
                            }
                        }
                    }
                }

                // Writes one summary log entry per run rather than one per failure.
                if (outcome.Failed > 0 && firstException != null)
                {
                    MelroliaErrorHandling.TryLogException(
                        firstException,
                        MelroliaErrorCategory.Business,
                        nameof(WhatsAppCampaignService),
                        null,
                        nameof(SendCampaignAutomated),
                        LocalizationHelper.GetString("WhatsAppCampaignErrCompleted") + outcome.Failed + LocalizationHelper.GetString("WhatsAppCampaignErrorsSuffix") + outcome.FirstError + LocalizationHelper.GetString("WhatsAppCampaignVerifyLog"),
                        null,
                        null,
                        null,
                        MelroliaErrorSeverity.Error);
                }
            }
            finally
            {
                if (runId > 0L)
                {
                    // Runs in finally, so the run is closed even if the database connection or
                    // loop throws. It is "Failed" only when nothing was sent: 3 sent and 2 failed
                    // is "Completed".
                    string status = outcome.Failed > 0 && outcome.Sent == 0 ? "Failed" : "Completed";
                    OverdueReceivablesReminderService.FinishRunLog(runId, outcome, status, null);
                }
            }

            return outcome;
        }

        public static void RecordLocalQueueCampaignRun(
            CampaignSegmentKind segment,
            string campaignTitle,
            IList<int> openedAccountIds,
            int excludedNoPhone,
            int excludedOptOut)
        {
            // Nothing is logged when no chats were opened.
            if (openedAccountIds == null || openedAccountIds.Count == 0)
                return;

            long runId = OverdueReceivablesReminderService.InsertRunLog(
                RunKindPromo,
                RunChannel,
                segment.ToString(),
                string.IsNullOrWhiteSpace(campaignTitle) ? LocalizationHelper.GetString("CampaignTitleLocalQueue") : campaignTitle.Trim(),
                openedAccountIds.Count + excludedNoPhone + excludedOptOut,
                out _);

            // In the local queue each opened chat counts as both sent and opened locally, since
            // delivery is not observed here.
            var outcome = new OverdueReminderOutcome
            {
                TotalMatched = openedAccountIds.Count + excludedNoPhone + excludedOptOut,
                Sent = openedAccountIds.Count,
                OpenedLocal = openedAccountIds.Count,
                SkippedNoPhone = excludedNoPhone,
                SkippedOptOut = excludedOptOut
            };

            try
            {
                using (var db = new DatabaseAccess())
                {
                    // Distinct stamps each account once even if it was opened twice. A database
                    // error stops the stamping but still lets the run log finish.
                    foreach (int accountId in openedAccountIds.Distinct())
                        MarkCampaignSent(db, accountId);
                }
            }
            catch
            {
                // المعاينة المحلية لا يجب أن تفشل بسبب ربط السجلات
            }

            if (runId > 0L)
                OverdueReceivablesReminderService.FinishRunLog(runId, outcome, "OpenedLocal", "Opened via local WhatsApp queue");
        }

        private static void MarkCampaignSent(DatabaseAccess db, int accountId)
        {
            // Non-positive ids are ignored.
            if (accountId <= 0)
                return;

            try
            {
                OverdueReceivablesReminderService.MarkPartyAttempt(db, accountId);
                DateTime now = DateTime.Now;
                // A new row is inserted opted in with the timestamp; an existing row only gets
                // LastCampaignAt updated, so its OptInPromos value is left as is. Two parameters
                // carry the same time because the statement names it twice.
                db.ExecuteNonQuery(
                    @"INSERT INTO whatsapp_promo_preferences_tbl (AccountId, OptInPromos, LastCampaignAt)
                      VALUES (@AccountId, 1, @At)
                      ON DUPLICATE KEY UPDATE LastCampaignAt = @At2",
                    new MySqlParameter(OverdueReceivablesReminderService.AccountIdParameterName, MySqlDbType.Int32)
                    {
                        Value = accountId
                    },
                    new MySqlParameter("@At", MySqlDbType.DateTime)
                    {
                        Value = now
                    },
                    new MySqlParameter("@At2", MySqlDbType.DateTime)
                    {
                        Value = now
                    });
            }
            catch
            {
                // الإرسال لا يجب أن يفشل بسبب ربط السجلات
            }
        }

        /// <summary>
        /// Returns summaries only for accounts with matching invoice rows; callers read a missing
        /// entry as no sales.
        /// </summary>
        private static Dictionary<int, SalesSummary> LoadSalesStatistics(DatabaseAccess db, List<int> accountIds)
        {
            var result = new Dictionary<int, SalesSummary>();
            if (accountIds == null || accountIds.Count == 0)
                return result;

            const int chunkSize = 800;
            // The ids are queried in chunks of 800. Example: 1,900 ids run three queries of 800,
            // 800 and 300.
            for (int offset = 0; offset < accountIds.Count; offset += chunkSize)
            {
                string idsCsv = string.Join(",", accountIds.Skip(offset).Take(chunkSize));
                DataTable dt = db.GetData(
                    "SELECT CustomerId, MAX(Vdate) AS LastSaleDate, COUNT(*) AS InvoicesCount, COALESCE(SUM(NetBC), 0) AS TotalSalesBC " +
                    "FROM fn_tran_master_tbl WHERE Active = 1 AND BillType = 2 AND CustomerId IN (" + idsCsv + ") GROUP BY CustomerId",
                    null);

                // A chunk whose query returns no table is skipped, and the other chunks still
                // load.
                if (dt == null)
                    continue;

                foreach (DataRow row in dt.Rows)
                {
                    if (row["CustomerId"] == DBNull.Value)
                        continue;

                    int id = Convert.ToInt32(row["CustomerId"]);
                    result[id] = new SalesSummary
                    {
                        LastSaleDate = row["LastSaleDate"] != DBNull.Value
                            ? (DateTime?)Convert.ToDateTime(row["LastSaleDate"]).Date
                            : null,
                        InvoicesCount = Convert.ToInt32(row["InvoicesCount"]),
                        TotalSalesBC = Convert.ToDecimal(row["TotalSalesBC"])
                    };
                }
            }

            return result;
        }

        /// <summary>
        /// Per-customer aggregate read by BuildAudiencePreview for dormancy, activity ranking and
        /// row totals.
        /// </summary>
        private sealed class SalesSummary
        {
            public DateTime? LastSaleDate;
            public int InvoicesCount;
            public decimal TotalSalesBC;
        }
    }
}
