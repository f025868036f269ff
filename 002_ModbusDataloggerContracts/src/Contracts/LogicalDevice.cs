/*
 * Checks a device definition before it is used and returns readable messages instead of throwing.
 * Validate runs the name, description and scan-rate checks, then dispatches on the concrete
 * settings type. Modbus TCP and RTU share the register-block and demotion limits in
 * ValidateModbus, and TCP and RTU-over-network also share ValidateHost. Errors accumulate in a
 * single list, so the user sees every problem at once.
 */
namespace ModbusDatalogger.Contracts;

/// <summary>
/// Validation rules for device definitions: protocol-correct settings,
/// bounded batch limits and demotion policy, and valid device names.
/// </summary>
public static class DeviceRules
{
    /// <summary>Maximum device name length.</summary>
    public const int MaxNameLength = 100;

    /// <summary>Scan rate bounds (milliseconds).</summary>
    public const int MinScanRateMs = 100;
    /// <summary>
    /// This works out to 86,400,000 ms, which is one day.
    /// </summary>
    public const int MaxScanRateMs = 24 * 60 * 60 * 1000;

    /// <summary>
    /// Standard serial baud rates.
    /// </summary>
    public static readonly int[] StandardBaudRates = { 1200, 2400, 4800, 9600, 14400, 19200, 38400, 57600, 115200, 230400, 460800, 921600 };

    /// <summary>
    /// Validates a device name: required, trimmed, length-bounded, and
    /// free of control characters.
    /// </summary>
    public static string? ValidateName(string? name)
    {
        // The blank check comes first, so the later checks never see a null name.
        if (string.IsNullOrWhiteSpace(name)) return "Device name is required.";
        if (name!.Length > MaxNameLength) return $"Device name must be at most {MaxNameLength} characters.";
        if (name != name.Trim()) return "Device name must not start or end with spaces.";
        if (name.Any(char.IsControl)) return "Device name contains invalid characters.";
        return null;
    }

    /// <summary>
    /// Validates a complete device definition. Returns one message per
    /// problem; an empty list means the device is valid.
    /// </summary>
    public static List<string> Validate(DeviceDto d)
    {
        var errors = new List<string>();

        var nameError = ValidateName(d.Name);
        if (nameError != null) errors.Add(nameError);

        if (d.Description.Length > 500) errors.Add("Description must be at most 500 characters.");
        if (d.DefaultScanRateMs < MinScanRateMs || d.DefaultScanRateMs > MaxScanRateMs)
            errors.Add($"Scan rate must be between {MinScanRateMs} ms and 24 h.");

        // This is the only early return, because the settings switch below cannot run without
        // settings. A protocol mismatch does not stop validation; the settings are still checked
        // by their own type.
        if (d.Settings is null) { errors.Add("Protocol settings are required."); return errors; }
        if (d.Settings.Protocol != d.Protocol) errors.Add("Settings do not match the selected protocol.");

        // A settings type with no case here adds no protocol-specific errors.
        switch (d.Settings)
        {
            case ModbusTcpSettings tcp:
                ValidateModbus(tcp, errors, rtu: false);
                ValidateHost(tcp.Host, tcp.Port, errors);
                break;
            case ModbusRtuSettings rtu:
                ValidateModbus(rtu, errors, rtu: true);
                if (rtu.Link == RtuLink.Serial)
                {
                    if (string.IsNullOrWhiteSpace(rtu.SerialPort))
                        errors.Add("Serial port is required (e.g. COM3 or /dev/ttyUSB0).");
                    // Any integer in this range passes; it is not checked against
                    // StandardBaudRates.
                    if (rtu.BaudRate < 300 || rtu.BaudRate > 921600)
                        errors.Add("Baud rate must be between 300 and 921600.");
                    if (rtu.StopBits is not (1 or 2))
                        errors.Add("Stop bits must be 1 or 2.");
                }
                else
                {
                    ValidateHost(rtu.Host, rtu.Port, errors);
                }
                break;
            case OpcUaSettings opc:
                if (string.IsNullOrWhiteSpace(opc.EndpointUrl) ||
                    !opc.EndpointUrl.StartsWith("opc.tcp://", StringComparison.OrdinalIgnoreCase) ||
                    opc.EndpointUrl.Length < 12)
                    errors.Add("Endpoint URL must look like opc.tcp://host:4840/path.");
                if (opc.TimeoutMs < 500 || opc.TimeoutMs > 120_000)
                    errors.Add("Timeout must be between 500 ms and 120 s.");
                if (opc.SessionTimeoutMs < 10_000 || opc.SessionTimeoutMs > 3_600_000)
                    errors.Add("Session timeout must be between 10 s and 1 h.");
                break;
        }

        return errors;
    }

    private static void ValidateModbus(ModbusSettingsBase m, List<string> errors, bool rtu)
    {
        // Serial RTU addresses are limited to 1-247, while TCP accepts the whole byte range 0-255.
        if (rtu ? (m.UnitId is < 1 or > 247) : (m.UnitId is < 0 or > 255))
            errors.Add(rtu ? "RTU unit id must be 1-247." : "Unit id must be 0-255.");
        if (m.TimeoutMs is < 100 or > 60_000) errors.Add("Timeout must be between 100 ms and 60 s.");
        // 125 registers and 2000 bits are the Modbus per-request read limits for registers and
        // coils.
        if (m.MaxBlockRegisters is < 1 or > 125) errors.Add("Max block size must be 1-125 registers.");
        if (m.MaxBlockGap is < 0 or > 100) errors.Add("Block gap must be 0-100 registers.");
        if (m.MaxBlockBits is < 1 or > 2000) errors.Add("Max bit block must be 1-2000.");
        if (m.InterRequestDelayMs is < 0 or > 5000) errors.Add("Inter-request delay must be 0-5000 ms.");
        // A value of 0 is accepted, whereas the demotion time must be at least 1 s.
        if (m.DemoteAfterFailures is < 0 or > 100) errors.Add("Demote-after must be 0-100 failures.");
        if (m.DemoteForSec is < 1 or > 3600) errors.Add("Demotion time must be 1-3600 s.");
    }

    private static void ValidateHost(string? host, int port, List<string> errors)
    {
        // The else branch runs only for a non-blank host. It rejects embedded whitespace and
        // anything over 253 characters, the longest DNS name; the host is not resolved here.
        if (string.IsNullOrWhiteSpace(host)) errors.Add("Host / IP address is required.");
        else if (host.Any(char.IsWhiteSpace) || host.Length > 253) errors.Add("Host / IP address is not valid.");
        if (port is < 1 or > 65535) errors.Add("Port must be 1-65535.");
    }
}
