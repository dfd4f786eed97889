using System.Security.Cryptography;
using GalbeRa.Backup.Contracts;

namespace GalbeRa.Backup.Infrastructure.Security;

/// <summary>
/// Outil de récupération hors service : <c>--recover-service-key</c> redonne au dossier de données sa clé, soit par
/// le code de secours saisi, soit par la copie gardée pour le maître (<c>--master-key &lt;fichier PEM&gt;</c>, sa
/// phrase saisie). La clé n'est installée que si c'est bien celle de ce dossier.
/// </summary>
public static class ServiceKeyRecoveryTool
{
    public const string Argument = "--recover-service-key";
    public const string MasterKeyArgument = "--master-key";

    /// <returns>0 une fois la clé lisible, 1 sinon.</returns>
    public static int Run(ProductPaths paths, string[] args, Func<string, string?> readSecret, TextWriter output)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(readSecret);
        ArgumentNullException.ThrowIfNull(output);

        var key = new ServiceKey(paths);
        // Reading the key also creates one for a folder that never had one. Such a folder then
        // reports that there is nothing to recover.
        if (key.IsReadable)
        {
            output.WriteLine("The key of the service is readable: nothing to recover.");
            return 0;
        }

        byte[]? recovered;
        // --master-key anywhere in the arguments selects the master copy, and its value is the
        // next argument.
        var master = Array.IndexOf(args, MasterKeyArgument);
        if (master >= 0)
        {
            if (master + 1 >= args.Length || !File.Exists(args[master + 1]))
            {
                output.WriteLine($"Give the file of the private master key after {MasterKeyArgument}.");
                return 1;
            }
            var copy = key.MasterCopy();
            if (copy is null)
            {
                output.WriteLine("This data folder holds no copy of its key for a master key.");
                return 1;
            }
            try
            {
                // A null answer is passed on as an empty passphrase.
                recovered = copy.Open(File.ReadAllText(args[master + 1]), readSecret("Passphrase of the master key: ") ?? string.Empty);
            }
            catch (Exception exception) when (exception is CryptographicException or ArgumentException or FormatException)
            {
                output.WriteLine("The master key or its passphrase does not open the copy of the key.");
                return 1;
            }
        }
        else
        {
            // A null answer is parsed as empty. Parse returns null for any code that is not valid.
            recovered = RecoveryCode.Parse(readSecret("Recovery code: ") ?? string.Empty);
            if (recovered is null)
            {
                output.WriteLine("This recovery code is not valid. Check each group of characters.");
                return 1;
            }
        }

        // Both paths end here: the key is installed only if its fingerprint matches the check file
        // of this folder.
        if (!key.TryInstall(recovered))
        {
            output.WriteLine("This is not the key of this data folder.");
            return 1;
        }
        output.WriteLine("Key of the service recovered. Start the service GalbeRa.Backup.");
        return 0;
    }
}
