/*
 * Builds run contexts for interactive editor runs and server dry runs and hands each to
 * ScriptSandbox.RunOnce on a thread-pool thread. Every run first fetches the current libraries
 * from ScriptHost. It then wires the tag registry, a lambda over the alarm service's active alarms
 * and a blocking history lookup into the context. Editor runs use the Ui limits and set no writer,
 * while dry runs use the Server limits and a writer that only logs. UiEvent and ToVars are static
 * helpers that shape the editors' event JSON and session variables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Runtime;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Scripting
{
    /// <summary>The host functions for the interactive script editors: a run with no consequences at all.</summary>
    public sealed class ScriptRunService
    {
        private readonly ScriptHost _host;
        private readonly ModbusDatalogger.Server.Runtime.TagRegistry _registry;
        private readonly ModbusDatalogger.Server.Services.IAlarmStateService _alarms;
        private readonly ModbusDatalogger.Server.Services.IHistorianQueryService _history;

        public ScriptRunService(
            ScriptHost host,
            ModbusDatalogger.Server.Runtime.TagRegistry registry,
            ModbusDatalogger.Server.Services.IAlarmStateService alarms,
            ModbusDatalogger.Server.Services.IHistorianQueryService history)
        {
            _host = host;
            _registry = registry;
            _alarms = alarms;
            _history = history;
        }

        /// <summary>
        /// Web defaults give camelCase property names, so the event object's keys come out as
        /// trigger, source, parameters, vars and user.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

        /// <summary>The <c>event</c> object the editors pass in.</summary>
        public static string UiEvent(string trigger, string? source, IReadOnlyDictionary<string, string>? parameters,
            IReadOnlyDictionary<string, JsonElement>? vars, string? userName, IEnumerable<string> roles) =>
            JsonSerializer.Serialize(new {
                trigger, source = source ?? "", parameters = parameters ?? new Dictionary<string, string>(),
                vars = vars ?? new Dictionary<string, JsonElement>(),
                user = new { name = userName, roles = roles.ToArray() } }, Json);

        /// <summary>Checks a <c>@var</c> map and turns it into the context's flat map of JSON text.</summary>
        public static (Dictionary<string, string>? Vars, string? Error) ToVars(IReadOnlyDictionary<string, JsonElement>? vars)
        {
            // Keys compare ordinally, so session variable names are case-sensitive; a null map
            // yields an empty map with no error.
            var flat = new Dictionary<string, string>(StringComparer.Ordinal);
            if (vars is null)
                return (flat, null);
            // The count is checked before any copying: 200 variables pass and 201 reject the whole
            // map.
            if (vars.Count > ScriptLimits.MaxVars)
                return (null, $"At most {ScriptLimits.MaxVars} session variables can be passed.");
            foreach (var (key, value) in vars)
            {
                // A default JsonElement has kind Undefined and GetRawText cannot be called on it,
                // so it is stored as the JSON literal null; every other value keeps its exact JSON
                // text.
                var text = value.ValueKind == JsonValueKind.Undefined ? "null" : value.GetRawText();
                // Length is measured in UTF-16 characters, so 65536 passes and 65537 fails. The
                // first oversized variable aborts the whole conversion with no partial map.
                if (text.Length > ScriptLimits.MaxVarJsonLength)
                    return (null, $"Session variable '{key}' is too large.");
                flat[key] = text;
            }
            return (flat, null);
        }

        public async Task<ScriptRunResult> RunUiAsync(string code, string scriptName, string eventJson, Dictionary<string, string>? vars, bool allowScene, CancellationToken ct)
        {
            var libraries = await _host.GetLibrariesAsync();
            var ctx = new ScriptRunContext
            {
                Mode = ScriptMode.Ui,
                ScriptName = scriptName,
                EventJson = eventJson,
                AllowScene = allowScene,
                Registry = _registry,
                ActiveAlarms = () => _alarms.GetActive(),
                History = HistoryFn(),
                Vars = vars!,
                Cancel = ct
            };
            // The sandbox runs synchronously, so it is pushed to the thread pool. Task.Run gets
            // CancellationToken.None, so cancellation reaches the run only through ctx.Cancel.
            return await Task.Run(() => ScriptSandbox.RunOnce(code, ctx, libraries, ScriptLimits.Ui), CancellationToken.None);
        }

        /// <summary>Runs a server script without writing: writes are only logged.</summary>
        public async Task<ScriptRunResult> DryRunServerAsync(string code, string? eventJson, CancellationToken ct)
        {
            var libraries = await _host.GetLibrariesAsync();
            return await Task.Run(() =>
                DryRun(code, eventJson, libraries,
                       _registry, () => _alarms.GetActive(), HistoryFn(), ct), CancellationToken.None);
        }

        /// <summary>
        /// Static, so it can run against any registry, alarm and history sources, or none when they
        /// are null.
        /// </summary>
        public static ScriptRunResult DryRun(
            string code, string? eventJson, IReadOnlyList<LibraryScript> libraries,
            TagRegistry? registry, Func<IReadOnlyList<ActiveAlarmDto>>? alarms,
            Func<string, DateTime, DateTime, int, IReadOnlyList<TrendPointDto>>? history, CancellationToken ct)
        {
            // The writer lambda must log through the context it belongs to, and an object
            // initializer cannot refer to the object being built. So self starts null and is
            // assigned before RunOnce can call the writer.
            ScriptRunContext? self = null;
            var ctx = new ScriptRunContext
            {
                Mode = ScriptMode.Server,
                ScriptName = "test",
                EventJson = eventJson!,
                Registry = registry,
                ActiveAlarms = alarms,
                History = history,
                Writer = (tag, value) =>
                {
                    ScriptSandbox.HostLog(self, "info", $"[dry-run] would write {tag} = {value.ToString(CultureInfo.InvariantCulture)}");
                    // With no registry the check is skipped; an unknown tag only adds a warning
                    // and the write is still reported as accepted.
                    if (registry != null && !registry.TryGet(tag, out _))
                        ScriptSandbox.HostLog(self, "warn", $"[dry-run] tag '{tag}' is not defined or not live. A real write would be refused.");
                    // Ok true with Verified false lets the script carry on as if the write had
                    // been accepted but not read back.
                    return new ScriptWriteOutcome(true, Verified: false, "dry run");
                },
                Cancel = ct
            };
            self = ctx;
            return ScriptSandbox.RunOnce(code, ctx, libraries, ScriptLimits.Server);
        }

        private Func<string, DateTime, DateTime, int, IReadOnlyList<TrendPointDto>> HistoryFn() =>
            (tag, from, to, n) =>
            {
                // The host lookup is synchronous over an async store; run it here.
                var series = _history.GetTrendAsync(new[] { tag }, from, to, n).GetAwaiter().GetResult();
                // Only the first returned series is used, since the query asks for one tag; no
                // series yields an empty list.
                return series.FirstOrDefault()?.Points ?? new List<TrendPointDto>();
            };
    }
}
