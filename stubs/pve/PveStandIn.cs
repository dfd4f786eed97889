// STAND-IN for the Proxmox VE API (a Proxmox VE cluster can't be had here). It serves over HTTPS, with a
// self-signed certificate kept in its data folder, the few `api2/json` routes the Pve module calls: version,
// nodes, cluster/backup (list and one job), cluster/tasks, storage and POST nodes/{node}/vzdump. The cluster
// it describes (nodes, backup jobs, storages) is read from `cluster.json` in the data folder; a vzdump run
// checks its node and storage and is recorded as a finished task in `tasks.json`, which cluster/tasks lists.
// Requests must carry `Authorization: PVEAPIToken=<user>!<token>=<secret>` with the token it was given.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Stubs.Pve;

public static class PveStandIn
{
    /// <summary>Standalone: <c>--urls https://127.0.0.1:8006 --data &lt;folder&gt; --token root@pam!backup=&lt;secret&gt;</c>.</summary>
    public static async Task Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var data = builder.Configuration["data"] ?? throw new ArgumentException("--data <folder> is required.");
        var token = builder.Configuration["token"] ?? throw new ArgumentException("--token <user>!<name>=<secret> is required.");
        var certificate = Certificate(data);
        builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate));
        var app = Build(builder, data, token);
        Console.WriteLine("Certificate SHA-256: " + Fingerprint(certificate));
        await app.RunAsync();
    }

    /// <summary>In-process on a free loopback port; the address and the certificate's SHA-256 fingerprint come back.</summary>
    public static async Task<(WebApplication App, Uri Address, string Fingerprint)> StartAsync(string data, string token)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        var certificate = Certificate(data);
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(certificate)));
        var app = Build(builder, data, token);
        await app.StartAsync();
        return (app, new Uri(app.Urls.First()), Fingerprint(certificate));
    }

    static WebApplication Build(WebApplicationBuilder builder, string data, string token)
    {
        Directory.CreateDirectory(data);
        var app = builder.Build();
        var gate = new object();
        var cluster = Path.Combine(data, "cluster.json");
        var taskFile = Path.Combine(data, "tasks.json");

        JsonObject Cluster() => File.Exists(cluster) ? JsonNode.Parse(File.ReadAllText(cluster))!.AsObject() : [];
        JsonArray List(string name) => Cluster()[name]?.DeepClone().AsArray() ?? [];
        JsonArray Tasks() => File.Exists(taskFile) ? JsonNode.Parse(File.ReadAllText(taskFile))!.AsArray() : [];
        static IResult Data(JsonNode? data) => Results.Json(new JsonObject { ["data"] = data });
        static IResult Error(int status, string message) => Results.Json(new JsonObject { ["data"] = null, ["message"] = message }, statusCode: status);

        app.Use(async (context, next) =>
        {
            if (context.Request.Headers.Authorization != "PVEAPIToken=" + token)
            {
                context.Response.StatusCode = 401;
                return;
            }
            await next(context);
        });

        app.MapGet("/api2/json/version", () => Data(new JsonObject { ["version"] = "8.2.4", ["release"] = "8.2", ["repoid"] = "stand-in" }));
        app.MapGet("/api2/json/nodes", () => Data(List("nodes")));
        app.MapGet("/api2/json/storage", () => Data(List("storages")));
        app.MapGet("/api2/json/cluster/backup", () => Data(List("jobs")));
        app.MapGet("/api2/json/cluster/backup/{id}", (string id) =>
            List("jobs").FirstOrDefault(j => (string?)j?["id"] == id) is { } job
                ? Data(job.DeepClone())
                : Error(500, $"backup job '{id}' does not exist"));
        app.MapGet("/api2/json/cluster/tasks", () => { lock (gate) return Data(Tasks()); });

        app.MapPost("/api2/json/nodes/{node}/vzdump", async (string node, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (!List("nodes").Any(n => (string?)n?["node"] == node && (string?)n?["status"] == "online"))
                return Error(595, $"no such node or node offline: '{node}'");
            if (form["storage"].ToString() is { Length: > 0 } storage && !List("storages").Any(s => (string?)s?["storage"] == storage))
                return Error(400, $"Parameter verification failed: storage '{storage}' does not exist");
            if (string.IsNullOrEmpty(form["vmid"]) && form["all"] != "1" && string.IsNullOrEmpty(form["pool"]))
                return Error(400, "Parameter verification failed: vmid, all or pool is required");

            var start = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var user = token[..token.IndexOf('!')];
            var upid = $"UPID:{node}:{Environment.ProcessId:X8}:{Random.Shared.Next():X8}:{start:X8}:vzdump:{form["vmid"]}:{user}:";
            lock (gate)
            {
                var tasks = Tasks();
                tasks.Insert(0, new JsonObject
                {
                    ["upid"] = upid, ["node"] = node, ["type"] = "vzdump", ["id"] = form["vmid"].ToString(), ["user"] = user,
                    ["starttime"] = start, ["endtime"] = start, ["status"] = "OK",
                });
                File.WriteAllText(taskFile, tasks.ToJsonString());
            }
            return Data(upid);
        });
        return app;
    }

    // The self-signed certificate, made once and kept so that a pinned fingerprint stays valid across starts.
    static X509Certificate2 Certificate(string data)
    {
        Directory.CreateDirectory(data);
        var file = Path.Combine(data, "pve-ssl.pfx");
        if (!File.Exists(file))
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=pve.stand-in", key, HashAlgorithmName.SHA256);
            using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            File.WriteAllBytes(file, made.Export(X509ContentType.Pfx));
        }
        return X509CertificateLoader.LoadPkcs12FromFile(file, null);
    }

    static string Fingerprint(X509Certificate2 certificate) => Convert.ToHexString(certificate.GetCertHash(HashAlgorithmName.SHA256)).Chunk(2).Select(c => new string(c)).Aggregate((a, b) => a + ":" + b);
}
