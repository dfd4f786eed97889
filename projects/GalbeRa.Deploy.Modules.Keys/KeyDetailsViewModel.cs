using GalbeRa.Deploy.UI.Dialogs;

namespace GalbeRa.Deploy.Modules.Keys;

/// <summary>Full details of a single key, shown read-only inside a modal dialog.</summary>
public sealed class KeyDetailsViewModel : HostedDialog
{
    public KeyDetailsViewModel(KeyRowViewModel row, string publicKey)
    {
        Row       = row;
        PublicKey = publicKey;
    }

    /// <summary>
    /// Read from the row on every access, not copied when the dialog is constructed.
    /// </summary>
    public override string Title => Row.Name;

    public override double Width => 640;

    public KeyRowViewModel Row       { get; }
    public string          PublicKey { get; }
}
