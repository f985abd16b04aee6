/*
 * Plans and carries out moving one sub-account, with its whole subtree, under a different main
 * account in the MySQL accounts table. BuildPlan reads the account and the target, collects the
 * subtree breadth-first and runs every Reject* check, each of which throws on its first violation.
 * It then asks GenerateChildCode for the root's new code, re-prefixes each descendant's code, and
 * checks the final codes against accounts outside the subtree. The resulting AccountTreeMovePlan
 * is the only state handed to ParkSubtree and then ApplyDescendants, which all run on the caller's
 * connection and transaction. The declared-anchor map is the one piece of shared state: it is
 * built lazily under a lock and then kept for the process lifetime.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Localization2;
using Messages;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.Accounts
{
    /// <summary>
    /// Account-tree "move to another top-level account" service. A sub-account (child at any depth) may be
    /// re-parented under another main account: its whole subtree is re-coded under the new parent's prefix, and
    /// every row that shared the root's <c>AccountType</c>/<c>DMType</c>/<c>AccountCatID</c> switches to the
    /// new parent's. The caller owns the transaction; this class only plans, validates and mutates.
    /// </summary>
    public static class AccountTreeMoveService
    {
        private const string ParkMarker = "~";

        /// <summary>
        /// BuildPlan compares every recoded length against this cap. It rejects the whole plan if
        /// even one node's new code would exceed it.
        /// </summary>
        private const int MaxAccountCodeLength = 50;
        /// <summary>Safety cap on subtree size so a pathological chain can't exhaust memory during the plan build.</summary>
        private const int MaxTreeNodes = 20000;

        /// <summary>Bounded probe cap for one code width.</summary>
        private const long MaxCodeProbeAttempts = 5000;

        /// <summary>
        /// Guards the one-time build of _declaredAnchors, so concurrent callers cannot build two
        /// maps.
        /// </summary>
        private static readonly object AnchorsSync = new object();
        /// <summary>
        /// Null until the first GetDeclaredAnchors call. After that it maps each trimmed code to
        /// its owner label and is never rebuilt.
        /// </summary>
        private static Dictionary<string, string> _declaredAnchors;

        /// <summary>
        /// Each row has four entries. Entries 0–2 are spliced into the probe SQL in
        /// FindPostedBalanceHit, and entry 3 is the kind label returned for a hit and shown in its
        /// error text. Rows are probed in this order, and for a given account the first row that
        /// finds it decides the label.
        /// </summary>
        private static readonly string[][] PostedBalanceProbes = new string[][]
        {
            new string[] { UiStrings.cDZ(), UiStrings.BFe(), string.Empty, UiStrings.INQ() },
            new string[] { UiStrings.cDu(), UiStrings.CUp(), string.Empty, UiStrings.INR() },
            new string[] { UiStrings.BbI(), UiStrings.Bxx(), string.Empty, UiStrings.FrT() },
            new string[] { UiStrings.bPP(), "AccountID", UiStrings.kdc(), UiStrings.kdD() }
        };

        // ------------------------------------------------------------------ plan

        /// <summary>
        /// Build a move plan for <paramref name="accountId"/> going to <paramref name="newParentId"/>.
        /// <para>Returns <c>null</c> when the target is just the account's current parent. Throws
        /// <see cref="InvalidOperationException"/> with an operator-facing Malay message for: account/new-parent
        /// missing, attempt to move to root, new parent is a sub-account, new parent is the account itself or one
        /// of its own descendants.</para>
        /// </summary>
        public static AccountTreeMovePlan BuildPlan(MySqlConnection con, MySqlTransaction tx, int accountId, int newParentId, int mainCodeDigits, int childCodeDigits)
        {
            // A missing connection is a programming error and throws. A non-positive id is treated
            // like a no-op move and returns null.
            if (con == null) throw new ArgumentNullException("con");
            if (accountId <= 0) return null;

            // ReadAccount returns null when no row has this id.
            AccountRow account = ReadAccount(con, tx, accountId);
            if (account == null) throw new InvalidOperationException("Akaun sumber tidak dijumpai. Pokok dimuat semula.");

            // Negative and zero targets both collapse to 0. For example, newParentId -3 on a
            // top-level account whose NULL parent was read as 0 returns null at the next line,
            // before the root-level rejection is reached.
            int targetParent = newParentId > 0 ? newParentId : 0;
            // This check must come before the root rejection below. Otherwise an account that is
            // already top-level would get an error instead of a quiet null.
            if ((account.ParentAccountID) == targetParent) return null;   // same parent — useless move

            // Reaching this point with 0 means a sub-account is being promoted to top level, which
            // is refused.
            if (targetParent <= 0)
                throw new InvalidOperationException("Tidak boleh menindih tahap akaun: \"" + account.AccountCode + " · " + account.AccountName + "\" tidak boleh menjadi akaun utama (aras atas). Pindah ke bawah akaun utama yang lain sahaja.");
            if (targetParent == accountId)
                throw new InvalidOperationException("Tidak boleh memindahkan \"" + account.AccountCode + " · " + account.AccountName + "\" di bawah dirinya sendiri.");

            // The target must exist, be a main account and have a non-blank code, because that
            // code becomes the prefix of every new code in the subtree.
            AccountRow target = ReadAccount(con, tx, targetParent);
            if (target == null) throw new InvalidOperationException("Akaun induk sasaran tidak dijumpai. Pokok dimuat semula.");
            if (!target.IsMainAccount) throw new InvalidOperationException("Akaun utama sasaran \"" + target.AccountCode + " · " + target.AccountName + "\" ialah sub-akaun. Induk sasaran hanya boleh akaun utama (paras 1). Pilih akaun utama lain dan cuba lagi.");
            if (string.IsNullOrWhiteSpace(target.AccountCode))
                throw new InvalidOperationException("Akaun utama sasaran \"" + target.AccountName + "\" tidak mempunyai kod asas. Kemaskini kod utama dahulu.");

            // Build the descendant set: subtree at the chart's deeper levels, not just direct children.
            List<AccountRow> subtree = GetSubtree(con, tx, account);

            // The target may not sit inside the subtree being moved.
            AccountRow nestedTarget = subtree.FirstOrDefault(delegate(AccountRow x) { return x.AccountID == targetParent; });
            // The root itself was already ruled out above, so a match here is a strict descendant.
            // Moving under it would make the subtree its own ancestor.
            if (nestedTarget != null)
                throw new InvalidOperationException(UiStrings.kcC() + account.AccountCode + " · " + account.AccountName + UiStrings.kcc() + nestedTarget.AccountCode + " · " + nestedTarget.AccountName + UiStrings.kcD());

            // The two in-memory checks run first. The checks after them query the database. The
            // first check that throws decides the operator's message.
            RejectUasCatalogSource(subtree, account);
            RejectSystemSource(subtree, account);
            RejectPostedSubtree(con, tx, subtree, account, target);
            RejectPostedTarget(con, tx, target);
            RejectMovedPostedIdentity(con, tx, subtree);
            RejectDeclaredAnchors(subtree);

            // The subtree's own IDs are excluded from every code lookup below. Codes its members
            // hold now will be vacated by the move, so they must not count as taken.
            HashSet<int> excludeIds = new HashSet<int>(subtree.Select(delegate(AccountRow x) { return x.AccountID; }));
            // The root's IsMainAccount flag chooses which digit setting feeds the suffix width.
            int digits = account.IsMainAccount ? mainCodeDigits : childCodeDigits;
            // This five-argument overload passes isMainAccount false and reuseVacantGaps false.
            // The root gets the next code after the parent's highest child number, not a gap.
            string newCode = GenerateChildCode(con, tx, target, digits, excludeIds);

            AccountTreeMovePlan plan = new AccountTreeMovePlan();
            plan.AccountID = account.AccountID;
            plan.AccountName = account.AccountName;
            plan.OldCode = account.AccountCode;
            plan.NewCode = newCode;
            plan.OldParentID = account.ParentAccountID;
            plan.NewParentID = target.AccountID;
            plan.OldParentLabel = ResolveParentLabel(con, tx, account.ParentAccountID);
            plan.NewParentLabel = FormatParentLabel(target);
            plan.OldAccountType = account.AccountType;
            plan.NewAccountType = target.AccountType;
            plan.OldDMType = account.DMType;
            plan.NewDMType = target.DMType;
            plan.NewAccountCatID = target.AccountCatID;
            // ComputeLevel counts the target itself. A top-level target returns 1, so the root
            // lands at level 2, and a node at RelativeDepth 2 gets level 4.
            plan.NewAccLevel = ComputeLevel(con, tx, target.AccountID) + 1;
            // This is probed once here, so ApplyDescendants uses the same column decision that
            // held when the plan was built.
            plan.WriteUasFamily = HasAccountsUasFamilyColumn();
            plan.NewUasFamily = target.UasFamily;
            // RejectFinalCodeConflicts uses this length so that the new parent's own code, and
            // codes shorter than it, never count as conflicting prefixes.
            plan.NewParentCodeLength = (target.AccountCode ?? string.Empty).Trim().Length;

            // Codes are already trimmed by MapRow, so the prefix test below compares trimmed text.
            string oldRootCode = account.AccountCode ?? string.Empty;
            foreach (AccountRow row in subtree)
            {
                string recoded;
                if (row.AccountID == account.AccountID)
                {
                    recoded = newCode;
                }
                else
                {
                    // Preserve arbitrary descendant depth: replace exactly the old root's code prefix.
                    string suffix = row.AccountCode ?? string.Empty;
                    // Example: old root "1102", child "110203", new root code "210005". The suffix
                    // is "03", so the child becomes "21000503". If the root code is empty, or a
                    // descendant's code does not begin with it, the whole plan is refused.
                    if (oldRootCode.Length > 0 && suffix.StartsWith(oldRootCode, StringComparison.Ordinal))
                        suffix = suffix.Substring(oldRootCode.Length);
                    else
                        throw new InvalidOperationException("Pokok akaun \"" + row.AccountCode + " · " + row.AccountName + "\" tidak merupakan keturunan sebenar \"" + oldRootCode + "\". Proses dibatalkan.");
                    recoded = newCode + suffix;
                }
                // This is checked per node, so the deepest and longest code usually trips it
                // first.
                if (recoded.Length > MaxAccountCodeLength)
                    throw new InvalidOperationException("Kod selepas pemindahan untuk \"" + row.AccountName + "\" menjadi " + recoded.Length.ToString(CultureInfo.InvariantCulture) + " aksara, melebihi had " + MaxAccountCodeLength.ToString(CultureInfo.InvariantCulture) + ". Kod induk/digit tidak berbaloi dikuatkuasakan.");
                // FollowsRootType and FollowsRootCategory compare each descendant against the
                // root's old values. A descendant whose type, DMType or category already differed
                // from the root keeps its own values when the plan is applied.
                plan.Nodes.Add(new AccountTreeMoveNode
                {
                    AccountID = row.AccountID,
                    AccountName = row.AccountName,
                    OldCode = row.AccountCode,
                    NewCode = recoded,
                    RelativeDepth = row.RelativeDepth,
                    NewAccLevel = plan.NewAccLevel + row.RelativeDepth,
                    FollowsRootType = row.AccountID == account.AccountID ||
                        (string.Equals(row.AccountType ?? string.Empty, account.AccountType ?? string.Empty, StringComparison.OrdinalIgnoreCase) && row.DMType == account.DMType),
                    FollowsRootCategory = row.AccountID == account.AccountID || row.AccountCatID == account.AccountCatID
                });
            }
            // This runs only after every node has its final code, because it checks all of them
            // against the same set of existing codes.
            RejectFinalCodeConflicts(con, tx, plan, excludeIds);
            return plan;
        }

        // ------------------------------------------------------------------ apply

        /// <summary>Moves the whole planned subtree onto transient codes before the final codes are written.</summary>
        public static void ParkSubtree(MySqlConnection con, MySqlTransaction tx, AccountTreeMovePlan plan)
        {
            // A null or empty plan does nothing, so no guard query or update is issued.
            if (plan == null || plan.Nodes.Count == 0) return;
            // IDs are inlined as invariant-culture integers. They come from AccountRow ints, not
            // from user text.
            string idList = string.Join(",", plan.Nodes.Select(delegate(AccountTreeMoveNode n) { return n.AccountID.ToString(CultureInfo.InvariantCulture); }));
            // A guard query runs over the same ID list. Any positive result aborts the move before
            // the update.
            if (ExecuteScalarInt(con, tx, UiStrings.kcH() + idList + UiStrings.mc()) > 0)
                throw new InvalidOperationException(UiStrings.kch());
            // One statement rewrites every planned node. Code generation ignored the subtree's own
            // IDs, so a node's final code may equal another node's current code. Parking first
            // keeps the two from coinciding while ApplyDescendants rewrites the rows one at a
            // time.
            using (MySqlCommand cmd = new MySqlCommand(UiStrings.kcI() + idList + UiStrings.mc(), con, tx))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Writes the final code, level, type, category and family of every descendant in the plan.</summary>
        public static void ApplyDescendants(MySqlConnection con, MySqlTransaction tx, AccountTreeMovePlan plan)
        {
            // A null plan does nothing.
            if (plan == null) return;
            // The text read for the plan's root is tested against the UiStrings.iZN() prefix. A
            // match aborts with an InvalidOperationException that wraps a DBConcurrencyException
            // naming the root id.
            if (ExecuteScalarText(con, tx, UiStrings.kci(), new MySqlParameter("@aid", plan.AccountID)).StartsWith(UiStrings.iZN(), StringComparison.Ordinal))
                throw new InvalidOperationException(UiStrings.kcJ() + plan.AccountName + UiStrings.kcj(), new DBConcurrencyException(UiStrings.kcK() + plan.AccountID.ToString(CultureInfo.InvariantCulture)));

            foreach (AccountTreeMoveNode node in plan.Descendants)
            {
                // The family column is written only when it exists and the node's new code is not
                // itself a UAS 2026 catalog code.
                bool writeFamily = plan.WriteUasFamily && !Chart.UasChart2026Catalog.Contains((node.NewCode ?? string.Empty).Trim());
                // A target category of 0, which is also what a NULL AccountCatID reads as, never
                // overwrites a node's category.
                bool writeCategory = node.FollowsRootCategory && plan.NewAccountCatID > 0;
                // The SET list is assembled from optional fragments. The parameter blocks below
                // are guarded by the same three conditions, so every fragment added here must stay
                // paired with its parameters.
                using (MySqlCommand cmd = new MySqlCommand(UiStrings.kck()
                    + (node.FollowsRootType ? UiStrings.kcL() : string.Empty)
                    + (writeCategory ? UiStrings.kcl() : string.Empty)
                    + (writeFamily ? UiStrings.kcM() : string.Empty)
                    + UiStrings.InK(), con, tx))
                {
                    cmd.Parameters.AddWithValue(UiStrings.DUe(), node.NewCode);
                    cmd.Parameters.AddWithValue(UiStrings.Inh(), node.NewAccLevel);
                    cmd.Parameters.AddWithValue("@aid", node.AccountID);
                    if (node.FollowsRootType)
                    {
                        // A blank target type is replaced by the UiStrings.aXV() value, so the
                        // column is never written blank. DMType is written as read, with 0 for
                        // NULL.
                        cmd.Parameters.AddWithValue(UiStrings.Hxj(), string.IsNullOrWhiteSpace(plan.NewAccountType) ? UiStrings.aXV() : plan.NewAccountType);
                        cmd.Parameters.AddWithValue(UiStrings.Hxl(), plan.NewDMType);
                    }
                    if (writeCategory)
                        cmd.Parameters.AddWithValue(UiStrings.HxK(), plan.NewAccountCatID);
                    if (writeFamily)
                        cmd.Parameters.AddWithValue(UiStrings.InI(), string.IsNullOrWhiteSpace(plan.NewUasFamily) ? (object)DBNull.Value : plan.NewUasFamily.Trim());
                    // Zero affected rows means the row no longer matched the update's condition.
                    // The move aborts with a concurrency-wrapped error, so the caller's
                    // transaction can roll back.
                    if (cmd.ExecuteNonQuery() <= 0)
                        throw new InvalidOperationException(UiStrings.kcm() + node.AccountName + UiStrings.kcN(), new DBConcurrencyException(UiStrings.kcn() + node.AccountID.ToString(CultureInfo.InvariantCulture)));
                }
            }
        }

        // ------------------------------------------------------------------ validation

        /// <summary>Under the UAS 2026 standard, a subtree holding a catalog code may not be moved.</summary>
        private static void RejectUasCatalogSource(List<AccountRow> subtree, AccountRow root)
        {
            // This rule applies only while the resolved chart standard is UAS 2026. Under any
            // other standard, catalog codes may move.
            if (Chart.ChartStandardResolver.Current != Chart.ChartStandard.Uas2026) return;
            AccountRow flagged = subtree.FirstOrDefault(delegate(AccountRow a)
            {
                return Chart.UasChart2026Catalog.Contains((a.AccountCode ?? string.Empty).Trim());
            });
            if (flagged == null) return;
            // The message names the first flagged account in subtree order and says whether it is
            // the root or a descendant.
            throw new InvalidOperationException(
                (flagged.AccountID == root.AccountID
                    ? "Akaun sumber \"" + flagged.AccountCode + " · " + flagged.AccountName + "\" ialah kod galangan/off-chart legasi — tidak boleh dipindahkan."
                    : "Sub-akaun sumber \"" + flagged.AccountCode + " · " + flagged.AccountName + "\" ialah kod galangan/off-chart legasi — tidak boleh dipindahkan.") +
                " Buang/tukar mereka dahulu (gunakan Posting Roles atau padam), kemudian pindahkan.");
        }

        /// <summary>
        /// Any account in the subtree, the root included, that is flagged IsSystem blocks the whole
        /// move.
        /// </summary>
        private static void RejectSystemSource(List<AccountRow> subtree, AccountRow root)
        {
            AccountRow flagged = subtree.FirstOrDefault(delegate(AccountRow a) { return a.IsSystem; });
            if (flagged == null) return;
            bool isRoot = flagged.AccountID == root.AccountID;
            throw new InvalidOperationException((isRoot ? "Akaun sumber \"" : "Sub-akaun sumber \"") + flagged.AccountCode + " · " + flagged.AccountName + "\" ialah akaun sistem (ditanda terkunci). Akaun sistem tidak boleh dipindahkan.");
        }

        /// <summary>No account of the moved subtree may already carry posted balances.</summary>
        private static void RejectPostedSubtree(MySqlConnection con, MySqlTransaction tx, List<AccountRow> subtree, AccountRow root, AccountRow target)
        {
            // natureChanges only selects extra message text. A posted balance blocks the move
            // whether or not type or DMType would change.
            bool natureChanges = root.DMType != target.DMType || !string.Equals(root.AccountType ?? string.Empty, target.AccountType ?? string.Empty, StringComparison.OrdinalIgnoreCase);
            // The subtree is passed in breadth-first order, so the root is reported first if it
            // has posted balances, then shallower accounts before deeper ones.
            KeyValuePair<int, string> hit = FindPostedBalanceHit(con, tx, subtree.Select(delegate(AccountRow a) { return a.AccountID; }).ToList());
            if (hit.Key <= 0) return;
            // hit.Key is always one of the subtree IDs, so First finds the row.
            AccountRow row = subtree.First(delegate(AccountRow a) { return a.AccountID == hit.Key; });
            string kind = hit.Value;
            bool isRoot = row.AccountID == root.AccountID;
            throw new InvalidOperationException((isRoot ? "Akaun sumber \"" : "Sub-akaun sumber \"") + row.AccountCode + " · " + row.AccountName + UiStrings.kcQ() + kind + UiStrings.kcq()
                + (natureChanges
                    ? UiStrings.kcr() + target.AccountCode + " · " + target.AccountName + UiStrings.kcS() + AccountTreeMovePlan.NatureText(target.DMType) + UiStrings.kcs() + AccountTreeMovePlan.TypeText(target.AccountType) + UiStrings.kcT()
                    : UiStrings.kcR())
                + UiStrings.kct());
        }

        /// <summary>
        /// The target must also be free of posted balances. A hit names the target and the kind of
        /// evidence found.
        /// </summary>
        private static void RejectPostedTarget(MySqlConnection con, MySqlTransaction tx, AccountRow target)
        {
            string kind = FindPostedBalanceKind(con, tx, target.AccountID);
            if (kind == null) return;
            throw new InvalidOperationException("Akaun utama sasaran \"" + target.AccountCode + " · " + target.AccountName + UiStrings.kcQ() + kind + UiStrings.kcU());
        }

        /// <summary>
        /// Code-keyed evidence that ties a subtree code to its current place in the chart: any hit blocks the move.
        /// </summary>
        private static void RejectMovedPostedIdentity(MySqlConnection con, MySqlTransaction tx, List<AccountRow> subtree)
        {
            // Distinct trimmed, non-empty codes become the bound values. If no account has a code,
            // all code-keyed checks are skipped.
            List<string> codes = subtree.Select(delegate(AccountRow a) { return (a.AccountCode ?? string.Empty).Trim(); })
                .Where(delegate(string c) { return c.Length > 0; }).Distinct(StringComparer.Ordinal).ToList();
            if (codes.Count == 0) return;
            List<MySqlParameter> pars = new List<MySqlParameter>();
            List<string> holders = new List<string>();
            // Placeholders are named @c0, @c1 and so on, and one list is reused by every query
            // below. ReadFirstRow copies each parameter per command so the list can be shared.
            for (int i = 0; i < codes.Count; i++)
            {
                string h = "@c" + i.ToString(CultureInfo.InvariantCulture);
                holders.Add(h); pars.Add(new MySqlParameter(h, codes[i]));
            }
            string inList = "IN (" + string.Join(",", holders) + ")";

            // Columns 0 and 1 of the first matching row become the conflicting code and its detail
            // text.
            string[] first = ReadFirstRow(con, tx, UiStrings.kcu() + inList + UiStrings.bLc(), pars);
            if (first != null) ThrowSubtreeConflict(subtree, first[0], first[1], UiStrings.kcV(), UiStrings.kcv());

            string[] second = ReadFirstRow(con, tx, UiStrings.kcW() + inList + UiStrings.bLc(), pars);
            if (second != null) ThrowSubtreeConflict(subtree, second[0], second[1], UiStrings.kcw(), UiStrings.kcX());

            // The four template columns are all tested against the same placeholder list.
            string[] templateColumns = new string[] { UiStrings.kcx(), UiStrings.kcY(), UiStrings.kcy(), UiStrings.bxm() };
            if (templateColumns.Length != 0)
            {
                // Each column is aliased with its index, so the returned row has a stable shape
                // regardless of the column names.
                string selectList = string.Join(UiStrings.jw(), templateColumns.Select(delegate(string column, int index)
                {
                    return UiStrings.cLe() + column + MessageTexts.avG() + index.ToString(CultureInfo.InvariantCulture);
                }));
                // The per-column IN tests are joined into one condition, so a code in any one
                // column matches.
                string condition = string.Join(UiStrings.MQ(), templateColumns.Select(delegate(string column) { return BuildInListCondition(column, inList); }));
                string[] templateRow = ReadFirstRow(con, tx, UiStrings.kcZ() + selectList + UiStrings.kcz() + condition + UiStrings.bLc(), pars);
                if (templateRow != null)
                {
                    HashSet<string> codeSet = new HashSet<string>(codes, StringComparer.Ordinal);
                    // Column 0 is reported as detail. The remaining columns are searched for the
                    // first value that is a subtree code, or an empty string if none matches.
                    string matched = templateRow.Skip(1).FirstOrDefault(codeSet.Contains) ?? string.Empty;
                    ThrowSubtreeConflict(subtree, matched, templateRow[0], UiStrings.kDA(), UiStrings.kDa());
                }
            }

            // A comma-separated code list is read back as a single text value.
            string basisCodes = ExecuteScalarText(con, tx, UiStrings.kDB());
            if (!string.IsNullOrWhiteSpace(basisCodes))
            {
                // Entries are trimmed and blanks dropped. For example, " 4101, 4102 ," yields
                // {4101, 4102}, and any subtree code in that set blocks the move.
                HashSet<string> basisSet = new HashSet<string>(basisCodes.Split(new char[] { ',' })
                    .Select(delegate(string s) { return s.Trim(); })
                    .Where(delegate(string s) { return s.Length > 0; }), StringComparer.Ordinal);
                string matched = codes.FirstOrDefault(basisSet.Contains);
                if (matched != null)
                    ThrowSubtreeConflict(subtree, matched, UiStrings.kDb() + basisCodes.Trim(), UiStrings.kDC(), UiStrings.kDc());
            }
        }

        /// <summary>
        /// Builds one column's IN test over the shared placeholder list built in
        /// RejectMovedPostedIdentity.
        /// </summary>
        private static string BuildInListCondition(string column, string inList)
        {
            return UiStrings.cLe() + column + MessageTexts.avI() + inList;
        }

        /// <summary>
        /// The account name is looked up by trimmed code and is left empty when no subtree row has
        /// that code, for example when the matched code came back empty.
        /// </summary>
        private static void ThrowSubtreeConflict(List<AccountRow> subtree, string code, string detail, string source, string hint)
        {
            AccountRow row = subtree.FirstOrDefault(delegate(AccountRow a) { return string.Equals((a.AccountCode ?? string.Empty).Trim(), code, StringComparison.Ordinal); });
            throw new InvalidOperationException(UiStrings.kDD() + code + UiStrings.kDd() + (row == null ? string.Empty : row.AccountName)
                + MessageTexts.avg() + source + MessageTexts.avH() + (detail ?? string.Empty).Trim() + MessageTexts.avh() + hint);
        }

        /// <summary>
        /// Returns null when the query yields no row. Otherwise it returns every column as trimmed
        /// text, with DBNull becoming an empty string.
        /// </summary>
        private static string[] ReadFirstRow(MySqlConnection con, MySqlTransaction tx, string sql, List<MySqlParameter> pars)
        {
            using (MySqlCommand cmd = new MySqlCommand(sql, con, tx))
            {
                foreach (MySqlParameter p in pars)
                    cmd.Parameters.Add(new MySqlParameter(p.ParameterName, p.Value));
                using (MySqlDataReader dr = cmd.ExecuteReader(CommandBehavior.SingleRow))
                {
                    if (!dr.Read()) return null;
                    string[] values = new string[dr.FieldCount];
                    for (int i = 0; i < dr.FieldCount; i++)
                        values[i] = ToText(dr.GetValue(i)).Trim();
                    return values;
                }
            }
        }

        /// <summary>The source subtree must not carry any declared chart anchor onto its new parent.</summary>
        private static void RejectDeclaredAnchors(List<AccountRow> subtree)
        {
            // An empty anchor map turns the check off.
            IReadOnlyDictionary<string, string> anchors = GetDeclaredAnchors();
            if (anchors.Count == 0) return;
            foreach (AccountRow row in subtree)
            {
                string code = (row.AccountCode ?? string.Empty).Trim();
                string owner;
                // Blank codes are skipped. The first subtree code found in the map throws and
                // names the owner recorded for it.
                if (code.Length != 0 && anchors.TryGetValue(code, out owner))
                    throw new InvalidOperationException(UiStrings.kDD() + code + UiStrings.kDd() + row.AccountName + UiStrings.kDE() + owner + UiStrings.kDe());
            }
        }

        /// <summary>Declared chart anchors of every family and profile, keyed by code; built once per process.</summary>
        private static IReadOnlyDictionary<string, string> GetDeclaredAnchors()
        {
            // The lock covers both the null check and the build, so exactly one map is stored and
            // later calls return it unchanged. Catalog changes made after the first call are not
            // picked up.
            lock (AnchorsSync)
            {
                if (_declaredAnchors != null) return _declaredAnchors;
                Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);

                // Both the legacy and the UAS 2026 code lists of each family are registered under
                // the family's title.
                void AddFamilies(IEnumerable<KeyValuePair<string, Chart.ChartFamily>> families)
                {
                    if (families == null) return;
                    foreach (KeyValuePair<string, Chart.ChartFamily> x in families)
                    {
                        Chart.ChartFamily fam = x.Value;
                        if (fam == null) continue;
                        // A family with a blank title is labelled "portable chart".
                        string label = string.IsNullOrWhiteSpace(fam.Title) ? "portable chart" : fam.Title;
                        AddAnchors(map, fam.Legacy, label);
                        AddAnchors(map, fam.Uas2026, label);
                    }
                }

                // Sources are added in this order, and AddAnchor keeps the first owner. For a code
                // claimed twice, the earlier source's label is the one reported.
                AddFamilies(Chart.UasChartMap.AllFamilies());
                AddFamilies(RalveDor.AppReports.Common.UasStatementMap.AllFamilies());
                AddFamilies(RalveDor.AppReports.Common.UasStatementMapB3.AllFamilies());
                AddFamilies(Chart.UasProvisionFamilies.AllFamilies());
                foreach (Expenses.ExpenseCategory category in Expenses.ExpenseCategoryCatalog.All)
                {
                    if (category != null)
                        AddAnchors(map, category.AccountCodes, "business-convention expense category \"" + category.Name);
                }
                foreach (KeyValuePair<string, Chart.UasPostingRole2026> kv in Chart.UasPostingRoles2026Catalog.All)
                {
                    // Posting roles with no account code add nothing. The role key goes into the
                    // label.
                    if (kv.Value != null && !string.IsNullOrWhiteSpace(kv.Value.AccountCode))
                        AddAnchor(map, kv.Value.AccountCode, "2026 posting role \"" + kv.Key);
                }
                _declaredAnchors = map;
                return _declaredAnchors;
            }
        }

        private static void AddAnchors(Dictionary<string, string> map, IEnumerable<string> codes, string owner)
        {
            // A null code list is skipped without error.
            if (codes == null) return;
            foreach (string c in codes) AddAnchor(map, c, owner);
        }

        private static void AddAnchor(Dictionary<string, string> map, string code, string owner)
        {
            string k = (code ?? string.Empty).Trim();
            if (k.Length == 0) return;
            // The first owner to register a code keeps it, and later duplicates are ignored.
            if (!map.ContainsKey(k)) map[k] = owner;
        }

        /// <summary>
        /// Rejects when a final code of the plan is already used by an account outside the subtree, or when it is
        /// an ancestor/descendant code of such an account below the new parent's prefix.
        /// </summary>
        private static void RejectFinalCodeConflicts(MySqlConnection con, MySqlTransaction tx, AccountTreeMovePlan plan, HashSet<int> excludeIds)
        {
            // An empty plan has nothing to check.
            if (plan.Nodes.Count == 0) return;
            // Subtree IDs are excluded, so accounts that are moving never conflict with their own
            // future codes.
            string inList = string.Join(",", excludeIds.Select(delegate(int x) { return x.ToString(CultureInfo.InvariantCulture); }));
            string finalCode = (plan.NewCode ?? string.Empty).Trim();
            int parentLen = plan.NewParentCodeLength;
            List<KeyValuePair<string, string>> existing = new List<KeyValuePair<string, string>>();   // (code, name)
            using (MySqlCommand cmd = new MySqlCommand(UiStrings.kDG() + inList + UiStrings.kDg(), con, tx))
            {
                // The LIKE pattern collects every outside account whose code begins with the new
                // root code. These are candidates for exact or descendant-style clashes with any
                // node.
                cmd.Parameters.AddWithValue(UiStrings.kDH(), finalCode + "%");
                ReadCodeNamePairs(cmd, existing);
            }
            // Ancestor prefixes are queried only when the new root code is at least two characters
            // longer than the parent's. Example: parent "21" and new code "210005" probe "210",
            // "2100" and "21000". A new code of "213" probes nothing.
            if (finalCode.Length - 1 > parentLen)
            {
                using (MySqlCommand cmd = new MySqlCommand())
                {
                    cmd.Connection = con;
                    cmd.Transaction = tx;
                    List<string> prefixHolders = new List<string>();
                    for (int p = parentLen + 1; p < finalCode.Length; p++)
                    {
                        string param = UiStrings.cDA() + p.ToString(CultureInfo.InvariantCulture);
                        prefixHolders.Add(param);
                        cmd.Parameters.AddWithValue(param, finalCode.Substring(0, p));
                    }
                    cmd.CommandText = UiStrings.kDG() + inList + UiStrings.kDh() + string.Join(",", prefixHolders) + UiStrings.mc();
                    ReadCodeNamePairs(cmd, existing);
                }
            }
            // Each node is tested in two steps: first for an exact match, then for a prefix
            // relation in either direction.
            foreach (AccountTreeMoveNode n in plan.Nodes)
            {
                string code = (n.NewCode ?? string.Empty).Trim();
                KeyValuePair<string, string> conf = existing.FirstOrDefault(delegate(KeyValuePair<string, string> x) { return string.Equals(x.Key, code, StringComparison.Ordinal); });
                if (conf.Key != null)
                    throw new InvalidOperationException("Maaf — kod \"" + n.NewCode + "\" bagi \"" + n.AccountName + "\" di bawah induk baru sudah digunakan oleh akaun lain: " + conf.Value + ". Pemindahan dibatalkan untuk mengelakkan percanggahan kod.");
                KeyValuePair<string, string> anc = existing.FirstOrDefault(delegate(KeyValuePair<string, string> x)
                {
                    // An outside code counts as an ancestor only if it is longer than the new
                    // parent's code and is a proper prefix of the node's code. It counts as a
                    // descendant if it is longer than the node's code and starts with it.
                    return !string.Equals(x.Key, code, StringComparison.Ordinal)
                        && (x.Key.Length > parentLen && x.Key.Length < code.Length && code.StartsWith(x.Key, StringComparison.Ordinal)
                            || x.Key.Length > code.Length && x.Key.StartsWith(code, StringComparison.Ordinal));
                });
                if (anc.Key != null)
                    throw new InvalidOperationException("Maaf — kod \"" + n.NewCode + "\" bagi \"" + n.AccountName + "\" di bawah induk baru bercanggah hierarki kod sedia ada: " + anc.Value + " (salah satu kod ialah awalan/lanjutan kod yang lain). Pemindahan dibatalkan.");
            }
        }

        /// <summary>
        /// Appends (code, name) pairs, trimmed, to the caller's list, so both queries feed one
        /// collection.
        /// </summary>
        private static void ReadCodeNamePairs(MySqlCommand cmd, List<KeyValuePair<string, string>> target)
        {
            using (MySqlDataReader dr = cmd.ExecuteReader())
            {
                while (dr.Read()) target.Add(new KeyValuePair<string, string>(ToText(dr.GetValue(0)).Trim(), ToText(dr.GetValue(1)).Trim()));
            }
        }

        // ------------------------------------------------------------------ code generation

        public static string GenerateChildCode(MySqlConnection con, MySqlTransaction tx, AccountRow parent, int suffixDigits, HashSet<int> excludeIds)
        {
            // Keeps the older signature: isMainAccount false and no gap reuse.
            return GenerateChildCode(con, tx, parent, suffixDigits, excludeIds, false);
        }

        /// <summary>
        /// Gap reuse defaults to off.
        /// </summary>
        public static string GenerateChildCode(MySqlConnection con, MySqlTransaction tx, AccountRow parent, int suffixDigits, HashSet<int> excludeIds, bool isMainAccount)
        {
            return GenerateChildCode(con, tx, parent, suffixDigits, excludeIds, isMainAccount, false);
        }

        /// <summary>
        /// Generate the next free code for a new child under <paramref name="parent"/>: continue the most common
        /// sibling width after its highest number (or, with <paramref name="reuseVacantGaps"/>, at its first gap),
        /// and widen up to 8 digits only when that width is full.
        /// </summary>
        public static string GenerateChildCode(MySqlConnection con, MySqlTransaction tx, AccountRow parent, int suffixDigits, HashSet<int> excludeIds, bool isMainAccount, bool reuseVacantGaps)
        {
            // A parent without a code cannot anchor a prefix, so both a null parent and a blank
            // code throw.
            if (parent == null) throw new ArgumentNullException("parent");
            string parentCode = (parent.AccountCode ?? string.Empty).Trim();
            if (parentCode.Length == 0)
                throw new InvalidOperationException("Tidak dapat menjana kod subakaun — kod akaun induk tidak dijumpai.");
            // The requested width is clamped to 1..8. For example, 0 becomes 1 and 12 becomes 8.
            if (suffixDigits < 1) suffixDigits = 1;
            if (suffixDigits > 8) suffixDigits = 8;
            // An empty or null exclusion set leaves the clause empty. Otherwise the same NOT IN
            // clause is appended to every lookup in this call.
            string exclusionInList = excludeIds == null || excludeIds.Count == 0 ? string.Empty
                : " AND AccountID NOT IN (" + string.Join(",", excludeIds.Select(delegate(int x) { return x.ToString(CultureInfo.InvariantCulture); })) + ")";
            // Only children whose code starts with the parent code and whose remainder parses as
            // an unsigned integer (no sign, spaces or separators) are kept. Remainders too long
            // for a long are dropped, so the later long.Parse calls accept every kept code.
            List<string> codes = ReadChildCodes(con, tx, parent.AccountID, parentCode, exclusionInList);
            // Parent codes starting with "10.51" or "51.10" get suffixes of at least 4 digits.
            bool prefix10n51 = IsLegacyCompositePrefix(parentCode);
            List<string> siblings = codes;
            int digits;
            long start;
            // For a UAS 2026 header, catalog children are set aside. If every remaining child is
            // an analytic suffix, or the header has no children at all, the single-digit header
            // scheme is used. If every child is a catalog code, the generic scheme below runs over
            // all of them.
            if (IsUasHeader(parentCode))
            {
                List<string> composite = codes.Where(delegate(string c) { return !Chart.UasChart2026Catalog.Contains(c); }).ToList();
                if (composite.Count > 0) siblings = composite;
                if (composite.Count > 0 && composite.All(delegate(string c) { return Chart.UasChart2026Catalog.IsAnalyticSuffix(c, parentCode); })
                    || codes.Count == 0)
                    return GenerateHeaderChildCode(con, tx, parent, parentCode, composite, exclusionInList, reuseVacantGaps);
            }
            if (siblings.Count > 0)
            {
                // The width used by the most siblings wins, and a tie goes to the narrower width.
                // Example: under "11", children "1101", "1102" and "11001" give width 2 with
                // numbers {1, 2}, so probing starts at 3 and yields "1103".
                IGrouping<int, string> best = siblings.GroupBy(delegate(string c) { return c.Length - parentCode.Length; })
                    .OrderByDescending(delegate(IGrouping<int, string> g) { return g.Count(); })
                    .ThenBy(delegate(IGrouping<int, string> g) { return g.Key; })
                    .First();
                int existingDigits = best.Key;
                List<long> numbers = best.Select(delegate(string c) { return long.Parse(c.Substring(parentCode.Length), NumberStyles.None, CultureInfo.InvariantCulture); }).ToList();
                digits = prefix10n51 ? Math.Max(existingDigits, 4) : existingDigits;
                start = numbers.Max() + 1;
                // With gap reuse, the smallest missing number from 1 upward replaces max+1. For
                // example, {1, 2, 4} starts at 3. If there is no gap, start stays max+1.
                if (reuseVacantGaps)
                {
                    HashSet<long> occupied = new HashSet<long>(numbers);
                    for (long free = 1; free < start; free++)
                        if (!occupied.Contains(free)) { start = free; break; }
                }
            }
            else
            {
                // With no usable siblings, the requested width is used, raised to 4 for the legacy
                // prefixes, and probing starts at 1.
                digits = prefix10n51 ? Math.Max(suffixDigits, 4) : suffixDigits;
                start = 1;
            }
            // A null result means the chosen width had no free code within the probe budget.
            string found = ProbeFreeCode(con, tx, parentCode, digits, start, exclusionInList);
            if (found != null) return found;
            // Each wider width starts at 10^(width-1), so the widened codes have no leading zero.
            // For example, width 3 starts at 100. Widening stops at 8 digits.
            for (int width = digits + 1; width <= 8; width++)
            {
                long first = 1;
                for (int pow = 1; pow < width; pow++) first *= 10;
                found = ProbeFreeCode(con, tx, parentCode, width, first, exclusionInList);
                if (found != null) return found;
            }
            // All widths up to 8 are exhausted.
            throw new InvalidOperationException("Tidak dapat menjana kod subakaun baru bawah \"" + parentCode + " · " + parent.AccountName + "\". Ruang kod untuk akaun ini sudah penuh.");
        }

        private static List<string> ReadChildCodes(MySqlConnection con, MySqlTransaction tx, int parentId, string parentCode, string exclusionInList)
        {
            List<string> codes = new List<string>();
            // Codes are read only for direct children of the given parent ID, narrowed by the code
            // prefix and the exclusion clause.
            using (MySqlCommand cmd = new MySqlCommand("SELECT AccountCode FROM accounts WHERE ParentAccountID = @pid AND AccountCode LIKE @prefix" + exclusionInList + UiStrings.iAN(), con, tx))
            {
                cmd.Parameters.AddWithValue("@pid", parentId);
                cmd.Parameters.AddWithValue("@prefix", parentCode + "%");
                using (MySqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        string code = (dr.IsDBNull(0) ? string.Empty : dr.GetString(0)).Trim();
                        long suffix;
                        if (code.Length > parentCode.Length && code.StartsWith(parentCode, StringComparison.Ordinal) && long.TryParse(code.Substring(parentCode.Length), NumberStyles.None, CultureInfo.InvariantCulture, out suffix)) codes.Add(code);
                    }
                }
            }
            return codes;
        }

        private static bool IsLegacyCompositePrefix(string code)
        {
            // An ordinal prefix test on the raw code text.
            return code.StartsWith("10.51", StringComparison.Ordinal) || code.StartsWith("51.10", StringComparison.Ordinal);
        }

        private static bool IsUasHeader(string code)
        {
            Chart.UasChart2026Entry entry;
            // This is true only under the UAS 2026 standard and only for catalog entries marked as
            // headers.
            return Chart.ChartStandardResolver.Current == Chart.ChartStandard.Uas2026
                && Chart.UasChart2026Catalog.TryGet(code, out entry) && entry != null && entry.IsHeader;
        }

        /// <summary>Next single-digit analytic child under a UAS 2026 header, walking 1..9 with wrap-around.</summary>
        private static string GenerateHeaderChildCode(MySqlConnection con, MySqlTransaction tx, AccountRow parent, string parentCode, List<string> siblings, string exclusionInList, bool restartAtOne)
        {
            // Each sibling contributes the digit at position parentCode.Length + 1 of its code.
            HashSet<int> digits = new HashSet<int>();
            foreach (string c in siblings) digits.Add(c[parentCode.Length + 1] - (int)'0');
            // Without a restart, probing begins just past the highest digit used. With a restart,
            // or with no siblings, it begins at 1.
            int firstDigit = restartAtOne || digits.Count == 0 ? 1 : digits.Max() + 1;
            for (int offset = 0; offset < 9; offset++)
            {
                // Nine offsets cover 1..9 exactly once. For example, a highest digit of 8 probes
                // 9, 1, 2, … 8, and a highest digit of 9 starts at 10, which wraps to 1.
                int d = firstDigit + offset; while (d > 9) d -= 9;
                string putative = parentCode + UiStrings.RP() + d.ToString(CultureInfo.InvariantCulture);
                // A candidate must be unused outside the exclusion set and must not collide with
                // the code chain.
                if (!CodeExists(con, tx, putative, exclusionInList) && !HasChainConflict(con, tx, putative, parentCode, exclusionInList)) return putative;
            }
            // Every digit from 1 to 9 is taken. The error is marked user-facing so the operator
            // sees the guidance text.
            throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("Tidak dapat menjanakan kod subakaun baru bawah \"" + parentCode + " · " + parent.AccountName + "\". " +
                "Kesemua nombor baki bagi awalan \"" + parentCode + "\" sudah digunakan. Kosongkan satu nombor baki di bawah \"" + parentCode + "\" dahulu " +
                "(contohnya tukar laluan akaun sedia ada ke subakaun lain), lalu cuba lagi."));
        }

        /// <summary>
        /// Free codes inside the most common sibling width, below its highest number, for
        /// <paramref name="parent"/>'s next child. Pure read: never persists anything.
        /// </summary>
        public static List<string> GetVacantChildCodes(MySqlConnection con, MySqlTransaction tx, AccountRow parent, int maxResults = 10)
        {
            // Returns an empty list for a null parent, a blank parent code or a parent with no
            // numeric children. No exclusion set is applied here.
            List<string> suggestions = new List<string>();
            if (parent == null || string.IsNullOrWhiteSpace(parent.AccountCode)) return suggestions;
            string parentCode = parent.AccountCode.Trim();
            List<string> codes = new List<string>();
            using (MySqlCommand cmd = new MySqlCommand("SELECT AccountCode FROM accounts WHERE ParentAccountID = @pid AND AccountCode LIKE @prefix", con, tx))
            {
                cmd.Parameters.AddWithValue("@pid", parent.AccountID);
                cmd.Parameters.AddWithValue("@prefix", parentCode + "%");
                using (MySqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        string code = (dr.IsDBNull(0) ? string.Empty : dr.GetString(0)).Trim();
                        long suffix;
                        if (code.Length > parentCode.Length && code.StartsWith(parentCode, StringComparison.Ordinal) && long.TryParse(code.Substring(parentCode.Length), NumberStyles.None, CultureInfo.InvariantCulture, out suffix)) codes.Add(code);
                    }
                }
            }
            if (codes.Count == 0) return suggestions;
            List<IGrouping<int, string>> digitGroups = codes.GroupBy(delegate(string c) { return c.Length - parentCode.Length; })
                .OrderByDescending(delegate(IGrouping<int, string> g) { return g.Count(); })
                .ThenBy(delegate(IGrouping<int, string> g) { return g.Key; })
                .ToList();
            // Uses the same rule as GenerateChildCode: the most common width wins, and ties go to
            // the narrower width.
            int preferredDigits = digitGroups[0].Key;
            List<long> chosenSuffixes = digitGroups[0].Select(delegate(string c) { return long.Parse(c.Substring(parentCode.Length), CultureInfo.InvariantCulture); })
                .OrderBy(delegate(long x) { return x; })
                .ToList();
            long chosenMax = chosenSuffixes.DefaultIfEmpty(0).Max();
            HashSet<long> occupied = new HashSet<long>(chosenSuffixes);
            // Only numbers below the highest existing one are offered, never anything past it.
            // Example: width 3 under "41" with {1, 2, 5} suggests "41003" and "41004".
            for (long next = 1; next < chosenMax; next++)
            {
                if (occupied.Contains(next)) continue;
                string code = parentCode + next.ToString(CultureInfo.InvariantCulture).PadLeft(preferredDigits, '0');
                // A gap is skipped if that exact code exists anywhere in the table or collides
                // with the code chain.
                if (CodeExists(con, tx, code, string.Empty) || HasChainConflict(con, tx, code, parentCode, string.Empty)) continue;
                suggestions.Add(code);
                // The limit is checked after each addition, so a maxResults of 0 or less still
                // returns one suggestion.
                if (suggestions.Count >= maxResults) break;
            }
            return suggestions;
        }

        /// <summary>First free code of the given suffix width, walking from <paramref name="start"/> with wrap-around.</summary>
        private static string ProbeFreeCode(MySqlConnection con, MySqlTransaction tx, string parentCode, int width, long start, string exclusionInList)
        {
            // Widths outside 1..8 return null without probing.
            if (width < 1 || width > 8) return null;
            long compositeSpace = 1;
            // compositeSpace is 10^width. Valid numbers are 1 .. 10^width - 1, so 0 is never
            // produced.
            for (int pow = 0; pow < width; pow++) compositeSpace *= 10;
            // An out-of-range start is reset to 1.
            if (start < 1 || start >= compositeSpace) start = 1;
            long numberRange = compositeSpace - 1;
            // At most 5000 candidates are probed per width. Beyond that, GenerateChildCode moves
            // on to the next width.
            long attempts = numberRange < MaxCodeProbeAttempts ? numberRange : MaxCodeProbeAttempts;
            for (long step = 0; step < attempts; step++)
            {
                long full = start + step;
                // Wraps past the top back to 1. With width 2 and start 98, 99 attempts probe 98,
                // 99, then 1 through 97.
                if (full >= compositeSpace) full -= numberRange;
                // The number is left-padded to the width, so 7 at width 3 becomes "007" after the
                // parent code.
                string putative = parentCode + full.ToString(CultureInfo.InvariantCulture).PadLeft(width, '0');
                if (!CodeExists(con, tx, putative, exclusionInList) && !HasChainConflict(con, tx, putative, parentCode, exclusionInList)) return putative;
            }
            return null;
        }

        private static bool CodeExists(MySqlConnection con, MySqlTransaction tx, string putative, string exclusionInList)
        {
            // True if any account outside the exclusion set has exactly this code.
            return ExecuteScalarInt(con, tx, "SELECT AccountID FROM accounts WHERE AccountCode = @putative" + exclusionInList + " LIMIT 1", new MySqlParameter("@putative", putative)) > 0;
        }

        /// <summary>
        /// Whether the candidate collides with the code chain: under UAS 2026 a catalog code on its path or a
        /// catalog code below it blocks it; otherwise an existing account on the same chain does.
        /// </summary>
        private static bool HasChainConflict(MySqlConnection con, MySqlTransaction tx, string putative, string parentCode, string exclusionInList)
        {
            // Under UAS 2026, each prefix of the candidate that is longer than the parent code and
            // shorter than the candidate is tested against the catalog, and so is the candidate
            // itself as a prefix, before the database is asked.
            if (Chart.ChartStandardResolver.Current == Chart.ChartStandard.Uas2026)
            {
                for (int k = parentCode.Length + 1; k < putative.Length; k++)
                    if (Chart.UasChart2026Catalog.Contains(putative.Substring(0, k))) return true;
                if (Chart.UasChart2026Catalog.HasPrefix(putative)) return true;
            }
            // The database check receives the candidate and the parent code's length. Any positive
            // result counts as a conflict.
            return ExecuteScalarInt(con, tx, UiStrings.kDs() + exclusionInList + UiStrings.kDT(),
                new MySqlParameter(UiStrings.cdl(), putative), new MySqlParameter(UiStrings.kDt(), parentCode.Length)) > 0;
        }

        // ------------------------------------------------------------------ DB reads

        public sealed class AccountRow
        {
            /// <summary>
            /// Fields are filled by MapRow with NULLs already mapped to 0, "" or false. Setters are
            /// internal, so only this assembly can populate a row.
            /// </summary>
            public int AccountID { get; internal set; }
            public string AccountCode { get; internal set; }
            public string AccountName { get; internal set; }
            public int ParentAccountID { get; internal set; }
            public bool IsMainAccount { get; internal set; }
            public bool IsSystem { get; internal set; }
            public string AccountType { get; internal set; }
            public int DMType { get; internal set; }
            public int AccountCatID { get; internal set; }
            public int AccLevel { get; internal set; }
            public string UasFamily { get; internal set; }
            /// <summary>
            /// This is not a database column. GetSubtree sets it to 0 for the root and to the
            /// breadth-first level for each descendant, and BuildPlan adds it to the new level.
            /// </summary>
            public int RelativeDepth { get; internal set; }
        }

        /// <summary>Read every account column this service needs in one query, by account id.</summary>
        public static AccountRow ReadAccount(MySqlConnection con, MySqlTransaction tx, int accountId)
        {
            // A non-positive id returns null without a query.
            if (accountId <= 0) return null;
            // When the UasFamily column is absent, a NULL column with the same alias is selected,
            // so MapRow reads one shape either way.
            bool uasFamilyCol = HasAccountsUasFamilyColumn();
            using (MySqlCommand cmd = new MySqlCommand(
                "SELECT AccountID, AccountCode, AccountName, ParentAccountID, IsMainAccount, IsSystem, AccountType, DMType, AccountCatID, AccLevel" + (uasFamilyCol ? ", UasFamily" : ", NULL AS UasFamily") + " FROM accounts WHERE AccountID = @aid LIMIT 1", con, tx))
            {
                cmd.Parameters.AddWithValue("@aid", accountId);
                using (MySqlDataReader dr = cmd.ExecuteReader(CommandBehavior.SingleRow))
                {
                    // Null means no such account.
                    if (!dr.Read()) return null;
                    return MapRow(dr);
                }
            }
        }

        /// <summary>Breadth-first walk of the subtree with a seen-set, so a cycle in the parent links cannot loop.</summary>
        private static List<AccountRow> GetSubtree(MySqlConnection con, MySqlTransaction tx, AccountRow root)
        {
            List<AccountRow> subtree = new List<AccountRow>();
            // The root is placed first with depth 0, and later rows follow level by level. Callers
            // rely on this order for error reporting.
            root.RelativeDepth = 0; subtree.Add(root);
            // The seen set already holds the root, so a parent link pointing back to it is
            // ignored.
            HashSet<int> seen = new HashSet<int> { root.AccountID };
            List<int> frontier = new List<int> { root.AccountID };
            int depth = 0;
            bool uasCol = HasAccountsUasFamilyColumn();
            while (frontier.Count > 0)
            {
                depth++;
                // The walk stops after 100 levels, whatever the node count.
                if (depth > 100) throw new InvalidOperationException("Terlalu banyak subakaun bawah \"" + root.AccountCode + " · " + root.AccountName + "\" untuk dimuatkan. Sila luaskan carian akaun atau pilih akaun utama lain.");
                // One query per level selects every child of the current frontier at once.
                string paramList = string.Join(",", frontier.Select(delegate(int x) { return x.ToString(CultureInfo.InvariantCulture); }));
                List<int> nextFrontier = new List<int>();
                using (MySqlCommand cmd = new MySqlCommand(
                    "SELECT AccountID, AccountCode, AccountName, ParentAccountID, IsMainAccount, IsSystem, AccountType, DMType, AccountCatID, AccLevel" + (uasCol ? ", UasFamily" : ", NULL AS UasFamily") + " FROM accounts WHERE ParentAccountID IN (" + paramList + ")", con, tx))
                using (MySqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        AccountRow child = MapRow(dr);
                        // An account reached a second time is dropped, so each node appears once,
                        // at the depth where it was first found.
                        if (seen.Add(child.AccountID))
                        {
                            child.RelativeDepth = depth;
                            subtree.Add(child); nextFrontier.Add(child.AccountID);
                            // The node cap is checked as rows arrive. The walk aborts mid-level
                            // once it is exceeded, before any write happens.
                            if (subtree.Count > MaxTreeNodes) throw new InvalidOperationException("Pokok subakaun bawah \"" + root.AccountCode + " · " + root.AccountName + "\" melebihi had pemindahan selamat. Proses dibatalkan; tiada perubahan ditulis.");
                        }
                    }
                }
                frontier = nextFrontier;
            }
            return subtree;
        }

        /// <summary>
        /// Maps the columns by name, turning NULLs into 0, an empty string or false, and trimming
        /// all text.
        /// </summary>
        private static AccountRow MapRow(IDataRecord dr)
        {
            return new AccountRow
            {
                AccountID = ToInt(dr["AccountID"]),
                AccountCode = ToText(dr["AccountCode"]).Trim(),
                AccountName = ToText(dr["AccountName"]).Trim(),
                ParentAccountID = ToInt(dr["ParentAccountID"]),
                IsMainAccount = ToBool(dr["IsMainAccount"]),
                IsSystem = ToBool(dr["IsSystem"]),
                AccountType = ToText(dr["AccountType"]).Trim(),
                DMType = ToInt(dr["DMType"]),
                AccountCatID = ToInt(dr["AccountCatID"]),
                AccLevel = ToInt(dr["AccLevel"]),
                UasFamily = ToText(dr["UasFamily"]).Trim()
            };
        }

        public static int ComputeLevel(MySqlConnection con, MySqlTransaction tx, int accountId)
        {
            // Counts the hops up to a row whose parent reads as 0, including the account itself. A
            // top-level account is level 1 and its child is level 2.
            int level = 0;
            int cursor = accountId;
            HashSet<int> seen = new HashSet<int>();
            while (cursor > 0)
            {
                // Revisiting an id means the parent links form a loop, so the computation throws
                // instead of spinning.
                if (!seen.Add(cursor)) throw new InvalidOperationException("Kod akaun bercanggah atau berputar (tahap induk). Sila periksa pokok akaun.");
                level++;
                if (level > 100) throw new InvalidOperationException("Kedalaman pokok akaun terlalu tinggi untuk dikira dengan selamat. Sila periksa pokok akaun.");
                // A missing row makes the scalar read 0, which ends the walk.
                cursor = ExecuteScalarInt(con, tx, "SELECT ParentAccountID FROM accounts WHERE AccountID = @aid LIMIT 1", new MySqlParameter("@aid", cursor));
            }
            // A non-positive accountId never enters the loop and still reports level 1.
            return level >= 1 ? level : 1;
        }

        /// <summary>Kind of posted-balance evidence for the account, or <c>null</c> when there is none.</summary>
        public static string FindPostedBalanceKind(MySqlConnection con, MySqlTransaction tx, int accountId)
        {
            // Returns only the kind label for a single account, or null when there is no evidence.
            if (accountId <= 0) return null;
            return FindPostedBalanceHit(con, tx, new List<int> { accountId }).Value;
        }

        /// <summary>Gather posted-balance evidence for the given accounts in bounded IN(...) batches; first hit in input order wins.</summary>
        internal static KeyValuePair<int, string> FindPostedBalanceHit(MySqlConnection con, MySqlTransaction tx, IList<int> accountIds)
        {
            // Non-positive and duplicate IDs are dropped before querying. A null or empty input
            // returns (0, null).
            List<int> ids = (accountIds ?? new List<int>()).Where(delegate(int x) { return x > 0; }).Distinct().ToList();
            if (ids.Count == 0) return new KeyValuePair<int, string>(0, null);
            Dictionary<int, string> hits = new Dictionary<int, string>();
            foreach (string[] probe in PostedBalanceProbes)
            {
                try
                {
                    // Each probe runs in batches of 1000 inlined integer IDs, so long subtrees do
                    // not build one huge IN list.
                    for (int start = 0; start < ids.Count; start += 1000)
                    {
                        string literals = string.Join(",", ids.Skip(start).Take(1000).Select(delegate(int x) { return x.ToString(CultureInfo.InvariantCulture); }));
                        using (MySqlCommand cmd = new MySqlCommand(UiStrings.kDZ() + literals + UiStrings.kDz() + probe[0] + UiStrings.kdA() + probe[1] + UiStrings.kda() + probe[2] + UiStrings.mc(), con, tx))
                        using (MySqlDataReader r = cmd.ExecuteReader())
                            while (r.Read())
                            {
                                int id = ToInt(r.GetValue(0));
                                // The first probe to report an ID keeps the label. Later probes
                                // never overwrite it.
                                if (!hits.ContainsKey(id)) hits[id] = probe[3];
                            }
                    }
                }
                catch (Exception ex) { throw new InvalidOperationException("Tidak dapat menyemak " + probe[3] + " — sekatan pemindahan tidak dilengkapkan.", ex); }
            }
            // The original caller order is scanned, not the filtered list. With input [7, 3] and
            // hits only for 3, the result is (3, label of 3).
            foreach (int id in accountIds) { string label; if (hits.TryGetValue(id, out label)) return new KeyValuePair<int, string>(id, label); }
            return new KeyValuePair<int, string>(0, null);
        }

        private static string ResolveParentLabel(MySqlConnection con, MySqlTransaction tx, int parentId)
        {
            // Non-positive and missing parents get placeholder labels instead of throwing.
            if (parentId <= 0) return "(tiada akaun induk)";
            AccountRow row = ReadAccount(con, tx, parentId);
            return row != null ? FormatParentLabel(row) : "(akaun induk tidak dijumpai)";
        }

        private static string FormatParentLabel(AccountRow row)
        {
            // Code and name joined by " · ", with nulls treated as empty text.
            return (row.AccountCode ?? string.Empty) + " · " + (row.AccountName ?? string.Empty);
        }

        private static bool HasAccountsUasFamilyColumn()
        {
            // The column is probed on every call, so the same call sites work with and without the
            // UasFamily column.
            return HasColumn("accounts", "UasFamily");
        }

        private static bool HasColumn(string table, string column)
        {
            // The probe opens its own DatabaseAccess instead of using the caller's connection and
            // transaction.
            using (RalveDor.Classes.DatabaseAccess db = new RalveDor.Classes.DatabaseAccess())
                return RalveDor.Classes.MelroliaSchemaProbeCache.ColumnExists(db, table, column);
        }

        private static int ExecuteScalarInt(MySqlConnection con, MySqlTransaction tx, string sql, params MySqlParameter[] pars)
        {
            using (MySqlCommand cmd = new MySqlCommand(sql, con, tx))
            {
                if (pars != null && pars.Length > 0) cmd.Parameters.AddRange(pars);
                // Null, DBNull and non-integer results all read as 0. Callers treat anything above
                // 0 as found.
                return ToInt(cmd.ExecuteScalar());
            }
        }

        private static string ExecuteScalarText(MySqlConnection con, MySqlTransaction tx, string sql, params MySqlParameter[] pars)
        {
            using (MySqlCommand cmd = new MySqlCommand(sql, con, tx))
            {
                if (pars != null && pars.Length > 0) cmd.Parameters.AddRange(pars);
                // A null or DBNull scalar becomes an empty string, so callers can call StartsWith
                // on the result without a null check.
                return ToText(cmd.ExecuteScalar());
            }
        }

        private static string ToText(object o)
        {
            // The single null-to-text rule used for every text value read here.
            return (o == null || o == DBNull.Value) ? string.Empty : Convert.ToString(o);
        }

        private static int ToInt(object o)
        {
            if (o == null || o == DBNull.Value) return 0;
            int result;
            // Values are parsed through invariant text. A value that is not an integer, or is out
            // of int range, becomes 0.
            return int.TryParse(Convert.ToString(o, CultureInfo.InvariantCulture), out result) ? result : 0;
        }

        private static bool ToBool(object o)
        {
            if (o == null || o == DBNull.Value) return false;
            // A real bool is returned as is.
            if (o is bool) return (bool)o;
            byte[] bytes = o as byte[];
            // Byte arrays are true when their first byte is non-zero. An empty array is false.
            if (bytes != null) return bytes.Length > 0 && bytes[0] != 0;
            string s = Convert.ToString(o, CultureInfo.InvariantCulture);
            // Any other value is true only for "1" or "true" in any case, so a value like 2 reads
            // as false.
            return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
