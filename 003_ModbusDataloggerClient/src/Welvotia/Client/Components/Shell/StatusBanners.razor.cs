/*
 * Builds the stack of shell warning banners from the shared shell state and the signed-in user. At
 * most one connection or device-health banner shows, chosen in priority order: server unreachable,
 * then offline devices, then buffered samples. A two-factor enrolment banner and a licence banner
 * are each decided on their own and may appear alongside it. Buttons navigate to the pages that
 * deal with each issue. The component re-renders whenever the shell state raises Changed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ModbusDatalogger.Client.Services;

namespace ModbusDatalogger.Client.Components.Shell;

public class StatusBanners : ComponentBase, IDisposable
{
    [Inject] private ShellState Shell { get; set; } = default!;
    [Inject] private CustomAuthStateProvider Auth { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;

    /// <summary>
    /// Each banner uses its own range of fixed sequence numbers, which the renderer relies on to
    /// match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        var health = Shell.Health;
        // An unreachable server takes priority, and the else-if chain then hides the device and
        // buffer banners even if health reports problems.
        if (Shell.ServerUnreachable)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "shell-banner bad");
            __builder.AddAttribute(2, "role", "alert");
            __builder.OpenComponent<Icon>(3);
            __builder.AddComponentParameter(4, "Name", "wifi-off");
            __builder.AddComponentParameter(5, "Size", 16);
            __builder.CloseComponent();
            __builder.AddMarkupContent(6, "\r\n        ");
            __builder.AddMarkupContent(7, "<span><strong>Connection to the WELVOTIA server lost.</strong> Values on screen are not live. Logging continues on the server; this page reconnects automatically.</span>");
            __builder.CloseElement();
        }
        else if (health != null && health.DevicesTotal > 0 && health.DevicesOnline < health.DevicesTotal)
        {
            __builder.OpenElement(8, "div");
            __builder.AddAttribute(9, "class", "shell-banner warn");
            __builder.AddAttribute(10, "role", "status");
            __builder.OpenComponent<Icon>(11);
            __builder.AddComponentParameter(12, "Name", "alert");
            __builder.AddComponentParameter(13, "Size", 16);
            __builder.CloseComponent();
            __builder.AddMarkupContent(14, "\r\n        ");
            __builder.OpenElement(15, "span");
            __builder.OpenElement(16, "strong");
            // The offline count is the difference, e.g. 5 in total with 3 online renders "2 of 5
            // device(s) offline:".
            __builder.AddContent(17, health.DevicesTotal - health.DevicesOnline);
            __builder.AddContent(18, " of ");
            __builder.AddContent(19, health.DevicesTotal);
            __builder.AddContent(20, " device(s) offline:");
            __builder.CloseElement();
            __builder.AddContent(21, " ");
            // Offline device entries are joined with commas. An empty list leaves nothing after
            // the colon.
            __builder.AddContent(22, string.Join(", ", health.OfflineDevices));
            __builder.AddContent(23, ". Their values are shown greyed (last known, not live).");
            __builder.CloseElement();
            __builder.AddMarkupContent(24, "\r\n        ");
            __builder.OpenElement(25, "a");
            __builder.AddAttribute(26, "class", "shell-banner-action");
            __builder.AddAttribute(27, "href", "/diagnostics");
            __builder.AddContent(28, "Comms diagnostics ");
            __builder.OpenComponent<Icon>(29);
            __builder.AddComponentParameter(30, "Name", "arrow-right");
            __builder.AddComponentParameter(31, "Size", 14);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else if (health != null && health.BufferedSamples > 0)
        {
            __builder.OpenElement(32, "div");
            __builder.AddAttribute(33, "class", "shell-banner info");
            __builder.AddAttribute(34, "role", "status");
            __builder.OpenComponent<Icon>(35);
            __builder.AddComponentParameter(36, "Name", "info");
            __builder.AddComponentParameter(37, "Size", 16);
            __builder.CloseComponent();
            __builder.AddMarkupContent(38, "\r\n        ");
            __builder.OpenElement(39, "span");
            // N0 adds group separators from the current culture, e.g. 12,345.
            __builder.AddContent(40, Shell.Health.BufferedSamples.ToString("N0"));
            __builder.AddContent(41, " sample(s) buffered. The historian could not be written and will catch up automatically.");
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // The enrolment banner sits outside the chain above and shows whenever the current user
        // must enrol, whatever the connection state.
        var user = Auth.CurrentUser;
        if (user != null && user.MustEnrollMfa)
        {
            __builder.OpenElement(42, "div");
            __builder.AddAttribute(43, "class", "shell-banner bad");
            __builder.AddAttribute(44, "role", "alert");
            __builder.OpenComponent<Icon>(45);
            __builder.AddComponentParameter(46, "Name", "lock");
            __builder.AddComponentParameter(47, "Size", 16);
            __builder.CloseComponent();
            __builder.AddMarkupContent(48, "\r\n        ");
            __builder.AddMarkupContent(49, "<span><strong>Two-factor authentication required.</strong> The sign-in policy requires an authenticator app for your account on this connection.</span>\r\n        ");
            __builder.OpenElement(50, "button");
            __builder.AddAttribute(51, "class", "btn btn-primary btn-sm shell-banner-action");
            __builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/account/security?enroll=1")));
            __builder.AddContent(53, "Set it up");
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // A licence banner shows only for a present, unlicensed status. A null status or a
        // licensed one renders nothing here.
        var license = Shell.License;
        if (license != null && !license.Licensed)
        {
            __builder.OpenElement(54, "div");
            // The tone comes from BannerTone: trials read as info; grace, restricted and ended
            // trials as warnings; and unknown modes as bad.
            __builder.AddAttribute(55, "class", "shell-banner " + BannerTone(license));
            __builder.AddAttribute(56, "role", "status");
            __builder.OpenComponent<Icon>(57);
            __builder.AddComponentParameter(58, "Name", "license");
            __builder.AddComponentParameter(59, "Size", 16);
            __builder.CloseComponent();
            // Mode is matched by exact string. Each case writes its own text, while the icon and
            // button are shared by all of them.
            switch (license.Mode)
            {
                case "Trial":
                    __builder.OpenElement(60, "span");
                    __builder.AddMarkupContent(61, "<strong>Evaluation:</strong> ");
                    // With less than a day left, the trial shows hours instead of days (see
                    // RemainingText).
                    __builder.AddContent(62, RemainingText(license.TrialDaysRemaining, license.TrialMinutesRemaining));
                    __builder.AddContent(63, " remaining. Every feature is on; reports are marked \"evaluation copy\".");
                    __builder.CloseElement();
                    break;
                case "Grace":
                    __builder.OpenElement(64, "span");
                    __builder.AddMarkupContent(65, "<strong>Licence problem:</strong> ");
                    __builder.AddContent(66, license.KeyProblem);
                    __builder.AddContent(67, " Everything keeps working for ");
                    // The "0" format rounds the fractional day count to a whole number, e.g. 2.6
                    // becomes 3.
                    __builder.AddContent(68, license.GraceDaysRemaining.ToString("0"));
                    __builder.AddContent(69, " more day(s)");
                    // The transfer hint is added only when the key belongs to another machine.
                    __builder.AddContent(70, license.WrongMachine ? ". Send Torroria a licence-transfer request." : ".");
                    __builder.CloseElement();
                    break;
                case "Restricted":
                    __builder.OpenElement(71, "span");
                    __builder.AddMarkupContent(72, "<strong>Licence not valid:</strong> ");
                    __builder.AddContent(73, license.KeyProblem);
                    __builder.AddContent(74, " Logging, alarms, screens and reports continue; ");
                    __builder.AddMarkupContent(75, "<strong>engineering is locked</strong>.");
                    __builder.CloseElement();
                    break;
                case "TrialEnded":
                    __builder.OpenElement(76, "span");
                    __builder.AddMarkupContent(77, "<strong>Evaluation ended.</strong> Logging continues for ");
                    __builder.AddContent(78, license.GraceDaysRemaining.ToString("0"));
                    __builder.AddContent(79, " more day(s) so no data is lost; engineering is locked.");
                    __builder.CloseElement();
                    break;
                // Any other mode, including null, lands here as paused logging and shows the
                // status's Message.
                default:
                    __builder.OpenElement(80, "span");
                    __builder.AddMarkupContent(81, "<strong>Logging paused.</strong> ");
                    __builder.AddContent(82, license.Message);
                    __builder.CloseElement();
                    break;
            }
            __builder.OpenElement(83, "button");
            __builder.AddAttribute(84, "class", "btn btn-primary btn-sm shell-banner-action");
            __builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/license")));
            // The button label follows WrongMachine, but both labels lead to the licence page.
            __builder.AddContent(86, license.WrongMachine ? "Licence transfer" : "Enter licence key");
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Subscribing here and unsubscribing in Dispose ties the handler's lifetime to the
    /// component's.
    /// </summary>
    protected override void OnInitialized() => Shell.Changed += OnChanged;
    private void OnChanged() => InvokeAsync(StateHasChanged);
    public void Dispose() => Shell.Changed -= OnChanged;

    /// <summary>
    /// Restricted and TrialEnded share Grace's warn tone. Any mode not listed, including null, gets
    /// bad.
    /// </summary>
    private static string BannerTone(LicenseStatus l) => l.Mode switch
    {
        "Trial" => "info",
        "Grace" => "warn",
        "Restricted" or "TrialEnded" => "warn",
        _ => "bad"
    };

    /// <summary>
    /// A day or more shows whole days, e.g. 2.4 gives "2 day(s)". Less than a day shows hours
    /// rounded up with a floor of one, e.g. 125 minutes gives 3 and 0 minutes gives 1.
    /// </summary>
    private static string RemainingText(double days, double minutes)
        => days >= 1 ? $"{days:0} day(s)" : $"{Math.Max(1, Math.Ceiling(minutes / 60)):0} hour(s)";
}
