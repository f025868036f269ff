/*
 * Renders a modal that either collects a password and a reason for an electronic signature or asks
 * for a plain confirmation, depending on RequireSignature. The parent controls visibility through
 * Show and receives the outcome through OnConfirm or OnCancel, since the dialog never hides
 * itself. Password and Reason live in component fields and are updated on every keystroke, so
 * CanConfirm re-evaluates as the user types. The fields are wiped only when the parent passes Show
 * as false. While its own request runs, the parent feeds back Busy and Error.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ModbusDatalogger.Client.Components.Shell;

namespace ModbusDatalogger.Client.Components;

/// <summary>
/// A consistent, reusable modal for two actions: electronic-signature collection
/// (password + reason) and plain destructive confirmation.
/// <para>
/// Set <see cref="RequireSignature"/> for the e-sign flow: the user must supply
/// their password and a reason, <see cref="OnConfirm"/> receives both, and the
/// caller makes the API call and feeds any failure message back into
/// <see cref="Error"/>. Leave it false for non-regulated confirmations — then the
/// fields are hidden and <see cref="ChildContent"/> supplies the warning text.
/// </para>
/// </summary>
public class ESignDialog : ComponentBase
{
    /// <summary>
    /// While false nothing at all is rendered, and a parameter update with this false is also what
    /// clears the typed password and reason in OnParametersSet.
    /// </summary>
    [Parameter] public bool Show { get; set; }
    [Parameter] public string Title { get; set; } = "Electronic signature";
    /// <summary>
    /// Shown in bold inside the signing statement, and only when RequireSignature is true and this
    /// is non-empty.
    /// </summary>
    [Parameter] public string Meaning { get; set; } = "";
    [Parameter] public string ConfirmText { get; set; } = "Sign";
    /// <summary>true = the action needs a password+reason signature; false = plain confirm.</summary>
    [Parameter] public bool RequireSignature { get; set; } = true;
    /// <summary>
    /// Only switches the confirm button's class from btn-primary to btn-danger; it plays no part in
    /// CanConfirm.
    /// </summary>
    [Parameter] public bool Danger { get; set; }
    /// <summary>
    /// While true the confirm button is disabled through CanConfirm and shows a small spinner
    /// before ConfirmText.
    /// </summary>
    [Parameter] public bool Busy { get; set; }
    [Parameter] public string ReasonPlaceholder { get; set; } = "e.g. Batch completed per SOP-12";
    /// <summary>Caller-owned error (e.g. an auth rejection), shown below the fields.</summary>
    [Parameter] public string? Error { get; set; }
    /// <summary>Extra guard beyond the built-in presence checks — e.g. the caller's own password policy.</summary>
    [Parameter] public bool ConfirmDisabled { get; set; }
    /// <summary>
    /// Rendered between the signing statement and the input fields; in plain-confirm mode it is the
    /// only body text.
    /// </summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }
    /// <summary>Fires with (password, reason). Only called while the dialog is valid.</summary>
    [Parameter] public EventCallback<(string Password, string Reason)> OnConfirm { get; set; }
    /// <summary>
    /// Raised alike by a backdrop click, the × button and the Cancel button; the parent must set
    /// Show to false itself to close the dialog.
    /// </summary>
    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>
    /// Passed to OnConfirm exactly as typed, so leading or trailing spaces stay part of the
    /// password.
    /// </summary>
    string Password = "";
    string Reason = "";

    /// <summary>
    /// Signature mode needs a non-empty password and a reason with at least one non-whitespace
    /// character, so a password of a single space passes but a reason of only spaces does not. In
    /// plain-confirm mode only Busy and ConfirmDisabled matter.
    /// </summary>
    bool CanConfirm => !Busy && !ConfirmDisabled &&
        (!RequireSignature || (!string.IsNullOrEmpty(Password) && !string.IsNullOrWhiteSpace(Reason)));

    /// <summary>
    /// Sequence numbers are fixed per call site so the renderer can match frames between renders,
    /// and the same number is reused on every pass of a loop or branch; a new element or attribute
    /// needs its own unused number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (!Show) return;

        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "modal-overlay");
        // Clicking the dimmed backdrop counts as cancelling.
        __builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>((object)this, Cancel));
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "modal glass-card");
        // Stops clicks inside the card from bubbling to the overlay, which would otherwise cancel
        // the dialog on any click in a field or button.
        __builder.AddEventStopPropagationAttribute(5, "onclick", true);
        __builder.AddAttribute(6, "style", "max-width:440px;");
        __builder.AddAttribute(7, "role", "dialog");
        __builder.AddAttribute(8, "aria-modal", "true");
        __builder.AddAttribute(9, "aria-labelledby", "esign-title");

        __builder.OpenElement(10, "div");
        __builder.AddAttribute(11, "class", "modal-header");
        __builder.OpenElement(12, "h3");
        __builder.AddAttribute(13, "id", "esign-title");
        __builder.AddAttribute(14, "style", "display:flex;align-items:center;gap:0.45rem;");
        if (RequireSignature)
        {
            __builder.OpenComponent<Icon>(15);
            __builder.AddComponentParameter(16, "Name", "lock");
            __builder.AddComponentParameter(17, "Size", 16);
            __builder.CloseComponent();
        }
        __builder.AddContent(18, Title);
        __builder.CloseElement();
        __builder.AddMarkupContent(19, "\n                ");
        __builder.OpenElement(20, "button");
        __builder.AddAttribute(21, "class", "modal-close");
        __builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>((object)this, Cancel));
        __builder.AddAttribute(23, "aria-label", "Close");
        __builder.AddContent(24, "×");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(25, "\n            ");

        __builder.OpenElement(26, "div");
        __builder.AddAttribute(27, "class", "modal-body");
        if (RequireSignature && !string.IsNullOrEmpty(Meaning))
        {
            __builder.OpenElement(28, "p");
            __builder.AddAttribute(29, "style", "margin:0 0 0.75rem;font-size:0.85rem;");
            __builder.AddContent(30, "You are signing as ");
            __builder.OpenElement(31, "strong");
            __builder.AddContent(32, Meaning);
            __builder.CloseElement();
            __builder.AddContent(33, ". Your printed name, the date/time and this meaning are recorded with the signature.");
            __builder.CloseElement();
        }
        if (ChildContent != null)
        {
            __builder.AddContent(34, ChildContent);
        }
        if (RequireSignature)
        {
            __builder.OpenElement(35, "div");
            __builder.AddAttribute(36, "class", "form-group");
            __builder.AddMarkupContent(37, "<label class=\"form-label\" for=\"esign-pw\">Your password</label>\n                        ");
            __builder.OpenElement(38, "input");
            __builder.AddAttribute(39, "id", "esign-pw");
            __builder.AddAttribute(40, "type", "password");
            __builder.AddAttribute(41, "class", "form-control");
            __builder.AddAttribute(42, "autocomplete", "current-password");
            // The value is written back from Password on each render, and oninput updates Password
            // on every keystroke, so the confirm button's disabled state follows the typing
            // instead of waiting for blur.
            __builder.AddAttribute(43, "value", BindConverter.FormatValue(Password));
            __builder.AddAttribute(44, "oninput", EventCallback.Factory.CreateBinder(this, value => Password = value, Password));
            // Tells the renderer that the oninput handler keeps the value attribute current, so
            // the renderer can keep the field's DOM value in sync with Password.
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(45, "\n                    ");
            __builder.OpenElement(46, "div");
            __builder.AddAttribute(47, "class", "form-group");
            __builder.AddMarkupContent(48, "<label class=\"form-label\" for=\"esign-reason\">Reason / comment</label>\n                        ");
            __builder.OpenElement(49, "input");
            __builder.AddAttribute(50, "id", "esign-reason");
            __builder.AddAttribute(51, "class", "form-control");
            __builder.AddAttribute(52, "placeholder", ReasonPlaceholder);
            __builder.AddAttribute(53, "value", BindConverter.FormatValue(Reason));
            __builder.AddAttribute(54, "oninput", EventCallback.Factory.CreateBinder(this, value => Reason = value, Reason));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // Error comes only from the parent and the dialog never clears it, so a message from a
        // rejected attempt stays visible until the parent resets it.
        if (!string.IsNullOrEmpty(Error))
        {
            __builder.OpenElement(55, "div");
            __builder.AddAttribute(56, "class", "alert alert-error");
            __builder.AddAttribute(57, "role", "alert");
            __builder.AddContent(58, Error);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(59, "\n            ");

        __builder.OpenElement(60, "div");
        __builder.AddAttribute(61, "class", "modal-footer");
        __builder.OpenElement(62, "button");
        __builder.AddAttribute(63, "class", "btn btn-ghost");
        __builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>((object)this, Cancel));
        __builder.AddContent(65, "Cancel");
        __builder.CloseElement();
        __builder.AddMarkupContent(66, "\n                ");
        __builder.OpenElement(67, "button");
        __builder.AddAttribute(68, "class", "btn " + (Danger ? "btn-danger" : "btn-primary"));
        // Blazor leaves out a boolean attribute whose value is false, so the button is enabled
        // exactly when CanConfirm holds.
        __builder.AddAttribute(69, "disabled", !CanConfirm);
        __builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>((object)this, Confirm));
        if (Busy)
        {
            __builder.AddMarkupContent(71, "<span class=\"spinner-sm\"></span>");
        }
        __builder.AddContent(72, ConfirmText);
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Because the fields are cleared only while hidden, a parent re-render during an open dialog
    /// keeps what the user typed, for example when it toggles Busy or sets Error after a rejected
    /// password. A parent that reopens the dialog without ever passing Show false keeps the old
    /// inputs.
    /// </summary>
    protected override void OnParametersSet()
    {
        // A fresh dialog starts empty — never re-sign with the previous attempt's inputs.
        if (!Show) { Password = ""; Reason = ""; }
    }

    /// <summary>
    /// In signature mode the reason is trimmed but the password is not, so ("pw ", "  Batch done ")
    /// is sent as ("pw ", "Batch done"). In plain-confirm mode both elements are empty strings,
    /// whatever the fields hold.
    /// </summary>
    Task Confirm() => OnConfirm.InvokeAsync(RequireSignature ? (Password, Reason.Trim()) : ("", ""));

    Task Cancel() => OnCancel.InvokeAsync();
}
