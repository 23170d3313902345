using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using GameLauncher.Core;
using Brushes = System.Windows.Media.Brushes;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace GameLauncher.Ui;

/// <summary>Le programme de parrainage : la part sur les votes des filleuls (via le site), le lien
/// à partager, et les joueurs que le filleul a amenés. Vu au premier coup d’œil : un grand chiffre
/// de gains, un chiffre d’actifs ; puis la piste des cadeaux et le défilé des filleuls.</summary>
public partial class ParrainagePanel : UserControl
{
    /// <summary>Une tuile, espacement compris : la flèche fait défiler d’autant.</summary>
    private const double LargeurTuile = 262, HauteurTuile = 60, EcartTuiles = 10;

    private EarnService? _earn;
    private Func<string>? _adresseDuSite;
    private ParrainageState? _etat;
    private readonly DispatcherTimer _copie = new() { Interval = TimeSpan.FromSeconds(2) };

    public event EventHandler? CloseRequested;

    /// <summary>Les fonds des tuiles des filleus actifs et de leur badge, un seul par couleur
    /// plutôt qu’une instance reconstruite à chaque tuile.</summary>
    private static readonly Brush FondActif = Geler(new SolidColorBrush(
        Color.FromArgb(0x1F, 0x34, 0xD3, 0x99)));
    private static readonly Brush BordPastilleActif = Geler(new SolidColorBrush(
        Color.FromArgb(0x73, 0x34, 0xD3, 0x99)));
    private static readonly Brush BordBadgeActif = Geler(new SolidColorBrush(
        Color.FromArgb(0x59, 0x34, 0xD3, 0x99)));
    private static readonly Brush BarreRemplie = Geler(new LinearGradientBrush(
        Color.FromRgb(0x00, 0x3F, 0xDE), Color.FromRgb(0x6F, 0xD8, 0xFF), 0));

    /// <summary>Les « {0} » des libellés, à décomposer pour y glisser un chiffre gris hors de la
    /// phrase, partagé par toutes les lignes.</summary>
    private static readonly Regex Trou = new(@"\{(\d+)\}", RegexOptions.Compiled);

    public ParrainagePanel()
    {
        InitializeComponent();
        CopierBouton.Content = Loc.T("parrainage.copier");
        // The tick is one-shot. It stops the timer and returns the button to its normal label and
        // Tag.
        _copie.Tick += (_, _) => { _copie.Stop(); CopierBouton.Tag = null; CopierBouton.Content = Loc.T("parrainage.copier"); };
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
            // Escape closes the panel and is consumed. Other keys go to the base handling.
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    /// <summary>Le panneau ne connaît les hôtes (le service du programme, l’adresse du site) qu’une
    /// fois câblé, ce que l’hôte fait une fois pour toutes.</summary>
    public void Configurer(EarnService earn, Func<string> adresseDuSite)
    {
        _earn = earn;
        _adresseDuSite = adresseDuSite;
    }

    /// <summary>Affiche le programme. En cas d’échec du rafraîchissement, l’état déjà à l’écran est
    /// gardé ; un échec au premier affichage est nommé, sans faux stocks.</summary>
    public async Task ShowAsync()
    {
        // Nothing is shown until Configurer has supplied the service.
        if (_earn == null) return;
        var etat = await _earn.GetParrainageAsync();
        if (etat == null)
        {
            // A failed refresh leaves the state already shown untouched. The error text replaces
            // the card only when nothing was ever shown.
            if (_etat == null)
            {
                Carte.Visibility = Visibility.Collapsed;
                EmptyText.Text = Loc.T("parrainage.injoignable");
                EmptyText.Visibility = Visibility.Visible;
            }
            return;
        }
        Poser(etat);
    }

    /// <summary>La maquette : la carte posée sur des gains, des actifs et des filleuls, sans
    /// attendre le site.</summary>
    public void MontrerMaquette(ParrainageState etat) => Poser(etat);

    /// <summary>L’hôte a changé de langue : les textes déjà produits (qui mêlent des chiffres) sont
    /// refaits dans la langue courante.</summary>
    public void Retraduire()
    {
        // While the two-second "copied" label is up, it is left alone. The timer tick restores the
        // label in the current language.
        if (!_copie.IsEnabled) CopierBouton.Content = Loc.T("parrainage.copier");
        if (_etat != null) Poser(_etat);
    }

    private string Lien => (_adresseDuSite?.Invoke() ?? string.Empty).TrimEnd('/') + "/r/" + _etat?.Code;

    private void Poser(ParrainageState etat)
    {
        _etat = etat;
        EmptyText.Visibility = Visibility.Collapsed;
        Carte.Visibility = Visibility.Visible;

        PoserHaut(etat);
        PoserRecompenses(etat);
        PoserFilleuls(etat);
    }

    // ---------------------------------------------------------------- Haut : accroche, lien, gains

    private void PoserHaut(ParrainageState etat)
    {
        Accroche.Children.Clear();
        // Each '|'-separated segment of the hook becomes its own non-wrapping line. Blank segments
        // are skipped.
        foreach (var ligne in Loc.T("parrainage.accroche").Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var texte = new TextBlock
            {
                FontSize = 20,
                FontWeight = FontWeights.ExtraBold,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 6, 0),
            };
            texte.SetResourceReference(TextBlock.FontFamilyProperty, "FontDisplay");
            texte.SetResourceReference(TextBlock.ForegroundProperty, "TextStrong");
            // {0} est la part sur les votes des filleuls : gagnée, donc dorée.
            Composer(texte, ligne, Fort(Loc.F("parrainage.pourcent", etat.PourcentParrain), "Bonus"));
            Accroche.Children.Add(texte);
        }
        // The scheme is removed for display only. Copier_Click copies the full Lien.
        LienTexte.Text = Lien.Replace("https://", string.Empty).Replace("http://", string.Empty);

        var piece = Icones.Piece(16);
        piece.Margin = new Thickness(0, 0, 6, 0);
        GainsLigne.Inlines.Clear();
        GainsLigne.Inlines.Add(new InlineUIContainer(piece) { BaselineAlignment = BaselineAlignment.Baseline });
        GainsLigne.Inlines.Add(Nombre(etat.Gains.ToString("N0")));
        GainsLigne.Inlines.Add(new Run("\u2002" + Loc.T(Singulier(etat.Gains) ? "parrainage.gains.libelle.un" : "parrainage.gains.libelle")));
        GainsDetail.Text = Loc.F("parrainage.gains.detail", Loc.F("parrainage.pourcent", etat.PourcentParrain));

        ActifsLigne.Inlines.Clear();
        ActifsLigne.Inlines.Add(Nombre(etat.Actifs.ToString("N0")));
        ActifsLigne.Inlines.Add(new Run("\u2002" + Loc.T(Singulier(etat.Actifs) ? "parrainage.actifs.libelle.un" : "parrainage.actifs.libelle")));
        // Zero and one registered filleuls get their own wordings. From two up, the count is
        // formatted with N0.
        ActifsDetail.Text = etat.Filleuls.Count switch
        {
            0 => Loc.T("parrainage.inscrits.aucun"),
            1 => Loc.F("parrainage.inscrits.un", 1),
            var n => Loc.F("parrainage.inscrits", n.ToString("N0")),
        };
    }

    /// <summary>Comme dans le site : « 0 filleul », « 1 filleul ». En français ; les autres langues
    /// gardent leur propre règle.</summary>
    private static bool Singulier(long nombre) => Loc.Code == "fr" ? nombre <= 1 : nombre == 1;

    private static Run Nombre(string texte)
    {
        var nombre = new Run(texte)
        {
            FontSize = 24,
            FontWeight = FontWeights.ExtraBold,
        };
        nombre.SetResourceReference(TextElement.FontFamilyProperty, "FontDisplay");
        nombre.SetResourceReference(TextElement.ForegroundProperty, "TextStrong");
        return nombre;
    }

    // ---------------------------------------------------------------- Gauche : la piste des cadeaux

    private void PoserRecompenses(ParrainageState etat)
    {
        // Thresholds are sorted here, so the next gift and the grand prize don't depend on the
        // order they arrive in.
        var paliers = etat.Paliers.OrderBy(p => p.A).ToList();
        // The next gift is the first threshold strictly above the current count. With 3 actives
        // and thresholds 1, 5 and 10, it is 5, with 2 remaining.
        var suivant = paliers.FirstOrDefault(p => p.A > etat.Actifs);
        if (suivant != null)
        {
            var reste = suivant.A - etat.Actifs;
            Composer(SuivantTexte, Loc.T(reste == 1 ? "parrainage.suivant.un" : "parrainage.suivant"),
                Fort(Libelle(suivant), "Bonus"), Fort(reste.ToString("N0"), "Bonus"));
        }
        else
        {
            SuivantTexte.Inlines.Clear();
            if (paliers.Count > 0) SuivantTexte.Inlines.Add(Fort(Loc.T("parrainage.suivant.tout"), "Bonus"));
        }

        // Le segment zéro place les joueurs à 0 contre leur premier cadeau au lieu de les coller
        // au bord.
        var seuils = new List<Palier> { new() { A = 0, Libelle = "—" } };
        seuils.AddRange(paliers.Select(p => new Palier { A = p.A, Libelle = Libelle(p) }));
        Piste.Poser(new PaliersState { Compte = etat.Actifs, Seuils = seuils }, GenrePalier.Filleuls);

        var grosPrix = paliers.LastOrDefault();
        // Le booléen de l’état ou, à défaut, le chiffre du joueur.
        var gagne = grosPrix is { } dernier && (dernier.Atteint || etat.Actifs >= dernier.A);
        PrixTitre.Text = grosPrix == null ? string.Empty : Loc.T(gagne ? "parrainage.grosprix.gagne" : "parrainage.grosprix");
        PrixTitre.SetResourceReference(TextBlock.ForegroundProperty, gagne ? "Success" : "Bonus");
        PrixSous.Text = grosPrix == null ? string.Empty : gagne
            ? Loc.T("parrainage.grosprix.cadeaux")
            : Loc.F("parrainage.grosprix.seuil", grosPrix.A.ToString("N0"));
    }

    /// <summary>Les noms des cadeaux, que l’API envoie (recompense, ogrines). Un cadeau inconnu
    /// garde le nom reçu.</summary>
    private static string Libelle(PalierParrainage palier)
        => palier.Recompense switch
        {
            "TitreParrain" => Loc.T("parrainage.recompense.titreparrain"),
            "Ornement" => Loc.T("parrainage.recompense.ornement"),
            "Ogrines" => Loc.F("parrainage.recompense.ogrines", palier.Ogrines.ToString("N0")),
            "TitreLegende" => Loc.T("parrainage.recompense.titrelegende"),
            "Dragodinde" => Loc.T("parrainage.recompense.dragodinde"),
            _ => palier.Recompense,
        };

    // ---------------------------------------------------------------- Droite : tuiles + carrousel

    private void PoserFilleuls(ParrainageState etat)
    {
        var total = etat.Filleuls.Count;
        FilleulsTitre.Text = total == 0 ? Loc.T("parrainage.filleuls") : Loc.F("parrainage.filleuls.compte", total.ToString("N0"));
        // La règle qui fait un actif : l’achat seul, des votes puis l’achat, ou le niveau.
        if (etat.RegleActif is { Votes: <= 0 })
        {
            RegleTexte.Inlines.Clear();
            // Assigning Text after clearing the inlines replaces any composed runs left from the
            // previous rule.
            RegleTexte.Text = Loc.T("parrainage.regle.achatseul");
            RegleTexte.ToolTip = RegleTexte.Text;
        }
        else if (etat.RegleActif is { } reglePerso)
        {
            Composer(RegleTexte, Loc.T("parrainage.regle"),
                Fort(Loc.F("parrainage.regle.votes", reglePerso.Votes), "TextMain", FontWeights.Medium),
                Fort(Loc.T("parrainage.regle.achat"), "TextMain", FontWeights.Medium));
            // The tooltip is plain text, so it formats the same template with strings instead of
            // styled runs.
            RegleTexte.ToolTip = string.Format(Loc.T("parrainage.regle"),
                Loc.F("parrainage.regle.votes", reglePerso.Votes), Loc.T("parrainage.regle.achat"));
        }
        else
        {
            RegleTexte.Inlines.Clear();
            RegleTexte.Text = Loc.F("parrainage.actif.aide", etat.NiveauActif);
            RegleTexte.ToolTip = RegleTexte.Text;
        }
        Carrousel.Visibility = total == 0 ? Visibility.Collapsed : Visibility.Visible;
        FilleulsVide.Visibility = total == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Actives first, then by Avancement, descending. The original index breaks ties, so
        // filleuls at equal progress keep the order they had in the state.
        var ordre = etat.Filleuls.Select((filleul, rang) => (filleul, rang))
            .OrderByDescending(x => x.filleul.Actif)
            .ThenByDescending(x => Avancement(x.filleul, etat)).ThenBy(x => x.rang).Select(x => x.filleul);

        Tuiles.Children.Clear();
        foreach (var filleul in ordre)
        {
            var tuile = Tuile(filleul, etat);
            // La marge droite sépare une tuile de la suivante.
            tuile.Margin = new Thickness(0, 0, EcartTuiles, 0);
            Tuiles.Children.Add(tuile);
        }
        // Runs at Loaded priority so the new tiles are measured before MajCarrousel reads
        // ExtentWidth and ViewportWidth. Read right away, those would still describe the previous
        // tiles.
        Dispatcher.BeginInvoke(MajCarrousel, DispatcherPriority.Loaded);
    }

    /// <summary>Où en est ce filleul vers son statut : les actifs devant, puis les inscrits selon
    /// leur avancée vers la règle en vigueur.</summary>
    private static double Avancement(FilleulVu filleul, ParrainageState etat)
    {
        if (filleul.Actif) return 1;
        const double siteSeul = 0.99;
        // The 0.99 cap keeps a filleul who is not active strictly below the 1 returned for
        // actives. Level 100 gives 0.5, and any level from 198 up gives 0.99.
        if (etat.RegleActif is { Votes: <= 0 }) return Math.Clamp(filleul.Niveau / 200d, 0, siteSeul);
        if (etat.RegleActif is { } reglePerso) return Math.Clamp((double)filleul.Votes / Math.Max(1, reglePerso.Votes), 0, 1);
        return Math.Clamp((double)filleul.Niveau / Math.Max(1, etat.NiveauActif), 0, 1);
    }

    /// <summary>Les actifs en vert avec leur badge ; les autres avec leur niveau, ou la barre vers
    /// le statut actif et leur relevé.</summary>
    private static Border Tuile(FilleulVu filleul, ParrainageState etat)
    {
        var nom = string.IsNullOrWhiteSpace(filleul.Nom) ? Loc.T("parrainage.filleul.anonyme") : filleul.Nom.Trim();
        var pastille = new TextBlock
        {
            // La première unité d’écriture, majuscule quand le script en a une : « إ », pas le
            // demi-caractère.
            Text = StringInfo.GetNextTextElement(nom).ToUpperInvariant(), FontSize = 13,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        pastille.SetResourceReference(TextBlock.FontFamilyProperty, "FontDisplay");
        var rond = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(15), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center, Child = pastille };
        if (filleul.Actif)
        {
            rond.Background = FondActif;
            rond.BorderBrush = BordPastilleActif;
            pastille.SetResourceReference(TextBlock.ForegroundProperty, "Success");
        }
        else
        {
            rond.SetResourceReference(Border.BackgroundProperty, "BgElevated");
            rond.SetResourceReference(Border.BorderBrushProperty, "StrokeStrong");
            pastille.SetResourceReference(TextBlock.ForegroundProperty, "TextStrong");
        }

        var titre = new TextBlock
        {
            Text = nom, FontSize = 13, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
        };
        titre.SetResourceReference(TextBlock.FontFamilyProperty, "FontDisplay");
        titre.SetResourceReference(TextBlock.ForegroundProperty, "TextStrong");

        var rangee = new Grid();
        rangee.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
        rangee.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        rangee.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        rangee.Children.Add(rond);

        FrameworkElement contenu, badge;
        if (filleul.Actif)
        {
            // Un filleul actif : son prénom seul, et le badge vert.
            contenu = titre;
            var apres = new TextBlock { Text = Loc.T("parrainage.filleul.actif"), FontSize = 10.5, FontWeight = FontWeights.Bold };
            apres.SetResourceReference(TextBlock.ForegroundProperty, "Success");
            badge = new Border { CornerRadius = new CornerRadius(9), Padding = new Thickness(9, 1, 9, 2), BorderThickness = new Thickness(1), Background = FondActif, BorderBrush = BordBadgeActif, VerticalAlignment = VerticalAlignment.Center, Child = apres };
        }
        else
        {
            var progression = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.NoWrap, VerticalAlignment = VerticalAlignment.Center, Typography = { NumeralAlignment = FontNumeralAlignment.Tabular } };
            progression.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
            double? barre = null;
            if (etat.RegleActif is { Votes: <= 0 })
            {
                // Pas de barre quand seul l’achat compte : le niveau, ou l’absence de personnage.
                progression.Text = filleul.Niveau <= 0
                    ? Loc.T("parrainage.filleul.sansperso")
                    : Loc.F("parrainage.filleul.niveau", filleul.Niveau);
            }
            else if (etat.RegleActif is { } reglePerso)
            {
                // The floor of 1 avoids a division by zero when the rule asks for no votes.
                var voulus = Math.Max(1, reglePerso.Votes);
                barre = (double)filleul.Votes / voulus;
                // Le chiffre du filleul en tête, dans un gris un cran plus net.
                Composer(progression, Loc.T("parrainage.filleul.votes"),
                    Fort(filleul.Votes.ToString("N0"), "TextStrong"), new Run(voulus.ToString("N0")));
            }
            else
            {
                // Same floor of 1 for the active level, for the same reason.
                var voulu = Math.Max(1, etat.NiveauActif);
                barre = (double)filleul.Niveau / voulu;
                progression.Text = filleul.Niveau <= 0
                    ? Loc.T("parrainage.filleul.sansperso")
                    : Loc.F("parrainage.filleul.progression", filleul.Niveau, voulu);
            }

            // Sous le prénom ; la barre à gauche, le relevé à droite.
            var grille = new Grid { Margin = new Thickness(0, 3, 0, 0) };
            grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grille.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // With a bar, the progress text moves to the Auto column and the rail fills the star
            // column. Without one, the text stays alone in the star column.
            if (barre is { } fraction)
            {
                var rail = Barre(fraction);
                rail.VerticalAlignment = VerticalAlignment.Center;
                progression.Margin = new Thickness(8, 0, 0, 0);
                // Column 1 is the Auto column, so the progress text keeps its natural width next
                // to the rail.
                Grid.SetColumn(progression, 1);
                grille.Children.Add(rail);
            }
            grille.Children.Add(progression);

            contenu = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { titre, grille } };
            badge = null;
        }
        // EcartTuiles doubles as the gap between the round initial and the name.
        contenu.Margin = new Thickness(EcartTuiles, 0, 0, 0);
        Grid.SetColumn(contenu, 1);
        rangee.Children.Add(contenu);

        if (badge != null)
        {
            Grid.SetColumn(badge, 2);
            rangee.Children.Add(badge);
        }

        var tuile = new Border
        {
            Width = LargeurTuile, Height = HauteurTuile,
            CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 0, 12, 0), BorderThickness = new Thickness(1),
            Child = rangee,
        };
        tuile.SetResourceReference(Border.BackgroundProperty, "BgSubtle");
        tuile.SetResourceReference(Border.BorderBrushProperty, "Stroke");
        return tuile;
    }

    /// <summary>Barre vers le statut actif. Les colonnes GridUnitType.Star se chargent de la
    /// fraction : l’arrière-plan entier, le dégradé bleu par-dessus seul.</summary>
    private static System.Windows.FrameworkElement Barre(double fraction)
    {
        // GridLength throws on a negative, NaN or infinite value, so the fraction is clamped
        // first. A filleul past the rule (12 votes of 10 gives 1.2) would otherwise make the
        // second column 1 - 1.2 = -0.2. With 0.4 the columns are 0.4* and 0.6*, and the blue
        // border in column 0 covers 40% of the rail.
        fraction = Math.Clamp(double.IsFinite(fraction) ? fraction : 0, 0, 1);
        var grille = new Grid { Height = 4 };
        grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(fraction, GridUnitType.Star) });
        grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - fraction, GridUnitType.Star) });
        var fond = new Border { CornerRadius = new CornerRadius(2) };
        fond.SetResourceReference(Border.BackgroundProperty, "BgActive");
        Grid.SetColumnSpan(fond, 2);
        grille.Children.Add(fond);
        grille.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(2),
            Background = BarreRemplie,
        });
        return grille;
    }

    // ---------------------------------------------------------------- défilement / fondus

    private void Carrousel_ScrollChanged(object? sender, ScrollChangedEventArgs e) => MajCarrousel();

    private void MajCarrousel()
    {
        // The 2 px slack absorbs fractional layout widths, so the arrows and fades don't flicker
        // at the ends.
        var defile = Carrousel.Visibility == Visibility.Visible && Carrousel.ExtentWidth > Carrousel.ViewportWidth + 2;
        var debut = Carrousel.HorizontalOffset <= 2;
        var fin = Carrousel.HorizontalOffset >= Carrousel.ScrollableWidth - 2;

        FlechePrecedente.Visibility = defile ? Visibility.Visible : Visibility.Collapsed;
        FlecheSuivante.Visibility = defile ? Visibility.Visible : Visibility.Collapsed;
        FlechePrecedente.IsEnabled = !debut;
        FlecheSuivante.IsEnabled = !fin;

        FonduGauche.Visibility = defile && !debut ? Visibility.Visible : Visibility.Collapsed;
        FonduDroite.Visibility = defile && !fin ? Visibility.Visible : Visibility.Collapsed;
    }

    private static readonly DependencyProperty DefilementProperty = DependencyProperty.Register(
        "Defilement", typeof(double), typeof(ParrainagePanel),
        new PropertyMetadata(0d, (d, e) => ((ParrainagePanel)d).Carrousel.ScrollToHorizontalOffset((double)e.NewValue)));

    private void FlechePrecedente_Click(object sender, RoutedEventArgs e) => DefilerCarrousel(-2);
    private void FlecheSuivante_Click(object sender, RoutedEventArgs e) => DefilerCarrousel(2);

    /// <summary>Une flèche avance de deux tuiles, toujours jusqu’à un rang net : après un
    /// défilement à la molette, le suivant irait sinon à un rang demi-posé.</summary>
    private void DefilerCarrousel(int tuiles)
    {
        // Rounds the current offset to the nearest tile slot of 272 px (262 + 10) before stepping.
        // At offset 700 the slot is 3, so two tiles forward lands at 5 × 272 = 1360, clamped to
        // ScrollableWidth.
        var rang = Math.Round(Carrousel.HorizontalOffset / (LargeurTuile + EcartTuiles));
        var destination = Math.Clamp((rang + tuiles) * (LargeurTuile + EcartTuiles), 0, Carrousel.ScrollableWidth);

        if (!Animer.Autorise)
        {
            // Une animation encore en cours lâche sa prise avant le saut direct.
            BeginAnimation(DefilementProperty, null);
            Carrousel.ScrollToHorizontalOffset(destination);
            return;
        }

        // Un glissement bref, CubicEase plus doux en fin de course : c’est toute la page qui
        // glisse, pas un ressort à l’arrêt.
        BeginAnimation(DefilementProperty, new DoubleAnimation(
            Carrousel.HorizontalOffset, destination,
            new Duration(TimeSpan.FromMilliseconds(380))) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    private void Carrousel_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Handled stops the ScrollViewer's own wheel handling. A delta of +120 (wheel up) moves
        // 120 px back toward the first tile.
        e.Handled = true;
        // Une animation en cours lâche sa prise au profit de la molette.
        BeginAnimation(DefilementProperty, null);
        Carrousel.ScrollToHorizontalOffset(Math.Clamp(Carrousel.HorizontalOffset - e.Delta, 0, Carrousel.ScrollableWidth));
    }

    /// <summary>Le contenu se rogne à l’arrondi de la carte.</summary>
    private void Contenu_SizeChanged(object sender, SizeChangedEventArgs e)
        => Contenu.Clip = new RectangleGeometry(new Rect(e.NewSize), 15, 15);

    // ---------------------------------------------------------------- Utilitaires

    /// <summary>Remplit le bloc d’après un modèle : « {n} » glisse la n-ième valeur au bon endroit
    /// de la phrase, le reste devient du texte simple. Un trou sans valeur est omis.</summary>
    private static void Composer(TextBlock bloc, string modele, params Inline[] valeurs)
    {
        bloc.Inlines.Clear();
        var morceaux = Trou.Split(modele);
        for (var i = 0; i < morceaux.Length; i++)
        {
            if (i % 2 == 1)
            {
                // Regex.Split with a capture group returns the captured digits at odd indices. "a
                // {0} b" gives ["a ", "0", " b"]. An index with no matching value is dropped
                // rather than shown as "{n}".
                if (int.TryParse(morceaux[i], out var rang) && rang < valeurs.Length) bloc.Inlines.Add(valeurs[rang]);
            }
            else if (morceaux[i].Length > 0) bloc.Inlines.Add(new Run(morceaux[i]));
        }
    }

    private static Run Fort(string texte, string pinceau, FontWeight? graisse = null, double? taille = null)
    {
        var mot = new Run(texte) { FontWeight = graisse ?? FontWeights.SemiBold };
        if (taille != null) mot.FontSize = taille.Value;
        mot.SetResourceReference(Run.ForegroundProperty, pinceau);
        return mot;
    }

    private void Copier_Click(object sender, RoutedEventArgs e)
    {
        // Without a code the link would end in "/r/", so nothing is copied.
        if (_etat == null || string.IsNullOrEmpty(_etat.Code)) return;
        try
        {
            System.Windows.Clipboard.SetText(Lien);
            CopierBouton.Content = Loc.T("parrainage.copie");
            CopierBouton.Tag = "copie";
            // Stop then Start restarts the full two seconds on a repeated click, rather than
            // leaving the first click's remaining time.
            _copie.Stop(); _copie.Start();
        }
        catch (Exception ex) { Log.Warn("Parrainage : copie du lien impossible (" + ex.Message + ")."); }
    }

    /// <summary>
    /// A frozen brush is read-only and can be shared by every tile without copies.
    /// </summary>
    private static Brush Geler(Brush pinceau) { pinceau.Freeze(); return pinceau; }
}
