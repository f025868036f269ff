using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Models.DTOs;

namespace ModbusDatalogger.Server.Runtime;

/// <summary>
/// Pro Tag ein Slot mit dem jüngsten Wert. Ein Publish ist ein Referenz-Tausch
/// am Slot — kein globales Lock über den Gesamtzustand.
///
/// Jede Änderung erhält eine neue Sequenz; Leser holen mit
/// <see cref="Changed"/> bzw. <see cref="BuildMessage"/> alles, was neuer als
/// ihre zuletzt gesehene Sequenz ist.
/// </summary>
public sealed class TagRegistry
{
    private const byte QualityGood = 0xC0;
    private const byte QualityBad = 0x00;
    private const byte QualityStale = 0x40;

    // ConcurrentDictionary: Lesende und schreibende Zugriffe kommen gleichzeitig
    // von mehreren Threads.
    private readonly ConcurrentDictionary<int, TagSlot> _byId = new();
    private FrozenDictionary<string, TagSlot> _byName = FrozenDictionary<string, TagSlot>.Empty;
    private readonly object _layoutLock = new();
    private readonly object _writeLock = new();
    private readonly SemaphoreSlim _changed = new(0, 1);

    private long _seq;
    private long _layout;

    public long Sequence { get { lock (_writeLock) return _seq; } }
    public long LayoutVersion => Interlocked.Read(ref _layout);
    public int Count => _byId.Count;
    public IEnumerable<TagSlot> Slots => _byId.Values;

    /// <summary>
    /// Gleicht das Tag-Layout ab: ein Slot je Konfigurations-Tag und je Systemtag.
    /// Slots, die nicht mehr vorkommen, fallen samt Namen und Wert aus der Registry.
    /// Bei einer Änderung steigen Layout-Version und Sequenz.
    /// </summary>
    public void SetLayout(
        IEnumerable<TagDefinition> tags,
        IEnumerable<(int slotId, string name, int deviceId)> systemTags)
    {
        // Abgleich AUSSERHALB des Schreib-Locks: Publish/Requalify halten _writeLock,
        // und der (einmalige) FrozenDictionary-Aufbau je Layoutwechsel darf die
        // Mess-Tasks nicht verzögern.
        lock (_layoutLock)
        {
            var wanted = new Dictionary<int, (string name, string unit, int devId, TagDefinition def)>();
            foreach (var t in tags)
                wanted[t.Id] = (t.Name, t.Unit, t.DeviceId, t);
            foreach (var (slotId, name, devId) in systemTags)
                wanted[slotId] = (name, "", devId, null);

            var layoutChanged = false;
            foreach (var slotId in _byId.Keys)
                if (!wanted.ContainsKey(slotId) && _byId.TryRemove(slotId, out _))
                    layoutChanged = true;

            foreach (var (slotId, (name, unit, devId, def)) in wanted)
            {
                if (!_byId.TryGetValue(slotId, out var slot))
                {
                    slot = new TagSlot(slotId);
                    _byId[slotId] = slot;
                    layoutChanged = true;
                }
                if (!string.Equals(slot.Name, name, StringComparison.Ordinal)
                    || slot.Unit != unit || slot.DeviceId != devId)
                    layoutChanged = true;
                slot.Name = name;
                slot.Unit = unit;
                slot.DeviceId = devId;
                slot.Definition = def;
            }
            if (!layoutChanged) return;

            // Bei gleichem Namen (ohne Groß/Klein) gewinnt bei TryGet der
            // Konfigurations-Tag vor dem Systemtag.
            _byName = _byId.Values
                .GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .ToFrozenDictionary(g => g.Key,
                    g => g.OrderBy(s => s.IsSystem ? 1 : 0).First(),
                    StringComparer.OrdinalIgnoreCase);
            Interlocked.Increment(ref _layout);
            lock (_writeLock) _seq++;
        }
        Signal();
    }

    public bool TryGet(int id, out TagSlot slot) => _byId.TryGetValue(id, out slot);
    public bool TryGet(string name, out TagSlot slot) => _byName.TryGetValue(name, out slot);

    /// <summary>
    /// Setzt einen numerischen Wert mit Quality Good (0xC0). Nicht-finite Werte
    /// werden nicht veröffentlicht, sondern setzen die Quality auf Bad. Ist der
    /// Wert unverändert und bereits Good, wird nur der Zeitstempel erneuert und
    /// false geliefert; sonst erhält der Wert eine neue Sequenz.
    /// </summary>
    public bool Publish(int id, double value, DateTime ts)
    {
        if (!_byId.TryGetValue(id, out var slot)) return false;
        if (!double.IsFinite(value)) return SetQuality(id, QualityBad);

        bool changed;
        lock (_writeLock)
        {
            var cur = slot.Value;
            // Quality muss aufs Good hoch — wer zuvor Bad lag, ist eine Änderung,
            // sonst bliebe der Tag für immer gesperrt.
            changed = cur is null || cur.Quality != QualityGood || cur.Text is not null
                || !cur.Value.Equals(value);     // gleichwertig = NaN==NaN, -0==+0
            slot.Set(changed
                ? new TagValue(value, null, ts, QualityGood, ++_seq)
                : cur! with { Timestamp = ts });
        }
        if (changed) Signal();
        return changed;
    }

    /// <summary>Veröffentlicht einen Text-Tag mit Quality Good. Gleichheit wird
    /// ordinal geprüft; ein unveränderter Text erneuert nur den Zeitstempel.</summary>
    public bool PublishText(int id, string text, DateTime ts)
    {
        if (!_byId.TryGetValue(id, out var slot)) return false;

        bool changed;
        lock (_writeLock)
        {
            var cur = slot.Value;
            changed = cur is null || cur.Quality != QualityGood || cur.Text != text;
            slot.Set(changed
                ? new TagValue(0, text, ts, QualityGood, ++_seq)
                : cur! with { Timestamp = ts });
        }
        if (changed) Signal();
        return changed;
    }

    /// <summary>Quality-Änderung ohne Wert-Änderung. Liefert false, wenn der Tag
    /// unbekannt ist, noch keinen Wert hat oder die Quality schon stimmt.</summary>
    public bool SetQuality(int id, byte quality)
    {
        if (!_byId.TryGetValue(id, out var slot)) return false;
        return Requalify(slot, null, quality);
    }

    /// <summary>
    /// Setzt den Slot auf Stale — nur, wenn er noch genau den geprüften Wert
    /// <paramref name="judged"/> hält; ein inzwischen eingetroffener Wert gewinnt.
    /// </summary>
    public bool MarkStale(TagSlot slot, TagValue judged) =>
        Requalify(slot, judged, QualityStale);

    /// <summary>Gemeinsamer Pfad von SetQuality/MarkStale: setzt die Quality mit
    /// neuer Sequenz, sofern ein Wert vorliegt, die Quality sich ändert und — falls
    /// <paramref name="expected"/> angegeben ist — der Slot noch genau diesen Wert hält.
    /// </summary>
    private bool Requalify(TagSlot slot, TagValue? expected, byte quality)
    {
        lock (_writeLock)
        {
            var cur = slot.Value;
            if (cur is null || cur.Quality == quality || expected is not null && !ReferenceEquals(cur, expected))
                return false;
            slot.Set(cur with { Quality = quality, Seq = ++_seq });
        }
        Signal();
        return true;
    }

    /// <summary>Wartet auf eine Änderung oder läuft nach <paramref name="timeout"/> ab.</summary>
    public async Task<bool> WaitForChangeAsync(TimeSpan timeout, CancellationToken ct)
    {
        try { return await _changed.WaitAsync(timeout, ct); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return false; }
    }

    private void Signal()
    {
        if (_changed.CurrentCount > 0) return;
        try { _changed.Release(); } catch (SemaphoreFullException) { }
    }

    /// <summary>Alle Slots mit Wert, deren Sequenz neuer als <paramref name="since"/> ist;
    /// bei <paramref name="since"/> &lt;= 0 alle Slots mit Wert. Unsortiert.</summary>
    public List<(TagSlot slot, TagValue value)> Changed(long since)
    {
        var list = new List<(TagSlot, TagValue)>();
        foreach (var s in _byId.Values)
        {
            var v = s.Value;
            if (v is not null && (since <= 0 || v.Seq > since)) list.Add((s, v));
        }
        return list;
    }

    /// <summary>
    /// Vollbild mit Name+Einheit je Tag und allen Werten (<paramref name="full"/>)
    /// bzw. nur die Werte seit <paramref name="since"/> — beschränkt auf die Tags in
    /// <paramref name="ids"/>, oder alle, falls die Menge null ist.
    /// </summary>
    public LiveDeltaDto BuildMessage(long since, bool full, IReadOnlySet<int> ids)
    {
        var seq = Sequence;
        var msg = new LiveDeltaDto { Seq = seq, Full = full };
        if (full) msg.Tags = [];
        foreach (var s in _byId.Values)
        {
            if (ids is not null && !ids.Contains(s.Id)) continue;
            if (full)
                msg.Tags.Add(new LiveTagInfoDto
                { Id = s.Id, Name = s.Name, Unit = s.Unit, DeviceId = s.DeviceId });
            var v = s.Value;
            if (v is not null && (full || v.Seq > since))
                msg.Values.Add(ToDto(s.Id, v));
        }
        return msg;
    }

    /// <summary>Ein TagValue als Live-Punkt-DTO (Zeitstempel in Unix-Millisekunden, UTC).</summary>
    public static LiveValueDto ToDto(int id, TagValue v) => new()
    {
        Id = id, Value = v.Value, Text = v.Text, Quality = v.Quality,
        Ts = new DateTimeOffset(DateTime.SpecifyKind(v.Timestamp, DateTimeKind.Utc))
            .ToUnixTimeMilliseconds()
    };

    /// <summary>Einzelabfrage per Name. Null, wenn der Tag nicht im Layout ist
    /// oder noch keinen Wert hat.</summary>
    public LiveDataPoint Point(string name) =>
        TryGet(name, out var s) ? ToPoint(s) : null;

    /// <summary>Alle Tags mit Wert, nach Name sortiert (ordinal, ohne Groß/Klein);
    /// Systemtags nur mit <paramref name="includeSystem"/>.</summary>
    public List<LiveDataPoint> Snapshot(bool includeSystem = true)
    {
        var list = new List<LiveDataPoint>(_byId.Count);
        foreach (var s in _byId.Values)
        {
            if (!includeSystem && s.IsSystem) continue;
            var p = ToPoint(s);
            if (p is not null) list.Add(p);
        }
        list.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.TagName, b.TagName));
        return list;
    }

    private static LiveDataPoint ToPoint(TagSlot s)
    {
        var v = s.Value;   // einmal lesen, damit alle Felder aus demselben Wert stammen
        if (v is null) return null;
        return new LiveDataPoint
        {
            TagName = s.Name, TagId = s.Id, ConfigId = s.DeviceId,
            Unit = s.Unit, Value = v.Value, Text = v.Text,
            Timestamp = v.Timestamp, Quality = v.QualityText,
        };
    }
}
