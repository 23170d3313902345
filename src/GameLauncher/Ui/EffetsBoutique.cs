/*
 * Plays short WPF animations for the shop: a burst of an expanding ring and six coins on a given
 * Canvas at a point, a one-shot glow on a button, and a damped swing on a RotateTransform.
 * Jaillir, Reflet and Tinter return at once when Animer.Autorise is false. Elements added to the
 * canvas remove themselves when their opacity animation completes, so the canvas holds them only
 * while they play. Reflet and ArreterLeReflet share the button's Effect: a glow clears itself only
 * if it is still the current effect, and stopping drops any DropShadowEffect on the button.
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
    /// Les effets de la Boutique : l'éclat d'un achat, la tape sur le compteur.
    /// </summary>
    public static class EffetsBoutique
    {
        /// <summary>
        /// L'emplette : une onde ambre s'élargit depuis l'origine et six pièces
        /// s'en éloignent en s'effaçant, le tout posé sur le calque donné.
        /// </summary>
        public static void Jaillir(Canvas calque, Point origine)
        {
            if (!Animer.Autorise) return;

            (double dx, double dy, double taille)[] plein =
            [
                (-70, -150, 28), (64, -170, 28), (-14, -205, 32),
                (100, -105, 24), (-104, -88, 24), (28, -135, 26)
            ];

            // The 60×60 ring starts at scale 0.2 around its centre, about 12 px across, and grows
            // to 2.6, about 156 px, over 700 ms.
            var anneau = new Ellipse { Width = 60, Height = 60, Stroke = new SolidColorBrush(Color.FromArgb(204, 240, 190, 110)), StrokeThickness = 2, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new ScaleTransform(0.2, 0.2), IsHitTestVisible = false };
            // Subtracting half of the 60 px size centres the ring on origine.
            Canvas.SetLeft(anneau, origine.X - 30);
            Canvas.SetTop(anneau, origine.Y - 30);
            calque.Children.Add(anneau);
            TimeSpan dureeOnde = TimeSpan.FromMilliseconds(700);
            var echelle = (ScaleTransform)anneau.RenderTransform;
            echelle.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.2, 2.6, dureeOnde) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            echelle.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.2, 2.6, dureeOnde) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            var disparition = new DoubleAnimation(0.9, 0, dureeOnde);
            // Only the opacity animation removes the ring; the scale animations end at the same
            // moment, so nothing stays on the layer after 700 ms.
            disparition.Completed += (_, _) => calque.Children.Remove(anneau);
            anneau.BeginAnimation(UIElement.OpacityProperty, disparition);

            foreach ((double dx, double dy, double taille) in plein)
            {
                var piece = Icones.Piece(taille);
                piece.IsHitTestVisible = false;
                var t = new TranslateTransform();
                TimeSpan total = TimeSpan.FromMilliseconds(950);
                var monte = new CubicEase { EasingMode = EasingMode.EaseOut };
                // Builds one axis track: 0 at the start, eased out to sommet at 60% of 950 ms (570
                // ms), then drifting to fin by the end. For the coin (-70, -150): X goes 0 → -70 →
                // -82.6 and Y goes 0 → -150 → -123, so coins rise, then spread sideways while
                // sinking slightly.
                DoubleAnimationUsingKeyFrames Monte(double sommet, double fin)
                {
                    var a = new DoubleAnimationUsingKeyFrames { Duration = total };
                    a.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
                    a.KeyFrames.Add(new EasingDoubleKeyFrame(sommet, KeyTime.FromPercent(0.6), monte));
                    a.KeyFrames.Add(new EasingDoubleKeyFrame(fin, KeyTime.FromPercent(1), new SineEase()));
                    return a;
                }
                t.BeginAnimation(TranslateTransform.XProperty, Monte(dx, dx * 1.18));
                t.BeginAnimation(TranslateTransform.YProperty, Monte(dy, dy * 0.82));
                var pousse = new ScaleTransform(0.4, 0.4);
                piece.RenderTransformOrigin = new Point(0.5, 0.5);
                // The scale comes before the translation in the group, so growing from 0.4 to 1
                // over the first 400 ms does not shrink or stretch the distance travelled.
                piece.RenderTransform = new TransformGroup { Children = { pousse, t } };
                pousse.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.4, 1, TimeSpan.FromMilliseconds(400)));
                pousse.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.4, 1, TimeSpan.FromMilliseconds(400)));
                // Centres the coin on origine, using taille as its width and height.
                Canvas.SetLeft(piece, origine.X - taille / 2);
                Canvas.SetTop(piece, origine.Y - taille / 2);
                calque.Children.Add(piece);

                // Opacity holds at 1 until 65% of the run (about 618 ms), then fades linearly to 0
                // at 950 ms, when the coin is removed.
                var effacement = new DoubleAnimationUsingKeyFrames { Duration = total };
                effacement.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0)));
                effacement.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.65)));
                effacement.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));
                effacement.Completed += (_, _) => calque.Children.Remove(piece);
                piece.BeginAnimation(UIElement.OpacityProperty, effacement);
            }
        }

        /// <summary>La teinte du reflet qui invite à cliquer « Choisir ».</summary>
        public static readonly Color CouleurReflet = Color.FromRgb(0x6F, 0xD8, 0xFF);

        /// <summary>
        /// Un reflet passe une fois sur le bouton : une lueur de la teinte donnée qui monte puis s'éteint.
        /// </summary>
        public static void Reflet(Button bouton, Color teinte, double rayon)
        {
            if (!Animer.Autorise) return;
            // ShadowDepth 0 puts the shadow directly behind the button so it reads as a halo; it
            // starts invisible.
            var lueur = new System.Windows.Media.Effects.DropShadowEffect { Color = teinte, BlurRadius = rayon, ShadowDepth = 0, Opacity = 0 };
            bouton.Effect = lueur;
            var eclat = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(900) };
            // With no frame at 0%, the track starts from the effect's opacity of 0, peaks at 0.95
            // around 270 ms and falls back to 0 at 900 ms.
            eclat.KeyFrames.Add(new EasingDoubleKeyFrame(0.95, KeyTime.FromPercent(0.3), new SineEase()));
            eclat.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromPercent(1), new SineEase()));
            // The identity check stops an older glow's completion from clearing a newer glow that
            // a later Reflet call has put on the button.
            eclat.Completed += (_, _) => { if (bouton.Effect == lueur) bouton.Effect = null; };
            lueur.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.OpacityProperty, eclat);
        }

        /// <summary>Coupe le reflet en cours sur le bouton.</summary>
        public static void ArreterLeReflet(Button bouton)
        {
            if (bouton.Effect is System.Windows.Media.Effects.DropShadowEffect lueur)
            {
                // Passing null removes the running opacity animation from the effect before the
                // effect is dropped from the button.
                lueur.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.OpacityProperty, null);
                bouton.Effect = null;
            }
        }

        /// <summary>
        /// La tape sur le compteur quand les pièces changent de main : un balancement amorti.
        /// </summary>
        public static void Tinter(RotateTransform balancier)
        {
            if (!Animer.Autorise) return;

            // The angle swings 0 → -9° at about 123 ms → 7° at 280 ms → -3° at 420 ms → 0 at 560
            // ms, each swing smaller, so the counter rocks and settles.
            var coup = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(560) };
            coup.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
            coup.KeyFrames.Add(new EasingDoubleKeyFrame(-9, KeyTime.FromPercent(0.22), new SineEase()));
            coup.KeyFrames.Add(new EasingDoubleKeyFrame(7, KeyTime.FromPercent(0.5), new SineEase()));
            coup.KeyFrames.Add(new EasingDoubleKeyFrame(-3, KeyTime.FromPercent(0.75), new SineEase()));
            coup.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromPercent(1), new SineEase()));
            // Only the given transform's angle is animated, so the swing shows only if that
            // transform is in use on an element.
            balancier.BeginAnimation(RotateTransform.AngleProperty, coup);
        }
    }
}
