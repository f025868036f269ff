using System.DirectoryServices.Protocols;
using System.Net;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services;

/// <summary>The outcome of a directory sign-in.</summary>
public sealed class LdapAuthResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    public string? UserPrincipalName { get; init; }
    public string? DisplayName { get; init; }
    public string? Email { get; init; }
    public string Role { get; init; } = "";
    public List<string> Groups { get; init; } = [];
}

/// <summary>
/// Active Directory / LDAP sign-in: binds as the user (the directory checks the password),
/// reads the account's name, mail and groups, and maps the groups to an app role.
/// </summary>
public sealed class LdapAuthenticator(ILogger<LdapAuthenticator> log) : ILdapAuthenticator
{
    public Task<LdapAuthResult> AuthenticateAsync(string userName, string password, IdentitySettings settings, CancellationToken ct = default)
        => Task.Run(() => Authenticate(userName, password, settings), ct);

    private LdapAuthResult Authenticate(string userName, string password, IdentitySettings s)
    {
        if (string.IsNullOrWhiteSpace(s.LdapServer) || string.IsNullOrWhiteSpace(s.LdapDomain))
            return new() { Error = "Directory sign-in is not configured (server and domain)." };
        if (string.IsNullOrEmpty(password)) return new() { Error = "Invalid username or password" };
        var account = userName.Contains('\\') ? userName[(userName.IndexOf('\\') + 1)..] : userName;
        account = account.Split('@')[0];
        var upn = account + "@" + s.LdapDomain.TrimStart('@');
        try
        {
            using var conn = new LdapConnection(new LdapDirectoryIdentifier(s.LdapServer, s.LdapPort))
            {
                AuthType = AuthType.Basic,
                Credential = new NetworkCredential(upn, password),
                Timeout = TimeSpan.FromSeconds(10),
            };
            conn.SessionOptions.ProtocolVersion = 3;
            if (s.LdapSecurity.Equals("Ldaps", StringComparison.OrdinalIgnoreCase)) conn.SessionOptions.SecureSocketLayer = true;
            if (s.LdapSecurity.Equals("StartTls", StringComparison.OrdinalIgnoreCase)) conn.SessionOptions.StartTransportLayerSecurity(null);
            conn.Bind();

            var baseDn = string.IsNullOrWhiteSpace(s.LdapBaseDn)
                ? string.Join(",", s.LdapDomain.TrimStart('@').Split('.').Select(p => "DC=" + p))
                : s.LdapBaseDn;
            var filter = $"(|(userPrincipalName={Escape(upn)})(sAMAccountName={Escape(account)}))";
            var response = (SearchResponse)conn.SendRequest(new SearchRequest(baseDn, filter, SearchScope.Subtree,
                "userPrincipalName", "displayName", "mail", "memberOf"));
            var entry = response.Entries.Cast<SearchResultEntry>().FirstOrDefault();
            string? Attr(string name) => entry?.Attributes[name]?.GetValues(typeof(string)).Cast<string>().FirstOrDefault();
            var groups = entry?.Attributes["memberOf"]?.GetValues(typeof(string)).Cast<string>().ToList() ?? [];
            var names = groups.Concat(groups.Select(g => g.Split(',')[0].Replace("CN=", "", StringComparison.OrdinalIgnoreCase))).ToList();
            var role = IdentityPolicyService.MapRole(names, s.LdapAdminGroups, s.LdapOperatorGroups, s.LdapViewerGroups);
            var result = new LdapAuthResult
            {
                Success = role != null,
                Error = role == null ? "The account is in none of the directory groups mapped to a SENTRIQ role." : null,
                UserPrincipalName = Attr("userPrincipalName") ?? upn,
                DisplayName = Attr("displayName") ?? account,
                Email = Attr("mail"),
                Role = role ?? "",
                Groups = groups.Select(g => g.Split(',')[0].Replace("CN=", "", StringComparison.OrdinalIgnoreCase)).ToList(),
            };
            return result;
        }
        catch (LdapException ex) when (ex.ErrorCode == 49)
        {
            return new() { Error = "Invalid username or password" };
        }
        catch (Exception ex) when (ex is LdapException or DirectoryOperationException or PlatformNotSupportedException or DllNotFoundException)
        {
            log.LogWarning(ex, "Directory sign-in against {Server}:{Port} failed", s.LdapServer, s.LdapPort);
            return new() { Error = "The directory server could not be reached: " + ex.Message };
        }
    }

    private static string Escape(string v) => v.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
}
