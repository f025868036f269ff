/*
 * Renders the signed-in user's avatar button, a dropdown of account links and a change-password
 * dialog, writing the markup directly with RenderTreeBuilder. OnParametersSetAsync reads the
 * display name and role from the cascaded authentication state. The flags _open and _showModal
 * decide whether the dropdown and the dialog are emitted on each render. The dialog's three inputs
 * are bound to private strings, and ChangePassword checks them before sending them through
 * ApiClient, then shows the outcome in an alert inside the dialog. Sign-out and the license
 * edition come from the injected ShellState.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ModbusDatalogger.Client.Services;
using System.Security.Claims;

namespace ModbusDatalogger.Client.Components.Shell;

/// <summary>
/// Component whose UI state lives entirely in the private fields below; every event callback is
/// created with this component as receiver, so each handler is followed by a re-render that
/// reflects the changed fields.
/// </summary>
public class UserMenu : ComponentBase
{
    /// <summary>
    /// Filled only by OnParametersSetAsync; it stays empty until the authentication state has been
    /// awaited, and Initial shows "U" during that time.
    /// </summary>
    private string DisplayName = "";
    private string Role = "";
    /// <summary>
    /// True while the dropdown is open; the avatar button toggles it, and the scrim, the links and
    /// OpenChangePassword clear it.
    /// </summary>
    private bool _open;
    private bool _showModal;
    /// <summary>
    /// Backing values for the three password inputs; they are reset only when the dialog is opened,
    /// not when it is closed.
    /// </summary>
    private string _current = "";
    private string _new = "";
    private string _confirm = "";
    /// <summary>
    /// Set for the duration of the API call so the submit button is disabled and shows a spinner.
    /// </summary>
    private bool _busy;
    private bool _success;
    /// <summary>
    /// Null or empty hides the alert; _success chooses between the success and error styles.
    /// </summary>
    private string? _message;

    [CascadingParameter] private Task<AuthenticationState>? AuthState { get; set; }
    [Inject] private ShellState Shell { get; set; } = default!;
    [Inject] private ApiClient Api { get; set; } = default!;

    /// <summary>
    /// Takes the first character of the name and upper-cases it, so "ada" gives "A", and an empty
    /// name gives "U".
    /// </summary>
    private string Initial => string.IsNullOrEmpty(DisplayName) ? "U" : DisplayName[..1].ToUpperInvariant();

    /// <summary>
    /// Sequence numbers are fixed per source position, and the optional blocks use their own
    /// ranges, so the renderer's diff can tell an added or removed dropdown or dialog from changed
    /// content.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "user-menu");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "class", "user-menu-btn");
        // Toggling alone is enough: the render that follows the callback adds or removes the
        // dropdown block below.
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = !_open));
        builder.AddAttribute(5, "aria-haspopup", "menu");
        // Blazor writes the bool as the attribute value, so assistive tools see the menu's current
        // open state.
        builder.AddAttribute(6, "aria-expanded", _open);
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "user-avatar");
        builder.AddAttribute(9, "aria-hidden", "true");
        builder.AddContent(10, Initial);
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n        ");
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "user-info-text");
        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "class", "user-name");
        builder.AddContent(16, DisplayName);
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n            ");
        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "user-role");
        builder.AddContent(20, Role);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n        ");
        builder.OpenComponent<Icon>(22);
        builder.AddComponentParameter(23, "Name", "chevron-down");
        builder.AddComponentParameter(24, "Size", 14);
        builder.AddComponentParameter(25, "Class", _open ? "chevron rotated" : "chevron");
        builder.CloseComponent();
        builder.CloseElement();

        // The dropdown exists in the DOM only while _open is true, rather than being hidden with
        // CSS.
        if (_open)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "user-menu-scrim");
            // Sibling placed before the dropdown; a click on it closes the menu without taking any
            // other action.
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = false));
            builder.CloseElement();
            builder.AddMarkupContent(29, "\n        ");

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "user-dropdown");
            builder.AddAttribute(32, "role", "menu");

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "dropdown-head");
            builder.OpenElement(35, "strong");
            builder.AddContent(36, DisplayName);
            builder.CloseElement();
            builder.AddMarkupContent(37, "\n                ");
            builder.OpenElement(38, "span");
            builder.AddContent(39, Role);
            builder.AddMarkupContent(40, " · ");
            // Falls back to "N/A" when ShellState has no license or the license has no edition.
            builder.AddContent(41, Shell.License?.Edition ?? "N/A");
            builder.AddContent(42, " edition");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(43, "\n            <div class=\"dropdown-divider\"></div>\n            ");

            builder.OpenElement(44, "a");
            builder.AddAttribute(45, "class", "dropdown-item");
            builder.AddAttribute(46, "role", "menuitem");
            builder.AddAttribute(47, "href", "/projects");
            // The href performs the navigation; the callback only closes the menu so it is not
            // still open after the page changes.
            builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = false));
            builder.OpenComponent<Icon>(49);
            builder.AddComponentParameter(50, "Name", "folder");
            builder.AddComponentParameter(51, "Size", 16);
            builder.CloseComponent();
            builder.AddMarkupContent(52, " Projects\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(53, "\n            ");

            builder.OpenElement(54, "button");
            builder.AddAttribute(55, "class", "dropdown-item");
            builder.AddAttribute(56, "role", "menuitem");
            // OpenChangePassword closes the dropdown and opens the dialog in one step.
            builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenChangePassword));
            builder.OpenComponent<Icon>(58);
            builder.AddComponentParameter(59, "Name", "lock");
            builder.AddComponentParameter(60, "Size", 16);
            builder.CloseComponent();
            builder.AddMarkupContent(61, " Change password\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(62, "\n            ");

            builder.OpenElement(63, "a");
            builder.AddAttribute(64, "class", "dropdown-item");
            builder.AddAttribute(65, "role", "menuitem");
            builder.AddAttribute(66, "href", "/account/security");
            builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = false));
            builder.OpenComponent<Icon>(68);
            builder.AddComponentParameter(69, "Name", "unlock");
            builder.AddComponentParameter(70, "Size", 16);
            builder.CloseComponent();
            builder.AddMarkupContent(71, " Two-factor authentication\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(72, "\n            <div class=\"dropdown-divider\"></div>\n            ");

            builder.OpenElement(73, "button");
            builder.AddAttribute(74, "class", "dropdown-item logout");
            builder.AddAttribute(75, "role", "menuitem");
            // Sign-out is handed entirely to ShellState; the menu itself keeps no session state.
            builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Shell.LogoutAsync));
            builder.OpenComponent<Icon>(77);
            builder.AddComponentParameter(78, "Name", "logout");
            builder.AddComponentParameter(79, "Size", 16);
            builder.CloseComponent();
            builder.AddMarkupContent(80, " Sign out\n            ");
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        if (_showModal)
        {
            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "modal-overlay");
            // A click on the dark overlay dismisses the dialog, and the typed values are left in
            // place.
            builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showModal = false));

            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "modal glass-card");
            // Stops clicks inside the card from bubbling to the overlay, which would otherwise
            // close the dialog on every click in it.
            builder.AddEventStopPropagationAttribute(86, "onclick", true);
            builder.AddAttribute(87, "role", "dialog");
            builder.AddAttribute(88, "aria-modal", "true");
            builder.AddAttribute(89, "aria-label", "Change password");

            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "modal-header");
            builder.AddMarkupContent(92, "<h3>Change password</h3>\n                ");
            builder.OpenElement(93, "button");
            builder.AddAttribute(94, "class", "modal-close");
            builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showModal = false));
            builder.AddAttribute(96, "aria-label", "Close");
            builder.AddContent(97, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(98, "\n            ");

            builder.OpenElement(99, "div");
            builder.AddAttribute(100, "class", "modal-body");
            if (!string.IsNullOrEmpty(_message))
            {
                builder.OpenElement(101, "div");
                builder.AddAttribute(102, "class", "alert " + (_success ? "alert-success" : "alert-error"));
                builder.AddContent(103, _message);
                builder.CloseElement();
            }

            builder.OpenElement(104, "div");
            builder.AddAttribute(105, "class", "form-group");
            builder.AddMarkupContent(106, "<label class=\"form-label\">Current password</label>\n                    ");
            builder.OpenElement(107, "input");
            builder.AddAttribute(108, "type", "password");
            builder.AddAttribute(109, "class", "form-control");
            builder.AddAttribute(110, "autocomplete", "current-password");
            builder.AddAttribute(111, "value", BindConverter.FormatValue(_current));
            // Binds on "change", so _current is updated when the field is committed (for example
            // on blur), not on each keystroke; SetUpdatesAttributeName tells the renderer that
            // this event updates the "value" attribute.
            builder.AddAttribute(112, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _current = value, _current));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(113, "\n                ");

            builder.OpenElement(114, "div");
            builder.AddAttribute(115, "class", "form-group");
            builder.AddMarkupContent(116, "<label class=\"form-label\">New password</label>\n                    ");
            builder.OpenElement(117, "input");
            builder.AddAttribute(118, "type", "password");
            builder.AddAttribute(119, "class", "form-control");
            builder.AddAttribute(120, "autocomplete", "new-password");
            builder.AddAttribute(121, "value", BindConverter.FormatValue(_new));
            builder.AddAttribute(122, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _new = value, _new));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(123, "\n                ");

            builder.OpenElement(124, "div");
            builder.AddAttribute(125, "class", "form-group");
            builder.AddMarkupContent(126, "<label class=\"form-label\">Confirm new password</label>\n                    ");
            builder.OpenElement(127, "input");
            builder.AddAttribute(128, "type", "password");
            builder.AddAttribute(129, "class", "form-control");
            builder.AddAttribute(130, "autocomplete", "new-password");
            builder.AddAttribute(131, "value", BindConverter.FormatValue(_confirm));
            builder.AddAttribute(132, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _confirm = value, _confirm));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(133, "\n            ");

            builder.OpenElement(134, "div");
            builder.AddAttribute(135, "class", "modal-footer");
            builder.OpenElement(136, "button");
            builder.AddAttribute(137, "class", "btn btn-ghost");
            builder.AddAttribute(138, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showModal = false));
            builder.AddContent(139, "Cancel");
            builder.CloseElement();
            builder.AddMarkupContent(140, "\n                ");
            builder.OpenElement(141, "button");
            builder.AddAttribute(142, "class", "btn btn-primary");
            builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ChangePassword));
            // Blazor leaves out the disabled attribute when the value is false, so the button is
            // clickable again once _busy is cleared.
            builder.AddAttribute(144, "disabled", _busy);
            if (_busy)
            {
                builder.AddMarkupContent(145, "<span class=\"spinner-sm\"></span>");
            }
            builder.AddMarkupContent(146, "                    Change password\n                ");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Runs again whenever parameters are set, including a new cascaded authentication state, so
    /// the name and role follow the current user. With no cascading value the fields keep their
    /// last values.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (AuthState is null) return;
        var state = await AuthState;
        var user = state.User;
        // Prefers a custom "DisplayName" claim, then the identity name, then the literal "User".
        DisplayName = user.FindFirst("DisplayName")?.Value ?? user.Identity?.Name ?? "User";
        // A user with no role claim gets an empty role line rather than a placeholder.
        Role = user.FindFirst(ClaimTypes.Role)?.Value ?? "";
    }

    /// <summary>
    /// Clears the previous inputs and message so a reopened dialog never shows stale text or an old
    /// result.
    /// </summary>
    private void OpenChangePassword()
    {
        _open = false;
        _showModal = true;
        _current = _new = _confirm = "";
        _message = null;
    }

    /// <summary>
    /// Local checks run first and return without calling the server; only the new password and its
    /// confirmation are checked here, and the current password is passed through as typed.
    /// </summary>
    private async Task ChangePassword()
    {
        // Whitespace-only input counts as empty: "   " is rejected here.
        if (string.IsNullOrWhiteSpace(_new))
        {
            _message = "New password cannot be empty.";
            _success = false;
            return;
        }
        if (_new != _confirm)
        {
            _message = "Passwords do not match.";
            _success = false;
            return;
        }

        // The busy flag and the cleared message are rendered at the await below, so the spinner
        // appears while the request is in flight.
        _busy = true;
        _message = null;
        try
        {
            var r = await Api.ChangePasswordAsync(_current, _new);
            // A message from the server wins; otherwise a fixed text is picked from the Success
            // flag.
            _message = r.Message ?? (r.Success ? "Password changed successfully." : "Failed to change password.");
            _success = r.Success;
            if (r.Success)
            {
                // Holds the dialog open for 1.5 seconds so the success alert can be read before it
                // closes; the spinner stays visible during that pause because _busy is cleared
                // only in finally.
                await Task.Delay(1500);
                _showModal = false;
            }
        }
        catch (Exception ex)
        {
            // A thrown exception, such as a network failure, is shown to the user with its message
            // instead of escaping the handler.
            _message = "Error: " + ex.Message;
            _success = false;
        }
        finally
        {
            // Runs on success, failure and exception alike, so the submit button is always
            // re-enabled.
            _busy = false;
        }
    }
}
