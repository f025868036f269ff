namespace ModbusDatalogger.Licensing;

public enum LicenseKeyFormat
{
    /// <summary>Parsed and its signature verified.</summary>
    Valid,

    /// <summary>Nothing was entered.</summary>
    Empty,

    /// <summary>An old-format key, which no longer validates. Ask for a new one.</summary>
    Legacy,

    /// <summary>Not the right shape at all — probably not a key.</summary>
    Malformed,

    /// <summary>Right shape, but the signature does not match the licensing key.</summary>
    BadSignature,
}
