// Stand-in for the OPC Foundation UA stack (package OPCFoundation.NetStandard.Opc.Ua.Core), not the package:
// the types the project's OPC UA driver and server code use, with no UA protocol behind them.
namespace Opc.Ua;

public interface ITelemetryContext { }

public static class DefaultTelemetry
{
    public static ITelemetryContext Create(Action<object?> configure) { configure(null); return new Context(); }
    private sealed class Context : ITelemetryContext { }
}

public enum ApplicationType { Server, Client, ClientAndServer, DiscoveryServer }
public enum TimestampsToReturn { Source, Server, Both, Neither }
public enum BrowseDirection { Forward, Inverse, Both }
public enum BuiltInType { Null, Boolean, SByte, Byte, Int16, UInt16, Int32, UInt32, Int64, UInt64, Float, Double, String, DateTime }

[Flags]
public enum NodeClass { Unspecified = 0, Object = 1, Variable = 2, Method = 4, ObjectType = 8, VariableType = 16, ReferenceType = 32, DataType = 64, View = 128 }

public static class Attributes
{
    public const uint NodeId = 1, BrowseName = 3, DisplayName = 4, Value = 13, DataType = 14, AccessLevel = 17, UserAccessLevel = 18;
}

public static class AccessLevels
{
    public const byte None = 0, CurrentRead = 1, CurrentWrite = 2, CurrentReadOrWrite = 3;
}

public static class EventNotifiers { public const byte None = 0; }
public static class ValueRanks { public const int Scalar = -1; }
public static class CertificateStoreType { public const string Directory = "Directory"; }

public static class StatusCodes
{
    public const uint Good = 0;
    public const uint Bad = 0x80000000;
    public const uint BadTimeout = 0x800A0000;
    public const uint BadNotConnected = 0x808A0000;
    public const uint BadUserAccessDenied = 0x801F0000;
    public const uint BadWaitingForInitialData = 0x80320000;
    public const uint BadTypeMismatch = 0x80740000;
    public const uint BadOutOfRange = 0x803C0000;
    public const uint UncertainLastUsableValue = 0x40900000;
}

public readonly record struct StatusCode(uint Code)
{
    public static implicit operator StatusCode(uint code) => new(code);
    public static bool IsGood(StatusCode code) => (code.Code & 0xC0000000) == 0;
    public static bool IsBad(StatusCode code) => (code.Code & 0x80000000) != 0;
    /// <summary>
    /// Prints only the hex code, while the real StatusCode prints its symbolic name, such as
    /// BadNotConnected.
    /// </summary>
    public override string ToString() => $"0x{Code:X8}";
}

public class ServiceResult
{
    public static readonly ServiceResult Good = new(StatusCodes.Good);
    public ServiceResult(StatusCode code, string? message = null) { StatusCode = code; Message = message; }
    public StatusCode StatusCode { get; }
    public string? Message { get; }
    public static implicit operator ServiceResult(uint code) => new(code);
}

public class ServiceResultException : Exception
{
    public ServiceResultException(uint statusCode, string message) : base(message) => StatusCode = statusCode;
    public uint StatusCode { get; }
}

public sealed class NamespaceTable : List<string>
{
    public int GetIndexOrAppend(string uri) { int i = IndexOf(uri); if (i >= 0) return i; Add(uri); return Count - 1; }
}

/// <summary>Node identifier: namespace index plus a numeric or string id ("ns=2;s=Name", "i=85").</summary>
public sealed record NodeId(object Identifier, ushort NamespaceIndex = 0)
{
    public NodeId(uint value) : this((object)value) { }

    public static NodeId Parse(string text)
    {
        ushort ns = 0;
        var rest = text.Trim();
        if (rest.StartsWith("ns=", StringComparison.Ordinal))
        {
            int semi = rest.IndexOf(';');
            if (semi < 0) throw new FormatException($"'{text}' is not a node id.");
            ns = ushort.Parse(rest[3..semi]);
            rest = rest[(semi + 1)..];
        }
        if (rest.StartsWith("i=", StringComparison.Ordinal)) return new NodeId(uint.Parse(rest[2..]), ns);
        // g= and b= identifiers are kept as plain strings here, while the real parser turns them
        // into a Guid and a base64 ByteString; ToString then writes any non-numeric id with s=, so
        // an id parsed from g= comes back as s=.
        if (rest.StartsWith("s=", StringComparison.Ordinal) || rest.StartsWith("g=", StringComparison.Ordinal) || rest.StartsWith("b=", StringComparison.Ordinal))
            return new NodeId(rest[2..], ns);
        throw new FormatException($"'{text}' is not a node id.");
    }

    public override string ToString() => (NamespaceIndex == 0 ? "" : $"ns={NamespaceIndex};") + (Identifier is uint ? "i=" : "s=") + Identifier;
}

public sealed record ExpandedNodeId(NodeId NodeId, string? NamespaceUri = null)
{
    public static NodeId? ToNodeId(ExpandedNodeId? id, NamespaceTable namespaces)
    {
        if (id is null) return null;
        if (id.NamespaceUri is null) return id.NodeId;
        int index = namespaces.IndexOf(id.NamespaceUri);
        return index < 0 ? null : id.NodeId with { NamespaceIndex = (ushort)index };
    }

    public override string ToString() => NamespaceUri is null ? NodeId.ToString() : $"nsu={NamespaceUri};{NodeId}";
}

public sealed record QualifiedName(string Name, ushort NamespaceIndex = 0);

public sealed record LocalizedText(string Text)
{
    public static implicit operator LocalizedText(string text) => new(text);
}

public static class ObjectIds { public static readonly NodeId ObjectsFolder = new(85u); }
public static class ObjectTypeIds { public static readonly NodeId FolderType = new(61u); }
public static class VariableTypeIds { public static readonly NodeId BaseDataVariableType = new(63u); }
public static class ReferenceTypeIds
{
    public static readonly NodeId HierarchicalReferences = new(33u);
    public static readonly NodeId Organizes = new(35u);
    public static readonly NodeId HasComponent = new(47u);
}
public static class DataTypeIds
{
    public static readonly NodeId Boolean = new(1u);
    public static readonly NodeId Double = new(11u);
    public static readonly NodeId String = new(12u);
}

public static class TypeInfo
{
    /// <summary>
    /// Only namespace-0 numeric ids from 0 to 13 map, because BuiltInType here ends at DateTime;
    /// Guid and the later built-in ids give Null, where the real stack maps them to their built-in
    /// types.
    /// </summary>
    public static BuiltInType GetBuiltInType(NodeId dataType)
        => dataType is { NamespaceIndex: 0, Identifier: uint id } && id <= (uint)BuiltInType.DateTime ? (BuiltInType)id : BuiltInType.Null;
}

public readonly record struct Variant(object? Value);

public class DataValue
{
    public DataValue() { }
    public DataValue(Variant value) => Value = value.Value;
    public object? Value { get; set; }
    public StatusCode StatusCode { get; set; }
}

public class ReadValueId
{
    public NodeId? NodeId { get; set; }
    public uint AttributeId { get; set; }
}

public class WriteValue
{
    public NodeId? NodeId { get; set; }
    public uint AttributeId { get; set; }
    public DataValue? Value { get; set; }
}

public class ReferenceDescription
{
    public ExpandedNodeId NodeId { get; set; } = new(new NodeId(0u));
    public QualifiedName? BrowseName { get; set; }
    public LocalizedText? DisplayName { get; set; }
    public NodeClass NodeClass { get; set; }
}

public class ReadValueIdCollection : List<ReadValueId> { }
public class WriteValueCollection : List<WriteValue> { }
public class DataValueCollection : List<DataValue> { }
public class StatusCodeCollection : List<StatusCode> { }
public class ReferenceDescriptionCollection : List<ReferenceDescription> { }

public class RequestHeader { }
public class ResponseHeader { }
public class ViewDescription { }

public interface IUserIdentity { string DisplayName { get; } }
public class UserIdentityToken { }
public class AnonymousIdentityToken : UserIdentityToken { }

public class UserIdentity : IUserIdentity
{
    public UserIdentity() : this(new AnonymousIdentityToken()) { }
    public UserIdentity(AnonymousIdentityToken token) => DisplayName = "Anonymous";
    /// <summary>
    /// The password is dropped, whereas the real type keeps it in a user-name token used when a
    /// session activates; here only DisplayName carries the user name.
    /// </summary>
    public UserIdentity(string username, byte[] password) => DisplayName = username;
    public string DisplayName { get; }
}

// ---- application configuration (client side) ----

public class CertificateIdentifier
{
    public string? StoreType { get; set; }
    public string? StorePath { get; set; }
    public string? SubjectName { get; set; }
}

public class CertificateTrustList : CertificateIdentifier { }

public class SecurityConfiguration
{
    public CertificateIdentifier? ApplicationCertificate { get; set; }
    public CertificateTrustList? TrustedIssuerCertificates { get; set; }
    public CertificateTrustList? TrustedPeerCertificates { get; set; }
    public CertificateTrustList? RejectedCertificateStore { get; set; }
    public bool AutoAcceptUntrustedCertificates { get; set; }
    public bool RejectSHA1SignedCertificates { get; set; }
    public bool AddAppCertToTrustedStore { get; set; }
}

public class TransportQuotas { public int OperationTimeout { get; set; } = 120_000; }
public class ClientConfiguration { public int DefaultSessionTimeout { get; set; } = 60_000; }

public class CertificateValidationEventArgs : EventArgs { public bool Accept { get; set; } }

public class CertificateValidator
{
    public CertificateValidator(ITelemetryContext telemetry) { }
    /// <summary>
    /// Never raised in this stub, so a handler that sets Accept has no effect; the real validator
    /// raises it for certificates that fail validation.
    /// </summary>
    public event EventHandler<CertificateValidationEventArgs>? CertificateValidation;
}

public class ApplicationConfiguration
{
    public string ApplicationName { get; set; } = "";
    public string ApplicationUri { get; set; } = "";
    public ApplicationType ApplicationType { get; set; }
    public SecurityConfiguration SecurityConfiguration { get; set; } = new();
    public TransportQuotas TransportQuotas { get; set; } = new();
    public ClientConfiguration ClientConfiguration { get; set; } = new();
    public CertificateValidator? CertificateValidator { get; set; }

    /// <summary>Checks what this stand-in can check: a name and a matching application type.</summary>
    public Task ValidateAsync(ApplicationType applicationType)
    {
        if (string.IsNullOrWhiteSpace(ApplicationName)) throw new ServiceResultException(StatusCodes.Bad, "ApplicationName must be set.");
        ApplicationType = applicationType;
        return Task.CompletedTask;
    }
}

public class EndpointDescription { public string EndpointUrl { get; set; } = ""; }

public class EndpointConfiguration
{
    public int OperationTimeout { get; set; }
    public static EndpointConfiguration Create(ApplicationConfiguration configuration)
        => new() { OperationTimeout = configuration.TransportQuotas.OperationTimeout };
}

public class ConfiguredEndpoint
{
    public ConfiguredEndpoint(object? collection, EndpointDescription description, EndpointConfiguration? configuration)
    {
        Description = description;
        Configuration = configuration;
    }
    public EndpointDescription Description { get; }
    public EndpointConfiguration? Configuration { get; }
}
