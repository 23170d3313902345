using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>
/// Vue d'ensemble de la base de données des objets du jeu. Une colonne de filtres, la liste
/// des objets qu'ils désignent, et la fiche de celui qu'on choisit. La recherche est
/// <em>vive</em> : chaque changement de filtre relance l'interrogation, avec une courte
/// retenue pour ne pas la solliciter à chaque frappe dans le champ de nom.
/// </summary>
/// <remarks>
/// <para>
/// Tout vient du wiki (<see cref="EncyclopedieService"/>) : aucune donnée de jeu ne vit ici.
/// Les icônes sont chargées de la même manière que dans l'Inventaire — une recherche large
/// peut renvoyer un grand nombre d'objets, on n'en va chercher que l'image.
/// </para>
/// <para>
/// Tous les contrôles de filtre passent par <see cref="_enSourdine"/> tant qu'on les garnit :
/// sans cela, poser le premier élément d'une liste déclencherait une interrogation par
/// contrôle, dans un ordre quelconque, puis une par réponse.
/// </para>
/// </remarks>
public partial class EncyclopediePanel : UserControl
{
    /// <summary>Retenue de la recherche vive : l'interrogation part une fois la frappe ralentie.</summary>
    private static readonly TimeSpan Amortissement = TimeSpan.FromMilliseconds(280);

    /// <summary>
    /// One-shot debounce for the live search; each tick stops it.
    /// </summary>
    private readonly DispatcherTimer _minuteur = new() { Interval = Amortissement };
    private readonly ObservableCollection<LigneObjet> _resultats = new();
    private readonly ObservableCollection<PuceRailVue> _rail = new();
    private readonly ObservableCollection<PuceFiltre> _puces = new();
    /// <summary>
    /// Required effects with their threshold, at most one entry per effect id.
    /// </summary>
    private readonly ObservableCollection<EffetExige> _effetsExiges = new();
    /// <summary>
    /// The basket lines shown, that is _panierComplet after the name filter.
    /// </summary>
    private readonly ObservableCollection<LignePanierVue> _panier = new();
    private readonly ObservableCollection<LigneIngredient> _ingredients = new();
    /// <summary>
    /// Every line of the plan; the filter only decides which lines reach _panier.
    /// </summary>
    private readonly List<LignePanierVue> _panierComplet = new();
    private readonly ObservableCollection<LigneListeVue> _listes = new();
    private readonly DispatcherTimer _minuteurAnnonce = new() { Interval = TimeSpan.FromSeconds(3) };
    private List<ListeAtelier> _listesDuCompte = new();
    /// <summary>
    /// The default until the service gives its own limit.
    /// </summary>
    private int _maxListes = 20;
    private readonly ObservableCollection<ObjetApercuVue> _apercuObjets = new();
    /// <summary>Le rythme de la mise à jour du groupe.</summary>
    private readonly DispatcherTimer _minuteurGroupe = new() { Interval = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// The default until the service gives its own limit.
    /// </summary>
    private int _maxMembres = 10;
    private List<MembreAtelier> _membres = new();
    private readonly ObservableCollection<MembreVue> _membresVue = new();

    private EncyclopedieService? _service;
    private LauncherConfig? _config;
    private Func<string, CancellationToken, Task<ImageSource?>>? _icones;
    private Func<string, ImageSource?>? _iconesDuCache;
    private FiltresEncyclopedie? _filtres;
    private bool _pret;
    private bool _chargementFait;
    /// <summary>Vrai pendant qu'on remplit un contrôle de filtre : chaque changement ne relance
    /// pas l'interrogation, et le filtre est relu d'un coup en fin de remplissage.</summary>
    private bool _enSourdine;
    private CancellationTokenSource? _recherche;
    private int? _objetChoisi;
    private FicheEncyclopedie? _fiche;
    /// <summary>La liste que montre l'onglet, ou <c>null</c> pour la liste de travail.</summary>
    private int? _listeCourante;
    /// <summary>Le résultat de la dernière ouverture de l'atelier.</summary>
    private EtatAtelier? _dernierAtelier;
    /// <summary>Vrai pendant qu'on remplit la liste des listes, pour que la sélection soit lue
    /// sourdement.</summary>
    private bool _listesEnCoursDeRemplissage;
    /// <summary>Vrai pendant qu'on saisit un nouveau nom de liste sur place.</summary>
    private bool _renommageEnCours;
    /// <summary>Vrai quand le premier clic a armé la suppression.</summary>
    private bool _suppressionArmee;
    /// <summary>Le code à partager de la liste affichée dans la fenêtre.</summary>
    private string? _codePartage;
    /// <summary>Le code porté par l'aperçu courant.</summary>
    private string? _codeLu;
    /// <summary>Vrai quand la liste affichée est en lecture seule — une copie partagée par un
    /// autre. Rien de ce qui modifie la liste y est alors proposé.</summary>
    private bool _lectureSeule;
    /// <summary>La liste déjà suivie en lisant le code courant, s'il en est une.</summary>
    private int? _codeDejaSuivi;
    /// <summary>La fenêtre qui héberge l'encyclopédie, pour la relire quand elle revient au
    /// premier plan.</summary>
    private Window? _fenetre;
    /// <summary>Le dernier retour au premier plan, pour ne relire la liste qu'une fois par
    /// vraie absence plutôt qu'à chaque clic dans la fenêtre.</summary>
    private DateTime _dernierRetour;
    /// <summary>La vue actuellement montrée.</summary>
    private VueDeLEncyclopedie _vue = VueDeLEncyclopedie.Objets;
    /// <summary>Le segment montré dans la fiche.</summary>
    private string _segment = "effets";

    public EncyclopediePanel()
    {
        InitializeComponent();
        // Each list is bound once. These collections are readonly fields, cleared and refilled but
        // never replaced.
        ListeObjets.ItemsSource = _resultats;
        Puces.ItemsSource = _puces;
        Rail.ItemsSource = _rail;
        ListePanier.ItemsSource = _panier;
        ListeIngredients.ItemsSource = _ingredients;
        ListeDesListes.ItemsSource = _listes;
        ApercuObjets.ItemsSource = _apercuObjets;
        ListeMembres.ItemsSource = _membresVue;
        // Ticks every 60 s but reloads only a visible atelier shared by a group. The window must
        // not be minimised and no popup or rename may be in progress, because a reload rebuilds
        // the list column and header under the user.
        _minuteurGroupe.Tick += (_, _) =>
        {
            if (IsVisible && VueAtelier.IsChecked == true && _membres.Count > 1
                && _fenetre?.WindowState != WindowState.Minimized && !PopupPartage.IsOpen
                && !PopupMenuListe.IsOpen && !_renommageEnCours)
            {
                _ = ChargerLAtelierAsync();
            }
        };
        _minuteurAnnonce.Tick += (_, _) =>
        {
            // One-shot: the timer stops at its first tick, so each announcement hides after a
            // single 3 s period.
            _minuteurAnnonce.Stop();
            // Outside the atelier, Etat carries the search count, which must stay visible.
            if (VueAtelier.IsChecked == true)
            {
                Etat.Visibility = Visibility.Collapsed;
            }
        };
        _minuteur.Tick += (_, _) =>
        {
            // One-shot debounce. A new keystroke restarts it through Filtre_Change.
            _minuteur.Stop();
            _ = ChercherAsync();
        };
        VueObjets.IsChecked = true;
        // Set only after InitializeComponent and the first setup. Change events raised while XAML
        // assigns initial values are then ignored by Filtre_Change and Rail_SelectionChanged.
        _pret = true;
        RafraichirLesPuces();
        Loaded += (_, _) => EcouterLeRetourDeFocus();
    }

    /// <summary>Se branche une seule fois sur la fenêtre hôte, pour suivre ses retours au premier plan.</summary>
    private void EcouterLeRetourDeFocus()
    {
        // Loaded can fire again whenever the control re-enters the visual tree. This guard keeps
        // Activated from being subscribed more than once.
        if (_fenetre != null)
        {
            return;
        }
        // Null while the control is not yet in a window; the next Loaded tries again.
        _fenetre = Window.GetWindow(this);
        if (_fenetre != null)
        {
            _fenetre.Activated += OnRetourSurLeLauncher;
        }
    }

    /// <summary>
    /// Au retour dans la fenêtre, relit l'atelier affiché pour y voir un achat ou un retrait
    /// fait entre-temps — au plus une fois par quart de minute.
    /// </summary>
    private void OnRetourSurLeLauncher(object? sender, EventArgs e)
    {
        if (!IsVisible || VueAtelier.IsChecked != true || _service == null)
        {
            return;
        }
        // An empty plan has nothing that another member could have bought in the meantime.
        if (_panierComplet.Count == 0)
        {
            return;
        }
        // At most one reload per 15 s, so switching back and forth between windows does not flood
        // the service.
        if (DateTime.UtcNow - _dernierRetour < TimeSpan.FromSeconds(15))
        {
            return;
        }
        _dernierRetour = DateTime.UtcNow;
        _ = ChargerLAtelierAsync();
    }

    /// <summary>Pose la source des données. Sans appel, la page ne fait rien.</summary>
    public void Configurer(
        EncyclopedieService service,
        LauncherConfig config,
        Func<string, CancellationToken, Task<ImageSource?>>? icones,
        Func<string, ImageSource?>? iconesDuCache,
        GrimoireService? grimoire = null,
        MarcheService? marche = null,
        WikiService? wiki = null)
    {
        _service = service;
        _config = config;
        _icones = icones;
        _iconesDuCache = iconesDuCache;
        // A delegate rather than the list itself, so the grimoire reads the account's lists as
        // they are when it needs them, after later reloads.
        PageGrimoire.Configurer(grimoire, config, icones, iconesDuCache,
            () => ListesASoi);
        PageMarche.Configurer(marche, icones, iconesDuCache);
        PageWiki.Configurer(wiki, icones, iconesDuCache);
        PageMarche.VoirLaFiche += id => _ = OuvrirLaFicheDepuisUneVueAsync(id);
        PageMarche.FraicheurChangee += () => EtatMarche.Text = PageMarche.Fraicheur;
        PageGrimoire.OuvrirLAtelier += (liste, message) =>
        {
            ChoisirLaListe(liste);
            MontrerLaVue(VueDeLEncyclopedie.Atelier);
            Annoncer(message);
        };
        PageGrimoire.OuvrirUneFiche += id => _ = OuvrirLaFicheDepuisUneVueAsync(id);
        PageGrimoire.AjouterALAtelier += async id =>
        {
            if (_service == null) return;
            // L'objet va dans la liste ouverte si elle est à soi, sinon dans la première qu'on tient.
            var cible = ListePourAjouter;
            bool pose = await _service.PoserLigneAsync(id, 1, null, false, cible?.Id);
            PageGrimoire.MontrerUneAnnonce(pose
                ? Loc.F("atelier.ajoute.dans", LigneListeVue.NomAffiche(cible?.Nom))
                : Loc.T("encyclopedie.atelier.plein"));
        };
        // Both restored from the config written by Stock_Click and ChoisirLaListe.
        CaseStock.IsChecked = config.EncyclopedieDeduireStock;
        _listeCourante = config.AtelierListe;
    }

    /// <summary>Charge les filtres et la page d'objets au premier affichage ; sans effet ensuite.</summary>
    public async Task AfficherAsync()
    {
        if (_chargementFait || (_service == null && !App.IsPreview))
        {
            return;
        }
        // Set before the first await, so a second call during loading returns at once. It is reset
        // below when the filters cannot be read, so a later display retries.
        _chargementFait = true;

        if (App.IsPreview)
        {
            // Hors-ligne : filtres et recherche viennent de la maquette.
            _filtres = new FiltresEncyclopedie { Rail = EncyclopedieMaquette.Rail(App.PreviewIconesObjets) };
            GarnirLesFiltres(_filtres);
            AfficherLesResultats(EncyclopedieMaquette.Recherche(App.PreviewIconesObjets));
            // In preview, the result icons and rail icons load in a single pass.
            var tout = _resultats.Cast<LigneAvecIcone>().Concat(_rail);
            await PoserLesIconesAsync(tout.ToArray(), CancellationToken.None);
            if (App.PreviewOngletFiche is "recette" or "butin")
            {
                _segment = App.PreviewOngletFiche;
            }
            if (_resultats.Count > 0)
            {
                var choisi = _resultats.FirstOrDefault(ligne => ligne.Id == App.PreviewFicheObjet);
                // Falls back to the first row when the requested object is not among the results.
                ListeObjets.SelectedIndex = choisi == null ? 0 : _resultats.IndexOf(choisi);
            }
            return;
        }

        Etat.Text = Loc.T("encyclopedie.chargement");
        _filtres = await _service!.FiltresAsync();
        if (_filtres == null)
        {
            // Le service n'a pas répondu : on pourra retenter.
            _chargementFait = false;
            Etat.Text = string.Empty;
            MontrerLEtatDeLaListe(Loc.T("encyclopedie.injoignable.liste"));
            return;
        }

        GarnirLesFiltres(_filtres);
        // Not awaited: rail icons load while the first search runs.
        _ = PoserLesIconesAsync(_rail.ToArray(), CancellationToken.None);
        await ChercherAsync();
    }

    // --- Filtres -----------------------------------------------------------

    private void GarnirLesFiltres(FiltresEncyclopedie filtres)
    {
        _enSourdine = true;
        ChampNiveauMax.Text = filtres.NiveauMax.ToString(CultureInfo.InvariantCulture);
        _rail.Clear();
        // The "tout" entry sits at index 0 with no Type or Categorie, so it sends no category
        // filter. The resets to index 0 elsewhere rely on this position.
        _rail.Add(new PuceRailVue { Cle = "tout", Libelle = Loc.T("encyclopedie.rail.tout") });
        foreach (var puce in filtres.Rail)
        {
            _rail.Add(new PuceRailVue
            {
                Cle = puce.Cle, Libelle = NommerLaPuce(puce.Cle),
                Type = puce.Type, Categorie = puce.Categorie, CheminIcone = puce.Icone,
            });
        }
        Rail.SelectedIndex = 0;

        // Le tri, puis le filtre par effet — le même parc d'effets de part et d'autre.
        var tris = new List<EntreeNommee> { new() { Id = 0, Nom = Loc.T("encyclopedie.aucun.tri") } };
        foreach (var groupe in filtres.Groupes)
        {
            foreach (var effet in groupe.Effets)
            {
                tris.Add(new EntreeNommee { Id = effet.Id, Nom = effet.Nom + "  ·  " + groupe.Nom });
            }
        }
        // Index 0 of the sort list is "no sort", with Id 0. ChoixEffet gets the same list without
        // it, which is why AjouterEffet_Click rejects Id <= 0. Each Nom reads "effect  ·  group".
        ChoixTri.ItemsSource = tris;
        ChoixTri.SelectedIndex = 0;
        ChoixEffet.ItemsSource = tris.Skip(1).ToList();
        if (ChoixEffet.Items.Count > 0)
        {
            ChoixEffet.SelectedIndex = 0;
        }
        _enSourdine = false;
    }

    /// <summary>
    /// Rail keys known here get a translated label; any other key is shown as it came.
    /// </summary>
    private static string NommerLaPuce(string cle) => cle switch
    {
        "chapeaux" => Loc.T("encyclopedie.rail.chapeaux"),
        "capes" => Loc.T("encyclopedie.rail.capes"),
        "amulettes" => Loc.T("encyclopedie.rail.amulettes"),
        "anneaux" => Loc.T("encyclopedie.rail.anneaux"),
        "ceintures" => Loc.T("encyclopedie.rail.ceintures"),
        "bottes" => Loc.T("encyclopedie.rail.bottes"),
        "boucliers" => Loc.T("encyclopedie.rail.boucliers"),
        "armes" => Loc.T("encyclopedie.rail.armes"),
        "dofus" => Loc.T("encyclopedie.rail.dofus"),
        "familiers" => Loc.T("encyclopedie.rail.familiers"),
        "ressources" => Loc.T("encyclopedie.rail.ressources"),
        "consommables" => Loc.T("encyclopedie.rail.consommables"),
        "divers" => Loc.T("encyclopedie.rail.divers"),
        _ => cle,
    };

    private void Rail_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Sans choix, on revient à « tout » sans relancer la recherche (le retour du choix
        // déclenchera la suivante).
        if (Rail.SelectedItem == null && _rail.Count > 0)
        {
            Rail.SelectedIndex = 0;
            return;
        }
        if (!_pret || _enSourdine)
        {
            return;
        }
        // A rail change searches at once, so a debounced search still pending from typing would
        // only repeat it.
        _minuteur.Stop();
        _ = ChercherAsync();
    }

    /// <summary>
    /// La barre des familles ne défile qu'en horizontal ; sans ce geste, la molette de la souris
    /// n'y ferait rien.
    /// </summary>
    private void Rail_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        var defilement = TrouverLeDefilement(Rail);
        if (defilement == null)
        {
            return;
        }
        // Un cran de molette (±120) fait défiler d'une soixantaine de points.
        defilement.ScrollToHorizontalOffset(defilement.HorizontalOffset - e.Delta / 2.0);
        e.Handled = true;
    }

    /// <summary>Le premier <see cref="ScrollViewer"/> de l'arbre visuel du parent.</summary>
    private static ScrollViewer? TrouverLeDefilement(System.Windows.DependencyObject parent)
    {
        // Searches depth first, in child order; the first ScrollViewer met wins.
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var enfant = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (enfant is ScrollViewer trouve)
            {
                return trouve;
            }
            if (TrouverLeDefilement(enfant) is { } plusBas)
            {
                return plusBas;
            }
        }
        return null;
    }

    /// <summary>Lit le filtre posé puis relance l'interrogation, vu la retenue.</summary>
    private void Filtre_Change(object sender, RoutedEventArgs e)
    {
        if (!_pret)
        {
            return;
        }
        // The placeholder and chips follow every change, muted or not; only the query waits.
        InviteRecherche.Visibility = string.IsNullOrEmpty(ChampNom.Text)
            ? Visibility.Visible : Visibility.Collapsed;
        RafraichirLesPuces();
        if (_enSourdine)
        {
            return;
        }
        // Stop then Start restarts the interval. Each keystroke pushes the query back by the full
        // 280 ms, and the query runs once typing pauses.
        _minuteur.Stop();
        _minuteur.Start();
    }

    /// <summary>
    /// Ouvre le panneau des filtres, simple retombée visuelle pour la maquette. Sans effet
    /// en usage normal.
    /// </summary>
    public void OuvrirLesFiltresEnMaquette()
    {
        PoserLePanneau(true);
    }

    /// <summary>Montre l'Atelier, simple retombée visuelle pour la maquette. Sans effet ailleurs.</summary>
    public void OuvrirLAtelierEnMaquette()
    {
        if (App.PreviewAtelierFenetre == "suivie")
        {
            // Preview only: list 5 is the followed copy.
            ChoisirLaListe(5);
        }
        Vue_Click(VueAtelier, new RoutedEventArgs());
        // La fenêtre demandée s'ouvre une fois l'atelier affiché.
        if (App.PreviewAtelierFenetre == "partage")
        {
            // ApplicationIdle runs once the atelier view has been laid out.
            _ = Dispatcher.BeginInvoke(new Action(() =>
                Partager_Click(BoutonPartager, new RoutedEventArgs())), DispatcherPriority.ApplicationIdle);
        }
        if (App.PreviewAtelierFenetre == "code")
        {
            _ = Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                OuvrirUnCode_Click(this, new RoutedEventArgs());
                ChampCode.Text = "N4TR 8QKD";
                await LireLeCodeAsync();
            }), DispatcherPriority.ApplicationIdle);
        }
    }

    /// <summary>Montre le grimoire, simple retombée visuelle pour la maquette. Sans effet ailleurs.</summary>
    public void OuvrirLeGrimoireEnMaquette()
    {
        MontrerLaVue(VueDeLEncyclopedie.Grimoire);
    }

    /// <summary>Montre le grimoire depuis le panneau des vues, la première fois comme aux suivantes.</summary>
    public Task OuvrirLeGrimoireAsync()
    {
        MontrerLaVue(VueDeLEncyclopedie.Grimoire);
        return Task.CompletedTask;
    }

    /// <summary>Montre le wiki depuis le panneau des vues.</summary>
    public void OuvrirLeWiki()
    {
        MontrerLaVue(VueDeLEncyclopedie.Wiki);
    }

    /// <summary>Remet le bandeau du wiki dans la langue choisie.</summary>
    public void RetraduireLeWiki() => PageWiki.Retraduire();

    /// <summary>Montre le marché, simple retombée visuelle pour la maquette. Sans effet ailleurs.</summary>
    public void OuvrirLeMarcheEnMaquette()
    {
        MontrerLaVue(VueDeLEncyclopedie.Marche);
    }

    /// <summary>Montre le grimoire avec le build d'un lien partagé déjà prêt.</summary>
    public async Task OuvrirUnBuildPartageAsync(string code)
    {
        MontrerLaVue(VueDeLEncyclopedie.Grimoire);
        await PageGrimoire.OuvrirUnCodeAsync(code);
    }

    /// <summary>Pose ou plie le panneau des filtres.</summary>
    private void Filtres_Click(object sender, RoutedEventArgs e) => PoserLePanneau(VoileFiltres.Visibility != Visibility.Visible);
    private void Voile_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => PoserLePanneau(false);
    private void Panneau_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => e.Handled = true;
    private void FermerLesFiltres_Click(object sender, RoutedEventArgs e) => PoserLePanneau(false);

    private void PoserLePanneau(bool ouvert)
    {
        VoileFiltres.Visibility = ouvert ? Visibility.Visible : Visibility.Collapsed;
        // Flips the chevron vertically around the point (4, 2) while the panel is open.
        ChevronFiltres.RenderTransform = new ScaleTransform(1, ouvert ? -1 : 1, 4, 2);
    }

    /// <summary>Affiche ce qui remplace la liste quand elle est vide, ou le masque.</summary>
    private void MontrerLEtatDeLaListe(string? texte)
    {
        ListeVide.Text = texte ?? string.Empty;
        ListeVide.Visibility = texte == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Les filtres choisis, en pastilles : ce qu'ils désignent d'un coup d'œil, et un retrait
    /// un par un sans revenir au panneau.
    /// </summary>
    private void RafraichirLesPuces()
    {
        _puces.Clear();
        if (!string.IsNullOrWhiteSpace(ChampPanoplie.Text))
        {
            _puces.Add(new PuceFiltre("panoplie", Loc.F("encyclopedie.puce.panoplie", ChampPanoplie.Text.Trim())));
        }
        if (ChoixTri.SelectedIndex > 0 && ChoixTri.SelectedItem is EntreeNommee tri)
        {
            _puces.Add(new PuceFiltre("tri",
                Loc.F("encyclopedie.puce.tri", tri.Nom.Split('·')[0].Trim())));
        }
        if (CaseEtheres.IsChecked == true)
        {
            _puces.Add(new PuceFiltre("etheres", Loc.T("encyclopedie.etheres")));
        }

        foreach (var effet in _effetsExiges)
        {
            _puces.Add(new PuceFiltre("effet:" + effet.Id, effet.Texte));
        }

        bool avec = _puces.Count > 0;
        Puces.Visibility = avec ? Visibility.Visible : Visibility.Collapsed;
        PointFiltres.Visibility = avec ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Retire une pastille : on remet à vide le filtre qu'elle désignait.</summary>
    private void Puce_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string cle })
        {
            return;
        }

        // Every reset happens muted, then one search runs below instead of one per control.
        _enSourdine = true;
        switch (cle)
        {
            case "panoplie": ChampPanoplie.Text = string.Empty; break;
            case "tri": ChoixTri.SelectedIndex = 0; break;
            case "etheres": CaseEtheres.IsChecked = false; break;
            default:
                // 6 is the length of "effet:", the prefix written by RafraichirLesPuces. A key
                // that fails to parse removes nothing.
                if (cle.StartsWith("effet:", StringComparison.Ordinal)
                    && int.TryParse(cle.AsSpan(6), NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
                {
                    var effet = _effetsExiges.FirstOrDefault(x => x.Id == id);
                    if (effet != null)
                    {
                        _effetsExiges.Remove(effet);
                    }
                }
                break;
        }
        _enSourdine = false;
        RafraichirLesPuces();
        _ = ChercherAsync();
    }

    /// <summary>Ajoute l'effet et son seuil à la liste des effets exigés.</summary>
    private void AjouterEffet_Click(object sender, RoutedEventArgs e)
    {
        if (ChoixEffet.SelectedItem is not EntreeNommee effet || effet.Id <= 0)
        {
            return;
        }
        // An unreadable or non-positive threshold becomes 1: "abc", "0" and "-3" all give 1.
        if (!int.TryParse(ChampSeuil.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int seuil))
        {
            seuil = 1;
        }
        seuil = Math.Max(1, seuil);

        // Un même effet ne se pose qu'une fois : un second seuil remplace le premier.
        var existant = _effetsExiges.FirstOrDefault(x => x.Id == effet.Id);
        if (existant != null)
        {
            _effetsExiges.Remove(existant);
        }
        _effetsExiges.Add(new EffetExige
        {
            Id = effet.Id,
            Seuil = seuil,
            Texte = $"{Loc.T("encyclopedie.aumoins")} {seuil} {effet.Nom.Split('·')[0].Trim()}",
        });
        RafraichirLesPuces();
        _ = ChercherAsync();
    }

    /// <summary>Remet les filtres à vide et relance l'interrogation.</summary>
    private void Reinitialiser_Click(object sender, RoutedEventArgs e)
    {
        _enSourdine = true;
        ChampNom.Text = string.Empty;
        ChampNiveauMin.Text = "1";
        // 200 is used as the maximum level until the filters have been loaded; ChercherAsync uses
        // the same fallback.
        ChampNiveauMax.Text = (_filtres?.NiveauMax ?? 200).ToString(CultureInfo.InvariantCulture);
        Rail.SelectedIndex = 0;
        ChampPanoplie.Text = string.Empty;
        ChoixTri.SelectedIndex = 0;
        CaseEtheres.IsChecked = false;
        _effetsExiges.Clear();
        _enSourdine = false;
        RafraichirLesPuces();
        _ = ChercherAsync();
    }

    // --- Recherche ---------------------------------------------------------

    /// <summary>Interroge le service là où les filtres sont posés, puis affiche le résultat.</summary>
    private async Task ChercherAsync()
    {
        if (_service == null || App.IsPreview)
        {
            return;
        }

        // The previous token is cancelled first, so only the latest call can still display
        // anything. Each call owns the source it stores in _recherche, and later checks go through
        // that source.
        _recherche?.Cancel();
        var jeton = new CancellationTokenSource();
        _recherche = jeton;

        var criteres = new CriteresRecherche
        {
            Texte = ChampNom.Text,
            NiveauMin = LireNombre(ChampNiveauMin.Text, 1),
            NiveauMax = LireNombre(ChampNiveauMax.Text, _filtres?.NiveauMax ?? 200),
            CategorieId = (Rail.SelectedItem as PuceRailVue)?.Categorie,
            TypeId = (Rail.SelectedItem as PuceRailVue)?.Type,
            Panoplie = ChampPanoplie.Text,
            Tri = (ChoixTri.SelectedItem as EntreeNommee)?.Id,
            AvecEtheres = CaseEtheres.IsChecked == true,
        };
        foreach (var effet in _effetsExiges)
        {
            // Ids are unique in _effetsExiges, since AjouterEffet_Click replaces a repeated
            // effect.
            criteres.Effets[effet.Id] = effet.Seuil;
        }

        Etat.Text = Loc.T("encyclopedie.chargement");
        var resultat = await _service.ChercherAsync(criteres, jeton.Token);
        // A newer search cancelled this token while the service was answering. Its result is
        // dropped so that a slow, older answer never overwrites the list of a newer search.
        if (jeton.IsCancellationRequested)
        {
            return;
        }
        // A null result is shown as the service being unreachable. An empty list of objects goes
        // on instead to display "no result".
        if (resultat == null)
        {
            // Une recherche antérieure peut déjà être affichée : on le signale sans l'effacer.
            if (_resultats.Count == 0)
            {
                Etat.Text = string.Empty;
                MontrerLEtatDeLaListe(Loc.T("encyclopedie.injoignable.liste"));
            }
            else
            {
                Etat.Text = Loc.T("encyclopedie.injoignable");
            }
            return;
        }

        AfficherLesResultats(resultat);
        // The icons share the search's token. A search overtaken by the next one therefore stops
        // filling icons as soon as it is cancelled.
        await PoserLesIconesAsync(_resultats, jeton.Token);
    }

    /// <summary>
    /// Replaces the rows and keeps the open fiche's row selected without reopening it.
    /// </summary>
    private void AfficherLesResultats(ResultatRecherche resultat)
    {
        _resultats.Clear();
        foreach (var objet in resultat.Objets)
        {
            _resultats.Add(LigneObjet.Depuis(objet));
        }

        // Le vide d'une liste distingue « rien à montrer » d'une recherche juste commencée.
        MontrerLEtatDeLaListe(_resultats.Count == 0 ? Loc.T("encyclopedie.aucun") : null);

        // Example: 100 rows shown out of a Total of 345 give the partial count. When everything
        // came back, the plain count is shown.
        Etat.Text = resultat.Total > _resultats.Count
            ? Loc.F("encyclopedie.compte.partiel", _resultats.Count, resultat.Total)
            : Loc.F("encyclopedie.compte", _resultats.Count);

        // L'objet dont la fiche est ouverte reste sélectionné dans la nouvelle liste.
        if (_objetChoisi is int choisi
            && _resultats.FirstOrDefault(x => x.Id == choisi) is { } dejaLa)
        {
            // Selecting from code raises Objet_Selectionne. Muting it keeps the fiche that is
            // already open from being loaded a second time.
            _enSourdine = true;
            ListeObjets.SelectedItem = dejaLa;
            _enSourdine = false;
        }
    }

    /// <summary>
    /// Zero, negatives and unreadable text fall back to the default. LireNombre("0", 1) gives 1,
    /// while LireNombre("15", 1) gives 15.
    /// </summary>
    private static int LireNombre(string texte, int defaut) =>
        int.TryParse(texte, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n > 0
            ? n
            : defaut;

    /// <summary>
    /// Pose les icônes des lignes qui n'en ont pas, en tâche de fond : le tableau s'affiche
    /// avant que les images n'arrivent, comme dans l'Inventaire. Chaque ligne reçoit sa
    /// propre icône dès qu'elle arrive (mise à jour de la propriété, donc de l'affichage).
    /// </summary>
    private async Task PoserLesIconesAsync(IEnumerable<LigneAvecIcone> lignes, CancellationToken ct)
    {
        // Copied to a list before any await. Callers pass live collections such as _resultats,
        // which a newer search clears while icons are still loading, and enumerating a changed
        // ObservableCollection throws.
        var liste = lignes.ToList();

        // Le cache d'abord, en mémoire : il n'y a ni réseau ni attente, et relancer la recherche
        // au changement de famille (rail) ne repart donc pas du blanc une seconde fois.
        if (_iconesDuCache != null)
        {
            foreach (var ligne in liste)
            {
                // Only rows still without an icon and with a path are looked up, so rows filled by
                // an earlier pass are not redone.
                if (ligne.Icone == null && !string.IsNullOrWhiteSpace(ligne.CheminIcone))
                {
                    ligne.Icone = _iconesDuCache(ligne.CheminIcone!);
                }
            }
        }

        if (_icones == null || ct.IsCancellationRequested)
        {
            return;
        }
        // Le reste vient d'internet : seules les lignes encore sans icône attendent le réseau.
        var aPeupler = liste.Where(ligne => ligne.Icone == null && !string.IsNullOrWhiteSpace(ligne.CheminIcone)).ToList();
        if (aPeupler.Count == 0)
        {
            return;
        }
        try
        {
            // All downloads start together, and each row gets its icon as soon as its own request
            // finishes.
            await Task.WhenAll(aPeupler.Select(async ligne =>
            {
                var icone = await _icones!(ligne.CheminIcone!, ct);
                // Checked after each download, so a cancelled batch never sets icons on rows that
                // a newer search has already replaced.
                if (!ct.IsCancellationRequested)
                {
                    ligne.Icone = icone;
                }
            }));
        }
        catch (OperationCanceledException)
        {
            // Une autre recherche a pris la main : les icônes ratées sont simplement sautées.
        }
    }

    private async void Objet_Selectionne(object sender, SelectionChangedEventArgs e)
    {
        // Muted while the list is driven from code, where the caller opens the fiche itself.
        if (_enSourdine || ListeObjets.SelectedItem is not LigneObjet ligne)
        {
            return;
        }
        await OuvrirLaFicheAsync(ligne.Id);
    }

    /// <summary>
    /// Ouvre la fiche d'après une pastille de panoplie ou d'ingrédient : la ligne sélectionnée
    /// suit le clic, que la pièce figure dans la recherche ou non.
    /// </summary>
    private async void Piece_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: int id })
        {
            return;
        }
        // Null when the piece is not among the results, which clears the selection instead of
        // leaving an unrelated row highlighted. The fiche is opened once, below.
        _enSourdine = true;
        ListeObjets.SelectedItem = _resultats.FirstOrDefault(x => x.Id == id);
        _enSourdine = false;
        await OuvrirLaFicheAsync(id);
    }

    /// <summary>
    /// Bascule vers la panoplie : le rail repasse sur « tout » et le filtre par panoplie
    /// reçoit son nom.
    /// </summary>
    private void Panoplie_Click(object sender, RoutedEventArgs e)
    {
        // There is nothing to filter by when no fiche is open or the object belongs to no set.
        if (string.IsNullOrWhiteSpace(_fiche?.Panoplie))
        {
            return;
        }
        _enSourdine = true;
        Rail.SelectedIndex = 0;
        // The check above guarantees _fiche and its set name here.
        ChampPanoplie.Text = _fiche.Panoplie;
        _enSourdine = false;
        RafraichirLesPuces();
        _ = ChercherAsync();
    }

    /// <summary>Charge la fiche de l'objet et la présente dans le volet de droite.</summary>
    private async Task OuvrirLaFicheAsync(int id)
    {
        var fiche = App.IsPreview
            ? EncyclopedieMaquette.Fiche(id, App.PreviewIconesObjets, App.PreviewIconesHd,
                App.PreviewPortraits)
            : _service == null ? null : await _service.FicheAsync(id);
        if (fiche == null)
        {
            if (!App.IsPreview)
            {
                Etat.Text = Loc.T("encyclopedie.injoignable");
            }
            return;
        }
        _objetChoisi = fiche.Id;
        _fiche = fiche;

        FicheVide.Visibility = Visibility.Collapsed;
        FicheContenu.Visibility = Visibility.Visible;
        FicheDefilement.ScrollToTop();
        FicheNom.Text = fiche.Nom;
        // The weight is mentioned only when it is positive.
        FicheSousTitre.Text = fiche.Poids > 0
            ? Loc.F("encyclopedie.fiche.sous.pods", fiche.Niveau, fiche.Type, fiche.Poids)
            : Loc.F("encyclopedie.fiche.sous", fiche.Niveau, fiche.Type);
        BoutonPanoplie.Visibility = string.IsNullOrWhiteSpace(fiche.Panoplie)
            ? Visibility.Collapsed : Visibility.Visible;
        FichePanoplieNom.Text = fiche.Panoplie ?? string.Empty;

        // Les cases d'arme, dans l'ordre du service.
        var cases = (fiche.Arme?.Cases ?? new List<CaseArme>()).Select(CaseArmeVue.Depuis).ToList();
        var particularites = fiche.Arme?.Particularites ?? new List<string>();
        FicheArmeCases.ItemsSource = cases;
        FicheArmeParticularites.ItemsSource = particularites;
        FicheArmeParticularites.Visibility = particularites.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
        FicheArmeBloc.Visibility = cases.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Les deux blocs d'effets et les conditions, dans l'ordre des blocs du jeu.
        var dommages = (fiche.Dommages ?? new List<EffetObjet>()).Select(LigneEffet.Depuis).ToList();
        var effets = fiche.Effets.Select(LigneEffet.Depuis).ToList();
        FicheDommages.ItemsSource = dommages;
        FicheDommagesTitre.Text = fiche.DommagesTitre ?? string.Empty;
        FicheDommagesBloc.Visibility = dommages.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        FicheEffets.ItemsSource = effets;
        FicheEffetsTitre.Text = fiche.EffetsTitre ?? string.Empty;
        // The effects heading only separates effects from damage. It appears when both blocks have
        // lines and a title was given.
        FicheEffetsTitre.Visibility = dommages.Count > 0 && effets.Count > 0
            && !string.IsNullOrWhiteSpace(fiche.EffetsTitre)
            ? Visibility.Visible : Visibility.Collapsed;
        // "No effect" shows only when damage, effects and weapon cells are all empty.
        FicheSansEffet.Visibility = effets.Count == 0 && dommages.Count == 0 && cases.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;
        PoserLesConditions(fiche);

        // Les pastilles de la panoplie, dans l'ordre du jeu.
        var piecesDePanoplie = (fiche.PanoplieObjets ?? new List<PieceDePanoplie>())
            .Select(piece => new PieceVue
            {
                Id = piece.Id, Nom = piece.Nom, CheminIcone = piece.Icone,
                EstCelleCi = piece.Id == fiche.Id,
            }).ToList();
        FichePanoplie.ItemsSource = piecesDePanoplie;
        FichePanoplieTitre.Text = fiche.Panoplie ?? string.Empty;
        // A single piece is only the object itself, so the set block needs at least two.
        FichePanoplieBloc.Visibility = piecesDePanoplie.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

        FicheDescription.Text = fiche.Description ?? string.Empty;
        FicheDescription.Visibility = string.IsNullOrWhiteSpace(fiche.Description)
            ? Visibility.Collapsed : Visibility.Visible;

        var ingredients = (fiche.Recette?.Ingredients ?? new List<IngredientRecette>())
            .Select(ingredient => new IngredientVue
            {
                Id = ingredient.Id,
                Nom = ingredient.Nom,
                Quantite = "×" + ingredient.Quantite.ToString(CultureInfo.CurrentCulture),
                CheminIcone = ingredient.Icone,
            }).ToList();
        FicheIngredients.ItemsSource = ingredients;
        FicheMetier.Text = fiche.Recette is { } recette
            ? Loc.F("encyclopedie.metier", recette.Metier) : string.Empty;

        // Le butin détaillé quand il existe, sinon la seule liste des noms.
        var butin = fiche.ButinDetail is { Count: > 0 } detail
            ? detail.Select(SourceVue.Depuis).ToList()
            : fiche.Butin.Select(nom => new SourceVue { Nom = nom }).ToList();
        FicheButin.ItemsSource = butin;

        // Un segment vide reste posé mais désactivé : la fiche garde sa place d'un onglet à
        // l'autre.
        SegmentRecette.IsEnabled = fiche.Recette != null;
        SegmentButin.IsEnabled = butin.Count > 0;
        // && binds tighter than ||. The segment falls back to the effects when it is "recette"
        // with no recipe, or "butin" with no loot.
        if (_segment == "recette" && fiche.Recette == null ||
            _segment == "butin" && butin.Count == 0)
        {
            _segment = "effets";
        }
        PoserLeSegment(_segment);

        PoserLePiedDeFiche(fiche);

        FicheIcone.Source = _iconesDuCache?.Invoke(fiche.IconeHd) ?? _iconesDuCache?.Invoke(fiche.Icone);
        // Cache first, then network, for all the small icons of the fiche at once.
        await PoserLesIconesAsync([.. piecesDePanoplie, .. ingredients, .. butin], CancellationToken.None);

        // L'icône haute définition vient ensuite du réseau, à défaut l'icône ordinaire — tant
        // que la fiche est toujours celle affichée.
        if (_icones != null && fiche.Id == _objetChoisi)
        {
            // The HD path is tried first, or the ordinary path when there is no HD one. The
            // ordinary icon is fetched as a second try only when an HD path existed and gave
            // nothing, so no path is requested twice.
            var iconeReseau = await _icones(fiche.IconeHd ?? fiche.Icone, CancellationToken.None)
                ?? (fiche.IconeHd == null ? null : await _icones(fiche.Icone, CancellationToken.None));
            // Checked again after the download: if another fiche opened in the meantime, this icon
            // belongs to the old fiche and is dropped.
            if (fiche.Id == _objetChoisi && iconeReseau is { } vraie)
            {
                FicheIcone.Source = vraie;
            }
        }
    }

    /// <summary>Le bloc du volet que montre le segment choisi.</summary>
    private void Segment_Click(object sender, RoutedEventArgs e)
    {
        PoserLeSegment(sender == SegmentRecette ? "recette"
            : sender == SegmentButin ? "butin" : "effets");
    }

    /// <summary>
    /// Exactly one segment is checked and one block shown, and the scroll returns to the top.
    /// </summary>
    private void PoserLeSegment(string segment)
    {
        _segment = segment;
        SegmentEffets.IsChecked = segment == "effets";
        SegmentRecette.IsChecked = segment == "recette";
        SegmentButin.IsChecked = segment == "butin";
        BlocEffets.Visibility = segment == "effets" ? Visibility.Visible : Visibility.Collapsed;
        BlocRecette.Visibility = segment == "recette" ? Visibility.Visible : Visibility.Collapsed;
        FicheButin.Visibility = segment == "butin" ? Visibility.Visible : Visibility.Collapsed;
        FicheDefilement.ScrollToTop();
    }

    /// <summary>
    /// Les conditions du bloc, une par ligne : les lignes fournies par le service, ou à défaut
    /// la formule brute.
    /// </summary>
    private void PoserLesConditions(FicheEncyclopedie fiche)
    {
        var lignes = fiche.ConditionsLignes?.Where(ligne => !string.IsNullOrWhiteSpace(ligne)).ToList()
            ?? new List<string>();
        if (lignes.Count == 0)
        {
            // A formula that is blank, or the literal text "null", counts as no condition.
            string? formule = SansCondition(fiche.Conditions) ? null : fiche.Conditions;
            if (formule is { Length: > 0 })
            {
                lignes = new List<string> { Loc.F("encyclopedie.conditions", formule!) };
            }
        }
        FicheConditionsTitre.Text = string.IsNullOrWhiteSpace(fiche.ConditionsTitre)
            ? Loc.T("encyclopedie.conditions.titre")
            : fiche.ConditionsTitre.TrimEnd(' ', ':');
        FicheConditions.ItemsSource = lignes;
        FicheConditionsBloc.Visibility = lignes.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Une condition vide ou nulle ne passe pas pour un contenu.</summary>
    private static bool SansCondition(string? conditions) =>
        string.IsNullOrWhiteSpace(conditions)
        || string.Equals(conditions.Trim(), "null", StringComparison.OrdinalIgnoreCase);

    // --- Onglets des vues --------------------------------------------------

    /// <summary>Choisit ce que montre la zone principale ; chaque clic repasse à sa vue.</summary>
    private void Vue_Click(object sender, RoutedEventArgs e)
    {
        MontrerLaVue(sender == VueAtelier ? VueDeLEncyclopedie.Atelier
            : sender == VueGrimoire ? VueDeLEncyclopedie.Grimoire
            : sender == VueMarche ? VueDeLEncyclopedie.Marche
            : sender == VueWiki ? VueDeLEncyclopedie.Wiki
            : VueDeLEncyclopedie.Objets);
    }

    private void MontrerLaVue(VueDeLEncyclopedie vue)
    {
        // Each tab's IsChecked is set explicitly, so the views behave as one exclusive group
        // whatever triggered the change.
        _vue = vue;
        VueObjets.IsChecked = vue == VueDeLEncyclopedie.Objets;
        VueGrimoire.IsChecked = vue == VueDeLEncyclopedie.Grimoire;
        VueAtelier.IsChecked = vue == VueDeLEncyclopedie.Atelier;
        VueMarche.IsChecked = vue == VueDeLEncyclopedie.Marche;
        VueWiki.IsChecked = vue == VueDeLEncyclopedie.Wiki;
        // Le wiki prend toute la largeur, la barre prend sa largeur d'onglets.
        bool pleineLargeur = vue == VueDeLEncyclopedie.Wiki;
        BarreDesVues.HorizontalAlignment = pleineLargeur ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
        // NaN is WPF's Auto width. The bar stretches for the wiki and keeps 560 for the other
        // views.
        BarreDesVues.Width = pleineLargeur ? double.NaN : 560;
        PageObjets.Visibility = vue == VueDeLEncyclopedie.Objets ? Visibility.Visible : Visibility.Collapsed;
        PageGrimoire.Visibility = vue == VueDeLEncyclopedie.Grimoire ? Visibility.Visible : Visibility.Collapsed;
        PageAtelier.Visibility = vue == VueDeLEncyclopedie.Atelier ? Visibility.Visible : Visibility.Collapsed;
        PageMarche.Visibility = vue == VueDeLEncyclopedie.Marche ? Visibility.Visible : Visibility.Collapsed;
        PageWiki.Visibility = vue == VueDeLEncyclopedie.Wiki ? Visibility.Visible : Visibility.Collapsed;
        // L'état est celui de la recherche ; il n'a de sens que dans les objets.
        Etat.Visibility = vue == VueDeLEncyclopedie.Objets ? Visibility.Visible : Visibility.Collapsed;
        EtatMarche.Visibility = vue == VueDeLEncyclopedie.Marche ? Visibility.Visible : Visibility.Collapsed;
        // L'atelier se relit à chaque ouverture ; les autres pages décident elles-mêmes de ce
        // qu'elles chargent.
        switch (vue)
        {
            case VueDeLEncyclopedie.Atelier:
                _ = ChargerLAtelierAsync();
                break;
            case VueDeLEncyclopedie.Grimoire:
                _ = PageGrimoire.AfficherAsync();
                break;
            case VueDeLEncyclopedie.Marche:
                _ = PageMarche.AfficherAsync();
                break;
            case VueDeLEncyclopedie.Wiki:
                _ = PageWiki.AfficherAsync();
                break;
        }
    }

    /// <summary>
    /// Bascule vers les objets et y ouvre la fiche choisie depuis une autre vue (le grimoire,
    /// le marché).
    /// </summary>
    private async Task OuvrirLaFicheDepuisUneVueAsync(int id)
    {
        MontrerLaVue(VueDeLEncyclopedie.Objets);
        _enSourdine = true;
        // The selection is set silently and the fiche opened once below. It is null when the
        // object is not in the current results.
        ListeObjets.SelectedItem = _resultats.FirstOrDefault(x => x.Id == id);
        _enSourdine = false;
        await OuvrirLaFicheAsync(id);
    }

    /// <summary>Bascule vers le marché et y ouvre la fiche de l'objet, prix et prévision compris.</summary>
    private async void VoirAuMarche_Click(object sender, RoutedEventArgs e)
    {
        if (_fiche is not FicheEncyclopedie fiche)
        {
            return;
        }
        MontrerLaVue(VueDeLEncyclopedie.Marche);
        await PageMarche.ChoisirAsync(fiche.Id);
    }

    /// <summary>
    /// Le pied de la fiche : le prix du moment et la variation du prix d'achat d'une semaine
    /// à l'autre, ou l'absence de relevé. Un résumé sans détail (<see cref="ResumeHdv.Detail"/>
    /// faux) se lit sans prix exact : « peu en vente » plutôt qu'un zéro menteur.
    /// </summary>
    private void PoserLePiedDeFiche(FicheEncyclopedie fiche)
    {
        var hdv = fiche.Hdv;
        FicheHdvVariation.Visibility = Visibility.Collapsed;
        BoutonVoirAuMarche.Visibility = hdv == null ? Visibility.Collapsed : Visibility.Visible;
        if (hdv == null)
        {
            FicheHdvTitre.Text = Loc.T("encyclopedie.hdv.titre.court");
            FicheHdvPrix.Text = string.Empty;
            FicheHdvDetail.Text = Loc.T("encyclopedie.hdv.jamais");
            FicheHdvDetail.Margin = new Thickness(0);
        }
        else if (!hdv.Detail || hdv.PrixSemaine is not { } prix)
        {
            FicheHdvTitre.Text = Loc.T("encyclopedie.hdv.titre.court");
            FicheHdvPrix.Text = string.Empty;
            FicheHdvDetail.Text = Loc.T("encyclopedie.hdv.peu");
            FicheHdvDetail.Margin = new Thickness(0);
        }
        else
        {
            // Un prix relevé par lot dit la taille du lot à côté.
            FicheHdvTitre.Text = Loc.T("encyclopedie.hdv.titre");
            FicheHdvPrix.Text = Formats.Nombre(prix);
            // A lot size above 1 is named next to the price; otherwise the price is per unit.
            FicheHdvDetail.Text = hdv.Lot > 1
                ? Loc.F("encyclopedie.hdv.lot", hdv.Lot) : Loc.T("encyclopedie.hdv.unite");
            FicheHdvDetail.Margin = new Thickness(6, 0, 0, 0);
            if (hdv.VariationPct is { } variation)
            {
                // Example: a variation of -12 reads "▼ −12 %", +5 reads "▲ +5 %", and 0 reads "= 0
                // %".
                var (etiquette, fond, encre) = variation switch
                {
                    > 0 => ("▲ +" + variation.ToString(Formats.Culture) + " %", Teintes.HausseFond, Teintes.Hausse),
                    < 0 => ("▼ −" + Math.Abs(variation).ToString(Formats.Culture) + " %", Teintes.BaisseFond, Teintes.Baisse),
                    _ => ("= 0 %", Teintes.StableFond, Teintes.Stable),
                };
                FicheHdvVariationTexte.Text = etiquette;
                FicheHdvVariationTexte.Foreground = encre;
                FicheHdvVariation.Background = fond;
                FicheHdvVariation.Visibility = Visibility.Visible;
            }
        }
        // Un objet sans recette ne se produit pas : l'ajouter n'aurait pas de sens.
        BoutonAjoutAtelier.Visibility = fiche.Recette == null ? Visibility.Collapsed : Visibility.Visible;
    }

    // --- Atelier -----------------------------------------------------------

    private void Craft_Change(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        AppliquerLeFiltreDuPanier();
    }

    /// <summary>Seul l'affichage de la liste passe par le filtre : les totaux du plan restent.</summary>
    private void AppliquerLeFiltreDuPanier()
    {
        var texte = ChampCraft.Text?.Trim() ?? string.Empty;
        _panier.Clear();
        foreach (var ligne in _panierComplet)
        {
            // A case-insensitive substring match in the current culture; an empty filter keeps
            // every line.
            if (texte.Length == 0 || ligne.Nom.IndexOf(texte, StringComparison.CurrentCultureIgnoreCase) >= 0)
            {
                _panier.Add(ligne);
            }
        }
        // Two different empty messages, one for an empty plan and one for a filter that matches
        // none of its lines.
        PanierVide.Text = _panierComplet.Count == 0
            ? Loc.T("encyclopedie.panier.vide")
            : Loc.T("encyclopedie.panier.filtre.vide");
        PanierVide.Visibility = _panier.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Charge la liste d'achat depuis le wiki (son propre panier compris).</summary>
    private async Task ChargerLAtelierAsync()
    {
        if (_service == null && !App.IsPreview)
        {
            return;
        }

        EtatAtelier? atelier;
        if (App.IsPreview)
        {
            atelier = AtelierDeMaquette(_listeCourante);
        }
        else
        {
            atelier = await _service!.AtelierAsync(CaseStock.IsChecked == true, _listeCourante);
        }
        if (atelier == null)
        {
            Etat.Text = Loc.T("encyclopedie.injoignable");
            return;
        }
        _dernierAtelier = atelier;
        // A limit of zero or below from the service keeps the last known one, which starts at 20.
        _maxListes = atelier.MaxListes > 0 ? atelier.MaxListes : _maxListes;
        _listesDuCompte = atelier.Listes;
        _lectureSeule = atelier.LectureSeule;
        _membres = atelier.Membres;
        // Same rule for members, starting at 10.
        _maxMembres = atelier.MaxMembres > 0 ? atelier.MaxMembres : _maxMembres;
        // La mise à jour du groupe ne tourne que quand le groupe est en jeu.
        if (_membres.Count > 1)
        {
            _minuteurGroupe.Start();
        }
        else
        {
            _minuteurGroupe.Stop();
        }
        // La liste que montre l'onglet est celle que le service a ouverte.
        if (atelier.Liste is { } listeOuverte)
        {
            _listeCourante = listeOuverte;
        }
        else if (atelier.Listes.Count == 0)
        {
            _listeCourante = null;
        }
        // Needs _listeCourante updated above, since it selects and titles the open list.
        PoserLesListes();

        _panierComplet.Clear();
        foreach (var ligne in atelier.Panier)
        {
            _panierComplet.Add(new LignePanierVue
            {
                Id = ligne.Id,
                Nom = ligne.Nom,
                Quantite = ligne.Quantite,
                SousTitre = string.IsNullOrWhiteSpace(ligne.Metier)
                    ? Loc.F("encyclopedie.niveau.seul", ligne.Niveau)
                    : Loc.F("encyclopedie.fiche.sous", ligne.Niveau, ligne.Metier),
                CheminIcone = ligne.Icone,
                Modifiable = !_lectureSeule,
            });
        }
        AppliquerLeFiltreDuPanier();
        BoutonVider.Visibility = _lectureSeule ? Visibility.Collapsed : Visibility.Visible;

        _ingredients.Clear();
        // Les parts des membres s'alignent : chaque ligne prend la largeur de la plus fournie.
        int largeurDesParts = _membres.Count > 1
            ? atelier.Ingredients.Select(x => LigneIngredient.PastillesDe(x, _membres).Count).DefaultIfEmpty(0).Max()
            : 0;
        foreach (var ingredient in atelier.Ingredients)
        {
            _ingredients.Add(LigneIngredient.Depuis(ingredient, _membres, largeurDesParts, !_lectureSeule));
        }
        // Ce qui se fabrique n'entre pas dans la jauge : seuls les achats y pèsent.
        var achats = atelier.Ingredients.Where(x => !x.Fabrique).ToList();
        long total = achats.Sum(x => x.Total);
        long reunis = achats.Sum(x => Math.Min(x.Possede, x.Total));
        // reunis counts at most each line's Total, so part stays within 0..1 and both star widths
        // stay non-negative, as GridLength requires. Example: Total 20 with 4 held and Total 10
        // with 12 held give reunis 4 + 10 = 14 of 30, so part ≈ 0.47.
        double part = total <= 0 ? 0 : (double)reunis / total;
        JaugeReunie.Width = new GridLength(part, GridUnitType.Star);
        JaugeRestante.Width = new GridLength(1 - part, GridUnitType.Star);
        // Empty when nothing is to be bought, so "0 of 0" never shows.
        TexteReunis.Text = total > 0
            ? Loc.F("encyclopedie.reunis", reunis.ToString("N0", CultureInfo.CurrentCulture),
                total.ToString("N0", CultureInfo.CurrentCulture))
            : string.Empty;
        LigneMetiers.Text = string.Join("  ·  ", atelier.Metiers.Select(m => $"{m.Nom} {m.Niveau}"));
        // PrixComplets picks between the full and the partial wording of the estimate. A cost of 0
        // hides the line.
        LigneCout.Text = atelier.CoutEstime > 0
            ? Loc.F(atelier.PrixComplets ? "encyclopedie.cout" : "encyclopedie.cout.partiel",
                atelier.CoutEstime.ToString("N0", CultureInfo.CurrentCulture))
            : string.Empty;

        // The basket first, then the ingredients together with their loot sources, each in one
        // pass.
        await PoserLesIconesAsync(_panierComplet, CancellationToken.None);
        var ressources = _ingredients.Cast<LigneAvecIcone>().Concat(
            _ingredients.Where(x => x.Source != null).Select(x => x.Source!));
        await PoserLesIconesAsync(ressources, CancellationToken.None);
    }

    /// <summary>L'objet de la fiche va au panier ; sans fiche, on ne fait rien.</summary>
    private async void AjouterAAtelier_Click(object sender, RoutedEventArgs e)
    {
        if (_objetChoisi is not int itemId || _service == null)
        {
            return;
        }
        // The account's lists are only known after a first load. Without it, ListesASoi would be
        // empty.
        if (_dernierAtelier == null)
        {
            await ChargerLAtelierAsync();
        }
        // Un seul choix possible, on l'ajoutera sans rien demander ; plusieurs, on demandera.
        var listes = ListesASoi;
        // With no list of one's own, null is passed as the list.
        if (listes.Count <= 1)
        {
            await AjouterDansAsync(itemId, listes.FirstOrDefault()?.Id);
        }
        else
        {
            // An anonymous row with Id and Nom. ChoixListe_Click reads the id back from the
            // button's Tag.
            ChoixDeListe.ItemsSource = listes.Select(x => new { x.Id, Nom = LigneListeVue.NomAffiche(x.Nom) }).ToList();
            PopupChoixListe.IsOpen = true;
        }
    }

    /// <summary>Les listes où l'on peut ajouter : un atelier suivi ne sert qu'à l'affichage.</summary>
    private List<ListeAtelier> ListesASoi => _listesDuCompte.Where(x => !x.Suivie).ToList();

    /// <summary>
    /// La liste où l'on déposera sans qu'on choisisse : la liste ouverte si elle est à soi,
    /// sinon la première qu'on tient.
    /// </summary>
    private ListeAtelier? ListePourAjouter
    {
        get
        {
            var ouverte = ListeOuverte;
            // A followed list is not writable, so adding falls back on the first list one owns.
            return ouverte is { Suivie: false } ? ouverte : ListesASoi.FirstOrDefault();
        }
    }

    private async void Plus_Click(object sender, RoutedEventArgs e) => await ChangerQuantiteAsync(sender, +1);
    private async void Moins_Click(object sender, RoutedEventArgs e) => await ChangerQuantiteAsync(sender, -1);

    /// <summary>Ajoute ou retire le pas à la quantité, puis recalcule la liste d'achat.</summary>
    private async Task ChangerQuantiteAsync(object sender, int pas)
    {
        if (sender is not FrameworkElement { Tag: int id })
        {
            return;
        }
        var ligne = _panierComplet.FirstOrDefault(x => x.Id == id);
        if (ligne == null)
        {
            return;
        }
        // The quantity may reach -1 or 10000 here; PoserLaQuantiteAsync clamps it.
        await PoserLaQuantiteAsync(id, ligne.Quantite + pas);
    }

    /// <summary>Pose la quantité, ou retire l'objet pour zéro ; bornée à 0..9999.</summary>
    private async Task PoserLaQuantiteAsync(int id, int quantite)
    {
        if (_service == null)
        {
            return;
        }
        // Clamped, so 0 - 1 gives 0 and 9999 + 1 stays 9999.
        await _service.PoserLigneAsync(id, Math.Clamp(quantite, 0, 9999), null, true, _listeCourante);
        await ChargerLAtelierAsync();
    }

    /// <summary>Entrée confirme la saisie ; Échap rend le chiffre du panier inchangé.</summary>
    private async void Quantite_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            await ChargerLAtelierAsync();
        }
        else if (e.Key == Key.Return)
        {
            e.Handled = true;
            await ValiderLaQuantiteAsync(sender);
        }
    }

    /// <summary>Sortir du champ vaut confirmation : rien d'autre ne reporte la saisie.</summary>
    private async void Quantite_Valide(object sender, RoutedEventArgs e) => await ValiderLaQuantiteAsync(sender);

    /// <summary>
    /// Validates the quantity typed for a basket line and sends it only when it is valid and
    /// different.
    /// </summary>
    private async Task ValiderLaQuantiteAsync(object sender)
    {
        if (sender is not TextBox { Tag: int id } boite)
        {
            return;
        }
        var ligne = _panierComplet.FirstOrDefault(x => x.Id == id);
        if (ligne == null)
        {
            return;
        }
        // Unreadable or negative input restores the shown quantity without calling the service.
        if (!int.TryParse(boite.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int nombre)
            || nombre < 0)
        {
            boite.Text = ligne.Quantite.ToString(CultureInfo.InvariantCulture);
            return;
        }
        nombre = Math.Clamp(nombre, 0, 9999);
        // For the same value only the text is normalised, for example "007" back to "7", with no
        // call.
        if (nombre == ligne.Quantite)
        {
            boite.Text = ligne.Quantite.ToString(CultureInfo.InvariantCulture);
            return;
        }
        await PoserLaQuantiteAsync(id, nombre);
    }

    /// <summary>Retire l'article de la liste d'achat, puis la recalcule.</summary>
    private async void Retirer_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: int id } || _service == null)
        {
            return;
        }
        await _service.PoserLigneAsync(id, 0, null, false, _listeCourante);
        await ChargerLAtelierAsync();
    }

    /// <summary>
    /// Un atelier factice pour la démonstration hors-ligne, de la même forme que celui du
    /// service. La liste 5 est un atelier suivi, en lecture seule.
    /// </summary>
    private static EtatAtelier AtelierDeMaquette(int? liste)
    {
        // In preview, list 5 is the followed, read-only copy.
        bool suivie = liste == 5;
        // Le stock de chacun des trois personnages de la maquette.
        var stocks = new Dictionary<string, Dictionary<int, long>>
        {
            ["Toi"] = new() { [882] = 1, [384] = 5, [450] = 1, [399] = 2 },
            ["Kaelis"] = new() { [882] = 3, [384] = 12, [16511] = 5 },
            ["Nolann"] = new() { [881] = 3, [384] = 9, [2466] = 1 },
        };
        // L'ordre est celui du service : moi d'abord, les autres à la suite.
        var ordre = suivie ? new[] { "Toi", "Nolann", "Kaelis" } : new[] { "Toi", "Kaelis", "Nolann" };

        // Le pictogramme d'un objet ; sans dossier d'aperçu, il n'y a rien.
        static string? IconeDeMaquette(string iconId) =>
            string.IsNullOrWhiteSpace(App.PreviewIconesObjets) ? null
                : System.IO.Path.Combine(App.PreviewIconesObjets, iconId + ".png");

        // Le portrait d'un monstre ; sans dossier d'aperçu, il n'y a rien.
        static string? PortraitDeMaquette(int monstre) =>
            string.IsNullOrWhiteSpace(App.PreviewPortraits) ? null
                : System.IO.Path.Combine(App.PreviewPortraits, monstre.ToString() + ".png");

        // La part de chaque membre se lit dans son stock.
        List<PartDeMembre> PartsDuStock(int id) => ordre
            .Select((membre, i) => new PartDeMembre
            {
                Membre = i,
                Quantite = stocks[membre].GetValueOrDefault(id),
            })
            .Where(part => part.Quantite > 0)
            .ToList();

        // Manque is never negative: a Total of 20 with 4 held gives 16, and 10 with 12 held gives
        // 0.
        IngredientAtelier Piece(int id, string nom, string icone, long total, long possede,
            int monstre, string monstreNom) => new()
        {
            Id = id,
            Nom = nom,
            Icone = IconeDeMaquette(icone),
            Total = total,
            Possede = possede,
            Manque = Math.Max(0, total - possede),
            Sources = new List<SourceDeButin>
            {
                new() { Monstre = monstre, Nom = monstreNom, Image = PortraitDeMaquette(monstre) },
            },
            Parts = PartsDuStock(id),
        };

        MembreAtelier Personnage(string nom) => new()
        {
            Id = suivie || nom == "Toi" ? (int?)null : nom == "Kaelis" ? 11 : 12,
            Nom = nom == "Toi" ? "Zarkyn" : nom,
            Moi = nom == "Toi",
            // Sur la copie, le créateur est le compagnon qu'on suit.
            Createur = suivie ? nom == "Nolann" : nom == "Toi",
        };

        return new EtatAtelier
        {
            Liste = suivie ? 5 : 1,
            MaxListes = 20,
            MaxMembres = 10,
            LectureSeule = suivie,
            Membres = ordre.Select(Personnage).ToList(),
            Listes = new List<ListeAtelier>
            {
                new()
                {
                    Id = 1, Nom = "", Code = "7KQ4M2XA", Objets = 3, Reunis = 26, Total = 58, Membres = 3,
                },
                new() { Id = 2, Nom = "Panoplie Bouftou Royal", Objets = 7, Reunis = 216, Total = 291 },
                new()
                {
                    Id = 3, Nom = "Panoplie du Craqueleur", CopieDe = "Nolann", Objets = 5, Reunis = 30, Total = 40,
                },
                new() { Id = 4, Nom = "Anneaux à revendre", Objets = 15, Reunis = 60, Total = 60 },
                new()
                {
                    // Un atelier suivi, rejoint par un code.
                    Id = 5,
                    Nom = "Panoplie du Bouftou",
                    Suivie = true,
                    De = "Nolann",
                    Objets = 3,
                    Reunis = 26,
                    Total = 58,
                    Membres = 3,
                },
            },
            MaxLignes = 100,
            AvecStock = true,
            Personnages = new List<string> { "Nolann", "Zarkyn" },
            CoutEstime = 48_600,
            PrixComplets = false,
            Panier = new List<LignePanier>
            {
                new()
                {
                    Id = 2411,
                    Nom = "Coiffe du Bouftou",
                    Quantite = 1,
                    Niveau = 20,
                    Metier = "Tailleur",
                    Icone = IconeDeMaquette("16041"),
                },
                new()
                {
                    Id = 2414,
                    Nom = "Cape Bouffante",
                    Quantite = 1,
                    Niveau = 20,
                    Metier = "Tailleur",
                    Icone = IconeDeMaquette("17044"),
                },
                new()
                {
                    Id = 2416,
                    Nom = "Marteau du Bouftou",
                    Quantite = 1,
                    Niveau = 20,
                    Metier = "Forgeron",
                    Icone = IconeDeMaquette("7023"),
                },
            },
            Metiers = new List<MetierDuPlan>
            {
                new() { Id = 27, Nom = "Tailleur", Niveau = 31 },
                new() { Id = 11, Nom = "Forgeron", Niveau = 18 },
            },
            Ingredients = new List<IngredientAtelier>
            {
                Piece(882, "Laine du Chef de Guerre Bouftou", "57209", 20, 4, 2324, "Bouflet le Puéril"),
                Piece(384, "Laine de Bouftou", "57056", 10, 10, 2317, "Boufdégou le Refoulant"),
                Piece(881, "Laine de Boufton Blanc", "57208", 10, 3, 2315, "Boudalf le Blanc"),
                Piece(8680, "Écaille poisseuse", "59626", 5, 0, 2339, "Picht le Brioché"),
                Piece(16511, "Laine Céleste", "57662", 5, 5, 971, "Bouftou Nuageux"),
                Piece(450, "Pierre de Granit", "51001", 2, 1, 669, "Craqueleur Légendaire"),
                Piece(2448, "Cervelle de Bouftou", "15492", 1, 0, 2317, "Boufdégou le Refoulant"),
                Piece(2466, "Langue de Chef de Guerre Bouftou", "15505", 1, 1, 2324,
                    "Bouflet le Puéril"),
                Piece(2451, "Sabot de Bouftou", "47495", 1, 0, 2317, "Boufdégou le Refoulant"),
                new()
                {
                    // Fabricable et décomposable.
                    Id = 16440,
                    Nom = "Ferrite",
                    Icone = IconeDeMaquette("40712"),
                    Total = 1,
                    Possede = 0,
                    Manque = 1,
                    Fabricable = true,
                    Decomposable = true,
                    Sources = new List<SourceDeButin>
                    {
                        new()
                        {
                            Monstre = 2821,
                            Nom = "Coffre de Dédé",
                            Image = PortraitDeMaquette(2821),
                        }
                    },
                },
                // Fabricable, et déjà réunie.
                new()
                {
                    Id = 399,
                    Nom = "Huile de Sésame",
                    Icone = IconeDeMaquette("60071"),
                    Total = 2,
                    Possede = 2,
                    Manque = 0,
                    Fabricable = true,
                },
            },
        };
    }

    /// <summary>Bascule la décomposition d'un article, puis recalcule la liste d'achat.</summary>
    private async void Decomposer_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox { Tag: int id } || _service == null)
        {
            return;
        }
        // Click has already toggled the box, so IsChecked holds the new state.
        await _service.PoserLigneAsync(id, 1, ((CheckBox)sender).IsChecked == true, false,
            _listeCourante);
        await ChargerLAtelierAsync();
    }

    /// <summary>Vide le panier, puis recalcule la liste d'achat.</summary>
    private async void Vider_Click(object sender, RoutedEventArgs e)
    {
        if (_service == null)
        {
            return;
        }
        await _service.ViderAsync(_listeCourante);
        await ChargerLAtelierAsync();
    }

    /// <summary>Mémorise le choix, puis recalcule le plan avec ou sans le stock.</summary>
    private void Stock_Click(object sender, RoutedEventArgs e)
    {
        bool deduire = CaseStock.IsChecked == true;
        // Saved only when the choice changes.
        if (_config != null && _config.EncyclopedieDeduireStock != deduire)
        {
            _config.EncyclopedieDeduireStock = deduire;
            _config.Save();
        }
        _ = ChargerLAtelierAsync();
    }

    // --- Listes de courses --------------------------------------------------

    /// <summary>La liste que montre l'onglet, s'il y en a une.</summary>
    private ListeAtelier? ListeOuverte =>
        _listesDuCompte.FirstOrDefault(x => x.Id == _listeCourante);

    /// <summary>
    /// Choisit la liste montrée, et la mémorise pour la prochaine ouverture.
    /// </summary>
    private void ChoisirLaListe(int? liste)
    {
        _listeCourante = liste;
        // Le filtre parle du panier de la liste montrée, pas du précédent.
        ChampCraft.Text = string.Empty;
        // Preview never writes the config.
        if (!App.IsPreview && _config != null && _config.AtelierListe != liste)
        {
            _config.AtelierListe = liste;
            _config.Save();
        }
    }

    /// <summary>
    /// Égrène les listes du compte dans la colonne, puis pose l'en-tête de la liste qu'on
    /// regarde, avec ce qu'on a le droit d'en faire.
    /// </summary>
    private void PoserLesListes()
    {
        // Setting SelectedItem below raises Liste_Selectionnee. The flag makes that handler ignore
        // it, and finally resets the flag even if filling throws.
        _listesEnCoursDeRemplissage = true;
        try
        {
            _listes.Clear();
            foreach (var liste in _listesDuCompte)
            {
                _listes.Add(LigneListeVue.Depuis(liste));
            }
            ListeDesListes.SelectedItem =
                _listes.FirstOrDefault(x => x.Id == _listeCourante);
        }
        finally
        {
            _listesEnCoursDeRemplissage = false;
        }

        var ouverte = ListeOuverte;
        TitreListe.Text = LigneListeVue.NomAffiche(ouverte?.Nom);
        // The group description comes first, then "copied from", otherwise nothing.
        LigneCopieDe.Text = ouverte is { } trouvee
            ? LigneListeVue.Groupe(trouvee) is { Length: > 0 } groupe
                ? groupe
                : (trouvee.CopieDe is { Length: > 0 } de ? Loc.F("atelier.copiee.de", de) : string.Empty)
            : string.Empty;
        LigneCopieDe.Visibility = LigneCopieDe.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        BoutonPartager.IsEnabled = ouverte != null;
        BoutonMenuListe.IsEnabled = ouverte != null;
        // Une liste suivie n'est pas un plan à soi : on n'y partage rien, on la quitte.
        bool suivie = ouverte?.Suivie == true;
        BoutonPartager.Visibility = suivie ? Visibility.Collapsed : Visibility.Visible;
        BoutonRenommerListe.Visibility = suivie ? Visibility.Collapsed : Visibility.Visible;
        // Any armed deletion is dropped whenever the lists are redrawn, so a confirmation armed
        // for one list cannot delete another.
        DesarmerLaSuppression();
    }

    /// <summary>
    /// Opens the list picked in the column and reloads the plan for it.
    /// </summary>
    private void Liste_Selectionnee(object sender, SelectionChangedEventArgs e)
    {
        // Reselecting the list already shown would only reload it.
        if (_listesEnCoursDeRemplissage || ListeDesListes.SelectedItem is not LigneListeVue ligne
            || ligne.Id == _listeCourante)
        {
            return;
        }
        ChoisirLaListe(ligne.Id);
        _ = ChargerLAtelierAsync();
    }

    /// <summary>Pose un message dans l'en-tête, qui s'efface de lui-même dans l'atelier.</summary>
    private void Annoncer(string texte)
    {
        Etat.Text = texte;
        Etat.Visibility = Visibility.Visible;
        // Dans l'atelier, l'état n'a pas d'autre usage : le message s'efface après quelques
        // secondes.
        if (VueAtelier.IsChecked == true)
        {
            // Restarted so each new message gets its own full 3 s.
            _minuteurAnnonce.Stop();
            _minuteurAnnonce.Start();
        }
    }

    /// <summary>Rend l'identifiant à lire, ou <c>null</c> quand rien n'a été créé.</summary>
    private int? Interpreter(ResultatListe? resultat)
    {
        if (resultat?.Id is int cree)
        {
            return cree;
        }
        // Only the "plein" reason has its own message. Any other failure, or a null result, reads
        // as unreachable.
        Annoncer(resultat?.Raison == "plein"
            ? Loc.F("atelier.listes.pleines", _maxListes)
            : Loc.T("encyclopedie.injoignable"));
        return null;
    }

    /// <summary>
    /// Crée une liste de travail à côté des autres. Rend l'identifiant, ou <c>null</c> quand
    /// le serveur a dit non.
    /// </summary>
    private async Task<int?> CreerUneListeAsync(string nom)
    {
        if (_service == null)
        {
            return null;
        }
        // Checked locally before calling. The server can still refuse with "plein", which
        // Interpreter handles.
        if (_listesDuCompte.Count >= _maxListes)
        {
            Annoncer(Loc.F("atelier.listes.pleines", _maxListes));
            return null;
        }
        return Interpreter(await _service.CreerListeAsync(nom));
    }

    /// <summary>Crée une liste vide et l'ouvre tout de suite, le nom à retaper.</summary>
    private async void NouvelleListe_Click(object sender, RoutedEventArgs e)
    {
        var cree = await CreerUneListeAsync(Loc.T("atelier.liste.nouvelle"));
        if (cree is not int id)
        {
            return;
        }
        // Order matters here. The new list is chosen and loaded before renaming, because
        // CommencerARenommer looks it up in _listesDuCompte and does nothing if it is not there
        // yet.
        ChoisirLaListe(id);
        await ChargerLAtelierAsync();
        // Le nom est à taper : le champ s'ouvre sur la saisie.
        CommencerARenommer();
    }

    /// <summary>
    /// Ouvre la fenêtre de partage. Une liste sans code en reçoit un d'abord.
    /// </summary>
    private async void Partager_Click(object sender, RoutedEventArgs e)
    {
        if (ListeOuverte is not { } liste)
        {
            return;
        }
        string? code = liste.Code;
        if (string.IsNullOrWhiteSpace(code))
        {
            if (_service == null)
            {
                return;
            }
            // A code is requested only for a list that has none yet.
            code = await _service.PartagerListeAsync(liste.Id);
            if (code == null)
            {
                Annoncer(Loc.T("encyclopedie.injoignable"));
                return;
            }
            // Stored on the list in memory and the column redrawn, so opening the popup again
            // reuses the code without a call.
            liste.Code = code;
            PoserLesListes();
        }
        _codePartage = code;
        TitrePartage.Text = Loc.F("atelier.partager.titre", LigneListeVue.NomAffiche(liste.Nom));
        CodePartage.Text = CodeLisible(code);
        PoserLesMembres();
        PopupPartage.IsOpen = true;
    }

    /// <summary>Montre les membres qui suivent la liste, soi non compris.</summary>
    private void PoserLesMembres()
    {
        _membresVue.Clear();
        foreach (var membre in _membres.Where(m => !m.Moi))
        {
            _membresVue.Add(new MembreVue
            {
                Id = membre.Id!.Value,
                Nom = LigneListeVue.NomDuMembre(membre.Nom),
            });
        }
        BlocMembres.Visibility = _membresVue.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Retire un membre de l'atelier, en deux clics : le premier arme le bouton du membre,
    /// le second le retire.
    /// </summary>
    private async void RetirerMembre_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: int id })
        {
            return;
        }
        if (_membresVue.FirstOrDefault(m => m.Id == id) is not { } membre)
        {
            return;
        }
        // Un seul bouton armé à la fois.
        if (!membre.Arme)
        {
            foreach (var autre in _membresVue)
            {
                autre.Arme = autre == membre;
            }
            return;
        }
        if (ListeOuverte is { } liste && _service != null)
        {
            if (!await _service.RetirerUnMembreAsync(liste.Id, id))
            {
                Annoncer(Loc.T("encyclopedie.injoignable"));
                return;
            }
            // Removed from the popup at once, before the reload.
            _membresVue.Remove(membre);
            BlocMembres.Visibility = _membresVue.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            await ChargerLAtelierAsync();
            Annoncer(Loc.F("atelier.membre.retire", membre.Nom));
        }
    }

    /// <summary>
    /// En groupes de quatre, pour qu'un code se lise et se dicte sans peine.
    /// </summary>
    private static string CodeLisible(string code) =>
        string.Join("\u2003",
            Enumerable.Range(0, (code.Length + 3) / 4)
                .Select(i => string.Join("\u2009", code.Skip(i * 4).Take(4))));

    /// <summary>
    /// Copies the share code shown in the popup.
    /// </summary>
    private void CopierLeCode_Click(object sender, RoutedEventArgs e)
    {
        // The popup closes first, whether or not copying succeeds.
        PopupPartage.IsOpen = false;
        if (_codePartage is { } code && Copier(code))
        {
            Annoncer(Loc.T("atelier.code.copie"));
        }
    }

    /// <summary>
    /// La liste quitte le partage : son code cesse de valoir.
    /// </summary>
    private async void NePlusPartager_Click(object sender, RoutedEventArgs e)
    {
        PopupPartage.IsOpen = false;
        if (ListeOuverte is not { } liste || _service == null)
        {
            return;
        }
        if (!await _service.NePlusPartagerAsync(liste.Id))
        {
            Annoncer(Loc.T("encyclopedie.injoignable"));
            return;
        }
        await ChargerLAtelierAsync();
        Annoncer(Loc.T("atelier.partage.coupe"));
    }

    private void MenuListe_Click(object sender, RoutedEventArgs e)
    {
        // Un armement laissé depuis la dernière ouverture ne doit pas survivre à la fermeture :
        // rouvrir le menu recommence à zéro.
        DesarmerLaSuppression();
        PopupMenuListe.IsOpen = true;
    }

    /// <summary>Le menu se ferme aussi sans passer par l'un de ses choix : on repart à zéro.</summary>
    private void MenuListe_Ferme(object? sender, EventArgs e) => DesarmerLaSuppression();

    /// <summary>
    /// Drops the armed state and restores the label. Followed lists are "left" rather than deleted.
    /// </summary>
    private void DesarmerLaSuppression()
    {
        _suppressionArmee = false;
        BoutonSupprimerListe.Content = Loc.T(
            ListeOuverte?.Suivie == true ? "atelier.menu.quitter" : "atelier.menu.supprimer");
    }

    private void Renommer_Click(object sender, RoutedEventArgs e)
    {
        PopupMenuListe.IsOpen = false;
        CommencerARenommer();
    }

    /// <summary>
    /// Swaps the title for the edit field; nothing happens when no list is open.
    /// </summary>
    private void CommencerARenommer()
    {
        if (ListeOuverte is not { } liste)
        {
            return;
        }
        _renommageEnCours = true;
        ChampRenommer.Text = LigneListeVue.NomAffiche(liste.Nom);
        TitreListe.Visibility = Visibility.Collapsed;
        CadreRenommer.Visibility = Visibility.Visible;
        // Le champ doit être affiché avant de recevoir le focus.
        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            System.Windows.Input.Keyboard.Focus(ChampRenommer);
            ChampRenommer.SelectAll();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>Entrée valide, Échap sort sans toucher au nom. L'une et l'autre rendent le titre.</summary>
    private async void Renommer_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            // The flag is cleared before the field is hidden. Hiding it can take the keyboard
            // focus away and raise Renommer_Valide, which must then find nothing to validate.
            _renommageEnCours = false;
            FermerLeRenommage();
            return;
        }
        if (e.Key != Key.Return)
        {
            return;
        }
        e.Handled = true;
        await ValiderLeRenommageAsync();
    }

    /// <summary>Sortir du champ vaut validation : la saisie ne reste pas suspendue.</summary>
    private async void Renommer_Valide(object sender, RoutedEventArgs e) => await ValiderLeRenommageAsync();

    /// <summary>
    /// Sends the new name once, then reloads or announces the failure.
    /// </summary>
    private async Task ValiderLeRenommageAsync()
    {
        if (!_renommageEnCours)
        {
            return;
        }
        // Cleared before anything else, so Enter followed by the loss of focus validates only
        // once.
        _renommageEnCours = false;
        var nom = ChampRenommer.Text.Trim();
        FermerLeRenommage();
        // An empty name, or one equal to the current displayed name, sends nothing.
        if (ListeOuverte is { } liste && _service != null && nom.Length > 0
            && nom != LigneListeVue.NomAffiche(liste.Nom))
        {
            if (await _service.RenommerListeAsync(liste.Id, nom))
            {
                await ChargerLAtelierAsync();
            }
            else
            {
                Annoncer(Loc.T("encyclopedie.injoignable"));
            }
        }
    }

    private void FermerLeRenommage()
    {
        CadreRenommer.Visibility = Visibility.Collapsed;
        TitreListe.Visibility = Visibility.Visible;
    }

    /// <summary>Une copie neuve du même plan, nommée d'après l'original, qui s'ouvre.</summary>
    private async void Dupliquer_Click(object sender, RoutedEventArgs e)
    {
        PopupMenuListe.IsOpen = false;
        if (ListeOuverte is not { } liste || _service == null)
        {
            return;
        }
        // A local check; Interpreter still handles a refusal from the server.
        if (_listesDuCompte.Count >= _maxListes)
        {
            Annoncer(Loc.F("atelier.listes.pleines", _maxListes));
            return;
        }
        int? copie = Interpreter(await _service.DupliquerListeAsync(
            liste.Id, Loc.F("atelier.liste.copie", LigneListeVue.NomAffiche(liste.Nom))));
        if (copie is not int identifiant)
        {
            return;
        }
        ChoisirLaListe(identifiant);
        await ChargerLAtelierAsync();
    }

    /// <summary>Premier clic : le libellé se change en question — deuxième clic : on supprime.</summary>
    private async void SupprimerListe_Click(object sender, RoutedEventArgs e)
    {
        // The first click only changes the label, and deletion needs a second click while armed.
        // Closing or reopening the menu disarms it.
        if (!_suppressionArmee)
        {
            _suppressionArmee = true;
            BoutonSupprimerListe.Content = Loc.T(ListeOuverte?.Suivie == true
                ? "atelier.menu.quitter.confirmer" : "atelier.menu.supprimer.confirmer");
            return;
        }
        PopupMenuListe.IsOpen = false;
        if (ListeOuverte is not { } liste || _service == null)
        {
            return;
        }
        if (!await _service.SupprimerListeAsync(liste.Id))
        {
            Annoncer(Loc.T("encyclopedie.injoignable"));
            return;
        }
        // After deletion no list is chosen, and the reload takes whichever list the service opens.
        ChoisirLaListe(null);
        await ChargerLAtelierAsync();
    }

    // --- Ouvrir un code ----------------------------------------------------

    private void OuvrirUnCode_Click(object sender, RoutedEventArgs e)
    {
        ChampCode.Text = string.Empty;
        CodeMessage.Visibility = Visibility.Collapsed;
        CodeApercu.Visibility = Visibility.Collapsed;
        BoutonCopierCode.IsEnabled = false;
        BoutonCopierCode.Content = Loc.T("atelier.code.rejoindre");
        _codeLu = null;
        _codeDejaSuivi = null;
        _apercuObjets.Clear();
        CalqueCode.Visibility = Visibility.Visible;
        // Deferred at input priority, once the overlay that has just been made visible can take
        // focus.
        _ = Dispatcher.BeginInvoke(new Action(() => System.Windows.Input.Keyboard.Focus(ChampCode)),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>Un clic hors de la fenêtre ou sur « Fermer » : la fenêtre se replie.</summary>
    private void CalqueCode_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => FermerLeCode();
    private void FermerLeCode_Click(object sender, RoutedEventArgs e) => FermerLeCode();
    private void FermerLeCode() => CalqueCode.Visibility = Visibility.Collapsed;

    /// <summary>Entrée lance la lecture du code ; Échap referme.</summary>
    private async void ChampCode_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            FermerLeCode();
        }
        else if (e.Key == Key.Return)
        {
            e.Handled = true;
            await LireLeCodeAsync();
        }
    }

    private async void LireLeCode_Click(object sender, RoutedEventArgs e) => await LireLeCodeAsync();

    /// <summary>
    /// Reads the preview of a code and sets up the join button from it.
    /// </summary>
    private async Task LireLeCodeAsync()
    {
        string code = ChampCode.Text.Trim();
        if (code.Length == 0)
        {
            return;
        }
        // Cleared before the await, so the join button cannot act on a previous code while this
        // one is being read.
        BoutonCopierCode.IsEnabled = false;
        _codeLu = null;
        _codeDejaSuivi = null;
        ApercuListe? apercu = App.IsPreview ? ApercuDeMaquette()
            : _service == null ? null : await _service.ApercuDuCodeAsync(code);
        if (apercu == null)
        {
            MontrerLeMessageDuCode(Loc.T("encyclopedie.injoignable"));
            return;
        }
        if (!apercu.Trouve)
        {
            MontrerLeMessageDuCode(Loc.T("atelier.code.inconnu"));
            return;
        }
        CodeMessage.Visibility = Visibility.Collapsed;
        ApercuNom.Text = LigneListeVue.NomAffiche(apercu.Nom);
        string partagePar = string.IsNullOrWhiteSpace(apercu.De) ? string.Empty
            : Loc.F("atelier.code.de", apercu.De);
        string groupe = apercu.Membres > 1 ? Loc.F("atelier.membres.n", apercu.Membres) : string.Empty;
        ApercuDe.Text = string.Join("  ·  ", new[] { partagePar, groupe }.Where(x => x.Length > 0));
        ApercuDe.Visibility = ApercuDe.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _apercuObjets.Clear();
        foreach (var objet in apercu.Objets)
        {
            _apercuObjets.Add(ObjetApercuVue.Depuis(objet));
        }
        // Clamped to 0..1 on a 120-unit gauge, so 31 of 47 fills about 79 units.
        double part = apercu.Total <= 0 ? 0 : Math.Clamp((double)apercu.Reunis / apercu.Total, 0, 1);
        ApercuJauge.Width = 120 * part;
        ApercuStock.Text = Loc.F("atelier.code.stock",
            apercu.Reunis.ToString("N0", CultureInfo.CurrentCulture),
            apercu.Total.ToString("N0", CultureInfo.CurrentCulture));
        CodeApercu.Visibility = Visibility.Visible;
        _codeLu = code;
        _codeDejaSuivi = apercu.Suivie;
        BoutonCopierCode.Content = Loc.T(apercu.Suivie != null ? "atelier.code.ouvrirliste" : "atelier.code.rejoindre");
        // Enabled when the list is already followed, in which case the button opens it, or when
        // nothing refuses the join.
        BoutonCopierCode.IsEnabled = apercu.Suivie != null || apercu.Refus == null;
        // A refusal is shown only for a list that is not already followed.
        if (apercu.Suivie == null && MessageDuRefus(apercu.Refus) is { } raison)
        {
            CodeMessage.Text = raison;
            CodeMessage.Visibility = Visibility.Visible;
        }
        await PoserLesIconesAsync(_apercuObjets, CancellationToken.None);
    }

    /// <summary>Le message d'un refus porté par l'aperçu ou par le serveur, ou rien.</summary>
    private string? MessageDuRefus(string? refus) => refus switch
    {
        null => null,
        "sienne" => Loc.T("atelier.code.sienne"),
        "autre-serveur" => Loc.T("atelier.code.autreserveur"),
        "complete" => Loc.F("atelier.code.complete", _maxMembres),
        "plein" => Loc.F("atelier.listes.pleines", _maxListes),
        _ => Loc.T("atelier.code.inconnu"),
    };

    /// <summary>
    /// Shows a message in place of the preview.
    /// </summary>
    private void MontrerLeMessageDuCode(string texte)
    {
        CodeApercu.Visibility = Visibility.Collapsed;
        CodeMessage.Text = texte;
        CodeMessage.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Joins the code just read, or opens the list when it is already followed.
    /// </summary>
    private async void CopierLaListe_Click(object sender, RoutedEventArgs e)
    {
        if (_codeLu is not { } code || _service == null)
        {
            return;
        }
        // Une liste déjà tenue sert de raccourci : on s'y rend sans rien créer de plus.
        if (_codeDejaSuivi is int dejaSuivie)
        {
            FermerLeCode();
            ChoisirLaListe(dejaSuivie);
            await ChargerLAtelierAsync();
            return;
        }
        // A local check before asking the server to follow the code.
        if (_listesDuCompte.Count >= _maxListes)
        {
            MontrerLeMessageDuCode(Loc.F("atelier.listes.pleines", _maxListes));
            return;
        }
        ResultatListe? ouverture = await _service.SuivreLeCodeAsync(code);
        if (ouverture?.Id is int suivie)
        {
            FermerLeCode();
            ChoisirLaListe(suivie);
            await ChargerLAtelierAsync();
            Annoncer(Loc.T("atelier.code.rejointe"));
        }
        else
        {
            // A null answer means unreachable. A refusal is named, and an unknown or missing
            // reason reads as an unknown code.
            MontrerLeMessageDuCode(ouverture != null
                ? MessageDuRefus(ouverture.Raison) ?? Loc.T("atelier.code.inconnu")
                : Loc.T("encyclopedie.injoignable"));
        }
    }

    /// <summary>
    /// Copies the plan as text: the basket, then what is missing, then the share code.
    /// </summary>
    private void CopierEnTexte_Click(object sender, RoutedEventArgs e)
    {
        // Works from the last loaded plan rather than a new request.
        EtatAtelier? atelier = _dernierAtelier;
        if (atelier == null || atelier.Panier.Count == 0)
        {
            return;
        }
        var texte = new System.Text.StringBuilder();
        texte.AppendLine(LigneListeVue.NomAffiche(ListeOuverte?.Nom));
        // Lines at 0 are left out.
        foreach (var ligne in atelier.Panier.Where(x => x.Quantite > 0))
        {
            texte.AppendLine($"{ligne.Quantite.ToString("N0", CultureInfo.CurrentCulture)} × {ligne.Nom}");
        }
        // Le manque se lit ligne à ligne ; une fabrication ne s'achète pas.
        var manque = atelier.Ingredients.Where(x => !x.Fabrique && x.Manque > 0).ToList();
        if (manque.Count > 0)
        {
            texte.AppendLine();
            texte.AppendLine(Loc.T("atelier.texte.manque"));
            foreach (var ligne in manque)
            {
                texte.AppendLine($"{ligne.Manque.ToString("N0", CultureInfo.CurrentCulture)} × {ligne.Nom}");
            }
        }
        // La liste partagée joint son code à la copie : le groupe retrouve la même, pas une
        // nouvelle qui se sépare d'elle.
        if (ListeOuverte?.Code is { Length: > 0 } codePartage)
        {
            texte.AppendLine();
            texte.AppendLine(Loc.F("atelier.texte.code",
                codePartage.Length == 8 ? codePartage[..4] + " " + codePartage[4..] : codePartage));
        }
        // TrimEnd drops the newline left by the last AppendLine.
        if (Copier(texte.ToString().TrimEnd()))
        {
            Annoncer(Loc.T("atelier.texte.copie"));
        }
    }

    /// <summary>
    /// Le presse-papiers refuse quand une autre application le tient au même moment :
    /// quelques reprises courtes suffisent le plus souvent.
    /// </summary>
    private bool Copier(string texte)
    {
        // Up to four tries, 40 ms apart, blocking the UI thread for about 160 ms at most. The
        // COMException raised by a busy clipboard derives from ExternalException.
        for (int tentative = 0; tentative < 4; tentative++)
        {
            try
            {
                Clipboard.SetText(texte);
                return true;
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                Thread.Sleep(40);
            }
        }
        Annoncer(Loc.T("atelier.copie.impossible"));
        return false;
    }

    // --- Ajout dans une liste choisie --------------------------------------

    private void ChoixListe_Click(object sender, RoutedEventArgs e)
    {
        PopupChoixListe.IsOpen = false;
        // The list id comes from the row's Tag.
        if (sender is FrameworkElement { Tag: int liste } && _objetChoisi is int id)
        {
            _ = AjouterDansAsync(id, liste);
        }
    }

    /// <summary>Crée une liste au nom de l'objet, puis y verse l'objet.</summary>
    private async void ChoixNouvelleListe_Click(object sender, RoutedEventArgs e)
    {
        PopupChoixListe.IsOpen = false;
        if (_objetChoisi is not int id)
        {
            return;
        }
        string? nomDeLObjet = _fiche?.Nom;
        // Named after the object, or given the default name when the fiche has no name.
        string nom = nomDeLObjet is { Length: > 0 } ? nomDeLObjet : Loc.T("atelier.liste.nouvelle");
        if (await CreerUneListeAsync(nom) is int liste)
        {
            await AjouterDansAsync(id, liste);
        }
    }

    /// <summary>
    /// Adds one unit to the given list, shows that list, then reloads the plan.
    /// </summary>
    private async Task AjouterDansAsync(int id, int? liste)
    {
        if (_service == null)
        {
            return;
        }
        // A refusal leaves the shown list unchanged and is reported with the full-list message.
        if (!await _service.PoserLigneAsync(id, 1, null, false, liste))
        {
            Etat.Text = Loc.T("encyclopedie.atelier.plein");
            return;
        }
        // La liste visée devient celle qu'on montre ; sans liste visée, on quitte aussi un
        // atelier suivi.
        if (liste is not null || ListeOuverte is { Suivie: true })
        {
            ChoisirLaListe(liste);
        }
        await ChargerLAtelierAsync();
        // Written after the reload, so the name is that of the list now open.
        Etat.Text = Loc.F("atelier.ajoute.dans", LigneListeVue.NomAffiche(ListeOuverte?.Nom));
    }

    /// <summary>L'aperçu d'un code pour la démonstration hors-ligne.</summary>
    private static ApercuListe ApercuDeMaquette()
    {
        // Le pictogramme d'un objet ; sans dossier d'aperçu, il n'y a rien.
        static string? IconeDeMaquette(string iconId) =>
            string.IsNullOrWhiteSpace(App.PreviewIconesObjets) ? null
                : System.IO.Path.Combine(App.PreviewIconesObjets, iconId + ".png");

        return new ApercuListe
        {
            Trouve = true,
            Nom = "Panoplie du Prespic",
            De = "Nolann",
            Reunis = 31,
            Total = 47,
            Membres = 3,
            Objets = new List<ObjetApercu>
            {
                new() { Id = 6926, Nom = "Coiffe du Prespic", Icone = IconeDeMaquette("16081"), Quantite = 1 },
                new() { Id = 6927, Nom = "Cape du Prespic", Icone = IconeDeMaquette("17075"), Quantite = 1 },
                new() { Id = 6928, Nom = "Anneau du Prespic", Icone = IconeDeMaquette("9072"), Quantite = 2 },
                new() { Id = 6929, Nom = "Ceinture du Prespic", Icone = IconeDeMaquette("10071"), Quantite = 1 },
            },
        };
    }

    /// <summary>Une pastille de filtre : sa clé et son texte.</summary>
    private sealed record PuceFiltre(string Cle, string Texte);
}
