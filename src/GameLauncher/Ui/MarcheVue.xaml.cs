using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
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

    /// <summary>
    /// Both icon sources are called with an object's icon path.
    /// </summary>
    private MarcheService? _service;
    private Func<string /* id du produit */, CancellationToken, Task<ImageSource?>>? _icones;
    private Func<string, ImageSource?>? _iconesDuCache;

    /// Les données vivement affichées (le cache, ou les chargées par celui-ci). <c>null</c> tant qu'on
    /// n'en a aucune : on montre alors un message au lieu d'un tableau vide.
    private TableauMarche? _donnees;

    /// Dans quelle langue sont rendus les libellés de <see cref="_donnees"/>. On reconstruit dès que ça change.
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
    /// source, car là vous demandez par produit ouverts, donc on le recherche.
    private int? _choisi;

    /// Ce que montrent les listes et le graphique : l'onglet, la recherche, les filtres (vides : tout),
    /// les fenêtres et les vues des commutateurs.
    private string _onglet = "vend";
    /// <summary>
    /// An empty filter string means no filter.
    /// </summary>
    private string _texte = "";
    private string _famille = "";
    private string _tranche = "";
    private string _vendFenetre = "7";
    private string _tendVue = "semaine";
    private string _oppVue = "tout";
    private string _enVenteVue = "lots";
    private string _metrique = "ventes";

    /// La dernière liste rendue : la même liste rendue à nouveau garde son défilement.
    private string? _derniereVue;

    /// La fenêtre du graphique, en jours, et la taille de lot montrée sur la fiche d'un objet.
    private int _periode = 30;
    private int _lot = 1;
    /// <summary>
    /// _periode starts at 30, which is one of these choices.
    /// </summary>
    private static readonly int[] Periodes = [7, 30, 90];

    /// Les lignes d'objets posées (objet, bouton, zone) : on y marque l'objet choisi.
    private readonly List<(int, Button, string)> _lignes = [];

    /// Les objets, les variations de la semaine et les opportunités de <see cref="_donnees"/>, par identifiant.
    private Dictionary<int, ObjetMarche> _objets = [];
    private Dictionary<int, VariationObjet> _tendances = [];
    private Dictionary<int, Opportunite> _opportunites = [];

    /// Les commutateurs prennent le style des segments du launcher.
    private Style? StyleCommutateur => TryFindResource("Segment") as Style;

    public MarcheVue()
    {
        InitializeComponent();
        Graphique.SurvolChange += PoserLaBulle;
        Briques.EnchainerLaMolette(DefilListe);
        Briques.EnchainerLaMolette(DefilCarteEtat);
        // The retry result is discarded, because AfficherAsync shows the loading state and any
        // failure itself.
        BoutonReessayer.Click += (_, _) => _ = AfficherAsync();
    }

    /// <summary>« Voir la fiche » d'un objet : l'encyclopédie l'ouvre.</summary>
    public event Action<int>? VoirLaFiche;

    /// <summary>Les données ont changé : <see cref="Fraicheur"/> dit de quand elles datent.</summary>
    public event Action? FraicheurChangee;

    /// <summary>La semaine que montrent les chiffres ; vide sans données.</summary>
    public string Fraicheur => _donnees is null ? ""
        : Loc.F("marche.fraicheur", Loc.F("marche.du.au", Briques.Dc(Iso(_fin.AddDays(-6))), Briques.Dc(Iso(_fin))));

    /// <summary>Pose la source des données et des icônes. Sans service, la vue ne charge rien (hors aperçu).</summary>
    public void Configurer(MarcheService? service, Func<string, CancellationToken, Task<ImageSource?>>? icones,
        Func<string, ImageSource?>? iconesDuCache)
    {
        _service = service;
        _icones = icones;
        _iconesDuCache = iconesDuCache;
    }

    /// <summary>
    /// Montre le marché : le dernier tableau gardé sur le disque tout de suite, puis celui du site. Un chargement
    /// en cours est partagé ; des données de plus de 30 minutes, ou d'une autre langue, se relisent.
    /// </summary>
    public Task AfficherAsync()
    {
        if (_chargement is { IsCompleted: false }) return _chargement;
        // Data already shown, in the current language and younger than Fraicheur30Minutes, is kept
        // without any load.
        if (_donnees is not null && _langueDesDonnees == Loc.Code && DateTime.Now - _luLe < Fraicheur30Minutes)
            return Task.CompletedTask;
        // ChargerAsync runs synchronously up to its first await, so Demarrer with cached data can
        // run before this assignment. Concurrent callers get this same task and do not start a
        // second load.
        return _chargement = ChargerAsync();
    }

    /// <summary>Ouvre la fiche d'un objet dès que des données sont là.</summary>
    public async Task ChoisirAsync(int id)
    {
        var chargement = AfficherAsync();
        // Cached data lets the sheet open without waiting for the refresh. The wait happens only
        // when nothing is displayed yet.
        if (_donnees is null) await chargement;
        // The load may fail and leave no data. In that case nothing is opened.
        if (_donnees is null) return;
        Choisir(id, null);
        Remonter();
    }

    private async Task ChargerAsync()
    {
        if (App.IsPreview)
        {
            if (App.PreviewMarcheDonnees is { } chemin && MarcheService.Lire(chemin) is { } maquette)
            {
                // Preview data counts as read now, so it never looks stale.
                Demarrer(maquette, DateTime.Now);
                AppliquerLEcranDeMaquette();
            }
            else MontrerLEtat(Loc.T("marche.injoignable"), false);
            return;
        }
        // Without a service there is nothing to retry, so the message has no button.
        if (_service is null) { MontrerLEtat(Loc.T("marche.injoignable"), false); return; }
        // The last known table is shown at once only when nothing is displayed or the language
        // changed. The network refresh below always runs after it.
        if ((_donnees is null || _langueDesDonnees != Loc.Code) && _service.DernierConnu() is { } connu)
            Demarrer(connu.Tableau, connu.RecuLe);
        if (_donnees is null) MontrerLEtat(Loc.T("marche.chargement"), false);
        var frais = await _service.RafraichirAsync();
        // A failed refresh keeps any data already shown, with no message. The retry button appears
        // only when there is nothing to show.
        if (frais is not null) Demarrer(frais, DateTime.Now);
        else if (_donnees is null) MontrerLEtat(Loc.T("marche.injoignable"), true);
    }

    /// <summary>Pose des données : les index, la fenêtre de temps et les filtres, puis tout le rendu.</summary>
    private void Demarrer(TableauMarche d, DateTime luLe)
    {
        _donnees = d;
        _luLe = luLe;
        _langueDesDonnees = Loc.Code;
        _objets = [];
        // Keys are parsed with the invariant culture, and keys that are not integers are dropped.
        // Each kept object gets its Id written from its key.
        foreach (var (cle, objet) in d.Objets)
            if (int.TryParse(cle, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
            {
                objet.Id = id;
                _objets[id] = objet;
            }
        _tendances = [];
        // With TryAdd the first occurrence wins, so an id present in several lists keeps its rise
        // entry over its fall entry, and its fall entry over its stable entry.
        foreach (var v in d.CeQuiSeVend.Hausses.Concat(d.CeQuiSeVend.Baisses).Concat(d.CeQuiSeVend.Stables))
            _tendances.TryAdd(v.Id, v);
        _opportunites = [];
        foreach (var o in d.CeQuiManque.Opportunites.Liste)
            _opportunites.TryAdd(o.Id, o);

        // « Aujourd'hui », c'est le dernier jour du journal ; l'ouverture, le premier qu'il connaît.
        var jours = d.VueEnsemble.Jours;
        // "Today" is the last journal day. If the journal is empty it is the last published day,
        // and if that does not parse either, the local date.
        _fin = (jours.Count > 0 ? Briques.Jour(jours[^1].Jour) : null) ?? Briques.Jour(d.Meta.DernierJourPublie ?? "")
            ?? DateOnly.FromDateTime(DateTime.Today);
        var ouverture = Briques.Jour(d.VueEnsemble.Maintenant.OuvertureDuJournal ?? "")
            ?? (jours.Count > 0 ? Briques.Jour(jours[0].Jour) : null) ?? _fin;
        // The opening is clamped so it is never after the end. Every window then has at least one
        // day, because DebutDeFenetre returns at least the opening and never passes _fin.
        _ouverture = ouverture > _fin ? _fin : ouverture;
        // A selection that no longer exists in the new data is dropped, and the chart returns to
        // the whole market.
        if (_choisi is { } choisi && !_objets.ContainsKey(choisi)) { _choisi = null; _modeObjet = false; }

        RemplirLesFiltres();
        RendreTout();
        FraicheurChangee?.Invoke();
    }

    private void RendreTout()
    {
        if (_donnees is null) return;
        EtatVue.Visibility = Visibility.Collapsed;
        Corps.Visibility = Visibility.Visible;
        RendreLeGraphe();
        RendreLesCartes();
        RendreLeSuivi();
    }

    /// <summary>Sans données : le chargement, ou le marché qui ne répond pas.</summary>
    private void MontrerLEtat(string texte, bool reessayer)
    {
        Corps.Visibility = Visibility.Collapsed;
        EtatVue.Visibility = Visibility.Visible;
        EtatTexte.Text = texte;
        BoutonReessayer.Visibility = reessayer ? Visibility.Visible : Visibility.Collapsed;
    }

    // — Le graphique ————————————————————————————————————————————————————————

    /// <summary>Le graphique : la fiche de l'objet choisi, sinon tout le marché jour par jour.</summary>
    private void RendreLeGraphe()
    {
        if (_donnees is null) return;
        // All five areas are emptied before each drawing, so the market chart and the object chart
        // never mix.
        TeteGraphe.Children.Clear();
        Releve.Children.Clear();
        BarreGraphe.Children.Clear();
        PiedGraphe.Children.Clear();
        ContenuCarteEtat.Children.Clear();
        CacherLaBulle();
        // The object chart is drawn only when the chosen id is still indexed. Otherwise the
        // whole-market chart is drawn.
        if (_modeObjet && _choisi is { } id && _objets.ContainsKey(id))
        {
            GrapheObjet(id);
            return;
        }

        var mesure = MesureDe(_metrique);
        var maintenant = _donnees.VueEnsemble.Maintenant;
        PoserLaTete(CaseMoyenne(BoutonHdv, 36, 36, out _), Loc.T("marche.tout"),
            Briques.Texte(Loc.T("marche.tout.sous"), 12.5, null, Briques.Muted), null);
        var ceSoir = Loc.T("marche.encemoment");
        AuReleve(Briques.ChiffreL(maintenant.LotsEnVente, Loc.T("marche.m.lotsEnVente.un"), Loc.T("marche.m.lotsEnVente.plus"), ceSoir));
        AuReleve(Briques.ChiffreL(maintenant.ObjetsEnVente, Loc.T("marche.m.objetsEnVente.un"), Loc.T("marche.m.objetsEnVente.plus"), ceSoir));
        AuReleve(Briques.Chiffre(Briques.Nb(maintenant.ValeurEnVente), Loc.T("marche.kamas.demandes"), ceSoir,
            bulle: Loc.T("marche.kamas.demandes.titre")));
        AuReleve(Briques.ChiffreL(maintenant.ComptesVendeurs, Loc.T("marche.comptes.un"), Loc.T("marche.comptes.plus"), ceSoir));

        // Changing the measure redraws the chart only; the cards and lists are left untouched.
        var metriques = Briques.Commutateur(Mesures.Select(m => (m.Cle, m.Legende())), mesure.Cle,
            cle => { _metrique = cle; RendreLeGraphe(); }, null, StyleCommutateur);
        PoserLaBarre(mesure.Titre(), Point + NoteDeFenetre(), metriques, CommutateurPeriode());

        var parJour = new Dictionary<string, JourMarche>();
        // Duplicate days keep their first record.
        foreach (var j in _donnees.VueEnsemble.Jours) parJour.TryAdd(j.Jour, j);
        var jours = JoursDeLaFenetre();
        // A day in the window with no journal record gives a null value and a null record for its
        // bubble.
        var releves = jours.Select(j => parJour.GetValueOrDefault(Iso(j))).ToArray();
        var valeurs = releves.Select(j => j is null ? null : mesure.Valeur(j)).ToArray();
        // Masked days only exist for the kamas measure.
        var masques = releves.Select(j => mesure.Cle == "kamas" && j?.KamasMasque == true).ToArray();
        MontrerLeTrace(new SerieDuGraphique
        {
            Forme = mesure.Forme,
            Entier = mesure.Entier,
            Dates = jours.Select(j => Briques.Dc(Iso(j))).ToArray(),
            Valeurs = valeurs,
            Masques = masques,
            Max = valeurs.Max() ?? 0,
            TexteVide = Loc.T("marche.vide.marche"),
            Nombre = Briques.Nb,
        }, i => BulleDuMarche(releves[i], Briques.Dc(Iso(jours[i]))));
        var legende = Legende();
        legende.Children.Add(Cle(mesure.Forme == FormeDeCourbe.Aire ? "aire" : "col", mesure.Legende()));
        if (masques.Contains(true)) legende.Children.Add(Cle("masque", Loc.T("marche.leg.masque")));
        PiedGraphe.Children.Add(legende);
        // This note is added when at least one day of the window is not yet published.
        if (releves.Any(j => j is { Publie: false })) PiedGraphe.Children.Add(Note(Loc.T("marche.note.demain")));
    }

    /// <summary>
    /// An unknown measure key falls back to the first measure.
    /// </summary>
    private static Mesure MesureDe(string cle) => Mesures.FirstOrDefault(m => m.Cle == cle) ?? Mesures[0];

    /// <summary>La tête du graphique : la case de l'image, le titre et sa sous-ligne, les actions à droite.</summary>
    private void PoserLaTete(FrameworkElement bulle, string titre, FrameworkElement sous, FrameworkElement? actions)
    {
        var grille = Briques.Colonnes(12, double.PositiveInfinity, double.NaN, double.PositiveInfinity);
        bulle.VerticalAlignment = VerticalAlignment.Center;
        Briques.Dans(grille, bulle, 0);
        var bloc = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var t = Briques.Texte(titre, 20, FontWeights.Bold, Briques.Strong);
        t.FontFamily = Briques.PoliceTitres;
        t.ToolTip = titre;
        bloc.Children.Add(t);
        sous.Margin = new Thickness(0, 2, 0, 0);
        bloc.Children.Add(sous);
        Briques.Dans(grille, bloc, 1);
        if (actions is not null)
        {
            actions.VerticalAlignment = VerticalAlignment.Center;
            Briques.Dans(grille, actions, 2);
        }
        TeteGraphe.Children.Add(grille);
    }

    /// <summary>Un chiffre de plus au relevé, sous la tête.</summary>
    private void AuReleve(FrameworkElement chiffre) => Releve.Children.Add(chiffre);

    /// <summary>La barre au-dessus du tracé : ce qu'il montre et sur quelle fenêtre, les commutateurs à droite.</summary>
    private void PoserLaBarre(string titre, string note, params FrameworkElement[] commutateurs)
    {
        var texte = Briques.Texte("", 12.5, null, Briques.Muted);
        texte.Inlines.Add(Briques.Morceau(titre, 13, FontWeights.SemiBold, Briques.Strong));
        texte.Inlines.Add(new Run(note));
        texte.ToolTip = titre + note;
        texte.VerticalAlignment = VerticalAlignment.Center;
        var grille = Briques.Colonnes(12, double.NaN, double.PositiveInfinity);
        Briques.Dans(grille, texte, 0);
        var droite = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var commutateur in commutateurs)
        {
            commutateur.Margin = new Thickness(8, 0, 0, 0);
            droite.Children.Add(commutateur);
        }
        Briques.Dans(grille, droite, 1);
        BarreGraphe.Children.Add(grille);
    }

    /// <summary>
    /// The period only changes the chart window, so only the chart is redrawn.
    /// </summary>
    private Border CommutateurPeriode() => Briques.Commutateur(Periodes.Select(p => (p, Loc.F("marche.jours.court", p))),
        _periode, p => { _periode = p; RendreLeGraphe(); }, null, StyleCommutateur);

    /// <summary>Une case d'image moyenne, sur le fond des cases HD ; l'image est rendue pour y poser la source.</summary>
    private static Border CaseMoyenne(ImageSource? source, double largeur, double hauteur, out Image image)
    {
        image = new Image { Source = source, Width = largeur, Height = hauteur, Stretch = Stretch.Uniform };
        // Fant keeps quality when a large icon is scaled down into the box.
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.Fant);
        return new Border
        {
            Width = largeur + 12, Height = hauteur + 12, CornerRadius = new CornerRadius(10),
            Background = Briques.FondCaseHd, BorderBrush = Briques.BordCase, BorderThickness = new Thickness(1), Child = image,
        };
    }

    /// <summary>L'icône d'un objet : celle du cache tout de suite, sinon téléchargée puis posée.</summary>
    private async void PoserLIcone(Image image, int id, bool hd)
    {
        var o = _objets.GetValueOrDefault(id);
        // For HD, IconeHd is preferred and Icone is the fallback. A missing or empty path leaves
        // the image as it is.
        if ((hd ? o?.IconeHd ?? o?.Icone : o?.Icone) is not { Length: > 0 } chemin) return;
        image.Source = _iconesDuCache?.Invoke(chemin);
        // The download runs only when the cache has no image. This method is async void, so
        // nothing awaits it.
        if (image.Source is null && _icones is not null) image.Source = await _icones(chemin, CancellationToken.None);
    }

    /// <summary>Une image livrée avec le launcher, par son chemin de ressource.</summary>
    private static ImageSource ImageDuLauncher(string chemin)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri("pack://application:,,,/" + chemin, UriKind.Absolute);
        // OnLoad reads the file during EndInit. Freeze then makes the image immutable and usable
        // from any thread.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }

    // — La fenêtre de temps ———————————————————————————————————————————————————

    private static string Iso(DateOnly jour) => jour.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Le premier jour de la fenêtre : la période choisie, jamais avant l'ouverture.</summary>
    private DateOnly DebutDeFenetre()
    {
        // The window counts _periode days including _fin. With _fin on 10 August and a period of
        // 30, it starts on 12 July.
        var debut = _fin.AddDays(1 - _periode);
        return debut < _ouverture ? _ouverture : debut;
    }

    private List<DateOnly> JoursDeLaFenetre()
    {
        var jours = new List<DateOnly>();
        for (var jour = DebutDeFenetre(); jour <= _fin; jour = jour.AddDays(1)) jours.Add(jour);
        return jours;
    }

    /// <summary>« du 12 juil. au 10 août », ou « depuis l'ouverture » quand la période remonte plus loin.</summary>
    private string NoteDeFenetre() => _fin.AddDays(1 - _periode) < _ouverture
        ? Loc.F("marche.fenetre.ouverture", Briques.Dc(Iso(_ouverture)))
        : Loc.F("marche.du.au", Briques.Dc(Iso(DebutDeFenetre())), Briques.Dc(Iso(_fin)));

    /// <summary>Une tranche de niveau en clair : « 51 à 100 ».</summary>
    private string TrancheTxt(string cle) =>
        _donnees?.Tranches.FirstOrDefault(t => t.Cle == cle) is { } t ? Loc.F("marche.a", t.De, t.A) : cle;

    // — Les objets ——————————————————————————————————————————————————————————

    /// <summary>Le filtre de famille et de niveau des listes.</summary>
    private bool Passe(int id)
    {
        var o = _objets.GetValueOrDefault(id);
        // An id missing from the index passes only when both filters are empty.
        return (_famille.Length == 0 || o?.Famille == _famille) && (_tranche.Length == 0 || o?.Tranche == _tranche);
    }

    /// <summary>La fiche qui va à l'objet : le détail par lot s'il en a un, la médiane s'il se vend assez, l'offre
    /// s'il est passé au marché, sinon « jamais proposé ».</summary>
    private Statut StatutDe(int id)
    {
        // The indexer throws for an unknown id, so callers must pass an id that is present in
        // _objets.
        var o = _objets[id];
        // The order sets the priority: a detail sheet first, then visible sales, then any market
        // presence.
        return DetailDe(id) is not null ? Statut.Vedette
            : o.DetailVisible && o.Marche?.Ventes is not null ? Statut.Detail
            : o.Marche is not null ? Statut.Seuil
            : Statut.Jamais;
    }

    private DetailObjetMarche? DetailDe(int id) => _donnees?.Vedettes?.FirstOrDefault(v => v.Id == id);

    /// <summary>Où se procurer l'objet : sa rupture, sinon son opportunité.</summary>
    private SourceObjet? SourceDe(int id) =>
        _donnees?.CeQuiManque.Ruptures.Liste.FirstOrDefault(r => r.Id == id)?.Source ?? _opportunites.GetValueOrDefault(id)?.Source;

    /// <summary>Montre la fiche d'un objet au lot donné, sinon au lot déjà demandé s'il en a, sinon à son lot principal.</summary>
    private void Choisir(int id, int? lot)
    {
        // An unknown id leaves the current view unchanged.
        if (!_objets.TryGetValue(id, out var o)) return;
        var detail = DetailDe(id);
        var lots = detail?.Lots ?? [];
        // Lot priority: an explicit lot, then the requested lot if this object offers it, then the
        // summary's main lot, then the sales main lot, then the first listed lot. With no lots at
        // all the fallback is 1.
        _lot = lot ?? (_lotDemande is { } voulu && lots.Contains(voulu) ? voulu
            : detail?.Resume?.LotPrincipal ?? o.Marche?.Ventes?.LotPrincipal ?? lots.FirstOrDefault(1));
        VersLeMarche(id);
    }

    /// <summary>La fiche d'un objet, ou tout le marché (<c>null</c>) ; la ligne choisie est marquée.</summary>
    private void VersLeMarche(int? id)
    {
        _choisi = id;
        // Object mode is on exactly when an object is chosen.
        _modeObjet = id is not null;
        MarquerLeChoisi();
        RendreLeGraphe();
    }

    /// <summary>Remonte en haut de la page, au graphique.</summary>
    private void Remonter() => Corps.ScrollToTop();

    private void Prevenir(int id) => VoirLaFiche?.Invoke(id);

    // — Les cartes ——————————————————————————————————————————————————————————

    /// <summary>Ce que deviennent les mises en vente des 30 jours : la barre des issues, puis le délai de vente.</summary>
    private FrameworkElement CarteDeLIssue()
    {
        var issue = _donnees!.VueEnsemble.IssueDesMisesEnVente30j;
        var delai = _donnees.VueEnsemble.DelaiDeVente30j;
        var parts = new (int N, Brush Teinte, string Libelle)[]
        {
            (issue.Vendues, Briques.Accent, Loc.T("marche.issue.vendues")),
            (issue.Retirees, Briques.Retire, Loc.T("marche.issue.retirees")),
            (issue.ToujoursEnVente, Briques.Reste, Loc.T("marche.issue.reste")),
            (issue.FinInconnue, Briques.Inconnu, Loc.T("marche.issue.inconnue")),
        };
        // Floored at 1 so that all-zero outcomes show 0 % instead of dividing by zero. The value
        // is a double, so the division is not integer division. For example, 30 sold out of 120
        // gives 25 %.
        double total = Math.Max(1, parts.Sum(p => p.N));
        var barre = new Grid { Height = 10 };
        var lignes = new StackPanel();
        foreach (var (n, teinte, libelle) in parts)
        {
            // A zero part gets no column in the bar, but it still gets its legend line with 0.
            if (n > 0)
            {
                // Star widths make each segment proportional to its count. Counts of 3 and 1 split
                // the bar 75 % and 25 %.
                barre.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(n, GridUnitType.Star) });
                var morceau = new Border { Background = teinte, ToolTip = libelle };
                Grid.SetColumn(morceau, barre.ColumnDefinitions.Count - 1);
                barre.Children.Add(morceau);
            }
            var ligne = Briques.Colonnes(8, 10, double.NaN, double.PositiveInfinity, 48);
            Briques.Dans(ligne, new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(3), Background = teinte }, 0);
            Briques.Dans(ligne, Briques.Texte(libelle, 12, null, Briques.Main), 1);
            Briques.Dans(ligne, Num(Briques.Nb(n)), 2);
            // Math.Round rounds halves to even by default, so 12.5 % shows as 12 %.
            Briques.Dans(ligne, Num(Briques.Pct(Math.Round(100 * n / total)), true), 3);
            ligne.Margin = new Thickness(0, 6, 0, 0);
            lignes.Children.Add(ligne);
        }
        var delais = new StackPanel();
        // The same floor at 1 keeps the delay percentages at 0 when there were no sales.
        double ventes = Math.Max(1, delai.Ventes);
        foreach (var (libelle, valeur) in new[]
        {
            (Loc.T("marche.delai.median"), Briques.Pl(delai.MedianeJours, Loc.T("marche.jour.un"), Loc.T("marche.jour.plus"))),
            (Loc.T("marche.delai.jour"), Briques.Pct(Math.Round(100 * delai.MemeJour / ventes))),
            (Loc.T("marche.delai.semaine"), Briques.Pct(Math.Round(100 * delai.MoinsDUneSemaine / ventes))),
        })
        {
            var ligne = Briques.Colonnes(8, double.NaN, double.PositiveInfinity);
            Briques.Dans(ligne, Briques.Texte(libelle, 12, null, Briques.Muted), 0);
            Briques.Dans(ligne, Num(valeur), 1);
            ligne.Margin = new Thickness(0, 6, 0, 0);
            delais.Children.Add(ligne);
        }
        var sous = Loc.F("marche.issue.sous", Briques.Pl(issue.MisesEnVente, Loc.T("marche.m.misesEnVente.un"),
            Loc.T("marche.m.misesEnVente.plus")), Briques.Dc(issue.AuSoirDu));
        return Carte(TeteDeCarte(Loc.T("marche.issue.titre"), sous), new FrameworkElement[] { barre, lignes, delais });
    }

    /// <summary>Les objets proposés pour la première fois cette semaine, face à la semaine d'avant.</summary>
    private FrameworkElement CarteDesNouveaux()
    {
        var nouveaux = _donnees!.CeQuiSeVend.NouveauxSurLeMarche7j;
        // The rows of this zone are removed before the rebuild, so _lignes never holds buttons
        // that have left the tree.
        _lignes.RemoveAll(l => l.Item3 == "nouveaux");
        var chiffres = Briques.Colonnes(16, double.NaN, double.NaN);
        Briques.Dans(chiffres, Briques.ChiffreL(nouveaux.Objets, Loc.T("marche.objet.un"), Loc.T("marche.objet.plus"),
            Loc.T("marche.cette.semaine")), 0);
        Briques.Dans(chiffres, Briques.ChiffreL(nouveaux.SemainePrecedente, Loc.T("marche.objet.un"), Loc.T("marche.objet.plus"),
            Loc.T("marche.semaine.avant")), 1);
        var lignes = new StackPanel();
        // Unknown ids are filtered out before Take, so up to five rows still show when some ids
        // are missing.
        foreach (var n in nouveaux.Liste.Where(n => _objets.ContainsKey(n.Id)).Take(5))
            lignes.Children.Add(Ligne(n.Id, FormeSimple, "nouveaux", droite:
                [Val(Briques.Dc(n.PremiereMiseEnVente), Briques.Pl(n.LotsEnVente, Loc.T("marche.lot.un"), Loc.T("marche.lot.plus")))]));
        return Carte(TeteDeCarte(Loc.T("marche.nouv.titre"), Loc.T("marche.nouv.sous")), new FrameworkElement[] { chiffres, lignes });
    }

    /// <summary>Ce qui est en vente maintenant : les objets aux plus de lots, ou aux plus gros montants demandés.</summary>
    private void RendreLaCarteEnVente()
    {
        if (_donnees is null) return;
        // The same cleanup applies to the for-sale rows, which are rebuilt whenever the view is
        // toggled.
        _lignes.RemoveAll(l => l.Item3 == "envente");
        var parValeur = _enVenteVue == "valeur";
        var commutateur = Briques.Commutateur([("lots", Loc.T("marche.ev.c.lots")), ("valeur", Loc.T("marche.ev.c.valeur"))],
            _enVenteVue, v => { _enVenteVue = v; RendreLaCarteEnVente(); }, null, StyleCommutateur);
        var lignes = new StackPanel();
        var liste = parValeur ? _donnees.CeQuiSeVend.EnVente.PlusGrosseValeur : _donnees.CeQuiSeVend.EnVente.PlusDeLots;
        foreach (var x in liste.Where(x => _objets.ContainsKey(x.Id)).Take(5))
            lignes.Children.Add(Ligne(x.Id, FormeSimple, "envente", droite: [parValeur
                ? Val(Briques.Kamas(x.Valeur), Loc.T("marche.en.tout"))
                : Val(Briques.Pl(x.Lots, Loc.T("marche.lot.un"), Loc.T("marche.lot.plus")), Loc.F("marche.des", Briques.Kamas(x.PrixUnitaireMin)))]));
        var sous = Loc.F("marche.ev.sous", Loc.T(parValeur ? "marche.ev.valeur" : "marche.ev.lots"));
        CarteEnVente.Child = Carte(TeteDeCarte(Loc.T("marche.ev.titre"), sous, commutateur), new FrameworkElement[] { lignes });
    }

    /// <summary>Une famille : sa part des kamas échangés sur 30 jours, ses ventes, ses lots et ses ruptures ; un clic
    /// montre ce qui s'en vend.</summary>
    private FrameworkElement Famille(FamilleChiffres f)
    {
        // A family with no known share counts as 0 %.
        var part = f.J30.PartDesKamasPct ?? 0;
        var g = Briques.Colonnes(EcartDesColonnes, 150, double.NaN, 52, 110, 80, 96);
        var nom = Briques.Texte(LibelleFamille(f.Famille, f.Libelle), 13, FontWeights.SemiBold, Briques.Strong);
        nom.VerticalAlignment = VerticalAlignment.Center;
        Briques.Dans(g, nom, 0);
        // The share is a percentage and the gauge takes a fraction: 25 becomes 0.25.
        Briques.Dans(g, new JaugeMarche
        {
            Height = 6, Part = part / 100, Fond = Briques.FondSubtil, Remplissage = Briques.Accent,
            VerticalAlignment = VerticalAlignment.Center,
        }, 1);
        Briques.Dans(g, Num(Briques.Pct(Math.Round(part, 1))), 2);
        Briques.Dans(g, Val(Briques.Pl(f.J30.Ventes ?? 0, Loc.T("marche.m.ventes.un"), Loc.T("marche.m.ventes.plus")),
            f.J30.Kamas is { } kamas ? Briques.Kamas(kamas) : null), 3);
        Briques.Dans(g, ADroite(Briques.PuceVar(f.J7.VariationVentesPct, Loc.T("marche.fam.puce"))), 4);
        Briques.Dans(g, Val(Briques.Pl(f.LotsEnVente, Loc.T("marche.lot.un"), Loc.T("marche.lot.plus")), f.ObjetsEnRupture > 0
            ? Briques.Pl(f.ObjetsEnRupture, Loc.T("marche.ruptures.un"), Loc.T("marche.ruptures.plus")) : null, true), 5);
        var bouton = new Button
        {
            Style = (Style)FindResource("LigneObjet"), Content = g, ToolTip = Loc.T("marche.fam.titre"),
            Margin = new Thickness(0, 0, 0, 1),
        };
        // The click sets only the family filter and returns to the sales tab. The tranche filter
        // stays as it was.
        bouton.Click += (_, _) => { _famille = f.Famille; _onglet = "vend"; RendreLeSuivi(); };
        return bouton;
    }

    private void RendreLesCartes()
    {
        if (_donnees is null) return;
        CarteNiveaux.Child = CarteDesNiveaux();
        CarteTrous.Child = CarteDesTrous();
        CarteIssue.Child = CarteDeLIssue();
        // RendreLaCarteEnVente fills CarteEnVente itself, so its toggle can re-render this one
        // card alone.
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
            // The star row takes the spare height, which pushes the footer to the bottom of a
            // stretched card.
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
        _tranche = tranche ?? "";
        _famille = famille ?? "";
        _onglet = "opp";
        _oppVue = "tout";
        // The field is cleared while _enSourdine is raised. The filter text and the placeholder
        // are then set here by hand.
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
        var ranges = _donnees!.ParTranche;
        // DefaultIfEmpty keeps Max from throwing on an empty list. The 1e-9 floor keeps the gauge
        // division finite when every value is zero.
        double maxActifs = Math.Max(1e-9, ranges.Select(t => t.LotsParPersoActif).DefaultIfEmpty(0).Max());
        // These are five columns. The headers sit in columns 0, 1, 3 and 4; the per-player figure
        // in column 2 shares the gauge header.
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
            // An empty tranche shows a word instead of 0, in the accent-light colour used for its
            // name.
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
            // Each row's click uses the key of its own tranche.
            ligne.Click += (_, _) => OuvrirLesOpportunites(cle, null);
            lignes.Children.Add(ligne);
        }
        return Carte(TeteDeCarte(Loc.T("marche.niv.titre"), Loc.T("marche.niv.sous")), new FrameworkElement[] { tete, lignes }, Loc.T("marche.niv.pied"));
    }

    private FrameworkElement CarteDesTrous()
    {
        var o = _donnees!.CeQuiManque.Opportunites;
        // When a (tranche, family) pair appears more than once, only its first cell is used.
        var cellules = o.Grille.GroupBy(c => (c.Tranche, c.Famille)).ToDictionary(g => g.Key, g => g.First());
        // L'intensité se mesure sur les seules familles de la grille.
        var visibles = o.Grille.Where(c => FamillesDeLaGrille.Contains(c.Famille)).Select(c => c.Objets).ToList();
        // Max is floored at 1 for the intensity division. The minimum is 0 when no family cell
        // exists, and it can also be 0 when a cell holds zero objects.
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

        // Column 0 holds the tranche labels. Each family then adds a spacer column and a star
        // column, so family i sits in column 2 + 2i: family 0 in column 2, family 2 in column 6.
        grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(largeurDeTranche) });
        foreach (var famille in FamillesDeLaGrille)
        {
            grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(encart) });
            grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        // Row 0 holds the family headers. Each tranche adds a spacer row and a content row, so the
        // tranche labels land in rows 2, 4, 6 and so on.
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
        foreach (TrancheMarche ti in _donnees.Tranches)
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
                // A pair missing from the data counts as 0 and becomes a plain, unclickable
                // square.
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
                    // Intensity runs from 14 to 100 on a square-root scale, so small counts stay
                    // visible. For n = max it is 100; for n = max / 4 it is 14 + 0.5 × 86 = 57,
                    // which stays under the 58 threshold and keeps the Strong text colour; for a
                    // tiny n it stays close to 14.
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
        // The legend gradient starts at a 0.14 mix, which matches the 14 floor of the cell
        // intensity, and ends at full accent. An angle of 0 makes it run left to right.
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
        // The familiars wording is used only when every excluded cell belongs to familiars. This
        // branch is reached only when some excluded objects exist.
        bool tousFamiliers = ecartes.All(c => c.Famille == "familiers");
        string pied = objetsEcartes > 0
            ? Loc.F("marche.trous.pied.hors", trous, tousFamiliers ? Briques.Pl(objetsEcartes, Loc.T("marche.familier.un"), Loc.T("marche.familier.plus")) : Briques.Pl(objetsEcartes, Loc.T("marche.objet.un"), Loc.T("marche.objet.plus")))
            : Loc.F("marche.trous.pied", trous);
        return Carte(TeteDeCarte(Loc.T("marche.trous.titre"), Loc.T("marche.trous.sous")), new FrameworkElement[] { grille, ligneQuantite }, pied);
    }
}

/// <summary>
/// Le crochet de l'aperçu du marché (<c>--preview --marche</c>), appelé une fois l'écran de maquette posé : le
/// dernier jour du graphique se montre avec sa bulle, comme sous le pointeur.
/// </summary>
internal static class ApercuDuMarche
{
    /// <summary>
    /// The index is int.MaxValue rather than a day count, so this hook does not depend on the
    /// window length.
    /// </summary>
    public static void MontrerLeDernierJour(MarcheVue vue) => vue.Graphique.MontrerLeJour(int.MaxValue);
}
