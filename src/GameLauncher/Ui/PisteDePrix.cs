using System.Windows;
using System.Windows.Media;

namespace GameLauncher.Ui;

/// <summary>
/// Piste de prix dessinée en 2D.
///
/// OnRender dessine : fond (100%), bande active (<see cref="Debut"/>→100%), pastilles accent aux deux bornes.
/// </summary>
public sealed class PisteDePrix : FrameworkElement
{
    // Encre + pen partagés statiques et gelés.
    private static readonly Brush FondPiste = Geler(255, 35, 44, 78);                      // piste vide encore visible (fond sombre)
    private static readonly Pen Anneau = AnneauDuPanneau();                            // pastille separee de la piste par un anneau couleur du panneau

    public double Debut
    {
        get;
        set;
    }

    public PisteDePrix()
    {
        Height = 10;
        IsHitTestVisible = false;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, cy = ActualHeight / 2, b = Math.Clamp(Debut, 0, 1) * w;
        dc.DrawRoundedRectangle(FondPiste, null, new Rect(0, cy - 3, w, 6), 3, 3);                     // fond pleine piste
        dc.DrawRoundedRectangle(EncresGraphique.BandeActive, null, new Rect(b, cy - 3, Math.Max(0, w - b), 6), 3, 3);  // bande active Debut→fin
        dc.DrawEllipse(EncresGraphique.Accent, Anneau, new Point(b, cy), 5, 5);                              // pastille au debut de la bande
        dc.DrawEllipse(EncresGraphique.Accent, Anneau, new Point(w, cy), 5, 5);                              // pastille fixe 100%
    }

    /// <summary>Fabrique + Freeze une encre statique.</summary>
    private static Brush Geler(byte a, byte r, byte g, byte b)
    {
        var c = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        c.Freeze();
        return c;
    }

    /// <summary>Liseré couleur panneau — détache la pastille de la piste.</summary>
    private static Pen AnneauDuPanneau()
    {
        var p = new Pen(EncresGraphique.Panel, 2);
        p.Freeze();
        return p;
    }
}
