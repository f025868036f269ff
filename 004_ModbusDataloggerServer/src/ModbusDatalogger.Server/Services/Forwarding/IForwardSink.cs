using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services.Forwarding;

/// <summary>A destination of historian forwarding; throws when the batch was not taken.</summary>
public interface IForwardSink
{
    Task WriteAsync(DataForwarder f, string endpoint, string token, IReadOnlyList<ForwardRow> rows, CancellationToken ct);
}
