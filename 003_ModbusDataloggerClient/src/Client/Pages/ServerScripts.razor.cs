/*
 * Edits the datalogger's server scripts and their run state through ApiClient: saving, dry-run
 * tests, real one-off runs, enabling, deleting, the master scripting switch, the console and
 * version restore. Most actions first flush the editor into _draft, then either call the API
 * directly or go through one shared confirm dialog whose Action returns null to close it or a
 * message to keep it open with that error. After a save the draft is re-snapshotted into
 * _savedJson. After actions that change server state, PollStatusAsync refreshes status. Toasts use
 * a sequence counter so only the newest one is ever auto-cleared.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ModbusDatalogger.Client.Components;
using ModbusDatalogger.Client.Layout;
using ModbusDatalogger.Client.Services;

namespace ModbusDatalogger.Client.Pages;

/// <summary>
/// Server scripting: C# that the datalogger itself runs on a timer, on tag change, on alarm transitions
/// and at startup.  This page edits the automation scripts and the library scripts.
/// </summary>
public partial class ServerScripts : ComponentBase, IAsyncDisposable
{
    [Inject]
    private ApiClient Api { get; set; } = null!;

    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    // ── Data ─────────────────────────────────────────────────────────────
    private bool _loading = true;
    /// <summary>
    /// Loaded scripts; after each successful save the list is re-sorted with automation scripts
    /// first, then libraries, each group by name ignoring case.
    /// </summary>
    private List<ScriptDto> _scripts = new();
    private Dictionary<int, ScriptStatusDto> _status = new();
    private bool _statusOk = true;

    // ── Selection, draft, save ───────────────────────────────────────────
    private string _savedJson = "";
    /// <summary>
    /// Editor squiggles. Emptied after a successful save or a passing run, otherwise parsed from
    /// the server's error text.
    /// </summary>
    private List<CodeEditor.Diagnostic> _diags = new();

    // ── Editor state surviving re-renders; values come from the DOM via the editor ──
    private string _search = "";
    /// <summary>
    /// Filter text for the reference panel. MatchesRef trims it and matches it ignoring case, and
    /// Escape in the search box clears it.
    /// </summary>
    private string _refSearch = "";
    private string _pickerValue = "";
    private bool _settingsOpen = true;
    private bool _refOpen = true;

    // ── Sample event + test (dry run) ────────────────────────────────────
    private string _eventJson = "";
    /// <summary>
    /// True for Test (dry run), false for Run Now. Set together with _testTitle so the Test tab
    /// shows which kind of run it holds.
    /// </summary>
    private bool _testDryRun = true;
    private string _testTitle = "Test run · dry run";

    // ── Console ──────────────────────────────────────────────────────────
    private readonly List<ScriptConsoleLine> _lines = new();
    private bool _consoleOk = true;
    /// <summary>
    /// "all", or "this" to show only lines whose Script equals the open saved script's name (see
    /// VisibleLines).
    /// </summary>
    private string _consoleScope = "all";
    /// <summary>
    /// "all", "warn" (warnings and errors) or "error" (errors only), compared against the level
    /// normalized by LevelOf.
    /// </summary>
    private string _levelFilter = "all";
    private string _bottomTab = "console";

    // ── Version history ──────────────────────────────────────────────────
    private string _revPreviewCode = "";

    // ── Sign-and-confirm dialog + toast ─────────────────────────────────
    private string _dlgTyped = "";
    /// <summary>
    /// Green or red toast. It also picks how long the toast stays: 4 s when true, 7 s when false.
    /// </summary>
    private bool _toastOk = true;

    private readonly CancellationTokenSource _cts = new();

    // ── Save ─────────────────────────────────────────────────────────────

#pragma warning disable CA2007
    /// <summary>
    /// Saves the open script.  With electronic signatures on, every save asks for the reason and the
    /// password; off, one click saves.  A wrong password keeps the prompt open.
    /// </summary>
    private async Task Save()
    {
        // Nothing to save without a draft, for a non-admin, or while a save is already in flight.
        if (_draft is null || !_isAdmin || _saving)
        {
            return;
        }
        if (_editor is not null)
        {
            // Pulls the editor's latest text into the draft first, so the dirty check and
            // validation below see the last keystrokes.
            await _editor.FlushAsync();
        }
        if (!Dirty)
        {
            return;
        }
        // Validate returns a message or null. On a problem the settings panel is opened so the
        // offending field is visible.
        var problem = Validate(_draft);
        if (problem is not null)
        {
            _saveError = problem;
            _settingsOpen = true;
            return;
        }
        _saveError = null;
        if (_esign)
        {
            var name = _draft.Name.Trim();
            // With signatures on, the save runs inside the dialog's Action. DoSaveAsync's returned
            // message keeps the dialog open for a retry.
            OpenDialog(new DialogSpec
            {
                Title = "Save script " + name,
                Body = pb => { pb.OpenElement(0, "p"); pb.AddAttribute(1, "style", "margin:0;"); pb.AddContent(2, "Saving changes "); pb.OpenElement(3, "strong"); pb.AddContent(4, name); pb.CloseElement(); pb.AddContent(5, SavedOf(_draft)?.Enabled == true ? ". It is enabled, so the new code runs on its next trigger" : string.Empty); pb.AddContent(6, "."); pb.CloseElement(); },
                ConfirmText = "Sign & save",
                RequireSign = true,
                Action = async sign => await DoSaveAsync(sign)
            });
            return;
        }
        await DoSaveAsync(null);
    }
#pragma warning restore CA2007

    /// <summary>
    /// Returns null when the outcome has been shown on the page. It returns a message only for a
    /// signed save whose error mentions the password or signature, so the dialog keeps asking.
    /// </summary>
    private async Task<string?> DoSaveAsync(ESign? sign)
    {
        if (_draft is null)
        {
            return null;
        }
        _saving = true;
        // Renders the saving state before the network await.
        StateHasChanged();
        try
        {
            // Normalizes a copy, so a failed save leaves the user's draft exactly as typed.
            var dto = Clone(_draft);
            dto.Name = dto.Name.Trim();
            // Line endings are unified, e.g. "a\r\nb" is sent as "a\nb".
            dto.Code = (dto.Code ?? "").Replace("\r\n", "\n");
            if (dto.Kind != "library" && dto.Trigger == "tagchange")
            {
                // The Tags field is rebuilt from WatchedTags for tag-change triggers, e.g. T1 and
                // T2 become "T1, T2".
                dto.Tags = string.Join(", ", WatchedTags(dto));
            }
            if (dto.Id != 0)
            {
                var saved = SavedOf(dto);
                if (saved is not null)
                {
                    dto.Enabled = saved.Enabled; // enable/disable is its own button, not a dirty edit
                }
            }
            var resp = await Api.SaveScriptAsync(dto, sign);
            if (resp is { Success: true, Data: not null })
            {
                // Read before _draft is replaced, because a new script has Id 0 only until the
                // server assigns one.
                var isNew = _draft.Id == 0;
                // Matched by the server's id. A newly created script is not found, so it is
                // appended.
                var index = _scripts.FindIndex(s => s.Id == resp.Data.Id);
                if (index >= 0)
                {
                    _scripts[index] = resp.Data;
                }
                else
                {
                    _scripts.Add(resp.Data);
                }
                // Automation before libraries (what the user is working on first), then by name.
                _scripts = _scripts.OrderBy(s => s.Kind == "library" ? 1 : 0)
                    .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
                var refreshed = Clone(resp.Data);
                if (string.IsNullOrEmpty(refreshed.Code))
                {
                    refreshed.Code = dto.Code; // a server too old to return code keeps the typed text
                }
                _draft = refreshed;
                // Snapshot taken from the draft just returned by the server, so the editor starts
                // clean after saving.
                _savedJson = Snapshot(_draft);
                _diags = new List<CodeEditor.Diagnostic>();
                _saveError = null;
                Toast(isNew ? "Script “" + refreshed.Name + "” created (disabled; enable it when ready)." : "Saved “" + refreshed.Name + "”.");
                await PollStatusAsync();
                return null;
            }
            var message = resp.Message ?? "Save failed. The server did not answer.";
            // Only password or signature errors go back to the dialog. Any other failure closes it
            // and is shown beside the editor instead.
            if (sign != null
                && (message.Contains("password", StringComparison.OrdinalIgnoreCase) || message.Contains("signature", StringComparison.OrdinalIgnoreCase)))
            {
                return message;
            }
            _saveError = message;
            _diags = CodeEditor.ParseDiagnostics(message, "error");
            return null;
        }
        finally
        {
            // Clears the saving flag even when the API call throws.
            _saving = false;
        }
    }

    // ── Test (dry run) ───────────────────────────────────────────────────

    private async Task Test()
    {
        if (_draft is null || _testing)
        {
            return;
        }
        if (_editor is not null)
        {
            await _editor.FlushAsync();
        }
        string eventJson;
        // Scripts that need a sample event use the user's JSON. It is parsed only to validate it
        // and is sent on as text.
        if (NeedsEvent(_draft))
        {
            try
            {
                using var check = JsonDocument.Parse(_eventJson);
                _eventError = null;
            }
            catch (JsonException ex)
            {
                // Only the first sentence of the parser message is kept, e.g. "'x' is an invalid
                // start of a value. Path: $" becomes "'x' is an invalid start of a value".
                _eventError = "Sample event is not valid JSON: " + ex.Message.Split('.')[0];
                _eventOpen = true;
                return;
            }
            eventJson = _eventJson;
        }
        else
        {
            eventJson = DefaultEvent(_draft);
        }
        _testing = true;
        _testDryRun = true;
        _testTitle = "Test run · dry run";
        _testError = null;
        ShowTab("test");
        StateHasChanged();
        try
        {
            // Tests the draft's current code, saved or not. Libraries have no trigger of their
            // own, so they run as "manual".
            var resp = await Api.TestScriptAsync(new ScriptTestRequest
            {
                Code = _draft.Code ?? "",
                Mode = "server",
                Trigger = _draft.Kind == "library" ? "manual" : _draft.Trigger,
                EventJson = eventJson
            });
            ApplyRunResult(resp, "The test could not run. The server did not answer.");
        }
        catch (Exception ex)
        {
            _testResult = null;
            _testError = ex.Message;
        }
        finally
        {
            _testing = false;
        }
    }

    /// <summary>Shows a run result in the Test tab, or the failure it could not produce, and lights the editor squiggles.</summary>
    private void ApplyRunResult(ApiResponse<ScriptRunResult> resp, string fallback)
    {
        // Data present means the script ran, even if it failed; its Ok flag decides between
        // clearing squiggles and parsing its Error text.
        if (resp.Data != null)
        {
            _testResult = resp.Data;
            _testError = null;
            _diags = resp.Data.Ok ? new List<CodeEditor.Diagnostic>() : CodeEditor.ParseDiagnostics(resp.Data.Error, "error");
        }
        else
        {
            // No data means no run happened, so the response message (or the given fallback) is
            // shown and parsed for squiggles.
            _testResult = null;
            _testError = resp.Message ?? fallback;
            _diags = CodeEditor.ParseDiagnostics(_testError, "error");
        }
    }

    /// <summary>
    /// Run This Script Now: runs the SAVED version of the open script once, on the server, for real.
    /// Real meaning tags.write() reaches the devices (write-enable and limits still apply) and anything
    /// else the script does happens.  Unsaved edits are not run; a dirty draft is called out in the prompt.
    /// </summary>
    private void RunNow()
    {
        // Only a script with a saved counterpart can run, since the server runs the saved code by
        // id.
        if (_draft is null || !_isAdmin || SavedOf(_draft) is not { } saved)
        {
            return;
        }
        // Captured when the dialog opens, so the warning reflects the draft at that moment.
        var dirty = Dirty;
        OpenDialog(new DialogSpec
        {
            Title = "Run " + saved.Name + " now?",
            Body = pb =>
            {
                // Render-tree sequence numbers are fixed per call site and increase in source
                // order, as Blazor's diffing expects.
                pb.OpenElement(0, "div");
                pb.OpenElement(1, "p");
                pb.AddAttribute(2, "style", "margin:0 0 0.5rem;");
                pb.AddContent(3, "Runs the ");
                pb.AddMarkupContent(4, "<strong>saved</strong> version of ");
                pb.OpenElement(5, "strong");
                pb.AddContent(6, saved.Name);
                pb.CloseElement();
                pb.AddContent(7, " once, now.");
                pb.CloseElement();
                pb.AddMarkupContent(8, "\n                        ");
                pb.OpenElement(9, "p");
                pb.AddAttribute(10, "style", "margin:0;");
                pb.AddContent(11, "This is a real run: ");
                pb.AddMarkupContent(12, "<code>tags.write()</code> calls go to the devices (write-enable and limits still apply) and are audited as ");
                pb.OpenElement(13, "code");
                pb.AddContent(14, "script:");
                pb.AddContent(15, saved.Name);
                pb.CloseElement();
                pb.AddContent(16, ".");
                pb.CloseElement();
                if (dirty)
                {
                    pb.AddMarkupContent(17, "<p class=\"scr-bad\" style=\"margin:0.5rem 0 0;\">Your unsaved changes are not included.</p>");
                }
                pb.CloseElement();
            },
            ConfirmText = _esign ? "Sign & run now" : "Run now",
            RequireSign = _esign,
            Action = async sign =>
            {
                _testing = true;
                _testDryRun = false;
                _testTitle = "Run now · " + saved.Name;
                _testError = null;
                ShowTab("test");
                try
                {
                    // Runs the saved version by id, so unsaved edits in the draft are never sent.
                    var resp = await Api.RunScriptNowAsync(saved.Id, sign);
                    ApplyRunResult(resp, "The script could not run. The server did not answer.");
                    // A run that produced a result, even a failing one, is shown in the Test tab.
                    // A toast is added only when there was no result and the call failed.
                    if (resp.Data == null && !resp.Success)
                    {
                        Toast(_testError ?? "Run failed.", false);
                    }
                }
                finally
                {
                    _testing = false;
                }
                // Always returns null: whatever happened is shown in the Test tab or a toast, so
                // the dialog closes.
                await PollStatusAsync();
                return null;
            }
        });
    }

    // ── Enable ───────────────────────────────────────────────────────────

#pragma warning disable CA2007
    /// <summary>
    /// Enabling or disabling is a state change that always asks first; with electronic signatures on
    /// it needs the reason and the password.
    /// </summary>
    private void ToggleEnabled()
    {
        if (_draft is null || !_isAdmin || SavedOf(_draft) is not { } saved)
        {
            return;
        }
        // The new state is the inverse of the saved script's flag, not of the draft's.
        var enable = !saved.Enabled;
        var trigger = TriggerLabel(saved);
        OpenDialog(new DialogSpec
        {
            Title = (enable ? "Enable" : "Disable") + " " + saved.Name,
            Body = enable
                ? pb => { pb.AddMarkupContent(0, "<p style=\"margin:0;\">From the server's next restart this code runs on its own, on <strong>" + Html(trigger) + "</strong>. Code that writes to devices needs the device's write permission.</p>"); }
                : pb => { pb.AddMarkupContent(0, "<p style=\"margin:0;\">Stops <strong>" + Html(trigger) + "</strong> scripts from running on their own. A run already in progress finishes.</p>"); },
            ConfirmText = _esign ? (enable ? "Sign & enable" : "Sign & disable") : enable ? "Enable" : "Disable",
            RequireSign = _esign,
            Danger = false,
            Action = async sign =>
            {
                var resp = await Api.SetScriptEnabledAsync(saved.Id, enable, sign);
                // Returning the message keeps the dialog open with the error.
                if (!resp.Success)
                {
                    // A wrong password keeps the prompt up so it can be retried.
                    var message = resp.Message ?? "The state was not changed. The server did not answer.";
                    return message;
                }
                // Updates the script object held in _scripts in place, so the list reflects the
                // change without reloading.
                saved.Enabled = enable;
                if (_draft.Id == saved.Id)
                {
                    _draft.Enabled = enable;
                }
                _savedJson = Snapshot(_draft);
                Toast(enable ? "“" + saved.Name + "” is enabled." : "“" + saved.Name + "” is disabled.");
                await PollStatusAsync();
                return null;
            }
        });
    }
#pragma warning restore CA2007

    // ── Delete ───────────────────────────────────────────────────────────

    /// <summary>Deleting a saved script: a deleting state change, and a type-to-confirm check on top.</summary>
    private async Task Delete()
    {
        if (_draft is null || !_isAdmin)
        {
            return;
        }
        // A never-saved draft has nothing on the server, so deleting it just discards it after a
        // confirm.
        if (_draft.Id == 0)
        {
            await DiscardNewAsync();
            return;
        }
        if (SavedOf(_draft) is not { } saved)
        {
            return;
        }
        // The dialog's confirm is tied to TypeToConfirm, the saved name to be typed in.
        OpenDialog(new DialogSpec
        {
            Title = "Delete script " + saved.Name,
            Body = pb =>
            {
                pb.OpenElement(0, "p");
                pb.AddAttribute(1, "style", "margin:0;");
                pb.AddContent(2, "Deletes this script for good. The code is kept in ");
                pb.OpenElement(3, "strong");
                pb.AddContent(4, "version history");
                pb.CloseElement();
                pb.AddContent(5, " and anything still using it by hand stops finding it.");
                pb.CloseElement();
                pb.AddMarkupContent(6, "\n                ");
                pb.OpenElement(7, "p");
                pb.AddAttribute(8, "style", "margin:0.5rem 0 0;");
                pb.AddContent(9, "To confirm, type the script name:");
                pb.CloseElement();
            },
            ConfirmText = _esign ? "Sign & delete" : "Delete script",
            Danger = true,
            RequireSign = _esign,
            TypeToConfirm = saved.Name,
            Action = async sign =>
            {
                var resp = await Api.DeleteScriptAsync(saved.Id, sign);
                if (!resp.Success)
                {
                    return resp.Message ?? "The script was not deleted. The server did not answer.";
                }
                // Removes by reference the same object SavedOf found in the list.
                _scripts.Remove(saved);
                if (_draft.Id == saved.Id)
                {
                    _draft = null;
                    _savedJson = "";
                    // No saved script is open now; drop any stale unknown-names-on-test warnings.
                    _diags = new List<CodeEditor.Diagnostic>();
                    // Opens the first remaining script, if any. With none left the editor stays
                    // empty.
                    if (_scripts.FirstOrDefault() is { } next)
                    {
                        Load(next);
                    }
                }
                Toast("“" + saved.Name + "” is deleted.");
                await PollStatusAsync();
                return null;
            }
        });
    }

    private async Task DiscardNewAsync()
    {
        if (_draft is null || _draft.Id != 0)
        {
            return;
        }
        // Declining the confirm leaves the unsaved draft open and untouched.
        if (!await _confirm!.AskAsync("Discard new script?", "“" + _draft.Name + "” has not been saved. Discard it?", "Discard", true))
        {
            return;
        }
        _draft = null;
        _savedJson = "";
        // After discarding, the first saved script is opened, if there is one.
        if (_scripts.FirstOrDefault() is { } saved)
        {
            Load(saved);
        }
    }

    // ── Scripting on / off ───────────────────────────────────────────────

#pragma warning disable CA2007
    /// <summary>Only an admin may change the master switch.</summary>
    private void ToggleScripting()
    {
        if (!_isAdmin || _settings is null)
        {
            return;
        }
        // The requested state is the inverse of the current settings.
        var on = !_settings.Enabled;
        OpenDialog(new DialogSpec
        {
            Title = on ? "Turn scripting on?" : "Turn scripting off?",
            Body = on
                ? pb => { pb.AddMarkupContent(0, "<p style=\"margin:0;\">Every <strong>enabled</strong> server script starts running on its trigger again.</p>\n"); }
                : pb => { pb.AddMarkupContent(0, "<p style=\"margin:0;\">Every server script stops: timers, tag-change, alarm and startup scripts. Use this as the emergency stop for automation. Test runs keep working.</p>"); },
            ConfirmText = on ? _esign ? "Sign & turn on" : "Turn on" : "Turn off",
            RequireSign = on && _esign,
            Danger = !on,
            Action = async sign =>
            {
                var resp = await Api.SaveScriptSettingsAsync(new ScriptSettingsDto { Enabled = on }, sign);
                if (!resp.Success)
                {
                    Toast(resp.Message ?? "The setting was not changed. The server did not answer.", false);
                    return null;
                }
                // If the server answers without data, the requested state is assumed.
                _settings = resp.Data ?? new ScriptSettingsDto { Enabled = on };
                Toast(_settings.Enabled ? "Scripting turned on." : "Scripting turned off. No server script runs.", _settings.Enabled);
                await PollStatusAsync();
                return null;
            }
        });
    }
#pragma warning restore CA2007

    // ── Sign-and-confirm dialog (one per page; state/delete share it) ────

    private void OpenDialog(DialogSpec spec)
    {
        // Clears the previous dialog's error, typed text and busy flag so nothing carries over.
        _dlg = spec;
        _dlgError = null;
        _dlgTyped = "";
        _dlgBusy = false;
    }

    private async Task ConfirmDialogAsync((string Reason, string Password) s)
    {
        // Ignores a second confirm while an action is still running.
        if (_dlg is null || _dlgBusy)
        {
            return;
        }
        // Held locally because _dlg may be replaced or cleared while the action awaits.
        var spec = _dlg;
        _dlgBusy = true;
        _dlgError = null;
        string? error;
        try
        {
            // A signature object is built only when the spec asks for one. Otherwise the Action
            // gets null.
            error = await spec.Action(spec.RequireSign ? new ESign(s.Reason, s.Password) : null);
        }
        catch (Exception ex)
        {
            // A thrown exception becomes dialog error text, so the dialog stays open.
            error = ex.Message;
        }
        _dlgBusy = false;
        // If another dialog was opened, or this one closed, during the await, its state is left
        // alone.
        if (ReferenceEquals(_dlg, spec))
        {
            if (error is null)
            {
                _dlg = null;
            }
            else
            {
                _dlgError = error; // stays open so the user can retry, e.g. a wrong password
            }
        }
    }

    private void CancelDialog()
    {
        // Cancelling is blocked while an action is running, so its result still lands in the
        // dialog.
        if (!_dlgBusy)
        {
            _dlg = null;
            _dlgError = null;
        }
    }

    // ── Toast ────────────────────────────────────────────────────────────

    private void Toast(string message, bool ok = true)
    {
        _toast = message;
        _toastOk = ok;
        // Each toast takes a new number. The delayed clear only hides the toast if no newer one
        // has been shown since.
        var seq = ++_toastSeq;
        // InvokeAsync brings the timer continuation back onto the component's renderer before
        // touching state.
        _ = Task.Delay(ok ? 4000 : 7000).ContinueWith(_ => InvokeAsync(() =>
        {
            if (seq != _toastSeq || _toast is null)
            {
                return;
            }
            _toast = null;
            StateHasChanged();
        }));
    }

    // ── Editor plumbing ──────────────────────────────────────────────────

    /// <summary>Shows or hides the reference panel beside the editor ("View Command List").</summary>
    private void ToggleReference()
    {
        _refOpen = !_refOpen;
    }

    private void RefKey(KeyboardEventArgs e)
    {
        if (e.Key == "Escape" && !string.IsNullOrEmpty(_refSearch))
        {
            _refSearch = "";
        }
    }

    /// <summary>
    /// A blank search matches everything. Otherwise it is a trimmed, case-insensitive substring
    /// test.
    /// </summary>
    private bool MatchesRef(string text)
        => string.IsNullOrWhiteSpace(_refSearch) || text.Contains(_refSearch.Trim(), StringComparison.OrdinalIgnoreCase);

    private static string Html(string text) => System.Net.WebUtility.HtmlEncode(text);

    /// <summary>
    /// Searches the label, signature and info of each server API symbol together, then groups
    /// matches by Group in order of first appearance.
    /// </summary>
    private IEnumerable<IGrouping<string, CodeEditor.ApiSymbol>> RefGroups()
        => CodeEditor.ApiFor("server").Where(a => MatchesRef(a.Label + " " + a.Signature + " " + a.Info)).GroupBy(a => a.Group);

    /// <summary>Inserts the snippet at the editor cursor instead of appending.</summary>
    private async Task Insert(string text)
    {
        // Snippets are inserted only for admins with a live editor.
        if (_editor is null || !_isAdmin)
        {
            return;
        }
        await _editor.InsertAsync(text);
    }

    // ── Console and tests ────────────────────────────────────────────────

    private void ShowTab(string tab)
    {
        // Picking any tab also expands a collapsed console.
        _bottomTab = tab;
        _consoleCollapsed = false;
        if (tab != "console")
        {
            _logElId = null; // off screen: stop forwarding lines through JS until the tab comes back
        }
    }

    private void TogglePause() => _paused = !_paused;

    private void ClearConsole() => _lines.Clear();

    private void ClearTest()
    {
        _testResult = null;
        _testError = null;
    }

    private List<ScriptConsoleLine> VisibleLines()
    {
        IEnumerable<ScriptConsoleLine> lines = _lines;
        // Scoping to "this" applies only to saved scripts. The saved name is used, so log lines
        // still match while the draft's name is edited but unsaved.
        if (_consoleScope == "this" && _draft is { Id: > 0 })
        {
            var name = SavedOf(_draft)?.Name ?? _draft.Name;
            lines = lines.Where(l => string.Equals(l.Script, name, StringComparison.OrdinalIgnoreCase));
        }
        // "warn" keeps warnings and errors, "error" keeps only errors, and any other value keeps
        // all lines.
        lines = _levelFilter switch
        {
            "warn" => lines.Where(l => LevelOf(l.Level) is "warn" or "error"),
            "error" => lines.Where(l => LevelOf(l.Level) == "error"),
            _ => lines
        };
        // Materialized so the filter runs once per call, not on each enumeration.
        return lines.ToList();
    }

    /// <summary>
    /// Normalizes level text, e.g. "Warning" to "warn", "FATAL" to "error", and null or unknown
    /// text to "info".
    /// </summary>
    private static string LevelOf(string? level) => (level ?? "").ToLowerInvariant() switch
    {
        "warn" or "warning" => "warn",
        "error" or "fatal" or "err" => "error",
        "debug" or "trace" => "debug",
        _ => "info"
    };

    private static string LevelLabel(string lvl) => lvl switch { "warn" => "WARN", "error" => "ERROR", "debug" => "DEBUG", _ => "INFO" };

    /// <summary>
    /// Timestamps of unspecified kind are treated as UTC before converting to local time.
    /// </summary>
    private static DateTime LocalTime(DateTime t) => t.Kind switch
    {
        DateTimeKind.Utc => t.ToLocalTime(),
        DateTimeKind.Local => t,
        _ => DateTime.SpecifyKind(t, DateTimeKind.Utc).ToLocalTime()
    };

    // ── Version history + restore ────────────────────────────────────────

    private async Task OpenHistory()
    {
        // Only a saved script (Id above 0) has revisions to list.
        if (_draft is not { Id: > 0 } saved)
        {
            return; // unsaved drafts have no history yet
        }
        _historyOpen = true;
        _focusHistory = true; // focus moves into the modal once it renders (a11y)
        _revLoading = true;
        _revError = null;
        _revPreview = null;
        StateHasChanged();
        try
        {
            var resp = await Api.GetRevisionsAsync("script", saved.Id);
            if (resp is { Success: true, Data: not null })
            {
                // Newest revision first.
                _revisions = resp.Data.OrderByDescending(x => x.SavedAt).ToList();
            }
            else
            {
                _revError = resp.Message ?? "The version history could not be loaded.";
            }
        }
        catch (Exception ex)
        {
            _revError = ex.Message;
        }
        // Cleared after both success and failure, so the modal never stays stuck loading.
        _revLoading = false;
    }

    private void CloseHistory()
    {
        _historyOpen = false;
        _revPreview = null;
    }

    private void HistoryKey(KeyboardEventArgs e)
    {
        if (e.Key == "Escape")
        {
            CloseHistory();
        }
    }

    private async Task PreviewRevision(RevisionSummary rev)
    {
        // Renders the loading state before the fetch.
        _revPreviewLoading = true;
        StateHasChanged();
        try
        {
            var resp = await Api.GetRevisionAsync(rev.Id);
            if (resp is { Success: true, Data: not null })
            {
                _revPreview = resp.Data;
                // The snapshot JSON is reduced to its code text for the preview and for
                // LoadRevision.
                _revPreviewCode = ExtractCode(resp.Data.Json);
            }
            else
            {
                Toast(resp.Message ?? "That version could not be loaded.", false);
            }
        }
        catch (Exception ex)
        {
            Toast(ex.Message, false);
        }
        _revPreviewLoading = false;
    }

    /// <summary>
    /// Pulls "code" out of a version snapshot.  A snapshot without a string "code" property, or that
    /// is not JSON, returns the raw text as-is.
    /// </summary>
    private static string ExtractCode(string json)
    {
        // An empty snapshot yields an empty preview.
        if (string.IsNullOrEmpty(json))
        {
            return "";
        }
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                // The first property named "code", ignoring case, wins, but only when its value is
                // a string.
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    if (string.Equals(prop.Name, "code", StringComparison.OrdinalIgnoreCase)
                        && prop.Value.ValueKind == JsonValueKind.String)
                    {
                        return (prop.Value.GetString() ?? "").Replace("\r\n", "\n");
                    }
                }
            }
        }
        catch (JsonException)
        {
            // Not JSON at all; fall through to the raw text.
        }
        // Also reached for JSON without a string code, e.g. {"code":5} returns that whole text.
        return json;
    }

    /// <summary>
    /// Replaces the editor text with the previewed version, then dismisses the modal: the user lands
    /// straight in the editor ready to Save, Run Now, or further edit.  From the load until Save it is
    /// an unsaved change like any other, and the original revision is never modified.
    /// </summary>
    private void LoadRevision()
    {
        // Restoring needs an open draft, a loaded preview and an admin.
        if (_draft is null || _revPreview is null || !_isAdmin)
        {
            return;
        }
        // Only the draft's code changes, so it now differs from _savedJson and counts as unsaved
        // until Save.
        _draft.Code = _revPreviewCode;
        // The revision time is shown in local time, formatted as "yyyy-MM-dd HH:mm".
        var when = LocalTime(_revPreview.SavedAt).ToString("yyyy-MM-dd HH:mm");
        CloseHistory();
        Toast("Version of " + when + " loaded into the editor. Review it, then save to restore it (Ctrl+Z undoes).");
    }
}
