/*
 * An enum of four job kinds with implicit values zero to three.
 */
namespace GalbeRa.Backup.App.ViewModels;

public enum JobKind { FullServer, Custom, Volumes, Applications }
