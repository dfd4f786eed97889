/*
 * Runs the deploy program's entry point in this process through DeployProgram.RunAsync against a
 * fresh test site, and asserts on exit codes and the captured console text. The tests share one
 * token file under a temporary XDG_DATA_HOME, which is why they sit in the "deploy" collection.
 * ForgetToken and `jeton nouveau` reset or create that file, so each test sets up its own token
 * state instead of relying on the tests running in order.
 */
using GalbeRa.Deploy.Api;

namespace GalbeRa.Deploy.Tests;

// The `deploy` program's own root command against the site stand-in.
[Collection("deploy")]
public sealed class DeployCommandTests
{
    /// <summary>
    /// The first run exits with 1 because no token is stored. After `jeton nouveau` a token exists,
    /// but the site answers HTTP 401 until its hash is appended to the site's jetons file.
    /// </summary>
    [Fact]
    public async Task A_new_token_is_refused_until_the_site_knows_its_hash()
    {
        await using var site = await DeployProgram.StartSiteAsync();
        DeployProgram.ForgetToken();
        Assert.Equal(1, (await DeployProgram.RunAsync("jeton", "etat", "--adresse", site.BaseAddress)).Code);

        var (code, output) = await DeployProgram.RunAsync("jeton", "nouveau");
        Assert.Equal(0, code);
        var hash = TokenStore.Hash(TokenStore.Read());
        Assert.Contains(hash, output);

        (code, output) = await DeployProgram.RunAsync("jeton", "etat", "--adresse", site.BaseAddress);
        Assert.Equal(1, code);
        Assert.Contains("HTTP 401", output);

        // Each line holds a hash followed by a label; appending keeps any lines already there.
        await File.AppendAllTextAsync(Path.Combine(site.DataFolder, "jetons"), $"{hash} poste d'essai\n");
        (code, output) = await DeployProgram.RunAsync("jeton", "etat", "--adresse", site.BaseAddress);
        Assert.Equal(0, code);
        Assert.Contains("accepté", output);
    }

    /// <summary>
    /// The token is created before the site is started so that the site starts out knowing its
    /// hash.
    /// </summary>
    [Fact]
    public async Task Versions_are_listed_validated_withdrawn_and_checked_as_installs_see_them()
    {
        DeployProgram.ForgetToken();
        await DeployProgram.RunAsync("jeton", "nouveau");
        var token = TokenStore.Read();
        await using var site = await DeployProgram.StartSiteAsync(TokenStore.Hash(token));
        string[] at = ["--adresse", site.BaseAddress];
        // With 1.0.0 validated and 1.2.0 not, the catalogue counts one product and lists 1.2.0 as
        // `en-attente`.
        await DeployProgram.PublishAsync(site.BaseAddress, token, "Essai.Outil", "1.0.0", validate: true);
        await DeployProgram.PublishAsync(site.BaseAddress, token, "Essai.Outil", "1.2.0", validate: false);

        var (code, output) = await DeployProgram.RunAsync(["catalogue", .. at]);
        Assert.Equal(0, code);
        Assert.Contains("Essai.Outil", output);
        Assert.Contains("1 logiciel(s).", output);

        (code, output) = await DeployProgram.RunAsync(["catalogue", "Essai.Outil", .. at]);
        Assert.Matches(@"1\.2\.0\s+en-attente", output);

        (code, output) = await DeployProgram.RunAsync(["mise-a-jour", "Essai.Outil", "1.0.0", .. at]);
        Assert.Equal(0, code);
        Assert.Matches(@"Mise à jour\s+aucune", output);

        (code, output) = await DeployProgram.RunAsync(["valider", "Essai.Outil", "1.2.0", .. at]);
        Assert.Equal(0, code);
        Assert.Contains("1.2.0 : validee, canal stable", output);

        // A minimum version of 1.2.0 with a reason makes the update from 1.0.0 mandatory and shows
        // the reason.
        Assert.Equal(0, (await DeployProgram.RunAsync(["version-minimale", "Essai.Outil", "1.2.0", "--motif", "faille", .. at])).Code);
        (code, output) = await DeployProgram.RunAsync(["mise-a-jour", "Essai.Outil", "1.0.0", .. at]);
        Assert.Matches(@"Mise à jour\s+1\.2\.0 disponible", output);
        Assert.Matches(@"Obligatoire\s+oui", output);
        Assert.Matches(@"Motif\s+faille", output);

        // `--aucune` drops the minimum. Withdrawing 1.2.0 then reports 1.0.0 as the fixed-address
        // version, and an install on 1.2.0 sees its version withdrawn and an update marked
        // mandatory.
        Assert.Equal(0, (await DeployProgram.RunAsync(["version-minimale", "Essai.Outil", "--aucune", .. at])).Code);
        (code, output) = await DeployProgram.RunAsync(["retirer", "Essai.Outil", "1.2.0", "--oui", "--motif", "régression", .. at]);
        Assert.Equal(0, code);
        Assert.Matches(@"Adresse fixe\s+1\.0\.0", output);
        (code, output) = await DeployProgram.RunAsync(["mise-a-jour", "Essai.Outil", "1.2.0", .. at]);
        Assert.Contains("RETIRÉE", output);
        Assert.Matches(@"Obligatoire\s+oui", output);
    }

    /// <summary>
    /// Unknown products end with code 1; the command with an unknown channel is only required to
    /// exit with a non-zero code.
    /// </summary>
    [Fact]
    public async Task Refusals_and_unknown_products_end_in_failure()
    {
        await using var site = await DeployProgram.StartSiteAsync();
        string[] at = ["--adresse", site.BaseAddress];
        Assert.Equal(1, (await DeployProgram.RunAsync(["catalogue", "Inconnu", .. at])).Code);
        Assert.Equal(1, (await DeployProgram.RunAsync(["mise-a-jour", "Inconnu", "1.0.0", .. at])).Code);
        Assert.NotEqual(0, (await DeployProgram.RunAsync(["mise-a-jour", "Inconnu", "1.0.0", "--canal", "beta", .. at])).Code);
        Assert.Equal(1, (await DeployProgram.RunAsync(["version-minimale", "Inconnu", .. at])).Code);

        // With no token, the command stops with `Aucun jeton`. With a new token whose hash the
        // site does not hold, the site answers HTTP 401.
        DeployProgram.ForgetToken();
        var (code, output) = await DeployProgram.RunAsync(["valider", "Inconnu", "1.0.0", .. at]);
        Assert.Equal(1, code);
        Assert.Contains("Aucun jeton", output);

        await DeployProgram.RunAsync("jeton", "nouveau");
        (code, output) = await DeployProgram.RunAsync(["retirer", "Inconnu", "1.0.0", "--oui", .. at]);
        Assert.Equal(1, code);
        Assert.Contains("HTTP 401", output);
        // Without `--oui` the program asks on the console; the answer "n" makes it end with code
        // 1.
        Assert.Equal(1, (await DeployProgram.RunAsync(["retirer", "Inconnu", "1.0.0", .. at], _ => "n")).Code);
    }

    /// <summary>
    /// The project's AssemblyName is Exemple, so the generated package must target Exemple.exe
    /// rather than the product id.
    /// </summary>
    [Fact]
    public async Task A_new_app_gets_its_installer_files()
    {
        var root = Directory.CreateTempSubdirectory("nouvelle-app-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "src", "App"));
        await File.WriteAllTextAsync(Path.Combine(root, "src", "App", "App.csproj"),
            "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><AssemblyName>Exemple</AssemblyName></PropertyGroup></Project>");
        string[] args = ["nouvelle-app", "Exemple.Outil", "--nom", "Outil d'exemple", "--description", "Un outil & ses essais.",
            "--projet", "src/App/App.csproj", "--dossier", root];

        var (code, output) = await DeployProgram.RunAsync(args);

        Assert.Equal(0, code);
        var package = await File.ReadAllTextAsync(Path.Combine(root, "Installer", "Package.wxs"));
        Assert.Contains("Target=\"[INSTALLFOLDER]Exemple.exe\"", package);
        Assert.Matches("UpgradeCode=\"[0-9A-F-]{36}\"", package);
        // The `&` in the description must appear XML-escaped in the localisation file.
        Assert.Contains("Value=\"Un outil &amp; ses essais.\"", await File.ReadAllTextAsync(Path.Combine(root, "Installer", "Package.fr-FR.wxl")));
        // The project path given with forward slashes is written with backslashes into the
        // PowerShell build script.
        Assert.Contains(@"'src\App\App.csproj'", await File.ReadAllTextAsync(Path.Combine(root, "Build", "Build-Exemple.Outil.ps1")));
        Assert.True(File.Exists(Path.Combine(root, "Installer", "Exemple.Outil.Installer.wixproj")));
        // The generated icon's first four bytes must match a fixed header.
        Assert.Equal([0, 0, 1, 0], (await File.ReadAllBytesAsync(Path.Combine(root, "Installer", "Assets", "application.ico")))[..4]);
        Assert.Contains("Exemple.Outil-X.Y.Z.msi", output);

        // Nothing is overwritten; a product name with a dash is refused.
        Assert.Equal(1, (await DeployProgram.RunAsync(args)).Code);
        // The first repeat fails because the files already exist. args[2..] reuses everything from
        // "--nom" onward, so only the product id changes to one containing a dash.
        Assert.Equal(1, (await DeployProgram.RunAsync(["nouvelle-app", "Exemple-Outil", .. args[2..]])).Code);
    }
}
