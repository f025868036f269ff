using System.Reflection;

namespace ModbusDatalogger.Client.Services;

/// <summary>
/// Single source of truth for the product name. Page titles, the browser tab and
/// the shell read this, so a rename changes one line.
/// </summary>
public static class AppInfo
{
    // The short name sits in the corner of the operator shell; the full product
    // name is used everywhere else.
    public const string ShortName = "SENTRIQ";
    public const string ProductName = "Torroria SENTRIQ";

    /// <summary>
    /// Read from the assembly rather than hard-coded, because a release with a stale
    /// version string in the footer is embarrassing at best and makes support
    /// impossible at worst.
    /// </summary>
    public static string Version { get; } =
        typeof(AppInfo).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(AppInfo).Assembly.GetName().Version?.ToString(3)
        ?? "0.0.0";

    /// <summary>What the browser gets in the tab and what support sees first.</summary>
    public static string ProductLabel => $"{ProductName} SCADA v{Version}";
}
