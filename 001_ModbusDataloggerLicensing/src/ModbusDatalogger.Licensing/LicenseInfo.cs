using System;
using System.Collections.Generic;

namespace ModbusDatalogger.Licensing;

/// <summary>The decoded contents of a license key.</summary>
public sealed record LicenseInfo
{
    public required string Customer { get; init; }
    public required string Mac { get; init; }
    public required ProductEdition Edition { get; init; }
    public required IReadOnlySet<Feature> Features { get; init; }
    public required int MaxConnections { get; init; }
    public int? MaxTags { get; init; }
    public required DateOnly IssuedOn { get; init; }
    /// <summary>Null = perpetual.</summary>
    public DateOnly? ExpiresOn { get; init; }
    public required uint Serial { get; init; }

    /// <summary>
    /// True when the wall clock is past <see cref="ExpiresOn"/> (UTC).
    /// </summary>
    public bool IsExpired(DateTime utcNow) =>
        ExpiresOn is { } expires && DateOnly.FromDateTime(utcNow) > expires;
}
