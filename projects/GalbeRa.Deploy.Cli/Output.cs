/*
 * Prints the deploy command line's console output: colored status messages, aligned label/value
 * rows and a full report of a package inspection. The colored helpers all go through Write, which
 * switches the console foreground color for a single line and then restores it; errors go to
 * standard error. Inspection prints its fields in a fixed order and then lists each issue, with
 * blocking ones shown as errors.
 */
using GalbeRa.Deploy.Publishing;

namespace GalbeRa.Deploy.Cli;

internal static class Output
{
    public static void Step(string message)
    {
        // The blank line sets each step apart from the output before it.
        Console.WriteLine();
        Write(ConsoleColor.Cyan, $"==> {message}");
    }

    public static void Success(string message) => Write(ConsoleColor.Green, message);

    public static void Warning(string message) => Write(ConsoleColor.Yellow, message);

    public static void Error(string message) => Write(ConsoleColor.Red, message, error: true);

    public static void Line(string message = "") => Console.WriteLine(message);

    /// <summary>
    /// The label is left-aligned and padded to 24 characters so values line up; a null value prints
    /// as a dash.
    /// </summary>
    public static void Field(string label, string? value)
        => Console.WriteLine($"  {label,-24} {value ?? "—"}");

    public static void Inspection(PackageInspection inspection)
    {
        var package = inspection.Package;
        Field("Fichier", inspection.File.Name);
        Field("Produit", inspection.Product);
        Field("Version", inspection.Version);
        Field("Nom", package?.ProductName);
        Field("Éditeur", package?.Manufacturer);
        Field("Description", package?.Comments);
        Field("Site web", package?.Website);
        Field("Plateforme", package?.Platform);
        Field("Langue", package?.Culture);
        Field("UpgradeCode", package?.UpgradeCode);
        // A 12345-byte icon prints as "12,345 octets" (separator depends on culture); with no
        // icon, the dash appears.
        Field("Icône", package?.Icon is { } icon ? $"{icon.Length:N0} octets" : null);
        Field("Signature", inspection.Signature.Description
            + (inspection.Signature.IsTimestamped ? ", horodatée" : ", non horodatée"));
        Field("Signataire", inspection.Signature.SignerName);
        // Bytes become megabytes with one decimal, so 5,242,880 bytes prints as "5.0 Mo".
        Field("Taille", $"{inspection.File.Length / 1024.0 / 1024.0:N1} Mo");
        Field("SHA-256", inspection.Sha256);

        foreach (var issue in inspection.Issues)
        {
            if (issue.Blocking)
            {
                Error("  BLOQUANT : " + issue.Message);
            }
            else
            {
                Warning("  Attention : " + issue.Message);
            }
        }
    }

    private static void Write(ConsoleColor color, string message, bool error = false)
    {
        var stream = error ? Console.Error : Console.Out;
        // The previous color is saved and put back so later plain WriteLine output is not tinted.
        var previous = Console.ForegroundColor;
        Console.ForegroundColor = color;
        stream.WriteLine(message);
        Console.ForegroundColor = previous;
    }
}
