namespace ModbusDatalogger.Client.Services;

/// <summary>One navigation link.</summary>
public sealed record NavEntry(string Href, string Label, string Icon, string? Feature = null, string? Roles = null,
    string[]? Also = null, string Description = "", bool Exact = false);

/// <summary>A titled group of navigation links.</summary>
public sealed record NavSection(string Title, NavEntry[] Items, string? Roles = null);

/// <summary>
/// The SCADA navigation, split into two surfaces: the runtime workspace the
/// operators live in, and the engineering workspace the project is built in.
/// </summary>
public static class AppNav
{
    /// <summary>
    /// Reduce any nav href, route template or an app-relative path to one canonical
    /// form: lower-case, leading slash, no trailing slash, query string and fragment
    /// stripped, so that paths in different shapes compare equal.
    /// </summary>
    public static string Normalize(string relativeOrAbsolutePath)
    {
        string path = relativeOrAbsolutePath.Split('?', '#')[0].Trim('/').ToLowerInvariant();
        return "/" + path;
    }

    /// <summary>
    /// A page is current when its path is the entry's href, one of the pages that live
    /// under it, or any route in <c>Also</c> (or a page under one of those).
    /// <para>
    /// <c>Exact</c> entries and the root match only themselves, which is the whole
    /// reason they are exact: a page under <c>/engineering</c> must not light up
    /// <c>/engineering</c>.
    /// </para>
    /// </summary>
    public static bool Matches(NavEntry e, string path)
    {
        if (e.Href == "/" || e.Exact)
        {
            return path == e.Href;
        }
        if (path == e.Href || path.StartsWith(e.Href + "/"))
        {
            return true;
        }
        return e.Also?.Any(a => path == a || path.StartsWith(a + "/")) == true;
    }

    public static readonly NavEntry[] Runtime =
    [
        new("/", "Overview", "overview"),
        new("/hmi", "Screens", "screen", Feature: "Hmi"),
        new("/scada3d", "3D view", "cube", Feature: "Scada3d"),
        new("/alarms", "Alarms", "bell", Feature: "Alarms"),
        new("/analytics", "Trends", "trend"),
        new("/reports", "Reports", "report"),
        new("/logbook", "Logbook", "clipboard"),

        // The production hub also covers shifts, the operator terminal, batches and
        // recipes, so those pages keep it highlighted.
        new("/oee", "Production", "factory", Feature: "Oee", Also: ["/oee/shifts", "/oee/terminal", "/batches", "/recipes"]),
    ];
    public static readonly NavEntry EngineeringHome =
        new("/engineering", "Project overview", "home", Exact: true,
            Description: "Health, licence usage and the next steps to get this project running.");
    public static readonly NavSection[] Engineering =
    [
        new NavSection("Connectivity", [
            new("/devices", "Devices", "server", Description: "PLCs, meters and controllers this project talks to: Modbus TCP, Modbus RTU and OPC UA."),
            new("/tags", "Tag database", "tag", Description: "Every signal in the project: addressing, scaling, logging, alarms and write access."),
            new("/simulator", "Simulator", "sim", Feature: "Simulator", Description: "A built-in Modbus TCP device for commissioning, training and demos. No hardware needed."),
        ]),
        new NavSection("Visualization", [
            new("/hmi/edit", "HMI screens", "screen-edit", Feature: "Hmi", Description: "Design operator screens: widgets, equipment symbols, tag bindings and controls."),
            new("/scada3d/edit", "3D scenes", "cube", Feature: "Scada3d", Description: "Build tag-animated 3D plant views."),
        ]),
        new NavSection("Automation", [
            new("/engineering/scripts", "Scripts", "code", Feature: "Hmi", Description: "Server-side automation scripts (timers, tag-change and alarm events) plus the shared function library."),
        ]),
        new NavSection("Alarming", [
            new("/engineering/alarms", "Alarm rules", "bell-rule", Feature: "Alarms", Description: "Alarm conditions, priorities, deadbands and notification channels (ISA-18.2)."),
        ]),
        new NavSection("Production", [
            new("/oee/setup", "Production model", "factory", Feature: "Oee", Description: "Shifts, products, downtime reasons, the production calendar and critical parameters."),
        ]),
        new NavSection("Reporting", [
            new("/engineering/reports", "Report templates", "report", Description: "Branding for every PDF/Excel report, and reports generated and emailed on a schedule."),
        ]),
        new NavSection("Integration", [
            new("/integrations", "Integrations", "share", Feature: "Mqtt", Description: "MQTT / Unified Namespace publishing, REST API keys and OPC UA connectivity."),
        ]),
        new NavSection("Diagnostics", [
            new("/diagnostics", "Comms diagnostics", "pulse", Description: "Driver events, timeouts and errors from the polling engine."),
            new("/audit-log", "Audit trail", "audit", Description: "Who changed what and when: configuration, control writes and e-signatures."),
        ]),
        new NavSection("Administration", [
            new("/users", "Users & access", "users", Roles: "Admin", Description: "Accounts, roles and the electronic-signature policy."),
            new("/system", "System", "database", Roles: "Admin", Description: "Storage, retention, backups and project import/export."),
            new("/license", "License", "license", Description: "Edition, enabled features and activation."),
        ]),
    ];

    /// <summary>
    /// Pages that own the whole viewport. They render no shell at all.
    /// </summary>
    public static readonly string[] FullBleed = ["/hmi/edit", "/scada3d/edit", "/engineering/scripts"];

    /// <summary>
    /// The engineering section and entry a path belongs to. The engineering home has
    /// no section; a path outside the engineering workspace returns <c>(null, null)</c>.
    /// </summary>
    public static (NavSection? Section, NavEntry? Entry) FindEngineering(string path)
    {
        if (Matches(EngineeringHome, path))
        {
            return (null, EngineeringHome);
        }
        foreach (NavSection section in Engineering)
        {
            foreach (NavEntry entry in section.Items)
            {
                if (Matches(entry, path))
                {
                    return (section, entry);
                }
            }
        }
        return (null, null);
    }

    public static Workspace WorkspaceOf(string path) =>
        FindEngineering(Normalize(path)).Entry is not null ? Workspace.Engineering : Workspace.Runtime;
}
