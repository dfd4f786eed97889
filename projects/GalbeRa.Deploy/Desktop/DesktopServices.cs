namespace GalbeRa.Deploy.Desktop;

public interface IWindowHost
{
    /// <summary>La fenêtre se montre en couvrant la dialogue. « Vrai » si elle a été acceptée.</summary>
    Task<bool> ShowAsync(IHostedDialog dialog);

    /// <summary>Demande bloquant oui ou non, sous la dialogue : le métier s'en sert et dit lui-même les mots. « Faux » si l'on a dit non.</summary>
    Task<bool> ConfirmAsync(string title, string message, string confirmText);
}

/// <summary>
/// Ce qu'il faut pour figurer dans la dialogue : un titre, et un résultat qui n'arrive
/// qu'en acceptant ou en refusant.
/// </summary>
public interface IHostedDialog
{
    string Title { get; }

    /// <summary>La largeur que la fenêtre prend dans la dialogue.</summary>
    double Width { get; }

    /// <summary>
    /// Resolves true when the dialog is accepted, false when it is refused or cancelled.
    /// </summary>
    Task<bool> Completion { get; }

    /// <summary>Ôte la fenêtre et dit « non ».</summary>
    void Cancel();
}

/// <summary>
/// Ce qu'un destinataire du lien reçoit.
/// </summary>
public interface INavigationArgument
{
    /// <summary>
    /// The argument arrives as one string; reading it is up to the receiver.
    /// </summary>
    void Receive(string argument);
}

/// <summary>Une page prévenue quand on y arrive.</summary>
public interface INavigationAware
{
    Task OnNavigatedToAsync();
}

/// <summary>
/// Order sorts entries only within the rail side that Placement picks.
/// </summary>
public interface IModule
{
    /// <summary>Le nom du module.</summary>
    string Id { get; }

    string Title { get; }

    /// <summary>Le dessin dans la glissière.</summary>
    string Glyph { get; }

    /// <summary>L'ordre dans la glissière.</summary>
    int Order { get; }

    /// <summary>La glissière en haut, ou en bas.</summary>
    RailPlacement Placement { get; }

    /// <summary>Les vues et les styles du module.</summary>
    Uri Views { get; }

    /// <summary>
    /// Typed as object, so the host gets no compile-time check on the page it receives.
    /// </summary>
    object CreatePage();
}

public enum RailPlacement { Top, Bottom }
