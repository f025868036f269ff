using ModbusDatalogger.Server.Drivers;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Runtime;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// The single, audited write path (B3). "The tag database is the authority":
/// every write is resolved from the database, guarded, executed, verified,
/// and audited with the before/after values an investigation needs.
///
/// Having ONE door matters: every caller produces identical audit evidence
/// through <see cref="WriteAsync"/>.
/// </summary>
public class TagWriteService : ITagWriteService
{
    private readonly IDeviceIoService _io;
    private readonly IAuditLogService _audit;
    private readonly IDiagnosticsService _diagnostics;
    private readonly TagRegistry _registry;
    private readonly ILogger<TagWriteService> _logger;

    public TagWriteService(
        IDeviceIoService io,
        IAuditLogService audit,
        IDiagnosticsService diagnostics,
        TagRegistry registry,
        ILogger<TagWriteService> logger)
    {
        _io = io;
        _audit = audit;
        _diagnostics = diagnostics;
        _registry = registry;
        _logger = logger;
    }

    public async Task<HmiWriteResult> WriteAsync(
        string tagName, double value, WriteActor actor, string? source,
        CancellationToken ct, int? configId = null)
    {
        // `source` is recorded in the audit trail so the log shows what
        // triggered the write rather than looking like a plain manual action.
        HmiWriteResult Fail(string message) => new()
        {
            Success = false,
            Tag = tagName,
            WrittenValue = value,
            Message = message,
        };

        string verb = actor.IsScript ? "Script Write" : "HMI Write";
        string signed = actor.SignReason == null ? "" : $"; E-SIGNED, reason: {actor.SignReason}";
        string sourceTag = string.IsNullOrWhiteSpace(source) ? "" : $"; source: {source}";

        if (!double.IsFinite(value))
        {
            return Fail("The value must be a finite number.");
        }

        // --- Authority check: unknown tags are rejected outright. ---
        var resolved = await _io.ResolveAsync(tagName);
        if (resolved == null)
        {
            return Fail($"Tag '{tagName}' is not defined in the tag database.");
        }

        var (device, tag) = resolved.Value;

        // A script can only command ITS OWN device's tags (B3).
        if (configId.HasValue && configId != device.Id)
        {
            return Fail($"Tag '{tagName}' belongs to device '{device.Name}', not device {configId}.");
        }

        if (!device.IsEnabled || !tag.IsEnabled)
        {
            return Fail($"Tag '{tag.Name}' or its device '{device.Name}' is disabled.");
        }

        string target = $"{device.Name} ({device.Endpoint}) {tag.AddressText(device.Protocol)}";

        // --- Safety guards. A guarded refusal is still evidence: the audit log records it. ---
        string? blocked = _io.CheckWriteAllowed(tag, value);
        if (blocked != null)
        {
            await _audit.LogAsync(
                actor.UserId, actor.UserName,
                $"{verb} REFUSED: {tagName} = {value}",
                "Control", "Tag", target,
                oldValue: null, newValue: value.ToString(),
                actor.Ip, blocked + sourceTag);
            return Fail(blocked);
        }

        // Capture the old value BEFORE writing, for the audit trail.
        string? oldValue = _registry.Point(tag.Name)?.Value.ToString("0.###");

        try
        {
            WriteOutcome outcome = await _io.WriteAsync(device, tag, value, ct);

            await _audit.LogAsync(
                actor.UserId, actor.UserName,
                $"{verb}: {tagName} = {value}",
                "Control", "Tag", target,
                oldValue, newValue: value.ToString(),
                actor.Ip, outcome.Message + signed + sourceTag);

            await _diagnostics.LogAsync(
                outcome.Verified ? "Info" : "Warning",
                "Control",
                "Register written",
                $"{actor.UserName} wrote {value} to {tagName}: {outcome.Message}");

            return new HmiWriteResult
            {
                Success = true,
                Tag = tagName,
                WrittenValue = value,
                Verified = outcome.Verified,
                ReadBack = outcome.ReadBack,
                Message = $"Wrote {value} to {tagName}. {outcome.Message}",
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{Verb} failed for {Tag}", verb, tagName);

            // The failed attempt is still evidence (ALCOA+): if we tried to
            // change the process and it did not take, that must be on record.
            await _audit.LogAsync(
                actor.UserId, actor.UserName,
                $"{verb} FAILED: {tagName} = {value}",
                "Control", "Tag", target,
                oldValue, newValue: value.ToString(),
                actor.Ip, ex.Message + signed + sourceTag);

            await _diagnostics.LogAsync(
                "Error",
                "Control",
                "Register write failed",
                $"{actor.UserName} failed to write {tagName}: {ex.Message}",
                ex.ToString());

            return Fail($"Write failed: {ex.Message}");
        }
    }
}
