namespace GalbeRa.Backup.App.Services;

/// <summary>Signature avec une carte à puce.</summary>
public interface ICardSigner
{
    IReadOnlyList<CardCertificate> List();
    Task<byte[]> SignAsync(string thumbprint, byte[] data, CancellationToken cancellationToken = default);
}
