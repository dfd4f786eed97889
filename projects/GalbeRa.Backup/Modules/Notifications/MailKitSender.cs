/*
 * Sends one notification e-mail over SMTP with MailKit, using a fresh connection for each message.
 * The instance method resolves the secret store from a new service scope and passes it to the
 * static overload, which callers can also use directly with their own certificate check. The
 * static path reads the password, refuses it without STARTTLS, builds the MIME message, connects,
 * authenticates when credentials exist, sends and disconnects.
 */
using System.Net.Security;
using Microsoft.Extensions.DependencyInjection;
using GalbeRa.Backup.Application.Abstractions;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using SmtpClient = MailKit.Net.Smtp.SmtpClient;

namespace GalbeRa.Backup.Modules.Notifications;

/// <summary>The real SMTP sender. One connection per message.</summary>
internal sealed class MailKitSender(IServiceScopeFactory scopes) : IMailSender
{
    public async Task SendAsync(NotificationSettings settings, string to, MailContent content, CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        await SendAsync(settings, scope.ServiceProvider.GetRequiredService<ISecretStore>(), to, content, cancellationToken);
    }

    public static async Task SendAsync(NotificationSettings settings, ISecretStore secrets, string to, MailContent content, CancellationToken cancellationToken, RemoteCertificateValidationCallback? certificateCheck = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(secrets);
        ArgumentNullException.ThrowIfNull(content);

        // The password is looked up only when the settings name a secret id; otherwise it stays
        // null and no login is attempted.
        var password = settings.PasswordId is { } passwordId ? await secrets.ReadAsync(passwordId, "notifications:smtp", cancellationToken) : null;

        // A credential without a secured transport would travel in clear: SMTP's plain
        // authentication sends the password only base64 encoded.
        if (password is not null && settings.Security != "StartTls")
        {
            throw new InvalidOperationException("notifications.smtp-insecure");
        }

        // Plain text, with an HTML alternative when one is given.
        var body = new BodyBuilder { TextBody = content.Text };
        if (content.Html is { } html)
        {
            body.HtmlBody = html;
        }

        // MailboxAddress.Parse throws on a malformed From or To address before any connection is
        // opened.
        using var message = new MimeMessage { Subject = content.Subject, Body = body.ToMessageBody() };
        message.From.Add(MailboxAddress.Parse(settings.From));
        message.To.Add(MailboxAddress.Parse(to));

        using var client = new SmtpClient { Timeout = 30_000 };
        if (certificateCheck is not null)
        {
            client.ServerCertificateValidationCallback = certificateCheck;
        }

        // Any Security value other than "StartTls" connects with no encryption, which the earlier
        // check permits only when there is no password.
        await client.ConnectAsync(settings.Host, settings.Port, settings.Security == "StartTls" ? SecureSocketOptions.StartTls : SecureSocketOptions.None, cancellationToken);

        // Logging in needs both a non-empty user name and a password; if either is missing, the
        // message is sent without authenticating.
        if (settings.UserName.Length > 0 && password is not null)
        {
            // The OAuth mechanisms expect a token, not a password, so they are left out.
            client.AuthenticationMechanisms.Remove("XOAUTH2");
            client.AuthenticationMechanisms.Remove("OAUTHBEARER");

            // If the server offered only the OAuth mechanisms, nothing is left to log in with, so
            // sending stops here.
            if (client.AuthenticationMechanisms.Count is 0)
            {
                throw new InvalidOperationException("notifications.smtp-no-auth");
            }

            await client.AuthenticateAsync(new System.Net.NetworkCredential(settings.UserName, password), cancellationToken);
        }

        await client.SendAsync(message, cancellationToken);
        // Passing true sends QUIT so the session ends cleanly.
        await client.DisconnectAsync(true, cancellationToken);
    }
}

internal sealed record MailContent(string Subject, string Text, string? Html);
