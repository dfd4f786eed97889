/*
 * Reads a WireGuard adapter's configuration through the native adapter API and turns it into
 * AdapterStatistics. It opens the adapter by name and reads into a pinned buffer, growing the
 * buffer when the driver reports that more space is needed. It parses the bytes, then zeroes every
 * buffer and closes the handle. A missing library, a failed open, any other native error or too
 * many retries all give null.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using GalbeRa.Backup.Modules.Vpn.WireGuard.Native;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Modules.Vpn.WireGuard.Tunnels;

/// <summary>
/// Lit la configuration WireGuard de l'adaptateur d'un tunnel (<see cref="NtAdapterApi"/>).
/// </summary>
public sealed partial class NtAdapterStatisticsReader : IAdapterStatisticsReader
{
    /// <summary>
    /// Growth limits: the first read uses 4 KiB, there are at most four reads, and no buffer is
    /// larger than 1 MiB. For example, if the driver asks for 10,000 bytes, the second read uses
    /// exactly 10,000.
    /// </summary>
    private const int InitialBufferSize = 4 * 1024;
    private const int MaxBufferSize = 1024 * 1024;
    private const int MaxAttempts = 4;
    private const int ErrorMoreData = 234;

    private readonly ILogger<NtAdapterStatisticsReader> _logger;

    public NtAdapterStatisticsReader(ILogger<NtAdapterStatisticsReader> logger)
    {
        _logger = logger;
    }

    /// <remarks>Le tampon lu est effacé après usage, puisqu'il contient la configuration de l'adaptateur.</remarks>
    public AdapterStatistics? TryRead(string adapterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(adapterName);

        nint handle;
        try
        {
            handle = NtAdapterApi.OpenAdapter(adapterName);
        }
        catch (DllNotFoundException exception)
        {
            LogLibraryMissing(_logger, exception);
            return null;
        }

        // A zero handle means the open failed, so the method returns null without logging.
        if (handle == 0)
        {
            return null;
        }

        try
        {
            var size = (uint)InitialBufferSize;
            for (var attempt = 0; attempt < MaxAttempts && size <= MaxBufferSize; attempt++)
            {
                // The buffer is pinned so the native call writes into memory that cannot move. The
                // cast fits because size never goes above MaxBufferSize.
                var buffer = GC.AllocateArray<byte>(unchecked((int)size), pinned: true);
                try
                {
                    // In-out value: the call receives the buffer's capacity and writes back the
                    // size it needs.
                    var required = size;
                    unsafe
                    {
                        fixed (byte* pointer = buffer)
                        {
                            if (NtAdapterApi.GetConfiguration(handle, pointer, ref required))
                            {
                                // The span is clipped to the smaller of required and size, so
                                // parsing never reads past the buffer.
                                return AdapterConfigurationLayout.Parse(buffer.AsSpan(0, (int)Math.Min(required, size)));
                            }
                        }
                    }

                    var error = Marshal.GetLastPInvokeError();
                    // A retry happens only on the more-data error with a larger required size.
                    // Retrying with the same size would just fail again.
                    if (error != ErrorMoreData || required <= size)
                    {
                        LogReadFailed(_logger, adapterName, error);
                        return null;
                    }

                    size = required;
                }
                finally
                {
                    // The parse result is computed before this runs, so every buffer is cleared on
                    // every exit, including the successful return.
                    CryptographicOperations.ZeroMemory(buffer);
                }
            }

            return null;
        }
        finally
        {
            NtAdapterApi.CloseAdapter(handle);
        }
    }

    [LoggerMessage(Level = LogLevel.Error, Message = "The adapter library is missing next to the service executable.")]
    private static partial void LogLibraryMissing(ILogger logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Reading the configuration of adapter {AdapterName} failed with Win32 error {Error}.")]
    private static partial void LogReadFailed(ILogger logger, string adapterName, int error);
}
