/*
 * Evaluates a measurement typed as a plain number or a small arithmetic expression into a
 * non-negative decimal rounded to four places. Normalize first rewrites the raw text into plain
 * ASCII: Eastern Arabic digits, the Arabic decimal mark, ×, ÷ and the Arabic percent sign are
 * converted, and whitespace is removed. IsThousandsSeparator decides which commas may be dropped
 * during that step. The nested ExpressionParser then walks the result with a single cursor by
 * recursive descent, parsing sums over products over factors. Failures reach the caller as an
 * Arabic message in error rather than as exceptions.
 */
using System;
using System.Globalization;
using System.Text;

namespace RalveDor.AppClasses.Items.Measure
{
    public static class MeasureExpression
    {
        /// <summary>
        /// Returns true only with value set to the rounded result. On false, only error is
        /// meaningful, because value may still hold a partial result. Parser exceptions are caught
        /// below and turned into messages, so callers never see them.
        /// </summary>
        public static bool TryEvaluate(string text, out decimal value, out string error)
        {
            value = 0m;
            error = null;
            // Normalize reports a rejected comma through error and returns an empty string in that
            // case. Error must therefore be checked before the emptiness test, or the comma
            // message would be replaced by the empty-input one.
            var normalized = Normalize(text, out error);
            if (error != null) return false;
            if (normalized.Length == 0)
            {
                error = "أدخل قيمة رقمية أو عملية حسابية.";
                return false;
            }

            try
            {
                var parser = new ExpressionParser(normalized);
                value = parser.ParseSum();
                // ParseSum stops at the first character it cannot use, so leftover text ends up
                // here. Examples are a stray ")" as in "5)" or a bare percent as in "10%"; percent
                // is understood only after + or -.
                if (!parser.AtEnd)
                {
                    error = "تعبير غير صالح قرب: " + parser.Rest + ".";
                    return false;
                }
                // The check runs on the unrounded value, so a tiny negative such as -0.00001 is
                // rejected even though it would round to zero.
                if (value < 0m)
                {
                    error = "القيمة سالبة — أدخل قياساً موجباً.";
                    return false;
                }

                // الرقم المحفوظ هو المعروض والمطبوع: نُقرّب إلى 4 خانات للحصول على تطابق 1:1
                value = Math.Round(value, 4, MidpointRounding.AwayFromZero);
                return true;
            }
            catch (FormatException ex)
            {
                // The parser's FormatException messages are already written for the user, so they
                // are passed through unchanged.
                error = ex.Message;
                return false;
            }
            catch (DivideByZeroException)
            {
                // Decimal division throws on a zero divisor, e.g. "5/0" or "5/(2-2)".
                error = "قسمة على صفر.";
                return false;
            }
            catch (OverflowException)
            {
                // Decimal arithmetic past its range throws instead of wrapping, e.g. multiplying
                // two 20-digit numbers.
                error = "النتيجة كبيرة جداً.";
                return false;
            }
        }

        /// <summary>
        /// Gives true when the normalized text contains an operator, so "5-2", "2x3" and "(4)" are
        /// true while "12.5" and "-5" are false. A minus counts only from index 1 on, because a
        /// leading minus is just a sign. A rejected comma yields an empty string and therefore
        /// false.
        /// </summary>
        public static bool LooksLikeExpression(string text)
        {
            string error;
            var normalized = Normalize(text, out error);
            return normalized.IndexOfAny(new[] { '*', '/', '+', '(', '%' }) >= 0
                   || (normalized.Length > 1 && normalized.IndexOf('-', 1) > 0);
        }

        /// <summary>مسافات، أرقام هندية، فاصلة عشرية عربية، و×/÷.</summary>
        private static string Normalize(string text, out string error)
        {
            error = null;
            // Null, empty or blank input gives an empty string with no error; TryEvaluate turns
            // that into its own message.
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            var trimmed = text.Trim();
            var sb = new StringBuilder(trimmed.Length);
            for (var i = 0; i < trimmed.Length; i++)
            {
                // Characters are read from the trimmed original, so IsThousandsSeparator sees
                // neighbouring digits in whichever script they were typed. Whitespace is dropped
                // anywhere, while unlisted characters such as letters are kept for the parser to
                // reject.
                var c = trimmed[i];
                // Both Arabic-Indic digit ranges map onto 0-9 by offset from their zero, e.g. ٣
                // becomes 3.
                if (c >= '٠' && c <= '٩') sb.Append((char)('0' + (c - '٠')));
                else if (c >= '۰' && c <= '۹') sb.Append((char)('0' + (c - '۰')));
                else if (c == '٫') sb.Append('.');
                else if (c == ',' || c == '٬')
                {
                    // فاصل آلاف — لا فاصلة عشرية: يُحذف فقط إن جاء بعد رقم وتلته ثلاثة أرقام بالضبط
                    if (!IsThousandsSeparator(trimmed, i))
                    {
                        // Any comma that is not a thousands separator aborts normalization, so
                        // "1,5" is rejected rather than read as 1.5.
                        error = "الفاصلة «" + c + "» ليست فاصلاً عشرياً — في هذا البرنامج الفاصلة العشرية هي النقطة، والفاصل العربي هو ٫";
                        return string.Empty;
                    }
                }
                else if (c == '×' || c == 'x' || c == 'X') sb.Append('*');
                else if (c == '÷') sb.Append('/');
                else if (c == '٪') sb.Append('%');
                else if (!char.IsWhiteSpace(c)) sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// الفاصلة فاصل آلاف إذا سبقها رقم وتلتها ثلاثة أرقام بالضبط، ولم تسبقها فاصلة عشرية في نفس الرقم.
        /// </summary>
        private static bool IsThousandsSeparator(string input, int idx)
        {
            // The comma needs a digit right before it, so a leading comma or one after an operator
            // is refused.
            if (idx == 0 || !IsNormalizedDigit(input[idx - 1])) return false;
            // التالي بعد الفاصلة ثلاثة أرقام Normalize
            for (var k = 1; k <= 3; k++)
            {
                // Exactly three digits must follow: "1,234" passes, "1,23" fails here, and
                // "1,2345" fails on the fourth-digit check below.
                if (idx + k >= input.Length || !IsNormalizedDigit(input[idx + k])) return false;
            }
            // الرابع بعد الفاصلة غير رقم (أو نهاية النص).
            if (idx + 4 < input.Length && IsNormalizedDigit(input[idx + 4])) return false;
            // لا فاصلة عشرية قبلها في نفس الرقم
            for (var k = idx - 1; k >= 0; k--)
            {
                // The backward scan walks over the digits and separators of the same number and
                // stops at anything else. So "1.5,000" is refused, while "1,234,567" passes at
                // both commas because a following comma counts as a non-digit fourth character.
                var p = input[k];
                if (!IsNormalizedDigit(p) && p != ',' && p != '٬' && p != '.' && p != '٫') break;
                if (p == '.' || p == '٫') return false;
            }
            return true;
        }

        private static bool IsNormalizedDigit(char c)
        {
            // Accepts digits in all three scripts because it reads the raw text before Normalize
            // converts them.
            return (c >= '0' && c <= '9') || (c >= '٠' && c <= '٩') || (c >= '۰' && c <= '۹');
        }

        /// <summary>
        /// Recursive-descent parser over the normalized string, where _pos is its only state and
        /// each method leaves the cursor just past what it consumed. Both binary levels are
        /// left-associative, so "8/2/2" is 2.
        /// </summary>
        private sealed class ExpressionParser
        {
            private readonly string _s;
            private int _pos;

            public ExpressionParser(string s)
            {
                _s = s;
            }

            public bool AtEnd
            {
                get { return _pos >= _s.Length; }
            }

            public string Rest
            {
                // Used only in error messages, to show the unparsed remainder.
                get { return _pos >= _s.Length ? string.Empty : _s.Substring(_pos); }
            }

            /// <summary>
            /// Adds and subtracts multiplicative terms left to right. A term followed by '%'
            /// becomes a percentage of the running total: "200-5%" takes value 200 and rhs 5, gives
            /// percentAmount 10 and a result of 190. The whole term is the percentage, so
            /// "100+2*5%" gives 110.
            /// </summary>
            public decimal ParseSum()
            {
                var value = ParseMultiplicative();
                while (!AtEnd && (Peek == '+' || Peek == '-'))
                {
                    var op = Next();
                    var previousPosition = _pos;
                    var rhs = ParseMultiplicative();
                    if (!AtEnd && Peek == '%')
                    {
                        _pos++;
                        // The percentage is taken of the total so far, so "50+10%+10%" gives 55
                        // and then 60.5.
                        var percentAmount = value * rhs / 100m;
                        value = op == '+' ? value + percentAmount : value - percentAmount;
                        continue;
                    }
                    if (_pos == previousPosition)
                    {
                        throw new FormatException("عملية حسابية ناقصة بعد «" + op + "».");
                    }
                    value = op == '+' ? value + rhs : value - rhs;
                }
                return value;
            }

            private decimal ParseMultiplicative()
            {
                var value = ParseFactor();
                while (!AtEnd && (Peek == '*' || Peek == '/'))
                {
                    var op = Next();
                    var rhs = ParseFactor();
                    // This is exact decimal division, so "10/4" is 2.5, not 2.
                    value = op == '*' ? value * rhs : value / rhs;
                }
                return value;
            }

            private decimal ParseFactor()
            {
                // Reached when the input ends right after an operator or '(', e.g. "5*" or "(".
                if (AtEnd) throw new FormatException("تعبير ناقص.");
                if (Peek == '(')
                {
                    _pos++;
                    var inner = ParseSum();
                    // An unclosed bracket such as "(1+2" fails here once the inner ParseSum stops
                    // at the end of the text.
                    if (AtEnd || Peek != ')') throw new FormatException("قوس غير مغلق.");
                    _pos++;
                    return inner;
                }
                // Unary minus recurses and binds tighter than '*': "--3" is 3, "2*-3" is -6, and
                // "-2*3" parses as (-2)*3.
                if (Peek == '-')
                {
                    _pos++;
                    return -ParseFactor();
                }

                var start = _pos;
                while (!AtEnd && (char.IsDigit(Peek) || Peek == '.')) _pos++;
                if (_pos == start) throw new FormatException("تعبير غير صالح قرب: " + Rest + ".");
                var literal = _s.Substring(start, _pos - start);
                decimal number;
                // Digits and dots are scanned greedily, so "1.2.3" arrives whole and fails this
                // parse. Only a decimal point is allowed here; signs are handled as unary minus.
                if (!decimal.TryParse(literal, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number))
                    throw new FormatException("رقم غير صالح: " + literal + ".");
                return number;
            }

            private char Peek
            {
                // Peek does no bounds check, so every caller tests AtEnd first.
                get { return _s[_pos]; }
            }

            private char Next()
            {
                return _s[_pos++];
            }
        }
    }
}
