/*
 * An HTTP handler placed in front of each client request. It passes every call through unchanged
 * and reports each 401 answer's path to the SessionMonitor.
 */
using System.Net;

namespace ModbusDatalogger.Client.Services;

/// <summary>Reports every 401 answer to the <see cref="SessionMonitor"/>, which decides whether the session is gone.</summary>
public sealed class SessionExpiryHandler : DelegatingHandler
{
    private readonly SessionMonitor _session;

    public SessionExpiryHandler(SessionMonitor session, HttpMessageHandler inner) : base(inner) => _session = session;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var response = await base.SendAsync(request, ct);
        if (response.StatusCode == HttpStatusCode.Unauthorized && request.RequestUri is { } uri)
            _session.ReportUnauthorized(uri.IsAbsoluteUri ? uri.AbsolutePath : "/" + uri.OriginalString.TrimStart('/'));
        return response;
    }
}
