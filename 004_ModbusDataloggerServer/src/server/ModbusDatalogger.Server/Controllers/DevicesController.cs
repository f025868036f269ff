/*
 * Serves the HTTP endpoints under api/devices for reading, editing, testing, exporting, importing
 * and browsing devices and their tag groups, and every caller must be authenticated. Read actions
 * pass straight to IDeviceService and wrap its result in ApiResponse, answering 404 when the
 * service returns null. Create, update, delete, clone, enable, disable, import and the group
 * changes first run the e-signature check and stop with 403 if it fails. When the check passes,
 * the verified user goes through UserContext into the service call, and ToResult maps the outcome
 * to a response. Connection tests and browsing resolve the device secret before handing the device
 * to the I/O service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Controllers;

[ApiController]
[Route("api/devices")]
[Authorize]
public class DevicesController : ControllerBase
{
    /// <summary>
    /// Injected services: device persistence and queries, live device I/O, e-signature
    /// verification, and runtime polling control.
    /// </summary>
    private readonly IDeviceService _devices;
    private readonly IDeviceIoService _io;
    private readonly IESignatureService _esign;
    private readonly IPollingControlService _control;

    public DevicesController(IDeviceService devices, IDeviceIoService io, IESignatureService esign, IPollingControlService control)
    { _devices = devices; _io = io; _esign = esign; _control = control; }

    [HttpGet]
    public async Task<ActionResult<ApiResponse<DeviceListDto>>> List()
        => Ok(ApiResponse<DeviceListDto>.Ok(await _devices.ListAsync()));

    [HttpGet("{id:int}")]
    public async Task<ActionResult<ApiResponse<DeviceDto>>> Get(int id)
    {
        var d = await _devices.GetAsync(id);
        // A null from the service means no device has that id, so this returns 404 with a failed
        // ApiResponse instead of an empty success.
        return d == null ? NotFound(ApiResponse<DeviceDto>.Fail("Device not found.")) : Ok(ApiResponse<DeviceDto>.Ok(d));
    }

    [HttpPost]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult> Create([FromBody] DeviceDto dto)
    {
        // The signature check runs before anything is persisted. On failure, the service's error
        // text is returned with 403, and the user from a passing check is recorded as the actor.
        var (ok, user, err) = await _esign.VerifyAsync(HttpContext);
        if (!ok) return StatusCode(StatusCodes.Status403Forbidden, ApiResponse.Fail(err!));
        return this.ToResult(await _devices.CreateAsync(dto, this.UserContext(user)));
    }

    [HttpPut("{id:int}")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult> Update(int id, [FromBody] DeviceDto dto)
    {
        var (ok, user, err) = await _esign.VerifyAsync(HttpContext);
        if (!ok) return StatusCode(StatusCodes.Status403Forbidden, ApiResponse.Fail(err!));
        // The route id overwrites any Id sent in the body, so the URL alone decides which device
        // is updated.
        dto.Id = id;
        return this.ToResult(await _devices.UpdateAsync(dto, this.UserContext(user)));
    }

    [HttpGet("{id:int}/delete-impact")]
    public async Task<ActionResult<ApiResponse<DeviceDeleteImpactDto>>> DeleteImpact(int id)
    {
        // This is a read-only lookup: unlike Delete, it needs no role and no signature, only an
        // authenticated caller.
        var result = await _devices.GetDeleteImpactAsync(id);
        return result == null
            ? NotFound(ApiResponse<DeviceDeleteImpactDto>.Fail("Device not found."))
            : Ok(ApiResponse<DeviceDeleteImpactDto>.Ok(result));
    }

    [HttpDelete("{id:int}")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult> Delete(int id)
    {
        // Delete is limited to the Admin role, which is narrower than the Admin,Operator rule on
        // the other changes, and it still requires a signature.
        var (ok, user, err) = await _esign.VerifyAsync(HttpContext);
        if (!ok) return StatusCode(StatusCodes.Status403Forbidden, ApiResponse.Fail(err!));
        return this.ToResult(await _devices.DeleteAsync(id, this.UserContext(user)));
    }

    [HttpPost("{id:int}/clone")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult> Clone(int id, [FromBody] CloneDeviceRequest req)
    {
        var (ok, user, err) = await _esign.VerifyAsync(HttpContext);
        if (!ok) return StatusCode(StatusCodes.Status403Forbidden, ApiResponse.Fail(err!));
        return this.ToResult(await _devices.CloneAsync(id, req, this.UserContext(user)));
    }

    [HttpPost("{id:int}/enable")]
    [Authorize(Roles = "Admin,Operator")]
    public Task<ActionResult> Enable(int id) => SetEnabled(id, true);

    [HttpPost("{id:int}/disable")]
    [Authorize(Roles = "Admin,Operator")]
    public Task<ActionResult> Disable(int id) => SetEnabled(id, false);

    /// <summary>
    /// Enable and Disable share this path, so both toggles go through the same signature check and
    /// the same service call, differing only in the flag.
    /// </summary>
    private async Task<ActionResult> SetEnabled(int id, bool enabled)
    {
        var (ok, user, err) = await _esign.VerifyAsync(HttpContext);
        if (!ok) return StatusCode(StatusCodes.Status403Forbidden, ApiResponse.Fail(err!));
        return this.ToResult(await _devices.SetEnabledAsync(id, enabled, this.UserContext(user)));
    }

    [HttpPost("{id:int}/restart")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult> Restart(int id)
    {
        // Restart checks only that the device exists and needs no signature. The response is sent
        // as soon as the request is handed to the polling control service.
        if (await _devices.GetAsync(id) == null)
            return NotFound(ApiResponse.Fail("Device not found."));
        _control.RequestDeviceRestart(id);
        return Ok(ApiResponse.Ok("Device restarting"));
    }

    /// <summary>Test a device's connection/parameters with tag-access validation (does not persist).</summary>
    [HttpPost("test")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse<DeviceTestResult>>> Test([FromBody] DeviceTestRequest req, CancellationToken ct)
    {
        // Both the device id and any password typed into the form go to the device service, which
        // decides which secret to use. Nothing from this test is saved.
        var secret = await _devices.ResolveSecretAsync(req.Device.Id, req.Device.Password);
        // A missing Tags list becomes an empty one, so TestAsync never receives null for the tags
        // to validate.
        var result = await _io.TestAsync(req.Device, secret, req.Tags ?? new(), ct);
        return Ok(ApiResponse<DeviceTestResult>.Ok(result, result.Message));
    }

    /// <summary>Test a saved device (by id), without submitting the form.</summary>
    [HttpPost("{id:int}/test")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse<DeviceTestResult>>> TestSaved(int id, CancellationToken ct)
    {
        var device = await _devices.GetAsync(id);
        if (device == null) return NotFound(ApiResponse<DeviceTestResult>.Fail("Device not found."));
        // No password is passed, so the secret can come only from what the device service holds
        // for this id, and the empty tag list means no tags are validated.
        var secret = await _devices.ResolveSecretAsync(id, null);
        var result = await _io.TestAsync(device, secret, new(), ct);
        return Ok(ApiResponse<DeviceTestResult>.Ok(result, result.Message));
    }

    /// <summary>Runtime diagnostics for one connector (works for disabled/offline devices).</summary>
    [HttpGet("{id:int}/diagnostics")]
    public async Task<ActionResult<ApiResponse<DeviceDiagnosticsDto>>> Diagnostics(int id)
    {
        var d = await _devices.GetDiagnosticsAsync(id);
        return d == null ? NotFound(ApiResponse<DeviceDiagnosticsDto>.Fail("Device not found.")) : Ok(ApiResponse<DeviceDiagnosticsDto>.Ok(d));
    }

    /// <summary>Export a device + its configuration (secret excluded) as JSON.</summary>
    [HttpGet("{id:int}/export")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse<DeviceExportDto>>> Export(int id)
    {
        var d = await _devices.ExportAsync(id);
        return d == null ? NotFound(ApiResponse<DeviceExportDto>.Fail("Device not found.")) : Ok(ApiResponse<DeviceExportDto>.Ok(d));
    }

    /// <summary>Import a previously exported configuration as a new, disabled device.</summary>
    [HttpPost("import")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult> Import([FromBody] DeviceImportRequest req)
    {
        var (ok, user, err) = await _esign.VerifyAsync(HttpContext);
        if (!ok) return StatusCode(StatusCodes.Status403Forbidden, ApiResponse.Fail(err!));
        return this.ToResult(await _devices.ImportAsync(req, this.UserContext(user)));
    }

    /// <summary>Browse a device's address space for one-click tag import.</summary>
    [HttpPost("browse")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse<List<BrowseNodeDto>>>> Browse([FromBody] BrowseRequest req, CancellationToken ct)
    {
        // Failures other than cancellation are reported as 200 with a failed ApiResponse that
        // carries the exception message. Cancellation is rethrown so an aborted request is not
        // shown as a browse error.
        try
        {
            var secret = await _devices.ResolveSecretAsync(req.Device.Id, req.Device.Password);
            var nodes = await _io.BrowseAsync(req.Device, secret, req.NodeId, ct);
            return Ok(ApiResponse<List<BrowseNodeDto>>.Ok(nodes));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Ok(ApiResponse<List<BrowseNodeDto>>.Fail("Browse failed: " + ex.Message));
        }
    }

    [HttpGet("serial-ports")]
    public ActionResult<ApiResponse<List<string>>> SerialPorts()
    {
        List<string> ports;
        try
        {
            // Duplicate names are removed and the rest are sorted without regard to case, so
            // ["COM3", "com1", "COM3"] becomes ["com1", "COM3"].
            ports = System.IO.Ports.SerialPort.GetPortNames().Distinct().OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch
        {
            // Any exception from the port query gives an empty list, so this endpoint always
            // answers 200.
            ports = new List<string>();
        }
        return Ok(ApiResponse<List<string>>.Ok(ports));
    }

    [HttpGet("usage")]
    public async Task<ActionResult<ApiResponse<LicenseUsageDto>>> Usage()
        => Ok(ApiResponse<LicenseUsageDto>.Ok(await _devices.GetUsageAsync()));

    // Tag groups
    [HttpGet("{id:int}/groups")]
    public async Task<ActionResult<ApiResponse<List<TagGroupDto>>>> Groups(int id, [FromServices] ITagService tags)
        => Ok(ApiResponse<List<TagGroupDto>>.Ok(await tags.GetGroupsAsync(id)));

    [HttpPost("{id:int}/groups")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult> SaveGroup(int id, [FromBody] TagGroupDto g, [FromServices] ITagService tags)
    {
        var (ok, user, err) = await _esign.VerifyAsync(HttpContext);
        if (!ok) return StatusCode(StatusCodes.Status403Forbidden, ApiResponse.Fail(err!));
        // The route id overwrites the DeviceId in the body, so a group is always saved under the
        // device named in the URL.
        g.DeviceId = id;
        return this.ToResult(await tags.SaveGroupAsync(g, this.UserContext(user)));
    }

    /// <summary>
    /// The group is addressed by its own id alone, so this route does not check which device the
    /// group belongs to.
    /// </summary>
    [HttpDelete("groups/{groupId:int}")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult> DeleteGroup(int groupId, [FromServices] ITagService tags)
    {
        var (ok, user, err) = await _esign.VerifyAsync(HttpContext);
        if (!ok) return StatusCode(StatusCodes.Status403Forbidden, ApiResponse.Fail(err!));
        return this.ToResult(await tags.DeleteGroupAsync(groupId, this.UserContext(user)));
    }
}
