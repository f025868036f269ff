// Stand-in for the OPC Foundation UA server library (package OPCFoundation.NetStandard.Opc.Ua.Server), not the package:
// enough node-state types for a node manager to build its address space in memory. No UA endpoint is served.
using Opc.Ua.Server;

namespace Opc.Ua
{
    public interface ISystemContext { }

    public interface IReference
    {
        NodeId ReferenceTypeId { get; }
        bool IsInverse { get; }
        NodeId TargetId { get; }
    }

    public sealed record NodeStateReference(NodeId ReferenceTypeId, bool IsInverse, NodeId TargetId) : IReference;

    public readonly struct NumericRange { public static readonly NumericRange Empty; }

    public delegate ServiceResult NodeValueEventHandler(ISystemContext context, NodeState node, NumericRange indexRange,
        QualifiedName dataEncoding, ref object? value, ref StatusCode statusCode, ref DateTime timestamp);

    public abstract class NodeState
    {
        private readonly List<IReference> _references = [];
        private readonly List<BaseInstanceState> _children = [];

        protected NodeState(NodeClass nodeClass) => NodeClass = nodeClass;

        public NodeClass NodeClass { get; }
        public NodeId NodeId { get; set; } = new(0u);
        public QualifiedName BrowseName { get; set; } = new("");
        public LocalizedText? DisplayName { get; set; }
        public LocalizedText? Description { get; set; }
        public IReadOnlyList<IReference> References => _references;
        public IReadOnlyList<BaseInstanceState> Children => _children;

        public void AddReference(NodeId referenceTypeId, bool isInverse, NodeId targetId)
            => _references.Add(new NodeStateReference(referenceTypeId, isInverse, targetId));

        public void AddChild(BaseInstanceState child) => _children.Add(child);

        /// <summary>Would report changed attributes to subscribers; this stand-in serves none.</summary>
        public virtual void ClearChangeMasks(ISystemContext context, bool includeChildren) { }
    }

    public class BaseInstanceState : NodeState
    {
        protected BaseInstanceState(NodeClass nodeClass, NodeState? parent) : base(nodeClass) => Parent = parent;
        public NodeState? Parent { get; }
        public NodeId? ReferenceTypeId { get; set; }
        public NodeId? TypeDefinitionId { get; set; }
    }

    public class BaseObjectState : BaseInstanceState
    {
        public BaseObjectState(NodeState? parent) : base(NodeClass.Object, parent) { }
        public byte EventNotifier { get; set; }
    }

    public class FolderState : BaseObjectState
    {
        public FolderState(NodeState? parent) : base(parent) { }
    }

    public class BaseVariableState : BaseInstanceState
    {
        public BaseVariableState(NodeState? parent) : base(NodeClass.Variable, parent) { }

        public object? Value { get; set; }
        public NodeId? DataType { get; set; }
        public int ValueRank { get; set; } = ValueRanks.Scalar;
        public byte AccessLevel { get; set; } = AccessLevels.CurrentRead;
        public byte UserAccessLevel { get; set; } = AccessLevels.CurrentRead;
        public bool Historizing { get; set; }
        public StatusCode StatusCode { get; set; }
        public DateTime Timestamp { get; set; }
        public NodeValueEventHandler? OnWriteValue { get; set; }

        /// <summary>A client's write of the Value attribute: refused unless writable, handed to
        /// <see cref="OnWriteValue"/>, and stored when that accepts it.</summary>
        public ServiceResult WriteAttribute(ISystemContext context, uint attributeId, NumericRange indexRange, QualifiedName dataEncoding, DataValue value)
        {
            // Only the Value attribute can be written here, and only UserAccessLevel is checked;
            // the library also allows other attributes when the node's write masks permit it, and
            // it answers BadNotWritable when AccessLevel lacks write access.
            if (attributeId != Attributes.Value || (UserAccessLevel & AccessLevels.CurrentWrite) == 0)
                return new ServiceResult(StatusCodes.BadUserAccessDenied, "Not writable.");
            object? v = value.Value;
            StatusCode status = value.StatusCode;
            var ts = DateTime.UtcNow;
            var result = OnWriteValue?.Invoke(context, this, indexRange, dataEncoding, ref v, ref status, ref ts) ?? ServiceResult.Good;
            if (StatusCode.IsBad(result.StatusCode)) return result;
            Value = v;
            StatusCode = status;
            Timestamp = ts;
            return result;
        }
    }

    public class BaseDataVariableState : BaseVariableState
    {
        public BaseDataVariableState(NodeState? parent) : base(parent) { }
    }
}

namespace Opc.Ua.Server
{
    public interface IServerInternal
    {
        NamespaceTable NamespaceUris { get; }
    }

    /// <summary>The server-wide state a node manager registers its namespace in.</summary>
    public class ServerInternalData : IServerInternal
    {
        public NamespaceTable NamespaceUris { get; } = ["http://opcfoundation.org/UA/"];
    }

    public class ServerSystemContext : ISystemContext
    {
        public IUserIdentity? UserIdentity { get; set; }
    }

    public class CustomNodeManager2
    {
        private readonly Dictionary<NodeId, NodeState> _predefined = new();

        /// <summary>
        /// Only the first namespace URI is registered here, and the configuration is ignored; the
        /// library registers every URI it is given.
        /// </summary>
        protected CustomNodeManager2(IServerInternal server, ApplicationConfiguration configuration, params string[] namespaceUris)
        {
            Server = server;
            NamespaceUris = namespaceUris;
            NamespaceIndex = (ushort)server.NamespaceUris.GetIndexOrAppend(namespaceUris[0]);
        }

        public IServerInternal Server { get; }
        public IReadOnlyList<string> NamespaceUris { get; }
        public ushort NamespaceIndex { get; }
        public object Lock { get; } = new();
        public ServerSystemContext SystemContext { get; } = new();

        public virtual void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences) { }

        /// <summary>Adds a node and, recursively, its children to the address space.</summary>
        protected void AddPredefinedNode(ISystemContext context, NodeState node)
        {
            _predefined[node.NodeId] = node;
            foreach (var child in node.Children) AddPredefinedNode(context, child);
        }

        public NodeState? Find(NodeId nodeId) => _predefined.GetValueOrDefault(nodeId);
    }
}
