/*
 * Holds the string names of an authentication scheme and four authorization policies; code that
 * uses these constants instead of literals stays in step if a name changes.
 */
namespace LorviRio.MgmtTool.Api.Services.Authorization;

public static class AuthorizationScheme
{
    public const string AAD = "AzureADScheme";
}

public static class AuthorizationPolicies
{
    public const string CLIENT_CREDENTIALS_AUTHORIZATION = "ClientCredentialsAuthorization";
    public const string ORGANIZATION_ADMINISTRATION = "OrganizationAdministration";
    public const string SYSTEM_ADMINISTRATION = "SystemAdministration";
    public const string AAD_TOKEN_EXCHANGE = "AADTokenExchange";
}
