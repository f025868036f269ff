using System;
using System.Collections.Generic;
using System.Linq;

namespace ModbusDatalogger.Licensing;

/// <summary>
/// The built-in entitlement table. A signed license can override the numeric
/// limits and the feature set, but the default for an edition is whatever is
/// in this file.
/// </summary>
public static class EditionDefaults
{
    /// <summary>
    /// Which features an edition gets. The feature → edition mapping is
    /// explicit rather than "all of them at higher editions": when the SCADA
    /// feature lands, it should not silently turn on for Logger customers.
    /// </summary>
    public static bool IsEnabled(Feature feature, ProductEdition edition) => feature switch
    {
        Feature.ModbusRtu => true,
        Feature.ScheduledReports or Feature.OpcUa or Feature.Mqtt or Feature.Oee or Feature.Api
            or Feature.Interop => edition >= ProductEdition.Plant,
        _ => edition >= ProductEdition.Scada,
    };

    public static IReadOnlySet<Feature> Features(ProductEdition edition) =>
        Enum.GetValues<Feature>().Where(f => IsEnabled(f, edition)).ToHashSet();

    /// <summary>Connection cap per edition.</summary>
    public static int MaxConnections(ProductEdition edition) => edition switch
    {
        ProductEdition.Logger => 1,
        ProductEdition.Scada => 5,
        _ => 32,
    };

    /// <summary>
    /// Tag cap per edition; null = unlimited (Logger 250, SCADA 2500,
    /// higher editions unlimited).
    /// </summary>
    public static int? MaxTags(ProductEdition edition) => edition switch
    {
        ProductEdition.Logger => 250,
        ProductEdition.Scada => 2500,
        _ => null,
    };

    /// <summary>Which edition is required to enable a given feature.</summary>
    public static ProductEdition RequiredEdition(Feature feature) => feature switch
    {
        Feature.ModbusRtu => ProductEdition.Logger,
        Feature.ScheduledReports or Feature.OpcUa or Feature.Mqtt or Feature.Oee or Feature.Api
            or Feature.Interop => ProductEdition.Plant,
        _ => ProductEdition.Scada,
    };

    public static string DisplayName(Feature feature) => feature switch
    {
        Feature.Alarms => "Alarms & ISA-18.2 pack",
        Feature.Notifications => "Email / webhook / Telegram alerts",
        Feature.Hmi => "HMI builder & SCADA runtime",
        Feature.Simulator => "Simulator & demo scenarios",
        Feature.RealTimePush => "Real-time push updates",
        Feature.ScheduledReports => "Scheduled emailed reports",
        Feature.ModbusRtu => "Modbus RTU (serial)",
        Feature.OpcUa => "OPC UA client",
        Feature.Mqtt => "MQTT / UNS publisher",
        Feature.Oee => "OEE & downtime",
        Feature.Api => "REST API & API keys",
        Feature.Scada3d => "3D plant builder & runtime",
        Feature.Scripting => "Server scripts & screen logic",
        Feature.Interop => "Modbus TCP / OPC UA server",
        _ => feature.ToString(),
    };
}
