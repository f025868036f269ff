using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services;

public partial class LicenseService
{
    // Setup may leave a key in <data dir>/license.key. On startup the key is
    // imported and the file removed; a rejected key is renamed to .rejected.
    public const string PendingKeyFileName = "license.key";

    /// <summary>Creates the state row on first run and imports a key left by setup.</summary>
    public async Task EnsureInitializedAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var state = await db.LicenseStates.AnyAsync();
        if (!state)
        {
            db.LicenseStates.Add(new LicenseState { Id = 1, TrialStartUtc = _utcNow() });
            await db.SaveChangesAsync();
        }

        await ImportPendingKeyAsync(db);
    }

    private async Task ImportPendingKeyAsync(AppDbContext db)
    {
        var path = Path.Combine(_dataDir, PendingKeyFileName);
        if (!File.Exists(path))
            return;

        try
        {
            var key = await File.ReadAllTextAsync(path);
            var check = CheckKey(key);
            if (check.IsValid)
            {
                Store(await GetOrCreateAsync(db), key, "Setup");
                await db.SaveChangesAsync();
                File.Delete(path);
                _logger.LogInformation("License {Serial} for {Customer} activated from setup",
                    check.License!.Serial, check.License.Customer);
            }
            else
            {
                File.Move(path, path + ".rejected", overwrite: true);
                _logger.LogWarning("License key from setup was not activated: {Reason}", check.Message);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not read the license key left by setup at {Path}", path);
        }
    }

    private void Store(LicenseState state, string licenseKey, string? activatedBy)
    {
        // Keys pasted across lines lose their whitespace and are upper-cased.
        state.LicenseKey = Regex.Replace(licenseKey, @"\s+", "").ToUpperInvariant();
        state.LastValidKey = state.LicenseKey;
        state.ProblemSinceUtc = null;
        state.ActivatedAtUtc = _utcNow();
        state.ActivatedBy = activatedBy;
    }

    private async Task<LicenseState> GetOrCreateAsync(AppDbContext db)
    {
        var state = await db.LicenseStates.FirstOrDefaultAsync();
        if (state == null)
        {
            // Trial is measured from the first run.
            state = new LicenseState { Id = 1, TrialStartUtc = _utcNow() };
            db.LicenseStates.Add(state);
            await db.SaveChangesAsync();
        }

        return state;
    }
}
