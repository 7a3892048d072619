/*
 * Looks up users and groups over LDAP. Every successful bind replaces the shared connection that
 * later searches use, and a search with no connection first binds with the system account. Filter
 * values are escaped, and each configured base DN is tried in turn until one returns an entry.
 */
using System.DirectoryServices.Protocols;
using System.Net;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Exceptions;
using LorviRio.MgmtTool.Api.Services.AD.Models;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Const;
using LorviRio.MgmtTool.Shared.Enums;

namespace LorviRio.MgmtTool.Api.Services.AD;

/// <summary>
/// LDAP access to the Active Directory of UserProvisioning (ADHost, ADPort, base DNs). Searches use the connection of
/// the last successful login (<see cref="TryLogin"/> or <see cref="TrySystemLogin"/>).
/// </summary>
public class AdService : IAdService, IDisposable
{
    /// <summary>
    /// This is the LDAP invalidCredentials result code. Only this code turns a failed bind into
    /// false, and all other bind errors are thrown.
    /// </summary>
    private const int LDAP_INVALID_CREDENTIALS = 49;
    private const string USER_FILTER = "(objectCategory=person)(objectClass=user)";
    private const string GROUP_FILTER = "(objectClass=group)";

    private readonly ILogger<AdService> _logger;
    private readonly UserProvisioningConfig _config;
    /// <summary>
    /// Stays null until the first successful bind, and is replaced and disposed only by TryBind.
    /// </summary>
    private LdapConnection _connection;

    public AdService(ILogger<AdService> logger, IOptionsSnapshot<UserProvisioningConfig> config)
    {
        _logger = logger;
        _config = config.Value;
    }

    #region Search
    public SearchGroupMembersResult SearchGroup(string distinguishedName) =>
        FindGroup($"({AdAttributes.distinguishedName}={Escape(distinguishedName)})");

    public SearchGroupMembersResult SearchGroup(Guid objectGuid) =>
        FindGroup($"({AdAttributes.objectGUID}={Escape(objectGuid)})");

    /// <summary>
    /// Matches either the account name or the configured username attribute.
    /// </summary>
    public SearchUserResult? SearchUser(string username) =>
        FindUser($"(|({AdAttributes.sAMAccountName}={Escape(username)})({_config.ADUsernameAttribute}={Escape(username)}))");

    public SearchUserResult? SearchUser(Guid objectGuid) =>
        FindUser($"({AdAttributes.objectGUID}={Escape(objectGuid)})");

    public SearchUserResult? SearchUserByUPN(string upn) =>
        FindUser($"({AdAttributes.userPrincipalName}={Escape(upn)})");
    #endregion

    public bool TryLogin(string username, string password)
    {
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            return false; // an empty password would be an anonymous bind

        // a simple bind (outside Windows) needs a DN, UPN or DOMAIN\user: look up the DN of a plain account name
        var bindName = username;
        // Only a plain account name outside Windows is resolved to a DN, using a system bind
        // first. If the user bind then fails, later searches keep the system connection. An
        // unknown name is bound as typed.
        if (!OperatingSystem.IsWindows() && username.IndexOfAny(['@', '\\', '=']) < 0 && TrySystemLogin())
            bindName = FindUser($"({AdAttributes.sAMAccountName}={Escape(username)})")?.DistinguishedName ?? username;

        return TryBind(new NetworkCredential(bindName, password));
    }

    /// <summary>
    /// Tries the configured account first, then the integrated service account on Windows.
    /// Otherwise it logs a warning and returns false.
    /// </summary>
    public bool TrySystemLogin()
    {
        if (!string.IsNullOrEmpty(_config.ADUsername))
            return TryBind(new NetworkCredential(_config.ADUsername, _config.ADPassword));

        if (OperatingSystem.IsWindows())
            return TryBind(null); // account of the service in the domain

        _logger.LogWarning("AD system login needs the AD username and password outside Windows");
        return false;
    }

    public void Dispose()
    {
        _connection?.Dispose();
    }

    /// <summary>
    /// Builds a new connection on every call: Negotiate on Windows, Basic elsewhere, LDAP version
    /// 3, and no referral following.
    /// </summary>
    private bool TryBind(NetworkCredential credential)
    {
        if (string.IsNullOrEmpty(_config.ADHost))
            throw new LdapConfigurationException("AD host is not configured");

        var connection = new LdapConnection(new LdapDirectoryIdentifier(_config.ADHost, _config.ADPort));
        connection.AuthType = OperatingSystem.IsWindows() ? AuthType.Negotiate : AuthType.Basic;
        connection.SessionOptions.ProtocolVersion = 3;
        connection.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
        if (_config.ADUseSecureCommunication)
        {
            connection.SessionOptions.SecureSocketLayer = true;
            // outside Windows the certificate check is set by OpenLDAP (LDAPTLS_REQCERT)
            if (_config.ADSSLVerification == SSLVerifications.NONE && OperatingSystem.IsWindows())
                connection.SessionOptions.VerifyServerCertificate = (_, _) => true;
        }

        try
        {
            if (credential == null)
                connection.Bind();
            else
                connection.Bind(credential);
        }
        catch (LdapException ex) when (ex.ErrorCode == LDAP_INVALID_CREDENTIALS)
        {
            _logger.LogDebug("AD login of {username} with invalid credentials", credential?.UserName);
            connection.Dispose();
            return false;
        }
        catch
        {
            connection.Dispose();
            throw;
        }

        // The old connection is disposed only after the new bind has succeeded, so a failed login
        // never leaves searches without a connection.
        _connection?.Dispose();
        _connection = connection;
        return true;
    }

    private SearchUserResult? FindUser(string filter)
    {
        var entry = Search(_config.ADUserBaseDN, $"(&{USER_FILTER}{filter})", AdAttributes.objectGUID, AdAttributes.sAMAccountName,
            AdAttributes.distinguishedName, AdAttributes.memberOf, AdAttributes.userAccountControl, AdAttributes.userPrincipalName, _config.ADEmailAttribute);
        if (entry == null)
            return null;

        var sam = GetString(entry, AdAttributes.sAMAccountName);
        return new SearchUserResult
        {
            DistinguishedName = entry.DistinguishedName,
            ObjectGuid = GetGuid(entry),
            MemberOf = GetStrings(entry, AdAttributes.memberOf),
            UserAccountControl = int.TryParse(GetString(entry, AdAttributes.userAccountControl), out var uac) ? uac : 0,
            SamAccountName = sam,
            UserName = _config.ADUsernameAttribute == ADUserNameAttributes.userPrincipalName ? GetString(entry, AdAttributes.userPrincipalName) ?? sam : sam,
            Email = GetString(entry, _config.ADEmailAttribute)
        };
    }

    private SearchGroupMembersResult FindGroup(string filter)
    {
        // This gives a specific message before Search checks the base DN again.
        if (string.IsNullOrWhiteSpace(_config.ADGroupBaseDN))
            throw new LdapConfigurationException("AD group base DN is not configured");

        var entry = Search(_config.ADGroupBaseDN, $"(&{GROUP_FILTER}{filter})", AdAttributes.objectGUID, AdAttributes.distinguishedName, AdAttributes.member);
        return entry == null ? null : new SearchGroupMembersResult
        {
            DistinguishedName = entry.DistinguishedName,
            ObjectGuid = GetGuid(entry),
            Members = GetStrings(entry, AdAttributes.member)
        };
    }

    /// <summary>
    /// First entry matching the filter below one of the base DNs (separated by semicolon)
    /// </summary>
    private SearchResultEntry Search(string baseDns, string filter, params string[] attributes)
    {
        if (string.IsNullOrWhiteSpace(baseDns))
            throw new LdapConfigurationException("AD base DN is not configured");

        // A search before any login binds with the system account, and an exception is thrown if
        // that fails.
        if (_connection == null && !TrySystemLogin())
            throw new LdapConfigurationException("No AD login for the search");

        // "dc=a; ;dc=b" gives two base DNs. The first one with a hit wins, and only directory
        // operation errors are logged and skipped.
        foreach (var baseDn in baseDns.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            try
            {
                var response = (SearchResponse)_connection.SendRequest(new SearchRequest(baseDn, filter, SearchScope.Subtree, attributes));
                // When several entries match, only the first is used.
                if (response.Entries.Count > 0)
                    return response.Entries[0];
            }
            catch (DirectoryOperationException ex)
            {
                _logger.LogWarning("AD search below {baseDn} failed: {message}", baseDn, ex.Message);
            }
        }

        return null;
    }

    private static string GetString(SearchResultEntry entry, string attribute) =>
        GetStrings(entry, attribute)?.FirstOrDefault();

    /// <summary>
    /// A missing attribute gives an empty list, so GetString returns null for it.
    /// </summary>
    private static List<string> GetStrings(SearchResultEntry entry, string attribute) =>
        entry.Attributes.Contains(attribute) ? entry.Attributes[attribute].GetValues(typeof(string)).Cast<string>().ToList() : new List<string>();

    /// <summary>
    /// The bytes go into the Guid unchanged, and Escape(Guid) writes the same bytes back, so a GUID
    /// read here can be searched for again.
    /// </summary>
    private static Guid GetGuid(SearchResultEntry entry) =>
        entry.Attributes.Contains(AdAttributes.objectGUID) && entry.Attributes[AdAttributes.objectGUID].GetValues(typeof(byte[])).FirstOrDefault() is byte[] bytes
            ? new Guid(bytes) : Guid.Empty;

    /// <summary>
    /// Escapes every byte as a backslash and two hex digits, so byte 0x1f becomes \1f.
    /// </summary>
    private static string Escape(Guid guid) => string.Concat(guid.ToByteArray().Select(b => $"\\{b:x2}"));

    /// <summary>
    /// The backslash is replaced first so later escapes are not escaped twice. For example, "a*(b)"
    /// becomes "a\2a\28b\29", and null becomes empty.
    /// </summary>
    private static string Escape(string value) =>
        (value ?? "").Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
}
