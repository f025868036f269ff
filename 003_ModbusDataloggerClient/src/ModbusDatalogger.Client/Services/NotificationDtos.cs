/*
 * Settings for the alarm notification channels (mail, webhook, Telegram, WhatsApp, SMS gateway),
 * the recipients' contact data, and the log of each send. Each channel has its own Enabled flag
 * and its own connection fields. MinPriority and ThrottleSeconds are shared by all channels.
 * NotificationLogEntry records one delivery try per channel and recipient.
 */
namespace ModbusDatalogger.Client.Services;

public class NotificationSettings
{
    public bool SmtpEnabled { get; set; }
    public string SmtpHost { get; set; } = "";
    /// <summary>
    /// Port 587 with TLS on is the usual mail submission setup, so these are the defaults.
    /// </summary>
    public int SmtpPort { get; set; } = 587;
    public bool SmtpUseTls { get; set; } = true;
    public string SmtpUser { get; set; } = "";
    public string SmtpPassword { get; set; } = "";
    public string SmtpFrom { get; set; } = "";
    public string EmailRecipients { get; set; } = "";
    public bool WebhookEnabled { get; set; }
    public string WebhookUrl { get; set; } = "";
    public bool TelegramEnabled { get; set; }
    public string TelegramBotToken { get; set; } = "";
    public string TelegramChatId { get; set; } = "";
    public bool WhatsAppEnabled { get; set; }
    public string WhatsAppBridgeUrl { get; set; } = "";
    public string WhatsAppApiUrl { get; set; } = "";
    public string WhatsAppApiToken { get; set; } = "";
    public string WhatsAppInstanceId { get; set; } = "";
    public string WhatsAppRecipients { get; set; } = "";
    /// <summary>
    /// Uses the same priority names that ShellState.PriorityRank orders: Critical, High, Medium,
    /// Low.
    /// </summary>
    public string MinPriority { get; set; } = "High";
    /// <summary>
    /// A 60-second throttle is the default.
    /// </summary>
    public int ThrottleSeconds { get; set; } = 60;
    public bool NotifyOnCleared { get; set; }
    public string TwilioAccountSid { get; set; } = "";
    public string TwilioAuthToken { get; set; } = "";
    public string TwilioFromNumber { get; set; } = "";
    public string SmsGatewayUrl { get; set; } = "";
    /// <summary>
    /// GET is the default, so SmsGatewayBody matters only when the method is changed to one that
    /// sends a body.
    /// </summary>
    public string SmsGatewayMethod { get; set; } = "GET";
    public string SmsGatewayBody { get; set; } = "";
    public string SmsGatewayHeaders { get; set; } = "";
    public string PublicBaseUrl { get; set; } = "";
    /// <summary>
    /// Unlike the channel toggles, this flag defaults to on.
    /// </summary>
    public bool TelegramAckEnabled { get; set; } = true;
}

public class NotifyContact
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string TelegramChatId { get; set; } = "";
    /// <summary>
    /// A new contact is enabled by default.
    /// </summary>
    public bool Enabled { get; set; } = true;
}

public class NotificationLogEntry
{
    public long Id { get; set; }
    public DateTime TimestampUtc { get; set; }
    /// <summary>
    /// Nullable, so a send that is tied to no incident can still be logged.
    /// </summary>
    public long? IncidentId { get; set; }
    public string RuleName { get; set; } = "";
    public string Kind { get; set; } = "";
    /// <summary>
    /// Level is a number here, whereas the settings name priorities as strings.
    /// </summary>
    public int Level { get; set; }
    public string Channel { get; set; } = "";
    public string Recipient { get; set; } = "";
    public bool Success { get; set; }
    public string Detail { get; set; } = "";
}
