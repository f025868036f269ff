using ModbusDatalogger.Server.Models.Entities;
 
namespace ModbusDatalogger.Server.Services.Escalation;
 
/// <summary>The default channel payload for an alarm event — built once per dispatch by
/// the <see cref="EscalationEngine"/> and handed to each configured channel. It holds
/// shared, channel-shaped strings (headline, full text, SMS text with an optional
/// two-way reply hint, and a spoken voice line), so the same message lands on every channel.
/// Kept here (rather than inline in the engine) so the wording lives in ONE place
/// and is unit-testable on its own.</summary>
public sealed record AlarmMessage(
    long IncidentId, string RuleName, string Priority, int Level,
    string Kind, // "Raised" | "Acknowledged" | "Cleared" | "Test"
    string Subject,   // short headline (Pushover title, SMS/Telegram first line, email subject tail)
    string Text,      // full body (Pushover message, ntfy, Telegram, email body)
    string SmsText,   // short plain text for SMS, reply hint included
    string VoiceText) // spoken by the TTS voice-call provider
{
    public static AlarmMessage For(AlarmIncident i, int level, string kind, string by, bool smsReplies)
    {
        var host = Environment.MachineName;
        var headline = kind == "Acknowledged" ? $"✅ ACKNOWLEDGED by {by}: {i.RuleName}"
            : kind == "Cleared" ? $"✅ CLEARED: {i.RuleName}"
            : kind == "Test" ? $"🔔 TEST page: {i.RuleName}"
            : $"{(i.Priority == "Critical" ? "🟥" : "🟠")} {i.Priority.ToUpperInvariant()} ALARM{(level > 1 ? $" (escalation level {level})" : "")}: {i.RuleName}";
 
        var text = $"{headline}\n{i.Message}\nTag {i.Tag} = {i.Value:0.###}\nIncident #{i.Id} · {i.RaisedAtUtc.ToLocalTime():dd MMM HH:mm} · {host}";
        var sms = kind is "Acknowledged" or "Cleared"
            ? $"{headline} (#{i.Id})"
            : $"{i.Priority} alarm {i.RuleName}: {i.Message} [#{i.Id}]{(smsReplies ? " Reply ACK " + i.Id + " to acknowledge." : "")}";
 
        var voice = kind == "Test"
            ? $"This is a test call from the Torroria SENTRIQ at {host}."
            : $"Torroria SENTRIQ. {i.Priority} alarm. {i.RuleName}. {i.Message}.";
 
        return new AlarmMessage(i.Id, i.RuleName, i.Priority, level, kind,
            Subject: $"[Torroria SENTRIQ] {headline}", Text: text, SmsText: sms, VoiceText: voice);
    }
}
