/*
 * Four schedule kinds with implicit values from zero (Manual) to three (Advanced).
 */
namespace GalbeRa.Backup.App.ViewModels;

public enum ScheduleKind { Manual, OnceADay, SeveralTimesADay, Advanced }
