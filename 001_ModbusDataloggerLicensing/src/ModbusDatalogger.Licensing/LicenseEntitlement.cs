using System.Collections.Generic;

namespace ModbusDatalogger.Licensing;

/// <summary>
/// Resolved entitlement answered by the UI and runtime gates: edition plus
/// the effective feature set and limits.
/// </summary>
public sealed record LicenseEntitlement(
    ProductEdition Edition,
    IReadOnlySet<Feature> Features,
    int MaxConnections,
    int? MaxTags)
{
    /// <summary>The default entitlement of an edition, without a license.</summary>
    public static LicenseEntitlement ForEdition(ProductEdition edition) => new(
        edition,
        EditionDefaults.Features(edition),
        EditionDefaults.MaxConnections(edition),
        EditionDefaults.MaxTags(edition));

    public static LicenseEntitlement ForLicense(LicenseInfo license) => new(
        license.Edition, license.Features, license.MaxConnections, license.MaxTags);

    public bool Has(Feature feature) => Features.Contains(feature);
}
