/*
 * Declares how targets authenticate. Token equals ApiToken.
 */
namespace GalbeRa.Backup.Domain.Targets;

public enum TargetAuthMethod { ApiToken, Password, Token = ApiToken }
