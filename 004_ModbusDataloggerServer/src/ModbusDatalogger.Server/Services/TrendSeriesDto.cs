namespace ModbusDatalogger.Server.Services;

/// <summary>One tag's bucketed trend for charts and scripts.</summary>
public class TrendSeriesDto
{
    public string Tag { get; set; } = "";
    public string Unit { get; set; } = "";
    public int BucketSeconds { get; set; }
    public List<TrendPointDto> Points { get; set; } = new();
}
