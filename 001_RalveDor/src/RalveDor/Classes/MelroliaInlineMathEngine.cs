/*
 * Turns text typed into amount boxes into decimal amounts. TryFilterTypedText screens and
 * normalizes each keystroke or paste before it is inserted, ContainsFormulaSyntax reports whether
 * text reads as a formula, and Evaluate builds a MelroliaMathEvaluationResult. Evaluate strips
 * bidi marks and an optional '=' prefix and rejects disallowed characters. It then either parses a
 * single number with TryParsePersianLatinNumber, which decides which separator is the decimal
 * point, or rewrites the text to ASCII and runs the nested recursive-descent ExpressionParser.
 * Results are rounded away from zero to at most 10 decimals and formatted with the invariant
 * culture; the alias on this line gives the class a second project-wide name.
 */
global using DaqiqInlineMathEngine = RalveDor.Classes.MelroliaInlineMathEngine;
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace RalveDor.Classes
{
    /// <summary>
    /// Inline amount-expression engine for amount boxes.
    ///
    /// Handles Persian / Arabic digits, Persian/Arabic punctuation, Latin and Persian decimal
    /// points, thousands separators, invisible bidi marks, '=' prefix,
    /// + - * / and parentheses, plus percentage input such as 5000+10%.
    /// </summary>
    public static class MelroliaInlineMathEngine
    {
        /// <summary>
        /// Applies the same rules as ContainsMathSyntax, but also counts a leading '=' as formula
        /// syntax. A '%' alone is not formula syntax, so "10%" returns false while "=5" and "5-3"
        /// return true.
        /// </summary>
        public static bool ContainsFormulaSyntax(string rawText)
        {
            if (string.IsNullOrWhiteSpace(rawText))
                return false;

            // Bidi marks are removed before trimming, so a mark between a space and a sign cannot
            // hide a leading '-' from the index check below.
            string input = NormalizeForDetection(rawText).Trim();
            if (input.Length == 0)
                return false;

            if (input[0] == '=')
                return true;

            for (int i = 0; i < input.Length; i++)
            {
                char c = NormalizeDigitTokenChar(input[i]);
                if (c == '*' || c == '/' || c == '(' || c == ')')
                    return true;

                if (c == '+' || c == '-')
                {
                    // A leading sign alone is not formula syntax; -5 is still a plain number.
                    if (i > 0)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Decides whether a typed or pasted chunk may be inserted at insertionIndex of the text
        /// left after removing the selection. Every character must be accepted, or the whole chunk
        /// is refused; on success normalizedInsert holds the chunk with digits in ASCII and
        /// separators, operators and decimal points in Latin form.
        /// </summary>
        public static bool TryFilterTypedText(
            string typedText,
            string existingUnselectedText,
            int insertionIndex,
            bool allowNegative,
            out string normalizedInsert)
        {
            normalizedInsert = string.Empty;
            if (string.IsNullOrEmpty(typedText))
                return false;

            // Capacity is one more than the input, and the output never grows beyond the input,
            // because each accepted character adds exactly one character.
            var sb = new StringBuilder(typedText.Length + 1);
            string before = existingUnselectedText ?? string.Empty;
            // The cursor is clamped into the existing text, so a stale index such as -1 or one
            // past the end still gives a valid insertion point.
            int safeIndex = Math.Max(0, Math.Min(insertionIndex, before.Length));

            foreach (char raw in typedText)
            {
                // Direction marks that a paste may carry are dropped silently rather than failing
                // the chunk.
                if (IsInvisibleFormattingChar(raw))
                    continue;

                if (raw >= '0' && raw <= '9')
                {
                    sb.Append(raw);
                    continue;
                }

                // Arabic-Indic digits (U+0660 to U+0669) map by offset onto '0' to '9'. For
                // example, U+0663 minus U+0660 is 3, which gives '3'.
                if (raw >= '\u0660' && raw <= '\u0669')
                {
                    sb.Append((char)('0' + (raw - '\u0660')));
                    continue;
                }

                // Extended Arabic-Indic digits (U+06F0 to U+06F9), the forms used in Persian, map
                // the same way.
                if (raw >= '\u06F0' && raw <= '\u06F9')
                {
                    sb.Append((char)('0' + (raw - '\u06F0')));
                    continue;
                }

                if (raw == '.' || raw == '\u066B')
                {
                    // The point is rejected when the number it joins already holds one, counting
                    // the chunk so far together with the existing text around the cursor. A
                    // rejected point fails the whole chunk, so no part of a paste is inserted.
                    string combined = before.Insert(safeIndex, sb.ToString());
                    // Example: typing "1.2.3" into an empty box builds "1.2" by the second point,
                    // and the scan left from index 3 meets the first '.' before any operator, so
                    // the chunk is refused.
                    if (HasDecimalInCurrentNumber(combined, safeIndex + sb.Length))
                        return false;

                    sb.Append('.');
                    continue;
                }

                if (raw == ',' || raw == '\u066C' || raw == '\u060C')
                {
                    // Thousand separators are accepted and normalized to a Latin comma.
                    sb.Append(',');
                    continue;
                }

                // Multiply, divide and minus look-alikes are folded to ASCII here, so the inserted
                // text holds only the four plain operators.
                char normalizedOp = NormalizeDigitTokenChar(raw);
                if (normalizedOp == '+' || normalizedOp == '-' || normalizedOp == '*' || normalizedOp == '/')
                {
                    sb.Append(normalizedOp);
                    continue;
                }

                if (raw == '(' || raw == ')')
                {
                    sb.Append(raw);
                    continue;
                }

                // Percent is allowed because Evaluate supports % after a number.
                if (raw == '%')
                {
                    sb.Append(raw);
                    continue;
                }

                // '=' is only taken as the first character of a chunk placed at the very start,
                // and only when the existing text does not already begin with the formula prefix.
                // This keeps a second prefix out.
                if (raw == '=' && safeIndex == 0 && sb.Length == 0 && !before.StartsWith(MelroliaAmountFormat.AmountFormulaPrefix, StringComparison.Ordinal))
                {
                    sb.Append('=');
                    continue;
                }

                // Only the ASCII space is accepted while typing, even though Evaluate also skips
                // no-break and thin spaces.
                if (raw == ' ')
                {
                    sb.Append(' ');
                    continue;
                }

                // Any other character, such as a letter, refuses the whole chunk, and
                // normalizedInsert stays empty.
                return false;
            }

            normalizedInsert = sb.ToString();
            // A chunk made only of invisible marks yields an empty insert and returns false.
            return normalizedInsert.Length > 0;
        }

        /// <summary>
        /// Never throws for bad input. Every failure is reported through Kind set to Error together
        /// with an ErrorMessage. Empty or whitespace input returns Kind Empty with value 0, and a
        /// bare '=' is an error.
        /// </summary>
        public static MelroliaMathEvaluationResult Evaluate(
            string rawInput,
            bool allowNegative = true,
            int maxDecimals = 6,
            bool trimTrailingOperators = true,
            bool allowStandalonePercent = true)
        {
            var result = new MelroliaMathEvaluationResult
            {
                Kind = MelroliaMathEvaluationKind.Empty,
                Value = 0,
                CleanText = string.Empty
            };

            if (string.IsNullOrWhiteSpace(rawInput))
                return result;

            // Whitespace is trimmed only after bidi marks are removed, so marks around spaces do
            // not count as content.
            string input = NormalizeForDetection(rawInput).Trim();
            if (input.Length == 0)
                return result;

            bool hasFormulaPrefix = false;
            if (input[0] == '=')
            {
                hasFormulaPrefix = true;
                // After the prefix is removed, the rest is always treated as a formula, so "=5"
                // takes the parser path and comes back as EvaluatedFormula, not PlainNumber.
                input = input.Substring(1).Trim();
                if (input.Length == 0)
                {
                    result.Kind = MelroliaMathEvaluationKind.Error;
                    result.ErrorMessage = MelroliaAmountFormat.UnsupportedFormulaMessage;
                    return result;
                }
            }

            // Character guard before parsing. No letters, semicolons, function calls, currency text.
            for (int i = 0; i < input.Length; i++)
            {
                // This guard runs before either path, so the plain-number parser and the
                // expression parser only ever see digits, separators, spaces, '%', parentheses and
                // operators.
                if (!IsAllowedMathChar(input[i]))
                {
                    result.Kind = MelroliaMathEvaluationKind.Error;
                    result.ErrorMessage = MelroliaAmountFormat.NumbersAndMathOnlyMessage;
                    return result;
                }
            }

            // A '%' alone is not math syntax, so "15%" takes the plain path below. There
            // allowStandalonePercent removes the sign and the value is 15, not 0.15. When it is
            // false, the '%' makes the number invalid.
            bool hasMathSyntax = hasFormulaPrefix || ContainsMathSyntax(input);
            if (!hasMathSyntax)
            {
                string plainInput = input;
                if (allowStandalonePercent && plainInput.EndsWith("%", StringComparison.Ordinal))
                    plainInput = plainInput.Substring(0, plainInput.Length - 1).TrimEnd();

                if (!TryParsePersianLatinNumber(plainInput, out decimal plainValue))
                {
                    result.Kind = MelroliaMathEvaluationKind.Error;
                    result.ErrorMessage = MelroliaAmountFormat.InvalidNumberMessage;
                    return result;
                }

                if (!allowNegative && plainValue < 0)
                {
                    result.Kind = MelroliaMathEvaluationKind.Error;
                    result.ErrorMessage = MelroliaAmountFormat.AmountMustBeNonNegativeMessage;
                    return result;
                }

                // The value is rounded before the negativity check in the formula path, but after
                // it here. Both paths store the rounded value and its clean text.
                decimal rounded = RoundForBusiness(plainValue, maxDecimals);
                result.Kind = MelroliaMathEvaluationKind.PlainNumber;
                result.Value = rounded;
                result.CleanText = FormatCleanDecimal(rounded, maxDecimals);
                return result;
            }

            // The result has ASCII digits, '.' as its only decimal mark, and no grouping commas or
            // spaces. The parser relies on this, since it reads nothing else as part of a number.
            string expression = NormalizeExpressionForParser(input);
            bool trimmed = false;

            if (trimTrailingOperators)
            {
                // Repeated trailing operators are all removed: "5*-" becomes "5" and "100+"
                // becomes "100". Removing even one marks the result as trimmed, which changes Kind
                // and adds a warning.
                while (expression.Length > 0)
                {
                    char last = expression[expression.Length - 1];
                    if (last == '+' || last == '-' || last == '*' || last == '/')
                    {
                        expression = expression.Substring(0, expression.Length - 1).TrimEnd();
                        trimmed = true;
                        continue;
                    }
                    break;
                }
            }

            // An expression with no digit left, such as "(" or "()", is reported here instead of
            // reaching the parser.
            if (expression.Length == 0 || !expression.Any(char.IsDigit))
            {
                result.Kind = MelroliaMathEvaluationKind.Error;
                result.ErrorMessage = MelroliaAmountFormat.FormulaHasNoNumbersMessage;
                return result;
            }

            try
            {
                // Each call builds a fresh parser, because the parser keeps its read position as
                // instance state.
                var parser = new ExpressionParser(expression);
                decimal value = parser.Parse();
                decimal rounded = RoundForBusiness(value, maxDecimals);

                // The check uses the rounded value, so a result such as -0.0000001 with 6 decimals
                // rounds to 0 and is accepted.
                if (!allowNegative && rounded < 0)
                {
                    result.Kind = MelroliaMathEvaluationKind.Error;
                    result.ErrorMessage = MelroliaAmountFormat.FormulaCannotBeNegativePrefix +
                                          FormatDisplayWithCommas(rounded, maxDecimals) +
                                          MelroliaAmountFormat.FormulaCannotBeNegativeSuffix;
                    return result;
                }

                // The stored value and CleanText are set before Kind is chosen, so a trimmed
                // formula still carries its computed amount next to the warning.
                result.Value = rounded;
                result.CleanText = FormatCleanDecimal(rounded, maxDecimals);
                if (trimmed)
                {
                    result.Kind = MelroliaMathEvaluationKind.TrailingOperatorTrimmed;
                    result.WarningMessage = MelroliaAmountFormat.ExtraOperatorTrimmedPrefix +
                                             FormatDisplayWithCommas(rounded, maxDecimals) +
                                             MelroliaAmountFormat.ExtraOperatorTrimmedSuffix;
                }
                else
                {
                    result.Kind = MelroliaMathEvaluationKind.EvaluatedFormula;
                }
                return result;
            }
            catch (DivideByZeroException)
            {
                result.Kind = MelroliaMathEvaluationKind.Error;
                result.ErrorMessage = MelroliaAmountFormat.DivisionByZeroMessage;
                return result;
            }
            catch (OverflowException)
            {
                result.Kind = MelroliaMathEvaluationKind.Error;
                result.ErrorMessage = MelroliaAmountFormat.ResultTooLargeMessage;
                return result;
            }
            catch (FormatException ex)
            {
                result.Kind = MelroliaMathEvaluationKind.Error;
                // The parser's FormatException messages are already user-facing texts from
                // MelroliaAmountFormat, so they are shown as they are.
                result.ErrorMessage = string.IsNullOrWhiteSpace(ex.Message) ? MelroliaAmountFormat.InvalidFormulaMessage : ex.Message;
                return result;
            }
            catch
            {
                // Any other exception from parsing or rounding is reported with the generic
                // invalid-formula message.
                result.Kind = MelroliaMathEvaluationKind.Error;
                result.ErrorMessage = MelroliaAmountFormat.InvalidFormulaMessage;
                return result;
            }
        }

        /// <summary>
        /// maxDecimals is clamped to 0 to 10, and the '#' digits drop trailing zeros. With 6
        /// decimals, 2.50 gives "2.5" and 3.0 gives "3", always with '.' and no grouping.
        /// </summary>
        public static string FormatCleanDecimal(decimal value, int maxDecimals = 6)
        {
            int decimals = Math.Max(0, Math.Min(maxDecimals, 10));
            string format = decimals == 0 ? "0" : "0." + new string('#', decimals);
            return Math.Round(value, decimals, MidpointRounding.AwayFromZero).ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Same rounding and clamping as FormatCleanDecimal, with invariant-culture comma grouping:
        /// 1234567.5 gives "1,234,567.5". This form is used inside the negative-result and
        /// trimmed-operator messages.
        /// </summary>
        public static string FormatDisplayWithCommas(decimal value, int maxDecimals = 6)
        {
            int decimals = Math.Max(0, Math.Min(maxDecimals, 10));
            string format = decimals == 0 ? "#,0" : "#,0." + new string('#', decimals);
            return Math.Round(value, decimals, MidpointRounding.AwayFromZero).ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uses the same 0 to 10 clamp as the formatters, so stored values and formatted text
        /// agree.
        /// </summary>
        private static decimal RoundForBusiness(decimal value, int maxDecimals)
        {
            int decimals = Math.Max(0, Math.Min(maxDecimals, 10));
            decimal rounded = Math.Round(value, decimals, MidpointRounding.AwayFromZero);
            // Any zero result, whatever its scale or sign bits, is replaced by the literal 0.
            return rounded == 0 ? 0 : rounded;
        }

        /// <summary>
        /// The string passed in already holds the cursor position. Scanning stops in each direction
        /// at an operator, a parenthesis or '=', so only the number around the cursor is checked.
        /// Commas and spaces do not stop the scan.
        /// </summary>
        private static bool HasDecimalInCurrentNumber(string before, int safeIndex)
        {
            if (string.IsNullOrEmpty(before))
                return false;

            // Look left from cursor until an operator/paren/equal sign.
            int i;
            // Example: in "12.5+3" with the cursor at 6, the left scan reads '3', stops at '+',
            // and finds no point, so another point may be typed there.
            for (i = safeIndex - 1; i >= 0; i--)
            {
                char c = NormalizeDigitTokenChar(before[i]);
                if (c == '+' || c == '-' || c == '*' || c == '/' || c == '(' || c == ')' || c == '=')
                    break;
                if (c == '.' || c == '\u066B')
                    return true;
            }

            // Look right from cursor until an operator/paren/equal sign.
            for (int j = safeIndex; j < before.Length; j++)
            {
                char c = NormalizeDigitTokenChar(before[j]);
                if (c == '+' || c == '-' || c == '*' || c == '/' || c == '(' || c == ')' || c == '=')
                    break;
                if (c == '.' || c == '\u066B')
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A sign at index 0 is not syntax, so "-5" stays a plain number. Any '+' or '-' after the
        /// first character counts, including the '-' in "5-".
        /// </summary>
        private static bool ContainsMathSyntax(string input)
        {
            for (int i = 0; i < input.Length; i++)
            {
                char c = NormalizeDigitTokenChar(input[i]);
                if (c == '*' || c == '/' || c == '(' || c == ')')
                    return true;

                if (c == '+' || c == '-')
                {
                    if (i > 0)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whitelist for Evaluate's character guard. Operator look-alikes pass because they are
        /// folded before they are compared.
        /// </summary>
        private static bool IsAllowedMathChar(char c)
        {
            if (c >= '0' && c <= '9') return true;
            if (c >= '\u0660' && c <= '\u0669') return true;
            if (c >= '\u06F0' && c <= '\u06F9') return true;
            if (c == '.' || c == '\u066B' || c == ',' || c == '\u066C' || c == '\u060C') return true;
            // Space, no-break space, narrow no-break space and thin space are all accepted as
            // digit-group spacing.
            if (IsSpaceLikeSeparator(c)) return true;
            if (c == '(' || c == ')' || c == '%') return true;

            char normalized = NormalizeDigitTokenChar(c);
            return normalized == '+' || normalized == '-' || normalized == '*' || normalized == '/';
        }

        private static bool IsSpaceLikeSeparator(char c)
        {
            return c == ' ' || c == '\u00A0' || c == '\u202F' || c == '\u2009';
        }

        /// <summary>
        /// Only operator look-alikes are changed, despite the name; digits pass through unchanged.
        /// For example, '×' gives '*', '÷' gives '/', and dashes give '-'.
        /// </summary>
        private static char NormalizeDigitTokenChar(char c)
        {
            if (c == '×' || c == '✕' || c == '\u2716' || c == '\u2217')
                return '*';
            if (c == '÷' || c == '\u2215')
                return '/';
            if (c == '\u2212' || c == '–' || c == '—')
                return '-';
            if (c == '\uFF0B')
                return '+';
            return c;
        }

        /// <summary>
        /// Covers the left-to-right and right-to-left marks, the Arabic letter mark, the embedding
        /// and override controls U+202A to U+202E, and the isolates U+2066 to U+2069.
        /// </summary>
        private static bool IsInvisibleFormattingChar(char c)
        {
            return c == '\u200E' || c == '\u200F' || c == '\u061C' ||
                   (c >= '\u202A' && c <= '\u202E') || (c >= '\u2066' && c <= '\u2069');
        }

        /// <summary>
        /// Only removes the marks and keeps every other character, so later checks still see the
        /// original digits and separators.
        /// </summary>
        private static string NormalizeForDetection(string input)
        {
            if (string.IsNullOrEmpty(input)) return string.Empty;
            var sb = new StringBuilder(input.Length);
            foreach (char c in input)
            {
                if (!IsInvisibleFormattingChar(c)) sb.Append(c);
            }
            return sb.ToString();
        }

        private static string NormalizeExpressionForParser(string input)
        {
            var sb = new StringBuilder(input.Length);
            foreach (char raw in input)
            {
                if (raw >= '\u0660' && raw <= '\u0669')
                {
                    sb.Append((char)('0' + (raw - '\u0660')));
                    continue;
                }
                if (raw >= '\u06F0' && raw <= '\u06F9')
                {
                    sb.Append((char)('0' + (raw - '\u06F0')));
                    continue;
                }
                if (raw == '\u066B')
                {
                    sb.Append('.');
                    continue;
                }
                if (raw == ',' || raw == '\u066C' || raw == '\u060C')
                {
                    continue; // thousands separator
                }
                if (IsSpaceLikeSeparator(raw))
                    continue;

                // Every other allowed character, such as an operator, parenthesis or '%', passes
                // after look-alike folding.
                sb.Append(NormalizeDigitTokenChar(raw));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Parses one signed number written with ASCII or Arabic-Indic digits and either '.' or ','
        /// as separators. It decides which separator is the decimal point and drops the other as
        /// grouping.
        /// </summary>
        private static bool TryParsePersianLatinNumber(string raw, out decimal value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(raw)) return false;

            var chars = new StringBuilder(raw.Length);
            bool hasSign = false;
            foreach (char raw0 in raw)
            {
                if (raw0 >= '0' && raw0 <= '9') { chars.Append(raw0); continue; }
                if (raw0 >= '\u0660' && raw0 <= '\u0669') { chars.Append((char)('0' + (raw0 - '\u0660'))); continue; }
                if (raw0 >= '\u06F0' && raw0 <= '\u06F9') { chars.Append((char)('0' + (raw0 - '\u06F0'))); continue; }

                char c = NormalizeDigitTokenChar(raw0);
                if (c == '-' || c == '+')
                {
                    // At most one sign, and only before any digit or separator: "+-5" and "5-" are
                    // refused. A leading '+' is accepted but not stored.
                    if (hasSign || chars.Length > 0) return false;
                    hasSign = true;
                    if (c == '-') chars.Append('-');
                    continue;
                }
                if (raw0 == '\u066B') { chars.Append('.'); continue; }
                // Arabic thousands separators and the Arabic comma are treated as ',', so they go
                // through the same decimal-or-grouping rules as a Latin comma.
                if (raw0 == '\u066C' || raw0 == '\u060C') { chars.Append(','); continue; }
                if (raw0 == '.' || raw0 == ',') { chars.Append(raw0); continue; }
                if (IsSpaceLikeSeparator(raw0))
                    continue;
                return false;
            }

            // The sign is split off, so the separator rules below look only at the unsigned text.
            string token = chars.ToString();
            bool isNegative = token.Length > 0 && token[0] == '-';
            string unsigned = isNegative ? token.Substring(1) : token;
            if (unsigned.Length == 0 || !unsigned.Any(char.IsDigit)) return false;

            int dotCount = unsigned.Count(char.IsDigit) > 0 ? unsigned.Count(c => c == '.') : 0;
            int commaCount = unsigned.Count(char.IsDigit) > 0 ? unsigned.Count(c => c == ',') : 0;
            char decimalChar = '\0';

            // When both marks appear, whichever comes last is the decimal point, and it must occur
            // exactly once. Example: "1.234,5" makes ',' decimal and '.' grouping, giving 1234.5.
            // "1,2.3,4" fails because ',' appears twice.
            if (dotCount > 0 && commaCount > 0)
            {
                decimalChar = unsigned.LastIndexOf('.') > unsigned.LastIndexOf(',') ? '.' : ',';
                char thousandSep = decimalChar == '.' ? ',' : '.';
                if (unsigned.Count(c => c == decimalChar) != 1) return false;
                // The grouping mark may not appear after the decimal point, so "1.5,000" fails.
                if (unsigned.LastIndexOf(thousandSep) > unsigned.IndexOf(decimalChar)) return false;
            }
            else if (dotCount == 1 || commaCount == 1)
            {
                // With one separator, a comma followed by exactly three digits is taken as
                // grouping unless the current culture uses ',' as its decimal mark. "1,500" gives
                // 1500 in such other cultures and 1.5 otherwise. A single '.' is always decimal,
                // so "1.500" gives 1.5.
                char sep = dotCount == 1 ? '.' : ',';
                int sepIndex = unsigned.IndexOf(sep);
                int fractionDigits = unsigned.Length - sepIndex - 1;
                string currentDecimal = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                bool cultureMatches = currentDecimal.Length == 1 && currentDecimal[0] == sep;

                if (fractionDigits == 3 && !cultureMatches && sep == ',')
                    decimalChar = '\0'; // treat comma as thousands separator
                else
                    decimalChar = sep;
            }
            else if (dotCount > 1 && commaCount == 0)
            {
                // Several dots and no comma are read as grouping. The first group must have 1 to 3
                // digits and not start with '0', and each later group must have exactly 3 digits.
                // "1.234.567" gives 1234567, while "1.23.456" fails.
                string[] parts = unsigned.Split('.');
                for (int i = 0; i < parts.Length; i++)
                {
                    if (parts[i].Length == 0 || !parts[i].All(char.IsDigit)) return false;
                    if (i == 0)
                    {
                        if (parts[i].Length > 3 || parts[i][0] == '0') return false;
                    }
                    else if (parts[i].Length != 3)
                    {
                        return false;
                    }
                }
            }

            // Only digits and the chosen decimal mark are kept, and the mark is rewritten as '.'.
            // With no decimal mark chosen, every separator is dropped, including several commas.
            var digits = new StringBuilder(unsigned.Length);
            foreach (char c in unsigned)
            {
                if (char.IsDigit(c)) digits.Append(c);
                else if (c == decimalChar && decimalChar != '\0') digits.Append('.');
            }

            string clean = digits.ToString();
            // The sign is applied after parsing because only AllowDecimalPoint is passed. Digits
            // that overflow decimal make TryParse fail, and the number is reported as invalid.
            if (clean.Length == 0 || clean == ".") return false;
            if (!decimal.TryParse(clean, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal parsed))
                return false;

            value = isNegative ? -parsed : parsed;
            return true;
        }

        /// <summary>
        /// Small recursive-descent parser. It intentionally supports only numbers and arithmetic.
        /// No variable names, no functions, no reflection, no arbitrary execution.
        /// </summary>
        private sealed class ExpressionParser
        {
            /// <summary>
            /// Holds the normalized expression and a read cursor that every parse method advances.
            /// Precedence comes from the call chain: add/sub calls mul/div, mul/div calls unary,
            /// and unary calls primary.
            /// </summary>
            private readonly string _expr;
            private int _pos;

            public ExpressionParser(string expression)
            {
                _expr = expression ?? string.Empty;
                _pos = 0;
            }

            /// <summary>
            /// Any character left unread after a full expression is an error. For example, "2(3)"
            /// stops after 2 because a parenthesis directly after a number is not read as
            /// multiplication.
            /// </summary>
            public decimal Parse()
            {
                decimal result = ParseAddSub();
                if (_pos < _expr.Length)
                    throw new FormatException(MelroliaAmountFormat.UnexpectedFormulaCharPrefix);
                return result;
            }

            /// <summary>
            /// Loops left to right, so "10-3-2" evaluates as (10-3)-2 = 5.
            /// </summary>
            private decimal ParseAddSub()
            {
                decimal result = ParseMulDiv();
                while (_pos < _expr.Length)
                {
                    char op = _expr[_pos];
                    if (op != '+' && op != '-') break;
                    _pos++;
                    decimal right = ParseMulDiv();
                    result = op == '+' ? result + right : result - right;
                }
                return result;
            }

            /// <summary>
            /// Left-associative like addition: "8/2*4" evaluates as 16. Decimal overflow from '*'
            /// or '/' throws OverflowException, which Evaluate reports as a result that is too
            /// large.
            /// </summary>
            private decimal ParseMulDiv()
            {
                decimal result = ParseUnary();
                while (_pos < _expr.Length)
                {
                    char op = _expr[_pos];
                    if (op != '*' && op != '/') break;
                    _pos++;
                    decimal right = ParseUnary();
                    if (op == '/')
                    {
                        // An explicit zero check gives a DivideByZeroException, which Evaluate
                        // maps to its own message.
                        if (right == 0) throw new DivideByZeroException();
                        result /= right;
                    }
                    else
                    {
                        result *= right;
                    }
                }
                return result;
            }

            /// <summary>
            /// Unary signs nest by recursion, so "--5" is 5 and "-+5" is -5. They bind tighter than
            /// '*', so "-2*3" is (-2)*3.
            /// </summary>
            private decimal ParseUnary()
            {
                if (_pos < _expr.Length)
                {
                    char op = _expr[_pos];
                    if (op == '+')
                    {
                        _pos++;
                        return ParseUnary();
                    }
                    if (op == '-')
                    {
                        _pos++;
                        return -ParseUnary();
                    }
                }
                return ParsePrimary();
            }

            /// <summary>
            /// Reads either a parenthesized sub-expression or a run of digits with at most one '.'.
            /// An optional '%' after either one divides that value by 100.
            /// </summary>
            private decimal ParsePrimary()
            {
                if (_pos >= _expr.Length)
                    throw new FormatException(MelroliaAmountFormat.ExpectedNumberMessage);

                decimal value;
                // The sub-expression restarts at the lowest precedence, and its closing ')' must
                // follow directly, so "(2+3" fails with the missing-parenthesis message.
                if (_expr[_pos] == '(')
                {
                    _pos++;
                    value = ParseAddSub();
                    if (_pos >= _expr.Length || _expr[_pos] != ')')
                        throw new FormatException(MelroliaAmountFormat.MissingClosingParenMessage);
                    _pos++;
                }
                else
                {
                    // The loop accepts forms such as "5.", ".5" and "12.34". A second point, as in
                    // "1.2.3", fails at once.
                    int start = _pos;
                    bool hasDot = false;
                    while (_pos < _expr.Length)
                    {
                        char c = _expr[_pos];
                        if (c >= '0' && c <= '9')
                        {
                            _pos++;
                        }
                        else if (c == '.')
                        {
                            if (hasDot) throw new FormatException(MelroliaAmountFormat.InvalidNumberMessage);
                            hasDot = true;
                            _pos++;
                        }
                        else
                        {
                            break;
                        }
                    }

                    if (_pos == start)
                        throw new FormatException(MelroliaAmountFormat.ExpectedNumberMessage);

                    string token = _expr.Substring(start, _pos - start);
                    // A lone point counts as zero, so ".+5" evaluates to 5.
                    if (token == ".")
                        value = 0;
                    else if (!decimal.TryParse(token, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value))
                        throw new FormatException(MelroliaAmountFormat.InvalidNumberMessage);
                }

                // Percent applies only to the operand just read: "200*15%" is 200*0.15 = 30, and
                // "(50+50)%" is 1.
                if (_pos < _expr.Length && _expr[_pos] == '%')
                {
                    _pos++;
                    value = value / 100m;
                }

                return value;
            }
        }
    }
}
