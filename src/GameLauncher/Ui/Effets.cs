/*
 * Three decorative WPF elements: a rotating disc of light rays, a pulsing star-shaped sparkle, and
 * a diagonal sheen that sweeps across. Each one ignores hit testing, so clicks pass through to the
 * elements beneath it. Each builds its geometry or brush once in the constructor. Each hands a
 * start action and a stop action to Animer.Brancher, and every animation goes through Animer.Sobre
 * before it begins. The stop actions pass null to BeginAnimation, which removes the animation so
 * the property falls back to its base value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace GameLauncher.Ui
{
    /// <summary>
    /// Le faisceau derrière le logo : un disque de secteurs lumineux à bords diffus,
    /// tournant sur lui-même tant que l'animation est branchée.
    /// </summary>
    public sealed class RayonsDeLumiere : Grid
    {
        /// <summary>
        /// Kept as a field so the start and stop actions target the same transform that
        /// RenderTransform uses.
        /// </summary>
        private readonly RotateTransform _tour = new();

        public RayonsDeLumiere(double diametre, int rayons = 18)
        {
            Width = diametre;
            Height = diametre;
            IsHitTestVisible = false;

            // Des secteurs répartis autour du centre, sous un masque radial :
            // l'éclat s'efface vers les bords, et le disque entier tourne sur lui-même.
            var geometrie = new StreamGeometry();
            using (var contexte = geometrie.Open())
            {
                var centre = new Point(diametre / 2, diametre / 2);
                double rayon = diametre / 2;

                for (int i = 0; i < rayons; i++)
                {
                    // Sector i starts at i·360/rayons degrees, converted to radians; with 18 rays,
                    // sector 2 starts at 40°, about 0.698 rad.
                    double a = i * 360d / rayons * Math.PI / 180;
                    // Each sector is a fixed 7° wide whatever the count, so with 52 or more rays
                    // neighbouring sectors overlap; with zero rays nothing is drawn.
                    double b = a + 7 * Math.PI / 180;

                    // Each sector is its own closed, filled figure: the centre plus two rim
                    // points, which makes a thin triangle rather than an arc slice.
                    contexte.BeginFigure(centre, true, true);
                    contexte.LineTo(new Point(centre.X + rayon * Math.Cos(a), centre.Y + rayon * Math.Sin(a)), false, false);
                    contexte.LineTo(new Point(centre.X + rayon * Math.Cos(b), centre.Y + rayon * Math.Sin(b)), false, false);
                }
            }
            geometrie.Freeze();

            var masque = new RadialGradientBrush();
            // The mask stays fully opaque out to 18% of the radius, then fades to transparent at
            // 68%, so the outer part of the disc never shows.
            masque.GradientStops.Add(new GradientStop(Colors.Black, 0.18));
            masque.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.68));
            masque.Freeze();

            // A fill alpha of 46 out of 255 is roughly 18% opacity before the mask applies.
            Children.Add(new Path
            {
                Data = geometrie,
                Fill = new SolidColorBrush(Color.FromArgb(46, 240, 190, 110)),
                OpacityMask = masque
            });

            // A centred origin makes the rotation spin in place: one full turn every 30 seconds,
            // repeated forever.
            RenderTransformOrigin = new Point(0.5, 0.5);
            RenderTransform = _tour;

            Animer.Brancher(this,
                () => _tour.BeginAnimation(RotateTransform.AngleProperty,
                    Animer.Sobre(new DoubleAnimation(0, 360, TimeSpan.FromSeconds(30)) { RepeatBehavior = RepeatBehavior.Forever })),
                () => _tour.BeginAnimation(RotateTransform.AngleProperty, null));
        }
    }

    /// <summary>
    /// Une paillette : petite étoile qui apparaît, grandit, tourne, et s'efface en boucle.
    /// </summary>
    public sealed class Etincelle : Grid
    {
        private readonly ScaleTransform _echelle = new(0.3, 0.3);
        private readonly RotateTransform _tour = new();

        public Etincelle(double taille, double periode, double retard)
        {
            Width = taille;
            Height = taille;
            // Starting at zero keeps the sparkle invisible until the animation starts, and again
            // once the stop action clears it.
            Opacity = 0;
            IsHitTestVisible = false;
            RenderTransformOrigin = new Point(0.5, 0.5);

            var combinaison = new TransformGroup();
            combinaison.Children.Add(_echelle);
            combinaison.Children.Add(_tour);
            RenderTransform = combinaison;

            var geometrie = new StreamGeometry();
            using (var contexte = geometrie.Open())
            {
                // The star is drawn on a 12-unit grid scaled by k; for taille 24, k is 2 and the
                // top tip lands at (12, 0).
                double k = taille / 12;
                contexte.BeginFigure(new Point(6 * k, 0), true, true);
                contexte.PolyLineTo(
                [
                    new Point(7.2 * k, 4.8 * k),
                    new Point(12 * k, 6 * k),
                    new Point(7.2 * k, 7.2 * k),
                    new Point(6 * k, 12 * k),
                    new Point(4.8 * k, 7.2 * k),
                    new Point(0, 6 * k),
                    new Point(4.8 * k, 4.8 * k)
                ], false, false);
            }
            geometrie.Freeze();

            Children.Add(new Path { Data = geometrie, Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0xE3, 0xA3)) });

            Animer.Brancher(this, () =>
            {
                BeginAnimation(OpacityProperty, Cycle(0, 1, 0));
                _echelle.BeginAnimation(ScaleTransform.ScaleXProperty, Cycle(0.3, 1, 0.3));
                _echelle.BeginAnimation(ScaleTransform.ScaleYProperty, Cycle(0.3, 1, 0.3));
                // The rotation keeps going the same way to 90°, and a four-pointed star looks
                // identical at 0° and 90°, so the loop has no visible jump.
                _tour.BeginAnimation(RotateTransform.AngleProperty, Cycle(0, 45, 90));
            }, () =>
            {
                BeginAnimation(OpacityProperty, null);
                _echelle.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                _echelle.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                _tour.BeginAnimation(RotateTransform.AngleProperty, null);
            });

            // Builds one cycle with keyframes at the start, the middle and the end; the second and
            // third steps are eased with SineEase.
            DoubleAnimationUsingKeyFrames Cycle(double v0, double v50, double v100)
            {
                var a = new DoubleAnimationUsingKeyFrames
                {
                    Duration = TimeSpan.FromSeconds(periode),
                    RepeatBehavior = RepeatBehavior.Forever,
                    BeginTime = TimeSpan.FromSeconds(-retard)
                };
                a.KeyFrames.Add(new LinearDoubleKeyFrame(v0, KeyTime.FromPercent(0)));
                a.KeyFrames.Add(new EasingDoubleKeyFrame(v50, KeyTime.FromPercent(0.5), new SineEase()));
                a.KeyFrames.Add(new EasingDoubleKeyFrame(v100, KeyTime.FromPercent(1), new SineEase()));
                return Animer.Sobre(a);
            }
        }
    }

    /// <summary>
    /// Un reflet : une bande claire qui glisse lentement en travers, en boucle.
    /// </summary>
    public sealed class RefletBalaye : Border
    {
        /// <summary>
        /// The offset is relative to the element's size: at -1.4, the band centred at 0.5 sits near
        /// -0.9, fully outside on the left.
        /// </summary>
        private readonly TranslateTransform _glisse = new(-1.4, 0);

        public RefletBalaye(double periode = 6, double retard = 1, byte eclat = 36)
        {
            IsHitTestVisible = false;
            var b = new LinearGradientBrush { StartPoint = new Point(0, 0.3), EndPoint = new Point(1, 0.7), RelativeTransform = _glisse };
            b.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 236, 200), 0.4));
            // With the default eclat of 36, the band centre is about 14% opaque, fading to
            // transparent 0.1 on either side.
            b.GradientStops.Add(new GradientStop(Color.FromArgb(eclat, 255, 236, 200), 0.5));
            b.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 236, 200), 0.6));
            Background = b;

            Animer.Brancher(this, () =>
            {
                var a = new DoubleAnimationUsingKeyFrames
                {
                    Duration = TimeSpan.FromSeconds(periode),
                    RepeatBehavior = RepeatBehavior.Forever,
                    BeginTime = TimeSpan.FromSeconds(retard)
                };
                a.KeyFrames.Add(new LinearDoubleKeyFrame(-1.4, KeyTime.FromPercent(0)));
                // The pass takes the first 55% of the period, then the band waits off to the
                // right; with the default 6 s, that is a 3.3 s sweep and a 2.7 s pause.
                a.KeyFrames.Add(new EasingDoubleKeyFrame(1.4, KeyTime.FromPercent(0.55), new SineEase { EasingMode = EasingMode.EaseInOut }));
                a.KeyFrames.Add(new LinearDoubleKeyFrame(1.4, KeyTime.FromPercent(1)));
                _glisse.BeginAnimation(TranslateTransform.XProperty, Animer.Sobre(a));
            }, () => _glisse.BeginAnimation(TranslateTransform.XProperty, null));
        }
    }
}
