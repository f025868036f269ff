/*
 * Runs a workspace for editing server-side scripts. On start it reads the user's Admin role, the
 * e-signature setting, the script settings, the script list and their status. It then opens a
 * script (the query id, else the first non-library script, else any) and starts a background poll
 * loop. Edits go to a draft, and a JSON snapshot of the draft is compared with one taken at load
 * time to detect unsaved changes. Switching scripts, creating one or leaving the page first
 * flushes the editor and asks before dropping those changes. The poll loop and the imported JS
 * module are stopped and released in DisposeAsync.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ModbusDatalogger.Client.Components;
using ModbusDatalogger.Client.Services;
using System.Text.Json;

namespace ModbusDatalogger.Client.Pages;

/// <summary>Server-side scripting workspace.</summary>
public partial class ServerScripts : ComponentBase, IAsyncDisposable
{
    [CascadingParameter] private Task<AuthenticationState>? AuthState { get; set; }

    /// <summary>Deep link, e.g. from the alarm manager.</summary>
    [SupplyParameterFromQuery(Name = "id")] public int? QueryId { get; set; }

    /// <summary>
    /// True when the dialog asks for no confirmation phrase; otherwise the trimmed typed text must
    /// match it ignoring case, so " delete " passes for "DELETE".
    /// </summary>
    private bool DialogTypedOk
    {
        get
        {
            var expected = _dlg?.TypeToConfirm;
            return string.IsNullOrEmpty(expected)
                   || string.Equals(_dlgTyped.Trim(), expected, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// A new script (Id 0) always counts as dirty; a saved one is dirty when its current snapshot
    /// differs from the one captured when it was loaded.
    /// </summary>
    private bool Dirty => _draft != null && (_draft.Id == 0 || Snapshot(_draft) != _savedJson);

    protected override async Task OnInitializedAsync()
    {
        // Without a cascaded auth state, _isAdmin keeps its default value.
        if (AuthState != null) _isAdmin = (await AuthState).User.IsInRole("Admin");
        try
        {
            // A failure here is swallowed, so _esign keeps its previous value and loading
            // continues.
            var s = await Api.GetSecuritySettingsAsync();
            _esign = s.Data?.RequireESignature ?? false;
        }
        catch
        {
        }
        await LoadSettingsAsync();
        await LoadScriptsAsync();
        await PollStatusAsync();
        // For example, with id=7 in the query and no script 7 in the list, the first non-library
        // script is picked; if every script is a library, the first one is picked.
        ScriptDto? pick = (QueryId is int qid ? _scripts.FirstOrDefault(s => s.Id == qid) : null)
                          ?? _scripts.FirstOrDefault(s => s.Kind != "library") ?? _scripts.FirstOrDefault();
        if (pick != null) Load(pick);
        // Not awaited; the loop stops when DisposeAsync cancels _cts.
        _ = PollLoopAsync(_cts.Token);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            try
            {
                // If the import fails, _mod stays null, and VisibleAsync then treats the page as
                // always visible.
                _mod = await JS.InvokeAsync<IJSObjectReference>("import", "./js/code-editor.js?v=1.7.0");
                // Opened narrow -> start closed.
                if (!await _mod.InvokeAsync<bool>("matchesMedia", "(min-width: 1025px)")
                    && _refOpen)
                {
                    _refOpen = false;
                    StateHasChanged();
                }
            }
            catch
            {
            }
        }
        // _logElId remembers which element autoScroll was attached to, so each new log element is
        // attached once rather than on every render.
        if (_mod != null && _logEl.Id != null && _logEl.Id != _logElId)
        {
            _logElId = _logEl.Id; // the log element appears once the data arrives
            try { await _mod.InvokeVoidAsync("autoScroll", _logEl); }
            catch { }
        }
        if (_focusHistory)
        {
            // The flag is cleared before focusing, so a failed focus is not retried on every later
            // render.
            _focusHistory = false;
            try { await _historyEl.FocusAsync(); }
            catch { }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first lets the pending Task.Delay in the poll loop end with
        // TaskCanceledException before the source is disposed.
        _cts.Cancel();
        _cts.Dispose();
        if (_mod != null)
            try { await _mod.DisposeAsync(); }
            catch { }
    }

    private async Task ReloadAsync()
    {
        _loading = true;
        await LoadScriptsAsync();
        // An open draft is kept across a reload; the first script is loaded only when nothing is
        // selected.
        if (_draft == null && _scripts.Count > 0) Load(_scripts[0]);
    }

    private async Task LoadScriptsAsync()
    {
        try
        {
            var r = await Api.GetScriptsAsync();
            if (r.Success && r.Data != null)
            {
                // Server scripts first, then libraries; each group sorted case-insensitively.
                _scripts = r.Data
                    .OrderBy(s => s.Kind == "library" ? 1 : 0)
                    .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                _loadError = null;
            }
            else
            {
                _loadError = r.Message ?? "The scripts could not be loaded. The server did not answer or does not support scripting yet.";
            }
        }
        catch (Exception ex)
        {
            _loadError = ex.Message;
        }
        _loading = false;
    }

    private async Task LoadSettingsAsync()
    {
        try
        {
            var r = await Api.GetScriptSettingsAsync();
            // On failure or an unsuccessful reply, _settings keeps its previous value.
            if (r.Success && r.Data != null) _settings = r.Data;
        }
        catch
        {
        }
    }

    /// <summary>Ticks every second: the console every other tick, the status every third.
    /// Nothing is polled while the tab is hidden.</summary>
    private async Task PollLoopAsync(CancellationToken ct)
    {
        // With one tick per second, the console is polled at ticks 2, 4, 6 and so on, the status
        // at 3, 6, 9, and both at tick 6.
        var tick = 0;
        await PollConsoleAsync();
        await InvokeAsync(StateHasChanged);
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(1000, ct); }
            catch (TaskCanceledException) { break; }
            tick++;
            // The tick counter still advances while hidden, so the two cadences stay in step when
            // the tab becomes visible again.
            if (!await VisibleAsync()) continue;
            var changed = false;
            if (tick % 2 == 0 && !_paused)
            {
                await PollConsoleAsync();
                changed = true;
            }
            if (tick % 3 == 0)
            {
                await PollStatusAsync();
                changed = true;
            }
            // StateHasChanged goes through InvokeAsync so it runs on the component's dispatcher;
            // nothing is rendered after cancellation.
            if (changed && !ct.IsCancellationRequested) await InvokeAsync(StateHasChanged);
        }
    }

    private async Task<bool> VisibleAsync()
    {
        if (_mod == null) return true;
        try { return await _mod.InvokeAsync<bool>("isDocumentVisible"); }
        catch { return true; }
    }

    private async Task PollStatusAsync()
    {
        try
        {
            var r = await Api.GetScriptStatusAsync();
            _statusOk = r.Success && r.Data != null;
            if (_statusOk)
                _status = r.Data!.GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First());
        }
        catch
        {
            _statusOk = false;
        }
    }

    private async Task PollConsoleAsync()
    {
        try
        {
            // _after is the highest sequence number already held; lines at or below it are skipped
            // so none are added twice.
            var r = await Api.GetScriptConsoleAsync(_after);
            _consoleOk = r.Success;
            if (r.Success && r.Data is { Count: > 0 })
            {
                // The buffer is capped so a chatty script cannot grow it without bound.
                foreach (var line in r.Data.Where(l => l.Seq > _after).OrderBy(l => l.Seq))
                    _lines.Add(line);
                // Math.Max keeps _after from moving backwards if a reply holds only older lines.
                _after = Math.Max(_after, r.Data.Max(l => l.Seq));
                // The oldest lines are dropped; if the list is 30 over MaxConsoleLines, the first
                // 30 are removed.
                if (_lines.Count > MaxConsoleLines)
                    _lines.RemoveRange(0, _lines.Count - MaxConsoleLines);
            }
        }
        catch
        {
            _consoleOk = false;
        }
    }

    private List<ScriptDto> Filtered(string kind, bool ignoreSearch = false)
    {
        // Any kind other than "library" is grouped as "server".
        IEnumerable<ScriptDto> q = _scripts.Where(s => (s.Kind == "library" ? "library" : "server") == kind);
        // An unsaved draft is not in _scripts, so it is put at the top of the list for its own
        // group.
        if (_draft != null && _draft.Id == 0 && (_draft.Kind == "library" ? "library" : "server") == kind)
            q = q.Prepend(_draft); // the unsaved one
        var s = _search.Trim();
        // The search matches name, description or trigger ignoring case; ignoreSearch returns the
        // whole group regardless of the search text.
        if (!ignoreSearch && s.Length > 0)
            q = q.Where(x => x.Name.Contains(s, StringComparison.OrdinalIgnoreCase)
                             || x.Description.Contains(s, StringComparison.OrdinalIgnoreCase)
                             || x.Trigger.Contains(s, StringComparison.OrdinalIgnoreCase));
        return q.ToList();
    }

    /// <summary>
    /// Returns the list entry the draft was cloned from, or null for an unsaved script.
    /// </summary>
    private ScriptDto? SavedOf(ScriptDto d) => d.Id == 0 ? null : _scripts.FirstOrDefault(s => s.Id == d.Id);

    private ScriptStatusDto? StatusOf(ScriptDto s) =>
        s.Id != 0 && _status.TryGetValue(s.Id, out var st) ? st : null;

    /// <summary>
    /// Precedence: unsaved, then any state the server reported, then library, disabled, scripting
    /// switched off in the settings, and finally idle.
    /// </summary>
    private string StateOf(ScriptDto s, ScriptStatusDto? st)
    {
        if (s.Id == 0) return "new";
        if (st != null && !string.IsNullOrEmpty(st.State)) return st.State.ToLowerInvariant();
        if (s.Kind == "library") return "library";
        if (!s.Enabled) return "disabled";
        if (_settings is { Enabled: false }) return "off";
        return "idle";
    }

    private static string StateLabel(string state) => state switch
    {
        "running" => "Running",
        "idle" => "Enabled",
        "faulted" => "Faulted",
        "disabled" => "Disabled",
        "off" => "Off",
        "library" => "Library",
        "new" => "New",
        _ => state
    };

    private static string ChipCss(string state) => state switch
    {
        "running" or "idle" => "ok",
        "faulted" => "bad",
        "new" => "warn",
        _ => "off"
    };

    private string ItemTitle(ScriptDto s, ScriptStatusDto? st, string state)
    {
        // Builds a multi-line tooltip: state and trigger first, then last run, counters, last
        // error and description, each only when present.
        var lines = new List<string> { StateLabel(state) + " · " + TriggerLabel(s) };
        if (st?.LastRunAt is DateTime last)
            lines.Add($"Last run {LocalTime(last):HH:mm:ss}"
                      + (st.LastDurationMs is double ms ? $" ({ms:0.#} ms)" : ""));
        if (st != null) lines.Add($"{st.Runs:N0} runs · {st.Errors:N0} errors");
        if (!string.IsNullOrEmpty(st?.LastError)) lines.Add("Last error: " + st!.LastError);
        if (!string.IsNullOrEmpty(s.Description)) lines.Add(s.Description);
        return string.Join("\n", lines);
    }

    private static string TriggerLabel(ScriptDto s)
    {
        if (s.Kind == "library") return "library";
        return s.Trigger switch
        {
            "timer" => "timer " + FormatInterval(s.IntervalMs),
            "tagchange" => WatchedTags(s).Count is var n && n > 0 ? $"tag change · {n}" : "tag change",
            "alarm" => string.IsNullOrWhiteSpace(s.Tags) ? "alarm" : "alarm · " + s.Tags.Trim() + "*",
            "startup" => "startup",
            "manual" => "manual",
            _ => s.Trigger
        };
    }

    /// <summary>
    /// Examples: 120000 gives "2 min", 90000 gives "90 s" (not a whole minute), and 1500 gives "1.5
    /// s".
    /// </summary>
    private static string FormatInterval(int ms) =>
        ms >= 60000 && ms % 60000 == 0 ? $"{ms / 60000} min" :
        ms % 1000 == 0 ? $"{ms / 1000} s" : $"{ms / 1000.0:0.#} s";

    /// <summary>
    /// 1536 gives "1.5 KB"; 1023 gives "1023 B".
    /// </summary>
    private static string FormatSize(long bytes) =>
        bytes >= 1024 ? $"{bytes / 1024.0:0.#} KB" : $"{bytes} B";

    private string SettingsSummary(ScriptDto d) =>
        d.Kind == "library"
            ? "Library · loaded into every server script"
            : TriggerLabel(d) + (string.IsNullOrWhiteSpace(d.Description) ? "" : " · " + d.Description);

    /// <summary>
    /// Splits on comma, semicolon or newline, trims, drops blanks and removes duplicates ignoring
    /// case; "A, b; a\nC" gives A, b, C.
    /// </summary>
    private static List<string> WatchedTags(ScriptDto s) =>
        (s.Tags ?? "").Split(new[] { ',', ';', '\n' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// A JSON round trip gives the draft its own copy, so edits never touch the list entry that
    /// SavedOf returns.
    /// </summary>
    private static ScriptDto Clone(ScriptDto s) => JsonSerializer.Deserialize<ScriptDto>(JsonSerializer.Serialize(s, Json), Json)!;

    /// <summary>What Dirty compares: the script's own editable fields, with line endings
    /// normalised.</summary>
    private static string Snapshot(ScriptDto s) => JsonSerializer.Serialize(new
    {
        s.Name, s.Description, s.Kind, s.Trigger, s.IntervalMs, s.Tags,
        Code = (s.Code ?? "").Replace("\r\n", "\n")
    }, Json);

    private void Load(ScriptDto s)
    {
        // A new script is used as is and gets an empty saved snapshot; Dirty already treats Id 0
        // as unsaved.
        _draft = s.Id == 0 ? s : Clone(s);
        _savedJson = s.Id == 0 ? "" : Snapshot(_draft);
        _docKey++;
        _diags = [];
        _saveError = null;
        _testResult = null;
        _testError = null;
        _eventError = null;
        // The test event is reset to a sample that matches the loaded script's kind and trigger.
        _eventJson = DefaultEvent(_draft);
        _revisions = null;
        _revPreview = null;
        _historyOpen = false;
        _pickerValue = "";
        // A new script opens with its settings shown.
        _settingsOpen = s.Id == 0;
        // The "this" console scope needs a saved id, so a new script falls back to "all".
        if (_consoleScope == "this" && s.Id == 0) _consoleScope = "all";
        _pickKey++;
    }

    /// <summary>Flushes the editor and asks before unsaved changes are dropped.</summary>
    private async Task<bool> ConfirmDiscardAsync()
    {
        // The editor is flushed before Dirty is read, so the latest typed text is in the draft.
        if (_editor != null) await _editor.FlushAsync();
        if (!Dirty) return true;
        var what = string.IsNullOrWhiteSpace(_draft!.Name) ? "This script" : $"“{_draft.Name}”";
        return await _confirm.AskAsync(
            "Discard unsaved changes?",
            $"{what} has unsaved changes. Discard them?",
            "Discard changes", danger: true);
    }

    private async Task SelectAsync(ScriptDto s)
    {
        // Choosing the script that is already open (same object, or same saved id) does nothing
        // and does not prompt.
        if (_draft != null && (ReferenceEquals(s, _draft) || (s.Id != 0 && s.Id == _draft.Id))) return;
        if (!await ConfirmDiscardAsync()) { _pickKey++; return; }
        Load(s);
    }

    private async Task SelectByName(string name)
    {
        var s = _scripts.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        if (s != null) await SelectAsync(s);
    }

    private async Task OnMobilePick(ChangeEventArgs e)
    {
        var v = e.Value?.ToString() ?? "";
        if (v.StartsWith("new:"))
        {
            // "new:timer" looks up the template whose key is "timer".
            var t = Templates.FirstOrDefault(x => x.Key == v[4..]);
            if (t != null) await NewFromTemplate(t);
        }
        else if (int.TryParse(v, out var id) && _scripts.FirstOrDefault(x => x.Id == id) is { } s)
            await SelectAsync(s);
        _pickKey++;
    }

    private void ToggleNewMenu() => _newMenuOpen = !_newMenuOpen;

    private void MenuKey(KeyboardEventArgs e)
    {
        // Closing is enough; WAI-ARIA menu focus management is more than this needs.
        if (e.Key == "Escape") _newMenuOpen = false;
    }

    private async Task NewFromTemplate(Template t)
    {
        _newMenuOpen = false;
        // The menu closes for everyone, but only admins can create a script.
        if (!_isAdmin) return;
        if (!await ConfirmDiscardAsync()) return;
        var d = new ScriptDto
        {
            Id = 0,
            Name = UniqueName(t.Name),
            Description = "",
            Kind = t.Kind,
            Trigger = t.Trigger,
            IntervalMs = t.IntervalMs,
            Tags = t.Key == "tagchange" ? "TIC101_TARGET, TIC101_SP" : "",
            Code = t.Code.Replace("\r\n", "\n"),
            Enabled = false
        };
        Load(d);
        _settingsOpen = true;
    }

    /// <summary>
    /// If "Timer" and "Timer 2" exist, the result is "Timer 3"; names are compared ignoring case.
    /// </summary>
    private string UniqueName(string baseName)
    {
        var name = baseName;
        var n = 2;
        while (_scripts.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            name = $"{baseName} {n}";
            n++;
        }
        return name;
    }

    private async Task ConfirmLeave(Microsoft.AspNetCore.Components.Routing.LocationChangingContext ctx)
    {
        // Same flush-then-check order as ConfirmDiscardAsync; navigation is blocked only when the
        // user declines.
        if (_editor != null) await _editor.FlushAsync();
        if (!Dirty) return;
        var what = string.IsNullOrWhiteSpace(_draft!.Name) ? "This script" : $"“{_draft.Name}”";
        var ok = await _confirm.AskAsync(
            "Leave without saving?",
            $"{what} has unsaved changes. Leave the page and discard them?",
            "Discard & leave", danger: true);
        if (!ok) ctx.PreventNavigation();
    }

    private void OnTriggerChanged(ChangeEventArgs e)
    {
        if (_draft == null) return;
        var t = e.Value?.ToString() ?? "timer";
        var previous = _draft.Trigger;
        _draft.Trigger = t;
        // The tag field is a watch list for tag changes but a prefix for alarms.
        if (previous == "tagchange" && t == "alarm" || previous == "alarm" && t == "tagchange") _draft.Tags = "";
        // Switching to timer from a trigger whose interval is 0 (for example manual) sets 5000 ms,
        // which passes the 1000 ms minimum in Validate.
        if (t == "timer" && _draft.IntervalMs < 1000) _draft.IntervalMs = 5000;
        _eventJson = DefaultEvent(_draft);
        _eventError = null;
    }

    private void AddWatched(string tag)
    {
        if (_draft == null || string.IsNullOrWhiteSpace(tag)) return;
        var list = WatchedTags(_draft);
        if (!list.Contains(tag.Trim(), StringComparer.OrdinalIgnoreCase)) list.Add(tag.Trim());
        _draft.Tags = string.Join(", ", list);
        _pickerValue = "";
        // While the event panel is open its JSON is left alone, so the user's edits are kept.
        if (!_eventOpen) _eventJson = DefaultEvent(_draft); // the event demo may already hold an edit
    }

    private void RemoveWatched(string tag)
    {
        if (_draft == null) return;
        // Removal ignores case, and the remaining tags are rejoined with ", ".
        _draft.Tags = string.Join(", ", WatchedTags(_draft).Where(t => !string.Equals(t, tag, StringComparison.OrdinalIgnoreCase)));
    }

    private static bool NeedsEvent(ScriptDto d) =>
        d.Kind != "library" && d.Trigger is "tagchange" or "alarm";

    /// <summary>
    /// Tagchange uses the first watched tag, or "TAG". Alarm appends "_LVL" to the trimmed prefix,
    /// so "TK2" gives "TK2_LVL". Names are passed through JsonSerializer so they are escaped as
    /// JSON strings.
    /// </summary>
    private static string DefaultEvent(ScriptDto d) => d.Kind == "library"
            ? """{ "type": "manual" }""" :
        d.Trigger switch
        {
            "tagchange" => "{\n  \"type\": \"tagchange\",\n  \"tag\": " +
                           JsonSerializer.Serialize(WatchedTags(d).FirstOrDefault() ?? "TAG") +
                           ",\n  \"value\": 42.5,\n  \"previous\": 40.1,\n  \"quality\": \"Good\"\n}",
            "alarm" => "{\n  \"type\": \"alarm\",\n  \"name\": \"High level\",\n  \"tag\": " +
                      JsonSerializer.Serialize(string.IsNullOrWhiteSpace(d.Tags) ? "TK101_LVL" : d.Tags.Trim() + "_LVL") +
                      ",\n  \"priority\": 1,\n  \"transition\": \"active\"\n}",
            _ => "{ \"type\": " + JsonSerializer.Serialize(d.Trigger) + " }"
        };

    private void ResetEvent()
    {
        if (_draft == null) return;
        _eventJson = DefaultEvent(_draft);
        _eventError = null;
    }

    /// <summary>Operator-readable validation messages; null when the script can be saved.</summary>
    private string? Validate(ScriptDto d)
    {
        if (string.IsNullOrWhiteSpace(d.Name)) return "Give the script a name.";
        // Names are compared trimmed and ignoring case, and the script itself is excluded by id; a
        // new script (Id 0) is checked against every saved one.
        if (_scripts.Any(s => s.Id != d.Id && string.Equals(s.Name.Trim(), d.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
            return $"Another script is already called “{d.Name.Trim()}”.";
        if (string.IsNullOrWhiteSpace(d.Code)) return "The script has no code.";
        // Checks run in order and the first failure is returned; libraries skip the trigger
        // checks.
        if (d.Kind != "library")
        {
            if (d.Trigger == "timer" && d.IntervalMs < 1000) return "The timer interval must be at least 1000 ms.";
            if (d.Trigger == "tagchange" && WatchedTags(d).Count == 0) return "Add at least one watched tag.";
        }
        return null;
    }
}
