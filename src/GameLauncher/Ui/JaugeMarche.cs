using System.Windows;
using System.Windows.Media;

namespace GameLauncher.Ui;

/// <summary>
/// Jauge horizontale d'état de marche : capsule de fond pleine largeur + remplissage de fraction <see cref="Part"/>.
/// </summary>
public sealed class JaugeMarche : FrameworkElement
{
    private double _part;

    /// <summary>Fraction 0..1 du remplissage ; clampée en entrée + InvalidateVisual.</summary>
    public double Part
    {
        get => _part;
        set
        {
            // Clamping here means OnRender never sees a fraction outside 0..1. For example, 1.5 is
            // stored as 1, so the fill never overhangs the background.
            _part = Math.Clamp(value, 0, 1);
            // Part is a plain property, so the redraw has to be requested by hand.
            InvalidateVisual();
        }
    }

    /// <summary>Largeur minimale du remplissage. Évite un remplissage invisible à 0%.</summary>
    public double MinLargeur { get; set; }

    public Brush Fond { get; set; } = Brushes.Transparent;
    public Brush Remplissage { get; set; } = EncresGraphique.Accent;

    protected override void OnRender(DrawingContext dc)
    {
        double hauteur = ActualHeight;
        double cornerRadius = hauteur / 2;

        // Fond : pleine largeur. Rayon = moitié hauteur = capsule parfaite.
        dc.DrawRoundedRectangle(Fond, null, new Rect(0, 0, ActualWidth, hauteur), cornerRadius, cornerRadius);

        // The background is already drawn, so returning here leaves an empty capsule.
        if (_part <= 0 && MinLargeur <= 0)
        {
            return;
        }

        // Remplissage : Part de la largeur, au moins MinLargeur, jamais plus que la largeur.
        double fillWidth = Math.Min(ActualWidth, Math.Max(MinLargeur, _part * ActualWidth));
        // Example: width 200, Part 0.3 and MinLargeur 20 give 60. MinLargeur 300 gives 200.
        dc.DrawRoundedRectangle(Remplissage, null, new Rect(0, 0, fillWidth, hauteur), cornerRadius, cornerRadius);
    }
}
