/*
 * Play button whose progress fill and rounded clip follow its size and progress properties.
 * OnApplyTemplate fetches the PART_Remplissage and PART_Interieur template parts. Poser then clips
 * the inner part to a rectangle with 12-pixel rounded corners at the button's current size, and
 * sets the fill width to the progress fraction. Poser runs after template application, on every
 * resize, and whenever EnProgression, Indetermine or Pourcent changes. The label, sub-label and
 * maintenance properties run no code here.
 */
using System.Windows;
using System.Windows.Controls;

namespace GameLauncher.Ui;

/// <summary>
/// Le bouton Jouer. Pendant un téléchargement, un remplissage monte de gauche à droite
/// jusqu’au pourcentage exact. Tout reste rogné aux coins du bouton.
/// </summary>
public sealed class BoutonJouer : Button
{
    /// <summary>
    /// Both parts stay null if the template lacks them or they are not FrameworkElements; Poser
    /// then skips the matching step.
    /// </summary>
    private FrameworkElement? _remplissage;
    private FrameworkElement? _interieur;

    /// <summary>Vrai pendant un téléchargement (remplissage accent visible).</summary>
    public bool EnProgression {
        get => (bool)GetValue(EnProgressionProperty);
        set => SetValue(EnProgressionProperty, value);
    }

    /// <summary>Vrai quand l’avancement est inconnu.</summary>
    public bool Indetermine {
        get => (bool)GetValue(IndetermineProperty);
        set => SetValue(IndetermineProperty, value);
    }

    /// <summary>Avancement 0‑100 du téléchargement en cours.</summary>
    public double Pourcent {
        get => (double)GetValue(PourcentProperty);
        set => SetValue(PourcentProperty, value);
    }

    /// <summary>Texte court affiché dans le bouton pendant l’action (« Vérification », « Téléchargement »…).</summary>
    public string LibelleProgression {
        get => (string)GetValue(LibelleProgressionProperty);
        set => SetValue(LibelleProgressionProperty, value);
    }

    /// <summary>
    /// Le détail de ce qui occupe le lanceur. Vide hors action.
    /// </summary>
    public string SousLibelle {
        get => (string)GetValue(SousLibelleProperty);
        set => SetValue(SousLibelleProperty, value);
    }

    public bool Maintenance {
        get => (bool)GetValue(MaintenanceProperty);
        set => SetValue(MaintenanceProperty, value);
    }

    /// <summary>
    /// The clip and the fill width both depend on ActualWidth, so a resize must recompute them.
    /// </summary>
    public BoutonJouer() => SizeChanged += (_, _) => Poser();

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _remplissage = GetTemplateChild("PART_Remplissage") as FrameworkElement;
        _interieur = GetTemplateChild("PART_Interieur") as FrameworkElement;
        // Property changes made before the template existed found null parts, so the layout is
        // applied again once the parts are known.
        Poser();
    }

    private void Poser()
    {
        double fraction;
        // Skipped before the first layout pass, while ActualWidth is still 0, so no zero-sized
        // clip is set.
        if (_interieur is not null && ActualWidth > 0) {
            var cadre = new System.Windows.Media.RectangleGeometry(
                new Rect(0, 0, ActualWidth, ActualHeight), 12, 12);
            // A new frozen geometry is built on each call rather than resizing the previous one.
            cadre.Freeze();
            _interieur.Clip = cadre;
        }
        if (_remplissage is null)
            return;
        // Example: Pourcent 45 on a 200-pixel button gives 0.45 and a 90-pixel fill; 130 clamps to
        // 1 and -5 to 0. While indeterminate or idle, the fill shrinks to 0.
        fraction = EnProgression && !Indetermine ? Math.Clamp(Pourcent / 100.0, 0, 1) : 0;
        _remplissage.Width = Math.Max(0, ActualWidth * fraction);
    }

    /// <summary>
    /// This and the next two properties call Poser on change, so a binding update redraws the fill
    /// immediately.
    /// </summary>
    public static readonly DependencyProperty EnProgressionProperty =
        DependencyProperty.Register(nameof(EnProgression), typeof(bool), typeof(BoutonJouer),
            new PropertyMetadata(false, (d, _) => ((BoutonJouer)d).Poser()));

    public static readonly DependencyProperty IndetermineProperty =
        DependencyProperty.Register(nameof(Indetermine), typeof(bool), typeof(BoutonJouer),
            new PropertyMetadata(false, (d, _) => ((BoutonJouer)d).Poser()));

    public static readonly DependencyProperty PourcentProperty =
        DependencyProperty.Register(nameof(Pourcent), typeof(double), typeof(BoutonJouer),
            new PropertyMetadata(0.0, (d, _) => ((BoutonJouer)d).Poser()));

    /// <summary>
    /// This and the next two properties have no change callback, so setting them triggers no code
    /// in this class.
    /// </summary>
    public static readonly DependencyProperty LibelleProgressionProperty =
        DependencyProperty.Register(nameof(LibelleProgression), typeof(string), typeof(BoutonJouer),
            new PropertyMetadata(""));

    public static readonly DependencyProperty SousLibelleProperty =
        DependencyProperty.Register(nameof(SousLibelle), typeof(string), typeof(BoutonJouer),
            new PropertyMetadata(""));

    public static readonly DependencyProperty MaintenanceProperty =
        DependencyProperty.Register(nameof(Maintenance), typeof(bool), typeof(BoutonJouer),
            new PropertyMetadata(false));
}
