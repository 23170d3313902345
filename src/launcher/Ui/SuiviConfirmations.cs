/*
 * Shows how far a crypto payment's confirmations have progressed. A ring shows the count drawn as
 * geometry, and a three-step timeline has a partly filled rail. Text lines give an estimated delay
 * and how long ago the last check was. Poser applies an invoice's state, Lu restarts the "checked
 * ago" clock, and a one-second DispatcherTimer calls Tic to refresh that line. Visibility, Loaded
 * and Unloaded events drive Animer, which starts or stops the timer, spinning trail, rail sheen,
 * pulse dot and step halo. The moving effects are skipped when
 * SystemParameters.ClientAreaAnimation is off. _etape, _anime and _texteCompte carry state between
 * these calls.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using GameLauncher.Core;
using Path = System.Windows.Shapes.Path;

namespace GameLauncher.Ui;

/// <summary>
/// L'attente des confirmations d'un paiement crypto : un compte qui monte, une frise
/// qui avance et un petit « vérifié il y a… ».
/// </summary>
public sealed class SuiviConfirmations : UserControl
{
    /// <summary>Vert du succès, le même quel que soit le thème.</summary>
    private static readonly Brush Vert = Gele(new SolidColorBrush(Color.FromRgb(0x3D, 0xD6, 0x8C)));
    /// <summary>Encre foncée du dessin qui remplit le point accompli.</summary>
    private static readonly Brush Encre = Gele(new SolidColorBrush(Color.FromRgb(0x07, 0x12, 0x2E)));
    /// <summary>Au-delà, sans aucune confirmation, le réseau est dit chargé.</summary>
    private static readonly TimeSpan AttenteLongue = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Side of the square ring canvas; the ring's centre (48,48) and the radius derive from it.
    /// </summary>
    private const double Cote = 96;
    /// <summary>
    /// Stroke thickness of the ring and trail; the timeline rail is this minus 2, so 4 units tall.
    /// </summary>
    private const double Epaisseur = 6;
    /// <summary>
    /// Width of each timeline column, so the timeline is 372 wide; also the fill width when every
    /// confirmation is done.
    /// </summary>
    private const double LargeurEtape = 124;
    private const double DiametrePoint = 18;

    private readonly Path _arc;
    private readonly RotateTransform _rotation;
    private readonly Grid _anneau;
    private readonly Path _compte;
    private readonly TextBlock _delai;
    /// <summary>
    /// One slot per timeline step, indexed 0 to 2; _etape indexes _halos, so it must stay in that
    /// range.
    /// </summary>
    private readonly Border[] _points = new Border[3];
    private readonly Ellipse[] _halos = new Ellipse[3];
    private readonly TextBlock[] _libelles = new TextBlock[3];
    /// <summary>
    /// Its width follows the confirmed proportion, from 0 to LargeurEtape, inside the rail's second
    /// segment.
    /// </summary>
    private readonly Border _remplissage = new() { Background = Vert, HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
    private readonly TranslateTransform _reflet = new();
    private readonly TextBlock _normal1;
    private readonly TextBlock _normal2;
    private readonly TextBlock _verifie;
    private readonly Ellipse _pouls;
    /// <summary>
    /// Only runs while the control is animated, refreshing the "checked ago" text each second.
    /// </summary>
    private readonly DispatcherTimer _horloge = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// UTC moment of the last read; it starts at construction until Lu is called.
    /// </summary>
    private DateTime _lu = DateTime.UtcNow;
    /// <summary>
    /// Starts at 1 to match the PoserLesEtapes(1) call in Frise, so that first call sees no change
    /// and starts no halo.
    /// </summary>
    private int _etape = 1;
    private bool _anime;
    /// <summary>
    /// Empty so the first count always gets drawn; afterwards it skips redrawing an unchanged
    /// count.
    /// </summary>
    private string _texteCompte = "";

    public SuiviConfirmations()
    {
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;

        var principal = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };

        _anneau = new Grid { Width = Cote, Height = Cote, HorizontalAlignment = HorizontalAlignment.Center };
        var fond = new Ellipse
        {
            StrokeThickness = Epaisseur,
            Margin = new Thickness(0),
        };
        // A resource reference rather than a lookup, so the track recolours when the theme
        // changes.
        fond.SetResourceReference(Shape.StrokeProperty, "BgActive");
        _anneau.Children.Add(fond);
        _arc = new Path
        {
            Stroke = Vert,
            StrokeThickness = Epaisseur,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            IsHitTestVisible = false,
        };
        _anneau.Children.Add(_arc);
        // Rotates around the ring's centre, so the trail spins in place.
        _rotation = new RotateTransform(0, Cote / 2, Cote / 2);
        var traine = new Grid { Width = Cote, Height = Cote, RenderTransform = _rotation, IsHitTestVisible = false };
        // Three arcs all end at 12 o'clock (-90°) and reach back 120, 76 and 38 degrees. They
        // overlap, so the stroke is brightest near the head and fades toward the tail.
        foreach (var (angle, opacite) in new[] { (120.0, 0.10), (76.0, 0.20), (38.0, 0.50) })
        {
            traine.Children.Add(new Path
            {
                Data = Arc(-90 - angle, -90),
                Stroke = Brushes.White,
                Opacity = opacite,
                StrokeThickness = Epaisseur,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
            });
        }
        _anneau.Children.Add(traine);
        // The white fill is replaced by the theme's TextStrong resource on the next line.
        _compte = new Path { Fill = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _compte.SetResourceReference(Shape.FillProperty, "TextStrong");
        _anneau.Children.Add(_compte);
        principal.Children.Add(_anneau);

        _delai = Texte(13, "TextMuted", new Thickness(0, 12, 0, 0));
        principal.Children.Add(_delai);
        principal.Children.Add(Frise());

        _normal1 = Texte(12.5, "TextMuted", new Thickness(0, 20, 0, 0));
        _normal2 = Texte(12.5, "TextMuted", new Thickness(0, 2, 0, 0));
        principal.Children.Add(_normal1);
        principal.Children.Add(_normal2);

        var ligne = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 14, 0, 0),
        };
        _pouls = new Ellipse { Width = 7, Height = 7, Fill = Vert, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        _verifie = Texte(12, "TextMuted", new Thickness(0));
        _verifie.VerticalAlignment = VerticalAlignment.Center;
        ligne.Children.Add(_pouls);
        ligne.Children.Add(_verifie);
        principal.Children.Add(ligne);
        Content = principal;

        // Tic only rewrites the "checked ago" text, so ticking is cheap.
        _horloge.Tick += (_, _) => Tic();
        // Animations follow visibility, and Animer ignores repeated calls with the same value.
        IsVisibleChanged += (_, _) => Animer(IsVisible);
        Unloaded += (_, _) => Animer(false);
        Loaded += (_, _) => Animer(IsVisible);
    }

    /// <summary>
    /// Pose l'état lu de la facture : le compte, l'anneau, la frise, le délai estimé et
    /// les textes d'attente.
    /// </summary>
    /// <param name="dureeBloc">the median interval between two confirmations on the coin's network</param>
    public void Poser(FactureCrypto facture, TimeSpan dureeBloc)
    {
        // At least 1 required, so the proportion below never divides by zero. Confirmations are
        // clamped into 0..requises, and null means the invoice hasn't been read yet.
        var requises = Math.Max(1, facture.ConfirmationsRequises);
        int? faites = facture.Confirmations is { } f ? Math.Clamp(f, 0, requises) : null;
        // Example: 2 of 3 gives 0.667, an arc from -90° to 150°, and a fill of about 82.7 wide.
        double proportion = (faites ?? 0) / (double)requises;
        PoserLeCompte($"{faites ?? 0}/{requises}");
        // A full ring uses an ellipse because a 360° arc has the same start and end point and
        // would draw nothing. Zero shows no arc.
        _arc.Data = proportion switch
        {
            <= 0 => null,
            >= 1 => new EllipseGeometry(new Point(Cote / 2, Cote / 2), Rayon, Rayon),
            _ => Arc(-90, -90 + 360 * proportion),
        };
        _remplissage.Width = LargeurEtape * proportion;
        // Time since the invoice was seen; zero when it has no VuLe, so a fresh invoice is never
        // flagged as loaded.
        TimeSpan ecoule = facture.VuLe is { } vu ? DateTime.UtcNow - vu.ToUniversalTime() : TimeSpan.Zero;
        // The network is called loaded only with exactly zero confirmations after 30 minutes. A
        // null count does not qualify.
        bool charge = faites == 0 && ecoule >= AttenteLongue;
        if (faites is null) _delai.Text = Loc.T("paiement.confirmation.lecture");
        else if (faites == 0) _delai.Text = Loc.T("paiement.confirmation.premier.bloc");
        else
        {
            // Example: 10-minute blocks, 3 required, 1 done gives 20 minutes. A remainder of 2.5
            // minutes rounds up to 3. It is zero or less when dureeBloc is zero.
            var restant = dureeBloc * (requises - faites.Value);
            _delai.Text = restant > TimeSpan.Zero
                ? Loc.F("paiement.confirmation.delai", (int)Math.Ceiling(restant.TotalMinutes))
                : Loc.T("paiement.confirmation.bientot");
        }
        _libelles[0].Text = Loc.T("suivi.etape.vu");
        _libelles[1].Text = Loc.T("suivi.etape.confirmations");
        _libelles[2].Text = Loc.T("suivi.etape.credit");
        _normal1.Text = Loc.T(charge ? "suivi.charge.1" : "suivi.normal.1");
        _normal2.Text = charge
            ? Loc.T("suivi.charge.2")
            : Loc.F("suivi.normal.2", (int)Math.Round(dureeBloc.TotalMinutes));
        // The credit step (index 2) becomes current only once every confirmation is in. Steps are
        // redrawn only on change, so the halo restarts only then.
        if ((proportion >= 1 ? 2 : 1) != _etape) PoserLesEtapes(proportion >= 1 ? 2 : 1);
        // Refreshes the "checked ago" line even when the timer is stopped.
        Tic();
    }

    /// <summary>L'appel a atteint le poste ; seul le chronomètre du « vérifié il y a… » repart.</summary>
    public void Lu()
    {
        // Resets only the clock; the invoice state stays as last posed.
        _lu = DateTime.UtcNow;
        Tic();
    }

    /// <summary>Le petit point de vie : un fondu aller-retour en boucle, rien de plus.</summary>
    /// <param name="oui">allumé</param>
    public static void Pulser(UIElement element, bool oui)
    {
        // Removing the animation and setting opacity 1 leaves the element fully visible when off
        // or when animations are disabled.
        if (!oui || !SystemParameters.ClientAreaAnimation)
        {
            element.BeginAnimation(UIElement.OpacityProperty, null);
            element.Opacity = 1;
        }
        else if (!element.HasAnimatedProperties)
        {
            element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation
            {
                From = 1,
                To = 0.25,
                Duration = TimeSpan.FromSeconds(0.9),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            });
        }
    }

    private FrameworkElement Frise()
    {
        // Row 0 is as tall as a step point; row 1 holds the labels.
        var frise = new Grid { Width = LargeurEtape * 3, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 22, 0, 0) };
        for (int i = 0; i < 3; i++) frise.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LargeurEtape) });
        frise.RowDefinitions.Add(new RowDefinition { Height = new GridLength(DiametrePoint) });
        frise.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Half a column of margin on each side makes the rail run from the first point's centre to
        // the third's. Its first half is always green, and the second half holds the fill.
        var rail = new Grid { Height = Epaisseur - 2, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(LargeurEtape / 2, 0, LargeurEtape / 2, 0) };
        rail.ColumnDefinitions.Add(new ColumnDefinition());
        rail.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumnSpan(rail, 3);
        rail.Children.Add(new Border { Background = Vert });
        // Clipping keeps the sliding sheen and the fill inside the second rail segment.
        var pleine = new Grid { ClipToBounds = true };
        Grid.SetColumn(pleine, 1);
        var vide = new Border();
        vide.SetResourceReference(Border.BackgroundProperty, "BgActive");
        pleine.Children.Add(vide);
        pleine.Children.Add(_remplissage);
        var brillance = new GradientStopCollection
        {
            new(Color.FromArgb(0, 255, 255, 255), 0),
            new(Color.FromArgb(140, 255, 255, 255), 0.5),
            new(Color.FromArgb(0, 255, 255, 255), 1),
        };
        // The 44-wide sheen is moved by _reflet from -44 to LargeurEtape, so it enters and leaves
        // fully hidden.
        pleine.Children.Add(new Border { Width = 44, HorizontalAlignment = HorizontalAlignment.Left, Background = Gele(new LinearGradientBrush(brillance, 0)), RenderTransform = _reflet, IsHitTestVisible = false });
        rail.Children.Add(pleine);
        frise.Children.Add(rail);

        for (int i = 0; i < 3; i++)
        {
            // The halo sits under the point and scales around its centre; it stays invisible until
            // AnimerLeHalo runs.
            var onde = new Ellipse { Width = DiametrePoint, Height = DiametrePoint, Fill = Vert, Opacity = 0, RenderTransformOrigin = new Point(.5, .5), RenderTransform = new ScaleTransform(1, 1), HorizontalAlignment = HorizontalAlignment.Center, IsHitTestVisible = false };
            Grid.SetColumn(onde, i);
            frise.Children.Add(onde);
            _halos[i] = onde;

            var point = new Border { Width = DiametrePoint, Height = DiametrePoint, CornerRadius = new CornerRadius(DiametrePoint / 2), BorderThickness = new Thickness(2), HorizontalAlignment = HorizontalAlignment.Center };
            Grid.SetColumn(point, i);
            frise.Children.Add(point);
            _points[i] = point;

            var libelle = Texte(12, "TextMuted", new Thickness(2, 9, 2, 0));
            libelle.MaxWidth = LargeurEtape - 4;
            libelle.TextTrimming = TextTrimming.CharacterEllipsis;
            Grid.SetRow(libelle, 1);
            Grid.SetColumn(libelle, i);
            frise.Children.Add(libelle);
            _libelles[i] = libelle;
        }
        PoserLesEtapes(1);
        return frise;
    }

    /// <summary>
    /// Steps before enCours get a check mark, step enCours gets a dot and strong label, and later
    /// steps use the inactive colour.
    /// </summary>
    private void PoserLesEtapes(int enCours)
    {
        // Compared before _etape is overwritten, so a halo starts only when the current step
        // actually moves.
        bool monte = enCours != _etape;
        _etape = enCours;
        for (int i = 0; i < 3; i++)
        {
            var point = _points[i];
            if (i < enCours)
            {
                point.Background = Vert;
                point.BorderBrush = Vert;
                point.Child = Coche();
            }
            else if (i == enCours)
            {
                point.SetResourceReference(Border.BackgroundProperty, "BgPanel");
                point.BorderBrush = Vert;
                point.Child = new Ellipse { Width = DiametrePoint / 3, Height = DiametrePoint / 3, Fill = Vert, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            }
            else
            {
                point.SetResourceReference(Border.BackgroundProperty, "BgActive");
                point.SetResourceReference(Border.BorderBrushProperty, "BgActive");
                point.Child = null;
            }
            _libelles[i].FontWeight = i == enCours ? FontWeights.SemiBold : FontWeights.Normal;
            _libelles[i].SetResourceReference(TextBlock.ForegroundProperty, i == enCours ? "TextStrong" : "TextMuted");
        }
        // No halo while hidden; Animer starts it later when the control becomes visible.
        if (monte && _anime) AnimerLeHalo();
    }

    private static Path Coche() => new()
    {
        Data = Geometry.Parse("M0,3.5 L2.8,6.3 L8,1"),
        Stroke = Encre,
        StrokeThickness = 2,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
        StrokeLineJoin = PenLineJoin.Round,
        Width = 8,
        Height = 7.3,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };

    private void Tic()
    {
        var ecoule = DateTime.UtcNow - _lu;
        // Under 2 s shows "instant", under 60 s shows whole seconds, otherwise truncated minutes;
        // for example, 125 s gives 2 minutes.
        _verifie.Text = ecoule.TotalSeconds < 2
            ? Loc.T("suivi.verifie.instant")
            : ecoule.TotalSeconds < 60
                ? Loc.F("suivi.verifie.secondes", (int)ecoule.TotalSeconds)
                : Loc.F("suivi.verifie.minutes", (int)ecoule.TotalMinutes);
    }

    private void Animer(bool oui)
    {
        // Guards against repeated events starting animations twice or stopping them again.
        if (oui == _anime) return;
        _anime = oui;
        if (!oui)
        {
            _horloge.Stop();
            _rotation.BeginAnimation(RotateTransform.AngleProperty, null);
            _reflet.BeginAnimation(TranslateTransform.XProperty, null);
            Pulser(_pouls, false);
            ArreterLesHalos();
            return;
        }
        // Updating before starting the timer shows correct text at once instead of after the first
        // second.
        Tic();
        _horloge.Start();
        // The timer keeps running without animations, so the text stays current.
        if (!SystemParameters.ClientAreaAnimation) return;
        _rotation.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.6)) { RepeatBehavior = RepeatBehavior.Forever });
        _reflet.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-44, LargeurEtape, TimeSpan.FromSeconds(1.8)) { RepeatBehavior = RepeatBehavior.Forever });
        Pulser(_pouls, true);
        AnimerLeHalo();
    }

    private void AnimerLeHalo()
    {
        ArreterLesHalos();
        if (!SystemParameters.ClientAreaAnimation) return;
        // _etape is 1 or 2 here, so the halo marks whichever step is current.
        var onde = _halos[_etape];
        var duree = TimeSpan.FromSeconds(1.6);
        // The same animation drives both axes, so the halo grows uniformly to 2.4 times its size.
        var eclat = new DoubleAnimation(1, 2.4, duree) { RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
        var echelle = (ScaleTransform)onde.RenderTransform;
        echelle.BeginAnimation(ScaleTransform.ScaleXProperty, eclat);
        echelle.BeginAnimation(ScaleTransform.ScaleYProperty, eclat);
        // Opacity falls from 0.55 to 0 over the same 1.6 s, so each wave fades out as it reaches
        // full size.
        onde.BeginAnimation(OpacityProperty, new DoubleAnimation(0.55, 0, duree) { RepeatBehavior = RepeatBehavior.Forever });
    }

    private void ArreterLesHalos()
    {
        foreach (var onde in _halos)
        {
            var echelle = (ScaleTransform)onde.RenderTransform;
            echelle.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            echelle.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            onde.BeginAnimation(OpacityProperty, null);
            // Once the animation is removed, setting opacity to 0 hides the halo again.
            onde.Opacity = 0;
        }
    }

    /// <summary>Rayon du trait, reculé à moitié pour rester dans le canevas.</summary>
    private static double Rayon => Cote / 2 - Epaisseur / 2;

    /// <summary>Arc de cercle, angles en degrés dans l'espace WPF où le dessin suit le sens horaire.</summary>
    private static Geometry Arc(double de, double a)
    {
        // Sur maps degrees to a point on the radius-45 circle; for example, -90° gives (48, 3),
        // the top.
        var centre = new Point(Cote / 2, Cote / 2);
        Point Sur(double degres) => new(centre.X + Rayon * Math.Cos(degres * Math.PI / 180), centre.Y + Rayon * Math.Sin(degres * Math.PI / 180));
        var figure = new PathFigure { StartPoint = Sur(de), IsClosed = false, IsFilled = false };
        // The large-arc flag is set for spans over 180°. Clockwise matches WPF's downward y axis,
        // so growing angles advance toward the right.
        figure.Segments.Add(new ArcSegment(Sur(a), new Size(Rayon, Rayon), 0, a - de > 180, SweepDirection.Clockwise, true));
        var geometrie = new PathGeometry([figure]);
        // Frozen, since the geometry is never changed afterwards.
        geometrie.Freeze();
        return geometrie;
    }

    /// <summary>
    /// Le compte dessiné en géométrie dans la police <c>FontDisplay</c> du thème : le texte
    /// est ramené à son bord gauche et son haut s'aligne sur celui d'une capitale.
    /// </summary>
    private void PoserLeCompte(string texte)
    {
        // Skips the costly geometry rebuild when the count text is unchanged.
        if (texte == _texteCompte) return;
        _texteCompte = texte;
        // Falls back to Segoe UI when the theme lacks FontDisplay.
        var famille = TryFindResource("FontDisplay") as FontFamily ?? new FontFamily("Segoe UI");
        var face = new Typeface(famille, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        // The control's DPI scale is passed so the measured glyphs match the screen.
        double ppp = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        FormattedText Mesure(string t) => new(t, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, 26, Brushes.White, ppp);
        var texteMesure = Mesure(texte);
        // The capital H's top gives the cap height, so the count aligns on the cap line rather
        // than the font's ascent.
        var capitale = Mesure("H").BuildGeometry(new Point(0, 0)).Bounds;
        var geo = texteMesure.BuildGeometry(new Point(0, 0));
        var bb = geo.Bounds;
        // Shifts the glyphs so their left edge and the cap line both sit at 0.
        geo.Transform = new TranslateTransform(-bb.X, -capitale.Top);
        _compte.Data = geo;
        _compte.Width = bb.Width;
        // The height spans cap line to baseline, so centring in the ring uses the digits' visible
        // height.
        _compte.Height = texteMesure.Baseline - capitale.Top;
    }

    private static TextBlock Texte(double taille, string couleur, Thickness marge)
    {
        var t = new TextBlock
        {
            FontSize = taille,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = marge,
        };
        t.SetResourceReference(TextBlock.ForegroundProperty, couleur);
        // Tabular numerals keep each digit the same width, so changing numbers don't shift the
        // text.
        Typography.SetNumeralAlignment(t, FontNumeralAlignment.Tabular);
        return t;
    }

    /// <summary>Un pinceau déjà gelé.</summary>
    private static Brush Gele(Brush pinceau)
    {
        // The frozen brushes are shared by every instance through static fields.
        pinceau.Freeze();
        return pinceau;
    }
}
