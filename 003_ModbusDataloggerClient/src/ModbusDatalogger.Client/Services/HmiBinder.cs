/*
 * Turns a designed HMI widget plus live tag data into a BoundWidget for one render. Bind first
 * substitutes page $parameters into the widget's text fields. It then evaluates each property
 * expression with Expr against an HmiScope and applies the result, either to the returned value,
 * visibility, blink, tooltip and quality, or to a lazily made copy, so Bind never modifies the
 * source widget. WorstQuality folds the qualities of referenced tags into the value's quality, and
 * TagsOf lists every tag a widget reads, with the same substitution.
 */
using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Client.Services;

/// <summary>
/// Computes a widget's visual state from live data and its property expressions (value, visible, blink, colours, geometry…).
/// </summary>
public static class HmiBinder
{
    /// <summary>
    /// The bindable properties - name, label and one-line help.
    /// </summary>
    public static readonly (string Name, string Label, string Help)[] Props =
    {
        ("value",       "Value",      "Number (or text) shown/animated instead of the tag value"),
        ("visible",     "Visible",    "Hide the widget while false"),
        ("label",       "Label / text", "Caption text"),
        ("color",       "Colour",     "Main colour, e.g. {P1_FLT} ? '#D32F2F' : ''"),
        ("bgColor",     "Background", "Fill colour"),
        ("borderColor", "Border",     "Border colour"),
        ("blink",       "Blink",      "Attention blink while true (use for alarms only, ISA-101)"),
        ("opacity",     "Opacity",    "0 … 1"),
        ("rotation",    "Rotation",   "Degrees"),
        ("x",           "X",          "Move horizontally (px)"),
        ("y",           "Y",          "Move vertically (px)"),
        ("w",           "Width",      "px"),
        ("h",           "Height",     "px"),
        ("min",         "Min",        "Scale minimum"),
        ("max",         "Max",        "Scale maximum"),
        ("target",      "Target",     "Navigation / embed target"),
        ("tooltip",     "Tooltip",    "Hover text"),
    };

    /// <summary>A scope over live data and page parameters, for evaluating expressions.</summary>
    public static HmiScope Scope(HmiLiveData data, IReadOnlyDictionary<string, string>? parameters) => new HmiScope(data, parameters);

    /// <summary>
    /// Evaluate the widget's expressions against live data. A failing expression is skipped and the widget keeps its designed state.
    /// </summary>
    public static BoundWidget Bind(HmiWidget src, HmiLiveData data, IReadOnlyDictionary<string, string>? parameters)
    {
        // $param substitution up front (this runs per live update), copy-on-write.
        var w = src;
        // w points at src until the first write, when W() swaps in src.Copy() once and returns it
        // from then on. A widget with no substitutions and no bindings that write it is returned
        // without copying, and reading w always sees the latest state.
        var copied = false;
        HmiWidget W() => copied ? w : (w = src.Copy(), copied = true).Item1;
        if (parameters is { Count: > 0 })
        {
            // Returns null when the text has no '$', which leaves the field alone and avoids a
            // copy; names missing from parameters reach Substitute as null.
            string? Sub(string s) => s.IndexOf('$') >= 0
                ? Expr.Substitute(s, n => parameters.TryGetValue(n, out var v) ? v : null)
                : null;

            if (Sub(src.Tag) is { } t) W().Tag = t;
            if (Sub(src.Label) is { } l) W().Label = l;
            if (Sub(src.Equip) is { } eq) W().Equip = eq;
            if (Sub(src.Target) is { } tg) W().Target = tg;
            if (Sub(src.Pens) is { } pe) W().Pens = pe;
            if (Sub(src.Tooltip) is { } tp) W().Tooltip = tp;
            // Params values are substituted whether or not they contain '$', so any non-empty
            // Params forces a copy.
            if (src.Params is { Count: > 0 }) W().Params = src.Params.ToDictionary(kv => kv.Key, kv => Expr.Substitute(kv.Value, n => parameters.TryGetValue(n, out var v) ? v : null));
        }

        // Read after substitution, so a parameterised tag is looked up under its resolved name.
        double? value = data.Value(w.Tag);
        var quality = data.Quality(w.Tag);
        string? valueText = null;
        var visible = true;
        var blink = false;
        string? tooltip = string.IsNullOrEmpty(w.Tooltip) ? null : w.Tooltip;

        // Bindings come from src, and only the copy's fields are written here. label and text both
        // set Label, so if both exist the one enumerated later wins; unknown property names fall
        // through the switch.
        if (src.Bindings is { Count: > 0 })
        {
            var scope = new HmiScope(data, parameters);
            foreach (var (prop, expr) in src.Bindings)
            {
                if (string.IsNullOrWhiteSpace(expr)) continue;
                object? v;
                try { v = Expr.Eval(expr, scope); }
                catch (ExprException) { continue; }   // transient/unknown-tag error: keep the designed value - the widget stays up

                switch (prop)
                {
                    case "value":
                        // A result such as 'Running' that Number cannot parse is shown as text
                        // with no numeric value, while a numeric string such as '12.5' is
                        // converted by Number.
                        if (v is string s && Expr.Number(s) is null) { valueText = s; value = null; }   // a word, not a number
                        else value = Expr.Number(v);
                        // Quality follows the tags the expression reads; a widget without its own
                        // tag ignores that tag's quality.
                        quality = WorstQuality(expr, data, parameters, quality, string.IsNullOrEmpty(w.Tag));
                        break;
                    case "visible": visible = Expr.Truthy(v); break;
                    case "blink": blink = Expr.Truthy(v); break;
                    case "tooltip": tooltip = Expr.Text(v); break;
                    case "label":
                    case "text":    W().Label = Expr.Text(v); break;
                    case "color":   W().Color = Expr.Text(v); break;
                    case "bgColor": W().BgColor = Expr.Text(v); break;
                    case "borderColor": W().BorderColor = Expr.Text(v); break;
                    case "target":  W().Target = Expr.Text(v); break;
                    // Out-of-range results are clamped, e.g. 1.4 becomes 1 and -0.2 becomes 0;
                    // non-numeric results leave the property unchanged.
                    case "opacity": if (Expr.Number(v) is { } o) W().Opacity = Math.Clamp(o, 0, 1); break;
                    // Math.Round rounds halves to even here, so 44.5 gives 44 and 45.5 gives 46.
                    case "rotation": if (Expr.Number(v) is { } r) W().Rotation = (int)Math.Round(r); break;
                    case "x":       if (Expr.Number(v) is { } x) W().X = x; break;
                    case "y":       if (Expr.Number(v) is { } y) W().Y = y; break;
                    // Width and height have a floor of 1 px, so 0 or -5 becomes 1.
                    case "w":       if (Expr.Number(v) is { } bw) W().W = Math.Max(1, bw); break;
                    case "h":       if (Expr.Number(v) is { } bh) W().H = Math.Max(1, bh); break;
                    case "min":     if (Expr.Number(v) is { } mn) W().Min = mn; break;
                    case "max":     if (Expr.Number(v) is { } mx) W().Max = mx; break;
                }
            }
        }

        return new BoundWidget(w, value, valueText, visible, blink, tooltip, quality);
    }

    /// <summary>The worst quality among the tags an expression references: Bad wins, then Stale.</summary>
    private static string WorstQuality(string expr, HmiLiveData data, IReadOnlyDictionary<string, string>? parameters, string current, bool ignoreWidgetTag)
    {
        // Starts from Good when the widget's own tag is empty, otherwise from its current quality.
        // For example, refs that are Good and Stale give Stale, and the first Bad returns at once.
        var q = ignoreWidgetTag ? "Good" : current;
        Func<string, string?>? p = parameters == null ? null : (string n) => parameters.TryGetValue(n, out var v) ? v : null;
        foreach (var tag in Expr.TagRefs(expr, p))
        {
            var tq = data.Quality(tag);
            if (tq == "Bad") return "Bad";
            if (tq == "Stale") q = "Stale";
        }
        return q;
    }

    /// <summary>Every tag the widget depends on: its tag, its pens and the tags its expressions reference.</summary>
    public static IEnumerable<string> TagsOf(HmiWidget w, IReadOnlyDictionary<string, string>? parameters = null)
    {
        Func<string, string?>? p = parameters == null ? null : (string n) => parameters.TryGetValue(n, out var v) ? v : null;
        string S(string s) => p != null ? Expr.Substitute(s, p) : s;
        // Tag and pens get the same substitution as in Bind, and TagRefs receives the resolver for
        // expressions. The sequence is lazy and repeats are not removed.
        if (!string.IsNullOrWhiteSpace(w.Tag)) yield return S(w.Tag);
        if (!string.IsNullOrWhiteSpace(w.Pens))
            foreach (var t in w.Pens.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) yield return S(t);
        if (w.Bindings != null)
            foreach (var e in w.Bindings.Values)
                foreach (var t in Expr.TagRefs(e, p)) yield return t;   // Expr sees through the expression syntax (quoted strings are not tags)
    }
}
