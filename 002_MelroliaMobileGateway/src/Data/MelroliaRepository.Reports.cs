/*
 * Builds the debts report from the party accounts returned by GetQuickPartyAccountsAsync,
 * splitting non-zero balances into receivables (positive) and payables (negative). Totals and
 * counts are accumulated over every fetched account before the kind filter is applied, so they do
 * not depend on which kind was requested. Only the item list is filtered and then sorted.
 */
using MySqlConnector;
using Melrolia.MobileGateway.Models;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    /// <summary>
    /// تقرير الديون والذمم: يجمع أرصدة حسابات الأطراف ويقسّمها إلى ذمم مدينة
    /// (ما لنا على الزبائن) وذمم دائنة (ما علينا للموردين)، مع إجماليات كل فئة.
    /// </summary>
    public async Task<DebtsReportResponse> GetDebtsReportAsync(string? kind, string? search, int limit, CancellationToken ct)
    {
        // The limit is clamped to 50..500, so 10 becomes 50 and 1000 becomes 500. All party kinds
        // are fetched here, and filtering by kind happens below.
        var accounts = await GetQuickPartyAccountsAsync(
            kind: null,
            search: search,
            limit: Math.Clamp(limit, 50, 500),
            ct: ct);

        decimal receivablesTotal = 0;
        int receivablesCount = 0;
        decimal payablesTotal = 0;
        int payablesCount = 0;
        int exceededCount = 0;

        var items = new List<DebtAccountItemDto>();
        var normalizedKind = (kind ?? "all").Trim().ToLowerInvariant();

        foreach (var account in accounts)
        {
            // Balances under 0.01 in absolute value are treated as settled and are left out of
            // both the totals and the items.
            if (Math.Abs(account.CurrentBalance) < 0.01m)
            {
                continue;
            }

            var isDebit = account.CurrentBalance > 0; // مدين = لنا على طرف (ذمة مدينة)
            var amount = Math.Abs(account.CurrentBalance);
            // Only receivables can exceed a limit, and a CreditLimit of 0 or less means no limit.
            // For example, a balance of 1200 with a limit of 1000 is exceeded.
            var exceededCreditLimit = isDebit && account.CreditLimit > 0 && amount > account.CreditLimit;

            if (isDebit)
            {
                receivablesTotal += amount;
                receivablesCount++;
                if (exceededCreditLimit) exceededCount++;
            }
            else
            {
                payablesTotal += amount;
                payablesCount++;
            }

            // Unrecognised kind values, including "all", filter nothing.
            if (normalizedKind == "receivables" && !isDebit) continue;
            if (normalizedKind == "payables" && isDebit) continue;
            if (normalizedKind == "customers" && account.PartyKind != "customer") continue;
            if (normalizedKind == "suppliers" && account.PartyKind != "supplier") continue;

            items.Add(new DebtAccountItemDto(
                AccountId: account.AccountId,
                AccountCode: account.AccountCode,
                AccountName: account.AccountName,
                PartyKindLabel: account.PartyKindLabel,
                Phone: account.Phone,
                Address: account.Address,
                Balance: amount,
                IsDebit: isDebit,
                CreditLimit: account.CreditLimit,
                ExceededCreditLimit: exceededCreditLimit,
                LastActivityDate: null));
        }

        // Accounts over their limit come first, then larger balances.
        var ordered = items
            .OrderByDescending(x => x.ExceededCreditLimit)
            .ThenByDescending(x => x.Balance)
            .ToList();

        // NetPosition is receivables minus payables, so 1500 and 400 give 1100.
        return new DebtsReportResponse(
            TotalReceivables: RoundToMoney(receivablesTotal),
            ReceivablesCount: receivablesCount,
            TotalPayables: RoundToMoney(payablesTotal),
            PayablesCount: payablesCount,
            NetPosition: RoundToMoney(receivablesTotal - payablesTotal),
            ExceededLimitCount: exceededCount,
            Items: ordered);
    }
}
