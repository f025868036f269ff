/*
 * Wraps one injected HttpClient as a typed front end to the server's REST endpoints, with one
 * method per call grouped by feature area. Most methods send a request on a relative path, with a
 * body serialized through JsonOpts, and pass the response to Deserialize. Deserialize reads
 * success and error bodies alike into the declared envelope type, and it falls back to a fresh
 * empty instance rather than throwing when the body is blank or unreadable. Newer groups go
 * through SendAsync, GetJson, PutJson, Delete or PostSigned, which build requests the same way;
 * SendAsync also turns HttpRequestException into an empty result. Electronic-signature credentials
 * are attached as request headers by AddESign, while file downloads return raw bytes from
 * GetByteArrayAsync and therefore still throw on error statuses.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace ModbusDatalogger.Client.Services;

// Typed API client.
public class ApiClient
{
    /// <summary>
    /// Shared by every call. Every path below is relative, so HttpClient rejects requests unless
    /// this client has a BaseAddress. The instance is never disposed here, so its lifetime belongs
    /// to whoever created it.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// One options instance serves both directions: request bodies are written in camelCase with
    /// null members left out, and responses are read ignoring property-name case. Because nulls are
    /// omitted, an optional argument passed as null disappears from the body instead of being sent
    /// as null. Keeping the instance static lets the serializer reuse the type metadata it caches
    /// per options instance.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Stores the HttpClient as given; it sets no headers or base address and sends nothing until a
    /// method is called.
    /// </summary>
    public ApiClient(HttpClient http) { _http = http; }

    // ===== Auth & users =====
    public async Task<ApiResponse<UserInfo>?> LoginAsync(string userName, string password)
        => await Deserialize<ApiResponse<UserInfo>>(await _http.PostAsJsonAsync("api/auth/login", new { userName, password }, JsonOpts));

    /// <summary>
    /// Posts with null content, so the server receives an empty POST. The reply is read through
    /// Deserialize like every other envelope.
    /// </summary>
    public async Task<ApiResponse?> LogoutAsync()
        => await Deserialize<ApiResponse>(await _http.PostAsync("api/auth/logout", null));

    /// <summary>
    /// Relies on whatever session state the HttpClient already carries. On an error status,
    /// Deserialize still tries to read that error body as the same envelope type.
    /// </summary>
    public async Task<ApiResponse<UserInfo>?> GetMeAsync()
        => await Deserialize<ApiResponse<UserInfo>>(await _http.GetAsync("api/auth/me"));

    /// <summary>
    /// Anonymous members keep their names under the camelCase policy, so the body has exactly
    /// currentPassword and newPassword fields.
    /// </summary>
    public async Task<ApiResponse?> ChangePasswordAsync(string currentPassword, string newPassword)
        => await Deserialize<ApiResponse>(await _http.PostAsJsonAsync("api/auth/change-password", new { currentPassword, newPassword }, JsonOpts));

    /// <summary>
    /// Same path as CreateUserAsync but sent as a GET; the whole list comes back in one envelope
    /// with no paging.
    /// </summary>
    public async Task<ApiResponse<List<UserInfo>>?> GetUsersAsync()
        => await Deserialize<ApiResponse<List<UserInfo>>>(await _http.GetAsync("api/auth/users"));

    /// <summary>
    /// Posts the request object to the users collection; the created user arrives in the envelope's
    /// data.
    /// </summary>
    public async Task<ApiResponse<UserInfo>?> CreateUserAsync(CreateUserRequest req)
        => await Deserialize<ApiResponse<UserInfo>>(await _http.PostAsJsonAsync("api/auth/users", req, JsonOpts));

    /// <summary>
    /// The id is concatenated into the path as given, so it must already be a valid path segment.
    /// The reply envelope is non-generic and carries no data.
    /// </summary>
    public async Task<ApiResponse?> UpdateUserAsync(string id, UpdateUserRequest req)
        => await Deserialize<ApiResponse>(await _http.PutAsJsonAsync("api/auth/users/" + id, req, JsonOpts));

    // ===== Configuration & device =====
    public async Task<ApiResponse<DeviceConfig>?> GetConfigAsync()
        => await Deserialize<ApiResponse<DeviceConfig>>(await _http.GetAsync("api/config"));

    /// <summary>
    /// Returns every stored configuration, whereas GetConfigAsync reads a single one from
    /// api/config.
    /// </summary>
    public async Task<ApiResponse<List<DeviceConfig>>?> GetConfigsAsync()
        => await Deserialize<ApiResponse<List<DeviceConfig>>>(await _http.GetAsync("api/config/all"));

    /// <summary>
    /// Built as an explicit HttpRequestMessage rather than with PutAsJsonAsync, because the
    /// signature headers must go on this one request and not on the shared client.
    /// </summary>
    public async Task<ApiResponse<DeviceConfig>?> UpdateConfigAsync(DeviceConfig config, string? eSignPassword = null, string? eSignReason = null)
    {
        // Serialized through the static DeviceConfig type with JsonOpts. The using keeps the
        // request and its content alive until the response has been read.
        using var req = new HttpRequestMessage(HttpMethod.Put, "api/config") { Content = JsonContent.Create(config, options: JsonOpts) };
        // Headers are added only for non-empty values, so a call without a signature sends a plain
        // PUT.
        AddESign(req, eSignPassword, eSignReason);
        // This is HttpClient.SendAsync, not this class's private SendAsync, so transport
        // exceptions reach the caller.
        return await Deserialize<ApiResponse<DeviceConfig>>(await _http.SendAsync(req));
    }

    /// <summary>
    /// Read counterpart of UpdateStoragePolicyAsync, using the direct pattern with no signature.
    /// </summary>
    public async Task<ApiResponse<StoragePolicy>?> GetStoragePolicyAsync()
        => await Deserialize<ApiResponse<StoragePolicy>>(await _http.GetAsync("api/config/storage"));

    /// <summary>
    /// Goes through the private SendAsync, so a connection failure yields an empty ApiResponse
    /// instead of an exception. The optional ESign supplies both signature headers.
    /// </summary>
    public Task<ApiResponse?> UpdateStoragePolicyAsync(StoragePolicy policy, ESign? sign = null) =>
        SendAsync<ApiResponse>(HttpMethod.Put, "api/config/storage", policy, sign);

    /// <summary>
    /// Posts the request body and returns the test outcome in the envelope's data.
    /// </summary>
    public async Task<ApiResponse<TestConnectionResult>?> TestConnectionAsync(TestConnectionRequest req)
        => await Deserialize<ApiResponse<TestConnectionResult>>(await _http.PostAsJsonAsync("api/device/test-connection", req, JsonOpts));

    /// <summary>
    /// Bodiless POST whose reply is read as the non-generic envelope.
    /// </summary>
    public async Task<ApiResponse?> DeployAsync()
        => await Deserialize<ApiResponse>(await _http.PostAsync("api/device/deploy", null));

    /// <summary>
    /// Plain GET of the device status envelope.
    /// </summary>
    public async Task<ApiResponse<DeviceStatus>?> GetDeviceStatusAsync()
        => await Deserialize<ApiResponse<DeviceStatus>>(await _http.GetAsync("api/device/status"));

    /// <summary>
    /// Both longs are written into the query as plain integers; for example, since 120 and layout 3
    /// produce api/live?since=120&amp;layout=3.
    /// </summary>
    public async Task<ApiResponse<LivePollResponse>?> GetLiveAsync(long since, long layout)
        => await Deserialize<ApiResponse<LivePollResponse>>(await _http.GetAsync($"api/live?since={since}&layout={layout}"));

    // ===== Reports =====
    public async Task<ApiResponse<ReportData>?> GetReportDataAsync(ReportFilter filter)
    {
        // Shared with the pivot, Excel and PDF calls, so all four encode the same filter
        // identically.
        var qs = BuildReportQueryString(filter);
        return await Deserialize<ApiResponse<ReportData>>(await _http.GetAsync("api/reports/data?" + qs));
    }

    public async Task<ApiResponse<ReportPivot>?> GetReportPivotAsync(ReportFilter filter)
    {
        // Same query as GetReportDataAsync; only the endpoint and the result shape differ.
        var qs = BuildReportQueryString(filter);
        return await Deserialize<ApiResponse<ReportPivot>>(await _http.GetAsync("api/reports/pivot?" + qs));
    }

    public async Task<ApiResponse<List<string>>?> GetReportTagsAsync(int? connectionId = null)
    {
        // A null connectionId drops the query entirely, while 5 gives
        // api/reports/tags?connectionId=5.
        var url = connectionId.HasValue ? $"api/reports/tags?connectionId={connectionId.Value}" : "api/reports/tags";
        return await Deserialize<ApiResponse<List<string>>>(await _http.GetAsync(url));
    }

    /// <summary>
    /// Plain GET returning the list of report connections.
    /// </summary>
    public async Task<ApiResponse<List<ReportConnection>>?> GetReportConnectionsAsync()
        => await Deserialize<ApiResponse<List<ReportConnection>>>(await _http.GetAsync("api/reports/connections"));

    /// <summary>
    /// Read counterpart of SaveReportSettingsAsync.
    /// </summary>
    public async Task<ApiResponse<ReportSettings>?> GetReportSettingsAsync()
        => await Deserialize<ApiResponse<ReportSettings>>(await _http.GetAsync("api/reports/settings"));

    /// <summary>
    /// The PUT returns the settings as the server stored them, in the same envelope shape as the
    /// GET.
    /// </summary>
    public async Task<ApiResponse<ReportSettings>?> SaveReportSettingsAsync(ReportSettings settings)
        => await Deserialize<ApiResponse<ReportSettings>>(await _http.PutAsJsonAsync("api/reports/settings", settings, JsonOpts));

    /// <summary>
    /// Returns raw file bytes instead of an envelope.
    /// </summary>
    public async Task<byte[]> DownloadExcelAsync(ReportFilter filter)
    {
        var qs = BuildReportQueryString(filter);
        // GetByteArrayAsync throws HttpRequestException on a non-success status. Unlike the
        // envelope methods, an error here surfaces as an exception the caller has to catch.
        return await _http.GetByteArrayAsync("api/reports/excel?" + qs);
    }

    public async Task<byte[]> DownloadPdfAsync(ReportFilter filter)
    {
        var qs = BuildReportQueryString(filter);
        // Same query and error behaviour as DownloadExcelAsync; only the endpoint differs.
        return await _http.GetByteArrayAsync("api/reports/pdf?" + qs);
    }

    // ===== Audit log =====
    public async Task<ApiResponse<AuditLogPage>?> GetAuditLogsAsync(AuditLogFilter filter)
    {
        // Collects key=value pairs, adding each optional filter only when it has a value, and then
        // joins them with &.
        var qs = new List<string>();
        // The round-trip o format keeps fractional seconds and the kind marker. EscapeDataString
        // encodes colons and any plus sign so the timestamp stays a single query value.
        if (filter.StartDate.HasValue) qs.Add("startDate=" + Uri.EscapeDataString(filter.StartDate.Value.ToString("o")));
        if (filter.EndDate.HasValue) qs.Add("endDate=" + Uri.EscapeDataString(filter.EndDate.Value.ToString("o")));
        // A string filter is skipped when it is null or empty, so an unset text field produces no
        // filter at all.
        if (!string.IsNullOrEmpty(filter.UserId)) qs.Add("userId=" + Uri.EscapeDataString(filter.UserId));
        if (!string.IsNullOrEmpty(filter.Category)) qs.Add("category=" + Uri.EscapeDataString(filter.Category));
        if (!string.IsNullOrEmpty(filter.Action)) qs.Add("action=" + Uri.EscapeDataString(filter.Action));
        // Paging is always sent, whatever its value. For example, UserId u 1 with Page 2 and
        // PageSize 50 gives userId=u%201&page=2&pageSize=50.
        qs.Add($"page={filter.Page}");
        qs.Add($"pageSize={filter.PageSize}");
        var query = string.Join("&", qs);
        return await Deserialize<ApiResponse<AuditLogPage>>(await _http.GetAsync("api/audit-logs?" + query));
    }

    /// <summary>
    /// Fetches one entry by its numeric id, placed directly in the path.
    /// </summary>
    public async Task<ApiResponse<AuditLogItem>?> GetAuditLogAsync(long id)
        => await Deserialize<ApiResponse<AuditLogItem>>(await _http.GetAsync($"api/audit-logs/{id}"));

    // ===== HMI screens & 3D scenes =====
    public async Task<ApiResponse<List<HmiScreenSummary>>?> GetHmiScreensAsync()
        => await Deserialize<ApiResponse<List<HmiScreenSummary>>>(await _http.GetAsync("api/hmi/screens"));

    /// <summary>
    /// The numeric id goes straight into the path.
    /// </summary>
    public async Task<ApiResponse<HmiScreen>?> GetHmiScreenAsync(int id)
        => await Deserialize<ApiResponse<HmiScreen>>(await _http.GetAsync($"api/hmi/screens/{id}"));

    /// <summary>
    /// Uses a fixed home segment instead of an id, but returns the same HmiScreen shape as
    /// GetHmiScreenAsync.
    /// </summary>
    public async Task<ApiResponse<HmiScreen>?> GetHmiHomeAsync()
        => await Deserialize<ApiResponse<HmiScreen>>(await _http.GetAsync("api/hmi/screens/home"));

    /// <summary>
    /// A single PUT serves both new and existing screens, and the saved screen is returned.
    /// </summary>
    public async Task<ApiResponse<HmiScreen>?> SaveHmiScreenAsync(HmiScreen screen)
        => await Deserialize<ApiResponse<HmiScreen>>(await _http.PutAsJsonAsync("api/hmi/screens", screen, JsonOpts));

    /// <summary>
    /// The reply is read as the non-generic envelope; even a failing status yields an object rather
    /// than null.
    /// </summary>
    public async Task<ApiResponse?> DeleteHmiScreenAsync(int id)
        => await Deserialize<ApiResponse>(await _http.DeleteAsync($"api/hmi/screens/{id}"));

    /// <summary>
    /// Lists summaries only; the full document is loaded with GetScene3dAsync.
    /// </summary>
    public async Task<ApiResponse<List<Scene3dSummary>>?> GetScenes3dAsync()
        => await Deserialize<ApiResponse<List<Scene3dSummary>>>(await _http.GetAsync("api/scada3d/scenes"));

    /// <summary>
    /// The id goes into the path, and the full scene document comes back in data.
    /// </summary>
    public async Task<ApiResponse<Scene3dDoc>?> GetScene3dAsync(int id)
        => await Deserialize<ApiResponse<Scene3dDoc>>(await _http.GetAsync($"api/scada3d/scenes/{id}"));

    /// <summary>
    /// Saves through the same single-PUT pattern as SaveHmiScreenAsync.
    /// </summary>
    public async Task<ApiResponse<Scene3dDoc>?> SaveScene3dAsync(Scene3dDoc scene)
        => await Deserialize<ApiResponse<Scene3dDoc>>(await _http.PutAsJsonAsync("api/scada3d/scenes", scene, JsonOpts));

    /// <summary>
    /// DELETE by id, read as the non-generic envelope.
    /// </summary>
    public async Task<ApiResponse?> DeleteScene3dAsync(int id)
        => await Deserialize<ApiResponse>(await _http.DeleteAsync($"api/scada3d/scenes/{id}"));

    /// <summary>
    /// Writes one value to a tag. The signature arguments are optional and become headers only when
    /// non-empty.
    /// </summary>
    public async Task<ApiResponse<HmiWriteResult>?> HmiWriteAsync(string tag, double value, string? eSignPassword = null, string? eSignReason = null)
    {
        // The body has exactly two members, tag and value, and the double is written as a JSON
        // number.
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/hmi/write") { Content = JsonContent.Create(new { tag, value }, options: JsonOpts) };
        AddESign(req, eSignPassword, eSignReason);
        // HttpClient.SendAsync is called directly, so transport errors are not caught here.
        return await Deserialize<ApiResponse<HmiWriteResult>>(await _http.SendAsync(req));
    }

    // Electronic signature travels in request headers.
    private static void AddESign(HttpRequestMessage req, string? password, string? reason)
    {
        // TryAddWithoutValidation skips header syntax checks and its boolean result is ignored, so
        // a header it refuses is dropped without notice. The password is carried as a plain header
        // value.
        if (!string.IsNullOrEmpty(password)) req.Headers.TryAddWithoutValidation("X-ESign-Password", password);
        // The reason is handled independently of the password, so either header can be sent on its
        // own.
        if (!string.IsNullOrEmpty(reason)) req.Headers.TryAddWithoutValidation("X-ESign-Reason", reason);
    }

    // ===== Security =====
    public async Task<ApiResponse<SecuritySettings>?> GetSecuritySettingsAsync()
        => await Deserialize<ApiResponse<SecuritySettings>>(await _http.GetAsync("api/security/settings"));

    /// <summary>
    /// Saves the settings and returns the version the server stored.
    /// </summary>
    public async Task<ApiResponse<SecuritySettings>?> SaveSecuritySettingsAsync(SecuritySettings s)
        => await Deserialize<ApiResponse<SecuritySettings>>(await _http.PutAsJsonAsync("api/security/settings", s, JsonOpts));

    // ===== Alarms =====
    public async Task<ApiResponse<AlarmSummary>?> GetAlarmSummaryAsync()
        => await Deserialize<ApiResponse<AlarmSummary>>(await _http.GetAsync("api/alarms/summary"));

    /// <summary>
    /// Returns every active alarm in a single list.
    /// </summary>
    public async Task<ApiResponse<List<ActiveAlarm>>?> GetActiveAlarmsAsync()
        => await Deserialize<ApiResponse<List<ActiveAlarm>>>(await _http.GetAsync("api/alarms/active"));

    /// <summary>
    /// When note is null, JsonOpts omits it and the body is just an empty JSON object.
    /// </summary>
    public async Task<ApiResponse?> AckAlarmAsync(int ruleId, string? note = null)
        => await Deserialize<ApiResponse>(await _http.PostAsJsonAsync($"api/alarms/{ruleId}/ack", new { note }, JsonOpts));

    /// <summary>
    /// Minutes travel in the JSON body, not the query, and the updated rule comes back.
    /// </summary>
    public async Task<ApiResponse<AlarmRule>?> ShelveAlarmAsync(int ruleId, int minutes)
        => await Deserialize<ApiResponse<AlarmRule>>(await _http.PostAsJsonAsync($"api/alarms/rules/{ruleId}/shelve", new { minutes }, JsonOpts));

    /// <summary>
    /// The window defaults to 24 and is sent as the hours query value.
    /// </summary>
    public async Task<ApiResponse<AlarmKpi>?> GetAlarmKpiAsync(int hours = 24)
        => await Deserialize<ApiResponse<AlarmKpi>>(await _http.GetAsync($"api/alarms/kpi?hours={hours}"));

    /// <summary>
    /// Read counterpart of SaveAlarmRuleAsync.
    /// </summary>
    public async Task<ApiResponse<List<AlarmRule>>?> GetAlarmRulesAsync()
        => await Deserialize<ApiResponse<List<AlarmRule>>>(await _http.GetAsync("api/alarms/rules"));

    /// <summary>
    /// A single PUT handles both create and update.
    /// </summary>
    public async Task<ApiResponse<AlarmRule>?> SaveAlarmRuleAsync(AlarmRule rule)
        => await Deserialize<ApiResponse<AlarmRule>>(await _http.PutAsJsonAsync("api/alarms/rules", rule, JsonOpts));

    /// <summary>
    /// DELETE by rule id.
    /// </summary>
    public async Task<ApiResponse?> DeleteAlarmRuleAsync(int id)
        => await Deserialize<ApiResponse>(await _http.DeleteAsync($"api/alarms/rules/{id}"));

    public async Task<ApiResponse<AlarmHistoryPage>?> GetAlarmHistoryAsync(AlarmFilter filter)
    {
        // Follows the audit-log pattern: optional filters first, then page and pageSize, which are
        // always appended last.
        var qs = new List<string>();
        if (filter.StartDate.HasValue) qs.Add("startDate=" + Uri.EscapeDataString(filter.StartDate.Value.ToString("o")));
        if (filter.EndDate.HasValue) qs.Add("endDate=" + Uri.EscapeDataString(filter.EndDate.Value.ToString("o")));
        if (!string.IsNullOrEmpty(filter.Priority)) qs.Add("priority=" + filter.Priority);
        // The tag is escaped, so spaces or ampersands in its name stay inside one value.
        if (!string.IsNullOrEmpty(filter.Tag)) qs.Add("tag=" + Uri.EscapeDataString(filter.Tag));
        if (!string.IsNullOrEmpty(filter.Transition)) qs.Add("transition=" + filter.Transition);
        qs.Add($"page={filter.Page}");
        qs.Add($"pageSize={filter.PageSize}");
        return await Deserialize<ApiResponse<AlarmHistoryPage>>(await _http.GetAsync("api/alarms/history?" + string.Join("&", qs)));
    }

    /// <summary>
    /// Exports the history as raw CSV bytes.
    /// </summary>
    public async Task<byte[]> DownloadAlarmHistoryCsvAsync(AlarmFilter filter)
    {
        // Only the date bounds and priority are taken from the filter, and no paging is sent. When
        // nothing is set, the URL ends in a bare question mark.
        var qs = new List<string>();
        if (filter.StartDate.HasValue) qs.Add("startDate=" + Uri.EscapeDataString(filter.StartDate.Value.ToString("o")));
        if (filter.EndDate.HasValue) qs.Add("endDate=" + Uri.EscapeDataString(filter.EndDate.Value.ToString("o")));
        if (!string.IsNullOrEmpty(filter.Priority)) qs.Add("priority=" + filter.Priority);
        // Throws on an error status, like the other byte downloads.
        return await _http.GetByteArrayAsync("api/alarms/history/export?" + string.Join("&", qs));
    }

    // ===== Simulator =====
    public async Task<ApiResponse<SimulatorStatus>?> GetSimulatorStatusAsync()
        => await Deserialize<ApiResponse<SimulatorStatus>>(await _http.GetAsync("api/simulator/status"));

    /// <summary>
    /// Port and unitId go in the JSON body as numbers.
    /// </summary>
    public async Task<ApiResponse<SimulatorStatus>?> StartSimulatorAsync(int port, int unitId)
        => await Deserialize<ApiResponse<SimulatorStatus>>(await _http.PostAsJsonAsync("api/simulator/start", new { port, unitId }, JsonOpts));

    /// <summary>
    /// Bodiless POST that returns the simulator status afterwards.
    /// </summary>
    public async Task<ApiResponse<SimulatorStatus>?> StopSimulatorAsync()
        => await Deserialize<ApiResponse<SimulatorStatus>>(await _http.PostAsync("api/simulator/stop", null));

    /// <summary>
    /// The list is wrapped as the signals member of an object rather than sent as a bare array.
    /// </summary>
    public async Task<ApiResponse<SimulatorStatus>?> SetSimulatorSignalsAsync(List<SimSignal> signals)
        => await Deserialize<ApiResponse<SimulatorStatus>>(await _http.PutAsJsonAsync("api/simulator/signals", new { signals }, JsonOpts));

    /// <summary>
    /// Bodiless POST that returns the resulting simulator status.
    /// </summary>
    public async Task<ApiResponse<SimulatorStatus>?> LoadSimulatorDemoAsync()
        => await Deserialize<ApiResponse<SimulatorStatus>>(await _http.PostAsync("api/simulator/demo", null));

    /// <summary>
    /// The body always contains all three members, name, manual and value, because none of them is
    /// nullable.
    /// </summary>
    public async Task<ApiResponse<SimulatorStatus>?> SetSimulatorManualAsync(string name, bool manual, double value)
        => await Deserialize<ApiResponse<SimulatorStatus>>(await _http.PostAsJsonAsync("api/simulator/manual", new { name, manual, value }, JsonOpts));

    /// <summary>
    /// Returns a DeviceConfig, unlike the other simulator calls, which return simulator status.
    /// </summary>
    public async Task<ApiResponse<DeviceConfig>?> ProvisionSimulatorConfigAsync()
        => await Deserialize<ApiResponse<DeviceConfig>>(await _http.PostAsync("api/simulator/provision-config", null));

    /// <summary>
    /// Bodiless POST, like LoadSimulatorDemoAsync, on its own demo path.
    /// </summary>
    public async Task<ApiResponse<SimulatorStatus>?> ProvisionCipDemoAsync()
        => await Deserialize<ApiResponse<SimulatorStatus>>(await _http.PostAsync("api/simulator/demo/cip", null));

    /// <summary>
    /// Same pattern as ProvisionCipDemoAsync, on a different demo path.
    /// </summary>
    public async Task<ApiResponse<SimulatorStatus>?> ProvisionWaterTreatmentDemoAsync()
        => await Deserialize<ApiResponse<SimulatorStatus>>(await _http.PostAsync("api/simulator/demo/wtp", null));

    // ===== Notifications =====
    public async Task<ApiResponse<NotificationSettings>?> GetNotificationSettingsAsync()
        => await Deserialize<ApiResponse<NotificationSettings>>(await _http.GetAsync("api/notifications/settings"));

    /// <summary>
    /// Saves and returns the stored notification settings.
    /// </summary>
    public async Task<ApiResponse<NotificationSettings>?> SaveNotificationSettingsAsync(NotificationSettings s)
        => await Deserialize<ApiResponse<NotificationSettings>>(await _http.PutAsJsonAsync("api/notifications/settings", s, JsonOpts));

    /// <summary>
    /// The channel string is appended as given, as the final path segment.
    /// </summary>
    public async Task<ApiResponse?> SendTestNotificationAsync(string channel)
        => await Deserialize<ApiResponse>(await _http.PostAsync("api/notifications/test/" + channel, null));

    /// <summary>
    /// Plain GET of the QR DTO.
    /// </summary>
    public async Task<ApiResponse<WhatsAppQrDto>?> GetWhatsAppQrAsync()
        => await Deserialize<ApiResponse<WhatsAppQrDto>>(await _http.GetAsync("api/notifications/whatsapp/qr"));

    /// <summary>
    /// Plain GET of the status DTO.
    /// </summary>
    public async Task<ApiResponse<WhatsAppStatusDto>?> GetWhatsAppStatusAsync()
        => await Deserialize<ApiResponse<WhatsAppStatusDto>>(await _http.GetAsync("api/notifications/whatsapp/status"));

    /// <summary>
    /// Bodiless POST read as the non-generic envelope.
    /// </summary>
    public async Task<ApiResponse?> LogoutWhatsAppAsync()
        => await Deserialize<ApiResponse>(await _http.PostAsync("api/notifications/whatsapp/logout", null));

    // ===== Report schedules =====
    public async Task<ApiResponse<List<ReportSchedule>>?> GetReportSchedulesAsync()
        => await Deserialize<ApiResponse<List<ReportSchedule>>>(await _http.GetAsync("api/reports/schedules"));

    /// <summary>
    /// One PUT handles both new and existing schedules.
    /// </summary>
    public async Task<ApiResponse<ReportSchedule>?> SaveReportScheduleAsync(ReportSchedule s)
        => await Deserialize<ApiResponse<ReportSchedule>>(await _http.PutAsJsonAsync("api/reports/schedules", s, JsonOpts));

    /// <summary>
    /// DELETE by schedule id.
    /// </summary>
    public async Task<ApiResponse?> DeleteReportScheduleAsync(int id)
        => await Deserialize<ApiResponse>(await _http.DeleteAsync($"api/reports/schedules/{id}"));

    /// <summary>
    /// Bodiless POST to the schedule's run endpoint; only the non-generic envelope comes back.
    /// </summary>
    public async Task<ApiResponse?> RunReportScheduleAsync(int id)
        => await Deserialize<ApiResponse>(await _http.PostAsync($"api/reports/schedules/{id}/run", null));

    // ===== MQTT =====
    public async Task<ApiResponse<MqttSettings>?> GetMqttSettingsAsync()
        => await Deserialize<ApiResponse<MqttSettings>>(await _http.GetAsync("api/integrations/mqtt"));

    /// <summary>
    /// PUT returning the stored settings.
    /// </summary>
    public async Task<ApiResponse<MqttSettings>?> SaveMqttSettingsAsync(MqttSettings s)
        => await Deserialize<ApiResponse<MqttSettings>>(await _http.PutAsJsonAsync("api/integrations/mqtt", s, JsonOpts));

    /// <summary>
    /// Plain GET of the status envelope.
    /// </summary>
    public async Task<ApiResponse<MqttStatus>?> GetMqttStatusAsync()
        => await Deserialize<ApiResponse<MqttStatus>>(await _http.GetAsync("api/integrations/mqtt/status"));

    /// <summary>
    /// Bodiless POST read as the non-generic envelope.
    /// </summary>
    public async Task<ApiResponse?> TestMqttAsync()
        => await Deserialize<ApiResponse>(await _http.PostAsync("api/integrations/mqtt/test", null));

    // ===== API keys =====
    public async Task<ApiResponse<List<ApiKeyInfo>>?> GetApiKeysAsync()
        => await Deserialize<ApiResponse<List<ApiKeyInfo>>>(await _http.GetAsync("api/apikeys"));

    /// <summary>
    /// The body carries name and role, and the reply is typed CreatedApiKey rather than ApiKeyInfo.
    /// </summary>
    public async Task<ApiResponse<CreatedApiKey>?> CreateApiKeyAsync(string name, string role)
        => await Deserialize<ApiResponse<CreatedApiKey>>(await _http.PostAsJsonAsync("api/apikeys", new { name, role }, JsonOpts));

    /// <summary>
    /// DELETE by key id.
    /// </summary>
    public async Task<ApiResponse?> DeleteApiKeyAsync(int id)
        => await Deserialize<ApiResponse>(await _http.DeleteAsync($"api/apikeys/{id}"));

    // ===== OEE =====
    public async Task<ApiResponse<OeeSettings>?> GetOeeSettingsAsync()
        => await Deserialize<ApiResponse<OeeSettings>>(await _http.GetAsync("api/oee/settings"));

    /// <summary>
    /// PUT returning the stored settings.
    /// </summary>
    public async Task<ApiResponse<OeeSettings>?> SaveOeeSettingsAsync(OeeSettings s)
        => await Deserialize<ApiResponse<OeeSettings>>(await _http.PutAsJsonAsync("api/oee/settings", s, JsonOpts));

    /// <summary>
    /// The window defaults to 8 and is sent as the hours query value.
    /// </summary>
    public async Task<ApiResponse<OeeStatus>?> GetOeeStatusAsync(int hours = 8)
        => await Deserialize<ApiResponse<OeeStatus>>(await _http.GetAsync($"api/oee/status?hours={hours}"));

    // ===== Analytics =====
    public async Task<ApiResponse<RegisterAnalytics>?> GetRegisterAnalyticsAsync(string tag, DateTime? start, DateTime? end, double? highLimit, double? lowLimit, int buckets = 20)
    {
        // tag and buckets always lead the query: the tag is escaped, and buckets defaults to 20.
        var qs = new List<string> { "tag=" + Uri.EscapeDataString(tag), $"buckets={buckets}" };
        // Optional bounds use the round-trip o format and are escaped, as in the other filters.
        if (start.HasValue) qs.Add("startDate=" + Uri.EscapeDataString(start.Value.ToString("o")));
        if (end.HasValue) qs.Add("endDate=" + Uri.EscapeDataString(end.Value.ToString("o")));
        // InvariantCulture always writes a period as the decimal separator, so 1.5 stays 1.5 even
        // where the current culture would write 1,5.
        if (highLimit.HasValue) qs.Add("highLimit=" + highLimit.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (lowLimit.HasValue) qs.Add("lowLimit=" + lowLimit.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return await Deserialize<ApiResponse<RegisterAnalytics>>(await _http.GetAsync("api/analytics/register?" + string.Join("&", qs)));
    }

    // ===== Diagnostics =====
    public async Task<ApiResponse<DiagnosticPage>?> GetDiagnosticsAsync(DiagnosticFilter filter)
    {
        // Same pattern as the audit and alarm queries: optional filters, then paging always.
        var qs = new List<string>();
        if (filter.StartDate.HasValue) qs.Add("startDate=" + Uri.EscapeDataString(filter.StartDate.Value.ToString("o")));
        if (filter.EndDate.HasValue) qs.Add("endDate=" + Uri.EscapeDataString(filter.EndDate.Value.ToString("o")));
        // Level and source are escaped and skipped when null or empty.
        if (!string.IsNullOrEmpty(filter.Level)) qs.Add("level=" + Uri.EscapeDataString(filter.Level));
        if (!string.IsNullOrEmpty(filter.Source)) qs.Add("source=" + Uri.EscapeDataString(filter.Source));
        qs.Add($"page={filter.Page}");
        qs.Add($"pageSize={filter.PageSize}");
        return await Deserialize<ApiResponse<DiagnosticPage>>(await _http.GetAsync("api/diagnostics?" + string.Join("&", qs)));
    }

    /// <summary>
    /// Plain GET of system information.
    /// </summary>
    public async Task<ApiResponse<SystemInfo>?> GetSystemInfoAsync()
        => await Deserialize<ApiResponse<SystemInfo>>(await _http.GetAsync("api/diagnostics/system"));

    // ===== Storage =====
    public async Task<ApiResponse<StorageStats>?> GetStorageStatsAsync()
        => await Deserialize<ApiResponse<StorageStats>>(await _http.GetAsync("api/storage/stats"));

    /// <summary>
    /// Bodiless POST returning a PurgeResult.
    /// </summary>
    public async Task<ApiResponse<PurgeResult>?> PurgeStorageAsync()
        => await Deserialize<ApiResponse<PurgeResult>>(await _http.PostAsync("api/storage/purge", null));

    /// <summary>
    /// Shares the PurgeResult shape with PurgeStorageAsync.
    /// </summary>
    public async Task<ApiResponse<PurgeResult>?> VacuumStorageAsync()
        => await Deserialize<ApiResponse<PurgeResult>>(await _http.PostAsync("api/storage/vacuum", null));

    /// <summary>
    /// Bodiless POST read as the non-generic envelope.
    /// </summary>
    public async Task<ApiResponse?> BackupStorageNowAsync()
        => await Deserialize<ApiResponse>(await _http.PostAsync("api/storage/backup", null));

    // ===== License =====
    public async Task<ApiResponse<LicenseStatus>?> GetLicenseStatusAsync()
        => await Deserialize<ApiResponse<LicenseStatus>>(await _http.GetAsync("api/license/status"));

    /// <summary>
    /// Returns a tuple instead of an envelope: the bytes on success, or null bytes and a message on
    /// failure.
    /// </summary>
    public async Task<(byte[]?, string?)> DownloadLicenseTransferRequestAsync(string reason)
    {
        // Exceptions thrown by the request itself are not caught here and reach the caller.
        var resp = await _http.PostAsJsonAsync("api/license/transfer-request", new { reason }, JsonOpts);
        // Any non-success status produces a message containing the numeric code; for example, 403
        // gives Request failed (403).
        if (!resp.IsSuccessStatusCode)
            return (null, $"Request failed ({(int)resp.StatusCode}).");
        // The whole body is buffered into memory, and the error element of the tuple is null on
        // this path.
        var bytes = await resp.Content.ReadAsByteArrayAsync();
        return (bytes, null);
    }

    /// <summary>
    /// The body is a single licenseKey member.
    /// </summary>
    public async Task<ApiResponse<LicenseStatus>?> ActivateLicenseAsync(string licenseKey)
        => await Deserialize<ApiResponse<LicenseStatus>>(await _http.PostAsJsonAsync("api/license/activate", new { licenseKey }, JsonOpts));

    /// <summary>
    /// Shared query builder for every report endpoint that takes a ReportFilter.
    /// </summary>
    private static string BuildReportQueryString(ReportFilter f)
    {
        var qs = new List<string>();
        if (f.StartDate.HasValue) qs.Add("startDate=" + Uri.EscapeDataString(f.StartDate.Value.ToString("o")));
        if (f.EndDate.HasValue) qs.Add("endDate=" + Uri.EscapeDataString(f.EndDate.Value.ToString("o")));
        // Each tag becomes its own repeated tagNames entry, so TagNames A and B C produce
        // tagNames=A&tagNames=B%20C. A null or empty list adds nothing.
        if (f.TagNames != null && f.TagNames.Any())
        {
            foreach (var tagName in f.TagNames)
                qs.Add("tagNames=" + Uri.EscapeDataString(tagName));
        }
        // connectionId is numeric and needs no escaping.
        if (f.ConnectionId.HasValue) qs.Add($"connectionId={f.ConnectionId.Value}");
        // Aggregation options are escaped and skipped when null or empty.
        if (!string.IsNullOrEmpty(f.Aggregation)) qs.Add("aggregation=" + Uri.EscapeDataString(f.Aggregation));
        if (!string.IsNullOrEmpty(f.AggregateFunction)) qs.Add("aggregateFunction=" + Uri.EscapeDataString(f.AggregateFunction));
        // Paging always closes the query, even when no other filter is set.
        qs.Add($"page={f.Page}");
        qs.Add($"pageSize={f.PageSize}");
        return string.Join("&", qs);
    }

    // Read the body once as a string and deserialize manually; any failure
    // yields a new T() instead of throwing.
    private static async Task<T> Deserialize<T>(HttpResponseMessage resp) where T : new()
    {
        // The outer try covers reading the content stream, so a failure there also returns an
        // empty T.
        try
        {
            // Success and error responses take separate paths, but both try to produce a T.
            if (resp.IsSuccessStatusCode)
            {
                var text = await resp.Content.ReadAsStringAsync();
                // A 2xx with an empty or whitespace body, such as 204 No Content, returns a fresh
                // T, so callers never receive null.
                if (string.IsNullOrWhiteSpace(text)) return new T();
                // A literal null body deserializes to null and is also replaced by a new T.
                try { return JsonSerializer.Deserialize<T>(text, JsonOpts) ?? new T(); }
                catch (Exception ex)
                {
                    // Success response but the shape didn't match — log it,
                    // then fall back to an empty object.
                    Console.Error.WriteLine($"[api] could not read {typeof(T).Name} from {resp.RequestMessage?.RequestUri?.AbsolutePath}: {ex.GetType().Name}: {ex.Message}");
                    // The logged line names the target type and request path; for a generic
                    // envelope the type name appears as ApiResponse`1.
                    return new T();
                }
            }

            // Error statuses are read into the same T, so a server error envelope with its message
            // reaches the caller instead of an exception.
            var errText = await resp.Content.ReadAsStringAsync();
            // A non-JSON error body, such as an HTML page, falls back to an empty T without any
            // logging.
            try { return JsonSerializer.Deserialize<T>(errText, JsonOpts) ?? new T(); }
            catch { return new T(); }
        }
        catch { return new T(); }
    }

    /// <summary>
    /// Common path for the newer endpoints; T needs a parameterless constructor for the fallbacks.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string url, object? body = null, ESign? sign = null)
        where T : new()
    {
        // The request and its content are disposed when the method returns.
        using var req = new HttpRequestMessage(method, url);
        // Serializing with body.GetType() uses the runtime type, so members of a derived type
        // passed as a base type are written too. A null body sends no content.
        if (body != null) req.Content = JsonContent.Create(body, body.GetType(), options: JsonOpts);
        // A null sign leaves both headers off.
        AddESign(req, sign?.Password, sign?.Reason);
        // Only HttpRequestException is caught. An HttpClient timeout surfaces as
        // TaskCanceledException and still propagates.
        try
        {
            // Network failures yield a new T() rather than throwing.
            return await Deserialize<T>(await _http.SendAsync(req));
        }
        catch (HttpRequestException) { return new T(); }
    }

    // ===== Devices =====
    public Task<ApiResponse<ModbusDatalogger.Contracts.DeviceListDto>?> GetDevicesAsync() => SendAsync<ApiResponse<ModbusDatalogger.Contracts.DeviceListDto>>(HttpMethod.Get, "api/devices");
    /// <summary>
    /// The id goes into the path, and no body is sent.
    /// </summary>
    public Task<ApiResponse<ModbusDatalogger.Contracts.DeviceDto>?> GetDeviceAsync(int id) => SendAsync<ApiResponse<ModbusDatalogger.Contracts.DeviceDto>>(HttpMethod.Get, $"api/devices/{id}");
    /// <summary>
    /// Creates by POST to the collection; a non-null sign attaches the signature headers.
    /// </summary>
    public Task<ApiResponse<ModbusDatalogger.Contracts.DeviceDto>?> CreateDeviceAsync(ModbusDatalogger.Contracts.DeviceDto device, ESign? sign = null) =>
        SendAsync<ApiResponse<ModbusDatalogger.Contracts.DeviceDto>>(HttpMethod.Post, "api/devices", device, sign);
    /// <summary>
    /// The target path takes device.Id, so the DTO must carry the id of the device being updated.
    /// </summary>
    public Task<ApiResponse<ModbusDatalogger.Contracts.DeviceDto>?> UpdateDeviceAsync(ModbusDatalogger.Contracts.DeviceDto device, ESign? sign = null) =>
        SendAsync<ApiResponse<ModbusDatalogger.Contracts.DeviceDto>>(HttpMethod.Put, $"api/devices/{device.Id}", device, sign);
    /// <summary>
    /// Read-only query for the device's deletion impact; no signature is sent.
    /// </summary>
    public Task<ApiResponse<ModbusDatalogger.Contracts.DeviceDeleteImpactDto>?> GetDeleteImpactAsync(int id) =>
        SendAsync<ApiResponse<ModbusDatalogger.Contracts.DeviceDeleteImpactDto>>(HttpMethod.Get, $"api/devices/{id}/delete-impact");
    /// <summary>
    /// DELETE with no body but optional signature headers.
    /// </summary>
    public Task<ApiResponse?> DeleteDeviceAsync(int id, ESign? sign = null) =>
        SendAsync<ApiResponse>(HttpMethod.Delete, $"api/devices/{id}", null, sign);
    /// <summary>
    /// Posts the clone request to the source device's path.
    /// </summary>
    public Task<ApiResponse<ModbusDatalogger.Contracts.DeviceDto>?> CloneDeviceAsync(int id, ModbusDatalogger.Contracts.CloneDeviceRequest request, ESign? sign = null) =>
        SendAsync<ApiResponse<ModbusDatalogger.Contracts.DeviceDto>>(HttpMethod.Post, $"api/devices/{id}/clone", request, sign);
    /// <summary>
    /// The flag picks the last path segment: true gives api/devices/7/enable and false gives
    /// api/devices/7/disable.
    /// </summary>
    public Task<ApiResponse?> SetDeviceEnabledAsync(int id, bool enabled, ESign? sign = null) =>
        SendAsync<ApiResponse>(HttpMethod.Post, $"api/devices/{id}/{(enabled ? "enable" : "disable")}", null, sign);
    /// <summary>
    /// Posts with neither a body nor a signature.
    /// </summary>
    public Task<ApiResponse?> RestartDeviceAsync(int id) =>
        SendAsync<ApiResponse>(HttpMethod.Post, $"api/devices/{id}/restart");
    /// <summary>
    /// Tests the parameters in the request body against api/devices/test.
    /// </summary>
    public Task<ApiResponse<ModbusDatalogger.Contracts.DeviceTestResult>?> TestDeviceAsync(ModbusDatalogger.Contracts.DeviceTestRequest request) =>
        SendAsync<ApiResponse<ModbusDatalogger.Contracts.DeviceTestResult>>(HttpMethod.Post, "api/devices/test", request);
    /// <summary>
    /// Tests the stored device by id, with no body.
    /// </summary>
    public Task<ApiResponse<ModbusDatalogger.Contracts.DeviceTestResult>?> TestSavedDeviceAsync(int id) =>
        SendAsync<ApiResponse<ModbusDatalogger.Contracts.DeviceTestResult>>(HttpMethod.Post, $"api/devices/{id}/test");
    /// <summary>
    /// GET of per-device diagnostics.
    /// </summary>
    public Task<ApiResponse<ModbusDatalogger.Contracts.DeviceDiagnosticsDto>?> GetDeviceDiagnosticsAsync(int id) =>
        SendAsync<ApiResponse<ModbusDatalogger.Contracts.DeviceDiagnosticsDto>>(HttpMethod.Get, $"api/devices/{id}/diagnostics");
    /// <summary>
    /// Export is a plain GET, while the matching import below is signable.
    /// </summary>
    public Task<ApiResponse<ModbusDatalogger.Contracts.DeviceExportDto>?> ExportDeviceAsync(int id) =>
        SendAsync<ApiResponse<ModbusDatalogger.Contracts.DeviceExportDto>>(HttpMethod.Get, $"api/devices/{id}/export");
    /// <summary>
    /// Posts the import request with optional signature headers.
    /// </summary>
    public Task<ApiResponse<ModbusDatalogger.Contracts.DeviceDto>?> ImportDeviceAsync(ModbusDatalogger.Contracts.DeviceImportRequest request, ESign? sign = null) =>
        SendAsync<ApiResponse<ModbusDatalogger.Contracts.DeviceDto>>(HttpMethod.Post, "api/devices/import", request, sign);
    /// <summary>
    /// Posts the browse request and receives a flat list of nodes.
    /// </summary>
    public Task<ApiResponse<List<ModbusDatalogger.Contracts.BrowseNodeDto>>?> BrowseAsync(ModbusDatalogger.Contracts.BrowseRequest request) =>
        SendAsync<ApiResponse<List<ModbusDatalogger.Contracts.BrowseNodeDto>>>(HttpMethod.Post, "api/devices/browse", request);
    /// <summary>
    /// Returns the serial port names as plain strings.
    /// </summary>
    public Task<ApiResponse<List<string>>?> GetSerialPortsAsync() =>
        SendAsync<ApiResponse<List<string>>>(HttpMethod.Get, "api/devices/serial-ports");
    /// <summary>
    /// Usage figures come from the devices endpoint, not the license group.
    /// </summary>
    public Task<ApiResponse<ModbusDatalogger.Contracts.LicenseUsageDto>?> GetLicenseUsageAsync() =>
        SendAsync<ApiResponse<ModbusDatalogger.Contracts.LicenseUsageDto>>(HttpMethod.Get, "api/devices/usage");
    /// <summary>
    /// Lists the protocol descriptors.
    /// </summary>
    public Task<ApiResponse<List<ModbusDatalogger.Contracts.ProtocolDescriptor>>?> GetProtocolsAsync() =>
        SendAsync<ApiResponse<List<ModbusDatalogger.Contracts.ProtocolDescriptor>>>(HttpMethod.Get, "api/protocols");
    /// <summary>
    /// Groups are scoped to the device in the path.
    /// </summary>
    public Task<ApiResponse<List<ModbusDatalogger.Contracts.TagGroupDto>>?> GetTagGroupsAsync(int deviceId) =>
        SendAsync<ApiResponse<List<ModbusDatalogger.Contracts.TagGroupDto>>>(HttpMethod.Get, $"api/devices/{deviceId}/groups");
    /// <summary>
    /// Always a POST, to the device taken from group.DeviceId, for both new and existing groups.
    /// </summary>
    public Task<ApiResponse<ModbusDatalogger.Contracts.TagGroupDto>?> SaveTagGroupAsync(ModbusDatalogger.Contracts.TagGroupDto group, ESign? sign = null) =>
        SendAsync<ApiResponse<ModbusDatalogger.Contracts.TagGroupDto>>(HttpMethod.Post, $"api/devices/{group.DeviceId}/groups", group, sign);
    /// <summary>
    /// Deletion addresses the group by its own id alone, without the device.
    /// </summary>
    public Task<ApiResponse?> DeleteTagGroupAsync(int groupId, ESign? sign = null) =>
        SendAsync<ApiResponse>(HttpMethod.Delete, $"api/devices/groups/{groupId}", null, sign);

    // Server-side filtered/sorted/paged tag query.
    public Task<ApiResponse<ModbusDatalogger.Contracts.TagPageDto>?> QueryTagsAsync(ModbusDatalogger.Contracts.TagQuery q)
    {
        // page and pageSize lead every query; the other terms follow only when set.
        var qs = new List<string> { $"page={q.Page}", $"pageSize={q.PageSize}" };
        // Nullable ints interpolate as their value, so DeviceId 4 gives deviceId=4.
        if (q.DeviceId.HasValue)  qs.Add($"deviceId={q.DeviceId}");
        if (q.GroupId.HasValue)   qs.Add($"groupId={q.GroupId}");
        // A whitespace-only search counts as absent; any other search is escaped.
        if (!string.IsNullOrWhiteSpace(q.Search)) qs.Add("search=" + Uri.EscapeDataString(q.Search));
        if (q.LogMode.HasValue)   qs.Add($"logMode={q.LogMode}");
        // bool.ToString gives True or False, which is lowered here to true or false.
        if (q.HasAlarms.HasValue) qs.Add("hasAlarms=" + q.HasAlarms.Value.ToString().ToLowerInvariant());
        if (q.Enabled.HasValue)   qs.Add("enabled=" + q.Enabled.Value.ToString().ToLowerInvariant());
        // descending is sent inside the same entry and only when Sort is set; Sort title with
        // Descending true appends sort=title&descending=true.
        if (!string.IsNullOrEmpty(q.Sort)) qs.Add("sort=" + q.Sort + "&descending=" + q.Descending.ToString().ToLowerInvariant());
        // Sent through SendAsync with no body, so a network failure yields an empty envelope.
        return SendAsync<ApiResponse<ModbusDatalogger.Contracts.TagPageDto>>(HttpMethod.Get, "api/tags?" + string.Join("&", qs));
    }
    /// <summary>
    /// GET of one tag by id.
    /// </summary>
    public Task<ApiResponse<ModbusDatalogger.Contracts.TagDto>?> GetTagAsync(int id) =>
        SendAsync<ApiResponse<ModbusDatalogger.Contracts.TagDto>>(HttpMethod.Get, $"api/tags/{id}");
    /// <summary>
    /// An Id of zero or below means a new tag and is sent as a POST; any positive id is sent as a
    /// PUT to that tag's path. Both return a bulk result rather than the tag itself.
    /// </summary>
    public Task<ApiResponse<ModbusDatalogger.Contracts.TagBulkResult>?> SaveTagAsync(ModbusDatalogger.Contracts.TagDto tag, ESign? sign = null) =>
        tag.Id <= 0
            ? SendAsync<ApiResponse<ModbusDatalogger.Contracts.TagBulkResult>>(HttpMethod.Post, "api/tags", tag, sign)
            : SendAsync<ApiResponse<ModbusDatalogger.Contracts.TagBulkResult>>(HttpMethod.Put, $"api/tags/{tag.Id}", tag, sign);
    /// <summary>
    /// Bulk changes are signable, whereas ValidateTagsAsync posts the same request shape without a
    /// signature.
    /// </summary>
    public Task<ApiResponse<ModbusDatalogger.Contracts.TagBulkResult>?> BulkTagsAsync(ModbusDatalogger.Contracts.TagBulkRequest request, ESign? sign = null) =>
        SendAsync<ApiResponse<ModbusDatalogger.Contracts.TagBulkResult>>(HttpMethod.Post, "api/tags/bulk", request, sign);
    public Task<ApiResponse<ModbusDatalogger.Contracts.TagBulkResult>?> ValidateTagsAsync(ModbusDatalogger.Contracts.TagBulkRequest request) =>
        SendAsync<ApiResponse<ModbusDatalogger.Contracts.TagBulkResult>>(HttpMethod.Post, "api/tags/validate", request);
    /// <summary>
    /// Lists the places that reference the tag with this id.
    /// </summary>
    public Task<ApiResponse<List<ModbusDatalogger.Contracts.TagReferenceDto>>?> GetTagReferencesAsync(int id) =>
        SendAsync<ApiResponse<List<ModbusDatalogger.Contracts.TagReferenceDto>>>(HttpMethod.Get, $"api/tags/{id}/references");
    /// <summary>
    /// GET of the tag catalog.
    /// </summary>
    public Task<ApiResponse<ModbusDatalogger.Contracts.TagCatalogDto>?> GetTagCatalogAsync() =>
        SendAsync<ApiResponse<ModbusDatalogger.Contracts.TagCatalogDto>>(HttpMethod.Get, "api/tags/catalog");
    /// <summary>
    /// The CSV import posts a request object through SendAsync rather than a multipart upload.
    /// </summary>
    public Task<ApiResponse<ModbusDatalogger.Contracts.TagBulkResult>?> ImportTagsCsvAsync(ModbusDatalogger.Contracts.CsvImportRequest request, ESign? sign = null) =>
        SendAsync<ApiResponse<ModbusDatalogger.Contracts.TagBulkResult>>(HttpMethod.Post, "api/tags/import", request, sign);
    /// <summary>
    /// Builds a relative path only, for callers that fetch or link it themselves; no request is
    /// made, and a null device omits the query.
    /// </summary>
    public static string TagsCsvUrl(int? deviceId) => deviceId.HasValue ? $"api/tags/export.csv?deviceId={deviceId}" : "api/tags/export.csv";
    /// <summary>
    /// GET of the upgrade report through SendAsync.
    /// </summary>
    public Task<ApiResponse<UpgradeReportDto>?> GetUpgradeReportAsync() =>
        SendAsync<ApiResponse<UpgradeReportDto>>(HttpMethod.Get, "api/system/upgrade-report");
    /// <summary>
    /// Posts the code together with a flag that marks it as a recovery code.
    /// </summary>
    public async Task<ApiResponse<UserInfo>?> LoginMfaAsync(string code, bool recoveryCode)
        => await Deserialize<ApiResponse<UserInfo>>(await _http.PostAsJsonAsync("api/auth/login/mfa", new { code, recoveryCode }, JsonOpts));

    /// <summary>
    /// GET of the available auth providers.
    /// </summary>
    public async Task<ApiResponse<AuthProviders>?> GetAuthProvidersAsync()
        => await Deserialize<ApiResponse<AuthProviders>>(await _http.GetAsync("api/auth/providers"));

    /// <summary>
    /// GET of the current user's MFA status.
    /// </summary>
    public async Task<ApiResponse<MfaStatus>?> GetMfaStatusAsync()
        => await Deserialize<ApiResponse<MfaStatus>>(await _http.GetAsync("api/auth/mfa"));

    /// <summary>
    /// Bodiless POST whose reply carries the setup data.
    /// </summary>
    public async Task<ApiResponse<MfaSetup>?> StartMfaSetupAsync()
        => await Deserialize<ApiResponse<MfaSetup>>(await _http.PostAsync("api/auth/mfa/setup", null));

    /// <summary>
    /// Posts the code and returns the result typed MfaEnabledResult.
    /// </summary>
    public async Task<ApiResponse<MfaEnabledResult>?> EnableMfaAsync(string code)
        => await Deserialize<ApiResponse<MfaEnabledResult>>(await _http.PostAsJsonAsync("api/auth/mfa/enable", new { code }, JsonOpts));

    /// <summary>
    /// The body is a single password member.
    /// </summary>
    public async Task<ApiResponse?> DisableMfaAsync(string password)
        => await Deserialize<ApiResponse>(await _http.PostAsJsonAsync("api/auth/mfa/disable", new { password }, JsonOpts));

    /// <summary>
    /// Posts a code and receives the same MfaEnabledResult shape as EnableMfaAsync.
    /// </summary>
    public async Task<ApiResponse<MfaEnabledResult>?> NewRecoveryCodesAsync(string code)
        => await Deserialize<ApiResponse<MfaEnabledResult>>(await _http.PostAsJsonAsync("api/auth/mfa/recovery-codes", new { code }, JsonOpts));

    /// <summary>
    /// The user id is escaped before being placed in the path, and the POST has no body.
    /// </summary>
    public async Task<ApiResponse<UserInfo>?> ResetUserMfaAsync(string userId)
        => await Deserialize<ApiResponse<UserInfo>>(await _http.PostAsync("api/auth/users/" + Uri.EscapeDataString(userId) + "/mfa/reset", null));

    /// <summary>
    /// GET of the identity settings.
    /// </summary>
    public async Task<ApiResponse<IdentitySettings>?> GetIdentitySettingsAsync()
        => await Deserialize<ApiResponse<IdentitySettings>>(await _http.GetAsync("api/identity/settings"));

    /// <summary>
    /// PUT returning the stored identity settings.
    /// </summary>
    public async Task<ApiResponse<IdentitySettings>?> SaveIdentitySettingsAsync(IdentitySettings s)
        => await Deserialize<ApiResponse<IdentitySettings>>(await _http.PutAsJsonAsync("api/identity/settings", s, JsonOpts));

    /// <summary>
    /// The settings are nested under a settings member, alongside userName and password.
    /// </summary>
    public async Task<ApiResponse?> TestLdapAsync(IdentitySettings s, string userName, string password)
        => await Deserialize<ApiResponse>(await _http.PostAsJsonAsync("api/identity/ldap/test", new { settings = s, userName, password }, JsonOpts));

    /// <summary>
    /// GET of the interop configuration.
    /// </summary>
    public async Task<ApiResponse<InteropConfig>?> GetInteropAsync()
        => await Deserialize<ApiResponse<InteropConfig>>(await _http.GetAsync("api/integrations/interop"));

    /// <summary>
    /// PUT returning the stored configuration.
    /// </summary>
    public async Task<ApiResponse<InteropConfig>?> SaveInteropAsync(InteropConfig c)
        => await Deserialize<ApiResponse<InteropConfig>>(await _http.PutAsJsonAsync("api/integrations/interop", c, JsonOpts));

    /// <summary>
    /// Posts the current list as a bare array and returns the server's mapped list.
    /// </summary>
    public async Task<ApiResponse<List<ModbusMapItem>>?> AutoMapModbusAsync(List<ModbusMapItem> current)
        => await Deserialize<ApiResponse<List<ModbusMapItem>>>(await _http.PostAsJsonAsync("api/integrations/interop/modbus-automap", current, JsonOpts));

    // ----- Data Forwarders -----
    public async Task<ApiResponse<List<DataForwarderDto>>?> GetForwardersAsync()
        => await Deserialize<ApiResponse<List<DataForwarderDto>>>(await _http.GetAsync("api/integrations/forwarders"));

    /// <summary>
    /// An Id of 0 selects create by POST; any other id updates that forwarder by PUT.
    /// </summary>
    public async Task<ApiResponse<DataForwarderDto>?> SaveForwarderAsync(DataForwarderDto f)
    {
        HttpResponseMessage resp;
        if (f.Id == 0)
            resp = await _http.PostAsJsonAsync("api/integrations/forwarders", f, JsonOpts);
        else
            resp = await _http.PutAsJsonAsync($"api/integrations/forwarders/{f.Id}", f, JsonOpts);
        // Both branches share one Deserialize call.
        return await Deserialize<ApiResponse<DataForwarderDto>>(resp);
    }

    /// <summary>
    /// DELETE by forwarder id.
    /// </summary>
    public async Task<ApiResponse?> DeleteForwarderAsync(int id)
        => await Deserialize<ApiResponse>(await _http.DeleteAsync($"api/integrations/forwarders/{id}"));

    /// <summary>
    /// Bodiless POST that returns the forwarder DTO.
    /// </summary>
    public async Task<ApiResponse<DataForwarderDto>?> RunForwarderAsync(int id)
        => await Deserialize<ApiResponse<DataForwarderDto>>(await _http.PostAsync($"api/integrations/forwarders/{id}/run", null));

    // ===== Shift Logbook / Handover =====
    public async Task<ApiResponse<ShiftLogDto>?> GetCurrentShiftLogAsync()
        => await Deserialize<ApiResponse<ShiftLogDto>>(await _http.GetAsync("api/logbook/current"));

    /// <summary>
    /// The id is a long here, as in the other logbook calls.
    /// </summary>
    public async Task<ApiResponse<ShiftLogDto>?> GetShiftLogAsync(long id)
        => await Deserialize<ApiResponse<ShiftLogDto>>(await _http.GetAsync($"api/logbook/{id}"));

    /// <summary>
    /// A null status is sent as an empty status value rather than being omitted.
    /// </summary>
    public async Task<ApiResponse<List<ShiftLogSummaryDto>>?> GetShiftLogsAsync(string? status = null)
        => await Deserialize<ApiResponse<List<ShiftLogSummaryDto>>>(await _http.GetAsync($"api/logbook?status={Uri.EscapeDataString(status ?? "")}"));

    /// <summary>
    /// Posts the new entry under the log's id.
    /// </summary>
    public async Task<ApiResponse<ShiftLogEntryDto>?> AddShiftLogEntryAsync(long id, NewLogEntryRequest req)
        => await Deserialize<ApiResponse<ShiftLogEntryDto>>(await _http.PostAsJsonAsync($"api/logbook/{id}/entries", req, JsonOpts));

    /// <summary>
    /// Handover, acceptance and sign-off all post a signed body via PostSigned, and their reply
    /// data is typed as object. Here the password and reason parameters are non-nullable.
    /// </summary>
    public Task<ApiResponse<object>?> HandOverShiftAsync(long id, HandoverRequest req, string pw, string reason)
        => PostSigned<object>($"api/logbook/{id}/handover", req, pw, reason);

    /// <summary>
    /// Same signed pattern as HandOverShiftAsync, on the accept path.
    /// </summary>
    public Task<ApiResponse<object>?> AcceptShiftAsync(long id, AcceptHandoverRequest req, string pw, string reason)
        => PostSigned<object>($"api/logbook/{id}/accept", req, pw, reason);

    /// <summary>
    /// Same signed pattern as HandOverShiftAsync, on the signoff path.
    /// </summary>
    public Task<ApiResponse<object>?> SignOffShiftAsync(long id, ShiftSignOffRequest req, string pw, string reason)
        => PostSigned<object>($"api/logbook/{id}/signoff", req, pw, reason);

    /// <summary>
    /// GET of the logbook settings.
    /// </summary>
    public async Task<ApiResponse<LogbookSettingsDto>?> GetLogbookSettingsAsync()
        => await Deserialize<ApiResponse<LogbookSettingsDto>>(await _http.GetAsync("api/logbook/settings"));

    /// <summary>
    /// The PUT reply is read as the non-generic envelope, so no settings come back.
    /// </summary>
    public async Task<ApiResponse?> SaveLogbookSettingsAsync(LogbookSettingsDto s)
        => await Deserialize<ApiResponse>(await _http.PutAsJsonAsync("api/logbook/settings", s, JsonOpts));

    // ===== On-call / Escalation & Duty =====
    public async Task<ApiResponse<List<NotifyContact>>?> GetContactsAsync()
        => await Deserialize<ApiResponse<List<NotifyContact>>>(await _http.GetAsync("api/oncall/contacts"));
    /// <summary>
    /// One PUT handles both create and update.
    /// </summary>
    public async Task<ApiResponse<NotifyContact>?> SaveContactAsync(NotifyContact c)
        => await Deserialize<ApiResponse<NotifyContact>>(await _http.PutAsJsonAsync("api/oncall/contacts", c, JsonOpts));
    /// <summary>
    /// DELETE by contact id.
    /// </summary>
    public async Task<ApiResponse?> DeleteContactAsync(int id)
        => await Deserialize<ApiResponse>(await _http.DeleteAsync($"api/oncall/contacts/{id}"));

    /// <summary>
    /// GET listing the on-call shifts.
    /// </summary>
    public async Task<ApiResponse<List<OnCallShift>>?> GetOnCallShiftsAsync()
        => await Deserialize<ApiResponse<List<OnCallShift>>>(await _http.GetAsync("api/oncall/shifts"));
    /// <summary>
    /// One PUT handles both create and update.
    /// </summary>
    public async Task<ApiResponse<OnCallShift>?> SaveOnCallShiftAsync(OnCallShift s)
        => await Deserialize<ApiResponse<OnCallShift>>(await _http.PutAsJsonAsync("api/oncall/shifts", s, JsonOpts));
    /// <summary>
    /// DELETE by shift id.
    /// </summary>
    public async Task<ApiResponse?> DeleteOnCallShiftAsync(int id)
        => await Deserialize<ApiResponse>(await _http.DeleteAsync($"api/oncall/shifts/{id}"));
    /// <summary>
    /// The now path returns contacts, not shifts.
    /// </summary>
    public async Task<ApiResponse<List<NotifyContact>>?> GetOnDutyAsync()
        => await Deserialize<ApiResponse<List<NotifyContact>>>(await _http.GetAsync("api/oncall/now"));

    /// <summary>
    /// GET listing the escalation policies.
    /// </summary>
    public async Task<ApiResponse<List<EscalationPolicy>>?> GetPoliciesAsync()
        => await Deserialize<ApiResponse<List<EscalationPolicy>>>(await _http.GetAsync("api/oncall/policies"));
    /// <summary>
    /// One PUT handles both create and update.
    /// </summary>
    public async Task<ApiResponse<EscalationPolicy>?> SavePolicyAsync(EscalationPolicy p)
        => await Deserialize<ApiResponse<EscalationPolicy>>(await _http.PutAsJsonAsync("api/oncall/policies", p, JsonOpts));
    /// <summary>
    /// DELETE by policy id.
    /// </summary>
    public async Task<ApiResponse?> DeletePolicyAsync(int id)
        => await Deserialize<ApiResponse>(await _http.DeleteAsync($"api/oncall/policies/{id}"));
    /// <summary>
    /// The escalation level is sent as a query value, with an empty POST body.
    /// </summary>
    public async Task<ApiResponse?> TestPolicyAsync(int id, int level)
        => await Deserialize<ApiResponse>(await _http.PostAsync($"api/oncall/policies/{id}/test?level={level}", null));

    /// <summary>
    /// take defaults to 50 and is sent as a query value.
    /// </summary>
    public async Task<ApiResponse<List<AlarmIncident>>?> GetIncidentsAsync(int take = 50)
        => await Deserialize<ApiResponse<List<AlarmIncident>>>(await _http.GetAsync($"api/oncall/incidents?take={take}"));

    /// <summary>
    /// incident is appended only when set; incident 7 with the default take gives
    /// take=200&amp;incident=7.
    /// </summary>
    public async Task<ApiResponse<List<NotificationLogEntry>>?> GetNotificationLogAsync(long? incident = null, int take = 200)
        => await Deserialize<ApiResponse<List<NotificationLogEntry>>>(await _http.GetAsync($"api/oncall/log?take={take}{(incident.HasValue ? $"&incident={incident.Value}" : "")}"));

    // ===== Project export / import =====
    public async Task<byte[]> ExportProjectAsync(bool includeSecrets)
        => await _http.GetByteArrayAsync("api/project/export?includeSecrets=" + includeSecrets.ToString().ToLowerInvariant());

    /// <summary>
    /// Posts a hand-assembled body because the bundle already arrives as JSON text.
    /// </summary>
    public async Task<ApiResponse<ProjectImportResult>?> ImportProjectAsync(string bundleJson, bool activateConnections, bool overwriteExisting, string? eSignPassword = null, string? eSignReason = null)
    {
        // Writes lowercase JSON literals, since bool.ToString would give True or False.
        static string Bool(bool b) => b ? "true" : "false";
        // bundleJson is inserted raw, so it must be a complete JSON value. With bundle {} and
        // flags true and false, the body is
        // {"bundle":{},"options":{"activateConnections":true,"overwriteExisting":false}}.
        var body = "{\"bundle\":" + bundleJson + ",\"options\":{\"activateConnections\":" + Bool(activateConnections) +
                   ",\"overwriteExisting\":" + Bool(overwriteExisting) + "}}";
        // Sent as UTF-8 application/json, so the server reads it like any other JSON body.
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/project/import") { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") };
        // Optional signature headers, added only when non-empty.
        AddESign(req, eSignPassword, eSignReason);
        return await Deserialize<ApiResponse<ProjectImportResult>>(await _http.SendAsync(req));
    }

    // ===== Web Push =====
    public async Task<ApiResponse<string>?> GetPushPublicKeyAsync()
        => await Deserialize<ApiResponse<string>>(await _http.GetAsync("api/push/public-key"));

    /// <summary>
    /// Posts the subscription object as given.
    /// </summary>
    public async Task<ApiResponse?> SubscribePushAsync(PushSubscription sub)
        => await Deserialize<ApiResponse>(await _http.PostAsJsonAsync("api/push/subscribe", sub, JsonOpts));

    /// <summary>
    /// Only Endpoint is set, and JsonOpts drops the other members left null, so the body carries
    /// just the endpoint.
    /// </summary>
    public async Task<ApiResponse?> UnsubscribePushAsync(string endpoint)
        => await Deserialize<ApiResponse>(await _http.PostAsJsonAsync("api/push/unsubscribe", new PushSubscription { Endpoint = endpoint }, JsonOpts));

    /// <summary>
    /// Bodiless POST read as the non-generic envelope.
    /// </summary>
    public async Task<ApiResponse?> TestPushAsync()
        => await Deserialize<ApiResponse>(await _http.PostAsync("api/push/test", null));

    /// <summary>
    /// GET listing the push subscriptions.
    /// </summary>
    public async Task<ApiResponse<List<PushSubscriptionInfo>>?> GetPushSubscriptionsAsync()
        => await Deserialize<ApiResponse<List<PushSubscriptionInfo>>>(await _http.GetAsync("api/push/subscriptions"));

    // Liveness probe. Returns null when the server is unreachable or replies
    // with an error other than 401.
    public async Task<HealthInfo?> GetHealthAsync()
    {
        // Every failure path returns null, including timeouts and exceptions thrown while sending.
        try
        {
            // Applies an eight-second limit on top of the client's own timeout; the token source
            // is disposed when the try block ends.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(8));
            var resp = await _http.GetAsync("api/health", cts.Token);
            // Only 401 among the error statuses counts as reachable.
            if (!resp.IsSuccessStatusCode)
            {
                // 401 still means the server is up.
                return resp.StatusCode == System.Net.HttpStatusCode.Unauthorized ? new HealthInfo() : null;
            }
            // The status was already checked as success, so Deserialize takes its success path.
            var parsed = await Deserialize<ApiResponse<HealthInfo>>(resp);
            // Missing data still counts as healthy and returns an empty HealthInfo.
            return parsed.Data ?? new HealthInfo();
        }
        catch { return null; }
    }

    // ===== Trends & Process Reports =====
    public async Task<ApiResponse<List<TrendSeries>>?> GetTrendAsync(
        IEnumerable<string> tags, int minutes, int maxPoints = 600)
    {
        // Tags are joined with commas and escaped as one value, so T1 and T2 become T1%2CT2.
        var t = Uri.EscapeDataString(string.Join(",", tags));
        // minutes gives a relative window, and maxPoints defaults to 600.
        return await Deserialize<ApiResponse<List<TrendSeries>>>(await _http.GetAsync($"api/history/trend?tags={t}&minutes={minutes}&maxPoints={maxPoints}"));
    }

    public async Task<ApiResponse<List<TrendSeries>>?> GetTrendRangeAsync(
        IEnumerable<string> tags, DateTime fromUtc, DateTime toUtc, int maxPoints = 600)
    {
        // Same tag encoding as GetTrendAsync.
        var t = Uri.EscapeDataString(string.Join(",", tags));
        // Same endpoint, with absolute from and to bounds instead of minutes. The times are
        // formatted with o as passed, without being forced to UTC.
        return await Deserialize<ApiResponse<List<TrendSeries>>>(await _http.GetAsync($"api/history/trend?tags={t}&from={Uri.EscapeDataString(fromUtc.ToString("o"))}&to={Uri.EscapeDataString(toUtc.ToString("o"))}&maxPoints={maxPoints}"));
    }

    /// <summary>
    /// GET listing the available process reports.
    /// </summary>
    public async Task<ApiResponse<List<ProcessReportInfo>>?> GetProcessReportsAsync()
        => await Deserialize<ApiResponse<List<ProcessReportInfo>>>(await _http.GetAsync("api/process-reports"));

    /// <summary>
    /// The key is escaped into the path, and the time range comes from Range.
    /// </summary>
    public async Task<ApiResponse<ProcessReport>?> GetProcessReportAsync(string key, DateTime fromUtc, DateTime toUtc)
        => await Deserialize<ApiResponse<ProcessReport>>(await _http.GetAsync($"api/process-reports/{Uri.EscapeDataString(key)}?{Range(fromUtc, toUtc)}"));

    /// <summary>
    /// format becomes its own path segment after the key; the call throws on an error status.
    /// </summary>
    public async Task<byte[]> DownloadProcessReportAsync(string key, string format, DateTime fromUtc, DateTime toUtc)
        => await _http.GetByteArrayAsync($"api/process-reports/{Uri.EscapeDataString(key)}/{format}?{Range(fromUtc, toUtc)}");

    /// <summary>
    /// SpecifyKind only relabels the value as UTC without shifting the clock, so a local 10:00 is
    /// sent as 10:00 with a Z suffix. Callers must therefore pass UTC times.
    /// </summary>
    private static string Range(DateTime fromUtc, DateTime toUtc)
        => "from=" + Uri.EscapeDataString(DateTime.SpecifyKind(fromUtc, DateTimeKind.Utc).ToString("o")) +
           "&to=" + Uri.EscapeDataString(DateTime.SpecifyKind(toUtc, DateTimeKind.Utc).ToString("o"));

    // ===== Production management (reasons, shifts, calendar, products, params, audited downtime) =====
    private async Task<ApiResponse<T>?> GetJson<T>(string url) where T : new() => await Deserialize<ApiResponse<T>>(await _http.GetAsync(url));
    /// <summary>
    /// Thin helpers keep the production endpoints to one line each, and they follow the same
    /// Deserialize rules as the direct calls.
    /// </summary>
    private async Task<ApiResponse<T>?> PutJson<T>(string url, object body) => await Deserialize<ApiResponse<T>>(await _http.PutAsJsonAsync(url, body, JsonOpts));
    /// <summary>
    /// Returns the non-generic envelope.
    /// </summary>
    private async Task<ApiResponse?> Delete(string url) => await Deserialize<ApiResponse>(await _http.DeleteAsync(url));
    private async Task<ApiResponse<T>?> PostSigned<T>(string url, object? body, string? pw, string? reason)
    {
        // A null body sends a POST with no content at all.
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = body == null ? null : JsonContent.Create(body, options: JsonOpts) };
        // Optional signature headers, added only when non-empty.
        AddESign(req, pw, reason);
        // Transport exceptions are not caught here.
        return await Deserialize<ApiResponse<T>>(await _http.SendAsync(req));
    }

    /// <summary>
    /// Reasons, shifts, calendar, products and parameters each follow the same trio below: get a
    /// list, put to save, delete by id.
    /// </summary>
    public Task<ApiResponse<List<DowntimeReason>>?> GetReasonsAsync() => GetJson<List<DowntimeReason>>("api/production/reasons");
    /// <summary>
    /// Save is a single PUT to the collection.
    /// </summary>
    public Task<ApiResponse<DowntimeReason>?> SaveReasonAsync(DowntimeReason r) => PutJson<DowntimeReason>("api/production/reasons", r);
    public Task<ApiResponse?> DeleteReasonAsync(int id) => Delete($"api/production/reasons/{id}");

    /// <summary>
    /// GET listing the shift definitions.
    /// </summary>
    public Task<ApiResponse<List<ShiftDef>>?> GetShiftsAsync() => GetJson<List<ShiftDef>>("api/production/shifts");
    public Task<ApiResponse<ShiftDef>?> SaveShiftAsync(ShiftDef s) => PutJson<ShiftDef>("api/production/shifts", s);
    public Task<ApiResponse?> DeleteShiftAsync(int id) => Delete($"api/production/shifts/{id}");

    /// <summary>
    /// GET listing the calendar entries.
    /// </summary>
    public Task<ApiResponse<List<CalendarEntry>>?> GetCalendarAsync() => GetJson<List<CalendarEntry>>("api/production/calendar");
    public Task<ApiResponse<CalendarEntry>?> SaveCalendarAsync(CalendarEntry e) => PutJson<CalendarEntry>("api/production/calendar", e);
    public Task<ApiResponse?> DeleteCalendarAsync(int id) => Delete($"api/production/calendar/{id}");

    /// <summary>
    /// GET listing the product definitions.
    /// </summary>
    public Task<ApiResponse<List<ProductDef>>?> GetProductsAsync() => GetJson<List<ProductDef>>("api/production/products");
    public Task<ApiResponse<ProductDef>?> SaveProductAsync(ProductDef p) => PutJson<ProductDef>("api/production/products", p);
    public Task<ApiResponse?> DeleteProductAsync(int id) => Delete($"api/production/products/{id}");

    /// <summary>
    /// GET listing the critical parameter definitions.
    /// </summary>
    public Task<ApiResponse<List<CriticalParameterDef>>?> GetParametersAsync() => GetJson<List<CriticalParameterDef>>("api/production/parameters");
    public Task<ApiResponse<CriticalParameterDef>?> SaveParameterAsync(CriticalParameterDef p) => PutJson<CriticalParameterDef>("api/production/parameters", p);
    public Task<ApiResponse?> DeleteParameterAsync(int id) => Delete($"api/production/parameters/{id}");

    /// <summary>
    /// A null endUtc, reasonId or comment is omitted from the body by JsonOpts, while startUtc is
    /// always written.
    /// </summary>
    public async Task<ApiResponse?> CodeStopAsync(DateTime startUtc, DateTime? endUtc, int? reasonId, string? comment)
        => await Deserialize<ApiResponse>(await _http.PostAsJsonAsync("api/production/downtime/code", new { startUtc, endUtc, reasonId, comment }, JsonOpts));

    /// <summary>
    /// hours is sent as a query value.
    /// </summary>
    public Task<ApiResponse<Pareto>?> GetParetoAsync(int hours) => GetJson<Pareto>($"api/production/pareto?hours={hours}");
    /// <summary>
    /// The date string is appended as given, so it must already be URL-safe and in the form the
    /// server parses.
    /// </summary>
    public Task<ApiResponse<ShiftReport>?> GetShiftReportAsync(string date) => GetJson<ShiftReport>("api/production/shift-report?date=" + date);
    /// <summary>
    /// PDF of the same shift report; throws on a non-success status.
    /// </summary>
    public Task<byte[]> DownloadShiftReportPdfAsync(string date) => _http.GetByteArrayAsync("api/production/shift-report/pdf?date=" + date);

    // ----- Electronic batch records -----
    public Task<ApiResponse<List<BatchInfo>>?> GetBatchesAsync(string? search = null, string? status = null) =>
        GetJson<List<BatchInfo>>("api/production/batches?search=" + Uri.EscapeDataString(search ?? "") + "&status=" + Uri.EscapeDataString(status ?? ""));
    /// <summary>
    /// GET of one batch by its long id.
    /// </summary>
    public Task<ApiResponse<BatchInfo>?> GetBatchAsync(long id) => GetJson<BatchInfo>($"api/production/batches/{id}");
    /// <summary>
    /// GET of the running batch through a fixed path segment.
    /// </summary>
    public Task<ApiResponse<BatchInfo>?> GetRunningBatchAsync() => GetJson<BatchInfo>("api/production/batches/running");
    /// <summary>
    /// Starting a batch is signable; pw and reason are optional and become headers only when
    /// non-empty.
    /// </summary>
    public Task<ApiResponse<BatchInfo>?> StartBatchAsync(BatchStart req, string? pw = null, string? reason = null) =>
        PostSigned<BatchInfo>("api/production/batches", req, pw, reason);
    /// <summary>
    /// abort and notes travel in the body, and a null notes is dropped.
    /// </summary>
    public Task<ApiResponse<BatchInfo>?> EndBatchAsync(long id, bool abort, string? notes, string? pw, string? reason) =>
        PostSigned<BatchInfo>($"api/production/batches/{id}/end", new { abort, notes }, pw, reason);
    /// <summary>
    /// approve and comment travel in the body, with optional signature headers.
    /// </summary>
    public Task<ApiResponse<BatchInfo>?> ReviewBatchAsync(long id, bool approve, string? comment, string? pw, string? reason) =>
        PostSigned<BatchInfo>($"api/production/batches/{id}/review", new { approve, comment }, pw, reason);
    /// <summary>
    /// meaning goes in the query and the body is empty.
    /// </summary>
    public Task<ApiResponse<BatchInfo>?> SignBatchAsync(long id, string meaning, string? pw, string? reason) =>
        PostSigned<BatchInfo>($"api/production/batches/{id}/sign?meaning={meaning}", null, pw, reason);
    /// <summary>
    /// Adds material through the direct pattern, without a signature.
    /// </summary>
    public async Task<ApiResponse<BatchMaterial>?> AddMaterialAsync(long id, BatchMaterial m) =>
        await Deserialize<ApiResponse<BatchMaterial>>(await _http.PostAsJsonAsync($"api/production/batches/{id}/materials", m, JsonOpts));
    /// <summary>
    /// The lot is escaped into the query.
    /// </summary>
    public Task<ApiResponse<TraceResult>?> TraceAsync(string lot) => GetJson<TraceResult>("api/production/trace?lot=" + Uri.EscapeDataString(lot));
    /// <summary>
    /// Report bytes; throws on an error status.
    /// </summary>
    public Task<byte[]> DownloadBatchReportAsync(long id) => _http.GetByteArrayAsync($"api/production/batches/{id}/report");

    // Backups / restore / restart (Storage page)
    public Task<ApiResponse<List<BackupFile>>?> GetBackupsAsync() => GetJson<List<BackupFile>>("api/storage/backups");
    /// <summary>
    /// Stages a restore of the named backup file, with optional signature headers.
    /// </summary>
    public async Task<ApiResponse?> StageRestoreAsync(string fileName, string? pw, string? reason)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/storage/restore") { Content = JsonContent.Create(new { fileName }, options: JsonOpts) };
        AddESign(req, pw, reason);
        return await Deserialize<ApiResponse>(await _http.SendAsync(req));
    }
    /// <summary>
    /// Bodiless POST read as the non-generic envelope.
    /// </summary>
    public async Task<ApiResponse?> RestartServiceAsync() => await Deserialize<ApiResponse>(await _http.PostAsync("api/storage/restart-service", null));
    /// <summary>
    /// Verification result comes back through GetJson.
    /// </summary>
    public Task<ApiResponse<AuditVerifyResult>?> VerifyAuditAsync() => GetJson<AuditVerifyResult>("api/audit-logs/verify");

    // ===== Enterprise workspace: Projects, Recipes, Templates, Trends, Reports =====

    // Projects
    public async Task<ApiResponse<ModbusDatalogger.Contracts.ProjectListDto>?> GetProjectsAsync()
        => await Deserialize<ApiResponse<ModbusDatalogger.Contracts.ProjectListDto>>(await _http.GetAsync("api/projects"));
    /// <summary>
    /// GET of the active project.
    /// </summary>
    public async Task<ApiResponse<ModbusDatalogger.Contracts.ActiveProjectDto>?> GetActiveProjectAsync()
        => await Deserialize<ApiResponse<ModbusDatalogger.Contracts.ActiveProjectDto>>(await _http.GetAsync("api/projects/active"));
    /// <summary>
    /// Create returns an open-project result rather than a summary.
    /// </summary>
    public async Task<ApiResponse<ModbusDatalogger.Contracts.OpenProjectResult>?> CreateProjectAsync(ModbusDatalogger.Contracts.CreateProjectRequest req)
        => await Deserialize<ApiResponse<ModbusDatalogger.Contracts.OpenProjectResult>>(await _http.PostAsJsonAsync("api/projects", req, JsonOpts));
    /// <summary>
    /// Project ids are escaped into the path.
    /// </summary>
    public async Task<ApiResponse<ModbusDatalogger.Contracts.ProjectSummaryDto>?> UpdateProjectAsync(string id, ModbusDatalogger.Contracts.UpdateProjectRequest req)
        => await Deserialize<ApiResponse<ModbusDatalogger.Contracts.ProjectSummaryDto>>(await _http.PutAsJsonAsync("api/projects/" + Uri.EscapeDataString(id), req, JsonOpts));
    /// <summary>
    /// DELETE with the id escaped into the path.
    /// </summary>
    public async Task<ApiResponse?> DeleteProjectAsync(string id)
        => await Deserialize<ApiResponse>(await _http.DeleteAsync("api/projects/" + Uri.EscapeDataString(id)));
    /// <summary>
    /// Bodiless POST on the escaped id's open path.
    /// </summary>
    public async Task<ApiResponse<ModbusDatalogger.Contracts.OpenProjectResult>?> OpenProjectAsync(string id)
        => await Deserialize<ApiResponse<ModbusDatalogger.Contracts.OpenProjectResult>>(await _http.PostAsync("api/projects/" + Uri.EscapeDataString(id) + "/open", null));

    // Recipes
    public async Task<ApiResponse<List<RecipeDto>>?> GetRecipesAsync(bool archived = false)
        => await Deserialize<ApiResponse<List<RecipeDto>>>(await _http.GetAsync("api/recipes?archived=" + archived.ToString().ToLowerInvariant()));
    /// <summary>
    /// GET of one recipe by id.
    /// </summary>
    public async Task<ApiResponse<RecipeDto>?> GetRecipeAsync(int id)
        => await Deserialize<ApiResponse<RecipeDto>>(await _http.GetAsync($"api/recipes/{id}"));
    /// <summary>
    /// POST creates the recipe and returns it.
    /// </summary>
    public async Task<ApiResponse<RecipeDto>?> CreateRecipeAsync(RecipeDto r)
        => await Deserialize<ApiResponse<RecipeDto>>(await _http.PostAsJsonAsync("api/recipes", r, JsonOpts));
    /// <summary>
    /// The PUT path takes r.Id, so the DTO must carry the recipe's id.
    /// </summary>
    public async Task<ApiResponse?> UpdateRecipeAsync(RecipeDto r)
        => await Deserialize<ApiResponse>(await _http.PutAsJsonAsync($"api/recipes/{r.Id}", r, JsonOpts));
    /// <summary>
    /// Draft changes are sent with a PUT under the recipe.
    /// </summary>
    public async Task<ApiResponse?> SaveRecipeDraftAsync(int id, RecipeDraftRequest req)
        => await Deserialize<ApiResponse>(await _http.PutAsJsonAsync($"api/recipes/{id}/draft", req, JsonOpts));
    /// <summary>
    /// Discarding the draft is a DELETE on the same draft path.
    /// </summary>
    public async Task<ApiResponse?> DiscardRecipeDraftAsync(int id)
        => await Deserialize<ApiResponse>(await _http.DeleteAsync($"api/recipes/{id}/draft"));
    // E-signed actions via PostSigned.
    public Task<ApiResponse<object>?> ApproveRecipeAsync(int id, int version, string? pw, string? reason)
        => PostSigned<object>($"api/recipes/{id}/versions/{version}/approve", null, pw, reason);
    /// <summary>
    /// Preview is a plain GET, while approve and download on either side are signed POSTs with no
    /// body.
    /// </summary>
    public async Task<ApiResponse<List<RecipePreviewRow>>?> PreviewRecipeAsync(int id, int version)
        => await Deserialize<ApiResponse<List<RecipePreviewRow>>>(await _http.GetAsync($"api/recipes/{id}/versions/{version}/preview"));
    /// <summary>
    /// Download is signed and returns the resulting download record.
    /// </summary>
    public Task<ApiResponse<RecipeDownloadDto>?> DownloadRecipeAsync(int id, int version, string? pw, string? reason)
        => PostSigned<RecipeDownloadDto>($"api/recipes/{id}/versions/{version}/download", null, pw, reason);
    /// <summary>
    /// recipeId adds a query only when set.
    /// </summary>
    public async Task<ApiResponse<List<RecipeDownloadDto>>?> GetRecipeDownloadsAsync(int? recipeId = null)
        => await Deserialize<ApiResponse<List<RecipeDownloadDto>>>(
            await _http.GetAsync("api/recipes/downloads" + (recipeId.HasValue ? $"?recipeId={recipeId.Value}" : "")));
    // Period report of recipe changes.
    public async Task<ApiResponse<List<RecipeChangeEvent>>?> GetRecipeReportAsync(DateTime fromUtc, DateTime toUtc)
        => await Deserialize<ApiResponse<List<RecipeChangeEvent>>>(
            await _http.GetAsync($"api/recipes/report?from={Uri.EscapeDataString(fromUtc.ToString("o"))}&to={Uri.EscapeDataString(toUtc.ToString("o"))}"));
    // Same report as a server-rendered PDF.
    public async Task<byte[]> GetRecipeReportPdfAsync(DateTime fromUtc, DateTime toUtc)
        => await _http.GetByteArrayAsync($"api/recipes/report/pdf?from={Uri.EscapeDataString(fromUtc.ToString("o"))}&to={Uri.EscapeDataString(toUtc.ToString("o"))}");

    // Device Templates
    public async Task<ApiResponse<List<ModbusDatalogger.Contracts.DeviceTemplateSummary>>?> GetTemplatesAsync()
        => await Deserialize<ApiResponse<List<ModbusDatalogger.Contracts.DeviceTemplateSummary>>>(await _http.GetAsync("api/templates"));
    /// <summary>
    /// The key is escaped into the path.
    /// </summary>
    public async Task<ApiResponse<ModbusDatalogger.Contracts.DeviceTemplateDto>?> GetTemplateAsync(string key)
        => await Deserialize<ApiResponse<ModbusDatalogger.Contracts.DeviceTemplateDto>>(await _http.GetAsync("api/templates/" + Uri.EscapeDataString(key)));
    /// <summary>
    /// Import posts the whole template DTO.
    /// </summary>
    public async Task<ApiResponse<ModbusDatalogger.Contracts.DeviceTemplateDto>?> ImportTemplateAsync(ModbusDatalogger.Contracts.DeviceTemplateDto t)
        => await Deserialize<ApiResponse<ModbusDatalogger.Contracts.DeviceTemplateDto>>(await _http.PostAsJsonAsync("api/templates", t, JsonOpts));
    /// <summary>
    /// DELETE with the key escaped into the path.
    /// </summary>
    public async Task<ApiResponse?> DeleteTemplateAsync(string key)
        => await Deserialize<ApiResponse>(await _http.DeleteAsync("api/templates/" + Uri.EscapeDataString(key)));
    /// <summary>
    /// Export returns bytes and throws on an error status.
    /// </summary>
    public async Task<byte[]> ExportTemplateAsync(string key)
        => await _http.GetByteArrayAsync("api/templates/" + Uri.EscapeDataString(key) + "/export");
    /// <summary>
    /// Creating a template from a device is a GET carrying key, manufacturer and model, each
    /// escaped.
    /// </summary>
    public async Task<ApiResponse<ModbusDatalogger.Contracts.DeviceTemplateDto>?> TemplateFromDeviceAsync(int deviceId, string key, string manufacturer, string model)
        => await Deserialize<ApiResponse<ModbusDatalogger.Contracts.DeviceTemplateDto>>(await _http.GetAsync($"api/templates/from-device/{deviceId}?key={Uri.EscapeDataString(key)}&manufacturer={Uri.EscapeDataString(manufacturer)}&model={Uri.EscapeDataString(model)}"));
    /// <summary>
    /// Posts the apply request to the escaped key's apply path.
    /// </summary>
    public async Task<ApiResponse<ModbusDatalogger.Contracts.ApplyTemplateResult>?> ApplyTemplateAsync(string key, ModbusDatalogger.Contracts.ApplyTemplateRequest req)
        => await Deserialize<ApiResponse<ModbusDatalogger.Contracts.ApplyTemplateResult>>(await _http.PostAsJsonAsync("api/templates/" + Uri.EscapeDataString(key) + "/apply", req, JsonOpts));

    // Trend views / annotations
    public async Task<ApiResponse<List<TrendViewDto>>?> GetTrendViewsAsync()
        => await Deserialize<ApiResponse<List<TrendViewDto>>>(await _http.GetAsync("api/trends/views"));
    /// <summary>
    /// An Id of 0 posts a new view, and any other id is PUT to that view. Only the chosen request
    /// is awaited.
    /// </summary>
    public async Task<ApiResponse<TrendViewDto>?> SaveTrendViewAsync(TrendViewDto v)
        => await Deserialize<ApiResponse<TrendViewDto>>(v.Id == 0
            ? await _http.PostAsJsonAsync("api/trends/views", v, JsonOpts)
            : await _http.PutAsJsonAsync($"api/trends/views/{v.Id}", v, JsonOpts));
    /// <summary>
    /// DELETE by view id.
    /// </summary>
    public async Task<ApiResponse?> DeleteTrendViewAsync(int id)
        => await Deserialize<ApiResponse>(await _http.DeleteAsync($"api/trends/views/{id}"));
    /// <summary>
    /// The tags are joined by commas and escaped as one value, as in the trend calls.
    /// </summary>
    public async Task<ApiResponse<List<TrendAnnotationDto>>?> GetTrendAnnotationsAsync(DateTime fromUtc, DateTime toUtc, IEnumerable<string> tags)
        => await Deserialize<ApiResponse<List<TrendAnnotationDto>>>(await _http.GetAsync($"api/trends/annotations?from={Uri.EscapeDataString(fromUtc.ToString("o"))}&to={Uri.EscapeDataString(toUtc.ToString("o"))}&tags={Uri.EscapeDataString(string.Join(",", tags))}"));
    /// <summary>
    /// Posts the annotation and returns it.
    /// </summary>
    public async Task<ApiResponse<TrendAnnotationDto>?> AddTrendAnnotationAsync(TrendAnnotationDto a)
        => await Deserialize<ApiResponse<TrendAnnotationDto>>(await _http.PostAsJsonAsync("api/trends/annotations", a, JsonOpts));
    /// <summary>
    /// Annotation ids are longs.
    /// </summary>
    public async Task<ApiResponse?> DeleteTrendAnnotationAsync(long id)
        => await Deserialize<ApiResponse>(await _http.DeleteAsync($"api/trends/annotations/{id}"));
    /// <summary>
    /// CSV export bytes; throws on an error status.
    /// </summary>
    public async Task<byte[]> ExportTrendCsvAsync(IEnumerable<string> tags, DateTime fromUtc, DateTime toUtc)
        => await _http.GetByteArrayAsync($"api/trends/export?tags={Uri.EscapeDataString(string.Join(",", tags))}&from={Uri.EscapeDataString(fromUtc.ToString("o"))}&to={Uri.EscapeDataString(toUtc.ToString("o"))}");

    // Report presets
    public async Task<ApiResponse<List<ReportPresetDto>>?> GetReportPresetsAsync()
        => await Deserialize<ApiResponse<List<ReportPresetDto>>>(await _http.GetAsync("api/reports/presets"));
    /// <summary>
    /// Same create-or-update choice on Id as SaveTrendViewAsync.
    /// </summary>
    public async Task<ApiResponse<ReportPresetDto>?> SaveReportPresetAsync(ReportPresetDto p)
        => await Deserialize<ApiResponse<ReportPresetDto>>(p.Id == 0
            ? await _http.PostAsJsonAsync("api/reports/presets", p, JsonOpts)
            : await _http.PutAsJsonAsync($"api/reports/presets/{p.Id}", p, JsonOpts));
    /// <summary>
    /// DELETE by preset id.
    /// </summary>
    public async Task<ApiResponse?> DeleteReportPresetAsync(int id)
        => await Deserialize<ApiResponse>(await _http.DeleteAsync($"api/reports/presets/{id}"));

    // ===== Scripts =====
    public Task<ApiResponse<ScriptRunResult>?> RunUiScriptAsync(UiScriptRunRequest request) =>
    this.SendAsync<ApiResponse<ScriptRunResult>>(HttpMethod.Post, "api/scripts/ui/run", request);
    /// <summary>
    /// Test run of a posted script, without a signature.
    /// </summary>
    public Task<ApiResponse<ScriptRunResult>?> TestScriptAsync(ScriptTestRequest request) =>
    this.SendAsync<ApiResponse<ScriptRunResult>>(HttpMethod.Post, "api/scripts/test", request);
    /// <summary>
    /// GET listing the scripts.
    /// </summary>
    public Task<ApiResponse<List<ScriptDto>>?> GetScriptsAsync() =>
    this.SendAsync<ApiResponse<List<ScriptDto>>>(HttpMethod.Get, "api/scripts");
    /// <summary>
    /// A signed PUT handles both create and update.
    /// </summary>
    public Task<ApiResponse<ScriptDto>?> SaveScriptAsync(ScriptDto script, ESign? sign = null) =>
    this.SendAsync<ApiResponse<ScriptDto>>(HttpMethod.Put, "api/scripts", script, sign);
    /// <summary>
    /// DELETE with no body and optional signature headers.
    /// </summary>
    public Task<ApiResponse?> DeleteScriptAsync(int id, ESign? sign = null) =>
    this.SendAsync<ApiResponse>(HttpMethod.Delete, $"api/scripts/{id}", null, sign);
    /// <summary>
    /// Signed POST with no body.
    /// </summary>
    public Task<ApiResponse<ScriptRunResult>?> RunScriptNowAsync(int id, ESign? sign = null) =>
    this.SendAsync<ApiResponse<ScriptRunResult>>(HttpMethod.Post, $"api/scripts/{id}/run", null, sign);
    /// <summary>
    /// Unlike SetDeviceEnabledAsync, the flag travels as an enabled query value on a single enable
    /// path.
    /// </summary>
    public Task<ApiResponse?> SetScriptEnabledAsync(int id, bool enabled, ESign? sign = null) =>
    this.SendAsync<ApiResponse>(HttpMethod.Post, $"api/scripts/{id}/enable?enabled={(enabled ? "true" : "false")}", null, sign);
    /// <summary>
    /// GET of the scripts' status list.
    /// </summary>
    public Task<ApiResponse<List<ScriptStatusDto>>?> GetScriptStatusAsync() =>
    this.SendAsync<ApiResponse<List<ScriptStatusDto>>>(HttpMethod.Get, "api/scripts/status");
    /// <summary>
    /// after is sent as a number in the query.
    /// </summary>
    public Task<ApiResponse<List<ScriptConsoleLine>>?> GetScriptConsoleAsync(long after) =>
    this.SendAsync<ApiResponse<List<ScriptConsoleLine>>>(HttpMethod.Get, $"api/scripts/console?after={after}");
    /// <summary>
    /// GET of the script settings.
    /// </summary>
    public Task<ApiResponse<ScriptSettingsDto>?> GetScriptSettingsAsync() =>
    this.SendAsync<ApiResponse<ScriptSettingsDto>>(HttpMethod.Get, "api/scripts/settings");
    /// <summary>
    /// Signed PUT returning the stored settings.
    /// </summary>
    public Task<ApiResponse<ScriptSettingsDto>?> SaveScriptSettingsAsync(ScriptSettingsDto settings, ESign? sign = null) =>
    this.SendAsync<ApiResponse<ScriptSettingsDto>>(HttpMethod.Put, "api/scripts/settings", settings, sign);

    // ===== HMI write batch =====
    public async Task<ApiResponse<List<HmiWriteResult>>?> HmiWriteBatchAsync(IEnumerable<(string Tag, double Value)> writes, string source, string? eSignPassword = null, string? eSignReason = null)
    {
        // The body holds writes as a list of tag and value pairs plus the source label; ToList
        // enumerates the input once while the request is built.
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/hmi/write-batch")
        {
            Content = JsonContent.Create(new
            {
                writes = writes.Select(w => new { tag = w.Tag, value = w.Value }).ToList(),
                source
            }, options: JsonOpts)
        };
        // Optional signature headers, added only when non-empty.
        AddESign(req, eSignPassword, eSignReason);
        // Each write has its own result in the returned list.
        return await Deserialize<ApiResponse<List<HmiWriteResult>>>(await _http.SendAsync(req));
    }

    // ===== Project assets =====
    public Task<ApiResponse<List<AssetInfo>>?> GetAssetsAsync(string? kind = null) =>
        this.SendAsync<ApiResponse<List<AssetInfo>>>(HttpMethod.Get, "api/assets" + (kind == null ? "" : $"?kind={Uri.EscapeDataString(kind)}"));

    // Upload a file (multipart); name is optional.
    public async Task<ApiResponse<AssetInfo>?> UploadAssetAsync(string fileName, string contentType, Stream content, string? name = null)
    {
        // Disposing the form also disposes the file content and, with it, the caller's stream when
        // the method returns.
        using var form = new MultipartFormDataContent();
        var file = new StreamContent(content);
        // An empty content type falls back to application/octet-stream.
        file.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType);
        // The part is named file and carries the given file name.
        form.Add(file, "file", fileName);
        // The optional name is sent as a second form field only when it has text.
        if (!string.IsNullOrWhiteSpace(name)) form.Add(new StringContent(name!), "name");
        // A transport failure returns an envelope with Success false and the exception message,
        // rather than the empty envelope SendAsync would give.
        try { return await Deserialize<ApiResponse<AssetInfo>>(await _http.PostAsync("api/assets", form)); }
        catch (HttpRequestException ex) { return new ApiResponse<AssetInfo> { Success = false, Message = ex.Message }; }
    }
    /// <summary>
    /// DELETE through SendAsync, so a network failure yields an empty envelope.
    /// </summary>
    public Task<ApiResponse?> DeleteAssetAsync(int id) =>
        this.SendAsync<ApiResponse>(HttpMethod.Delete, $"api/assets/{id}");
    /// <summary>
    /// Relative path only; no request is made.
    /// </summary>
    public static string AssetUrl(int id) => $"api/assets/{id}";

    // ===== Revisions =====
    public Task<ApiResponse<List<RevisionSummary>>?> GetRevisionsAsync(string docType, int docId) =>
        this.SendAsync<ApiResponse<List<RevisionSummary>>>(HttpMethod.Get, $"api/revisions/{docType}/{docId}");
    /// <summary>
    /// Revision items are addressed by a long id under the item segment.
    /// </summary>
    public Task<ApiResponse<RevisionDoc>?> GetRevisionAsync(long id) =>
        this.SendAsync<ApiResponse<RevisionDoc>>(HttpMethod.Get, $"api/revisions/item/{id}");
}
