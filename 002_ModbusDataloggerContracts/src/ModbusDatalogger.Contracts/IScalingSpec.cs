namespace ModbusDatalogger.Contracts;

/// <summary>The scaling fields the pipeline reads, shared by the catalog's
/// TagCatalogItem and the live tag configuration.</summary>
public interface IScalingSpec
{
    ScalingType ScalingType { get; }
    double RawLow { get; }
    double RawHigh { get; }
    double ScaledLow { get; }
    double ScaledHigh { get; }
    double Gain { get; }
    double Offset { get; }
    double? ClampLow { get; }
    double? ClampHigh { get; }
}
