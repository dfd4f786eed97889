/*
 * Four step states, implicitly valued from zero (Pending) to three (Skipped).
 */
namespace GalbeRa.Backup.App.ViewModels;

public enum WizardStepState { Pending, Current, Done, Skipped }
