/*
 * Runs a Modbus TCP server that publishes tag values from the registry as big-endian holding
 * registers and turns client register writes into tag writes. ExecuteAsync drives it all from one
 * loop. Every 5 s ReconcileAsync reloads the settings and starts, restarts or stops the server.
 * Every 500 ms RefreshValues encodes live values into the register block, and every 20 ms Update
 * lets the server handle requests. Addresses a client changes are queued by the RegistersChanged
 * handler and drained by ApplyClientWritesAsync. ValidateRequest rejects a write unless writes are
 * enabled and every target register belongs to a mapped read-write tag.
 */
using System.Buffers.Binary;
using System.Net;
using System.Runtime.InteropServices;
using FluentModbus;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Runtime;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Workers;

/// <summary>
/// Exposes the server's tags to standard Modbus TCP clients (SCADA/HMI) - the opposite direction from
/// <see cref="ModbusDriverWorker"/>. A flat holding-register map (Interop → Modbus server map-out); a
/// unit id other than 0 is registered as its own unit.
/// <para>Words are refreshed into the register block at a slow cadence. Client writes raise
/// <c>RegistersChanged</c>; only registers belonging to a tag with Access=ServerWrite are whitelisted,
/// and every honoured write goes through the normal <see cref="ITagWriteService"/> path.</para>
/// </summary>
public sealed class ModbusServerWorker : BackgroundService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly TagRegistry _registry;
    private readonly IServiceScopeFactory _scopes;
    private readonly IFeatureGate _features;
    private readonly ILogger<ModbusServerWorker> _logger;

    /// <summary>
    /// Null while the feature is disabled or the server failed to start; every loop step checks it
    /// before touching registers.
    /// </summary>
    private FluentModbus.ModbusTcpServer? _server;
    /// <summary>
    /// Last settings row applied; its UpdatedAt decides whether a reconcile must rebuild the server
    /// and map.
    /// </summary>
    private InteropSettings? _settings;
    private List<ModbusServerMapEntry> _map = [];
    /// <summary>
    /// Register addresses a client may write, rebuilt on every reconcile so tag access changes
    /// apply without a restart.
    /// </summary>
    private HashSet<int> _writableRegisters = [];
    /// <summary>
    /// Time of the last reconcile; MinValue forces one on the first loop pass.
    /// </summary>
    private DateTime _settingsAt = DateTime.MinValue;
    /// <summary>
    /// Filled by the RegistersChanged handler and drained by ApplyClientWritesAsync on the same
    /// loop, so no locking is used.
    /// </summary>
    private readonly Queue<(int address, int fc)> _clientWrites = new();
    /// <summary>
    /// While true, the RegistersChanged handler ignores changes so register updates made during
    /// RefreshValues are not queued as client writes.
    /// </summary>
    private bool _suppressEvents;
    private byte _unit;

    public string Status { get; private set; } = "Stopped";
    public int MappedTags => _map.Count;

    public ModbusServerWorker(
        IDbContextFactory<AppDbContext> dbFactory,
        TagRegistry registry,
        IServiceScopeFactory scopes,
        IFeatureGate features,
        ILogger<ModbusServerWorker> logger)
    {
        _dbFactory = dbFactory;
        _registry = registry;
        _scopes = scopes;
        _features = features;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var lastValues = DateTime.MinValue;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Settings are polled at most every 5 s rather than on every 20 ms cycle.
                if (DateTime.UtcNow - _settingsAt > TimeSpan.FromSeconds(5))
                    await ReconcileAsync(ct);

                if (_server is not null)
                {
                    if (DateTime.UtcNow - lastValues > TimeSpan.FromMilliseconds(500))
                    {
                        RefreshValues();
                        lastValues = DateTime.UtcNow;
                    }
                    // The server is created non-asynchronous, so requests are only processed here,
                    // which keeps event handling on this loop.
                    _server.Update();
                    await ApplyClientWritesAsync(ct);
                    await Task.Delay(20, ct);
                }
                else
                    await Task.Delay(1000, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Modbus server cycle failed");
                // Backs off for 2 s so a persistent failure does not spin the loop.
                await Task.Delay(2000, ct);
            }
        }
        Stop();
    }

    private async Task ReconcileAsync(CancellationToken ct)
    {
        _settingsAt = DateTime.UtcNow;
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // With no settings row, a default InteropSettings is used, which disables the server
        // unless its defaults say otherwise.
        var s = await db.InteropSettings.AsNoTracking().FirstOrDefaultAsync(ct) ?? new InteropSettings();

        // Plant edition or above. The DB flag still governs Enabled/port/unit/map; the gate
        // decides whether the feature is allowed to run (a running server is stopped here on
        // the next reconcile once the feature is no longer allowed).
        var enabled = s.ModbusServerEnabled && await _features.IsEnabledAsync(ModbusDatalogger.Licensing.Feature.Interop);
        if (!enabled)
        {
            if (_server is not null) Stop();
            Status = s.ModbusServerEnabled ? "Not licensed (Plant edition)" : "Stopped";
            _settings = s;
            return;
        }

        // The stored map JSON is only re-parsed when the server must be rebuilt; an unchanged
        // UpdatedAt on a running server keeps the current map.
        var map = _server is not null && _settings?.UpdatedAt == s.UpdatedAt ? _map : Parse(s.ModbusMapJson);
        var writable = (await db.Tags.AsNoTracking().Where(t => t.Access == TagAccess.ReadWrite).Select(t => t.Name).ToListAsync(ct)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each writable entry whitelists every register it spans, e.g. an Int32 at address 10 adds
        // 10 and 11.
        _writableRegisters = map.Where(m => writable.Contains(m.Tag)).SelectMany(m => Enumerable.Range(m.Address, Words(m.Type))).ToHashSet();

        // Nothing changed since the last start, so the running server keeps its clients and
        // register contents.
        if (_server is not null && _settings?.UpdatedAt == s.UpdatedAt) return;
        Stop();
        _settings = s;
        _map = map;
        try
        {
            var server = new ModbusTcpServer(false)
            {
                EnableRaisingEvents = true,
                RequestValidator = Validate
            };
            // Out-of-range ids are clamped, e.g. 300 becomes 247 and -1 becomes 0.
            var unit = (byte)Math.Clamp(s.ModbusServerUnitId, 0, 247);
            if (unit != 0)
                server.AddUnit(unit);
            server.RegistersChanged += (_, e) =>
            {
                // Changes are dropped while writes are disabled in settings, so they never reach
                // the tag write path.
                if (_suppressEvents || _settings?.ModbusServerAllowWrites != true) return;
                foreach (var a in e.Registers)
                    _clientWrites.Enqueue((a, 1));
            };
            server.Start(new IPEndPoint(IPAddress.Any, Math.Clamp(s.ModbusServerPort, 1, 65535)));
            _server = server;
            _unit = unit;
            Status = $"Listening on port {s.ModbusServerPort}, unit {unit}, {_map.Count} tag(s)";
            _logger.LogInformation("Modbus TCP server: {Status}", Status);
        }
        catch (Exception ex)
        {
            Status = "Could not start: " + ex.Message;
            _logger.LogWarning(ex, "Modbus TCP server could not start on port {Port}", s.ModbusServerPort);
        }
    }

    /// <summary>Reads are always allowed; writes only to whitelisted registers while writes are enabled.</summary>
    private ModbusExceptionCode Validate(byte unit, ModbusFunctionCode fc, ushort address, ushort quantity)
        => ValidateRequest(fc, address, quantity, _settings?.ModbusServerAllowWrites ?? false, _writableRegisters);

    /// <summary>
    /// Write range example: WriteMultipleRegisters at 100 with quantity 2 needs both 100 and 101
    /// whitelisted, else IllegalDataAddress. Any function code not listed, such as coil writes, is
    /// refused with IllegalFunction.
    /// </summary>
    internal static ModbusExceptionCode ValidateRequest(ModbusFunctionCode fc, int address, int quantity, bool allowWrites, IReadOnlySet<int> writable)
    {
        switch (fc)
        {
            case ModbusFunctionCode.ReadCoils:
            case ModbusFunctionCode.ReadDiscreteInputs:
            case ModbusFunctionCode.ReadHoldingRegisters:
            case ModbusFunctionCode.ReadInputRegisters:
                return ModbusExceptionCode.OK;
            case ModbusFunctionCode.WriteSingleRegister:
            case ModbusFunctionCode.WriteMultipleRegisters:
                if (!allowWrites) return ModbusExceptionCode.IllegalFunction;
                var words = fc == ModbusFunctionCode.WriteSingleRegister ? 1 : Math.Max(1, quantity);
                for (int a = address; a < address + words; a++)
                    if (!writable.Contains(a)) return ModbusExceptionCode.IllegalDataAddress;
                return ModbusExceptionCode.OK;
            default:
                return ModbusExceptionCode.IllegalFunction;
        }
    }

    internal static List<ModbusServerMapEntry> Parse(string? json)
    {
        // Malformed JSON yields an empty map; Web defaults make property names case-insensitive.
        try { return System.Text.Json.JsonSerializer.Deserialize<List<ModbusServerMapEntry>>(json!, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web)) ?? []; }
        catch (System.Text.Json.JsonException) { return []; }
    }

    /// <summary>
    /// Int16 and UInt16 take one register; every other type name, including null, takes two.
    /// </summary>
    internal static int Words(string? type) => type is "Int16" or "UInt16" ? 1 : 2;

    private void RefreshValues()
    {
        if (_server is null) return;
        var regs = _server.GetHoldingRegisters(_unit);
        var bytes = MemoryMarshal.AsBytes(regs);
        _suppressEvents = true;
        try
        {
            foreach (var m in _map)
            {
                // Entries that fall outside the block are skipped, e.g. a two-word entry at the
                // last register would need bytes beyond the end.
                if (m.Address < 0 || (m.Address + Words(m.Type)) * 2 > bytes.Length) continue;
                // Missing tags and values that are not good are published as NaN, which Encode
                // turns into 0 for integer types.
                var live = _registry.TryGet(m.Tag, out var slot) && slot.Value is { IsGood: true };
                var v = live ? slot.Value!.Value : double.NaN;
                Encode(bytes[(m.Address * 2)..], m.Type, v);
            }
        }
        finally { _suppressEvents = false; }
    }

    /// <summary>Big-endian, as every Modbus client (and Interop's own driver side) expects.</summary>
    internal static void Encode(Span<byte> b, string type, double v)
    {
        switch (type)
        {
            // Integer types round and saturate, e.g. 12.6 becomes 13 and 40000 as Int16 becomes
            // 32767; NaN and infinities become 0.
            case "Int16": BinaryPrimitives.WriteInt16BigEndian(b, (short)(double.IsFinite(v) ? Math.Clamp(Math.Round(v), short.MinValue, short.MaxValue) : 0)); break;
            case "UInt16": BinaryPrimitives.WriteUInt16BigEndian(b, (ushort)(double.IsFinite(v) ? Math.Clamp(Math.Round(v), 0, ushort.MaxValue) : 0)); break;
            case "Int32": BinaryPrimitives.WriteInt32BigEndian(b, (int)(double.IsFinite(v) ? Math.Clamp(Math.Round(v), int.MinValue, int.MaxValue) : 0)); break;
            case "UInt32": BinaryPrimitives.WriteUInt32BigEndian(b, (uint)(double.IsFinite(v) ? Math.Clamp(Math.Round(v), 0, uint.MaxValue) : 0)); break;
            // Any other type name is written as a 32-bit float, matching the two words Words
            // assigns it.
            default: BinaryPrimitives.WriteSingleBigEndian(b, (float)v); break;
        }
    }

    /// <summary>
    /// Inverse of Encode for the same type name; unknown names are read as a 32-bit float.
    /// </summary>
    internal static double Decode(ReadOnlySpan<byte> b, string type) => type switch
    {
        "Int16" => BinaryPrimitives.ReadInt16BigEndian(b),
        "UInt16" => BinaryPrimitives.ReadUInt16BigEndian(b),
        "Int32" => (double)BinaryPrimitives.ReadInt32BigEndian(b),
        "UInt32" => (double)BinaryPrimitives.ReadUInt32BigEndian(b),
        _ => BinaryPrimitives.ReadSingleBigEndian(b)
    };

    private async Task ApplyClientWritesAsync(CancellationToken ct)
    {
        if (_clientWrites.Count == 0 || _server is null) return;
        // Duplicate addresses collapse, so a tag is written once per cycle even if several of its
        // registers changed.
        var touched = new HashSet<int>();
        while (_clientWrites.TryDequeue(out var w)) touched.Add(w.address);
        // Copied to an array because the register span cannot be held across the awaits below.
        var regs = _server.GetHoldingRegisters(_unit).ToArray();

        using var scope = _scopes.CreateScope();
        var writer = scope.ServiceProvider.GetRequiredService<ITagWriteService>();
        // A map entry is written when any of its registers was touched, so a client updating half
        // of a two-word value still triggers a write of the whole decoded value.
        foreach (var m in _map.Where(m => Enumerable.Range(m.Address, Words(m.Type)).Any(touched.Contains)))
        {
            var v = Decode(MemoryMarshal.AsBytes(regs.AsSpan()[m.Address..]), m.Type);
            var result = await writer.WriteAsync(m.Tag, v, new WriteActor("MODBUS-SERVER", "modbus-server", null, null, false), "Modbus TCP server client write", ct);
            if (!result.Success)
                _logger.LogInformation("Modbus server: write to {Tag} refused: {Message}", m.Tag, result.Message);
        }
        // Rewrites the register block from the registry right away instead of waiting for the next
        // 500 ms refresh.
        RefreshValues();
    }

    private void Stop()
    {
        // Errors from stopping or disposing are swallowed so the reference is always cleared and a
        // later reconcile can start a new server.
        try { _server?.Stop(); _server?.Dispose(); } catch { }
        _server = null;
        Status = "Stopped";
    }
}
