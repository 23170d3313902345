using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace GameLauncher.Ui;

/// <summary>
/// Le graphique du marché, jour par jour : barres, aire ou bandes de prix (avec la demande du soir),
/// volumes en option sous le tracé. Tous les libellés, chiffres compris, sont dessinés par ce seul
/// élément. Un jour se lit au survol, au clic ou au clavier.
/// </summary>
public sealed class GraphiqueMarche : FrameworkElement
{
    public GraphiqueMarche()
    {
        Focusable = true;
        FocusVisualStyle = null;
        Cursor = Cursors.Arrow;
        ClipToBounds = false;   // un libellé peut dépasser du tracé
    }

    private const double MargeGauche = 66, MargeDroite = 6;
    private const double Haut = 9;

    private SerieDuGraphique? _serie;
    private double _largeur, _pas, _yBas;       // de la disposition courante, pour l'interaction
    private int _survol = -1;
    private Func<double, double> _y = _ => 0;   // l'échelle verticale du dernier rendu

    /// <summary>Le jour sous le pointeur a changé. <c>-1</c> : rien.</summary>
    public event Action<int>? SurvolChange;

    public SerieDuGraphique? Serie
    {
        get => _serie;
        // Changer de série remet aussi le survol à rien : l'indice ne désigne plus le même jour.
        set { _serie = value; _survol = -1; InvalidateVisual(); }
    }

    /// <summary>Le jour sous le pointeur (ou au clavier) — <c>-1</c> : rien.</summary>
    public int Survol => _survol;

    /// <summary>Le point du jour (sommet de la barre, de l'aire ou de la bande de prix) dans ce graphique ;
    /// hors série : le plancher.</summary>
    public Point AccrocheDuJour(int indice)
    {
        var x = MargeGauche + (indice + 0.5) * _pas;
        // An index outside the series, or no series at all, still gets the day's x, placed on the
        // floor.
        if (_serie is not { } s || indice < 0 || indice >= s.Jours)
            return new Point(x, _yBas);
        var y = _yBas;
        var enPrix = s.Forme == FormeDeCourbe.Prix;
        var p = enPrix ? s.Prix[indice] : null;
        var d = enPrix ? s.Demandes[indice] : null;
        if (enPrix)
        {
            // A smaller y is higher on screen, so this keeps the higher of the day's top price and
            // its evening demand.
            if (p != null) y = Math.Min(y, _y(p.Max));
            if (d != null) y = Math.Min(y, _y(d.Min));
        }
        else if (s.Valeurs[indice] is { } v) y = Math.Min(y, _y(v));
        return new Point(x, y);
    }

    #region Le survol d'un jour

    /// <summary>Le jour sous le pointeur — <em>borné à la série</em>.</summary>
    public void MontrerLeJour(int indice)
    {
        var n = _serie?.Jours ?? 0;
        // A negative index or an empty series means no day. Too large an index settles on the last
        // day.
        var refait = indice < 0 || n == 0 ? -1 : Math.Min(n - 1, indice);
        // An unchanged day neither redraws nor raises SurvolChange.
        if (refait == _survol) return;
        _survol = refait;
        InvalidateVisual();
        SurvolChange?.Invoke(_survol);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        MontrerLeJour(IndiceSous(e.GetPosition(this).X));
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        if (!IsKeyboardFocused) MontrerLeJour(-1);   // le survol de la souris ne défait pas le choix au clavier
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        Focus();     // le choix se poursuit au clavier
        MontrerLeJour(IndiceSous(e.GetPosition(this).X));
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        // le repère persiste avec le choix : seul un curseur hors du graphique le défait
        if (!IsMouseOver) MontrerLeJour(-1);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // With no days, the keys are left unhandled.
        if (_serie is not { } s || s.Jours == 0) return;
        switch (e.Key)
        {
            case Key.Left or Key.Right:
                e.Handled = true;
                var versLaDroite = e.Key == Key.Right;
                // With no day chosen, the start sits just outside the series, so Right lands on
                // the first day and Left on the last.
                var depart = _survol < 0 ? (versLaDroite ? -1 : s.Jours) : _survol;
                MontrerLeJour(Math.Clamp(depart + (versLaDroite ? 1 : -1), 0, s.Jours - 1));
                break;
            case Key.Escape when _survol >= 0:   // Échap : le repère se défait
                e.Handled = true;
                MontrerLeJour(-1);
                break;
        }
    }

    /// <summary>L'indice du jour sous l'abscisse d'un curseur — <c>-1</c> hors tracé.</summary>
    private int IndiceSous(double x) =>
        _serie is not { } s || s.Jours == 0 || _pas <= 0 || x < MargeGauche - 8 || x > _largeur - MargeDroite + 4
            ? -1
            : Math.Clamp((int)Math.Floor((x - MargeGauche) / _pas), 0, s.Jours - 1);
    #endregion
    #region Le rendu

    protected override void OnRender(DrawingContext dc)
    {
        // Filling the whole area, even transparently, makes every point hit-testable. Without it,
        // mouse moves would only arrive over drawn shapes.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight)); // zone de saisie du survol
        // Returning here leaves the stored layout as it was. IndiceSous still gives -1 because it
        // checks Jours itself.
        if (_serie is not { Jours: > 0 } s) return;
        var dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var police = new Typeface(PoliceDuLauncher(), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        var policeForte = new Typeface(PoliceDuLauncher(), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

        // The drawing never shrinks below 320 by 180. In a smaller element it spills past the
        // bounds, which ClipToBounds leaves visible.
        var largeur = Math.Max(320, ActualWidth);
        var hauteur = Math.Max(180, ActualHeight);
        var jours = s.Jours;
        var ligneDates = hauteur - 3;   // la ligne de base des dates
        var vBas = hauteur - 22;
        var avecVolumes = s.Volumes is not null;
        // With a height of 180 and volumes: vBas is 158, vHaut 112 and yBas 84. Without volumes
        // the plot floor is 158.
        var vHaut = avecVolumes ? vBas - 46 : vBas;            // l'assiette des volumes, sous le tracé
        var yBas = avecVolumes ? vHaut - 28 : vBas;            // le zéro du tracé remonte au-dessus des volumes
        var pas = (largeur - MargeGauche - MargeDroite) / jours;
        // AccrocheDuJour and IndiceSous read these, so they follow the last render. Before any
        // render _pas is 0, and the cursor maps to no day.
        _largeur = largeur; _pas = pas; _yBas = yBas;          // pour le survol

        double x(int i) => MargeGauche + (i + 0.5) * pas;
        double plancher(double _) => yBas;
        FormattedText Texte(string texte, double taille, Brush encre, bool bold = false) =>
            new(texte, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                bold ? policeForte : police, taille, encre, dip);
        void Graduer(string texte, double yy, double taille = 11)
        {
            var t = Texte(texte, taille, EncresGraphique.Muted);
            dc.DrawText(t, new Point(MargeGauche - 10 - t.Width, yy + 0.35 * taille - t.Baseline));
        }
        void Trait(Pen trait, double x1, double y1, double x2, double y2) => dc.DrawLine(trait, new Point(x1, y1), new Point(x2, y2));

        // With no positive maximum, every value falls on the floor.
        Func<double, double> y = plancher;
        if (s.Max > 0)
        {
            var echelle = Echelle(s.Max, s.Entier);
            // 0 maps to the floor and the rounded top of the scale maps to Haut, so every value up
            // to s.Max stays inside the plot.
            double gradue(double v) => yBas - v / echelle.Max * (yBas - Haut);
            y = gradue;
            for (var i = 1; i <= echelle.Compte; i++)
            {
                var niveau = i * echelle.Pas;
                var yy = Net(y(niveau));
                Trait(EncresGraphique.Grille, MargeGauche, yy, largeur - MargeDroite, yy);
                Graduer(s.Nombre(niveau), yy);
            }
            // le plancher, là où la valeur vaut 0
            Graduer(s.Nombre(0), Net(yBas));
        }
        // Kept for AccrocheDuJour, so the anchor uses the same scale as what is on screen.
        _y = y;

        // les jours masqués — sous tout, de la hauteur du tracé
        for (var i = 0; i < jours && i < s.Masques.Length; i++)
            if (s.Masques[i])
                dc.DrawRoundedRectangle(EncresGraphique.Masque, null,
                    new Rect(MargeGauche + i * pas + 1, Haut - 2, Math.Max(2, pas - 2), yBas - Haut + 2), 3, 3);
        // Drawn after the masks so the baseline stays above them.
        Trait(EncresGraphique.Base, MargeGauche, Net(yBas), largeur - MargeDroite, Net(yBas));

        var points = new List<(Point P, bool Survole, bool Toujours)>();

        FormattedText? labSurv = null;
        Point posLabSurv = default;
        if (s.Max <= 0)
        {
            var vide = Texte(s.TexteVide, 12.5, EncresGraphique.Muted);
            dc.DrawText(vide, new Point(
                MargeGauche + (largeur - MargeGauche - MargeDroite) / 2 - vide.Width / 2,
                (Haut + yBas) / 2 + 0.35 * 12.5 - vide.Baseline));
        }
        else switch (s.Forme)
        {
            case FormeDeCourbe.Colonnes:
                {
                    var larg = Math.Min(24, Math.Max(4, pas * 0.6));
                    for (var i = 0; i < jours; i++)
                    {
                        // Empty or non-positive days draw no column.
                        if (s.Valeurs[i] is not { } valeur || valeur <= 0) continue;
                        dc.DrawGeometry(i == _survol ? EncresGraphique.AccentLight : EncresGraphique.Accent, null,
                            Barre(x(i) - larg / 2, larg, yBas, yBas - y(valeur)));
                    }
                }
                break;
            case FormeDeCourbe.Aire:
                {
                    var suite = new List<Point>();
                    // l'aire d'une suite de jours consécutifs : rupture sur un jour vide
                    void fermer()
                    {
                        // A run of one point is not filled here. It is drawn as an isolated dot
                        // further down.
                        if (suite.Count > 1)
                        {
                            var aireGeo = new StreamGeometry();
                            using (var ctx = aireGeo.Open())
                            {
                                ctx.BeginFigure(new Point(suite[0].X, yBas), true, true);
                                ctx.PolyLineTo([.. suite, new Point(suite[^1].X, yBas)], false, true);
                            }
                            aireGeo.Freeze();
                            dc.DrawGeometry(EncresGraphique.Aire, null, aireGeo);
                            dc.DrawGeometry(null, EncresGraphique.Ligne, LigneBrisee(suite));
                        }
                        suite.Clear();
                    }
                    for (var i = 0; i < jours; i++)
                    {
                        if (s.Valeurs[i] is { } v) { suite.Add(new Point(x(i), y(v))); }
                        else fermer();
                    }
                    fermer();
                    // This is -1 when every day is empty, and the label below is then skipped.
                    int derniere = jours - 1; while (derniere >= 0 && s.Valeurs[derniere] == null) derniere--;   // le dernier point
                    for (var i = 0; i < jours; i++)
                        if (s.Valeurs[i] is { } v)
                        {
                            // A day with no filled neighbour draws no line or area, so its dot is
                            // always shown.
                            var isole = (i == 0 || s.Valeurs[i - 1] == null) && (i == jours - 1 || s.Valeurs[i + 1] == null);
                            points.Add((new Point(x(i), y(v)), i == _survol, i == derniere || isole));
                        }
                    // le niveau du dernier point, nommé en passant
                    if (derniere >= 0 && s.Valeurs[derniere] is { } fraiche)
                    {
                        var yFraiche = y(fraiche);
                        // The label sits 11 above the point unless that would bring it within 6 of
                        // the top margin. Otherwise it goes 19 below.
                        var bien = yFraiche - 12 > Haut + 6;
                        labSurv = Texte(s.Nombre(fraiche), 11.5, EncresGraphique.Strong, bold: true);
                        // Right-aligned 8 to the left of the last point, so it does not cover the
                        // dot.
                        posLabSurv = new Point(x(derniere) - 8 - labSurv.Width, (bien ? yFraiche - 11 : yFraiche + 19) - labSurv.Baseline);
                    }
                }
                break;
            default:   // le prix
                {
                    // la bande du jour, du plus bas au plus haut
                    var largJ = Math.Min(20, Math.Max(5, pas * 0.46));
                    for (var i = 0; i < jours; i++)
                    {
                        // A day whose Max equals its Min draws no band, but its median is still
                        // plotted.
                        if (s.Prix[i] is { } j && j.Max > j.Min)
                            dc.DrawRoundedRectangle(i == _survol ? EncresGraphique.BandeActive : EncresGraphique.Bande, null,
                                new Rect(x(i) - largJ / 2, y(j.Max), largJ, Math.Max(2, y(j.Min) - y(j.Max))),
                                Math.Min(4, largJ / 2), Math.Min(4, largJ / 2));
                    }
                    // la demande du soir : un palier par jour
                    {
                        var geom = new StreamGeometry();
                        var posee = false;
                        using (var ctx = geom.Open())
                        {
                            // -2 never equals i - 1, so the first day with a demand opens a
                            // figure. Consecutive days are joined by a vertical step at their
                            // shared edge, and a gap starts a new figure.
                            int prev = -2;
                            for (var i = 0; i < jours; i++)
                                if (s.Demandes[i] is { } d)
                                {
                                    var gauche = MargeGauche + i * pas;
                                    var yy = y(d.Min);
                                    if (prev == i - 1) ctx.LineTo(new Point(gauche, yy), true, false);
                                    else ctx.BeginFigure(new Point(gauche, yy), false, false);
                                    ctx.LineTo(new Point(gauche + pas, yy), true, false);
                                    prev = i;
                                    posee = true;
                                }
                        }
                        geom.Freeze();
                        if (posee) dc.DrawGeometry(null, EncresGraphique.Demande, geom);
                    }
                    // la médiane du jour, reliée
                    var med = new List<Point>();
                    for (var i = 0; i < jours; i++)
                    {
                        if (s.Prix[i] is not { } j) continue;
                        var p = new Point(x(i), y(j.Mediane));
                        med.Add(p);
                        // In the price form every median is dotted, not only the last.
                        points.Add((p, i == _survol, true));
                    }
                    if (med.Count > 1) dc.DrawGeometry(null, EncresGraphique.Ligne, LigneBrisee(med));
                }
                break;
        }

        // les volumes : une échelle propre, sous le tracé
        if (s.Volumes is { } vol)
        {
            // Floored at 1 so the scale stays positive when every volume is zero or the array is
            // empty.
            var echelleVolume = Echelle(Math.Max(1, vol.DefaultIfEmpty(0).Max()), entier: true);
            double yVolume(double v) => vBas - v / echelleVolume.Max * (vBas - vHaut);
            Trait(EncresGraphique.Grille, MargeGauche, Net(vHaut), largeur - MargeDroite, Net(vHaut));
            Graduer(s.Nombre(echelleVolume.Max), Net(vHaut));
            Graduer(s.LibelleVolume, vHaut + 15, 10.5);   // le nom de la grandeur
            Trait(EncresGraphique.Base, MargeGauche, Net(vBas), largeur - MargeDroite, Net(vBas));
            var larg = Math.Min(16, Math.Max(3, pas * 0.46));
            // A volume array shorter than the series leaves the last days without a bar.
            for (var i = 0; i < jours && i < vol.Length; i++)
            {
                if (vol[i] <= 0) continue;
                dc.DrawGeometry(i == _survol ? EncresGraphique.VolumeActif : EncresGraphique.Volume, null,
                    Barre(x(i) - larg / 2, larg, vBas, Math.Max(2, vBas - yVolume(vol[i]))));
            }
        }

        int pasEtiquettes = jours <= 8 ? 1 : jours <= 16 ? 2 : 3;
        // Counting back from the last day keeps that day always labelled. For example, 20 days
        // with a step of 3 label days 19, 16, … 1.
        for (var i = jours - 1; i >= 0; i -= pasEtiquettes)
        {
            var tX = Net(x(i));
            Trait(EncresGraphique.Grille, tX, vBas, tX, vBas + 4);
            var lab = Texte(s.Dates[i], 11, EncresGraphique.Muted);
            var labX = x(i) - lab.Width / 2;
            if (x(i) + lab.Width / 2 > largeur - MargeDroite) labX = largeur - MargeDroite - lab.Width;   // le dernier jour ne déborde pas
            else if (labX < MargeGauche) labX = MargeGauche;
            dc.DrawText(lab, new Point(labX, ligneDates - lab.Baseline));
        }

        // le repère vertical du jour choisi (ou survolé)
        if (_survol >= 0 && _survol < jours)
        {
            var cx = x(_survol);
            Trait(EncresGraphique.Base, cx, 5, cx, vBas);
        }

        // Dots come after the columns, bands, volumes and marker so they sit on top. The
        // last-point label comes after them.
        foreach (var (p, surv, toujours) in points)
            if (toujours || surv)
                dc.DrawEllipse(surv ? EncresGraphique.AccentLight : EncresGraphique.Accent, EncresGraphique.ContourPoint, p, 4, 4);

        if (labSurv is not null) dc.DrawText(labSurv, posLabSurv);
    }

    /// <summary>Une échelle ronde (1, 2, 2,5, 5 ou 10 fois une puissance de dix) d'environ quatre graduations.</summary>
    internal static (double Max, double Pas, int Compte) Echelle(double max, bool entier)
    {
        // max must be above 0, and the callers here ensure it with the s.Max > 0 test or by
        // flooring volumes at 1. The step is the first multiple of e that reaches a quarter of
        // max. The 10 candidate always qualifies, so First never throws. Example: max 37 gives e
        // 1, a step of 10, four ticks and a top of 40.
        var e = Math.Pow(10, Math.Floor(Math.Log10(max / 4)));
        var pas = new[] { 1.0, 2, 2.5, 5, 10 }.Select(k => k * e)
            .First(p => p >= max / 4 - 1e-9);
        // Example with entier: max 1 gives a step of 0.25, rounded up to 1, so one tick and a top
        // of 1. Max 7 gives a step of 2, four ticks and a top of 8.
        if (entier) pas = Math.Max(1, Math.Ceiling(pas));
        var compte = Math.Max(1, (int)Math.Ceiling(max / pas - 1e-9));
        return (compte * pas, pas, compte);
    }

    /// <summary><c>0.5</c> : un trait de 1 px posé sur le demi-pixel, pour qu'il reste net.</summary>
    private static double Net(double v) => Math.Round(v) + 0.5;

    /// <summary>La barre aux <em>coins supérieurs arrondis</em>, ouverte sur son axe. Le rayon est borné à
    /// la demi-largeur et à la hauteur.</summary>
    internal static Geometry Barre(double x, double largeur, double bas, double hauteur)
    {
        // Example: a width of 4 and a height of 1 give a radius of 1. A negative height gives 0.
        var r = Math.Max(0, Math.Min(4, Math.Min(largeur / 2, hauteur)));
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(new Point(x, bas), isFilled: true, isClosed: true);
            ctx.LineTo(new Point(x, bas - hauteur + r), false, false);
            ctx.QuadraticBezierTo(new Point(x, bas - hauteur), new Point(x + r, bas - hauteur), false, false);
            ctx.LineTo(new Point(x + largeur - r, bas - hauteur), false, false);
            ctx.QuadraticBezierTo(new Point(x + largeur, bas - hauteur), new Point(x + largeur, bas - hauteur + r), false, false);
            ctx.LineTo(new Point(x + largeur, bas), false, false);
        }
        g.Freeze();
        return g;
    }

    /// <summary>La ligne polygonale des points.</summary>
    internal static Geometry LigneBrisee(IReadOnlyList<Point> points)
    {
        var geom = new StreamGeometry();
        using (var ctx = geom.Open())
        {
            // Needs at least one point. The callers here pass at least two.
            ctx.BeginFigure(points[0], false, false);
            ctx.PolyLineTo(points.Skip(1).ToList(), true, true);
        }
        geom.Freeze();
        return geom;
    }

    /// <summary>La police de l'application (ressource <c>FontBody</c>), <c>Segoe UI</c> à défaut.</summary>
    internal static FontFamily PoliceDuLauncher() =>
        Application.Current?.TryFindResource("FontBody") as FontFamily ?? new FontFamily("Segoe UI");
    #endregion
}
