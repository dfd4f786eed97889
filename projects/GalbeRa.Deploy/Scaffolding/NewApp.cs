/*
 * Sets up an application's installer files inside its repository and can generate the installer
 * images. Create validates the options, reads the executable name from the .csproj and fills five
 * embedded templates by replacing markers with escaped values. It adds the supplied icon, or the
 * embedded default icon, and writes all six files only when none of them exists yet. It returns
 * their paths, the UpgradeCode and a filled text block that is not written to disk. CreateBitmaps
 * runs an embedded PowerShell script through pwsh.exe to produce images in the assets folder.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using GalbeRa.Deploy.Contracts;

namespace GalbeRa.Deploy.Scaffolding;

/// <summary>Les fichiers d'installation d'une application du groupe, posés dans son dépôt à côté du projet.</summary>
public sealed record NewAppResult(
    IReadOnlyList<string> Files,
    string InstallerFolder,
    string AssetsFolder,
    string BuildScript,
    string Executable,
    string UpgradeCode,
    string ClaudeBlock);

/// <summary>Produit les six fichiers d'installation d'une application du groupe.</summary>
/// <remarks>Les modèles (Modeles/) sont reproduits à l'identique sauf les marqueurs __NOM__. Caractères réservés : le MSI est en Windows-1252 — un caractère hors du jeu (¼, ½, ¾, œ, ’…) est refusé plutôt que transformé à l'affichage.</remarks>
public static partial class AppScaffolder
{
    /// <summary>Les quatre fichiers WiX et le script de création.</summary>
    private static readonly (string Resource, string Target)[] Templates =
    [
        ("Modeles/Installer/Produit.Installer.wixproj", "Installer/{0}.Installer.wixproj"),
        ("Modeles/Installer/Package.wxs", "Installer/Package.wxs"),
        ("Modeles/Installer/Package.fr-FR.wxl", "Installer/Package.fr-FR.wxl"),
        ("Modeles/Installer/UI.wxs", "Installer/UI.wxs"),
        ("Modeles/Build/Build-Produit.ps1", "Build/Build-{0}.ps1")
    ];

    /// <summary>Le texte d'un modèle embarqué, lu en UTF-8.</summary>
    public static string Template(string resource)
    {
        // Embedded resource bytes decoded as UTF-8.
        return Encoding.UTF8.GetString(Resource(resource));
    }

    /// <summary>Écrit les fichiers dans le dépôt ouvert (jamais d'écrasement : la création est refusée si un fichier existe déjà).</summary>
    public static NewAppResult Create(NewAppOptions options)
    {
        // Checks run before anything is read or written, so a rejection leaves the repository
        // untouched.
        ArgumentNullException.ThrowIfNull(options);
        if (!PackageName.IsValidProduct(options.Product))
        {
            throw new ArgumentException("Identifiant de produit invalide : " + options.Product
                + " (lettres, chiffres, point et souligné ; ni trait d'union, ni espace, ni accent).", nameof(options));
        }
        // Name and Description are trimmed first, so the Windows-1252 check and the templates both
        // use the trimmed text.
        string name = Required(options.Name, "Nom");
        string description = Required(options.Description, "Description");
        Windows1252(name, "Nom");
        Windows1252(description, "Description");
        // Only absolute URIs with the http or https scheme pass; the value inserted later is
        // options.Website trimmed.
        if (!Uri.TryCreate(options.Website, UriKind.Absolute, out var website)
            || (website.Scheme != Uri.UriSchemeHttps && website.Scheme != Uri.UriSchemeHttp))
        {
            throw new ArgumentException("Site web invalide : " + options.Website + " (http ou https).", nameof(options));
        }
        var root = Path.GetFullPath(options.Root);
        if (!Directory.Exists(root))
        {
            throw new ArgumentException("Dossier du dépôt introuvable : " + root + ".", nameof(options));
        }
        // AppProject is resolved against the repository root; an absolute AppProject ignores the
        // root in Path.Combine.
        var project = Path.GetFullPath(Path.Combine(root, options.AppProject));
        var relative = Path.GetRelativePath(root, project);
        if (!File.Exists(project) || !project.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Projet de l'application introuvable : " + project + " (.csproj).", nameof(options));
        }
        // A relative path starting with ".." leads outside the root, and a rooted result means a
        // different drive, where GetRelativePath returns the full path.
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
        {
            throw new ArgumentException($"Le projet {project} n'est pas dans le dépôt {root}.", nameof(options));
        }
        var icon = options.Icon;
        // The icon is checked only for existence and the .ico extension; its bytes are copied as
        // they are.
        if (icon != null && (!File.Exists(icon) || !icon.EndsWith(".ico", StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException("Icône introuvable : " + icon + " (.ico multi-tailles).", nameof(options));
        }

        var product = options.Product;
        var executable = Executable(project);
        // "D" gives 32 hexadecimal digits in 8-4-4-4-12 groups without braces, upper-cased.
        var upgradeCode = options.UpgradeCode.ToString("D").ToUpperInvariant();
        // Ordinal keys: each marker is matched case-sensitively as written in the templates.
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["__PRODUIT__"] = product,
            ["__NOM__"] = name,
            ["__DESCRIPTION__"] = description,
            ["__PROJET_APP__"] = relative.Replace('/', '\\'),
            ["__EXE__"] = executable,
            ["__UPGRADE_CODE__"] = upgradeCode,
            ["__SITE_WEB__"] = options.Website.Trim()
        };
        // The installer and assets folders have fixed names under the root, and the icon is always
        // written as application.ico.
        var installer = Path.Combine(root, "Installer");
        var assets = Path.Combine(installer, "Assets");
        var icone = Path.Combine(assets, "application.ico");

        // Every target path and its content are built in memory first, so the existence check
        // below covers all six files before any write.
        var files = Templates
            .Select(template => (Target(root, template.Target, product), Fill(template.Resource, values)))
            .Append((icone, icon is not null ? File.ReadAllBytes(icon) : Resource("galbera.ico")))
            .ToList();

        // If any target exists, nothing is written and all conflicting paths are reported
        // together.
        var existing = files.Select(file => file.Item1).Where(File.Exists).ToArray();
        if (existing.Length > 0)
        {
            throw new InvalidOperationException("Fichiers déjà présents, rien n'a été créé : " + string.Join(", ", existing) + ".");
        }
        foreach (var (target, bytes) in files)
        {
            // CreateDirectory also creates missing parent folders and does nothing when the folder
            // already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllBytes(target, bytes);
        }

        // Filled from a .md resource, so Fill applies no escaping to this block.
        var block = Encoding.UTF8.GetString(Fill("Modeles/CLAUDE-publication.md", values));
        // BuildScript uses the same pattern as the template list, so it names the script that was
        // just written.
        return new NewAppResult(files.Select(file => file.Item1).ToArray(), installer, assets, Target(root, "Build/Build-{0}.ps1", product), executable, upgradeCode, block);
    }

    /// <summary>Crée les images de l'installateur à partir de l'icône de l'application (script PowerShell exécuté par pwsh).</summary>
    public static bool CreateBitmaps(string icon, string name, string assetsFolder, Action<string> log)
    {
        // Returns false when pwsh cannot be found; otherwise the script's exit code decides.
        ArgumentNullException.ThrowIfNull(log);
        var pwsh = FindPwsh();
        if (pwsh is null)
        {
            log("PowerShell 7 (pwsh.exe) introuvable.");
            return false;
        }
        // Twelve hexadecimal characters of a new GUID give each run its own temporary script,
        // which the finally block deletes.
        var script = Path.Combine(Path.GetTempPath(), "New-InstallerBitmaps-" + Guid.NewGuid().ToString("N")[..12] + ".ps1");
        File.WriteAllBytes(script, Resource("New-InstallerBitmaps.ps1"));
        try
        {
            var info = new ProcessStartInfo(pwsh)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            // ArgumentList passes each value as a separate argument, so paths and a name
            // containing spaces need no quoting.
            foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-File", script, "-Icone", icon, "-Nom", name, "-Dossier", assetsFolder })
            {
                info.ArgumentList.Add(argument);
            }
            using var process = Process.Start(info) ?? throw new InvalidOperationException("pwsh n'a pas démarré.");
            // Standard error is drained asynchronously while standard output is read, so neither
            // pipe can fill and stall the child process.
            var errors = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Output and error text are combined and logged once, only when non-empty.
            var message = (output + errors.Result).Trim();
            if (message.Length > 0)
            {
                log(message);
            }
            return process.ExitCode == 0;
        }
        finally
        {
            File.Delete(script);
        }
    }

    private static string? FindPwsh()
    {
        // PATH folders in their order, then Program Files\PowerShell\7; the first existing
        // pwsh.exe wins, and null means none was found.
        var path = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(
                Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return path.Select(folder => Path.Combine(folder, "pwsh.exe"))
            .Append(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PowerShell", "7", "pwsh.exe"))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>Chemin final d'un modèle une fois le produit connu (&lt;Produit&gt;.Installer.wixproj, Build-&lt;Produit&gt;.ps1).</summary>
    private static string Target(string root, string pattern, string product)
    {
        // For example, "Build/Build-{0}.ps1" with product Demo becomes Build\Build-Demo.ps1 on
        // Windows.
        var relative = string.Format(System.Globalization.CultureInfo.InvariantCulture, pattern, product);
        return Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>Remplit un modèle en remplaçant chaque marqueur par sa valeur.</summary>
    /// <remarks>Valeurs insérées échappées selon le langage du fichier : libellés XML, chemins du script PowerShell Build-Produit.ps1.</remarks>
    private static byte[] Fill(string resource, IReadOnlyDictionary<string, string> values)
    {
        var text = Template(resource);
        // XML files get SecurityElement.Escape, which turns & < > " ' into entities; the
        // PowerShell script doubles single quotes, so l'atelier becomes l''atelier inside a
        // single-quoted string; other resources are left unchanged.
        Func<string, string> escape = Path.GetExtension(resource) switch
        {
            ".wixproj" or ".wxs" or ".wxl" => static (string value) => System.Security.SecurityElement.Escape(value),
            ".ps1" => static (string value) => value.Replace("'", "''", StringComparison.Ordinal),
            _ => static (string value) => value
        };
        // Each marker is replaced everywhere in the text with ordinal matching, and the result is
        // encoded back as UTF-8.
        return Encoding.UTF8.GetBytes(values.Aggregate(text,
            (content, pair) => content.Replace(pair.Key, escape(pair.Value), StringComparison.Ordinal)));
    }

    /// <summary>Le nom du fichier lancé (&lt;AssemblyName&gt; du projet, à défaut le nom du fichier) : repris dans les modèles.</summary>
    private static string Executable(string project)
    {
        // The first <AssemblyName> is taken non-greedily; since . does not cross a newline, the
        // element must fit on one line.
        var match = AssemblyNamePattern().Match(File.ReadAllText(project));
        var executable = match.Success ? match.Groups[1].Value.Trim() : Path.GetFileNameWithoutExtension(project);
        // A '$' marks an MSBuild property expression that cannot be evaluated here, so it is
        // refused rather than written into the templates.
        if (executable.Contains('$', StringComparison.Ordinal))
        {
            throw new ArgumentException("AssemblyName calculé (" + executable + ") : remplacez __EXE__ à la main.");
        }
        return executable;
    }

    /// <summary>Valeur obligatoire, espaces de bord retirés.</summary>
    private static string Required(string value, string label)
    {
        // Rejects null, empty or whitespace-only values.
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException(label + " obligatoire.");
        }
        return value.Trim();
    }

    /// <summary>Les bytes du MSI sont en Windows-1252 : tout caractère hors du jeu serait dessiné n'importe comment à l'écran.</summary>
    private static void Windows1252(string value, string label)
    {
        // ExceptionFallback makes any unmappable character throw instead of silently becoming a
        // replacement character.
        var encoding = CodePagesEncodingProvider.Instance.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback)!;
        try
        {
            // The bytes are discarded; only whether the conversion succeeds matters.
            encoding.GetBytes(value);
        }
        catch (EncoderFallbackException)
        {
            throw new ArgumentException(label + " : caractère hors du jeu Windows-1252 (code page du MSI) : " + value + ".");
        }
    }

    /// <summary>Un fichier embarqué en ressource de l'outil.</summary>
    private static byte[] Resource(string name)
    {
        // The name must match the manifest resource name exactly; a missing resource throws
        // instead of returning empty content.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
            ?? throw new InvalidOperationException("Modèle absent de l'outil : " + name + ".");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// Captures the text between the tags, which Executable then trims.
    /// </summary>
    [GeneratedRegex("<AssemblyName>(.+?)</AssemblyName>", RegexOptions.CultureInvariant)]
    private static partial Regex AssemblyNamePattern();
}
