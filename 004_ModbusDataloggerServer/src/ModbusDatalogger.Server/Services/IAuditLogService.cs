using ModbusDatalogger.Server.Models.DTOs;

namespace ModbusDatalogger.Server.Services;

public class AuditBreakDto
{
    public long Id { get; set; }
    public DateTime Timestamp { get; set; }
    public string Problem { get; set; } = "";
}

public class AuditVerifyResultDto
{
    /// <summary>Entries that had a hash and were examined.</summary>
    public int Checked { get; set; }
    /// <summary>Entries written before tamper-evidence (no hash) — not verified.</summary>
    public int Unchained { get; set; }
    /// <summary>True when every hashed entry still matches and links to its predecessor.</summary>
    public bool Intact { get; set; }
    public List<AuditBreakDto> Broken { get; set; } = new();
}

public interface IAuditLogService
{
    Task LogAsync(string userId, string userName, string action, string category,
                  string? entityType = null, string? entityId = null,
                  string? oldValue = null, string? newValue = null,
                  string? ip = null, string? details = null);
    /// <summary>Re-walk the whole chain and report any gap/edit (tamper evidence).</summary>
    Task<AuditVerifyResultDto> VerifyChainAsync();
    Task<AuditLogPageDto> GetLogsAsync(AuditLogFilterDto filter);
    Task<AuditLogItemDto?> GetLogByIdAsync(long id);
}
