using System.Windows;
using System.Windows.Controls;

namespace GameLauncher.Ui;

/// <summary>
/// Rangée à largeurs naturelles : l'écart entre items se resserre de <see cref="Ecart"/> jusqu'à
/// <see cref="EcartMinimum"/> quand le viewport est étroit, sans mise à l'échelle des items.
///
/// <see cref="MeasureOverride"/> mesure chaque item sous une largeur infinie ; tout le bornage se fait dans
/// <see cref="ArrangeOverride"/>, où chaque item est rogné au bord du viewport.
/// </summary>
public sealed class RangeeSerree : Panel
{
    /// <summary>
    /// Changing Ecart re-measures, because Naturelle depends on it. Changing EcartMinimum does not
    /// trigger a new layout.
    /// </summary>
    public static readonly DependencyProperty EcartProperty = DependencyProperty.Register(
        nameof(Ecart), typeof(double), typeof(RangeeSerree),
        new FrameworkPropertyMetadata(24.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>Écart maximum entre les items.</summary>
    public double Ecart
    {
        get
        {
            return (double)GetValue(EcartProperty);
        }
        set
        {
            SetValue(EcartProperty, value);
        }
    }

    public double EcartMinimum { get; set; } = 12;

    public RangeeSerree()
    {
    }

    protected override Size MeasureOverride(Size disponible)
    {
        // Largeur infinie : toutes les largeurs naturelles en une passe ; le bornage se fait a l'arrange.
        double hMax = 0;
        foreach (UIElement enfant in InternalChildren)
        {
            enfant.Measure(new Size(double.PositiveInfinity, disponible.Height));
            hMax = Math.Max(hMax, enfant.DesiredSize.Height);
        }

        // Under a finite width the panel claims the whole width, and items are trimmed in Arrange.
        return new Size(double.IsInfinity(disponible.Width) ? Naturelle() : disponible.Width, hMax);
    }

    protected override Size ArrangeOverride(Size finale)
    {
        int nEnfants = InternalChildren.Count;
        // Gap example: width 500 with three 140-wide items gives (500-420)/2 = 40, which caps at
        // 24. At width 440 it gives 10, which is raised to 12. Math.Clamp throws if EcartMinimum
        // exceeds Ecart.
        double largeurNaturelle = InternalChildren.Cast<UIElement>().Sum(e => e.DesiredSize.Width);

        // Ecart reparti entre items, borne entre EcartMinimum et Ecart.
        double ecartReparti = nEnfants < 2 ? 0 : Math.Clamp((finale.Width - largeurNaturelle) / (nEnfants - 1), EcartMinimum, Ecart);

        // Largeurs finales rognees au bord du viewport.
        double curseurX = 0;

        foreach (UIElement enfant in InternalChildren)
        {
            // Past the edge the remaining width is negative. It is held at 0, so the item
            // collapses.
            double largeurFinale = Math.Max(0, Math.Min(enfant.DesiredSize.Width, finale.Width - curseurX));
            enfant.Arrange(new Rect(curseurX, 0, largeurFinale, finale.Height));
            // The cursor advances by the natural width, not the trimmed one. Every later item
            // therefore also ends up past the edge.
            curseurX += enfant.DesiredSize.Width + ecartReparti;
        }

        return finale;
    }

    /// <summary>Largeur naturelle des items plus les écarts maximums, pour une mesure sous largeur infinie.</summary>
    private double Naturelle() => InternalChildren.Cast<UIElement>().Sum(e => e.DesiredSize.Width) + Ecart * Math.Max(0, InternalChildren.Count - 1);
}
