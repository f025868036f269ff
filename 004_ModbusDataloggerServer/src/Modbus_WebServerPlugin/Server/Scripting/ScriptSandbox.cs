/*
 * Declares the data passed between script hosts and the sandbox: a tag-write outcome, a named
 * prepared library script, the per-run context and a session holding a Jint engine. A
 * ScriptRunContext carries one run's inputs and callbacks and collects its outputs in the form of
 * actions, logs and write count. It also holds counters for log lines and history calls that
 * limits can be checked against. ScriptSession keeps an engine together with the context it is
 * currently serving and two script values.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using Acornima;
using Acornima.Ast;
using Jint;
using Jint.Native;
using Jint.Runtime;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Runtime;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Scripting
{
    public sealed record ScriptWriteOutcome(bool Ok, bool Verified, string Message);

    /// <summary>
    /// Code is a script already prepared through Jint, so running a library does not parse its text
    /// again.
    /// </summary>
    public sealed record LibraryScript(string Name, Prepared<Script> Code);

    public sealed class ScriptRunContext
    {
        internal int LogLines;
        internal int HistoryCalls;

        public ScriptMode Mode { get; init; }
        public string ScriptName { get; init; } = "";
        public string EventJson { get; init; } = "{}";
        public bool AllowScene { get; init; }
        public TagRegistry? Registry { get; init; }
        public Func<IReadOnlyList<ActiveAlarmDto>>? ActiveAlarms { get; init; }
        public Func<string, DateTime, DateTime, int, IReadOnlyList<TrendPointDto>>? History { get; init; }
        /// <summary>How the run writes a tag; null when the run has no writer.</summary>
        public Func<string, double, ScriptWriteOutcome>? Writer { get; init; }
        /// <summary>An extra place for log lines.</summary>
        public Action<string, string>? OnLog { get; init; }
        public int Writes { get; internal set; }
        /// <summary>
        /// Ordinal keys, the same comparison ToVars uses when building this map.
        /// </summary>
        public Dictionary<string, string> Vars { get; init; } = new(StringComparer.Ordinal);
        /// <summary>What the run's actions did.</summary>
        public List<ScriptActionDto> Actions { get; } = new();
        public List<ScriptLogDto> Logs { get; } = new();
        public CancellationToken Cancel { get; init; }
    }

    public sealed class ScriptSession
    {
        internal Engine Engine { get; set; } = null!;
        internal ScriptRunContext? Current { get; set; }
        internal JsValue Run { get; set; } = JsValue.Undefined;
        internal JsValue Main { get; set; } = JsValue.Undefined;
    }
}
