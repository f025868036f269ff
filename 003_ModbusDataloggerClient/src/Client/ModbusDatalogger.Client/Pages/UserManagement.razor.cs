/*
 * Renders the admin-only users page: a security-policy switch, an embedded sign-in policy card, a
 * table of user accounts, and create and edit dialogs, all built directly with the
 * RenderTreeBuilder API. On first load it fetches the user list and then the security settings
 * through the injected ApiClient. Create, update and 2FA reset go back through that client and, on
 * success, refetch the user list so the table shows the server's state. The policy toggle instead
 * replaces the cached settings with the server's reply. Shared fields such as Loading,
 * AlertMessage, ModalError and ModalSaving carry state between the async handlers and the render
 * pass, and ShowCreateModal and ShowEditModal decide which dialog appears.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using ModbusDatalogger.Client.Services;
using ModbusDatalogger.Client.Components;
using ModbusDatalogger.Client.Layout;
using Microsoft.JSInterop;

namespace ModbusDatalogger.Client.Pages;

/// <summary>
/// Maps the /users route to this component and admits only principals in the Admin role through the
/// authorization system. It also wraps the page in EngineeringLayout instead of the default layout.
/// </summary>
[Route("/users")]
[Authorize(Roles = "Admin")]
[Layout(typeof(EngineeringLayout))]
public class UserManagement : ComponentBase
{
    /// <summary>
    /// Both services are filled in by dependency injection before any lifecycle method runs; the
    /// default! initializer only silences the nullable warning and is replaced by injection.
    /// </summary>
    [Inject] private ApiClient Api { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Holds the list from the last successful GetUsersAsync. A failed reload leaves the previous
    /// list in place, so the table can show older rows next to an error banner.
    /// </summary>
    private List<UserInfo> Users = new();
    /// <summary>
    /// Starts true so the first render, which can happen before the initial fetch finishes, shows
    /// the spinner rather than the empty-state message.
    /// </summary>
    private bool Loading = true;
    /// <summary>
    /// Page-level banner text, with AlertSuccess choosing the success or error style. A null or
    /// empty value renders no banner, and the text stays until a later action replaces it.
    /// </summary>
    private string? AlertMessage;
    private bool AlertSuccess;

    // Create user modal
    private bool ShowCreateModal = false;
    /// <summary>
    /// Form model bound to the create dialog's inputs. OpenCreateModal swaps in a fresh instance,
    /// so values from an earlier attempt don't carry over.
    /// </summary>
    private CreateUserRequest NewUser = new();

    // Edit user modal
    private bool ShowEditModal = false;
    /// <summary>
    /// Holds the row object the edit dialog was opened for. Its Id addresses the update request,
    /// while the form edits the separate EditRequest copy.
    /// </summary>
    private UserInfo? EditingUser;
    private UpdateUserRequest EditRequest = new();

    /// <summary>
    /// Error text for whichever dialog is open. Both dialogs share it, so each Open method and
    /// CloseModals clear it.
    /// </summary>
    private string? ModalError;
    /// <summary>
    /// True while a create or update call is in flight. It disables the dialog's submit button and
    /// shows a small spinner, which keeps a second click from sending a duplicate request.
    /// </summary>
    private bool ModalSaving = false;

    // Plant security policy — `null` while loading.
    private SecuritySettings? Security;

    /// <summary>
    /// Users are loaded first and the security settings second. A failure on the settings call is
    /// swallowed, which leaves Security null, so the e-signature checkbox renders unchecked through
    /// its ?? false fallback.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadUsers();
        // Only a response with Success true replaces Security. A thrown exception or a failed
        // response leaves it as it was.
        try { var s = await Api.GetSecuritySettingsAsync(); if (s.Success) Security = s.Data; } catch { /* leave defaults */ }
    }

    /// <summary>
    /// Asks the browser to confirm, then asks the server to clear the account's two-factor setup.
    /// On success it reloads the table, so the row's badge and button follow the server's new
    /// MfaEnabled value.
    /// </summary>
    private async Task ResetMfa(UserInfo user)
    {
        // window.confirm through JS interop returns false when the admin cancels, and nothing is
        // sent in that case.
        if (!await JS.InvokeAsync<bool>("confirm", $"Reset two-factor authentication for {user.UserName}? They will set it up again at their next sign-in (if the policy requires it)."))
            return;
        var res = await Api.ResetUserMfaAsync(user.Id);
        AlertSuccess = res.Success;
        // The server's message wins when present. Otherwise a local fallback is picked by outcome;
        // for example, Success true with a null Message shows "Two-factor authentication reset."
        // in the success style.
        AlertMessage = res.Message ?? (res.Success ? "Two-factor authentication reset." : "Reset failed.");
        if (res.Success) await LoadUsers();
    }

    /// <summary>
    /// Saves the e-signature policy as soon as the checkbox changes, with no confirm step.
    /// </summary>
    private async Task ToggleESign(ChangeEventArgs e)
    {
        // For a checkbox, Blazor delivers ChangeEventArgs.Value as a boxed bool, so the cast
        // unboxes it. A null value is treated as unchecked.
        var on = (bool)(e.Value ?? false);
        try
        {
            var res = await Api.SaveSecuritySettingsAsync(new SecuritySettings { RequireESignature = on });
            // On success, the server's reply rather than the local flag becomes the cached policy,
            // so the next render shows what was actually stored.
            if (res.Success && res.Data != null) Security = res.Data;
            // Shows the server's message as is. If it is null or empty, no banner appears even
            // though AlertSuccess is set.
            AlertMessage = res.Message;
            AlertSuccess = res.Success;
        }
        catch (Exception ex) { AlertMessage = ex.Message; AlertSuccess = false; }
    }

    /// <summary>
    /// Wraps one GetUsersAsync call in the Loading flag. The finally block returns Loading to false
    /// whether the call succeeds, reports failure or throws.
    /// </summary>
    private async Task LoadUsers()
    {
        Loading = true;
        try
        {
            var res = await Api.GetUsersAsync();
            // A success flag with null Data counts as a failure. In every failure case the
            // existing Users list is kept.
            if (res.Success && res.Data != null)
                Users = res.Data;
            else
                ShowAlert(res.Message ?? "Failed to load users.", false);
        }
        catch (Exception ex)
        {
            // An exception becomes an error banner instead of escaping into the component's
            // lifecycle or event handling.
            ShowAlert($"Error: {ex.Message}", false);
        }
        finally
        {
            Loading = false;
        }
    }

    private void OpenCreateModal()
    {
        // Role starts as Viewer, the first option in the select, so the model and the visible
        // selection agree even if the admin never touches the dropdown. The binder only writes
        // back on a change event.
        NewUser = new CreateUserRequest { Role = "Viewer" };
        ModalError = null;
        ShowCreateModal = true;
    }

    private void OpenEditModal(UserInfo user)
    {
        EditingUser = user;
        // Copies the editable fields into a new request object, so typing in the dialog doesn't
        // alter the row shown in the table. Cancel just drops the copy, and the table only changes
        // after a successful UpdateUser and reload.
        EditRequest = new UpdateUserRequest
        {
            DisplayName = user.DisplayName,
            Email = user.Email,
            Role = user.Role,
            IsActive = user.IsActive,
            MustChangePassword = user.MustChangePassword
        };
        ModalError = null;
        ShowEditModal = true;
    }

    /// <summary>
    /// Hides both dialogs and clears the shared error. NewUser, EditRequest and EditingUser are
    /// left as they are, since the Open methods reset them on the next opening.
    /// </summary>
    private void CloseModals()
    {
        ShowCreateModal = false;
        ShowEditModal = false;
        ModalError = null;
    }

    /// <summary>
    /// Validates on the client, sends the request, and on success closes the dialog, posts a
    /// success banner and reloads the table. On any failure the dialog stays open with the error
    /// inside it, so the typed values are kept.
    /// </summary>
    private async Task CreateUser()
    {
        ModalError = null;

        // Whitespace-only names are rejected like empty ones. This check runs before ModalSaving
        // is set, so a validation error never leaves the button disabled.
        if (string.IsNullOrWhiteSpace(NewUser.UserName))
        {
            ModalError = "Username is required.";
            return;
        }

        // Length counts UTF-16 chars. For example, "abc1234" has 7 and is rejected, while
        // "abc12345" has 8 and passes; a whitespace-only password is rejected at any length.
        if (string.IsNullOrWhiteSpace(NewUser.Password) || NewUser.Password.Length < 8)
        {
            ModalError = "Password must be at least 8 characters.";
            return;
        }

        ModalSaving = true;
        try
        {
            var res = await Api.CreateUserAsync(NewUser);
            if (res.Success)
            {
                CloseModals();
                // The success banner is set before LoadUsers, so if the reload then fails, its
                // error banner replaces the success message.
                ShowAlert("User created successfully.", true);
                await LoadUsers();
            }
            else
            {
                ModalError = res.Message ?? "Failed to create user.";
            }
        }
        catch (Exception ex)
        {
            ModalError = $"Error: {ex.Message}";
        }
        finally
        {
            // Runs after the success, failure and exception paths alike, re-enabling the submit
            // button.
            ModalSaving = false;
        }
    }

    /// <summary>
    /// Follows the same flow as CreateUser but without client-side checks, leaving validation of
    /// the edited values to the server's response.
    /// </summary>
    private async Task UpdateUser()
    {
        // The edit dialog only renders when EditingUser is set. This guard stops a stray call from
        // building a request without an Id.
        if (EditingUser == null) return;
        ModalError = null;
        ModalSaving = true;

        try
        {
            // EditRequest carries every editable field, not just the changed ones, so the update
            // sends the whole form as it stands.
            var res = await Api.UpdateUserAsync(EditingUser.Id, EditRequest);
            if (res.Success)
            {
                CloseModals();
                ShowAlert("User updated successfully.", true);
                await LoadUsers();
            }
            else
            {
                ModalError = res.Message ?? "Failed to update user.";
            }
        }
        catch (Exception ex)
        {
            ModalError = $"Error: {ex.Message}";
        }
        finally
        {
            ModalSaving = false;
        }
    }

    /// <summary>
    /// Sets text and style together so the banner's color always matches its outcome.
    /// </summary>
    private void ShowAlert(string message, bool success)
    {
        AlertMessage = message;
        AlertSuccess = success;
    }

    /// <summary>
    /// Builds the page in order: title, optional banner, security policy card, sign-in policy card,
    /// users card, then any open dialog. Each call's sequence number marks a fixed place in this
    /// code, and Blazor's diff matches nodes across renders by those numbers. A number must
    /// therefore stay tied to the same place and not be reused for a different place at the same
    /// level.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // PageTitle places its child content in the browser document's title.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Users & access | WELVOTIA Engineering")));
        builder.CloseComponent();

        if (!string.IsNullOrEmpty(AlertMessage))
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "alert " + (AlertSuccess ? "alert-success" : "alert-error"));
            builder.AddContent(5, AlertMessage);
            builder.CloseElement();
        }

        // Security policy card
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "glass-card");
        builder.AddAttribute(8, "style", "margin-bottom:1rem;");
        // Raw markup chunks are inserted without HTML encoding, so only fixed text goes through
        // AddMarkupContent. User data goes through AddContent, which is encoded.
        builder.AddMarkupContent(9, "<div class=\"card-header\"><h3>Security Policy</h3></div>\n    ");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "card-body");
        builder.AddAttribute(12, "style", "display:flex;align-items:center;gap:1rem;flex-wrap:wrap;");
        builder.OpenElement(13, "label");
        builder.AddAttribute(14, "class", "form-check");
        builder.AddAttribute(15, "style", "margin:0;");
        builder.OpenElement(16, "input");
        builder.AddAttribute(17, "type", "checkbox");
        // Before the settings load, or after they fail, Security is null and the box shows
        // unchecked.
        builder.AddAttribute(18, "checked", Security?.RequireESignature ?? false);
        // Passing this as receiver makes Blazor re-render the page after the async handler
        // completes, which shows the updated checkbox and banner.
        builder.AddAttribute(19, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleESign));
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n            ");
        builder.AddMarkupContent(21, "<span><strong>Require electronic signature for control actions</strong></span>");
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n        ");
        builder.AddMarkupContent(23, "<span class=\"text-muted\" style=\"font-size:0.8rem;\">\n            When on, HMI writes and configuration changes require password re-entry + a reason (both audited). API-key control actions are blocked.\n        </span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n\n");

        // SignInPolicyCard is rendered with no parameters, so any data it shows is obtained within
        // that component.
        builder.OpenComponent<SignInPolicyCard>(25);
        builder.CloseComponent();
        builder.AddMarkupContent(26, "\n\n");

        // Users card
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "glass-card");
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "card-header");
        builder.OpenElement(31, "h3");
        builder.AddContent(32, "Users (");
        // Counts the cached list. It shows 0 during the initial load and keeps the older count
        // after a failed reload.
        builder.AddContent(33, Users.Count);
        builder.AddContent(34, ")");
        builder.CloseElement();
        builder.AddMarkupContent(35, "\n        ");
        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "class", "btn btn-primary btn-sm");
        builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateModal));
        builder.AddMarkupContent(39, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><line x1=\"12\" y1=\"5\" x2=\"12\" y2=\"19\"></line><line x1=\"5\" y1=\"12\" x2=\"19\" y2=\"12\"></line></svg>\n            Add User\n        ");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(40, "\n    ");
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "card-body");
        // Loading is checked first, so the spinner wins over both the empty state and the table.
        // "No Users Found" appears only once a load has finished with an empty list.
        if (Loading)
        {
            builder.AddMarkupContent(43, "<div style=\"padding:2rem;text-align:center;\"><div class=\"spinner\"></div>\n                <p class=\"text-muted mt-1\">Loading users…</p></div>");
        }
        else if (Users.Count == 0)
        {
            builder.AddMarkupContent(44, "<div class=\"empty-state\"><div class=\"icon\">👥</div>\n                <h3>No Users Found</h3>\n                <p>Create the first user to get started.</p></div>");
        }
        else
        {
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "data-table-wrapper");
            builder.OpenElement(47, "table");
            builder.AddAttribute(48, "class", "data-table");
            builder.AddMarkupContent(49, "<thead><tr><th>User</th>\n                            <th>Email</th>\n                            <th>Role</th>\n                            <th>Status</th>\n                            <th>Sign-in</th>\n                            <th>Last Login</th>\n                            <th>Created</th>\n                            <th style=\"width:100px;\">Actions</th></tr></thead>\n                    ");
            builder.OpenElement(50, "tbody");
            // Rows have no keys, so Blazor matches them by position between renders. RenderUserRow
            // repeats the same sequence numbers for each row, which the diff accepts inside a
            // loop.
            foreach (var user in Users)
                RenderUserRow(builder, user);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Dialogs are appended after the cards, so they come last in the page's markup.
        if (ShowCreateModal)
            RenderCreateModal(builder);

        // Requires EditingUser as well as the flag, since RenderEditModal reads its UserName.
        if (ShowEditModal && EditingUser != null)
            RenderEditModal(builder, EditingUser);
    }

    /// <summary>
    /// Emits one table row with eight cells, in the same order as the header: user, email, role,
    /// status, sign-in source, last login, created and actions.
    /// </summary>
    private void RenderUserRow(RenderTreeBuilder builder, UserInfo user)
    {
        builder.OpenElement(51, "tr");

        builder.OpenElement(52, "td");
        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "style", "display:flex;align-items:center;gap:0.75rem;");
        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "user-avatar");
        builder.AddAttribute(57, "style", "width:32px;height:32px;font-size:0.75rem;");
        // The avatar is the first character of UserName, upper-cased; for example, "jdoe" shows
        // "J". The call expects a non-empty UserName.
        builder.AddContent(58, user.UserName.Substring(0, 1).ToUpper());
        builder.CloseElement();
        builder.AddMarkupContent(59, "\n                                        ");
        builder.OpenElement(60, "div");
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "style", "color:var(--text-primary);font-weight:600;font-size:0.875rem;");
        builder.AddContent(63, user.DisplayName);
        builder.CloseElement();
        builder.AddMarkupContent(64, "\n                                            ");
        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "style", "color:var(--text-dim);font-size:0.75rem;");
        // The @ prefix and the name are separate text nodes, so the name is HTML-encoded like any
        // AddContent value.
        builder.AddContent(67, "@");
        builder.AddContent(68, user.UserName);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(69, "\n                                ");

        builder.OpenElement(70, "td");
        builder.AddAttribute(71, "style", "color:var(--text-secondary);font-size:0.85rem;");
        builder.AddContent(72, user.Email);
        builder.CloseElement();
        builder.AddMarkupContent(73, "\n                                ");

        builder.OpenElement(74, "td");
        builder.OpenElement(75, "span");
        // The role doubles as a CSS class in lower case; for example, "Operator" gives the class
        // "role-badge operator".
        builder.AddAttribute(76, "class", "role-badge " + user.Role.ToLower());
        builder.AddContent(77, user.Role);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(78, "\n                                ");

        builder.OpenElement(79, "td");
        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "active-indicator");
        builder.OpenElement(82, "span");
        // The dot's class, the label's color and its text all follow IsActive.
        builder.AddAttribute(83, "class", "dot " + (user.IsActive ? "active" : "inactive"));
        builder.CloseElement();
        builder.AddMarkupContent(84, "\n                                        ");
        builder.OpenElement(85, "span");
        builder.AddAttribute(86, "style", "color:" + (user.IsActive ? "var(--success)" : "var(--text-dim)"));
        builder.AddContent(87, user.IsActive ? "Active" : "Inactive");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(88, "\n                                ");

        builder.OpenElement(89, "td");
        builder.AddAttribute(90, "style", "font-size:0.8rem;");
        builder.OpenElement(91, "span");
        builder.AddAttribute(92, "class", "text-muted");
        // Maps the server's source string to a label: "Ldap" shows Directory and "Oidc" shows SSO.
        // Anything else, including null or a different casing such as "ldap", falls to the discard
        // arm and shows Local.
        builder.AddContent(93, user.AuthSource switch
        {
            "Ldap" => "Directory",
            "Oidc" => "SSO",
            _ => "Local"
        });
        builder.CloseElement();
        if (user.MfaEnabled)
        {
            // The 2FA badge borrows the operator role-badge class only for its look.
            builder.AddMarkupContent(94, "<span class=\"role-badge operator\" title=\"Two-factor authentication is on\" style=\"margin-left:0.3rem;\">2FA</span>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(95, "\n                                ");

        builder.OpenElement(96, "td");
        builder.AddAttribute(97, "class", "timestamp-cell");
        // A null last login shows Never. Otherwise the time is formatted as year-month-day plus
        // hours and minutes on a 24-hour clock, without seconds.
        builder.AddContent(98, user.LastLoginAt?.ToString("yyyy-MM-dd HH:mm") ?? "Never");
        builder.CloseElement();
        builder.AddMarkupContent(99, "\n                                ");

        builder.OpenElement(100, "td");
        builder.AddAttribute(101, "class", "timestamp-cell");
        // Shows only the date part of the creation time; a null value shows N/A.
        builder.AddContent(102, user.CreatedAt?.ToString("yyyy-MM-dd") ?? "N/A");
        builder.CloseElement();
        builder.AddMarkupContent(103, "\n                                ");

        builder.OpenElement(104, "td");
        builder.OpenElement(105, "button");
        builder.AddAttribute(106, "class", "btn btn-ghost btn-sm");
        // The lambda captures this call's user parameter, so each row's Edit button opens the
        // dialog for its own account.
        builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditModal(user)));
        builder.AddAttribute(108, "title", "Edit user");
        builder.AddMarkupContent(109, "<svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M11 4H4a2 2 0 0 0-2 2v14a2 2 0 0 0 2 2h14a2 2 0 0 0 2-2v-7\"></path>\n                                            <path d=\"M18.5 2.5a2.121 2.121 0 0 1 3 3L12 15l-4 1 1-4 9.5-9.5z\"></path></svg>\n                                        Edit\n                                    ");
        builder.CloseElement();
        // The reset button appears only for accounts that already have two-factor on, matching the
        // 2FA badge in the sign-in cell.
        if (user.MfaEnabled)
        {
            builder.OpenElement(110, "button");
            builder.AddAttribute(111, "class", "btn btn-ghost btn-sm");
            builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ResetMfa(user)));
            builder.AddAttribute(113, "title", "Lost phone: turn two-factor off so the user can set it up again");
            builder.AddContent(114, "Reset 2FA");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the create dialog. Every input is bound two-way to NewUser, and the submit button
    /// calls CreateUser.
    /// </summary>
    private void RenderCreateModal(RenderTreeBuilder builder)
    {
        builder.OpenElement(115, "div");
        builder.AddAttribute(116, "class", "modal-overlay");
        // A click on the dimmed overlay closes the dialog without saving.
        builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModals));
        builder.OpenElement(118, "div");
        builder.AddAttribute(119, "class", "modal glass-card");
        // Stops clicks inside the dialog from bubbling up to the overlay's handler, which would
        // otherwise close it while the admin types.
        builder.AddEventStopPropagationAttribute(120, "onclick", true);

        builder.OpenElement(121, "div");
        builder.AddAttribute(122, "class", "modal-header");
        builder.AddMarkupContent(123, "<h3>Create New User</h3>\n                ");
        builder.OpenElement(124, "button");
        builder.AddAttribute(125, "class", "modal-close");
        builder.AddAttribute(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModals));
        builder.AddContent(127, "×");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(128, "\n            ");

        builder.OpenElement(129, "div");
        builder.AddAttribute(130, "class", "modal-body");
        if (!string.IsNullOrEmpty(ModalError))
        {
            builder.OpenElement(131, "div");
            builder.AddAttribute(132, "class", "alert alert-error");
            builder.AddContent(133, ModalError);
            builder.CloseElement();
        }

        builder.OpenElement(134, "div");
        builder.AddAttribute(135, "class", "form-group");
        builder.AddMarkupContent(136, "<label class=\"form-label\">Username</label>\n                    ");
        builder.OpenElement(137, "input");
        builder.AddAttribute(138, "type", "text");
        builder.AddAttribute(139, "class", "form-control");
        builder.AddAttribute(140, "placeholder", "username");
        // BindConverter formats the model value for the DOM. With onchange, the model updates when
        // the field commits a change, usually on blur, not on every keystroke.
        builder.AddAttribute(141, "value", BindConverter.FormatValue(NewUser.UserName));
        builder.AddAttribute(142, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => NewUser.UserName = value!, NewUser.UserName));
        // Tells the renderer that this binder writes back to the value attribute, so the diff
        // keeps the DOM value in step with the model after each change.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(143, "\n                ");

        builder.OpenElement(144, "div");
        builder.AddAttribute(145, "class", "form-group");
        builder.AddMarkupContent(146, "<label class=\"form-label\">Display Name</label>\n                    ");
        builder.OpenElement(147, "input");
        builder.AddAttribute(148, "type", "text");
        builder.AddAttribute(149, "class", "form-control");
        builder.AddAttribute(150, "placeholder", "Full Name");
        builder.AddAttribute(151, "value", BindConverter.FormatValue(NewUser.DisplayName));
        builder.AddAttribute(152, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => NewUser.DisplayName = value!, NewUser.DisplayName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(153, "\n                ");

        builder.OpenElement(154, "div");
        builder.AddAttribute(155, "class", "form-group");
        builder.AddMarkupContent(156, "<label class=\"form-label\">Email</label>\n                    ");
        builder.OpenElement(157, "input");
        builder.AddAttribute(158, "type", "email");
        builder.AddAttribute(159, "class", "form-control");
        builder.AddAttribute(160, "placeholder", "user@example.com");
        builder.AddAttribute(161, "value", BindConverter.FormatValue(NewUser.Email));
        builder.AddAttribute(162, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => NewUser.Email = value!, NewUser.Email));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(163, "\n                ");

        builder.OpenElement(164, "div");
        builder.AddAttribute(165, "class", "form-group");
        builder.AddMarkupContent(166, "<label class=\"form-label\">Password</label>\n                    ");
        builder.OpenElement(167, "input");
        builder.AddAttribute(168, "type", "password");
        builder.AddAttribute(169, "class", "form-control");
        builder.AddAttribute(170, "placeholder", "Minimum 8 characters");
        builder.AddAttribute(171, "value", BindConverter.FormatValue(NewUser.Password));
        // The password is bound like the other fields and stays in NewUser until the next
        // OpenCreateModal replaces the instance.
        builder.AddAttribute(172, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => NewUser.Password = value!, NewUser.Password));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(173, "\n                ");

        builder.OpenElement(174, "div");
        builder.AddAttribute(175, "class", "form-group");
        builder.AddMarkupContent(176, "<label class=\"form-label\">Role</label>\n                    ");
        builder.OpenElement(177, "select");
        builder.AddAttribute(178, "class", "form-control");
        // The select shows NewUser.Role, and the option values are the exact strings written back
        // into Role.
        builder.AddAttribute(179, "value", BindConverter.FormatValue(NewUser.Role));
        builder.AddAttribute(180, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => NewUser.Role = value!, NewUser.Role));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(181, "option");
        builder.AddAttribute(182, "value", "Viewer");
        builder.AddContent(183, "Viewer");
        builder.CloseElement();
        builder.AddMarkupContent(184, "\n                        ");
        builder.OpenElement(185, "option");
        builder.AddAttribute(186, "value", "Operator");
        builder.AddContent(187, "Operator");
        builder.CloseElement();
        builder.AddMarkupContent(188, "\n                        ");
        builder.OpenElement(189, "option");
        builder.AddAttribute(190, "value", "Admin");
        builder.AddContent(191, "Admin");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(192, "\n            ");

        builder.OpenElement(193, "div");
        builder.AddAttribute(194, "class", "modal-footer");
        builder.OpenElement(195, "button");
        builder.AddAttribute(196, "class", "btn btn-ghost");
        builder.AddAttribute(197, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModals));
        builder.AddContent(198, "Cancel");
        builder.CloseElement();
        builder.AddMarkupContent(199, "\n                ");
        builder.OpenElement(200, "button");
        builder.AddAttribute(201, "class", "btn btn-primary");
        builder.AddAttribute(202, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateUser));
        // Stays disabled while a request is in flight, so repeated clicks send a single create.
        builder.AddAttribute(203, "disabled", ModalSaving);
        if (ModalSaving)
        {
            builder.AddMarkupContent(204, "<span class=\"spinner-sm\"></span>");
        }
        builder.AddMarkupContent(205, "                    Create User\n                ");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the edit dialog around the EditRequest copy. The header shows the name from the
    /// passed row, which this form can't change, and the submit button calls UpdateUser.
    /// </summary>
    private void RenderEditModal(RenderTreeBuilder builder, UserInfo editing)
    {
        builder.OpenElement(206, "div");
        builder.AddAttribute(207, "class", "modal-overlay");
        builder.AddAttribute(208, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModals));
        builder.OpenElement(209, "div");
        builder.AddAttribute(210, "class", "modal glass-card");
        builder.AddEventStopPropagationAttribute(211, "onclick", true);

        builder.OpenElement(212, "div");
        builder.AddAttribute(213, "class", "modal-header");
        builder.OpenElement(214, "h3");
        builder.AddContent(215, "Edit User: ");
        builder.AddContent(216, editing.UserName);
        builder.CloseElement();
        builder.AddMarkupContent(217, "\n                ");
        builder.OpenElement(218, "button");
        builder.AddAttribute(219, "class", "modal-close");
        builder.AddAttribute(220, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModals));
        builder.AddContent(221, "×");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(222, "\n            ");

        builder.OpenElement(223, "div");
        builder.AddAttribute(224, "class", "modal-body");
        if (!string.IsNullOrEmpty(ModalError))
        {
            builder.OpenElement(225, "div");
            builder.AddAttribute(226, "class", "alert alert-error");
            builder.AddContent(227, ModalError);
            builder.CloseElement();
        }

        builder.OpenElement(228, "div");
        builder.AddAttribute(229, "class", "form-group");
        builder.AddMarkupContent(230, "<label class=\"form-label\">Display Name</label>\n                    ");
        builder.OpenElement(231, "input");
        builder.AddAttribute(232, "type", "text");
        builder.AddAttribute(233, "class", "form-control");
        builder.AddAttribute(234, "value", BindConverter.FormatValue(EditRequest.DisplayName));
        builder.AddAttribute(235, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => EditRequest.DisplayName = value!, EditRequest.DisplayName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(236, "\n                ");

        builder.OpenElement(237, "div");
        builder.AddAttribute(238, "class", "form-group");
        builder.AddMarkupContent(239, "<label class=\"form-label\">Email</label>\n                    ");
        builder.OpenElement(240, "input");
        builder.AddAttribute(241, "type", "email");
        builder.AddAttribute(242, "class", "form-control");
        builder.AddAttribute(243, "value", BindConverter.FormatValue(EditRequest.Email));
        builder.AddAttribute(244, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => EditRequest.Email = value!, EditRequest.Email));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(245, "\n                ");

        builder.OpenElement(246, "div");
        builder.AddAttribute(247, "class", "form-group");
        builder.AddMarkupContent(248, "<label class=\"form-label\">Role</label>\n                    ");
        builder.OpenElement(249, "select");
        builder.AddAttribute(250, "class", "form-control");
        // Preloaded by OpenEditModal with the user's current role. If that value matches none of
        // the three options, the select has no matching option for it.
        builder.AddAttribute(251, "value", BindConverter.FormatValue(EditRequest.Role));
        builder.AddAttribute(252, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => EditRequest.Role = value!, EditRequest.Role));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(253, "option");
        builder.AddAttribute(254, "value", "Viewer");
        builder.AddContent(255, "Viewer");
        builder.CloseElement();
        builder.AddMarkupContent(256, "\n                        ");
        builder.OpenElement(257, "option");
        builder.AddAttribute(258, "value", "Operator");
        builder.AddContent(259, "Operator");
        builder.CloseElement();
        builder.AddMarkupContent(260, "\n                        ");
        builder.OpenElement(261, "option");
        builder.AddAttribute(262, "value", "Admin");
        builder.AddContent(263, "Admin");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(264, "\n                ");

        builder.OpenElement(265, "div");
        builder.AddAttribute(266, "class", "form-group");
        builder.OpenElement(267, "label");
        builder.AddAttribute(268, "class", "form-check");
        builder.OpenElement(269, "input");
        builder.AddAttribute(270, "type", "checkbox");
        // Checkbox binding uses the checked attribute and a bool binder, so unchecking writes
        // false straight into EditRequest.IsActive.
        builder.AddAttribute(271, "checked", BindConverter.FormatValue(EditRequest.IsActive));
        builder.AddAttribute(272, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => EditRequest.IsActive = value, EditRequest.IsActive));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(273, "\n                        ");
        builder.AddMarkupContent(274, "<span>Active</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(275, "\n                ");

        builder.OpenElement(276, "div");
        builder.AddAttribute(277, "class", "form-group");
        builder.OpenElement(278, "label");
        builder.AddAttribute(279, "class", "form-check");
        builder.OpenElement(280, "input");
        builder.AddAttribute(281, "type", "checkbox");
        builder.AddAttribute(282, "checked", BindConverter.FormatValue(EditRequest.MustChangePassword));
        // Uses the same pattern for MustChangePassword, preloaded from the user's current flag by
        // OpenEditModal.
        builder.AddAttribute(283, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => EditRequest.MustChangePassword = value, EditRequest.MustChangePassword));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(284, "\n                        ");
        builder.AddMarkupContent(285, "<span>Require Password Change</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(286, "\n            ");

        builder.OpenElement(287, "div");
        builder.AddAttribute(288, "class", "modal-footer");
        builder.OpenElement(289, "button");
        builder.AddAttribute(290, "class", "btn btn-ghost");
        builder.AddAttribute(291, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModals));
        builder.AddContent(292, "Cancel");
        builder.CloseElement();
        builder.AddMarkupContent(293, "\n                ");
        builder.OpenElement(294, "button");
        builder.AddAttribute(295, "class", "btn btn-primary");
        builder.AddAttribute(296, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UpdateUser));
        // Uses the same in-flight guard as the create dialog, here against a second update
        // request.
        builder.AddAttribute(297, "disabled", ModalSaving);
        if (ModalSaving)
        {
            builder.AddMarkupContent(298, "<span class=\"spinner-sm\"></span>");
        }
        builder.AddMarkupContent(299, "                    Save Changes\n                ");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }
}
