/*
 * Stores Web Push state: the server's VAPID key pair and subject, and each browser subscription
 * with its endpoint, encryption keys, minimum alarm priority and delivery bookkeeping.
 */
namespace ModbusDatalogger.Server.Models.Entities;

/// <summary>The server's VAPID key pair for Web Push (one row).</summary>
public class WebPushConfig
{
    public int Id { get; set; }
    public string PublicKey { get; set; } = "";
    public string PrivateKey { get; set; } = "";
    public string Subject { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>One browser's push subscription.</summary>
public class PushSubscriptionEntity
{
    public int Id { get; set; }
    public string UserId { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Endpoint { get; set; } = "";
    /// <summary>
    /// P256dh and Auth are the browser's public ECDH key and authentication secret from its
    /// subscription; each message sent to it is encrypted with them.
    /// </summary>
    public string P256dh { get; set; } = "";
    public string Auth { get; set; } = "";
    public string Device { get; set; } = "";
    public string MinPriority { get; set; } = "High";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastSuccessAt { get; set; }
    public int FailCount { get; set; }
    public string LastError { get; set; } = "";
}
