// Shared helper of the stand-ins for S7.Net, libplctag and OPC UA: a short TCP attempt at the device.
using System.Net.Sockets;

namespace Stubs;

internal static class Unreachable
{
    /// <summary>Tries to open a TCP connection within <paramref name="timeoutMs"/>; returns why there is no
    /// device to talk to (the stand-in has no protocol stack, so a listening port is no device either).</summary>
    public static async Task<string> ProbeAsync(string host, int port, int timeoutMs, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Math.Clamp(timeoutMs, 100, 5000));
        using var tcp = new TcpClient();
        try
        {
            await tcp.ConnectAsync(host, port, cts.Token);
            return $"{host}:{port} answered, but this build has no stack for the protocol";
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return $"connection to {host}:{port} timed out";
        }
        catch (SocketException ex)
        {
            return $"connection to {host}:{port} failed: {ex.Message}";
        }
    }
}
