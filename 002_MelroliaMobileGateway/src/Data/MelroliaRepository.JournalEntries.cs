/*
 * Supplies journal-entry data for the gateway: the lookup lists a journal form needs, a filtered
 * list of entry headers with per-entry action flags, and the checks run on a manual journal before
 * it is saved. GetJournalLookupsAsync gathers the company summary, permissions, accounts, user
 * defaults, cost centers and currencies into one response. GetJournalEntriesAsync builds a dynamic
 * WHERE over regs_h, totals the joined lines, and passes each row through
 * EvaluateJournalEntryCapabilities and ResolveRegHeadTypeName.
 * ValidateAndPrepareManualJournalLines and EnsureNoManualInventoryAccountAsync check request
 * lines; the latter runs inside a caller's open connection and transaction.
 */
using System.Data;
using System.Text;
using MySqlConnector;
using Melrolia.MobileGateway.Models;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    public async Task<JournalLookupsResponse> GetJournalLookupsAsync(SessionUser user, CancellationToken ct)
    {
        // Company, permission and account reads complete before this method opens its own
        // connection below.
        var company = await GetCompanySummaryAsync(ct);
        var perms = await GetEffectivePermissionsAsync(user, ct);
        var accPage = await AccountsAsync(null, 1, 3500, false, ct, "sub", false);

        await using var c = Connection();
        await c.OpenAsync(ct);

        // The second item of the user defaults is used twice: to load cost centers and as the last
        // field of the response.
        var userDefaults = await ReadUserDefaultsInternalAsync(c, null, user.Id, ct);
        var costCenters = await LoadCostCentersInternalAsync(c, userDefaults.Item2, ct);

        var currencies = new List<CurrencyLookupDto>();
        try
        {
            // The IFNULL defaults keep every selected column non-null so the typed getters below
            // never meet DBNull. Base currencies sort first, then by id.
            await using var curCmd = new MySqlCommand("SELECT CurrencyID, IFNULL(CurrencyName, ''), IFNULL(CurrencyCode, 'IQD'), IFNULL(ExchangeRate, 1), IFNULL(IsBase, 0) FROM currencies ORDER BY IsBase DESC, CurrencyID ASC", c);
            await using var r = await curCmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                int cid = r.GetInt32(0);
                string cname = r.GetString(1).Trim();
                string code = r.GetString(2).Trim();
                decimal rate = r.GetDecimal(3);
                // A row counts as base when its own flag is set or its id equals the company's
                // base currency, so more than one row can be flagged.
                bool isBase = ToBool(r.GetValue(4)) || (cid == company.BaseCurrencyId);
                // Blank names get a fixed default name and non-positive rates become 1, e.g. a
                // stored rate of 0 is returned as 1.0.
                currencies.Add(new CurrencyLookupDto(
                    cid,
                    string.IsNullOrWhiteSpace(cname) ? "دينار عراقي" : cname,
                    code,
                    rate <= 0 ? 1.0m : rate,
                    isBase
                ));
            }
        }
        catch { }
        
        // If the table is empty, or reading failed and the error was discarded by the catch, a
        // single base entry built from the company summary with rate 1 is returned, so the list is
        // never empty.
        if (currencies.Count == 0)
        {
            currencies.Add(new CurrencyLookupDto(company.BaseCurrencyId, company.CurrencyName, "IQD", 1.0m, true));
        }

        return new JournalLookupsResponse(
            company.ActiveFiscalYearId,
            company.ActiveFiscalYearName,
            accPage.Items,
            costCenters,
            currencies,
            perms,
            userDefaults.Item2);
    }

    /// <summary>
    /// Checks run in a fixed order and the first match returns: closed entry, closed fiscal year,
    /// then posted or system-generated. Each of these blocks all three actions with its own
    /// message, and permissions are consulted only after all three pass.
    /// </summary>
    private static (bool CanEdit, bool CanDelete, bool CanPost, string? ErrorMessage) EvaluateJournalEntryCapabilities(string status, bool isClosed, bool isFiscalYearClosed, string? sourceDocType, EffectivePermissionsDto perms)
    {
        var st = (status ?? "").Trim();
        var src = (sourceDocType ?? "").Trim();

        if (isClosed || string.Equals(st, "مقفل", StringComparison.OrdinalIgnoreCase))
        {
            return (false, false, false, "القيد مقفل نهائياً ولا يمكن تعديله أو حذفه.");
        }

        if (isFiscalYearClosed)
        {
            return (false, false, false, "السنة المالية الخاصة بهذا القيد مقفلة.");
        }

        // An entry is treated as system-generated when its status is the posted literal or when it
        // has any non-blank source type other than ManualJournal. A blank source type never
        // triggers this branch on its own.
        bool isSystemGenerated = string.Equals(st, "مرحل", StringComparison.OrdinalIgnoreCase) ||
                                 (!string.IsNullOrWhiteSpace(src) && !string.Equals(src, "ManualJournal", StringComparison.OrdinalIgnoreCase));
        if (isSystemGenerated)
        {
            return (false, false, false, "هذا القيد مرحّل آلياً من مستند مالي (فاتورة / سند / مخزون)؛ يُعدّل من شاشته الأصلية فقط.");
        }

        bool canEdit = perms.CanEditJournal;
        bool canDelete = perms.CanDeleteJournal;
        // Posting also requires the temporary status, while edit and delete follow permissions
        // alone. The message reports only a missing edit right, e.g. delete allowed but edit
        // denied gives (false, true, canPost, message).
        bool canPost = string.Equals(st, "مؤقت", StringComparison.OrdinalIgnoreCase) && perms.CanPostJournal;

        string? msg = null;
        if (!canEdit)
        {
            msg = "ليست لديك صلاحية تعديل القيود المحاسبية.";
        }
        return (canEdit, canDelete, canPost, msg);
    }

    private static string ResolveRegHeadTypeName(int regHeadType, string? sourceDocType)
    {
        // ManualJournal sources and type 2 both get the journal-entry name before the switch is
        // reached; any code not listed gets the generic name.
        if (string.Equals(sourceDocType, "ManualJournal", StringComparison.OrdinalIgnoreCase) || regHeadType == 2)
        {
            return "قيد يومية";
        }

        return regHeadType switch
        {
            0 => "قيد افتتاحي",
            1 => "قيد ختامي",
            3 => "سند دفع",
            4 => "سند قبض",
            5 => "سند مصروف",
            6 => "سند إيراد",
            7 => "قيد تسوية",
            8 => "فاتورة مبيعات",
            9 => "فاتورة مشتريات",
            10 => "مرجع بيع",
            11 => "مرجع شراء",
            _ => "قيد محاسبي"
        };
    }

    public async Task<IReadOnlyList<JournalEntrySummaryDto>> GetJournalEntriesAsync(
        SessionUser user,
        string? search,
        DateOnly? from,
        DateOnly? to,
        string? status,
        bool onlyManual,
        int limit,
        CancellationToken ct)
    {
        var perms = await GetEffectivePermissionsAsync(user, ct);
        // Either the view or the create permission is enough to list entries.
        if (!perms.CanViewJournals && !perms.CanCreateJournal)
        {
            throw new UnauthorizedAccessException("ليست لديك صلاحية استعراض القيود المحاسبية.");
        }

        // E.g. a limit of 0 becomes 1 and 1000 becomes 250.
        limit = Math.Clamp(limit, 1, 250);
        await using var c = Connection();
        await c.OpenAsync(ct);

        var where = new List<string>();
        if (from.HasValue) where.Add("rh.CreatedDate >= @fromDt");
        // The upper bound is exclusive, and @toDt is set to midnight of the day after the
        // requested end, so every entry on the last day is included.
        if (to.HasValue) where.Add("rh.CreatedDate < @toDt");
        // A null type counts as 2 and a null or empty source counts as manual, the same defaults
        // the SELECT and ResolveRegHeadTypeName apply.
        if (onlyManual) where.Add("(IFNULL(rh.RegHeadType, 2) = 2 AND (IFNULL(rh.SourceDocType, '') = '' OR rh.SourceDocType = 'ManualJournal'))");
        // A blank status or the "all" literal disables the filter. The closed filter matches
        // either the flag or the status text, the permanent filter also accepts a second status
        // literal, and any other value is compared exactly through @st.
        if (!string.IsNullOrWhiteSpace(status) && !string.Equals(status.Trim(), "الكل", StringComparison.OrdinalIgnoreCase))
        {
            var st = status.Trim();
            if (string.Equals(st, "مقفل", StringComparison.OrdinalIgnoreCase))
            {
                where.Add("(CAST(IFNULL(rh.IsClosed, 0) AS UNSIGNED) = 1 OR rh.RegHeadStatus = 'مقفل')");
            }
            else if (string.Equals(st, "دائمي", StringComparison.OrdinalIgnoreCase))
            {
                where.Add("(rh.RegHeadStatus IN ('دائمي', 'عادي'))");
            }
            else
            {
                where.Add("rh.RegHeadStatus = @st");
            }
        }
        
        // Matches a substring of the header code or notes, the exact id as text, or any line whose
        // notes, paper number, account name or account code contains the term.
        if (!string.IsNullOrWhiteSpace(search))
        {
            where.Add(@"(rh.RegHeadCode LIKE @q
                        OR rh.RegHeadNotes LIKE @q
                        OR CAST(rh.RegHeadID AS CHAR) = @qExact
                        OR EXISTS (
                            SELECT 1 FROM regs_b rb2
                            LEFT JOIN accounts a2 ON a2.AccountID = rb2.RegAccID
                            WHERE rb2.RegHeadID = rh.RegHeadID
                              AND (rb2.RegNotes LIKE @q OR rb2.RegNoPaper LIKE @q OR a2.AccountName LIKE @q OR a2.AccountCode LIKE @q)
                        ))");
        }

        var whereSql = where.Count > 0 ? "WHERE " + string.Join(" AND ", where) : "";

        // The LEFT JOIN to lines keeps headers with no lines, giving zero totals and a LinesCount
        // of 0. Header notes fall back to the largest line note, and every non-aggregated column
        // appears in the GROUP BY.
        var sql = $@"
SELECT rh.RegHeadID,
       IFNULL(rh.RegHeadCode, CAST(rh.RegHeadID AS CHAR)) AS RegHeadCode,
       rh.CreatedDate,
       IFNULL(rh.RegHeadType, 2) AS RegHeadType,
       IFNULL(rh.RegHeadStatus, 'دائمي') AS RegHeadStatus,
       CAST(IFNULL(rh.IsClosed, 0) AS UNSIGNED) AS IsClosed,
       rh.SourceDocType,
       rh.SourceDocID,
       IFNULL(SUM(rb.RegM), 0) AS TotalDebit,
       IFNULL(SUM(rb.RegD), 0) AS TotalCredit,
       IFNULL(rh.RegHeadNotes, MAX(rb.RegNotes)) AS Notes,
       COALESCE(NULLIF(u.FullName, ''), u.UserName, 'النظام') AS UserName,
       COUNT(rb.RegID) AS LinesCount,
       CAST(IFNULL(fy.IsClosed, 0) AS UNSIGNED) AS FyClosed
FROM regs_h rh
LEFT JOIN regs_b rb ON rb.RegHeadID = rh.RegHeadID
LEFT JOIN users u ON u.UserID = rh.UserID
LEFT JOIN fiscal_years fy ON fy.FiscalYearID = rh.FiscalYearID
{whereSql}
GROUP BY rh.RegHeadID, rh.RegHeadCode, rh.CreatedDate, rh.RegHeadType, rh.RegHeadStatus, rh.IsClosed,
         rh.SourceDocType, rh.SourceDocID, rh.RegHeadNotes, u.FullName, u.UserName, fy.IsClosed
ORDER BY rh.CreatedDate DESC, rh.RegHeadID DESC
LIMIT @lim";

        await using var cmd = new MySqlCommand(sql, c);
        if (from.HasValue)
            cmd.Parameters.AddWithValue("@fromDt", from.Value.ToDateTime(TimeOnly.MinValue));
        if (to.HasValue)
            cmd.Parameters.AddWithValue("@toDt", to.Value.AddDays(1).ToDateTime(TimeOnly.MinValue));
        // @st is bound whenever status is non-blank, including the cases where the built SQL does
        // not reference it.
        if (!string.IsNullOrWhiteSpace(status))
            cmd.Parameters.AddWithValue("@st", status.Trim());
        if (!string.IsNullOrWhiteSpace(search))
        {
            // Wildcards on both sides give a contains match; @qExact keeps the plain trimmed term
            // for the id comparison.
            cmd.Parameters.AddWithValue("@q", "%" + search.Trim() + "%");
            cmd.Parameters.AddWithValue("@qExact", search.Trim());
        }
        cmd.Parameters.AddWithValue("@lim", limit);

        var items = new List<JournalEntrySummaryDto>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            int regHeadId = Convert.ToInt32(r.GetValue(0));
            // These fallbacks repeat the SQL defaults; a null date becomes today.
            string regCode = r.IsDBNull(1) ? regHeadId.ToString(System.Globalization.CultureInfo.InvariantCulture) : r.GetString(1);
            DateTime regDate = r.IsDBNull(2) ? DateTime.Today : r.GetDateTime(2);
            int typeCode = Convert.ToInt32(r.GetValue(3));
            string regStatus = r.IsDBNull(4) ? "دائمي" : r.GetString(4);
            bool isClosed = ToBool(r.GetValue(5));
            string? sourceDocType = r.IsDBNull(6) ? null : r.GetString(6);
            long? sourceDocId = r.IsDBNull(7) ? null : Convert.ToInt64(r.GetValue(7));
            decimal totalDebit = r.IsDBNull(8) ? 0 : r.GetDecimal(8);
            decimal totalCredit = r.IsDBNull(9) ? 0 : r.GetDecimal(9);
            string? notes = r.IsDBNull(10) ? null : r.GetString(10);
            string? userName = r.IsDBNull(11) ? null : r.GetString(11);
            int linesCount = Convert.ToInt32(r.GetValue(12));
            bool fyClosed = ToBool(r.GetValue(13));

            // Capabilities are computed per row with the permissions read once at the start.
            var caps = EvaluateJournalEntryCapabilities(regStatus, isClosed, fyClosed, sourceDocType, perms);

            // The unbalanced flag is set when the totals differ by more than 0.0005, e.g. 100.000
            // debit against 99.999 credit differs by 0.001 and is flagged.
            items.Add(new JournalEntrySummaryDto(
                regHeadId,
                regCode,
                regDate,
                typeCode,
                ResolveRegHeadTypeName(typeCode, sourceDocType),
                regStatus,
                isClosed,
                sourceDocType,
                sourceDocId,
                totalDebit,
                totalCredit,
                Math.Abs(totalDebit - totalCredit) > 0.0005m,
                notes,
                userName,
                linesCount,
                caps.CanEdit,
                caps.CanDelete,
                caps.CanPost,
                caps.ErrorMessage));
        }
        return items;
    }

    /// <summary>
    /// The inventory goods account comes from a posting rule; if that lookup throws or yields 0 or
    /// less, no account is rejected. Otherwise each distinct account id is compared, and the first
    /// match throws.
    /// </summary>
    private static async Task EnsureNoManualInventoryAccountAsync(MySqlConnection c, MySqlTransaction tx, IEnumerable<int> accountIds, CancellationToken ct)
    {
        int invGoodsAccId = 0;
        try
        {
            invGoodsAccId = await ResolvePostingRuleAccountAsync(c, tx, "INV_INVENTORY_GOODS", "STR_INVENTORY", ct);
        }
        catch { }

        foreach (var accId in accountIds.Distinct())
        {
            if (invGoodsAccId > 0 && accId == invGoodsAccId)
            {
                throw new InvalidOperationException("لا يسمح بالترحيل اليدوي المباشر على حساب مخزون البضاعة؛ يتم تحريك المخزون عبر الفواتير أو التسويات المخزنية فقط.");
            }
        }
    }

    /// <summary>
    /// Returns only the non-zero lines, each with blanks filled from the request header and then
    /// from the given fallbacks. Line-level checks throw with the row number; total checks run only
    /// after all rows pass.
    /// </summary>
    private static List<(int AccountId, decimal Debit, decimal Credit, string Notes, string NoPaper, int CenterId, int CurrId, decimal CurrRate)> ValidateAndPrepareManualJournalLines(SaveJournalEntryRequest request, int defaultCenterId, int baseCurrencyId)
    {
        if (request.Lines == null || request.Lines.Count == 0)
        {
            throw new InvalidOperationException("يرجى إضافة أطراف القيد المحاسبي.");
        }

        var notes = (request.Notes ?? "").Trim();
        var noPaper = (request.NoPaper ?? "").Trim();
        // Header values are used only when positive; otherwise the default center, the base
        // currency and a rate of 1 apply.
        int defaultCenter = request.CostCenterId.HasValue && request.CostCenterId.Value > 0 ? request.CostCenterId.Value : defaultCenterId;
        int defaultCurr = request.CurrencyId.HasValue && request.CurrencyId.Value > 0 ? request.CurrencyId.Value : baseCurrencyId;
        decimal defaultRate = request.ExchangeRate.HasValue && request.ExchangeRate.Value > 0 ? request.ExchangeRate.Value : 1.0m;

        var validLines = new List<(int AccountId, decimal Debit, decimal Credit, string Notes, string NoPaper, int CenterId, int CurrId, decimal CurrRate)>();
        int rowNo = 0;
        foreach (var line in request.Lines)
        {
            rowNo++;
            // All following sign, zero and total checks use the rounded amounts.
            decimal debitVal = RoundToMoney(line.Debit);
            decimal creditVal = RoundToMoney(line.Credit);

            if (debitVal < 0 || creditVal < 0)
            {
                throw new InvalidOperationException($"السطر رقم ({rowNo}): لا يسمح بإدخال مبالغ سالبة في المدين أو الدائن.");
            }
            if (debitVal > 0 && creditVal > 0)
            {
                throw new InvalidOperationException($"السطر رقم ({rowNo}): لا يمكن أن يكون السطر مديناً ودائناً في نفس الوقت.");
            }

            // All-zero rows are skipped before the account check, so an empty row without an
            // account is not an error, and rowNo still counts them so messages match the submitted
            // positions.
            if (debitVal == 0 && creditVal == 0)
            {
                continue; // Skip empty lines
            }

            if (line.AccountId <= 0)
            {
                throw new InvalidOperationException($"السطر رقم ({rowNo}): يرجى اختيار الحساب المحاسبي.");
            }

            string lineNotes = string.IsNullOrWhiteSpace(line.Notes) ? notes : line.Notes.Trim();
            string lineNoPaper = string.IsNullOrWhiteSpace(line.NoPaper) ? noPaper : line.NoPaper.Trim();
            // A per-line center, currency or rate overrides the header value only when positive.
            int lineCenter = line.CostCenterId.HasValue && line.CostCenterId.Value > 0 ? line.CostCenterId.Value : defaultCenter;
            int lineCurr = line.CurrencyId.HasValue && line.CurrencyId.Value > 0 ? line.CurrencyId.Value : defaultCurr;
            decimal lineRate = line.ExchangeRate.HasValue && line.ExchangeRate.Value > 0 ? line.ExchangeRate.Value : defaultRate;

            validLines.Add((line.AccountId, debitVal, creditVal, lineNotes, lineNoPaper, lineCenter, lineCurr, lineRate));
        }

        // Fewer than two non-zero lines is rejected even if the request had more rows.
        if (validLines.Count < 2)
        {
            throw new InvalidOperationException("يجب أن يحتوي القيد المحاسبي على طرفين فعالين على الأقل (مدين ودائن).");
        }

        decimal totalDebit = validLines.Sum(x => x.Debit);
        decimal totalCredit = validLines.Sum(x => x.Credit);
        decimal diff = Math.Round(totalDebit - totalCredit, 4, MidpointRounding.AwayFromZero);

        // Two debit-only lines pass the count check but have a credit total of 0 and are rejected
        // here.
        if (totalDebit <= 0 || totalCredit <= 0)
        {
            throw new InvalidOperationException("يجب أن يكون إجمالي المدين وإجمالي الدائن أكبر من الصفر.");
        }

        // The difference is rounded to four places, then compared with 0.0005, e.g. 100.0000
        // against 99.9990 leaves 0.0010 and fails.
        if (Math.Abs(diff) > 0.0005m)
        {
            throw new InvalidOperationException($"القيد غير متوازن! إجمالي المدين ({totalDebit:0.###}) لا يساوي إجمالي الدائن ({totalCredit:0.###}) — الفرق ({Math.Abs(diff):0.###}).");
        }

        return validLines;
    }
}
