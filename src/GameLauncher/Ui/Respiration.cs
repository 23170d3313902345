using System.Windows;
using System.Windows.Media;

namespace GameLauncher.Ui;

/// <summary>
/// Propriétés attachées qui font flotter ou respirer un élément.
/// </summary>
public static class Respiration
{
    /// <summary>Monte-et-descend en pixels. Zéro : pas d'animation posée.</summary>
    public static readonly DependencyProperty FlotteProperty =
        DependencyProperty.RegisterAttached("Flotte", typeof(double), typeof(Respiration),
            new PropertyMetadata(0.0, Brancher));

    /// <summary>Gonflement en hauteur (1 à 1,025), depuis la base de l'élément : un léger
    /// élargissement en hauteur se lit comme un souffle.</summary>
    public static readonly DependencyProperty SouffleProperty =
        DependencyProperty.RegisterAttached("Souffle", typeof(bool), typeof(Respiration),
            new PropertyMetadata(false, Brancher));

    /// <summary>Période de l'animation.</summary>
    public static readonly DependencyProperty PeriodeProperty =
        DependencyProperty.RegisterAttached("Periode", typeof(double), typeof(Respiration),
            new PropertyMetadata(4.0));

    /// <summary>Décalage de départ : des éléments posés côte à côte ne doivent pas tous
    /// monter en même temps.</summary>
    public static readonly DependencyProperty DecalageProperty =
        DependencyProperty.RegisterAttached("Decalage", typeof(double), typeof(Respiration),
            new PropertyMetadata(0.0));

    private static readonly DependencyProperty BrancheProperty =
        DependencyProperty.RegisterAttached("Branche", typeof(bool), typeof(Respiration),
            new PropertyMetadata(false));

    public static double GetFlotte(DependencyObject d) => (double)d.GetValue(FlotteProperty);
    public static void SetFlotte(DependencyObject d, double v) => d.SetValue(FlotteProperty, v);
    public static bool GetSouffle(DependencyObject d) => (bool)d.GetValue(SouffleProperty);
    public static void SetSouffle(DependencyObject d, bool v) => d.SetValue(SouffleProperty, v);
    public static double GetPeriode(DependencyObject d) => (double)d.GetValue(PeriodeProperty);
    public static void SetPeriode(DependencyObject d, double v) => d.SetValue(PeriodeProperty, v);
    public static double GetDecalage(DependencyObject d) => (double)d.GetValue(DecalageProperty);
    public static void SetDecalage(DependencyObject d, double v) => d.SetValue(DecalageProperty, v);

    private static void Brancher(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element || (bool)element.GetValue(BrancheProperty))
        {
            return;
        }
        element.SetValue(BrancheProperty, true);

        // La transformée posée ici plutôt que dans le XAML, pour que poser la propriété
        // suffise partout et que l'ordre des transformées soit toujours le même :
        // souffle d'abord, flottement après — le chiffre gonfle ainsi depuis sa base.
        TranslateTransform? flotte = null;
        ScaleTransform? souffle = null;
        void Installer()
        {
            if (flotte is not null)
            {
                return;
            }
            flotte = new TranslateTransform();
            souffle = new ScaleTransform();
            element.RenderTransformOrigin = new Point(0.5, 1);

            var groupe = new TransformGroup();

            // Le RenderTransform d'origine est posé AVANT : autrement un élément qui en
            // avait déjà un le perdrait.
            var origine = element.RenderTransform;
            if (origine is not null && !ReferenceEquals(origine, Transform.Identity))
            {
                groupe.Children.Add(origine);
            }
            groupe.Children.Add(souffle);
            groupe.Children.Add(flotte);
            element.RenderTransform = groupe;
        }

        Animer.Brancher(element,
            () =>
            {
                Installer();
                double periode = GetPeriode(element);
                double decalage = GetDecalage(element);

                double haut = GetFlotte(element);
                if (haut > 0)
                {
                    flotte!.BeginAnimation(TranslateTransform.YProperty, Animer.VaEtVient(0, -haut, periode, decalage));
                }

                if (GetSouffle(element))
                {
                    souffle!.BeginAnimation(ScaleTransform.ScaleYProperty, Animer.VaEtVient(1, 1.025, periode, decalage));
                }
            },
            () =>
            {
                flotte?.BeginAnimation(TranslateTransform.YProperty, null);
                souffle?.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            });
    }
}
