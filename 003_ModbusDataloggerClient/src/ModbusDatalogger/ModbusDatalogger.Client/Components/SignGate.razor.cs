using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ModbusDatalogger.Client.Services;

namespace ModbusDatalogger.Client.Components;

/// <summary>
/// Asks for an e-signature at write time when the server's <c>security.require_esignature</c>
/// is on; call <see cref="RequestAsync"/> on commit paths.
/// Drop one SignGate in a component, call this where the tech commits.
/// </summary>
public class SignGate : ComponentBase
{
    private bool? _required;
    private bool _show;
    private string _title = "", _meaning = "", _confirmText = "Sign";
    private bool _danger;
    private TaskCompletionSource<ESign?>? _tcs;

    [Inject] private ApiClient Api { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ESignDialog>(0);
        builder.AddComponentParameter(1, "Show", _show);
        builder.AddComponentParameter(2, "Title", _title);
        builder.AddComponentParameter(3, "Meaning", _meaning);
        builder.AddComponentParameter(4, "ConfirmText", _confirmText);
        builder.AddComponentParameter(5, "Danger", _danger);
        builder.AddComponentParameter(6, "OnConfirm", EventCallback.Factory.Create<(string Username, string Password)>(this, Confirm));
        builder.AddComponentParameter(7, "OnCancel", EventCallback.Factory.Create(this, Cancel));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs the challenge. Returns signed=false when required but cancelled (don't commit),
    /// and signed=true with a null ESign when signatures aren't required (commit as usual).
    /// </summary>
    public async Task<(bool Signed, ESign? Esign)> RequestAsync(string title, string meaning = "Configuration change",
        string confirmText = "Sign & save", bool danger = false)
    {
        if (_required == null)
        {
            try { _required = (await Api.GetSecuritySettingsAsync()).Data?.RequireESignature == true; }
            catch { _required = false; }   // an unreachable server doesn't make everything un-commitable
        }
        if (_required != true) return (true, null);

        _tcs = new TaskCompletionSource<ESign?>();
        _title = title; _meaning = meaning; _confirmText = confirmText; _danger = danger;
        _show = true;
        StateHasChanged();
        var esign = await _tcs.Task;
        return (esign != null, esign);
    }

    private void Confirm((string Username, string Password) s) { _show = false; _tcs?.TrySetResult(new ESign(s.Username, s.Password)); StateHasChanged(); }
    private void Cancel() { _show = false; _tcs?.TrySetResult(null); StateHasChanged(); }
}
