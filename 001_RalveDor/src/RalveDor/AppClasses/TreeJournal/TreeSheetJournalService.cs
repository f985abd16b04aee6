/*
 * Loads the chart of accounts into a flat list of tree nodes in depth-first order, fills each
 * leaf's ledger balance and rolls child amounts up into main accounts. It also turns pasted or
 * imported rows into debit and credit lines matched to leaf accounts, and posts edited rows as one
 * journal entry. LoadAccountTree builds the list, PopulateLedgerBalances then sets balances and
 * calls RecomputeAllRollups, and the paste path runs ParseClipboardPaste into ParseStructuredRows.
 * The amount helpers serve both cell editing and the paste path. Saving reads the row objects by
 * reflection, builds posting lines and posts them inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using App;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.TreeJournal;

/// <summary>
/// Holds no state beyond the computed connection string, so its static helpers can be called
/// without an instance.
/// </summary>
public sealed class TreeSheetJournalService
{
	/// <summary>
	/// Column indexes found in an Excel header row, where -1 means the column was not found.
	/// CodeCol 0 and NameCol 1 are the same positions ParseStructuredRows uses when no header has
	/// been seen.
	/// </summary>
	private sealed class ColumnMap
	{
		public int CodeCol;

		public int NameCol = 1;

		public int LevelCol = -1;

		public int DebitCol = -1;

		public int CreditCol = -1;

		public int NotesCol = -1;

		public int CostCenterCol = -1;
	}

	/// <summary>
	/// Recomputed on every access from the settings store's DbPath, so a changed path takes effect
	/// on the next query.
	/// </summary>
	private string ConnectionString => MelroliaDbConnectionTuner.Normalize(AppSettingsStore.Default.DbPath);

	/// <summary>
	/// Returns every account with a positive id, depth-ordered, unless family hiding applies. Ids
	/// in keepAccountIds are passed to the visibility clause so that it can keep those accounts
	/// even when their family is hidden.
	/// </summary>
	public List<TreeJournalNode> LoadAccountTree(bool showAllFamilies, IEnumerable<int> keepAccountIds = null)
	{
		List<TreeJournalNode> list = new List<TreeJournalNode>();
		// Non-positive ids are dropped, so an input that holds only zeros behaves like no keep
		// list.
		HashSet<int> keepSet = ((keepAccountIds != null) ? new HashSet<int>(keepAccountIds.Where((int id) => id > 0)) : new HashSet<int>());
		bool familyHasBlueColumn;
		// The schema probe runs on its own short-lived DatabaseAccess, which is disposed before
		// the main query opens a connection.
		using (DatabaseAccess cls = new DatabaseAccess())
		{
			familyHasBlueColumn = MelroliaSchemaProbeCache.ColumnExists(cls, Localization2.UiStrings.BAc(), Localization2.UiStrings.CPW());
		}
		// The selected family column expression depends on the probe, so one query text works
		// whether or not the column exists.
		string uasColumnSql = (familyHasBlueColumn ? Localization2.UiStrings.Kug() : Localization2.UiStrings.KuG());
		string hideClause = string.Empty;
		// Without the family column nothing can be filtered, so every account is returned even
		// when showAllFamilies is false.
		if (!showAllFamilies && familyHasBlueColumn)
		{
			string sqlVisibilityClause = ((keepSet.Count > 0) ? ChartFamilyService.SqlVisibilityClauseKeeping(Localization2.UiStrings.bFP(), keepSet) : ChartFamilyService.SqlVisibilityClause(Localization2.UiStrings.bFP()));
			// A blank clause, or one equal to the compared string, leaves hideClause empty and the
			// query unfiltered.
			if (!string.IsNullOrWhiteSpace(sqlVisibilityClause) && sqlVisibilityClause != Localization2.UiStrings.Czl())
			{
				hideClause = Localization2.UiStrings.cNp() + sqlVisibilityClause + Localization2.UiStrings.FieldSeparator();
			}
		}
		string commandText = Localization2.UiStrings.KuH() + uasColumnSql + Localization2.UiStrings.Kuh() + hideClause + Localization2.UiStrings.CNi();
		using (MySqlConnection conn = new MySqlConnection(ConnectionString))
		{
			conn.Open();
			using MySqlCommand cmd = new MySqlCommand(commandText, conn);
			using MySqlDataReader rdr = cmd.ExecuteReader();
			while (rdr.Read())
			{
				// A row whose id is null or not positive cannot be keyed or linked, so it is
				// skipped.
				int accountId = ((rdr[Localization2.UiStrings.ey()] == DBNull.Value) ? 0 : Convert.ToInt32(rdr[Localization2.UiStrings.ey()]));
				if (accountId <= 0)
				{
					continue;
				}
				string code = Convert.ToString(rdr[Localization2.UiStrings.z()] ?? string.Empty).Trim();
				string name = Convert.ToString(rdr[Localization2.UiStrings.aa()] ?? string.Empty).Trim();
				int parent = ((rdr[Localization2.UiStrings.CPR()] == DBNull.Value) ? 0 : Convert.ToInt32(rdr[Localization2.UiStrings.CPR()]));
				string type = Convert.ToString(rdr[Localization2.UiStrings.eZ()] ?? string.Empty).Trim();
				int dmType = ((rdr[Localization2.UiStrings.CPs()] == DBNull.Value) ? 0 : Convert.ToInt32(rdr[Localization2.UiStrings.CPs()]));
				string categoryName = Convert.ToString(rdr[Localization2.UiStrings.DAt()] ?? string.Empty).Trim();
				// The flag counts as set when the value converts to the integer 1 or matches the
				// compared text case-insensitively; a null value means not main.
				bool isMain = rdr[Localization2.UiStrings.bbt()] != DBNull.Value && (Convert.ToInt32(rdr[Localization2.UiStrings.bbt()]) == 1 || string.Equals(Convert.ToString(rdr[Localization2.UiStrings.bbt()]), Localization2.UiStrings.BIx(), StringComparison.OrdinalIgnoreCase));
				string uas = Convert.ToString(rdr[Localization2.UiStrings.CPW()] ?? string.Empty).Trim();
				// A blank family is never hidden; otherwise the node is hidden when
				// ChartFamilyService reports its family as not visible.
				TreeJournalNode node = new TreeJournalNode
				{
					AccountId = accountId,
					AccountCode = code,
					AccountName = name,
					ParentAccountId = parent,
					AccountType = type,
					DMType = dmType,
					CategoryName = categoryName,
					IsMainAccount = isMain,
					UasFamily = uas,
					IsFamilyHidden = !string.IsNullOrWhiteSpace(uas) && !ChartFamilyService.IsVisible(uas)
				};
				// NatureBadgeText is read from the node after its fields are set, and the three
				// parts are joined with the field separator before normalising.
				node.NormalizedSearchText = MelroliaNavCatalog.NormalizeForSearch(code + Localization2.UiStrings.FieldSeparator() + name + Localization2.UiStrings.FieldSeparator() + node.NatureBadgeText);
				list.Add(node);
			}
		}
		return LinkHierarchyAndSort(list);
	}

	/// <summary>
	/// Links nodes to parents and returns them in pre-order, with siblings sorted by account code
	/// (ordinal, ignoring case) and Level set to the depth. At most one node per account id reaches
	/// the result, because visited rejects a repeated id both in Walk and in the final sweep.
	/// </summary>
	private static List<TreeJournalNode> LinkHierarchyAndSort(List<TreeJournalNode> raw)
	{
		// When ids repeat, the first node with that id becomes the parent target for children.
		Dictionary<int, TreeJournalNode> lookup = new Dictionary<int, TreeJournalNode>(raw.Count);
		foreach (TreeJournalNode n in raw)
		{
			if (!lookup.ContainsKey(n.AccountId))
			{
				lookup[n.AccountId] = n;
			}
		}
		List<TreeJournalNode> roots = new List<TreeJournalNode>();
		foreach (TreeJournalNode n2 in raw)
		{
			// A parent id that is zero, equal to the node's own id or absent from the list makes
			// the node a root, so orphans still appear at level 0.
			if (n2.ParentAccountId > 0 && n2.ParentAccountId != n2.AccountId && lookup.TryGetValue(n2.ParentAccountId, out TreeJournalNode parentNode))
			{
				n2.Parent = parentNode;
				parentNode.Children.Add(n2);
			}
			else
			{
				n2.Parent = null;
				roots.Add(n2);
			}
		}
		List<TreeJournalNode> ordered = new List<TreeJournalNode>(raw.Count);
		HashSet<int> visited = new HashSet<int>();
		Comparison<TreeJournalNode> codeSort = (TreeJournalNode a, TreeJournalNode b) => string.Compare(a.AccountCode, b.AccountCode, StringComparison.OrdinalIgnoreCase);
		roots.Sort(codeSort);
		foreach (TreeJournalNode root in roots)
		{
			Walk(root, 0);
		}
		// Nodes in a parent cycle (A under B, B under A) are never reached from a root; they are
		// appended here at level 0, in raw order, with Parent cleared.
		foreach (TreeJournalNode n3 in raw)
		{
			if (visited.Add(n3.AccountId))
			{
				n3.Parent = null;
				n3.Level = 0;
				ordered.Add(n3);
			}
		}
		return ordered;
		// Recursion depth equals tree depth; the null check and visited guard keep a node from
		// being emitted twice.
		void Walk(TreeJournalNode node, int depth)
		{
			if (node != null && visited.Add(node.AccountId))
			{
				node.Level = depth;
				ordered.Add(node);
				if (node.Children.Count > 0)
				{
					// Children are sorted in place, so each Children list keeps the same order as
					// the returned list.
					node.Children.Sort(codeSort);
					foreach (TreeJournalNode child in node.Children)
					{
						Walk(child, depth + 1);
					}
				}
			}
		}
	}

	/// <summary>
	/// Visits main accounts deepest first, so a nested main account has its totals before its
	/// parent adds them. Example: a level-2 main with leaf children of 10 and 5 gets 15, and its
	/// level-1 parent then adds that 15 to its other children. Leaf values are never changed, and a
	/// main account with no children gets zeros.
	/// </summary>
	public static void RecomputeAllRollups(IEnumerable<TreeJournalNode> allNodes)
	{
		if (allNodes == null)
		{
			return;
		}
		// ToList takes a snapshot of the order before any amounts change.
		foreach (TreeJournalNode parent in (from n in allNodes
			where n.IsMainAccount
			orderby n.Level descending
			select n).ToList())
		{
			decimal debit = 0m;
			decimal credit = 0m;
			decimal ledgerBalance = 0m;
			// Only direct children are summed; deeper amounts arrive through child main accounts
			// already computed in this pass.
			foreach (TreeJournalNode child in parent.Children)
			{
				debit += child.Debit;
				credit += child.Credit;
				ledgerBalance += child.CurrentLedgerBalance;
			}
			parent.CurrentLedgerBalance = ledgerBalance;
			// Debit and credit are rounded to 6 places away from zero; the ledger balance is
			// stored unrounded.
			parent.ApplyAmounts(Math.Round(debit, 6, MidpointRounding.AwayFromZero), Math.Round(credit, 6, MidpointRounding.AwayFromZero));
		}
	}

	/// <summary>
	/// Reads one balance per account for the fiscal year, leaving out the entry head
	/// excludeRegHeadId (0 by default) and filtering through the anchor and posted-entry clauses.
	/// It then sets leaf balances, zeroes main accounts and rolls everything up. An empty or null
	/// list returns before any query runs.
	/// </summary>
	public void PopulateLedgerBalances(IList<TreeJournalNode> allNodes, int fiscalYearId, int excludeRegHeadId = 0)
	{
		if (allNodes == null || allNodes.Count == 0)
		{
			return;
		}
		Dictionary<int, decimal> leafBalances = new Dictionary<int, decimal>();
		string sql = Localization2.UiStrings.KuI() + AccountBalanceAnchorSql.LowerBoundClause(Localization2.UiStrings.bgZ(), Localization2.UiStrings.CWK()) + PostedEntriesSqlFilter.Clause(Localization2.UiStrings.BDJ()) + Localization2.UiStrings.drW();
		using (MySqlConnection conn = new MySqlConnection(ConnectionString))
		{
			conn.Open();
			using MySqlCommand cmd = new MySqlCommand(sql, conn);
			cmd.Parameters.AddWithValue(Localization2.UiStrings.azc(), fiscalYearId);
			cmd.Parameters.AddWithValue(Localization2.UiStrings.Kui(), excludeRegHeadId);
			using MySqlDataReader rdr = cmd.ExecuteReader();
			while (rdr.Read())
			{
				int accountId = ((rdr[Localization2.UiStrings.BFe()] == DBNull.Value) ? 0 : Convert.ToInt32(rdr[Localization2.UiStrings.BFe()]));
				decimal balance = ((rdr[Localization2.UiStrings.ImY()] == DBNull.Value) ? 0m : Convert.ToDecimal(rdr[Localization2.UiStrings.ImY()]));
				if (accountId > 0)
				{
					// If an account id appears in more than one row, the last value read is kept.
					leafBalances[accountId] = balance;
				}
			}
		}
		foreach (TreeJournalNode node in allNodes)
		{
			if (!node.IsMainAccount)
			{
				// A split clone gets 0 even when its account has a balance, so only the non-clone
				// node carries that balance into the rollup; a leaf missing from the query also
				// gets 0.
				node.CurrentLedgerBalance = ((!node.IsSplitClone && leafBalances.TryGetValue(node.AccountId, out var balance2)) ? balance2 : 0m);
			}
			else
			{
				// Main balances are cleared here because RecomputeAllRollups replaces them with
				// the sum of their children.
				node.CurrentLedgerBalance = 0m;
			}
		}
		// This also recomputes the Debit and Credit of every main account from the current child
		// amounts.
		RecomputeAllRollups(allNodes);
	}

	/// <summary>
	/// A null node and the All filter pass. The type filters compare AccountType
	/// case-insensitively, and an unknown filter value passes too.
	/// </summary>
	public static bool MatchesNatureFilter(TreeJournalNode node, TreeNatureFilter filter)
	{
		if (node == null || filter == TreeNatureFilter.All)
		{
			return true;
		}
		return filter switch
		{
			TreeNatureFilter.DebitNormal => node.IsDebitNormal, 
			TreeNatureFilter.CreditNormal => !node.IsDebitNormal, 
			TreeNatureFilter.Asset => string.Equals(node.AccountType, Localization2.UiStrings.aXV(), StringComparison.OrdinalIgnoreCase), 
			TreeNatureFilter.Liability => string.Equals(node.AccountType, Localization2.UiStrings.bat(), StringComparison.OrdinalIgnoreCase), 
			TreeNatureFilter.Equity => string.Equals(node.AccountType, Localization2.UiStrings.baT(), StringComparison.OrdinalIgnoreCase), 
			TreeNatureFilter.Revenue => string.Equals(node.AccountType, Localization2.UiStrings.BVp(), StringComparison.OrdinalIgnoreCase), 
			TreeNatureFilter.Expense => string.Equals(node.AccountType, Localization2.UiStrings.baU(), StringComparison.OrdinalIgnoreCase), 
			_ => true, 
		};
	}

	/// <summary>
	/// Same check as the four-argument overload, with the warning thrown away.
	/// </summary>
	public static bool TryParseStrictCellAmount(string rawInput, out decimal result, out string error)
	{
		string _;
		return TryParseStrictCellAmount(rawInput, out result, out error, out _);
	}

	/// <summary>
	/// Blank input succeeds with 0. Text that the engine classes as not math also succeeds with 0,
	/// so a non-numeric cell clears to zero rather than failing. It differs from TryEvaluateAmount
	/// in the second argument passed to the engine and in returning the engine's warning.
	/// </summary>
	public static bool TryParseStrictCellAmount(string rawInput, out decimal result, out string error, out string warning)
	{
		result = 0m;
		error = null;
		warning = null;
		if (string.IsNullOrWhiteSpace(rawInput))
		{
			return true;
		}
		MelroliaMathEvaluationResult parseResult = MelroliaInlineMathEngine.Evaluate(rawInput, false, 6, true, true);
		if (parseResult.Kind == MelroliaMathEvaluationKind.NotMath)
		{
			result = 0m;
			return true;
		}
		if (!parseResult.IsSuccess)
		{
			// When the engine gives no message, a fixed fallback text is used so that error is
			// never null on failure.
			error = parseResult.ErrorMessage ?? Localization2.UiStrings.FGB();
			return false;
		}
		result = parseResult.Value;
		warning = parseResult.WarningMessage;
		return true;
	}

	/// <summary>
	/// Maps ASCII, Arabic-Indic (U+0660–0669) and Extended Arabic-Indic (U+06F0–06F9) digits to
	/// ASCII and turns one '.' or U+066B into '.'. It drops commas, U+066C, spaces, no-break spaces
	/// and the U+200E/U+200F marks. Example: "١٬٢٣٤٫٥" becomes "1234.5". Any other character,
	/// including a minus sign, fails and leaves normalized empty.
	/// </summary>
	public static bool TryNormalizeDigitsOnlyInput(string rawInput, out string normalized)
	{
		normalized = string.Empty;
		if (string.IsNullOrEmpty(rawInput))
		{
			return true;
		}
		StringBuilder sb = new StringBuilder(rawInput.Length);
		bool decimalSeen = false;
		string text = rawInput;
		for (int i = 0; i < text.Length; i++)
		{
			switch (text[i])
			{
			case '0':
			case '1':
			case '2':
			case '3':
			case '4':
			case '5':
			case '6':
			case '7':
			case '8':
			case '9':
				sb.Append(text[i]);
				break;
			case '\u0660':
			case '\u0661':
			case '\u0662':
			case '\u0663':
			case '\u0664':
			case '\u0665':
			case '\u0666':
			case '\u0667':
			case '\u0668':
			case '\u0669':
				// 1632 is U+0660, so the subtraction gives the digit value, and adding 48 ('0')
				// gives its ASCII form; for example U+0663 becomes '3'.
				sb.Append((char)(48 + (text[i] - 1632)));
				break;
			case '\u06F0':
			case '\u06F1':
			case '\u06F2':
			case '\u06F3':
			case '\u06F4':
			case '\u06F5':
			case '\u06F6':
			case '\u06F7':
			case '\u06F8':
			case '\u06F9':
				// 1776 is U+06F0, so the same shift maps the extended digits onto '0'–'9'.
				sb.Append((char)(48 + (text[i] - 1776)));
				break;
			case '.':
			case '\u066B':
				// A second decimal separator rejects the whole input, so "1.2.3" fails instead of
				// being read as "1.23".
				if (decimalSeen)
				{
					return false;
				}
				decimalSeen = true;
				sb.Append('.');
				break;
			case ',':
			case '\u066C':
			case ' ':
			case '\u00a0':
			case '\u200F':
			case '\u200E':
				break;
			default:
				return false;
			}
		}
		normalized = sb.ToString();
		return true;
	}

	/// <summary>
	/// Blank input and text that the engine classes as not math both succeed with 0. Only an
	/// expression the engine reports as failed returns false. The paste path uses this for every
	/// amount cell.
	/// </summary>
	public static bool TryEvaluateAmount(string rawInput, out decimal result, out string error)
	{
		result = 0m;
		error = null;
		if (string.IsNullOrWhiteSpace(rawInput))
		{
			return true;
		}
		MelroliaMathEvaluationResult parseResult = MelroliaInlineMathEngine.Evaluate(rawInput, true, 6, true, true);
		if (parseResult.Kind == MelroliaMathEvaluationKind.NotMath)
		{
			return true;
		}
		if (!parseResult.IsSuccess)
		{
			// Falls back to a fixed text when the engine supplies no message.
			error = parseResult.ErrorMessage ?? Localization2.UiStrings.KuJ();
			return false;
		}
		result = parseResult.Value;
		return true;
	}

	/// <summary>
	/// Splits clipboard text into a cell matrix and hands it to ParseStructuredRows. Each line
	/// picks its own delimiter: a tab if present, else ';', else ','. Example: "1101;Cash;500"
	/// becomes ["1101","Cash","500"]. Cells are trimmed and stripped of surrounding quotes, and
	/// lines with fewer than two cells, or only blank cells, are dropped.
	/// </summary>
	public static TreePasteResult ParseClipboardPaste(string clipboardText, IList<TreeJournalNode> allNodes, DataTable costCentersLookup)
	{
		if (string.IsNullOrWhiteSpace(clipboardText) || allNodes == null || allNodes.Count == 0)
		{
			return new TreePasteResult();
		}
		// After the first replacement, each remaining carriage return becomes a line feed. Any
		// empty lines this creates are skipped below.
		string[] rawLines = clipboardText.Replace(Localization2.UiStrings.oM(), Localization2.UiStrings.gc()).Replace('\r', '\n').Split('\n');
		List<string[]> matrix = new List<string[]>(rawLines.Length);
		string[] array = rawLines;
		foreach (string line in array)
		{
			if (string.IsNullOrWhiteSpace(line))
			{
				continue;
			}
			char delimiter = (line.Contains('\t') ? '\t' : (line.Contains(';') ? ';' : ','));
			string[] cells = (from p in line.Split(new char[1] { delimiter })
				select (p ?? string.Empty).Trim().Trim('"')).ToArray();
			if (cells.Length >= 2 && !cells.All(string.IsNullOrWhiteSpace))
			{
				matrix.Add(cells);
			}
		}
		return ParseStructuredRows(matrix, allNodes, costCentersLookup);
	}

	/// <summary>
	/// Matches each row to a non-clone account by code or name and reads its amounts, notes and
	/// cost center. Header rows reset the column map for the rows that follow them. Every rejected
	/// row is recorded in the result by reason, except rows whose amounts net to zero, which are
	/// dropped silently.
	/// </summary>
	public static TreePasteResult ParseStructuredRows(IList<string[]> rows, IList<TreeJournalNode> allNodes, DataTable costCentersLookup)
	{
		TreePasteResult result = new TreePasteResult();
		if (rows == null || rows.Count == 0 || allNodes == null || allNodes.Count == 0)
		{
			return result;
		}
		// Main accounts go into these maps too, so a match to one can be reported as skipped
		// rather than unmatched. The first node for each code or normalised name wins.
		Dictionary<string, TreeJournalNode> leafByCode = new Dictionary<string, TreeJournalNode>(StringComparer.OrdinalIgnoreCase);
		Dictionary<string, TreeJournalNode> leafByName = new Dictionary<string, TreeJournalNode>(StringComparer.OrdinalIgnoreCase);
		foreach (TreeJournalNode n in allNodes)
		{
			if (!n.IsSplitClone)
			{
				if (!string.IsNullOrWhiteSpace(n.AccountCode) && !leafByCode.ContainsKey(n.AccountCode.Trim()))
				{
					leafByCode[n.AccountCode.Trim()] = n;
				}
				string nameKey = MelroliaNavCatalog.NormalizeForSearch(n.AccountName);
				if (!string.IsNullOrWhiteSpace(nameKey) && !leafByName.ContainsKey(nameKey))
				{
					leafByName[nameKey] = n;
				}
			}
		}
		Dictionary<string, int> costCenterMap = BuildCostCenterLookupMap(costCentersLookup);
		ColumnMap remap = null;
		foreach (string[] raw in rows)
		{
			if (raw == null || raw.Length < 2)
			{
				continue;
			}
			string[] cells = raw.Select((string c) => (c ?? string.Empty).Trim().Trim('"')).ToArray();
			if (cells.All(string.IsNullOrWhiteSpace))
			{
				continue;
			}
			// A header row sets the column map for all later rows until another header replaces
			// it; the header itself is not counted.
			if (LooksLikeExcelHeaderRow(cells))
			{
				remap = BuildExcelHeaderRemap(cells);
				continue;
			}
			if (LooksLikeReportHeader(cells))
			{
				continue;
			}
			// Without a header, the code is in cell 0 and the name in cell 1.
			int codeCol = ((remap != null) ? remap.CodeCol : 0);
			int nameCol = ((remap != null) ? remap.NameCol : 1);
			// A code column outside the row falls back to cell 0. A name column outside the row,
			// or one equal to the code column, gives no name.
			string codeToken = ((codeCol >= 0 && codeCol < cells.Length) ? cells[codeCol] : cells[0]);
			string nameToken = ((nameCol >= 0 && nameCol < cells.Length && nameCol != codeCol) ? cells[nameCol] : null);
			if (string.IsNullOrWhiteSpace(codeToken) && string.IsNullOrWhiteSpace(nameToken))
			{
				continue;
			}
			// Counts every row that has a code or a name, whether or not it later matches.
			result.TotalNonEmptyRows++;
			int debitCol;
			int creditCol;
			int notesCol;
			int costCol;
			// When the header named a level column, a row whose level text marks it as a main
			// account is skipped before any lookup.
			if (remap != null && remap.LevelCol >= 0 && remap.LevelCol < cells.Length)
			{
				string levelKey = MelroliaNavCatalog.NormalizeForSearch(cells[remap.LevelCol]);
				if (levelKey.Contains(Localization2.UiStrings.Kuj()) || levelKey.Contains(Localization2.UiStrings.bfj()) || levelKey == Localization2.UiStrings.fCI())
				{
					result.SkippedMainAccounts.Add((codeToken + Localization2.UiStrings.PayTypeSeparator() + (nameToken ?? string.Empty)).Trim(' ', '-'));
					continue;
				}
			}
			TreeJournalNode leaf = ResolveLeafForPasteRow(codeToken, nameToken, leafByCode, leafByName, out var numericBrokerAsName);
			if (leaf == null)
			{
				// Only a non-blank code token is recorded as unmatched; a row identified only by
				// its name that fails to match is dropped silently.
				if (!string.IsNullOrWhiteSpace(codeToken))
				{
					result.UnmatchedTokens.Add(codeToken);
				}
				continue;
			}
			// Main accounts take their amounts from rollups, so pasted values for them are
			// reported and skipped.
			if (leaf.IsMainAccount)
			{
				result.SkippedMainAccounts.Add(leaf.AccountCode + Localization2.UiStrings.PayTypeSeparator() + leaf.AccountName);
				continue;
			}
			int len = cells.Length;
			// Credit, notes and cost-center columns start as absent; each branch below sets the
			// debit column and whichever others its layout has.
			creditCol = (notesCol = (costCol = -1));
			// Header columns are used only when the header identified a debit column; otherwise
			// the position rules below apply even after a header.
			if (remap != null && remap.DebitCol >= 0)
			{
				debitCol = remap.DebitCol;
				creditCol = remap.CreditCol;
				notesCol = remap.NotesCol;
				costCol = remap.CostCenterCol;
			}
			else if (LooksLikeSystemExportRow(cells))
			{
				// In the export layout debit is at cell 4, or at cell 5 when the row has at least
				// seven cells and cell 4 looks like a cost-center token. Credit, notes and cost
				// center follow in order while cells remain. Example: seven cells with a blank
				// cell 4 give debit 5, credit 6, and no notes or cost center.
				debitCol = ((len >= 7 && IsCostCenterToken(cells[4])) ? 5 : 4);
				creditCol = ((debitCol + 1 < len) ? (debitCol + 1) : (-1));
				notesCol = ((debitCol + 2 < len) ? (debitCol + 2) : (-1));
				costCol = ((debitCol + 3 < len) ? (debitCol + 3) : (-1));
			}
			else if (len == 2)
			{
				// Code plus one amount: there is no credit column, so a negative amount becomes a
				// credit below.
				debitCol = 1;
			}
			else if (len == 3)
			{
				// Three cells are read as code, debit, credit even when the account was matched
				// through cell 1.
				debitCol = 1;
				creditCol = 2;
			}
			else if (!IsParsableAmountToken(cells[1]) || numericBrokerAsName)
			{
				// Amounts start at cell 2 when cell 1 fails as an expression or held the matched
				// account. Example: ["x","Cash","250","0"] matches through the name, giving debit
				// 250 and credit 0.
				debitCol = 2;
				creditCol = ((len > 3) ? 3 : (-1));
				notesCol = ((len > 4) ? 4 : (-1));
				costCol = ((len > 5) ? 5 : (-1));
			}
			else
			{
				// Otherwise cell 1 holds an amount: code, debit, credit, notes, then an optional
				// cost center.
				debitCol = 1;
				creditCol = 2;
				notesCol = 3;
				costCol = ((len > 4) ? 4 : (-1));
			}
			decimal debit = 0m;
			decimal credit = 0m;
			// A blank or marker cell leaves the amount at 0. An amount that fails to evaluate
			// records the row as invalid and drops it entirely.
			if (debitCol >= 0 && debitCol < cells.Length && !string.IsNullOrWhiteSpace(cells[debitCol]) && cells[debitCol] != Localization2.UiStrings.EmptyMarker() && !TryEvaluateAmount(cells[debitCol], out debit, out var debitErr))
			{
				result.InvalidAmountLines.Add(leaf.AccountCode + Localization2.UiStrings.Er() + cells[debitCol] + Localization2.UiStrings.EU());
				continue;
			}
			if (creditCol >= 0 && creditCol < cells.Length && !string.IsNullOrWhiteSpace(cells[creditCol]) && cells[creditCol] != Localization2.UiStrings.EmptyMarker() && !TryEvaluateAmount(cells[creditCol], out credit, out var creditErr))
			{
				result.InvalidAmountLines.Add(leaf.AccountCode + Localization2.UiStrings.Er() + cells[creditCol] + Localization2.UiStrings.EU());
				continue;
			}
			// With only a debit column, a negative amount is a credit: "-40" gives credit 40.
			if (creditCol < 0 && debit < 0m)
			{
				credit = Math.Abs(debit);
				debit = 0m;
			}
			else if (debit > 0m && credit > 0m)
			{
				// Both sides positive are netted onto the larger side: debit 100 and credit 30
				// give debit 70. Equal amounts go to the else branch, end as 0 and 0, and the row
				// is skipped below.
				if (debit > credit)
				{
					debit -= credit;
					credit = 0m;
				}
				else
				{
					credit -= debit;
					debit = 0m;
				}
			}
			// Zero rows are skipped without being recorded as invalid or unmatched.
			if (debit == 0m && credit == 0m)
			{
				continue;
			}
			string notes = ((notesCol >= 0 && notesCol < cells.Length) ? cells[notesCol] : string.Empty);
			// A missing or unresolved cost-center cell yields null, and the line is still added.
			int? costCenterId = ResolveCostCenterId((costCol >= 0 && costCol < cells.Length) ? cells[costCol] : null, costCenterMap);
			// Any negative value still left is clamped to 0 before rounding to 6 places away from
			// zero.
			result.MatchedLines.Add(new TreePasteLine
			{
				MatchedLeaf = leaf,
				Debit = Math.Round(Math.Max(0m, debit), 6, MidpointRounding.AwayFromZero),
				Credit = Math.Round(Math.Max(0m, credit), 6, MidpointRounding.AwayFromZero),
				Notes = notes ?? string.Empty,
				CostCenterId = costCenterId
			});
		}
		return result;
	}

	/// <summary>
	/// Maps several text forms of each cost center to its id: the invariant id text, code, title,
	/// normalised title, and code plus separator plus title with its normalised form. Keys ignore
	/// case, and a later row overwrites an earlier one with the same key. Without the id column the
	/// map is empty, and rows with a null or non-positive id are skipped.
	/// </summary>
	public static Dictionary<string, int> BuildCostCenterLookupMap(DataTable costCentersLookup)
	{
		Dictionary<string, int> map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		if (costCentersLookup == null || !costCentersLookup.Columns.Contains(Localization2.UiStrings.adj()))
		{
			return map;
		}
		foreach (DataRow row in costCentersLookup.Rows)
		{
			if (row[Localization2.UiStrings.adj()] != DBNull.Value)
			{
				int id = Convert.ToInt32(row[Localization2.UiStrings.adj()]);
				if (id > 0)
				{
					map[id.ToString(CultureInfo.InvariantCulture)] = id;
					string code = ((costCentersLookup.Columns.Contains(Localization2.UiStrings.CiD()) && row[Localization2.UiStrings.CiD()] != DBNull.Value) ? Convert.ToString(row[Localization2.UiStrings.CiD()]).Trim() : string.Empty);
					string title = ((costCentersLookup.Columns.Contains(Localization2.UiStrings.btw()) && row[Localization2.UiStrings.btw()] != DBNull.Value) ? Convert.ToString(row[Localization2.UiStrings.btw()]).Trim() : string.Empty);
					if (!string.IsNullOrWhiteSpace(code))
					{
						map[code] = id;
					}
					if (!string.IsNullOrWhiteSpace(title))
					{
						map[title] = id;
						string titleKey = MelroliaNavCatalog.NormalizeForSearch(title);
						if (!string.IsNullOrWhiteSpace(titleKey))
						{
							map[titleKey] = id;
						}
					}
					if (!string.IsNullOrWhiteSpace(code) && !string.IsNullOrWhiteSpace(title))
					{
						string combo = code + Localization2.UiStrings.PayTypeSeparator() + title;
						map[combo] = id;
						string comboKey = MelroliaNavCatalog.NormalizeForSearch(combo);
						if (!string.IsNullOrWhiteSpace(comboKey))
						{
							map[comboKey] = id;
						}
					}
				}
			}
		}
		return map;
	}

	/// <summary>
	/// Returns null for a blank token, an empty map, or a token that starts with or contains either
	/// of the two rejected strings. Otherwise it tries the exact token, then its normalised form.
	/// Failing both, it splits on the first dash and tries the left part, the right part and the
	/// normalised right part. Example: "12 - Sales" resolves through the left part "12" when 12 is
	/// an id key.
	/// </summary>
	private static int? ResolveCostCenterId(string rawToken, Dictionary<string, int> map)
	{
		if (string.IsNullOrWhiteSpace(rawToken) || map == null || map.Count == 0)
		{
			return null;
		}
		string token = rawToken.Trim();
		if (token.StartsWith(Localization2.UiStrings.li(), StringComparison.Ordinal) || token.Contains(Localization2.UiStrings.KuK()))
		{
			return null;
		}
		if (map.TryGetValue(token, out var id) || map.TryGetValue(MelroliaNavCatalog.NormalizeForSearch(token), out id))
		{
			return id;
		}
		int dash = token.IndexOf('-');
		if (dash > 0)
		{
			string left = token.Substring(0, dash).Trim();
			string right = token.Substring(dash + 1).Trim();
			if (map.TryGetValue(left, out id) || map.TryGetValue(right, out id) || map.TryGetValue(MelroliaNavCatalog.NormalizeForSearch(right), out id))
			{
				return id;
			}
		}
		return null;
	}

	/// <summary>
	/// Tests each header cell against the categories in a fixed order: code, name, level, debit,
	/// credit, notes, cost center. A cell that matches an earlier category is not tried against
	/// later ones. Code, name and level take the last matching column; debit, credit, notes and
	/// cost center keep the first. Unmatched categories keep their defaults.
	/// </summary>
	private static ColumnMap BuildExcelHeaderRemap(string[] header)
	{
		ColumnMap remap = new ColumnMap();
		for (int i = 0; i < header.Length; i++)
		{
			string norm = MelroliaNavCatalog.NormalizeForSearch(header[i]);
			if (string.IsNullOrWhiteSpace(norm))
			{
				continue;
			}
			if (norm.Contains(Localization2.UiStrings.bvx()) || norm.Contains(Localization2.UiStrings.DAs()) || norm.Contains(Localization2.UiStrings.bfD()) || norm == Localization2.UiStrings.bvX() || norm == Localization2.UiStrings.bWw())
			{
				remap.CodeCol = i;
				continue;
			}
			if (norm.Contains(Localization2.UiStrings.aB()) || norm == Localization2.UiStrings.UG() || norm == Localization2.UiStrings.bWW() || norm == Localization2.UiStrings.bWD())
			{
				remap.NameCol = i;
				continue;
			}
			if (norm.Contains(Localization2.UiStrings.Kuk()) || norm.Contains(Localization2.UiStrings.DCk()) || norm == Localization2.UiStrings.KuL() || norm == Localization2.UiStrings.DLJ())
			{
				remap.LevelCol = i;
				continue;
			}
			if (remap.DebitCol < 0 && (norm.StartsWith(Localization2.UiStrings.bfd(), StringComparison.Ordinal) || norm.Contains(Localization2.UiStrings.Kul()) || norm.Contains(Localization2.UiStrings.KuM()) || norm == Localization2.UiStrings.bWa()))
			{
				remap.DebitCol = i;
				continue;
			}
			if (remap.CreditCol < 0 && (norm.StartsWith(Localization2.UiStrings.Kum(), StringComparison.Ordinal) || norm.StartsWith(Localization2.UiStrings.bfe(), StringComparison.Ordinal) || norm.Contains(Localization2.UiStrings.KuN()) || norm.Contains(Localization2.UiStrings.Kun()) || norm == Localization2.UiStrings.bWB()))
			{
				remap.CreditCol = i;
				continue;
			}
			if (remap.NotesCol < 0 && (norm.Contains(Localization2.UiStrings.clE()) || norm.Contains(Localization2.UiStrings.bWF()) || norm.Contains(Localization2.UiStrings.Fph()) || norm == Localization2.UiStrings.cLZ() || norm == Localization2.UiStrings.bWx()))
			{
				remap.NotesCol = i;
				continue;
			}
			if (remap.CostCenterCol < 0 && (norm.Contains(Localization2.UiStrings.ajm()) || norm.Contains(Localization2.UiStrings.KuO()) || norm.Contains(Localization2.UiStrings.DkB()) || norm == Localization2.UiStrings.bWH()))
			{
				remap.CostCenterCol = i;
			}
		}
		return remap;
	}

	/// <summary>
	/// A row counts as an export row when it has at least six cells and its normalised third cell
	/// equals one of three fixed values or starts with a fourth.
	/// </summary>
	private static bool LooksLikeSystemExportRow(string[] cells)
	{
		if (cells == null || cells.Length < 6)
		{
			return false;
		}
		string level = MelroliaNavCatalog.NormalizeForSearch(cells[2]);
		if (level != Localization2.UiStrings.bfJ() && level != Localization2.UiStrings.Kuj() && level != Localization2.UiStrings.bfj())
		{
			return level.StartsWith(Localization2.UiStrings.Kuo(), StringComparison.Ordinal);
		}
		return true;
	}

	/// <summary>
	/// Only the first non-blank cell is examined; a row of blanks never reaches here because the
	/// caller skips it.
	/// </summary>
	private static bool LooksLikeReportHeader(string[] cells)
	{
		string first = MelroliaNavCatalog.NormalizeForSearch(cells.FirstOrDefault((string c) => !string.IsNullOrWhiteSpace(c)) ?? string.Empty);
		if (first == Localization2.UiStrings.zU() || first == Localization2.UiStrings.bfi() || first == Localization2.UiStrings.bvz() || first == Localization2.UiStrings.KuP() || first.StartsWith(Localization2.UiStrings.Kup(), StringComparison.Ordinal) || first.StartsWith(Localization2.UiStrings.KuQ(), StringComparison.Ordinal) || first.StartsWith(Localization2.UiStrings.bfG(), StringComparison.Ordinal) || first.StartsWith(Localization2.UiStrings.Kuq(), StringComparison.Ordinal) || first.StartsWith(Localization2.UiStrings.bfg(), StringComparison.Ordinal) || first.StartsWith(Localization2.UiStrings.KuR(), StringComparison.Ordinal))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Tries the code token as a code, then as a name, then the name token as a code, then as a
	/// name. numericBrokerAsName is set only when the match came through the name token, which
	/// tells the caller that the account sat in cell 1 so amounts start after it.
	/// </summary>
	private static TreeJournalNode ResolveLeafForPasteRow(string codeToken, string nameToken, Dictionary<string, TreeJournalNode> byCode, Dictionary<string, TreeJournalNode> byName, out bool numericBrokerAsName)
	{
		numericBrokerAsName = false;
		TreeJournalNode node;
		if (!string.IsNullOrWhiteSpace(codeToken))
		{
			if (byCode.TryGetValue(codeToken.Trim(), out node))
			{
				return node;
			}
			string key = MelroliaNavCatalog.NormalizeForSearch(codeToken);
			if (!string.IsNullOrWhiteSpace(key) && byName.TryGetValue(key, out node))
			{
				return node;
			}
		}
		if (!string.IsNullOrWhiteSpace(nameToken))
		{
			string n = nameToken.Trim();
			if (byCode.TryGetValue(n, out node))
			{
				numericBrokerAsName = true;
				return node;
			}
			string key2 = MelroliaNavCatalog.NormalizeForSearch(n);
			if (!string.IsNullOrWhiteSpace(key2) && byName.TryGetValue(key2, out node))
			{
				numericBrokerAsName = true;
				return node;
			}
		}
		return null;
	}

	/// <summary>
	/// Export rows are never headers, and neither is a row whose first cell has only digits, dots
	/// and dashes, since that reads as an account code. Otherwise the joined, normalised row must
	/// hold one of the keywords, or a code-type word together with a debit or credit word, and must
	/// not start with the excluded prefix.
	/// </summary>
	private static bool LooksLikeExcelHeaderRow(string[] cells)
	{
		if (cells == null || cells.Length == 0)
		{
			return false;
		}
		if (LooksLikeSystemExportRow(cells))
		{
			return false;
		}
		string first = (cells[0] ?? string.Empty).Trim();
		if (first.Length > 0 && first.All((char ch) => char.IsDigit(ch) || ch == '.' || ch == '-'))
		{
			return false;
		}
		string joined = MelroliaNavCatalog.NormalizeForSearch(string.Join(Localization2.UiStrings.FieldSeparator(), cells));
		if ((joined.Contains(Localization2.UiStrings.bfc()) || joined.Contains(Localization2.UiStrings.DAs()) || joined.Contains(Localization2.UiStrings.aB()) || joined.Contains(Localization2.UiStrings.bWw()) || ((joined.Contains(Localization2.UiStrings.bvx()) || joined.Contains(Localization2.UiStrings.cHW())) && (joined.Contains(Localization2.UiStrings.bfd()) || joined.Contains(Localization2.UiStrings.Kum()) || joined.Contains(Localization2.UiStrings.bfe())))) && !joined.StartsWith(Localization2.UiStrings.Kup(), StringComparison.Ordinal))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Blank and marker cells count as parsable. Because TryEvaluateAmount also accepts non-math
	/// text, only a cell the engine reports as a failed expression is rejected.
	/// </summary>
	private static bool IsParsableAmountToken(string s)
	{
		if (string.IsNullOrWhiteSpace(s) || s == Localization2.UiStrings.EmptyMarker())
		{
			return true;
		}
		return TryEvaluateAmount(s, out var _, out var _);
	}

	/// <summary>
	/// Blank, marker and the third compared value count as cost-center tokens. Any other value is
	/// tested as an amount after the two strings are removed.
	/// </summary>
	private static bool IsCostCenterToken(string s)
	{
		if (string.IsNullOrWhiteSpace(s) || s == Localization2.UiStrings.EmptyMarker() || s == Localization2.UiStrings.RP())
		{
			return true;
		}
		return TryEvaluateAmount(s.Replace(Localization2.UiStrings.xu(), string.Empty).Replace(Localization2.UiStrings.TR(), string.Empty).Trim(), out var _, out var _);
	}

	/// <summary>
	/// A line note as it is stored: trimmed, and never null (the tree nodes keep blank notes as
	/// empty text, and the save writes the trimmed note).
	/// </summary>
	public static string NormalizeNoteForPersistence(string note)
	{
		return (note ?? string.Empty).Trim();
	}

	/// <summary>
	/// Posts the tree-sheet rows (Id = account id, Debit, Credit, Notes, CostCenterId) as one
	/// journal entry through Regs.PostFromLines
	/// in one transaction, as the surface posts its other entries. Returns the new head id.
	/// The caller passes no head id, so an edit is posted as a new entry; the edit flag only
	/// feeds the status rule.
	/// </summary>
	public static Task<int> SaveRegAsync(int fiscalYearId, DateTime regDate, string notes, IEnumerable<object> rows, int currencyId, decimal exchangeRate, bool isEditMode, bool saveAsDraft)
	{
		// BuildPostingLines runs on the calling thread, including its base-currency query; only
		// posting runs on the thread pool. An entry that is not foreign is posted in the base
		// currency at rate 1.
		List<Regs.RegPostingLine> lines = BuildPostingLines(rows, notes, currencyId, exchangeRate, out bool foreignEntry, out int baseCurrencyId);
		return Task.Run(() => PostLines(fiscalYearId, regDate, notes, lines, foreignEntry ? currencyId : baseCurrencyId, baseCurrencyId, foreignEntry ? exchangeRate : 1m, isEditMode, saveAsDraft));
	}

	/// <summary>
	/// The rows as posting lines. Amounts of a foreign entry are converted at the rate (rounded
	/// to 6 places, as the surface rounds them) and kept as foreign amounts; a row's blank note
	/// takes the header notes.
	/// </summary>
	internal static List<Regs.RegPostingLine> BuildPostingLines(IEnumerable<object> rows, string notes, int currencyId, decimal exchangeRate, out bool foreignEntry, out int baseCurrencyId)
	{
		// The base currency is read from the database on every call.
		baseCurrencyId = new MultiCurrencyUiService(new DatabaseAccess()).GetBaseCurrencyId();
		// The surface's rule: foreign only when both ids are positive and they differ.
		foreignEntry = currencyId > 0 && baseCurrencyId > 0 && currencyId != baseCurrencyId;
		decimal rate = foreignEntry ? exchangeRate : 1m;
		var lines = new List<Regs.RegPostingLine>();
		int lineNo = 1;
		// A null rows argument gives an empty list.
		foreach (object row in rows ?? Enumerable.Empty<object>())
		{
			// Missing properties read as null, so absent amounts become 0; a missing Id becomes
			// account 0 through Convert.ToInt32(null).
			decimal debit = Convert.ToDecimal(RowValue(row, "Debit") ?? 0m);
			decimal credit = Convert.ToDecimal(RowValue(row, "Credit") ?? 0m);
			string note = NormalizeNoteForPersistence(Convert.ToString(RowValue(row, "Notes")));
			// Example: rate 3.75 and debit 100 give Debit 375 and DebitFC 100. Line numbers start
			// at 1 in row order. CostCenterId is kept only when it is a boxed int; any other type
			// becomes null.
			lines.Add(new Regs.RegPostingLine
			{
				AccID = Convert.ToInt32(RowValue(row, "Id")),
				Debit = foreignEntry ? Math.Round(debit * rate, 6, MidpointRounding.AwayFromZero) : debit,
				Credit = foreignEntry ? Math.Round(credit * rate, 6, MidpointRounding.AwayFromZero) : credit,
				DebitFC = foreignEntry ? debit : (decimal?)null,
				CreditFC = foreignEntry ? credit : (decimal?)null,
				CurrencyID = foreignEntry ? currencyId : (int?)null,
				BaseCurrencyID = baseCurrencyId,
				ExchangeRate = rate,
				Notes = note.Length > 0 ? note : notes,
				LineNo = lineNo++,
				CostCenterID = RowValue(row, "CostCenterId") as int?
			});
		}
		return lines;
	}

	/// <summary>One entry of type 1 (the manual journal type whose save reaches these calls) from the lines, in one transaction.</summary>
	internal static int PostLines(int fiscalYearId, DateTime regDate, string notes, List<Regs.RegPostingLine> lines, int currencyId, int baseCurrencyId, decimal exchangeRate, bool isEditMode, bool saveAsDraft)
	{
		// A missing permission record, or one without CanPost, counts as not allowed to post when
		// the draft policy picks the status.
		PermissionRecord pr = PermissionService.For(Localization2.UiStrings.RI());
		string status = ManualJournalDraftPolicy.ResolveStatusForSave(null, isEditMode, pr != null && pr.CanPost, saveAsDraft);
		int headId = 0;
		// headId is set inside the transaction delegate and read after InTransaction returns.
		new DatabaseAccess().InTransaction((connection, transaction) =>
		{
			headId = new Regs().PostFromLines(ClsMain.Instance.GetRefCode(), 1, notes, status, AppSettings2.Default.CurrentUserID, fiscalYearId, null, regDate, lines, false, transaction,
				currencyId, baseCurrencyId, exchangeRate, regDate, Localization2.UiStrings.bPY(), null, null, false, Localization2.UiStrings.nV(), null);
		});
		return headId;
	}

	/// <summary>
	/// Looks up a public instance property by exact, case-sensitive name; a null row or missing
	/// property returns null.
	/// </summary>
	private static object RowValue(object row, string name)
	{
		return row?.GetType().GetProperty(name)?.GetValue(row, null);
	}
}
