/*
 * Loads the report catalogue and branding once, selects a report, fills the time range from a
 * preset and generates the report through Run. Run and Download share the Loading, Exporting,
 * Error and Report state that the page renders. Run sends the local range as UTC. Download instead
 * reuses the range stored on the last generated report, so editing the pickers without rerunning
 * does not change an export.
 */
using System.Globalization;
using ModbusDatalogger.Client.Components.Shell;
using ModbusDatalogger.Client.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace ModbusDatalogger.Client.Pages;

// Predefined process reports — generated on demand for a time range, shown in the browser as a
// document and exportable to PDF / Excel or printable.
[Authorize, Route("/reports/process")]
public partial class ProcessReports : ComponentBase
{
    private List<ProcessReportInfo> Reports = new();
    private ReportSettings Branding = new();

    private string? Key;
    /// <summary>
    /// These defaults mirror the "24h" preset. OnInitializedAsync recomputes them through
    /// ApplyPreset anyway.
    /// </summary>
    private string Preset = "24h";
    private DateTime From = DateTime.Now.AddHours(-24);
    private DateTime To = DateTime.Now;

    private ProcessReport? Report;
    private bool Loading = true;
    private bool Exporting;
    private string? Error;

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ApiClient Api { get; set; } = default!;

    private static readonly (string Label, string Tag)[] Presets = {
        ("Last hour", "1h"), ("Shift (8 h)", "8h"), ("Today", "today"),
        ("Last 24 h", "24h"), ("Yesterday", "yesterday"), ("Last 7 days", "7d")
    };

    [SupplyParameterFromQuery(Name = "report")]
    public string? QueryReport { get; set; }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var resp = await Api.GetProcessReportsAsync();
            if (resp.Success && resp.Data != null) Reports = resp.Data;

            var branding = await Api.GetReportSettingsAsync();
            if (branding.Success && branding.Data != null) Branding = branding.Data;
        }
        catch (Exception ex) { Error = ex.Message; }

        // Loading is cleared even when loading failed, so the page stops waiting and Error can be
        // shown.
        Loading = false;
        // The query key wins only if it names an available report. Otherwise the first available
        // report is used. With none, Key stays null and no report is generated.
        Key = Reports.FirstOrDefault(r => r.Key == QueryReport && r.Available)?.Key
              ?? Reports.FirstOrDefault(r => r.Available)?.Key;

        ApplyPreset(Preset, run: false);
        if (Key != null) await Run();
    }

    private async Task Choose(string key)
    {
        Key = key;
        await Run();
    }

    private void ApplyPreset(string key, bool run = true)
    {
        Preset = key;
        var now = DateTime.Now;
        (From, To) = key switch
        {
            "1h"        => (now.AddHours(-1), now),
            "8h"        => (now.AddHours(-8), now),
            "today"     => (now.Date, now),
            "yesterday" => (now.Date.AddDays(-1), now.Date),
            "7d"        => (now.AddDays(-7), now),
            _           => (now.AddHours(-24), now),
        };
        // ApplyPreset is synchronous, so Run is started without awaiting. Run catches its own
        // errors.
        if (run) _ = InvokeAsync(Run);
    }

    private void SetFrom(ChangeEventArgs e)
    {
        // Unparseable input is ignored. A parsed value clears Preset to mark the range as custom
        // but does not regenerate the report.
        if (DateTime.TryParse(e.Value?.ToString(), out var d)) { From = d; Preset = ""; }
    }

    private void SetTo(ChangeEventArgs e)
    {
        if (DateTime.TryParse(e.Value?.ToString(), out var d)) { To = d; Preset = ""; }
    }

    private async Task Run()
    {
        if (Key == null) return;
        Loading = true;
        Error = null;
        // Renders the loading state before the await, since the handler only re-renders after it
        // finishes.
        StateHasChanged();

        try
        {
            // The pickers hold local time, and the API receives UTC.
            var resp = await Api.GetProcessReportAsync(Key, From.ToUniversalTime(), To.ToUniversalTime());
            if (resp.Success && resp.Data != null) Report = resp.Data;
            else Error = resp.Message ?? "The report could not be generated.";
        }
        catch (Exception ex) { Error = $"Error: {ex.Message}"; }
        finally
        {
            Loading = false;
            StateHasChanged();
        }
    }

    private async Task Download(string format)
    {
        if (Report == null) return;
        Exporting = true;
        try
        {
            var bytes = await Api.DownloadProcessReportAsync(Report.Key, format, Report.From, Report.To);
            // Any format other than "pdf" is treated as Excel.
            var ext = format == "pdf" ? "pdf" : "xlsx";
            var mime = format == "pdf" ? "application/pdf"
                : "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
            // The name is the report key plus the local start time as yyyyMMdd_HHmm.
            var file = $"{Report.Key}_{Report.From.ToLocalTime():yyyyMMdd_HHmm}.{ext}";
            // The bytes cross to JavaScript as a Base64 string.
            await JS.InvokeVoidAsync("torroriaDownload", file, mime, Convert.ToBase64String(bytes));
        }
        catch (Exception ex) { Error = $"Export error: {ex.Message}"; }
        finally { Exporting = false; }
    }

    private async Task Print()
    {
        // Failures of window.print are swallowed so the page keeps working.
        try { await JS.InvokeVoidAsync("print"); }
        catch { /* printing not available */ }
    }

    private static string StatusText(string s) => s switch
    {
        "ok"   => "OK",
        "warn" => "ATTENTION",
        "bad"  => "OUT OF LIMIT",
        _      => "",
    };

    private static string Fmt(double? v, int dec)
    {
        if (v == null || double.IsNaN(v.Value) || double.IsInfinity(v.Value)) return "N/A";
        // The decimal count is clamped to 0–6. For example, 1234.5 with 2 gives "1,234.50" in
        // invariant culture.
        return v.Value.ToString($"N{Math.Clamp(dec, 0, 6)}", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Matches the value format of an HTML datetime-local input, to minute precision.
    /// </summary>
    private static string Local(DateTime d) => d.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture);
}
