using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>
/// L'onglet « marché » : vous regardez ce qui se joue sur le marché. La prochaine couche, elle, traque les
/// opportunités. Ce sont les deux facettes de elnobex : ce qui se passe aujourd'hui, et la chasse à l'achat
/// malin. Il se branche sur <see cref="MarcheService"/>, qui sert la dernière image connue puis la met à
/// jour. Le moteur d'analyse fonctionne en pure lecture : rien ne remonte, rien n'achète ni ne vend.
/// </summary>
public partial class MarcheVue : UserControl
{
    /// Le séparateur de chiffres derrière une donnée (« depuis le 12 juillet · 23 juillet 2026 »).
    private const string Point = " · ";

    /// Ce qu'une ligne du tableau doit dire de plus que l'infobulle d'annonce. <c>null</c>, c'est rien, et
    /// ça rafraîchit. La grille des trous s'en sert pour montrer les objets en route ou déjà vus quelque part.
    private Action<int>? _remplirLaBulle;

    /// Les graphiques de cette page mettent 9 points entre chaque colonne (dans le Xaml).
    private const double EcartDesColonnes = 9;

    /// La liste du haut écrit avec les flèches du clavier : on ne déclenche pas un nouveau classement à
    /// chaque descente.
    private bool _enSourdine;

    private readonly MarcheService _service;
    private readonly Func<string /* id du produit */, CancellationToken, Task<ImageSource?>> _icones;
    private readonly Func<string, ImageSource?> _iconesDuCache;

    /// Les données vivement affichées (le cache, ou les chargées par celui-ci). <c>null</c> tant qu'on
    /// n'en a aucune : on montre alors un message au lieu d'un tableau vide.
    private TableauMarche? _d;

    /// Dans quelle langue sont rendus les libellés de <see cref="_d"/>. On reconstruit dès que ça change.
    private string? _langueDesDonnees;

    /// Quand les données affichées ont été lues sur le disque. On ne le montre pas encore, mais les
    /// libellés, les dates relatives et une occasion bien placée ne tiennent qu'un jour : l'heure de la
    /// lecture fera foi plutôt que celle du rendu.
    private DateTime _luLe;

    /// Le chargement en cours, s'il y en a un : <c>Demarrer</c> le partage, et
    /// <c>RafraichirAsync</c> attend qu'il se termine.
    private Task? _chargement;

    /// Où la plus récente des tranches de la liste se termine. Sert de date « aujourd'hui » pour
    /// celles-ci. <c>MinValue</c>, s'il n'y en a aucune. <c>Demarrer</c> l'évalue.
    private DateOnly _fin = DateOnly.MinValue;

    /// Le premier jour du marché dans le temps affiché : tout est compté depuis là, la même date pour
    /// tous les produits. <c>Demarrer</c> l'évalue.
    private DateOnly _ouverture;

    /// Ce qu'on regarde d'un produit. <c>false</c> : son prix (d'un lot au bout d'1, 3, 7, 14 jours), <c>true</c> : un objet de
    /// son poids en plus. Les deux méritent d'être révisés, le placement de niveaux (un objet monte le fond
    /// du bazar) et celui des tables de craft se font en objets. Le basculement ne refait pas le calcul :
    /// les deux courbes sont dans le cache. Les tableaux ne baissent ni avec l'un ni avec l'autre : celui des
    /// ventes, ce sont ses lots que le volontaire a fixés. L'état se garde d'une fois sur l'autre
    /// (<c>App.LireMarchePref</c>).
    private bool _modeObjet;

    /// Un produit à montrer dès l'ouverture (<see cref="MontrerProduit"/>, la recherche de la coquille).
    /// Se résout quand on monte pour la première fois ; sinon, tout le suivi attend les données.
    private int? _lotDemande;

    /// Le produit vivement à la courbe, niveau absolu : l'oeil se promène dans le tableau des niveaux
    /// (la roue en bas de la carte) sans qu'un clic remette tout à plat. <c>null</c>, rien n'est
    /// vivement. Seul le placement des tables de craft (le cache des opportunités) l'efface à la
    /// source (MarcheVue.xaml.cs:2239), car là vous demandez par produit ouverts, donc on le recherche.
    private int? _choisi;

    internal ScrollViewer Corps;
    internal StackPanel Tableau;
    internal Grid Chiffres;
    internal Grid Principal;
    internal Grid TeteGraphe;
    internal RangeeSerree Releve;
    internal Grid BarreGraphe;
    internal Grid Trace;
    internal GraphiqueMarche Graphique;
    internal Grid CarteEtat;
    internal ScrollViewer DefilCarteEtat;
    internal StackPanel ContenuCarteEtat;
    internal StackPanel PiedGraphe;
    internal Canvas CalqueBulle;
    internal Border Bulle;
    internal StackPanel ContenuBulle;
    internal RangeeSouple Onglets;
    internal ToggleButton OngletVend;
    internal ToggleButton OngletTend;
    internal ToggleButton OngletFamilles;
    internal ToggleButton OngletRuptures;
    internal ToggleButton OngletOpp;
    internal TextBlock InviteRecherche;
    internal TextBox ChampRecherche;
    internal ComboBox ChoixFamille;
    internal ComboBox ChoixNiveau;
    internal Grid Intro;
    internal Grid TeteListe;
    internal ScrollViewer DefilListe;
    internal StackPanel Liste;
    internal Border CarteNiveaux;
    internal Border CarteTrous;
    internal Border CarteIssue;
    internal Border CarteNouveaux;
    internal Border CarteEnVente;
    internal StackPanel EtatVue;
    internal TextBlock EtatTexte;
    internal Button BoutonReessayer;

    private void RendreLesCartes()
    {
        if (_d is null) return;
        CarteNiveaux.Child = CarteDesNiveaux();
        CarteTrous.Child = CarteDesTrous();
        CarteIssue.Child = CarteDeLIssue();
        CarteNouveaux.Child = CarteDesNouveaux(); RendreLaCarteEnVente();
    }

    /// <summary>
    /// La carte tient en trois bandes : un titre, du contenu, et un pied discret posé en bas.
    /// </summary>
    private static Grid Carte(FrameworkElement tete, IEnumerable<FrameworkElement> blocs, string? pied = null)
    {
        var g = new Grid();
        var lignes = new List<FrameworkElement> { tete };
        lignes.AddRange(blocs);
        for (int i = 0; i < lignes.Count; i++)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Un blanc de respiration entre les bandes.
            if (i > 0)
                lignes[i].Margin = new Thickness(lignes[i].Margin.Left, 12, lignes[i].Margin.Right, lignes[i].Margin.Bottom);
            Grid.SetRow(lignes[i], i);
            g.Children.Add(lignes[i]);
        }
        if (pied != null)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var date = Briques.Texte(pied, 11.5, null, Briques.Muted);
            date.VerticalAlignment = VerticalAlignment.Bottom;
            date.Margin = new Thickness(0, 12, 0, 0);
            date.ToolTip = pied;  // Tronquée, on la retrouve entière en pointant.
            Grid.SetRow(date, lignes.Count);
            g.Children.Add(date);
        }
        return g;
    }

    /// Le titre d'une carte, son sous-titre dessous, et une petite étiquette à droite du titre, posée
    /// haut : quand le titre passe sur deux lignes, elle reste en tête au lieu de se mettre au milieu.
    private static Grid TeteDeCarte(string titre, string sous, FrameworkElement? droite = null)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var bloc = new StackPanel();
        var t = Briques.Texte(titre, 15, FontWeights.Bold, Briques.Strong);
        t.FontFamily = Briques.PoliceTitres;
        t.LineHeight = 20;
        t.ToolTip = titre;  // Tronqués en largeur : on retrouve le texte entier en pointant.
        bloc.Children.Add(t);
        var s = Briques.Texte(sous, 12, null, Briques.Muted);
        s.Margin = new Thickness(0, 2, 0, 0);
        s.ToolTip = sous;
        bloc.Children.Add(s);
        g.Children.Add(bloc);
        if (droite != null)
        {
            droite.Margin = new Thickness(14, 0, 0, 0);
            droite.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(droite, 1);
            g.Children.Add(droite);
        }
        return g;
    }

    /// <summary>
    /// Sur l'onglet des opportunités, filtré sur un cas précis : les occasions d'une tranche de niveau,
    /// d'une famille. C'est ce que ramène un clic sur une ligne des niveaux ou une case de la grille des trous.
    /// </summary>
    private void OuvrirLesOpportunites(string? tranche, string? famille)
    {
        _tranche = tranche;
        _famille = famille;
        _onglet = "opp";
        _oppVue = "tout";
        _enSourdine = true;
        ChampRecherche.Text = "";
        _enSourdine = false;
        _texte = "";
        InviteRecherche.Visibility = Visibility.Visible;
        RendreLeSuivi();
        Remonter();
    }

    private FrameworkElement CarteDesNiveaux()
    {
        var ranges = _d!.ParTranche;
        double maxActifs = Math.Max(1e-9, ranges.Select(t => t.LotsParPersoActif).DefaultIfEmpty(0).Max());
        double[] largeurs = { 62, double.NaN, 40, 52, 44 };
        var tete = Briques.Colonnes(10, largeurs);
        tete.Margin = new Thickness(8, 0, 8, 0);

        void EnTete(string texte, int colonne, bool aDroite)
        {
            var entete = Briques.Texte(texte, 11.5, null, Briques.Muted);
            if (aDroite)
                entete.TextAlignment = TextAlignment.Right;
            Briques.Dans(tete, entete, colonne, 0);
        }

        EnTete(Loc.T("marche.niv.col.niveau"), 0, false);
        EnTete(Loc.T("marche.niv.col.lots.joueur"), 1, false);
        EnTete(Loc.T("marche.niv.col.joueurs"), 3, true);
        EnTete(Loc.T("marche.niv.col.lots"), 4, true);
        var lignes = new StackPanel();
        foreach (TrancheChiffres tr in ranges)
        {
            // Une tranche sans lot en vente est dite à part, d'une autre couleur.
            bool vide = tr.LotsEnVente == 0;
            var cells = Briques.Colonnes(10, largeurs);
            var nom = Briques.Texte(TrancheTxt(tr.Tranche), 12, null, vide ? Briques.AccentLight : Briques.Main);
            nom.TextTrimming = TextTrimming.None;
            nom.VerticalAlignment = VerticalAlignment.Center;
            Briques.Dans(cells, nom, 0, 0);
            Briques.Dans(cells, new JaugeMarche
            {
                Height = 6, Part = tr.LotsParPersoActif / maxActifs,
                Fond = Briques.FondSubtil, Remplissage = Briques.Accent,
                VerticalAlignment = VerticalAlignment.Center,
            }, 1, 0);
            var actifs = Briques.Texte(vide ? Loc.T("marche.aucun") : Briques.Nb(tr.LotsParPersoActif), 12,
                FontWeights.SemiBold, vide ? Briques.AccentLight : Briques.Strong);
            actifs.TextAlignment = TextAlignment.Right;
            actifs.TextTrimming = TextTrimming.None;
            actifs.VerticalAlignment = VerticalAlignment.Center;
            Briques.Dans(cells, actifs, 2, 0);
            var persos = Num(Briques.Nb(tr.PersosActifs7j), true);
            persos.VerticalAlignment = VerticalAlignment.Center;
            Briques.Dans(cells, persos, 3, 0);
            var libres = Num(Briques.Nb(tr.LotsEnVente), true);
            libres.VerticalAlignment = VerticalAlignment.Center;
            Briques.Dans(cells, libres, 4, 0);
            var ligne = new Button
            {
                Style = (Style)FindResource("LigneVoilee"),
                Height = 26, Padding = new Thickness(8, 0, 8, 0),
                Margin = new Thickness(0, 0, 0, 1),
                Content = cells,
                ToolTip = Loc.F("marche.niv.bulle", TrancheTxt(tr.Tranche),
                    Briques.Pl(tr.PersosActifs7j, Loc.T("marche.joueurs.un"), Loc.T("marche.joueurs.plus")),
                                    Briques.Pl(tr.LotsEnVente, Loc.T("marche.m.lotsEnVente.un"), Loc.T("marche.m.lotsEnVente.plus"))),
            };
            string cle = tr.Tranche;
            ligne.Click += (_, _) => OuvrirLesOpportunites(cle, null);
            lignes.Children.Add(ligne);
        }
        return Carte(TeteDeCarte(Loc.T("marche.niv.titre"), Loc.T("marche.niv.sous")), new[] { tete, lignes }, Loc.T("marche.niv.pied"));
    }

    private FrameworkElement CarteDesTrous()
    {
        var o = _d!.CeQuiManque.Opportunites;
        var cellules = o.Grille.GroupBy(c => (c.Tranche, c.Famille)).ToDictionary(g => g.Key, g => g.First());
        // L'intensité se mesure sur les seules familles de la grille.
        var visibles = o.Grille.Where(c => FamillesDeLaGrille.Contains(c.Famille)).Select(c => c.Objets).ToList();
        int max = Math.Max(1, visibles.DefaultIfEmpty(0).Max());
        int mini = visibles.DefaultIfEmpty(0).Min();
        // Ce qui est écarté de la grille est compté à part, dans le pied.
        var ecartes = o.Grille.Where(c => !FamillesDeLaGrille.Contains(c.Famille)).ToList();
        int objetsEcartes = ecartes.Sum(c => c.Objets);

        const double largeurDeTranche = 56;
        const double encart = 3;   // Le trait d'air entre deux familles.
        var grille = new Grid();

        void Dans(UIElement enfant, int ligne, int colonne)
        {
            Grid.SetRow(enfant, ligne);
            Grid.SetColumn(enfant, colonne);
            grille.Children.Add(enfant);
        }

        grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(largeurDeTranche) });
        foreach (var famille in FamillesDeLaGrille)
        {
            grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(encart) });
            grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        grille.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });
        for (int i = 0; i < FamillesDeLaGrille.Length; i++)
        {
            string tete = LibelleFamille(FamillesDeLaGrille[i], FamillesDeLaGrille[i]);
            var nom = Briques.Texte(tete, 10.5, FontWeights.SemiBold, Briques.Muted);
            nom.ToolTip = tete;   // Tronqué, on le retrouve entier en pointant.
            nom.TextAlignment = TextAlignment.Center;
            nom.VerticalAlignment = VerticalAlignment.Center;
            Dans(nom, 0, 2 + i * 2);
        }
        int rangee = 0;
        foreach (TrancheMarche ti in _d.Tranches)
        {
            grille.RowDefinitions.Add(new RowDefinition { Height = new GridLength(encart) });
            grille.RowDefinitions.Add(new RowDefinition { Height = new GridLength(23) });
            rangee += 2;
            var tranche = Briques.Texte(Loc.F("marche.a", ti.De, ti.A), 12, null, Briques.Main);
            tranche.TextTrimming = TextTrimming.None;
            tranche.VerticalAlignment = VerticalAlignment.Center;
            Dans(tranche, rangee, 0);
            for (int i = 0; i < FamillesDeLaGrille.Length; i++)
            {
                string famille = FamillesDeLaGrille[i];   // Capturée avec sa tranche : le clic ne se trompe pas.
                int n = cellules.GetValueOrDefault((ti.Cle, famille))?.Objets ?? 0;
                UIElement enfant;
                if (n == 0)
                {
                    enfant = new Border { CornerRadius = new CornerRadius(5), Background = Briques.FondSubtil };
                }
                else
                {
                    // La racine carrée : les petits nombres restent lisibles à côté des grands.
                    double intensite = Math.Round(14 + Math.Sqrt((double)n / max) * 86);
                    var pastille = new Button
                    {
                        Style = (Style)FindResource("CaseDeGrille"),
                        Background = Briques.Melange(Briques.Accent, Briques.FondSubtil, intensite / 100),
                        Foreground = intensite > 58 ? Briques.Encre : Briques.Strong,
                        Content = Briques.Nb(n),
                    };
                    pastille.ToolTip = Loc.F("marche.trous.bulle", Loc.F("marche.a", ti.De, ti.A), LibelleFamille(famille, famille),
                        Briques.Pl(n, Loc.T("marche.jamais.objets.un"), Loc.T("marche.jamais.objets.plus")))
                        + (cellules.TryGetValue((ti.Cle, famille), out var c) && c.DansLaListe > 0 ? Loc.F("marche.trous.dont", Briques.Nb(c.DansLaListe)) : "") + ".";
                    string cle = ti.Cle;
                    pastille.Click += (_, _) => OuvrirLesOpportunites(cle, famille);
                    enfant = pastille;
                }
                Dans(enfant, rangee, 2 + i * 2);
            }
        }
        var ligneQuantite = new StackPanel { Orientation = Orientation.Horizontal };
        var mini2 = Briques.Texte(Briques.Nb(mini), 11.5, null, Briques.Muted);
        mini2.VerticalAlignment = VerticalAlignment.Center;
        ligneQuantite.Children.Add(mini2);
        var degrade = new LinearGradientBrush(((SolidColorBrush)Briques.Melange(Briques.Accent, Briques.FondSubtil, 0.14)).Color,
                                              ((SolidColorBrush)Briques.Accent).Color, 0);
        degrade.Freeze();
        ligneQuantite.Children.Add(new Border
        {
            Width = 120, Height = 8, CornerRadius = new CornerRadius(4),
            Background = degrade, Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
        });
        var maxi = Briques.Texte(Briques.Pl(max, Loc.T("marche.objet.un"), Loc.T("marche.objet.plus")), 11.5, null, Briques.Muted);
        maxi.VerticalAlignment = VerticalAlignment.Center;
        ligneQuantite.Children.Add(maxi);

        var trous = Briques.Pl(o.Totaux.JamaisMisEnVente, Loc.T("marche.objet.un"), Loc.T("marche.objet.plus"));
        bool tousFamiliers = ecartes.All(c => c.Famille == "familiers");
        string pied = objetsEcartes > 0
            ? Loc.F("marche.trous.pied.hors", trous, tousFamiliers ? Briques.Pl(objetsEcartes, Loc.T("marche.familier.un"), Loc.T("marche.familier.plus")) : Briques.Pl(objetsEcartes, Loc.T("marche.objet.un"), Loc.T("marche.objet.plus")))
            : Loc.F("marche.trous.pied", trous);
        return Carte(TeteDeCarte(Loc.T("marche.trous.titre"), Loc.T("marche.trous.sous")), new FrameworkElement[] { grille, ligneQuantite }, pied);
    }
}
