namespace GalbeRa.Deploy.Signing;

/// <summary>
/// Azure is 0, the default value.
/// </summary>
public enum SigningMethod { Azure, YubiKey }

/// <summary>Comment ouvrir la session Azure.</summary>
public enum AzureSignIn { Navigateur, PowerShell, Cli }
