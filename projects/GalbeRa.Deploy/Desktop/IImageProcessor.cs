namespace GalbeRa.Deploy.Desktop;

/// <summary>Les images d'un produit : leur examen, l'icône, la capture d'écran.</summary>
public interface IImageProcessor
{
    ImageProbe Probe(byte[] image);

    byte[] ToIcon(byte[] image, int side);

    /// <summary>
    /// maxSide names a bound, unlike the plain side given to ToIcon.
    /// </summary>
    byte[] ToScreenshot(byte[] image, int maxSide);
}
