using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>
/// Prépare le logo du streamer avant l'envoi : une image PNG ou JPEG, ramenée à une taille raisonnable et
/// réencodée dans son format. Ne touche à aucun élément de l'interface : se lance hors du fil de l'interface.
/// </summary>
internal static class LogoDuStreamer
{
    /// <summary>Le plus grand côté gardé, en pixels ; une image plus petite n'est pas agrandie.</summary>
    private const int CoteMax = 512;

    /// <summary>Les octets prêts à l'envoi et leur type ; null si ce n'est pas une image PNG ou JPEG lisible.</summary>
    public static (byte[] Donnees, string Type)? Preparer(byte[] octets)
    {
        bool png = octets is [0x89, 0x50, 0x4E, 0x47, ..];
        if (!png && octets is not [0xFF, 0xD8, ..]) return null;
        try
        {
            using var entree = new MemoryStream(octets);
            var decodeur = BitmapDecoder.Create(entree, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            BitmapSource image = decodeur.Frames[0];
            double echelle = Math.Min(1.0, (double)CoteMax / Math.Max(image.PixelWidth, image.PixelHeight));
            if (echelle < 1) image = new TransformedBitmap(image, new ScaleTransform(echelle, echelle));

            BitmapEncoder encodeur = png ? new PngBitmapEncoder() : new JpegBitmapEncoder { QualityLevel = 90 };
            encodeur.Frames.Add(BitmapFrame.Create(image));
            using var sortie = new MemoryStream();
            encodeur.Save(sortie);
            return (sortie.ToArray(), png ? "image/png" : "image/jpeg");
        }
        catch (Exception ex)
        {
            Log.Warn("Logo du streamer illisible : " + ex.Message);
            return null;
        }
    }
}
