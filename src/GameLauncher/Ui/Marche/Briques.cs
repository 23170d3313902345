using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace GameLauncher.Ui;

/// <summary>Les briques graphiques de tous les écrans : chaque chiffre, chaque puce, chaque
///          case d'objet est fait ici, d'une seule façon.</summary>
internal static class Briques
{
    private const char Insecable = '\u00A0';

    /// <summary>Le nombre, espaces des groupes de milliers insécables, une décimale au plus.</summary>
    public static string Nb(double valeur) => valeur.ToString("#,0.#", Formats.Culture).Replace(' ', Insecable);

    /// <summary>« 1 234,5 kamas », au singulier ou au pluriel selon la langue.</summary>
    public static string Kamas(double valeur) => $"{Nb(valeur)}{Insecable}{(Plusieurs(valeur) ? Loc.T("marche.kama.plus") : Loc.T("marche.kama.un"))}";

    /// <summary>« 25 % », les espaces insécables.</summary>
    public static string Pct(double valeur) => Loc.F("marche.pct", Nb(valeur)).Replace(' ', Insecable);

    /// <summary>Pluriel ? En français à partir de 2, dans les autres langues tout sauf 1.</summary>
    public static bool Plusieurs(double n) => Loc.Code == "fr" ? n >= 2 : Math.Abs(n - 1) > 1e-9;

    /// <summary>Nombre suivi de son nom, au pluriel ou pas — l'espace reste insécable.</summary>
    public static string Pl(double n, string un, string plusieurs) =>
        $"{Nb(n)}{Insecable}{(Plusieurs(n) ? plusieurs : un)}";

    /// <summary>« 12 juil. », ou la chaîne telle quelle si ce n'est pas un jour — vide si nulle.</summary>
    public static string Dc(string iso) =>
        Jour(iso) is { } d ? d.ToString("d MMM", Formats.Culture).Replace(' ', Insecable) : iso ?? "";

    /// <summary>Le jour dans la chaîne ISO, <see langword="null"/> si elle n'en est pas un.</summary>
    public static DateOnly? Jour(string iso) =>
        DateOnly.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None,
            out var jour) ? jour : null;

    /// <summary>« à l'unité », ou « lot de N » au-delà d'un.</summary>
    public static string LotTxt(int lot) => lot <= 1 ? Loc.T("marche.a.unite")
                                                     : Loc.F("marche.lot.de", Nb(lot));

    /// <summary>Le texte sans accents ni casse, pour comparer — « Velours écarlate » retrouvé
    ///          en tapant « velours ».</summary>
    public static string Plat(string texte)
    {
        // FormD splits an accented letter into its base letter plus combining marks. The marks are
        // NonSpacingMark and are dropped below, so "é" becomes "e".
        var sansAccent = texte.Normalize(NormalizationForm.FormD);
        var nu = new StringBuilder(sansAccent.Length);
        foreach (var c in sansAccent)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) nu.Append(c);
        // Recomposing and lowercasing with the invariant culture keeps the key the same whatever
        // the user's culture.
        return nu.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
    }

    /// <summary>La clé de tri d'un type d'objet : sans accents ni casse.</summary>
    public static string CleType(string type) => Plat(type);

    public static Brush Geler(string teinte)
    {
        // The string must be a colour ColorConverter understands, or the call throws. In
        // "#AARRGGBB" the first pair is the alpha. Freezing makes the brush immutable and
        // shareable across threads, which the static fields below need.
        var pinceau = new SolidColorBrush((Color)ColorConverter.ConvertFromString(teinte));
        pinceau.Freeze();
        return pinceau;
    }

    /// <summary>Le mélange de deux teintes unies dans l'espace Oklab, <paramref name="part"/>
    ///          de la première, le reste de la seconde.</summary>
    public static Brush Melange(Brush premiere, Brush seconde, double part)
    {
        // Both brushes must be SolidColorBrush, otherwise the cast throws. part 1 gives the first
        // colour, 0 the second, 0.5 the midpoint in Oklab.
        var a = VersOklab(((SolidColorBrush)premiere).Color);
        var b = VersOklab(((SolidColorBrush)seconde).Color);
        var pinceau = new SolidColorBrush(DepuisOklab(a.L * part + b.L * (1 - part),
                                                      a.A * part + b.A * (1 - part),
                                                      a.B * part + b.B * (1 - part)));
        pinceau.Freeze();
        return pinceau;
    }

    static (double L, double A, double B) VersOklab(Color c)
    {
        static double Lineaire(byte v)
        {
            var h = v / 255d;
            // Undoes the sRGB transfer curve: linear segment below 0.04045, power 2.4 above.
            return h <= 0.04045 ? h / 12.92 : Math.Pow((h + 0.055) / 1.055, 2.4);
        }
        var r = Lineaire(c.R);
        var g = Lineaire(c.G);
        var b = Lineaire(c.B);
        // Cube roots of the LMS cone responses, the first step of the Oklab transform.
        var l = Math.Cbrt(0.4122214708 * r + 0.5363325363 * g + 0.0514459929 * b);
        var m = Math.Cbrt(0.2119034982 * r + 0.6806995451 * g + 0.1073969566 * b);
        var s = Math.Cbrt(0.0883024619 * r + 0.2817188376 * g + 0.6299787005 * b);
        return (0.2104542553 * l + 0.793617785 * m - 0.0040720468 * s,
                1.9779984951 * l - 2.428592205 * m + 0.4505937099 * s,
                0.0259040371 * l + 0.7827717662 * m - 0.808675766 * s);
    }

    static Color DepuisOklab(double ll, double aa, double bb)
    {
        static byte Ecran(double x)
        {
            // Reapplies the sRGB curve, the exact inverse of Lineaire.
            x = x <= 0.0031308 ? 12.92 * x : 1.055 * Math.Pow(x, 1 / 2.4) - 0.055;
            // A mix can land slightly outside the sRGB gamut, so channels are clamped to 0–255
            // after rounding.
            return (byte)Math.Clamp(Math.Round(x * 255), 0, 255);
        }
        // Cubing undoes the cube root used in VersOklab.
        var l = Math.Pow(ll + 0.3963377774 * aa + 0.2158037573 * bb, 3);
        var m = Math.Pow(ll - 0.1055613458 * aa - 0.0638541728 * bb, 3);
        var s = Math.Pow(ll - 0.0894841775 * aa - 1.291485548 * bb, 3);
        return Color.FromRgb(Ecran(4.0767416621 * l - 3.3077115913 * m + 0.2309699292 * s),
                             Ecran(-1.2684380046 * l + 2.6097574011 * m - 0.3413193965 * s),
                             Ecran(-0.0041960863 * l - 0.7034186147 * m + 1.707695685 * s));
    }

    static Brush Degrade(string haut, string bas, double rayon)
    {
        // Centre and origin at 0.5, 0.4 put the light spot slightly above the middle of the case.
        var pinceau = new RadialGradientBrush((Color)ColorConverter.ConvertFromString(haut),
                                              (Color)ColorConverter.ConvertFromString(bas))
        {
            Center = new Point(0.5, 0.4), GradientOrigin = new Point(0.5, 0.4),
            RadiusX = rayon, RadiusY = rayon,
        };
        pinceau.Freeze();
        return pinceau;
    }

    static Brush DegradeHorizontal(string gauche, string droite)
    {
        // Angle 0 runs the gradient from left to right.
        var pinceau = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(gauche),
                                              (Color)ColorConverter.ConvertFromString(droite), 0);
        pinceau.Freeze();
        return pinceau;
    }

    // --- teintes ---
    public static readonly Brush Strong = Geler("#FFF7F3E3"), Main = Geler("#FFCBD3EA"),
                                 Muted = Geler("#FF8E9CC4"), Faint = Geler("#FF55638F"),
                                 Accent = Geler("#FF0182F9"), AccentLight = Geler("#FF6FD8FF"),
                                 AccentVoile = Geler("#240182F9"), FondPanneau = Geler("#FF0A1A40"),
                                 FondSubtil = Geler("#FF061230"), FondActif = Geler("#FF152C64");

    /// <summary>
    /// Low alpha values: these are translucent white overlays that take on the colour of whatever
    /// lies beneath.
    /// </summary>
    public static readonly Brush Bord = Geler("#17FFFFFF"), BordFort = Geler("#29FFFFFF"),
                                 VoileLigne = Geler("#0AFFFFFF"), Encre = Geler("#FFFFFFFF");

    /// <summary>Les teintes de la page d'accueil.</summary>
    public static readonly Brush Retire = Geler("#FF5A78C4"), Reste = Geler("#FF25407E"),
                                 Inconnu = Geler("#FF172E66"), Volume = Geler("#FF3D5A9E"),
                                 BandeActive = Geler("#6B0182F9"), Masque = Geler("#0BFFFFFF");

    /// <summary>Fond de case d'objet : dégradé radial, rayon 70 %.</summary>
    public static readonly Brush FondCase = Degrade("#FF132A60", "#FF0B1B42", 0.7),
                                 FondCaseHd = Degrade("#FF1A3170", "#FF0B1B42", 0.72),
                                 BordCase = Geler("#12FFFFFF");

    /// <summary>Le filet du bandeau d'accueil : un dégradé horizontal, de l'accent clair à
    ///          l'accent.</summary>
    public static readonly Brush Filet = DegradeHorizontal("#FF6FD8FF", "#FF0182F9");

    /// <summary>Le lettrage des titres, ressource globale <c>FontDisplay</c> — Segoe UI à
    ///          défaut.</summary>
    public static FontFamily PoliceTitres =>
        Application.Current?.TryFindResource("FontDisplay") as FontFamily ?? new FontFamily("Segoe UI");

    /// <summary>Un texte sur une seule ligne, écrêté d'une ellipse, chiffres tabulaires.</summary>
    public static TextBlock Texte(string texte, double taille = 13, FontWeight? poids = null,
                                  Brush? encre = null)
    {
        var bloc = new TextBlock { Text = texte, FontSize = taille, FontWeight = poids ?? FontWeights.Normal,
                                   TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis };
        if (encre is not null) bloc.Foreground = encre;
        Typography.SetNumeralAlignment(bloc, FontNumeralAlignment.Tabular); // les chiffres s'alignent
        return bloc;
    }

    /// <summary>Un morceau d'une ligne composée ; la police n'est posée que si elle est
    ///          donnée.</summary>
    public static Run Morceau(string texte, double taille, FontWeight poids, Brush encre,
                              FontFamily? police = null)
    {
        var morceau = new Run(texte) { FontSize = taille, FontWeight = poids, Foreground = encre };
        if (police is not null) morceau.FontFamily = police;
        return morceau;
    }

    /// <summary>Un chiffre et son unité sur une ligne, la <paramref name="puce"/> à côté,
    ///          le détail en dessous, une <paramref name="bulle"/> optionnelle.</summary>
    public static FrameworkElement Chiffre(string valeur, string? unite = null, string? detail = null,
                                           string sorte = "", FrameworkElement? puce = null,
                                           string? bulle = null)
    {
        // sorte is matched by substring, so "grand alerte" combines both. "grand" wins over
        // "texte" for the size.
        var grand = sorte.Contains("grand"); var alerte = sorte.Contains("alerte");
        int taille = grand ? 24 : sorte.Contains("texte") ? 15 : 18;
        var encre = alerte ? AccentLight : Strong;
        var ligne = new TextBlock { TextWrapping = TextWrapping.NoWrap, LineHeight = 23,
                                    LineStackingStrategy = LineStackingStrategy.BlockLineHeight };
        Typography.SetNumeralAlignment(ligne, FontNumeralAlignment.Tabular);
        // alerte : le chiffre seul passe en vif, l'unité reste atténuée.
        ligne.Inlines.Add(Morceau(valeur, taille, FontWeights.Bold, encre, PoliceTitres));
        // The space is its own Run so that it takes the unit's size rather than the larger
        // figure's.
        if (!string.IsNullOrEmpty(unite))
            ligne.Inlines.Add(Morceau(" ", 12.5, FontWeights.SemiBold, Muted));
        if (!string.IsNullOrEmpty(unite))
            ligne.Inlines.Add(Morceau(unite, 12.5, FontWeights.SemiBold, Muted));
        var colonne = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var ligneHaut = new StackPanel { Orientation = Orientation.Horizontal };
        // The caller's element is modified in place to get its left gap and centring.
        if (puce is not null) { puce.Margin = new Thickness(8, 0, 0, 0); puce.VerticalAlignment = VerticalAlignment.Center; }
        ligneHaut.Children.Add(ligne);
        if (puce is not null) ligneHaut.Children.Add(puce);
        colonne.Children.Add(ligneHaut);
        if (!string.IsNullOrEmpty(detail))
        {
            var d = Texte(detail, 11.5, null, Muted);
            d.Margin = new Thickness(0, 1, 0, 0);
            colonne.Children.Add(d);
        }
        // Only the column carries the tooltip, so it also covers the puce and the detail.
        if (bulle is not null) colonne.ToolTip = bulle;
        return colonne;
    }

    /// <summary>Un nombre suivi de son nom, au singulier ou au pluriel.</summary>
    public static FrameworkElement ChiffreL(double n, string un, string plusieurs,
                                            string? detail = null, string sorte = "",
                                            string? bulle = null) =>
        Chiffre(Nb(n), Plusieurs(n) ? plusieurs : un, detail, sorte, bulle: bulle);

    /// <summary>Un prix en kamas, au singulier ou au pluriel, avec son détail et sa puce.</summary>
    public static FrameworkElement ChiffreKamas(double prix, string detail, string sorte = "",
                                                FrameworkElement? puce = null) =>
        Chiffre(Nb(prix), Plusieurs(prix) ? Loc.T("marche.kama.plus") : Loc.T("marche.kama.un"),
                detail, sorte, puce);

    /// <summary>La puce «\u202f▲\u202f18,2 %» — la variation est toujours une flèche, jamais
    ///          une couleur tenant toute seule.</summary>
    public static FrameworkElement? PuceVar(double? variation, string? bulle = null)
    {
        // No variation means no puce at all; the caller receives null.
        if (variation is not { } v) return null;
        // Below 1e-9 the variation counts as zero and shows the stable label without an arrow.
        if (Math.Abs(v) < 1e-9) return Pastille(Loc.T("marche.stable"), Teintes.Stable, Teintes.StableFond, null, bulle);
        var haut = v > 0;
        // The text shows only the magnitude. The sign is carried by the arrow's direction.
        return Pastille(Pct(Math.Abs(v)), haut ? Teintes.Hausse : Teintes.Baisse,
                        haut ? Teintes.HausseFond : Teintes.BaisseFond, haut, bulle);
    }

    /// <summary>La puce de comparaison au prix du marché : l'écart en pourcentage, le
    ///          sens sur l'infobulle.</summary>
    public static FrameworkElement PuceEcart(double ecart)
    {
        if (Math.Abs(ecart) < 1e-9) return Pastille(Loc.T("marche.au.prix"), Teintes.Stable, Teintes.StableFond, null);
        // A negative gap means cheaper than the market and takes the Hausse tints. The text
        // carries an explicit sign (U+2212 minus) and no arrow.
        return ecart < 0
            ? Pastille($"−{Pct(-ecart)}", Teintes.Hausse, Teintes.HausseFond, null, Loc.T("marche.moins.cher"))
            : Pastille($"+{Pct(ecart)}", Teintes.Baisse, Teintes.BaisseFond, null, Loc.T("marche.plus.cher"));
    }

    static FrameworkElement Pastille(string texte, Brush encre, Brush fond, bool? fleche, string? bulle = null)
    {
        var contenu = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        if (fleche is { } haut)
            contenu.Children.Add(new Path
            {
                // Haut : la pointe en haut ; bas : l'inverse.
                Data = Geometry.Parse(haut ? "M0,5 L3,0 L6,5 Z" : "M0,0 L6,0 L3,5 Z"),
                Fill = encre, Width = 6, Height = 5, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 3, 0),
            });
        var bloc = Texte(texte, 11, FontWeights.SemiBold, encre);
        // A pill is never trimmed: it grows to fit its text.
        bloc.TextTrimming = TextTrimming.None;
        bloc.VerticalAlignment = VerticalAlignment.Center;
        contenu.Children.Add(bloc);
        // A corner radius of half the height (9 for 18) gives fully rounded ends.
        var pastille = new Border { Height = 18, CornerRadius = new CornerRadius(9),
                                    Padding = new Thickness(6, 0, 6, 0), Background = fond,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    HorizontalAlignment = HorizontalAlignment.Left, Child = contenu };
        if (bulle is not null) pastille.ToolTip = bulle;
        return pastille;
    }

    /// <summary>L'étiquette d'une section : le voile d'accent, ou le fond de baisse si elle
    ///          annonce du dangereux.</summary>
    public static FrameworkElement Etiquette(string texte, bool rupture) => new Border
    {
        Background = rupture ? Teintes.BaisseFond : AccentVoile,
        Height = 20, CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 0, 8, 0),
        VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right,
        Child = TexteCentre(texte, 11, FontWeights.SemiBold, rupture ? Teintes.Baisse : AccentLight),
    };

    /// <summary>Le texte d'une étiquette, centré verticalement et jamais écrêté.</summary>
    static TextBlock TexteCentre(string texte, double taille, FontWeight poids, Brush encre)
    {
        var b = Texte(texte, taille, poids, encre);
        b.TextTrimming = TextTrimming.None; b.VerticalAlignment = VerticalAlignment.Center; return b;
    }

    /// <summary>Les pictogrammes sur 12 px : <c>fab</c> le marteau, <c>butin</c> l'épée,
    ///          <c>recolte</c> la feuille, <c>boutique</c> la pièce, <c>pnj</c> la maison.
    ///          Une autre sorte donne une toile vide.</summary>
    public static FrameworkElement Icone(string sorte, Brush? encre = null)
    {
        // With no ink given, icons use Muted.
        encre ??= Muted;
        var toile = new Canvas { Width = 12, Height = 12, VerticalAlignment = VerticalAlignment.Center };
        void AuTrait(string donnees) => toile.Children.Add(new Path
        {
            Data = Geometry.Parse(donnees), Stroke = encre, StrokeThickness = 1.5,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        });
        void Rempli(string donnees) => toile.Children.Add(new Path { Data = Geometry.Parse(donnees), Fill = encre });
        switch (sorte)
        {
            case "fab": AuTrait("M2.2,10.2 L6.4,6"); Rempli("M5,3.8 L7.5,1.3 L10.7,4.5 L8.2,7 Z"); break;
            case "butin": AuTrait("M2.6,9.4 L9.8,2.2 M8.2,2.2 H9.8 V3.8 M1.8,7.4 L4.6,10.2"); break;
            case "recolte": Rempli("M1.8,10.4 C1.8,5.4 5,2 10.4,1.6 C10.2,7 7,10.4 1.8,10.4 Z"); break;
            // The arc ends at 5.99 rather than 6 because an arc whose end point equals its start
            // draws nothing. The small offset gives an almost full circle.
            case "boutique": AuTrait("M6,1.7 A4.3,4.3 0 1 1 5.99,1.7 Z M6,3.9 V8.1"); break;
            case "pnj": AuTrait("M1.8,5.4 L6,1.9 L10.2,5.4 M3,4.6 V10.2 H9 V4.6 M5,10.2 V7.4 H7 V10.2"); break;
        }
        return toile;
    }

    /// <summary>La case d'un objet : une image de 26 px sur le fond radial des cases
    ///          rendue à l'appelant pour qu'il y pose la source.</summary>
    public static (Border Case, Image Image) CaseMini()
    {
        // 26 px inside a 30 px border with a 1 px edge leaves one pixel of background around the
        // image.
        var image = new Image { Width = 26, Height = 26, Stretch = Stretch.Uniform };
        // Fant gives the smoothest result when an icon is scaled down.
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.Fant);
        var bordure = new Border
        {
            Width = 30, Height = 30, CornerRadius = new CornerRadius(8),
            Background = FondCase, BorderBrush = BordCase, BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center, Child = image,
        };
        return (bordure, image);
    }

    /// <summary>Le quadrillage d'une fiche : des colonnes dont la <i>largeur</i> est donnée au
    ///          pixel, NaN pour une colonne en étoile, <c>Infinity</c> pour une colonne à la
    ///          taille de son contenu, séparées par <paramref name="ecart"/>.</summary>
    public static Grid Colonnes(double ecart, params double[] largeurs)
    {
        var grille = new Grid();
        for (int i = 0; i < largeurs.Length; i++)
        {
            // A spacer column of width ecart goes before every column except the first. Column i
            // therefore lands at grid index 2·i, and Dans relies on this: with three widths the
            // grid has five columns.
            if (i > 0) grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ecart) });
            grille.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = double.IsNaN(largeurs[i]) ? new GridLength(1, GridUnitType.Star)
                      : double.IsInfinity(largeurs[i]) ? GridLength.Auto : new GridLength(largeurs[i])
            });
        }
        return grille;
    }

    /// <summary>L'élément d'une colonne du <see cref="Colonnes"/> (compose les colonnes
    ///          doublées du style d'un quadrillage).</summary>
    public static T Dans<T>(this Grid grille, T enfant, int colonne, int ligne = 0) where T : UIElement
    {
        // The logical column is doubled to skip the spacer columns that Colonnes inserts. Logical
        // column 2 is grid column 4.
        Grid.SetColumn(enfant, colonne * 2); Grid.SetRow(enfant, ligne); grille.Children.Add(enfant);
        return enfant;
    }

    /// <summary>Un panneau : fond de panneau, bordure d'un pixel, coins arrondis de 12 px.</summary>
    public static Border Panneau(UIElement contenu, Thickness marge) => new()
    {
        Background = FondPanneau, BorderBrush = Bord, BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12), Padding = marge, Child = contenu,
    };

    /// <summary>Enchaîne la molette d'une liste quand elle est à bout de course : c'est le
    ///          défileur parent qui reçoit alors le geste.</summary>
    public static void EnchainerLaMolette(ScrollViewer liste) =>
        liste.PreviewMouseWheel += (_, e) =>
        {
            var dejaEnHaut = liste.VerticalOffset <= 0;
            // Half a pixel of tolerance, because the offset can stop a fraction short of
            // ScrollableHeight and the list would then never count as at the bottom.
            var dejaEnBas = liste.VerticalOffset >= liste.ScrollableHeight - 0.5;
            // Return only when the list can still scroll in the wheel's direction. A list with
            // nothing to scroll (ScrollableHeight 0) always passes the gesture on, even though its
            // offset is both at the top and at the bottom.
            if (liste.ScrollableHeight > 0 && !(e.Delta > 0 && dejaEnHaut) && !(e.Delta < 0 && dejaEnBas))
                return;
            // The gesture is marked handled before the parent is searched for. If no ScrollViewer
            // encloses the list, the wheel step is dropped rather than scrolling the list.
            e.Handled = true;
            var pere = VisualTreeHelper.GetParent(liste) as UIElement;
            // Walk up the visual tree to the first enclosing ScrollViewer. Intermediate panels are
            // skipped.
            while (pere is not null and not ScrollViewer)
                pere = VisualTreeHelper.GetParent(pere) as UIElement;
            // A fresh MouseWheel event raised on the parent, with the same delta and timestamp.
            // The original is already handled and would not reach it.
            pere?.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            { RoutedEvent = UIElement.MouseWheelEvent, Source = liste });
        };

    /// <summary>Un commutateur à bascules : une <see cref="ToggleButton"/> par option,
    ///          celle qui vaut <paramref name="choisie"/> cochée ; <paramref name="actif"/>
    ///          grise les options indisponibles, sans lui toutes restent cliquables.</summary>
    public static Border Commutateur<T>(IEnumerable<(T valeur, string libelle)> options, T choisie,
                                        Action<T> choisir, Func<T, bool>? actif = null,
                                        Style? style = null)
    {
        // One row, so every option gets the same width whatever its label.
        var rangee = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1 };
        foreach (var (valeur, libelle) in options)
        {
            var bouton = new ToggleButton
            {
                Content = libelle, IsChecked = EqualityComparer<T>.Default.Equals(valeur, choisie),
                IsEnabled = actif?.Invoke(valeur) ?? true, Margin = new Thickness(1, 0, 1, 0),
            };
            if (style is not null) bouton.Style = style;
            // Clicking a checked ToggleButton unchecks it, so it is forced back to checked before
            // the choice is passed on.
            bouton.Click += (_, _) => { bouton.IsChecked = true; choisir(valeur); };
            rangee.Children.Add(bouton);
        }
        return new Border
        {
            Background = FondSubtil, BorderBrush = Bord, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(2, 3, 2, 3),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
            Child = rangee,
        };
    }
}
