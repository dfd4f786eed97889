/*
 * Builds the deployment command-line tool with System.CommandLine: a root command with one
 * recursive address option, then one subcommand each for verifying, publishing, signing, browsing
 * the catalogue, version actions, tokens, site deployment, server installation, bootstrapping and
 * scaffolding, after which the arguments are parsed and the chosen action's exit code is returned.
 * Each command factory builds its options, registers them and sets an action that reads its values
 * back from the ParseResult. Factories that read addressOption or re-enter root are non-static
 * local functions, since they capture those top-level variables. Actions return 0 on success and 1
 * on failure; site deployment alone returns 2 when the code is online but the service was not
 * restarted. The token-based version actions go through ManageApiAsync, which refuses to contact
 * the API without a stored token.
 */
using System.CommandLine;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using GalbeRa.Deploy.Api;
using GalbeRa.Deploy.Cli;
using GalbeRa.Deploy.Contracts;
using GalbeRa.Deploy.Publishing;
using GalbeRa.Deploy.Server;
using GalbeRa.Deploy.Signing;
using GalbeRa.Deploy.Updates;
using GalbeRa.Deploy.Scaffolding;

// Messages contain accented letters and French quotation marks, so the console must be set to
// UTF-8 before anything is written.
Console.OutputEncoding = Encoding.UTF8;

// ---------------------------------------------------------------------------
// deploy — outil de publication : vérifier, signer, publier, consulter, et
// agir sur les versions (valider, retirer, version minimale).
// ---------------------------------------------------------------------------

var addressOption = new Option<string>("--adresse")
{
    Description = "Adresse du site (essais locaux : http://127.0.0.1:8766).",
    DefaultValueFactory = _ => "https://logiciels.example",
    Recursive = true
};

// Because addressOption is Recursive, adding it to the root lets every subcommand at any depth
// accept --adresse and read it with parse.GetValue(addressOption).
var root = new RootCommand("Publication des logiciels de Société Exemple sur logiciels.example.");
root.Add(addressOption);

// --- vérification et publication ---------------------------------------
root.Subcommands.Add(VerifyCommand());
root.Subcommands.Add(PublishCommand());

// --- signature ---------------------------------------------------------
root.Subcommands.Add(SignCommand());

// --- catalogue ---------------------------------------------------------
root.Subcommands.Add(CatalogCommand());

// --- actions sur les versions (API, jeton) -----------------------------
root.Subcommands.Add(ValidateCommand());
root.Subcommands.Add(WithdrawCommand());
root.Subcommands.Add(MinimumVersionCommand());
root.Subcommands.Add(CheckCommand());
root.Subcommands.Add(TokenCommand());

// --- publication du site (serveur ASP.NET Core) ------------------------
root.Subcommands.Add(SiteCommand());
// --- serveur -----------------------------------------------------------
root.Subcommands.Add(ServerCommand());
// --- mise en ligne de bout en bout (code + serveur + publication) ------
root.Subcommands.Add(BootstrapCommand());

// --- nouvelle application ----------------------------------------------
root.Subcommands.Add(NewAppCommand());

// The integer returned by the selected action becomes the process exit code.
return await root.Parse(args).InvokeAsync();

// Each call returns a new instance, so every command that uses this option owns its own object and
// reads its value with that same object.
static Option<string> RepositoryOption() => new("--depot")
{
    Description = "Dossier du dépôt DeployGalbeRa (par défaut : cherché depuis le dossier courant et celui de l'outil)."
};

// The default is evaluated at parse time: the Windows user name, a space, then the machine name.
static Option<string> HolderOption() => new("--detenteur")
{
    Description = "Nom associé au jeton sur le serveur.",
    DefaultValueFactory = _ => Environment.UserName + " " + Environment.MachineName
};

static Option<bool> NewTokenOption() => new("--nouveau-jeton")
{
    Description = "Crée un nouveau jeton même si un jeton est déjà enregistré sur ce poste."
};

static Option<bool> NoModSecurityOption() => new("--sans-modsecurity-api")
{
    Description = "Désactive ModSecurity pour /api/ seulement, s'il refuse les téléversements."
};

static Option<string> AdminAccountOption() => new("--compte-admin")
{
    Description = "Compte SSH root (ou avec sudo) autorisé par le serveur, au lieu du sudo limité de deploy."
};

static Option<string> AdminKeyOption() => new("--cle-admin")
{
    Description = "Clé SSH du compte d'administration."
};

/// <summary>
/// Installation du serveur en root. Le script s'exécute sur le serveur :
/// l'outil affiche la commande à l'écran (copier-coller) et attend la
/// confirmation.
/// </summary>
async Task<int> InstallServerAsync(
    ParseResult parse,
    Option<string> holderOption,
    Option<bool> newTokenOption,
    Option<bool> noModSecurityOption,
    Option<string> adminAccountOption,
    Option<string> adminKeyOption,
    CancellationToken cancellation)
{
    // The parse result is passed in with the option objects, so this method serves both the server
    // installation command and the bootstrap command, each of which created its own options.
    Output.Step("Installation serveur (root)");

    // Holder cannot be null here because HolderOption always supplies a default; the other values
    // may be null or false when their options are absent.
    ServerInstaller installer = new(new ServerInstallOptions
    {
        Holder = parse.GetValue(holderOption)!,
        NewToken = parse.GetValue(newTokenOption),
        DisableModSecurityForApi = parse.GetValue(noModSecurityOption),
        AdminAccount = parse.GetValue(adminAccountOption),
        AdminKey = parse.GetValue(adminKeyOption),
        BaseAddress = parse.GetValue(addressOption)
    });

    // The first delegate receives the installer's progress lines. The second is called with the
    // command to run on the server and has to wait until the user has run it there.
    await installer.InstallAsync(Output.Line, command =>
    {
        Output.Line("");
        Output.Warning("Sur le serveur, en root, collez cette commande (elle vérifie le script avant de le lancer) :");
        Output.Line("");
        Output.Line(command);
        Output.Line("");
        // The wait is a plain blocking ReadLine: pressing Enter continues the installation whether
        // or not the server command actually finished, and the delegate then returns an already
        // completed task.
        Console.Write("Appuyez sur Entrée quand la commande a affiché « Terminé. » ");
        Console.ReadLine();
        return Task.CompletedTask;
    }, cancellation);

    Output.Success("Serveur installé.");
    return 0;
}

// Non-static because InstallServerAsync reads addressOption. The five options are created here and
// passed both to the command and to InstallServerAsync, which reads them from the parse result.
Command ServerCommand()
{
    var holder = HolderOption();
    var newToken = NewTokenOption();
    var noModSecurity = NoModSecurityOption();
    var adminAccount = AdminAccountOption();
    var adminKey = AdminKeyOption();

    var install = new Command("installer", "Installe ou met à jour le serveur en root (dossiers, service, nginx, jeton de ce poste).");
    install.Add(holder);
    install.Add(newToken);
    install.Add(noModSecurity);
    install.Add(adminAccount);
    install.Add(adminKey);
    install.SetAction(async (parse, cancellation) =>
    {
        // Only the four listed exception types become an error message and exit code 1; any other
        // exception is not caught here.
        try
        {
            return await InstallServerAsync(parse, holder, newToken, noModSecurity, adminAccount, adminKey, cancellation);
        }
        catch (Exception exception) when (exception is InvalidOperationException or FileNotFoundException or ArgumentException or HttpRequestException)
        {
            Output.Error("ÉCHEC : " + exception.Message);
            return 1;
        }
    });

    // The parent command has no action of its own and only groups the installation subcommand.
    return new Command("serveur", "Installation du serveur logiciels.example.")
    {
        Subcommands = { install }
    };
}

/// <summary>
/// Publication du code du site : construit le serveur (linux-x64) et le met
/// en ligne ; 2 si le service n'a pas pu être redémarré.
/// </summary>
static async Task<int> DeploySiteAsync(string? repositoryPath, CancellationToken cancellation)
{
    // An explicit --depot wins; otherwise the repository is searched from the current folder, then
    // from the tool's own folder, and null means neither search found it.
    string? repository = repositoryPath
        ?? SiteDeployer.FindRepository(Environment.CurrentDirectory, AppContext.BaseDirectory);

    if (repository == null)
    {
        Output.Error("Dépôt DeployGalbeRa introuvable : lancez la commande depuis le dépôt ou passez --depot.");
        return 1;
    }

    Output.Step("Code du site");
    SiteDeployer deployer = new(repository);
    // DeployAsync reports whether the service restart succeeded; upload failures surface as
    // exceptions that the callers catch.
    bool restarted = await deployer.DeployAsync(Output.Line, cancellation);

    if (!restarted)
    {
        Output.Warning("Le service n'a pas pu être redémarré par sudo : lancez « deploy serveur installer ».");
    }

    // Returns 2 rather than 1 when the code is online but the service was not restarted, so the
    // bootstrap command can tell that case apart and still go on to the server installation.
    return restarted ? 0 : 2;
}

// The catch here is narrower than for the server command: only InvalidOperationException and
// FileNotFoundException become exit code 1.
static Command SiteCommand()
{
    var repository = RepositoryOption();

    var deploy = new Command("deployer", "Publie le serveur ASP.NET Core (linux-x64) et le met en ligne (compte deploy, YubiKey).");
    deploy.Add(repository);
    deploy.SetAction(async (parse, cancellation) =>
    {
        try
        {
            return await DeploySiteAsync(parse.GetValue(repository), cancellation);
        }
        catch (Exception exception) when (exception is InvalidOperationException or FileNotFoundException)
        {
            Output.Error("ÉCHEC : " + exception.Message);
            return 1;
        }
    });

    return new Command("site", "Code du site logiciels.example.")
    {
        Subcommands = { deploy }
    };
}

/// <summary>
/// Met le site en ligne de bout en bout : code, puis installation serveur,
/// puis publication éventuelle des MSI passés en argument. La confirmation
/// de la publication est donnée d'avance.
/// </summary>
Command BootstrapCommand()
{
    // Zero or more files: with none, the bootstrap stops after the server installation and prints
    // the address.
    var files = new Argument<FileInfo[]>("msi")
    {
        Description = "MSI à publier une fois le site en ligne.",
        Arity = ArgumentArity.ZeroOrMore
    };
    var repository = RepositoryOption();
    var holder = HolderOption();
    var newToken = NewTokenOption();
    var noModSecurity = NoModSecurityOption();
    var adminAccount = AdminAccountOption();
    var adminKey = AdminKeyOption();

    var command = new Command("mettre-en-ligne", "Met le site en ligne de bout en bout : code, installation serveur, vérifications, publication.");
    command.Add(files);
    command.Add(repository);
    command.Add(holder);
    command.Add(newToken);
    command.Add(noModSecurity);
    command.Add(adminAccount);
    command.Add(adminKey);
    command.SetAction(async (parse, cancellation) =>
    {
        try
        {
            // Only exit code 1 is fatal. A 2 (service not restarted) continues, because the server
            // installation that follows installs the service.
            if (await DeploySiteAsync(parse.GetValue(repository), cancellation) == 1)
            {
                return 1;
            }

            // Its result is ignored since, as written, it returns 0 whenever it does not throw.
            await InstallServerAsync(parse, holder, newToken, noModSecurity, adminAccount, adminKey, cancellation);
        }
        catch (Exception exception) when (exception is InvalidOperationException or FileNotFoundException or ArgumentException or HttpRequestException)
        {
            Output.Error("ÉCHEC : " + exception.Message);
            return 1;
        }

        // Treated as empty when no MSI was given, so the length check below ends the command with
        // success.
        FileInfo[] msi = parse.GetValue(files) ?? [];

        if (msi.Length == 0)
        {
            Output.Success("Terminé : " + parse.GetValue(addressOption) + "/");
            return 0;
        }

        // Publication via les commandes existantes : vérification des MSI,
        // confirmation déjà donnée par le lancement de cette commande, jeton
        // du serveur qu'on vient d'installer, contrôles de bout en bout.
        var arguments = new List<string> { "publier", "--oui", "--adresse", parse.GetValue(addressOption)! };
        arguments.AddRange(msi.Select(file => file.FullName));

        // Re-parsing through root runs the full publish command (inspection, token check,
        // publication, online checks) instead of duplicating it; its exit code is returned
        // unchanged.
        return await root.Parse(arguments).InvokeAsync(cancellationToken: cancellation);
    });

    return command;
}

/// <summary>Arguments communs aux fichiers à viser : 1 à n MSI.</summary>
static Argument<FileInfo[]> MsiFilesArgument() =>
    new("msi")
    {
        Description = "MSI signés nommés <Produit>-X.Y.Z.msi.",
        Arity = ArgumentArity.OneOrMore
    };

// Non-static because the Publisher is built with the address read through addressOption.
Command VerifyCommand()
{
    var files = MsiFilesArgument();

    var command = new Command("verifier", "Vérifie des MSI avant publication (nom, propriétés, icône, signature, versions en ligne).");
    command.Add(files);
    command.SetAction(async (parse, cancellation) =>
    {
        Publisher publisher = new(new PublishOptions { BaseAddress = parse.GetValue(addressOption) });

        int status = 0;

        // Never null, because the argument needs at least one file. Every file is inspected even
        // after a failure, so all problems are reported in one run.
        foreach (FileInfo file in parse.GetValue(files)!)
        {
            Output.Step(file.Name);
            PackageInspection inspection = await publisher.InspectAsync(file.FullName, cancellation);
            Output.Inspection(inspection);

            if (inspection.CanPublish)
            {
                Output.Success("  Publiable.");
            }
            else
            {
                // One unpublishable file is enough for exit code 1, while later files are still
                // inspected.
                status = 1;
            }
        }

        return status;
    });

    return command;
}

// Publishing runs in a fixed order: inspect every file, stop if any has a blocking issue, require
// a token for the API method, ask for confirmation, then publish file by file and read each one
// back from the API.
Command PublishCommand()
{
    var files = MsiFilesArgument();
    var method = new Option<PublishMethod>("--methode")
    {
        Description = "Api (jeton, défaut) ou Ssh (compte deploy, YubiKey).",
        DefaultValueFactory = _ => PublishMethod.Api
    };
    var replace = new Option<bool>("--remplacer")
    {
        Description = "Écrase une version déjà publiée avec un autre fichier (à éviter : publiez plutôt une nouvelle version)."
    };
    var yes = new Option<bool>("--oui") { Description = "Publie sans demander de confirmation." };
    var channel = ChannelOption();
    var validate = new Option<bool>("--valider")
    {
        Description = "Propose la version aux applications tout de suite (sinon : en attente jusqu'à « deploy valider »)."
    };

    var command = new Command("publier", "Publie des MSI signés sur logiciels.example (en attente, sauf --valider).");
    command.Add(files);
    command.Add(method);
    command.Add(replace);
    command.Add(yes);
    command.Add(channel);
    command.Add(validate);
    command.SetAction(async (parse, cancellation) =>
    {
        PublishOptions options = new()
        {
            Method = parse.GetValue(method),
            Replace = parse.GetValue(replace),
            Validate = parse.GetValue(validate),
            Channel = parse.GetValue(channel),
            BaseAddress = parse.GetValue(addressOption)
        };
        Publisher publisher = new(options);
        // The inspections are kept because publication reuses them (file, product, version, hash)
        // instead of reading the MSIs again.
        List<PackageInspection> inspections = [];

        foreach (FileInfo file in parse.GetValue(files)!)
        {
            Output.Step("Vérification de " + file.Name);
            PackageInspection inspection = await publisher.InspectAsync(file.FullName, cancellation);
            Output.Inspection(inspection);
            inspections.Add(inspection);
        }

        // Every file is checked before any is published, so a blocking problem in one file leaves
        // all of them unpublished.
        if (inspections.Any(inspection => !inspection.CanPublish))
        {
            Output.Line("");
            Output.Error("Publication annulée : corrigez les points bloquants.");
            return 1;
        }

        // The token is only needed for the API method; the SSH method skips this check.
        if (options.Method == PublishMethod.Api && !TokenStore.Exists())
        {
            Output.Error("Aucun jeton de l'API sur ce poste (" + TokenStore.DefaultPath + ") : « deploy jeton enregistrer ».");
            return 1;
        }

        if (!parse.GetValue(yes))
        {
            Output.Line("");
            Console.Write($"Publier {inspections.Count} MSI sur {options.BaseAddress}{(options.Replace ? " en REMPLAÇANT les versions existantes" : string.Empty)} ? (o/N) ");

            // Only "o", in either case and after trimming, confirms. An empty answer, any other
            // text, or null when input has ended all cancel with exit code 1.
            if (!string.Equals(Console.ReadLine()?.Trim(), "o", StringComparison.OrdinalIgnoreCase))
            {
                Output.Warning("Publication annulée.");
                return 1;
            }
        }

        // The SSH method signs in with a hardware key, hence the touch prompt.
        if (options.Method == PublishMethod.Ssh)
        {
            Output.Warning("Touchez la YubiKey quand elle clignote (deux connexions SSH par MSI).");
        }

        using DeployApiClient api = new(options.BaseAddress);

        // Files are published one at a time and the loop returns at the first failure, so files
        // published before it stay online.
        foreach (PackageInspection inspection in inspections)
        {
            Output.Step("Publication de " + inspection.File.Name);

            try
            {
                PublishResult result = await publisher.PublishAsync(inspection, cancellation);
                Output.Success("  " + result.Outcome);

                // The outcome text is matched on "en-attente" to spot a pending publication;
                // otherwise a false FixedAddressUpdated flag explains why the fixed address still
                // points elsewhere.
                if (result.Outcome.Contains("en-attente", StringComparison.Ordinal))
                {
                    Output.Warning($"  En attente : pas encore proposée aux applications ni à l'adresse fixe ; « deploy valider {inspection.Product} {inspection.Version} » pour la diffuser.");
                }
                else if (!result.FixedAddressUpdated)
                {
                    Output.Warning("  Adresse fixe inchangée : une version plus élevée est validée en stable (ou celle-ci est en test).");
                }

                // Reads the product back from the API and looks for this version, to confirm that
                // what is online is the file just inspected.
                ProductInfo? online = await api.GetProductAsync(inspection.Product, cancellation);
                PublishedVersion? published = online?.Versions?.FirstOrDefault(version => version.Version == inspection.Version);

                // A missing version or a different SHA-256 fails with exit code 1. The comparison
                // ignores case, so the same hash written in upper or lower case still matches.
                if (published == null || !string.Equals(published.Sha256, inspection.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    Output.Error("  La version en ligne ne correspond pas au fichier publié.");
                    return 1;
                }

                Output.Field("Adresse fixe", result.FixedUrl);
                Output.Field("Cette version", result.VersionUrl);
                Output.Field("Fiche", result.PageUrl);
                Output.Field("SHA-256", inspection.Sha256);
            }
            catch (DeployApiException exception)
            {
                Output.Error($"  ÉCHEC (HTTP {(int)exception.Status}) : {exception.Message}");
                return 1;
            }
            catch (InvalidOperationException exception)
            {
                Output.Error("  ÉCHEC : " + exception.Message);
                return 1;
            }
        }

        return 0;
    });

    return command;
}

// Static because signing talks to no API and never reads addressOption.
static Command SignCommand()
{
    var files = new Argument<FileInfo[]>("fichiers")
    {
        Description = "Fichiers à signer (.msi, .exe, .dll, .ps1…).",
        Arity = ArgumentArity.OneOrMore
    };

    var method = new Option<SigningMethod>("--signature")
    {
        Description = "Azure (défaut) ou YubiKey.",
        DefaultValueFactory = _ => SigningMethod.Azure
    };

    var description = new Option<string>("--description")
    {
        Description = "Description affichée par Windows, pour tous les fichiers (par défaut : aucune)."
    };

    // The default comes from a new SigningOptions, so the command-line default is whatever that
    // type's initializer yields.
    var signIn = new Option<AzureSignIn>("--connexion-azure")
    {
        Description = "Navigateur (défaut : rien de conservé), PowerShell (Connect-AzAccount) ou Cli (az login) ; défaut modifiable par DEPLOY_AZURE_CONNEXION.",
        DefaultValueFactory = _ => new SigningOptions().AzureSignIn
    };

    var sign = new Command("signer", "Signe des fichiers avec Azure Artifact Signing ou la YubiKey, puis vérifie leur signature.");
    sign.Add(files);
    sign.Add(method);
    sign.Add(description);
    sign.Add(signIn);
    sign.SetAction(async (parse, cancellation) =>
    {
        CodeSigner signer = new(new SigningOptions
        {
            Method = parse.GetValue(method),
            Description = parse.GetValue(description),
            AzureSignIn = parse.GetValue(signIn)
        });

        Output.Line("Signature : " + signer.Source + " — horodatage " + signer.TimestampUrl);

        // The hardware-key method gets the PIN prompt whatever sign-in was chosen; otherwise the
        // message depends on whether the browser sign-in, which keeps nothing, was selected.
        Output.Warning(parse.GetValue(method) switch
        {
            SigningMethod.YubiKey => "Saisissez votre PIN, puis touchez la YubiKey quand elle clignote.",
            _ when parse.GetValue(signIn) == AzureSignIn.Navigateur
                => "Connectez-vous à Microsoft dans la fenêtre du navigateur (rôle Artifact Signing Certificate Profile Signer).",
            _ => "Connexion Microsoft conservée ; le navigateur ne s'ouvre que si elle a expiré."
        });

        try
        {
            // The paths are passed in argument order, and one result is returned for each signed
            // file.
            var results = await signer.SignAsync(parse.GetValue(files)!.Select(file => file.FullName), cancellation);

            Output.Line("");

            int status = 0;

            foreach (var (file, signature) in results)
            {
                // A file counts as signed only when its signature is both valid and timestamped;
                // one failure gives exit code 1, but every file is still reported.
                if (signature.IsValid && signature.IsTimestamped)
                {
                    Output.Success($"Signé : {file} — {signature.SignerName}, signature horodatée");
                }
                else
                {
                    Output.Error($"ÉCHEC : {file} — signature {signature.Description}{(signature.IsTimestamped ? string.Empty : ", non horodatée")}");
                    status = 1;
                }
            }

            return status;
        }
        catch (Exception exception) when (exception is InvalidOperationException or FileNotFoundException)
        {
            Output.Error("ÉCHEC : " + exception.Message);
            return 1;
        }
    });

    return sign;
}

// Reads a line without echoing it. Enter ends the input, Backspace removes the last character
// (nothing on empty input), and other control characters are dropped, so pressing Enter right away
// returns an empty string.
static string ReadSecret()
{
    StringBuilder value = new();

    while (true)
    {
        var key = Console.ReadKey(intercept: true);

        if (key.Key == ConsoleKey.Enter)
        {
            Console.WriteLine();
            return value.ToString();
        }

        if (key.Key == ConsoleKey.Backspace)
        {
            if (value.Length > 0)
            {
                value.Length--;
            }

            continue;
        }

        if (!char.IsControl(key.KeyChar))
        {
            value.Append(key.KeyChar);
        }
    }
}

// The validator runs on the parsed value, default "stable" included, and any value refused by
// Channels.IsValid becomes a parse error before the action runs.
static Option<string> ChannelOption() => new("--canal")
{
    Description = "stable (défaut) ou test.",
    DefaultValueFactory = _ => "stable",
    Validators = { result =>
    {
        if (!Channels.IsValid(result.GetValueOrDefault<string>()!))
        {
            result.AddError("Canal : stable ou test.");
        }
    } }
};

/// <summary>
/// Squelette d'une application publiable : projet d'installateur WiX,
/// script de construction signée, UpgradeCode neuf, bloc à coller dans le
/// CLAUDE.md du projet.
/// </summary>
static Command NewAppCommand()
{
    // The product identifier is part of the MSI file name, and the description calls it permanent.
    var product = new Argument<string>("produit") { Description = "Identifiant du produit (<Produit>-X.Y.Z.msi) : lettres, chiffres, point, souligné ; permanent." };
    var name = new Option<string>("--nom") { Description = "Nom affiché (ProductName, raccourci, écrans de l'installateur).", Required = true };
    var description = new Option<string>("--description") { Description = "Description du catalogue (ARPCOMMENTS, 1 à 3 phrases).", Required = true };
    var project = new Option<string>("--projet") { Description = "Projet .csproj de l'application (chemin absolu ou relatif au dépôt).", Required = true };
    var icon = new Option<FileInfo?>("--icone") { Description = "Icône .ico de l'application (par défaut : celle de Société Exemple)." };
    var website = new Option<string?>("--site-web") { Description = "Site web de la fiche (ARPURLINFOABOUT).", DefaultValueFactory = _ => "https://societe.example" };
    var folder = new Option<DirectoryInfo?>("--dossier") { Description = "Dossier racine du dépôt de l'application (par défaut : le dossier courant)." };

    var command = new Command("nouvelle-app", "Crée le squelette d'une application publiable : installateur WiX, script de construction signée, UpgradeCode neuf, bloc CLAUDE.md.");
    command.Add(product);
    command.Add(name);
    command.Add(description);
    command.Add(project);
    command.Add(icon);
    command.Add(website);
    command.Add(folder);
    // A synchronous action: scaffolding and image creation are called without awaiting.
    command.SetAction(parse =>
    {
        NewAppResult result;

        try
        {
            // With no --dossier, the application's repository root is the current folder; the icon
            // path stays null when --icone is absent.
            result = AppScaffolder.Create(new NewAppOptions
            {
                Root = parse.GetValue(folder)?.FullName ?? Environment.CurrentDirectory,
                Product = parse.GetValue(product)!,
                Name = parse.GetValue(name)!,
                Description = parse.GetValue(description)!,
                AppProject = parse.GetValue(project)!,
                Icon = parse.GetValue(icon)?.FullName,
                Website = parse.GetValue(website)!
            });
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            Output.Error("ÉCHEC : " + exception.Message);
            return 1;
        }

        Output.Step("Fichiers créés");
        foreach (string file in result.Files)
        {
            Output.Line("  " + file);
        }

        Output.Field("UpgradeCode", result.UpgradeCode);
        Output.Field("Programme", result.Executable + ".exe");

        Output.Step("Images de l'installateur");

        // Built from the scaffolder's assets folder with the fixed name application.ico, so
        // CreateBitmaps reads the icon the scaffolder wrote there.
        string iconPath = Path.Combine(result.AssetsFolder, "application.ico");

        // When the images cannot be created, the failure is not fatal: a PowerShell command with
        // the same icon, name and folder is printed for a manual run, and the command still
        // returns 0.
        if (!AppScaffolder.CreateBitmaps(iconPath, parse.GetValue(name)!, result.AssetsFolder, Output.Line))
        {
            Output.Warning("Images non créées : lancez D:\\GalbeRa\\Deploy\\Build\\New-InstallerBitmaps.ps1 (PowerShell 7) :");
            Output.Line($"  pwsh -File D:/GalbeRa/Deploy/Build/New-InstallerBitmaps.ps1 -Icone \"{iconPath}\" -Nom \"{parse.GetValue(name)!}\" -Dossier \"{result.AssetsFolder}\"");
        }

        Output.Step("À ajouter dans le CLAUDE.md du projet");
        Output.Line(result.ClaudeBlock);

        Output.Step("Ensuite");
        Output.Line("  1. Dans le .csproj de l'application, reprendre la version du MSI (DEPLOY.md § 3.2) :");
        // The printed MSBuild expression reads the installer project file and pulls out
        // ProductVersion with a regular expression, so the application's version follows the
        // MSI's. The brackets are escaped as &lt; and &gt; because the expression sits inside XML.
        Output.Line($"     <Version>$([System.Text.RegularExpressions.Regex]::Match($([System.IO.File]::ReadAllText('$(MSBuildThisFileDirectory)<chemin>\\installer\\{parse.GetValue(product)!}.Installer\\{parse.GetValue(product)!}.Installer.wixproj')), '&lt;ProductVersion&gt;(.+?)&lt;/ProductVersion&gt;').Groups[1].Value)</Version>");
        Output.Line($"  2. Relire les fichiers (description, nom, dossier d'installation), puis : dotnet build \"{Path.Combine(result.InstallerFolder, parse.GetValue(product)! + ".Installer.wixproj")}\" -c Release");
        Output.Line("  3. Dépôt avec Directory.Packages.props : retirer Version= des PackageReference WixToolset.* du .wixproj et les centraliser.");
        Output.Line("  4. Construction signée (lancée par l'utilisateur) : pwsh -File \"" + result.BuildScript + "\" -Changement Aucun -Signature Azure");
        Output.Line("  5. deploy verifier, puis première publication en attente (avec accord) : liste de contrôle DEPLOY.md § 10.2.");

        return 0;
    });

    return command;
}

static Argument<string> ProductArgument() =>
    new("produit") { Description = "Produit (nom de fichier sans -X.Y.Z.msi)." };

static Argument<string> VersionArgument() =>
    new("version") { Description = "Version X.Y.Z." };

/// <summary>
/// Actions sur une version via l'API (jeton en en-tête) : valider,
/// retirer, version minimale.
/// </summary>
async Task<int> ManageApiAsync(ParseResult parse, Func<DeployApiClient, string, Task> action)
{
    // The token is checked before any connection, so without one no request is sent; the action
    // then gets the client and the stored token.
    if (!TokenStore.Exists())
    {
        Output.Error("Aucun jeton de l'API sur ce poste (" + TokenStore.DefaultPath + ") : « deploy jeton enregistrer ».");
        return 1;
    }

    try
    {
        using DeployApiClient api = new(parse.GetValue(addressOption)!);
        // Only DeployApiException is mapped to exit code 1 here; other exceptions from the action
        // propagate to the caller.
        await action(api, TokenStore.Read());
        return 0;
    }
    catch (DeployApiException exception)
    {
        Output.Error($"ÉCHEC (HTTP {(int)exception.Status}) : {exception.Message}");
        return 1;
    }
}

Command TokenCommand()
{
    var state = new Command("etat", "Indique si un jeton est enregistré et s'il est accepté par le site.");
    state.SetAction(async (parse, cancellation) =>
    {
        if (!TokenStore.Exists())
        {
            Output.Warning("Aucun jeton (" + TokenStore.DefaultPath + ").");
            return 1;
        }

        string token = TokenStore.Read();
        // Only the SHA-256 fingerprint is shown, never the token itself.
        Output.Field("Empreinte SHA-256", TokenStore.Hash(token));

        using DeployApiClient api = new(parse.GetValue(addressOption)!);

        HttpStatusCode code = await api.ProbeTokenAsync(token, cancellation);
        // The token counts as accepted only when the probe answers 400 Bad Request. Any other
        // status, 200 included, is reported as a refusal with that code.
        bool accepted = code == HttpStatusCode.BadRequest;

        if (accepted)
        {
            Output.Success("Jeton accepté par le site.");
        }
        else
        {
            Output.Error($"Jeton refusé (HTTP {(int)code}).");
        }

        return accepted ? 0 : 1;
    });

    var save = new Command("enregistrer", "Enregistre un jeton créé sur le serveur (saisie masquée).");
    save.SetAction(_ =>
    {
        Console.Write("Jeton de l'API : ");
        string token = ReadSecret();

        // Whitespace-only input is rejected as empty, and the saved token is trimmed, so stray
        // spaces from a paste are not stored.
        if (string.IsNullOrWhiteSpace(token))
        {
            Output.Error("Jeton vide.");
            return 1;
        }

        TokenStore.Save(token.Trim());
        Output.Success("Jeton enregistré : " + TokenStore.DefaultPath);
        return 0;
    });

    var generate = new Command("nouveau", "Crée un jeton sur ce poste et affiche l'empreinte à autoriser sur le serveur.");
    generate.SetAction(_ =>
    {
        // The token is saved locally first; the server only learns of it through the fingerprint
        // printed below.
        string token = TokenStore.Generate();
        TokenStore.Save(token);

        Output.Success("Nouveau jeton enregistré : " + TokenStore.DefaultPath);
        Output.Field("Empreinte SHA-256", TokenStore.Hash(token));
        Output.Line("Autorisez cette empreinte sur le serveur (installation : --empreinte <empreinte> --detenteur \"<nom>\").");
        return 0;
    });

    var command = new Command("jeton", "Jeton de l'API de ce poste (chiffré pour l'utilisateur Windows).");
    command.Subcommands.Add(state);
    command.Subcommands.Add(save);
    command.Subcommands.Add(generate);
    return command;
}

Command ValidateCommand()
{
    var product = ProductArgument();
    var version = VersionArgument();
    // Left null when absent, so the version keeps the channel it was published on; this option has
    // no default and no validator, unlike ChannelOption.
    var channel = new Option<string?>("--canal")
    {
        Description = "Change aussi le canal (stable ou test) ; par défaut, celui de la publication."
    };

    var command = new Command("valider",
        "Valide une version : elle est proposée aux applications de son canal ; promotion de test à stable avec --canal stable.");
    command.Add(product);
    command.Add(version);
    command.Add(channel);
    command.SetAction(async (parse, cancellation) => await ManageApiAsync(parse, async (api, token) =>
    {
        VersionActionResponse response = await api.ValidateAsync(
            parse.GetValue(product)!, parse.GetValue(version)!, parse.GetValue(channel), token, cancellation);

        Output.Success($"{parse.GetValue(product)} {response.Version.Version} : {response.Version.State}, canal {response.Version.Channel}.");
        // A null fixed-address version means no version is validated on stable, and that text is
        // printed instead.
        Output.Field("Adresse fixe", response.FixedAddressVersion ?? "aucune version validée en stable");
    }));

    return command;
}

Command WithdrawCommand()
{
    var product = ProductArgument();
    var version = VersionArgument();
    var reason = new Option<string?>("--motif") { Description = "Motif, donné aux installations de cette version." };
    var yes = new Option<bool>("--oui") { Description = "Retire sans demander de confirmation." };

    var command = new Command("retirer",
        "Retire une version : plus proposée ni listée, adresse fixe ramenée à la plus haute version restante ; numéro jamais réutilisable.");
    command.Add(product);
    command.Add(version);
    command.Add(reason);
    command.Add(yes);
    command.SetAction(async (parse, cancellation) =>
    {
        // Confirmation comes before ManageApiAsync checks the token, so a machine without a token
        // refuses only after the user has confirmed.
        if (!parse.GetValue(yes))
        {
            Console.Write($"Retirer {parse.GetValue(product)} {parse.GetValue(version)} ? Ce numéro ne pourra plus être publié. (o/N) ");

            if (!string.Equals(Console.ReadLine()?.Trim(), "o", StringComparison.OrdinalIgnoreCase))
            {
                Output.Warning("Retrait annulé.");
                return 1;
            }
        }

        return await ManageApiAsync(parse, async (api, token) =>
        {
            VersionActionResponse response = await api.WithdrawAsync(
                parse.GetValue(product)!, parse.GetValue(version)!, parse.GetValue(reason), token, cancellation);

            Output.Success(parse.GetValue(product) + " " + response.Version.Version + " : retirée.");
            Output.Field("Adresse fixe", response.FixedAddressVersion ?? "aucune version validée en stable");
        });
    });

    return command;
}

Command MinimumVersionCommand()
{
    var product = ProductArgument();
    var version = new Argument<string?>("version") { Description = "Version minimale X.Y.Z.", Arity = ArgumentArity.ZeroOrOne };
    var reason = new Option<string?>("--motif") { Description = "Motif, donné aux installations plus anciennes." };
    var none = new Option<bool>("--aucune") { Description = "Retire la version minimale." };

    var command = new Command("version-minimale", "Version minimale d'un produit : en dessous, la mise à jour est obligatoire.");
    command.Add(product);
    command.Add(version);
    command.Add(reason);
    command.Add(none);
    command.SetAction(async (parse, cancellation) =>
    {
        // Exactly one of a version and --aucune is required. Version "2.0.0" without --aucune
        // gives false == true, so it continues; neither gives false == false and both give true ==
        // true, which are errors.
        if (parse.GetValue(none) == (parse.GetValue(version) is not null))
        {
            Output.Error("Indiquez une version, ou --aucune.");
            return 1;
        }

        return await ManageApiAsync(parse, async (api, token) =>
        {
            // When --aucune is used, the version is null and is sent as such, which removes the
            // minimum version.
            await api.SetMinimumVersionAsync(
                parse.GetValue(product)!, parse.GetValue(version), parse.GetValue(reason), token, cancellation);

            string? minimum = parse.GetValue(version);
            Output.Success(minimum != null
                ? parse.GetValue(product) + " : version minimale " + minimum + " ; les installations plus anciennes doivent se mettre à jour."
                : parse.GetValue(product) + " : plus de version minimale.");
        });
    });

    return command;
}

Command CheckCommand()
{
    var product = ProductArgument();
    var version = VersionArgument();
    var channel = ChannelOption();

    var command = new Command("mise-a-jour", "Affiche ce que voit une installation de cette version (fiche de contrôle des mises à jour).");
    command.Add(product);
    command.Add(version);
    command.Add(channel);
    // Checking for updates needs no token, so ManageApiAsync is not used; only DeployApiException
    // is caught.
    command.SetAction(async (parse, cancellation) =>
    {
        using DeployApiClient api = new(parse.GetValue(addressOption)!);

        try
        {
            UpdateCheck? check = await api.CheckUpdateAsync(
                parse.GetValue(product)!, parse.GetValue(version)!, parse.GetValue(channel), cancellation);

            // A null result is treated as an unknown product.
            if (check == null)
            {
                Output.Error("Logiciel inconnu : " + parse.GetValue(product) + ".");
                return 1;
            }

            Output.Field("Version installée", $"{check.InstalledVersion} (canal {check.Channel})" + (check.InstalledWithdrawn ? " — RETIRÉE" : string.Empty));
            // Version is dereferenced only when Available is true, since an available update is
            // expected to carry its version.
            Output.Field("Mise à jour", check.Available ? check.Version!.Version + " disponible" : "aucune");
            Output.Field("Obligatoire", check.Mandatory ? "oui" : "non");
            Output.Field("Version minimale", check.MinimumVersion);
            Output.Field("Motif", check.Reason);
            Output.Field("Fichier", check.Version?.Url);

            return 0;
        }
        catch (DeployApiException exception)
        {
            Output.Error($"ÉCHEC (HTTP {(int)exception.Status}) : {exception.Message}");
            return 1;
        }
    });

    return command;
}

Command CatalogCommand()
{
    var product = new Argument<string?>("produit")
    {
        Description = "Produit dont afficher les versions.",
        Arity = ArgumentArity.ZeroOrOne
    };

    var command = new Command("catalogue", "Affiche les logiciels publiés, ou les versions d'un logiciel.");
    command.Add(product);
    // The client is disposed in the finally block, which runs on every path, the early returns
    // included.
    command.SetAction(async (parse, cancellation) =>
    {
        DeployApiClient api = new(parse.GetValue(addressOption)!);

        try
        {
            string? name = parse.GetValue(product);

            if (name == null)
            {
                // Pending versions are included in the listing.
                ProductList list = await api.GetProductsAsync(includePending: true, cancellation);

                foreach (ProductInfo entry in list.Products)
                {
                    // Negative widths left-align each column in a fixed number of characters, for
                    // example 24 for the product identifier.
                    Output.Line($"{entry.Product,-24} {entry.Latest.Version,-10} {entry.Latest.State,-10} {entry.Latest.PublishedAt:yyyy-MM-dd}  {entry.Name}");
                }

                Output.Line($"{list.Products.Count} logiciel(s).");
                return 0;
            }

            ProductInfo? detail = await api.GetProductAsync(name, cancellation);

            if (detail == null)
            {
                Output.Error("Logiciel inconnu : " + name + ".");
                return 1;
            }

            Output.Line($"{detail.Name} ({detail.Product}) — {detail.Manufacturer}");
            Output.Line(detail.Description ?? string.Empty);
            Output.Field("Adresse fixe", detail.DownloadUrl);
            Output.Field("Fiche", detail.PageUrl);
            Output.Field("Version minimale", detail.MinimumVersion is { } minimum
                ? minimum.Version + (minimum.Reason is null ? string.Empty : " (" + minimum.Reason + ")")
                : null);

            foreach (PublishedVersion published in detail.Versions ?? [])
            {
                // Size is in bytes and is shown in megabytes with one decimal: 3,670,016 bytes
                // give 3670016 / 1024 / 1024 = 3.5, formatted with the current culture.
                Output.Line($"  {published.Version,-10} {published.State,-10} {published.Channel,-6} {published.PublishedAt:yyyy-MM-dd HH:mm}  {(published.Size / 1024.0 / 1024.0),6:N1} Mo  {published.Sha256}");
            }

            return 0;
        }
        finally
        {
            api.Dispose();
        }
    });

    return command;
}
