using System.Collections.Generic;

namespace RalveDor.AppClasses.TreeJournal;

/// <summary>سطر مطابق للصق: حساب فرعي نهائي + مبالغ مدين/دائن + ملاحظة.</summary>
public sealed class TreePasteLine
{
    /// <summary>
    /// Null when no leaf account matched.
    /// </summary>
    public TreeJournalNode? MatchedLeaf { get; set; }
    /// <summary>
    /// Held as parsed. TreeJournalNode applies clamping, rounding and netting when these are
    /// assigned through its setters.
    /// </summary>
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public int? CostCenterId { get; set; }
    public string Notes { get; set; } = string.Empty;
}

/// <summary>نتيجة تحليل نص اللصق.</summary>
public sealed class TreePasteResult
{
    public int TotalNonEmptyRows { get; set; }

    /// <summary>السطور التي تطابقت مع حسابات فرعية أثناء اللصق.</summary>
    public List<TreePasteLine> MatchedLines { get; } = new();

    /// <summary>أسماء حسابات رئيسية تم تجاوزها أثناء اللصق.</summary>
    public List<string> SkippedMainAccounts { get; } = new();

    /// <summary>أسماء لم تُطابق أي حساب فرعي.</summary>
    public List<string> UnmatchedTokens { get; } = new();

    /// <summary>سطور ذات قيم مدين/دائن غير قابلة للتحويل إلى أرقام.</summary>
    public List<string> InvalidAmountLines { get; } = new();
}
