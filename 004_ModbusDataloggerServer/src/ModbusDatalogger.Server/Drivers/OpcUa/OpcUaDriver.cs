/*
 * Reads, writes and browses OPC UA variables for configured devices, and every operation runs
 * through UseSessionAsync. That method hands the operation either a cached per-device session or,
 * for devices with Id at or below zero, a throwaway session that is closed afterwards. Cached
 * sessions are stored with a signature built from endpoint, username, secret and version;
 * GetSessionAsync reuses one only while it is connected and the signature matches, and otherwise
 * rebuilds it under a per-device lock. A failure on a cached session drops it so the next call
 * reconnects. One client application configuration is built lazily on the first connect and shared
 * by all sessions.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Runtime;
using ModbusDatalogger.Server.Services;
using Opc.Ua;
using Opc.Ua.Client;

namespace ModbusDatalogger.Server.Drivers.OpcUa;

/// <summary>OPC UA client driver. Sessions are kept per device (connect-once-per-cycle — CLAUDE.md §6.11/§8)
/// and rebuilt when the endpoint, credentials or version change.</summary>
public sealed class OpcUaDriver : IProtocolDriver, IBrowsableDriver, IDisposable
{
    private readonly ILogger<OpcUaDriver> _logger;
    private readonly ISecretProtector _secrets;
    /// <summary>
    /// Built once by GetAppConfigAsync and only assigned after validation succeeds, so a failed
    /// build leaves it null and the next connect retries.
    /// </summary>
    private ApplicationConfiguration? _appConfig;
    /// <summary>
    /// Keyed by device id. The signature string lets GetSessionAsync detect a changed endpoint,
    /// username, secret or version without comparing settings field by field.
    /// </summary>
    private readonly ConcurrentDictionary<int, (Session Session, string Signature)> _sessions = new();
    /// <summary>
    /// One gate per device id, created on first connect, so two callers for the same device cannot
    /// both build a session while different devices connect in parallel.
    /// </summary>
    private readonly ConcurrentDictionary<int, SemaphoreSlim> _connectLocks = new();
    private readonly SemaphoreSlim _appConfigLock = new(1, 1);

    public OpcUaDriver(ILogger<OpcUaDriver> logger, ISecretProtector secrets)
    {
        _logger = logger;
        _secrets = secrets;
    }

    public DeviceProtocol Protocol => DeviceProtocol.OpcUa;

    private static OpcUaSettings SettingsOf(DeviceDefinition d)
        => d.Settings as OpcUaSettings ?? throw new ArgumentException($"Device '{d.Name}' is not an OPC UA device.");

    /// <summary>
    /// Tags with a blank or unparsable node id are reported as failed before any network traffic.
    /// All remaining tags are read in a single Read call, and each result lands in exactly one of
    /// Values, Texts or Failed.
    /// </summary>
    public async Task<DriverReadResult> ReadAsync(DeviceDefinition device, IReadOnlyList<TagDefinition> tags, CancellationToken ct)
    {
        var result = new DriverReadResult();
        var withNode = tags.Where(t => !string.IsNullOrWhiteSpace(t.NodeId)).ToList();
        foreach (var t in tags.Where(t => string.IsNullOrWhiteSpace(t.NodeId)))
            result.Failed[t.Id] = "No node id";
        if (withNode.Count == 0)
            return result;

        // The lambda returns a dummy 0 only because UseSessionAsync is generic over a result type;
        // the real output is collected into result.
        await UseSessionAsync(device, async session =>
        {
            var request = new ReadValueIdCollection();
            var valid = new List<TagDefinition>();
            foreach (var t in withNode)
            {
                try
                {
                    request.Add(new ReadValueId { NodeId = NodeId.Parse(t.NodeId), AttributeId = Attributes.Value });
                    valid.Add(t);
                }
                catch (Exception ex)
                {
                    result.Failed[t.Id] = $"Invalid node id: {ex.Message}";
                }
            }
            // If no node id parsed, no request is sent and Requests stays at its default.
            if (valid.Count == 0)
                return 0;

            result.Requests = 1; // a whole (chunked) read batch is a protocol request (§4.5, §6.11).
            DataValueCollection values = (await session.ReadAsync(null, 0, TimestampsToReturn.Both, request, ct)).Results!;
            // The server answers in request order, and valid was filled in the same order as
            // request, so index i pairs each DataValue with its tag.
            for (var i = 0; i < valid.Count; i++)
            {
                var dv = values[i];
                var tag = valid[i];
                // A good status with a null value is still treated as a failure, so Values never
                // receives a missing reading.
                if (!StatusCode.IsGood(dv.StatusCode) || dv.Value == null)
                {
                    result.Failed[tag.Id] = $"Status {dv.StatusCode}";
                    continue;
                }
                try
                {
                    if (tag.IsString)
                    {
                        result.Texts[tag.Id] = dv.Value.ToString() ?? "";
                        continue;
                    }
                    result.Values[tag.Id] = ToDouble(dv.Value); // raw, unscaled — the scaling step is single-sourced upstream
                }
                catch (Exception ex)
                {
                    result.Failed[tag.Id] = $"Not numeric: {ex.Message}";
                }
            }
            return 0;
        }, ct);
        return result;
    }

    public async Task<WriteOutcome> WriteAsync(DeviceDefinition device, TagDefinition tag, double engineeringValue, CancellationToken ct)
    {
        if (tag.IsString)
            throw new NotSupportedException("Writing String tags is not supported.");

        // The engineering value is converted to raw units before the session is used, so scaling
        // errors surface without touching the server.
        var raw = Scaling.ToRaw(tag, engineeringValue);
        return await UseSessionAsync(device, async session =>
        {
            var node = NodeId.Parse(tag.NodeId!);

            // Server reality wins (CLAUDE.md §6.11): inspect the current type and convert to match, so an
            // Int32 variable being written 0 or 1 is never rejected as float-vs-int.
            object current = (await session.ReadValueAsync(node, ct)).Value;
            // Integer targets are rounded with Math.Round, which rounds halves to even (2.5
            // becomes 2), and the checked casts throw OverflowException when the value does not
            // fit, e.g. raw 300 for a byte variable. Any other current type, including double or
            // null, is written as a double.
            var typed = current switch
            {
                bool => (object)(raw != 0),
                sbyte => checked((sbyte)Math.Round(raw)),
                byte => checked((byte)Math.Round(raw)),
                short => checked((short)Math.Round(raw)),
                ushort => checked((ushort)Math.Round(raw)),
                int => checked((int)Math.Round(raw)),
                uint => checked((uint)Math.Round(raw)),
                long => checked((long)Math.Round(raw)),
                ulong => checked((ulong)Math.Round(raw)),
                float => (float)raw,
                _ => (object)raw
            };

            var request = new WriteValueCollection
            {
                new() { NodeId = node, AttributeId = Attributes.Value, Value = new DataValue(new Variant(typed)) }
            };
            StatusCodeCollection results = (await session.WriteAsync(null, request, ct)).Results!;
            // Only the first status is checked because the request holds exactly one write.
            if (StatusCode.IsBad(results[0]))
                throw new InvalidOperationException($"OPC UA write rejected: {results[0]}");

            // Verify by reading back (CLAUDE.md §6.6 write-back discipline).
            double readBack = ToDouble((await session.ReadValueAsync(node, ct)).Value);
            // Tolerance is the larger of 1e-6 and one millionth of the raw value. For raw 1000
            // that is 0.001; for a float write of 0.1 the read-back error of about 1.5e-9 still
            // passes. Bools compare as 1 or 0.
            var verified = Math.Abs(readBack - Convert.ToDouble(typed is bool b2 ? (b2 ? 1 : 0) : typed)) <= Math.Max(1e-6, Math.Abs(raw) * 1e-6);
            var engineering = Scaling.ToEngineering(tag, readBack);
            return new WriteOutcome
            {
                Verified = verified,
                ReadBack = engineering,
                Message = verified ? $"Verified: server now reads {engineering:0.###}" : $"Written, but the server reads back {engineering:0.###}"
            };
        }, ct);
    }

    /// <summary>
    /// Starts at the Objects folder when no node id is given and follows forward hierarchical
    /// references to Objects and Variables only.
    /// </summary>
    public async Task<List<BrowseNodeDto>> BrowseAsync(DeviceDefinition device, string? nodeId, CancellationToken ct)
        => await UseSessionAsync(device, async session =>
        {
            var start = string.IsNullOrWhiteSpace(nodeId) ? ObjectIds.ObjectsFolder : NodeId.Parse(nodeId);
            var refs = new ReferenceDescriptionCollection();
            var (_, cont, found) = await session.BrowseAsync(null, null, start, 0, BrowseDirection.Forward,
                ReferenceTypeIds.HierarchicalReferences, true, (uint)(NodeClass.Object | NodeClass.Variable), ct);
            var next = cont;
            refs.AddRange(found!);
            var guard = 0;
            // At most 50 continuation pages are fetched, so a server that keeps returning
            // continuation points cannot loop forever.
            while (next is { Length: > 0 } && guard++ < 50)
            {
                var (_, c, r) = await session.BrowseNextAsync(null, false, next, ct);
                next = c;
                refs.AddRange(r!);
            }

            // HasChildren is set for Objects only, so the UI offers expansion just for them. The
            // node id is converted against the session namespace table, with the raw expanded id
            // string as fallback.
            var nodes = refs.Select(r => new BrowseNodeDto
            {
                NodeId = ExpandedNodeId.ToNodeId(r.NodeId, session.NamespaceUris)?.ToString() ?? r.NodeId.ToString(),
                DisplayName = r.DisplayName?.Text ?? r.BrowseName?.Name ?? "",
                NodeClass = r.NodeClass.ToString(),
                HasChildren = r.NodeClass == NodeClass.Object
            }).ToList();

            // Enrich Variables with their data type and writable flag so the UI can build a precise
            // tag form instead of guessing (CLAUDE.md §3).
            var vars = nodes.Where(n => n.NodeClass == "Variable").ToList();
            if (vars.Count > 0)
            {
                var attrs = new ReadValueIdCollection();
                foreach (var v in vars)
                {
                    var nid = NodeId.Parse(v.NodeId);
                    // Two attributes are requested per variable, DataType then UserAccessLevel,
                    // which is why the results are read at 2*i and 2*i+1.
                    attrs.Add(new ReadValueId { NodeId = nid, AttributeId = Attributes.DataType });
                    attrs.Add(new ReadValueId { NodeId = nid, AttributeId = Attributes.UserAccessLevel });
                }
                DataValueCollection res = (await session.ReadAsync(null, 0, TimestampsToReturn.Neither, attrs, ct)).Results!;
                for (var i = 0; i < vars.Count; i++)
                {
                    if (res[2 * i].Value is NodeId dt)
                        vars[i].DataType = TypeInfo.GetBuiltInType(dt).ToString();
                    if (res[2 * i + 1].Value is byte level)
                        vars[i].Writable = (level & AccessLevels.CurrentWrite) != 0;
                }
            }

            // OrderBy on a bool puts false first, so Objects come before Variables, each group
            // sorted by display name.
            return nodes.OrderBy(n => n.NodeClass == "Variable").ThenBy(n => n.DisplayName).ToList();
        }, ct);

    /// <summary>
    /// Closing blocks up to the three-second wait in Close even though the method returns a
    /// completed task.
    /// </summary>
    public Task CloseAsync(DeviceDefinition device)
    {
        Invalidate(device.Id);
        return Task.CompletedTask;
    }

    /// <summary>Maps an OPC UA built-in type name to the closest tag data type.</summary>
    public static TagDataType SuggestDataType(string? builtInType) => builtInType switch
    {
        "Boolean" => TagDataType.Bool,
        "SByte" or "Int16" => TagDataType.Int16,
        "Byte" or "UInt16" => TagDataType.UInt16,
        "Int32" => TagDataType.Int32,
        "UInt32" => TagDataType.UInt32,
        "Int64" => TagDataType.Int64,
        "UInt64" => TagDataType.UInt64,
        "Float" => TagDataType.Float32,
        "String" or "LocalizedText" or "DateTime" => TagDataType.String,
        _ => TagDataType.Float64
    };

    /// <summary>Use the device's session — or a throwaway one for the editor's pre-save test/browse
    /// (Id &lt;= 0, CLAUDE.md §9).</summary>
    private async Task<T> UseSessionAsync<T>(DeviceDefinition device, Func<Session, Task<T>> op, CancellationToken ct)
    {
        // Ephemeral sessions are never stored in _sessions, so they cannot replace or invalidate
        // the session of a saved device.
        var ephemeral = device.Id <= 0;
        var session = ephemeral ? await CreateSessionAsync(device) : await GetSessionAsync(device);
        try
        {
            // The exception filter means ephemeral failures pass straight through without
            // invalidation; their session is still closed in finally.
            return await op(session);
        }
        catch when (!ephemeral)
        {
            Invalidate(device.Id); // drop a session that may have gone stale; the next cycle reconnects fresh
            throw;
        }
        finally
        {
            if (ephemeral)
                Close(session);
        }
    }

    private async Task<Session> GetSessionAsync(DeviceDefinition device)
    {
        var settings = SettingsOf(device);
        // Including Version means any saved edit to the device forces a new session even if the
        // endpoint is unchanged.
        var signature = $"{settings.EndpointUrl}|{settings.Username}|{device.Secret}|{device.Version}";
        if (_sessions.TryGetValue(device.Id, out var existing) && existing.Session.Connected && existing.Signature == signature)
            return existing.Session;

        // Only reconnect on actual change — never per cycle (§6.11).
        var gate = _connectLocks.GetOrAdd(device.Id, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync();
        try
        {
            // Rechecked after acquiring the gate because another caller may have built the session
            // while this one waited.
            if (_sessions.TryGetValue(device.Id, out existing) && existing.Session.Connected && existing.Signature == signature)
                return existing.Session;
            // Closes any stale or outdated session before replacing it, so at most one stored
            // session exists per device.
            Invalidate(device.Id);
            var session = await CreateSessionAsync(device);
            _sessions[device.Id] = (session, signature);
            _logger.LogInformation("OPC UA session established: {Endpoint} ({Device})", settings.EndpointUrl, device.Name);
            return session;
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<Session> CreateSessionAsync(DeviceDefinition device)
    {
        var settings = SettingsOf(device);
        var app = await GetAppConfigAsync();
        // The discovery timeout is at least one second; a configured TimeoutMs of 250 becomes
        // 1000.
        var endpoint = await CoreClientUtils.SelectEndpointAsync(app, settings.EndpointUrl, false, Math.Max(1000, settings.TimeoutMs), OpcUaTelemetry.Context);
        var configured = new ConfiguredEndpoint(null, endpoint, EndpointConfiguration.Create(app));
        // A blank username selects an anonymous identity; otherwise the stored secret is
        // unprotected and sent as UTF-8 password bytes.
        IUserIdentity identity = string.IsNullOrWhiteSpace(settings.Username)
            ? new UserIdentity(new AnonymousIdentityToken())
            : new UserIdentity(settings.Username!, Encoding.UTF8.GetBytes(_secrets.Unprotect(device.Secret)));
        // The session name ends in the device id, or in "test" for ephemeral sessions.
        return await new DefaultSessionFactory(OpcUaTelemetry.Context).CreateAsync(
            app, configured, false, $"SENTRIQ-{(device.Id > 0 ? (object)device.Id : "test")}",
            (uint)settings.SessionTimeoutMs, identity, null);
    }

    private void Invalidate(int deviceId)
    {
        if (_sessions.TryRemove(deviceId, out var existing))
            Close(existing.Session);
    }

    private static void Close(Session s)
    {
        // Waits at most three seconds for the close, then disposes regardless; errors from either
        // step are swallowed so invalidation always completes.
        try { s.CloseAsync(CancellationToken.None).Wait(TimeSpan.FromSeconds(3)); } catch { /* best effort */ }
        try { s.Dispose(); } catch { /* best effort */ }
    }

    private async Task<ApplicationConfiguration> GetAppConfigAsync()
    {
        if (_appConfig != null)
            return _appConfig;
        // Double-checked initialisation: the unlocked check avoids the semaphore once the
        // configuration exists, and the locked check stops concurrent first connects from building
        // it twice.
        await _appConfigLock.WaitAsync();
        try
        {
            if (_appConfig != null)
                return _appConfig;

            // The four certificate directories are created up front under the application base
            // directory.
            var pkiRoot = Path.Combine(AppContext.BaseDirectory, "pki");
            foreach (var sub in new[] { "own", "issuer", "trusted", "rejected" })
                Directory.CreateDirectory(Path.Combine(pkiRoot, sub));

            var config = new ApplicationConfiguration
            {
                ApplicationName = "Torroria SENTRIQ",
                ApplicationUri = "urn:" + Dns.GetHostName() + ":TorroriaDataLogger",
                ApplicationType = ApplicationType.Client,
                SecurityConfiguration = new SecurityConfiguration
                {
                    ApplicationCertificate = new CertificateIdentifier
                    {
                        StoreType = CertificateStoreType.Directory,
                        StorePath = Path.Combine(pkiRoot, "own"),
                        SubjectName = "CN=Torroria DataLogger"
                    },
                    TrustedIssuerCertificates = new CertificateTrustList { StoreType = CertificateStoreType.Directory, StorePath = Path.Combine(pkiRoot, "issuer") },
                    TrustedPeerCertificates = new CertificateTrustList { StoreType = CertificateStoreType.Directory, StorePath = Path.Combine(pkiRoot, "trusted") },
                    RejectedCertificateStore = new CertificateTrustList { StoreType = CertificateStoreType.Directory, StorePath = Path.Combine(pkiRoot, "rejected") },
                    AutoAcceptUntrustedCertificates = true,
                    RejectSHA1SignedCertificates = false,
                    AddAppCertToTrustedStore = false // don't enumerate the cert store per session creation (§9; PLC4X lesson)
                },
                TransportQuotas = new TransportQuotas { OperationTimeout = 10_000 },
                ClientConfiguration = new ClientConfiguration { DefaultSessionTimeout = 60_000 },
                CertificateValidator = new CertificateValidator(OpcUaTelemetry.Context)
            };
            config.CertificateValidator.CertificateValidation += (_, e) => e.Accept = true;
            await config.ValidateAsync(ApplicationType.Client);
            _appConfig = config;
            return config;
        }
        finally
        {
            _appConfigLock.Release();
        }
    }

    /// <summary>
    /// Used for both read and write-back verification, so a bool reads as 1 or 0 in both places.
    /// </summary>
    private static double ToDouble(object value) => value switch
    {
        bool b => b ? 1 : 0,
        string s => double.Parse(s, CultureInfo.InvariantCulture),
        _ => Convert.ToDouble(value, CultureInfo.InvariantCulture)
    };

    public void Dispose()
    {
        // Keys are copied first because Invalidate removes entries while the loop runs.
        foreach (var id in _sessions.Keys.ToList())
            Invalidate(id);
    }
}
