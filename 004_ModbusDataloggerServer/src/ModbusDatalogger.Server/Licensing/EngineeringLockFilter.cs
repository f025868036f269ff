using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using ModbusDatalogger.Server.Models.DTOs;

namespace ModbusDatalogger.Server.Licensing;

/// <summary>
/// While the licence locks engineering (trial ended, paused, expired), refuses every request that
/// changes something, except runtime work marked [RuntimeOperation] (operating the plant goes on).
/// </summary>
public sealed class EngineeringLockFilter(IFeatureGate gate) : IAsyncActionFilter
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var method = context.HttpContext.Request.Method;
        if (!HttpMethods.IsGet(method) && !HttpMethods.IsHead(method) && !HttpMethods.IsOptions(method)
            && context.ActionDescriptor is ControllerActionDescriptor action
            && !action.MethodInfo.IsDefined(typeof(RuntimeOperationAttribute), true)
            && !action.ControllerTypeInfo.IsDefined(typeof(RuntimeOperationAttribute), true)
            && await gate.IsEngineeringLockedAsync())
        {
            context.Result = new ObjectResult(ApiResponse.Fail(
                "Engineering is locked: the licence is not active. Activate a licence to change the configuration."))
            { StatusCode = StatusCodes.Status423Locked };
            return;
        }
        await next();
    }
}
