using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalbeRa.Deploy.Desktop;

namespace GalbeRa.Deploy.UI.Controls;

/// <summary>Traitement des images par WPF.</summary>
public sealed class WpfImageProcessor : IImageProcessor
{
    /// <summary>Plafond imposé par l'API : la capture est retaillée et recompressée avant l'envoi.</summary>
    public const int MaxScreenshotBytes = 5 * 1024 * 1024;

    /// <summary>Format et dimensions de l'image, ou <see langword="null"/> si elle est illisible.</summary>
    public ImageProbe Probe(byte[] image)
    {
        BitmapSource? source = Decode(image);
        return source is null ? null! : new ImageProbe(FormatOf(image), source.PixelWidth, source.PixelHeight);
    }

    /// <summary>Logo reduit en PNG carre.</summary>
    public byte[] ToIcon(byte[] image, int side)
    {
        BitmapSource source = Decode(image) ?? throw new InvalidDataException("Image illisible.");
        int shortest = Math.Min(source.PixelWidth, source.PixelHeight);
        // Rognage au carre central avant la mise a l'echelle.
        var square = new CroppedBitmap(source, new Int32Rect((source.PixelWidth - shortest) / 2, (source.PixelHeight - shortest) / 2, shortest, shortest));
        // The ratio is below 1 for large logos and above 1 for small ones, which are enlarged.
        return Encode(Scale(square, (double)side / shortest), new PngBitmapEncoder());
    }

    /// <summary>Capture retaillée et recompressée ; JPEG de secours si elle dépasse encore le plafond.</summary>
    public byte[] ToScreenshot(byte[] image, int maxSide)
    {
        BitmapSource source = Decode(image) ?? throw new InvalidDataException("Image illisible.");
        // The ratio is capped at 1, so small captures are never enlarged: 3840 x 2160 with maxSide
        // 1920 gives 0.5.
        double ratio = Math.Min(1, (double)maxSide / Math.Max(source.PixelWidth, source.PixelHeight));
        BitmapSource resized = ratio < 1 ? Scale(source, ratio) : source;
        bool jpeg = FormatOf(image) == "JPEG";
        byte[] first = Encode(resized, jpeg ? new JpegBitmapEncoder { QualityLevel = 90 } : new PngBitmapEncoder()); // JPEG déjà avec pertes ; PNG, PNG.
        // A JPEG source is returned after one encoding whatever its size; a PNG over the cap is
        // encoded once more as JPEG.
        return first.Length <= MaxScreenshotBytes || jpeg ? first : Encode(resized, new JpegBitmapEncoder { QualityLevel = 90 });
    }

    /// <summary>Décode l'image et retourne l'aperçu affiché, ou <see langword="null"/> s'il n'est pas affichable.</summary>
    public static BitmapSource? Decode(byte[] image)
    {
        // SVG is refused before decoding, since the WPF decoders read only raster formats.
        if (image is null || image.Length == 0 || FormatOf(image) == "SVG") return null;
        try
        {
            using MemoryStream stream = new(image);
            // OnLoad reads all pixels now, so the stream can be disposed when the method returns.
            BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
            // Un .ico peut contenir plusieurs images : la plus grande est retenue.
            BitmapSource frame = decoder.Frames.OrderByDescending(f => f.PixelWidth * f.PixelHeight).First();
            BitmapSource converted = frame.Format == PixelFormats.Bgra32 || frame.Format == PixelFormats.Bgr32
                ? frame
                : new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
            // Frozen, the bitmap can be used from another thread than the one that decoded it.
            converted.Freeze();
            return converted;
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException
            or InvalidOperationException or OverflowException or System.Runtime.InteropServices.COMException)
        {
            return null; // Image illisible : le code appelant renvoie une absence d'image.
        }
    }

    // Reconnaissance du format par sa signature ; un document commencant par '<' est pris pour du SVG.
    private static string FormatOf(byte[] image)
    {
        ReadOnlySpan<byte> bytes = image;
        // The byte-order mark and leading blanks only matter for the SVG test; the binary
        // signatures are matched from byte 0.
        int start = bytes.StartsWith("\uFEFF"u8) ? 3 : 0;
        while (start < bytes.Length && bytes[start] is 9 or 10 or 13 or 32) start++;
        return bytes switch
        {
            [0x89, (byte)'P', (byte)'N', (byte)'G', ..] => "PNG",
            [0xFF, 0xD8, 0xFF, ..] => "JPEG",
            [0x00, 0x00, 0x01, 0x00, ..] => "ICO",
            [(byte)'B', (byte)'M', ..] => "BMP",
            [(byte)'G', (byte)'I', (byte)'F', ..] => "GIF",
            _ when start < bytes.Length && bytes[start] == (byte)'<' => "SVG",
            _ => "Image",
        };
    }

    private static TransformedBitmap Scale(BitmapSource source, double ratio)
    {
        var scaled = new TransformedBitmap(source, new ScaleTransform(ratio, ratio));
        RenderOptions.SetBitmapScalingMode(scaled, BitmapScalingMode.HighQuality); // Mise à l'echelle de qualite, non simpliste
        scaled.Freeze();
        return scaled;
    }

    private static byte[] Encode(BitmapSource source, BitmapEncoder encoder)
    {
        // An encoder can be saved only once, so every call receives a new one.
        encoder.Frames.Add(BitmapFrame.Create(source));
        using MemoryStream stream = new();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
