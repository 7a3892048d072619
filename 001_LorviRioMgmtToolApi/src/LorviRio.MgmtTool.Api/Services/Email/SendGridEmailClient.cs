/*
 * Sends a single email through the SendGrid API and reports the outcome as a bool instead of
 * throwing. The mail settings come from an options snapshot read once in the constructor.
 */
using Microsoft.Extensions.Options;
using SendGrid;
using SendGrid.Helpers.Mail;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Interfaces;

namespace LorviRio.MgmtTool.Api.Services.Email;

public class SendGridEmailClient : EmailClientBase<SendGridEmailClient>
{
    private readonly MailServerConfig _mailServerConfig;
    private readonly ICommunicationFactory _communicationFactory;

    public SendGridEmailClient(
        ILogger<SendGridEmailClient> logger,
        IOptionsSnapshot<MailServerConfig> mailServerConfigSnapshot,
        ICommunicationFactory communicationFactory
    ) : base(logger)
    {
        // IOptionsSnapshot is fixed per scope, so changed mail settings reach only instances
        // created afterwards.
        _mailServerConfig = mailServerConfigSnapshot.Value;
        _communicationFactory = communicationFactory;
    }

    public override async Task<bool> SendEmailAsync(string email, string subject, string message)
    {
        try
        {
            var cfg = _mailServerConfig;
            // the factory's http-client uses the configured proxy
            var client = new SendGridClient(_communicationFactory.CreateHttpClient(), new SendGridClientOptions
            {
                ApiKey = cfg.SendGridApiKey,
                Host = cfg.SendGridHost
            });
            // The plain-text argument is null and the message is passed as the HTML content.
            var emailMessage = MailHelper.CreateSingleEmail(new EmailAddress(cfg.Sender, SenderName), new EmailAddress(email), subject, null, message);

            var response = await client.SendEmailAsync(emailMessage);
            // A non-success HTTP status is logged with the response body and returns false;
            // exceptions such as network errors also end in false.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError($"SendEmailAsync: Failed to send email, status {response.StatusCode}: {await response.Body.ReadAsStringAsync()}");
                return false;
            }

            _logger.LogInformation($"Email sent to {email}: Subject {subject}");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SendEmailAsync: Failed to send email");
            return false;
        }
    }
}
