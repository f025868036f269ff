/*
 * Offers device endpoints under api/device for probing a Modbus TCP connection, redeploying, and
 * reading runtime status. TestConnection builds a throwaway Modbus TCP device and a run of
 * holding-register tags from the request, runs IDeviceIoService.TestAsync on them, and writes an
 * audit entry before and after. Deploy asks the polling control service to restart and records
 * that in the audit log. GetStatus combines the first enabled device from the database, the
 * historian's row count, the polling control state and a snapshot of the tag registry into one
 * DeviceStatusDto.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Runtime;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class DeviceController : ControllerBase
    {
        private readonly IDeviceIoService _io;
        private readonly IPollingControlService _pollingControl;
        private readonly IAuditLogService _audit;
        private readonly Microsoft.EntityFrameworkCore.IDbContextFactory<ModbusDatalogger.Server.Data.AppDbContext> _dbFactory;
        private readonly ILogger<DeviceController> _logger;

        public DeviceController(IDeviceIoService io, IPollingControlService pollingControl,
            IAuditLogService audit, Microsoft.EntityFrameworkCore.IDbContextFactory<ModbusDatalogger.Server.Data.AppDbContext> dbFactory,
            ILogger<DeviceController> logger)
        {
            _io = io;
            _pollingControl = pollingControl;
            _audit = audit;
            _dbFactory = dbFactory;
            _logger = logger;
        }

        [ModbusDatalogger.Server.Licensing.RuntimeOperation]
        [HttpPost("test-connection")]
        [Authorize(Roles = "Admin,Operator")]
        public async Task<ActionResult<ApiResponse<TestConnectionResult>>> TestConnection([FromBody] TestConnectionRequest request)
        {
            var userId = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier) ?? "UNKNOWN";
            var userName = User.Identity?.Name ?? "Unknown";
            var ip = HttpContext.Connection.RemoteIpAddress?.ToString();

            // This first audit entry is written before any network traffic, so the attempt is
            // recorded even if the probe later throws.
            await _audit.LogAsync(userId, userName, "Test Connection Initiated", "Connection", "ModbusDevice",
                $"{request.IpAddress}:{request.Port}", null, null, ip);

            // The probe device and its tags are built here and handed only to TestAsync below.
            var probe = new DeviceDto
            {
                Name = "Connection test",
                Protocol = DeviceProtocol.ModbusTcp,
                DefaultScanRateMs = 1000,
                Settings = new ModbusTcpSettings
                {
                    Host = request.IpAddress,
                    Port = request.Port,
                    UnitId = (int)request.UnitIdentifier
                }
            };

            // The register count is kept between 1 and 20: a request for 0 becomes 1, 50 becomes
            // 20, and 5 stays 5.
            var registerCount = Math.Clamp(request.TestRegisterCount, 1, 20);
            // Only "LittleEndian", in any letter case, selects DCBA; any other value, null
            // included, gives ABCD.
            var order = string.Equals(request.Endianness, "LittleEndian", StringComparison.OrdinalIgnoreCase)
                ? ByteOrder.DCBA : ByteOrder.ABCD;

            // The tags cover consecutive addresses from TestRegisterAddress, all read as Int16:
            // address 100 with count 3 gives "HR 100", "HR 101" and "HR 102".
            var probeTags = Enumerable.Range(0, registerCount).Select(i => new TagDto
            {
                Name = $"HR {request.TestRegisterAddress + i}",
                RegisterType = RegisterType.HoldingRegister,
                Address = request.TestRegisterAddress + i,
                DataType = TagDataType.Int16,
                ByteOrder = order
            }).ToList();

            // RequestAborted is passed so that a client disconnect cancels the probe.
            var testResult = await _io.TestAsync(probe, "", probeTags, HttpContext.RequestAborted);

            // SampleValue joins the raw readings with commas and shows "?" for a null reading, for
            // example "12, ?, 7".
            var result = new TestConnectionResult
            {
                ModbusConnected = testResult.Success,
                DatabaseWriteOk = true,
                ElapsedMs = testResult.ElapsedMs,
                ModbusError = testResult.Success ? null : testResult.Message,
                SampleValue = string.Join(", ", testResult.Values.Select(v => v.Raw?.ToString() ?? "?")),
                Message = testResult.Success ? "All checks passed" : testResult.Message
            };

            // The outcome entry carries the Modbus error text when there is one, and otherwise the
            // database error.
            await _audit.LogAsync(userId, userName,
                result.Success ? "Test Connection Succeeded" : "Test Connection Failed",
                "Connection", "ModbusDevice", $"{request.IpAddress}:{request.Port}",
                null, result.Message, ip, result.ModbusError ?? result.DatabaseError);

            // The reply is always a success envelope; whether the probe worked is reported inside
            // the TestConnectionResult.
            return Ok(ApiResponse<TestConnectionResult>.Ok(result));
        }


        [HttpPost("deploy")]
        [Authorize(Roles = "Admin,Operator")]
        public async Task<ActionResult<ApiResponse>> Deploy()
        {
            var userId = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier) ?? "UNKNOWN";
            var userName = User.Identity?.Name ?? "Unknown";
            var ip = HttpContext.Connection.RemoteIpAddress?.ToString();

            // RequestRestart is a plain synchronous call, and the reply says polling is restarting
            // rather than that the restart has finished.
            _pollingControl.RequestRestart();

            await _audit.LogAsync(userId, userName, "Configuration Deployed: Polling Restarted",
                "Config", null, null, null, null, ip, "Polling loop restarted with current active configuration");

            return Ok(ApiResponse.Ok("Configuration deployed. Polling restarting..."));
        }

        [HttpGet("status")]
        public async Task<ActionResult<ApiResponse<DeviceStatusDto>>> GetStatus()
        {
            // Each request gets its own context from the factory, and the context is disposed when
            // the action ends.
            await using var db = await _dbFactory.CreateDbContextAsync();
            // The historian and the TagRegistry are resolved from the request's services here
            // rather than through the constructor.
            var historian = HttpContext.RequestServices.GetRequiredService<ModbusDatalogger.Server.Historian.IHistorianWriter>();
            var totalRecords = historian.Stats.TotalRows;

            // The reported device is the enabled one with the lowest Id; with no enabled device,
            // every device-derived field below is null.
            var device = await db.Devices.AsNoTracking().OrderBy(x => x.Id)
                .FirstOrDefaultAsync(x => x.IsEnabled);
            // Settings of any other type than ModbusTcpSettings give null here, so IpAddress and
            // Port come out null.
            var dev = device?.GetSettings() as ModbusDatalogger.Contracts.ModbusTcpSettings;

            // Connections are sorted by ConfigId so their order stays the same from one call to
            // the next.
            var connections = _pollingControl.Connections.Values
                .OrderBy(c => c.ConfigId).ToList();

            var status = new DeviceStatusDto
            {
                IsPolling = _pollingControl.IsPolling,
                IsConnected = _pollingControl.IsConnected,
                StatusMessage = _pollingControl.StatusMessage,
                LastPollTime = _pollingControl.LastPollTime,
                PollIntervalMs = device?.DefaultScanRateMs,
                DeviceName = device?.Name,
                IpAddress = dev?.Host,
                Port = dev?.Port,
                TotalRecordsLogged = totalRecords,
                LiveData = HttpContext.RequestServices.GetRequiredService<TagRegistry>().Snapshot(includeSystem: true),
                Connections = connections
            };

            return Ok(ApiResponse<DeviceStatusDto>.Ok(status));
        }
    }
}
