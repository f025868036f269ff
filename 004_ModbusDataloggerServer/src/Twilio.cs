using System.Net;
using System.Net.Http.Headers;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace ModbusDatalogger.Server.Services.Escalation;

/// <summary>
/// Twilio Programmable messaging/voice via the Messages&amp;Calls REST API (HTTP, Basic-auth
/// requests built by hand — no SDK dependency). Kept separate from <see cref="WebhookSender"/>.
/// </summary>
public static class Twilio
{
    /// <summary>Build a Twilio SMS (POST /Messages.json). The body is cut to 1500 characters.</summary>
    public static HttpRequestMessage Sms(string accountSid, string authToken, string from, string to, string body)
    {
        return Post(accountSid, authToken, "Messages.json", new Dictionary<string, string>
        {
            ["To"] = to,
            ["From"] = from,
            ["Body"] = body.Length > 1500 ? body[..1500] : body,
        });
    }

    /// <summary>
    /// Build a Twilio voice call (POST /Calls.json): dials <paramref name="to"/> from
    /// <paramref name="from"/> and plays back the inline <paramref name="twiml"/> instruction
    /// document.
    /// </summary>
    public static HttpRequestMessage Call(string accountSid, string authToken, string from, string to, string twiml)
    {
        return Post(accountSid, authToken, "Calls.json", new Dictionary<string, string>
        {
            ["To"] = to,
            ["From"] = from,
            ["Twiml"] = twiml,
        });
    }

    private static HttpRequestMessage Post(string sid, string token, string resource, Dictionary<string, string> form)
    {
        var msg = new HttpRequestMessage(HttpMethod.Post, $"https://api.twilio.com/2010-04-01/Accounts/{Uri.EscapeDataString(sid)}/{resource}")
        {
            Content = new FormUrlEncodedContent(form),
        };
        msg.Headers.Authorization = new AuthenticationHeaderValue(
            "Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes($"{sid}:{token}")));
        return msg;
    }

    /// <summary>
    /// TwiML for an interactive voice alarm call: speaks <paramref name="text"/>, then gathers a
    /// single keypad digit POSTed back to <paramref name="gatherUrl"/> (press 1 = acknowledge),
    /// repeats the message with a second gather and then says goodbye. With no gather url it
    /// degenerates to speak + repeat.
    /// </summary>
    public static string VoiceTwiml(string text, string? gatherUrl)
    {
        var esc = SecurityElement.Escape(text)!;
        if (string.IsNullOrEmpty(gatherUrl))
            return $"<Response><Say>{esc}</Say><Pause length=\"1\"/><Say>{esc}</Say></Response>";
        var url = SecurityElement.Escape(gatherUrl)!;
        return
            $"<Response>"
          + $"<Gather numDigits=\"1\" timeout=\"8\" method=\"POST\" action=\"{url}\">"
          + $"<Say>{esc}</Say><Say>Press 1 to acknowledge this alarm.</Say>"
          + $"</Gather>"
          + $"<Say>{esc}</Say>"
          + $"<Gather numDigits=\"1\" timeout=\"8\" method=\"POST\" action=\"{url}\"><Say>Press 1 to acknowledge.</Say></Gather>"
          + $"<Say>No input received. Goodbye.</Say>"
          + $"</Response>";
    }

    /// <summary>
    /// TwiML replying with a text message; null yields an empty response, which sends nothing
    /// back to the sender.
    /// </summary>
    public static string Reply(string? message)
        => message is null ? "<Response/>" : $"<Response><Message>{SecurityElement.Escape(message)}</Message></Response>";

    /// <summary>
    /// TwiML that speaks a reply and ends the call.
    /// </summary>
    public static string SayReply(string message)
        => $"<Response><Say>{SecurityElement.Escape(message)}</Say></Response>";

    /// <summary>
    /// Verify Twilio's X-Twilio-Signature header:
    /// Base64(HMAC-SHA1(authToken, url + concat(param-key+param-value for each form param sorted
    /// by key))). Returns false on any mismatch or missing input.
    /// </summary>
    public static bool IsValidSignature(string fullUrl, IEnumerable<KeyValuePair<string, string>> form, string signature, string authToken)
    {
        if (string.IsNullOrEmpty(signature) || string.IsNullOrEmpty(authToken)) return false;
        var sb = new StringBuilder(fullUrl);
        foreach (var kv in form.OrderBy(k => k.Key, StringComparer.Ordinal))
            sb.Append(kv.Key).Append(kv.Value);
        using var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(authToken));
        var expected = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())));
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(signature));
    }
}
