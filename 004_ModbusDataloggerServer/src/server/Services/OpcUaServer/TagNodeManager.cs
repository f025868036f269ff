/*
 * Publishes application tags as OPC UA variables and keeps them in step with the tag registry.
 * CreateAddressSpace builds a root folder under the standard Objects folder, then one folder per
 * device and one variable per tag, and records each tag and variable pair in _vars. Refresh walks
 * those pairs under the node manager lock and pushes only values whose sequence number has
 * changed, so it has nothing to do until the address space exists. Writable variables route client
 * writes through OnWrite, which checks the caller's role, converts the value to a double and hands
 * it to a tag write service resolved from a fresh scope.
 */
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Runtime;
using Opc.Ua;
using Opc.Ua.Server;

namespace ModbusDatalogger.Server.Services.OpcUaServer;

using ServiceResult = Opc.Ua.ServiceResult;
using StatusCodes = Opc.Ua.StatusCodes;

/// <summary>
/// The address-space half of the OPC UA server: every application tag becomes a
/// <c>BaseDataVariable</c> (writable only where the tag and the settings allow it)
/// under a <c>Torroria/&lt;device&gt;</c> folder, with values copied from the tag
/// registry. Nodes use the tag name as a string NodeId in our own namespace, so
/// subscriptions keep working across restarts of the program.
/// </summary>
sealed class TagNodeManager : CustomNodeManager2
{
    /// <summary>
    /// Namespace URI passed to the base class; the NamespaceIndex used for every NodeId below is
    /// resolved from it.
    /// </summary>
    public const string Namespace = "urn:torroria:datalogger:tags";

    private readonly List<UaTag> _tags;
    private readonly TagRegistry _registry;
    private readonly IServiceScopeFactory _scopes;
    private readonly InteropSettings _settings;
    private readonly ILogger _logger;
    /// <summary>
    /// Filled once by CreateAddressSpace and read by Refresh; while it is empty, Refresh has
    /// nothing to update.
    /// </summary>
    private readonly List<(UaTag Tag, BaseDataVariableState Var)> _vars = new();
    /// <summary>
    /// Last registry sequence number pushed for each tag name, compared case-insensitively, so
    /// Refresh can skip values it has already published.
    /// </summary>
    private readonly Dictionary<string, long> _seq = new(StringComparer.OrdinalIgnoreCase);

    public TagNodeManager(IServerInternal server, ApplicationConfiguration config,
        List<UaTag> tags, TagRegistry registry, IServiceScopeFactory scopes,
        InteropSettings settings, ILogger logger)
        : base(server, config, [Namespace])
    {
        _tags = tags;
        _registry = registry;
        _scopes = scopes;
        _settings = settings;
        _logger = logger;
    }

    public override void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences)
    {
        lock (Lock)
        {
            base.CreateAddressSpace(externalReferences);

            var root = new FolderState(null)
            {
                NodeId = new NodeId("Torroria", NamespaceIndex),
                BrowseName = new QualifiedName("Torroria", NamespaceIndex),
                DisplayName = "Torroria SENTRIQ",
                TypeDefinitionId = ObjectTypeIds.FolderType,
                EventNotifier = EventNotifiers.None,
            };
            // The root holds an inverse Organizes reference to Objects, and the matching forward
            // reference goes into externalReferences so that Objects links to the root; the list
            // is created if no entry for Objects exists yet.
            root.AddReference(ReferenceTypeIds.Organizes, true, ObjectIds.ObjectsFolder);
            if (!externalReferences.TryGetValue(ObjectIds.ObjectsFolder, out var refs))
                externalReferences[ObjectIds.ObjectsFolder] = refs = new List<IReference>();
            refs.Add(new NodeStateReference(ReferenceTypeIds.Organizes, false, root.NodeId));

            // Tags are grouped by device name, so each device gets one folder whose NodeId is the
            // device name prefixed with the root path.
            foreach (var devGroup in _tags.GroupBy(t => t.Device))
            {
                var folder = new FolderState(root)
                {
                    NodeId = new NodeId("Torroria/" + devGroup.Key, NamespaceIndex),
                    BrowseName = new QualifiedName(devGroup.Key, NamespaceIndex),
                    DisplayName = devGroup.Key,
                    TypeDefinitionId = ObjectTypeIds.FolderType,
                    ReferenceTypeId = ReferenceTypeIds.Organizes,
                };
                root.AddChild(folder);

                foreach (var tag in devGroup)
                {
                    // A tag is writable only if it is marked writable, writes are enabled in
                    // settings, and it is not a string; for example, a writable String tag stays
                    // read-only, since OnWrite converts every value to a number.
                    var writable = tag.Writable
                        && _settings.OpcUaServerAllowWrites
                        && tag.DataType != TagDataType.String;
                    // Bool maps to Boolean, String to String, and every other data type to Double;
                    // the node starts with no value and BadWaitingForInitialData until Refresh
                    // finds a registry value for it.
                    var node = new BaseDataVariableState(folder)
                    {
                        NodeId = new NodeId(tag.Name, NamespaceIndex),
                        BrowseName = new QualifiedName(tag.Name, NamespaceIndex),
                        DisplayName = tag.Name,
                        Description = string.IsNullOrEmpty(tag.Description) ? null : new LocalizedText(tag.Description),
                        TypeDefinitionId = VariableTypeIds.BaseDataVariableType,
                        ReferenceTypeId = ReferenceTypeIds.Organizes,
                        DataType = tag.DataType switch
                        {
                            TagDataType.Bool => DataTypeIds.Boolean,
                            TagDataType.String => DataTypeIds.String,
                            _ => DataTypeIds.Double,
                        },
                        ValueRank = ValueRanks.Scalar,
                        AccessLevel = (byte)(writable ? AccessLevels.CurrentReadOrWrite : AccessLevels.CurrentRead),
                        UserAccessLevel = (byte)(writable ? AccessLevels.CurrentReadOrWrite : AccessLevels.CurrentRead),
                        Historizing = false,
                        StatusCode = StatusCodes.BadWaitingForInitialData,
                        Timestamp = DateTime.UtcNow,
                        Value = null,
                    };
                    // Only writable nodes get the write handler.
                    if (writable)
                        node.OnWriteValue = OnWrite;
                    folder.AddChild(node);
                    _vars.Add((tag, node));
                }
            }
            // Registering the root adds the whole tree of device folders and variables beneath it
            // to this manager.
            AddPredefinedNode(SystemContext, root);
        }
    }

    /// <summary>Copy the registry's latest values into the variables.</summary>
    public void Refresh()
    {
        lock (Lock)
        {
            foreach (var (tag, node) in _vars)
            {
                // Tags missing from the registry, or with no value yet, are skipped and keep their
                // current node state.
                if (!_registry.TryGet(tag.Name, out var slot)) continue;
                var v = slot.Value;
                if (v is null) continue;
                // Example: if the last pushed Seq for a tag was 41 and the registry still reports
                // 41, the node is left alone; a value with Seq 42 is written and 42 is recorded.
                if (_seq.TryGetValue(tag.Name, out var last) && last == v.Seq) continue;
                _seq[tag.Name] = v.Seq;

                // Bool tags become true for any nonzero value, string tags take Text with null
                // becoming an empty string, and all other tags keep the raw double.
                object? val = tag.DataType switch
                {
                    TagDataType.Bool => v.Value != 0,
                    TagDataType.String => v.Text ?? "",
                    _ => v.Value,
                };
                node.Value = val;
                // Good values map to Good, a quality text of exactly "Stale" maps to
                // UncertainLastUsableValue, and anything else maps to Bad.
                node.StatusCode = v.IsGood ? StatusCodes.Good
                    : v.QualityText == "Stale" ? StatusCodes.UncertainLastUsableValue
                    : StatusCodes.Bad;
                // The registry timestamp is marked as UTC without any conversion.
                node.Timestamp = DateTime.SpecifyKind(v.Timestamp, DateTimeKind.Utc);
                // Clearing the change masks reports the new value to monitored items.
                node.ClearChangeMasks(SystemContext, false);
            }
        }
    }

    /// <summary>Write-back from an OPC UA client: it needs an Operator or Admin
    /// account and goes through the tag write service.</summary>
    private ServiceResult OnWrite(ISystemContext context, NodeState node, NumericRange indexRange,
        QualifiedName dataEncoding, ref object? value, ref StatusCode statusCode, ref DateTime timestamp)
    {
        // The role check needs a RoleUserIdentity on a server system context; any other context or
        // identity type yields null and is denied.
        var identity = (context as Opc.Ua.Server.ServerSystemContext)?.UserIdentity as RoleUserIdentity;
        if (identity is null || identity.Role is not ("Admin" or "Operator"))
            return new ServiceResult(StatusCodes.BadUserAccessDenied, "Writing needs an Operator or Admin account.");

        double number;
        // Invariant culture keeps conversion of string input independent of the server locale;
        // values that cannot be converted return BadTypeMismatch.
        try { number = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture); }
        catch (Exception) { return StatusCodes.BadTypeMismatch; }

        // The browse name equals the tag name set in CreateAddressSpace, so it serves as the key
        // for the write service.
        var tagName = ((Opc.Ua.BaseInstanceState)node).BrowseName.Name;
        var actor = new WriteActor($"opcua:{identity.Name}", $"{identity.Name} (OPC UA)", null, null, false);
        // Each write gets its own scope for resolving the write service, and the scope is disposed
        // when the method returns.
        using var scope = _scopes.CreateScope();
        var svc = scope.ServiceProvider.GetRequiredService<ITagWriteService>();
        // The write callback is synchronous, so it blocks on the async write here, and the write
        // cannot be cancelled.
        var result = svc.WriteAsync(tagName, number, actor, "OPC UA server client write", CancellationToken.None).GetAwaiter().GetResult();
        if (!result.Success)
        {
            _logger.LogInformation("OPC UA write to {Tag} by {User} refused: {Message}", tagName, identity.Name, result.Message);
            // Every refusal from the write service is reported as BadOutOfRange with the service's
            // message, whatever the cause.
            return new ServiceResult(StatusCodes.BadOutOfRange, result.Message);
        }
        return ServiceResult.Good;
    }
}
