using System.Windows;
using System.Windows.Controls;

namespace GameLauncher.Ui;

/// <summary>
/// Rangée qui <b>s'interrompt sur un item qui ne tient pas entier</b> : cet item est <b>coupé net</b> par le
/// bord du champ (rognage au pixel près) et <b>tous les suivants sont masqués</b>. Aucun scroll.
///
/// <see cref="MeasureOverride"/> mesure chaque item au naturel sous une largeur infinie pour connaître sa
/// largeur idéale, et ne conserve que ce qui tient dans le disponible ; une table des largeurs retenues
/// guide ensuite l'arrange. L'item coupé reçoit sa largeur naturelle bornée au reste disponible, d'où le
/// rognage sur le clip du champ.
/// </summary>
public sealed class RangeeCoupee : Panel
{
    /// <summary>
    /// Holds one entry per child, in InternalChildren order. Measure fills it and Arrange reads it.
    /// A 0 entry means the child is hidden.
    /// </summary>
    private readonly List<double> _largeurs = [];

    /// <summary>Écart entre deux items voisins.</summary>
    public double Ecart { get; set; } = 10;

    /// <summary>Largeur restante minimale pour qu'un item soit encore affiché (coupé) plutôt que masqué.</summary>
    public double PlaceMinimum { get; set; } = 28;

    /// <summary>
    /// The clip is what cuts the partial item at the edge. Without it the item would overflow.
    /// </summary>
    public RangeeCoupee() => ClipToBounds = true;

    protected override Size MeasureOverride(Size disponible)
    {
        _largeurs.Clear();
        double occupee = 0, hauteurMax = 0;
        bool coupe = false;

        foreach (UIElement enfant in InternalChildren)
        {
            enfant.Measure(new Size(double.PositiveInfinity, disponible.Height));

            double naturelle = enfant.DesiredSize.Width;
            hauteurMax = Math.Max(hauteurMax, enfant.DesiredSize.Height);

            double reste = disponible.Width - occupee;

            // Taking the smaller of the two lets an item narrower than PlaceMinimum show if it
            // fits whole. With PlaceMinimum 28 and 20 left, a 15-wide item is shown and a 40-wide
            // item is hidden.
            if (coupe || reste < Math.Min(PlaceMinimum, naturelle))
            {
                // Déjà coupé, ou plus assez de place : masqué.
                coupe = true;
                _largeurs.Add(0);
                continue;
            }

            // Re-measuring at the remaining width makes DesiredSize match the width Arrange will
            // give it.
            if (naturelle > reste)
            {
                // Le premier item qui ne tient pas entier : il prend place jusqu'au bord et le rognage le coupe net. Tout ce qui suit est masqué.
                enfant.Measure(new Size(reste, disponible.Height));
                coupe = true;
            }

            double largeur = Math.Min(naturelle, reste);
            _largeurs.Add(largeur);
            // A zero-width item takes no gap.
            if (largeur > 0)
                occupee += largeur + Ecart;
        }

        // Removes the trailing gap. On an empty panel the result is 0 rather than -Ecart.
        double largeurTotale = Math.Max(0, occupee - Ecart);
        return new Size(double.IsInfinity(disponible.Width) ? largeurTotale : Math.Min(largeurTotale, disponible.Width), hauteurMax);
    }

    protected override Size ArrangeOverride(Size finale)
    {
        double curseur = 0;
        int i = 0;

        foreach (UIElement enfant in InternalChildren)
        {
            // Any child without an entry in the table is hidden.
            double largeur = i < _largeurs.Count ? _largeurs[i] : 0;
            i++;

            if (largeur <= 0)
            {
                // Every child must still be arranged. The empty rect keeps hidden ones out of
                // view.
                enfant.Arrange(new Rect(0, 0, 0, 0));
                continue;
            }

            enfant.Arrange(new Rect(curseur, 0, largeur, finale.Height));
            curseur += largeur + Ecart;
        }

        return finale;
    }
}
