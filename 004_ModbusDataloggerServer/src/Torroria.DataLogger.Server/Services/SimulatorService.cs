using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FluentModbus;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModbusDatalogger.Server.Demos;
using ModbusDatalogger.Server.Models.DTOs;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// Built-in demo device: a FluentModbus TCP server holding a Holding Register table
/// whose values are written by a loop from a small in-memory signal list.
///
/// Lifecycle: the listener is only started by <see cref="Start"/> and torn down by
/// <see cref="Stop"/>; the running state is persisted so it resumes after a restart.
/// </summary>
public class SimulatorService : ISimulatorService, IHostedService, IDisposable
{
    private const int TickMs = 500;
    private const byte SimUnitId = 0;  // the simulator



    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    private readonly ILogger<SimulatorService> _logger;
    private readonly string _stateFile;

    // Everything below is guarded by _lock: the loop thread reads while request threads write.
    private readonly object _lock = new();
    private readonly Random _rand = new();
    private readonly Dictionary<string, double> _walk = new(StringComparer.OrdinalIgnoreCase);

    private List<SimSignalDto> _signals = DefaultSignals();
    private int _port = 5020;
    private ModbusTcpServer? _server;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private string? _scenario;                    // active scenario preset id (null = none)
    private ISimProcessModel? _model;             // its model (null = signals only)
    private bool _modelInit;                      // Initialize() done for the running model
    private Dictionary<string, double>? _modelSaved;
    private DateTime _lastTick;                   // physics clock (last loop iteration)
    private DateTime _lastModelSave;              // throttle for the periodic model snapshot
    private const int ModelSaveSec = 30;
    private bool _running;
    private DateTime _startedAt;
    private string? _message;

    public SimulatorService(ILogger<SimulatorService> logger, IConfiguration config)
    {
        _logger = logger;
        // Persisted beside the database so it survives restarts.
        var dir = Path.GetDirectoryName(
            config.GetValue<string>("Database:Path") ?? Path.Combine(AppContext.BaseDirectory, "data", "datalogger.db"));
        if (string.IsNullOrEmpty(dir)) dir = AppContext.BaseDirectory;
        _stateFile = Path.Combine(dir, "simulator-state.json");
    }

    /// <summary>
    /// Resume the simulator after a server restart if it was running when its state
    /// was last saved. A failed bind is logged and leaves the simulator stopped.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            var saved = LoadState();
            if (saved is { Enabled: true })
            {
                lock (_lock)
                {
                    if (saved.Signals is { Count: > 0 })
                        _signals = saved.Signals.Select(Clone).ToList();
                    _scenario = saved.Scenario;                       // restore the preset...
                    _model = SimScenarios.Create(saved.Scenario);     // ...and its model
                    _modelSaved = saved.ModelState;
                }
                var status = Start(saved.Port, SimUnitId);
                _logger.LogInformation("Simulator auto-resume: {Msg}", status.Message);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Simulator auto-resume failed");
        }
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        lock (_lock)
        {
            CaptureModelState();                      // persist the model one last time
            if (_model != null && _running) SaveState(true);
            Cleanup();
        }
        return Task.CompletedTask;
    }

    public SimulatorStatusDto GetStatus()
    {
        lock (_lock) return Snapshot();
    }

    public SimulatorStatusDto Start(int port, int unitId)
    {
        lock (_lock)
        {
            if (_running) return Snapshot();

            try
            {
                var server = new ModbusTcpServer();
                server.Start(new IPEndPoint(IPAddress.Loopback, port));

                _server = server;
                _port = port;
                _startedAt = DateTime.UtcNow;
                _running = true;
                _message = $"Running on port {port} (unit {SimUnitId})";
                _walk.Clear();

                _modelInit = false;                    // a running model re-initializes
                _lastTick = DateTime.UtcNow;
                _cts = new CancellationTokenSource();
                var ct = _cts.Token;
                _loop = Task.Run(() => RunLoopAsync(ct));
                SaveState(true);

                _logger.LogInformation("Simulator started on port {Port} (unit {Unit})", port, SimUnitId);
            }
            catch (Exception ex)
            {
                _message = $"Failed to start on port {port}: {ex.Message}";
                _logger.LogWarning(ex, "Simulator failed to start on port {Port}", port);
                Cleanup();
            }
            return Snapshot();
        }
    }

    public SimulatorStatusDto Stop()
    {
        lock (_lock)
        {
            if (_running) _logger.LogInformation("Simulator stopped");
            CaptureModelState();     // a running model ends; its state is what the operator saw
            Cleanup();
            _message = "Stopped";
            SaveState(false);        // running model remembered; its snapshot kept for resume
            return Snapshot();
        }
    }

    public SimulatorStatusDto SetSignals(List<SimSignalDto> signals)
    {
        lock (_lock)
        {
            _signals = (signals ?? new List<SimSignalDto>()).Select(Clone).ToList();
            _walk.Clear();
            // The model stays attached only while at least one signal is
            // model-driven; otherwise it would drive registers nobody maps.
            if (!_signals.Any(s => SimScenarios.IsModelDriven(s.Generator)))
                DetachModel();
            SaveState(_running);
            return Snapshot();
        }
    }

    public SimulatorStatusDto LoadScenario(string scenario, List<SimSignalDto> signals)
    {
        lock (_lock)
        {
            var model = SimScenarios.Create(scenario)
                        ?? throw new ArgumentException($"Unknown simulator scenario '{scenario}'.");
            // Re-applying the same preset keeps the plant state; switching
            // presets starts cold with every register cleared, because the
            // previous scenario wrote its own addresses.
            if (_scenario == scenario) CaptureModelState();
            else _modelSaved = null;
            _signals = signals.Select(Clone).ToList();
            _walk.Clear();
            _scenario = scenario;
            _model = model;
            _modelInit = false;   // running model re-initializes on its next tick
            ClearRegisters();
            SaveState(_running);
            return Snapshot();
        }
    }

    public SimulatorStatusDto LoadDemoSignals()
    {
        lock (_lock)
        {
            _signals = DefaultSignals();
            _walk.Clear();
            DetachModel();
            SaveState(_running);
            return Snapshot();
        }
    }

    /// <summary>
    /// Drop the attached scenario model and wipe the register table.
    /// Caller holds _lock. No-op when no model was attached.
    /// </summary>
    private void DetachModel()
    {
        if (_model == null && _scenario == null) return;
        _model = null;
        _scenario = null;
        _modelSaved = null;
        ClearRegisters();
    }

    /// <summary>
    /// Zero the whole holding-register table (simulator's only device,
    /// unit 0). Caller holds _lock.
    /// </summary>
    private void ClearRegisters()
    {
        try { _server?.GetHoldingRegisters(SimUnitId).Clear(); }
        catch { /* best effort — nothing may be listening yet */ }
    }

    /// <summary>
    /// Persist the running plant model's current state so a later re-load of
    /// the same scenario continues it instead of cold-starting. Called before
    /// anything that throws the model away (detach, scenario switch, Stop).
    /// Caller holds _lock. Best effort: a failure keeps the previously saved snapshot.
    /// </summary>
    private void CaptureModelState()
    {
        if (_model == null || _server == null || !_modelInit) return;
        try
        {
            _modelSaved = _model.Snapshot(new RegisterIo(_server, _signals));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Simulator model snapshot failed");
        }
    }

    public SimulatorStatusDto SetManual(string name, bool manual, double value)
    {
        lock (_lock)
        {
            var s = _signals.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (s != null)
            {
                s.Manual = manual;
                s.ManualValue = value;
                SaveState(_running);
            }
            return Snapshot();
        }
    }

    // ---- generator loop ----

    private async Task RunLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { Tick(); }
            catch (Exception ex) { _logger.LogDebug(ex, "Simulator tick error"); }

            try { await Task.Delay(TickMs, ct); }
            catch (TaskCanceledException) { break; }
        }
    }

    private void Tick()
    {
        ModbusTcpServer? server;
        List<SimSignalDto> signals;
        DateTime startedAt;
        ISimProcessModel? model;
        bool init;
        Dictionary<string, double>? saved;
        lock (_lock)
        {
            server = _server;
            signals = _signals;
            startedAt = _startedAt;
            model = _model;
            init = !_modelInit;
            saved = _modelSaved;
            _modelInit = true;
        }

        if (server == null) return;

        var now = DateTime.UtcNow;
        var t = (now - startedAt).TotalSeconds;
        var dt = Math.Clamp((now - _lastTick).TotalSeconds, 0.05, 2.0);  // integrator clock
        _lastTick = now;

        // Scenario model step: manual pins first so the plant sees
        // operator-forced inputs, then one integrator step; model-driven
        // signals are refreshed from the register table below.
        if (model != null)
        {
            var regs = System.Runtime.InteropServices.MemoryMarshal
                .AsBytes(server.GetHoldingRegisters(SimUnitId));
            foreach (var s in signals.Where(s => s.Manual))
                WriteValue(regs, s, s.ManualValue);

            var io = new RegisterIo(server, signals);
            if (init) model.Initialize(io, saved);
            model.Step(io, dt, t);

            // Periodic snapshot, so a hard kill (no clean Stop) loses at most
            // ~30 s of plant state. Only while the same model is still running.
            if ((now - _lastModelSave).TotalSeconds >= ModelSaveSec)
            {
                _lastModelSave = now;
                var snap = model.Snapshot(io);
                lock (_lock)
                {
                    if (ReferenceEquals(_model, model))
                    {
                        _modelSaved = snap;
                        SaveState(_running);
                    }
                }
            }
        }

        var span = System.Runtime.InteropServices.MemoryMarshal.AsBytes(server.GetHoldingRegisters(SimUnitId));
        foreach (var s in signals)
        {
            if (SimScenarios.IsModelDriven(s.Generator))
            {
                // Manual pins are written up in the model step (before the step);
                // refresh the displayed value back from the registers.
                if (s.Manual) WriteValue(span, s, s.ManualValue);
                s.CurrentValue = ReadValue(span, s);
            }
            else
            {
                var v = s.Manual ? s.ManualValue : Generate(s, t);
                s.CurrentValue = v;
                WriteValue(span, s, v);
            }
        }
    }

    /// <summary>Read a signal's current value back out of the register table (big-endian).
    /// Tolerates a stale/smaller table.</summary>
    private static double ReadValue(ReadOnlySpan<byte> buffer, SimSignalDto s)
    {
        var offset = s.Address * 2;
        var n = DataTypeBytes(s.DataType);
        if (offset < 0 || offset + n > buffer.Length) return 0;
        var b = buffer.Slice(offset, n);
        return s.DataType switch
        {
            "UInt16" => BinaryPrimitives.ReadUInt16BigEndian(b),
            "Boolean" => BinaryPrimitives.ReadUInt16BigEndian(b) != 0 ? 1 : 0,
            "Int32" => BinaryPrimitives.ReadInt32BigEndian(b),
            "UInt32" => BinaryPrimitives.ReadUInt32BigEndian(b),
            "Float32" => BinaryPrimitives.ReadSingleBigEndian(b),
            "Float64" => BinaryPrimitives.ReadDoubleBigEndian(b),
            _ => BinaryPrimitives.ReadInt16BigEndian(b)
        };
    }

    private double Generate(SimSignalDto s, double t)
    {
        var range = s.Max - s.Min;
        var period = Math.Max(0.1, s.PeriodSec);
        double v;
        switch (s.Generator)
        {
            case "Constant":
                return s.Min;
            case "Square":
                return (t % period) < period / 2 ? s.Max : s.Min;
            case "Ramp":
                return s.Min + range * ((t % period) / period);
            case "RandomWalk":
            {
                if (!_walk.TryGetValue(s.Name, out var cur)) cur = s.Min + range / 2;
                cur += (_rand.NextDouble() - 0.5) * (Math.Abs(range) * 0.06 + 0.5);
                cur = Math.Clamp(cur, Math.Min(s.Min, s.Max), Math.Max(s.Min, s.Max));
                _walk[s.Name] = cur;
                return cur;
            }
            default: // Sine
                v = s.Min + range * (0.5 + 0.5 * Math.Sin(2 * Math.PI * t / period));
                return v;
        }
    }

    /// <summary>Scale a double value into the signal's data type and write it big-endian,
    /// so the logger reads it back correctly.</summary>
    private static void WriteValue(Span<byte> buffer, SimSignalDto s, double v)
    {
        var offset = s.Address * 2;
        var n = DataTypeBytes(s.DataType);
        if (offset < 0 || offset + n > buffer.Length) return;   // tolerate a stale/smaller table
        switch (s.DataType)
        {
            case "UInt16":
                BinaryPrimitives.WriteUInt16BigEndian(buffer.Slice(offset, 2), (ushort)Math.Clamp(Math.Round(v), 0, ushort.MaxValue));
                break;
            case "Boolean":
                BinaryPrimitives.WriteUInt16BigEndian(buffer.Slice(offset, 2), (ushort)(v != 0 ? 1 : 0));
                break;
            case "Int32":
                BinaryPrimitives.WriteInt32BigEndian(buffer.Slice(offset, 4), (int)Math.Round(Math.Clamp(v, int.MinValue, int.MaxValue)));
                break;
            case "UInt32":
                BinaryPrimitives.WriteUInt32BigEndian(buffer.Slice(offset, 4), (uint)Math.Round(Math.Clamp(v, 0, uint.MaxValue)));
                break;
            case "Float32":
                BinaryPrimitives.WriteSingleBigEndian(buffer.Slice(offset, 4), (float)v);
                break;
            case "Float64":
                BinaryPrimitives.WriteDoubleBigEndian(buffer.Slice(offset, 8), v);
                break;
            default: // Int16
                BinaryPrimitives.WriteInt16BigEndian(buffer.Slice(offset, 2), (short)Math.Round(Math.Clamp(v, short.MinValue, short.MaxValue)));
                break;
        }
    }

    private static int DataTypeBytes(string dt) => dt switch
    {
        "Int32" or "UInt32" or "Float32" => 4,
        "Float64" => 8,
        _ => 2
    };

    /// <summary>Stop the loop and release the socket. Caller holds _lock. Leaves Enabled/
    /// Scenario alone — callers write a new state after this when needed.</summary>
    private void Cleanup()
    {
        try { _cts?.Cancel(); } catch { }
        try { _server?.Stop(); } catch { }
        try { _server?.Dispose(); } catch { }
        _cts?.Dispose();
        _server = null;
        _cts = null;
        _loop = null;
        _running = false;
    }

    // ---- persistence ----

    private void SaveState(bool enabled)
    {
        try
        {
            var state = new SimState
            {
                Enabled = enabled,
                Port = _port,
                Signals = _signals.Select(Clone).ToList(),
                Scenario = _scenario,
                ModelState = _modelSaved
            };
            File.WriteAllText(_stateFile, JsonSerializer.Serialize(state, JsonOpts));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Simulator SaveState failed");
        }
    }

    private SimState? LoadState()
    {
        try
        {
            if (!File.Exists(_stateFile)) return null;
            return JsonSerializer.Deserialize<SimState>(File.ReadAllText(_stateFile), JsonOpts);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Simulator LoadState failed");
            return null;
        }
    }

    // ---- helpers ----

    private SimulatorStatusDto Snapshot() => new()
    {
        Running = _running,
        Port = _port,
        UnitId = SimUnitId,
        StartedAt = _running ? _startedAt : (DateTime?)null,
        UptimeSeconds = _running ? (DateTime.UtcNow - _startedAt).TotalSeconds : 0,
        TickMs = TickMs,
        Message = _message,
        Scenario = _scenario,
        Signals = _signals.Select(Clone).ToList()
    };

    private static SimSignalDto Clone(SimSignalDto s) => new()
    {
        Name = s.Name,
        Address = s.Address,
        DataType = s.DataType,
        Generator = s.Generator,
        Min = s.Min,
        Max = s.Max,
        PeriodSec = s.PeriodSec,
        Unit = s.Unit,
        Manual = s.Manual,
        ManualValue = s.ManualValue,
        CurrentValue = s.CurrentValue
    };

    /// <summary>Demo default signals.</summary>
    public static List<SimSignalDto> DefaultSignals() => new()
    {
        new() { Name = "Temperature", Address = 0, DataType = "Int16",   Generator = "Sine",       Min = 200, Max = 300, PeriodSec = 30, Unit = "raw (x0.1 C)" },
        new() { Name = "Pressure",    Address = 2, DataType = "Float32", Generator = "Sine",       Min = 95,  Max = 110, PeriodSec = 45, Unit = "kPa" },
        new() { Name = "FlowRate",    Address = 4, DataType = "Float32", Generator = "RandomWalk", Min = 0,   Max = 100, PeriodSec = 20, Unit = "m3/h" }
    };

    public void Dispose()
    {
        lock (_lock) Cleanup();
    }

    /// <summary>On-disk shape of simulator-state.json</summary>
    private class SimState
    {
        public bool Enabled { get; set; }
        public int Port { get; set; } = 5020;
        public List<SimSignalDto> Signals { get; set; } = new();
        public string? Scenario { get; set; }
        public Dictionary<string, double>? ModelState { get; set; }
    }

    /// <summary>
    /// ISimIo over the live holding-register table, by signal name.
    /// </summary>
    private sealed class RegisterIo : ISimIo
    {
        private readonly ModbusTcpServer _server;
        private readonly Dictionary<string, SimSignalDto> _map;

        public RegisterIo(ModbusTcpServer server, List<SimSignalDto> signals)
        {
            _server = server;
            _map = new Dictionary<string, SimSignalDto>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in signals) _map[s.Name] = s;
        }

        public double Get(string name) =>
            _map.TryGetValue(name, out var s)
                ? ReadValue(MemoryMarshal.AsBytes(_server.GetHoldingRegisters(SimUnitId)), s)
                : 0;

        public void Set(string name, double value)
        {
            // Manual pins take precedence over the model's own outputs.
            if (!_map.TryGetValue(name, out var s) || s.Manual || !double.IsFinite(value)) return;
            WriteValue(MemoryMarshal.AsBytes(_server.GetHoldingRegisters(SimUnitId)), s, value);
        }
    }
}
