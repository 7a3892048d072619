/*
 * Holds the login inputs: an optional password and admin PIN, plus two flags that select fallback
 * passwords.
 */
namespace LorviRio.MgmtTool.Api.Services.RallaRenCommunicator
{
    public class LoginCredentials
    {
        public string? Password { get; set; }
        public int? AdminPin { get; set; }
        public bool WithPersistedPasswordFallback { get; set; }
        public bool WithDefaultPasswordFallback { get; set; }
    }
}
