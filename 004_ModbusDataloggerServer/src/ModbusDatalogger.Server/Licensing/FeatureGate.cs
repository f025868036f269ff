using ModbusDatalogger.Licensing;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Licensing;

/// <summary>
/// The licence as the rest of the server asks it: which edition, which features,
/// which limits. Evaluations are cached briefly; <see cref="Invalidate"/> drops the
/// cache after an activation.
/// </summary>
public sealed class FeatureGate(ILicenseService license) : IFeatureGate
{
    private static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(30);
    private readonly SemaphoreSlim _lock = new(1, 1);
    private LicenseEvaluation? _cached;
    private DateTime _cachedAt;

    public static ProductEdition RequiredEdition(Feature feature) => EditionDefaults.RequiredEdition(feature);

    public async Task<LicenseEvaluation> GetLicenseAsync()
    {
        var cached = _cached;
        if (cached != null && DateTime.UtcNow - _cachedAt < CacheFor) return cached;
        await _lock.WaitAsync();
        try
        {
            if (_cached == null || DateTime.UtcNow - _cachedAt >= CacheFor)
            {
                _cached = await license.EvaluateAsync();
                _cachedAt = DateTime.UtcNow;
            }
            return _cached;
        }
        finally { _lock.Release(); }
    }

    public async Task<ProductEdition> GetEditionAsync() => (await GetLicenseAsync()).Entitlement.Edition;

    /// <summary>A feature is on while the installation is operational and its entitlement holds it.</summary>
    public async Task<bool> IsEnabledAsync(Feature feature)
    {
        var eval = await GetLicenseAsync();
        return eval.Operational && eval.Entitlement.Has(feature);
    }

    public async Task<int> GetMaxConnectionsAsync() => (await GetLicenseAsync()).Entitlement.MaxConnections;

    public async Task<int?> GetMaxTagsAsync() => (await GetLicenseAsync()).Entitlement.MaxTags;

    public async Task<List<string>> GetEnabledFeatureNamesAsync()
    {
        var eval = await GetLicenseAsync();
        return eval.Operational ? eval.Entitlement.Features.Select(f => f.ToString()).Order().ToList() : [];
    }

    public async Task<bool> IsEngineeringLockedAsync() => (await GetLicenseAsync()).EngineeringLocked;

    public void Invalidate() => _cached = null;
}
