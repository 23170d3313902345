using System.Windows;
using System.Windows.Controls;

namespace GameLauncher.Ui;

/// <summary>
/// Rangée dont les enfants reçoivent une zone <b>bornée</b> au viewport : la somme des zones ne dépasse
/// jamais la largeur disponible. Quand la place suffit, le surplus est partagé à parts égales ; quand elle
/// manque, chaque enfant reçoit une part proportionnelle à sa largeur naturelle.
/// </summary>
public sealed class RangeeSouple : Panel
{
    /// <summary>
    /// Ecart feeds the measured width, so a change has to re-measure.
    /// </summary>
    public static readonly DependencyProperty EcartProperty = DependencyProperty.Register(
        nameof(Ecart), typeof(double), typeof(RangeeSouple),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// Écart entre enfants.
    /// </summary>
    public double Ecart
    {
        get => (double)GetValue(EcartProperty);
        set => SetValue(EcartProperty, value);
    }

    protected override Size MeasureOverride(Size disponible)
    {
        double hauteurMax = 0, largeurTotale = 0;
        foreach (UIElement enfant in InternalChildren)
        {
            // Largeur infinie : mesure naturelle. Le partage se fait a l'arrange.
            enfant.Measure(new Size(double.PositiveInfinity, disponible.Height));
            largeurTotale += enfant.DesiredSize.Width;
            hauteurMax = Math.Max(hauteurMax, enfant.DesiredSize.Height);
        }
        // There are n-1 gaps. An empty panel gets none.
        largeurTotale += Ecart * Math.Max(0, InternalChildren.Count - 1);

        // Infini : largeur naturelle complete. Reel : largeur du viewport.
        double largeurCalculee = double.IsInfinity(disponible.Width) ? largeurTotale : disponible.Width;
        return new Size(largeurCalculee, hauteurMax);
    }

    protected override Size ArrangeOverride(Size finale)
    {
        List<UIElement> enfants = [.. InternalChildren.Cast<UIElement>()];
        // Without children there is nothing to share. Returning here also avoids dividing by a
        // zero count.
        if (enfants.Count == 0)
        {
            return finale;
        }
        List<double> largeursNaturelles = [.. enfants.Select(e => e.DesiredSize.Width)];
        // This goes negative when the gaps alone exceed the width. Every zone is then negative and
        // drawn at 0.
        double largeurUtile = finale.Width - Ecart * (enfants.Count - 1);
        double sommeNaturelle = largeursNaturelles.Sum();

        double curseur = 0;
        // Example with Ecart 0 and naturals 100 and 50. At width 300 the surplus of 150 is split
        // 75 each, giving 175 and 125. At width 90 the split is pro rata, giving 60 and 30. If
        // every natural width is 0, the shares are equal.
        for (int i = 0; i < enfants.Count; i++)
        {
            // Cas large : zone = largeur naturelle + part egale du surplus.
            // Cas etroit (naturel > viewport) : zone = part pro rata du viewport.
            double largeurZone = sommeNaturelle <= 0
                ? largeurUtile / enfants.Count
                : largeurUtile >= sommeNaturelle
                    ? largeursNaturelles[i] + (largeurUtile - sommeNaturelle) / enfants.Count
                    : largeursNaturelles[i] * largeurUtile / sommeNaturelle;

            // Une zone negative est ramenee a 0 : Arrange refuse une largeur negative.
            enfants[i].Arrange(new Rect(curseur, 0, Math.Max(0, largeurZone), finale.Height));
            curseur += largeurZone + Ecart;
        }

        return finale;
    }
}
