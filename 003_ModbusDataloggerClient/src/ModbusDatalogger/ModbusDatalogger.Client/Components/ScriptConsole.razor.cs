/*
 * Renders the console panel for one script run by building the render tree by hand from its
 * parameters. The component keeps no state of its own. The header's status follows a fixed order:
 * Busy comes first, then a Result, then a start-up Error, and otherwise the idle text. StatusCss
 * applies the same order to choose the CSS modifier. The body appears only when the console is not
 * busy and there is a result or an error. It shows either the start-up error, or the result's
 * error strip, log lines and actions. Static helpers format the duration and normalise log levels,
 * and Describe turns each action into an icon, a line of text and an optional note.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ModbusDatalogger.Client.Components.Shell;
using ModbusDatalogger.Client.Services;

namespace ModbusDatalogger.Client.Components;

/// <summary>
/// The console panel for a script run (.sc-console), with a header that always states one of
/// Busy · Result (OK or Error) · Could not run · idle.
/// Its body shows the error strip (with line and column where they can be parsed), the log lines
/// and the list of actions the script returned.
/// </summary>
public class ScriptConsole : ComponentBase
{
    /// <summary>The result of the last run.</summary>
    [Parameter] public ScriptRunResult? Result { get; set; }
    /// <summary>
    /// While true, the header shows a spinner and the body is hidden even when Result or Error is
    /// still set, so the previous run's output disappears during a new run.
    /// </summary>
    [Parameter] public bool Busy { get; set; }
    /// <summary>Shown as a ✕ in the header once there's a result or an error; unset, there is no clear button.</summary>
    [Parameter] public EventCallback OnClear { get; set; }
    /// <summary>A run that couldn't start at all (as distinct from a script that failed, which is a Result).</summary>
    [Parameter] public string? Error { get; set; }
    /// <summary>Adds the <c>dark</c> modifier to the console.</summary>
    [Parameter] public bool Dark { get; set; }
    /// <summary>css modifiers only, the base is <c>.sc-console</c>.</summary>
    [Parameter] public string? CssClass { get; set; }
    /// <summary>
    /// Used both as the visible heading text and as the section's aria-label.
    /// </summary>
    [Parameter] public string Title { get; set; } = "Test run";
    /// <summary>
    /// "ui" (the default) or "server"; decides how write and toggle actions are annotated.
    /// </summary>
    [Parameter] public string Mode { get; set; } = "ui";
    /// <summary>
    /// In "server" mode, whether write and toggle actions are annotated as a dry run or as sent to the device.
    /// </summary>
    [Parameter] public bool DryRun { get; set; } = true;
    /// <summary>
    /// Shown in the header while there is no result and no error.
    /// </summary>
    [Parameter] public string EmptyText { get; set; } = "Not run yet";

    /// <summary>
    /// Follows the same order as the header branches. For example, Result null with Error "timeout"
    /// gives "bad", a Result with Ok true gives "ok", and nothing set gives an empty modifier.
    /// </summary>
    private string StatusCss => Busy ? "busy" : Result == null ? (string.IsNullOrEmpty(Error) ? "" : "bad") : (Result.Ok ? "ok" : "bad");

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Gates both the clear button and the body; an empty Error string counts as no error.
        var hasOutput = Result != null || !string.IsNullOrEmpty(Error);

        // Sequence numbers are literal constants that rise in source order, as the Blazor diff
        // expects; any new element needs numbers that keep that order and stay unique in this
        // method.
        builder.OpenElement(0, "section");
        // The parts are joined with spaces even when empty, and null concatenates as empty, so
        // Dark false with CssClass null yields "sc-console  ".
        builder.AddAttribute(1, "class", "sc-console " + (Dark ? "dark" : "") + " " + CssClass);
        builder.AddAttribute(2, "aria-label", Title);

        // Header: title, status and the clear button
        builder.OpenElement(3, "header");
        builder.AddAttribute(4, "class", "sc-head");

        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "sc-title");
        builder.OpenComponent<Icon>(7);
        builder.AddComponentParameter(8, "Name", "list");
        builder.AddComponentParameter(9, "Size", 14);
        builder.CloseComponent();
        builder.AddContent(10, Title);
        builder.CloseElement();

        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "sc-status " + StatusCss);
        builder.AddAttribute(13, "role", "status");
        builder.AddAttribute(14, "aria-live", "polite");
        // Only one branch renders, in order of precedence, so a Busy flag hides a stale Result or
        // Error in the header.
        if (Busy)
        {
            builder.AddMarkupContent(15, "<span class=\"spinner-sm\" aria-hidden=\"true\"></span><span>Running…</span>");
        }
        else if (Result != null)
        {
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "sc-glyph");
            builder.AddAttribute(18, "aria-hidden", "true");
            // The glyph is hidden from assistive technology; the OK or Error word next to it
            // carries the meaning.
            builder.AddContent(19, Result.Ok ? "✓" : "✗");
            builder.CloseElement();
            builder.AddContent(20, " ");
            builder.OpenElement(21, "span");
            builder.AddContent(22, Result.Ok ? "OK" : "Error");
            builder.CloseElement();
            builder.AddContent(23, " ");
            builder.OpenElement(24, "span");
            builder.AddAttribute(25, "class", "sc-dur");
            builder.AddContent(26, FormatDuration(Result.DurationMs));
            builder.CloseElement();
        }
        else if (!string.IsNullOrEmpty(Error))
        {
            // Reached only when nothing is running, no Result exists and Error is non-empty,
            // meaning the run never started.
            builder.AddMarkupContent(27, "<span class=\"sc-glyph\" aria-hidden=\"true\">✗</span><span>Could not run</span>");
        }
        else
        {
            builder.OpenElement(28, "span");
            builder.AddAttribute(29, "class", "sc-idle");
            builder.AddContent(30, EmptyText);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(31, "<span class=\"sc-spacer\"></span>");

        // An unset EventCallback has no delegate, so the button only appears when a parent binds
        // OnClear, nothing is running and there is something to clear.
        if (OnClear.HasDelegate && !Busy && hasOutput)
        {
            builder.OpenElement(32, "button");
            builder.AddAttribute(33, "type", "button");
            builder.AddAttribute(34, "class", "sc-clear");
            // The click only invokes the parent's callback, which must reset Result and Error
            // itself because this component stores nothing to clear.
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClear));
            builder.AddAttribute(36, "title", "Clear output");
            builder.AddAttribute(37, "aria-label", "Clear output");
            builder.OpenComponent<Icon>(38);
            builder.AddComponentParameter(39, "Name", "x");
            builder.AddComponentParameter(40, "Size", 14);
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Body: error strip, log lines, returned actions
        if (!Busy && hasOutput)
        {
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "sc-body");

            // With hasOutput true and Result null, Error is necessarily non-empty here.
            if (Result == null)
            {
                builder.OpenElement(43, "div");
                builder.AddAttribute(44, "class", "sc-error");
                builder.AddAttribute(45, "role", "alert");
                builder.AddMarkupContent(46, "<span class=\"sc-glyph\" aria-hidden=\"true\">■</span>");
                builder.OpenElement(47, "span");
                // AddContent encodes the text, so error messages are shown literally rather than
                // as markup, unlike the fixed AddMarkupContent strings.
                builder.AddContent(48, Error);
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                if (!string.IsNullOrEmpty(Result.Error))
                {
                    // Only the first parsed diagnostic is used; if none can be parsed, the line
                    // label is skipped but the full message is still shown.
                    var diagnostic = CodeEditor.ParseDiagnostics(Result.Error, "error").FirstOrDefault();
                    builder.OpenElement(49, "div");
                    builder.AddAttribute(50, "class", "sc-error");
                    builder.AddAttribute(51, "role", "alert");
                    builder.AddMarkupContent(52, "<span class=\"sc-glyph\" aria-hidden=\"true\">■</span>");
                    if (diagnostic != null)
                    {
                        builder.OpenElement(53, "span");
                        builder.AddAttribute(54, "class", "sc-line");
                        builder.AddContent(55, "Line " + diagnostic.Line + (diagnostic.Column > 0 ? $":{diagnostic.Column}" : ""));
                        builder.CloseElement();
                    }
                    builder.OpenElement(56, "span");
                    builder.AddAttribute(57, "class", "sc-error-text");
                    builder.AddContent(58, Result.Error);
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // Log lines are rendered in the order the result lists them.
                if (Result.Logs.Count > 0)
                {
                    builder.OpenElement(59, "ol");
                    builder.AddAttribute(60, "class", "sc-logs");
                    builder.AddAttribute(61, "aria-label", "Log output");
                    foreach (var line in Result.Logs)
                    {
                        // The normalised level feeds both the lvl-* class and the label, so the
                        // styling and the text always agree.
                        var lvl = Level(line.Level);
                        builder.OpenElement(62, "li");
                        builder.AddAttribute(63, "class", "sc-log lvl-" + lvl);
                        builder.OpenElement(64, "span");
                        builder.AddAttribute(65, "class", "sc-lvl");
                        builder.AddContent(66, LevelLabel(lvl));
                        builder.CloseElement();
                        builder.OpenElement(67, "span");
                        builder.AddAttribute(68, "class", "sc-msg");
                        builder.AddContent(69, line.Message);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                if (Result.Actions.Count > 0)
                {
                    builder.OpenElement(70, "div");
                    builder.AddAttribute(71, "class", "sc-actions-title");
                    builder.AddContent(72, $"Actions returned ({Result.Actions.Count})");
                    builder.CloseElement();
                    builder.OpenElement(73, "ol");
                    builder.AddAttribute(74, "class", "sc-actions");
                    builder.AddAttribute(75, "aria-label", "Actions returned");
                    foreach (var action in Result.Actions)
                    {
                        // The note is non-null only for write and toggle actions, so only those
                        // lines get a parenthesised annotation.
                        var (icon, text, note) = Describe(action);
                        builder.OpenElement(76, "li");
                        builder.AddAttribute(77, "class", "sc-action");
                        builder.OpenComponent<Icon>(78);
                        builder.AddComponentParameter(79, "Name", icon);
                        builder.AddComponentParameter(80, "Size", 13);
                        builder.CloseComponent();
                        builder.OpenElement(81, "span");
                        builder.AddAttribute(82, "class", "sc-action-text");
                        builder.AddContent(83, text);
                        builder.CloseElement();
                        if (!string.IsNullOrEmpty(note))
                        {
                            builder.OpenElement(84, "span");
                            builder.AddAttribute(85, "class", "sc-action-note");
                            builder.AddContent(86, "(" + note + ")");
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                // Shown only for a successful run with nothing else to show; a failed run with no
                // error text, logs or actions leaves the body empty.
                if (Result.Ok && Result.Logs.Count == 0 && Result.Actions.Count == 0 && string.IsNullOrEmpty(Result.Error))
                {
                    builder.AddMarkupContent(87, "<p class=\"sc-nothing\">Finished without output: no log lines and no actions.</p>");
                }
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    // =========================================================
    // Output (duration formatting and the log levels put on log lines)
    // =========================================================

    private static string FormatDuration(double ms) => ms < 10 ? $"{ms:0.##} ms" : ms < 1000 ? $"{ms:0} ms" : $"{ms / 1000:0.00} s";

    /// <summary>
    /// Matching is case-insensitive but exact: "WARNING" gives "warn", "fatal" gives "error", and
    /// null, "verbose" or " warn" with spaces all fall back to "info".
    /// </summary>
    private static string Level(string? level) => (level ?? "").ToLowerInvariant() switch
    {
        "warn" or "warning" => "warn",
        "error" or "fatal" or "err" => "error",
        "debug" or "trace" => "debug",
        _ => "info",
    };

    /// <summary>
    /// Level only returns these four values, so the default arm covers "info".
    /// </summary>
    private static string LevelLabel(string lvl) => lvl switch { "warn" => "WARN", "error" => "ERROR", "debug" => "DEBUG", _ => "INFO" };

    // =========================================================
    // Actions (a script's action list, described one line each: icon · human text · optional note)
    // =========================================================

    private string WriteNote => !string.Equals(Mode, "server", System.StringComparison.OrdinalIgnoreCase)
        ? "operator will be asked to confirm"
        : DryRun ? "dry run, not sent to the device" : "sent to the device, audited";

    /// <summary>
    /// Null or empty gives an empty string; otherwise pairs are joined in dictionary order, so
    /// {page: "2"} gives " (page=2)". Keys and values are not escaped.
    /// </summary>
    private static string Params(Dictionary<string, string>? p) => p == null || p.Count == 0 ? ""
        : " (" + string.Join(", ", p.Select(kv => kv.Key + "=" + kv.Value)) + ")";

    /// <summary>
    /// The action type is matched case-insensitively. Write and toggle take WriteNote, where any
    /// Mode other than "server" (in any casing) counts as UI mode and gets the confirmation note.
    /// Null Target or Value interpolate as empty text.
    /// </summary>
    private (string Icon, string Text, string? Note) Describe(ScriptAction a)
    {
        switch ((a.Type ?? "").ToLowerInvariant())
        {
            case "write": return ("zap", $"write {a.Target} = {a.Value}", WriteNote);
            case "toggle": return ("zap", $"toggle {a.Target}", WriteNote);
            case "setvar": return ("code", $"set @{a.Target} = {a.Value}", null);
            case "notify":
                // Both "error" and "warn" targets use the "warn" icon name, and any other target,
                // including an empty one, uses "info". The text shows "info" when the target is
                // empty.
                var nlvl = string.Equals(a.Target, "error", System.StringComparison.OrdinalIgnoreCase) ? "warn"
                         : string.Equals(a.Target, "warn", System.StringComparison.OrdinalIgnoreCase) ? "warn" : "info";
                return (nlvl, $"notify ({(string.IsNullOrEmpty(a.Target) ? "info" : a.Target)}): {a.Value}", null);
            case "navigate": return ("arrow-right", $"navigate → {a.Target}{Params(a.Params)}", null);
            case "popup": return ("popup", $"popup → {a.Target}{Params(a.Params)}", null);
            // An empty target closes without naming a popup, so the text drops the trailing name.
            case "closepopup": return ("x", string.IsNullOrEmpty(a.Target) ? "close popup" : $"close popup {a.Target}", null);
            case "back": return ("back", "back", null);
            case "faceplate": return ("gauge", $"faceplate {a.Target} · {a.Value}", null);
            case "trend": return ("trend", $"trend {a.Value}", null);
            case "url": return ("external", $"open {a.Target}", null);
            case "scene": return ("cube", $"scene.{a.Target}({a.Value})", null);
            // Unknown types keep their original casing. Trim only strips the ends, so Type "beep"
            // with no Target or Value gives "beep", but an empty Target with Value 5 gives "beep
            // 5".
            default: return ("play", $"{a.Type} {a.Target} {a.Value}".Trim(), null);
        }
    }
}
