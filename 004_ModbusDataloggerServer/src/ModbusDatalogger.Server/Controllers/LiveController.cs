using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ModbusDatalogger.Server.Historian;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Runtime;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Controllers;

/// <summary>
/// Live-monitoring viewport source. One snapshot per poll — the browser merges
/// deltas into a client-side table. Deliberately NOT a feature-gated endpoint.
/// </summary>
[ApiController]
[Route("api/live")]
[Authorize]
public class LiveController : ControllerBase
{
    private readonly TagRegistry _registry;
    private readonly IPollingControlService _control;
    private readonly IHistorianWriter _writer;

    public LiveController(TagRegistry registry, IPollingControlService control, IHistorianWriter writer)
    {
        _registry = registry;
        _control = control;
        _writer = writer;
    }

    /// <summary>
    /// since = watermark from the previous message; layout = LayoutVersion the
    /// client's table was built for (-1 forces a full snapshot). ids (optional)
    /// restricts the delta to the visible rows. status=false omits the status block.
    /// </summary>
    [HttpGet]
    public ActionResult<ApiResponse<LivePollResponse>> Get(
        [FromQuery] long since = 0, [FromQuery] long layout = -1,
        [FromQuery] string? ids = null, [FromQuery] bool status = true)
    {
        HashSet<int>? idSet = null;
        if (!string.IsNullOrWhiteSpace(ids))
        {
            idSet = new HashSet<int>();
            foreach (var s in ids.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (int.TryParse(s, out var id)) idSet.Add(id);
        }

        var layoutVersion = _registry.LayoutVersion;
        var full = since <= 0 || layout != layoutVersion;

        var msg = _registry.BuildMessage(since, full, idSet);
        var resp = new LivePollResponse
        {
            Layout = layoutVersion,
            Delta = msg,
            Status = status ? LiveStatusMessage.From(_control, _writer) : null
        };
        return Ok(ApiResponse<LivePollResponse>.Ok(resp));
    }
}
