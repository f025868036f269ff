/*
 * Exposes HTTP endpoints under api/simulator that start, stop and feed the built-in Modbus
 * simulator and that provision demo devices for it. The config and CIP provisioning endpoints
 * first make sure the simulator is running by trying up to ten consecutive ports. They then upsert
 * the device config by name through the configuration service and request a polling restart, so
 * the device is polled without a reload. The water-treatment endpoint hands all of that work to
 * DemoProvisioner. Start, stop and demo provisioning write an audit entry through AuditAsync and a
 * diagnostics entry. Failures come back as HTTP 200 with a failed ApiResponse rather than as an
 * error status code.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ModbusDatalogger.Server.Demos;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Services;
using ModbusDatalogger.Licensing;

namespace ModbusDatalogger.Server.Controllers;

/// <summary>
/// The class-level Authorize and RequireFeature attributes apply to every action. The role
/// attributes on individual actions narrow access further, so GET status is open to any
/// authenticated user with the feature.
/// </summary>
[ApiController]
[Route("api/simulator")]
[Authorize]
[RequireFeature(Feature.Simulator)]
public class SimulatorController : ControllerBase
{
    /// <summary>
    /// All collaborators arrive through the constructor; _demo is used only by the CIP and
    /// water-treatment demo endpoints.
    /// </summary>
    private readonly ISimulatorService _sim;
    private readonly IConfigurationService _config;
    private readonly IPollingControlService _polling;
    private readonly IAuditLogService _audit;
    private readonly IDiagnosticsService _diagnostics;
    private readonly IHmiService _hmi;
    private readonly IAlarmService _alarms;
    private readonly DemoProvisioner _demo;

    public SimulatorController(
        ISimulatorService sim,
        IConfigurationService config,
        IPollingControlService polling,
        IAuditLogService audit,
        IDiagnosticsService diagnostics,
        IHmiService hmi,
        IAlarmService alarms,
        DemoProvisioner demo)
    {
        _demo = demo;
        _sim = sim;
        _config = config;
        _polling = polling;
        _audit = audit;
        _diagnostics = diagnostics;
        _hmi = hmi;
        _alarms = alarms;
    }

    // ------------------------------------------------------------------
    // Demo provisioning: shared helpers
    // ------------------------------------------------------------------

    /// <summary>
    /// Idempotently upsert a demo device by its stable name: if one with that name
    /// already exists its id is reused, and each provisioned tag reuses the id of
    /// the existing tag with the same name; otherwise a fresh device is created.
    /// The result is persisted through the normal validated save path.
    /// </summary>
    private async Task<DeviceConfigDto> UpsertDeviceAsync(
        DeviceConfigDto dto, string userId, string userName, string? ip)
    {
        // Loads every stored config and matches device names case-insensitively; if several share
        // the name, the first one returned wins.
        var existing = (await _config.GetConfigsAsync())
            .FirstOrDefault(c => string.Equals(c.DeviceName, dto.DeviceName, StringComparison.OrdinalIgnoreCase));

        if (existing != null)
        {
            // Keep the device's identity.
            dto.Id = existing.Id;
            // Tags are matched case-insensitively by TagName; a tag with no match gets id 0. For
            // example, if the existing tags are Temperature (id 7) and Pressure (id 8), a dto
            // holding Temperature and Level gets ids 7 and 0.
            foreach (var r in dto.Registers)
            {
                r.Id = existing.Registers.FirstOrDefault(x =>
                    string.Equals(x.TagName, r.TagName, StringComparison.OrdinalIgnoreCase))?.Id ?? 0;
            }
        }

        // Any exception from the save path propagates; the callers catch only
        // InvalidOperationException and turn it into a failed response.
        return await _config.SaveConfigAsync(dto, userId, userName, ip);
    }

    /// <summary>
    /// Returns the simulator's current status snapshot without changing anything.
    /// </summary>
    [HttpGet("status")]
    public ActionResult<ApiResponse<SimulatorStatusDto>> GetStatus()
        => Ok(ApiResponse<SimulatorStatusDto>.Ok(_sim.GetStatus(), "Success"));

    [HttpPost("start")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse<SimulatorStatusDto>>> Start([FromBody] SimulatorStartRequest req)
    {
        // Start reports its outcome through status.Running rather than by throwing. The audit and
        // diagnostics entries below record failed attempts too, with a different action name and
        // severity.
        var status = _sim.Start(req.Port, req.UnitId);
        await AuditAsync(status.Running ? "Simulator Started" : "Simulator Start Failed",
            $"port {req.Port}, unit {req.UnitId}");
        await _diagnostics.LogAsync(status.Running ? "Info" : "Warning", "Simulator",
            status.Running ? "Simulator started" : "Simulator start failed", status.Message);
        return Ok(status.Running
            ? ApiResponse<SimulatorStatusDto>.Ok(status, status.Message ?? "Started")
            : ApiResponse<SimulatorStatusDto>.Fail(status.Message ?? "Failed to start"));
    }

    [HttpPost("stop")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse<SimulatorStatusDto>>> Stop()
    {
        // Stop is always reported as successful, and both an audit entry and a diagnostics entry
        // are written whatever state the simulator was in.
        var status = _sim.Stop();
        await AuditAsync("Simulator Stopped", null);
        await _diagnostics.LogAsync("Info", "Simulator", "Simulator stopped");
        return Ok(ApiResponse<SimulatorStatusDto>.Ok(status, "Stopped"));
    }

    /// <summary>
    /// Passes the request's signals straight to the simulator and returns the resulting status; no
    /// audit or diagnostics entry is written.
    /// </summary>
    [HttpPut("signals")]
    [Authorize(Roles = "Admin,Operator")]
    public ActionResult<ApiResponse<SimulatorStatusDto>> SetSignals([FromBody] SimulatorSignalsRequest req)
        => Ok(ApiResponse<SimulatorStatusDto>.Ok(_sim.SetSignals(req.Signals), "Signals updated"));

    [HttpPost("demo")]
    [Authorize(Roles = "Admin,Operator")]
    public ActionResult<ApiResponse<SimulatorStatusDto>> LoadDemo()
        => Ok(ApiResponse<SimulatorStatusDto>.Ok(_sim.LoadDemoSignals(), "Demo signals loaded"));

    /// <summary>
    /// Applies a manual override for the signal with the given name, using the request's flag and
    /// value, and returns the resulting status.
    /// </summary>
    [HttpPost("manual")]
    [Authorize(Roles = "Admin,Operator")]
    public ActionResult<ApiResponse<SimulatorStatusDto>> SetManual([FromBody] SimulatorManualRequest req)
        => Ok(ApiResponse<SimulatorStatusDto>.Ok(_sim.SetManual(req.Name, req.Manual, req.Value), "Override updated"));

    [HttpPost("provision-config")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse<DeviceConfigDto>>> ProvisionConfig()
    {
        // Bring the simulator up if needed (start on 5020, it may already be running).
        var status = _sim.GetStatus();
        // If the simulator is stopped, tries the last known port, or 5020 when none is known, then
        // each of the next nine ports with unit 0, stopping at the first success. For example,
        // with 5020 and 5021 busy, the third attempt on 5022 succeeds.
        if (!status.Running)
        {
            var basePort = status.Port == 0 ? 5020 : status.Port;
            for (var p = basePort; p < basePort + 10 && !status.Running; p++)
                status = _sim.Start(p, 0);
        }
        // After ten failed attempts, status still holds the last failure, and its message is
        // passed back to the caller.
        if (!status.Running)
            return Ok(ApiResponse<DeviceConfigDto>.Fail(
                $"Could not start the simulator ({status.Message}). Start it manually on a free port, then try again."));

        // Port and unit come from the running simulator, not from the 5020 default, so the device
        // config points where the simulator actually listens, even if it was already running with
        // a different unit id.
        var port = status.Port;
        var unit = status.UnitId;

        // Build a ready-to-poll demo-device config.
        var dto = new DeviceConfigDto
        {
            DeviceName = "Simulator (demo)",
            IpAddress = "127.0.0.1",
            Port = port,
            UnitIdentifier = (byte)unit,
            PollingFrequencyValue = 2,
            PollingUnit = "sec",
            Endianness = "BigEndian",
            IsActive = true,
            Registers = new List<RegisterDefinitionDto>
            {
                new() { RegisterAddress = 0, RegisterCount = 1, RegisterType = "HoldingRegister", DataType = "Int16",   TagName = "Temperature", Unit = "°C",   ScaleFactor = 0.1, Offset = 0,     DisplayOrder = 0, Decimals = 1, TileSize = "medium" },
                new() { RegisterAddress = 2, RegisterCount = 2, RegisterType = "HoldingRegister", DataType = "Float32", TagName = "Pressure",    Unit = "kPa",  ScaleFactor = 1,   Offset = 0,     DisplayOrder = 1, Decimals = 1, TileSize = "medium" },
                new() { RegisterAddress = 4, RegisterCount = 2, RegisterType = "HoldingRegister", DataType = "Float32", TagName = "FlowRate",    Unit = "m³/h", ScaleFactor = 1,   Offset = 0,     DisplayOrder = 2, Decimals = 1, TileSize = "medium" },
            },
        };

        // Identity falls back to placeholder values when the claims are missing; the IP may be
        // null.
        var userId    = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN";
        var userName  = User.Identity?.Name ?? "Unknown";
        var ip        = HttpContext.Connection.RemoteIpAddress?.ToString();

        DeviceConfigDto saved;
        try
        {
            // A validation failure on the save path surfaces as InvalidOperationException and is
            // returned as a failed response before polling is restarted.
            saved = await UpsertDeviceAsync(dto, userId, userName, ip);
        }
        catch (InvalidOperationException ex)
        {
            return Ok(ApiResponse<DeviceConfigDto>.Fail(ex.Message));
        }

        // Apply immediately so the new device starts polling without a manual reload.
        _polling.RequestRestart();
        // Unlike Start and Stop, this provisioning path writes no audit entry, only a diagnostics
        // entry.
        await _diagnostics.LogAsync("Info", "Simulator", "Demo device configuration provisioned", $"127.0.0.1:{port} unit {unit}");
        return Ok(ApiResponse<DeviceConfigDto>.Ok(saved, $"Demo device configured at 127.0.0.1:{port} (unit {unit}) and activated"));
    }

    /// <summary>
    /// One-click CIP demo: loads the CIP station signal set into the simulator
    /// (starting it on a free port if needed), idempotently upserts the CIP device
    /// config, restarts polling, upserts the HMI screens and alarm rules and
    /// returns the simulator status.
    /// </summary>
    [HttpPost("demo/cip")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse<SimulatorStatusDto>>> ProvisionCipDemo()
    {
        var userId = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN";
        var userName = User.Identity?.Name ?? "Unknown";
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString();

        // The CIP signal set is loaded before the running check, so it replaces the simulator's
        // signals whether or not the simulator was already running. Port probing then follows the
        // same ten-port rule as ProvisionConfig.
        var status = _sim.SetSignals(CipWaterPlantDemo.Signals());
        if (!status.Running)
        {
            var basePort = status.Port == 0 ? 5020 : status.Port;
            for (var p = basePort; p < basePort + 10 && !status.Running; p++)
                status = _sim.Start(p, 0);
        }
        if (!status.Running)
            return Ok(ApiResponse<SimulatorStatusDto>.Fail(
                $"Could not start the simulator ({status.Message}). Free the port or start it manually, then retry."));

        // Runs only once the simulator is confirmed running and before the device upsert, with the
        // demo device's display name and the port actually in use.
        await _demo.IsolateSimulatorAsync("CIP Station (demo)", status.Port, new UserContext(userId, userName, ip, null));

        try
        {
            // The device config is built for the port the simulator ended up on; the saved config
            // is discarded because this endpoint returns simulator status instead.
            await UpsertDeviceAsync(CipWaterPlantDemo.DeviceConfig(status.Port), userId, userName, ip);
        }
        catch (InvalidOperationException ex)
        {
            return Ok(ApiResponse<SimulatorStatusDto>.Fail(ex.Message));
        }

        // Apply immediately so the new device starts polling without a manual reload.
        _polling.RequestRestart();
        // Screens and alarm rules are upserted after the device is saved and polling restarted.
        // Exceptions here are not caught, so a failure leaves the device config saved.
        await _demo.UpsertScreensAsync(CipWaterPlantDemo.Screens());
        await _demo.UpsertRulesAsync(CipWaterPlantDemo.AlarmRules(), new UserContext(userId, userName, ip, null));
        // Signals() is called again only to count the signals for the audit text.
        await AuditAsync("CIP Demo Provisioned", $"port {status.Port}, {CipWaterPlantDemo.Signals().Count} signals");
        await _diagnostics.LogAsync("Info", "Simulator", "CIP water-plant demo provisioned",
            $"Device '{CipWaterPlantDemo.DeviceName}' at 127.0.0.1:{status.Port}, screens + alarms upserted");
        // The status is read again so the response reflects the simulator after all provisioning
        // steps.
        return Ok(ApiResponse<SimulatorStatusDto>.Ok(_sim.GetStatus(), "CIP demo loaded. Open the SCADA runtime to see it live."));
    }

    /// <summary>
    /// Load the water-treatment demo in one click through the demo provisioner,
    /// then audit and log the result.
    /// </summary>
    [HttpPost("demo/wtp")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse<SimulatorStatusDto>>> ProvisionWaterTreatmentDemo()
    {
        var userId = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN";
        var userName = User.Identity?.Name ?? "Unknown";
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString();

        // The provisioner reports failure through a non-null error string rather than an
        // exception; status is used only when error is null.
        var (status, error) = await _demo.LoadWaterTreatmentAsync(new UserContext(userId, userName, ip, null));

        if (error != null)
        {
            // On failure, only a warning is logged to diagnostics and no audit entry is written.
            await _diagnostics.LogAsync("Warning", "Simulator", "Water treatment demo failed to load", error);
            return Ok(ApiResponse<SimulatorStatusDto>.Fail(error));
        }

        // The audit entry records the port and the number of tags in the demo.
        await AuditAsync("Water Treatment Demo Provisioned", $"port {status.Port}, {WaterTreatmentDemo.Tags().Count} tags");
        await _diagnostics.LogAsync("Info", "Simulator", "Water treatment demo provisioned",
            $"Device '{WaterTreatmentDemo.DeviceName}' at 127.0.0.1:{status.Port}, process model running, screens + alarms upserted");
        return Ok(ApiResponse<SimulatorStatusDto>.Ok(status,
            "Water treatment plant loaded. Open the SCADA runtime and click any equipment for its faceplate."));
    }

    /// <summary>
    /// Reads the caller's identity and IP from the current request on every call, so it only works
    /// inside an action. Every entry is logged with the fixed category "Config" and target
    /// "Simulator".
    /// </summary>
    private async Task AuditAsync(string action, string? details)
    {
        var userId   = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN";
        var userName = User.Identity?.Name ?? "Unknown";
        var ip       = HttpContext.Connection.RemoteIpAddress?.ToString();
        await _audit.LogAsync(userId, userName, action, "Config", "Simulator", ip: ip, details: details);
    }
}
