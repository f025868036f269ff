using System.Text.RegularExpressions;

namespace ModbusDatalogger.Contracts;

/// <summary>What kind of internal (calculated) tag one is.</summary>
public enum InternalTagKind
{
    /// <summary>Stores the value an operator, a script or a formula wrote.</summary>
    Memory,

    /// <summary>An instantaneous value computed from other tags.</summary>
    Expression,

    /// <summary>A running total of a rate expression (flow in m³/h → volume in m³).</summary>
    Totaliser,

    /// <summary>Accumulates seconds while a condition is true.</summary>
    RunHours,

    /// <summary>Counts the false→true transitions of a condition.</summary>
    Count,
}

/// <summary>The parsed definition box of a calculated tag.</summary>
public sealed record InternalTagDefinition(
    InternalTagKind Kind,
    string Expression = "",        // expression / accumulator / condition; empty for memory
    double TimeBaseSeconds = 0,    // totalisers only
    double InitialValue = 0)       // memory only
{
    /// <summary>True for the kinds that integrate over time and therefore keep state across restarts.</summary>
    public bool Stateful => Kind is not InternalTagKind.Memory;

    /// <summary>True for the kinds an operator or a script may write to.</summary>
    public bool Writable => Kind == InternalTagKind.Memory;
}

/// <summary>
/// Definition language of internal tags. Grammar of the definition box:
/// <code>
///   = expression                  → expression
///   total(expression, h|min|s|d)  → totaliser of a rate expression
///   runhours(condition)           → running hours while the condition is true
///   count(condition)              → number of starts (false → true transitions)
///   memory | memory(0)            → value set by operators or scripts
/// </code>
/// Expressions are validated by <see cref="Expr"/>, so references use the same {Tag} syntax.
/// </summary>
public static class InternalTags
{
    static readonly Regex Call = new(
        @"^\s*(total|runhours|count|memory)\s*\((.*)\)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>Worked examples (definition, meaning) for the editor.</summary>
    public static readonly IReadOnlyList<(string Definition, string Meaning)> Examples = new (string, string)[]
    {
        ("= {P1_KW} + {P2_KW}", "Expression: any binding expression; references are {TagName}"),
        ("= {PLANT_KWH} / max({FQ301}, 1)", "Specific energy (kWh/m³)"),
        ("total({FT101}, h)", "Totaliser of a per-hour rate (time base s, min, h or d)"),
        ("runhours({P101_RUN})", "Running hours while the condition is true"),
        ("count({P101_RUN})", "Number of starts (false → true transitions)"),
        ("memory(0)", "Value set by operators or scripts; kept across restarts"),
    };

    /// <summary>Parses a definition box text.</summary>
    public static bool TryParse(string? text, out InternalTagDefinition? def, out string? error)
    {
        def = null; error = null;
        var t = (text ?? "").Trim();
        if (t.Length == 0) { error = "Enter a definition, e.g. = {P1_KW} + {P2_KW}, total({FT101}, h), runhours({P101_RUN}) or memory."; return false; }
        if (t.Length > 300) { error = "Definitions are at most 300 characters."; return false; }

        if (t.Equals("memory", StringComparison.OrdinalIgnoreCase))
        { def = new InternalTagDefinition(InternalTagKind.Memory); return true; }

        if (t.StartsWith('='))
        {
            var e = t[1..].Trim();
            var v = Expr.Validate(e);
            if (v is not null) { error = "Expression: " + v; return false; }
            if (Expr.TagRefs(e).Count == 0) { error = "The expression does not reference any tag ({TagName}). Use memory(…) for a constant."; return false; }
            def = new InternalTagDefinition(InternalTagKind.Expression, e);
            return true;
        }

        var m = Call.Match(t);
        if (!m.Success)
        { error = "Start with = for an expression, or use total(…), runhours(…), count(…) or memory(…)."; return false; }

        var fn = m.Groups[1].Value.ToLowerInvariant();
        var arg = m.Groups[2].Value.Trim();

        switch (fn)
        {
            case "memory":
                if (arg.Length == 0) { def = new InternalTagDefinition(InternalTagKind.Memory); return true; }
                if (!double.TryParse(arg, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var init))
                { error = "memory(…) takes an initial number, e.g. memory(0)."; return false; }
                def = new InternalTagDefinition(InternalTagKind.Memory, InitialValue: init);
                return true;

            case "total":
                var comma = LastTopLevelComma(arg);
                var expr = comma < 0 ? arg : arg[..comma].Trim();
                var unit = comma < 0 ? "h" : arg[(comma + 1)..].Trim().ToLowerInvariant();
                var per = unit switch { "sec" or "s" => 1, "min" or "m" => 60, "hr" or "hour" or "h" => 3600, "day" or "d" => 86400, _ => -1 };
                if (per < 0) { error = "Time base must be s, min, h or d, e.g. total({FT101}, h) for a flow in m³/h."; return false; }
                var v2 = Expr.Validate(expr);
                if (v2 is not null) { error = "Expression: " + v2; return false; }
                def = new InternalTagDefinition(InternalTagKind.Totaliser, expr, per);
                return true;

            default: // runhours | count
                var v3 = Expr.Validate(arg);
                if (v3 is not null) { error = "Expression: " + v3; return false; }
                def = new InternalTagDefinition(fn == "runhours" ? InternalTagKind.RunHours : InternalTagKind.Count, arg);
                return true;
        }
    }

    /// <summary>The {Tag} references inside the box (memory boxes have none).</summary>
    public static IReadOnlyCollection<string> References(string? text) =>
        TryParse(text, out var d, out _) && d!.Expression.Length > 0 ? Expr.TagRefs(d.Expression) : Array.Empty<string>();

    /// <summary>Renames tag references {Old} → {New} (tag rename propagation).</summary>
    public static string Rename(string text, IReadOnlyDictionary<string, string> renames) =>
        Regex.Replace(text, @"\{\s*([^{}$@]+?)\s*\}",
            m => renames.TryGetValue(m.Groups[1].Value, out var n) ? "{" + n + "}" : m.Value);

    /// <summary>Last comma at bracket depth zero, outside strings (splits "expr, unit").</summary>
    static int LastTopLevelComma(string s)
    {
        int depth = 0, pos = -1; char quote = '\0';
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (quote != '\0') { if (c == quote) quote = '\0'; continue; }
            if (c == '"' || c == '\'') { quote = c; continue; }
            if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}') depth--;
            else if (c == ',' && depth == 0) pos = i;
        }
        return pos;
    }
}
