/*
 * Replaces the innermost brace pair of a text with the value of the arithmetic inside it, again
 * and again, until no closing brace has an opening one before it. Evaluate runs a small
 * recursive-descent parser, where Sum calls Product and Product calls Factor. They share the
 * expression and position fields, so one instance must not parse two texts at the same time.
 */
using System.Globalization;

namespace Warehouse.Business
{
    /// <summary>
    /// Works out the expressions in braces of a text ("Total {12.5*2}" gives "Total 25"): numbers,
    /// + - * /, parentheses and round(x, digits); inner braces first. Text in braces that is not
    /// an expression is left without its braces.
    /// </summary>
    public class MwoParser
    {
        readonly char decimalSeparator;
        string expression;
        int position;

        public MwoParser(char decimalSeparator)
        {
            this.decimalSeparator = decimalSeparator;
        }

        public string Parse(string text)
        {
            // A null text comes back as null.
            while (text != null)
            {
                // The first '}' and the last '{' before it make an innermost pair. For example
                // "a{1+{2*3}}" becomes "a{1+6}", then "a7".
                var close = text.IndexOf('}');
                var open = close < 0 ? -1 : text.LastIndexOf('{', close);
                if (open < 0)
                    return text;
                var inner = text.Substring(open + 1, close - open - 1);
                text = text.Substring(0, open) + Evaluate(inner) + text.Substring(close + 1);
            }
            return text;
        }

        string Evaluate(string text)
        {
            expression = text;
            position = 0;
            try
            {
                var value = Sum();
                Skip();
                // The value is kept only when the whole inner text was read, else the inner text
                // is returned as it was. Up to ten decimals are printed: with ',' as separator,
                // 1/4 gives "0,25".
                return position == expression.Length ? value.ToString("0.##########", CultureInfo.InvariantCulture).Replace('.', decimalSeparator) : text;
            }
            catch (FormatException)
            {
                // A number with no digits or a missing ')' lands here.
                return text;
            }
        }

        double Sum()
        {
            var value = Product();
            // Left to right, so 10-2-3 gives 5.
            while (Next('+') || Next('-'))
                value = expression[position - 1] == '+' ? value + Product() : value - Product();
            return value;
        }

        double Product()
        {
            var value = Factor();
            while (Next('*') || Next('/'))
                value = expression[position - 1] == '*' ? value * Factor() : value / Factor();
            return value;
        }

        double Factor()
        {
            // Unary minus nests, so "--2" gives 2.
            if (Next('-'))
                return -Factor();
            if (Next('('))
                return Closing(Sum());
            Skip();
            var start = position;
            if (expression.Length - position >= 5 && string.Compare(expression, position, "round", 0, 5, StringComparison.OrdinalIgnoreCase) == 0)
            {
                position += 5;
                if (!Next('('))
                    throw new FormatException();
                var value = Sum();
                // The digits are truncated to an int and clamped to 0..15, the range Math.Round
                // accepts. round(2.345, 2) gives 2.35 and round(2.5) gives 3, because halves go
                // away from zero.
                var digits = Next(',') ? (int)Sum() : 0;
                return Closing(Math.Round(value, Math.Max(0, Math.Min(15, digits)), MidpointRounding.AwayFromZero));
            }
            while (position < expression.Length && char.IsDigit(expression[position]))
                position++;
            // one decimal separator, before a digit: a comma after the number separates round's arguments
            if (position + 1 < expression.Length && expression[position] == decimalSeparator && char.IsDigit(expression[position + 1]))
                do position++; while (position < expression.Length && char.IsDigit(expression[position]));
            // An empty slice, for example at "+" or ")", makes double.Parse throw FormatException.
            return double.Parse(expression.Substring(start, position - start).Replace(decimalSeparator, '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        double Closing(double value) => Next(')') ? value : throw new FormatException();

        /// <summary>
        /// Leading whitespace is skipped even when the character does not match.
        /// </summary>
        bool Next(char c)
        {
            Skip();
            if (position >= expression.Length || expression[position] != c)
                return false;
            position++;
            return true;
        }

        void Skip()
        {
            while (position < expression.Length && char.IsWhiteSpace(expression[position]))
                position++;
        }
    }
}
