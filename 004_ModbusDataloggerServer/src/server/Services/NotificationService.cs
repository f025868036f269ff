/*
 * Stores one notification-settings row and sends alarm messages by SMTP email, a JSON webhook,
 * Telegram bot messages, WhatsApp (cloud API or a local bridge), SMS and Twilio voice calls.
 * Secret fields are kept protected in the database: GetSettingsAsync unprotects them for the
 * senders, while GetSettingsForClientAsync and SaveSettingsAsync hand back masked copies, and
 * saving merges submitted secrets with the stored ones. DeliverAsync sends one alarm transition to
 * every enabled channel and logs each channel's failure without stopping. SendToAsync sends one
 * escalation message to one contact and returns (ok, detail) instead of throwing. WhatsApp status,
 * QR and logout calls use the injected bridge worker when there is one, and otherwise the bridge's
 * HTTP endpoints.
 */
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// Delivers alarm transitions (and handles test sends).
/// - SMTP email — System.Net.Mail
/// - Webhook — HTTP POST JSON
/// - Telegram — Bot API sendMessage
/// - WhatsApp — cloud API or local bridge
/// </summary>
public class NotificationService : INotificationService
{
    /// <summary>
    /// Each method creates and disposes its own short-lived context from this factory, so no
    /// context or tracked entity lives between calls.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IAuditLogService _audit;
    private readonly IDiagnosticsService _diagnostics;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<NotificationService> _logger;
    private readonly ISecretProtector _secrets;
    /// <summary>
    /// Optional; when null, the WhatsApp QR, status and logout methods fall back to HTTP calls
    /// against the configured bridge URL.
    /// </summary>
    private readonly Workers.WhatsAppBridgeWorker? _bridge;

    public NotificationService(IDbContextFactory<AppDbContext> dbFactory, IAuditLogService audit,
        IDiagnosticsService diagnostics, IHttpClientFactory httpFactory, ILogger<NotificationService> logger,
        ISecretProtector secrets, Workers.WhatsAppBridgeWorker? bridge = null)
    {
        _dbFactory = dbFactory;
        _audit = audit;
        _diagnostics = diagnostics;
        _httpFactory = httpFactory;
        _logger = logger;
        _secrets = secrets;
        _bridge = bridge;
    }

    /// <summary>
    /// Reads the first settings row untracked, or a default instance when none exists, so callers
    /// never get null. Because the row is untracked and nothing is saved, unprotecting the secret
    /// fields changes only the returned object. Senders need these plaintext values because they
    /// put them straight into credentials, URLs and headers.
    /// </summary>
    public async Task<NotificationSettings> GetSettingsAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var s = await db.NotificationSettings.AsNoTracking().FirstOrDefaultAsync() ?? new NotificationSettings();
        // hand the plaintext (internal) copy to the dispatchers
        s.SmtpPassword = _secrets.Unprotect(s.SmtpPassword);
        s.TelegramBotToken = _secrets.Unprotect(s.TelegramBotToken);
        s.WhatsAppApiToken = _secrets.Unprotect(s.WhatsAppApiToken);
        s.TwilioAuthToken = _secrets.Unprotect(s.TwilioAuthToken);
        s.SmsGatewayHeaders = _secrets.Unprotect(s.SmsGatewayHeaders);
        return s;
    }

    /// <summary>GET copy safe to return to the client: secrets replaced by presence markers.</summary>
    public async Task<NotificationSettings> GetSettingsForClientAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Same lookup as GetSettingsAsync, but each secret is replaced by the MaskOf result, so
        // this path never unprotects anything.
        var s = await db.NotificationSettings.AsNoTracking().FirstOrDefaultAsync() ?? new NotificationSettings();
        s.SmtpPassword = _secrets.MaskOf(s.SmtpPassword);
        s.TelegramBotToken = _secrets.MaskOf(s.TelegramBotToken);
        s.WhatsAppApiToken = _secrets.MaskOf(s.WhatsAppApiToken);
        s.TwilioAuthToken = _secrets.MaskOf(s.TwilioAuthToken);
        s.SmsGatewayHeaders = _secrets.MaskOf(s.SmsGatewayHeaders);
        return s;
    }

    /// <summary>
    /// Persists the settings. Secret fields submitted as a presence marker / blank keep the
    /// currently stored secret (the client never sees plaintext, so editing other fields must
    /// not wipe it). Only an explicit <see cref="ModbusDatalogger.Server.Security.SecretProtector.ClearToken"/>
    /// removes a secret. Returns the saved row with secrets masked (safe to send back).
    /// </summary>
    public async Task<NotificationSettings> SaveSettingsAsync(NotificationSettings settings, string? userId, string? userName, string? ip)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Tracked query, so the assignments below are picked up by SaveChangesAsync. When no row
        // exists, a fresh entity is filled in and added only at the end.
        var s = await db.NotificationSettings.FirstOrDefaultAsync();
        bool isNew = s == null;
        s ??= new NotificationSettings();

        s.SmtpEnabled = settings.SmtpEnabled;
        s.SmtpHost = settings.SmtpHost.Trim();
        s.SmtpPort = settings.SmtpPort;
        s.SmtpUseTls = settings.SmtpUseTls;
        s.SmtpUser = settings.SmtpUser.Trim();
        // Merge takes (submitted, stored) in that order; the result is what gets persisted.
        s.SmtpPassword = _secrets.Merge(settings.SmtpPassword, s.SmtpPassword);
        s.SmtpFrom = settings.SmtpFrom.Trim();
        s.EmailRecipients = settings.EmailRecipients.Trim();

        s.WebhookEnabled = settings.WebhookEnabled;
        s.WebhookUrl = settings.WebhookUrl.Trim();

        s.TelegramEnabled = settings.TelegramEnabled;
        s.TelegramBotToken = _secrets.Merge(settings.TelegramBotToken?.Trim(), s.TelegramBotToken);
        s.TelegramChatId = settings.TelegramChatId.Trim();

        s.WhatsAppEnabled = settings.WhatsAppEnabled;
        // A blank bridge or API URL gets the same default that the WhatsApp senders use. The
        // trailing slash is stripped because callers append paths such as "/send" and
        // "/waInstance…".
        s.WhatsAppBridgeUrl = string.IsNullOrWhiteSpace(settings.WhatsAppBridgeUrl) ? "http://127.0.0.1:5180" : settings.WhatsAppBridgeUrl.Trim().TrimEnd('/');
        s.WhatsAppApiUrl = string.IsNullOrWhiteSpace(settings.WhatsAppApiUrl) ? "https://api.greenapi.com" : settings.WhatsAppApiUrl.Trim().TrimEnd('/');
        s.WhatsAppApiToken = _secrets.Merge(settings.WhatsAppApiToken?.Trim(), s.WhatsAppApiToken);
        s.WhatsAppInstanceId = settings.WhatsAppInstanceId.Trim();
        s.WhatsAppRecipients = settings.WhatsAppRecipients.Trim();

        s.MinPriority = settings.MinPriority;
        s.NotifyOnCleared = settings.NotifyOnCleared;
        // A negative throttle is clamped, e.g. -30 is stored as 0.
        s.ThrottleSeconds = Math.Max(0, settings.ThrottleSeconds);

        // Voice calls / SMS (Twilio or HTTP gateway)
        s.TwilioAccountSid = (settings.TwilioAccountSid ?? "").Trim();
        s.TwilioAuthToken = _secrets.Merge(settings.TwilioAuthToken?.Trim(), s.TwilioAuthToken);
        s.TwilioFromNumber = (settings.TwilioFromNumber ?? "").Trim();
        s.SmsGatewayUrl = (settings.SmsGatewayUrl ?? "").Trim();
        // Only the exact string "POST" selects POST; "post", null or anything else is stored as
        // "GET". This matches the equality test in GatewayRequest.
        s.SmsGatewayMethod = settings.SmsGatewayMethod == "POST" ? "POST" : "GET";
        s.SmsGatewayBody = settings.SmsGatewayBody ?? "";
        // The gateway header block is handled as a secret and merged untrimmed, so its line layout
        // is kept for GatewayRequest's parsing.
        s.SmsGatewayHeaders = _secrets.Merge(settings.SmsGatewayHeaders, s.SmsGatewayHeaders);
        // The trailing slash is removed because SendToAsync appends "/api/notify/twilio/voice" to
        // this value.
        s.PublicBaseUrl = (settings.PublicBaseUrl ?? "").Trim().TrimEnd('/');
        s.TelegramAckEnabled = settings.TelegramAckEnabled;

        s.UpdatedAt = DateTime.UtcNow;
        if (isNew) db.NotificationSettings.Add(s);
        await db.SaveChangesAsync();
        // The audit entry is written after the save, so s.Id holds the database key even for a
        // newly added row. Its summary carries only on/off flags, the SMTP host and the priority
        // threshold, never secret values.
        await _audit.LogAsync(userId, userName, "Notification Settings Updated", "Config", "NotificationSettings", s.Id.ToString(), null, null, ip,
            $"SMTP={(s.SmtpEnabled ? s.SmtpHost : "off")}, Webhook={(s.WebhookEnabled ? "on" : "off")}, Telegram={(s.TelegramEnabled ? "on" : "off")}, WhatsApp={(s.WhatsAppEnabled ? "on" : "off")}, MinPriority={s.MinPriority}");
        // return a sanitised copy, never the row's plaintext secrets
        s.SmtpPassword = _secrets.MaskOf(s.SmtpPassword);
        // These assignments change the tracked entity after SaveChangesAsync has run. No further
        // save follows and the context is disposed on return, so the database keeps the merged
        // values.
        s.TelegramBotToken = _secrets.MaskOf(s.TelegramBotToken);
        s.WhatsAppApiToken = _secrets.MaskOf(s.WhatsAppApiToken);
        s.TwilioAuthToken = _secrets.MaskOf(s.TwilioAuthToken);
        s.SmsGatewayHeaders = _secrets.MaskOf(s.SmsGatewayHeaders);
        return s;
    }

    /// <summary>
    /// Sends a fixed test message on one channel using unprotected settings. Unlike DeliverAsync,
    /// it ignores the Enabled flags. Any exception from a sender becomes (false, "Send failed: …")
    /// instead of propagating.
    /// </summary>
    public async Task<(bool ok, string message)> SendTestAsync(string channel)
    {
        var s = await GetSettingsAsync();
        try
        {
            // The channel name is matched case-insensitively, so "Email" and "EMAIL" both reach
            // the email case.
            switch (channel.ToLowerInvariant())
            {
                case "email":
                    await SendEmailCoreAsync(s, "[Torroria SENTRIQ] Test notification",
                        $"This is a test notification from Torroria SENTRIQ on {Environment.MachineName}.\r\nIf you can read this, SMTP is configured correctly.");
                    return (true, "Test email sent. Check the recipient inbox.");
                case "webhook":
                    await SendWebhookAsync(s, new { type = "test", source = "Torroria SENTRIQ", host = Environment.MachineName, time = DateTime.UtcNow });
                    return (true, "Webhook POST delivered.");
                case "telegram":
                    await SendTelegramAsync(s, $"✅ Test notification from Torroria SENTRIQ on {Environment.MachineName}");
                    return (true, "Telegram message sent.");
                case "whatsapp":
                    await SendWhatsAppAsync(s, $"✅ Test notification from Torroria SENTRIQ on {Environment.MachineName}");
                    return (true, "WhatsApp message(s) sent.");
                default:
                    return (false, $"Unknown channel '{channel}'.");
            }
        }
        catch (Exception ex) { return (false, "Send failed: " + ex.Message); }
    }

    /// <summary>
    /// Builds the subject and plain text once, then tries email, webhook, Telegram and WhatsApp in
    /// that order, each only when its flag and key setting are present. The caller must pass
    /// settings with plaintext secrets, e.g. from GetSettingsAsync. Each channel has its own
    /// try/catch, so a failure is logged via LogFailAsync and later channels still run; nothing is
    /// thrown to the caller.
    /// </summary>
    public async Task DeliverAsync(AlarmTransition t, NotificationSettings s)
    {
        // A cleared transition gets a check mark; otherwise "Critical" gets red and any other
        // priority orange. For example, Type "Raised" with Priority "High" gives the orange icon.
        var icon = t.Type == "Cleared" ? "✅" : (t.Rule.Priority == "Critical" ? "🟥" : "🟠");
        var subject = $"[Torroria SENTRIQ] {t.Rule.Priority} alarm {t.Type}: {t.Rule.Name}";
        // The value format keeps up to three decimals, e.g. 12.34567 becomes "12.346" and 5
        // becomes "5". The timestamp is printed as-is and labelled UTC without conversion.
        var plain = $"{icon} {t.Rule.Priority}: {t.Rule.Name} {t.Type}\r\n{t.Message}\r\n" +
                    $"Tag: {t.Rule.Tag}   Value: {t.Value:0.###}\r\n" +
                    $"Time: {t.Timestamp:yyyy-MM-dd HH:mm:ss} UTC\r\n" +
                    $"Host: {Environment.MachineName}";

        if (s.SmtpEnabled && !string.IsNullOrWhiteSpace(s.SmtpHost))
        {
            try { await SendEmailCoreAsync(s, subject, plain); }
            catch (Exception ex) { await LogFailAsync("email", ex); }
        }
        if (s.WebhookEnabled && !string.IsNullOrWhiteSpace(s.WebhookUrl))
        {
            try
            {
                await SendWebhookAsync(s, new
                {
                    type = "alarm",
                    transition = t.Type,
                    rule = t.Rule.Name,
                    tag = t.Rule.Tag,
                    priority = t.Rule.Priority,
                    value = t.Value,
                    message = t.Message,
                    timestamp = t.Timestamp
                });
            }
            catch (Exception ex) { await LogFailAsync("webhook", ex); }
        }
        if (s.TelegramEnabled && !string.IsNullOrWhiteSpace(s.TelegramBotToken))
        {
            // The asterisks and backticks are Markdown bold and code markers, which work because
            // SendTelegramToAsync sets parse_mode to Markdown.
            try { await SendTelegramAsync(s, $"{icon} *{t.Rule.Priority}* {t.Type}: {t.Rule.Name}\n{t.Message}\n`{t.Timestamp:HH:mm:ss}` UTC"); }
            catch (Exception ex) { await LogFailAsync("telegram", ex); }
        }
        // This gate checks recipients rather than a token, because SendWhatsAppAsync can fall back
        // to the bridge, which needs no token.
        if (s.WhatsAppEnabled && !string.IsNullOrWhiteSpace(s.WhatsAppRecipients))
        {
            try { await SendWhatsAppAsync(s, $"{icon} *{t.Rule.Priority}* {t.Type}: {t.Rule.Name}\n{t.Message}\n{t.Timestamp:HH:mm:ss} UTC"); }
            catch (Exception ex) { await LogFailAsync("whatsapp", ex); }
        }
    }

    /// <summary>System-generated email (e.g. a PDF report). Uses the saved SMTP settings.
    /// Optionally attaches a file.</summary>
    public async Task SendEmailAsync(string subject, string body, string? recipientsOverride = null,
        byte[]? attachment = null, string? attachmentName = null, string? attachmentMime = null)
    {
        // Unlike SendEmailCoreAsync, this entry point enforces the enabled flag and host, throwing
        // InvalidOperationException. SMTP errors propagate to the caller.
        var s = await GetSettingsAsync();
        if (!s.SmtpEnabled || string.IsNullOrWhiteSpace(s.SmtpHost))
            throw new InvalidOperationException("SMTP is not enabled/configured in notification settings.");
        await SendEmailCoreAsync(s, subject, body, recipientsOverride, attachment, attachmentName, attachmentMime);
    }

    private static async Task SendEmailCoreAsync(NotificationSettings s, string subject, string body,
        string? recipientsOverride = null, byte[]? attachment = null, string? attachmentName = null, string? attachmentMime = null)
    {
        var recips = (string.IsNullOrWhiteSpace(recipientsOverride) ? s.EmailRecipients : recipientsOverride)
            .Split(new[] { ';', ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (recips.Length == 0) throw new InvalidOperationException("No email recipients configured.");

        // A port of zero or below falls back to 587.
        using var client = new SmtpClient(s.SmtpHost, s.SmtpPort <= 0 ? 587 : s.SmtpPort)
        {
            EnableSsl = s.SmtpUseTls,
            DeliveryMethod = SmtpDeliveryMethod.Network
        };
        // Credentials are attached only when a user name is set; otherwise the client connects
        // without authentication.
        if (!string.IsNullOrWhiteSpace(s.SmtpUser))
            client.Credentials = new NetworkCredential(s.SmtpUser, s.SmtpPassword);

        // The sender falls back to the SMTP user name. If both are blank, the MailAddress
        // constructor rejects the empty address and the send fails.
        var from = string.IsNullOrWhiteSpace(s.SmtpFrom) ? s.SmtpUser : s.SmtpFrom;
        using var msg = new MailMessage { From = new MailAddress(from, "Torroria SENTRIQ"), Subject = subject, Body = body, BodyEncoding = Encoding.UTF8 };
        foreach (var r in recips) msg.To.Add(r);
        // An empty array counts as no attachment. Without a name or MIME type, the defaults
        // "report.pdf" and application/octet-stream are used.
        if (attachment != null && attachment.Length > 0)
        {
            var ms = new MemoryStream(attachment);
            msg.Attachments.Add(new Attachment(ms, attachmentName ?? "report.pdf", attachmentMime ?? "application/octet-stream"));
        }
        await client.SendMailAsync(msg);
    }

    private async Task SendWebhookAsync(NotificationSettings s, object payload)
    {
        // Uses the named "notifications" client, with the timeout set to 10 seconds for this send.
        var http = _httpFactory.CreateClient("notifications");
        http.Timeout = TimeSpan.FromSeconds(10);
        var json = JsonSerializer.Serialize(payload);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        var resp = await http.PostAsync(s.WebhookUrl, content);
        // A non-2xx status throws here, which DeliverAsync logs and SendTestAsync reports as a
        // failed send.
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>Sends a Telegram bot message to the configured chat (group chat IDs are negative).</summary>
    private Task SendTelegramAsync(NotificationSettings s, string text)
        => SendTelegramToAsync(s, s.TelegramChatId, text);

    /// <summary>Sends a Telegram bot message to a specific chat, optionally with inline buttons
    /// (used for escalations with acknowledge support).</summary>
    private async Task SendTelegramToAsync(NotificationSettings s, string chatId, string text, object? replyMarkup = null)
    {
        var http = _httpFactory.CreateClient("notifications");
        http.Timeout = TimeSpan.FromSeconds(10);
        // The bot token is part of the request path, so a blank token produces an invalid URL and
        // the request fails.
        var url = $"https://api.telegram.org/bot{s.TelegramBotToken}/sendMessage";
        // Two anonymous shapes are used so reply_markup is left out entirely when there are no
        // buttons, rather than sent as null. The object cast gives both branches of the
        // conditional a common type.
        var payload = replyMarkup == null
            ? (object)new { chat_id = chatId, text, parse_mode = "Markdown" }
            : new { chat_id = chatId, text, parse_mode = "Markdown", reply_markup = replyMarkup };
        var json = JsonSerializer.Serialize(payload);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        var resp = await http.PostAsync(url, content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Chooses the cloud API when both instance id and token are set, and otherwise the local
    /// bridge, never both. Recipients are sent one POST each, in sequence. The first non-success
    /// status throws, so recipients after it are not tried.
    /// </summary>
    private async Task SendWhatsAppAsync(NotificationSettings s, string text, string? recipientsOverride = null)
    {
        // Unlike email, any non-null override is used even if blank; a blank list yields zero
        // recipients and the throw below. SendToAsync checks the phone first to avoid that.
        var recipients = (recipientsOverride ?? s.WhatsAppRecipients)
            .Split(new[] { ';', ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (recipients.Length == 0) throw new InvalidOperationException("No WhatsApp recipients configured.");
        var http = _httpFactory.CreateClient("notifications");
        // A 30-second timeout, longer than the other channels, applies to each per-recipient
        // request.
        http.Timeout = TimeSpan.FromSeconds(30);

        // 1. Cloud API (GreenAPI)
        if (!string.IsNullOrWhiteSpace(s.WhatsAppInstanceId) && !string.IsNullOrWhiteSpace(s.WhatsAppApiToken))
        {
            // The blank-URL default is applied again for rows that were never saved through
            // SaveSettingsAsync.
            var baseUrl = string.IsNullOrWhiteSpace(s.WhatsAppApiUrl) ? "https://api.greenapi.com" : s.WhatsAppApiUrl.Trim().TrimEnd('/');
            var url = $"{baseUrl}/waInstance{s.WhatsAppInstanceId}/sendMessage/{s.WhatsAppApiToken}";
            foreach (var r in recipients)
            {
                // A leading '+', spaces and hyphens are removed, e.g. "+91 90000-00000" becomes
                // "919000000000". A bare "9000000000" is 10 digits starting with '9', so it also
                // becomes "919000000000", while "5000000000" starts with '5' and stays unchanged.
                var phone = r.TrimStart('+').Replace(" ", "").Replace("-", "").Trim();
                if (string.IsNullOrWhiteSpace(phone)) continue;
                // GreenAPI requires country code on chatId (no leading +)
                if (phone.Length == 10 && phone[0] >= '6' && phone[0] <= '9') phone = "91" + phone; // default to India if 10 digits
                // The chat id is the normalised digits followed by "@c.us".
                var payload = new { chatId = $"{phone}@c.us", message = text };
                using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                var resp = await http.PostAsync(url, content);
                resp.EnsureSuccessStatusCode();
            }
            // Returning here keeps the bridge from also sending after a cloud-API send.
            return;
        }

        // 2. Built-in WhatsApp Bridge (fallback)
        var bridgeUrl = string.IsNullOrWhiteSpace(s.WhatsAppBridgeUrl) ? "http://127.0.0.1:5180" : s.WhatsAppBridgeUrl.Trim().TrimEnd('/');
        foreach (var r in recipients)
        {
            var phone = r.TrimStart('+').Replace(" ", "").Replace("-", "").Trim();
            if (string.IsNullOrWhiteSpace(phone)) continue;
            if (phone.Length == 10 && phone[0] >= '6' && phone[0] <= '9') phone = "91" + phone; // default to India if 10 digits
            var payload = new { to = phone, message = text };
            using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            var resp = await http.PostAsync(bridgeUrl + "/send", content);
            resp.EnsureSuccessStatusCode();
        }
    }

    /// <summary>
    /// Settings are loaded before the try, so failures there propagate. An injected worker is
    /// started and asked for status with forceQr. A connected status returns no QR, and an
    /// available QR is returned for scanning. Otherwise the method still reports ok so the caller
    /// can show a waiting message and ask again. Without a worker, or when it returns null, the
    /// bridge's HTTP /status is polled. The outer catch turns worker exceptions into (false,
    /// message).
    /// </summary>
    public async Task<(bool Ok, string? Qr, string Message)> GetWhatsAppQrAsync()
    {
        var s = await GetSettingsAsync();
        try
        {
            if (_bridge != null)
            {
                await _bridge.EnsureStartedAsync();
                var status = await _bridge.GetStatusAsync(forceQr: true);
                if (status != null)
                {
                    if (status.Connected)
                        return (true, null, $"Connected to WhatsApp as +{status.User} ({status.Name ?? "Torroria Bot"})");
                    if (!string.IsNullOrEmpty(status.Qr))
                        return (true, status.Qr, "Scan the QR code with WhatsApp (Settings > Linked Devices)");
                    // ok is true because the bridge is reachable and only still preparing a QR;
                    // the caller is expected to retry.
                    return (true, null, $"WhatsApp status: {status.Status}. Generating QR code, please wait...");
                }
            }

            var bridgeUrl = string.IsNullOrWhiteSpace(s.WhatsAppBridgeUrl) ? "http://127.0.0.1:5180" : s.WhatsAppBridgeUrl.Trim().TrimEnd('/');
            var http = _httpFactory.CreateClient("notifications");
            http.Timeout = TimeSpan.FromSeconds(5);

            // Poll up to 10 times, 500 ms apart
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    // Each attempt can take up to the 5-second timeout plus the 500 ms delay, so
                    // the worst case is about 55 seconds before giving up.
                    var resp = await http.GetAsync(bridgeUrl + "/status");
                    if (resp.IsSuccessStatusCode)
                    {
                        var status = await resp.Content.ReadFromJsonAsync<Workers.WhatsAppStatusResult>();
                        if (status != null)
                        {
                            if (status.Connected)
                                return (true, null, $"Connected to WhatsApp as +{status.User} ({status.Name ?? "Torroria Bot"})");
                            if (!string.IsNullOrEmpty(status.Qr))
                                return (true, status.Qr, "Scan the QR code with WhatsApp (Settings > Linked Devices)");
                        }
                    }
                }
                catch { }
                await Task.Delay(500);
            }
            return (false, null, "WhatsApp Bridge is starting up... please refresh in a moment.");
        }
        catch (Exception ex)
        {
            return (false, null, $"WhatsApp Bridge error: {ex.Message}");
        }
    }

    /// <summary>
    /// Prefers the in-process worker. Otherwise it reads the bridge's /status over HTTP with a
    /// 3-second timeout, and any failure, including loading settings, yields null.
    /// </summary>
    public async Task<Workers.WhatsAppStatusResult?> GetWhatsAppStatusAsync()
    {
        if (_bridge != null)
        {
            return await _bridge.GetStatusAsync();
        }
        try
        {
            var s = await GetSettingsAsync();
            var bridgeUrl = string.IsNullOrWhiteSpace(s.WhatsAppBridgeUrl) ? "http://127.0.0.1:5180" : s.WhatsAppBridgeUrl.Trim().TrimEnd('/');
            var http = _httpFactory.CreateClient("notifications");
            http.Timeout = TimeSpan.FromSeconds(3);
            return await http.GetFromJsonAsync<Workers.WhatsAppStatusResult>(bridgeUrl + "/status");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Prefers the worker. Otherwise it posts to the bridge's "/logout" and returns true only on a
    /// 2xx status; exceptions yield false.
    /// </summary>
    public async Task<bool> LogoutWhatsAppAsync()
    {
        if (_bridge != null)
        {
            return await _bridge.LogoutAsync();
        }
        try
        {
            var s = await GetSettingsAsync();
            var bridgeUrl = string.IsNullOrWhiteSpace(s.WhatsAppBridgeUrl) ? "http://127.0.0.1:5180" : s.WhatsAppBridgeUrl.Trim().TrimEnd('/');
            var http = _httpFactory.CreateClient("notifications");
            http.Timeout = TimeSpan.FromSeconds(5);
            var resp = await http.PostAsync(bridgeUrl + "/logout", null);
            return resp.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    // ---------------------------------------------------------------
    // Escalation-aware delivery (Torroria SENTRIQ)
    // ---------------------------------------------------------------

    /// <summary>True if Twilio voice/SMS is configured.</summary>
    private static bool TwilioReady(NotificationSettings s)
        => !string.IsNullOrWhiteSpace(s.TwilioAccountSid) && !string.IsNullOrWhiteSpace(s.TwilioAuthToken) && !string.IsNullOrWhiteSpace(s.TwilioFromNumber);

    /// <summary>
    /// Sends one alarm message to one contact over one channel. The caller is expected to have
    /// verified the contact supports the channel (<see cref="NotifyContact.SupportsChannel"/>);
    /// this method still applies its own configuration checks and returns (ok, error) rather
    /// than throwing, so the escalation engine can record a per-target failure and carry on with
    /// the next target.
    /// </summary>
    public async Task<(bool ok, string error)> SendToAsync(string channel, NotifyContact c, Escalation.AlarmMessage msg,
        NotificationSettings s, CancellationToken ct = default)
    {
        // Channel names are matched exactly and case-sensitively, unlike SendTestAsync. On success
        // the second element describes the target (address, chat, phone or provider), not an
        // error. Enabled flags are not checked here, only each channel's own prerequisites.
        try
        {
            switch (channel)
            {
                case "email":
                {
                    if (!s.SmtpEnabled || string.IsNullOrWhiteSpace(s.SmtpHost))
                        return (false, "SMTP is not configured");
                    // The null-conditional lets a null contact fall into the "no email" return, so
                    // c is non-null after this check.
                    if (string.IsNullOrWhiteSpace(c?.Email)) return (false, "contact has no email");
                    await SendEmailCoreAsync(s, msg.Subject, msg.Text, recipientsOverride: c.Email);
                    return (true, c.Email);
                }
                case "telegram":
                {
                    if (string.IsNullOrWhiteSpace(s.TelegramBotToken))
                        return (false, "Telegram bot is not configured");
                    // The contact's own chat id wins; the settings' default chat is the fallback.
                    var chat = !string.IsNullOrWhiteSpace(c?.TelegramChatId) ? c.TelegramChatId : s.TelegramChatId;
                    if (string.IsNullOrWhiteSpace(chat)) return (false, "no Telegram chat id");
                    // Torroria SENTRIQ: raise/repeat escalation messages carry an Acknowledge button
                    // so the on-duty person can silence the chain from Telegram itself.
                    var ackMarkup = (s.TelegramAckEnabled && msg.IncidentId > 0 &&
                                     (msg.Kind == "Raised" || msg.Kind == "Escalated" || msg.Kind == "Repeat"))
                        ? new { inline_keyboard = new[] { new[] { new { text = "✅ Acknowledge", callback_data = "ack:" + msg.IncidentId } } } }
                        : null;
                    // ackMarkup is null unless acknowledgement is enabled, the incident id is
                    // positive and the kind is Raised, Escalated or Repeat. The button's callback
                    // data is "ack:" plus the id, e.g. incident 42 gives "ack:42".
                    await SendTelegramToAsync(s, chat, msg.Text, ackMarkup);
                    return (true, "chat " + chat);
                }
                case "whatsapp":
                {
                    // Only the phone is checked; missing cloud-API or bridge setup surfaces as an
                    // exception that the catch below turns into an error string.
                    if (string.IsNullOrWhiteSpace(c?.Phone)) return (false, "contact has no phone number");
                    await SendWhatsAppAsync(s, msg.Text, recipientsOverride: c.Phone);
                    return (true, c.Phone);
                }
                case "webhook":
                {
                    // Only the URL is checked, not WebhookEnabled, so escalations can post even
                    // with the alarm webhook switched off.
                    if (string.IsNullOrWhiteSpace(s.WebhookUrl)) return (false, "no webhook URL");
                    await SendWebhookAsync(s, new
                    {
                        type = "alarm-escalation", kind = msg.Kind, incidentId = msg.IncidentId,
                        rule = msg.RuleName, priority = msg.Priority, level = msg.Level,
                        contact = c?.Name, text = msg.Text, timestamp = DateTime.UtcNow
                    });
                    return (true, "webhook");
                }
                case "sms":
                {
                    if (string.IsNullOrWhiteSpace(c?.Phone)) return (false, "contact has no phone number");
                    var smsText = msg.SmsText;
                    var http = _httpFactory.CreateClient("notifications");
                    http.Timeout = TimeSpan.FromSeconds(15);
                    // Twilio takes precedence when fully configured; the HTTP gateway is used only
                    // otherwise. A rejected request reports the status code and at most 300
                    // characters of the response body.
                    if (TwilioReady(s))
                    {
                        using var req = Escalation.Twilio.Sms(s.TwilioAccountSid, s.TwilioAuthToken,
                            s.TwilioFromNumber, c.Phone, smsText);
                        var resp = await http.SendAsync(req, ct);
                        if (!resp.IsSuccessStatusCode)
                            return (false, $"Twilio {(int)resp.StatusCode}: {Trunc(await resp.Content.ReadAsStringAsync(ct))}");
                        return (true, "Twilio SMS " + c.Phone);
                    }
                    if (!string.IsNullOrWhiteSpace(s.SmsGatewayUrl))
                    {
                        using var req = GatewayRequest(s, c.Phone, smsText);
                        var resp = await http.SendAsync(req, ct);
                        if (!resp.IsSuccessStatusCode)
                            return (false, $"SMS gateway {(int)resp.StatusCode}: {Trunc(await resp.Content.ReadAsStringAsync(ct))}");
                        return (true, "SMS gateway " + c.Phone);
                    }
                    return (false, "no SMS provider configured (Twilio or HTTP gateway)");
                }
                case "voice":
                {
                    if (string.IsNullOrWhiteSpace(c?.Phone)) return (false, "contact has no phone number");
                    if (!TwilioReady(s)) return (false, "voice calls need Twilio");
                    // IVR: the callback URL lets the callee acknowledge by pressing 1
                    var cb = string.IsNullOrWhiteSpace(s.PublicBaseUrl) || msg.IncidentId <= 0
                        ? null
                        : $"{s.PublicBaseUrl}/api/notify/twilio/voice?incident={msg.IncidentId}&contact={c.Id}";
                    // The IVR callback is null when there is no public base URL or no positive
                    // incident. For example, incident 7 and contact 3 give
                    // "{PublicBaseUrl}/api/notify/twilio/voice?incident=7&contact=3".
                    var http = _httpFactory.CreateClient("notifications");
                    http.Timeout = TimeSpan.FromSeconds(15);
                    using var req = Escalation.Twilio.Call(s.TwilioAccountSid, s.TwilioAuthToken,
                        s.TwilioFromNumber, c.Phone, Escalation.Twilio.VoiceTwiml(msg.VoiceText, cb));
                    var resp = await http.SendAsync(req, ct);
                    if (!resp.IsSuccessStatusCode)
                        return (false, $"Twilio {(int)resp.StatusCode}: {Trunc(await resp.Content.ReadAsStringAsync(ct))}");
                    return (true, "Twilio call " + c.Phone);
                }
                default:
                    return (false, $"unknown channel '{channel}'");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter lets cancellation propagate to the escalation engine. Every other
            // exception becomes a failed result with its message cut to 300 characters.
            return (false, Trunc(ex.Message));
        }
    }

    /// <summary>Builds an HTTP gateway SMS request from the {to}/{text} template.</summary>
    internal static HttpRequestMessage GatewayRequest(NotificationSettings s, string to, string text)
    {
        static string J(string v) // JSON-escape a value for substitution
        {
            var j = JsonSerializer.Serialize(v, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            return j[1..^1];
        }
        // Every occurrence of each placeholder is replaced with a percent-encoded value, e.g.
        // "Tank high" becomes "Tank%20high".
        var url = s.SmsGatewayUrl.Replace("{to}", Uri.EscapeDataString(to)).Replace("{text}", Uri.EscapeDataString(text));
        var isPost = s.SmsGatewayMethod == "POST";
        var req = new HttpRequestMessage(isPost ? HttpMethod.Post : HttpMethod.Get, url);
        // A GET never carries a body, and a POST with an empty template is sent without content.
        if (isPost && !string.IsNullOrEmpty(s.SmsGatewayBody))
        {
            var body = s.SmsGatewayBody.Replace("{to}", J(to)).Replace("{text}", J(text));
            // The content type is guessed from the template: after leading whitespace, a '{' or
            // '[' means JSON, anything else form-urlencoded.
            req.Content = new StringContent(body, Encoding.UTF8,
                body.TrimStart().StartsWith('{') || body.TrimStart().StartsWith('[') ? "application/json" : "application/x-www-form-urlencoded");
        }
        // Each non-empty line is one "Name: value" header split at the first colon, so "X-Key:
        // a:b" gives name "X-Key" and value "a:b". Lines with no colon or a leading colon are
        // ignored.
        foreach (var line in (s.SmsGatewayHeaders ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var i = line.IndexOf(':');
            if (i > 0) req.Headers.TryAddWithoutValidation(line[..i].Trim(), line[(i + 1)..].Trim());
        }
        return req;
    }

    /// <summary>
    /// Keeps at most the first 300 characters, so provider error bodies stay short in escalation
    /// records.
    /// </summary>
    private static string Trunc(string s) => s.Length <= 300 ? s : s[..300];

    /// <summary>
    /// Logs the exception as a warning, then records a diagnostics entry. That second call is
    /// wrapped so a diagnostics failure cannot escape into DeliverAsync and stop the remaining
    /// channels.
    /// </summary>
    private async Task LogFailAsync(string channel, Exception ex)
    {
        _logger.LogWarning(ex, "Notification via {Channel} failed", channel);
        try { await _diagnostics.LogAsync("Warning", "Notifications", $"{channel} delivery failed", ex.Message); } catch { }
    }
}
