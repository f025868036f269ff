namespace ModbusDatalogger.Server.Services;

/// <summary>One bucket of a trend: its start (UTC) and the average, minimum and maximum in it.</summary>
public class TrendPointDto
{
    public DateTime T { get; set; }
    public double Avg { get; set; }
    public double Min { get; set; }
    public double Max { get; set; }
}
