/*
 * Registers the e-mail clients as scoped services, plus a resolver delegate that picks one of
 * them; TryAdd keeps any registration made earlier.
 */
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.Email;
using LorviRio.MgmtTool.Dal.Shared.Enums;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Extensions
{
    public static class EmailClientExtensions
    {
        /// <summary>
        /// Registers the e-mail clients and the EmailClientResolver, which returns the client of the configured MailServer:ProviderType
        /// </summary>
        public static IServiceCollection AddEmailClients(this IServiceCollection services)
        {
            services.TryAddScoped<ISmtpEmailClient, SmtpEmailClient>();
            services.TryAddScoped<SendGridEmailClient>();
            // The resolver reads the provider type through IOptionsSnapshot on each call, so
            // changed configuration applies in new scopes; any value other than Smtp yields the
            // SendGrid client.
            services.TryAddScoped<EmailClientResolver>(provider => () =>
                provider.GetRequiredService<IOptionsSnapshot<MailServerConfig>>().Value.ProviderType == EmailProviderType.Smtp
                    ? provider.GetRequiredService<ISmtpEmailClient>()
                    : provider.GetRequiredService<SendGridEmailClient>());
            return services;
        }
    }
}
