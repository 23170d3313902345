using System.Windows;
using System.Windows.Controls;

namespace GameLauncher.Ui;

/// <summary>
/// Range des en-têtes de groupe sans pagination : on mesure les groupes
/// dans l'ordre et, dès qu'ils ne tiennent plus dans la largeur, on les masque.
/// Le premier groupe est toujours affiché (tronqué si besoin), avec une largeur
/// variable par groupe.
/// </summary>
public sealed class LigneDeGroupes : Panel
{
    protected override Size MeasureOverride(Size disponible)
    {
        double larg = 0, haut = 0;
        bool encore = true;
        for (int i = 0; i < InternalChildren.Count; i++)
        {
            var c = InternalChildren[i];
            c.Measure(new Size(double.PositiveInfinity, disponible.Height));
            if (i == 0 && c.DesiredSize.Width > disponible.Width)
                c.Measure(new Size(disponible.Width, disponible.Height));
            if (encore && (i == 0 || larg + c.DesiredSize.Width <= disponible.Width))
            {
                larg += c.DesiredSize.Width;
                haut = Math.Max(haut, c.DesiredSize.Height);
            }
            else
                encore = false;   // les suivants n'entreront jamais sur la rangée
        }
        return new Size(Math.Min(larg, disponible.Width), haut);
    }

    protected override Size ArrangeOverride(Size final)
    {
        double x = 0;
        bool encore = true;
        for (int i = 0; i < InternalChildren.Count; i++)
        {
            var c = InternalChildren[i];
            double w = i == 0 ? Math.Min(c.DesiredSize.Width, final.Width) : c.DesiredSize.Width;
            if (encore && (i == 0 || x + w <= final.Width))
            {
                c.Arrange(new Rect(x, 0, w, final.Height));
                x += w;
            }
            else
            {
                encore = false;
                c.Arrange(new Rect(-100000, 0, c.DesiredSize.Width, final.Height));
            }
        }
        return final;
    }
}
