// STAND-IN for the mail server that notifications are sent through (no SMTP server can be had here). The
// SMTP protocol is the SmtpServer package's; this file only keeps what it accepts: each message is written
// as it was received to `<data>/<time>-<id>.eml`. STARTTLS is offered with a self-signed certificate, and
// AUTH PLAIN/LOGIN (only after STARTTLS) checks the one account it was given, if any.
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace GalbeRa.Stubs.Smtp;

public static class SmtpStandIn
{
    /// <summary>Standalone: <c>--port 2525 --data &lt;folder&gt; [--user &lt;name&gt; --password &lt;secret&gt;]</c>.</summary>
    public static Task Main(string[] args)
    {
        string? Option(string name) => args.SkipWhile(a => a != "--" + name).Skip(1).FirstOrDefault();
        var data = Option("data") ?? throw new ArgumentException("--data <folder> is required.");
        var port = int.Parse(Option("port") ?? "2525");
        Console.WriteLine($"SMTP stand-in on 127.0.0.1:{port}, messages in {data}");
        return Run(data, port, Option("user"), Option("password"), CancellationToken.None);
    }

    /// <summary>In-process on a free loopback port, until <paramref name="stop"/>; the port comes back.</summary>
    public static int Start(string data, string? user, string? password, CancellationToken stop)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _ = Run(data, port, user, password, stop);
        return port;
    }

    static Task Run(string data, int port, string? user, string? password, CancellationToken stop)
    {
        Directory.CreateDirectory(data);
        var options = new SmtpServerOptionsBuilder()
            .ServerName("smtp.stand-in")
            .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, port)).AllowUnsecureAuthentication(false).Certificate(Certificate()))
            .Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(new FolderStore(data));
        services.Add(new OneAccount(user, password));
        return new SmtpServer.SmtpServer(options, services).StartAsync(stop);
    }

    static X509Certificate2 Certificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=smtp.stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    sealed class FolderStore(string data) : MessageStore
    {
        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            var file = Path.Combine(data, $"{DateTime.UtcNow:yyyyMMddTHHmmssfff}-{Guid.NewGuid():N}.eml");
            await using var stream = File.Create(file);
            foreach (var segment in buffer)
                await stream.WriteAsync(segment, cancellationToken);
            return SmtpResponse.Ok;
        }
    }

    sealed class OneAccount(string? user, string? password) : IUserAuthenticator
    {
        public Task<bool> AuthenticateAsync(ISessionContext context, string name, string secret, CancellationToken cancellationToken)
            => Task.FromResult(user is not null && name == user && secret == password);
    }
}
