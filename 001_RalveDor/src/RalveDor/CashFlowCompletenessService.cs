/*
 * Runs a set of completeness checks over cash flow rules and posting role settings, and gathers
 * every gap into one CashFlowCheckReport. Run reads the active rules once and shares them, with a
 * single database connection, across the cash-account, posted-line, orphan-rule and posting-role
 * checks. It then runs the name-rule check on the rules alone. Each check only appends findings
 * and never removes or edits earlier ones, and errors do not reach the caller: they become the
 * report's FailureReason, which makes Completed false.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveDor.AppForms.Settings;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor
{
    /// <summary>
    /// فحص اكتمال قواعد قائمة التدفقات النقدية.
    ///
    /// الفحص يُبلغ بصراحة عن الجيوب الفارغة والقواعد الناقصة بدل عرضها
    /// كأنها دليل مكتمل.
    /// </summary>
    public static class CashFlowCompletenessService
    {
        public const string TitleCashAccountWithoutRule = "حسابات نقدية بلا قاعدة تعريف";
        public const string TitlePostedUnclassified = "مبالغ مرحَّلة بلا تصنيف في قائمة التدفقات";
        public const string TitleRuleAccountMissing = "قواعد تشير إلى حساب غير موجود";
        public const string TitleIncludeWithoutSection = "قواعد إدراج بلا قسم تدفق";
        public const string TitleBucketUnknown = "قواعد ببند لا تعرفه قائمة التدفقات";
        public const string TitleCashRoleByName = "قواعد نقد بالاسم لا تُعتمد في التعريف";
        public const string TitlePostingRoleWithoutAccount = "أدوار ترحيل بلا حساب";
        public const string TitlePostingRoleAccountMissing = "أدوار ترحيل تشير إلى حساب محذوف";
        public const string TitlePostingRoleTypeMismatch = "أدوار ترحيل بحساب من نوع مخالف";
        public const string TitlePostingRoleMainAccount = "أدوار ترحيل مربوطة بحساب رئيسي";

        public static CashFlowCheckReport Run()
        {
            var report = new CashFlowCheckReport();
            // Without an applied database no check runs; the report comes back with zero findings
            // and a failure reason, so Headline shows that reason.
            if (!DatabaseAccess.IsDatabaseApplied)
            {
                report.FailureReason = Localization2.UiStrings.eg();
                return report;
            }

            try
            {
                var ruleRepo = new CashFlowRuleRepository();
                ruleRepo.EnsureSchema();
                // The later checks still test IsActive themselves, so they do not depend on what
                // the true argument filters.
                List<CashFlowRule> rules = ruleRepo.GetActiveRules(true);

                // One connection serves all four database checks and is disposed before the last
                // check, which needs only the rule list.
                using (var db = new DatabaseAccess())
                {
                    AddCashAccountsWithoutRule(db, rules, report);
                    AddUnclassifiedPostedLines(db, report);
                    AddOrphanRuleAccounts(db, rules, report);
                    AddPostingRoleGaps(db, report);
                }

                AddCashRoleByNameIgnored(rules, report);
            }
            catch (Exception ex)
            {
                // Findings added before the exception stay in the list, but the report is marked
                // not completed and Headline shows the failure text instead of the counts.
                report.FailureReason = RalveDor.Models.DaqiqErrorHandling.ToUserFriendlyMessage(ex,
                    Localization2.UiStrings.eH(), DaqiqErrorCategory.Accounting);
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting,
                    Localization2.UiStrings.eh(), null, Localization2.UiStrings.eI(), Localization2.UiStrings.ei());
            }

            return report;
        }

        /// <summary>حسابات جذرها «نقدية» وليس لها أي قاعدة مفعّلة — المصدر الرئيسي للمبالغ غير المصنفة.</summary>
        private static void AddCashAccountsWithoutRule(DatabaseAccess db, List<CashFlowRule> rules, CashFlowCheckReport report)
        {
            // Only codes under one of these root prefixes count as cash accounts; if the rules
            // yield no prefixes, no account qualifies and this check adds nothing.
            string[] cashPrefixes = CashFlowRuleRepository.CashRootPrefixesFromRules(rules);
            // Cash rules are the non-null active rules whose bucket equals DG() and whose source
            // module equals fH(), both compared ignoring case.
            var cashRules = rules
                .Where(r => r != null && r.IsActive)
                .Where(r => string.Equals(r.CashFlowBucket, Localization2.UiStrings.DG(), StringComparison.OrdinalIgnoreCase))
                .Where(r => string.Equals(r.SourceModule, Localization2.UiStrings.fH(), StringComparison.OrdinalIgnoreCase))
                .ToList();

            DataTable accounts = db.GetData(Localization2.UiStrings.eJ());
            foreach (DataRow row in accounts.Rows)
            {
                string code = (Convert.ToString(row[Localization2.UiStrings.z()]) ?? string.Empty).Trim();
                string name = (Convert.ToString(row[Localization2.UiStrings.aa()]) ?? string.Empty).Trim();
                if (code.Length == 0)
                    continue;
                // The prefix test is ordinal and case-sensitive. Example: with prefix 11 and a
                // Prefix-mode cash rule for 110, account 1105 is covered and skipped, account 1201
                // is not cash and is skipped, and account 1190 gets a blocking finding.
                if (!cashPrefixes.Any(p => code.StartsWith(p, StringComparison.Ordinal)))
                    continue;
                if (cashRules.Any(r => CashAccountUnderRule(r, code, name)))
                    continue;

                // Each uncovered cash account gets its own blocking finding, so several accounts
                // lacking a rule produce one line per account.
                report.Findings.Add(new CashFlowCheckFinding
                {
                    Kind = CashFlowCheckKind.CashAccountWithoutRule,
                    Severity = CashFlowCheckSeverity.Blocking,
                    Target = CashFlowCheckTarget.CashFlowRules,
                    GroupTitle = Localization2.UiStrings.ej(),
                    AccountCode = code,
                    AccountName = name,
                    Detail = Localization2.UiStrings.eK(),
                    FixHint = Localization2.UiStrings.ek() + CashFlowBucketCatalog.ArabicName(Localization2.UiStrings.DG()) + Localization2.UiStrings.eL()
                });
            }
        }

        /// <summary>مبالغ مرحّلة مجمّعة حسب الحساب وسبب عدم التصنيف.</summary>
        private static void AddUnclassifiedPostedLines(DatabaseAccess db, CashFlowCheckReport report)
        {
            // Each returned row becomes one blocking finding without further filtering; per the
            // summary, rows are grouped by account and reason.
            DataTable gaps = db.GetData(Localization2.UiStrings.el());
            foreach (DataRow row in gaps.Rows)
            {
                string code = Convert.ToString(row[Localization2.UiStrings.z()]) ?? string.Empty;
                string name = Convert.ToString(row[Localization2.UiStrings.aa()]) ?? string.Empty;
                // The raw reason code is kept in RuleKey, while Detail shows its readable form
                // from ReasonArabic.
                string reason = Convert.ToString(row[Localization2.UiStrings.eM()]) ?? string.Empty;
                // A null count or amount becomes zero; a zero amount then shows as a blank
                // AmountText, while Detail still prints 0 through ET().
                int cnt = row[Localization2.UiStrings.em()] == DBNull.Value ? 0 : Convert.ToInt32(row[Localization2.UiStrings.em()]);
                decimal amt = row[Localization2.UiStrings.eN()] == DBNull.Value ? 0m : Convert.ToDecimal(row[Localization2.UiStrings.eN()]);

                report.Findings.Add(new CashFlowCheckFinding
                {
                    Kind = CashFlowCheckKind.PostedLinesUnclassified,
                    Severity = CashFlowCheckSeverity.Blocking,
                    Target = CashFlowCheckTarget.CashFlowRules,
                    GroupTitle = Localization2.UiStrings.en(),
                    AccountCode = code,
                    AccountName = name,
                    RuleKey = reason,
                    Count = cnt,
                    Amount = amt,
                    Detail = cnt + Localization2.UiStrings.eO() + amt.ToString(Localization2.UiStrings.ET()) + Localization2.UiStrings.eo() + ReasonArabic(reason) + Localization2.UiStrings.eP(),
                    FixHint = Localization2.UiStrings.ep()
                });
            }
        }

        /// <summary>قواعد تشير إلى حسابات لم تعد موجودة في شجرة الحسابات، وقواعد إدراج بلا قسم أو ببند غير معروف.</summary>
        private static void AddOrphanRuleAccounts(DatabaseAccess db, List<CashFlowRule> rules, CashFlowCheckReport report)
        {
            // Holds trimmed, non-empty account codes compared ordinally, so lookups are exact and
            // case-sensitive.
            var codes = new HashSet<string>(StringComparer.Ordinal);
            foreach (DataRow row in db.GetData(Localization2.UiStrings.eQ()).Rows)
            {
                string c = (Convert.ToString(row[Localization2.UiStrings.z()]) ?? string.Empty).Trim();
                if (c.Length > 0)
                    codes.Add(c);
            }

            foreach (CashFlowRule rule in rules)
            {
                if (rule == null || !rule.IsActive)
                    continue;
                string account = (rule.AccountCode ?? string.Empty).Trim();
                if (account.Length > 0)
                {
                    // Prefix rules need at least one code that starts with the prefix; every other
                    // mode, name-based ones included, needs the exact code in the set. Example:
                    // with codes {4101}, a Prefix rule for 41 passes and an ExactCode rule for 41
                    // is reported missing. A blank account code skips this test.
                    bool exists = rule.MatchMode == CashFlowMatchMode.Prefix
                        ? codes.Any(c => c.StartsWith(account, StringComparison.Ordinal))
                        : codes.Contains(account);
                    if (!exists)
                    {
                        report.Findings.Add(new CashFlowCheckFinding
                        {
                            Kind = CashFlowCheckKind.RuleAccountMissing,
                            Severity = CashFlowCheckSeverity.Blocking,
                            Target = CashFlowCheckTarget.CashFlowRules,
                            GroupTitle = Localization2.UiStrings.eq(),
                            RuleKey = rule.RuleCode,
                            AccountCode = account,
                            AccountName = rule.RuleName,
                            Detail = Localization2.UiStrings.eR() + RuleText(rule) + Localization2.UiStrings.er() + account + Localization2.UiStrings.eS(),
                            FixHint = Localization2.UiStrings.es()
                        });
                    }
                }

                // The section and bucket checks are independent, so one Include rule can yield up
                // to three findings when combined with the missing-account one above.
                if (rule.Treatment == CashFlowTreatment.Include)
                {
                    if (!rule.CashFlowSection.HasValue || rule.CashFlowSection.Value <= 0)
                    {
                        report.Findings.Add(new CashFlowCheckFinding
                        {
                            Kind = CashFlowCheckKind.IncludeRuleWithoutSection,
                            Severity = CashFlowCheckSeverity.Blocking,
                            Target = CashFlowCheckTarget.CashFlowRules,
                            GroupTitle = Localization2.UiStrings.eT(),
                            RuleKey = rule.RuleCode,
                            AccountCode = account,
                            AccountName = rule.RuleName,
                            Detail = Localization2.UiStrings.eR() + RuleText(rule) + Localization2.UiStrings.et(),
                            FixHint = Localization2.UiStrings.eU()
                        });
                    }

                    string bucket = (rule.CashFlowBucket ?? string.Empty).Trim();
                    // An empty bucket and an unknown one share a finding kind and differ only in
                    // the Detail text chosen below.
                    if (bucket.Length == 0 || !CashFlowBucketCatalog.IsKnown(bucket))
                    {
                        report.Findings.Add(new CashFlowCheckFinding
                        {
                            Kind = CashFlowCheckKind.RuleBucketUnknown,
                            Severity = CashFlowCheckSeverity.Blocking,
                            Target = CashFlowCheckTarget.CashFlowRules,
                            GroupTitle = Localization2.UiStrings.eu(),
                            RuleKey = rule.RuleCode,
                            AccountCode = account,
                            AccountName = rule.RuleName,
                            Detail = bucket.Length == 0
                                ? Localization2.UiStrings.eR() + RuleText(rule) + Localization2.UiStrings.ev()
                                : Localization2.UiStrings.eR() + RuleText(rule) + Localization2.UiStrings.eV(),
                            FixHint = Localization2.UiStrings.eW()
                        });
                    }
                }
            }
        }

        private static void AddCashRoleByNameIgnored(List<CashFlowRule> rules, CashFlowCheckReport report)
        {
            // CashRoleRulesIgnoredByDefinition decides which rules count as ignored; each rule it
            // returns becomes a Warning rather than a blocking finding, and no account code is
            // set.
            foreach (CashFlowRule rule in CashFlowRuleRepository.CashRoleRulesIgnoredByDefinition(rules))
            {
                report.Findings.Add(new CashFlowCheckFinding
                {
                    Kind = CashFlowCheckKind.CashRoleByNameIgnored,
                    Severity = CashFlowCheckSeverity.Warning,
                    Target = CashFlowCheckTarget.CashFlowRules,
                    GroupTitle = Localization2.UiStrings.ew(),
                    RuleKey = rule.RuleCode,
                    AccountName = rule.RuleName,
                    Detail = Localization2.UiStrings.eR() + RuleText(rule) + Localization2.UiStrings.eX(),
                    FixHint = Localization2.UiStrings.ex()
                });
            }
        }

        /// <summary>قواعد كل دور ترحيل: بلا حساب/حساب محذوف/نوع مخالف/ربط بحساب رئيسي.</summary>
        private static void AddPostingRoleGaps(DatabaseAccess db, CashFlowCheckReport report)
        {
            // Every account is loaded once into a map keyed by primary key, holding the code, the
            // eZ() type and a flag that is true only when the ez() column equals 1; a later row
            // with the same key overwrites an earlier one.
            var settings = new PostingAccountSettingsService();
            DataTable roleRows = settings.GetRulesTable();
            // Expected account types are looked up by the role's rule code, and roles without an
            // entry skip the type comparison.
            Dictionary<string, string> expected = CriticalSettingsService.GetExpectedAccountTypes();
            var accountByPk = new Dictionary<int, Tuple<string, string, bool>>();
            foreach (DataRow row in db.GetData(Localization2.UiStrings.eY()).Rows)
                accountByPk[Convert.ToInt32(row[Localization2.UiStrings.ey()])] =
                    Tuple.Create(Convert.ToString(row[Localization2.UiStrings.z()]) ?? string.Empty,
                        Convert.ToString(row[Localization2.UiStrings.eZ()]) ?? string.Empty,
                        Convert.ToInt32(row[Localization2.UiStrings.ez()]) == 1);

            foreach (DataRow row in roleRows.Rows)
            {
                // A null FA() value counts as active, so only rows that are explicitly false are
                // skipped.
                if (!(row[Localization2.UiStrings.FA()] == DBNull.Value || Convert.ToBoolean(row[Localization2.UiStrings.FA()])))
                    continue;
                string ruleCode = Convert.ToString(row[Localization2.UiStrings.Fa()]) ?? string.Empty;
                string roleName = Convert.ToString(row[Localization2.UiStrings.FB()]) ?? string.Empty;
                // A null required value means optional, and null keys become 0, which the checks
                // below treat as no account.
                bool required = row[Localization2.UiStrings.Fb()] != DBNull.Value && Convert.ToBoolean(row[Localization2.UiStrings.Fb()]);
                int mapped = row[Localization2.UiStrings.FC()] == DBNull.Value ? 0 : Convert.ToInt32(row[Localization2.UiStrings.FC()]);
                int accountPk = row[Localization2.UiStrings.Fc()] == DBNull.Value ? 0 : Convert.ToInt32(row[Localization2.UiStrings.Fc()]);

                // The checks run in a fixed order, and each of the first two ends the row: a
                // positive Fc() key missing from the map is reported, and nothing else is checked
                // for that role.
                if (accountPk > 0 && !accountByPk.ContainsKey(accountPk))
                {
                    report.Findings.Add(new CashFlowCheckFinding
                    {
                        Kind = CashFlowCheckKind.PostingRoleAccountMissing,
                        Severity = CashFlowCheckSeverity.Blocking,
                        Target = CashFlowCheckTarget.PostingRules,
                        GroupTitle = Localization2.UiStrings.FD(),
                        RuleKey = ruleCode,
                        AccountName = roleName,
                        Detail = Localization2.UiStrings.Fd() + RoleText(ruleCode, roleName) + Localization2.UiStrings.FE(),
                        FixHint = Localization2.UiStrings.Fe()
                    });
                    continue;
                }

                // An unmapped role blocks only when it is required and is a warning otherwise.
                // Example: required false and FC() null give mapped 0 and a Warning finding.
                if (mapped <= 0)
                {
                    report.Findings.Add(new CashFlowCheckFinding
                    {
                        Kind = CashFlowCheckKind.PostingRoleWithoutAccount,
                        Severity = required ? CashFlowCheckSeverity.Blocking : CashFlowCheckSeverity.Warning,
                        Target = CashFlowCheckTarget.PostingRules,
                        GroupTitle = Localization2.UiStrings.FF(),
                        RuleKey = ruleCode,
                        AccountName = roleName,
                        AccountCode = Convert.ToString(row[Localization2.UiStrings.Ff()]) ?? string.Empty,
                        Detail = required ? Localization2.UiStrings.Fd() + RoleText(ruleCode, roleName) + Localization2.UiStrings.Fg()
                            : Localization2.UiStrings.Fd() + RoleText(ruleCode, roleName) + Localization2.UiStrings.FG(),
                        FixHint = Localization2.UiStrings.FH()
                    });
                    continue;
                }

                Tuple<string, string, bool> account;
                // A positive mapped key with no matching account is skipped here without any
                // finding.
                if (!accountByPk.TryGetValue(mapped, out account))
                    continue;

                // An account with the flag set is reported unless IsYes accepts the row's Fh()
                // value; this does not end the row, so the type check below still runs.
                if (account.Item3 && !IsYes(Convert.ToString(row[Localization2.UiStrings.Fh()])))
                {
                    report.Findings.Add(new CashFlowCheckFinding
                    {
                        Kind = CashFlowCheckKind.PostingRoleMainAccount,
                        Severity = CashFlowCheckSeverity.Blocking,
                        Target = CashFlowCheckTarget.PostingRules,
                        GroupTitle = Localization2.UiStrings.FI(),
                        RuleKey = ruleCode,
                        AccountCode = account.Item1,
                        AccountName = roleName,
                        Detail = Localization2.UiStrings.Fd() + RoleText(ruleCode, roleName) + Localization2.UiStrings.Fi() + account.Item1 + Localization2.UiStrings.FJ(),
                        FixHint = Localization2.UiStrings.Fj()
                    });
                }

                string expectedType;
                // A mismatch needs a non-blank expected type and a non-blank account type that
                // differ ignoring case; if either side is blank, the role passes.
                if (expected.TryGetValue(ruleCode, out expectedType)
                    && !string.IsNullOrWhiteSpace(expectedType) && !string.IsNullOrWhiteSpace(account.Item2)
                    && !string.Equals(expectedType, account.Item2, StringComparison.OrdinalIgnoreCase))
                {
                    report.Findings.Add(new CashFlowCheckFinding
                    {
                        Kind = CashFlowCheckKind.PostingRoleTypeMismatch,
                        Severity = CashFlowCheckSeverity.Blocking,
                        Target = CashFlowCheckTarget.PostingRules,
                        GroupTitle = Localization2.UiStrings.FK(),
                        RuleKey = ruleCode,
                        AccountCode = account.Item1,
                        AccountName = roleName,
                        Detail = Localization2.UiStrings.Fd() + RoleText(ruleCode, roleName) + Localization2.UiStrings.Fk() + TypeText(expectedType) + Localization2.UiStrings.FL() + TypeText(account.Item2) + Localization2.UiStrings.eP(),
                        FixHint = Localization2.UiStrings.Fl()
                    });
                }
            }
        }

        private static string RoleText(string ruleCode, string roleName)
        {
            // The caption comes from PostingRoleGuide and is built from the role name plus the
            // question it returns for the rule code, with FM() as the extra argument.
            return PostingRoleGuide.RoleCaption(roleName, PostingRoleGuide.QuestionOf(ruleCode, Localization2.UiStrings.FM()));
        }

        private static string RuleText(CashFlowRule r)
        {
            // A null rule passes a null name on to RuleNameText instead of throwing.
            return CashFlowRuleDisplay.RuleNameText(r == null ? null : r.RuleName);
        }

        private static bool IsYes(string value)
        {
            // Null becomes empty, and the value is trimmed and then compared to Fm() ignoring
            // case.
            return string.Equals((value ?? string.Empty).Trim(), Localization2.UiStrings.Fm(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool CashAccountUnderRule(CashFlowRule r, string accountCode, string accountName)
        {
            // Null rules, and any match mode not listed below, never cover an account.
            if (r == null) return false;
            switch (r.MatchMode)
            {
                case CashFlowMatchMode.ExactCode:
                    return string.Equals(accountCode, (r.AccountCode ?? string.Empty).Trim(), StringComparison.Ordinal);
                case CashFlowMatchMode.Prefix:
                    // An empty prefix is rejected because StartsWith with an empty string is true
                    // for every code, which would mark all cash accounts as covered.
                    string p = (r.AccountCode ?? string.Empty).Trim();
                    return p.Length > 0 && accountCode.StartsWith(p, StringComparison.Ordinal);
                case CashFlowMatchMode.NameContains:
                    string pat = (r.AccountNamePattern ?? string.Empty).Trim();
                    // Name matching ignores case, unlike the two code modes, which are ordinal.
                    return pat.Length > 0 && accountName.IndexOf(pat, StringComparison.OrdinalIgnoreCase) >= 0;
                default:
                    return false;
            }
        }

        public static string ReasonArabic(string autoRuleCode)
        {
            // The four known codes are compared after trimming; any other non-blank code goes
            // untrimmed to RuleText, and a blank or null code gets the FR() text.
            string c = (autoRuleCode ?? string.Empty).Trim();
            if (c == Localization2.UiStrings.FN()) return Localization2.UiStrings.FP();
            if (c == Localization2.UiStrings.Fn()) return Localization2.UiStrings.Fp();
            if (c == Localization2.UiStrings.FO()) return Localization2.UiStrings.FQ();
            if (c == Localization2.UiStrings.Fo()) return Localization2.UiStrings.Fq();
            if (!string.IsNullOrWhiteSpace(autoRuleCode)) return CashFlowRuleDisplay.RuleText(autoRuleCode, null);
            return Localization2.UiStrings.FR();
        }

        private static string TypeText(string accountType)
        {
            // The input is trimmed and lowercased before comparison; an unknown type comes back as
            // given and untrimmed, and null comes back empty.
            string t = (accountType ?? string.Empty).Trim().ToLowerInvariant();
            if (t == Localization2.UiStrings.Fr()) return Localization2.UiStrings.FU();
            if (t == Localization2.UiStrings.FS()) return Localization2.UiStrings.Fu();
            if (t == Localization2.UiStrings.Fs()) return Localization2.UiStrings.FV();
            if (t == Localization2.UiStrings.FT()) return Localization2.UiStrings.Fv();
            if (t == Localization2.UiStrings.Ft()) return Localization2.UiStrings.FW();
            return accountType ?? string.Empty;
        }
    }
}
