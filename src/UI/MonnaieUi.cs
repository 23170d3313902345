/*
 * Builds a coin visual for a given amount. Amounts found in Prets get their own pre-rendered pack
 * image. Any other amount gets a Grid that stacks a generic coin image over the formatted number.
 * Each call returns a new element of taille by taille.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>
/// Pièce de monnaie. Les montants pré-rendus sont affichés depuis l'image
/// Ui/Assets/Streamer/monnaie-{montant}.png ; tout autre montant est dessiné
/// en code (disque + montant en surimpression).
/// </summary>
internal static class PieceMonnaie
{
    // Pré-rendus disponibles : 100…1500 par pas de 50, puis quelques montants ronds jusqu'à 10 000.
    private static readonly int[] Prets =
    [
        .. Enumerable.Range(2, 29).Select(n => n * 50),
        2000, 2500, 3000, 3500, 4000, 4500, 5000, 6000, 7000, 7500, 8000, 9000, 10000,
    ];

    /// <summary>Pièce affichant le montant donné.</summary>
    public static FrameworkElement Creer(int montant, double taille)
    {
        // Only exact matches count, so 175 or 12000 fall through to the drawn coin.
        if (Prets.Contains(montant))
        {
            var img = new Image {
                Source = new BitmapImage(new Uri(
                    $"pack://application:,,,/Ui/Assets/Streamer/monnaie-{montant}.png",
                    UriKind.Absolute)),
                Width = taille, Height = taille,
            };
            // Smooths the resampling when the bitmap is stretched to taille.
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            return img;
        }
        // The disc fills the top 80% while the text is anchored to the bottom, so the number
        // overlaps the lower rim: with taille 100 the disc is 80×80 inside a 100×100 grid.
        var g = new Grid { Width = taille, Height = taille };
        var disque = new Image {
            Source = new BitmapImage(new Uri(
                "pack://application:,,,/Ui/Assets/monnaie-grand.png", UriKind.Absolute)),
            Width = taille * 0.8, Height = taille * 0.8,
            VerticalAlignment = VerticalAlignment.Top,
        };
        RenderOptions.SetBitmapScalingMode(disque, BitmapScalingMode.HighQuality);
        g.Children.Add(disque);
        var grad = new LinearGradientBrush {
            StartPoint = new Point(0, 0), EndPoint = new Point(0, 1),
            GradientStops = {
                new GradientStop(Color.FromRgb(255, 252, 215), 0),
                new GradientStop(Color.FromRgb(255, 214, 64), 0.42),
                new GradientStop(Color.FromRgb(214, 116, 0), 1),
            },
        };
        // A frozen brush is immutable, which lets WPF skip change tracking for it.
        grad.Freeze();
        // The font shrinks from 0.32 to 0.26 of taille at 1000 and above, so taille 60 gives 19.2
        // versus 15.6.
        var t = new TextBlock {
            Text = Formats.Nombre(montant),
            FontSize = taille * (montant < 1000 ? 0.32 : 0.26),
            FontWeight = FontWeights.Black,
            Foreground = grad,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            TextWrapping = TextWrapping.NoWrap,
            Effect = new System.Windows.Media.Effects.DropShadowEffect {
                Color = Color.FromRgb(31, 20, 5), BlurRadius = taille * 0.12,
                ShadowDepth = 0, Opacity = 1,
            },
        };
        // A dynamic resource reference picks up the font again if "FontTitre" is replaced at run
        // time.
        t.SetResourceReference(TextBlock.FontFamilyProperty, "FontTitre");
        g.Children.Add(t);
        return g;
    }
}
