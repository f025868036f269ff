using System.Threading;

namespace ModbusDatalogger.Server.Runtime;

/// <summary>Ein Platz je Tag in der <see cref="TagRegistry"/>; der Wert wird als Referenz getauscht.</summary>
public sealed class TagSlot
{
    private TagValue _value;

    internal TagSlot(int id)
    {
        Id = id;
    }

    public int Id { get; }
    public string Name { get; internal set; } = "";
    public string Unit { get; internal set; } = "";
    public int DeviceId { get; internal set; }
    public TagDefinition Definition { get; internal set; }

    /// <summary>Systemtags haben negative Ids.</summary>
    public bool IsSystem => Id < 0;

    public TagValue Value => Volatile.Read(ref _value);

    internal void Set(TagValue v) => Volatile.Write(ref _value, v);
}
