/*
 * Serves HTTP endpoints under api/config that read and change the active device configuration and
 * the storage policy, handing each call to IConfigurationService and wrapping the result in an
 * ApiResponse envelope. Any authenticated user can read, saving a configuration needs the Admin or
 * Operator role, and changing the storage policy needs Admin. Both write endpoints verify an
 * electronic signature from the current request before anything is stored. They then pass the
 * caller's id, name and remote IP to the service. Most failures come back as HTTP 200 with a
 * failed envelope; only invalid model state yields 400.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Controllers
{
    [ApiController]
    [Route("api/config")]
    [Authorize]
    public class ConfigurationController : ControllerBase
    {
        private readonly IConfigurationService _configService;
        private readonly IFeatureGate _features;
        private readonly ILogger<ConfigurationController> _logger;

        public ConfigurationController(IConfigurationService configService, IFeatureGate features, ILogger<ConfigurationController> logger)
        {
            _configService = configService;
            _features = features;
            _logger = logger;
        }

        [HttpGet]
        public async Task<ActionResult<ApiResponse<DeviceConfigDto>>> GetConfig()
        {
            var config = await _configService.GetActiveConfigAsync();
            // With no active configuration the client still gets a success envelope, holding an
            // empty DeviceConfigDto and a message, instead of an error status.
            if (config == null)
            {
                return Ok(ApiResponse<DeviceConfigDto>.Ok(new DeviceConfigDto(), "No active configuration"));
            }
            return Ok(ApiResponse<DeviceConfigDto>.Ok(config));
        }

        [HttpGet("all")]
        public async Task<ActionResult<ApiResponse<List<DeviceConfigDto>>>> GetConfigs()
        {
            var configs = await _configService.GetConfigsAsync();
            return Ok(ApiResponse<List<DeviceConfigDto>>.Ok(configs));
        }

        [HttpPut]
        [Authorize(Roles = "Admin,Operator")]
        public async Task<ActionResult<ApiResponse<DeviceConfigDto>>> SaveConfig(
            [FromBody] DeviceConfigDto dto, [FromServices] IESignatureService esign)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ApiResponse<DeviceConfigDto>.Fail("Invalid configuration data"));
            }

            // Missing claims fall back to the placeholders "UNKNOWN" and "Unknown"; the IP stays
            // null when the connection has no remote address.
            var userId = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier) ?? "UNKNOWN";
            var userName = User.Identity?.Name ?? "Unknown";
            var ip = HttpContext.Connection.RemoteIpAddress?.ToString();

            // The signature check comes after model validation and before the save, so a failed
            // signature leaves the configuration untouched and returns the verifier's error text.
            var (verified, username, error) = await esign.VerifyAsync(HttpContext);
            if (!verified)
            {
                return Ok(ApiResponse<DeviceConfigDto>.Fail(error!));
            }

            try
            {
                // Only InvalidOperationException raised by the service is turned into a failed
                // envelope carrying its message; any other exception propagates out of the action.
                var result = await _configService.SaveConfigAsync(dto, userId, userName, ip);
                return Ok(ApiResponse<DeviceConfigDto>.Ok(result, "Configuration saved"));
            }
            catch (InvalidOperationException ex)
            {
                return Ok(ApiResponse<DeviceConfigDto>.Fail(ex.Message));
            }
        }

        [HttpGet("storage")]
        public async Task<ActionResult<ApiResponse<StoragePolicyDto>>> GetStoragePolicy()
        {
            var policy = await _configService.GetStoragePolicyAsync();
            return Ok(ApiResponse<StoragePolicyDto>.Ok(policy));
        }

        [HttpPut("storage")]
        [Authorize(Roles = "Admin")]
        public async Task<ActionResult<ApiResponse<StoragePolicyDto>>> UpdateStoragePolicy(
            [FromBody] StoragePolicyDto dto, [FromServices] IESignatureService esign)
        {
            // The signature is checked before the backup folder, so an unsigned request is refused
            // even when the folder is valid.
            var (verified, username, error) = await esign.VerifyAsync(HttpContext);
            if (!verified)
            {
                return Ok(ApiResponse<StoragePolicyDto>.Fail(error!));
            }

            // Validate the backup folder so an invalid path is rejected.
            var backupFolderError = BackupService.ValidateBackupFolder(dto.BackupFolder);
            // ValidateBackupFolder returns null for an acceptable folder and otherwise the error
            // text that is sent back.
            if (backupFolderError != null)
            {
                return Ok(ApiResponse<StoragePolicyDto>.Fail(backupFolderError));
            }
            // Caller identity is collected only once both checks have passed.
            var userId = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier) ?? "UNKNOWN";
            var userName = User.Identity?.Name ?? "Unknown";
            var ip = HttpContext.Connection.RemoteIpAddress?.ToString();

            var result = await _configService.UpdateStoragePolicyAsync(dto, userId, userName, ip);
            return Ok(ApiResponse<StoragePolicyDto>.Ok(result, "Storage policy updated"));
        }
    }
}
