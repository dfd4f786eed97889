extern alias site;
using System.Reflection;
using GalbeRa.Deploy.Api;
using GalbeRa.Deploy.Contracts;
using GalbeRa.Deploy.Server;
using RunningSite = site::GalbeRa.Stubs.Deploy.DeploySite.RunningSite;
using Stand = site::GalbeRa.Stubs.Deploy.DeploySite;

namespace GalbeRa.Deploy.Tests;

// The tests that run the `deploy` program share the console and the token folder: one at a time.
[CollectionDefinition("deploy")]
public sealed class DeployCollection;

/// <summary>The `deploy` program run in this process as its Main does (parse, then invoke), its console captured.</summary>
internal static class DeployProgram
{
    private static readonly MethodInfo Main = Assembly.Load("deploy").EntryPoint!;

    static DeployProgram()
    {
        // TokenStore keeps the token under LocalApplicationData, i.e. $XDG_DATA_HOME here.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("deploy-donnees-").FullName);
    }

    public static void ForgetToken()
    {
        if (File.Exists(TokenStore.DefaultPath)) File.Delete(TokenStore.DefaultPath);
    }

    /// <summary>Runs `deploy args…`; <paramref name="input"/> answers what it reads from the console.</summary>
    public static async Task<(int Code, string Output)> RunAsync(string[] args, Func<string, string?>? input = null)
    {
        var output = new StringWriter();
        var (previousOut, previousError, previousIn) = (Console.Out, Console.Error, Console.In);
        Console.SetOut(output);
        Console.SetError(output);
        Console.SetIn(new Answers(output, input ?? (_ => throw new InvalidOperationException("deploy asked for input."))));
        try
        {
            // The entry point of top-level statements waits for the program itself.
            var code = await Task.Run(() => (int)Main.Invoke(null, [args])!);
            return (code, output.ToString());
        }
        finally
        {
            Console.SetOut(previousOut);
            Console.SetError(previousError);
            Console.SetIn(previousIn);
        }
    }

    public static Task<(int Code, string Output)> RunAsync(params string[] args) => RunAsync(args, null);

    public static Task<RunningSite> StartSiteAsync(string? tokenHash = null) =>
        Stand.StartAsync(Directory.CreateTempSubdirectory("deploy-site-").FullName, tokenHash);

    /// <summary>A file the site takes for an MSI (the compound-file header), published through the API client.</summary>
    public static async Task<PublicationResponse> PublishAsync(string address, string token, string product, string version, bool validate)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("msi-").FullName, PackageName.VersionedFile(product, version));
        await File.WriteAllBytesAsync(path, [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, .. System.Text.Encoding.UTF8.GetBytes(product + version)]);
        var sheet = new PublicationSheet
        {
            Product = product, Name = product + " (essai)", Version = version, Channel = Channels.Stable,
            Sha256 = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(await File.ReadAllBytesAsync(path))),
        };
        using var api = new DeployApiClient(address);
        return await api.PublishAsync(path, sheet, null, replace: false, validate, token);
    }

    /// <summary>
    /// A repository whose server publishes in seconds (a plain MSBuild Publish target; the real one's publish is the
    /// CLI's SSH test): its program says which code it is (<paramref name="mark"/>) and with what it was started.
    /// </summary>
    public static async Task<string> SmallRepositoryAsync(string mark)
    {
        var repository = Directory.CreateTempSubdirectory("depot-").FullName;
        await File.WriteAllTextAsync(Path.Combine(repository, SiteDeployer.Solution), "<Solution />");
        Directory.CreateDirectory(Path.Combine(repository, "Server"));
        await File.WriteAllTextAsync(Path.Combine(repository, "Server", "GalbeRa.Deploy.Server.csproj"), $"""
            <Project>
              <Target Name="Restore" />
              <Target Name="Publish">
                <WriteLinesToFile File="$([MSBuild]::EnsureTrailingSlash('$(PublishDir)'))GalbeRa.Deploy.Server" Lines="#!/bin/sh;echo {mark} $@" />
              </Target>
            </Project>
            """);
        return repository;
    }

    private sealed class Answers(StringWriter output, Func<string, string?> answer) : TextReader
    {
        public override string? ReadLine() => answer(output.ToString());
    }
}
