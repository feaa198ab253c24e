/*
 * Evaluates a small arithmetic language over numbers and the placeholders ?X, ?Y, ?W and ?H, which
 * stand for the values fixed in the constructor. Parse recurses: it splits on the first operator
 * present, checking in the order +, -, *, /, %, evaluates each piece and folds from the left, so +
 * and - bind looser than * and /. Parentheses do not group, and any piece left after splitting
 * must convert as a number.
 */
namespace Evvitor.Base.Canvas.Utilities
{
    using System;
    using System.Globalization;

    internal class SimpleFormulaParser
    {
        internal SimpleFormulaParser(float x, float y, float w, float h)
        {
            _x = x;
            _y = y;
            _w = w;
            _h = h;
        }

        // Fields
        private float _x = 1f;

        private float _y = 1f;

        private float _w = 1f;

        private float _h = 1f;

        internal float Parse(string formula)
        {
            // Empty pieces, as produced by a leading or doubled operator, count as 0; a null
            // formula throws at the first Trim below.
            if (formula == "")
            {
                return 0f;
            }

            string[] items = null;
            int i = 0;
            float rtn = 0f;

            // Placeholders match after trimming and ignoring case, and also when followed by a
            // double quote and further text, which is then ignored.
            if (formula.Trim().ToUpper() == "?X" || formula.Trim().ToUpper().StartsWith("?X\""))
            {
                return _x;
            }

            if (formula.Trim().ToUpper() == "?Y" || formula.Trim().ToUpper().StartsWith("?Y\""))
            {
                return _y;
            }

            if (formula.Trim().ToUpper() == "?W" || formula.Trim().ToUpper().StartsWith("?W\""))
            {
                return _w;
            }

            if (formula.Trim().ToUpper() == "?H" || formula.Trim().ToUpper().StartsWith("?H\""))
            {
                return _h;
            }

            // Splitting on + before the other operators gives it the lowest precedence: 2*?W+1
            // with width 10 is (2*10)+1 = 21.
            if (formula.IndexOf(Convert.ToChar("+")) >= 0)
            {
                items = formula.Split(new char[] { Convert.ToChar("+") });
                rtn = Parse(items[0]);
                for (i = 1; i < items.Length; i++)
                {
                    rtn += Parse(items[i]);
                }

                return rtn;
            }

            // A leading minus leaves an empty first piece that parses as 0, so -5 evaluates to 0 -
            // 5 = -5.
            if (formula.IndexOf(Convert.ToChar("-")) >= 0)
            {
                items = formula.Split(new char[] { Convert.ToChar("-") });
                rtn = Parse(items[0]);
                for (i = 1; i < items.Length; i++)
                {
                    rtn -= Parse(items[i]);
                }

                return rtn;
            }

            if (formula.IndexOf(Convert.ToChar("*")) >= 0)
            {
                items = formula.Split(new char[] { Convert.ToChar("*") });
                rtn = Parse(items[0]);
                for (i = 1; i < items.Length; i++)
                {
                    rtn *= Parse(items[i]);
                }

                return rtn;
            }

            if (formula.IndexOf(Convert.ToChar("/")) >= 0)
            {
                items = formula.Split(new char[] { Convert.ToChar("/") });
                rtn = Parse(items[0]);
                float divisor = 0f;
                for (i = 1; i < items.Length; i++)
                {
                    divisor = Parse(items[i]);
                    // A zero divisor is skipped rather than applied, so 10/0 returns 10 and 10/0/2
                    // returns 5.
                    if (divisor != 0)
                    {
                        rtn /= divisor;
                    }
                }

                return rtn;
            }

            if (formula.IndexOf(Convert.ToChar("%")) >= 0)
            {
                items = formula.Split(new char[] { Convert.ToChar("%") });
                rtn = Parse(items[0]);
                for (i = 1; i < items.Length; i++)
                {
                    rtn %= Parse(items[i]);
                }

                return rtn;
            }

            if (!string.IsNullOrEmpty(formula))
            {
                // The dot is swapped for the current culture's currency decimal separator before
                // Convert.ToSingle, which also reads with the current culture, so 0.5 parses as
                // one half where that separator is a comma.
                return Convert.ToSingle(formula.Replace(".", CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator));
            }

            return 0f;
        }
    }
}
