namespace ModbusDatalogger.Licensing;

/// <summary>The result of checking a license key: what is wrong (if anything).</summary>
public sealed record LicenseCheck(
    LicenseProblem Problem,
    LicenseInfo? License,
    string Message)
{
    public bool IsValid => Problem == LicenseProblem.None;
}
