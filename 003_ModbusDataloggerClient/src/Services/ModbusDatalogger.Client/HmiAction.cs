namespace ModbusDatalogger.Client.Services;

/// <summary>A write the operator has tapped but not yet confirmed.</summary>
public sealed record PendingWrite(string Tag, double Value);

/// <summary>
/// Everything the HMI tells a custom Action about the screen it was fired from.
///
/// <para>
/// The context's keys and types are fixed by the platform, so it is a typed object;
/// the author-defined parameters are free-form and stay a dictionary.
/// </para>
/// </summary>
public sealed class HmiActionContext
{
    public string DocType { get; init; } = "screen";
    public int DocId { get; init; }

    /// <summary>What fired it: "click", "key" or "event".</summary>
    public string Trigger { get; init; } = "click";

    /// <summary>Which element fired it, for click/key. Empty for an event Action.</summary>
    public string Source { get; init; } = "";

    public string? ElementId { get; init; }

    /// <summary>The action's author-defined parameters, verbatim from the widget.</summary>
    public IReadOnlyDictionary<string, string>? Params { get; init; }
}
