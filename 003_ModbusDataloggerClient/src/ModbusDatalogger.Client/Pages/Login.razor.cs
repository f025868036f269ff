/*
 * Renders the sign-in page as a hand-built render tree and drives a small state machine between a
 * password form, a two-factor code form and a forced password-change panel. The ShowMfa and
 * ShowChangePassword flags pick the panel, and the title, subtitle and alerts read the same
 * fields. On start-up, query parameters set the initial flags, the sign-in providers are fetched
 * to offer single sign-on, and an existing session sends the user straight on. Every successful
 * path ends in GoIn, which marks the client as authenticated and navigates by user flags and role.
 * Handlers change the fields that the next render reads.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ModbusDatalogger.Client.Components.Shell;
using ModbusDatalogger.Client.Layout;
using ModbusDatalogger.Client.Services;

namespace ModbusDatalogger.Client.Pages;

/// <summary>
/// Routed at /login inside LoginLayout instead of the default layout; the whole page is emitted
/// from BuildRenderTree with literal sequence numbers, so any new element needs a number not
/// already used inside its parent.
/// </summary>
[Layout(typeof(LoginLayout))]
[Route("/login")]
public class Login : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    /// <summary>
    /// The concrete provider type is injected, not the base AuthenticationStateProvider, because
    /// GoIn calls MarkUserAsAuthenticated on it.
    /// </summary>
    [Inject] private CustomAuthStateProvider AuthProvider { get; set; } = default!;
    [Inject] private ApiClient Api { get; set; } = default!;

    /// <summary>Optional: session expired.</summary>
    [SupplyParameterFromQuery]
    public int? Expired { get; set; }

    /// <summary>
    /// OnInitializedAsync opens the two-factor step straight away when this is 1; any other value
    /// or no parameter starts on the password form.
    /// </summary>
    [SupplyParameterFromQuery]
    public int? Mfa { get; set; }

    /// <summary>Optional: SSO / OIDC sign-in failure code.</summary>
    [SupplyParameterFromQuery]
    public string? Sso { get; set; }

    /// <summary>
    /// Stays null until the providers call succeeds; while null, the single sign-on link and the
    /// directory-domain subtitle are not shown.
    /// </summary>
    private AuthProviders? Providers;
    /// <summary>
    /// These three fields hold the two-factor step: whether it is shown, the typed code, and
    /// whether that code is a recovery code rather than an authenticator code.
    /// </summary>
    private bool ShowMfa;
    private string MfaCode = "";
    private bool UseRecovery;

    /// <summary>
    /// True while a request is in flight; it disables the submit buttons and adds a spinner, and
    /// each handler resets it in a finally block.
    /// </summary>
    private bool IsLoading;
    private string? ErrorMessage;
    private string? SuccessMessage;
    /// <summary>
    /// Set by HandleLogin when the server demands a new password; RenderPasswordChange shows the
    /// panel, and CancelPasswordChange clears the flag.
    /// </summary>
    private bool ShowChangePassword;

    /// <summary>
    /// Model for both EditForms; neither form adds a validator component, so all input checks
    /// happen inside the handlers.
    /// </summary>
    private LoginModel loginModel = new();
    /// <summary>
    /// Filled from the password just accepted by HandleLogin, so the change panel opens with the
    /// current password already entered.
    /// </summary>
    private string CurrentPassword = "";
    private string NewPassword = "";
    private string ConfirmNewPassword = "";

    /// <summary>
    /// Builds the outer frame (title, hero, brand header, alerts, footer) and puts exactly one
    /// panel in the card; helper methods use their own sequence ranges (30s, 50s, 60s, 80s and up)
    /// so they do not clash with the frame's 0 to 22.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Sign In | Torroria SENTRIQ")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "login-page theme-eng");

        RenderHero(builder);

        builder.OpenElement(5, "main");
        builder.AddAttribute(6, "class", "login-panel");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "login-container");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "login-card");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "login-brand");
        builder.OpenComponent<BrandMark>(13);
        builder.AddComponentParameter(14, "Size", 36);
        builder.AddComponentParameter(15, "Product", "SCADA · Torroria");
        builder.CloseComponent();
        builder.OpenElement(16, "h1");
        // Change-password wins over two-factor here, for example both flags true gives "Set a new
        // password".
        builder.AddContent(17, ShowChangePassword ? "Set a new password" : ShowMfa ? "Two-factor sign-in" : "Sign in");
        builder.CloseElement();
        builder.OpenElement(18, "p");
        builder.AddContent(19, CardSubtitle());
        builder.CloseElement();
        builder.CloseElement();

        RenderAlerts(builder);

        // The panel chosen here checks ShowMfa first, then falls back to the password form unless
        // ShowChangePassword is set.
        if (ShowMfa)
        {
            RenderMfaForm(builder);
        }
        else if (!ShowChangePassword)
        {
            RenderLoginForm(builder);
        }
        else
        {
            RenderPasswordChange(builder);
        }

        // Closes the card; the footer paragraph after it sits inside the container, and the three
        // closes below end the container, main and outer div in that order.
        builder.CloseElement();

        builder.OpenElement(20, "p");
        builder.AddAttribute(21, "class", "login-foot");
        builder.AddContent(22, AppInfo.ProductLabel);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Decorative side panel; aria-hidden keeps its headings and text out of the accessibility
    /// tree, so screen readers read only the card.
    /// </summary>
    private void RenderHero(RenderTreeBuilder builder)
    {
        builder.OpenElement(30, "aside");
        builder.AddAttribute(31, "class", "login-hero");
        builder.AddAttribute(32, "aria-hidden", "true");
        builder.OpenComponent<BrandMark>(33);
        builder.AddComponentParameter(34, "Size", 40);
        builder.AddComponentParameter(35, "Product", "SCADA · Torroria");
        builder.CloseComponent();

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "login-hero-copy");
        builder.AddMarkupContent(38, "<h2>From the sensor to the decision.</h2>");
        builder.AddMarkupContent(39, "<p>Supervisory control and data acquisition: ISA-101 HMI, ISA-18.2 alarming, historian and reporting for Modbus, OPC UA and MQTT plants, in one browser-based SCADA.</p>");
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "login-pillars");
        RenderPillar(builder, "monitor-play", " Runtime", "Live screens, alarms, trends and production KPIs for operators.");
        RenderPillar(builder, "wrench", " Engineering", "Devices, tags, screens and alarm rules for engineers.");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "login-hero-foot");
        builder.AddMarkupContent(44, "© ");
        // The year comes from the client clock on each render.
        builder.AddContent(45, DateTime.Now.Year);
        builder.AddMarkupContent(46, " Torroria Systems &amp; Controls Pvt. Ltd. · www.torroria.in");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Static because it reads no page state; both calls reuse sequence numbers 50 to 58, which
    /// Blazor allows because the calls are always siblings emitted in the same order, and the title
    /// keeps its leading space so it does not run into the icon.
    /// </summary>
    private static void RenderPillar(RenderTreeBuilder builder, string icon, string title, string text)
    {
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "login-pillar");
        builder.OpenElement(52, "strong");
        builder.OpenComponent<Icon>(53);
        builder.AddComponentParameter(54, "Name", icon);
        builder.AddComponentParameter(55, "Size", 16);
        builder.CloseComponent();
        builder.AddContent(56, title);
        builder.CloseElement();
        builder.OpenElement(57, "span");
        builder.AddContent(58, text);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Same precedence as the heading: change-password text first, then the two-factor text by code
    /// type, then the provider line, which names the directory domain only when LDAP is enabled.
    /// </summary>
    private string CardSubtitle()
    {
        if (ShowChangePassword) return "Your account requires a new password before you continue.";
        if (ShowMfa)
        {
            return UseRecovery
                ? "Enter one of your one-time recovery codes."
                : "Enter the 6-digit code from your authenticator app.";
        }
        return Providers is not null && Providers.LdapEnabled
            ? "Use your SENTRIQ or Windows (" + Providers.LdapDomain + ") account."
            : "Use your Torroria SENTRIQ account.";
    }

    /// <summary>
    /// Alerts render in a fixed order: error, session-expired notice, success, then the single
    /// sign-on failure; server messages go through AddContent, so they are shown as text, not
    /// markup.
    /// </summary>
    private void RenderAlerts(RenderTreeBuilder builder)
    {
        if (!string.IsNullOrEmpty(ErrorMessage))
        {
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "alert alert-error");
            builder.AddAttribute(62, "role", "alert");
            builder.AddMarkupContent(63, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><circle cx=\"12\" cy=\"12\" r=\"10\"></circle><line x1=\"15\" y1=\"9\" x2=\"9\" y2=\"15\"></line><line x1=\"9\" y1=\"9\" x2=\"15\" y2=\"15\"></line></svg>\n");
            builder.AddContent(64, ErrorMessage);
            builder.CloseElement();
        }

        // The expiry notice needs Expired=1 and gives way to any error or to the change-password
        // panel, so a later failed sign-in replaces it instead of stacking under it.
        if (Expired == 1 && string.IsNullOrEmpty(ErrorMessage) && !ShowChangePassword)
        {
            builder.AddMarkupContent(65, "<div class=\"alert alert-warning\" role=\"status\">Your session ended. It timed out, or it was signed out on the server (password changed, account updated or service restarted). Sign in again to continue.</div>");
        }

        if (!string.IsNullOrEmpty(SuccessMessage))
        {
            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "alert alert-success");
            builder.AddMarkupContent(68, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M22 11.08V12a10 10 0 1 1-5.93-9.14\"></path><polyline points=\"22 4 12 14.01 9 11.01\"></polyline></svg>\n");
            builder.AddContent(69, SuccessMessage);
            builder.CloseElement();
        }

        // Null for a missing or unknown Sso code, so only the four known codes show an alert.
        var sso = SsoMessage();
        if (sso is not null)
        {
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "alert alert-error");
            builder.AddAttribute(72, "role", "alert");
            builder.AddContent(73, sso);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// The code input binds to MfaCode even though the form model is loginModel; the toggle and
    /// back buttons sit outside the EditForm so a click on them does not submit the form.
    /// </summary>
    private void RenderMfaForm(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EditForm>(80);
        builder.AddComponentParameter(81, "Model", loginModel);
        builder.AddComponentParameter(82, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleMfa));
        builder.AddAttribute(83, "ChildContent", (RenderFragment<EditContext>)(_ => form =>
        {
            form.OpenElement(84, "div");
            form.AddAttribute(85, "class", "form-group");
            form.OpenElement(86, "label");
            form.AddAttribute(87, "class", "form-label");
            form.AddAttribute(88, "for", "login-code");
            form.AddContent(89, UseRecovery ? "Recovery code" : "Authentication code");
            form.CloseElement();
            form.OpenElement(90, "input");
            form.AddAttribute(91, "id", "login-code");
            form.AddAttribute(92, "class", "form-control");
            form.AddAttribute(93, "autocomplete", "one-time-code");
            // The numeric input mode brings up a number keypad for authenticator codes, while
            // recovery codes allow any text; maxlength 32 caps both in the browser only.
            form.AddAttribute(94, "inputmode", UseRecovery ? "text" : "numeric");
            form.AddAttribute(95, "maxlength", "32");
            form.AddAttribute(96, "placeholder", UseRecovery ? "xxxxx-xxxxx" : "123 456");
            form.AddAttribute(97, "style", "font-size:1.2rem;letter-spacing:3px;");
            form.AddAttribute(98, "value", MfaCode);
            // The binder updates MfaCode on the change event, not on each keystroke, and maps a
            // null value to an empty string.
            form.AddAttribute(99, "onchange", EventCallback.Factory.CreateBinder(this, value => MfaCode = value ?? "", MfaCode));
            form.SetUpdatesAttributeName("value");
            form.CloseElement();
            form.CloseElement();
            RenderSubmitButton(form, "Verify");
        }));
        builder.CloseComponent();

        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "style", "display:flex;justify-content:space-between;margin-top:0.75rem;font-size:0.85rem;");
        builder.OpenElement(102, "button");
        builder.AddAttribute(103, "class", "btn btn-ghost btn-sm");
        builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleRecovery));
        builder.AddContent(105, UseRecovery ? "Use the authenticator app" : "Lost your phone? Use a recovery code");
        builder.CloseElement();
        builder.OpenElement(106, "button");
        builder.AddAttribute(107, "class", "btn btn-ghost btn-sm");
        builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToPassword));
        builder.AddContent(109, "Back");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Password form plus, when the providers response enables OIDC, a single sign-on link below it
    /// with the server-supplied button text.
    /// </summary>
    private void RenderLoginForm(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EditForm>(120);
        builder.AddComponentParameter(121, "Model", loginModel);
        builder.AddComponentParameter(122, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleLogin));
        builder.AddAttribute(123, "ChildContent", (RenderFragment<EditContext>)(_ => form =>
        {
            form.OpenElement(124, "div");
            form.AddAttribute(125, "class", "form-group");
            form.AddMarkupContent(126, "<label class=\"form-label\" for=\"login-user\">Username</label>");
            form.OpenElement(127, "input");
            form.AddAttribute(128, "id", "login-user");
            form.AddAttribute(129, "type", "text");
            form.AddAttribute(130, "class", "form-control");
            form.AddAttribute(131, "placeholder", "Enter your username");
            form.AddAttribute(132, "autocomplete", "username");
            form.AddAttribute(133, "value", loginModel.UserName);
            form.AddAttribute(134, "onchange", EventCallback.Factory.CreateBinder(this, value => loginModel.UserName = value ?? "", loginModel.UserName));
            form.SetUpdatesAttributeName("value");
            form.CloseElement();
            form.CloseElement();

            form.OpenElement(135, "div");
            form.AddAttribute(136, "class", "form-group");
            form.AddMarkupContent(137, "<label class=\"form-label\" for=\"login-pass\">Password</label>");
            form.OpenElement(138, "input");
            form.AddAttribute(139, "id", "login-pass");
            form.AddAttribute(140, "type", "password");
            form.AddAttribute(141, "class", "form-control");
            form.AddAttribute(142, "placeholder", "Enter your password");
            form.AddAttribute(143, "autocomplete", "current-password");
            form.AddAttribute(144, "value", loginModel.Password);
            form.AddAttribute(145, "onchange", EventCallback.Factory.CreateBinder(this, value => loginModel.Password = value ?? "", loginModel.Password));
            form.SetUpdatesAttributeName("value");
            form.CloseElement();
            form.CloseElement();

            RenderSubmitButton(form, "Sign In");
        }));
        builder.CloseComponent();

        if (Providers is not null && Providers.OidcEnabled)
        {
            builder.AddMarkupContent(146, "<div class=\"login-or\" style=\"text-align:center;margin:0.9rem 0 0.6rem;color:var(--text-muted,#64748b);font-size:0.8rem;\">or</div>");
            builder.OpenElement(147, "a");
            builder.AddAttribute(148, "class", "btn btn-ghost");
            builder.AddAttribute(149, "style", "width:100%;");
            // Points to the server's OIDC start endpoint with an encoded return URL of "/"; the
            // _top target makes Blazor's router ignore the link, so the browser does a full page
            // load for the redirect round trip.
            builder.AddAttribute(150, "href", "/api/auth/oidc/login?returnUrl=%2F");
            builder.AddAttribute(151, "target", "_top");
            builder.AddContent(152, Providers.OidcButtonText);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Shared by both forms, which reuse sequence numbers 160 to 165; this works because only one
    /// form is rendered at a time.
    /// </summary>
    private void RenderSubmitButton(RenderTreeBuilder builder, string text)
    {
        builder.OpenElement(160, "button");
        builder.AddAttribute(161, "type", "submit");
        builder.AddAttribute(162, "class", "btn btn-primary");
        // Blazor leaves out a boolean attribute when the value is false, so the button is only
        // disabled while IsLoading is true.
        builder.AddAttribute(163, "disabled", IsLoading);
        if (IsLoading)
        {
            builder.AddMarkupContent(164, "<span class=\"spinner-sm\"></span>");
        }
        builder.AddContent(165, text);
        builder.CloseElement();
    }

    /// <summary>
    /// Not wrapped in a form, so pressing Enter in these fields submits nothing; only the two
    /// button clicks run CancelPasswordChange or HandlePasswordChange.
    /// </summary>
    private void RenderPasswordChange(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(170, "<div style=\"margin-bottom: 1rem;\"><div class=\"alert alert-warning\"><svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M10.29 3.86L1.82 18a2 2 0 0 0 1.71 3h16.94a2 2 0 0 0 1.71-3L13.71 3.86a2 2 0 0 0-3.42 0z\"></path><line x1=\"12\" y1=\"9\" x2=\"12\" y2=\"13\"></line><line x1=\"12\" y1=\"17\" x2=\"12.01\" y2=\"17\"></line></svg>\nYou must change your password before continuing.</div></div>");

        builder.OpenElement(171, "div");
        builder.AddAttribute(172, "class", "form-group");
        builder.AddMarkupContent(173, "<label class=\"form-label\">Current Password</label>");
        builder.OpenElement(174, "input");
        builder.AddAttribute(175, "type", "password");
        builder.AddAttribute(176, "class", "form-control");
        builder.AddAttribute(177, "value", CurrentPassword);
        builder.AddAttribute(178, "onchange", EventCallback.Factory.CreateBinder(this, value => CurrentPassword = value ?? "", CurrentPassword));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(179, "div");
        builder.AddAttribute(180, "class", "form-group");
        builder.AddMarkupContent(181, "<label class=\"form-label\">New Password</label>");
        builder.OpenElement(182, "input");
        builder.AddAttribute(183, "type", "password");
        builder.AddAttribute(184, "class", "form-control");
        // The hint matches the length check in HandlePasswordChange, which rejects fewer than 8
        // characters.
        builder.AddAttribute(185, "placeholder", "Minimum 8 characters");
        builder.AddAttribute(186, "value", NewPassword);
        builder.AddAttribute(187, "onchange", EventCallback.Factory.CreateBinder(this, value => NewPassword = value ?? "", NewPassword));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(188, "div");
        builder.AddAttribute(189, "class", "form-group");
        builder.AddMarkupContent(190, "<label class=\"form-label\">Confirm New Password</label>");
        builder.OpenElement(191, "input");
        builder.AddAttribute(192, "type", "password");
        builder.AddAttribute(193, "class", "form-control");
        builder.AddAttribute(194, "value", ConfirmNewPassword);
        builder.AddAttribute(195, "onchange", EventCallback.Factory.CreateBinder(this, value => ConfirmNewPassword = value ?? "", ConfirmNewPassword));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(196, "div");
        builder.AddAttribute(197, "class", "btn-group");
        builder.AddAttribute(198, "style", "width:100%;");
        builder.OpenElement(199, "button");
        builder.AddAttribute(200, "class", "btn btn-ghost");
        builder.AddAttribute(201, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelPasswordChange));
        builder.AddAttribute(202, "style", "flex:1;");
        builder.AddContent(203, "Cancel");
        builder.CloseElement();
        builder.OpenElement(204, "button");
        builder.AddAttribute(205, "class", "btn btn-primary");
        builder.AddAttribute(206, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandlePasswordChange));
        builder.AddAttribute(207, "disabled", IsLoading);
        builder.AddAttribute(208, "style", "flex:2;");
        if (IsLoading)
        {
            builder.AddMarkupContent(209, "<span class=\"spinner-sm\"></span>");
        }
        builder.AddContent(210, "Change Password");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The two lookups sit in separate try blocks, so a failing providers call still lets the
    /// session check run; errors from either are dropped and the page stays on the form.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Set before the first await because Blazor renders once when OnInitializedAsync first
        // yields, so a link with Mfa=1 shows the code prompt on that first render.
        ShowMfa = Mfa == 1;
        // SSO / OIDC availability.
        try
        {
            var prov = await Api.GetAuthProvidersAsync();
            if (prov.Success) Providers = prov.Data;
        }
        catch { /* ignore; providers endpoint may be unavailable */ }

        // Already signed in: skip the form.
        try
        {
            // A successful lookup with user data means a session already exists, and GoIn leaves
            // the page.
            var me = await Api.GetMeAsync();
            if (me.Success && me.Data is not null) GoIn(me.Data);
        }
        catch { /* stay on the login form if the check fails */ }
    }

    /// <summary>
    /// Maps the failure code from the single sign-on redirect to a message; matching is exact and
    /// case-sensitive, so for example "Denied" gives no alert.
    /// </summary>
    private string? SsoMessage() => Sso switch
    {
        "denied" => "Your single sign-on account is not assigned a SENTRIQ role. Ask your administrator.",
        "disabled" => "This account has been disabled in SENTRIQ.",
        "failed" => "Single sign-on did not complete. Try again or sign in with a local account.",
        "unreachable" => "The single sign-on provider could not be reached. Sign in with a local account, or ask your administrator to check the SSO settings.",
        _ => null,
    };

    /// <summary>Completes sign-in on the client.</summary>
    private void GoIn(UserInfo? user)
    {
        // Marks the client as signed in before navigating, so the destination page is reached in
        // the authenticated state.
        AuthProvider.MarkUserAsAuthenticated();

        // MustEnrollMfa wins over the role rule.
        var path = user is not null && user.MustEnrollMfa
            ? "/account/security?enroll=1"
            : user?.Role == "Admin"   // Admin default landing = Projects
            ? "/projects"
            : "/";
        // With replace false the login page stays in the browser history.
        Navigation.NavigateTo(path, replace: false);
    }

    /// <summary>
    /// A blank code is rejected before any request; the code is trimmed and sent with UseRecovery
    /// so the server knows which kind it is, and a rejected code is cleared so the user types it
    /// again.
    /// </summary>
    private async Task HandleMfa()
    {
        ErrorMessage = null;
        if (string.IsNullOrWhiteSpace(MfaCode)) { ErrorMessage = "Enter the code."; return; }
        IsLoading = true;
        try
        {
            var results = await Api.LoginMfaAsync(MfaCode.Trim(), UseRecovery);
            if (results.Success && results.Data is not null)
            {
                GoIn(results.Data);
                return;
            }
            ErrorMessage = results.Message ?? "Invalid code.";
            MfaCode = "";
        }
        catch (Exception ex) { ErrorMessage = "Connection error: " + ex.Message; }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Switching code type clears the typed code and any error, so an authenticator code is not
    /// sent as a recovery code or the other way round.
    /// </summary>
    private void ToggleRecovery()
    {
        UseRecovery = !UseRecovery;
        MfaCode = "";
        ErrorMessage = null;
    }

    /// <summary>
    /// Returns to the password form with the user name kept but the password cleared, so the user
    /// must enter it again to get a new two-factor prompt.
    /// </summary>
    private void BackToPassword()
    {
        ShowMfa = false;
        UseRecovery = false;
        MfaCode = "";
        ErrorMessage = null;
        loginModel.Password = "";
    }

    /// <summary>
    /// Error and success messages are cleared first so stale alerts vanish once the request starts;
    /// the early returns inside try still run the finally block, so IsLoading is always reset.
    /// </summary>
    private async Task HandleLogin()
    {
        ErrorMessage = null;
        SuccessMessage = null;
        IsLoading = true;

        try
        {
            var results = await Api.LoginAsync(loginModel.UserName, loginModel.Password);

            if (results.Success && results.Data is not null)
            {
                // Password was right but TOTP is required -- show the code prompt.
                if (results.Data.RequiresMfa)
                {
                    ShowMfa = true;
                    MfaCode = "";
                    return;
                }
                // Default password must be replaced before any other work -- show the
                // in-page change panel (no race against the navigation away).
                if (results.Data.MustChangePassword)
                {
                    CurrentPassword = loginModel.Password;
                    ShowChangePassword = true;
                    ErrorMessage = null;
                    return;
                }
                GoIn(results.Data);
            }
            else
            {
                // Covers both a failed result and a success without data, falling back to a
                // generic message when the server sends none.
                ErrorMessage = results.Message ?? "Invalid credentials. Please try again.";
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = "Connection error: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Checks run in order before any request: blank, whitespace-only or short passwords fail first
    /// (for example "abc"), then a mismatch (for example "abcdefgh" against "abcdefgi").
    /// </summary>
    private async Task HandlePasswordChange()
    {
        ErrorMessage = null;
        SuccessMessage = null;

        if (string.IsNullOrWhiteSpace(NewPassword) || NewPassword.Length < 8)
        {
            ErrorMessage = "Password must be at least 8 characters.";
            return;
        }

        if (NewPassword != ConfirmNewPassword)
        {
            ErrorMessage = "Passwords do not match.";
            return;
        }

        IsLoading = true;

        try
        {
            var results = await Api.ChangePasswordAsync(CurrentPassword, NewPassword);

            // After a successful change the delay runs before the session lookup, and IsLoading
            // stays true until the handler finishes.
            if (results.Success)
            {
                SuccessMessage = "Password changed successfully. Redirecting…";

                // Wait a moment for the user to see the success message
                await Task.Delay(1000);

                // Stays null when the lookup throws or returns no data, in which case GoIn sends
                // the user to "/".
                UserInfo? me = null;
                try
                {
                    var meResult = await Api.GetMeAsync();
                    me = meResult.Data;
                }
                catch { }

                GoIn(me);
            }
            else
            {
                ErrorMessage = results.Message ?? "Failed to change password.";
            }
        }
        catch (Exception ex)
        {
            // Uses a plain "Error:" prefix, unlike the "Connection error:" used by the sign-in
            // handlers.
            ErrorMessage = "Error: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Goes back to the password form and clears the login password, so the user must enter it
    /// again before a new attempt.
    /// </summary>
    private void CancelPasswordChange()
    {
        ShowChangePassword = false;
        ErrorMessage = null;
        loginModel.Password = "";
    }

    /// <summary>
    /// Private form model shared by both EditForms; the empty-string defaults keep the input values
    /// and binders free of nulls.
    /// </summary>
    private class LoginModel
    {
        public string UserName { get; set; } = "";
        public string Password { get; set; } = "";
    }
}
