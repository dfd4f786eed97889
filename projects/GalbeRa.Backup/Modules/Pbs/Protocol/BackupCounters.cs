namespace GalbeRa.Backup.Modules.Pbs.Protocol;

/// <summary>What a backup session has read, sent and found already on the server.</summary>
public sealed class BackupCounters
{
  /// <summary>Bytes of source data cut into chunks.</summary>
  public long BytesRead { get; set; }

  /// <summary>Bytes sent to the server, encoded (chunks and blobs).</summary>
  public long BytesUploaded { get; set; }

  /// <summary>Bytes of source data taken from chunks of the previous snapshot without reading them.</summary>
  public long BytesReused { get; set; }

  /// <summary>Chunks sent to the server.</summary>
  public int ChunksUploaded { get; set; }

  /// <summary>Chunks the server already had, not sent again.</summary>
  public int ChunksReused { get; set; }
}
