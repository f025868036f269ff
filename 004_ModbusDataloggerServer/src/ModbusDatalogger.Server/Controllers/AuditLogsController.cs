/*
 * Read-only API over the audit trail for any signed-in user. It lists filtered pages, fetches one
 * entry by id, and checks the hash chain. Each action calls IAuditLogService once and wraps the
 * result in ApiResponse.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Controllers;

/// <summary>The audit trail: filtered pages, one entry, and the hash-chain check.</summary>
[ApiController]
[Route("api/audit-logs")]
[Authorize]
public class AuditLogsController : ControllerBase
{
    private readonly IAuditLogService _audit;

    public AuditLogsController(IAuditLogService audit) => _audit = audit;

    /// <summary>
    /// The filter is bound from the query string, so paging and dates arrive as URL parameters.
    /// </summary>
    [HttpGet]
    public async Task<ActionResult<ApiResponse<AuditLogPageDto>>> GetLogs([FromQuery] AuditLogFilterDto filter)
        => Ok(ApiResponse<AuditLogPageDto>.Ok(await _audit.GetLogsAsync(filter)));

    [HttpGet("{id:long}")]
    public async Task<ActionResult<ApiResponse<AuditLogItemDto>>> GetLog(long id)
    {
        var item = await _audit.GetLogByIdAsync(id);
        // A missing id gives 404 with a failed ApiResponse, not an empty success.
        return item == null ? NotFound(ApiResponse<AuditLogItemDto>.Fail("Audit entry not found")) : Ok(ApiResponse<AuditLogItemDto>.Ok(item));
    }

    /// <summary>Re-walks the whole chain and reports every gap or edited entry.</summary>
    [HttpGet("verify")]
    public async Task<ActionResult<ApiResponse<AuditVerifyResultDto>>> Verify()
    {
        var result = await _audit.VerifyChainAsync();
        // A broken chain still answers 200. Only the message changes, so 2 breaks read "2 break(s)
        // in the audit trail".
        return Ok(ApiResponse<AuditVerifyResultDto>.Ok(result, result.Intact ? "Audit trail intact" : $"{result.Broken.Count} break(s) in the audit trail"));
    }
}
