/*
 * Sends one HTML email through MailKit using mail server settings taken from the options snapshot
 * at construction. Each call builds the message, connects, optionally authenticates, sends and
 * disconnects, returning false instead of throwing on any failure.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Options;
using MimeKit;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Services.Email
{
    public class SmtpEmailClient : EmailClientBase<SmtpEmailClient>, ISmtpEmailClient
    {
        private readonly MailServerConfig _mailServerConfig;

        public SmtpEmailClient(
            ILogger<SmtpEmailClient> logger,
            IOptionsSnapshot<MailServerConfig> mailServerConfigSnapshot
        ) : base(logger) 
        {
            // The snapshot value is read once here, so later configuration changes reach only new
            // instances.
            _mailServerConfig = mailServerConfigSnapshot.Value;
        }

        public override async Task<bool> SendEmailAsync(string email, string subject, string message)
        {
            try
            {
                var emailMessage = new MimeMessage();

                var cfg = _mailServerConfig;

                emailMessage.From.Add(new MailboxAddress(SenderName, cfg.Sender));
                // An invalid address makes Parse throw, which lands in the catch and yields false.
                emailMessage.To.Add(MailboxAddress.Parse(email));
                emailMessage.Subject = subject;
                emailMessage.Body = new TextPart("html") { Text = message };

                // Send message with SmtpClient
                using var client = new SmtpClient();

                // Must be connected before any of these actions can be executed
                await client.ConnectAsync(
                    cfg.MailServer,
                    cfg.MailPort,
                    (SecureSocketOptions)cfg.ConnectionSecurity);

                // Authentication must follow ConnectAsync and precede SendAsync; it is skipped
                // when UseAuthentication is false.
                if (cfg.UseAuthentication)
                    await client.AuthenticateAsync(cfg.Username, cfg.Password);

                await client.SendAsync(emailMessage);
                // Passing true sends QUIT to end the session before the client is disposed.
                await client.DisconnectAsync(true);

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
}
