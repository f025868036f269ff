/*
 * Shows one modal confirmation at a time and hands the caller a task that completes with true or
 * false when the user answers. The dialog's state lives in fields that AskAsync sets and Done
 * clears.
 */
namespace ModbusDatalogger.Client.Components;

using Microsoft.AspNetCore.Components;

/// <summary>Async confirm dialog; <see cref="AskAsync(string,string,string,bool,string)"/> returns true on confirm.</summary>
public partial class ConfirmDialog
{
    private bool _show;
    private string _title = "";
    private RenderFragment _body;
    private string _confirmText = "OK";
    private bool _danger;
    private string _typeToConfirm;
    private string _typed = "";
    private TaskCompletionSource<bool> _tcs;

    /// <summary>
    /// When a type-to-confirm phrase is set, the trimmed input must match it, ignoring case.
    /// </summary>
    private bool CanConfirm => string.IsNullOrEmpty(_typeToConfirm)
        || string.Equals(_typed.Trim(), _typeToConfirm, StringComparison.OrdinalIgnoreCase);

    public Task<bool> AskAsync(string title, string message, string confirmText = "OK", bool danger = false, string typeToConfirm = null)
        => AskAsync(title, b => b.AddMarkupContent(0, "<p style=\"margin:0;\">" + System.Net.WebUtility.HtmlEncode(message) + "</p>"), confirmText, danger, typeToConfirm);

    public Task<bool> AskAsync(string title, RenderFragment body, string confirmText = "OK", bool danger = false, string typeToConfirm = null)
    {
        // A still-pending earlier request is resolved as false before being replaced, so its
        // awaiter does not hang.
        _tcs?.TrySetResult(false);
        _tcs = new TaskCompletionSource<bool>();
        _title = title; _body = body; _confirmText = confirmText; _danger = danger;
        _typeToConfirm = typeToConfirm; _typed = "";
        _show = true;
        StateHasChanged();
        return _tcs.Task;
    }

    private void Done(bool ok)
    {
        _show = false;
        _tcs?.TrySetResult(ok);
        _tcs = null;
        StateHasChanged();
    }
}
