using System.Security.Cryptography;

namespace ModbusDatalogger.Server.Data;

/// <summary>
/// The first administrator password. Setup may leave the password the operator chose in
/// setup-admin-password.txt in the data folder; it is read once and removed. Otherwise a random
/// one is generated and written to initial-admin-password.txt, which is deleted once it is changed.
/// </summary>
public static class BootstrapPassword
{
    public const string ChosenFile = "setup-admin-password.txt";
    public const string RejectedFile = "setup-admin-password-rejected.txt";
    public const string InitialFile = "initial-admin-password.txt";

    /// <summary>The password chosen in setup, or null; the file is removed so it never stays on disk.</summary>
    public static string? TakeChosen(string dataDir, ILogger log)
    {
        var file = Path.Combine(dataDir, ChosenFile);
        if (!File.Exists(file)) return null;
        var password = File.ReadAllText(file).Trim('\r', '\n');
        File.Delete(file);
        log.LogInformation("Using the administrator password chosen in setup");
        return password.Length == 0 ? null : password;
    }

    /// <summary>Tells the operator why the chosen password was not used.</summary>
    public static void Reject(string dataDir, string why, ILogger log)
    {
        File.WriteAllText(Path.Combine(dataDir, RejectedFile), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} The administrator password chosen in setup was not used: {why}{Environment.NewLine}");
        log.LogWarning("Setup password rejected: {Why}", why);
    }

    /// <summary>A random 16-character password with upper and lower case letters, digits and symbols.</summary>
    public static string Generate()
    {
        const string upper = "ABCDEFGHJKLMNPQRSTUVWXYZ", lower = "abcdefghijkmnopqrstuvwxyz", digits = "23456789", symbols = "!#$%*+-=?@";
        const string all = upper + lower + digits + symbols;
        var chars = new[] { upper, lower, digits, symbols }.Select(Pick)
            .Concat(Enumerable.Range(0, 12).Select(_ => Pick(all))).ToArray();
        RandomNumberGenerator.Shuffle(chars.AsSpan());
        return new string(chars);
    }

    private static char Pick(string set) => set[RandomNumberGenerator.GetInt32(set.Length)];

    public static void Write(string dataDir, string password, ILogger log)
    {
        var file = Path.Combine(dataDir, InitialFile);
        File.WriteAllText(file, "Initial password of the administrator account 'admin'. Change it at the first sign-in; this file is deleted then." +
            Environment.NewLine + password + Environment.NewLine);
        log.LogWarning("Initial administrator account 'admin' created; its password is in {File}", file);
    }

    public static void Delete(string dataDir)
    {
        var file = Path.Combine(dataDir, InitialFile);
        if (File.Exists(file)) File.Delete(file);
    }
}
