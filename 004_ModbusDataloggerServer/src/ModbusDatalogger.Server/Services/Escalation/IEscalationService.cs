using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services.Escalation;

/// <summary>On-call escalation of alarm incidents (see <see cref="EscalationService"/>).</summary>
public interface IEscalationService
{
    void Invalidate();
    Task<EscalationPolicy?> PolicyForAsync(AlarmRule rule);
    Task HandleTransitionsAsync(IReadOnlyList<AlarmTransition> transitions, CancellationToken ct = default);
    Task TickAsync(CancellationToken ct = default);
    Task<(bool Found, string Text)> AckFromRemoteAsync(long incidentId, NotifyContact? contact, string via, string? remoteName = null);
    Task<List<NotifyContact>> OnDutyNowAsync();
    Task<(bool Ok, string Text)> SendTestAsync(int policyId, int level, string requestedBy);
}
