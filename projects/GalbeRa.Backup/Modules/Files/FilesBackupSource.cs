using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using GalbeRa.Backup.Application;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Domain.Jobs;
using GalbeRa.Backup.Modules.Files.Contracts;
using GalbeRa.Backup.Modules.Files.Pxar;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace GalbeRa.Backup.Modules.Files;

/// <summary>Source de sauvegarde des fichiers : archive <c>files.mpxar</c>.</summary>
public sealed partial class FilesBackupSource(ILogger<FilesBackupSource> logger, IServiceScopeFactory? scopes = null) : IBackupSourceProvider
{
  /// <summary>Racine d'archive des chemins réseau (UNC).</summary>
  public const string NetworkRoot = "UNC";

  /// <summary>Part de padding au-delà de laquelle un run est réencodé plutôt que réutilisé.</summary>
  public const double MaxPaddingRatio = 0.10;
  private const int MaxWarnings = 200;

  /// <summary>Un run réutilisé est émis en un seul <c>ReuseAsync</c> au plus tard à ces seuils: le coût d'un run
  /// reste ainsi borné.</summary>
  private const long MaxRunBytes = 1L << 30;
  private const int MaxRunItems = 50_000;

  /// <summary>True when an archived path designates a UNC source.</summary>
  public static bool IsNetworkPath(string archivePath) =>
    archivePath == NetworkRoot || archivePath?.StartsWith("UNC/", StringComparison.Ordinal) == true;
  public BackupSourceKind Kind => BackupSourceKind.Files;

  /// <summary>
  /// Chemin Windows → racine de l'archive: <c>C:\Users\a</c> → <c>C/Users/a</c>.
  /// <para>Un chemin réseau (<c>\\serveur\partage\…</c>) est porté sous <c>UNC/serveur/partage/…</c>.</para>
  /// </summary>
  public static string ToArchivePath(string path)
  {
    if (NetworkPaths.IsNetworkPath(path))
      return NetworkRoot + "/" + path[2..].TrimEnd('\\').Replace('\\', '/');
    if (!OperatingSystem.IsWindows() && Path.IsPathRooted(path))
      return Path.GetFullPath(path).TrimEnd('/')[1..];

    var full = Path.GetFullPath(path).TrimEnd('\\');
    if (full.Length < 2 || full[1] != ':' || !char.IsAsciiLetter(full[0]))
      throw new ArgumentException("files.source-unsupported: " + path, nameof(path));
    var tail = full.Length > 2 ? full[3..] : string.Empty;
    return tail.Length == 0 ? char.ToUpperInvariant(full[0]).ToString() : $"{char.ToUpperInvariant(full[0])}/{tail.Replace('\\', '/')}";
  }

  /// <summary>
  /// Chemin d'archive → chemin Windows: <c>C/Users/a</c> → <c>C:\Users\a</c>,
  /// <c>UNC/serveur/partage</c> → <c>\\serveur\partage</c>.
  /// </summary>
  public static string ToLocalPath(string archivePath)
  {
    ArgumentException.ThrowIfNullOrEmpty(archivePath);
    var segments = archivePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
    if (!OperatingSystem.IsWindows() && segments[0] != NetworkRoot)
      return "/" + string.Join('/', segments);
    if (segments[0] == NetworkRoot)
      return @"\\" + string.Join('\\', segments[1..]);

    return segments.Length == 1
      ? segments[0] + @":\"
      : segments[0] + @":\" + string.Join('\\', segments[1..]);
  }

  /// <summary>True when a file name matches any exclusion pattern; with <c>\</c>, the pattern addresses
  /// a path below the source.</summary>
  public static bool IsExcluded(string fullPath, IEnumerable<string> patterns)
  {
    ArgumentNullException.ThrowIfNull(patterns);
    ArgumentNullException.ThrowIfNull(fullPath);
    var name = Path.GetFileName(fullPath.TrimEnd('\\'));
    string[]? segments = null;
    foreach (var pattern in patterns.Where(p => !string.IsNullOrWhiteSpace(p)))
    {
      var trimmed = pattern.Trim().Replace('/', '\\');

      if (!trimmed.Contains('\\', StringComparison.Ordinal))
      {
        // Pas de séparateur: motif de nom pur, apparié au nom de l'entrée.
        if (!MatchesSegment(trimmed, name))
          continue;
        return true;
      }

      // Motif chemin: segments glob appariés au chemin entier.
      // Le backslash collé en queue (C:\App\) tombe dans Split.
      segments ??= fullPath.Replace('/', '\\').TrimEnd('\\')
        .Split('\\', StringSplitOptions.RemoveEmptyEntries);
      if (MatchesPath(trimmed.Split('\\', StringSplitOptions.RemoveEmptyEntries), segments))
        return true;
    }
    return false;
  }

  /// <summary>
  /// <c>pattern</c> apparié au <c>path</c> entier, segment par segment. Un segment <c>**</c> couvre zéro ou plusieurs
  /// segments — sans retour arrière, donc sans coût exponentiel sur un motif <c>**\**\**\…\**</c>.
  /// </summary>
  private static bool MatchesPath(string[] pattern, string[] path)
  {
    var m = pattern.Length;
    var n = path.Length;
    var reachable = new bool[n + 1];
    reachable[0] = true;                  // motif vide contre chemin vide

    for (var i = 0; i < m; i++)
    {
      var next = new bool[n + 1];
      if (pattern[i] == "**")
      {
        var seen = false;
        for (var j = 0; j <= n; j++)      // préfixe de segments consommé: 0..n
        {
          seen |= reachable[j];
          next[j] = seen;
        }
      }
      else
      {
        for (var j = 0; j < n; j++)
          if (reachable[j] && MatchesSegment(pattern[i], path[j]))
            next[j + 1] = true;
      }

      reachable = next;
    }
    return reachable[n];
  }

  /// <summary>Glob d'un segment: <c>*</c> vaut n'importe quelle suite, <c>?</c> n'importe quel caractère.</summary>
  private static bool MatchesSegment(string pattern, string text)
  {
    var m = pattern.Length;
    var n = text.Length;
    var reachable = new bool[n + 1];      // reachable[j]: le préfixe text[..j] est apparié
    reachable[0] = true;

    for (var i = 0; i < m; i++)
    {
      var c = pattern[i];
      var next = new bool[n + 1];
      if (c == '*')
      {
        // Préfixe atteignable: l'état courant persiste pour tout état ultérieur.
        var seen = false;
        for (var j = 0; j <= n; j++)
        {
          seen |= reachable[j];
          next[j] = seen;
        }
      }
      else
      {
        for (var j = 0; j < n; j++)
          if (reachable[j] && (c == '?' || char.ToUpperInvariant(c) == char.ToUpperInvariant(text[j])))
            next[j + 1] = true;
      }

      reachable = next;
    }
    return reachable[n];                  // le motif épuisé couvre le nom jusqu'à sa fin
  }

  /// <summary>
  /// <c>true</c> quand l'entrée de la sauvegarde précédente correspond encore au fichier sur disque: taille, instant
  /// de modification, mode et attributs étendus.
  /// </summary>
  public static bool IsUnchanged(PxarEntry? previous, PxarMetadata metadata, long length)
  {
    ArgumentNullException.ThrowIfNull(metadata);
    return previous is not null
      && previous.IsFile && previous.PayloadRef >= 0
      && previous.Size == length && previous.ModifiedUtc == metadata.ModifiedUtc
      && previous.Mode == metadata.Mode
      && previous.XAttrs.Count == metadata.XAttrs.Count
      && previous.XAttrs.Zip(metadata.XAttrs).All(p =>
        p.First.Key == p.Second.Key && p.First.Value.AsSpan().SequenceEqual(p.Second.Value));
  }

  /// <summary>
  /// Chunks de la sauvegarde précédente couvrant <c>[start, end)</c>, et la part qu'en prendrait le padding.
  /// <c>null</c> quand les chunks ne couvrent pas entièrement la plage.
  /// <para>Les chunks sont triés sur <c>start</c> comme sur <c>end</c>: le premier est trouvé par recherche
  /// binaire.</para></summary>
  public static (IReadOnlyList<ReusableChunk> Chunks, double PaddingRatio)? Cover(
    IReadOnlyList<ReusableChunk> chunks, long start, long end)
  {
    ArgumentNullException.ThrowIfNull(chunks);
    if (start < 0 || end <= start || chunks.Count == 0 || end > chunks[^1].End)
      return null;

    // Premier chunk se terminant après start — puis avancer tant que la plage n'est pas couverte.
    var lo = 0; var hi = chunks.Count - 1;
    while (lo < hi)
    {
      var mid = (lo + hi) / 2;
      if (chunks[mid].End <= start) lo = mid + 1; else hi = mid;
    }
    var last = lo;
    while (chunks[last].End < end) last++;

    var covered = chunks.Skip(lo).Take(last - lo + 1).ToList();
    var total = covered[^1].End - covered[0].Start;
    var padding = start - covered[0].Start + (covered[^1].End - end);
    return (covered, (double)padding / total);
  }

  private async Task<SafeAccessTokenHandle?> NetworkTokenAsync(BackupJob job, CancellationToken cancellationToken)
  {
    if (job.Options.NetworkUser is null || scopes is null)
      return null;

    await using var scope = scopes.CreateAsyncScope();
    return await NetworkAccess.ForJobAsync(job, scope.ServiceProvider.GetRequiredService<ISecretStore>(), cancellationToken);
  }

  /// <summary>Arbre des sources: chaque segment d'archive devient un nœud, la feuille est marquée source.</summary>
  private static Node BuildTree(IEnumerable<string> sources)
  {
    var root = new Node(string.Empty, string.Empty);
    foreach (var source in sources.Where(s => !string.IsNullOrWhiteSpace(s)))
    {
      var segments = ToArchivePath(source).Split('/');
      var node = root;
      for (var i = 0; i < segments.Length; i++)
      {
        var name = segments[i];
        if (!node.Children.TryGetValue(name, out var child))
        {
          // UNC et le serveur n'existent pas comme dossiers: ils sont émis comme nœuds virtuels.
          var network = segments[0] == NetworkRoot;
          child = new Node(name, ToLocalPath(string.Join('/', segments[..(i + 1)]))) { IsVirtual = network && i < 2 };
          node.Children[name] = child;
        }
        node = child;
      }
      node.IsSource = true;
    }
    return root;
  }

  /// <summary>Pending run entry, flushed as one <c>ReuseAsync</c>.</summary>
  private abstract record Pending;
  private sealed record PendingDirectory(string Name, PxarMetadata Metadata) : Pending;
  private sealed record PendingEnd : Pending;
  private sealed record PendingFile(string Name, PxarMetadata Metadata, long Length, long PreviousRef, FileInfo File,
  string Original)
  : Pending;

  /// <summary>One backup run over the files module.</summary>
  private sealed class Run(BackupSourceContext context, ILogger logger, Previous? previous)
  {
    private readonly Stopwatch _progressClock = Stopwatch.StartNew();
    private readonly List<string> _warnings = [];
    private readonly List<Pending> _pending = [];
    private long _runStart = -1;
    private long _runEnd = -1;
    private long _runBytes;

    public long BytesRead { get; private set; }
    public long BytesReused { get; private set; }
    public int Skipped { get; private set; }
    public bool Incomplete { get; private set; }
    public IReadOnlyList<string> Warnings => _warnings;

    /// <summary>
    /// Entrée correspondante de la sauvegarde précédente quand <paramref name="directory"/> y est un dossier
    /// (<c>null</c> autrement, mais aussi quand son contenu est illisible: le dossier sera alors relu).
    /// </summary>
    public async Task<PxarEntry?> ChildAsync(PxarEntry? directory, string name, CancellationToken cancellationToken)
    {
      if (previous is null || directory is null || !directory.IsDirectory)
        return null;

      try { return (await previous.ListAsync(directory, cancellationToken)).FirstOrDefault(e => e.Name == name); }
      catch (InvalidDataException exception)
      {
        logger.LogWarning(exception, "Files backup: folder {Folder} of the previous snapshot cannot be read", directory.Path);
        return null;
      }
    }

    public async Task WriteNodeAsync(PxarEncoder encoder, Node node, PxarEntry? before, CancellationToken cancellationToken)
    {
      if (node.IsVirtual)
      {
        await BeginDirectoryAsync(encoder, node.Name, PxarMetadata.Directory(DateTimeOffset.UnixEpoch), cancellationToken);
        foreach (var child in node.SortedChildren())
          await WriteNodeAsync(encoder, child, await ChildAsync(before, child.Name, cancellationToken), cancellationToken);
        await EndDirectoryAsync(encoder, cancellationToken);
        return;
      }

      var archived = NetworkPaths.IsNetworkPath(node.LocalPath);
      var local = archived ? node.LocalPath : context.Snapshot?.MapPath(node.LocalPath) ?? node.LocalPath;
      if (node.IsSource && File.Exists(local))
      {
        await WriteFileAsync(encoder, node.Name, new FileInfo(local), node.LocalPath, before, cancellationToken);
        return;
      }

      var directory = new DirectoryInfo(local);
      if (!directory.Exists)
      {
        // Une source absente rend la sauvegarde incomplète; un ancêtre disparu reste un avertissement.
        if (node.IsSource)
          MissData("files.not-found: " + node.LocalPath);
        else
          Warn("files.not-found: " + node.LocalPath);
        return;
      }

      await BeginDirectoryAsync(encoder, node.Name, WindowsMetadata.Read(directory, followReparsePoint: true), cancellationToken);
      if (node.IsSource)
        await WriteContentAsync(encoder, directory, node.LocalPath, before, cancellationToken);
      else
        foreach (var child in node.SortedChildren())
          await WriteNodeAsync(encoder, child, await ChildAsync(before, child.Name, cancellationToken), cancellationToken);
      await EndDirectoryAsync(encoder, cancellationToken);
    }

    // Progression: octets lus plus octets repris, au plus une fois par seconde; pas d'estimation du total.
    public void Report(string item, bool force = false)
    {
      if (force || _progressClock.ElapsedMilliseconds >= 1000)
      {
        context.Progress.Report(new BackupProgress(BytesRead + BytesReused, 0, item));
        _progressClock.Restart();
      }
    }

    public async Task FlushAsync(PxarEncoder encoder, CancellationToken cancellationToken)
    {
      if (_pending.Count == 0)
        return;

      var items = _pending.ToList();
      var start = _runStart;
      var end = _runEnd;
      _pending.Clear();
      _runStart = _runEnd = -1;
      _runBytes = 0;

      // Un padding au-delà du seuil coûte plus qu'il n'économise: le run est alors réencodé.
      var reuse = start >= 0 && previous is not null ? Cover(previous.Chunks, start, end) : null;
      long? delta = null;
      if (reuse is { PaddingRatio: <= MaxPaddingRatio } covered)
        delta = await encoder.ReuseAsync(covered.Chunks, cancellationToken) - covered.Chunks[0].Start;

      foreach (var entry in items)
        switch (entry)
        {
          case PendingDirectory d:
            await encoder.BeginDirectoryAsync(d.Name, d.Metadata, cancellationToken);
            break;
          case PendingEnd:
            await encoder.EndDirectoryAsync(cancellationToken);
            break;
          case PendingFile file:
            if (delta is { } shift)
            {
              await encoder.AddReusedFileAsync(file.Name, file.Metadata, file.Length, file.PreviousRef + shift, cancellationToken);
              BytesReused += file.Length;
              Report(file.Original);
            }
            else
              await EncodeFileAsync(encoder, file.Name, file.File, file.Original, file.Metadata, cancellationToken);
            break;
        }
    }

    private async Task BeginDirectoryAsync(PxarEncoder encoder, string name, PxarMetadata metadata,
    CancellationToken cancellationToken)
    {
      if (_pending.Count > 0)
        _pending.Add(new PendingDirectory(name, metadata));
      else
        await encoder.BeginDirectoryAsync(name, metadata, cancellationToken);
    }

    private async Task EndDirectoryAsync(PxarEncoder encoder, CancellationToken cancellationToken)
    {
      if (_pending.Count > 0)
        _pending.Add(new PendingEnd());
      else
        await encoder.EndDirectoryAsync(cancellationToken);
    }

    private async Task WriteContentAsync(PxarEncoder encoder, DirectoryInfo directory, string localPath,
    PxarEntry? before, CancellationToken cancellationToken)
    {
      List<FileSystemInfo> entries;
      try
      {
        // IgnoreInaccessible=false: un refus d'énumérer le dossier remonte une exception d'accès,
        // attrapée ci-dessous comme un dossier illisible.
        entries = directory.EnumerateFileSystemInfos("*", new EnumerationOptions
        {
          AttributesToSkip = FileAttributes.None,
          IgnoreInaccessible = false,
          RecurseSubdirectories = false
        }).ToList();
      }
      catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
      {
        // Un dossier illisible rend la sauvegarde incomplète, un fichier illisible non.
        MissData("files.folder-unreadable: " + localPath + " — " + exception.Message);
        return;
      }
      entries.Sort(static (a, b) => PxarEncoder.CompareNames(a.Name, b.Name));

      // Un seul passage de la sauvegarde précédente par dossier, pas un par fichier.
      var previousChildren = await PreviousChildrenAsync(before, cancellationToken);

      foreach (var entry in entries)
      {
        cancellationToken.ThrowIfCancellationRequested();
        var original = Path.Combine(localPath, entry.Name);
        if (IsExcluded(original, context.Job.Exclusions))
          continue;
        if (!PxarEncoder.IsValidName(entry.Name))
          continue;

        var old = previousChildren.GetValueOrDefault(entry.Name);
        if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
          // Point d'analyse: encodé comme lien symbolique quand sa cible est connue, sinon ignoré.
          var target = entry.LinkTarget;
          if (target is not null)
          {
            // Un lien coupe le run: les fichiers en attente sont émis avant lui, dans l'ordre.
            await FlushAsync(encoder, cancellationToken);
            await encoder.AddSymlinkAsync(entry.Name, WindowsMetadata.Read(entry, followReparsePoint: false), target, cancellationToken);
          }
          else Warn("files.link-skipped: " + original);
          continue;
        }

        if (entry is DirectoryInfo childDirectory)
        {
          await BeginDirectoryAsync(encoder, entry.Name, WindowsMetadata.Read(childDirectory, followReparsePoint: true), cancellationToken);
          await WriteContentAsync(encoder, childDirectory, original, old, cancellationToken);
          await EndDirectoryAsync(encoder, cancellationToken);
          continue;
        }

        await WriteFileAsync(encoder, entry.Name, (FileInfo)entry, original, old, cancellationToken);
      }
    }

    /// <summary>
    /// Entrées du même dossier dans la sauvegarde précédente, par nom, ou table vide quand elle ne porte rien sur ce
    /// dossier (sauvegarde initiale, nouveau dossier, contenu illisible).
    /// </summary>
    private async Task<Dictionary<string, PxarEntry>> PreviousChildrenAsync(PxarEntry? directory,
    CancellationToken cancellationToken)
    {
      var children = new Dictionary<string, PxarEntry>(StringComparer.Ordinal);
      if (previous is null || directory is null || !directory.IsDirectory)
        return children;

      try
      {
        foreach (var entry in await previous.ListAsync(directory, cancellationToken))
          children.TryAdd(entry.Name, entry);
      }
      catch (InvalidDataException exception)
      {
        logger.LogWarning(exception, "Files backup: folder {Folder} of the previous snapshot cannot be read", directory.Path);
      }
      return children;
    }

    private async Task WriteFileAsync(PxarEncoder encoder, string name, FileInfo file, string original,
    PxarEntry? before, CancellationToken cancellationToken)
    {
      PxarMetadata metadata;
      long length;
      try
      {
        file.Refresh();
        metadata = WindowsMetadata.Read(file, followReparsePoint: true);
        length = file.Length;
      }
      catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
      {
        Warn("files.file-unreadable: " + original + " — " + exception.Message);
        return;
      }

      // Fichier inchangé: ses données sont reprises de la sauvegarde précédente sans être relues.
      if (previous is not null && IsUnchanged(before, metadata, length))
      {
        var reference = before!.PayloadRef;

        // Un run ne reprend que des données contiguës: un fichier qui ne suit pas le précédent coupe le run.
        if (_pending.Count > 0 && (_runStart < 0 || reference != _runEnd))
          await FlushAsync(encoder, cancellationToken);

        if (_pending.Count == 0)
          _runStart = reference;
        _pending.Add(new PendingFile(name, metadata, length, reference, file, original));
        _runEnd = reference + 16 + length;
        _runBytes += length;

        if (_runBytes >= MaxRunBytes || _pending.Count >= MaxRunItems)
          await FlushAsync(encoder, cancellationToken);
        return;
      }

      await FlushAsync(encoder, cancellationToken);
      await EncodeFileAsync(encoder, name, file, original, metadata, cancellationToken);
    }

    private async Task EncodeFileAsync(PxarEncoder encoder, string name, FileInfo file, string original,
    PxarMetadata metadata, CancellationToken cancellationToken)
    {
      FileStream stream;
      try
      {
        // Partage lecture/écriture/suppression: un fichier ouvert par une autre application reste lisible;
        // un changement pendant la lecture est signalé plus bas.
        stream = new FileStream(file.FullName, new FileStreamOptions
        {
          Mode = FileMode.Open,
          Access = FileAccess.Read,
          Share = FileShare.Read | FileShare.Write | FileShare.Delete,
          Options = FileOptions.Asynchronous | FileOptions.SequentialScan,
          BufferSize = 0
        });
      }
      catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
      {
        Warn("files.file-unreadable: " + original + " — " + exception.Message);
        return;
      }

      await using (stream)
      {
        var length = stream.Length;
        var completed = await encoder.AddFileAsync(name, metadata, length, stream, cancellationToken);
        BytesRead += length;
        if (!completed)
          Warn("files.file-changed: " + original);
        else if (stream.Length > length)
          Warn("files.file-grew: " + original);
      }
      Report(original);
    }

    private void Warn(string message)
    {
      Skipped++;
      logger.LogWarning("Files backup: {Message}", message);
      if (_warnings.Count < MaxWarnings)
        _warnings.Add(message);
    }

    /// <summary>
    /// Avertissement qui marque la sauvegarde incomplète. Réservé aux échecs qui laissent une arborescence
    /// incohérente — un dossier illisible en est un, un fichier illisible non.
    /// </summary>
    private void MissData(string message)
    {
      Incomplete = true;
      Warn(message);
    }
  }

  /// <summary>
  /// Nœud de l'arbre de sources: nom dans l'archive, chemin Windows, rôle.<para>
  /// Un nœud virtuel n'existe que dans l'archive (racine réseau, serveur): son dossier est émis avec des métadonnées
  /// par défaut.</para>
  /// </summary>
  private sealed class Node
  {
    public Node(string name, string localPath)
    {
      Name = name;
      LocalPath = localPath;
      Children = new Dictionary<string, Node>(StringComparer.OrdinalIgnoreCase);
    }

    public string Name { get; }
    public string LocalPath { get; }
    public Dictionary<string, Node> Children { get; }
    public bool IsSource { get; set; }
    public bool IsVirtual { get; init; }

    /// <summary>Enfants dans l'ordre des noms de l'encodeur pxar.</summary>
    public IEnumerable<Node> SortedChildren() => Children.Values
      .OrderBy(c => c.Name, Comparer<string>.Create(PxarEncoder.CompareNames));
  }

  /// <summary>
  /// L'archive de la sauvegarde précédente, ouverte une fois pour toute la sauvegarde.
  /// </summary>
  private sealed class Previous : IAsyncDisposable
  {
    private readonly IBackupReader _reader;
    private readonly PxarArchive _archive;
    private readonly IReadOnlyList<ReusableChunk> _chunks;

    public Previous(IBackupReader reader, PxarArchive archive, IReadOnlyList<ReusableChunk> chunks)
    {
      _reader = reader;
      _archive = archive;
      _chunks = chunks;
    }

    public IReadOnlyList<ReusableChunk> Chunks => _chunks;

    /// <summary>
    /// <c>null</c> quand rien n'est réutilisable: pas de chunks précédents, pas d'archive fichiers dans la
    /// sauvegarde précédente, ou archive illisible — tous les fichiers sont alors relus.
    /// </summary>
    public static async Task<Previous?> OpenAsync(IBackupWriter writer, IArchiveWriter payload, ILogger logger,
    CancellationToken cancellationToken)
    {
      if (payload is not IReusingArchiveWriter reusing || reusing.PreviousChunks is not { Count: > 0 })
        return null;

      IBackupReader? reader = null;
      try
      {
        reader = await writer.OpenPreviousAsync(cancellationToken);
        if (reader is null || !reader.Contains("files.mpxar.didx"))
        {
          if (reader is not null)
            await reader.DisposeAsync();
          return null;
        }

        var archive = await PxarArchive.OpenAsync(reader, cancellationToken);
        return new Previous(reader, archive, reusing.PreviousChunks);
      }
      catch (Exception exception) when (exception is IOException or InvalidDataException or InvalidOperationException
        or CryptographicException or HttpRequestException)
      {
        logger.LogWarning(exception, "Files backup: the previous snapshot cannot be read; every file is read again");
        if (reader is not null)
          await reader.DisposeAsync();
        return null;
      }
    }

    public Task<PxarEntry> RootAsync(CancellationToken cancellationToken) =>
      _archive.Reader.RootAsync(cancellationToken);

    public Task<IReadOnlyList<PxarEntry>> ListAsync(PxarEntry directory, CancellationToken cancellationToken) =>
      _archive.Reader.ListAsync(directory, cancellationToken);

    public async ValueTask DisposeAsync()
    {
      await _archive.DisposeAsync();
      await _reader.DisposeAsync();
    }
  }
}
