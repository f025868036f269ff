/*
 * Declares only signatures for the server's demo simulation, protocol drivers, historian,
 * licensing, scripting and service layers, plus one enum; no member here has a body. Several
 * contracts meet through shared types. IProtocolDriver and IDeviceIoService both take a
 * DeviceDefinition and a TagDefinition and return a WriteOutcome. The AlarmTransition lists that
 * IAlarmStateService.Evaluate returns are the element type accepted by
 * IAlarmService.PersistTransitionsAsync and INotificationQueue.QueueAlarmTransitions. An
 * ISimProcessModel gets its ISimIo as an argument on every call, so it reads and writes named
 * values only through that handle.
 */
namespace ModbusDatalogger.Server.Demos
{
    /// <summary>
    /// Simulated values are keyed by string and carried as doubles. Neither member reports success,
    /// so the implementation decides what Get returns for an unknown name and whether Set creates
    /// one.
    /// </summary>
    public interface ISimIo
    {
        double Get(string name);

        void Set(string name, double value);
    }

    /// <summary>
    /// Initialize takes a read-only map of saved values. Snapshot returns a Dictionary&lt;string,
    /// double&gt;, and that type implements IReadOnlyDictionary&lt;string, double&gt;, so a
    /// snapshot can be passed straight back as the saved argument of a later Initialize.
    /// </summary>
    public interface ISimProcessModel
    {
        void Initialize(ModbusDatalogger.Server.Demos.ISimIo io, System.Collections.Generic.IReadOnlyDictionary<string, double> saved);

        /// <summary>
        /// Both dt and t are doubles. The signature fixes no unit for either, so a caller and a
        /// model must agree on one.
        /// </summary>
        void Step(ModbusDatalogger.Server.Demos.ISimIo io, double dt, double t);

        /// <summary>
        /// Returns a mutable Dictionary rather than a read-only view, so the caller may change the
        /// map it receives.
        /// </summary>
        System.Collections.Generic.Dictionary<string, double> Snapshot(ModbusDatalogger.Server.Demos.ISimIo io);
    }
}
namespace ModbusDatalogger.Server.Drivers
{
    /// <summary>
    /// Browsing is kept apart from IProtocolDriver, so a driver type offers it only by implementing
    /// this interface as well.
    /// </summary>
    public interface IBrowsableDriver
    {
        /// <summary>
        /// IDeviceIoService.BrowseAsync has a parallel shape, but it starts from a DeviceDto and a
        /// protected secret string instead of a runtime DeviceDefinition.
        /// </summary>
        System.Threading.Tasks.Task<System.Collections.Generic.List<ModbusDatalogger.Contracts.BrowseNodeDto>> BrowseAsync(ModbusDatalogger.Server.Runtime.DeviceDefinition device, string nodeId, System.Threading.CancellationToken ct);
    }

    public interface IProtocolDriver
    {
        /// <summary>
        /// A read-only DeviceProtocol value that states which protocol this driver instance
        /// handles.
        /// </summary>
        ModbusDatalogger.Contracts.DeviceProtocol Protocol { get; }

        /// <summary>
        /// One call reads a whole batch of tags for a single device and returns a single
        /// DriverReadResult for that batch, not one result per tag.
        /// </summary>
        System.Threading.Tasks.Task<ModbusDatalogger.Server.Drivers.DriverReadResult> ReadAsync(ModbusDatalogger.Server.Runtime.DeviceDefinition device, System.Collections.Generic.IReadOnlyList<ModbusDatalogger.Server.Runtime.TagDefinition> tags, System.Threading.CancellationToken ct);

        /// <summary>
        /// The parameter list is identical to IDeviceIoService.WriteAsync, so that service can
        /// forward a write to a driver without reshaping it.
        /// </summary>
        System.Threading.Tasks.Task<ModbusDatalogger.Server.Drivers.WriteOutcome> WriteAsync(ModbusDatalogger.Server.Runtime.DeviceDefinition device, ModbusDatalogger.Server.Runtime.TagDefinition tag, double engineeringValue, System.Threading.CancellationToken ct);

        /// <summary>
        /// CloseAsync takes no CancellationToken, so the caller cannot cancel a close once it has
        /// started.
        /// </summary>
        System.Threading.Tasks.Task CloseAsync(ModbusDatalogger.Server.Runtime.DeviceDefinition device);
    }
}
namespace ModbusDatalogger.Server.Historian
{
    /// <summary>
    /// Enqueue is synchronous and returns a bool. A caller that ignores the result cannot tell a
    /// refused sample from an accepted one.
    /// </summary>
    public interface IHistorianWriter
    {
        /// <summary>
        /// The `in` modifier passes the sample by read-only reference, so the implementation cannot
        /// reassign the caller's variable.
        /// </summary>
        bool Enqueue(in ModbusDatalogger.Server.Historian.Sample sample);

        ModbusDatalogger.Server.Historian.HistorianWriterStats Stats { get; }
    }
}
namespace ModbusDatalogger.Server.Licensing
{
    /// <summary>
    /// Every query here is asynchronous. Invalidate is the only synchronous member, so it can be
    /// called from code that cannot await.
    /// </summary>
    public interface IFeatureGate
    {
        System.Threading.Tasks.Task<ModbusDatalogger.Licensing.ProductEdition> GetEditionAsync();

        System.Threading.Tasks.Task<bool> IsEnabledAsync(ModbusDatalogger.Licensing.Feature feature);

        /// <summary>
        /// The connection limit is a plain int, while the tag limit below is int?, so only the tag
        /// limit can be reported as having no value.
        /// </summary>
        System.Threading.Tasks.Task<int> GetMaxConnectionsAsync();

        System.Threading.Tasks.Task<int?> GetMaxTagsAsync();

        System.Threading.Tasks.Task<System.Collections.Generic.List<string>> GetEnabledFeatureNamesAsync();

        /// <summary>
        /// Returns the same LicenseEvaluation type that ILicenseService.EvaluateAsync returns.
        /// </summary>
        System.Threading.Tasks.Task<ModbusDatalogger.Server.Services.LicenseEvaluation> GetLicenseAsync();

        System.Threading.Tasks.Task<bool> IsEngineeringLockedAsync();

        void Invalidate();
    }
}
namespace ModbusDatalogger.Server.Scripting
{
    /// <summary>
    /// Members without explicit values take 0 and 1 in order, so Ui is also what
    /// default(ScriptMode) yields.
    /// </summary>
    public enum ScriptMode
    {
        Ui,
        Server,
    }
}
namespace ModbusDatalogger.Server.Services
{
    /// <summary>
    /// Each call that edits a rule, acknowledges or shelves takes the acting user's id, name and IP
    /// address as strings. The read calls and PersistTransitionsAsync take none.
    /// </summary>
    public interface IAlarmService
    {
        System.Threading.Tasks.Task<System.Collections.Generic.List<ModbusDatalogger.Server.Models.DTOs.AlarmRuleDto>> GetRulesAsync();

        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.DTOs.AlarmRuleDto> SaveRuleAsync(ModbusDatalogger.Server.Models.DTOs.AlarmRuleDto dto, string userId, string userName, string ip);

        System.Threading.Tasks.Task DeleteRuleAsync(int id, string userId, string userName, string ip);

        /// <summary>
        /// Returns AlarmRule entities, the type that IAlarmStateService.Evaluate and Restore
        /// accept, whereas GetRulesAsync returns DTOs.
        /// </summary>
        System.Threading.Tasks.Task<System.Collections.Generic.List<ModbusDatalogger.Server.Models.Entities.AlarmRule>> GetEnabledRulesAsync();

        /// <summary>
        /// Takes a list of the same type that IAlarmStateService.Evaluate and Acknowledge produce.
        /// </summary>
        System.Threading.Tasks.Task PersistTransitionsAsync(System.Collections.Generic.IReadOnlyList<AlarmTransition> transitions);

        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.DTOs.AlarmHistoryPageDto> GetHistoryAsync(ModbusDatalogger.Server.Models.DTOs.AlarmFilterDto filter);

        /// <summary>
        /// Uses the same filter type as GetHistoryAsync and returns the CSV as a byte array rather
        /// than a string.
        /// </summary>
        System.Threading.Tasks.Task<byte[]> ExportHistoryCsvAsync(ModbusDatalogger.Server.Models.DTOs.AlarmFilterDto filter);

        /// <summary>
        /// Returns only a bool, unlike IAlarmStateService.Acknowledge, which returns the
        /// AlarmTransition it creates.
        /// </summary>
        System.Threading.Tasks.Task<bool> AckAsync(int ruleId, string userId, string userName, string note, string ip);

        /// <summary>
        /// The shelve length is given as a whole number of minutes and the call returns the updated
        /// rule DTO.
        /// </summary>
        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.DTOs.AlarmRuleDto> ShelveAsync(int ruleId, int minutes, string userId, string userName, string ip);

        /// <summary>
        /// The KPI window is given as a whole number of hours, the same form that
        /// IOeeService.ComputeAsync uses.
        /// </summary>
        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.DTOs.AlarmKpiDto> GetKpiAsync(int hours);
    }

    public interface IAlarmStateService
    {
        /// <summary>
        /// Evaluate is synchronous and returns transitions rather than persisting them. The values
        /// map and the optional sampleTimes map are both keyed by string. sampleTimes defaults to
        /// null when a caller omits it.
        /// </summary>
        System.Collections.Generic.IReadOnlyList<AlarmTransition> Evaluate(System.Collections.Generic.IReadOnlyList<ModbusDatalogger.Server.Models.Entities.AlarmRule> rules, System.Collections.Generic.IReadOnlyDictionary<string, double> values, bool connected, System.DateTime now, System.Collections.Generic.IReadOnlyDictionary<string, System.DateTime> sampleTimes = default(System.Collections.Generic.IReadOnlyDictionary<string, System.DateTime>));

        /// <summary>
        /// Rebuilds in-memory state from a journal of AlarmEvent rows together with the rule set.
        /// Both arguments are IEnumerable, so each may be a lazily evaluated query.
        /// </summary>
        void Restore(System.Collections.Generic.IEnumerable<ModbusDatalogger.Server.Models.Entities.AlarmEvent> journal, System.Collections.Generic.IEnumerable<ModbusDatalogger.Server.Models.Entities.AlarmRule> rules);

        /// <summary>
        /// Synchronous, and it returns the resulting AlarmTransition, which a caller can then hand
        /// to IAlarmService.PersistTransitionsAsync.
        /// </summary>
        AlarmTransition Acknowledge(int ruleId, string userId, string userName, string note);

        System.Collections.Generic.List<ModbusDatalogger.Server.Models.DTOs.ActiveAlarmDto> GetActive();

        ModbusDatalogger.Server.Models.DTOs.AlarmSummaryDto GetSummary();

        /// <summary>
        /// Returns a HashSet, so each tag name appears at most once however many active alarms
        /// refer to it.
        /// </summary>
        System.Collections.Generic.HashSet<string> GetActiveTags();

        /// <summary>
        /// Takes rule ids as a plain IEnumerable of int, the same key type that Acknowledge uses.
        /// </summary>
        void Prune(System.Collections.Generic.IEnumerable<int> validRuleIds);
    }

    public interface IAnalyticsService
    {
        /// <summary>
        /// The start, end and both limits are nullable, so callers may omit any of them, and
        /// buckets is a plain int.
        /// </summary>
        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.DTOs.RegisterAnalyticsDto> GetRegisterAnalyticsAsync(string tag, System.DateTime? start, System.DateTime? end, double? highLimit, double? lowLimit, int buckets);
    }

    public interface IBackupService
    {
        /// <summary>
        /// Returns a named tuple. fileName comes alongside ok and message, so a caller can learn
        /// which file was written.
        /// </summary>
        System.Threading.Tasks.Task<(bool ok, string message, string fileName)> BackupNowAsync();

        System.Threading.Tasks.Task<System.Collections.Generic.List<BackupFileDto>> ListAsync();

        /// <summary>
        /// Takes a file name and returns only ok and message, with no file name in the result.
        /// </summary>
        System.Threading.Tasks.Task<(bool ok, string message)> StageRestoreAsync(string fileName);
    }

    public interface IConfigurationService
    {
        System.Threading.Tasks.Task<System.Collections.Generic.List<ModbusDatalogger.Server.Models.DTOs.DeviceConfigDto>> GetConfigsAsync();

        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.DTOs.DeviceConfigDto> GetActiveConfigAsync();

        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.DTOs.DeviceConfigDto> GetConfigByIdAsync(int id);

        /// <summary>
        /// The caller supplies the acting user's id, name and IP address as separate strings, not
        /// as a UserContext.
        /// </summary>
        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.DTOs.DeviceConfigDto> SaveConfigAsync(ModbusDatalogger.Server.Models.DTOs.DeviceConfigDto dto, string userId, string userName, string ipAddress);

        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.DTOs.StoragePolicyDto> GetStoragePolicyAsync();

        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.DTOs.StoragePolicyDto> UpdateStoragePolicyAsync(ModbusDatalogger.Server.Models.DTOs.StoragePolicyDto dto, string userId, string userName, string ipAddress);
    }

    public interface IDataRotationService
    {
        /// <summary>
        /// RotateDataAsync returns an int, while the size and vacuum calls below return long
        /// byte-sized figures.
        /// </summary>
        System.Threading.Tasks.Task<int> RotateDataAsync();

        System.Threading.Tasks.Task<long> GetDatabaseSizeBytesAsync();

        /// <summary>
        /// Retention is given as a whole number of days.
        /// </summary>
        System.Threading.Tasks.Task<int> PurgeOlderThanAsync(int retentionDays);

        System.Threading.Tasks.Task<long> VacuumAsync();
    }

    public interface IDeviceIoService
    {
        /// <summary>
        /// The secret travels as a separate protectedSecret string beside the DeviceDto, the same
        /// pairing BrowseAsync below uses.
        /// </summary>
        System.Threading.Tasks.Task<ModbusDatalogger.Contracts.DeviceTestResult> TestAsync(ModbusDatalogger.Contracts.DeviceDto device, string protectedSecret, System.Collections.Generic.List<ModbusDatalogger.Contracts.TagDto> tags, System.Threading.CancellationToken ct);

        /// <summary>
        /// The result is a nullable tuple, so a caller must check HasValue before reading Device or
        /// Tag.
        /// </summary>
        System.Threading.Tasks.Task<(ModbusDatalogger.Server.Runtime.DeviceDefinition Device, ModbusDatalogger.Server.Runtime.TagDefinition Tag)?> ResolveAsync(string tagName);

        System.Threading.Tasks.Task<ModbusDatalogger.Server.Drivers.WriteOutcome> WriteAsync(ModbusDatalogger.Server.Runtime.DeviceDefinition device, ModbusDatalogger.Server.Runtime.TagDefinition tag, double engineeringValue, System.Threading.CancellationToken ct);

        System.Threading.Tasks.Task<System.Collections.Generic.List<ModbusDatalogger.Contracts.BrowseNodeDto>> BrowseAsync(ModbusDatalogger.Contracts.DeviceDto device, string protectedSecret, string nodeId, System.Threading.CancellationToken ct);

        /// <summary>
        /// Synchronous, and it returns a string rather than a bool for a single tag and value.
        /// </summary>
        string CheckWriteAllowed(ModbusDatalogger.Server.Runtime.TagDefinition tag, double value);
    }

    /// <summary>
    /// Mutating calls take a UserContext and return ServiceResult or
    /// ServiceResult&lt;DeviceDto&gt;. The read calls return plain DTOs.
    /// </summary>
    public interface IDeviceService
    {
        System.Threading.Tasks.Task<ModbusDatalogger.Contracts.DeviceListDto> ListAsync();

        System.Threading.Tasks.Task<ModbusDatalogger.Contracts.DeviceDto> GetAsync(int id);

        System.Threading.Tasks.Task<ModbusDatalogger.Server.Services.ServiceResult<ModbusDatalogger.Contracts.DeviceDto>> CreateAsync(ModbusDatalogger.Contracts.DeviceDto dto, ModbusDatalogger.Server.Services.UserContext user);

        System.Threading.Tasks.Task<ModbusDatalogger.Server.Services.ServiceResult<ModbusDatalogger.Contracts.DeviceDto>> UpdateAsync(ModbusDatalogger.Contracts.DeviceDto dto, ModbusDatalogger.Server.Services.UserContext user);

        System.Threading.Tasks.Task<ModbusDatalogger.Contracts.DeviceDeleteImpactDto> GetDeleteImpactAsync(int id);

        System.Threading.Tasks.Task<ModbusDatalogger.Server.Services.ServiceResult> DeleteAsync(int id, ModbusDatalogger.Server.Services.UserContext user);

        System.Threading.Tasks.Task<ModbusDatalogger.Server.Services.ServiceResult<ModbusDatalogger.Contracts.DeviceDto>> CloneAsync(int id, ModbusDatalogger.Contracts.CloneDeviceRequest req, ModbusDatalogger.Server.Services.UserContext user);

        System.Threading.Tasks.Task<ModbusDatalogger.Server.Services.ServiceResult> SetEnabledAsync(int id, bool enabled, ModbusDatalogger.Server.Services.UserContext user);

        System.Threading.Tasks.Task<ModbusDatalogger.Contracts.DeviceExportDto> ExportAsync(int id);

        System.Threading.Tasks.Task<ModbusDatalogger.Server.Services.ServiceResult<ModbusDatalogger.Contracts.DeviceDto>> ImportAsync(ModbusDatalogger.Contracts.DeviceImportRequest req, ModbusDatalogger.Server.Services.UserContext user);

        System.Threading.Tasks.Task<ModbusDatalogger.Contracts.LicenseUsageDto> GetUsageAsync();

        System.Threading.Tasks.Task<ModbusDatalogger.Contracts.DeviceDiagnosticsDto> GetDiagnosticsAsync(int id);

        /// <summary>
        /// Takes a device id and an incoming string. Its argument shape parallels
        /// ISecretProtector.Merge, which takes an incoming value and the current stored one.
        /// </summary>
        System.Threading.Tasks.Task<string> ResolveSecretAsync(int id, string incoming);
    }

    /// <summary>
    /// Templates are addressed by a string key rather than a numeric id.
    /// </summary>
    public interface IDeviceTemplateService
    {
        System.Threading.Tasks.Task<System.Collections.Generic.List<ModbusDatalogger.Contracts.DeviceTemplateSummary>> ListAsync();

        System.Threading.Tasks.Task<ModbusDatalogger.Contracts.DeviceTemplateDto> GetAsync(string key);

        System.Threading.Tasks.Task<ModbusDatalogger.Contracts.DeviceTemplateDto> ImportAsync(ModbusDatalogger.Contracts.DeviceTemplateDto template, ModbusDatalogger.Server.Services.UserContext user);

        System.Threading.Tasks.Task<bool> DeleteAsync(string key, ModbusDatalogger.Server.Services.UserContext user);

        /// <summary>
        /// Builds a template from an existing device, given as an int id, with the key,
        /// manufacturer and model supplied by the caller.
        /// </summary>
        System.Threading.Tasks.Task<ModbusDatalogger.Contracts.DeviceTemplateDto> FromDeviceAsync(int deviceId, string key, string manufacturer, string model);

        System.Threading.Tasks.Task<ModbusDatalogger.Contracts.ApplyTemplateResult> ApplyAsync(string key, ModbusDatalogger.Contracts.ApplyTemplateRequest req, ModbusDatalogger.Server.Services.UserContext user);
    }

    public interface IDiagnosticsService
    {
        /// <summary>
        /// The level is a free string, not an enum. message and detail both default to null when a
        /// caller omits them.
        /// </summary>
        System.Threading.Tasks.Task LogAsync(string level, string source, string evt, string message = default(string), string detail = default(string));

        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.DTOs.DiagnosticLogPageDto> GetLogsAsync(ModbusDatalogger.Server.Models.DTOs.DiagnosticFilterDto filter);

        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.DTOs.SystemInfoDto> GetSystemInfoAsync();
    }

    public interface IESignatureService
    {
        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.Entities.SecuritySettings> GetSettingsAsync();

        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.Entities.SecuritySettings> SaveSettingsAsync(bool requireESignature, string userId, string userName, string ip);

        /// <summary>
        /// Works from the HttpContext alone and returns a tuple of ok, a signer id and a message.
        /// </summary>
        System.Threading.Tasks.Task<(bool ok, string signerId, string message)> VerifyAsync(Microsoft.AspNetCore.Http.HttpContext context);

        /// <summary>
        /// Returns the ElectronicSignature row in the tuple. The final bool named always is part of
        /// the signature, and its effect is set by the implementation.
        /// </summary>
        System.Threading.Tasks.Task<(bool ok, ModbusDatalogger.Server.Models.Entities.ElectronicSignature signRow, string message)> SignAsync(Microsoft.AspNetCore.Http.HttpContext context, string recordType, string recordId, string meaning, string recordHash, bool always);

        System.Threading.Tasks.Task<(bool ok, string message)> VerifySignerAsync(Microsoft.AspNetCore.Http.HttpContext context);
    }

    public interface IHistorianQueryService
    {
        /// <summary>
        /// maxPoints is a single int for the whole request and is passed together with the list of
        /// tags.
        /// </summary>
        System.Threading.Tasks.Task<System.Collections.Generic.List<TrendSeriesDto>> GetTrendAsync(System.Collections.Generic.IReadOnlyList<string> tags, System.DateTime fromUtc, System.DateTime toUtc, int maxPoints);
    }

    public interface IHmiService
    {
        System.Threading.Tasks.Task<System.Collections.Generic.List<ModbusDatalogger.Server.Models.DTOs.HmiScreenSummaryDto>> GetScreensAsync();

        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.DTOs.HmiScreenDto> GetScreenAsync(int id);

        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.DTOs.HmiScreenDto> GetHomeScreenAsync();

        /// <summary>
        /// savedBy defaults to the literal "System" when a caller omits it.
        /// </summary>
        System.Threading.Tasks.Task<ModbusDatalogger.Server.Services.ServiceResult<ModbusDatalogger.Server.Models.DTOs.HmiScreenDto>> SaveScreenAsync(ModbusDatalogger.Server.Models.DTOs.HmiScreenDto dto, string savedBy = "System");

        System.Threading.Tasks.Task DeleteScreenAsync(int id);
    }

    public interface IIdentityPolicyService
    {
        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.Entities.IdentitySettings> GetSettingsAsync();

        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.DTOs.IdentitySettingsDto> GetSettingsDtoAsync();

        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.DTOs.IdentitySettingsDto> SaveSettingsAsync(ModbusDatalogger.Server.Models.DTOs.IdentitySettingsDto dto, UserContext user);

        /// <summary>
        /// Synchronous and decided from the HttpContext alone, while MfaRequiredAsync takes both
        /// the user and the context.
        /// </summary>
        bool IsRemote(Microsoft.AspNetCore.Http.HttpContext http);

        System.Threading.Tasks.Task<bool> MfaRequiredAsync(ModbusDatalogger.Server.Models.Entities.ApplicationUser user, Microsoft.AspNetCore.Http.HttpContext http);
    }

    public interface ILdapAuthenticator
    {
        /// <summary>
        /// The CancellationToken is optional and defaults to one that never cancels.
        /// </summary>
        System.Threading.Tasks.Task<LdapAuthResult> AuthenticateAsync(string userName, string password, ModbusDatalogger.Server.Models.Entities.IdentitySettings settings, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken));
    }

    public interface ILicenseService
    {
        System.Threading.Tasks.Task EnsureInitializedAsync();

        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.DTOs.LicenseStatusDto> GetStatusAsync();

        System.Threading.Tasks.Task<bool> IsOperationalAsync();

        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.DTOs.LicenseStatusDto> ActivateAsync(string licenseKey, string userId, string userName, string ipAddress);

        /// <summary>
        /// The only synchronous member. It checks a key string and returns a LicenseCheck without
        /// activating it.
        /// </summary>
        ModbusDatalogger.Licensing.LicenseCheck CheckKey(string licenseKey);

        System.Threading.Tasks.Task<ModbusDatalogger.Licensing.LicenseEntitlement> GetEntitlementAsync();

        System.Threading.Tasks.Task<LicenseEvaluation> EvaluateAsync();

        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.DTOs.LicenseTransferRequestDto> CreateTransferRequestAsync(string requestedBy, string reason);
    }

    public interface INotificationQueue
    {
        /// <summary>
        /// Queuing is synchronous, and the transitions are read back through the two ChannelReader
        /// properties below.
        /// </summary>
        void QueueAlarmTransitions(System.Collections.Generic.IReadOnlyList<AlarmTransition> transitions);

        /// <summary>
        /// With a ChannelReader, each item is handed to only one read. Consumers that share one
        /// reader therefore split the items between them rather than each seeing all of them.
        /// </summary>
        System.Threading.Channels.ChannelReader<AlarmTransition> Reader { get; }

        System.Threading.Channels.ChannelReader<AlarmTransition> EscalationReader { get; }
    }

    public interface INotificationService
    {
        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.Entities.NotificationSettings> GetSettingsAsync();

        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.Entities.NotificationSettings> SaveSettingsAsync(ModbusDatalogger.Server.Models.Entities.NotificationSettings settings, string userId, string userName, string ip);

        System.Threading.Tasks.Task<(bool ok, string message)> SendTestAsync(string channel);

        /// <summary>
        /// Every parameter after subject and body defaults to null. A caller can send a plain
        /// email, or add a recipient override and an attachment with its name and MIME type.
        /// </summary>
        System.Threading.Tasks.Task SendEmailAsync(string subject, string body, string recipientsOverride = null, byte[] attachment = null, string attachmentName = null, string attachmentMime = null);

        System.Threading.Tasks.Task DeliverAsync(AlarmTransition t, ModbusDatalogger.Server.Models.Entities.NotificationSettings s);

        System.Threading.Tasks.Task<(bool Ok, string Qr, string Message)> GetWhatsAppQrAsync();

        System.Threading.Tasks.Task<ModbusDatalogger.Server.Workers.WhatsAppStatusResult> GetWhatsAppStatusAsync();

        System.Threading.Tasks.Task<bool> LogoutWhatsAppAsync();

        /// <summary>
        /// Returns ok and error as a tuple instead of throwing for a failed send, and the
        /// CancellationToken defaults to none.
        /// </summary>
        System.Threading.Tasks.Task<(bool ok, string error)> SendToAsync(string channel, ModbusDatalogger.Server.Models.Entities.NotifyContact contact, ModbusDatalogger.Server.Services.Escalation.AlarmMessage msg, ModbusDatalogger.Server.Models.Entities.NotificationSettings s, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken));
    }

    public interface IOeeService
    {
        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.Entities.OeeSettings> GetSettingsAsync();

        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.Entities.OeeSettings> SaveSettingsAsync(ModbusDatalogger.Server.Models.Entities.OeeSettings settings, string userId, string userName, string ip);

        System.Threading.Tasks.Task<OeeStatusDto> ComputeAsync(int hours);

        /// <summary>
        /// idealRateOverride defaults to null, so a caller passes a value only to override the
        /// ideal rate used.
        /// </summary>
        System.Threading.Tasks.Task<OeeStatusDto> ComputeRangeAsync(System.DateTime fromUtc, System.DateTime toUtc, double? idealRateOverride = default);
    }

    public interface IPollingControlService
    {
        bool IsPolling { get; }

        bool IsConnected { get; }

        string StatusMessage { get; }

        System.DateTime? LastPollTime { get; }

        /// <summary>
        /// Exposes a mutable ConcurrentDictionary keyed by int, so any holder of the service can
        /// add or replace entries, not only read them.
        /// </summary>
        System.Collections.Concurrent.ConcurrentDictionary<int, ModbusDatalogger.Server.Models.DTOs.ConnectionStatusDto> Connections { get; }

        void RequestRestart();

        void RequestStop();

        /// <summary>
        /// Hands out a CancellationToken that the caller can watch, alongside the RequestRestart
        /// and RequestStop calls above.
        /// </summary>
        System.Threading.CancellationToken GetRestartToken();

        void RequestDeviceRestart(int deviceId);

        /// <summary>
        /// Takes the same int device id that RequestDeviceRestart takes and answers with a bool.
        /// </summary>
        bool TakeDeviceRestart(int deviceId);
    }

    public interface IProcessReportService
    {
        System.Threading.Tasks.Task<System.Collections.Generic.List<ModbusDatalogger.Server.Models.DTOs.ProcessReportInfoDto>> ListAsync();

        /// <summary>
        /// The CancellationToken defaults to none, and the report is picked by a string key from
        /// the entries that ListAsync returns.
        /// </summary>
        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.DTOs.ProcessReportDto> BuildAsync(string key, System.DateTime fromUtc, System.DateTime toUtc, string generatedBy, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken));
    }

    public interface IProjectService
    {
        /// <summary>
        /// includeSecrets is a flag the caller sets, so a bundle may be exported with or without
        /// secret values.
        /// </summary>
        System.Threading.Tasks.Task<ProjectBundleDto> ExportAsync(bool includeSecrets, string userName);

        /// <summary>
        /// The connection limit is passed in by the caller rather than read by the service, and the
        /// acting user's id, name and IP address come with it.
        /// </summary>
        System.Threading.Tasks.Task<ProjectImportResultDto> ImportAsync(ProjectImportRequest request, int maxActiveConnections, string userId, string userName, string ip);

        /// <summary>
        /// Exposes the serializer options, so other code can read or write bundles with the same
        /// JSON settings.
        /// </summary>
        System.Text.Json.JsonSerializerOptions JsonOptions { get; }
    }

    public interface IReportSchedulerService
    {
        System.Threading.Tasks.Task<System.Collections.Generic.List<ModbusDatalogger.Server.Models.Entities.ReportSchedule>> GetSchedulesAsync();

        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.Entities.ReportSchedule> SaveScheduleAsync(ModbusDatalogger.Server.Models.Entities.ReportSchedule schedule, string userId, string userName, string ip);

        System.Threading.Tasks.Task DeleteScheduleAsync(int id, string userId, string userName, string ip);

        /// <summary>
        /// Synchronous, and it takes a local time value named nowLocal rather than UTC, unlike the
        /// UTC ranges used elsewhere here.
        /// </summary>
        bool IsDue(ModbusDatalogger.Server.Models.Entities.ReportSchedule s, System.DateTime nowLocal);

        System.Threading.Tasks.Task<(bool ok, string message)> RunAsync(int scheduleId);
    }

    public interface IReportService
    {
        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.DTOs.ReportDataDto> GetReportDataAsync(ModbusDatalogger.Server.Models.DTOs.ReportFilterDto filter);

        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.DTOs.ReportPivotDto> GetReportPivotAsync(ModbusDatalogger.Server.Models.DTOs.ReportFilterDto filter);

        System.Threading.Tasks.Task<byte[]> GenerateExcelAsync(ModbusDatalogger.Server.Models.DTOs.ReportFilterDto filter);

        System.Threading.Tasks.Task<byte[]> GeneratePdfAsync(ModbusDatalogger.Server.Models.DTOs.ReportFilterDto filter);

        /// <summary>
        /// connectionId defaults to null when a caller omits it.
        /// </summary>
        System.Threading.Tasks.Task<System.Collections.Generic.List<string>> GetAvailableTagsAsync(int? connectionId = default);

        System.Threading.Tasks.Task<System.Collections.Generic.List<ModbusDatalogger.Server.Models.DTOs.ReportConnectionDto>> GetConnectionsAsync();
    }

    public interface IReportSettingsService
    {
        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.DTOs.ReportSettingsDto> GetAsync();

        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.DTOs.ReportSettingsDto> SaveAsync(ModbusDatalogger.Server.Models.DTOs.ReportSettingsDto dto, string userId, string userName, string ipAddress);
    }

    /// <summary>
    /// All four members are synchronous and map strings to strings. Merge takes the incoming value
    /// and the currently stored one.
    /// </summary>
    public interface ISecretProtector
    {
        string Protect(string plaintext);

        string Unprotect(string stored);

        string MaskOf(string stored);

        string Merge(string incoming, string currentStored);
    }

    /// <summary>
    /// Every member is synchronous and returns a SimulatorStatusDto, so each control call also
    /// reports the simulator state.
    /// </summary>
    public interface ISimulatorService
    {
        ModbusDatalogger.Server.Models.DTOs.SimulatorStatusDto GetStatus();

        ModbusDatalogger.Server.Models.DTOs.SimulatorStatusDto Start(int port, int unitId);

        ModbusDatalogger.Server.Models.DTOs.SimulatorStatusDto Stop();

        ModbusDatalogger.Server.Models.DTOs.SimulatorStatusDto SetSignals(System.Collections.Generic.List<ModbusDatalogger.Server.Models.DTOs.SimSignalDto> signals);

        ModbusDatalogger.Server.Models.DTOs.SimulatorStatusDto LoadScenario(string scenario, System.Collections.Generic.List<ModbusDatalogger.Server.Models.DTOs.SimSignalDto> signals);

        ModbusDatalogger.Server.Models.DTOs.SimulatorStatusDto LoadDemoSignals();

        /// <summary>
        /// The manual flag and value are set per signal name in one call.
        /// </summary>
        ModbusDatalogger.Server.Models.DTOs.SimulatorStatusDto SetManual(string name, bool manual, double value);
    }

    public interface ITagService
    {
        System.Threading.Tasks.Task<ModbusDatalogger.Contracts.TagPageDto> QueryAsync(ModbusDatalogger.Contracts.TagQuery q);

        System.Threading.Tasks.Task<ModbusDatalogger.Contracts.TagDto> GetAsync(int id);

        System.Threading.Tasks.Task<ModbusDatalogger.Contracts.TagDto> GetByNameAsync(string name);

        System.Threading.Tasks.Task<ModbusDatalogger.Contracts.TagBulkResult> BulkAsync(ModbusDatalogger.Contracts.TagBulkRequest req, UserContext user);

        System.Threading.Tasks.Task<ModbusDatalogger.Contracts.TagCatalogDto> GetCatalogAsync();

        System.Threading.Tasks.Task<System.Collections.Generic.List<ModbusDatalogger.Contracts.TagReferenceDto>> GetReferencesAsync(int id);

        System.Threading.Tasks.Task<System.Collections.Generic.List<ModbusDatalogger.Contracts.TagGroupDto>> GetGroupsAsync(int deviceId);

        System.Threading.Tasks.Task<ServiceResult<ModbusDatalogger.Contracts.TagGroupDto>> SaveGroupAsync(ModbusDatalogger.Contracts.TagGroupDto g, UserContext user);

        System.Threading.Tasks.Task<ServiceResult> DeleteGroupAsync(int id, UserContext user);

        System.Threading.Tasks.Task<string> ExportCsvAsync(int? deviceId);

        System.Threading.Tasks.Task<ModbusDatalogger.Contracts.TagBulkResult> ImportCsvAsync(ModbusDatalogger.Contracts.CsvImportRequest req, UserContext user);

        /// <summary>
        /// Returns an int count, which can be compared with the int? limit from
        /// IFeatureGate.GetMaxTagsAsync.
        /// </summary>
        System.Threading.Tasks.Task<int> CountLicensedTagsAsync();
    }

    public interface ITagWriteService
    {
        /// <summary>
        /// The CancellationToken is required and comes before the optional configId, which defaults
        /// to null.
        /// </summary>
        System.Threading.Tasks.Task<ModbusDatalogger.Server.Models.DTOs.HmiWriteResult> WriteAsync(string tagName, double value, WriteActor actor, string source, System.Threading.CancellationToken ct, int? configId = null);
    }

    public interface IWebPushService
    {
        System.Threading.Tasks.Task<string> GetPublicKeyAsync();

        System.Threading.Tasks.Task SubscribeAsync(PushSubscribeRequest req, string userId, string userName, string userAgent);

        System.Threading.Tasks.Task UnsubscribeAsync(string endpoint, string userId);

        System.Threading.Tasks.Task<System.Collections.Generic.List<PushSubscriptionInfoDto>> GetSubscriptionsAsync();

        System.Threading.Tasks.Task<bool> HasSubscriptionsAsync();

        /// <summary>
        /// Returns counts of sent and failed deliveries rather than throwing per failure.
        /// onlyUserId defaults to null.
        /// </summary>
        System.Threading.Tasks.Task<(int sent, int failed)> SendAsync(string title, string body, string priority, string url, string tag, string onlyUserId = null);
    }
}
