/*
 * Exposes the device template library over HTTP by passing each request to the injected template
 * service and wrapping the result in an ApiResponse envelope. Every action needs an authenticated
 * user, and import, delete and apply also need the Admin or Operator role. Those three calls pass
 * a UserContext built by Who() from the caller's claims and remote address. Failures from import,
 * delete and apply come back as HTTP 200 with Success false. Lookups that return null in Get and
 * FromDevice give 404 with an envelope, and in Export a bare 404.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Controllers
{
    /// <summary>
    /// Device template library. Built-in templates ship with the software;
    /// site templates are saved copies of a working device. Applying a
    /// template creates tags and alarms on a device.
    /// </summary>
    [ApiController]
    [Route("api/templates")]
    [Authorize]
    public class TemplatesController : ControllerBase
    {
        /// <summary>
        /// The only state the controller keeps, injected per request; every action goes through it.
        /// </summary>
        private readonly IDeviceTemplateService _templates;

        public TemplatesController(IDeviceTemplateService templates)
        {
            _templates = templates;
        }

        /// <summary>The template library.</summary>
        [HttpGet]
        public async Task<ActionResult<ApiResponse<List<DeviceTemplateSummary>>>> List()
            => Ok(ApiResponse<List<DeviceTemplateSummary>>.Ok(await _templates.ListAsync()));

        /// <summary>
        /// The key comes straight from the route, and a null result from the service becomes a 404
        /// that still carries a failure envelope.
        /// </summary>
        [HttpGet("{key}")]
        public async Task<ActionResult<ApiResponse<DeviceTemplateDto>>> Get(string key)
        {
            var t = await _templates.GetAsync(key);
            return t == null
                ? NotFound(ApiResponse<DeviceTemplateDto>.Fail("Template not found."))
                : Ok(ApiResponse<DeviceTemplateDto>.Ok(t));
        }

        /// <summary>Download one template as a .json file (share with another site, keep a copy).</summary>
        [HttpGet("{key}/export")]
        public async Task<IActionResult> Export(string key)
        {
            var t = await _templates.GetAsync(key);
            if (t == null) return NotFound();
            t.BuiltIn = false; // exports are always importable as-is
            // Web defaults give camelCase property names, and indentation keeps the downloaded
            // file readable.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(t, new JsonSerializerOptions(JsonSerializerDefaults.Web)
            {
                WriteIndented = true });
            // The download name comes from the template key, so key "pump-a" becomes
            // "pump-a.template.json".
            return File(bytes, "application/json", $"{t.Key}.template.json");
        }

        /// <summary>Add a site template.</summary>
        [HttpPost]
        [Authorize(Roles = "Admin,Operator")]
        public async Task<ActionResult<ApiResponse<DeviceTemplateDto>>> Import([FromBody] DeviceTemplateDto template)
        {
            // Only ArgumentException from the service is turned into a failure envelope with its
            // message. Any other exception escapes this action.
            try
            {
                var saved = await _templates.ImportAsync(template, Who());
                return Ok(ApiResponse<DeviceTemplateDto>.Ok(saved, "Template added to the library."));
            }
            catch (ArgumentException ex)
            {
                return Ok(ApiResponse<DeviceTemplateDto>.Fail(ex.Message));
            }
        }

        /// <summary>
        /// Any false result from the service gets the same built-in message and status 200, not
        /// 404.
        /// </summary>
        [HttpDelete("{key}")]
        [Authorize(Roles = "Admin,Operator")]
        public async Task<ActionResult<ApiResponse>> Delete(string key)
            => await _templates.DeleteAsync(key, Who())
                ? Ok(ApiResponse.Ok("Template deleted."))
                : Ok(ApiResponse.Fail("Only templates added on this site can be deleted (built-in templates stay)."));

        /// <summary>Turn a configured device into a site template.</summary>
        [HttpGet("from-device/{deviceId:int}")]
        public async Task<ActionResult<ApiResponse<DeviceTemplateDto>>> FromDevice(
            int deviceId, [FromQuery] string key, [FromQuery] string manufacturer, [FromQuery] string model)
        {
            // Blank or whitespace query values fall back to values built from the device id, and
            // other values are trimmed. For example, device 7 with no query gives key "device-7",
            // manufacturer "Site" and model "Device 7".
            var t = await _templates.FromDeviceAsync(deviceId,
                string.IsNullOrWhiteSpace(key) ? $"device-{deviceId}" : key.Trim(),
                string.IsNullOrWhiteSpace(manufacturer) ? "Site" : manufacturer.Trim(),
                string.IsNullOrWhiteSpace(model) ? $"Device {deviceId}" : model.Trim());
            return t == null
                ? NotFound(ApiResponse<DeviceTemplateDto>.Fail("Device not found."))
                : Ok(ApiResponse<DeviceTemplateDto>.Ok(t));
        }

        /// <summary>
        /// Apply a template to a device, creating its tags and alarms. When
        /// nothing was created, the first error is reported.
        /// </summary>
        [HttpPost("{key}/apply")]
        [Authorize(Roles = "Admin,Operator")]
        public async Task<ActionResult<ApiResponse<ApplyTemplateResult>>> Apply(string key, [FromBody] ApplyTemplateRequest req)
        {
            var res = await _templates.ApplyAsync(key, req, Who());
            // Success depends only on TagsCreated, so a run that creates alarms but no tags is
            // still a failure. The result stays in Data, and the message is the first error or a
            // fixed fallback.
            return Ok(res.TagsCreated <= 0
                ? new ApiResponse<ApplyTemplateResult>
                {
                    Success = false,
                    Data = res,
                    Message = res.Errors.FirstOrDefault() ?? "Nothing was created."
                }
                : ApiResponse<ApplyTemplateResult>.Ok(res,
                    $"{res.TagsCreated} tag(s) and {res.AlarmsCreated} alarm(s) created."));
        }

        /// <summary>
        /// The user id is read from the standard name-identifier claim URI. Missing claims fall
        /// back to "UNKNOWN" and "Unknown", and the IP may be null.
        /// </summary>
        private UserContext Who()
            => new UserContext(
                User.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier") ?? "UNKNOWN",
                User.Identity?.Name ?? "Unknown",
                HttpContext.Connection.RemoteIpAddress?.ToString(),
                null);
    }
}
