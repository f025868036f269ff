using System.Diagnostics;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Drivers;
using ModbusDatalogger.Server.Historian;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Runtime;

/// <summary>
/// One task per device. Owns a per-class schedule (a “scan rate” class groups tags with
/// the same due time; each class has its own <c>NextDue</c> on a common clock),
/// executes due classes via the protocol driver, publishes into the tag registry, feeds
/// the historian, and tracks connection health for the dashboard.
///
/// </summary>
public sealed class DevicePoller
{
  private readonly DriverRegistry _drivers;
  private readonly IServiceProvider _services;                 // scoped DB access, only in WriteAsync
  private readonly TagRegistry _registry;
  private readonly ConnectionStatusDto _status;
  private readonly ILogger _logger;
  private readonly CancellationTokenSource _cts;               // linked to host shutdown
  private readonly IHistorianWriter _historian;                // captured once; never via scoped DI
  private readonly LoggingDecider _decider = new();
  /// <summary>Wake the scheduler early (new, changed, or removed tag).</summary>
  private readonly SemaphoreSlim _wake = new(0, 1);
  /// <summary>Per-tag failure reason from the last poll (keyed by tag id). Distinguishes “connected” from “every tag read”.</summary>
  private readonly Dictionary<int, string> _tagErrors = new();
  private long _scans;
  /// <summary>Ring buffer of recent scan lateness for the p99; locked.</summary>
  private readonly double[] _lateness = new double[256];

  /// <summary>Immutable plan snapshot; replaced atomically on a change.</summary>
  private volatile ScanPlan _plan;
  private Task? _task;

  public DevicePoller(DeviceDefinition device, List<TagDefinition> tags, string signature,
    DriverRegistry drivers, IServiceProvider services, TagRegistry registry,
    ConnectionStatusDto status, ILogger logger, CancellationToken hostToken)
  {
    Device = device;
    Signature = signature;
    _drivers = drivers;
    _services = services;
    _registry = registry;
    _status = status;
    _logger = logger;
    _cts = CancellationTokenSource.CreateLinkedTokenSource(hostToken);
    _historian = services.GetRequiredService<IHistorianWriter>();
    _plan = BuildPlan(tags, previous: null);
  }

  public DeviceDefinition Device { get; }
  public string Signature { get; }
  public ConnectionStatusDto Status => _status;
  /// <summary>Keep the published values as "Bad" on stop (used when stopping for an edit).</summary>
  public bool KeepValuesOnStop { get; set; }


  /// <summary>The tags currently in the plan (snapshot).</summary>
  public IReadOnlyList<TagDefinition> Tags => _plan.Tags;

  /// <summary>
  /// Choices of this device as a change signature. Unlisted changes do not affect
  /// polling and do not disturb it.
  /// </summary>
  public static string TagSignature(IEnumerable<TagDefinition> tags)
  {
    var h = new HashCode();
    var n = 0;
    foreach (var t in tags) { h.Add(t.Id); h.Add(t.Version); n++; }
    return $"{n}:{h.ToHashCode()}";
  }

  /// <summary>
  /// Adjust to new tag choices. Unchanged set -&gt; <c>false</c>.
  /// Wakes the scheduler on a change; never interrupts an in-progress poll.
  /// </summary>
  public bool UpdateTags(List<TagDefinition> tags)
  {
    if (TagSignature(tags) == _plan.Signature) return false;
    _plan = BuildPlan(tags, _plan);
    Wake();
    return true;
  }

  /// <summary>Scan rate class: grouping key + schedule state.</summary>
  private sealed class ScanClass
  {
    public required int RateMs { get; init; }
    public required List<TagDefinition> Tags { get; init; }
    /// <summary>Due (tick) time of the next poll for this class. On the scheduler's coordinate system.</summary>
    public long NextDue;
    /// <summary>Request count of the last scan of this class.</summary>
    public int LastRequests;
  }

  /// <summary>Immutable schedule snapshot. On change BuildPlan makes a new one.</summary>
  private sealed class ScanPlan
  {
    public required string Signature { get; init; }
    public required List<TagDefinition> Tags { get; init; }
    public required List<ScanClass> Classes { get; init; }
  }

  /// <summary>Groups tags by their effective rate and gives each group its own due time.</summary>
  private ScanPlan BuildPlan(List<TagDefinition> tags, ScanPlan? previous)
  {
    long now = Environment.TickCount64;
    var classes = tags
      .GroupBy(t => Math.Clamp(t.ScanRateMs ?? Device.DefaultScanRateMs, 100, 86_400_000))
      .OrderBy(g => g.Key)
      .Select(g => new ScanClass
      {
        RateMs = g.Key,
        Tags = g.ToList(),
        // The current rate class keeps its due time when the plan is rebuilt (e.g.
        // on a tag change); a rebuild must not cause an immediate extra scan.
        NextDue = previous?.Classes.FirstOrDefault(c => c.RateMs == g.Key)?.NextDue ?? now,
      })
      .ToList();
    return new ScanPlan { Signature = TagSignature(tags), Tags = tags, Classes = classes };
  }

  /// <summary>
  /// Start the poller task. The task never throws: it records any escaped error
  /// in <see cref="ConnectionStatusDto.StatusMessage"/> (and the log) instead.
  /// </summary>
  public void Start() => _task = Task.Run(RunAsync);

  /// <summary>Cancel and await the task (bounded), then release the CTS.</summary>
  public async Task StopAsync()
  {
    try
    {
      _cts.Cancel();
    }
    catch
    {
      /* already disposed */
    }

    if (_task != null)
    {
      try
      {
        await _task.WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
      }
      catch
      {
        /* best-effort; RunAsync has its own finally */
      }
    }

    if (_task == null || _task.IsCompleted) _cts.Dispose();
  }

  private void Wake()
  {
    if (_wake.CurrentCount > 0) return;   // already armed
    try
    {
      _wake.Release();
    }
    catch (SemaphoreFullException)
    {
      /* raced; fine */
    }
  }

  private async Task SleepAsync(long ms)
  {
    if (ms <= 0) return;
    try
    {
      await _wake.WaitAsync(TimeSpan.FromMilliseconds(Math.Min(ms, 60_000)), _cts.Token).ConfigureAwait(false);
    }
    catch (OperationCanceledException) when (!_cts.IsCancellationRequested)
    {
    }
  }

  private async Task RunAsync()
  {
    _status.StatusMessage = "Starting…";
    var driver = _drivers.Get(Device.Protocol);
    var demoteAfter = Device.Settings is ModbusSettingsBase mb ? mb.DemoteAfterFailures : 0;
    var demoteForMs = (long)(Device.Settings is ModbusSettingsBase mb2 ? mb2.DemoteForSec : 10) * 1000;
    long demotedUntil = 0;
    // Which connection state we last logged. Only events that produce a transition are
    // logged, never a sustained cause (e.g. a rejected license stays visible on the device status).
    bool? wasConnected = null;
    ScanPlan? seen = null;

    try
    {
      while (!_cts.IsCancellationRequested)
      {
        var plan = _plan;
        if (!ReferenceEquals(plan, seen))
        {
          OnPlanChanged(seen, plan);
          seen = plan;
        }

        if (plan.Tags.Count == 0)
        {
          _status.StatusMessage = "No enabled tags";
          await SleepAsync(5000);
          continue;
        }

        long now = Environment.TickCount64;
        if (now < demotedUntil)
        {
          await SleepAsync(demotedUntil - now);
          continue;
        }

        // Next class due.
        var due = plan.Classes[0];
        for (int i = 1; i < plan.Classes.Count; i++)
          if (plan.Classes[i].NextDue < due.NextDue) due = plan.Classes[i];

        if (due.NextDue > now) { await SleepAsync(due.NextDue - now); continue; }
        long lateness = now - due.NextDue;
        due.NextDue += due.RateMs;
        if (due.NextDue <= now)   // overran past the next slot: skip slots and count the overrun
        {
          long skipped = (now - due.NextDue) / due.RateMs + 1;
          due.NextDue += skipped * due.RateMs;
          _status.Overruns += skipped;
        }

        _status.MaxLatenessMs = Math.Max(_status.MaxLatenessMs * 0.98, lateness);
        RecordLateness(lateness);

        try
        {
          var sw = Stopwatch.StartNew();
          // Per-class read deadline (3x the class rate, at least 15 s) wired into the driver.
          using var pollCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
          pollCts.CancelAfter(TimeSpan.FromMilliseconds(Math.Max(15_000, due.RateMs * 3)));
          var read = await driver.ReadAsync(Device, due.Tags, pollCts.Token).ConfigureAwait(false);
          var pollTime = DateTime.UtcNow;
          sw.Stop();
          due.LastRequests = read.Requests;

          // Fold this class's result into the device-wide per-tag error view: this class's
          // tags are overwritten (empty failed set = readable), others keep their last state.
          foreach (var t in due.Tags) _tagErrors.Remove(t.Id);
          foreach (var (id, msg) in read.Failed) _tagErrors[id] = msg;

          _status.TotalPolls++;
          _status.LastPollTime = pollTime;
          _status.LastPollMs = Math.Round(sw.Elapsed.TotalMilliseconds, 1);
          _status.RequestsPerPoll = plan.Classes.Sum(c => c.LastRequests);
          UpdateTagCounts(plan);
          if (!read.DeviceResponded && _tagErrors.Count >= plan.Tags.Count)
            throw new IOException(read.Failed.Values.FirstOrDefault() ?? "No tag could be read");

          _status.IsConnected = true;
          _status.LastSuccessTime = pollTime;
          _status.ConsecutiveFailures = 0;
          _status.LastError = _tagErrors.Count > 0
            ? $"{_tagErrors.Count} tag(s) failed: {_tagErrors.Values.First()}"
            : null;
          _status.StatusMessage = _tagErrors.Count > 0
            ? $"Partial: {_tagErrors.Count} tag(s) failing"
            : $"OK, last {pollTime.ToLocalTime():HH:mm:ss}";

          if (wasConnected != true)
          {
            wasConnected = true;
            await DiagAsync("Info", "Connection", "Device connected",
              $"Connected to {Device.Name} ({Device.Endpoint})");
          }

          Publish(due.Tags, read, pollTime);
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
          throw;   // let outer catch handle shutdown
        }
        catch (Exception ex)
        {
          var msg = ex is OperationCanceledException ? "Poll timed out" : ex.Message;
          _status.IsConnected = false;
          _status.FailedPolls++;
          _status.ConsecutiveFailures++;
          _status.LastError = msg;
          _status.StatusMessage = "Error: " + msg;
          MarkBad(plan.Tags, DateTime.UtcNow);

          if (demoteAfter > 0 && _status.ConsecutiveFailures >= demoteAfter)
          {
            demotedUntil = Environment.TickCount64 + demoteForMs;
            _status.StatusMessage = $"Error: {msg}; demoted for {demoteForMs / 1000.0:0} s";
          }

          if (wasConnected != false)   // false, or null at startup: log the first outcome
          {
            wasConnected = false;
            _logger.LogWarning(ex, "Poll failed for {Device}", Device.Name);
            await DiagAsync("Error", "Connection", "Device connection lost",
              $"Lost connection to {Device.Name} ({Device.Endpoint})", detail: ex.Message);
          }
        }
      }
    }
    catch (OperationCanceledException)
    {
      // normal shutdown
    }
    catch (Exception ex)
    {
      // Surface observer/other faults in device status and the log instead of vanishing.
      _status.StatusMessage = "Stopped: " + ex.Message;
      _logger.LogError(ex, "Poller for {Device} crashed", Device.Name);
    }
    finally
    {
      _status.IsConnected = false;
      if (!_status.StatusMessage.StartsWith("Stopped", StringComparison.Ordinal))
        _status.StatusMessage = "Stopped";
      if (!KeepValuesOnStop) MarkBad(_plan.Tags, DateTime.UtcNow);
    }
  }

  private void RecordLateness(double ms)
  {
    lock (_lateness)
    {
      _lateness[_scans++ % _lateness.Length] = ms;
      // Recompute the p99, on a sample stride so the periodic scan cost stays flat.
      if (_scans % 32 == 0) _status.LatenessP99Ms = Percentile99();
    }
  }

  private double Percentile99()
  {
    int n = (int)Math.Min(_scans, _lateness.Length);
    if (n == 0) return 0;
    var sorted = _lateness.Take(n).OrderBy(x => x).ToArray();
    // Ceiling rank, so a single slow scan shows as the p99 on a small buffer.
    return sorted[(int)Math.Ceiling(n * 0.99) - 1];
  }

  /// <summary>Snapshot of the recent scan lateness, for the jitter histogram; locked.</summary>
  public double[] RecentLateness()
  {
    lock (_lateness)
      return _lateness.Take((int)Math.Min(_scans, _lateness.Length)).ToArray();
  }

  /// <summary>Manual scan-jitter clear button; locked.</summary>
  public void ClearLateness()
  {
    lock (_lateness)
    {
      _scans = 0;
      _status.MaxLatenessMs = 0;
      _status.LatenessP99Ms = 0;
    }
  }

  /// <summary>Reset per-tag logging trackers for removed tags and refresh status counts.</summary>
  private void OnPlanChanged(ScanPlan? previous, ScanPlan next)
  {
    _status.RegisterCount = next.Tags.Count;
    _status.ScanClasses = next.Classes.Count;
    _status.IntervalMs = next.Classes.Count > 0 ? next.Classes.Min(c => c.RateMs) : Device.DefaultScanRateMs;
    if (previous == null) return;

    var keep = next.Tags.Select(t => t.Id).ToHashSet();
    foreach (var t in previous.Tags.Where(t => !keep.Contains(t.Id)))
    {
      _decider.Reset(t.Id);
      _tagErrors.Remove(t.Id);
    }

    UpdateTagCounts(next);
  }

  /// <summary>
  /// Prune error entries of removed tags and refresh good/bad counts and the per-tag
  /// error list; snapshot the dictionaries for the API thread.
  /// </summary>
  private void UpdateTagCounts(ScanPlan plan)
  {
    var names = plan.Tags.ToDictionary(t => t.Id, t => t.Name);
    foreach (var id in _tagErrors.Keys.Where(id => !names.ContainsKey(id)).ToList())
      _tagErrors.Remove(id);
    _status.BadTags = _tagErrors.Count;
    _status.GoodTags = plan.Tags.Count - _tagErrors.Count;
    _status.TagErrors = _tagErrors.ToDictionary(kv => names[kv.Key], kv => kv.Value);
  }

  private void MarkBad(IEnumerable<TagDefinition> tags, DateTime now)
  {
    var nowMs = HistorianDb.ToMs(now);
    foreach (var t in tags) MarkBad(t, nowMs);
  }

  private void MarkBad(TagDefinition t, long nowMs)
  {
    _registry.SetQuality(t.Id, 0);
    var s = _decider.OnBad(t, nowMs);
    if (s is { } sample) _historian.Enqueue(sample);
  }

  private void Publish(List<TagDefinition> tags, DriverReadResult read, DateTime pollTime)
  {
    var nowMs = HistorianDb.ToMs(pollTime);
    foreach (var t in tags)
    {
      if (read.Texts.TryGetValue(t.Id, out var text))
      {
        // String tags: published to the text-capable observation consumers;
        // the historian logs no string samples (its Sample is numeric).
        _registry.PublishText(t.Id, text, pollTime);
        continue;
      }

      if (!read.Values.TryGetValue(t.Id, out var raw))
      {
        if (read.Failed.ContainsKey(t.Id)) MarkBad(t, nowMs);
        continue; // never read this poll
      }

      var v = Scaling.ToEngineering(t, raw);
      if (!double.IsFinite(v)) { MarkBad(t, nowMs); continue; }   // e.g. log10 of <= 0
      _registry.Publish(t.Id, v, pollTime);
      var s = _decider.OnValue(t, nowMs, v);
      if (s is { } sample) _historian.Enqueue(sample);
    }
  }

  /// <summary>Scoped so it never holds the repository DbContext for the device lifetime.</summary>
  private async Task DiagAsync(string level, string source, string evt, string? message = null, string? detail = null)
  {
    try
    {
      using var scope = _services.CreateScope();
      await scope.ServiceProvider.GetRequiredService<IDiagnosticsService>()
        .LogAsync(level, source, evt, message, detail);
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Failed to write diagnostic from device poller");
    }
  }
}
