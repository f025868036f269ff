using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Services;
using ModbusDatalogger.Server.Services.Escalation;

namespace ModbusDatalogger.Server.Controllers;

/// <summary>
/// Inbound callbacks from Twilio (SMS replies, voice keypad). They are unauthenticated by
/// design — they are authenticated by the X-Twilio-Signature header instead — so anyone
/// reaching this host can't simply post a fake "ACK". Every request must hash-verify against
/// the configured auth token.
/// </summary>
[ApiController]
[Route("api/notify/twilio")]
[AllowAnonymous]
[Licensing.RuntimeOperation]
public class NotifyInboundController : ControllerBase
{
    // "ACK" on its own acknowledges the newest open alarm addressed to that number;
    // "ACK 42" targets a specific incident.
    private static readonly Regex AckText = new(@"^\s*ack\s*#?(\d+)?\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private readonly INotificationService _notify;
    private readonly IEscalationService _escalation;
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly ILogger<NotifyInboundController> _logger;

    public NotifyInboundController(INotificationService notify, IEscalationService escalation,
        IDbContextFactory<AppDbContext> dbFactory, ILogger<NotifyInboundController> logger)
    {
        _notify = notify;
        _escalation = escalation;
        _dbFactory = dbFactory;
        _logger = logger;
    }

    [HttpPost("sms")]
    [Consumes("application/x-www-form-urlencoded")]
    public async Task<IActionResult> Sms()
    {
        var (ok, form, _) = await VerifyAsync();
        if (!ok) return StatusCode(StatusCodes.Status403Forbidden);

        var from = form.GetValueOrDefault("From") ?? "";
        var body = form.GetValueOrDefault("Body") ?? "";

        var m = AckText.Match(body);
        if (!m.Success)
            return Twiml(Twilio.Reply("Reply ACK followed by the incident number, e.g. ACK 42."));

        await using var db = await _dbFactory.CreateDbContextAsync();
        var contact = await db.NotifyContacts.AsNoTracking().FirstOrDefaultAsync(c => c.Enabled && c.Phone == from);
        if (contact is null)
            return Twiml(Twilio.Reply("This number is not an on-call contact."));

        long incidentId;
        if (m.Groups[1].Success)
        {
            incidentId = long.Parse(m.Groups[1].Value);
        }
        else
        {
            var open = await db.AlarmIncidents.AsNoTracking()
                .Where(i => i.ClosedAtUtc == null)
                .OrderByDescending(i => i.Id)
                .ToListAsync();
            var mine = open.FirstOrDefault(i => EscalationPlanner.Ids(i.NotifiedContactIds).Contains(contact.Id));
            if (mine is null)
                return Twiml(Twilio.Reply("No open alarm to acknowledge."));
            incidentId = mine.Id;
        }

        var (_, reply) = await _escalation.AckFromRemoteAsync(incidentId, contact, "SMS");
        return Twiml(Twilio.Reply(reply));
    }

    [HttpPost("voice")]
    [Consumes("application/x-www-form-urlencoded")]
    public async Task<IActionResult> Voice([FromQuery] long incident, [FromQuery] int contact)
    {
        var (ok, form, _) = await VerifyAsync();
        if (!ok) return StatusCode(StatusCodes.Status403Forbidden);

        // Only "1" acknowledges. Any other key (or a timeout) leaves the alarm open.
        var digits = form.GetValueOrDefault("Digits");
        if (digits != "1")
            return Twiml(Twilio.SayReply("Not acknowledged. Goodbye."));

        await using var db = await _dbFactory.CreateDbContextAsync();
        var who = await db.NotifyContacts.AsNoTracking().FirstOrDefaultAsync(x => x.Id == contact && x.Enabled);
        if (who is null)
            return Twiml(Twilio.SayReply("Unknown contact. Goodbye."));

        var (acked, _) = await _escalation.AckFromRemoteAsync(incident, who, "voice call");
        return Twiml(Twilio.SayReply(acked ? "Alarm acknowledged. Thank you. Goodbye." : "The alarm could not be acknowledged. Goodbye."));
    }

    /// <summary>Read the form and check the signature. The form is returned so callers don't read the body twice.</summary>
    private async Task<(bool ok, Dictionary<string, string> form, NotificationSettings settings)> VerifyAsync()
    {
        var s = await _notify.GetSettingsAsync();
        var form = Request.HasFormContentType
            ? (await Request.ReadFormAsync()).ToDictionary(k => k.Key, v => v.Value.ToString())
            : new Dictionary<string, string>();

        // Fail closed: without a configured base URL + token there is nothing to verify against.
        if (string.IsNullOrWhiteSpace(s.PublicBaseUrl) || string.IsNullOrWhiteSpace(s.TwilioAuthToken))
            return (false, form, s);

        // The signature is computed over the exact URL Twilio called, so the configured public
        // base URL must match the address the webhook is set to (scheme + host + path).
        var url = s.PublicBaseUrl.TrimEnd('/') + Request.Path + Request.QueryString;
        var ok = Twilio.IsValidSignature(url, form, Request.Headers["X-Twilio-Signature"].ToString(), s.TwilioAuthToken);
        if (!ok) _logger.LogWarning("Rejected a Twilio callback with an invalid signature from {Ip}", HttpContext.Connection.RemoteIpAddress);
        return (ok, form, s);
    }

    private ContentResult Twiml(string xml) => Content(xml, "application/xml");
}
