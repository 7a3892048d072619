/*
 * Builds HttpClient and SendGridClient instances that go through a proxy when a valid proxy
 * configuration is held, and connect directly otherwise. The configuration is validated in the
 * constructor and again in OnSettingsUpdated. An absent or invalid proxy is stored as null, and
 * both create paths treat null as "no proxy". Each proxied client gets its own MtWebProxy, built
 * from the configuration current at creation time.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SendGrid;
using System;
using System.Net;
using System.Net.Http;
using LorviRio.MgmtTool.Api.Services;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Interfaces;
using Microsoft.Extensions.Hosting;

namespace LorviRio.MgmtTool.Api.Net
{
    /// <summary>
    /// Custom factory to get the right, configured connection classes (HttpClient, SocketClient) depending on configuration (e.g. proxy)
    /// </summary>
    public class CommunicationFactory : MtBaseService, ICommunicationFactory
    {
        private ProxyConfig _config;

        public CommunicationFactory(
                ILogger<CommunicationFactory> logger,
                IOptions<ProxyConfig> proxyConfig
            ) : base(logger)
        {
            _config = ValidateConfiguration(proxyConfig.Value);
        }

        /// <summary>
        /// Logs and returns null for an empty host, for a port outside 1–65535 (e.g. 0 or 70000),
        /// or for a host that Uri.CheckHostName classes as none of IPv4, IPv6 or DNS name.
        /// </summary>
        private ProxyConfig ValidateConfiguration(ProxyConfig config)
        {
            if (string.IsNullOrEmpty(config.Host))
            {
                _logger.LogInformation($"No proxy configured ({config.Host}:{config.Port}).");
                return null;
            }

            if (config.Port <= 0 || config.Port > 65535)
            {
                _logger.LogWarning($"<{config.Port}> is not a valid port.");
                return null;
            }

            var urlType = Uri.CheckHostName(config.Host);
            if (urlType != UriHostNameType.IPv4 && urlType != UriHostNameType.Dns && urlType != UriHostNameType.IPv6)
            {
                _logger.LogWarning($"UriHostNameType <{urlType} ({(int)urlType})> is not allowed.");
                return null;
            }

            _logger.LogInformation($"Using <{config.Host}:{config.Port}> as proxy server, UriHostNameType <{urlType} ({(int)urlType})>. Username: <{config.Username}>.");
            return config;
        }

        /// <summary>
        /// Called only when _config is non-null. A configured username selects explicit credentials
        /// with the configured password; without one, the process's default credentials are sent to
        /// the proxy.
        /// </summary>
        private IWebProxy CreateProxy()
        {
            var proxy = new MtWebProxy(_config.Host, _config.Port);

            if (!string.IsNullOrEmpty(_config.Username))
            {
                proxy.Credentials = new NetworkCredential(_config.Username, _config.Password);
            }
            else
            {
                proxy.Credentials = CredentialCache.DefaultCredentials;
            }
            return proxy;
        }

        public HttpClient CreateHttpClient()
        {
            if (_config != null)
            {
                // The proxy carries its own credentials from CreateProxy, and the handler's
                // default proxy credentials are set as well.
                var httpClientHandler = new HttpClientHandler()
                {
                    DefaultProxyCredentials = CredentialCache.DefaultCredentials,
                    Proxy = CreateProxy()
                };

                return new HttpClient(httpClientHandler);
            }

            return new HttpClient();
        }

        /// <summary>
        /// Same client as above with BaseAddress set, so relative request paths resolve against
        /// uri.
        /// </summary>
        public HttpClient CreateHttpClient(Uri uri)
        {
            var httpClient = CreateHttpClient();
            httpClient.BaseAddress = uri;
            return httpClient;
        }

        public SendGridClient CreateSendGridClient(string sendGridId)
        {
            if (_config != null)
            {
                return new SendGridClient(CreateProxy(), sendGridId, null, null, null, null, false);
            }

            return new SendGridClient(sendGridId, null, null, null, null);
        }

        /// <summary>
        /// Clients created earlier keep the proxy they were built with; only later create calls see
        /// the new settings.
        /// </summary>
        public void OnSettingsUpdated(ProxyConfig config)
        {
            _config = ValidateConfiguration(config);
        }
    }
}
