using GalbeRa.Deploy.Desktop;

namespace GalbeRa.Deploy.Shell;

/// <summary>Entrée du rail de navigation : un module et sa page créée à la demande.</summary>
public sealed class RailEntry(IModule module)
{
    /// <summary>Le module source.</summary>
    public IModule Module { get; } = module;

    public string Id => Module.Id;
    public string Title => Module.Title;
    public string Glyph => Module.Glyph;
    /// <summary>
    /// Cache that Page fills on first read; once it holds a page, CreatePage is not called again
    /// and the same instance is reused.
    /// </summary>
    private object? _page;

    /// <summary>Page créée à la demande, puis conservée.</summary>
    public object Page => _page ??= Module.CreatePage();

    public override string ToString() => Title;
}
