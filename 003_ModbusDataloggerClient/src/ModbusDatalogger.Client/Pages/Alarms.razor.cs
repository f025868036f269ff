/*
 * Code-behind for an alarms page with two modes: runtime mode shows active alarms, shelved rules,
 * the alarm journal and KPIs, while engineering mode opens on alarm rule editing and also hosts
 * notification settings with WhatsApp linking. On start it reads the user's roles, loads tag
 * names, rules and the current alarm summary, then starts a 3-second timer that keeps the summary
 * and active list current. Each action calls ApiClient, reloads the affected lists, reports
 * through Show into the shared Alert/AlertOk pair and, for acknowledge and shelve, asks ShellState
 * to refresh its alarm state.
 */
using System.ComponentModel.DataAnnotations;
using System.Net.Http.Json;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;
using ModbusDatalogger.Client.Components.Shell;
using ModbusDatalogger.Client.Services;
using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Client.Pages;

public partial class Alarms
{
    /// <summary>
    /// When no authentication state cascades in, CanAck stays false.
    /// </summary>
    [CascadingParameter] private Task<AuthenticationState>? AuthState { get; set; }
    [Inject] private ShellState Shell { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private TagCatalogService Catalog { get; set; } = null!;
    [Inject] private ApiClient Api { get; set; } = null!;

    /// <summary>"runtime" (operators: active + shelved + history) or
    /// "engineering" (Admin: the rule configuration).</summary>
    [Parameter] public string Mode { get; set; } = "runtime";
    /// <summary>
    /// Set once at start: true only for users in the Admin or Operator role.
    /// </summary>
    private bool CanAck;
    /// <summary>
    /// Tab values used here: "active", "rules", "kpi", "shelved", "notify" and "history".
    /// </summary>
    private string Tab = "active";
    private AlarmSummary? Summary;
    private AlarmHistoryPage? History;
    private AlarmRule? Editing;
    /// <summary>
    /// Fires every 3 s after a first 3 s delay and is disposed in Dispose.
    /// </summary>
    private Timer? _timer;
    private bool Saving;
    private bool Busy, HistoryLoading;
    private string? Alert;
    private bool AlertOk;
    private List<ActiveAlarm> Active = [];
    private List<AlarmRule> Rules = [];
    private List<string> Tags = [];
    private string AckNote = "";
    /// <summary>
    /// Id of the rule whose extra panel (note and shelve options) is open, or null when none is
    /// open.
    /// </summary>
    private int? MoreFor;
    private static readonly (string Label, int Minutes)[] ShelveOptions =
        [("15 min", 15), ("1 h", 60), ("8 h", 480)];
    private AlarmKpi? Kpi;
    private int KpiHours = 24;
    /// <summary>
    /// The initial window is the last 24 h in local time, which matches the default HPreset of 24.
    /// </summary>
    private AlarmFilter HFilter = new()
    {
        StartDate = DateTime.Now.AddHours(-24),
        EndDate = DateTime.Now,
        PageSize = 50
    };
    /// <summary>
    /// A positive value is a rolling preset in hours; 0 means the user typed a custom Start/End
    /// range.
    /// </summary>
    private int HPreset = 24;
    private static readonly (string Label, int Hours)[] HistoryPresets =
        [("Shift (8 h)", 8), ("24 h", 24), ("7 d", 168)];
    private NotificationSettings? Notify;
    private WhatsAppStatusDto? WhatsAppStatus;
    private bool QrLoading = false;
    private string? WhatsAppQrImage;
    private string? WhatsAppQrStatus;
    /// <summary>
    /// Unacknowledged alarms come first because "Acked" sorts as 1, then lower priority rank, then
    /// newest raised. Two unacked alarms with the same rank list the later RaisedAt first.
    /// </summary>
    private IEnumerable<ActiveAlarm> SortedActive => Active.OrderBy(a => a.State == "Acked" ? 1 : 0)
        .ThenBy(a => ShellState.PriorityRank(a.Priority)).ThenByDescending(a => a.RaisedAt);
    /// <summary>
    /// Rules whose shelving expires soonest are listed first.
    /// </summary>
    private List<AlarmRule> ShelvedRules => Rules
        .Where(r => r.IsShelved).OrderBy(r => r.ShelvedUntil).ToList();

    protected override async Task OnInitializedAsync()
    {
        if (Mode == "engineering") Tab = "rules";
        if (AuthState is not null)
        {
            var user = (await AuthState).User;
            CanAck = user.IsInRole("Admin") || user.IsInRole("Operator");
        }
        await LoadTags();
        await LoadRules();
        await Refresh();
        // Counts timer ticks; with the 3 s period, % 5 reloads the rules every 15 s.
        int tick = 0;
        // The timer callback runs off the renderer's context, so InvokeAsync marshals the work
        // onto it, and StateHasChanged is needed because timer-driven changes trigger no render by
        // themselves.
        _timer = new Timer(async _ => await InvokeAsync(async () =>
        {
            await Refresh();
            // Rule edits (an operator shelving a rule) happen from other
            // screens; pick them up so the Shelved tab is never stale.
            if (Mode != "engineering" && ++tick % 5 == 0) await LoadRules();
            // Re-check the link so a QR-phone scan shows up without a manual refresh.
            if (Tab == "notify" && (Notify?.WhatsAppEnabled ?? false) && WhatsAppStatus?.Connected != true)
                await RefreshWhatsAppStatus();
            StateHasChanged();
        }), null, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3));
    }

    /// <summary>
    /// Errors are swallowed, and a failed call leaves the previous Summary and Active in place.
    /// </summary>
    private async Task Refresh()
    {
        try
        {
            var r = await Api.GetAlarmSummaryAsync();
            if (r.Success) Summary = r.Data;
            var a = await Api.GetActiveAlarmsAsync();
            if (a.Success && a.Data is not null) Active = a.Data;
        }
        catch { }
    }

    private async Task OpenKpiTab()
    {
        Tab = "kpi";
        Alert = null;
        // KPIs load only on the first visit; a different window is chosen by calling LoadKpi
        // directly.
        if (Kpi is null) await LoadKpi(KpiHours);
    }

    private async Task LoadKpi(int hours)
    {
        // KpiHours is set before the request, so the selected window changes even if the fetch
        // fails.
        KpiHours = hours;
        try
        {
            var r = await Api.GetAlarmKpiAsync(hours);
            if (r.Success) Kpi = r.Data;
        }
        catch { }
    }

    private Task Shelve(AlarmRule rule, int minutes) => ShelveRule(rule.Id, rule.Name, minutes);

    /// <summary>
    /// minutes of 0 or less is reported as unshelving. The text uses integer hours from 60 min up,
    /// so 480 gives "8 h", 90 gives "1 h" and 15 gives "15 min".
    /// </summary>
    private async Task ShelveRule(int ruleId, string name, int minutes)
    {
        Busy = true; Alert = null;
        try
        {
            var r = await Api.ShelveAlarmAsync(ruleId, minutes);
            Show(r.Success
                ? (minutes <= 0 ? $"{name} unshelved." : $"{name} shelved for {(minutes >= 60 ? $"{minutes / 60} h" : $"{minutes} min")}.")
                : r.Message ?? "Shelving failed.", r.Success);
            if (r.Success) MoreFor = null;
            // Rules and the alarm lists reload whether or not the shelve succeeded.
            await LoadRules();
            await Refresh(); await Shell.RefreshAlarmsAsync();
        }
        catch (Exception ex) { Show("Error: " + ex.Message, false); }
        finally { Busy = false; }
    }

    private async Task OpenShelvedTab()
    {
        Tab = "shelved";
        Alert = null;
        await LoadRules();
    }

    /// <summary>Time remaining until an UTC instant, as a short operator string.</summary>
    private static string Remaining(DateTime untilUtc)
    {
        var left = untilUtc - DateTime.UtcNow;
        if (left <= TimeSpan.Zero) return "returning";
        return left.TotalHours >= 1
            ? $"{(int)left.TotalHours} h {left.Minutes:00} min"
            : $"{Math.Max(1, (int)Math.Ceiling(left.TotalMinutes))} min";
    }

    private void ToggleMore(int ruleId)
    {
        // Clicking the open rule closes its panel and any other id opens that rule's panel; either
        // way the typed note is discarded.
        MoreFor = MoreFor == ruleId ? null : ruleId;
        AckNote = "";
    }

    private async Task AckNoteKey(KeyboardEventArgs e, int ruleId)
    {
        // Enter acknowledges only when the note has text; a blank note does nothing.
        if (e.Key == "Enter" && !string.IsNullOrWhiteSpace(AckNote))
            await Acknowledge(ruleId, AckNote);
    }

    /// <summary>Open the Notifications tab (Admin). Loads existing settings once;
    /// the form is purely client-side until Save is pressed.</summary>
    private async Task OpenNotifyTab()
    {
        Tab = "notify";
        // On a load failure empty settings are used, so the form still renders; the server
        // message, if any, is shown.
        if (Notify is null)
        {
            try
            {
                var r = await Api.GetNotificationSettingsAsync();
                Notify = r.Success && r.Data is not null ? r.Data : new NotificationSettings();
                if (!r.Success && !string.IsNullOrEmpty(r.Message)) Show(r.Message, false);
            }
            catch { Notify = new NotificationSettings(); }
        }

        // A QR code is requested only when WhatsApp is enabled, not connected and no QR image is
        // already held.
        if (Notify?.WhatsAppEnabled == true)
        {
            await RefreshWhatsAppStatus();
            if (WhatsAppStatus?.Connected != true && string.IsNullOrEmpty(WhatsAppQrImage))
                await FetchWhatsAppQr();
        }
    }

    private async Task RefreshWhatsAppStatus()
    {
        try
        {
            var r = await Api.GetWhatsAppStatusAsync();
            if (r.Success && r.Data is not null)
            {
                WhatsAppStatus = r.Data;
                // A status that is not connected may carry a QR code, which is reused as the image
                // to scan.
                if (!WhatsAppStatus.Connected && !string.IsNullOrEmpty(WhatsAppStatus.Qr))
                    WhatsAppQrImage = WhatsAppStatus.Qr;
            }
        }
        catch { }
    }

    private async Task SaveNotify()
    {
        if (Notify is null) return;
        Saving = true; Alert = null;
        try
        {
            var r = await Api.SaveNotificationSettingsAsync(Notify);
            // The server's returned copy replaces the edited settings.
            if (r.Success && r.Data is not null) Notify = r.Data;
            Show(r.Success
                ? r.Message ?? "Saved."
                : r.Message ?? "Save failed.", r.Success);

            if (Notify?.WhatsAppEnabled == true)
            {
                await RefreshWhatsAppStatus();
                if (WhatsAppStatus?.Connected != true && string.IsNullOrEmpty(WhatsAppQrImage))
                    await FetchWhatsAppQr();
            }
        }
        catch (Exception ex) { Show("Error: " + ex.Message, false); }
        finally { Saving = false; }
    }

    private async Task TestNotify(string channel)
    {
        Alert = null;
        try
        {
            var r = await Api.SendTestNotificationAsync(channel);
            Show(r.Message ?? "Done.", r.Success);
        }
        catch (Exception ex) { Show("Error: " + ex.Message, false); }
    }

    private async Task OnWhatsAppToggled()
    {
        // Automatically fetch QR if enabling and disconnected
        if (Notify?.WhatsAppEnabled == true)
        {
            // Unlike OpenNotifyTab, a QR code is fetched whenever the link is not connected, even
            // if an image is already held.
            await RefreshWhatsAppStatus();
            if (WhatsAppStatus?.Connected != true)
                await FetchWhatsAppQr();
        }
    }

    private async Task FetchWhatsAppQr()
    {
        QrLoading = true;
        WhatsAppQrStatus = "Connecting to WhatsApp bridge...";
        // Renders the loading status before the network calls begin.
        StateHasChanged();
        try
        {
            // Save current config and URL to settings so the backend bridge client connects to the right URL
            try { if (Notify is not null) await Api.SaveNotificationSettingsAsync(Notify); } catch { }

            var r = await Api.GetWhatsAppQrAsync();
            if (r.Success && r.Data is not null)
            {
                if (!string.IsNullOrEmpty(r.Data.QrBase64)) WhatsAppQrImage = r.Data.QrBase64;
                WhatsAppQrStatus = r.Data.Message;
            }
            else
            {
                WhatsAppQrStatus = r.Message;
                Show(r.Message ?? "Failed to retrieve QR code.", false);
            }
            // Status is re-read so a link completed meanwhile is picked up.
            await RefreshWhatsAppStatus();
        }
        catch (Exception ex)
        {
            WhatsAppQrStatus = "Error: " + ex.Message;
            Show("QR error: " + ex.Message, false);
        }
        finally
        {
            QrLoading = false;
            StateHasChanged();
        }
    }

    private async Task UnlinkWhatsApp()
    {
        QrLoading = true;
        try
        {
            var r = await Api.LogoutWhatsAppAsync();
            Show(r.Message ?? "WhatsApp unlinked.", r.Success);
            // Both are cleared so the following FetchWhatsAppQr shows only the new code.
            WhatsAppQrImage = null;
            WhatsAppStatus = null;
            // Automatically reconnect so a fresh QR code is ready to scan
            await FetchWhatsAppQr();
        }
        catch (Exception ex) { Show("Unlink error: " + ex.Message, false); }
        finally { QrLoading = false; }
    }

    private async Task LoadTags()
    {
        try
        {
            var all = await Catalog.GetAsync();
            // System tags are left out of the tags offered to alarm rules.
            Tags = all.Where(t => !t.IsSystem).Select(t => t.Name).ToList();
        }
        catch { }
    }

    private async Task LoadRules()
    {
        try { var r = await Api.GetAlarmRulesAsync(); if (r.Success && r.Data is not null) Rules = r.Data; } catch { }
    }

    private async Task Acknowledge(int ruleId, string? note)
    {
        Busy = true; Alert = null;
        try
        {
            // A blank note is sent as null; otherwise it is trimmed.
            var r = await Api.AckAlarmAsync(ruleId, string.IsNullOrWhiteSpace(note) ? null : note.Trim());
            if (!r.Success)
                Show(r.Message ?? "Acknowledge failed.", false);
            else if (!string.IsNullOrWhiteSpace(note))
                Show("Acknowledged. Note recorded in the alarm journal.", true);
            // The note panel is closed only if it belongs to the acknowledged rule.
            if (r.Success && MoreFor == ruleId) { MoreFor = null; AckNote = ""; }
            await Refresh(); await Shell.RefreshAlarmsAsync();
        }
        catch (Exception ex) { Show("Error: " + ex.Message, false); }
        finally { Busy = false; }
    }

    /// <summary>
    /// A new rule starts on the first known tag, or an empty tag when there are none.
    /// </summary>
    private void NewRule() => Editing = new AlarmRule { Tag = Tags.FirstOrDefault() ?? "" };
    /// <summary>
    /// Edits go to a new object carrying the listed properties, so the Rules entry stays unchanged
    /// until a save reloads the list; discarding Editing abandons the edit.
    /// </summary>
    private void EditRule(AlarmRule r) => Editing = new AlarmRule
    {
        Id = r.Id,
        Name = r.Name,
        Enabled = r.Enabled,
        Tag = r.Tag,
        ConditionType = r.ConditionType,
        Limit = r.Limit,
        Setpoint = r.Setpoint,
        Deadband = r.Deadband,
        OnDelaySec = r.OnDelaySec,
        OffDelaySec = r.OffDelaySec,
        Priority = r.Priority,
        Latching = r.Latching,
        AlarmWhenTrue = r.AlarmWhenTrue,
        NoDataSeconds = r.NoDataSeconds,
        MessageTemplate = r.MessageTemplate
    };

    private async Task SaveRule()
    {
        if (Editing is null) return;
        Saving = true; Alert = null;
        try
        {
            var r = await Api.SaveAlarmRuleAsync(Editing);
            // A successful save closes the editor and reloads the rules; a failed save keeps the
            // editor open for correction.
            if (r.Success) { Editing = null; await LoadRules(); Show("Rule saved.", true); }
            else Show(r.Message ?? "Save failed.", false);
        }
        catch (Exception ex) { Show("Error: " + ex.Message, false); }
        finally { Saving = false; }
    }

    private async Task DeleteRule(AlarmRule r)
    {
        try { await Api.DeleteAlarmRuleAsync(r.Id); await LoadRules(); Show("Rule deleted.", true); }
        catch (Exception ex) { Show("Error: " + ex.Message, false); }
    }

    private async Task LoadHistory()
    {
        HistoryLoading = true;
        try
        {
            var r = await Api.GetAlarmHistoryAsync(HFilter);
            // When the call fails, the previously loaded page stays shown.
            if (r.Success) History = r.Data;
            else Show(r.Message ?? "Could not load the alarm journal.", false);
        }
        catch (Exception ex) { Show("Error: " + ex.Message, false); }
        finally { HistoryLoading = false; }
    }

    /// <summary>
    /// Changes only the page and keeps the current date range and filters.
    /// </summary>
    private async Task HistoryPage(int p) { HFilter.Page = p; await LoadHistory(); }

    private async Task OpenHistoryTab()
    {
        Tab = "history";
        Alert = null;
        // Only the first visit loads the journal, using the current preset or 24 h when a custom
        // range was set.
        if (History is null) await SetHistoryPreset(HPreset == 0 ? 24 : HPreset);
    }

    /// <summary>Preset window (now − hours) refreshed to a fresh "now".</summary>
    private async Task SetHistoryPreset(int hours)
    {
        HPreset = hours;
        // The window is rebuilt from the current local time and returns to page 1.
        HFilter.StartDate = DateTime.Now.AddHours(-hours);
        HFilter.EndDate = DateTime.Now;
        HFilter.Page = 1;
        await LoadHistory();
    }

    /// <summary>Reload with the same preset (fresh "now") or the typed range.</summary>
    private async Task RefreshHistory()
    {
        // A preset slides its window to the present, while a custom range keeps its typed dates
        // and returns to page 1.
        if (HPreset > 0) await SetHistoryPreset(HPreset);
        else await ApplyHistoryFilter();
    }

    /// <summary>Started editing Start / End — the range is authoritative now.</summary>
    private async Task CustomRange()
    {
        // Zero marks the range as custom, so later refreshes keep the typed dates.
        HPreset = 0;
        await ApplyHistoryFilter();
    }

    private async Task ApplyHistoryFilter()
    {
        HFilter.Page = 1;
        await LoadHistory();
    }

    private async Task ExportCsv()
    {
        try
        {
            // The export uses the current filter and passes the bytes as Base64 with file name and
            // MIME type to the page's torroriaDownload script function.
            var bytes = await Api.DownloadAlarmHistoryCsvAsync(HFilter);
            await JS.InvokeVoidAsync("torroriaDownload", "alarm-history.csv", "text/csv",
                Convert.ToBase64String(bytes));
        }
        catch (Exception ex) { Show("Export error: " + ex.Message, false); }
    }

    private void Show(string m, bool ok) { Alert = m; AlertOk = ok; }
    /// <summary>
    /// Stops the refresh timer so it no longer calls into the page.
    /// </summary>
    public void Dispose() => _timer?.Dispose();
}
