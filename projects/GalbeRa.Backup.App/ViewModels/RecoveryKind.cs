namespace GalbeRa.Backup.App.ViewModels;

/// Panneau secondaire de l'écran de restauration.
public enum RecoveryKind { Files, Volume, Application }
