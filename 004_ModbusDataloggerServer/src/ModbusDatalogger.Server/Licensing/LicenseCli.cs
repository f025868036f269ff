/*
 * Parses the "license" command line and dispatches to subcommands that list network adapters,
 * check a key against this machine, issue a signed key, or create a new signing key pair. Run
 * writes to the writers it is given and returns an exit code: 0 for success, 1 for an invalid key
 * or an error, and 2 for a usage problem. The listed IO, crypto, format and argument exceptions
 * become a single "error:" line with code 1, while other exceptions propagate.
 */
using System.Globalization;
using System.Security.Cryptography;
using ModbusDatalogger.Licensing;

namespace ModbusDatalogger.Server.Licensing;

/// <summary>
/// The licence admin commands, run from the server executable before any host starts:
/// <code>
///   license adapters                      this PC's adapters (the MACs a customer sends)
///   license check &lt;key&gt;                 a key checked against this PC
///   license issue --signing-key &lt;pem&gt; --customer &lt;name&gt; --mac &lt;mac&gt;
///           [--edition Logger|Scada|Plant] [--expires yyyy-MM-dd] [--serial n]
///           [--max-connections n] [--max-tags n] [--features A,B]
///   license new-signing-key &lt;private.pem&gt; &lt;public.pem&gt;
/// </code>
/// Issuing needs the vendor's private key: a key pair that is not this product's is refused.
/// </summary>
public static class LicenseCli
{
    /// <summary>
    /// The match is case-insensitive, so "LICENSE" also counts.
    /// </summary>
    public static bool IsCommand(string[] args) => args.Length > 0 && args[0].Equals("license", StringComparison.OrdinalIgnoreCase);

    public static int Run(string[] args) => Run(args, Console.Out, Console.Error);

    internal static int Run(string[] args, TextWriter output, TextWriter error)
    {
        try
        {
            // A missing subcommand becomes "" and falls through to Usage. "check" without a key
            // and "new-signing-key" with fewer than two paths also fall through. The parts of a
            // check key are joined without a separator, so "ABCD EFGH" given as two arguments is
            // checked as "ABCDEFGH".
            return (args.Length > 1 ? args[1].ToLowerInvariant() : "") switch
            {
                "adapters" => Adapters(output),
                "check" when args.Length > 2 => Check(string.Join("", args[2..]), output),
                "issue" => Issue(Options(args[2..]), output, error),
                "new-signing-key" when args.Length > 3 => NewSigningKey(args[2], args[3], output),
                _ => Usage(error),
            };
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or FormatException or ArgumentException or UnauthorizedAccessException)
        {
            // Only the exception message is printed, not the stack trace.
            error.WriteLine("error: " + ex.Message);
            return 1;
        }
    }

    private static int Usage(TextWriter error)
    {
        error.WriteLine("usage: license adapters | check <key> | new-signing-key <private.pem> <public.pem> |");
        error.WriteLine("       issue --signing-key <pem> --customer <name> --mac <mac> [--edition Logger|Scada|Plant]");
        error.WriteLine("             [--expires yyyy-MM-dd] [--serial n] [--max-connections n] [--max-tags n] [--features A,B]");
        return 2;
    }

    private static int Adapters(TextWriter output)
    {
        // When the list is empty, the notice is printed and the exit code is still 0.
        var adapters = MachineIdentity.GetLicensableAdapters();
        if (adapters.Count == 0) output.WriteLine("No licensable network adapter was found on this PC.");
        foreach (var a in adapters)
            output.WriteLine($"{a.Mac}  {a.Name} ({a.Description}){(a.IsUp ? "" : " [down]")}{(a.IsWireless ? " [wireless]" : "")}");
        return 0;
    }

    private static int Check(string key, TextWriter output)
    {
        using var verifier = LicenseSigningKey.CreateVerifier();
        // The key is checked against every MAC address of this PC and the current UTC time.
        var check = LicenseValidator.Check(key, verifier, MachineIdentity.GetAllMacs(), DateTime.UtcNow);
        // The details are printed whenever the key could be read, even if it is not valid here.
        // The verdict line follows.
        if (check.License is { } l)
            output.WriteLine($"Customer {l.Customer}, {l.Edition} edition, MAC {l.Mac}, serial {l.Serial}, issued {l.IssuedOn:yyyy-MM-dd}, " +
                             $"expires {(l.ExpiresOn is { } e ? e.ToString("yyyy-MM-dd") : "never")}, " +
                             $"{l.MaxConnections} connections, {(l.MaxTags is { } t ? t + " tags" : "unlimited tags")}, " +
                             $"features {string.Join(",", l.Features.Order())}");
        output.WriteLine(check.IsValid ? "Valid for this PC." : $"{check.Problem}: {check.Message}");
        return check.IsValid ? 0 : 1;
    }

    private static int Issue(Dictionary<string, string> o, TextWriter output, TextWriter error)
    {
        // If any of the three required options is missing, usage is printed with code 2.
        if (!o.TryGetValue("signing-key", out var pem) || !o.TryGetValue("customer", out var customer) || !o.TryGetValue("mac", out var macText))
            return Usage(error);
        using var key = LicenseSigningKey.LoadPrivateKey(pem);
        // A private key that does not pair with the product's built-in verification key is refused
        // with code 1.
        if (!LicenseSigningKey.MatchesProduct(key))
        {
            error.WriteLine("error: this signing key is not Torroria SENTRIQ's: keys it signs would not verify in the product.");
            return 1;
        }
        if (!MacAddress.TryNormalize(macText, out var mac)) throw new FormatException($"'{macText}' is not a MAC address.");
        // The edition defaults to Plant and is parsed case-insensitively. An unknown name throws
        // ArgumentException, which Run reports.
        var edition = o.TryGetValue("edition", out var ed) ? Enum.Parse<ProductEdition>(ed, true) : ProductEdition.Plant;
        // A --features list replaces the edition's default features entirely, and each name must
        // match a Feature member with exact case. The limits fall back to the edition's defaults.
        // A random serial lies between 1 and int.MaxValue - 1.
        var info = new LicenseInfo
        {
            Customer = customer, Mac = mac, Edition = edition,
            Features = o.TryGetValue("features", out var f)
                ? f.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(Enum.Parse<Feature>).ToHashSet()
                : EditionDefaults.Features(edition),
            MaxConnections = o.TryGetValue("max-connections", out var mc) ? int.Parse(mc, CultureInfo.InvariantCulture) : EditionDefaults.MaxConnections(edition),
            MaxTags = o.TryGetValue("max-tags", out var mt) ? int.Parse(mt, CultureInfo.InvariantCulture) : EditionDefaults.MaxTags(edition),
            IssuedOn = DateOnly.FromDateTime(DateTime.UtcNow),
            ExpiresOn = o.TryGetValue("expires", out var ex) ? DateOnly.ParseExact(ex, "yyyy-MM-dd", CultureInfo.InvariantCulture) : null,
            Serial = o.TryGetValue("serial", out var s) ? uint.Parse(s, CultureInfo.InvariantCulture) : (uint)RandomNumberGenerator.GetInt32(1, int.MaxValue),
        };
        // The key is the only text written to output, so it can be redirected straight into a
        // file.
        output.WriteLine(LicenseKey.Create(info, key));
        return 0;
    }

    private static int NewSigningKey(string privatePath, string publicPath, TextWriter output)
    {
        // Existing files at either path are overwritten.
        var (privatePem, publicPem) = LicenseSigningKey.CreateNew();
        File.WriteAllText(privatePath, privatePem);
        File.WriteAllText(publicPath, publicPem);
        output.WriteLine($"Wrote {privatePath} and {publicPath}. This pair is for a NEW product: keys it signs never verify in Torroria SENTRIQ.");
        return 0;
    }

    private static Dictionary<string, string> Options(string[] args)
    {
        var o = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Tokens are read in pairs. For example, ["--serial", "7", "x", "--mac", "m"] gives
        // {serial: 7} and skips "x" together with "--mac"; a trailing lone token is ignored, and a
        // repeated option keeps its last value.
        for (var i = 0; i + 1 < args.Length; i += 2)
            if (args[i].StartsWith("--")) o[args[i][2..]] = args[i + 1];
        return o;
    }
}
