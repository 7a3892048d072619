/*
 * Creates HTTP clients, optionally for a base URI, and SendGrid clients, and receives updated
 * proxy settings through OnSettingsUpdated.
 */
using System;
using System.Net.Http;
using SendGrid;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Shared.Interfaces;

public interface ICommunicationFactory
{
	HttpClient CreateHttpClient();
	HttpClient CreateHttpClient(Uri uri);
	SendGridClient CreateSendGridClient(string sendGridId);
	void OnSettingsUpdated(ProxyConfig config);
}
