/*
 * Holds the fixed data behind the server-script editor page: two script groups, six starting
 * templates, four insertable code snippets, shared JSON settings and the shape of an in-page
 * confirmation dialog. Each template carries its group key in Kind, which matches a key in Groups,
 * along with a trigger name, an interval, a default script name and a JavaScript body. Snippets
 * are plain text fragments that use 'TAG' as a placeholder tag name. DialogSpec bundles what a
 * confirmation shows with the asynchronous action it carries, which takes an optional ESign and
 * yields a nullable string.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using ModbusDatalogger.Client.Layout;
using ModbusDatalogger.Client.Services;
using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Client.Pages;

/// <summary>
/// Operator-script editor: server scripts and the shared library, created from templates, with snippets and
/// confirmations for risky changes.
/// </summary>
public partial class ServerScripts : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Group keys pair with Template.Kind: five templates use "server" and only the library
    /// template uses "library", so each group has at least one template to start from.
    /// </summary>
    private static readonly (string Group, string Label)[] Groups =
    [
        ("server", "Server scripts"),
        ("library", "Library"),
    ];

    /// <summary>A new script starts from a template.</summary>
    private sealed record Template(string Key, string Title, string Hint, string Icon, string Kind, string Trigger,
        int IntervalMs, string Name, string Code);

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive property matching when
    /// reading. One static instance is kept because JsonSerializerOptions caches type metadata per
    /// instance, so building a new one per call would repeat that work.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Template keys are all distinct: timer, tagchange, alarm, startup, library and manual. Every
    /// template sets IntervalMs to 5000, including the non-timer triggers, so the value is present
    /// whatever the trigger. The library template is the only one with Kind "library", and its
    /// Trigger is "manual". The raw string literals strip indentation up to the closing quotes.
    /// Because each body has a blank line before its closing delimiter, every body ends in exactly
    /// one newline. For example, the manual template yields two script lines ending in a newline.
    /// </summary>
    private static readonly Template[] Templates =
    [
        new("timer", "Timer", "Runs every few seconds", "clock", "server", "timer", 5000, "Flow totalizer",
            """
            // Timer script: runs every Interval (fixed delay, minimum 1 s).
            // Example: integrate a flow meter into a running total kept in `state`
            // (an object that survives between runs) and publish it to a writable tag.
            const FLOW = 'FT101';          // m3/h — change to your flow tag
            const TOTAL = 'FT101_TOTAL';   // writable tag that receives the total (m3)

            const flow = tags.read(FLOW);  // number, or null when unknown / bad quality
            if (flow === null) {
                log.warn(`${FLOW} has no good value; total not updated`);
            } else {
                const now = Date.now();
                if (state.lastRun) {
                    const hours = (now - state.lastRun) / 3600000;
                    state.total = (state.total ?? 0) + flow * hours;
                    tags.write(TOTAL, Math.round(state.total * 1000) / 1000);   // audited as script:<name>
                }
                state.lastRun = now;
            }

            """),
        new("tagchange", "Tag change", "Reacts when watched tags change", "tag", "server", "tagchange", 5000,
            "Setpoint ramp",
            """
            // Tag-change script: runs when one of the watched tags changes.
            // event = { type: 'tagchange', tag, value, previous, quality }
            // Example: ramp a controller setpoint towards the operator's target in limited steps
            // instead of one jump. Watch BOTH tags below: each time the setpoint read-back changes,
            // the script runs again and takes the next step — until the target is reached.
            const TARGET = 'TIC101_TARGET';   // operator entry (watched)
            const SP = 'TIC101_SP';           // controller setpoint (watched read-back, writable)
            const MAX_STEP = 2.0;             // largest change per step (engineering units)

            if (event.quality === 'Good') {
                const target = tags.read(TARGET);
                const sp = tags.read(SP);
                if (target === null || sp === null) {
                    log.warn('Target or setpoint unknown; ramp paused');
                } else if (Math.abs(target - sp) > 0.05) {
                    const step = Math.max(-MAX_STEP, Math.min(MAX_STEP, target - sp));
                    tags.write(SP, sp + step);       // write limits and write-enable still apply
                    log.info(`${SP}: ${sp.toFixed(1)} -> ${(sp + step).toFixed(1)} (target ${target})`);
                }
            }

            """),
        new("alarm", "Alarm", "Reacts to alarm transitions", "bell", "server", "alarm", 5000,
            "High-level interlock",
            """
            // Alarm script: runs on alarm transitions (optionally filtered by tag prefix).
            // event = { type: 'alarm', name, tag, priority, transition }
            // Example: log every transition; on a new priority-1 alarm stop the inlet pump —
            // but ONLY when that is safe: the pump runs and the outlet valve is open.
            const PUMP_CMD = 'P101_CMD';       // writable start/stop command
            const PUMP_RUN = 'P101_RUN';       // running feedback
            const OUTLET_OPEN = 'XV102_OPEN';  // outlet valve open feedback

            log.info(`Alarm ${event.transition}: ${event.name} on ${event.tag} (priority ${event.priority})`);

            if (event.transition === 'active' && event.priority === 1) {
                const running = tags.read(PUMP_RUN) === 1;
                const outletOpen = tags.read(OUTLET_OPEN) === 1;
                if (running && outletOpen) {
                    tags.write(PUMP_CMD, 0);
                    log.warn(`${PUMP_CMD} stopped by script after '${event.name}'`);
                } else {
                    log.warn(`Interlock not satisfied (running=${running}, outletOpen=${outletOpen}); nothing written`);
                }
            }

            """),
        new("startup", "Startup", "Runs once when scripting starts", "rocket", "server", "startup", 5000,
            "Startup check",
            """
            // Startup script: runs once when the server (or scripting) starts.
            // Example: initialise `state` and log what the plant looks like right now.
            state.startedAt = new Date().toISOString();

            const active = alarms.active();
            log.info(`Scripting started: ${active.length} alarm(s) active`);
            for (const a of active.slice(0, 10)) {
                log.info(`  ${a.name ?? a.tag}`);
            }

            """),
        new("library", "Library function", "Shared functions for every script", "layers", "library", "manual", 5000,
            "Shared functions",
            """
            // Library script: functions shared by every server script (no trigger of its own).
            // Keep it to constants and function declarations: it is loaded before each script runs.

            /** Linear scaling, e.g. 4-20 mA to engineering units. Null in, null out. */
            function scaleLinear(x, inLo, inHi, outLo, outHi) {
                if (x === null || inHi === inLo) return null;
                return outLo + (x - inLo) * (outHi - outLo) / (inHi - inLo);
            }

            /** Average of a tag over the last `minutes` from the historian, or null without data. */
            function averageOf(tag, minutes) {
                const rows = history.query(tag, minutes, 30);
                if (!rows || rows.length === 0) return null;
                return rows.reduce((sum, r) => sum + r.avg, 0) / rows.length;
            }

            /** Writes only when the value differs by more than `deadband` (saves writes). */
            function writeIfChanged(tag, value, deadband = 0) {
                const current = tags.read(tag);
                if (current === null || Math.abs(current - value) > deadband) {
                    tags.write(tag, value);
                    return true;
                }
                return false;
            }

            """),
        new("manual", "Empty (manual)", "Runs only with Run now", "script", "server", "manual", 5000, "Manual script",
            """
            // Manual script: runs only when an Administrator presses Run now.
            log.info('Hello from a manual script');

            """),
    ];

    /// <summary>
    /// Each snippet is a tuple of a title, a one-line explanation and code written with \n escapes
    /// rather than a raw literal. Every code string ends in a newline, like the template bodies.
    /// The Detail texts state limits such as 50 writes per run only as guidance; nothing here
    /// enforces them.
    /// </summary>
    private static readonly (string Title, string Detail, string Code)[] Snippets =
    [
        ("Read with a quality check", "Skip the logic while the value is unknown.",
            "const v = tags.read('TAG');\nif (v === null) {\n    log.warn('TAG has no good value');\n} else {\n    // use v\n}\n"),
        ("Write only when it changed", "Avoid needless writes (max 50 per run).",
            "const target = 50;\nconst current = tags.read('TAG');\nif (current !== null && Math.abs(current - target) > 0.1) {\n    tags.write('TAG', target);\n}\n"),
        ("Keep a value between runs", "state survives between runs of this script.",
            "state.count = (state.count ?? 0) + 1;\nlog.info(`run #${state.count}`);\n"),
        ("Historian average", "Average of the last hour in 12 buckets.",
            "const rows = history.query('TAG', 60, 12);\nconst avg = rows.length ? rows.reduce((s, r) => s + r.avg, 0) / rows.length : null;\n"),
    ];

    /// <summary>The in-page confirmation for a risky change: what it means and optionally an e-signature.</summary>
    private sealed class DialogSpec
    {
        /// <summary>
        /// Title defaults to an empty string rather than null, so code reading it never needs a
        /// null check.
        /// </summary>
        public string Title { get; init; } = "";
        /// <summary>
        /// Falls back to a generic change description when a caller leaves Meaning unset.
        /// </summary>
        public string Meaning { get; init; } = "Configuration change";
        /// <summary>
        /// Defaults to "OK" when no specific confirm label is given.
        /// </summary>
        public string ConfirmText { get; init; } = "OK";
        public bool Danger { get; init; }
        /// <summary>
        /// Optional extra markup; null means no custom body was supplied.
        /// </summary>
        public RenderFragment? Body { get; init; }
        /// <summary>
        /// RequireSign and TypeToConfirm are independent, so a spec can ask for an e-signature, a
        /// typed confirmation text, both or neither. TypeToConfirm stays null unless set.
        /// </summary>
        public bool RequireSign { get; init; }
        public string? TypeToConfirm { get; init; }
        /// <summary>
        /// The action takes a nullable ESign and returns a nullable string. The default completes
        /// synchronously with null, so a spec created without an action does nothing when invoked.
        /// </summary>
        public Func<ESign?, Task<string?>> Action { get; init; } = _ => Task.FromResult<string?>(null);
    }
}
