/*
 * Base for email senders: holds the logger typed by the concrete client and a fixed sender display
 * name, while subclasses implement the sending.
 */
using LorviRio.MgmtTool.Api.Interfaces;

namespace LorviRio.MgmtTool.Api.Services.Email;

public abstract class EmailClientBase<T> : IEmailClient
{
    protected readonly ILogger<T> _logger;

    /// <summary>
    /// Display name of the sender address
    /// </summary>
    protected string SenderName => "vSolution Link Pro";

    protected EmailClientBase(ILogger<T> logger)
    {
        _logger = logger;
    }

    public abstract Task<bool> SendEmailAsync(string email, string subject, string message);
}
