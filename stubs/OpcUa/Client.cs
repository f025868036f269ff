// Stand-in for the OPC Foundation UA client (package OPCFoundation.NetStandard.Opc.Ua.Client), not the package:
// endpoint discovery makes a short TCP attempt and fails as an unreachable server would; no session is ever made.
using Stubs;

namespace Opc.Ua.Client;

public static class CoreClientUtils
{
    public static async Task<EndpointDescription> SelectEndpointAsync(ApplicationConfiguration configuration, string discoveryUrl,
        bool useSecurity, int operationTimeout, ITelemetryContext telemetry, CancellationToken ct = default)
    {
        if (!Uri.TryCreate(discoveryUrl, UriKind.Absolute, out var uri) || uri.Scheme != "opc.tcp")
            throw new ServiceResultException(StatusCodes.Bad, $"'{discoveryUrl}' is not an opc.tcp:// endpoint URL.");
        // Unlike the real call, which returns the endpoint description the server offers, this
        // never returns normally: even a reachable host ends in BadNotConnected once the probe
        // finishes.
        var why = await Unreachable.ProbeAsync(uri.Host, uri.Port > 0 ? uri.Port : 4840, operationTimeout, ct);
        throw new ServiceResultException(StatusCodes.BadNotConnected, $"Cannot reach OPC UA server {discoveryUrl}: {why}.");
    }
}

public class DefaultSessionFactory
{
    public DefaultSessionFactory(ITelemetryContext telemetry) { }

    public Task<Session> CreateAsync(ApplicationConfiguration configuration, ConfiguredEndpoint endpoint, bool updateBeforeConnect,
        string sessionName, uint sessionTimeout, IUserIdentity identity, IList<string>? preferredLocales, CancellationToken ct = default)
        => Task.FromException<Session>(new ServiceResultException(StatusCodes.BadNotConnected,
            $"Cannot open an OPC UA session to {endpoint.Description.EndpointUrl}: no OPC UA stack in this build."));
}

public record ReadResponse(DataValueCollection Results);
public record WriteResponse(StatusCodeCollection Results);

/// <summary>Never connected: every service call fails with BadNotConnected.</summary>
public class Session : IDisposable
{
    private Session() { }

    public bool Connected => false;
    /// <summary>
    /// Holds only the standard UA namespace at index 0, whereas a real session fills this table
    /// from the server, so a server's own namespace URIs are not found here.
    /// </summary>
    public NamespaceTable NamespaceUris { get; } = new() { "http://opcfoundation.org/UA/" };

    public Task<ReadResponse> ReadAsync(RequestHeader? header, double maxAge, TimestampsToReturn timestamps, ReadValueIdCollection nodesToRead, CancellationToken ct)
        => Task.FromException<ReadResponse>(NotConnected());
    public Task<DataValue> ReadValueAsync(NodeId nodeId, CancellationToken ct = default) => Task.FromException<DataValue>(NotConnected());
    public Task<WriteResponse> WriteAsync(RequestHeader? header, WriteValueCollection nodesToWrite, CancellationToken ct)
        => Task.FromException<WriteResponse>(NotConnected());
    public Task<(ResponseHeader, byte[], ReferenceDescriptionCollection)> BrowseAsync(RequestHeader? header, ViewDescription? view, NodeId nodeToBrowse,
        uint maxResultsToReturn, BrowseDirection direction, NodeId referenceTypeId, bool includeSubtypes, uint nodeClassMask, CancellationToken ct = default)
        => Task.FromException<(ResponseHeader, byte[], ReferenceDescriptionCollection)>(NotConnected());
    public Task<(ResponseHeader, byte[], ReferenceDescriptionCollection)> BrowseNextAsync(RequestHeader? header, bool releaseContinuationPoint,
        byte[] continuationPoint, CancellationToken ct = default)
        => Task.FromException<(ResponseHeader, byte[], ReferenceDescriptionCollection)>(NotConnected());
    public Task CloseAsync(CancellationToken ct = default) => Task.CompletedTask;
    public void Dispose() { }

    private static ServiceResultException NotConnected() => new(StatusCodes.BadNotConnected, "The OPC UA session is not connected.");
}
