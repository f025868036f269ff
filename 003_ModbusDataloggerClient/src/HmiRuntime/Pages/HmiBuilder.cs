/*
 * Editor logic for HMI screens, split out of a Blazor component. It lets a widget's properties be
 * driven by expression bindings, offering a default stub or a named template per property, and it
 * can copy alarm limits from the server's alarm rules. It keeps the optional Bindings, Events and
 * Params dictionaries null whenever they are empty. Embedded screens load lazily through a cache
 * that re-renders the component when a fetch finishes. The canvas preview uses either static
 * guesses or the runtime's HmiBinder on live data. A problem list is rebuilt only when the
 * screen's serialized JSON changes. Each editing method calls Snapshot before it changes a widget.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ModbusDatalogger.Client.Services;
using ModbusDatalogger.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace ModbusDatalogger.Client.Pages
{
    public partial class HmiBuilder : ComponentBase, IAsyncDisposable
    {
        // =================================================================
        // Binding: a widget MAY carry Bindings (property -> Expr text).
        //   Bindings is optional and defaults null. When a widget has no
        //   Bindings it behaves EXACTLY as before (HmiBinder reads the
        //   fixed fields). When present, the expression OWNS that
        //   property and overrides the fixed behaviour.
        // =================================================================

        private void AddBinding(HmiWidget w, string prop)
        {
            // _pickKey is incremented before the empty-property check, so it changes even when no
            // property was picked and nothing else happens.
            _pickKey++;
            if (string.IsNullOrEmpty(prop)) return;
            Snapshot();
            // Bindings is created lazily, so a widget that never binds anything keeps it null; an
            // existing expression for the same property is overwritten by the stub.
            w.Bindings ??= new Dictionary<string, string>();
            w.Bindings[prop] = DefaultExpr(prop, w);
        }

        private void SetBinding(HmiWidget w, string prop, string expr)
        {
            // A null expression is stored as an empty string rather than removing the binding, and
            // Problems then reports it as an empty-binding warning.
            Snapshot();
            w.Bindings ??= new Dictionary<string, string>();
            w.Bindings[prop] = expr ?? "";
        }

        private void RemoveBinding(HmiWidget w, string prop)
        {
            // A widget with no Bindings returns before Snapshot, but one whose Bindings lacks this
            // property still takes a Snapshot and removes nothing.
            if (w.Bindings == null) return;
            Snapshot();
            w.Bindings.Remove(prop);
            if (w.Bindings.Count == 0) w.Bindings = null;   // back to plain behaviour
        }

        /// <summary>The widget's tag, or a visible placeholder so the
        /// stub expression is complete and visibly needs attention.</summary>
        private static string T(HmiWidget w)
            => string.IsNullOrEmpty(w.Tag) ? "{TAG}" : "{" + w.Tag + "}";

        /// <summary>Stub text, tuned to the property being bound and the
        /// widget's own AlarmHigh threshold where it has one.</summary>
        private static string DefaultExpr(string prop, HmiWidget w) => prop switch
        {
            "visible"     => $"{T(w)} > 0",
            "color"       => $"{T(w)} ? '#E6E7E9' : '#5E6268'",
            "bgColor"     => $"{T(w)} ? '#3A3C40' : ''",
            "borderColor" => $"{T(w)} ? '#3A3C40' : ''",
            "blink"       => $"{T(w)} > {(w.AlarmHigh ?? w.Max).ToString(CultureInfo.InvariantCulture)}",
            "label"       => $"'{(string.IsNullOrEmpty(w.Label) ? "Label" : w.Label)}'",
            "value"       => T(w),
            "opacity"     => $"{T(w)} ? 1 : 0.4",
            "rotation"    => $"scale({T(w)}, {w.Min.ToString(CultureInfo.InvariantCulture)}, "
                             + $"{w.Max.ToString(CultureInfo.InvariantCulture)}, 0, 90)",
            "tooltip"     => $"'{(string.IsNullOrEmpty(w.Tag) ? "TAG" : w.Tag)} = ' + format({T(w)}, 1)",
            _             => T(w),
        };

        /// <summary>Named templates per property. They are starting points,
        /// not fixtures: every threshold is editable the moment it is
        /// inserted.</summary>
        private static IEnumerable<(string Key, string Title, string Expr)> Templates(string prop, HmiWidget w)
        {
            // The placeholder tag is computed once. Because the method yields lazily,
            // ApplyTemplate's FirstOrDefault stops at the first matching key, and a property
            // without a case yields no templates at all.
            string tag = T(w);
            switch (prop)
            {
                case "visible":
                    // Visibility templates: a positive value, an equality test written with the
                    // '?=' operator against 1, and a negated tag for lost communications.
                    yield return ("status",  "Status is good",        tag + " > 0");
                    yield return ("running", "Running",               tag + " ?= 1");
                    yield return ("offline", "Communications lost",   "!" + tag);
                    break;
                case "blink":
                    yield return ("active",   "Alarm is active",      tag + " ?= 1");
                    // The threshold falls back from AlarmHigh to Max; with AlarmHigh null and Max
                    // 100, tag "PT101" gives "{PT101} > 100", and InvariantCulture keeps a decimal
                    // such as 2.5 from being written as "2,5".
                    yield return ("hi",       "High limit exceeded",  tag + " > " + (w.AlarmHigh ?? w.Max).ToString(CultureInfo.InvariantCulture));
                    // This template checks WarnHigh first, then AlarmHigh, then Max, so with
                    // WarnHigh null and AlarmHigh 80 it produces the same "> 80" as the "hi"
                    // template.
                    yield return ("hihi",     "High‑High limit",      tag + " > " + (w.WarnHigh ?? w.AlarmHigh ?? w.Max).ToString(CultureInfo.InvariantCulture));
                    break;
                case "color":
                    yield return ("ifTag",    "Colour follows value", tag + " ? '#E6E7E9' : '#5E6268'");
                    // Here the tag is passed as a quoted, escaped string to quality() and value()
                    // instead of the braced form; a null Tag falls back to the literal name
                    // TAG.MEAS.
                    yield return ("staleOff", "Grey out when a high non‑good quality status",    "quality('" + ModbusDatalogger.Contracts.Expr.EscapeString(w.Tag ?? "TAG.MEAS") + "') >= 64 ? '#5E6268' : value('" + ModbusDatalogger.Contracts.Expr.EscapeString(w.Tag ?? "TAG.MEAS") + "')");
                    break;
                case "bgColor":
                case "borderColor":
                    yield return ("ifTag",    "Alarm state",          tag + " ? '#3A3C40' : ''");
                    // An empty-string literal gives no accent colour.
                    yield return ("none",     "No accent",            "''");
                    break;
                case "value":
                    yield return ("plain",    "Plain value",          tag);
                    yield return ("absolute", "Absolute value",       "abs(" + tag + ")");
                    // The clamp bounds come from the widget's display range; Min 0 and Max 10 give
                    // "clamp({PT101}, 0, 10)".
                    yield return ("clamped",  "Clamped to display range", "clamp(" + tag + ", " + w.Min.ToString(CultureInfo.InvariantCulture) + ", " + w.Max.ToString(CultureInfo.InvariantCulture) + ")");
                    break;
                case "label":
                    yield return ("plain",    "Plain label",          "'" + (string.IsNullOrEmpty(w.Label) ? "Label" : w.Label) + "'");
                    // The label template reads the 'Quantity' metadata field for the tag through
                    // meta().
                    yield return ("from",     "Quantity from metadata","meta('" + ModbusDatalogger.Contracts.Expr.EscapeString(tag) + "', 'Quantity')");
                    break;
                case "tooltip":
                    yield return ("tagValue", "Tag and value",        "'" + (string.IsNullOrEmpty(w.Tag) ? "TAG" : w.Tag) + " = ' + format(" + tag + ", 1)");
                    // The tooltip template reads the tag's 'Description' metadata field through
                    // meta(); a null Tag falls back to the braced placeholder text.
                    yield return ("describe", "Tag plus its Description","meta('" + ModbusDatalogger.Contracts.Expr.EscapeString(w.Tag ?? tag) + "', 'Description')");
                    break;
                case "opacity":
                    yield return ("dim",      "Dim when not good",    tag + " ? 1 : 0.4");
                    break;
                case "rotation":
                    // The template maps the display range linearly onto 0 to 90 degrees using the
                    // same scale() form as the rotation stub.
                    yield return ("scale",    "Map the range to 0–90°", "scale(" + tag + ", " + w.Min.ToString(CultureInfo.InvariantCulture) + ", " + w.Max.ToString(CultureInfo.InvariantCulture) + ", 0, 90)");
                    break;
            }
        }

        private void ApplyTemplate(HmiWidget w, string prop, string key)
        {
            // As in AddBinding, the counter changes even when the selection is empty.
            _pickKey++;
            if (string.IsNullOrEmpty(key)) return;
            // When no key matches, FirstOrDefault returns the default tuple, whose Expr is null;
            // that null is how the next line detects a miss.
            var t = Templates(prop, w).FirstOrDefault(x => x.Key == key);
            if (t.Expr == null) return;
            // SetBinding takes the Snapshot and replaces any existing expression for this
            // property.
            SetBinding(w, prop, t.Expr);
        }

        private async Task LimitsFromAlarmRules(HmiWidget w)
        {
            try
            {
                // All alarm rules are fetched, then narrowed on the client to enabled rules whose
                // tag matches the widget's tag, ignoring case.
                var all = await Api.GetAlarmRulesAsync();
                var rules = (all.Data ?? new()).Where(r => r.Enabled
                    && string.Equals(r.Tag, w.Tag, StringComparison.OrdinalIgnoreCase)).ToList();
                // With no matching rule the widget is left untouched and no Snapshot is taken.
                if (rules.Count == 0)
                {
                    Show("No alarm rules on " + w.Tag + ".", false);
                    return;
                }
                Snapshot();
                // ISA‑18.2 priority: High-High outranks High.
                double? hh = RuleLimit(new[] { "HighHigh", "HiHi" }, rules);
                // Each level is looked up under two spellings, the long and the short form.
                double? hi = RuleLimit(new[] { "High", "Hi" }, rules);
                double? ll = RuleLimit(new[] { "LowLow", "LoLo" }, rules);
                double? lo = RuleLimit(new[] { "Low", "Lo" }, rules);
                // If a High-High limit exists it becomes AlarmHigh and the High limit becomes
                // WarnHigh; otherwise High becomes AlarmHigh and WarnHigh is cleared. For example,
                // HH 95 and H 80 give 95 and 80, while H 80 alone gives 80 and null. Levels with
                // no rule overwrite earlier values with null.
                w.AlarmHigh = hh ?? hi;       w.WarnHigh  = hh is null ? null : hi;
                w.AlarmLow  = ll ?? lo;       w.WarnLow   = ll is null ? null : lo;
                Show($"Limits copied from {rules.Count} alarm rule{(rules.Count == 1 ? "" : "s")}.", true);
            }
            catch (Exception ex)
            {
                // Any exception in this method, including a failed fetch, ends up as a failure
                // message instead of propagating.
                Show("Alarm rules could not be read: " + ex.Message, false);
            }
        }

        // =================================================================
        // Events — a widget MAY carry Events (HmiWidget.Events), and a
        // screen MAY carry screen-level Events (HmiScreen.Events). Both
        // default to null. When present, each trigger maps to an ordered
        // action list. Emptied lists are dropped so a missing/empty
        // "Events" stays absent on round-trip.
        // =================================================================

        private static List<HmiAction> EventList(Dictionary<string, List<HmiAction>>? events,
            string trigger, Action<Dictionary<string, List<HmiAction>>> assign)
        {
            // The events parameter is a local copy, so a newly created dictionary has to be handed
            // to assign for the caller to store it on the widget or screen.
            if (events == null) { events = new(); assign(events); }
            // The caller receives the live list and edits it in place. A trigger that is looked up
            // but never filled stays as an empty list until CleanEvents removes it.
            if (!events.TryGetValue(trigger, out var list)) { list = new List<HmiAction>(); events[trigger] = list; }
            return list;
        }

        /// <summary>Drop empty trigger lists and null the dictionary once
        /// empty, so a widget/screen with no real actions round-trips with
        /// its original (optional, absent) "Events" untouched.</summary>
        private void CleanEvents()
        {
            if (Current?.Events == null) return;
            // The keys are copied with ToList first, because removing entries while the dictionary
            // is being enumerated would throw.
            foreach (var k in Current.Events.Where(kv => kv.Value.Count == 0).Select(kv => kv.Key).ToList())
                Current.Events.Remove(k);
            // Setting the dictionary to null keeps an empty Events absent from the saved document.
            if (Current.Events.Count == 0) Current.Events = null;
        }
        private static void CleanWidgetEvents(HmiWidget w)
        {
            if (w.Events == null) return;
            // This is the same cleanup applied to a widget's Events: empty triggers are removed
            // first, and then the dictionary is nulled if nothing is left.
            foreach (var k in w.Events.Where(kv => kv.Value.Count == 0).Select(kv => kv.Key).ToList())
                w.Events.Remove(k);
            if (w.Events.Count == 0) w.Events = null;
        }

        /// <summary>Embedded screens are fetched once and cached. Until the
        /// document has arrived, and for the screen itself, this yields null.</summary>
        private HmiScreen? ResolveDoc(string? name)
        {
            // The name is trimmed and matched against Screens without regard to case.
            if (string.IsNullOrWhiteSpace(name)) return null;
            var hit = Screens.FirstOrDefault(s => string.Equals(s.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
            // A screen that refers to itself resolves to null, so it is never drawn inside its own
            // canvas.
            if (hit is null || hit.Id == Current?.Id) return null;   // unknown, or the screen itself

            // A document is cached only after a successful fetch; failures are not cached, so a
            // later call will try again.
            if (_docCache.TryGetValue(hit.Id, out var cached)) return cached;
            // HashSet.Add returns false while a request for this id is still in flight, which
            // limits each id to one concurrent fetch.
            if (_docLoading.Add(hit.Id))
            {
                // Fire and forget, one request per symbol at a time.
                InvokeAsync(async () =>
                {
                    try
                    {
                        var got = await Api.GetHmiScreenAsync(hit.Id);
                        // A response with Success false or no Data is ignored, so the embed keeps
                        // rendering as a placeholder.
                        if (got.Success && got.Data != null) _docCache[hit.Id] = got.Data;
                    }
                    catch { /* a dangling embed simply stays a placeholder */ }
                    finally { _docLoading.Remove(hit.Id); StateHasChanged(); }
                });
            }
            // The first call for an uncached screen always returns null; the StateHasChanged in
            // finally triggers the re-render that finds the cached document.
            return null;
        }

        /// <summary>The symbol's declared parameters at their defaults,
        /// overridden by every non-empty value the embedding widget passes.</summary>
        private static IReadOnlyDictionary<string, string?> MergeParams(HmiScreen child, Dictionary<string, string?>? instance)
        {
            // Keys ignore case. Declared defaults go in first and non-empty instance values
            // override them: a default equip "P1" stays "P1" for an instance value "", becomes
            // "P2" for "EQUIP" = "P2", and instance keys that were never declared are still added.
            var m = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in child.Params)
                if (!string.IsNullOrWhiteSpace(p.Name)) m[p.Name] = p.Default;
            if (instance != null)
                foreach (var (k, v) in instance)
                    if (!string.IsNullOrEmpty(v)) m[k] = v;
            return m;
        }

        private void SetEmbedTarget(HmiWidget w, string name)
        {
            Snapshot();
            w.Target = name;
            // ResolveDoc returns null for a symbol not yet cached, so the automatic resize only
            // happens when the symbol's document has already been loaded.
            var doc = ResolveDoc(name);
            // An embed still at the 160x160 default takes the symbol's own
            // size — anything the operator has stretched is left alone.
            if (doc != null && w.W == 160 && w.H == 160) { w.W = doc.Width; w.H = doc.Height; }
        }

        private void SetParam(HmiWidget w, string name, string value)
        {
            Snapshot();
            w.Params ??= new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            // A blank value removes the override so MergeParams falls back to the declared
            // default; other values are stored trimmed.
            if (string.IsNullOrWhiteSpace(value)) w.Params.Remove(name);
            else w.Params[name] = value.Trim();
            // The dictionary is nulled when empty, keeping Params absent from the saved document
            // just like Bindings and Events.
            if (w.Params.Count == 0) w.Params = null;
        }

        /// <summary>
        /// The prefix match ignores case: "asset:12" and "ASSET:12" give 12, while "asset:x" and
        /// "img.png" give null.
        /// </summary>
        private static int? AssetIdOf(string src)
            => src.StartsWith("asset:", StringComparison.OrdinalIgnoreCase)
               && int.TryParse(src.AsSpan(6), out var id) ? id : null;

        /// <summary>The declared parameters at their declared defaults —
        /// exactly the scope the runtime itself falls back to, so a tag
        /// written with a parameter reads the same here as live.</summary>
        private IReadOnlyDictionary<string, string> ScreenParamDefaults
            => (Current?.Params ?? new List<HmiParam>())
               .Where(p => !string.IsNullOrWhiteSpace(p.Name))
               .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
               .ToDictionary(g => g.Key, g => g.First().Default, StringComparer.OrdinalIgnoreCase);

        // ----- Live preview on the canvas ---------------------------------
        private IExprScope PreviewScope => new HmiScope(_live, ScreenParamDefaults);

        /// <summary>Off: a static best guess so the screen reads sensibly
        /// without a PLC. On: the SAME HmiBinder.Bind the runtime uses,
        /// fed by the live data.</summary>
        private PreviewR Preview(HmiWidget w)
        {
            if (_liveOn)
            {
                // The parameter defaults are passed here so that tags written with parameters
                // resolve the same way as in the runtime.
                var bw = HmiBinder.Bind(w, _live, ScreenParamDefaults);
                // Bind returns the same instance when no binding applied; anything else is a
                // different widget object.
                var shown = ReferenceEquals(bw.W, w) ? w : bw.W;   // untouched = same reference
                if (!ReferenceEquals(shown, w))
                {
                    // The returned copy's geometry and stacking order are overwritten from the
                    // edited widget, so the canvas places it where the editor has it.
                    shown.X = w.X; shown.Y = w.Y; shown.W = w.W; shown.H = w.H; shown.Z = w.Z;
                }
                // Bind's Visible is inverted here into PreviewR's hidden flag.
                return new PreviewR(shown, bw.Value, bw.Text, bw.Quality, !bw.Visible, bw.Blink);
            }
            // Without live data, a value 62% of the way through the range is shown; Min 0 and Max
            // 100 give 62.
            double v = w.Min + (w.Max - w.Min) * 0.62;
            // On/off equipment types show as 1, the text-like types show no value, and every other
            // type gets the 62% value.
            double? preview = w.Type switch
            {
                "lamp" or "pump" or "valve" or "motor" or "mixer" or "button"
                    or "fan" or "compressor" or "motorvalve" or "conveyor" or "gatevalve" => 1,
                "text" or "clock" or "label" => (double?)null,
                _ => v,
            };
            // The static preview always reports Good quality, is never hidden and never blinks.
            return new PreviewR(w, preview, null, "Good", false, false);
        }

        /// <summary>
        /// Offline, every tag reads 50.
        /// </summary>
        private double? PreviewValueOf(string tag) => _liveOn ? _live.Value(tag) : 50;
        private IReadOnlyList<(DateTime T, double V)> PreviewSeries(string tag, int minutes)
        {
            if (_liveOn)
                return minutes <= 0 ? _live.History.GetValueOrDefault(tag)
                    : HistTrends.Series(tag, minutes);

            // Off: a static-but-plausible shape, seeded by the tag so every
            // trend is different but stable between redraws.
            var now = DateTime.Now;
            // A zero or negative minutes value uses a 2-minute span.
            var span = TimeSpan.FromMinutes(minutes > 0 ? minutes : 2);
            // The phase lies between 0 and 6.6. Because string hash codes are randomized per
            // process in .NET, the shape is stable across redraws but can differ after a restart.
            double phase = Math.Abs(tag.GetHashCode() % 100) / 15.0;
            // Sixty points are spaced evenly from now minus the span up to now, since i/59 reaches
            // 1 at the last point. The two sines keep values roughly between 17 and 83.
            return Enumerable.Range(0, 60)
                             .Select(i => (T: now - span + span * (i / 59.0),
                                           V: 50 + 25 * Math.Sin(i / 7.0 + phase) + 8 * Math.Sin(i / 2.3)))
                             .ToList();
        }
        /// <summary>
        /// The fixed ten-point series never changes between calls.
        /// </summary>
        private static List<double> SampleHistory() => new() { 2, 5, 3, 7, 6, 9, 5, 8, 6, 7 };

        private async Task ToggleLive()
        {
            // The trend history is refreshed only when switching on. A refresh failure is ignored,
            // so the toggle still happens.
            _liveOn = !_liveOn;
            if (_liveOn && Current != null)
            {
                try { await HistTrends.RefreshAsync(Current.Widgets); } catch { }
            }
        }

        /// <summary>
        /// Up to two decimals are shown with a '.' separator, so 3.14159 becomes "3.14" and 2
        /// becomes "2". A missing value shows as empty.
        /// </summary>
        private string FormatLive(string tag)
            => _live.Value(tag) is { } v ? v.ToString("0.##", CultureInfo.InvariantCulture) : "";

        // =================================================================
        // Issues — what would surprise the operator on the TV. Recomputed
        // whenever the screen's JSON changes, so it cannot disagree with
        // the screen it describes.
        // =================================================================
        private List<Problem> Problems()
        {
            // Returning early with no screen leaves the cached list and its key unchanged.
            if (Current == null) return new List<Problem>();
            string json = _lastJson ?? "";
            // The result is memoized against the last serialized JSON, so repeated renders reuse
            // the list until the screen's JSON changes.
            if (json == _problemsFor) return _problems;
            _problemsFor = json;

            var list = new List<Problem>();
            // The set of valid target names ignores case, matching how embeds and navigation
            // targets are looked up.
            var names = Screens.Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // An unsaved or renamed screen is a valid target under its current name.
            if (Current.Id == 0 || Current.Name != Screens.FirstOrDefault(s => s.Id == Current.Id)?.Name)
                names.Add(Current.Name);

            // Tags containing '$' are parameter references and are accepted. An empty tag set
            // accepts every tag, so nothing is flagged before the tag list is known.
            bool KnownTag(string t) => t.IndexOf('$') >= 0 || _tagSet.Count == 0 || _tagSet.Contains(t);

            foreach (var w in Current.Widgets)
            {
                // Distinct ensures a repeated unknown tag produces one error per widget.
                foreach (var tag in HmiBinder.TagsOf(w, null).Distinct(StringComparer.OrdinalIgnoreCase))
                    if (!KnownTag(tag))
                        list.Add(new Problem("error", w, "Unknown tag “" + tag + "”."));

                if (w.Bindings != null)
                {
                    foreach (var (prop, expr) in w.Bindings)
                    {
                        // An empty binding gets a warning and skips validation, so it never also
                        // produces an error.
                        if (string.IsNullOrWhiteSpace(expr))
                        {
                            list.Add(new Problem("warn", w, "Binding “" + prop + "” is empty."));
                            continue;
                        }
                        var err = ModbusDatalogger.Contracts.Expr.Validate(expr);
                        if (err != null)
                            list.Add(new Problem("error", w, "Binding “" + prop + "”: " + err));
                        // A blink binding always adds this informational note, even when its
                        // expression is valid.
                        if (prop == "blink")
                            list.Add(new Problem("info", w, "ISA-101: blinking should only signal unacknowledged alarms."));
                    }
                }

                // The target is trimmed before the lookup, matching ResolveDoc.
                if (w.Type == "embed" && !string.IsNullOrWhiteSpace(w.Target) && !names.Contains(w.Target.Trim()))
                    list.Add(new Problem("error", w, "Embedded view “" + w.Target + "” does not exist."));
                if (w.Type == "embed" && string.IsNullOrWhiteSpace(w.Target))
                    list.Add(new Problem("warn", w, "Embed has no symbol selected."));
                // Navigation targets go through TargetOk, which also accepts anchors, paths,
                // parameters and popups.
                if (w.Type == "navbutton" && !string.IsNullOrWhiteSpace(w.Target) && !TargetOk(w.Target, names))
                    list.Add(new Problem("error", w, "Navigation target “" + w.Target + "” does not exist."));

                // Each action under every trigger is checked with its owning widget.
                if (w.Events != null)
                    foreach (var (_, actions) in w.Events)
                        foreach (var action in actions)
                            CheckAction(list, w, action, names);

                if (IsAlarmColor(w.Color) || IsAlarmColor(w.BgColor))
                    list.Add(new Problem("warn", w, "ISA-101: alarm-priority colour used on a normal element."));

                // A read-only warning needs the tag to be in the catalog; a tag missing from the
                // catalog is left to the unknown-tag check above.
                if ((w.Type is "button" or "setpoint") && !string.IsNullOrEmpty(w.Tag))
                {
                    var item = _catalog.FirstOrDefault(t => string.Equals(t.Name, w.Tag, StringComparison.OrdinalIgnoreCase));
                    if (item is not null && !item.Writable)
                        list.Add(new Problem("warn", w, "“" + w.Tag + "” is read-only in the tag database. The control will be refused."));
                }
            }

            // Screen-level actions are checked with no owning widget.
            if (Current.Events != null)
                foreach (var (_, actions) in Current.Events)
                    foreach (var action in actions)
                        CheckAction(list, null, action, names);

            // The warning fires at 251 widgets and above.
            if (Current.Widgets.Count > 250)
                list.Add(new Problem("warn", null, $"{Current.Widgets.Count} widgets. ISA-101 guidance keeps a display well under ~250 dynamic objects."));
            if (Current.Kind == "symbol" && Current.Params.Count == 0)
                list.Add(new Problem("info", null, "Symbols are most useful with a parameter (e.g. $equip)."));
            // Names that differ only in case count as duplicates.
            foreach (var g in Current.Params.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                list.Add(new Problem("error", null, "Parameter “" + g.Key + "” is declared twice."));

            // OrderBy is stable, so errors come first, then warnings, then everything else, and
            // each group keeps the order it was found in.
            _problems = list.OrderBy(p => p.Severity == "error" ? 0 : p.Severity == "warn" ? 1 : 2).ToList();
            return _problems;
        }

        private static bool TargetOk(string target, HashSet<string> names)
        {
            string t = target.Trim();
            // Targets starting with '#' or '/', or containing a parameter reference, are accepted
            // without looking them up.
            if (t.StartsWith('#') || t.StartsWith('/') || t.Contains('$')) return true;
            // The popup prefix is stripped ignoring case, so "popup:Pump1" is checked as the
            // screen name "Pump1".
            if (t.StartsWith("popup:", StringComparison.OrdinalIgnoreCase)) t = t[6..];
            return names.Contains(t);
        }
    }
}
