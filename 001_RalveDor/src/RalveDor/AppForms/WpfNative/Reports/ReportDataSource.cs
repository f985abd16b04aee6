using System;
using System.Collections.Generic;

namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>The field names a comparison row carries (the same keys as <see cref="ComparisonKeys"/>).</summary>
    public static class ReportDataSource
    {
        public const string FieldCurrent = ComparisonKeys.Current;
        public const string FieldPrevious = ComparisonKeys.Previous;
        public const string FieldChange = ComparisonKeys.Change;
        public const string FieldChangePercent = ComparisonKeys.ChangePercent;
    }

    /// <summary>
    /// Orders account and center codes the way they read: runs of digits by their number
    /// ("2" before "10"), everything else by ordinal text; null and blank codes first.
    /// </summary>
    public sealed class NaturalCodeComparer : IComparer<string>
    {
        public static readonly NaturalCodeComparer Instance = new NaturalCodeComparer();

        public int Compare(string x, string y)
        {
            x = x ?? string.Empty;
            y = y ?? string.Empty;
            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    int si = i, sj = j;
                    while (i < x.Length && char.IsDigit(x[i])) i++;
                    while (j < y.Length && char.IsDigit(y[j])) j++;
                    string a = x.Substring(si, i - si).TrimStart('0');
                    string b = y.Substring(sj, j - sj).TrimStart('0');
                    int byNumber = a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
                    if (byNumber != 0) return byNumber;
                }
                else
                {
                    int byChar = x[i].CompareTo(y[j]);
                    if (byChar != 0) return byChar;
                    i++;
                    j++;
                }
            }
            return (x.Length - i).CompareTo(y.Length - j);
        }
    }
}
