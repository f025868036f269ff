namespace ModbusDatalogger.Server.Workers;

/// <summary>What the WhatsApp bridge reports on GET /status.</summary>
public class WhatsAppStatusResult
{
    public string Status { get; set; } = "disconnected";
    public bool Connected { get; set; }
    public string? User { get; set; }
    public string? Name { get; set; }
    public string? Qr { get; set; }
}
