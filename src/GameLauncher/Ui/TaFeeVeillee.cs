/*
 * Loads and caches the decor images for the evening scene, and provides the pieces that show them:
 * a night sky with a glow and a darkening veil, a full-cover image frame, rounded-corner clipping,
 * and falling snow. Images go through one shared cache, so every element asking for the same path
 * receives the same frozen bitmap. The snow starts its animations through Animer.Brancher, which
 * calls its start and stop callbacks only when visibility actually changes. The snow's layout and
 * motion are computed from its real size and recomputed whenever that size changes.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>
/// Les images du décor de la veillée, chargées une seule fois puis gardées en cache.
/// Le logo vient du serveur s'il est en cache, sinon des ressources du lanceur.
/// </summary>
internal static class ImagesVeillee
{
    /// <summary>
    /// Keyed by the exact path string with ordinal comparison. Failed loads are never stored, so a
    /// path that failed is tried again on the next call.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage> Cache = new(StringComparer.Ordinal);

    public static BitmapImage? Charger(string chemin)
    {
        if (Cache.TryGetValue(chemin, out var deja)) return deja;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            // Only the name "logo.png" can be redirected. If IdentiteDuServeur.LogoEnCache returns
            // a path, it is used as an absolute URI; otherwise, and for every other name, the
            // image comes from the application's embedded Veillee assets.
            image.UriSource = chemin == "logo.png" && IdentiteDuServeur.LogoEnCache() is { } logo
                ? new Uri(logo, UriKind.Absolute)
                : new Uri($"pack://application:,,,/Ui/Assets/Veillee/{chemin}", UriKind.Absolute);
            // OnLoad decodes the whole image during EndInit, so the source is not read again
            // later. Freezing then makes the bitmap read-only, so it can be shared by every
            // element that receives it from the cache.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            Cache[chemin] = image;
            return image;
        }
        catch (Exception ex)
        {
            // A bad or missing image is logged and returns null, so callers show nothing rather
            // than failing.
            Log.Warn($"Décor {chemin} illisible — {ex.Message}");
            return null;
        }
    }
}

/// <summary>
/// Les animations « veillée » — mouvement lent et continu, sans rebond.
/// Chaque pièce se met en pause dès qu'elle n'est plus vue :
/// élément non affiché, ou lanceur réduit.
/// </summary>
internal static class Animer
{
    public static bool Autorise => true;

    /// <summary>
    /// Keeps the animation running only while the element is loaded, visible and its window is not
    /// minimized. The local flag actif ensures demarrer and arreter are called once per transition,
    /// never twice in a row.
    /// </summary>
    public static void Brancher(FrameworkElement element, Action demarrer, Action arreter)
    {
        var actif = false;
        Window? fenetre = null;

        void Verifier()
        {
            var visible = Autorise && element.IsLoaded && element.IsVisible
                          && !(fenetre is not null && fenetre.WindowState == WindowState.Minimized);
            if (visible == actif) return;
            actif = visible;
            if (visible) demarrer();
            else arreter();
        }

        void SurchangementEtat(object? sender, EventArgs e) => Verifier();

        element.Loaded += (_, _) =>
        {
            // The window is only known once the element is loaded, so the minimize listener is
            // attached here rather than in Brancher itself.
            fenetre = Window.GetWindow(element);
            if (fenetre is not null) fenetre.StateChanged += SurchangementEtat;
            Verifier();
        };
        element.Unloaded += (_, _) =>
        {
            // Detaching here releases the window's reference to this handler. The following
            // Verifier then sees IsLoaded false and calls arreter.
            if (fenetre is not null) fenetre.StateChanged -= SurchangementEtat;
            fenetre = null;
            Verifier();
        };
        element.IsVisibleChanged += (_, _) => Verifier();
    }

    /// <summary>Débit plafonné à 30 images par seconde : ces animations lentes
    /// n'ont pas besoin de 60/s.</summary>
    public static T Sobre<T>(T timeline) where T : System.Windows.Media.Animation.Timeline
    {
        // Only a request to the WPF timing system; the timeline instance itself is returned so the
        // call can wrap a constructor inline.
        System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(timeline, 30);
        return timeline;
    }

    /// <summary>Aller-retour lent (halos, scintillement).</summary>
    public static System.Windows.Media.Animation.DoubleAnimation VaEtVient(
        double de, double a, double secondes, double decalage = 0) =>
        Sobre(new System.Windows.Media.Animation.DoubleAnimation(de, a, TimeSpan.FromSeconds(secondes / 2))
        {
            AutoReverse = true,
            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
            BeginTime = TimeSpan.FromSeconds(-decalage),
            EasingFunction = new System.Windows.Media.Animation.SineEase
                { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }
        });

    /// <summary>Un aller-retour de <paramref name="de"/> à <paramref name="a"/> sur la propriété, en
    /// <paramref name="millisecondes"/> ; une seule fois, ou sans fin.</summary>
    public static void VaEtVient(System.Windows.Media.Animation.Animatable cible, DependencyProperty propriete,
        double de, double a, double millisecondes, bool sansFin)
    {
        if (!Autorise) return;
        // BeginAnimation replaces any animation already running on that property. When sansFin is
        // false, RepeatBehavior(1) runs a single iteration, which with AutoReverse means one trip
        // to a and back to de.
        cible.BeginAnimation(propriete, new System.Windows.Media.Animation.DoubleAnimation(de, a, TimeSpan.FromMilliseconds(millisecondes / 2))
        {
            AutoReverse = true,
            RepeatBehavior = sansFin ? System.Windows.Media.Animation.RepeatBehavior.Forever : new System.Windows.Media.Animation.RepeatBehavior(1),
            EasingFunction = new System.Windows.Media.Animation.SineEase
                { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }
        });
    }

    /// <summary>Un voile translucide, figé.</summary>
    public static Brush Verre(byte alpha, byte rouge, byte vert, byte bleu)
    {
        var verre = new SolidColorBrush(Color.FromArgb(alpha, rouge, vert, bleu));
        // A frozen brush cannot be modified afterwards and can be shared freely between elements.
        verre.Freeze();
        return verre;
    }
}

/// <summary>
/// Coins arrondis pour les pièces de la veillée : une découpe qui s'adapte
/// à la taille réelle de l'élément.
/// </summary>
public static class Arrondi
{
    public static readonly DependencyProperty RayonProperty =
        DependencyProperty.RegisterAttached("Rayon", typeof(double), typeof(Arrondi),
            new PropertyMetadata(0d, RayonChange));

    public static double GetRayon(DependencyObject d) => (double)d.GetValue(RayonProperty);

    public static void SetRayon(DependencyObject d, double valeur) =>
        d.SetValue(RayonProperty, valeur);

    private static void RayonChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement fe) return;
        // Removing before adding keeps a single handler attached, however many times Rayon
        // changes.
        fe.SizeChanged -= Decouper;
        fe.SizeChanged += Decouper;
        // Applies the clip immediately. Decouper ignores its event argument, so passing null is
        // harmless.
        Decouper(fe, null!);
    }

    private static void Decouper(object sender, SizeChangedEventArgs e)
    {
        var fe = (FrameworkElement)sender;
        var r = GetRayon(fe);
        // Built from RenderSize, which is zero before the first layout, so the clip is empty until
        // SizeChanged fires with the real size. A radius of 0 still clips, just with square
        // corners.
        var geometrie = new RectangleGeometry(new Rect(fe.RenderSize), r, r);
        geometrie.Freeze();
        fe.Clip = geometrie;
    }
}

/// <summary>Une image qui couvre toute sa surface sans déformation, calée
/// selon <see cref="PositionX"/> et <see cref="PositionY"/>.</summary>
public class FondCouvrant : Canvas
{
    public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
        nameof(Source), typeof(ImageSource), typeof(FondCouvrant),
        new PropertyMetadata(null, (d, _) => ((FondCouvrant)d).Caler()));

    public static readonly DependencyProperty PositionYProperty = DependencyProperty.Register(
        nameof(PositionY), typeof(double), typeof(FondCouvrant),
        new PropertyMetadata(0.5, (d, _) => ((FondCouvrant)d).Caler()));

    public static readonly DependencyProperty PositionXProperty = DependencyProperty.Register(
        nameof(PositionX), typeof(double), typeof(FondCouvrant),
        new PropertyMetadata(0.5, (d, _) => ((FondCouvrant)d).Caler()));

    /// <summary>
    /// Name last given to Image, kept only so the getter can return it.
    /// </summary>
    private string? _nomImage;

    internal System.Windows.Controls.Image ImageCalee => _image;

    /// <summary>
    /// Fill is used because Caler sets a width and height that already keep the bitmap's ratio.
    /// </summary>
    private readonly System.Windows.Controls.Image _image = new() { Stretch = Stretch.Fill };

    public FondCouvrant()
    {
        ClipToBounds = true;
        IsHitTestVisible = false;
        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);
        Children.Add(_image);
        SizeChanged += (_, _) => Caler();
    }

    public ImageSource? Source
    {
        get => (ImageSource?)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public string? Image
    {
        get => _nomImage;
        set
        {
            _nomImage = value;
            // Goes through the shared cache. A failed load gives null, which empties the frame.
            Source = value is null ? null : ImagesVeillee.Charger(value);
        }
    }

    public double PositionY
    {
        get => (double)GetValue(PositionYProperty);
        set => SetValue(PositionYProperty, value);
    }

    public double PositionX
    {
        get => (double)GetValue(PositionXProperty);
        set => SetValue(PositionXProperty, value);
    }

    private void Caler()
    {
        // The source is assigned before the size checks, so a new image shows even when its size
        // cannot be computed yet; it is placed properly on the next size change.
        _image.Source = Source;
        if (Source is not BitmapSource bitmap || bitmap.PixelWidth <= 0 || bitmap.PixelHeight <= 0
            || ActualWidth <= 0 || ActualHeight <= 0) return;
        double largeur = bitmap.PixelWidth;
        double hauteur = bitmap.PixelHeight;
        // Takes the larger of the two scales so the image covers both dimensions and overflows in
        // one of them. Example: a 2000×1000 image in a 1000×580 frame gives scales 0.5 and 0.58,
        // so 0.58 and a 1160×580 image.
        var echelle = Math.Max(ActualWidth / largeur, ActualHeight / hauteur);
        _image.Width = largeur * echelle;
        _image.Height = hauteur * echelle;
        // The overflow is split by the position ratio. With PositionX 0.5 the example above gets
        // left = (1000 − 1160) × 0.5 = −80, cropping 80 px on each side; 0 would keep the left
        // edge and 1 the right edge.
        Canvas.SetLeft(_image, (ActualWidth - _image.Width) * PositionX);
        Canvas.SetTop(_image, (ActualHeight - _image.Height) * PositionY);
    }
}

/// <summary>La page « Avant la prochaine bataille » sous son ciel de nuit :
/// décor mesuré sur sa disposition définitive du lanceur (1000×580 utiles
/// au-dessus de la zone de veillée — la maquette est une fenêtre à part de
/// 1400 px, ses proportions ne valent pas ici).</summary>
public sealed class SceneDeNuit : Grid
{
    public static readonly DependencyProperty PositionYProperty = DependencyProperty.Register(
        nameof(PositionY), typeof(double), typeof(SceneDeNuit),
        new PropertyMetadata(0.35, (d, e) => ((SceneDeNuit)d)._fond.PositionY = (double)e.NewValue));

    public static readonly DependencyProperty LueurProperty = DependencyProperty.Register(
        nameof(Lueur), typeof(bool), typeof(SceneDeNuit),
        new PropertyMetadata(true, (d, e) =>
            ((SceneDeNuit)d)._lueur.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

    internal System.Windows.Controls.Image? ImageCalee => _fond.ImageCalee;

    /// <summary>
    /// Children are added in paint order: the sky image, then the glow, then the veil on top.
    /// </summary>
    private readonly FondCouvrant _fond = new() { PositionY = 0.35 };
    private readonly System.Windows.Controls.Border _lueur = new();

    public SceneDeNuit()
    {
        IsHitTestVisible = false;
        Background = new SolidColorBrush(Color.FromRgb(0x02, 0x0A, 0x22));

        _fond.Source = ImagesVeillee.Charger("nuit.jpg");
        Children.Add(_fond);

        // la lueur du coucher de lune, quelque part au-dessus de l'horizon
        var lueur = new RadialGradientBrush
        {
            Center = new Point(0.5, 0.34), GradientOrigin = new Point(0.5, 0.34),
            RadiusX = 400d / 700, RadiusY = 360d / 700
        };
        lueur.GradientStops.Add(new GradientStop(Color.FromArgb(0x4D, 0x3F, 0xA9, 0xFF), 0));
        lueur.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0x3F, 0xA9, 0xFF), 0.7));
        lueur.Freeze();
        _lueur.Background = lueur;
        Children.Add(_lueur);

        var voile = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        // A vertical veil over everything, lightest at 0.4 and most opaque at the bottom edge
        // (alpha 0xF5).
        voile.GradientStops.Add(new GradientStop(Color.FromArgb(0x8C, 0x02, 0x0A, 0x22), 0));
        voile.GradientStops.Add(new GradientStop(Color.FromArgb(0x4D, 0x02, 0x0A, 0x22), 0.4));
        voile.GradientStops.Add(new GradientStop(Color.FromArgb(0xD9, 0x02, 0x0A, 0x22), 0.82));
        voile.GradientStops.Add(new GradientStop(Color.FromArgb(0xF5, 0x02, 0x0A, 0x22), 1));
        voile.Freeze();
        Children.Add(new Border { Background = voile });
    }

    public double PositionY
    {
        get => (double)GetValue(PositionYProperty);
        set => SetValue(PositionYProperty, value);
    }

    public bool Lueur
    {
        get => (bool)GetValue(LueurProperty);
        set => SetValue(LueurProperty, value);
    }
}

/// <summary>
/// La neige qui tombe — des flocons persistants, chacun avec sa chute, sa dérive
/// sinusoïdale, son point et son halo. Le semis est déterministe (dérivé du
/// <see cref="Graine"/>, pas de l'horloge).
/// </summary>
public sealed class Neige : Canvas
{
    /// <summary>
    /// These settings only matter before the first build. Construire runs once, so later changes do
    /// not rebuild the flakes.
    /// </summary>
    public int Nombre { get; set; } = 40;
    public int Graine { get; set; } = 11;
    public double Taille { get; set; } = 14;
    public double Duree { get; set; } = 11;

    /// <summary>
    /// Set by Demarrer, even when the height is still zero, so that the next size change starts the
    /// fall.
    /// </summary>
    private bool _animee;
    private readonly List<Flocon> _flocons = [];

    public Neige()
    {
        IsHitTestVisible = false;
        ClipToBounds = true;
        SizeChanged += (_, _) =>
        {
            // Positions are fractions of the size, so they are re-placed, and the fall distances
            // recomputed, on every resize.
            Placer();
            if (_animee) Demarrer();
        };
        Animer.Brancher(this, Demarrer, Arreter);
    }

    private void Construire()
    {
        if (_flocons.Count > 0) return;
        long graine = Graine;
        double Hasard()
        {
            // A multiplicative congruential step modulo 2147483647. For a positive seed the state
            // stays between 1 and 2147483646, so Hasard returns a value in [0, 1). The same Graine
            // always yields the same snow.
            graine = graine * 16807 % 2147483647;
            return (graine - 1) / 2147483646.0;
        }
        double Entre(double min, double max) => min + Hasard() * (max - min);

        var halo = new RadialGradientBrush();
        halo.GradientStops.Add(new GradientStop(Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF), 0.0));
        halo.GradientStops.Add(new GradientStop(Color.FromArgb(0xF0, 0xDD, 0xF6, 0xFF), 0.3));
        halo.GradientStops.Add(new GradientStop(Color.FromArgb(0x55, 0x65, 0xF0, 0xFD), 0.5));
        halo.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0x65, 0xF0, 0xFD), 1.0));
        halo.Freeze();

        for (var i = 0; i < Nombre; i++)
        {
            // Raising to the power 1.6 skews proximity toward small values (0.5 becomes about
            // 0.33), so most flakes are small, faint and slow. Near flakes, with proximity close
            // to 1, reach full Taille, 0.95 opacity and the widest sway.
            var proximite = Math.Pow(Hasard(), 1.6);
            var diametre = Taille * (0.45 + 0.55 * proximite);
            var pas = new TranslateTransform();
            var point = new System.Windows.Shapes.Ellipse
            {
                Width = diametre, Height = diametre, Fill = halo, Opacity = 0.45 + 0.5 * proximite,
                RenderTransform = pas
            };
            Children.Add(point);
            _flocons.Add(new Flocon(
                point, pas,
                X: Entre(0, 1), Y: Entre(0, 1),
                Chute: Duree * (2 - proximite) * Entre(0.9, 1.15),
                Retard: Entre(0, 1),
                Amplitude: Entre(8, 22) * (0.6 + 0.4 * proximite),
                Balance: Entre(3.5, 6.5),
                RetardBalance: Entre(0, 6)));
        }
    }

    private void Placer()
    {
        Construire();
        foreach (var (point, _, x, y, _, _, _, _, _) in _flocons)
        {
            // Centers each flake on its fractional point. The fall transform is added on top of
            // this resting position.
            Canvas.SetLeft(point, x * ActualWidth - point.Width / 2);
            Canvas.SetTop(point, y * ActualHeight - point.Height / 2);
        }
    }

    private void Demarrer()
    {
        Construire();
        _animee = true;
        if (ActualHeight <= 0) return;
        foreach (var (point, pas, x, y, chute, retard, amplitude, balance, retardBalance) in _flocons)
        {
            // With the Canvas offset of y × height − h/2, these bounds put the flake fully above
            // the frame at the start and fully below it at the end. The distance bas − haut is
            // always height + 2h, whatever y is.
            var haut = -y * ActualHeight - point.Height;      // juste au-dessus du cadre
            var bas = (1 - y) * ActualHeight + point.Height;  // juste sous son bord bas
            // For example, with a height of 580, a flake height of 10 and Chute 11, the distance
            // is 600 px, giving 11 × 600 / 700 ≈ 9.4 s. Every flake therefore moves at 700 / Chute
            // px per second.
            var duree = chute * (bas - haut) / 700;           // à vitesse constante
            var chuter = new System.Windows.Media.Animation.DoubleAnimation(haut, bas, TimeSpan.FromSeconds(duree))
            {
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                BeginTime = TimeSpan.FromSeconds(-retard * duree)
            };
            pas.BeginAnimation(TranslateTransform.YProperty, Animer.Sobre(chuter));
            pas.BeginAnimation(TranslateTransform.XProperty,
                Animer.VaEtVient(-amplitude, amplitude, balance, retardBalance));
        }
    }

    private void Arreter()
    {
        if (!_animee) return;
        _animee = false;
        foreach (var (point, pas, _, _, _, _, _, _, _) in _flocons)
        {
            // Removing the animations returns both offsets to their base value, so the flakes sit
            // at their placed points until restarted.
            pas.BeginAnimation(TranslateTransform.XProperty, null);
            pas.BeginAnimation(TranslateTransform.YProperty, null);
        }
    }

    /// <summary>
    /// X and Y are fractions of the canvas size, Retard is a fraction of the fall cycle, Balance is
    /// the full sway period in seconds and RetardBalance its phase in seconds.
    /// </summary>
    private sealed record Flocon(
        System.Windows.Shapes.Ellipse Point, TranslateTransform Pas,
        double X, double Y, double Chute, double Retard,
        double Amplitude, double Balance, double RetardBalance);
}
