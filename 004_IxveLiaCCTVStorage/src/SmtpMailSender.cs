/*
 * Sends plain-text mail through SMTP, loading settings fresh on each call, so changes apply to the
 * next message. It rejects unconfigured settings or a recipient without '@', then builds a new
 * client and message for each send. Credentials are attached only when a username is set.
 */
using System.Net;
using System.Net.Mail;
using IxveLia.CCTV.Core.Abstractions;

namespace IxveLia.CCTV.Storage;

public sealed class SmtpMailSender : IMailSender
{
    private readonly IMailSettingsStore _store;

    public SmtpMailSender(IMailSettingsStore store) => _store = store;

    public async Task SendAsync(string to, string subject, string body, CancellationToken ct = default)
    {
        var settings = await _store.LoadAsync(ct);
        if (!settings.IsConfigured)
            throw new InvalidOperationException("Uzupełnij serwer SMTP w Ustawieniach (host i adres nadawcy).");
        // A minimal check. new MailAddress(to) below can still throw for an address that passes
        // it.
        if (string.IsNullOrWhiteSpace(to) || !to.Contains('@'))
            throw new InvalidOperationException("Konto nie ma poprawnego adresu e-mail.");

        using var client = new SmtpClient(settings.Host, settings.Port)
        {
            EnableSsl = settings.UseSsl,
            DeliveryMethod = SmtpDeliveryMethod.Network
        };
        if (!string.IsNullOrWhiteSpace(settings.Username))
            client.Credentials = new NetworkCredential(settings.Username, settings.Password);

        // DisplayName shows the configured name with the real mailbox address
        // (ideally an alias on the same SMTP account).
        var from = string.IsNullOrWhiteSpace(settings.FromName)
            ? new MailAddress(settings.FromAddress)
            : new MailAddress(settings.FromAddress, settings.FromName);
        // The client and message are disposed after the send, whether it succeeds or fails.
        using var message = new MailMessage(from, new MailAddress(to))
        {
            Subject = subject,
            Body = body
        };
        // Failures propagate to the caller. RequestCodeAsync relies on that to clear the code it
        // just stored.
        await client.SendMailAsync(message, ct);
    }
}
