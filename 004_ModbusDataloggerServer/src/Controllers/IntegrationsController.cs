/*
 * Serves HTTP endpoints that read and save the single MQTT settings record, report live publisher
 * state, and trigger a probe publish. Each settings request opens its own DbContext from the
 * factory and treats the first row as the only record, creating it on the first save. The stored
 * password never goes back to the client in clear: both read and save mask it, and save merges the
 * incoming value so that an echoed mask keeps the stored secret. After persisting, save notifies
 * the injected publisher worker, whose counters the status endpoint reads directly.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Services;
using ModbusDatalogger.Server.Workers;
using System.Security.Claims;

namespace ModbusDatalogger.Server.Controllers;

// MQTT publishing integration: config + live status; the worker hot-reloads on save.
// Feature-gated; settings are admin-only. Changes go through _audit.
[ApiController]
[Route("api/integrations")]
[Authorize]
public class IntegrationsController : ControllerBase
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IAuditLogService _audit;
    private readonly MqttPublisherWorker _mqtt;
    private readonly ISecretProtector _secrets;

    public IntegrationsController(IDbContextFactory<AppDbContext> dbFactory, IAuditLogService audit, MqttPublisherWorker mqtt, ISecretProtector secrets)
    {
        _dbFactory = dbFactory;
        _audit = audit;
        _mqtt = mqtt;
        _secrets = secrets;
    }

    [HttpGet("mqtt")]
    [RequireFeature(ModbusDatalogger.Licensing.Feature.Mqtt)]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse<MqttSettings>>> GetMqtt()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // When no row exists, a default unsaved object is returned, so the GET works before any
        // save. AsNoTracking keeps the masking below from ever reaching the database.
        var s = await db.MqttSettings.AsNoTracking().FirstOrDefaultAsync() ?? new MqttSettings();
        s.Password = _secrets.MaskOf(s.Password);          // never send back the credential
        return Ok(ApiResponse<MqttSettings>.Ok(s, "Success"));
    }

    [HttpPut("mqtt")]
    [RequireFeature(ModbusDatalogger.Licensing.Feature.Mqtt)]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse<MqttSettings>>> SaveMqtt([FromBody] MqttSettings settings)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // This query is tracked, so an existing row's edits below are written by SaveChangesAsync
        // without calling Update.
        var s = await db.MqttSettings.FirstOrDefaultAsync();
        var isNew = s == null;
        s ??= new MqttSettings();

        s.Enabled = settings.Enabled;
        s.BrokerHost = settings.BrokerHost.Trim();
        s.BrokerPort = settings.BrokerPort;
        s.UseTls = settings.UseTls;
        s.Username = settings.Username.Trim();
        s.Password = _secrets.Merge(settings.Password, s.Password);  // mask/empty ⇒ keep existing
        s.ClientId = settings.ClientId.Trim();
        // All trailing slashes are removed, e.g. "plant/line1//" becomes "plant/line1".
        s.BaseTopic = settings.BaseTopic.Trim().TrimEnd('/');
        // Clamped to at least one second, so 0 or -5 become 1.
        s.PublishIntervalSec = Math.Max(1, settings.PublishIntervalSec);
        s.OnlyOnChange = settings.OnlyOnChange;
        s.Retain = settings.Retain;

        // Payload format — Json or SparkplugB.
        s.PayloadFormat = settings.PayloadFormat == "SparkplugB" ? "SparkplugB" : "Json";
        // Any format other than exactly "SparkplugB" is stored as Json. Blank ids fall back to a
        // fixed group name or the host machine name before SanitizeId runs.
        s.SparkplugGroupId = SparkplugB.SanitizeId(string.IsNullOrWhiteSpace(settings.SparkplugGroupId) ? "Torroria" : settings.SparkplugGroupId);
        s.SparkplugEdgeNodeId = SparkplugB.SanitizeId(string.IsNullOrWhiteSpace(settings.SparkplugEdgeNodeId) ? Environment.MachineName : settings.SparkplugEdgeNodeId);

        s.UpdatedAt = DateTime.UtcNow;

        // Only a newly created object needs Add; an existing one is already tracked.
        if (isNew) db.MqttSettings.Add(s);
        // The worker is notified only after the row is stored.
        await db.SaveChangesAsync();

        // Hot-reload the publisher loop.
        _mqtt.SettingsChanged();

        // Placeholder values keep the audit entry written when the name claims are missing.
        var userId = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN";
        var username = User.Identity?.Name ?? "Unknown";
        await _audit.LogAsync(userId, username, "MQTT Settings Updated", "Config", "MqttSettings", s.Id.ToString(),
            ip: HttpContext.Connection.RemoteIpAddress?.ToString(),
            details: $"{(s.Enabled ? "on" : "off")} → {s.BrokerHost}:{s.BrokerPort} topic '{s.BaseTopic}'");

        // Masking happens after saving and auditing, so the stored value stays intact and the
        // response matches GET.
        s.Password = _secrets.MaskOf(s.Password);
        return Ok(ApiResponse<MqttSettings>.Ok(s, "MQTT settings saved"));
    }

    [HttpGet("mqtt/status")]
    [RequireFeature(ModbusDatalogger.Licensing.Feature.Mqtt)]
    public ActionResult<ApiResponse<object>> MqttStatus()
    {
        // These values come straight from the worker at request time with no database access.
        // Unlike the settings endpoints, this one has no role restriction.
        return Ok(ApiResponse<object>.Ok(new
        {
            connected = _mqtt.IsConnected,
            lastPublishUtc = _mqtt.LastPublishUtc,
            publishedCount = _mqtt.PublishedCount,
            lastError = _mqtt.LastError
        }, "Success"));
    }

    /// <summary>Connect + publish one probe message with the saved settings.</summary>
    [HttpPost("mqtt/test")]
    [RequireFeature(ModbusDatalogger.Licensing.Feature.Mqtt)]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse>> MqttTest()
    {
        // Both outcomes return HTTP 200; a failure is signalled only through the ApiResponse body.
        var (ok, message) = await _mqtt.TestPublishAsync();
        return Ok(ok ? ApiResponse.Ok(message) : ApiResponse.Fail(message));
    }
}
