/*
 * Helpers for a nested intro sequence on the main window. Elements registered with Apparaitre have
 * their opacity, and optionally a slide offset, driven from a shared timeline value, each with its
 * own easing curve. Every property touched is first recorded by Retenir. Terminer undoes the run:
 * it detaches the frame and state handlers, restores the recorded values, removes the overlay
 * panels and clears the window's reference to this instance.
 */
using System.Net.Http;
using GameLauncher.Ui;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
namespace GameLauncher;

public partial class MainWindow
{
    private sealed partial class Entree
    {
        /// <summary>
        /// Debut and Fin bound the stretch of the timeline over which Courbe maps progress; Dx and
        /// Dy are the starting offset, which shrinks to zero as the curve reaches 1.
        /// </summary>
        private sealed record Apparition(UIElement Element, TranslateTransform? Glisse, double Debut,
                                         double Fin, double Dx, double Dy, Func<double, double> Courbe);

        public void Terminer()
        {
            // The flag makes repeated calls do nothing, so handlers are not detached and values
            // not restored twice.
            if (_fini) return;
            _fini = true;
            CompositionTarget.Rendering -= Image;
            _fenetre.StateChanged -= FenetreChange;
            _horloge.Stop();
            if (!_cliquable) RendreLesClics();
            // Restoring in reverse means that if a property was retained twice, its earliest
            // recorded value is applied last and wins.
            for (int i = _retenues.Count - 1; i >= 0; i--)
            {
                var (objet, propriete, valeur) = _retenues[i];
                // UnsetValue from ReadLocalValue means no local value existed, so it is cleared
                // rather than set, letting styles and inheritance apply again.
                if (valeur == DependencyProperty.UnsetValue) objet.ClearValue(propriete);
                else objet.SetValue(propriete, valeur);
            }
            foreach (Panel? calque in new Panel?[] { _dessous, _dessus })
            {
                if (calque?.Parent is Panel parent) parent.Children.Remove(calque);
            }
            _porte.RemettreEnPlace();
            if (_fenetre._deverrouille)
            {
                _fenetre.SignInHost.Visibility = Visibility.Collapsed;
                _fenetre.LangueButton.Visibility = Visibility.Collapsed;
            }
            if (_fenetre._entree == this) _fenetre._entree = null;
        }

        private void Retenir(DependencyObject objet, DependencyProperty propriete) =>
            _retenues.Add((objet, propriete, objet.ReadLocalValue(propriete)));

        private static double Borne(double x) => Math.Clamp(x, 0, 1);
        /// <summary>
        /// Maps t to progress within the window a to b, clamped to [0,1]; for example t=0.5, a=0.2,
        /// b=0.6 gives 0.75.
        /// </summary>
        private static double P(double t, double a, double b) => Borne((t - a) / (b - a));
        private static double Lerp(double a, double b, double x) => a + (b - a) * x;

        private static double Lineaire(double x) => x;
        /// <summary>
        /// Cubic ease-in-out: x=0.25 gives 0.0625 and x=0.75 gives 0.9375, symmetric about the
        /// midpoint.
        /// </summary>
        private static double EntreeEtSortie(double x) => x < 0.5 ? 4 * x * x * x : 1 - Math.Pow(-2 * x + 2, 3) / 2;
        private static double Sortie(double x) => 1 - Math.Pow(1 - x, 3);

        private static double Sinus(double x) => -(Math.Cos(Math.PI * x) - 1) / 2;

        private void Apparaitre(UIElement element, double debut, double fin, double dx, double dy,
                                Func<double, double> courbe)
        {
            Retenir(element, UIElement.OpacityProperty);
            TranslateTransform? glisse = null;
            if (dx != 0 || dy != 0)
            {
                Retenir(element, UIElement.RenderTransformProperty);
                glisse = new TranslateTransform(dx, dy);
                element.RenderTransform = glisse;
            }
            _apparitions.Add(new Apparition(element, glisse, debut, fin, dx, dy, courbe));
        }

        private static void Poser(Apparition apparition, double tv)
        {
            // With Sortie at progress 0.5, v is 0.875, so opacity is 0.875 and an element that
            // started 40 px down sits 5 px down.
            double v = apparition.Courbe(P(tv, apparition.Debut, apparition.Fin));
            apparition.Element.Opacity = v;
            if (apparition.Glisse is { } t)
            {
                t.X = apparition.Dx * (1 - v);
                t.Y = apparition.Dy * (1 - v);
            }
        }

        private void Flouter(UIElement element, double rayon)
        {
            if (!_flou) return;
            // Radii at or below 0.05 remove the effect entirely instead of keeping a near-zero
            // blur.
            if (rayon <= 0.05)
            {
                if (element.Effect != null) element.Effect = null;
                return;
            }
            // An existing BlurEffect is reused and only its radius changed, rather than being
            // replaced.
            if (element.Effect is BlurEffect flou) { flou.Radius = rayon; return; }
            element.Effect = new BlurEffect { Radius = rayon };
        }

        private static Point PositionDeMiseEnPage(FrameworkElement element, Visual reference)
        {
            // GetOffset is relative to the visual parent, so the point is mapped from the parent's
            // space into the reference's space. The element's own RenderTransform, such as a slide
            // offset, is therefore not included.
            var grille = (Visual)VisualTreeHelper.GetParent(element);
            var origine = VisualTreeHelper.GetOffset(element);
            return grille.TransformToVisual(reference).Transform(new Point(origine.X, origine.Y));
        }
    }
}
