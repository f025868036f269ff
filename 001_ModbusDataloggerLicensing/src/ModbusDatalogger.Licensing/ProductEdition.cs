namespace ModbusDatalogger.Licensing;

/// <summary>
/// Which product a licence entitles the holder to.
///
/// Each edition includes everything in the edition below it and adds to it:
/// <code>
///   Logger  →  Scada  →  Plant
/// </code>
/// </summary>
public enum ProductEdition
{
    /// <summary>Datalogging and alarms.</summary>
    Logger = 1,

    /// <summary>Everything the Logger has, plus HMI mimic screens and further
    /// SCADA features.</summary>
    Scada = 2,

    /// <summary>Everything the SCADA has, plus plant-wide features.</summary>
    Plant = 3,
}
