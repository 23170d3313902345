using System.Windows;
using System.Windows.Media;

namespace GameLauncher.Ui;

/// <summary>La mini-courbe d'aperçu des jours, sur le jeu commun d'encres <see cref="EncresGraphique"/> :
/// <b>bicolore</b> — les jours avant la dernière semaine, puis la semaine — et le dernier point marqué.</summary>
public sealed class CourbeDeLaSemaine : FrameworkElement
{
    private double?[] _valeurs = [];

    public CourbeDeLaSemaine()
    {
        Width = 72; Height = 18;
        IsHitTestVisible = false;     // décor
    }

    /// <summary>Une valeur par jour. Un null est une case vide : la courbe s'y interrompt, les jours
    /// suivants ne glissent pas.</summary>
    public double?[] Valeurs { get => _valeurs; set { _valeurs = value; InvalidateVisual(); } }

    protected override void OnRender(DrawingContext dc)
    {
        var vs = _valeurs;
        var n = vs.Length;
        if (n == 0) return;
        // Floored at 1, so an all-empty array or values below 1 are scaled against 1 instead of
        // dividing by zero.
        var max = Math.Max(1, vs.Where(v => v is not null).Select(v => v!.Value).DefaultIfEmpty(0).Max());
        // Spreads the days over 69 px, from 1.5 to 70.5. A single day sits at 1.5.
        double X(int i) => 1.5 + i * 69.0 / Math.Max(1, n - 1);
        // A value of 0 lands at 16 and max lands at 2, inside the height of 18.
        double Y(double v) => 16 - v / max * 14;

        void Tracer(int de, int a, Pen trait)
        {
            var suite = new List<Point>();
            void Vider()
            {
                // A lone point has no segment to stroke, so it is shown as a small dot.
                if (suite.Count == 1)
                    dc.DrawEllipse(trait.Brush, null, suite[0], 0.75, 0.75);
                else if (suite.Count > 1)
                    dc.DrawGeometry(null, trait, GraphiqueMarche.LigneBrisee(suite));
                suite.Clear();
            }
            for (var i = de; i <= a; i++)
                if (vs[i] is { } v) suite.Add(new Point(X(i), Y(v)));
                else Vider();
            Vider();
        }
        // Both strokes include index debut, so the grey and green lines meet there. With seven
        // days or fewer, debut is 0 and only the first day is grey, under the green.
        var debut = Math.Max(0, n - 7);
        // avant = le filet gris, la semaine = le filet vert
        Tracer(0, debut, EncresGraphique.MiniAvant);
        Tracer(debut, n - 1, EncresGraphique.MiniSemaine);

        // le dernier point marqué
        var dernier = n - 1;
        while (dernier >= 0 && vs[dernier] is null) dernier--;
        if (dernier >= 0) dc.DrawEllipse(EncresGraphique.Accent, null, new Point(X(dernier), Y(vs[dernier]!.Value)), 2.2, 2.2);
    }
}

/// <summary>
/// La mini-courbe d'aperçu d'une ligne de prix — même esprit que <see cref="CourbeDeLaSemaine"/>, mais sur
/// des points explicites, ni équidistants ni complets.
/// </summary>
public sealed class CourbeDeLigne : FrameworkElement
{
    private IReadOnlyList<(double Position, double Prix)> _points = [];

    public CourbeDeLigne()
    {
        Width = 52; Height = 20;
        IsHitTestVisible = false;     // décor
    }

    /// <summary>Les points : une position de 0 à 1 en largeur, et leur prix.</summary>
    public IReadOnlyList<(double Position, double Prix)> Points
    {
        get => _points;
        set { _points = value; InvalidateVisual(); }
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (_points.Count == 0) return;
        // l'ordonnée : le moins cher en bas
        static double x(double position) => 2 + position * (52.0 - 2 * 2);
        var haut = _points.Max(p => p.Prix); var bas = _points.Min(p => p.Prix);
        // Equal prices sit on the middle line at 10. Otherwise the cheapest is at 17 and the
        // dearest at 3.
        double y(double prix) => haut == bas ? 10 : 17 - (prix - bas) / (haut - bas) * 14;
        var pts = _points.Select(p => new Point(x(p.Position), y(p.Prix))).ToList();
        // un seul point : un simple repère gris
        if (pts.Count == 1) dc.DrawEllipse(EncresGraphique.Muted, null, pts[0], 0.75, 0.75);
        else dc.DrawGeometry(null, EncresGraphique.MiniLigne, GraphiqueMarche.LigneBrisee(pts));
        // This is the last point in list order, not necessarily the rightmost position.
        dc.DrawEllipse(EncresGraphique.Accent, null, pts[^1], 2.5, 2.5);   // le dernier point
    }
}
