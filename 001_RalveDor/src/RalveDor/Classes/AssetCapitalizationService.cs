// ============================================================================
// AssetCapitalizationService.cs — ثبت رسملة (انتقال از «تحت‌تملک» به دارایی)
//
// پیش‌نمایش سند انتقال، ثبت سند حسابداری و رویدادهای دارایی و به‌هنگام‌سازی
// کارت دارایی؛ همهٔ مراحل ثبت داخل یک تراکنش انجام می‌شود.
// ============================================================================

using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using App;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    /// <summary>سرویس پیش‌نمایش و ثبت رسملهٔ یک دارایی.</summary>
    public sealed partial class AssetCapitalizationService
    {
        /// <summary>
        /// Audit action name for capitalization. Post writes the same text as a literal when it
        /// logs to the audit trail, so the two have to be kept in step by hand.
        /// </summary>
        public const string AuditActionCapitalized = "ASSET_CAPITALIZED";
        /// <summary>
        /// ParseAcquisitionNote looks for this exact text with an ordinal search anywhere in the
        /// note before it reads any field. A note without it gives back the defaults and false.
        /// </summary>
        public const string WipMarker = "[WIP_CAP]";

        /// <summary>
        /// Builds one line from the card's depreciation fields, using the Arabic '؛' between fields
        /// and invariant formatting, so that Field can read each value back by its label. For
        /// example, a depreciable card with 60 months, cost 1250000 and rate 20 gives the
        /// depreciable label, "60", "1,250,000" and "20.00". A missing start date or rate leaves
        /// that field empty. Post uses the result as the notes of the reclassification event.
        /// </summary>
        internal static string BuildCardSummary(FixedAssetCard f)
        {
            // Cost is written with N0, whose invariant group separator is a comma. A comma is not
            // one of the delimiters Field stops at, so the whole number survives the round trip
            // through ParseAcquisitionNote.
            return "عملیات رسملهٔ هزینه‌های تحت تملک؛ نوع: " +
                (f.IsDepreciable
                    ? "مستهلک‌شونده"
                    : "غیرمستهلک‌شونده") +
                "؛ عمر مفید (ماه): " +
                f.UsefulLifeMonths.ToString(CultureInfo.InvariantCulture) +
                "؛ شروع استهلاک: " +
                (f.DepreciationStart.HasValue ? f.DepreciationStart.Value.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) : string.Empty) +
                "؛ بهای تمام‌شده: " +
                f.Cost.ToString("N0", CultureInfo.InvariantCulture) +
                "؛ نرخ سالانه: " +
                (f.AnnualRate.HasValue ? f.AnnualRate.Value.ToString("N2", CultureInfo.InvariantCulture) : string.Empty) +
                "";
        }

        /// <summary>خواندن فیلدهای الحاق به نشانگر ثبت‌شده.</summary>
        internal static bool ParseAcquisitionNote(string note,
            out bool isDepreciable, out int lifeMonths, out DateTime? depStart,
            out decimal cost, out decimal? annualRate)
        {
            // Every out value gets its default first. A false return or a field that fails to
            // parse still leaves defined values: depreciable, zero life, zero cost, no start date
            // and no rate.
            isDepreciable = true;
            lifeMonths = 0;
            depStart = null;
            cost = 0m;
            annualRate = null;
            // A null note is treated as empty, so it fails the marker check and returns false.
            string n = note ?? string.Empty;
            if (n.IndexOf(WipMarker, StringComparison.Ordinal) < 0)
                return false;

            // Only the exact depreciable label counts. Any other text, including the
            // non-depreciable label or an absent field, makes isDepreciable false once the marker
            // is present.
            isDepreciable = Field(n, "نوع: ") == "مستهلک‌شونده";
            // The TryParse result is ignored. On failure int.TryParse writes 0, so an empty or
            // non-numeric life field leaves lifeMonths at 0.
            int.TryParse(Field(n, "عمر مفید (ماه): "), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out lifeMonths);
            // NumberStyles.Number accepts group separators, so "1,250,000" written by
            // BuildCardSummary parses back to 1250000. If parsing fails, cost is set to 0.
            decimal.TryParse(Field(n, "بهای تمام‌شده: "), NumberStyles.Number,
                CultureInfo.InvariantCulture, out cost);
            // The format must match the one BuildCardSummary writes exactly. An empty or
            // differently formatted start field leaves depStart null, and a parsed date keeps only
            // its date part.
            if (DateTime.TryParseExact(Field(n, "شروع استهلاک: "),
                "yyyy/MM/dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime ds))
                depStart = ds.Date;
            // annualRate is assigned only when parsing succeeds, so an empty rate field stays null
            // instead of becoming zero.
            if (decimal.TryParse(Field(n, "نرخ سالانه: "), NumberStyles.Number,
                CultureInfo.InvariantCulture, out decimal rate))
                annualRate = rate;
            // Returns true as soon as the marker exists, however many of the fields actually
            // parsed.
            return true;
        }

        /// <summary>
        /// Returns the trimmed text after the first ordinal match of key, up to the next ASCII ';'
        /// or Arabic '؛', or the end of the text. An absent key gives an empty string.
        /// </summary>
        private static string Field(string text, string key)
        {
            // Only the first occurrence of the key is used. For example, in "a: 1; b: 2" the key
            // "b: " yields "2".
            int at = text.IndexOf(key, StringComparison.Ordinal);
            if (at < 0) return string.Empty;
            int start = at + key.Length;
            // Either separator ends the value, so text joined with ASCII ';' or Arabic '؛' reads
            // the same. The search starts after the key, so a separator inside the key itself is
            // ignored.
            int end = text.IndexOfAny(new[] { ';', '؛' }, start);
            if (end < 0) end = text.Length;
            // Trim removes the spaces left between the separator and the next label.
            return text.Substring(start, end - start).Trim();
        }

        // =========================================================================
        // اتصال / ایمنی
        // =========================================================================
        private readonly FixedAssetService _assets = new FixedAssetService(null);
        private readonly AppForms.Settings.PostingAccountSettingsService _posting =
            new AppForms.Settings.PostingAccountSettingsService();
        /// <summary>
        /// Every query outside Post's transaction delegate goes through the connection that _assets
        /// exposes.
        /// </summary>
        private DatabaseAccess Db { get { return _assets.Db; } }

        /// <summary>ستون لینک سند رسمله در کارت دارایی وجود دارد.</summary>
        public bool HasAcquisitionColumn
        {
            get
            {
                // Any exception while checking the schema counts as the column being absent.
                // GetCandidates and GetPendingAssetLines then drop their unlinked-header filter,
                // and LinkAcquisitionEntry refuses to write.
                try
                {
                    return AppClasses.SystemTools.DaqiqSchemaContract.HasAssetCardColumn(Db,
                        "AcquisitionRegHeadID");
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        // =========================================================================
        // نامزدهای در انتظار
        // =========================================================================
        /// <summary>
        /// سطرهای بدهکار حساب‌های کاندید رسمله، جدیدترین ابتدا.
        /// </summary>
        public List<AssetAcquisitionCandidate> GetCandidates(int accountId = 0,
            int top = 25, DateTime? until = null)
        {
            // Candidates are debit-side lines from posted entries that have no cost center,
            // optionally limited to one account or to account-code prefixes, and to dates up to
            // until.
            var result = new List<AssetAcquisitionCandidate>();
            List<string> prefixes = CapitalizationPrefixes();
            // With no explicit account and no prefixes from any source, it returns an empty list
            // without querying. The prefixes are still gathered when accountId is given, but only
            // the else branch uses them.
            if (prefixes.Count == 0 && accountId <= 0)
                return result;

            var parameters = new List<MySqlParameter>();
            // Two conditions always apply: a positive line value and a null cost center.
            var clauses = new List<string>
            {
                "rd.Value > 0",
                "rd.CostCenterID IS NULL"
            };
            // An explicit account replaces the prefix filter entirely rather than being combined
            // with it.
            if (accountId > 0)
            {
                clauses.Add("a.AccID = @AccID");
                parameters.Add(new MySqlParameter("@AccID",
                    MySqlDbType.Int32) { Value = accountId });
            }
            else
            {
                var prefixClauses = new List<string>();
                int index = 0;
                // Each prefix gets its own numbered parameter and a LIKE prefix-plus-'%' test, and
                // the tests are OR-ed together. For example, "123" and "456" give "(a.AccCode LIKE
                // CONCAT(@AccountPrefix0, '%') OR a.AccCode LIKE CONCAT(@AccountPrefix1, '%'))".
                foreach (string prefix in prefixes)
                {
                    string parameter = "@AccountPrefix" + index.ToString(
                        CultureInfo.InvariantCulture);
                    prefixClauses.Add("a.AccCode LIKE CONCAT(" + parameter + ", '%')");
                    parameters.Add(new MySqlParameter(parameter,
                        MySqlDbType.VarChar) { Value = prefix });
                    index++;
                }
                clauses.Add("(" + string.Join(" OR ", prefixClauses) + ")");
            }
            if (until.HasValue)
            {
                // The bound is midnight of the day after until, used with a strict less-than, so
                // entries at any time on the until day are included.
                clauses.Add("rh.RegisterDate < @AssetToDate");
                parameters.Add(new MySqlParameter("@AssetToDate",
                    MySqlDbType.DateTime)
                { Value = until.Value.Date.AddDays(1) });
            }
            // When the link column exists, lines whose header is already linked to any asset card
            // are excluded, so one entry is not offered for capitalization twice.
            string unlinkedFilter = HasAcquisitionColumn
                ? " AND NOT EXISTS (SELECT 1 FROM FixedAssetCard AS c "
                  + "WHERE c.AcquisitionRegHeadID = rh.RegHeadID)"
                : string.Empty;
            // PostedEntriesSqlFilter supplies its condition text for the header alias rh, and it
            // is appended after the other clauses.
            string postedFilter = PostedEntriesSqlFilter.Clause("rh");
            // top is clamped to the range 1 to 200: 0 becomes 1, 25 stays 25, and 500 becomes 200.
            parameters.Add(new MySqlParameter("@AssetTop",
                MySqlDbType.Int32)
            { Value = Math.Max(1, Math.Min(top, 200)) });

            var dt = new DataTable();
            // Newest first by date, then by header id. Rows are detail lines, so a header with two
            // matching lines appears as two candidates.
            Db.GetData(
                "SELECT rh.RegHeadID, rh.RegCode, rh.RegisterDate, "
            + "a.AccID + 0 AS AccID, a.AccCode, a.AccName, rd.Value, "
            + "rd.CostCenterID, rh.RegDesc, rd.Notes"
            + " FROM registerdetail AS rd "
            + "INNER JOIN accounts AS a ON a.AccID = rd.AccID "
            + "INNER JOIN registerheader AS rh ON rh.RegHeadID = rd.RegHeadID "
            + "WHERE " + string.Join(" AND ", clauses) + unlinkedFilter + postedFilter
            + " ORDER BY rh.RegisterDate DESC, rh.RegHeadID DESC LIMIT @AssetTop",
                parameters.ToArray(), dt);

            foreach (DataRow row in dt.Rows)
            {
                // Amount falls back to 0 for a null value. The description uses the cleaned header
                // description when it is non-empty, otherwise the cleaned line note.
                var c = new AssetAcquisitionCandidate
                {
                    RegHeadID = Convert.ToInt32(row["RegHeadID"]),
                    RegHeadCode = Convert.ToString(row["RegCode"]) ?? string.Empty,
                    EntryDate = Convert.ToDateTime(row["RegisterDate"]).Date,
                    AccountID = Convert.ToInt32(row["AccID"]),
                    AccountCode = Convert.ToString(row["AccCode"]) ?? string.Empty,
                    AccountName = Convert.ToString(row["AccName"]) ?? string.Empty,
                    Amount = row["Value"] == DBNull.Value ? 0m
                                                          : Convert.ToDecimal(row["Value"]),
                    CostCenterID = row["CostCenterID"] == DBNull.Value
                        ? (int?)null : Convert.ToInt32(row["CostCenterID"]),
                    Description = JournalNoteDisplay.Clean(Convert.ToString(row["RegDesc"])) is string regDesc && regDesc.Length > 0
                        ? regDesc
                        : JournalNoteDisplay.Clean(Convert.ToString(row["Notes"])),
                };
                // EnrichCounter runs one extra query for every row. EnrichCostCenterName queries
                // only when the row has a positive cost center.
                EnrichCounter(c);
                EnrichCostCenterName(c);
                result.Add(c);
            }
            return result;
        }

        /// <summary>
        /// پیشوندهای سه‌رقمی حساب‌های کاندید رسمله را از حساب‌ها، کلاس‌های
        /// دارایی و نقشهٔ جریان وجوه گردآوری می‌کند.
        /// </summary>
        private List<string> CapitalizationPrefixes()
        {
            // An ordinal set removes duplicate prefixes across three sources. Each source sits in
            // its own try, so a failure in one source keeps whatever the others added.
            var codes = new HashSet<string>(StringComparer.Ordinal);

            try
            {
                var accounts = new DataTable();
                // Account codes at AccLevel 49 contribute their first three characters; codes
                // shorter than three characters are skipped. For example, "123456" adds "123".
                Db.GetData("SELECT AccCode FROM accounts WHERE AccLevel = 49",
                    null, accounts);
                foreach (DataRow row in accounts.Rows)
                {
                    string code = (Convert.ToString(row["AccCode"])
                        ?? string.Empty).Trim();
                    if (code.Length >= 3)
                        codes.Add(code.Substring(0, 3));
                }
            }
            catch (Exception)
            {
                // ادامه با پیشوند استاندارد
            }
            try
            {
                // Asset classes are read only when their schema exists. Each class's default asset
                // account code adds its first three characters under the same length rule.
                var classes = new AssetClassService(Db);
                if (classes.HasSchema)
                    foreach (AssetClass ac in classes.LoadClasses(true))
                    {
                        string defaultCode = (ac.DefaultAssetAccountCode
                            ?? string.Empty).Trim();
                        if (defaultCode.Length >= 3)
                            codes.Add(defaultCode.Substring(0, 3));
                    }
            }
            catch (Exception)
            {
            }
            try
            {
                // Prefixes from the cash-flow capital-expenditure map are added trimmed but not
                // cut to three characters, and blank entries are ignored.
                foreach (string prefix in UasChartMap.CashFlow.CapitalExpenditureIn.Prefixes)
                    if (!string.IsNullOrWhiteSpace(prefix))
                        codes.Add(prefix.Trim());
            }
            catch (Exception)
            {
                // پیشوندهای باقی‌مانده حفظ می‌شوند
            }
            // The ordinal sort gives a stable order, so GetCandidates numbers its prefix
            // parameters the same way on every call.
            return codes.OrderBy(code => code, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// کارت دارایی پیشنهادی را از یک سطر کاندید می‌سازد.
        /// </summary>
        public FixedAssetCard BuildCardFromCandidate(AssetAcquisitionCandidate candidate)
        {
            // A null candidate gives a null card rather than an exception.
            if (candidate == null) return null;

            // The proposed card takes its cost from the candidate amount, starts with residual 0,
            // and links the acquisition header. It sets a supplier only when EnrichCounter matched
            // the counter account against the supplier map. The notes carry the header code, the
            // entry date and, when present, the description.
            var card = new FixedAssetCard
            {
                AssetCode = _assets.SuggestNextAssetCode(candidate.AccountCode),
                AssetName = BuildName(candidate),
                AssetAccountID = candidate.AccountID,
                AcquisitionDate = candidate.EntryDate,
                Cost = candidate.Amount,
                ResidualValue = 0m,
                CostCenterID = candidate.CostCenterID,
                AcquisitionRegHeadID = candidate.RegHeadID,
                SupplierAccountID = candidate.CounterIsSupplier
                    ? (int?)candidate.CounterAccountID : null,
                Notes = "رسمله از سند "
                    + candidate.RegHeadCode + " — "
                    + candidate.EntryDate.ToString("yyyy/MM/dd",
                        CultureInfo.InvariantCulture)
                    + (candidate.Description.Length > 0
                        ? " — " + candidate.Description : string.Empty),
            };

            // حساب جمع / هزینه از پیشنهاد سرویس دارایی
            var sug = _assets.SuggestCounterAccounts(candidate.AccountCode);
            // Item1 and Item4 of the suggestion tuple become the accumulated-depreciation and
            // expense accounts. A matching class below overrides each of them only with a positive
            // default.
            card.AccumDepAccountID = sug.Item1;
            card.DepExpenseAccountID = sug.Item4;

            var klassService = new AssetClassService(Db);
            if (klassService.HasSchema)
            {
                // The first class whose default asset account equals the candidate's account is
                // used. A class with no default account compares as 0.
                var match = klassService.LoadClasses(true).FirstOrDefault(
                    c => c.DefaultAssetAccountID.GetValueOrDefault() == candidate.AccountID);
                if (match != null)
                {
                    card.AssetClassID = match.AssetClassID;
                    card.AssetClassName = match.ClassName;
                    card.IsDepreciable = match.IsDepreciable;
                    // A class without a default life sets 0 here, which the fallback below then
                    // replaces.
                    card.UsefulLifeMonths =
                        match.DefaultUsefulLifeMonths ?? 0;
                    card.DepreciationMethod = match.DepreciationMethod;
                    if ((match.DefaultAccumDepAccountID ?? 0) > 0)
                        card.AccumDepAccountID =
                            match.DefaultAccumDepAccountID.Value;
                    if ((match.DefaultDepExpenseAccountID ?? 0) > 0)
                        card.DepExpenseAccountID =
                            match.DefaultDepExpenseAccountID.Value;
                    // The residual comes from the class percent. For example, an amount of
                    // 10,000,000 at 10 percent gives 1,000,000 before RoundMoney, and a zero or
                    // negative percent keeps the residual at 0.
                    if (match.DefaultResidualPercent > 0m)
                        card.ResidualValue = FixedAssetPostingHelpers.RoundMoney(
                            candidate.Amount *
                            match.DefaultResidualPercent / 100m);
                }
            }
            // With no life from a class, or a class life of zero, the card falls back to 60
            // months.
            if (card.UsefulLifeMonths <= 0)
                card.UsefulLifeMonths = 60;

            return card;
        }

        /// <summary>
        /// لینک یک‌باره: شماره سر سند رسمله را در کارت دارایی ثبت می‌کند.
        /// null = موفق؛ پیام خطا در غیر اینصورت.
        /// </summary>
        public string LinkAcquisitionEntry(int assetId, int regHeadId)
        {
            // Non-positive ids return null, the same value as success, without touching the
            // database.
            if (assetId <= 0 || regHeadId <= 0) return null;
            // Without the column nothing is written, and the caller gets a message pointing to the
            // migration script.
            if (!HasAcquisitionColumn)
                return "ستون لینک ثبت رسمله در پایگاه داده موجود نیست؛ "
                     + "ابتدا پشتیبان‌گیری و sql/FixedAssetCard_AccumDep_Migration.sql "
                     + "را اجرا کنید.";
            try
            {
                // The update overwrites any earlier link on that asset. An asset id that matches
                // no row raises no error and still returns null.
                Db.RunSql("UPDATE FixedAssetCard SET AcquisitionRegHeadID=@RegID "
                    + "WHERE AssetID=@AssetID",
                    new MySqlParameter("@RegID", MySqlDbType.Int32) { Value = regHeadId },
                    new MySqlParameter("@AssetID", MySqlDbType.Int32) { Value = assetId });
                return null;
            }
            catch (Exception ex)
            {
                // A failure is logged as a warning and reported through the returned message
                // instead of being rethrown.
                MelroliaErrorHandling.TryLogException(ex,
                    MelroliaErrorCategory.Accounting,
                    "AssetCapitalizationService.LinkSource", null,
                    "MariaDB",
                    "لینک سند رسمله در کارت دارایی ذخیره نشد.",
                    severity: MelroliaErrorSeverity.Warning);
                return "ثبت لینک سند رسمله ناموفق بود.";
            }
        }

        // =========================================================================
        // پیش‌نمایش جداگانه از ثبت
        // =========================================================================
        /// <summary>
        /// پیش‌نمایش سند و تغییرات کارت را بدون ثبت می‌سازد؛ در صورت عدم
        /// امکان ثبت، دلیل آن در BlockReason قرار می‌گیرد.
        /// </summary>
        public AssetCapitalizationPreview BuildPreview(
            AssetCapitalizationRequest req)
        {
            // The preview is returned from every exit. The first failing check sets BlockReason
            // and stops, so the fields after that point stay unfilled.
            var preview = new AssetCapitalizationPreview();
            if (req == null)
            {
                preview.BlockReason = MsgRequestMissing;
                return preview;
            }

            preview.AssetID = req.AssetID;
            preview.InServiceDate = req.InServiceDate.Date;
            // The depreciation start month is MonthStart of the in-service date moved on by one
            // month. It is set before any check, so even a blocked preview carries it.
            preview.DepreciationStartMonth =
                DepreciationScheduleCalculator.MonthStart(req.InServiceDate).AddMonths(1);

            // The card is read through _assets outside any transaction. Post calls this method
            // again inside its own transaction.
            FixedAssetCard card = _assets.GetCardById(req.AssetID);
            if (card == null)
            {
                preview.BlockReason = MsgCardMissing;
                return preview;
            }
            preview.AssetCode = card.AssetCode;
            preview.AssetName = card.AssetName;
            preview.CardCost = card.Cost;
            preview.SourceAccountID = card.AssetAccountID;

            // Disposed and held-for-sale cards both block, each with its own message.
            if (card.IsDisposed)
            {
                preview.BlockReason = "این دارایی واگذار شده و جابه‌جایی حسابش مجاز نیست.";
                return preview;
            }
            if (card.IsHeldForSale)
            {
                preview.BlockReason = "این دارایی در حال واگذاری است؛ ابتدا وضعیت واگذاری آن را پایان دهید.";
                return preview;
            }
            // If the source account is outside the capital-expenditure map, the preview only
            // warns. An exception from the map check counts as no match.
            bool sourceIsCapital = false;
            try
            {
                sourceIsCapital = UasChartMap.CashFlow.CapitalExpenditureIn.Matches(card.AssetAccountCode);
            }
            catch (Exception)
            {
                sourceIsCapital = false;
            }
            if (!sourceIsCapital)
                preview.Warnings.Add("حساب فعلی (" + card.AssetAccountCode + ") از کابرگ هزینه‌های سرمایه‌ای نیست؛ ثبت رسمیله ادامه می‌یابد.");
            // Existing depreciation runs produce a warning, not a block.
            if (_assets.HasRuns(card.AssetID))
                preview.Warnings.Add("برای این دارایی استهلاک ثبت شده است. رسمیله آغاز استفاده، با بازتراز هیچ ماه تأییدشده‌ای را تغییر نمی‌دهد.");

            // On success, periodId and periodName become the fiscal year that Post later checks
            // for being open and posts into.
            string periodMessage = FixedAssetPostingHelpers.ValidatePostingDate(_assets,
                req.InServiceDate, out int periodId, out string periodName);
            if (periodMessage != null)
            {
                preview.BlockReason = periodMessage;
                return preview;
            }
            preview.FiscalYearID = periodId;
            preview.FiscalYearName = periodName;

            // ResolveTarget fills the target account, counter accounts, life and depreciable flag
            // on the preview, or returns the first error it finds.
            string targetError = ResolveTarget(req, card, preview);
            if (targetError != null)
            {
                preview.BlockReason = targetError;
                return preview;
            }

            // Pending lines are unlinked debit lines on the card's current account up to the
            // in-service day. Their amounts are summed and rounded into PendingCosts.
            if (req.IncludePendingCosts)
            {
                List<AssetAcquisitionCandidate> pending = GetPendingAssetLines(
                    card.AssetAccountID, req.InServiceDate,
                    card.AcquisitionRegHeadID.GetValueOrDefault());
                foreach (AssetAcquisitionCandidate line in pending)
                {
                    preview.PendingLines.Add(line);
                    preview.PendingCosts += line.Amount;
                }
                preview.PendingCosts = FixedAssetPostingHelpers.RoundMoney(preview.PendingCosts);
                // The info line names the first five header codes with their amounts and adds " و
                // ..." when there are more than five.
                if (preview.PendingLines.Count > 0)
                    preview.Infos.Add(preview.PendingLines.Count.ToString(CultureInfo.InvariantCulture)
                        + " سطح هزینه به مبلغ " + preview.PendingCosts.ToString("N0")
                        + " ریال منتقل می‌شود: "
                        + string.Join("؛ ", preview.PendingLines.Take(5).Select(
                            line => line.RegHeadCode + " به مبلغ " + line.Amount.ToString("N0")))
                        + (preview.PendingLines.Count > 5 ? " و ..." : string.Empty));
            }

            // TotalCost as the preview type computes it must be positive; zero or negative blocks
            // posting.
            if (preview.TotalCost <= 0m)
            {
                preview.BlockReason = "مبالغ موجود هزینه‌های تحت تملک صفر است؛ مبالغ واقعی به پی سطوح دارایی پیوند داده نشده است.";
                return preview;
            }

            // Both account captions are fetched in one call. The entry has two lines for the same
            // amount: a debit to the target and a credit to the source, so it balances.
            Dictionary<int, string> names = FixedAssetPostingHelpers.GetAssetCaptions(Db,
                new[] { preview.SourceAccountID, preview.TargetAccountID });
            FixedAssetPostingHelpers.AddImpairmentLine(preview.EntryLines, names, preview.TargetAccountID,
                preview.TotalCost, 0m, "انتقال به دارایی");
            FixedAssetPostingHelpers.AddImpairmentLine(preview.EntryLines, names, preview.SourceAccountID,
                0m, preview.TotalCost, "تسویه هزینه‌های تحت تملک");
            // The source caption falls back to the card's account code when no caption was found.
            preview.SourceAccountCaption = names.TryGetValue(
                preview.SourceAccountID, out string sourceCaption)
                ? sourceCaption : card.AssetAccountCode;
            // The source balance up to the in-service day, less the total. For example, a balance
            // of 900 against a total of 1000 gives -100 and blocks. A balance of 1000 gives 0 and
            // the "becomes zero" info. A balance of 1200 leaves 200 on the debit side.
            preview.SourceBalanceAfter = FixedAssetPostingHelpers.RoundMoney(
                AccountBalance(preview.SourceAccountID, req.InServiceDate)
                - preview.TotalCost);
            // The -0.005 tolerance lets a rounding difference below half of 0.01 pass as zero.
            if (preview.SourceBalanceAfter < -0.005m)
            {
                preview.BlockReason = "مبلغ رسمیله ("
                    + preview.TotalCost.ToString("N0")
                    + " ریال) بر مانده حساب هزینه‌های تحت تملک تا "
                    + req.InServiceDate.ToString("yyyy/MM/dd")
                    + " مازاد دارد (مانده: "
                    + (-preview.SourceBalanceAfter).ToString("N0")
                    + " ریال بستانکار)." + Environment.NewLine
                    + "گزینهٔ «اصلاح مانده هزینه‌های تحت تملک» را فعال کنید تا کمبود مستقل از فهرست هزینه روی همین حساب ثبت شود.";
                return preview;
            }
            if (Math.Abs(preview.SourceBalanceAfter) > 0.005m)
                preview.Infos.Add("پس از انتقال، مانده حساب تحت تملک "
                    + preview.SourceBalanceAfter.ToString("N0")
                    + " ریال (بدهکار) باقی می‌ماند و می‌تواند هزینه‌های بعدی را در خود نگه دارد.");
            else
                preview.Infos.Add("پس از انتقال، مانده حساب تحت تملک صفر می‌شود.");
            preview.Infos.Add("شروع به‌حساب‌آوری کتاب: هزینه شروع استفاده + ماه "
                + DepreciationScheduleCalculator.MonthText(preview.DepreciationStartMonth)
                + "؛ استهلاک ماه‌های پیشین در ماه‌های جاری به‌حساب می‌آیند نه خودکار.");
            // The card change summary shows the old account code to the target caption, the card
            // cost to the total, and the start month. Post appends it to its success message.
            preview.CardChangeSummary = "حساب: " + card.AssetAccountCode + " → "
                + preview.TargetAccountCaption + "؛ بهای تمام‌شده: " + card.Cost.ToString("N0")
                + " → " + preview.TotalCost.ToString("N0") + "؛ شروع استهلاک: "
                + DepreciationScheduleCalculator.MonthText(preview.DepreciationStartMonth);
            return preview;
        }

        // =========================================================================
        // اجرا
        // =========================================================================
        /// <summary>سند رسمله را ثبت و کارت دارایی را در یک تراکنش به‌هنگام می‌کند.</summary>
        public AssetImpairmentPostResult Post(AssetCapitalizationRequest req, int userId)
        {
            // The result starts unsuccessful. Success is set only at the end of the transaction
            // delegate, so any exception leaves it false with a message.
            var result = new AssetImpairmentPostResult();
            if (req == null) { result.Message = MsgRequestMissing; return result; }

            try
            {
                // Every write in the delegate passes connection c and transaction t. The events,
                // the journal entry, the cash-flow sync, the card update and the audit row are
                // therefore all sent within the same transaction.
                Regs reg = new Regs();
                DatabaseAccess regDb = reg.xClsDb;
                regDb.InConnection(delegate
                {
                    regDb.InTransaction(delegate (MySqlConnection c, MySqlTransaction t)
                    {
                        // The card is read again through the transaction. A missing card raises a
                        // plain exception, which falls through to the logged catch.
                        FixedAssetCard card = FixedAssetPostingHelpers.LoadFixedAssetCard(c, t, req.AssetID);
                        if (card == null) throw new InvalidOperationException(MsgCardMissing);

                        // The preview is rebuilt so every check runs again at posting time. A
                        // blocked preview becomes a user-facing exception whose message the filter
                        // below returns unchanged.
                        AssetCapitalizationPreview preview = BuildPreview(req);
                        if (!preview.CanPost)
                            throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(preview.BlockReason));
                        // The posting period of the preview's fiscal year and the in-service date
                        // is checked inside the same transaction.
                        reg.EnsurePostingPeriodOpen(preview.FiscalYearID, req.InServiceDate.Date, t);

                        // Both event ids stay 0 when the events schema is missing. The entry
                        // marker then falls back to plain asset-id text.
                        long eventID = 0L;
                        long correctionEventID = 0L;
                        if (_assets.HasEventsSchema)
                        {
                            // The reclassification event records the old and new asset accounts.
                            // Its target accumulated account is the preview's one when positive,
                            // otherwise the card's. Its notes are BuildCardSummary plus the
                            // request notes, cut to 500 characters.
                            eventID = FixedAssetPostingHelpers.InsertAssetEvent(c, t, new FixedAssetPostingHelpers.AssetEventRecord
                            {
                                AssetID = card.AssetID,
                                Kind = AccumulatedDepreciationEventKind.Reclassification,
                                EffectiveDate = req.InServiceDate.Date,
                                FromAssetAccountID = card.AssetAccountID,
                                ToAssetAccountID = preview.TargetAccountID,
                                FromAccumDepAccountID = card.AccumDepAccountID,
                                ToAccumDepAccountID = preview.TargetAccumDepAccountID > 0
                                    ? preview.TargetAccumDepAccountID : card.AccumDepAccountID,
                                FromDepExpenseAccountID = card.DepExpenseAccountID,
                                FromStatus = AssetCardStatus.Normalize(card.Status),
                                Notes = FixedAssetService.TrimToLength(BuildCardSummary(card)
                                    + "؛ رسملهٔ تحت‌تملک"
                                    + (preview.PendingCosts < 0m
                                        ? "؛ اصلاح مانده جانبی منفی به مبلغ " + (-preview.PendingCosts).ToString("N0", CultureInfo.InvariantCulture) + " ریال"
                                        : string.Empty)
                                    + (string.IsNullOrWhiteSpace(req.Notes) ? string.Empty : "؛ " + req.Notes.Trim()), 500),
                                UserID = userId,
                            });
                            // رویداد اصلاحی فقط هنگام وجود مبلغ هزینهٔ معوق مثبت ثبت می‌شود.
                            if (preview.PendingCosts > 0m)
                            {
                                correctionEventID = FixedAssetPostingHelpers.InsertAssetEvent(c, t, new FixedAssetPostingHelpers.AssetEventRecord
                                {
                                    AssetID = card.AssetID,
                                    Kind = AccumulatedDepreciationEventKind.Correction,
                                    EffectiveDate = req.InServiceDate.Date,
                                    Amount = preview.PendingCosts,
                                    FromAssetAccountID = card.AssetAccountID,
                                    ToAssetAccountID = preview.TargetAccountID,
                                    FromStatus = AssetCardStatus.Normalize(card.Status),
                                    Notes = FixedAssetService.TrimToLength("تسویه مانده جانبی للاشه برای "
                                        + preview.PendingLines.Count.ToString(CultureInfo.InvariantCulture)
                                        + " سطح که جدا از فهرست هزینه ثبت می‌شود", 500),
                                    UserID = userId,
                                });
                            }
                        }

                        // Line numbers are assigned inside Select. ToList materializes the lines
                        // at once, so the numbering runs 1 to n exactly once. Every line carries
                        // the asset code as NoPaper and the card's cost center.
                        int lineNo = 1;
                        var lines = preview.EntryLines.Select(value => new Regs.RegPostingLine
                        {
                            LineNo = lineNo++,
                            AccID = value.AccountID,
                            Debit = value.Debit,
                            Credit = value.Credit,
                            RegType = "Document_Manual",
                            Notes = FixedAssetService.TrimToLength(value.Note + "؛ " + card.AssetName + "؛ "
                                + card.AssetCode, 500),
                            NoPaper = card.AssetCode,
                            CostCenterID = card.CostCenterID,
                        }).ToList();
                        // The marker names the asset and the operation date. It ends with
                        // AssetEntryOwnership's event marker when an event exists, otherwise with
                        // the asset id.
                        string entryMarker = "ماژول دارایی‌ها: " + FixedAssetService.TrimToLength(card.AssetName, 100)
                            + "؛ کد دارایی: " + card.AssetCode
                            + "؛ عملیات: " + req.InServiceDate.ToString("yyyy/MM/dd") + "؛ "
                            + (eventID > 0L
                                ? AssetEntryOwnership.EventMarkerFor(card.AssetID, eventID)
                                : "شناسه دارایی: " + card.AssetID.ToString(CultureInfo.InvariantCulture));
                        string entryNote = string.IsNullOrWhiteSpace(req.Notes)
                            ? string.Empty : "؛ " + req.Notes.Trim();
                        // The user note is cut so that the marker plus the note stays within 500
                        // characters. When the marker alone reaches 500, Math.Max makes the budget
                        // 0.
                        string savedNote = entryMarker + (entryNote.Length != 0
                            ? FixedAssetService.TrimToLength(entryNote, Math.Max(0, 500 - entryMarker.Length)) ?? string.Empty
                            : string.Empty);
                        // The entry is posted with type code 6, the preview's fiscal year, the
                        // card's cost center and the in-service day, inside transaction t. A
                        // non-positive header id throws.
                        int regHeadID = reg.PostFromLines(ClsMain.Instance.GetRefCode(),
                            6, savedNote, "Resnet Erp",
                            userId, preview.FiscalYearID, card.CostCenterID, req.InServiceDate.Date,
                            lines, false, t);
                        if (regHeadID <= 0)
                            throw new InvalidOperationException("ثبت سند حسابداری رسمیله با خطا مواجه شد.");
                        // The header code is read from reg after posting and reused in the result,
                        // the message and the audit text.
                        string savedRegHeadCode = reg.RegHeadCode ?? string.Empty;

                        FixedAssetPostingHelpers.DeleteEventsByIds(c, t, regHeadID, new[] { eventID, correctionEventID });

                        // Cash-flow rows are synced for the new header with the same code 6 and
                        // within the same transaction.
                        new CashFlowSyncService().SyncAfterSaveOrUpdate(regHeadID,
                            6, CashFlowSyncService.ResolveSourceModule(6), card.AssetID, t);

                        // کارت با فیلدهای استهلاک و نگاشت‌های مؤثر به‌هنگام می‌شود.
                        TransferCard(c, t, card, preview, req);

                        result.Success = true;
                        result.EventID = eventID;
                        result.RegHeadID = regHeadID;
                        result.RegHeadCode = savedRegHeadCode;
                        result.Message = "رسمیله دارایی — " + card.AssetCode + " — " + card.AssetName + " با موفقیت ثبت شد."
                            + Environment.NewLine + "سند حسابداری به مبلغ "
                            + preview.TotalCost.ToString("N0") + " ریال به شماره "
                            + savedRegHeadCode
                            + Environment.NewLine + preview.CardChangeSummary;
                        // The audit entry uses c and t, so it is written within the same
                        // transaction as the posting.
                        new AuditTrailService(c, t).Log("AST", "ASSET_CAPITALIZED",
                            Convert.ToString(card.AssetID),
                            "رسمیله دارایی " + card.AssetName + " — کد " + card.AssetCode
                            + " — مبلغ " + preview.TotalCost.ToString("N0")
                            + " — " + req.InServiceDate.ToString("yyyy/MM/dd")
                            + " منتقل به " + savedRegHeadCode,
                            userId, preview.FiscalYearID);
                    });
                });
                return result;
            }
            catch (OperationCanceledException ex)
                when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                // User-facing validation exceptions, whether cancellation or invalid operation,
                // return their own message without being logged.
                result.Message = ex.Message;
                return result;
            }
            catch (InvalidOperationException ex)
                when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                // Any other exception is logged as an error. The returned code, when it is not
                // blank, is appended to the message.
                string code = MelroliaErrorHandling.LogException(ex,
                    MelroliaErrorCategory.Accounting,
                    "AssetCapitalizationService.Assimilate.Post", null,
                    "MariaDB",
                    "آیا پایگاه داده در دسترس قرار دارد؟",
                    severity: MelroliaErrorSeverity.Error);
                result.Message = "ثبت رسمیله با خطا مواجه شد." + (string.IsNullOrWhiteSpace(code) ? string.Empty : Environment.NewLine + "کد: " + code);
                return result;
            }
        }

        private void TransferCard(MySqlConnection connection, MySqlTransaction transaction,
            FixedAssetCard card, AssetCapitalizationPreview preview,
            AssetCapitalizationRequest req)
        {
            // Every update sets the target account, the new cost and UpdatedAt. The remaining
            // columns depend on whether the target is depreciable and whether the extended columns
            // exist.
            bool extended = _assets.HasExtendedColumns;
            var sets = new List<string>
            {
                "AssetAccountID=@AssetAccountID",
                "Cost=@Cost",
                "UpdatedAt=NOW()"
            };
            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter("@AssetID", MySqlDbType.Int32) { Value = card.AssetID },
                new MySqlParameter("@AssetAccountID", MySqlDbType.Int32) { Value = preview.TargetAccountID },
                new MySqlParameter("@Cost", MySqlDbType.Decimal) { Value = preview.TotalCost }
            };
            // For a depreciable target, the start month, both counter accounts and the life all
            // come from the preview values that ResolveTarget filled.
            if (preview.TargetIsDepreciable)
            {
                sets.Add("DepreciationStart=@DepStart");
                sets.Add("AccumDepAccountID=@AccumDepAccountID");
                sets.Add("DepExpenseAccountID=@DepExpenseAccountID");
                sets.Add("UsefulLifeMonths=@UsefulLifeMonths");
                parameters.Add(new MySqlParameter("@DepStart", MySqlDbType.Date) { Value = preview.DepreciationStartMonth.Date });
                parameters.Add(new MySqlParameter("@AccumDepAccountID", MySqlDbType.Int32) { Value = preview.TargetAccumDepAccountID });
                parameters.Add(new MySqlParameter("@DepExpenseAccountID", MySqlDbType.Int32) { Value = preview.TargetDepExpenseAccountID });
                parameters.Add(new MySqlParameter("@UsefulLifeMonths", MySqlDbType.Int32) { Value = preview.UsefulLifeMonths });
            }
            else
            {
                // For a non-depreciable target, the start date is cleared and both counter columns
                // point at the asset account itself. ResolveTarget treats that equality as "no
                // counter account" if the card is reclassified again.
                sets.Add("DepreciationStart=NULL");
                sets.Add("AccumDepAccountID=@AssetAccountID");
                sets.Add("DepExpenseAccountID=@AssetAccountID");
            }
            // The extended columns are written only when they exist. IsDepreciable is stored as 1
            // or 0. AnnualRate uses the declining or straight formula chosen by the card's
            // DepreciationMethod, and is null when the target is not depreciable or the life is 0.
            if (extended)
            {
                sets.Add("IsDepreciable=@IsDepreciable");
                sets.Add("AnnualRate=@AnnualRate");
                parameters.Add(new MySqlParameter("@IsDepreciable", MySqlDbType.Int32) { Value = preview.TargetIsDepreciable ? 1 : 0 });
                parameters.Add(new MySqlParameter("@AnnualRate", MySqlDbType.Decimal)
                {
                    Value = preview.TargetIsDepreciable && preview.UsefulLifeMonths > 0
                        ? (object)(DepreciationScheduleCalculator.IsDecliningBalance(card.DepreciationMethod)
                            ? DepreciationScheduleCalculator.DoubleDecliningRatePercent(preview.UsefulLifeMonths)
                            : DepreciationScheduleCalculator.AnnualRatePercent(preview.UsefulLifeMonths))
                        : DBNull.Value
                });
            }
            using (var cmd = new MySqlCommand("UPDATE FixedAssetCard SET "
                + string.Join(", ", sets) + " WHERE AssetID=@AssetID",
                connection, transaction))
            {
                cmd.Parameters.AddRange(parameters.ToArray());
                // Only a negative count throws. An update that matched no row returns 0 and
                // passes.
                if (cmd.ExecuteNonQuery() < 0)
                    throw new InvalidOperationException("به‌هنگام‌سازی کارت دارایی ناموفق بود.");
            }
        }

        private string ResolveTarget(AssetCapitalizationRequest req,
            FixedAssetCard card, AssetCapitalizationPreview preview)
        {
            // A missing target or a target equal to the current account is refused before any
            // query.
            if (req.TargetAssetAccountID <= 0)
                return "حساب تفصیلی مقصد مشخص نیست.";
            if (req.TargetAssetAccountID == card.AssetAccountID)
                return "حساب مقصد با حساب فعلی یکی است.";

            // AccType is looked up for the target. A missing row or a null value is reported as a
            // target that does not exist.
            object typeValue = Db.ExecuteScalar(
                "SELECT AccType FROM accounts WHERE AccID=@AccID",
                new MySqlParameter("@AccID", MySqlDbType.Int32)
                { Value = req.TargetAssetAccountID });
            string targetType = typeValue == null || typeValue == DBNull.Value
                ? string.Empty
                : (Convert.ToString(typeValue) ?? string.Empty).Trim();
            if (targetType.Length == 0)
                return "شماره حساب مقصد وجود ندارد.";
            // Account types beginning with "Title" are rejected.
            if (targetType.StartsWith("Title", StringComparison.Ordinal))
                return "حساب مقصد باید کل تفصیلی یا جزء تفصیلی مستقل باشد؛ «" + targetType + "» انتخاب نشده است.";

            // A type that IsAssetAccountCode accepts is treated as non-depreciable; every other
            // type needs counter accounts and a life.
            bool depreciable = !FixedAssetService.IsAssetAccountCode(targetType);
            preview.TargetIsDepreciable = depreciable;

            int accumWanted = 0, expenseWanted = 0, lifeWanted = 0;
            if (depreciable)
            {
                // A card counter account equal to its asset account counts as unset, matching what
                // TransferCard stores for non-depreciable cards.
                int cardAccum = card.AccumDepAccountID == card.AssetAccountID
                    ? 0 : card.AccumDepAccountID;
                int cardExpense = card.DepExpenseAccountID == card.AssetAccountID
                    ? 0 : card.DepExpenseAccountID;
                // Request values win, then the card's values, then Item1 and Item4 of the
                // suggestion for the target's type, but only for the slots that are still unset.
                accumWanted = req.TargetAccumDepAccountID > 0
                    ? req.TargetAccumDepAccountID : cardAccum;
                expenseWanted = req.TargetDepExpenseAccountID > 0
                    ? req.TargetDepExpenseAccountID : cardExpense;
                if (accumWanted <= 0 || expenseWanted <= 0)
                {
                    var sug = _assets.SuggestCounterAccounts(targetType);
                    if (accumWanted <= 0) accumWanted = sug.Item1;
                    if (expenseWanted <= 0) expenseWanted = sug.Item4;
                }
                // Both counter accounts are required; the message names the target type.
                if (accumWanted <= 0 || expenseWanted <= 0)
                    return "برای حساب مقصد مستهلک‌شونده هر دو حساب همتای استهلاک لازم است (فرمول: " + targetType + " ≈ 69/79 & 87/97 ≈).";
                // The life comes from the request when positive, otherwise from the card. Zero
                // blocks.
                lifeWanted = req.UsefulLifeMonths > 0
                    ? req.UsefulLifeMonths : card.UsefulLifeMonths;
                if (lifeWanted <= 0)
                    return "برای دارایی مستهلک‌شونده عمر مفید لازم است.";
            }

            // Counter accounts are passed as 0 for a non-depreciable target, so only the asset
            // account is validated in that case.
            string effErr = FixedAssetService.ValidateAccountCodes(Db,
                req.TargetAssetAccountID,
                depreciable ? accumWanted : 0,
                depreciable ? expenseWanted : 0,
                depreciable);
            if (effErr != null) return effErr;

            Dictionary<int, string> names = FixedAssetPostingHelpers.GetAssetCaptions(Db,
                new[] { req.TargetAssetAccountID });
            preview.TargetAccountID = req.TargetAssetAccountID;
            preview.TargetAccountCaption = names.TryGetValue(
                req.TargetAssetAccountID, out string caption) ? caption : string.Empty;
            // A non-depreciable target stores its own id as both counter accounts and a life of 0,
            // which is what TransferCard's non-depreciable branch expects.
            preview.TargetAccumDepAccountID = depreciable ? accumWanted : req.TargetAssetAccountID;
            preview.TargetDepExpenseAccountID = depreciable ? expenseWanted : req.TargetAssetAccountID;
            preview.UsefulLifeMonths = depreciable ? lifeWanted : 0;
            if (!depreciable)
                preview.Infos.Add("حساب مقصد (" + targetType
                    + ") مستهلک‌شونده نیست؛ ثبت رسمیله بدون استهلاک می‌گذرد.");
            return null;
        }

        private List<AssetAcquisitionCandidate> GetPendingAssetLines(int sourceAccountID, DateTime inServiceDate, int acquisitionRegHeadID)
        {
            var rows = new List<AssetAcquisitionCandidate>();
            // A non-positive source account gives an empty list without querying.
            if (sourceAccountID <= 0) return rows;
            string unlinkedFilter = HasAcquisitionColumn
                ? " AND NOT EXISTS (SELECT 1 FROM FixedAssetCard AS c WHERE c.AcquisitionRegHeadID = rh.RegHeadID)"
                : string.Empty;
            DataTable dt = new DataTable();
            // Selects debit lines with no cost center on the source account, up to the end of the
            // in-service day. Only unlinked headers pass when the link column exists, and the
            // anchor lower bound and posted filter also apply. Rows come oldest first.
            Db.GetData("SELECT rh.RegHeadID, rh.RegCode, rh.RegisterDate, a.AccID + 0 AS AccID, a.AccCode, a.AccName, rd.Value, rd.CostCenterID, rh.RegDesc, rd.Notes FROM registerdetail AS rd " +
                "INNER JOIN accounts AS a ON a.AccID = rd.AccID INNER JOIN registerheader AS rh ON rh.RegHeadID = rd.RegHeadID " +
                "WHERE rd.AccID = @AccID AND rh.RegisterDate < @ToDate AND rd.Value > 0 AND rd.CostCenterID IS NULL " + unlinkedFilter +
                AccountBalanceAnchorSql.LowerBoundClause("rh", "@AssetAnchorDate") + PostedEntriesSqlFilter.Clause("rh") + " ORDER BY rh.RegisterDate, rh.RegHeadID",
                new[] { new MySqlParameter("@AccID", MySqlDbType.Int32) { Value = sourceAccountID }, new MySqlParameter("@ToDate", MySqlDbType.DateTime) { Value = inServiceDate.Date.AddDays(1) }, new MySqlParameter("@AssetAnchorDate", MySqlDbType.DateTime) { Value = inServiceDate.Date }, new MySqlParameter("@AssetRegHeadID", MySqlDbType.Int32) { Value = acquisitionRegHeadID }, new MySqlParameter("@AssetManualRegType", MySqlDbType.VarChar) { Value = QuoteLiteral(Regs.RegTypeManual) }, new MySqlParameter("@AssetLegacyRegType", MySqlDbType.VarChar) { Value = QuoteLiteral(Regs.LegacyRegTypeDocumentManual) }, new MySqlParameter("@AssetManualFlag", MySqlDbType.VarChar) { Value = QuoteLiteral(Regs.RegHeadFlagManual) } }, dt);
            foreach (DataRow row in dt.Rows)
            {
                string description = JournalNoteDisplay.Clean(Convert.ToString(row["RegDesc"]));
                string notes = JournalNoteDisplay.Clean(Convert.ToString(row["Notes"]));
                // AccountID is set to the source account rather than read from the row, and no
                // cost center or counter data is filled.
                rows.Add(new AssetAcquisitionCandidate
                {
                    RegHeadID = Convert.ToInt32(row["RegHeadID"]),
                    RegHeadCode = Convert.ToString(row["RegCode"]) ?? string.Empty,
                    EntryDate = Convert.ToDateTime(row["RegisterDate"]).Date,
                    AccountID = sourceAccountID,
                    Amount = row["Value"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Value"]),
                    Description = description.Length > 0 ? description : notes,
                });
            }
            return rows;
        }

        /// <summary>
        /// Wraps the value in single quotes, doubles backslashes and quotes, and turns '\n' into a
        /// space. For example, it's becomes 'it''s', and null becomes ''.
        /// </summary>
        private static string QuoteLiteral(string value)
        {
            return "'" + (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''").Replace("\n", " ") + "'";
        }

        private void EnrichCounter(AssetAcquisitionCandidate c)
        {
            var dt = new DataTable();
            // The counter account is the first credit line of the header, ordered by RegLine. With
            // no credit line, the counter fields keep their defaults.
            Db.GetData("SELECT a.AccID + 0 AS AccID, a.AccCode, a.AccName FROM registerdetail AS rd INNER JOIN accounts AS a ON a.AccID = rd.AccID WHERE rd.RegHeadID = @RegHeadID AND rd.Value < 0 ORDER BY rd.RegLine LIMIT 1",
                new[] { new MySqlParameter("@RegHeadID", MySqlDbType.Int32) { Value = c.RegHeadID } }, dt);
            if (dt.Rows.Count == 0) return;
            c.CounterAccountID = Convert.ToInt32(dt.Rows[0]["AccID"]);
            c.CounterAccountCode = Convert.ToString(dt.Rows[0]["AccCode"]) ?? string.Empty;
            c.CounterAccountName = Convert.ToString(dt.Rows[0]["AccName"]) ?? string.Empty;
            // The supplier flag comes from the supplier map, and any exception from the map sets
            // it to false.
            try { c.CounterIsSupplier = UasChartMap.Position.Suppliers.Matches(c.CounterAccountCode); }
            catch (Exception) { c.CounterIsSupplier = false; }
        }

        private void EnrichCostCenterName(AssetAcquisitionCandidate c)
        {
            // The lookup is skipped when there is no cost center or a non-positive one. A missing
            // row gives an empty name.
            if (!c.CostCenterID.HasValue || c.CostCenterID.Value <= 0) return;
            object value = Db.ExecuteScalar("SELECT CostCenterTitle FROM cost_center WHERE CostCenterID = @CenterID", new MySqlParameter("@CenterID", MySqlDbType.Int32) { Value = c.CostCenterID.Value });
            c.CostCenterName = value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value);
        }

        private decimal AccountBalance(int accountID, DateTime toDate)
        {
            if (accountID <= 0) return 0m;
            // Debits minus credits through the end of toDate, limited by the anchor lower bound
            // and to posted entries. For example, debits of 1,500 and credits of 400 give 1,100.
            object value = Db.ExecuteScalar(
                "SELECT COALESCE(SUM(CASE WHEN rd.Value >= 0 THEN rd.Value ELSE 0 END),0) - COALESCE(SUM(CASE WHEN rd.Value < 0 THEN -rd.Value ELSE 0 END),0) FROM registerdetail AS rd INNER JOIN registerheader AS rh ON rh.RegHeadID = rd.RegHeadID WHERE rd.AccID = @AccID "
                + AccountBalanceAnchorSql.LowerBoundClause("rh", "@BalanceAnchorDate") + PostedEntriesSqlFilter.Clause("rh") + " AND rh.RegisterDate < @ToDate",
                new MySqlParameter("@AccID", MySqlDbType.Int32) { Value = accountID },
                new MySqlParameter("@ToDate", MySqlDbType.DateTime) { Value = toDate.Date.AddDays(1) },
                new MySqlParameter("@BalanceAnchorDate", MySqlDbType.DateTime) { Value = toDate.Date });
            // A null result gives 0; otherwise the balance is rounded with RoundMoney.
            return value == null || value == DBNull.Value ? 0m : FixedAssetPostingHelpers.RoundMoney(Convert.ToDecimal(value));
        }

        private static string BuildName(AssetAcquisitionCandidate candidate)
        {
            // The name uses the description with line breaks turned into " - ", capped at 120
            // characters. A blank description falls back to the account name under the same cap.
            string description = (candidate.Description ?? string.Empty).Trim();
            if (description.Length > 0)
            {
                string single = description.Replace(Environment.NewLine, " - ").Trim();
                if (single.Length > 0) return FixedAssetService.TrimToLength(single, 120);
            }
            return FixedAssetService.TrimToLength(candidate.AccountName, 120);
        }
    }
}
