/*
 * Cleans up journal amounts before they are stored or shown: one method nets a debit and credit
 * pair onto a single side after rounding, and the other turns typed text, including localized
 * digits and simple arithmetic, into a decimal. The two methods are independent and hold no state,
 * so they can be called in any order.
 */
using System;
using System.Data;
using System.Globalization;

namespace RalveDor.Classes
{
    /// <summary>
    /// Normalize journal debit/credit: cancel opposite sides when both positive (net on one side per line).
    /// </summary>
    public static class JournalLineNettingHelper
    {
        /// <summary>Normalize one row: both &gt; 0 → net on larger side.</summary>
        public static bool NormalizeDebitCredit(ref decimal debit, ref decimal credit, int maxDecimals = 7)
        {
            // Precision is clamped to 0..7, so -2 becomes 0 and 10 becomes 7, which keeps every
            // Math.Round call below within its allowed range.
            int dec = maxDecimals < 0 ? 0 : (maxDecimals > 7 ? 7 : maxDecimals);
            // Zero or negative amounts collapse to 0, so a negative debit is dropped rather than
            // moved to the credit side.
            decimal d = debit <= 0m ? 0m : Math.Round(debit, dec, MidpointRounding.AwayFromZero);
            decimal c = credit <= 0m ? 0m : Math.Round(credit, dec, MidpointRounding.AwayFromZero);

            // Worked example: debit 150 and credit 40 leave debit 110 and credit 0, while equal
            // sides of 25 and 25 both become 0; this branch always reports a change.
            if (d > 0m && c > 0m)
            {
                if (d > c)
                {
                    debit = Math.Round(d - c, dec, MidpointRounding.AwayFromZero);
                    credit = 0m;
                }
                else if (c > d)
                {
                    credit = Math.Round(c - d, dec, MidpointRounding.AwayFromZero);
                    debit = 0m;
                }
                else
                {
                    debit = 0m;
                    credit = 0m;
                }

                return true;
            }

            // Here at most one side is positive, so only rounding or the clamp to 0 can differ
            // from the input, and the return value tells the caller whether the ref values were
            // rewritten.
            bool changed = d != debit || c != credit;
            debit = d;
            credit = c;
            return changed;
        }

        /// <summary>
        /// Parse numeric text or simple arithmetic (e.g. percent formula: 100 - 66.6 → 33.4).
        /// Digits, whitespace, and , . + - * / ( ) are allowed. Unsafe patterns are rejected.
        /// </summary>
        public static bool TryParseMathOrNumber(string raw, out decimal result)
        {
            result = 0m;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            // Digits from two Unicode digit blocks are mapped to ASCII by offset, the
            // multiplication and division signs become * and /, the Arabic decimal separator
            // becomes '.', and comma-style group separators and spaces are dropped, so '1,250'
            // reads as 1250.
            var sb = new System.Text.StringBuilder(raw.Length);
            foreach (char ch0 in raw.Trim())
            {
                if (ch0 >= '\u0660' && ch0 <= '\u0669')
                {
                    sb.Append((char)('0' + (ch0 - '\u0660')));
                    continue;
                }

                if (ch0 >= '\u06F0' && ch0 <= '\u06F9')
                {
                    sb.Append((char)('0' + (ch0 - '\u06F0')));
                    continue;
                }

                if (ch0 == '\u00D7')
                {
                    sb.Append('*');
                    continue;
                }

                if (ch0 == '\u00F7')
                {
                    sb.Append('/');
                    continue;
                }

                if (ch0 == '\u066B')
                {
                    sb.Append('.');
                    continue;
                }

                if (ch0 == ',' || ch0 == '\u060C' || ch0 == '\u066C')
                {
                    continue;
                }

                if (ch0 == ' ')
                {
                    continue;
                }

                sb.Append(ch0);
            }

            string s = sb.ToString().Trim();
            if (s.Length == 0)
            {
                return false;
            }

            // Plain numbers take this path with invariant culture, so '.' is the only decimal
            // mark.
            if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out result))
            {
                return true;
            }

            // Anything other than digits, '.', the four operators and parentheses ends the parse
            // here, before the text reaches the expression evaluator.
            foreach (char ch in s)
            {
                if ((ch >= '0' && ch <= '9') || ch == '.' ||
                    ch == '+' || ch == '-' || ch == '*' || ch == '/' || ch == '(' || ch == ')')
                {
                    continue;
                }

                return false;
            }

            try
            {
                using (var dt = new DataTable())
                {
                    // DataTable.Compute evaluates the expression, e.g. '100-66.6' gives 33.4; a
                    // syntax error, division by zero or a value that cannot convert to decimal
                    // throws, and the catch returns false with result still 0 from the failed
                    // TryParse.
                    object val = dt.Compute(s, null);
                    if (val == null || val == DBNull.Value)
                    {
                        return false;
                    }

                    result = Convert.ToDecimal(val, CultureInfo.InvariantCulture);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
