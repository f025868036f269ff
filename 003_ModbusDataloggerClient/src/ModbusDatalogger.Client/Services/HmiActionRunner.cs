/*
 * Carries out HMI action lists, both the ones authored on a screen (RunAsync) and the ones a
 * server script returns (ApplyAsync, reached through RunScriptAsync). Writes and toggles are
 * collected in a pending batch, while setvar changes the host's Data.Vars at once. Before any
 * other action, and at the end of the list, FlushAsync sends the batch through the host's control
 * check and confirm dialog. When that returns false, the rest of the list is dropped. A depth
 * counter stops RunAsync once three calls are already in progress.
 */
using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Client.Services;

/// <summary>Runs an authored action list. Stateless apart from a re-entrancy guard.</summary>
public sealed class HmiActionRunner
{
    private readonly ApiClient _api;
    private readonly IHmiActionHost _host;
    /// <summary>
    /// Counts the RunAsync calls in progress on this runner. It goes up on entry and comes down in
    /// a finally block, so an exception still restores it.
    /// </summary>
    private int _depth;

    public HmiActionRunner(ApiClient api, IHmiActionHost host)
    {
        _api = api;
        _host = host;
    }

    /// <summary>Whether a trigger has anything to do, so callers can skip the work of entering it.</summary>
    public static bool HasActions(Dictionary<string, List<HmiAction>>? events, string trigger)
        => events is not null && events.TryGetValue(trigger, out var actions) && actions.Count > 0;

    /// <summary>Run a list of actions in order. Writes before the first non-write are submitted together.</summary>
    public async Task RunAsync(IReadOnlyList<HmiAction> actions, HmiActionContext ctx)
    {
        // Calls at depth 0, 1 and 2 go ahead. A call made while three are already running returns
        // without doing anything.
        if (actions is null || actions.Count == 0 || _depth > 2) return;
        _depth++;
        try
        {
            var writes = new List<PendingWrite>();
            for (var i = 0; i < actions.Count; i++)
            {
                var a = actions[i];
                // A null type becomes "" and case is ignored, so "Write" matches "write". An
                // unknown type is not caught here: it still flushes the pending writes and then
                // matches no case.
                var type = (a.Type ?? "").ToLowerInvariant();

                if (type is "write" or "toggle")
                {
                    var write = BuildWrite(a, type, ctx);
                    // The whole list stops here, and writes collected earlier are dropped without
                    // ever being submitted.
                    if (write is null) { _host.Notify($"Write skipped: '{a.Target}' has no value to write.", "warn"); return; }
                    writes.Add(write);
                    continue;
                }

                if (type == "setvar")
                {
                    // setvar is not batched, so a later write expression in the same list already
                    // sees the new value. It also takes effect before the earlier pending writes
                    // are confirmed.
                    SetVar(Sub(a.Target, ctx), Eval(a.Value, ctx));
                    continue;
                }

                // Anything below changes screens or leaves the page, so the writes collected so far
                // are submitted first, in order.
                if (!await FlushAsync(writes, ctx)) return;

                switch (type)
                {
                    case "navigate":
                        await _host.NavigateAsync(Sub(a.Target, ctx), SubParams(a.Params, ctx));
                        break;
                    case "popup":
                        await _host.PopupAsync(Sub(a.Target, ctx), SubParams(a.Params, ctx));
                        break;
                    case "closepopup":
                        // A blank target is passed as null rather than as "".
                        await _host.ClosePopupAsync(string.IsNullOrWhiteSpace(a.Target) ? null : Sub(a.Target, ctx));
                        break;
                    case "back":
                        await _host.BackAsync();
                        break;
                    case "faceplate":
                        await _host.FaceplateAsync(Sub(a.Target, ctx), Sub(a.Value, ctx));
                        break;
                    case "trend":
                        // Value holds a comma-separated tag list. For example, "T1, T2,,T3"
                        // becomes T1, T2 and T3.
                        await _host.TrendAsync(SplitTags(Sub(a.Value, ctx)));
                        break;
                    case "url":
                        _host.OpenUrl(Sub(a.Target, ctx));
                        break;
                    case "script":
                        // The script runs on the server; its outcome is awaited before the actions
                        // that follow it run, and a failure stops the list.
                        if (!await RunScriptAsync(ctx, i)) return;
                        break;
                }
            }
            // Any writes left at the end go out here. The result is not needed because no action
            // follows.
            await FlushAsync(writes, ctx);
        }
        finally
        {
            _depth--;
        }
    }

    /// <summary>
    /// Returns null when the tag is blank after substitution, or when a write has no finite number.
    /// A toggle reads the live value and writes its opposite: 0.7 gives 0, 0.2 gives 1, and a
    /// missing value also gives 1.
    /// </summary>
    private PendingWrite? BuildWrite(HmiAction a, string type, HmiActionContext ctx)
    {
        var tag = Sub(a.Target, ctx);
        if (string.IsNullOrWhiteSpace(tag)) return null;

        if (type == "toggle")
        {
            var current = _host.Data.Value(tag);
            return new PendingWrite(tag, current is >= 0.5 ? 0 : 1);
        }

        var num = Expr.Number(Eval(a.Value, ctx));
        // NaN and infinities count as having no value, so the caller skips the write.
        return num is double v && !double.IsNaN(v) && !double.IsInfinity(v) ? new PendingWrite(tag, v) : null;
    }

    private async Task<bool> FlushAsync(List<PendingWrite> writes, HmiActionContext ctx)
    {
        // An empty batch returns true without checking CanControl, so read-only users can still
        // navigate.
        if (writes.Count == 0) return true;
        // The batch is copied and the list cleared before the permission check. A refused or
        // cancelled batch is therefore dropped, not retried at the next flush.
        var batch = writes.ToList();
        writes.Clear();

        if (!_host.CanControl)
        {
            _host.Notify("Your account can view but not operate. The command was not sent.", "warn");
            return false;
        }
        return await _host.ConfirmWritesAsync(batch, ctx.Source);
    }

    /// <summary>
    /// Asks the server to run the script behind this element, trigger and action index, and sends
    /// copies of the screen parameters and the current variables. A thrown exception, an
    /// unsuccessful response or a script error each lead to a notification and false, which stops
    /// the calling list.
    /// </summary>
    private async Task<bool> RunScriptAsync(HmiActionContext ctx, int actionIndex)
    {
        ApiResponse<ScriptRunResult> res;
        try
        {
            res = await _api.RunUiScriptAsync(new UiScriptRunRequest
            {
                DocType = ctx.DocType,
                DocId = ctx.DocId,
                ElementId = ctx.ElementId,
                Trigger = ctx.Trigger,
                ActionIndex = actionIndex,
                Params = ctx.Params?.ToDictionary(kv => kv.Key, kv => kv.Value) ?? new Dictionary<string, string>(),
                Vars = _host.Data.Vars.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase),
            });
        }
        catch (Exception ex) { _host.Notify($"Script could not run: {ex.Message}", "error"); return false; }

        if (!res.Success || res.Data is null) { _host.Notify(res.Message ?? "Script could not run.", "error"); return false; }
        var run = res.Data;
        if (!run.Ok) { _host.Notify($"Script error: {run.Error}", "error"); return false; }

        // On success, the result is whatever carrying out the returned actions yields.
        return await ApplyAsync(run.Actions, ctx);
    }

    /// <summary>
    /// Carry out the actions a server script produced. Writes are collected and go through the same
    /// confirm dialog as authored ones, before any action that changes screens and at the end.
    /// </summary>
    public async Task<bool> ApplyAsync(IEnumerable<ScriptAction> actions, HmiActionContext ctx)
    {
        // Same batching rules as RunAsync, but with no placeholder substitution. A malformed write
        // or setvar is skipped silently rather than stopping the list, and "scene" is only handled
        // here.
        var writes = new List<PendingWrite>();
        foreach (var a in actions)
        {
            switch (a.Type)
            {
                case "write":
                    // Numbers are parsed in the invariant culture, so "1.5e2" gives 150, while
                    // "1,5" fails and the write is skipped.
                    if (string.IsNullOrWhiteSpace(a.Target) || !double.TryParse(a.Value,
                        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                        out var n)) continue;
                    writes.Add(new PendingWrite(a.Target, n));
                    break;

                case "setvar":
                    if (string.IsNullOrWhiteSpace(a.Target)) continue;
                    SetVar(a.Target, ParseJsonLiteral(a.Value));
                    break;

                case "notify":
                    // Target picks the severity: "warning" and "warn" both give "warn", "error"
                    // gives "error", and anything else gives "info".
                    _host.Notify(a.Value ?? "", a.Target switch { "warning" or "warn" => "warn", "error" => "error", _ => "info" });
                    break;

                default:
                    // An unknown type reaches this flush too, so it still submits the pending
                    // writes.
                    if (!await FlushAsync(writes, ctx)) return false;

                    switch (a.Type)
                    {
                        // Script parameters are passed to the host as they are.
                        case "navigate": await _host.NavigateAsync(a.Target ?? "", a.Params); break;
                        case "popup": await _host.PopupAsync(a.Target ?? "", a.Params); break;
                        case "closepopup": await _host.ClosePopupAsync(a.Target); break;
                        case "back": await _host.BackAsync(); break;
                        case "faceplate": await _host.FaceplateAsync(a.Target ?? "", a.Value ?? ""); break;
                        case "trend": await _host.TrendAsync(SplitTags(a.Value ?? "")); break;
                        case "url": _host.OpenUrl(a.Target ?? ""); break;
                        case "scene": await _host.SceneAsync(a.Target ?? "", a.Value); break;
                    }
                    break;
            }
        }
        return await FlushAsync(writes, ctx);
    }

    private void SetVar(string name, object? value)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        _host.Data.Vars[name.TrimStart('@')] = value;
        _host.Changed();
    }

    /// <summary>
    /// Returns null for a blank expression, or after reporting an expression error. For a write,
    /// BuildWrite then treats this as no value.
    /// </summary>
    private object? Eval(string? expression, HmiActionContext ctx)
    {
        if (string.IsNullOrWhiteSpace(expression)) return null;
        try { return Expr.Eval(expression, new HmiScope(_host.Data, ctx.Params)); }
        catch (ExprException ex) { _host.Notify($"Expression error in '{expression}': {ex.Message}", "error"); return null; }
    }

    /// <summary>Substitute {param} placeholders with the screen's parameters.</summary>
    private static string Sub(string? text, HmiActionContext ctx)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var ps = ctx.Params;
        return ps is { Count: > 0 } ? Expr.Substitute(text, n => ps.TryGetValue(n, out var v) ? v : null).Trim() : text.Trim();
    }

    /// <summary>
    /// The resulting map compares keys case-insensitively, and each value has its placeholders
    /// replaced.
    /// </summary>
    private static Dictionary<string, string>? SubParams(Dictionary<string, string>? parameters, HmiActionContext ctx)
        => parameters?.ToDictionary(kv => kv.Key, kv => Sub(kv.Value, ctx), StringComparer.OrdinalIgnoreCase);

    private static List<string> SplitTags(string csv)
        => csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>
    /// Recover the primitive a script wrote as a JSON-shaped literal: a string is stored as text,
    /// and a number is kept as a number so arithmetic still works on it afterwards.
    /// </summary>
    private static object? ParseJsonLiteral(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            return doc.RootElement.ValueKind switch
            {
                System.Text.Json.JsonValueKind.Number => doc.RootElement.GetDouble(),
                System.Text.Json.JsonValueKind.String => doc.RootElement.GetString(),
                System.Text.Json.JsonValueKind.True => true,
                System.Text.Json.JsonValueKind.False => false,
                System.Text.Json.JsonValueKind.Null => null,
                _ => doc.RootElement.GetRawText(),
            };
        }
        catch (System.Text.Json.JsonException) { return json; } // not JSON: keep the text verbatim
    }
}
