using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace GameLauncher.Ui;

/// <summary>
/// Un nom propre, affiché une fois entier — jamais tranché.
///
/// <para>
/// Un <see cref="System.Windows.Controls.TextBlock"/> coupe un mot trop long au milieu quand son
/// conteneur est trop étroit : « Mon<br/>aie », « Aua<br/>las ». Or un nom est un bloc indivisible.
/// Le texte est donc d'abord <b>tenu sur une ligne</b>, à la taille voulue ; seulement quand il ne
/// tient pas, il est recoupé entre les espaces — jamais à l'intérieur d'un mot.
/// </para>
///
/// <para>
/// Le préfixe (« Pack : ») reste une <see cref="Run"/> de même police : c'est lui que
/// <see cref="CoupeDesNoms.Groupes"/> ancre au début de son groupe — il se replie avec le nom s'il
/// le faut, mais n'est jamais séparé de lui.
/// </para>
/// </summary>
public sealed class NomEntier : FrameworkElement
{
    /// <summary>
    /// Wrapping breaks only at spaces. Lines are cut in advance and joined with explicit breaks, so
    /// wrapping never splits a word.
    /// </summary>
    private readonly TextBlock _bloc = new()
    {
        TextWrapping = TextWrapping.Wrap,     // coupe entre les espaces
        TextTrimming = TextTrimming.None      // jamais de « … » : un nom s'arrête, il ne s'abrège pas
    };

    private string _texte = "";
    private string? _prefixe;
    private Brush? _pinceauPrefixe;
    private FrameworkElement? _pied;

    /// <summary>
    /// Key of the last layout computed. Null forces the next measure to lay the text out again.
    /// </summary>
    private string? _cle;                    // la disposition déjà retenue
    private double _hauteurReservee;
    private bool _piedCede;

    /// <summary>
    /// The block is always visual child 0. The foot, when set, is child 1.
    /// </summary>
    public NomEntier() => AddVisualChild(_bloc);

    /// <summary>
    /// Nom entier à la taille et à la graisse données ; le pinceau et la police sont des clés de ressources.
    /// </summary>
    public static NomEntier Creer(string texte, string pinceau, double taille, FontWeight graisse, string police = "FontDisplay")
    {
        var nom = new NomEntier { Texte = texte };
        TextElement.SetFontSize(nom, taille);
        TextElement.SetFontWeight(nom, graisse);
        nom.SetResourceReference(TextElement.ForegroundProperty, pinceau);
        nom.SetResourceReference(TextElement.FontFamilyProperty, police);
        return nom;
    }

    /// <summary>Le nom affiché (null = vide).</summary>
    public string Texte
    {
        get => _texte;
        set
        {
            // A null name becomes the empty string, so the layout code never sees null.
            _texte = value ?? "";
            Invalider();
        }
    }

    /// <summary>Plancher en dessous duquel on ne réduit plus (défaut 10.5).</summary>
    public double TailleMin { get; set; } = 10.5;

    /// <summary>Nombre maximum de lignes retenues (défaut 2).</summary>
    public int LignesMax { get; set; } = 2;

    /// <summary>Lignes que le nom retient pour la taille qui a été retenue.</summary>
    public IReadOnlyList<string> LignesRetenues { get; private set; } = System.Array.Empty<string>();

    /// <summary>
    /// Plus petite taille essayée pour tenir le texte sur une seule ligne (0 = la taille de base).
    /// </summary>
    public double TailleMinSurUneLigne { get; set; }

    /// <summary>
    /// Taille de départ d'un texte sur plusieurs lignes (0 = la taille de base), bornée par la taille
    /// de base et par le plancher.
    /// </summary>
    public double TailleSurPlusieursLignes { get; set; }

    /// <summary>
    /// Nombre de lignes réservées à ce nom pour la taille de base (0 = pas de hauteur réservée).
    /// </summary>
    public int LignesReservees { get; set; }

    /// <summary>Préfixe posé devant le nom, jamais séparé de lui (vide = aucun).</summary>
    public string? Prefixe
    {
        get => _prefixe;
        set
        {
            // A whitespace-only prefix counts as none. Trimming keeps the prefix identical to the
            // start of the first laid-out line, which Poser checks.
            _prefixe = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            Invalider();
        }
    }

    /// <summary>Pinceau du préfixe. null = couleur du nom.</summary>
    public Brush? PinceauPrefixe
    {
        get => _pinceauPrefixe;
        set { _pinceauPrefixe = value; Invalider(); }
    }

    /// <summary>Bloc collé au BAS du nom.</summary>
    public FrameworkElement? Pied
    {
        get => _pied;
        set
        {
            // Setting the same foot again is a no-op. A foot is never removed and added twice.
            if (ReferenceEquals(_pied, value)) return;
            if (_pied != null) RemoveVisualChild(_pied);
            _pied = value;
            if (_pied != null) AddVisualChild(_pied);
            Invalider();
        }
    }

    /// <summary>
    /// Le pied peut céder sa hauteur au nom quand celui-ci, dans la hauteur réservée, tomberait sous
    /// <see cref="TailleMin"/>.
    /// </summary>
    public bool PiedCedable { get; set; }

    /// <summary>Alignement du bloc rendu.</summary>
    public TextAlignment Alignement
    {
        get => _bloc.TextAlignment;
        set => _bloc.TextAlignment = value;
    }

    /// <summary>Taille retenue après la dernière mesure.</summary>
    public double TailleRetenue => _bloc.FontSize;

    /// <summary>Le pied a rendu sa place.</summary>
    public bool PiedCede => _piedCede;

    /// <summary>
    /// Must agree with GetVisualChild: 1 without a foot, 2 with one.
    /// </summary>
    protected override int VisualChildrenCount => _pied != null ? 2 : 1;

    protected override Visual GetVisualChild(int index) => index switch
    {
        0 => _bloc,
        1 when _pied != null => _pied,
        _ => throw new System.ArgumentOutOfRangeException(nameof(index))
    };

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // La police est héritée du parent : sa mesure doit être refaite.
        if (e.Property == TextElement.FontSizeProperty
            || e.Property == TextElement.FontFamilyProperty
            || e.Property == TextElement.FontWeightProperty
            || e.Property == TextElement.FontStyleProperty
            || e.Property == TextElement.FontStretchProperty
            || e.Property == TextOptions.TextFormattingModeProperty)
            Invalider();
    }

    /// <summary>
    /// Clearing the key makes the next measure redo the layout even if the computed key would
    /// match.
    /// </summary>
    private void Invalider()
    {
        _cle = null;
        InvalidateMeasure();
    }

    protected override Size MeasureOverride(Size disponible)
    {
        var police = new Typeface(TextElement.GetFontFamily(this), TextElement.GetFontStyle(this),
                                  TextElement.GetFontWeight(this), TextElement.GetFontStretch(this));
        var mode = TextOptions.GetTextFormattingMode(this);
        double dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        double Largeur(string texte, double taille)
            => new FormattedText(texte, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                                 police, taille, Brushes.Black, null, mode, dip).Width;

        // Height of N lines of "Ag", covering ascenders and descenders. Zero or fewer lines count
        // as one.
        double TailleLignes(int lignes, double taille)
            => new FormattedText(string.Join("\n", Enumerable.Repeat("Ag", System.Math.Max(1, lignes))),
                                 CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                                 police, taille, Brushes.Black, null, mode, dip).Height;

        double largeur = disponible.Width;

        // The foot is measured first because its height is part of the key and can be yielded to
        // the name.
        _pied?.Measure(new Size(largeur, double.PositiveInfinity));
        double piedHauteur = _pied?.DesiredSize.Height ?? 0;

        // La clé fixe le texte mesuré, sa largeur, la typo et l'espace retenu pour le pied :
        // tant qu'elle ne change pas, la disposition retenue reste.
        string cle = string.Create(CultureInfo.InvariantCulture,
            $"{_prefixe}\u0001{_texte}\u0001{largeur:R}\u0001{TextElement.GetFontSize(this):R}\u0001" +
            $"{police.FontFamily}\u0001{police.Weight}\u0001{police.Style}\u0001{mode}\u0001{dip:R}\u0001" +
            $"{TailleMinSurUneLigne}\u0001{TailleSurPlusieursLignes}\u0001{TailleMin}\u0001{LignesMax}\u0001" +
            $"{LignesReservees}\u0001{piedHauteur:R}\u0001{PiedCedable}");

        if (cle != _cle)
        {
            _cle = cle;
            // The prefix and name are split together, and the prefix is passed so it stays at the
            // start of its group.
            var groupes = CoupeDesNoms.Groupes(_prefixe == null ? _texte : _prefixe + " " + _texte, _prefixe);
            // An infinite width, or nothing to split, skips fitting entirely.
            bool sansMesure = double.IsInfinity(largeur) || groupes.Count == 0;
            bool hauteurFixe = LignesReservees > 0;
            double tailleBase = TextElement.GetFontSize(this);
            // Un TailleMinSurUneLigne supérieur à la taille de base ne monte pas la taille.
            double tailleUneLigne = TailleMinSurUneLigne > 0 ? System.Math.Min(TailleMinSurUneLigne, tailleBase) : tailleBase;
            // The floor never exceeds the base size. Example: TailleMin 10.5 and base 9 give 9.
            double tailleMin = System.Math.Min(TailleMin, tailleBase);

            // The reserved height is measured at the base size, not at the size chosen below.
            _hauteurReservee = hauteurFixe ? TailleLignes(LignesReservees, tailleBase) : 0;
            // Reset before each layout, because only DisposerCase can set it again.
            _piedCede = false;

            CoupeDesNoms.Disposition disposition;
            if (sansMesure)
                // Pas de mesure : pas de largeur utile, ou rien à couper.
                disposition = new CoupeDesNoms.Disposition(tailleBase, [string.Join(" ", groupes)]);
            else
                (disposition, _piedCede) = CoupeDesNoms.DisposerCase(groupes, largeur, LignesMax, tailleBase, tailleUneLigne, tailleMin, Largeur,
                                            hauteurFixe, TailleLignes, _hauteurReservee,
                                            _pied != null && PiedCedable ? piedHauteur : 0,
                                            TailleSurPlusieursLignes);
            Poser(disposition);
        }

        // Lines are already broken, so the block is measured without constraint and never wraps
        // them again.
        _bloc.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Size emprise = _bloc.DesiredSize;
        // Avec une hauteur réservée, le pied s'ajoute sous elle ; sinon il s'ajoute sous le nom.
        double hauteur = _hauteurReservee > 0
            ? System.Math.Max(emprise.Height, _hauteurReservee + piedHauteur)
            : emprise.Height + piedHauteur;

        // Le pied cédé reste mesuré, mais il est invisible et ne reçoit plus les clics.
        if (_pied != null)
        {
            // Opacity 0 hides the foot but keeps its place in the layout.
            _pied.Opacity = _piedCede ? 0 : 1;
            _pied.IsHitTestVisible = !_piedCede;
        }

        // Never wider than the available width. With infinite width, the block's natural width is
        // used.
        return new Size(double.IsInfinity(largeur) ? emprise.Width : System.Math.Min(emprise.Width, largeur), hauteur);
    }

    protected override Size ArrangeOverride(Size taille)
    {
        double piedHauteur = _pied?.DesiredSize.Height ?? 0;
        double haut = 0;

        if (_hauteurReservee > 0)
        {
            // A yielded foot frees its height, so the name is centred over the whole height.
            double dispo = _piedCede ? taille.Height : System.Math.Max(0, taille.Height - piedHauteur);
            // Rounded to whole units. Example: 56 − 16 = 40, block 30 gives 5. Never negative.
            haut = System.Math.Max(0, System.Math.Round((dispo - _bloc.DesiredSize.Height) / 2));
        }

        _bloc.Arrange(new Rect(0, haut, taille.Width, _bloc.DesiredSize.Height));
        // The foot is pinned to the bottom edge. Its top is clamped to 0 if the element is
        // shorter.
        _pied?.Arrange(new Rect(0, System.Math.Max(0, taille.Height - piedHauteur), taille.Width, piedHauteur));
        return taille;
    }

    private void Poser(CoupeDesNoms.Disposition disposition)
    {
        LignesRetenues = disposition.Lignes;

        if (_bloc.FontSize != disposition.Taille)
            _bloc.FontSize = disposition.Taille;

        _bloc.Inlines.Clear();
        for (int i = 0; i < disposition.Lignes.Count; i++)
        {
            string ligne = disposition.Lignes[i];
            if (i > 0) _bloc.Inlines.Add(new LineBreak());

            // The prefix gets its own run and colour only on the first line, and only if that line
            // really starts with it.
            if (i == 0 && _prefixe != null && ligne.StartsWith(_prefixe, System.StringComparison.Ordinal))
            {
                var run = new Run(_prefixe);
                if (_pinceauPrefixe != null) run.Foreground = _pinceauPrefixe;
                _bloc.Inlines.Add(run);
                // The rest keeps the space that followed the prefix.
                ligne = ligne[_prefixe.Length..];
            }
            _bloc.Inlines.Add(new Run(ligne));
        }
    }

}
