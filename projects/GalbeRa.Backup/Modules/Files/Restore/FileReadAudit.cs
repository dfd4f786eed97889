using System.Collections.Concurrent;

namespace GalbeRa.Backup.Modules.Files.Restore;

/// <summary>
/// Qui a lu quel fichier d'un instantané récemment : une prévisualisation lit un fichier morceau par morceau, et le
/// journal n'en retient que la première lecture de chaque appelant, pas une ligne par morceau.
/// </summary>
internal static class FileReadAudit
{
  /// <summary>Au-delà, une nouvelle lecture du même fichier par le même appelant est journalisée à nouveau.</summary>
  private static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
  private const int MaxRemembered = 10_000;

  private static readonly ConcurrentDictionary<(string Caller, string Snapshot, string Path), DateTimeOffset> Seen = new();

  public static bool IsFirstRead(string caller, string snapshot, string path, DateTimeOffset now)
  {
    var key = (caller, snapshot, path);
    if (Seen.TryGetValue(key, out var last) && now - last < Window)
    {
      Seen[key] = now;
      return false;
    }

    if (Seen.Count >= MaxRemembered)
      foreach (var stale in Seen.Where(s => now - s.Value >= Window).Select(s => s.Key).ToList())
        Seen.TryRemove(stale, out _);
    Seen[key] = now;
    return true;
  }
}
