/*
 * Holds the licence service's constants, collaborators and clock. The public constructor wires the
 * production pieces into the internal constructor, which sets every field. Those pieces are the
 * system database factory, the data directory from configuration, the signing-key verifier and the
 * real MAC reader.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Licensing;
using ModbusDatalogger.Server.Data;

namespace ModbusDatalogger.Server.Services;

public partial class LicenseService : ILicenseService
{
    public const int TrialDays = 30;
    public const int GraceDays = 14;

    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly ILogger<LicenseService> _logger;
    private readonly string _dataDir;
    private readonly ECDsa _verifier;
    private readonly Func<IReadOnlySet<string>> _readMachineMacs;
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Limits how long CheckKey reuses both a key's result and the MAC list.
    /// </summary>
    private static readonly TimeSpan RecheckInterval = TimeSpan.FromMinutes(5);

    public LicenseService(IDbContextFactory<SystemDbContext> dbFactory, ILogger<LicenseService> logger, IConfiguration config)
        : this(new SystemDbFactory(dbFactory), logger, DataDir(config),
            LicenseSigningKey.CreateVerifier(), MachineIdentity.GetAllMacs)
    {
    }

    // Seams used by tests: an in-memory database, a scratch directory,
    // a controlled clock and a stand-in for the machine's network adapters.
    internal LicenseService(IDbContextFactory<AppDbContext> dbFactory, ILogger<LicenseService> logger,
        string dataDir, ECDsa verifier, Func<IReadOnlySet<string>> readMachineMacs, Func<DateTime>? utcNow = null)
    {
        _dbFactory = dbFactory;
        _logger = logger;
        _dataDir = dataDir;
        _verifier = verifier;
        _readMachineMacs = readMachineMacs;
        // Without an injected clock, the service reads the system UTC time.
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    private static string DataDir(IConfiguration config)
    {
        // Path order: Database:SystemPath, then Database:Path, then data/datalogger.db under the
        // application directory.
        var systemPath = config.GetValue<string>("Database:SystemPath") ?? config.GetValue<string>("Database:Path")
                         ?? Path.Combine(AppContext.BaseDirectory, "data", "datalogger.db");
        var dir = Path.GetDirectoryName(systemPath);
        // A bare file name such as datalogger.db has no directory part, so the application
        // directory is used instead.
        return !string.IsNullOrEmpty(dir) ? dir : AppContext.BaseDirectory;
    }
}
