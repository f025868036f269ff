/*
 * A confirmation dialog for writes to the controller. ConfirmAsync takes the pending writes, looks
 * up each tag in the catalog, checks whether it may be written and whether the value is within
 * limits, and stores the results as rows. It then returns a task that stays open until the
 * operator confirms or cancels. Confirm sends the rows through ApiClient, as a single write or as
 * a batch. On full success it clears the rows, completes the task with true and raises OnWritten.
 * The dialog is visible exactly while _rows is non-null, and _tcs ties the waiting caller to
 * Confirm or Cancel.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ModbusDatalogger.Client.Components.Shell;
using ModbusDatalogger.Client.Services;
using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Client.Components;

// Operator confirmation before writing values to the controller. Each pending write is listed
// with the tag's current value and the new one. Unknown, read-only and out-of-range writes are
// flagged up front and keep the dialog from sending. An e-signature can be required. Failures
// reported back by the server are shown in the dialog.
public class HmiWriteConfirm : ComponentBase
{
    [Inject] private TagCatalogService Catalog { get; set; } = default!;
    [Inject] private ApiClient Api { get; set; } = default!;

    [Parameter] public string Title { get; set; } = "Confirm command";
    [Parameter] public bool ESignRequired { get; set; }
    // Reads the tag set's current value + quality — supplied by the selector that knows them.
    [Parameter] public Func<string, (double? Value, string Quality)>? Current { get; set; }
    // Fired with a one-line summary after a confirmed write lands.
    [Parameter] public EventCallback<string> OnWritten { get; set; }

    /// <summary>
    /// A non-null value means the dialog is open. It is reset to null on a successful send or on
    /// cancel, which hides the ESignDialog through its Show parameter.
    /// </summary>
    private List<Row>? _rows;
    /// <summary>
    /// Set for the length of a send. It blocks a second Confirm while a request is in flight and
    /// drives the dialog's Busy state.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// _error is cleared on each open and each confirm attempt. _source is optional text shown
    /// above the table when it is non-empty.
    /// </summary>
    private string? _error, _source = "";
    /// <summary>
    /// ConfirmAsync awaits this task. Confirm completes it with true, and Cancel or a new open
    /// completes it with false.
    /// </summary>
    private TaskCompletionSource<bool>? _tcs;

    // A problem is checked per row at open time so it renders in the summary.
    private sealed class Row
    {
        public string Tag = "";
        public double Value;
        public double? Current;
        public string? Problem;
        public string Unit = "";
        public string Description = "";
        public string Quality = "Good";
        /// <summary>
        /// The number of fractional digits used by Fmt for the current value, the new value and the
        /// limits. It is clamped to 0..6 when the row is built.
        /// </summary>
        public int Decimals = 2;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When there is no signature, the label depends on the row count. For example, three rows
        // give "Send 3 commands". With null rows the count is blank, but the dialog is hidden then
        // anyway.
        var confirmText = ESignRequired
            ? "Sign & send"
            : _rows?.Count == 1 ? "Send command" : $"Send {_rows?.Count} commands";

        builder.OpenComponent<ESignDialog>(0);
        builder.AddComponentParameter(1, "Show", _rows is not null);
        builder.AddComponentParameter(2, "Title", Title);
        builder.AddComponentParameter(3, "Meaning", "Operate equipment");
        builder.AddComponentParameter(4, "RequireSignature", ESignRequired);
        builder.AddComponentParameter(5, "ConfirmText", confirmText);
        builder.AddComponentParameter(6, "Busy", _busy);
        builder.AddComponentParameter(7, "Error", _error);
        // A single row with a problem disables sending for the whole set. There is no partial send
        // from the dialog.
        builder.AddComponentParameter(8, "ConfirmDisabled", _rows is null || _rows.Any(r => r.Problem is not null));
        builder.AddComponentParameter(9, "ReasonPlaceholder", "e.g. Start-up per SOP-04");
        builder.AddComponentParameter(10, "OnConfirm",
            EventCallback.Factory.Create<(string Username, string Password)>(this, Confirm));
        builder.AddComponentParameter(11, "OnCancel", EventCallback.Factory.Create(this, Cancel));
        // The table from RenderRows is supplied as the dialog's body content.
        builder.AddAttribute(12, "ChildContent", (RenderFragment)RenderRows);
        builder.CloseComponent();
    }

    private void RenderRows(RenderTreeBuilder builder)
    {
        // Nothing to render while the dialog is closed.
        if (_rows is null) return;

        if (!string.IsNullOrEmpty(_source))
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "wc-source");
            builder.OpenComponent<Icon>(2);
            builder.AddComponentParameter(3, "Name", "zap");
            builder.AddComponentParameter(4, "Size", 13);
            builder.CloseComponent();
            builder.AddContent(5, " ");
            builder.AddContent(6, _source);
            builder.CloseElement();
        }

        builder.OpenElement(7, "table");
        builder.AddAttribute(8, "class", "wc-table");
        builder.AddMarkupContent(9,
            "<thead><tr><th>Tag</th><th class=\"num\">Now</th><th></th><th class=\"num\">New</th></tr></thead>");
        builder.OpenElement(10, "tbody");
        // Each row reuses the same sequence numbers. The rows carry no @key, so Blazor matches
        // them by position when it re-renders.
        foreach (var row in _rows)
        {
            builder.OpenElement(11, "tr");
            builder.AddAttribute(12, "class", row.Problem is not null ? "bad" : "");

            builder.OpenElement(13, "td");
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "wc-tag");
            builder.AddContent(16, row.Tag);
            builder.CloseElement();
            if (!string.IsNullOrEmpty(row.Description))
            {
                builder.OpenElement(17, "span");
                builder.AddAttribute(18, "class", "wc-desc");
                builder.AddContent(19, row.Description);
                builder.CloseElement();
            }
            if (row.Problem is not null)
            {
                builder.OpenElement(20, "span");
                builder.AddAttribute(21, "class", "wc-problem");
                builder.AddAttribute(22, "role", "alert");
                builder.AddContent(23, row.Problem);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(24, "td");
            builder.AddAttribute(25, "class", "num");
            // Shows "N/A" when no Current reader was supplied or the reader gave no value.
            builder.AddContent(26, Fmt(row.Current, row.Decimals));
            builder.AddContent(27, " ");
            builder.OpenElement(28, "span");
            builder.AddAttribute(29, "class", "wc-unit");
            builder.AddContent(30, row.Unit);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(31, "<td class=\"wc-arrow\" aria-hidden=\"true\">→</td>");

            builder.OpenElement(32, "td");
            builder.AddAttribute(33, "class", "num");
            builder.OpenElement(34, "strong");
            builder.AddContent(35, Fmt(row.Value, row.Decimals));
            builder.CloseElement();
            builder.AddContent(36, " ");
            builder.OpenElement(37, "span");
            builder.AddAttribute(38, "class", "wc-unit");
            builder.AddContent(39, row.Unit);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // The note appears when any row's quality is anything other than exactly "Good". Rows
        // without a Current reader default to "Good", so they never trigger it.
        if (_rows.Any(r => r.Quality != "Good"))
        {
            builder.OpenElement(40, "p");
            builder.AddAttribute(41, "class", "wc-note");
            builder.OpenComponent<Icon>(42);
            builder.AddComponentParameter(43, "Name", "warn");
            builder.AddComponentParameter(44, "Size", 13);
            builder.CloseComponent();
            builder.AddContent(45, " Some current values are not live (bad or stale quality). Check the field before sending.");
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Completes with true only after a send in which every write succeeded. It completes with
    /// false when the operator cancels or the dialog is reopened.
    /// </summary>
    public async Task<bool> ConfirmAsync(IReadOnlyList<PendingWrite> writes, string? source)
    {
        _tcs?.TrySetResult(false); // if a previous open is somehow still pending, release it
        _tcs = new TaskCompletionSource<bool>();
        _source = source;
        _error = null;

        var rows = new List<Row>();
        foreach (var w in writes)
        {
            TagCatalogItem? item = null;
            // A lookup that throws leaves item null, so the row is flagged as an unknown tag just
            // as if the tag were missing.
            try { item = await Catalog.FindAsync(w.Tag); } catch { /* show what we can */ }
            // With no Current delegate, the current value is null and the quality is "Good".
            var (cur, quality) = Current?.Invoke(w.Tag) ?? (null, "Good");
            // Decimals come from the catalog, defaulting to 2, then clamped. For example, a
            // catalog value of 8 becomes 6, and -1 becomes 0.
            var row = new Row
            {
                Tag = w.Tag, Value = w.Value, Current = cur, Quality = quality,
                Unit = item?.Unit ?? "", Description = item?.Description ?? "",
                Decimals = Math.Clamp(item?.Decimals ?? 2, 0, 6),
            };
            if (item is null)
                row.Problem = "Unknown tag.";
            else if (!item.Writable)
                row.Problem = "This tag is read-only in the tag database.";
            else
            {
                // Limits are checked only for writable tags and are inclusive. For example, with a
                // WriteMax of 100, the value 100 passes and 100.5 is flagged.
                if (item.WriteMin is { } min && w.Value < min)
                    row.Problem = $"Below the write minimum {Fmt(min, row.Decimals)}.";
                else if (item.WriteMax is { } max && w.Value > max)
                    row.Problem = $"Above the write maximum {Fmt(max, row.Decimals)}.";
            }
            rows.Add(row);
        }
        _rows = rows;
        // Re-renders the component so the dialog opens now that _rows is set.
        StateHasChanged();
        // The caller stays suspended here across the operator's interaction until Confirm or
        // Cancel resolves the task.
        return await _tcs.Task;
    }

    private async Task Confirm((string Username, string Password) sign)
    {
        // Ignores a confirm when the dialog is closed or a send is already running.
        if (_rows is null || _busy) return;
        _busy = true; _error = null;
        try
        {
            // Credentials are forwarded only when a signature is required. Otherwise the API
            // receives null for both.
            string? username = ESignRequired ? sign.Username : null;
            string? password = ESignRequired ? sign.Password : null;
            string summary;
            if (_rows.Count == 1) // a lone write stays on its dedicated endpoint
            {
                var r = _rows[0];
                var result = await Api.HmiWriteAsync(r.Tag, r.Value, username, password);
                // Returning here keeps the rows and the pending task, so the operator sees the
                // error and can retry or cancel. The finally block still clears _busy.
                if (!result.Success) { _error = result.Message ?? "Write failed."; return; }
                summary = $"Wrote {Fmt(r.Value, r.Decimals)} {r.Unit} to {r.Tag}".TrimEnd() +
                          (result.Data?.Verified == true ? " · read-back verified" : "");
            }
            else
            {
                // The banner names the first write that didn't take, and how many went through already.
                var result = await Api.HmiWriteBatchAsync(
                    _rows.Select(r => (r.Tag, r.Value)), _source, username, password);
                // Counts the per-item successes reported by the server. For example, three rows
                // with two successes give 2, which is below 3, so the error branch runs and
                // appends "(2 of 3 commands were sent before it.)".
                var applied = result.Data?.Count(x => x.Success) ?? 0;
                // Missing per-item data counts as a failure even when the overall result reports
                // success.
                if (!result.Success || result.Data is null || applied < _rows.Count)
                {
                    // The first failed item's message is preferred, then the overall message, then
                    // a generic text.
                    var failed = result.Data?.FirstOrDefault(x => !x.Success);
                    _error = (failed?.Message ?? result.Message ?? "Write failed.") +
                             (applied > 0 ? $" ({applied} of {_rows.Count} commands were sent before it.)" : "");
                    return;
                }

                // The read-back suffix is added only when every item reports Verified.
                summary = $"Sent {_rows.Count} commands" +
                          (result.Data.All(x => x.Verified) ? " · all read-backs verified" : "");
            }
            // Clearing the rows before completing the task hides the dialog. The caller then
            // resumes with true and OnWritten receives the summary.
            _rows = null;
            _tcs?.TrySetResult(true);
            await OnWritten.InvokeAsync(summary);
        }
        catch (Exception e) { _error = "Error: " + e.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Closes the dialog without sending and releases the waiting caller with false.
    /// </summary>
    private void Cancel()
    {
        _rows = null;
        _tcs?.TrySetResult(false);
    }

    /// <summary>
    /// Uses the invariant culture, so the decimal separator is always "." whatever the locale. For
    /// example, 12.5 with 2 decimals gives "12.50", and null or NaN gives "N/A".
    /// </summary>
    private static string Fmt(double? v, int decimals) =>
        v is double x && !double.IsNaN(x) ? x.ToString("F" + decimals, CultureInfo.InvariantCulture) : "N/A";
}
