using Microsoft.AspNetCore.DataProtection;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// Encrypts sensitive config values with ASP.NET Core Data Protection before
/// they reach disk.
///
/// Stored values are prefixed with "enc:v1:" so legacy plaintext values
/// read back fine. The API never returns the real value - it sends "••••••••" as
/// a has-value marker, and an incoming "••••••••" is merged to "keep the
/// existing stored value" rather than storing it literally. An empty
/// incoming value still means "clear it".
///
/// The protecting keyring is what makes stored secrets readable; a restored
/// database without its keyring has no usable secrets.
/// </summary>
public class SecretProtector : ISecretProtector
{
    public const string Mask = "••••••••";
    private const string Prefix = "enc:v1:";

    private readonly IDataProtector _protector;

    public SecretProtector(IDataProtectionProvider provider)
    {
        _protector = provider.CreateProtector("Torroria.DataLogger.Secrets.v1");
    }

    public string Protect(string plaintext) =>
        string.IsNullOrEmpty(plaintext) ? "" : Prefix + _protector.Protect(plaintext);

    public string Unprotect(string stored)
    {
        if (string.IsNullOrEmpty(stored)) return "";
        if (!stored.StartsWith(Prefix, StringComparison.Ordinal))
            return stored;                       // legacy plaintext
        try
        {
            return _protector.Unprotect(stored[Prefix.Length..]);
        }
        catch
        {
            // Keyring changed or value corrupted - treat as unset rather than
            // handing the garbled ciphertext to the callers.
            return "";
        }
    }

    public string MaskOf(string stored) =>
        string.IsNullOrEmpty(stored) ? "" : Mask;

    public string Merge(string incoming, string currentStored)
    {
        if (incoming == Mask) return currentStored ?? "";  // unchanged → keep
        return Protect(incoming);                          // empty → ""
    }
}
