/*
 * Sends one HTML email to one address, with optional cancellation.
 */
namespace Lansanex.MyFinances.Core.Interfaces;

public interface IEmailSender
{
    Task SendEmailAsync(string to, string subject, string htmlBody, CancellationToken ct = default);
}
