using System;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// Splits an operator's DisplayFormat (e.g. "{expr1} [[is between]] {expr2} [[and]] {expr3}") into the
    /// parts a user interface shows: expressions ({exprN}), the operator's own words (the first [[...]])
    /// and fixed words (later [[...]] and plain text).
    /// </summary>
    public class DisplayFormatParser
    {
        public enum TokenType { Operator, Expression, ConstantValue }

        private string format = "";
        private int pos;
        private bool operatorSeen;

        public TokenType Token { get; private set; }

        public string TokenText { get; private set; }

        /// <summary>N of the last {exprN} token (1 is the tested expression).</summary>
        public int ExprNum { get; private set; }

        public void Start(string displayFormat)
        {
            format = displayFormat ?? "";
            pos = 0;
            operatorSeen = false;
        }

        /// <summary>Reads the next token; false at the end of the format.</summary>
        public bool Next()
        {
            while (pos < format.Length && char.IsWhiteSpace(format[pos]))
                pos++;
            if (pos >= format.Length)
                return false;
            int end;
            if (string.CompareOrdinal(format, pos, "[[", 0, 2) == 0) {
                end = format.IndexOf("]]", pos + 2, StringComparison.Ordinal);
                if (end < 0) end = format.Length;
                TokenText = format.Substring(pos + 2, end - pos - 2);
                Token = operatorSeen ? TokenType.ConstantValue : TokenType.Operator;
                operatorSeen = true;
                pos = Math.Min(end + 2, format.Length);
                return true;
            }
            if (string.CompareOrdinal(format, pos, "{expr", 0, 5) == 0 && (end = format.IndexOf('}', pos)) > 0) {
                int num;
                if (int.TryParse(format.Substring(pos + 5, end - pos - 5), out num)) {
                    Token = TokenType.Expression;
                    ExprNum = num;
                    TokenText = format.Substring(pos, end - pos + 1);
                    pos = end + 1;
                    return true;
                }
            }
            // plain text up to the next marker
            end = pos + 1;
            while (end < format.Length && string.CompareOrdinal(format, end, "[[", 0, 2) != 0 && string.CompareOrdinal(format, end, "{expr", 0, 5) != 0)
                end++;
            Token = TokenType.ConstantValue;
            TokenText = format.Substring(pos, end - pos).Trim();
            pos = end;
            return true;
        }
    }
}
