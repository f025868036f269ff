/*
 * Code-behind for an admin-only Razor page at /system that manages storage policy and statistics,
 * backups and restore, an upgrade report, and project export and import, all through ApiClient.
 * Initialization loads the storage policy and then the storage statistics. The backup and upgrade
 * data are fetched only when their tabs are opened. Actions share the _busy flag and report
 * through Alert, which keeps one message and its success flag. Purge and compact first go through
 * the confirm dialog, while saving the policy and importing a project first go through the
 * signature gate.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using ModbusDatalogger.Client.Components;
using ModbusDatalogger.Client.Layout;
using ModbusDatalogger.Client.Services;

namespace ModbusDatalogger.Client.Pages;

[Route("/system")]
[Layout(typeof(EngineeringLayout))]
[Authorize(Roles = "Admin")]
public partial class SystemSettings
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ApiClient Api { get; set; } = default!;

    private string _tab = "storage";
    private StorageStats? _stats;
    private StoragePolicy _storage = new();
    private List<BackupFile> _backups = new();
    private UpgradeReportDto? _upgrade;
    private bool _busy, _purging, _vacuuming;
    private string? _alert;
    private bool _alertOk;

    // restore dialog
    private string? _restoreTarget;
    private bool _restoreStaged;
    private string? _restoreError;

    // project export / import
    private bool _exportSecrets;
    private bool _importOverwrite = true;
    private bool _importActivate;
    private string? _importJson, _importName;
    private ProjectImportResult? _importResult;

    /// <summary>
    /// Initialized with null!, so the handlers that call these rely on them being assigned before
    /// they run.
    /// </summary>
    private ConfirmDialog _confirm = null!;
    private SignGate _sign = null!;

    protected override async Task OnInitializedAsync()
    {
        var p = await Api.GetStoragePolicyAsync();
        // When no policy comes back, the default StoragePolicy is kept.
        if (p.Data is not null)
            _storage = p.Data;
        await LoadStats();
    }

    private void Alert(string m, bool ok) { _alert = m; _alertOk = ok; }

    private async Task LoadStats()
    {
        // Any exception is swallowed, so _stats keeps its previous value, which is null on first
        // load.
        try { _stats = (await Api.GetStorageStatsAsync()).Data; }
        catch { /* shown as skeleton */ }
    }

    private async Task OpenBackups()
    {
        _tab = "backup";
        try
        {
            var r = await Api.GetBackupsAsync();
            // A null payload becomes an empty list. On an exception the previous list is kept.
            _backups = r.Data ?? new();
        }
        catch { }
    }

    private async Task OpenUpgrade()
    {
        _tab = "upgrade";
        // There is no try here, so an API exception propagates, unlike in OpenBackups.
        var r = await Api.GetUpgradeReportAsync();
        _upgrade = r.Data ?? new();
    }

    // ---- storage ----

    private async Task PurgeNow()
    {
        // With RetentionDays 30 and ArchiveBeforePurge true, the text reads "Records older than 30
        // day(s) are deleted now (archived to CSV first). This cannot be undone."
        if (!await _confirm.AskAsync("Purge old history?",
                $"Records older than {_storage.RetentionDays} day(s) are deleted now" +
                $"{(_storage.ArchiveBeforePurge ? " (archived to CSV first)" : "")}. This cannot be undone.",
                "Purge", true, "PURGE"))
            return;

        _purging = true;
        var r = await Api.PurgeStorageAsync();
        _purging = false;
        Alert(r.Message ?? (r.Success ? "Purge completed." : "Purge failed."), r.Success);
        // Stats are reloaded so the displayed sizes reflect the purge.
        await LoadStats();
    }

    private async Task VacuumNow()
    {
        if (!await _confirm.AskAsync("Compact the database?",
                "Reclaims free disk space. Logging pauses while it runs (minutes on a large database), and it needs free disk space about the size of the database.",
                "Compact", true))
            return;

        _vacuuming = true;
        var r = await Api.VacuumStorageAsync();
        _vacuuming = false;
        Alert(r.Message ?? (r.Success ? "Database compacted." : "Compact failed."), r.Success);
        await LoadStats();
    }

    private async Task SaveStorage()
    {
        // If the signature is cancelled, nothing is saved. Otherwise the signature is sent along
        // with the policy.
        var (ok, sig) = await _sign.RequestAsync("Save storage policy", "Configuration change");
        if (!ok) return;
        _busy = true;
        var r = await Api.UpdateStoragePolicyAsync(_storage, sig);
        _busy = false;
        Alert(r.Message ?? (r.Success ? "Storage policy saved." : "Failed to save."), r.Success);
    }

    private async Task BackupNow()
    {
        _busy = true;
        var r = await Api.BackupStorageNowAsync();
        _busy = false;
        Alert(r.Message ?? (r.Success ? "Backup created." : "Backup failed."), r.Success);
        // The policy is re-read from the server, which replaces any unsaved local edits.
        var p = await Api.GetStoragePolicyAsync();
        if (p.Data is not null)
            _storage = p.Data;
    }

    /// <summary>
    /// _restoreTarget must be set before this is called. On failure only _restoreError is set and
    /// the target stays. On success the target is cleared and the restore is marked staged.
    /// </summary>
    private async Task StageRestore((string Password, string Reason) s)
    {
        _busy = true;
        try
        {
            var r = await Api.StageRestoreAsync(_restoreTarget!, s.Password, s.Reason);
            if (!r.Success)
            {
                _restoreError = r.Message;
                return;
            }
            Alert(r.Message!, true);
            _restoreStaged = true;
            _restoreTarget = null;
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task RestartService()
    {
        var r = await Api.RestartServiceAsync();
        Alert(r.Message!, r.Success);
    }

    // ---- project export / import ----

    private async Task ExportProject()
    {
        _busy = true;
        try
        {
            var bytes = await Api.ExportProjectAsync(_exportSecrets);
            // The file name uses the local clock in the pattern
            // torroria-project-yyyyMMdd-HHmm.json, and the bytes are passed to the JS function as
            // base64.
            await JS.InvokeVoidAsync("torroriaDownload",
                $"torroria-project-{DateTime.Now:yyyyMMdd-HHmm}.json", "application/json",
                Convert.ToBase64String(bytes));
            Alert("Project exported" + (_exportSecrets ? ". The file contains passwords; store it securely" : "") + ".", true);
        }
        catch (Exception ex) { Alert(ex.Message, false); }
        finally { _busy = false; }
    }

    private async Task PickProject(InputFileChangeEventArgs e)
    {
        try
        {
            // Reads are capped at 20,000,000 bytes. A larger file throws and the message is shown
            // as a failed alert.
            using var reader = new StreamReader(e.File.OpenReadStream(20_000_000));
            _importJson = await reader.ReadToEndAsync();
            _importName = e.File.Name;
            // Any previous import result is cleared so it doesn't describe the newly picked file.
            _importResult = null;
        }
        catch (Exception ex) { Alert(ex.Message, false); }
    }

    private async Task ImportProject()
    {
        // If no file has been picked, this does nothing.
        if (_importJson is null) return;
        var (ok, sig) = await _sign.RequestAsync("Import project", "Configuration change");
        if (!ok) return;

        _busy = true;
        try
        {
            // A null signature gives null password and reason.
            var r = await Api.ImportProjectAsync(_importJson, _importActivate, _importOverwrite, sig?.Password, sig?.Reason);
            Alert(r.Message!, r.Success);
            _importResult = r.Data;
        }
        finally { _busy = false; }
    }
}
