/*
 * Turns expression text into a tree of immutable nodes and evaluates that tree against an
 * IExprScope, which supplies tag values, tag quality, parameters, variables and the current time.
 * Eval, TryEval, Validate and TagRefs all go through Compile: the lexer builds a token list closed
 * by an End token, the precedence-climbing Parser turns it into Node subclasses, and the tree is
 * stored in a shared dictionary that is emptied all at once when it fills. Evaluation passes
 * values up the tree as double, bool, string or null, and the helpers Truthy, Number, Text and
 * AreEqual convert them. Syntax errors come from Compile, but unknown function names and wrong
 * argument counts only surface when a Call node is evaluated. Substitute resolves $name inside
 * templated tag names each time they are evaluated.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;

namespace ModbusDatalogger.Contracts;

/// <summary>
/// The expression language behind calculated tags, attention rules and custom-page markers.
/// It evaluates an arithmetic/logical expression whose operands are signal references
/// (<c>{TAG}</c> names), <c>$parameter</c> references (custom pages) and <c>@variable</c>
/// references, combined with numbers, text, <c>+ - * / %</c>, comparisons,
/// <c>&amp;&amp; || !</c> / <c>and or not</c>, the conditional <c>cond ? a : b</c> and a set
/// of built-in functions.
///
/// Referenced tags are resolved through <see cref="IExprScope"/>, so the parser stays
/// independent of the runtime snapshot model.
/// </summary>
/// <remarks>
/// Inputs are untrusted (a hand-edited configuration file, a custom page), so the language
/// is strictly value-level: there are no references, no member access and no ability to
/// invoke arbitrary code. Values are flattened to <c>double</c>, <c>bool</c> or
/// <c>string</c>; a tag that is absent or has no useful value flattens to
/// <see langword="null"/>, and most operations on <see langword="null"/> propagate it.
///
/// Expressions are parsed once and the tree cached per expression text. A malformed
/// expression raises <see cref="ExprException"/> with the position at which the problem
/// was detected.
/// </remarks>
public static class Expr
{
    /// <summary>Cached expression trees, capped so arbitrary input cannot grow it without bound.</summary>
    private const int CacheLimit = 8192;
    /// <summary>
    /// Keys are the exact expression text compared ordinally, so "1+1" and "1 + 1" are cached as
    /// separate trees. Node trees hold no per-call state, so callers on different threads can share
    /// one tree.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Node> Cache = new(StringComparer.Ordinal);

    /// <summary>Evaluates an expression and returns its value, propagating <see cref="ExprException"/> for a malformed expression.</summary>
    public static object? Eval(string expression, IExprScope scope) => Compile(expression).Eval(scope);

    /// <summary>Evaluates an expression, returning <paramref name="fallback"/> for a malformed one instead of throwing.</summary>
    public static object? TryEval(string expression, IExprScope scope, object? fallback = null)
    {
        // Only ExprException is turned into the fallback. That covers parse errors and also
        // evaluation-time ones: an unknown function, a wrong argument count, or a bad now()
        // pattern. Any other exception still propagates.
        try
        {
            return Eval(expression, scope);
        }
        catch (ExprException)
        {
            return fallback;
        }
    }

    /// <summary>Checks an expression for syntax errors. Returns a human readable message, or <see langword="null"/> when it parses.</summary>
    public static string? Validate(string expression)
    {
        try
        {
            // This only parses. An unknown function or a bad argument count inside a call passes
            // here and fails later, when Eval reaches that Call node.
            Compile(expression);
            return null;
        }
        catch (ExprException ex)
        {
            // Position is zero-based, so the +1 gives a one-based column. For example, "1 = 2"
            // fails at index 2 and reports "(at 3)".
            return $"{ex.Message} (at {ex.Position + 1})";
        }
    }

    /// <summary>Every tag name an expression reads.</summary>
    /// <remarks>
    /// References whose names are built with <c>$parameter</c> substitution (custom pages)
    /// are resolved by supplying <paramref name="param"/>, which maps a parameter name to
    /// its value. Parameters it does not resolve are left in the reported name as written.
    /// </remarks>
    public static IReadOnlyCollection<string> TagRefs(string expression, Func<string, string>? param = null)
    {
        // The set ignores case, so {ft101} and {FT101} count as one tag. Names computed at run
        // time through tag(...) are not found, because a Call node only walks its arguments.
        HashSet<string> set = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            Compile(expression).CollectTags(set, param);
        }
        catch (ExprException)
        {
            // Reported by Validate; a malformed expression references nothing.
        }

        return set;
    }

    internal static Node Compile(string expression)
    {
        // On a cache hit the parse is skipped. Two threads that miss on the same text at the same
        // moment both parse it; the indexer write lets the last one win, and either tree gives the
        // same results.
        if (Cache.TryGetValue(expression, out Node? cached))
        {
            return cached;
        }

        Node node = new Parser(expression).ParseAll();
        // Entries are not evicted one at a time. When the count reaches the limit the whole cache
        // is dropped, and expressions are parsed again on their next use.
        if (Cache.Count >= CacheLimit)
        {
            Cache.Clear();
        }

        Cache[expression] = node;
        return node;
    }

    /// <summary>Truth of a flattened value: <see langword="null"/> and 0/NaN are false, any other number true; empty text, "0" and "false" are false for text.</summary>
    public static bool Truthy(object? v) => v switch
    {
        null => false,
        bool flag => flag,
        double d => d != 0 && !double.IsNaN(d),
        string s => s.Length > 0 && s != "0" && !s.Equals("false", StringComparison.OrdinalIgnoreCase),
        var d => true
    };

    /// <summary>A value as a number, or null when it has none.</summary>
    public static double? Number(object? v) => v switch
    {
        double d => d,
        bool b => b ? 1 : 0,
        string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) => d,
        _ => null
    };

    /// <summary>Text made safe to place between quotes in an expression (backslash escapes, as the lexer reads them).</summary>
    public static string EscapeString(string text) => text.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"");

    /// <summary>A value as text.</summary>
    public static string Text(object? v) => v switch
    {
        string s => s,
        bool b => b ? "true" : "false",
        double d => FormatNumber(d),
        var value => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
    };

    /// <summary>
    /// Formats a double as text with invariant formatting: integral values (within ±1e15,
    /// where double rounds back to the same integer) print without a decimal point — so
    /// counts read "100", not "100.00" — and other values use up to six decimal places.
    /// NaN prints as <c>NaN</c>.
    /// </summary>
    private static string FormatNumber(double d)
    {
        // NaN is handled first because the integral test below compares against NaN, and any
        // comparison with NaN is false.
        if (double.IsNaN(d))
        {
            return "NaN";
        }

        // The 1e-9 tolerance absorbs floating-point noise. A computed 99.9999999999 counts as
        // integral and prints as "100", which is why the next line rounds before formatting.
        if (Math.Abs(d - Math.Round(d)) < 1e-9 && Math.Abs(d) < 1e15)
        {
            return Math.Round(d).ToString("0", CultureInfo.InvariantCulture);
        }

        // Trailing zeros are dropped and the value is rounded to six places: 1.23456789 prints as
        // "1.234568" and 2.5 as "2.5".
        return d.ToString("0.######", CultureInfo.InvariantCulture);
    }

    // ----- $parameter substitution --------------------------------------------

    /// <summary>
    /// Replaces <c>$parameter</c> tokens in text with the parameter's value, longest name
    /// first so <c>$max_temp</c> is not consumed as <c>$max</c> followed by <c>_temp</c>.
    /// Characters that cannot start a parameter name, and unknown names, are left
    /// untouched.
    /// </summary>
    public static string Substitute(string text, Func<string, string?> param)
    {
        // This is a fast path: text with no '$' is returned as the same instance, without
        // allocating a builder.
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0)
        {
            return text;
        }

        StringBuilder sb = new(text.Length + 16);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // A '$' at the end of the text, or one followed by a digit or punctuation, is copied
            // through as a literal.
            if (c != '$' || i + 1 >= text.Length || !IsIdentStart(text[i + 1]))
            {
                sb.Append(c);
                continue;
            }

            int end = i + 1;
            // end stops after the longest run of identifier characters; the run cannot include
            // '$', '.' or spaces.
            while (end < text.Length && IsIdentPart(text[end]))
            {
                end++;
            }

            // Try the longest parameter name first and shorten until one resolves.
            bool replaced = false;
            // With only "max" known, "$max_temp" tries "max_temp", "max_tem", and so on down to
            // "max", which resolves. The value of max is appended and the loop below copies
            // "_temp" unchanged.
            for (int take = end - (i + 1); take > 0; take--)
            {
                string? value = param(text.Substring(i + 1, take));
                if (value is not null)
                {
                    sb.Append(value);
                    // i moves to the last character consumed, and the for loop's i++ then steps
                    // past it.
                    i += take;
                    replaced = true;
                    break;
                }
            }

            // No prefix resolved, so only the '$' is emitted here. The following name characters
            // are copied one by one on later iterations, which leaves "$unknown" intact.
            if (!replaced)
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }

    internal static bool IsIdentStart(char c) => char.IsLetter(c) || c == '_';

    internal static bool IsIdentPart(char c) => char.IsLetterOrDigit(c) || c == '_';

    /// <summary>Equality that tolerates numeric formatting: 1 equals 1.0, "1" equals 1.</summary>
    private static bool AreEqual(object? l, object? r)
    {
        // null equals only null, so null == 0 and null == '' are both false.
        if (l is null || r is null)
        {
            return l is null && r is null;
        }

        // Two strings are compared as text, with no numeric reading: '1' == '1.0' is false, while
        // '1' == 1 is true because the mixed case below parses the string.
        if (l is string ls && r is string rs)
        {
            return string.Equals(ls, rs, StringComparison.Ordinal);
        }

        double? ln = Number(l);
        double? rn = Number(r);
        // Booleans count as 1 and 0, so true == 1 holds. Numbers within 1e-9 of each other are
        // equal. When a side has no numeric reading, as with 'abc' == 1, both sides are compared
        // by their Text forms.
        return ln.HasValue && rn.HasValue ? Math.Abs(ln.Value - rn.Value) < 1e-9 : string.Equals(Text(l), Text(r), StringComparison.Ordinal);
    }

    /// <summary>
    /// Token kinds produced by Lex. End is appended once after the last real token, so the parser
    /// can look ahead without checking bounds.
    /// </summary>
    private enum T
    {
        Num,
        Str,
        Ident,
        Tag,
        Param,
        Var,
        Op,
        LParen,
        RParen,
        Comma,
        Question,
        Colon,
        End
    }

    /// <summary>
    /// Pos is the zero-based index in the source that errors report. Number is filled only for Num
    /// tokens; Text holds the raw number text, the unescaped string, the trimmed tag name, the name
    /// without its sigil, or the operator.
    /// </summary>
    private readonly record struct Tok(T Kind, string Text, int Pos, double Number = 0);

    // ----- Built-in functions (for the help dialog and completion) ----------

    /// <summary>The built-in functions, signature and one-line description, in display order.</summary>
    public static readonly IReadOnlyList<(string Signature, string Description)> Functions =
    [
        ("if(cond, a, b)", "a when cond is true, otherwise b"),
        ("min(a, b, …) · max(a, b, …) · avg(a, b, …)", "smallest / largest / mean value"),
        ("abs(x) · sqrt(x) · pow(x, y) · floor(x) · ceil(x)", "maths"),
        ("round(x, decimals?)", "round half away from zero"),
        ("clamp(x, lo, hi)", "limit x to lo…hi"),
        ("between(x, lo, hi)", "true when lo ≤ x ≤ hi"),
        ("scale(x, inLo, inHi, outLo, outHi)", "linear rescale, e.g. 4-20 mA to 0-150 m³/h"),
        ("format(x, decimals | pattern)", "number as text: format({FT101}, 1) or format(x, '0.00')"),
        ("state(x, 'STOP,RUN,FAULT')", "the name at index x"),
        ("map(x, k1, v1, k2, v2, …, fallback?)", "value for the first key equal to x: map({P1_STS}, 1, 'RUN', 2, 'FAULT', 'STOP')"),
        ("choose(i, a, b, …)", "the i-th value (0-based)"),
        ("bit(x, n)", "true when bit n of x is set"),
        ("tag(name)", "value of a tag whose name is computed: tag($equip + '_RUN')"),
        ("quality(name) · isgood(name)", "tag quality text ('Good' | 'Bad' | 'Stale') / true when Good"),
        ("coalesce(a, b, …)", "the first value that is not null"),
        ("isnull(x)", "true when x has no value"),
        ("str(x) · num(x) · int(x)", "conversions"),
        ("len(s) · upper(s) · lower(s) · trim(s)", "text"),
        ("contains(s, part) · replace(s, a, b) · substr(s, start, len?)", "text"),
        ("concat(a, b, …)", "join as text"),
        ("now(pattern?)", "current time as text, default 'HH:mm:ss'"),
        ("blink(periodMs?)", "alternates true/false to drive an attention animation")
    ];

    // ----- Tree (immutable, shared by every caller) -------------------------

    internal abstract class Node
    {
        /// <summary>
        /// Returns a value of the flattened form (double, bool, string or null); the helpers that
        /// read these values turn other CLR types to null or to text.
        /// </summary>
        public abstract object? Eval(IExprScope s);

        /// <summary>
        /// The default adds nothing. Leaves that read no tag (Const, ParamRef, VarRef) keep it; the
        /// inner nodes override it to walk their children.
        /// </summary>
        public virtual void CollectTags(HashSet<string> set, Func<string, string>? param)
        {
        }
    }

    /// <summary>
    /// Holds literals from the source: numbers as double, text, and true/false/null.
    /// </summary>
    private sealed class Const(object? value) : Node
    {
        public override object? Eval(IExprScope s) => value;
    }

    /// <remarks>
    /// Tag names built with a <c>$name</c> reference (custom pages) are substituted at
    /// evaluation time; names without one are used as written and evaluated directly.
    /// </remarks>
    private sealed class TagRef : Node
    {
        private readonly string _name;
        private readonly bool _templated;

        public TagRef(string name)
        {
            _name = name;
            // The '$' check runs once, when the tree is built, so tag names without a parameter
            // skip Substitute on every evaluation.
            _templated = _name.IndexOf('$') >= 0;
        }

        /// <summary>
        /// Parameters are resolved again on each evaluation, so one cached tree serves every custom
        /// page with its own parameter values.
        /// </summary>
        public string Resolve(IExprScope s) => _templated ? Substitute(_name, s.Param) : _name;

        /// <summary>
        /// A tag the scope cannot supply becomes null rather than an error, and that null then
        /// flows through the null-propagating operators.
        /// </summary>
        public override object? Eval(IExprScope s) => s.TryTag(Resolve(s), out double d) ? d : null;

        /// <summary>
        /// Without a param resolver, or for a plain name, the raw text including any "$name" is
        /// reported.
        /// </summary>
        public override void CollectTags(HashSet<string> set, Func<string, string>? param) =>
            set.Add(_templated && param is not null ? Substitute(_name, param) : _name);
    }

    private sealed class ParamRef : Node
    {
        private readonly string _name;
        public ParamRef(string name) => _name = name;
        public override object? Eval(IExprScope s)
        {
            string? v = s.Param(_name);
            // Numeric text becomes a double so that $limit * 2 works; other text stays a string;
            // an unknown parameter gives null.
            return v is null ? null : double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : v;
        }
    }

    private sealed class VarRef : Node
    {
        private readonly string _name;
        public VarRef(string name) => _name = name;
        /// <summary>
        /// Integer, long, float and decimal values are widened to double, because Number recognises
        /// only double, bool and numeric text and would otherwise treat them as null. Other values
        /// pass through unchanged.
        /// </summary>
        public override object? Eval(IExprScope s) => s.Var(_name) switch
        {
            int i => (double)i,
            long l => (double)l,
            float f => (double)f,
            decimal dec => (double)dec,
            var other => other
        };
    }

    private sealed class Unary(char op, Node operand) : Node
    {
        public override object? Eval(IExprScope s)
        {
            object? v = operand.Eval(s);
            // '!' always yields a bool, with null counting as false, so !null is true. Unary minus
            // goes through Number, so -'5' gives -5 and -'x' gives null.
            return op == '!' ? !Truthy(v) : Number(v) is double d ? -d : null;
        }

        public override void CollectTags(HashSet<string> set, Func<string, string>? p) => operand.CollectTags(set, p);
    }

    private sealed class Logical(bool isAnd, Node left, Node right) : Node
    {
        public override object? Eval(IExprScope s)
        {
            bool l = Truthy(left.Eval(s));
            // The right side is evaluated only when it can change the result. The result is always
            // a bool, not an operand: null || 'x' gives true, not 'x'.
            return isAnd ? (l && Truthy(right.Eval(s))) : (l || Truthy(right.Eval(s)));
        }

        public override void CollectTags(HashSet<string> set, Func<string, string>? p)
        {
            left.CollectTags(set, p);
            right.CollectTags(set, p);
        }
    }

    private sealed class Conditional(Node cond, Node a, Node b) : Node
    {
        /// <summary>
        /// Only the chosen branch is evaluated, so tags read only by the other branch are not read.
        /// CollectTags still reports all three parts.
        /// </summary>
        public override object? Eval(IExprScope s) => Truthy(cond.Eval(s)) ? a.Eval(s) : b.Eval(s);

        public override void CollectTags(HashSet<string> set, Func<string, string>? p)
        {
            cond.CollectTags(set, p);
            a.CollectTags(set, p);
            b.CollectTags(set, p);
        }
    }

    private sealed class Binary(string op, Node left, Node right, int pos) : Node
    {
        public override object? Eval(IExprScope s)
        {
            // Both operands are evaluated before the operator is looked at, so no binary operator
            // here short-circuits.
            object? l = left.Eval(s);
            object? r = right.Eval(s);
            switch (op)
            {
                case "==":
                    return AreEqual(l, r);
                case "!=":
                    return !AreEqual(l, r);
                // Text on either side turns + into concatenation, and a number on the other side
                // goes through Text: 'P' + 1 gives "P1", and a null side contributes empty text.
                case "+" when l is string || r is string:
                    return Text(l) + Text(r);
            }

            if (op is "<" or "<=" or ">" or ">=")
            {
                // Text is compared ordinally only when the left side does not parse as a number.
                // '10' < '9' goes to the numeric branch and is false, while 'abc' < 'abd' is true.
                if (l is string ls && r is string rs && Number(ls) is null)
                {
                    int cmp = string.CompareOrdinal(ls, rs);
                    return op switch { "<" => cmp < 0, "<=" => cmp <= 0, ">" => cmp > 0, _ => cmp >= 0 };
                }

                double? a = Number(l);
                double? b = Number(r);
                // A comparison with a missing or non-numeric value yields false, not null, so an
                // absent tag never fires a '<' or '>' rule.
                if (a is null || b is null)
                {
                    return false;
                }

                return op switch { "<" => a < b, "<=" => a <= b, ">" => a > b, _ => a >= b };
            }

            // Arithmetic propagates null: a missing tag or non-numeric text on either side makes
            // the whole result null.
            double? x = Number(l);
            double? y = Number(r);
            if (x is null || y is null)
            {
                return null;
            }

            // Division and remainder by zero give null instead of Infinity or NaN, so 5 / 0 shows
            // as no value.
            return op switch
            {
                "+" => x + y,
                "-" => x - y,
                "*" => x * y,
                "/" => y == 0 ? null : x / y,
                "%" => y == 0 ? null : x % y,
                _ => throw new ExprException($"Unknown operator '{op}'", pos)
            };
        }

        public override void CollectTags(HashSet<string> set, Func<string, string>? p)
        {
            left.CollectTags(set, p);
            right.CollectTags(set, p);
        }
    }

    private sealed class Call(string name, Node[] args, int pos) : Node
    {
        public override void CollectTags(HashSet<string> set, Func<string, string>? p)
        {
            foreach (Node arg in args)
            {
                arg.CollectTags(set, p);
            }
        }

        public override object? Eval(IExprScope s)
        {
            // if and coalesce are handled before the first argument is evaluated eagerly, so only
            // the arguments they need are evaluated.
            switch (name)
            {
                case "if":
                {
                    Arity(3, 3);
                    return Truthy(args[0].Eval(s)) ? args[1].Eval(s) : args[2].Eval(s);
                }

                // A NaN is not null, so coalesce returns it. coalesce() with no arguments gives
                // null.
                case "coalesce":
                {
                    foreach (Node arg in args)
                    {
                        object? v = arg.Eval(s);
                        if (v is not null)
                        {
                            return v;
                        }
                    }

                    return null;
                }
            }

            // Every function below sees its first argument already evaluated exactly once. now()
            // and blink() may have no arguments, which leaves first null.
            object? first = args.Length > 0 ? args[0].Eval(s) : null;
            switch (name)
            {
                case "min":
                    return Fold(s, Math.Min);
                case "max":
                    return Fold(s, Math.Max);
                case "avg":
                {
                    // Arity guarantees at least one argument, so n is never zero at the division.
                    // Any non-numeric argument makes the average null, as it does for min and max.
                    Arity(1, 64);
                    double sum = 0;
                    int n = 0;
                    foreach (Node arg in args)
                    {
                        if (Number(arg.Eval(s)) is not double value)
                        {
                            return null;
                        }

                        sum += value;
                        n++;
                    }

                    return sum / n;
                }
                case "abs":
                    Arity(1, 1); return Num(first, Math.Abs);
                case "sqrt":
                    Arity(1, 1); return Num(first, Math.Sqrt);
                case "floor":
                    Arity(1, 1); return Num(first, Math.Floor);
                case "ceil":
                    Arity(1, 1); return Num(first, Math.Ceiling);
                case "int":
                    Arity(1, 1); return Num(first, Math.Truncate);
                case "pow":
                {
                    Arity(2, 2);
                    double? bb = Number(args[1].Eval(s));
                    // The exponent is evaluated before the base is tested, so both arguments are
                    // always read. A null on either side gives null.
                    return Number(first) is double p && bb is not null ? Math.Pow(p, bb.Value) : null;
                }

                case "round":
                {
                    Arity(1, 2);
                    if (Number(first) is not double v)
                    {
                        return null;
                    }

                    // Decimals default to 0 and are clamped to 0..10. Away-from-zero gives
                    // round(2.5) = 3 and round(-2.5) = -3; round(1.2345, 2) gives 1.23.
                    int decimals = args.Length > 1 ? (int)Math.Clamp(Number(args[1].Eval(s)) ?? 0, 0, 10) : 0;
                    return Math.Round(v, decimals, MidpointRounding.AwayFromZero);
                }

                case "clamp":
                {
                    Arity(3, 3);
                    double? x = Number(first);
                    double? lo = Number(args[1].Eval(s));
                    double? hi = Number(args[2].Eval(s));
                    // The bounds may be given in either order: clamp(12, 10, 0) limits to 0..10
                    // and gives 10.
                    return x is null || lo is null || hi is null ? null : Math.Min(Math.Max(x.Value, Math.Min(lo.Value, hi.Value)), Math.Max(lo.Value, hi.Value));
                }

                case "between":
                {
                    Arity(3, 3);
                    double? x = Number(first);
                    double? lo = Number(args[1].Eval(s));
                    double? hi = Number(args[2].Eval(s));
                    // Both bounds are inclusive. The bounds are not reordered as in clamp, so lo >
                    // hi is always false, and a null operand gives false rather than null.
                    return x is not null && lo is not null && hi is not null && x >= lo && x <= hi;
                }

                case "scale":
                    // scale(value, inLo, inHi, outLo, outHi)
                {
                    Arity(5, 5);
                    double? v = Number(first);
                    double? inLo = Number(args[1].Eval(s));
                    double? inHi = Number(args[2].Eval(s));
                    double? outLo = Number(args[3].Eval(s));
                    double? outHi = Number(args[4].Eval(s));
                    // With 4-20 mA to 0-150: 12 gives 0 + (8 * 150 / 16) = 75. Values outside the
                    // input range extrapolate (24 gives 187.5), and a zero-width input range gives
                    // null.
                    return v is null || inLo is null || inHi is null || outLo is null || outHi is null || inHi == inLo
                        ? null
                        : outLo + ((v - inLo) * (outHi - outLo) / (inHi - inLo));
                }

                case "format":
                {
                    Arity(1, 2);
                    if (Number(first) is not double v)
                    {
                        // Non-numeric input is passed through as text, and null shows as "--".
                        return first is null ? "--" : Text(first);
                    }

                    if (args.Length == 1)
                    {
                        return FormatNumber(v);
                    }

                    object? spec = args[1].Eval(s);
                    // Text longer than two characters, or text containing a non-digit, is a .NET
                    // format pattern such as '0.00'. Short digit-only text such as '2', or a
                    // number, counts as a decimals count. Empty text falls through too: it has no
                    // number, so it becomes 0 decimals.
                    if (spec is string pattern && (pattern.Length > 2 || !pattern.All(char.IsDigit)))
                    {
                        return v.ToString(pattern, CultureInfo.InvariantCulture);
                    }

                    // format(3.14159, 2) becomes "F2" and gives "3.14"; the count is clamped to
                    // 0..10.
                    int decimals = (int)Math.Clamp(Number(spec) ?? 0, 0, 10);
                    return v.ToString("F" + decimals, CultureInfo.InvariantCulture);
                }

                case "state":
                {
                    Arity(2, 2);
                    double? i = Number(first);
                    if (i is null)
                    {
                        return null;
                    }

                    string[] names = Text(args[1].Eval(s)).Split(',');
                    int ix = (int)Math.Round(i.Value);
                    // state(1, 'STOP,RUN,FAULT') gives "RUN". The index is rounded (1.6 gives 2),
                    // and an index outside the list comes back as its own text: state(5, …) gives
                    // "5".
                    return ix >= 0 && ix < names.Length ? names[ix].Trim() : ix.ToString(CultureInfo.InvariantCulture);
                }

                case "map":
                {
                    Arity(3, 1 + (2 * 64));
                    // Keys sit at odd positions and values after them. Keys are evaluated in order
                    // until one matches, and only the matching value is evaluated.
                    for (int i = 1; i + 1 < args.Length; i += 2)
                    {
                        object? key = args[i].Eval(s);
                        if (AreEqual(first, key))
                        {
                            return args[i + 1].Eval(s);
                        }
                    }

                    // An even argument count means a trailing fallback. map(7, 1, 'RUN', 2,
                    // 'FAULT', 'STOP') has six arguments, matches no key, and returns 'STOP';
                    // without the fallback it returns null.
                    return args.Length % 2 == 0 ? args[^1].Eval(s) : null;
                }

                case "choose":
                {
                    Arity(2, 64);
                    double? ix = Number(first);
                    if (ix is null)
                    {
                        return null;
                    }

                    // The index is zero-based over the values after the selector, hence the +1:
                    // choose(0, 'a', 'b') gives 'a', and choose(2, 'a', 'b') is out of range and
                    // gives null.
                    int i = (int)Math.Round(ix.Value) + 1;
                    return i >= 1 && i < args.Length ? args[i].Eval(s) : null;
                }

                case "bit":
                {
                    Arity(2, 2);
                    double? x = Number(first);
                    double? n = Number(args[1].Eval(s));
                    // x is truncated to a long and shifted right. bit(5, 2) is true and bit(5, 1)
                    // is false. A bit number outside 0..62 or a missing value gives null.
                    return x is not null && n is >= 0 and <= 62 ? (((long)Math.Truncate(x.Value) >> (int)n.Value) & 1) == 1 : null;
                }

                case "tag":
                {
                    Arity(1, 1);
                    // The computed name is used as written, with no $ substitution. Parameters
                    // must already be resolved in the argument, as in tag($equip + '_RUN').
                    string reference = Text(first);
                    return s.TryTag(reference, out double v) ? (object)v : null;
                }
                case "quality":
                    Arity(1, 1); return s.Quality(Text(first));
                case "isgood":
                    // The comparison is exact and case-sensitive against "Good".
                    Arity(1, 1); return s.Quality(Text(first)) == "Good";
                case "isnull":
                    // NaN counts as no value here, as well as null.
                    Arity(1, 1); return first is null || (first is double d && double.IsNaN(d));
                case "str":
                    Arity(1, 1); return Text(first);
                case "num":
                    Arity(1, 1); return Number(first);
                case "len":
                    // The length is returned as a double so that it works in arithmetic and
                    // comparisons.
                    Arity(1, 1); return (double)Text(first).Length;
                case "upper":
                    Arity(1, 1); return Text(first).ToUpperInvariant();
                case "lower":
                    Arity(1, 1); return Text(first).ToLowerInvariant();
                case "trim":
                    Arity(1, 1); return Text(first).Trim();
                case "contains":
                    // contains ignores case, while replace below is ordinal and case-sensitive.
                    Arity(2, 2); return Text(first).Contains(Text(args[1].Eval(s)), StringComparison.OrdinalIgnoreCase);
                case "replace":
                    Arity(3, 3); return Text(first).Replace(Text(args[1].Eval(s)), Text(args[2].Eval(s)), StringComparison.Ordinal);
                case "substr":
                {
                    Arity(2, 3);
                    string text = Text(first);
                    // Start and length are both clamped into the text, so substr('ABCDEF', 2, 10)
                    // gives "CDEF" and substr('ABC', 5) gives "".
                    int start = (int)Math.Clamp(Number(args[1].Eval(s)) ?? 0, 0, text.Length);
                    int length = args.Length > 2 ? (int)Math.Clamp(Number(args[2].Eval(s)) ?? 0, 0, text.Length - start) : text.Length - start;
                    return text.Substring(start, length);
                }

                case "concat":
                {
                    // concat has no arity check; concat() gives "" and null arguments add nothing.
                    StringBuilder sb = new();
                    foreach (Node arg in args)
                    {
                        sb.Append(Text(arg.Eval(s)));
                    }

                    return sb.ToString();
                }

                case "now":
                {
                    Arity(0, 1);
                    string pattern = args.Length == 1 ? Text(first) : "HH:mm:ss";
                    // A pattern .NET rejects becomes ExprException, so TryEval returns its
                    // fallback instead of failing.
                    try
                    {
                        return s.Now.ToString(pattern, CultureInfo.InvariantCulture);
                    }
                    catch (FormatException)
                    {
                        throw new ExprException($"Invalid time pattern '{pattern}'", pos);
                    }
                }

                case "blink":
                {
                    // A toggle that alternates on the clock; used with attention rules and
                    // custom-page markers to draw the eye of the operator. The period is
                    // optional and never allowed below 200 ms.
                    Arity(0, 1);
                    double period = args.Length == 1 ? Math.Max(200, Number(first) ?? 1000) : 1000;
                    TimeSpan t = s.Now.TimeOfDay;
                    // The wave is taken from the time of day, so every marker that reads the same
                    // clock blinks in phase. With 1000 ms, at 12:00:00.300 the value 300 < 500
                    // gives true, and from .500 it is false.
                    return t.TotalMilliseconds % period < (period / 2);
                }

                default:
                    // The name is checked only when evaluated, so a misspelt function parses and
                    // is cached, then throws on each evaluation.
                    throw new ExprException($"Unknown function '{name}'", pos);
            }
        }

        /// <summary>
        /// The first numeric argument seeds r, and each later one is folded in. One non-numeric
        /// argument makes the whole result null.
        /// </summary>
        private object? Fold(IExprScope s, Func<double, double, double> f)
        {
            Arity(1, 64);
            double? r = null;
            foreach (Node arg in args)
            {
                if (Number(arg.Eval(s)) is not double v)
                {
                    return null;
                }

                r = r is null ? v : f(r.Value, v);
            }

            return r;
        }

        private static object? Num(object? v, Func<double, double> f) => Number(v) is double d ? f(d) : null;

        private void Arity(int min, int max)
        {
            if (args.Length < min || args.Length > max)
            {
                // This builds messages such as "abs() takes 1 argument" or "round() takes 1 to 2
                // arguments".
                string range = min == max ? $"{min} argument{(min == 1 ? "" : "s")}" : $"{min} to {max} arguments";
                throw new ExprException($"{name}() takes {range}", pos);
            }
        }
    }

    // ----- Parser ------------------------------------------------------------

    private sealed class Parser
    {
        /// <summary>
        /// The whole source is lexed up front in the constructor, so lexical errors are raised
        /// before parsing begins.
        /// </summary>
        private readonly List<Tok> _toks;
        private readonly string _src;
        /// <summary>
        /// _i is the read cursor into _toks. The trailing End token is never consumed past by Peek,
        /// so lookahead stays within the list.
        /// </summary>
        private int _i;

        public Parser(string src)
        {
            // A null source is treated like empty text and produces the "Empty expression" error.
            _src = src ?? string.Empty;
            _toks = Lex(_src);
        }

        public Node ParseAll()
        {
            // A single token can only be End, which means the text was empty or whitespace.
            if (_toks.Count == 1)
            {
                throw new ExprException("Empty expression", 0);
            }

            // Text left over after a complete expression, as in "1 2", is rejected rather than
            // ignored.
            Node result = ParseExpr(0);
            if (Peek.Kind != T.End)
            {
                throw new ExprException($"Unexpected '{Peek.Text}'", Peek.Pos);
            }

            return result;
        }

        private Tok Peek => _toks[_i];

        private Tok Next() => _toks[_i++];

        /// <summary>
        /// A higher number binds tighter: ?: is loosest and * / % tightest. Tokens that are not
        /// infix operators return -1, which ends the loop in ParseExpr.
        /// </summary>
        private static int Prec(Tok t)
        {
            if (t.Kind == T.Question)
            {
                return 1;
            }

            return t.Kind != T.Op ? -1 : t.Text switch
            {
                "||" => 2,
                "&&" => 3,
                "==" or "!=" => 4,
                "<" or ">" or "<=" or ">=" => 5,
                "+" or "-" => 6,
                "*" or "/" or "%" => 7,
                _ => -1
            };
        }

        private Node ParseExpr(int minPrec)
        {
            Node left = ParseUnary();
            while (true)
            {
                Tok t = Peek;
                int p = Prec(t);
                // Precedence climbing: an operator binding looser than minPrec is left for a
                // caller further up the recursion.
                if (p < 0 || p < minPrec)
                {
                    return left;
                }

                Next();
                if (t.Kind == T.Question)
                {
                    // cond ? a : b — right-associative, so a nested conditional lives in the else branch.
                    Node then = ParseExpr(0);
                    Expect(T.Colon, "':' in a ? : conditional");
                    // The else branch is parsed at precedence 1, so a ?: there nests to the right:
                    // a ? b : c ? d : e reads as a ? b : (c ? d : e).
                    Node otherwise = ParseExpr(1);
                    left = new Conditional(left, then, otherwise);
                    continue;
                }

                // Parsing the right side at p + 1 makes operators of equal precedence group left:
                // 1 - 2 - 3 is (1 - 2) - 3. For 1 + 2 * 3, the right side of + takes 2 * 3 because
                // * binds tighter.
                Node right = ParseExpr(p + 1);
                left = t.Text switch
                {
                    "&&" => new Logical(true, left, right),
                    "||" => new Logical(false, left, right),
                    var op => new Binary(op, left, right, t.Pos)
                };
            }
        }

        private Node ParseUnary()
        {
            Tok t = Peek;
            // Prefix operators bind tighter than any binary one and may repeat: not a and b is
            // (not a) and b, and --x is -(-x).
            if (t.Kind == T.Op && t.Text is "!" or "-")
            {
                Next();
                return new Unary(t.Text[0], ParseUnary());
            }

            // A unary plus is dropped and builds no node.
            if (t.Kind == T.Op && t.Text == "+")
            {
                Next();
                return ParseUnary();
            }

            return ParsePrimary();
        }

        private Node ParsePrimary()
        {
            // The token is consumed first, so errors point at the token that does not fit.
            Tok t = Next();
            switch (t.Kind)
            {
                case T.Num:
                    return new Const(t.Number);
                case T.Str:
                    return new Const(t.Text);
                case T.Tag:
                    return new TagRef(t.Text);
                case T.Param:
                    return new ParamRef(t.Text);
                case T.Var:
                    return new VarRef(t.Text);
                case T.LParen:
                    Node inner = ParseExpr(0);
                    Expect(T.RParen, "')'");
                    return inner;
                case T.Ident:
                {
                    // Function and keyword names ignore case, so IF(…), Max(…) and TRUE all work.
                    // Call stores the lowercase name that its switch matches.
                    string id = t.Text.ToLowerInvariant();
                    switch (id)
                    {
                        case "true":
                            return new Const(true);
                        case "false":
                            return new Const(false);
                        case "null":
                            return new Const(null);
                    }

                    // A name must be called: bare words are not tag references (those need {Name}).
                    if (Peek.Kind != T.LParen)
                    {
                        // The doubled braces in the interpolated string print a literal {Name}, so
                        // the message shows the corrected form.
                        throw new ExprException($"Unknown name '{t.Text}'. Tags are written {{{t.Text}}}, parameters ${t.Text}, variables @{t.Text}", t.Pos);
                    }

                    Next();
                    List<Node> args = [];
                    if (Peek.Kind != T.RParen)
                    {
                        // Each comma must be followed by an argument, so f(a,) fails in
                        // ParsePrimary with "Unexpected ')'".
                        do
                        {
                            args.Add(ParseExpr(0));
                        } while (Peek.Kind == T.Comma && Next().Kind == T.Comma);
                    }

                    Expect(T.RParen, $"')' to close {t.Text}(");
                    return new Call(id, [.. args], t.Pos);
                }
                default:
                    // The End token sits at the source length, so "Unexpected end" points just
                    // past the last character.
                    throw new ExprException(t.Kind == T.End ? "Unexpected end of expression" : $"Unexpected '{t.Text}'", t.Pos);
            }
        }

        private void Expect(T kind, string what)
        {
            if (Peek.Kind != kind)
            {
                throw new ExprException($"Expected {what}", Peek.Pos);
            }

            Next();
        }

        /// <summary>
        /// Tokens are built in one left-to-right pass. Whitespace only separates tokens, and each
        /// token records its start index for error positions.
        /// </summary>
        private static List<Tok> Lex(string s)
        {
            List<Tok> toks = [];
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }

                int start = i;
                // A leading '.' followed by a digit starts a number, so .5 is accepted. Digits and
                // dots are gathered together, so 1.2.3 reaches TryParse and is rejected there.
                if (char.IsDigit(c) || (c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
                {
                    while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.'))
                    {
                        i++;
                    }

                    // An exponent is taken only when digits follow. In "2e" the number stops at 2,
                    // and 'e' becomes an identifier that later fails as an unknown name.
                    if (i < s.Length && (s[i] == 'e' || s[i] == 'E'))
                    {
                        int j = i + 1;
                        if (j < s.Length && (s[j] == '+' || s[j] == '-'))
                        {
                            j++;
                        }

                        if (j < s.Length && char.IsDigit(s[j]))
                        {
                            i = j;
                            while (i < s.Length && char.IsDigit(s[i]))
                            {
                                i++;
                            }
                        }
                    }

                    string num = s[start..i];
                    if (!double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                    {
                        throw new ExprException($"Invalid number '{num}'", start);
                    }

                    toks.Add(new Tok(T.Num, num, start, d));
                }
                else if (c is '"' or '\'')
                {
                    StringBuilder sb = new();
                    // Both quote kinds work; inside one, the other needs no escape. \n and \t are
                    // translated, and any other escaped character is kept as written, so \' gives
                    // ' and \\ gives \, the form EscapeString produces.
                    i++;
                    while (true)
                    {
                        if (i >= s.Length)
                        {
                            throw new ExprException("Unterminated text: missing closing quote", start);
                        }

                        char ch = s[i++];
                        if (ch == c)
                        {
                            break;
                        }

                        // A backslash as the last character is kept as text, and the next check
                        // then reports the missing closing quote.
                        if (ch == '\\' && i < s.Length)
                        {
                            char esc = s[i++];
                            sb.Append(esc switch { 'n' => '\n', 't' => '\t', var other => other });
                            continue;
                        }

                        sb.Append(ch);
                    }

                    toks.Add(new Tok(T.Str, sb.ToString(), start));
                }
                else if (c == '{')
                {
                    // Braces do not nest; the name runs to the first '}'. It may contain spaces or
                    // "$param", and a '$' makes the TagRef templated.
                    int end = s.IndexOf('}', i + 1);
                    if (end < 0)
                    {
                        throw new ExprException("Missing '}' after tag name", start);
                    }

                    string name = s[(i + 1)..end].Trim();
                    if (name.Length == 0)
                    {
                        throw new ExprException("Empty tag name {}", start);
                    }

                    toks.Add(new Tok(T.Tag, name, start));
                    i = end + 1;
                }
                else if (c == '$' || c == '@')
                {
                    // $parameter and @variable references.
                    i++;
                    // The sigil must be followed by a letter or underscore; the name itself is
                    // stored without the sigil.
                    if (i >= s.Length || !IsIdentStart(s[i]))
                    {
                        throw new ExprException(c == '$' ? "Expected a parameter name after $" : "Expected a variable name after @", start);
                    }

                    while (i < s.Length && IsIdentPart(s[i]))
                    {
                        i++;
                    }

                    toks.Add(new Tok(c == '$' ? T.Param : T.Var, s[(start + 1)..i], start));
                }
                else if (IsIdentStart(c))
                {
                    while (i < s.Length && IsIdentPart(s[i]))
                    {
                        i++;
                    }

                    string word = s[start..i];
                    // and/or/not in any case become the symbolic operators, so these three words
                    // can never name a function.
                    switch (word.ToLowerInvariant())
                    {
                        case "and":
                            toks.Add(new Tok(T.Op, "&&", start));
                            continue;
                        case "or":
                            toks.Add(new Tok(T.Op, "||", start));
                            continue;
                        case "not":
                            toks.Add(new Tok(T.Op, "!", start));
                            continue;
                    }

                    toks.Add(new Tok(T.Ident, word, start));
                }
                else
                {
                    // Two-character operators are matched before single ones, so "<=" is not read
                    // as "<" followed by "=".
                    string two = i + 1 < s.Length ? s.Substring(i, 2) : string.Empty;
                    if (two is "==" or "!=" or "<=" or ">=" or "&&" or "||")
                    {
                        toks.Add(new Tok(T.Op, two, start));
                        i += 2;
                        // Accept a tolerant '===' / '!=='
                        if (two is "==" or "!=" && i < s.Length && s[i] == '=')
                        {
                            i++;
                        }

                        continue;
                    }

                    // The character is consumed before the switch, so each case only adds its
                    // token.
                    i++;
                    switch (c)
                    {
                        case '+' or '-' or '*' or '/' or '%' or '<' or '>' or '!':
                            toks.Add(new Tok(T.Op, c.ToString(), start));
                            break;
                        case '(':
                            toks.Add(new Tok(T.LParen, "(", start));
                            break;
                        case ')':
                            toks.Add(new Tok(T.RParen, ")", start));
                            break;
                        case ',':
                            toks.Add(new Tok(T.Comma, ",", start));
                            break;
                        case '?':
                            toks.Add(new Tok(T.Question, "?", start));
                            break;
                        case ':':
                            toks.Add(new Tok(T.Colon, ":", start));
                            break;
                        // A lone '=' is not an operator. It gets its own message because it is
                        // usually meant as a comparison.
                        case '=':
                            throw new ExprException("Use == to compare", start);
                        default:
                            throw new ExprException($"Unexpected character '{c}'", start);
                    }
                }
            }

            // Every token list ends with exactly one End token, which ParseAll and Peek rely on.
            toks.Add(new Tok(T.End, "end", s.Length));
            return toks;
        }
    }
}
