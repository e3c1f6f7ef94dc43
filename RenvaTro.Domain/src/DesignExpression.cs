/*
 * Checks and evaluates short arithmetic formulas over named dimensions, giving the result as an
 * affine value Constant + Coefficient·x, where x is one optional unknown name. Read first strips
 * brace wrappers, then hands the text to one Parser instance. The parser works top-down: Sum
 * handles + and -, Product handles * and /, and Atom handles signs, parentheses, names and
 * numbers. One cursor, an operation counter and a depth counter are shared across all of these
 * calls. Any term that would not be linear in x is rejected, so a later solve for x stays a single
 * linear step.
 */
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

/// <summary>设计计算式一次读取。它只验证并求值，调用方决定是否送入注册锁定的设计内核；任何加减乘除、圆括号不合法或会写入程序的符号都不能通过。</summary>
internal static class DesignExpression
{
    /// <summary>
    /// No variable is passed here, so every name resolves to its stored number and Coefficient
    /// stays 0; Constant is the whole result.
    /// </summary>
    internal static double Value(string expression, IReadOnlyDictionary<string, double> values)
        => Read(expression, values).Constant;

    /// <summary>一个可解释的计算值：Constant + Coefficient·变量。常数表达式是 Coefficient=0；形如 “45+0.09*ds1” 的装配尺寸保留同一个尺寸名，后续只需一次数值求解。</summary>
    internal readonly record struct Affine(double Constant, double Coefficient);

    /// <summary>
    /// The name given as variable must still exist in values, but each use of it reads as (0, 1).
    /// For example, "45+0.09*ds1" with variable ds1 gives (45, 0.09).
    /// </summary>
    internal static Affine Read(string expression, IReadOnlyDictionary<string, double> values, string? variable = null)
    {
        if (string.IsNullOrWhiteSpace(expression) || expression.Length > 256)
            throw new ArgumentException("设计计算式为空或过长");
        // 设计表的表头会写成 {D}。花括号不是合法的计算式语法，因此在求值之前拆掉包装，计算只看见名称本身。
        expression = Regex.Replace(expression, "\\{([\\p{L}_][\\p{L}\\p{N}_]{0,63})\\}", "$1",
            RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        return new Parser(expression, values, variable).Parse();
    }

    /// <summary>
    /// One instance serves one expression, because its cursor and counters are never reset.
    /// </summary>
    private sealed class Parser(string text, IReadOnlyDictionary<string, double> values, string? variable)
    {
        private int _position;
        private int _operations;
        private int _depth;

        private void Space() { while (_position < text.Length && char.IsWhiteSpace(text[_position])) _position++; }
        /// <summary>
        /// Whitespace is skipped before each operator test, so "2 + 3" and "2+3" parse the same.
        /// </summary>
        private bool Take(char c) { Space(); if (_position < text.Length && text[_position] == c) { _position++; return true; } return false; }

        /// <summary>
        /// Every atom and every arithmetic step passes through here, so the 128 limit counts both:
        /// "a+b" uses three of them.
        /// </summary>
        private Affine Checked(Affine value)
        {
            // 设计计算同样必须有限次数：单个计算式不能无限运算，也不能得出超出范围的值。
            if (++_operations > 128 || !double.IsFinite(value.Constant) || !double.IsFinite(value.Coefficient)
                || Math.Abs(value.Constant) > 1e12 || Math.Abs(value.Coefficient) > 1e12)
                throw new ArgumentException("设计计算超出可靠范围");
            return value;
        }

        /// <summary>
        /// All of the text must be consumed. "2 3" reads 2, stops at 3 and throws.
        /// </summary>
        internal Affine Parse() { var value = Sum(); Space(); return _position == text.Length ? value : throw new ArgumentException("设计计算式含不支持的内容"); }
        /// <summary>
        /// Operators are applied left to right: "10-2-3" becomes (10-2)-3 = 5.
        /// </summary>
        private Affine Sum()
        {
            var value = Product();
            while (true)
            {
                if (Take('+'))
                {
                    var right = Product();
                    value = Checked(new(value.Constant + right.Constant, value.Coefficient + right.Coefficient));
                }
                else if (Take('-'))
                {
                    var right = Product();
                    value = Checked(new(value.Constant - right.Constant, value.Coefficient - right.Coefficient));
                }
                else return value;
            }
        }
        private Affine Product()
        {
            var value = Atom();
            while (true)
            {
                if (Take('*'))
                {
                    var right = Atom();
                    // (c1+k1x)(c2+k2x) would add a k1k2x² term, so both coefficients being nonzero
                    // is refused. For example, (2+3x)*4 gives (8, 12).
                    if (value.Coefficient != 0 && right.Coefficient != 0)
                        throw new ArgumentException("该尺寸关系不是可直接求解的一次关系");
                    value = Checked(new(value.Constant * right.Constant,
                        value.Coefficient * right.Constant + right.Coefficient * value.Constant));
                }
                else if (Take('/'))
                {
                    var right = Atom();
                    // A divisor containing x, or equal to 0, would leave the affine form, so only
                    // a nonzero constant may divide.
                    if (right.Coefficient != 0 || right.Constant == 0)
                        throw new ArgumentException("尺寸计算除数无效或不是常量");
                    value = Checked(new(value.Constant / right.Constant, value.Coefficient / right.Constant));
                }
                else return value;
            }
        }
        private Affine Atom()
        {
            // Depth rises for each nested sign or parenthesis. The finally block lowers it on
            // every exit, including throws.
            if (++_depth > 16) throw new ArgumentException("设计计算嵌套过深");
            try
            {
            // Signs recurse, so "--5" reads as 5, and each sign uses one level of depth.
            if (Take('+')) return Atom();
            if (Take('-')) { var value = Atom(); return Checked(new(-value.Constant, -value.Coefficient)); }
            if (Take('('))
            {
                var value = Sum();
                return Take(')') ? value : throw new ArgumentException("设计计算括号未闭合");
            }
            Space();
            int start = _position;
            // char.IsLetter accepts any Unicode letter, so names such as Chinese dimension names
            // are read whole.
            if (_position < text.Length && (char.IsLetter(text[_position]) || text[_position] == '_'))
                while (_position < text.Length && (char.IsLetterOrDigit(text[_position]) || text[_position] == '_')) _position++;
                if (start != _position)
                {
                    string name = text[start.._position];
                    if (!values.TryGetValue(name, out double value)) throw new ArgumentException("计算式引用了未定义的尺寸：" + name);
                    return Checked(name == variable ? new(0, 1) : new(value, 0));
                }
            while (_position < text.Length && (char.IsAsciiDigit(text[_position]) || text[_position] == '.')) _position++;
            if (_position < text.Length && (text[_position] == 'E' || text[_position] == 'e')
                && (_position + 1 < text.Length && (text[_position + 1] == '+' || text[_position + 1] == '-' || char.IsAsciiDigit(text[_position + 1]))))
            {
                _position++; if (_position < text.Length && (text[_position] == '+' || text[_position] == '-')) _position++;
                while (_position < text.Length && char.IsAsciiDigit(text[_position])) _position++;
            }
            // Nothing read, as with ")" or "*", or text such as "1.2.3" that the invariant-culture
            // parse rejects, ends in an error.
            if (start == _position
                || !double.TryParse(text[start.._position], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double constant))
                throw new ArgumentException("设计计算式需要数值或尺寸名称");
            return Checked(new(constant, 0));
            }
            finally { _depth--; }
        }
    }
}
