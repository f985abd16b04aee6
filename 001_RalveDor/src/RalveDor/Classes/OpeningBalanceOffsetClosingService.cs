/*
 * Finds the leftover balance on the account resolved for the income-statement control rule and
 * closes it into a chosen equity account with one balanced two-line journal entry. BuildPreview
 * resolves that account and reads its signed credit-minus-debit balance through
 * ProfitAppropriationService. It then collects the allowed target accounts and reports either
 * CanPost or the first reason that blocks posting. Post checks the reason text and rebuilds the
 * preview for the posting date. It then reloads the balance inside a database transaction, posts
 * the entry under a company-level posting scope, and writes an audit record after the transaction.
 * Exceptions flagged as user-facing validation become the result message, and any other exception
 * reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.AppForms.Settings;
using RalveDor.AppReports.Common;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    /// <summary>
    /// إقفال إدراجي احترازي لرصيد إثبات التملك دون أرصدة افتتاحية ليصبح صافي الحقوق الملكية
    /// صفراً عندما يتبقى فرق فتح بسبب قيد افتتاحي زائد. لا يعدل قيود الافتتاح.
    /// </summary>
    public sealed class OpeningBalanceOffsetClosingService
    {
        /// <summary>
        /// This prefix starts every line note, the entry description and the audit text, so entries
        /// made here can be found by searching for it.
        /// </summary>
        public const string NoteMarker = "[OPENING_OFFSET_CLOSE]";

        /// <summary>
        /// This is passed to each ProfitAppropriationService created here, so balance reads and the
        /// posting transaction use the same access object.
        /// </summary>
        private readonly DatabaseAccess _db;

        /// <summary>
        /// One account the offset may be closed against. ToString returns Caption, so a list
        /// control bound to these objects shows the group, code and name.
        /// </summary>
        public sealed class TargetOption
        {
            public int AccountID { get; set; }
            public string AccountCode { get; set; } = string.Empty;
            public string AccountName { get; set; } = string.Empty;
            public string Group { get; set; } = string.Empty;
            public string Caption => Group + " — " + AccountCode + " - " + AccountName;
            public override string ToString() => Caption;
        }

        /// <summary>
        /// CanPost is true only when every check in BuildPreview passes; otherwise BlockReason
        /// holds the message. Targets stays empty when the control account cannot be resolved.
        /// </summary>
        public sealed class OffsetPreview
        {
            public bool CanPost { get; set; }
            public string BlockReason { get; set; } = string.Empty;
            public int OffsetAccountID { get; set; }
            public string OffsetCaption { get; set; } = string.Empty;
            /// <summary>
            /// This is signed: a positive value means credits exceed debits on the control account,
            /// and a negative value means debits exceed credits.
            /// </summary>
            public decimal CreditNatureBalance { get; set; }
            public List<TargetOption> Targets { get; } = new List<TargetOption>();
        }

        /// <summary>
        /// RegHeadID and RegHeadCode are set only inside the transaction after PostFromLines
        /// returns a positive ID.
        /// </summary>
        public sealed class OffsetPostResult
        {
            public bool Success { get; set; }
            public string Message { get; set; } = string.Empty;
            public int RegHeadID { get; set; }
            public string RegHeadCode { get; set; } = string.Empty;
        }

        public OpeningBalanceOffsetClosingService(DatabaseAccess? db = null)
        {
            _db = db ?? new DatabaseAccess();
        }

        /// <summary>
        /// The checks run in a fixed order and the first failure returns: unresolved control
        /// account, then no target accounts, then a balance too small to close.
        /// </summary>
        public OffsetPreview BuildPreview(DateTime asOfInclusive)
        {
            var preview = new OffsetPreview();
            var posting = new PostingAccountSettingsService();
            var offset = posting.GetRuleResolution(ProfitClosingPolicy.RuleIncomeStatementControlParent);
            if (!offset.IsResolved)
            {
                preview.BlockReason = "لا يمكن العثور على رقم حساب التحكم «ملخص قائمة الدخل». "
                    + PostingRoleGuide.RoleCaption(offset.RuleName, "ملخص قائمة الدخل") + " — "
                    + PostingRoleGuide.WhereToSet(ProfitClosingPolicy.RuleIncomeStatementControlParent) + '.';
                return preview;
            }

            preview.OffsetAccountID = offset.EffectiveAccountID;
            // If the account row is missing, the caption falls back to the bare account ID.
            preview.OffsetCaption = LoadAccountCaption(offset.EffectiveAccountID);
            var pac = new ProfitAppropriationService(_db);
            // Passing a null transaction reads the balance outside any transaction; Post reloads
            // it later inside its own transaction.
            preview.CreditNatureBalance = pac.LoadCreditNatureBalance(offset.EffectiveAccountID, asOfInclusive, null);
            // Targets are gathered before the balance test, so a preview blocked only for a zero
            // balance still lists them.
            AddTargetOption(preview.Targets, posting);
            if (preview.Targets.Count == 0)
            {
                preview.BlockReason = "لذكر حسابات أرباح مجمعة أو رأس المال على شجرة الحسابات كأبناء لأي حساب يسمى:\n"
                    +"1.حقوق رأس المال\n2.الإحتياطي\n3.الأرباح المبقاه";
                return preview;
            }

            // A balance whose absolute value is below 0.005 counts as zero. For example, 0.004 is
            // blocked, while 0.005 or -0.01 allows posting.
            if (Math.Abs(preview.CreditNatureBalance) < 0.005m)
            {
                preview.BlockReason = "لا يوجد متبقٍ في إثبات التملك يستدعي قيداً إدراجياً.";
                return preview;
            }

            preview.CanPost = true;
            return preview;
        }

        /// <param name="targetAccountId">الحساب المحدد من قائمة المرشحين (حقوق رأس المال / احتياطي / أرباح مجمعة).</param>
        public OffsetPostResult Post(DateTime postingDate, int targetAccountId, string reason, int userId)
        {
            // Post never trusts an earlier preview: it rebuilds the preview for the posting date
            // and checks the balance again inside the transaction before writing.
            var result = new OffsetPostResult();
            // The reason must still have at least 10 characters after trimming; null, empty or
            // whitespace-only text is rejected before any database work.
            if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 10)
            {
                result.Message = "يجب إدخال سبب واضح (10 أحرف على الأقل) في حقل المبرر قبل الترحيل.";
                return result;
            }

            try
            {
                var preview = BuildPreview(postingDate.Date);
                if (!preview.CanPost)
                {
                    result.Message = preview.BlockReason;
                    return result;
                }

                // Only an account in the freshly built candidate list is accepted, so an ID picked
                // from a stale screen that is no longer a candidate is refused.
                var target = preview.Targets.FirstOrDefault(t => t.AccountID == targetAccountId);
                if (target == null)
                {
                    result.Message = "الحساب المحدد غير مدرج في قائمة المرشحين المسموح بها لهذا النوع من الإقفال.";
                    return result;
                }
                // The fiscal year for the posting date is made sure to be open before the
                // transaction starts, and its ID is used for both the entry and the audit record.
                int fiscalYearId = new FiscalYear().EnsureOpenYearForDate(postingDate.Date);
                string cleanReason = reason.Trim();
                var reg = new Regs();
                decimal postedAmount = 0m;

                // The balance is read again with the transaction's connection. If it has dropped
                // below 0.005 since the preview, the thrown exception stops the callback before
                // any lines are posted.
                _db.InTransaction((cn, tx) =>
                {
                    var balance = new ProfitAppropriationService(_db)
                        .LoadCreditNatureBalance(preview.OffsetAccountID, postingDate.Date, tx);
                    if (Math.Abs(balance) < 0.005m)
                        throw new InvalidOperationException("تم تغير رصيد إثبات التملك بعد فتح الشاشة. أعد فتح الشاشة قبل الترحيل.");

                    // The line direction follows the sign. A balance of 1,200 gives debit control
                    // 1,200 and credit target 1,200. A balance of -300 gives debit target 300 and
                    // credit control 300. Both lines carry the same amount, so the entry balances.
                    decimal amount = Math.Abs(balance);
                    var lines = new List<Regs.RegPostingLine>();
                    if (balance > 0m)
                    {
                        lines.Add(PostLine(preview.OffsetAccountID, amount, 0m, NoteMarker + " Debit offset credit nature balance", 1));
                        lines.Add(PostLine(target.AccountID, 0m, amount, NoteMarker + " Closing capital/reserve shortfall", 2));
                    }
                    else
                    {
                        lines.Add(PostLine(target.AccountID, amount, 0m, NoteMarker + " Closing capital/reserve shortfall", 1));
                        lines.Add(PostLine(preview.OffsetAccountID, 0m, amount, NoteMarker + " Credit offset debit nature balance", 2));
                    }

                    int regHeadId;
                    // The using block disposes the posting scope even if PostFromLines throws.
                    using (new CompanyLevelPostingScope())
                    {
                        // The entry timestamp is set to midday of the posting date, and the
                        // description joins the marker, the target code and name, and the trimmed
                        // reason.
                        regHeadId = reg.PostFromLines(
                            ClsMain.Instance.GetRefCode(),
                            6,
                            NoteMarker + " إقفال احترازي لفرق فتح مع الحساب: "
                                + target.AccountCode + " - " + target.AccountName + " — " + cleanReason + " : " + "إثبات التملك",
                            "اقفال احترازي بعد افتتاح",
                            userId,
                            fiscalYearId,
                            null,
                            postingDate.Date.AddHours(12),
                            lines,
                            false,
                            tx);
                    }

                    // A non-positive header ID counts as a failed post and is raised inside the
                    // transaction callback.
                    if (regHeadId <= 0)
                        throw new InvalidOperationException("فشل إنشاء قيد الإقفال الاحترازي.");

                    result.RegHeadID = regHeadId;
                    result.RegHeadCode = reg.RegHeadCode;
                    // The signed balance is kept, so for a debit-nature balance the success
                    // message shows a negative amount, for example -300.00.
                    postedAmount = balance;
                });

                // Success is set only after InTransaction returns without throwing.
                result.Success = true;
                result.Message = "تم ترحيل قيد إقفال احترازي بمبلغ "
                    + postedAmount.ToString("N2", CultureInfo.InvariantCulture)
                    + " باستخدام القيد المزدوج مع الحساب: " + target.AccountCode + " - " + target.AccountName
                    + " — رقم اليومية: " + result.RegHeadCode;

                // The audit write has its own try block. If it fails, the error is logged, but
                // Success stays true because the entry is already posted.
                try
                {
                    new AuditTrailService(_db).Log(
                        AuditTrailService.EntityRegs6,
                        "AccountingClosing",
                        result.RegHeadID.ToString(CultureInfo.InvariantCulture),
                        NoteMarker + " رقم اليومية=" + result.RegHeadCode + " التحكم «ملخص قائمة الدخل» مع "
                        + target.AccountCode + " — " + cleanReason,
                        userId,
                        fiscalYearId);
                }
                catch (Exception ex)
                {
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting,
                        "إقفال احترازي", null, "بعد إقفال تيسير المحاسبة", "AuditTrailForOpeningOffset");
                }
            }
            catch (OperationCanceledException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
            }
            catch (InvalidOperationException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Returns "number - name" for the account, or just the ID as text when no row matches.
        /// </summary>
        private string LoadAccountCaption(int accountId)
        {
            var dt = new DataTable();
            _db.GetData(
                "SELECT AccountNumber,AccountName FROM tbl_accounts WHERE AccID=@id",
                new[] { new MySqlParameter("@id", MySqlDbType.Int32) { Value = accountId } },
                dt);
            if (dt.Rows.Count == 0) return accountId.ToString(CultureInfo.InvariantCulture);
            return Convert.ToString(dt.Rows[0]["AccountNumber"]) + " - " + Convert.ToString(dt.Rows[0]["AccountName"]);
        }

        /// <summary>
        /// يجمع مرشحي حسابات القيد التصحيحي.
        /// </summary>
        private void AddTargetOption(List<TargetOption> options, PostingAccountSettingsService posting)
        {
            // Capital candidates are active accounts whose preferred-parent column is null and
            // whose number starts with one of the paid-in-capital prefixes. The reserve and
            // retained-earnings role accounts are then appended.
            var leaf = UasStatementMap.EquityChanges.Leaves.FirstOrDefault(l => l.Key == UasStatementMap.EquityChanges.LeafPaidInCapital);
            string[] prefixes = leaf?.Prefixes ?? Array.Empty<string>();
            if (prefixes.Length > 0)
            {
                var parameters = new List<MySqlParameter>();
                var keyConditions = new List<string>();
                for (int i = 0; i < prefixes.Length; i++)
                {
                    // Blank or non-digit prefixes are skipped, but the parameter name still uses
                    // the loop index, so names can have gaps such as @eq0 and @eq2.
                    if (string.IsNullOrWhiteSpace(prefixes[i])) continue;
                    if (!prefixes[i].All(char.IsDigit)) continue;
                    string p = "@eq" + i.ToString(CultureInfo.InvariantCulture);
                    keyConditions.Add("a.AccountNumber LIKE " + p + " ESCAPE '\\\\'");
                    parameters.Add(new MySqlParameter(p, MySqlDbType.VarChar) { Value = prefixes[i] + "%" });
                }

                // When no usable prefix remains, no query runs and the capital group adds nothing.
                if (keyConditions.Count > 0)
                {
                    var dt = new DataTable();
                    _db.GetData(
                        "SELECT a.AccID,a.AccountNumber,a.AccountName " +
                        "FROM tbl_accounts AS a " +
                        "WHERE a.IsActive=1 AND " + AccountHierarchyService.PreferredParentAccountColumn + " IS NULL " +
                        "AND (" + string.Join(" OR ", keyConditions) + ") " +
                        "ORDER BY a.AccountNumber",
                        parameters.ToArray(),
                        dt);

                    foreach (DataRow row in dt.Rows)
                    {
                        options.Add(new TargetOption
                        {
                            AccountID = Convert.ToInt32(row["AccID"]),
                            AccountCode = Convert.ToString(row["AccountNumber"]) ?? string.Empty,
                            AccountName = Convert.ToString(row["AccountName"]) ?? string.Empty,
                            Group = "حقوق رأس المال"
                        });
                    }
                }
            }

            // Each role account is added only if its rule resolves and its account is not already
            // listed, so an account found by prefix appears once.
            AddRoleAccountIfMissing(options, posting,
                "posting_default_reserve", "إثبات التملك — احتياطي/احتياطي رأسمالي");
            AddRoleAccountIfMissing(options, posting,
                "posting_default_retained", "إثبات التملك — أرباح مبقاة");
        }

        private void AddRoleAccountIfMissing(List<TargetOption> options, PostingAccountSettingsService posting,
            string ruleName, string groupLabel)
        {
            var resolution = posting.GetRuleResolution(ruleName);
            if (!resolution.IsResolved || options.Any(o => o.AccountID == resolution.EffectiveAccountID)) return;

            var dt = new DataTable();
            _db.GetData(
                "SELECT AccountNumber,AccountName FROM tbl_accounts WHERE AccID=@id",
                new[] { new MySqlParameter("@id", MySqlDbType.Int32) { Value = resolution.EffectiveAccountID } },               dt);

            // A resolved account with no matching row is still added, with an empty code and name.
            options.Add(new TargetOption
            {
                AccountID = resolution.EffectiveAccountID,
                AccountCode = dt.Rows.Count > 0 ? Convert.ToString(dt.Rows[0]["AccountNumber"]) ?? string.Empty : string.Empty,
                AccountName = dt.Rows.Count > 0 ? Convert.ToString(dt.Rows[0]["AccountName"]) ?? string.Empty : string.Empty,
                Group = groupLabel
            });
        }

        /// <summary>
        /// Builds one journal line with a fixed entry-type label; the caller supplies the debit or
        /// credit side and the line number.
        /// </summary>
        private static Regs.RegPostingLine PostLine(int accountId, decimal debit, decimal credit, string note, int lineNo)
        {
            return new Regs.RegPostingLine
            {
                AccID = accountId,
                Debit = debit,
                Credit = credit,
                RegType = "اقفال",
                Notes = note,
                LineNo = lineNo
            };
        }
    }
}
