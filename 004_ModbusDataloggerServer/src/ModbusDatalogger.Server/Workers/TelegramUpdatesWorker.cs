/*
 * Runs a loop that rereads the notification settings on each pass. When Telegram, Telegram
 * acknowledgement, a bot token and the notifications licence are all present, it long-polls the
 * Telegram Bot API for updates; otherwise it waits 30 seconds. Each update advances _offset and
 * then goes to HandleAsync, which turns button presses and typed ack commands into an incident
 * number. AckAsync then checks the sender and acknowledges the incident through the escalation
 * service, and replies go back through PostAsync.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Licensing;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Services;
using ModbusDatalogger.Server.Services.Escalation;

namespace ModbusDatalogger.Server.Workers;

/// <summary>
/// Long-polls Telegram getUpdates and handles incident-acknowledge presses.
///
/// The button on an alarm message carries "ack:&lt;incidentId&gt;". We receive it
/// here, check the presser is an enabled on-call contact (or the configured
/// group chat), and acknowledge the incident through the escalation service.
/// The contact's Telegram chat id is the identity.
/// </summary>
public sealed class TelegramUpdatesWorker : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly IHttpClientFactory _http;
    private readonly IEscalationService _escalation;
    private readonly IFeatureGate _features;
    private readonly ILogger<TelegramUpdatesWorker> _logger;
    /// <summary>
    /// The next update_id to request, one past the highest id seen. It is kept only in memory, so
    /// it starts at 0 each time the process starts.
    /// </summary>
    private long _offset;

    public TelegramUpdatesWorker(
        IServiceScopeFactory scopes, IHttpClientFactory http,
        IEscalationService escalation, IFeatureGate features, ILogger<TelegramUpdatesWorker> logger)
    {
        _scopes = scopes;
        _http = http;
        _escalation = escalation;
        _features = features;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                using var scope = _scopes.CreateScope();
                var s = await scope.ServiceProvider.GetRequiredService<INotificationService>().GetSettingsAsync();
                if (!s.TelegramEnabled || !s.TelegramAckEnabled || string.IsNullOrWhiteSpace(s.TelegramBotToken))
                {
                    await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
                    continue;
                }
                if (!await _features.IsEnabledAsync(Feature.Notifications))
                {
                    await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
                    continue;
                }
                await PollOnceAsync(s.TelegramBotToken, s.TelegramChatId, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Telegram update poll failed");
                await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken);
            }
        }
    }

    private async Task PollOnceAsync(string token, string? groupChat, CancellationToken ct)
    {
        var http = _http.CreateClient("notifications");
        // Long poll: Telegram holds the request up to `timeout` seconds.
        http.Timeout = TimeSpan.FromSeconds(40);

        // The server-side hold of 25 seconds stays under the 40-second client timeout, which
        // leaves margin for the response to arrive.
        var url = $"https://api.telegram.org/bot{token}/getUpdates?timeout=25&offset={_offset}"
                  + "&allowed_updates=%5B%22message%22,%22callback_query%22%5D";
        using var resp = await http.GetAsync(url, ct);
        // _offset is left unchanged, so the same updates are requested again after the 10-second
        // pause.
        if (!resp.IsSuccessStatusCode)
        {
            await Task.Delay(TimeSpan.FromSeconds(10), ct);
            return;
        }
        var body = await resp.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(body);
        if (!doc.RootElement.TryGetProperty("result", out var results)) return;

        foreach (var u in results.EnumerateArray())
        {
            // Advanced before handling, so an update whose handler throws is not fetched again.
            // Max keeps the offset from moving backwards; for example, ids 100 and 101 leave it at
            // 102.
            _offset = Math.Max(_offset, u.GetProperty("update_id").GetInt64() + 1);
            try { await HandleAsync(http, token, groupChat, u, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { _logger.LogWarning(ex, "Telegram update failed"); }
        }
    }

    private async Task HandleAsync(HttpClient http, string token, string? groupChat, JsonElement u, CancellationToken ct)
    {
        if (u.TryGetProperty("callback_query", out var cq))
        {
            // A press without data becomes an empty string and gets the default answer.
            var data = cq.TryGetProperty("data", out var d) ? d.GetString() ?? "" : "";
            var fromId = cq.GetProperty("from").GetProperty("id").GetInt64().ToString();
            // Falls back to the presser's own id when the press carries no message.
            var chatId = cq.TryGetProperty("message", out var m)
                ? m.GetProperty("chat").GetProperty("id").GetInt64().ToString() : fromId;

            var answer = "Not an alarm button.";
            // For example, "ack:42" yields incident 42, while "ack:abc" fails to parse and keeps
            // the default answer.
            if (data.StartsWith("ack:") && long.TryParse(data[4..], out var incident))
                answer = await AckAsync(incident, fromId, chatId, groupChat,
                    Name(cq.GetProperty("from")), ct);

            // Every press gets an answer, refused ones included. The buttons are then removed only
            // when the answer contains "acknowledged", which the refusal text from AckAsync does
            // not.
            await PostAsync(http, token, "answerCallbackQuery",
                new { callback_query_id = cq.GetProperty("id").GetString(), text = answer, show_alert = false }, ct);
            // Remove the inline buttons so only the acknowledgement remains.
            if (cq.TryGetProperty("message", out var msg) && answer.Contains("acknowledged", StringComparison.OrdinalIgnoreCase))
                await PostAsync(http, token, "editMessageReplyMarkup",
                    new { chat_id = msg.GetProperty("chat").GetProperty("id").GetInt64(),
                          message_id = msg.GetProperty("message_id").GetInt64(),
                          reply_markup = new { inline_keyboard = Array.Empty<object>() } }, ct);
            // Returning here keeps a button press from also being handled as a typed command.
            return;
        }

        // Typed commands: "/ack 12", "ack 12", or /start to learn the chat id.
        if (u.TryGetProperty("message", out var message) && message.TryGetProperty("text", out var textEl))
        {
            var text = textEl.GetString() ?? "";
            var chatId = message.GetProperty("chat").GetProperty("id").GetInt64().ToString();
            // Without a from object the chat object is used, so the sender id becomes the chat id.
            var from = message.TryGetProperty("from", out var fr) ? fr : message.GetProperty("chat");
            string reply;
            // Reporting the chat id needs no on-call check, since that id is what gets entered for
            // an on-call contact.
            if (text.StartsWith("/start", StringComparison.OrdinalIgnoreCase)
                || text.StartsWith("/id", StringComparison.OrdinalIgnoreCase))
                reply = $"Torroria SENTRIQ alarm bot. Your chat id is {chatId}. Give it to your administrator (Alarms → Notifications → On-call contacts).";
            else
            {
                var m2 = AckText.Match(text);
                // Text that is neither a start command nor an ack command gets no reply.
                if (!m2.Success || !long.TryParse(m2.Groups[1].Value, out var incident)) return;
                reply = await AckAsync(incident, from.GetProperty("id").GetInt64().ToString(), chatId, groupChat,
                    Name(from), ct);
            }
            await PostAsync(http, token, "sendMessage", new { chat_id = chatId, text = reply }, ct);
        }
    }

    private async Task<string> AckAsync(long incident, string fromId, string chatId, string? groupChat, string name, CancellationToken ct)
    {
        await using var scope = _scopes.CreateAsyncScope();
        await using var db = await scope.ServiceProvider.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContextAsync(ct);
        // An enabled contact matches on either the sender's id or the chat's id, and the first
        // match is used. The query is read-only.
        var contact = await db.NotifyContacts.AsNoTracking().FirstOrDefaultAsync(c =>
            c.Enabled && (c.TelegramChatId == fromId || c.TelegramChatId == chatId), ct);
        // A press or command from the configured group chat is accepted without a contact match.
        // In that case the sender's display name is passed along so the acknowledgement is
        // attributed to someone.
        var groupOk = !string.IsNullOrWhiteSpace(groupChat) && groupChat == chatId;
        if (contact is null && !groupOk)
            return "This Telegram chat is not an on-call contact. Acknowledgement refused.";

        var (_, msg) = await _escalation.AckFromRemoteAsync(incident, contact, "Telegram",
            contact is null ? $"{name} (Telegram)" : null);
        return msg;
    }

    /// <summary>
    /// Prefers first_name, then "@" plus username, then a fixed label. A first_name that is present
    /// but JSON null also falls through to the next choice.
    /// </summary>
    private static string Name(JsonElement from)
        => (from.TryGetProperty("first_name", out var fn) ? fn.GetString() : null)
           ?? (from.TryGetProperty("username", out var un) ? "@" + un.GetString() : "Telegram user");

    private static async Task PostAsync(HttpClient http, string token, string method, object payload, CancellationToken ct)
    {
        using var content = new StringContent(System.Text.Json.JsonSerializer.Serialize(payload),
            System.Text.Encoding.UTF8, "application/json");
        // The response is disposed without being read, so an error status from Telegram does not
        // reach the caller. Only exceptions from sending the request propagate.
        using var _ = await http.PostAsync($"https://api.telegram.org/bot{token}/{method}", content, ct);
    }

    /// <summary>
    /// Matches an optional slash, "ack", an optional "#" and then digits. For example, "/ack 12",
    /// "ACK#12" and " ack12 " match, but "ack 12 now" does not.
    /// </summary>
    private static readonly Regex AckText = new(@"^\s*/?ack\s*#?(\d+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
