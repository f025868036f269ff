using System.Security.Cryptography;

namespace ModbusDatalogger.Licensing;

/// <summary>
/// Checks a license key against this machine and the current date.
/// Pure: the machine's MAC addresses and the clock are inputs, so this is testable.
/// </summary>
public static class LicenseValidator
{
    /// <param name="machineMacs">All of this machine's MAC addresses, normalised.</param>
    public static LicenseCheck Check(string? key, ECDsa verifyKey,
        IReadOnlySet<string> machineMacs, DateTime utcNow)
    {
        var format = LicenseKey.TryRead(key, verifyKey, out var license);
        switch (format)
        {
            case LicenseKeyFormat.Empty:
                return new LicenseCheck(LicenseProblem.Missing, null,
                    "No license key entered.");
            case LicenseKeyFormat.Legacy:
                return new LicenseCheck(LicenseProblem.LegacyFormat, null,
                    "This is an old-format license key, which is no longer accepted. " +
                    "Ask Torroria for a new license key for this PC.");
            case LicenseKeyFormat.BadSignature:
                return new LicenseCheck(LicenseProblem.Signature, null,
                    "This is not a valid Torroria SENTRIQ license key. " +
                    "Check that the whole key was copied.");
            case LicenseKeyFormat.Malformed:
                return new LicenseCheck(LicenseProblem.Invalid, null,
                    "This is not a valid Torroria SENTRIQ license key. " +
                    "Check that the whole key was copied.");
        }

        if (!machineMacs.Contains(license!.Mac))
        {
            return new LicenseCheck(LicenseProblem.WrongMachine, license,
                $"This license key is for the PC with MAC address {license.Mac}. " +
                "It cannot be used on this PC.");
        }

        if (license.IsExpired(utcNow))
        {
            return new LicenseCheck(LicenseProblem.Expired, license,
                $"This license expired on {license.ExpiresOn:yyyy-MM-dd}.");
        }

        return new LicenseCheck(LicenseProblem.None, license, "Licensed");
    }
}

public enum LicenseProblem
{
    None,
    Missing,
    LegacyFormat,
    Invalid,
    WrongMachine,
    Expired,
    /// <summary>Right shape, but the signature does not match: altered or not ours.</summary>
    Signature,
}
