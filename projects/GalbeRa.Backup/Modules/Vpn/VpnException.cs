/*
 * Carries VPN failures as InvalidOperationException, with an optional Code.
 */
namespace GalbeRa.Backup.Modules.Vpn;

public sealed class VpnException : InvalidOperationException
{
    public VpnException()
    {
    }

    public VpnException(string message) : base(message)
    {
    }

    public VpnException(string message, Exception? innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// Only this constructor sets Code. A call with two strings binds here, so the first string
    /// becomes Code.
    /// </summary>
    public VpnException(string code, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
    }

    public string? Code { get; }
}
