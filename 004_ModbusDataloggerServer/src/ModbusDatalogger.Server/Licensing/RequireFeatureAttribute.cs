using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using ModbusDatalogger.Licensing;
using ModbusDatalogger.Server.Models.DTOs;

namespace ModbusDatalogger.Server.Licensing;

/// <summary>
/// Refuses a controller or action with 403 unless the licence enables the feature.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public class RequireFeatureAttribute(Feature feature) : Attribute, IAsyncActionFilter
{
    public Feature Feature { get; } = feature;

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var gate = context.HttpContext.RequestServices.GetRequiredService<IFeatureGate>();
        if (!await gate.IsEnabledAsync(Feature)) { context.Result = NotLicensed(Feature); return; }
        await next();
    }

    /// <summary>The 403 answer for a feature the licence does not enable.</summary>
    public static ObjectResult NotLicensed(Feature feature) =>
        new(ApiResponse.Fail($"{EditionDefaults.DisplayName(feature)} is not included in this licence " +
                             $"(needs the {FeatureGate.RequiredEdition(feature)} edition)."))
        { StatusCode = StatusCodes.Status403Forbidden };
}

/// <summary>Passes when any one of the features is enabled.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class RequireAnyFeatureAttribute(params Feature[] features) : Attribute, IAsyncActionFilter
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var gate = context.HttpContext.RequestServices.GetRequiredService<IFeatureGate>();
        foreach (var f in features)
            if (await gate.IsEnabledAsync(f)) { await next(); return; }
        context.Result = RequireFeatureAttribute.NotLicensed(features[0]);
    }
}

/// <summary>
/// Marks a controller or action as runtime work (operating the plant), which the
/// engineering lock of an expired licence does not refuse.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class RuntimeOperationAttribute : Attribute;
