using System.Diagnostics;

namespace GalbeRa.Deploy.UI.Controls;

/// <summary>Ouvre une adresse dans le navigateur du poste.</summary>
public static class Links
{
    /// <summary><see langword="true"/> : l'adresse a ete transmise ; <see langword="false"/> : refusee.</summary>
    public static bool Open(string address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out Uri? target)
            || target.Scheme != Uri.UriSchemeHttps && target.Scheme != Uri.UriSchemeHttp)
                return false; // Seuls des liens web : jamais un chemin ou un script du poste.
        try
        {
            // UseShellExecute hands the address to the default browser; Start may return null when
            // an already running process takes it, hence the null-conditional Dispose.
            Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true })?.Dispose();
            return true;
        }
        // Win32Exception : aucun programme n'a pu ouvrir l'adresse.
        catch (System.ComponentModel.Win32Exception) { return false; }
    }
}
