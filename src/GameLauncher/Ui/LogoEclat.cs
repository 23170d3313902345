using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace GameLauncher.Ui;

/// <summary>
/// Le logo du lanceur, vivant : il flotte, une lumiere le balaie d'un bord a l'autre, et
/// quelques etincelles le ponctuent.
/// </summary>
/// <remarks>
/// Le balayage ne quitte jamais les pixels du logo : une lumiere qui depasserait sur le fond
/// sombre salirait le bord arrondi du PNG. Le logo lui-meme devient donc le masque.
/// </remarks>
public sealed class LogoEclat : Grid
{
    /// <summary>Places des etincelles, en fractions du logo. Posees une fois pour toutes.</summary>
    private static readonly (double X, double Y)[] PlacesEtincelles =
    [
        (0.14, 0.18), (0.43, 0.03), (0.56, 0.30), (0.86, 0.36), (0.08, 0.63), (0.91, 0.79),
    ];

    private readonly TranslateTransform _flotte = new();
    private readonly DropShadowEffect _aura = new()
    {
        Color = Color.FromRgb(63, 195, 255),
        ShadowDepth = 0,
        BlurRadius = 18,
        Opacity = 0.50,
    };
    private readonly TranslateTransform _reflet = new(1.3, 0);
    private readonly Rectangle _bande;
    private readonly Canvas _etincelles = new() { IsHitTestVisible = false };
    private readonly List<(FrameworkElement Element, ScaleTransform Gonfle, RotateTransform Tourne, double DureeSec, double RetardSec)> _etoiles = [];

    public LogoEclat()
    {
        IsHitTestVisible = false;
        RenderTransform = _flotte;

        var image = ImagesVeillee.Charger("logo.png");

        // Le logo lui-meme, avec son ombre portee.
        var corps = new Border
        {
            Effect = new DropShadowEffect { Color = Colors.Black, ShadowDepth = 10, Direction = 270, BlurRadius = 18, Opacity = 0.70 },
            Child = new Image { Source = image, Stretch = Stretch.Uniform, Effect = _aura },
        };
        RenderOptions.SetBitmapScalingMode(corps.Child, BitmapScalingMode.HighQuality);
        Children.Add(corps);

        // Le reflet : une bande claire, masquee par le logo. Visible seulement la ou le logo
        // est la.
        _bande = new Rectangle
        {
            Fill = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0.32),
                EndPoint = new Point(1, 0.68),
                RelativeTransform = _reflet,
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(0, 240, 252, 255), 0.40),
                    new GradientStop(Color.FromArgb(224, 240, 252, 255), 0.50),
                    new GradientStop(Color.FromArgb(0, 240, 252, 255), 0.60),
                },
            },
            OpacityMask = image is null ? null : new ImageBrush(image) { Stretch = Stretch.Uniform },
            IsHitTestVisible = false,
        };
        Children.Add(_bande);

        // Les etincelles par-dessus tout, elles non plus ne comptent pas au survol.
        Children.Add(_etincelles);

        // Pas d'etincelles tant qu'on n'en demande pas.
        SizeChanged += (_, _) => PlacerLesEtincelles();
        Animer.Brancher(this, Demarrer, Arreter);
    }

    /// <summary>Affiche ou cache les etincelles ; elles sont construites a la premiere demande.</summary>
    public bool Etincelles
    {
        get => _etincelles.Visibility == Visibility.Visible;
        set
        {
            _etincelles.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            if (value && _etoiles.Count == 0)
            {
                ConstruireLesEtincelles();
            }
        }
    }

    /// <summary>Les etincelles. Chacune est une croix qui naitra, brillera, et s'effacera.</summary>
    /// <remarks>
    /// La croix est faite de deux rayons qui naissent du centre, avec un halo doux par-dessus.
    /// Seules l'echelle et la rotation de chaque etincelle sont animees.
    /// </remarks>
    private void ConstruireLesEtincelles()
    {
        Brush Rayon(bool horizontal)
        {
            var rayon = new LinearGradientBrush
            {
                StartPoint = horizontal ? new Point(0, 0.5) : new Point(0.5, 0),
                EndPoint = horizontal ? new Point(1, 0.5) : new Point(0.5, 1),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(0, 240, 252, 255), 0.0),
                    new GradientStop(Color.FromArgb(242, 240, 252, 255), 0.5),
                    new GradientStop(Color.FromArgb(0, 240, 252, 255), 1.0),
                },
            };
            rayon.Freeze();
            return rayon;
        }

        // Un hasard fige : le rythme de chaque etincelle doit etre le meme a chaque demarrage.
        long graine = 29;
        double Hasard()
        {
            graine = graine * 16807 % 2147483647;
            return (graine - 1) / 2147483646.0;
        }

        var halo = new RadialGradientBrush
        {
            GradientStops =
            {
                new GradientStop(Colors.White, 0.0),
                new GradientStop(Color.FromArgb(217, 224, 248, 255), 0.25),
                new GradientStop(Color.FromArgb(64, 143, 223, 255), 0.55),
                new GradientStop(Color.FromArgb(0, 143, 223, 255), 1.0),
            },
        };
        halo.Freeze();

        for (int i = 0; i < PlacesEtincelles.Length; i++)
        {
            var gonfle = new ScaleTransform(0.2, 0.2);
            var tourne = new RotateTransform();
            var etoile = new Grid
            {
                Width = 44,
                Height = 44,
                Opacity = 0,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new TransformGroup { Children = { gonfle, tourne } },
                Children =
                {
                    new Rectangle { Height = 2, Fill = Rayon(true), VerticalAlignment = VerticalAlignment.Center },
                    new Rectangle { Width = 2, Fill = Rayon(false), HorizontalAlignment = HorizontalAlignment.Center },
                    new Ellipse { Width = 18, Height = 18, Fill = halo },
                },
            };
            _etincelles.Children.Add(etoile);
            _etoiles.Add((etoile, gonfle, tourne, 3.2 + Hasard() * 1.4, i * 0.6));
        }
        PlacerLesEtincelles();
    }

    private void PlacerLesEtincelles()
    {
        for (int i = 0; i < _etoiles.Count; i++)
        {
            (double x, double y) = PlacesEtincelles[i];
            Canvas.SetLeft(_etoiles[i].Element, x * ActualWidth - 22);
            Canvas.SetTop(_etoiles[i].Element, y * ActualHeight - 22);
        }
    }

    private void Demarrer()
    {
        static KeyTime A(double p) => KeyTime.FromPercent(p);

        // Le flottement vertical.
        _flotte.BeginAnimation(TranslateTransform.YProperty, Animer.VaEtVient(0, -8, 6, 0));

        // L'aura respire : elle s'etale et devient plus opaque au pic.
        _aura.BeginAnimation(DropShadowEffect.BlurRadiusProperty, Animer.VaEtVient(14, 34, 4.2, 0));
        _aura.BeginAnimation(DropShadowEffect.OpacityProperty, Animer.VaEtVient(0.35, 0.8, 4.2, 0));

        // Le reflet traverse le logo d'un bord a l'autre, puis plus rien jusqu'au passage
        // suivant.
        var passage = new DoubleAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromSeconds(5.5),
            RepeatBehavior = RepeatBehavior.Forever,
            KeyFrames =
            {
                new LinearDoubleKeyFrame(1.3, A(0)),
                new EasingDoubleKeyFrame(-1.3, A(0.28), new SineEase { EasingMode = EasingMode.EaseInOut }),
                new LinearDoubleKeyFrame(-1.3, A(1)),
            },
        };
        _reflet.BeginAnimation(TranslateTransform.XProperty, Animer.Sobre(passage));

        // Etincelles : invisibles pendant 70 % du cycle, puis un eclat bref qui grandit,
        // tourne et s'efface. Chacune a sa propre duree et son propre retard.
        static DoubleAnimationUsingKeyFrames Cles(double v0, double v70, double v80, double v90, double v100, double duree, double retard) => Animer.Sobre(new DoubleAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromSeconds(duree),
            RepeatBehavior = RepeatBehavior.Forever,
            BeginTime = TimeSpan.FromSeconds(-retard),
            KeyFrames =
            {
                new LinearDoubleKeyFrame(v0, A(0)),
                new LinearDoubleKeyFrame(v70, A(0.7)),
                new EasingDoubleKeyFrame(v80, A(0.8), new SineEase()),
                new EasingDoubleKeyFrame(v90, A(0.9), new SineEase()),
                new EasingDoubleKeyFrame(v100, A(1), new SineEase()),
            },
        });

        foreach ((var etoile, var gonfle, var tourne, double duree, double retard) in _etoiles)
        {
            // L'echelle repart de 0.2 et non de 0 : l'etincelle apparait au lieu de surgir.
            etoile.BeginAnimation(UIElement.OpacityProperty, Cles(0, 0, 1, 0.2, 0, duree, retard));
            gonfle.BeginAnimation(ScaleTransform.ScaleXProperty, Cles(0.2, 0.2, 1.15, 0.5, 0.2, duree, retard));
            gonfle.BeginAnimation(ScaleTransform.ScaleYProperty, Cles(0.2, 0.2, 1.15, 0.5, 0.2, duree, retard));

            // Tourne seulement sur la fin du cycle.
            tourne.BeginAnimation(RotateTransform.AngleProperty, Cles(0, 0, 45, 90, 0, duree, retard));
        }
    }

    private void Arreter()
    {
        _flotte.BeginAnimation(TranslateTransform.YProperty, null);
        _aura.BeginAnimation(DropShadowEffect.BlurRadiusProperty, null);
        _aura.BeginAnimation(DropShadowEffect.OpacityProperty, null);
        _reflet.BeginAnimation(TranslateTransform.XProperty, null);
        _bande.BeginAnimation(UIElement.OpacityProperty, null);
        _etincelles.BeginAnimation(UIElement.OpacityProperty, null);
        ArreterLesEtoiles();
    }

    /// <summary>Arrete les animations de toutes les etincelles.</summary>
    private void ArreterLesEtoiles()
    {
        foreach ((var etoile, var gonfle, var tourne, _, _) in _etoiles)
        {
            etoile.BeginAnimation(UIElement.OpacityProperty, null);
            gonfle.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            gonfle.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            tourne.BeginAnimation(RotateTransform.AngleProperty, null);
        }
    }

    /// <summary>
    /// S'apaise en douceur : les animations glissent vers une valeur de repos, puis le reflet
    /// et les etincelles cessent. L'arret brut n'est pas utilise ici — il couperait net.
    /// </summary>
    public void Apaiser(TimeSpan duree)
    {
        static DoubleAnimation Douce(double valeur, TimeSpan duree) => new(valeur, duree)
        {
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
        };

        _flotte.BeginAnimation(TranslateTransform.YProperty, Douce(0, duree));
        _aura.BeginAnimation(DropShadowEffect.BlurRadiusProperty, Douce(14, duree));
        _aura.BeginAnimation(DropShadowEffect.OpacityProperty, Douce(0.35, duree));

        // La bande s'efface d'abord ; le reflet et les etincelles ne s'arretent qu'ensuite,
        // pour eviter un coup sec.
        _etincelles.BeginAnimation(UIElement.OpacityProperty, Douce(0, duree));

        var stop = Douce(0, duree);
        stop.Completed += (_, _) =>
        {
            _reflet.BeginAnimation(TranslateTransform.XProperty, null);
            ArreterLesEtoiles();
        };
        _bande.BeginAnimation(UIElement.OpacityProperty, stop);
    }
}
