/*
 * Turns a byte array into a frozen BitmapSource in two passes. Decode picks a WPF decoder from the
 * leading bytes. A first decode without caching reads the first frame's size and pixel format, and
 * FitsInMemory checks them before a second decode loads the pixels. Frames wider than MaxWidth are
 * scaled down. Input that is not a byte array, an empty array, an unrecognised signature, an
 * oversized image or one of the caught exceptions gives null.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GalbeRa.Backup.App.Controls;

/// <summary>
/// Bytes d'une image -> BitmapSource pour Image.Source. Les octets sont lus en mémoire.
/// Les images trop grandes pour la mémoire sont rejetées, et celles plus larges que
/// MaxWidth sont réduites.
/// </summary>
public sealed class ImageBytesConverter : IValueConverter
{
    public const int MaxWidth = 1600;
    public const long MaxPixels = 200_000_000L;
    public const long MaxDecodedBytes = 64L * 1024 * 1024;

    /// <summary>
    /// Long arithmetic keeps width times height from overflowing int; 50000 × 50000 exceeds
    /// int.MaxValue. Formats under 32 bits per pixel are costed at 32. For example, 4000 × 3000 at
    /// 24 bpp costs 48,000,000 bytes and fits, but 5000 × 4000 costs 80,000,000 bytes, above the
    /// 67,108,864 limit.
    /// </summary>
    public static bool FitsInMemory(int width, int height, int bitsPerPixel) =>
        width > 0 && height > 0 && bitsPerPixel > 0
        && (long)width * height <= MaxPixels
        && (long)width * height * Math.Max(bitsPerPixel, 32) / 8 <= MaxDecodedBytes;

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not byte[] bytes || bytes.Length == 0)
            return null;

        try
        {
            using var header = new MemoryStream(bytes, writable: false);
            // With BitmapCacheOption.None, the probe is used here only to read the first frame's
            // dimensions and format.
            var probe = Decode(bytes, header, BitmapCacheOption.None);
            if (probe is null)
                return null;
            var frame = probe.Frames[0];
            var pixelFormat = frame.Format;
            if (!FitsInMemory(frame.PixelWidth, frame.PixelHeight, pixelFormat.BitsPerPixel))
                return null;

            // The full decode gets its own stream starting at position zero. OnLoad loads the
            // pixels while that stream is still open, before the using disposes it.
            using var stream = new MemoryStream(bytes, writable: false);
            var decoded = Decode(bytes, stream, BitmapCacheOption.OnLoad).Frames[0];
            BitmapSource image = decoded;
            if (decoded.PixelWidth > MaxWidth)
            {
                // A uniform scale keeps the aspect ratio: a 3200-pixel-wide frame gets 0.5 and
                // ends up 1600 wide.
                var scale = MaxWidth / (double)decoded.PixelWidth;
                image = new TransformedBitmap(decoded, new ScaleTransform(scale, scale));
            }
            // Freezing makes the bitmap immutable, so threads other than the one that created it
            // can use it.
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException
                                        or InvalidOperationException or OverflowException
                                        or COMException)
        {
            // Only the listed exception types become null; any other exception still propagates
            // out of Convert.
            return null;
        }
    }

    /// <summary>Décode selon la signature (magic bytes) des octets — PNG, JPEG, GIF, BMP,
    /// TIFF, ICO ; null pour tout autre format.</summary>
    private static BitmapDecoder? Decode(ReadOnlySpan<byte> bytes, Stream stream, BitmapCacheOption cache)
    {
        // PreservePixelFormat keeps the frame's stored format, which Convert passes to
        // FitsInMemory as its bits-per-pixel figure.
        const BitmapCreateOptions options = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile;
        if (bytes.StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }))
            return new PngBitmapDecoder(stream, options, cache);
        if (bytes.StartsWith(new byte[] { 0xFF, 0xD8, 0xFF }))
            return new JpegBitmapDecoder(stream, options, cache);
        if (bytes.StartsWith("GIF87a"u8) || bytes.StartsWith("GIF89a"u8))
            return new GifBitmapDecoder(stream, options, cache);
        if (bytes.StartsWith("BM"u8))
            return new BmpBitmapDecoder(stream, options, cache);
        if (bytes.StartsWith(new byte[] { 0x49, 0x49, 0x2A, 0x00 })
            || bytes.StartsWith(new byte[] { 0x4D, 0x4D, 0x00, 0x2A }))
            return new TiffBitmapDecoder(stream, options, cache);
        if (bytes.StartsWith(new byte[] { 0x00, 0x00, 0x01, 0x00 }))
            return new IconBitmapDecoder(stream, options, cache);
        return null;
    }

    /// <summary>Les octets sont-ils dans un format décodable par ce convertisseur ? Les mêmes
    /// ensembles de magic bytes que Decode ci-dessus.</summary>
    public static bool IsKnownImage(ReadOnlySpan<byte> bytes) =>
        bytes.StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })
        || bytes.StartsWith(new byte[] { 0xFF, 0xD8, 0xFF })
        || bytes.StartsWith("GIF87a"u8)
        || bytes.StartsWith("GIF89a"u8)
        || bytes.StartsWith("BM"u8)
        || bytes.StartsWith(new byte[] { 0x49, 0x49, 0x2A, 0x00 })
        || bytes.StartsWith(new byte[] { 0x4D, 0x4D, 0x00, 0x2A })
        || bytes.StartsWith(new byte[] { 0x00, 0x00, 0x01, 0x00 });

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
