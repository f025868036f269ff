namespace ModbusDatalogger.Server.Historian;

/// <summary>Where the historian file lives (beside the configuration database).</summary>
public sealed class HistorianOptions
{
    public string Path { get; set; } = "";
}
