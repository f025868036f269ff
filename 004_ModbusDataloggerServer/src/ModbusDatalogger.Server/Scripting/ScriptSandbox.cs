using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Jint;
using Jint.Native;
using Jint.Runtime;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Runtime;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Scripting;

/// <summary>
/// The scripting sandbox — the one place that turns user JavaScript into something
/// safe to run. It is a thin wrapper around <c>Jint</c>, a pure-C# JavaScript
/// interpreter.
///
/// What a script can do: compute, log, read tags/alarms/history, and — in write-capable
/// scripts — write tags it named explicitly. String compilation (<c>eval</c>,
/// <c>new Function</c>) and CLR interop are disabled. Every limit (statements, wall
/// time, memory, recursion, payload size) is enforced by Jint or the host callbacks
/// and turns into a per-run <c>ScriptRunResult</c>, never a worker crash.
/// </summary>
public static partial class ScriptSandbox
{
    /// <summary>CallStack <c>Source</c> of the user's code.</summary>
    public const string UserSource = "script";

    /// <summary>CallStack <c>Source</c> of the bootstrap.</summary>
    const string ApiSource = "api";

    /// <summary>
    /// The user's code is wrapped in <c>(function () {…\n})</c> so a top-level
    /// <c>return v;</c> is valid script. Syntax errors on line 1 of the wrapped code are
    /// shifted back by the length of the prefix.
    /// </summary>
    const string WrapperPrefix = "(function () {";
    const string WrapperSuffix = "\n})";

    /// <summary>Upper bound of the compile cache.</summary>
    const int MaxCacheEntries = 512;

    /// <summary>
    /// The JavaScript bootstrap: builds the frozen global object tree out of the host
    /// functions Jint hands it (the <c>state</c> object only exists in server scripts),
    /// and returns a wrapper the host calls with the real main function and the event
    /// JSON.
    /// </summary>
    const string BootstrapCode = """
        (function (g) {
          'use strict';
          const H = {
            read: __read, get: __get, list: __list, write: __write, alarms: __alarms, history: __history,
            log: __log, ui: __ui, setVar: __setVar, getVar: __getVar
          };
          const MODE = __mode, SCENE = __scene, freeze = Object.freeze;

          function text(a) {
            if (typeof a === 'string') return a;
            if (a === undefined) return 'undefined';
            if (a === null) return 'null';
            if (a instanceof Error) return a.name + ': ' + a.message;
            if (typeof a === 'function') return '[function]';
            if (typeof a === 'object') {
              try { const s = JSON.stringify(a); return s === undefined ? String(a) : s; } catch (e) { return String(a); }
            }
            return String(a);
          }
          function fmt(args) { const out = []; for (let i = 0; i < args.length; i++) out.push(text(args[i])); return out.join(' '); }
          function parse(s) { return s === null || s === undefined ? null : JSON.parse(s); }
          function str(v) { return v === undefined || v === null ? '' : (typeof v === 'string' ? v : text(v)); }
          function tagName(n) {
            if (typeof n !== 'string' || n.trim() === '') throw new TypeError('A tag name (non-empty string) is required.');
            return n.trim();
          }
          function number(v) {
            const n = typeof v === 'boolean' ? (v ? 1 : 0) : (typeof v === 'string' && v.trim() !== '' ? Number(v) : v);
            if (typeof n !== 'number' || !isFinite(n)) throw new TypeError('A finite number is required, got ' + text(v) + '.');
            return n;
          }
          function params(p) {
            if (p === undefined || p === null) return null;
            if (typeof p !== 'object' || Array.isArray(p)) throw new TypeError('params must be an object.');
            const out = {};
            for (const k of Object.keys(p)) out[k] = str(p[k]);
            return JSON.stringify(out);
          }

          const tags = freeze({
            read: function (name) { return H.read(tagName(name)); },
            get: function (name) { return parse(H.get(tagName(name))); },
            list: function (prefix) { return parse(H.list(prefix === undefined || prefix === null ? '' : String(prefix))); },
            write: function (name, value) { return parse(H.write(tagName(name), number(value))); }
          });
          const alarms = freeze({ active: function () { return parse(H.alarms()); } });
          const history = freeze({
            query: function (tag, minutes, points) {
              return parse(H.history(tagName(tag), number(minutes), points === undefined || points === null ? 200 : number(points)));
            }
          });
          function logger(level) { return function () { H.log(level, fmt(arguments)); }; }
          const log = freeze({ info: logger('info'), warn: logger('warn'), error: logger('error') });
          const con = freeze({ log: logger('info'), info: logger('info'), debug: logger('info'), warn: logger('warn'), error: logger('error') });

          const isUi = MODE === 'ui';
          function uiOnly() { throw new Error('ui.* is only available in screen and scene scripts.'); }
          function sceneOnly() { throw new Error('scene.* is only available in 3D scene scripts.'); }
          const ui = freeze({
            navigate: isUi ? function (screen, p) { H.ui('navigate', str(screen), '', params(p)); } : uiOnly,
            popup: isUi ? function (screen, p) { H.ui('popup', str(screen), '', params(p)); } : uiOnly,
            closePopup: isUi ? function (screen) { H.ui('closepopup', str(screen), '', null); } : uiOnly,
            back: isUi ? function () { H.ui('back', '', '', null); } : uiOnly,
            notify: isUi ? function (message, level) { H.ui('notify', level === undefined || level === null ? 'info' : String(level), text(message), null); } : uiOnly,
            setVar: isUi ? function (name, value) { const j = JSON.stringify(value === undefined ? null : value); H.setVar(str(name), j === undefined ? 'null' : j); } : uiOnly,
            getVar: isUi ? function (name) { const j = H.getVar(str(name)); return j === undefined || j === null ? undefined : JSON.parse(j); } : uiOnly,
            faceplate: isUi ? function (kind, equip) { H.ui('faceplate', str(kind), str(equip), null); } : uiOnly,
            trend: isUi ? function (list) {
              const a = Array.isArray(list) ? list : [list];
              H.ui('trend', '', a.map(function (t) { return tagName(t); }).join(','), null);
            } : uiOnly,
            openUrl: isUi ? function (path) { H.ui('url', str(path), '', null); } : uiOnly
          });
          const scene = freeze({
            flyTo: isUi && SCENE ? function (name) { H.ui('scene', 'flyTo', str(name), null); } : sceneOnly,
            select: isUi && SCENE ? function (name) { H.ui('scene', 'select', str(name), null); } : sceneOnly,
            xray: isUi && SCENE ? function (on) { H.ui('scene', 'xray', on === undefined || on ? 'true' : 'false', null); } : sceneOnly
          });

          function def(name, value) { Object.defineProperty(g, name, { value: value, writable: false, enumerable: false, configurable: false }); }
          def('tags', tags); def('alarms', alarms); def('history', history); def('log', log); def('console', con);
          def('ui', ui); def('scene', scene);
          if (MODE === 'server') def('state', {});
          g.event = null;
          return function (main, json) { g.event = JSON.parse(json); return main(); };
        })(globalThis)
        """;

    /// <summary>Compiled scripts by hash of their code; a thread-safe dictionary.</summary>
    static readonly ConcurrentDictionary<string, Compiled> Cache = new(StringComparer.Ordinal);

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    static readonly Regex FrameRx =
        new(@"\b(script|library:[A-Za-z0-9 _\-\.]+):(\d+):(\d+)", RegexOptions.Compiled);

    /// <summary>The bootstrap, parsed once and evaluated in every new session.</summary>
    static readonly Prepared<Acornima.Ast.Script> Bootstrap = Engine.PrepareScript(BootstrapCode, ApiSource);

    /// <summary>Compiles <paramref name="code"/> the way <see cref="RunOnce"/> would and
    /// returns a one-line message, or <see langword="null"/> when the code parses. This
    /// is the "Check" button: it never runs anything.</summary>
    public static string? CheckSyntax(string? code) => Compile(code ?? "").Error;

    /// <summary>
    /// Prepared form of one reusable library. Its source is labelled
    /// <c>library:&lt;name&gt;</c>, so error locations point at the library.
    /// </summary>
    public static (LibraryScript? Library, string? Error) CompileLibrary(string name, string? code)
    {
        try { return (new LibraryScript(name, Engine.PrepareScript(code ?? "", "library:" + name)), null); }
        catch (ScriptPreparationException ex) { return (null, SyntaxMessage(ex, false)); }
    }

    /// <summary>
    /// Wraps + validates once. Cache key is the SHA-256 of the raw code; syntax errors
    /// are cached as well.
    /// </summary>
    static Compiled Compile(string? code)
    {
        code ??= "";
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(code)));
        if (Cache.TryGetValue(key, out var hit)) return hit;

        // The unwrapped pass reports syntax positions against the user's own code.
        try { Engine.PrepareScript(code, UserSource); }
        catch (ScriptPreparationException ex)
        {
            return Remember(key, new Compiled(null, SyntaxMessage(ex, wrapped: false)));
        }

        Compiled compiled;
        try { compiled = new Compiled(Engine.PrepareScript(WrapperPrefix + code + WrapperSuffix, UserSource), null); }
        catch (ScriptPreparationException ex) { compiled = new Compiled(null, SyntaxMessage(ex, wrapped: true)); }
        return Remember(key, compiled);
    }

    static Compiled Remember(string key, Compiled c)
    {
        if (Cache.Count >= MaxCacheEntries) Cache.Clear();
        Cache[key] = c;
        return c;
    }

    /// <summary>One-line syntax message; on line 1 of wrapped code the column is corrected by the prefix length.</summary>
    static string SyntaxMessage(ScriptPreparationException ex, bool wrapped)
    {
        if (ex.InnerException is Acornima.ParseErrorException pe)
        {
            var column = pe.Column + 1;
            if (wrapped && pe.LineNumber == 1) column = Math.Max(1, column - WrapperPrefix.Length);
            return $"Line {pe.LineNumber}, column {column}: {pe.Description}";
        }
        return ex.Message;
    }

    // =================================================================== running

    /// <summary>
    /// One synchronous run: builds a session over <paramref name="ctx"/>'s callbacks,
    /// runs the chosen libraries (in the given order) and then the script, and turns
    /// every terminating condition into data. Never throws for script faults.
    /// </summary>
    public static ScriptRunResult RunOnce(string? code, ScriptRunContext ctx,
                                          IReadOnlyList<LibraryScript> libraries, ScriptLimitsProfile limits)
    {
        var sw = Stopwatch.StartNew();
        var c = Compile(code);
        if (c.Error != null) return Finish(ctx, sw, c.Error);
        try
        {
            var session = CreateSession(ctx.Mode, ctx.AllowScene, limits, ctx.Cancel);
            session.Current = ctx;
            foreach (var l in libraries) session.Engine.Execute(l.Code);
            var main = session.Engine.Evaluate(c.Main!.Value);
            session.Engine.Invoke(session.Run, main, ctx.EventJson);
            return Finish(ctx, sw, null);
        }
        catch (Exception ex) when (IsScriptFailure(ex)) { return Finish(ctx, sw, Describe(ex, limits)); }
    }

    /// <summary>
    /// A worker tick: keeps one engine per holder (its <c>state</c> survives between
    /// ticks). Builds and runs the session on the calling thread.
    /// </summary>
    public static ScriptRunResult RunPersistent(PersistentEngine holder, string? code,
                                                ScriptRunContext ctx,
                                                IReadOnlyList<LibraryScript> libraries, ScriptLimitsProfile limits)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            if (holder.Session == null)
            {
                var c = Compile(code);
                if (c.Error != null) return Finish(ctx, sw, c.Error);
                var s = CreateSession(ScriptMode.Server, false, limits, holder.Cancel);
                s.Current = ctx;
                foreach (var l in libraries) s.Engine.Execute(l.Code);
                s.Main = s.Engine.Evaluate(c.Main!.Value);
                holder.Session = s;
            }
            holder.Session.Current = ctx;
            try { holder.Session.Engine.Invoke(holder.Session.Run, holder.Session.Main, ctx.EventJson); }
            finally { holder.Session.Current = null; }
            return Finish(ctx, sw, null);
        }
        catch (Exception ex) when (IsScriptFailure(ex)) { return Finish(ctx, sw, Describe(ex, limits)); }
    }

    static bool IsScriptFailure(Exception ex) =>
        ex is not (OutOfMemoryException or StackOverflowException);

    static ScriptRunResult Finish(ScriptRunContext ctx, Stopwatch sw, string? error)
    {
        // A failed run does not leave half-rendered instructions behind (server runs
        // have no actions at all).
        if (error != null && ctx.Mode == ScriptMode.Ui) ctx.Actions.Clear();
        return new ScriptRunResult
        {
            Ok = error == null, Error = error,
            Actions = ctx.Actions.ToList(), Logs = ctx.Logs.ToList(),
            DurationMs = Math.Round(sw.Elapsed.TotalMilliseconds, 1)
        };
    }

    /// <summary>
    /// Maps a Jint exception to the operator-visible message. Known limit breaches and
    /// script errors get an actionable sentence; anything unexpected (a host bug
    /// surfacing through a callback) is reported plainly but never as a crash.
    /// </summary>
    public static string Describe(Exception ex, ScriptLimitsProfile limits)
    {
        switch (ex)
        {
            case JavaScriptException je: return DescribeJs(je);
            case TimeoutException: return $"Script exceeded the time limit ({limits.Timeout.TotalMilliseconds:0} ms).";
            case StatementsCountOverflowException: return $"Script exceeded the statement limit ({limits.MaxStatements:N0} statements). Check for an endless loop.";
            case MemoryLimitExceededException me: return "Script exceeded the memory limit: " + me.Message;
            case RecursionDepthOverflowException: return $"Script exceeded the recursion limit ({limits.MaxRecursion} nested calls).";
            case ExecutionCanceledException:
            case OperationCanceledException: return "Script run was cancelled.";
            case ScriptPreparationException pe: return SyntaxMessage(pe, false);
            default: return "Script host error: " + ex.Message;
        }
    }

    /// <summary>Accepts both the script body source ("script") and a library source ("library:Name").</summary>
    static bool IsUserSource(string? source) => source == UserSource || source?.StartsWith("library:", StringComparison.Ordinal) == true;

    static string ErrorText(JavaScriptException je)
    {
        var v = je.Error;
        if (v.IsObject())
        {
            var s = v.ToString();
            if (!string.IsNullOrEmpty(s) && s != "[object Object]") return s!;
        }
        return "Uncaught " + (v.IsString() ? v.ToString() : je.Message);
    }

    // =================================================================== sessions

    static Engine NewEngine(ScriptLimitsProfile l, CancellationToken ct) => new(o =>
    {
        o.Strict()                                    // 'use strict'; on every run
         .DisableStringCompilation()                  // no eval / new Function
         .AllowClrWrite(false)
         .TimeoutInterval(l.Timeout)
         .MaxStatements(l.MaxStatements)
         .LimitMemory(l.MemoryBytes)
         .LimitRecursion(l.MaxRecursion)
         .MaxArraySize(100_000)
         .RegexTimeoutInterval(ScriptLimits.RegexTimeout)
         .MaxJsonParseDepth(64);
        o.Interop.Enabled = false;                    // belt and braces with AllowClrWrite
        o.Constraints.StackOverflowGuard = true;
        o.CancellationToken(ct);
    });

    /// <summary>
    /// Builds and primes a session: a new engine with the host callbacks and the
    /// evaluated bootstrap.
    /// </summary>
    internal static ScriptSession CreateSession(ScriptMode mode, bool allowScene,
                                                ScriptLimitsProfile limits, CancellationToken ct)
    {
        var s = new ScriptSession();
        var engine = NewEngine(limits, ct);
        s.Engine = engine;
        engine.SetValue("__mode", mode == ScriptMode.Ui ? "ui" : "server");
        engine.SetValue("__scene", allowScene);
        ScriptRunContext Cur() => s.Current
            ?? throw new JavaScriptException(engine.Intrinsics.Error, "No script run is active.");

        engine.SetValue("__read", new Func<JsValue, JsValue>(n => Host(engine, () => Read(Cur(), Name(engine, n)))));
        engine.SetValue("__get", new Func<JsValue, JsValue>(n => Host(engine, () => Get(Cur(), Name(engine, n)))));
        engine.SetValue("__list", new Func<JsValue, JsValue>(p => Host(engine, () => List(Cur(), p.IsString() ? p.AsString() : ""))));
        engine.SetValue("__write", new Func<JsValue, JsValue, JsValue>((n, v) => Host(engine, () => Write(engine, Cur(), Name(engine, n), v))));
        engine.SetValue("__alarms", new Func<JsValue>(() => Host(engine, () => Alarms(Cur()))));
        engine.SetValue("__history", new Func<JsValue, JsValue, JsValue, JsValue>((t, m, p) => Host(engine, () => History(engine, Cur(), Name(engine, t), m, p))));
        engine.SetValue("__log", new Action<JsValue, JsValue>((l, m) => Log(Cur(), l.IsString() ? l.AsString() : "info", m.IsString() ? m.AsString() : m.ToString())));
        engine.SetValue("__ui", new Action<JsValue, JsValue, JsValue, JsValue>((t, tg, v, p) =>
            Host(engine, () => { Ui(engine, Cur(), Str(t), Str(tg), Str(v), p.IsString() ? p.AsString() : null); return JsValue.Undefined; })));
        engine.SetValue("__setVar", new Action<JsValue, JsValue>((n, j) => Host(engine, () => { SetVar(engine, Cur(), Str(n), Str(j)); return JsValue.Undefined; })));
        engine.SetValue("__getVar", new Func<JsValue, JsValue>(n => Cur().Vars.TryGetValue(Str(n), out var j) ? j : JsValue.Undefined));
        s.Run = engine.Evaluate(Bootstrap);
        return s;
    }

    /// <summary>
    /// Host callbacks validate and perform their work inside; every host-side failure
    /// beyond script errors becomes a script error (never a host crash). Unexpected
    /// exceptions are wrapped into an <c>Error</c> with their message.
    /// </summary>
    static JsValue Host(Engine engine, Func<JsValue> body)
    {
        try { return body(); }
        catch (Exception ex) when (ex is not JavaScriptException and not OperationCanceledException and not JintException)
        {
            throw new JavaScriptException(engine.Intrinsics.Error, "Host call failed: " + ex.Message);
        }
    }

    static string Str(JsValue v) =>
        v.IsString() ? v.AsString() : v.IsNull() || v.IsUndefined() ? "" : TypeConverter.ToString(v);

    static string Name(Engine engine, JsValue n)
    {
        var name = n.IsString() ? n.AsString().Trim() : "";
        if (name.Length == 0 || name.Length > 200)
            throw new JavaScriptException(engine.Intrinsics.TypeError, "A tag name (non-empty string) is required.");
        return name;
    }

    static JsValue Read(ScriptRunContext ctx, string name)
    {
        if (ctx.Registry == null || !ctx.Registry.TryGet(name, out var slot)
            || slot.Value is not { } v || v.Text != null) return JsValue.Null;
        return v.Value;
    }

    static JsValue Get(ScriptRunContext ctx, string name)
    {
        if (ctx.Registry == null || !ctx.Registry.TryGet(name, out var slot) || slot.Value is not { } v)
            return JsValue.Null;
        var value = v.Text != null ? (object?)v.Text : (double.IsFinite(v.Value) ? v.Value : null);
        return JsonSerializer.Serialize(new
        {
            value,
            quality = LiveQuality.ToText(v.Quality),
            timestamp = DateTime.SpecifyKind(v.Timestamp, DateTimeKind.Utc),
            unit = slot.Unit
        }, Json);
    }

    static JsValue List(ScriptRunContext ctx, string prefix)
    {
        var names = ctx.Registry?.Slots
            .Select(s => s.Name)
            .Where(n => prefix.Length == 0 || n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .Take(2000).ToList() ?? [];
        return JsonSerializer.Serialize(names, Json);
    }

    static JsValue Alarms(ScriptRunContext ctx) =>
        JsonSerializer.Serialize((ctx.ActiveAlarms?.Invoke() ?? [])
            .Select(a => new
            {
                name = a.Name, tag = a.Tag, priority = a.Priority, state = a.State,
                raisedAt = DateTime.SpecifyKind(a.RaisedAt, DateTimeKind.Utc),
                value = double.IsFinite(a.Value) ? a.Value : (double?)null, message = a.Message
            }), Json);

    static JsValue History(Engine engine, ScriptRunContext ctx, string tag, JsValue minutes, JsValue points)
    {
        if (!minutes.IsNumber() || !double.IsFinite(minutes.AsNumber()) || minutes.AsNumber() <= 0)
            throw new JavaScriptException(engine.Intrinsics.Error, "history.query: minutes must be a positive number.");
        if (++ctx.HistoryCalls > 20)
            throw new JavaScriptException(engine.Intrinsics.Error, $"history.query: at most {20} queries per run.");
        var m = Math.Min(minutes.AsNumber(), 10080d);
        int n = points.IsNumber() && double.IsFinite(points.AsNumber()) ? (int)points.AsNumber() : 200;
        n = Math.Clamp(n, 2, 1000);
        // No query function: behave like "no data".
        if (ctx.History == null) return "[]";
        var now = DateTime.UtcNow;
        var pts = ctx.History(tag, now.AddMinutes(-m), now, n)
            .Select(p => new { t = DateTime.SpecifyKind(p.T, DateTimeKind.Utc), avg = p.Avg, min = p.Min, max = p.Max });
        return JsonSerializer.Serialize(pts, Json);
    }

    static void Log(ScriptRunContext ctx, string level, string message)
    {
        if (level != "warn" && level != "error") level = "info";
        if (++ctx.LogLines > 200 + 1) return;          // sink is already full
        if (ctx.LogLines == 200 + 1)
        {
            level = "warn";
            message = $"… further log output of this run suppressed (limit {200} lines).";
        }
        else if (message.Length > 2000)
            message = message[..2000] + "…";
        ctx.Logs.Add(new ScriptLogDto { Level = level, Message = message });
        ctx.OnLog?.Invoke(level, message);
    }

    /// <summary>Host-side logging entry point.</summary>
    public static void HostLog(ScriptRunContext ctx, string level, string message) => Log(ctx, level, message);

    /// <summary>
    /// <c>tags.write</c>: in a UI run it records a queued action (operator confirms in
    /// the client) and returns a note; in a server run it writes synchronously and
    /// returns the outcome.
    /// </summary>
    static JsValue Write(Engine engine, ScriptRunContext ctx, string tag, JsValue value)
    {
        if (!value.IsNumber() || !double.IsFinite(value.AsNumber()))
            throw new JavaScriptException(engine.Intrinsics.TypeError, $"tags.write('{tag}'): the value must be a finite number.");
        var v = value.AsNumber();
        if (++ctx.Writes > 50)
            throw new JavaScriptException(engine.Intrinsics.Error, $"tags.write: more than {50} writes in one run.");
        if (ctx.Mode == ScriptMode.Ui)
        {
            AddAction(engine, ctx, new ScriptActionDto { Type = "write", Target = tag, Value = v.ToString(System.Globalization.CultureInfo.InvariantCulture) });
            return JsonSerializer.Serialize(new { queued = true, verified = false, message = "queued for operator confirmation" }, Json);
        }
        if (ctx.Writer == null) throw new JavaScriptException(engine.Intrinsics.Error, "tags.write is not available here.");
        var outcome = ctx.Writer(tag, v);
        if (!outcome.Ok) throw new JavaScriptException(engine.Intrinsics.Error, $"tags.write('{tag}', {v.ToString(System.Globalization.CultureInfo.InvariantCulture)}) refused: {outcome.Message}");
        return JsonSerializer.Serialize(new { queued = true, verified = outcome.Verified, message = outcome.Message }, Json);
    }

    static void AddAction(Engine engine, ScriptRunContext ctx, ScriptActionDto action)
    {
        if (ctx.Actions.Count >= 50)
            throw new JavaScriptException(engine.Intrinsics.Error, $"A script can return at most {50} UI actions per run.");
        ctx.Actions.Add(action);
    }

    static void Ui(Engine engine, ScriptRunContext ctx, string type, string target, string value, string? paramsJson)
    {
        JavaScriptException Bad(string m) => new(engine.Intrinsics.TypeError, m);
        if (ctx.Mode != ScriptMode.Ui) throw new JavaScriptException(engine.Intrinsics.Error, "ui.* is only available in screen and scene scripts.");
        if (target.Length > 2000 || value.Length > 10000)
            throw Bad("ui: argument too long.");
        Dictionary<string, string>? p = null;
        if (paramsJson != null)
        {
            p = JsonSerializer.Deserialize<Dictionary<string, string>>(paramsJson);
            if (p != null && p.Count > 100)
                throw Bad($"ui: at most {100} parameters.");
        }
        switch (type)
        {
            case "navigate":
            case "popup":
                if (target.Trim().Length == 0) throw Bad("ui." + (type == "popup" ? "popup" : "navigate") + ": a screen name is required.");
                break;
            case "notify":
                target = target.ToLowerInvariant() switch
                {
                    "warn" or "warning" => "warning",
                    "error" or "danger" => "error",
                    "success" or "ok" => "success",
                    _ => "info"
                };
                break;
            case "url":
                if (!IsAppRelativePath(target)) throw Bad("ui.openUrl: only app-relative paths starting with a single '/' are allowed ('" + Trunc(target, 80) + "').");
                break;
            case "scene":
                if (!ctx.AllowScene) throw new JavaScriptException(engine.Intrinsics.Error, "scene.* is only available in 3D scene scripts.");
                if (target is not ("flyTo" or "select" or "xray")) throw Bad("scene: unknown action.");
                break;
            case "trend": case "closepopup": case "back": case "faceplate": break;
            default: throw Bad("ui: unknown action '" + type + "'.");
        }
        AddAction(engine, ctx, new ScriptActionDto { Type = type, Target = target, Value = value, Params = p });
    }

    static void SetVar(Engine engine, ScriptRunContext ctx, string name, string json)
    {
        if (ctx.Mode != ScriptMode.Ui) throw new JavaScriptException(engine.Intrinsics.Error, "ui.* is only available in screen and scene scripts.");
        name = name.Trim();
        if (name.Length == 0 || name.Length > 100)
            throw new JavaScriptException(engine.Intrinsics.TypeError, "ui.setVar: a variable name (1-100 characters) is required.");
        if (json.Length > 65536)
            throw new JavaScriptException(engine.Intrinsics.Error, "ui.setVar: value too large.");
        if (!ctx.Vars.ContainsKey(name) && ctx.Vars.Count >= 200)
            throw new JavaScriptException(engine.Intrinsics.Error, $"ui.setVar: at most {200} variables.");
        AddAction(engine, ctx, new ScriptActionDto { Type = "setvar", Target = name, Value = json });
        ctx.Vars[name] = json;                                       // visible to the run's own later getVar
    }

    /// <summary>App-relative UI path: starts with exactly one '/' and carries no scheme/authority/whitespace tricks.</summary>
    public static bool IsAppRelativePath(string? path)
    {
        if (string.IsNullOrEmpty(path) || path.Length > 2000 || path[0] != '/') return false;
        if (path.Length > 1 && (path[1] == '/' || path[1] == '\\')) return false;          // "//host" / "/\host"
        foreach (var ch in path)
            if (ch == '\\' || char.IsControl(ch) || char.IsWhiteSpace(ch)) return false;
        return true;
    }

    static string Trunc(string s, int max) => s.Length <= max ? s : s[..max] + "…";

    /// <summary>Result of compiling one script: the prepared wrapped code or a syntax message.</summary>
    sealed record Compiled(Prepared<Acornima.Ast.Script>? Main, string? Error);
}
