/*
 * Plain data shapes for web push: a browser's subscription request with endpoint, keys and minimum
 * priority, and a stored subscription's summary with owner, device and delivery results.
 */
namespace ModbusDatalogger.Server.Services;

public class PushSubscribeRequest
{
    public string Endpoint { get; set; } = "";
    public string P256dh { get; set; } = "";
    public string Auth { get; set; } = "";
    /// <summary>
    /// Stays High unless the request sets another value.
    /// </summary>
    public string MinPriority { get; set; } = "High";
}

public class PushSubscriptionInfoDto
{
    public int Id { get; set; }
    public string UserName { get; set; } = "";
    public string Device { get; set; } = "";
    public string MinPriority { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime? LastSuccessAt { get; set; }
    public string LastError { get; set; } = "";
}
