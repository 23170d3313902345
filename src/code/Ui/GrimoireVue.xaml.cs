/*
 * Code-behind for a WPF tab that edits one character build: it loads a saved build through
 * GrimoireService, lets the user spend characteristic points, and shows the computed sheet,
 * optionally compared with a trial sheet. Every edit goes through Changer, which marks the build
 * modified, clears cached trial sheets, redraws the header and restarts a debounce timer whose
 * tick recomputes the sheet. Each DispatcherTimer stops itself on its tick before starting its
 * async work, so one start gives one run. Outside preview mode, Configurer must run before
 * loading, because loading calls _service with the null-forgiving operator.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GameLauncher.Core;

namespace GameLauncher.Ui;

/// <summary>L'onglet « Grimoire de caractéristiques ».</summary>
public partial class GrimoireVue : UserControl
{
    /// <summary>
    /// Starts as a copy of NumerosParDefaut, and Numero falls back to that default table for keys
    /// missing here.
    /// </summary>
    private readonly Dictionary<string, int> _numeros = new(NumerosParDefaut);
    /// <summary>
    /// Maps slot numbers to display labels; TexteDuProbleme uses it to name the slot in a problem
    /// message.
    /// </summary>
    private readonly Dictionary<int, string> _libelles = new();

    private GrimoireService? _service;
    private LauncherConfig? _config;

    /// <summary>
    /// The three callbacks are only set by Configurer and stay null until then.
    /// </summary>
    private Func<string, CancellationToken, Task<ImageSource?>>? _icones;
    private Func<string, ImageSource?>? _iconesDuCache;
    private Func<IReadOnlyList<ListeAtelier>>? _listesConnues;

    private ClassesGrimoire? _classes;
    /// <summary>
    /// The build being edited; a null _buildId means it has never been saved, which changes both
    /// the displayed name and the save button opacity.
    /// </summary>
    private BuildGrimoire _build = new();
    private int? _buildId;
    private string _nom = "";
    private bool _partage;
    private string? _code;
    private bool _modifie;

    /// <summary>
    /// Last computed sheet; Parchotter_Click reads its characteristics, so before the first
    /// calculation that button changes no values.
    /// </summary>
    private FeuilleGrimoire? _feuille;
    private bool _chargementFait;

    private int? _choix;
    private bool _montures;
    private string? _codeLu;
    private ApercuBuild? _apercu;
    private int? _jetsEmplacement;

    private int? _suppressionArmee;
    private int? _abandonArme;

    private string _mode = "equipement";
    private string _onglet = "dommages";
    private string _tri = "tour";

    /// <summary>
    /// One cancellation source per kind of background work, so a newer request of one kind can be
    /// told apart from another kind.
    /// </summary>
    private CancellationTokenSource? _calcul;
    private CancellationTokenSource? _essai;
    private CancellationTokenSource? _choixCts;
    private CancellationTokenSource? _sortsCts;
    private readonly DispatcherTimer _minuteurCalcul;
    private readonly DispatcherTimer _minuteurEssai;
    private readonly DispatcherTimer _minuteurChoix;
    private readonly DispatcherTimer _minuteurAnnonce = new() { Interval = TimeSpan.FromSeconds(2.4) };
    private int? _essaiVoulu;
    private int? _essaiMontre;
    /// <summary>
    /// Trial sheets cached by item id and level; the cache is cleared on every load and edit
    /// because the sheets depend on the current build.
    /// </summary>
    private readonly Dictionary<(int Id, int Niveau), FeuilleGrimoire> _essais = new();
    private readonly BulleCliquable _bulle = new(TimeSpan.FromMilliseconds(420));
    private readonly HashSet<int> _cochees = new();
    private PanoplieComplete? _panoplie;

    /// <summary>
    /// Joins a value to its unit so the two cannot wrap onto separate lines.
    /// </summary>
    private const string NB = "\u00A0"; // espace insécable

    private bool _identiteNouvelle;
    private int _identiteClasse;
    private bool _identiteFeminin;

    public GrimoireVue()
    {
        InitializeComponent();

        // The clickable bubble is closed when the tab is hidden or the choice list scrolls
        // vertically, so it never stays detached from its anchor.
        IsVisibleChanged += (_, _) => { if (!IsVisible) _bulle.Fermer(); };
        ListeChoix.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, e) => { if (e.VerticalChange != 0) _bulle.Fermer(); }));

        _minuteurCalcul = new DispatcherTimer { Interval = Amortissement };
        // The returned task is discarded: the tick only triggers the recalculation and does not
        // wait for it.
        _minuteurCalcul.Tick += (_, _) => { _minuteurCalcul.Stop(); _ = MontrerLeCalculAsync(); };
        _minuteurEssai = new DispatcherTimer { Interval = AttenteEssai };
        _minuteurEssai.Tick += (_, _) => { _minuteurEssai.Stop(); _ = MontrerEssaiAsync(_essaiVoulu); };
        _minuteurChoix = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(260) };
        _minuteurChoix.Tick += (_, _) => { _minuteurChoix.Stop(); _ = ChargerLesChoixAsync(); };
        _minuteurAnnonce.Tick += (_, _) => { _minuteurAnnonce.Stop(); Annonce.Visibility = Visibility.Collapsed; };

        // Initial toggle states match the starting values of _mode, _onglet and _tri.
        ModeEquipement.IsChecked = true;
        FeuilleDommages.IsChecked = true;
        TriTour.IsChecked = true;
        ChoixFamiliers.IsChecked = true;
        // With no build loaded yet, the header shows the localized "new build" name.
        PoserLEntete();
    }

    public event Action<int?, string>? OuvrirLAtelier;
    public event Action<int>? OuvrirUneFiche;
    public event Action<int>? AjouterALAtelier;

    public void Configurer(GrimoireService service, LauncherConfig? config,
        Func<string, CancellationToken, Task<ImageSource?>> icones,
        Func<string, ImageSource?> iconesDuCache,
        Func<IReadOnlyList<ListeAtelier>> listesConnues)
    {
        _service = service;
        _config = config;
        _icones = icones;
        _iconesDuCache = iconesDuCache;
        _listesConnues = listesConnues;
    }

    // ---------------------------------------------------------------- charger

    private async Task<bool> ChargerLeBuildAsync(int id)
    {
        // Preview mode uses a mock build, or a built-in sample when none exists; otherwise the
        // build comes from the service.
        var b = App.IsPreview ? Maquette<BuildEnregistre>("build") ?? new BuildEnregistre
        {
            Id = id, Nom = "Iop Terre", Build = BuildDeMaquette(),
        } : await _service!.ChargerAsync(id);
        // A missing build returns false and leaves the current editor state untouched.
        if (b is null) return false;
        _build = b.Build;
        _buildId = b.Id;
        _nom = b.Nom;
        _partage = b.Partage;
        _code = b.Code;
        _modifie = false;
        _essais.Clear();
        // The config is written only when the remembered build id actually changes, so reloading
        // the same build does not save again.
        if (!App.IsPreview && _config != null && _config.GrimoireBuild != id)
        {
            _config.GrimoireBuild = id;
            _config.Save();
        }
        FermerLeChoix();
        PoserLEntete();
        // Awaiting the calculation means the method returns only after the new sheet has been
        // requested and shown.
        await MontrerLeCalculAsync();
        return true;
    }

    // ---------------------------------------------------------------- édition

    private void Changer()
    {
        _modifie = true;
        _essais.Clear();
        PoserLEntete();
        // Stop then Start restarts the interval, so a burst of edits gives a single calculation
        // after the last one.
        _minuteurCalcul.Stop();
        _minuteurCalcul.Start();
    }

    private string NomAffiche()
    {
        if (!string.IsNullOrWhiteSpace(_nom)) return _nom;
        // An unnamed but known build shows class name plus level, for example class name X at
        // level 200 gives "X 200".
        return _buildId != null || _feuille != null
            ? NomDeClasse(_build.Classe) + " " + _build.Niveau.ToString(CultureInfo.CurrentCulture)
            : Loc.T("grimoire.builds.nouveau.nom");
    }

    /// <summary>
    /// Gives an empty string when classes are not loaded yet or the id is unknown.
    /// </summary>
    private string NomDeClasse(int classe) =>
        _classes?.Classes.FirstOrDefault(c => c.Id == classe)?.Nom ?? "";

    private void PoserLEntete()
    {
        PuceBuildNom.Text = NomAffiche() + (_modifie ? " •" : "");
        PuceBuildTete.Source = Icones.TeteDeClasse(_build.Classe, _build.Feminin);
        // With no class name available, only the level text is shown.
        IdentiteTexte.Text = NomDeClasse(_build.Classe) is { Length: > 0 } nomDeClasse
            ? Loc.F("grimoire.identite.texte", nomDeClasse, _build.Niveau)
            : Loc.F("grimoire.niveau", _build.Niveau);
        // rien à sauvegarder : le bouton s'efface au lieu de proposer du vide
        BoutonEnregistrer.Opacity = _modifie || _buildId is null ? 1 : 0.85;
    }

    private void PoserLesCaracs(FeuilleGrimoire feuille, FeuilleGrimoire? essai)
    {
        var capital = feuille.Capital.Reste;
        CapitalReste.Text = capital.ToString("N0", Formats.Culture);
        // Overspent capital uses Moins, capital left uses Reste, and exactly zero uses Fort.
        CapitalReste.Foreground = feuille.Capital.Depasse ? TeintesGrimoire.Moins : capital > 0 ? TeintesGrimoire.Reste : TeintesGrimoire.Fort;
        // les mots du reste suivent son nombre
        CapitalLibelle.Text = feuille.Capital.Depasse ? Loc.T("grimoire.capital.depasse")
            : Math.Abs(capital) > 1 ? Loc.T("grimoire.capital.points")
            : Loc.T("grimoire.capital.point");

        var cases = new List<CaracVue>();
        int i = 0;
        foreach (var c in feuille.Caracs)
        {
            // Points the user spent on this characteristic, 0 when the build has no entry.
            var points = _build.Points.TryGetValue(BuildGrimoire.Cle(c.Id), out var p) ? p : 0;
            Ecart ecart;
            if (essai != null)
            {
                var caracEssai = essai.Caracs.FirstOrDefault(k => k.Id == c.Id);
                // Difference is trial total minus current total; a characteristic missing from the
                // trial shows no difference.
                ecart = caracEssai != null ? new Ecart(caracEssai.Total - c.Total) : new Ecart(0);
            }
            else ecart = new Ecart(0);

            var detail = Loc.F("grimoire.carac.parchemins", c.Parchemins)
                + (c.Equipement != 0 ? "  ·  " + Loc.F("grimoire.carac.equipement", Signe(c.Equipement)) : "")
                + (c.Plafonne > 0 ? "  ·  " + Loc.F("grimoire.carac.plafonne", c.Plafonne) : "");
            // Plus is enabled only when the next point has a positive cost that the remaining
            // capital covers, e.g. cost 3 with 2 left disables it.
            cases.Add(new CaracVue
            {
                Id = c.Id,
                Nom = c.Nom,
                Image = Icones.Caracteristique(c.Cle),
                Total = c.Total.ToString("N0", Formats.Culture),
                Detail = detail,
                Points = points.ToString(CultureInfo.InvariantCulture),
                PeutMoins = points > 0,
                PeutPlus = c.CoutProchain > 0 && capital >= c.CoutProchain,
                InfobullePlus = c.CoutProchain > 0 ? Loc.F("grimoire.carac.prochain", c.CoutProchain) : null,
                Ecart = ecart.Texte,
                EcartCouleur = ecart.Couleur,
                VisibiliteEcart = ecart.Visibilite,
                Fond = i++ % 2 == 0 ? FondPair : Brushes.Transparent,
            });
        }
        ListeCaracs.ItemsSource = cases;
    }

    /// <summary>
    /// Adds an explicit plus sign to positive values: 5 gives "+5", -3 gives "-3", 0 gives "0".
    /// </summary>
    private static string Signe(int valeur) => valeur > 0 ? "+" + valeur.ToString("N0", Formats.Culture) : valeur.ToString("N0", Formats.Culture);

    // ---------------------------------------------------------------- points

    private void Plus_Click(object sender, RoutedEventArgs e) => ChangerLesPoints(sender, 1);
    private void Moins_Click(object sender, RoutedEventArgs e) => ChangerLesPoints(sender, -1);

    private void ChangerLesPoints(object sender, int pas)
    {
        // Buttons carry the characteristic id in Tag as an int; any other sender is ignored.
        if (sender is not FrameworkElement { Tag: int id }) return;
        var cle = BuildGrimoire.Cle(id);
        // The result never goes below zero.
        var total = Math.Max(0, (_build.Points.TryGetValue(cle, out var p) ? p : 0) + pas);
        // Shift multiplies the step by ten from the stored value: 3 points and Shift+minus give
        // max(0, 3 - 10) = 0.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) total = Math.Max(0, (_build.Points.TryGetValue(cle, out var q) ? q : 0) + pas * 10);
        PoserLesPoints(id, total);
    }

    private void Points_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        ValiderLesPoints(sender);
        e.Handled = true;
    }

    private void Points_Valide(object sender, RoutedEventArgs e) => ValiderLesPoints(sender);

    private void ValiderLesPoints(object sender)
    {
        if (sender is not TextBox { Tag: int id } ch) return;
        _build.Points.TryGetValue(BuildGrimoire.Cle(id), out var avant);
        // Unparseable text is replaced by the previous value (0 if none); an unchanged value
        // causes no edit; negative input is clamped to 0.
        if (!int.TryParse(ch.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var valeur))
            ch.Text = avant.ToString(CultureInfo.InvariantCulture);
        else if (valeur != avant)
            PoserLesPoints(id, Math.Max(0, valeur));
    }

    private void PoserLesPoints(int id, int points)
    {
        // Zero removes the key, so the dictionary only holds characteristics with spent points.
        if (points == 0) _build.Points.Remove(BuildGrimoire.Cle(id));
        else _build.Points[BuildGrimoire.Cle(id)] = points;
        Changer();
    }

    private void Parchotter_Click(object sender, RoutedEventArgs e)
    {
        foreach (var c in _feuille?.Caracs ?? [])
            _build.Parchemins[BuildGrimoire.Cle(c.Id)] = 101;
        Changer();
        Annoncer(Loc.T("grimoire.parchotte"));
    }

    private void Zero_Click(object sender, RoutedEventArgs e)
    {
        // Clears spent points only; scroll values are kept.
        _build.Points.Clear();
        Changer();
    }

    // ---------------------------------------------------------------- feuille

    private void PoserLaFeuille(FeuilleGrimoire feuille, FeuilleGrimoire? essai, string? nomEssai)
    {
        var P = feuille.Principales;
        var E = essai?.Principales;

        Tuiles.ItemsSource = new[]
        {
            Tuile(P.Pv, E?.Pv, "PV"),
            Tuile(P.Pa, E?.Pa, "PA"),
            Tuile(P.Pm, E?.Pm, "PM"),
            Tuile(P.Po, E?.Po, "PO"),
        };

        // Any tab value other than the two named ones shows the damage lines.
        var lignes = _onglet switch
        {
            "resistances" => (R: feuille.Resistances, A: essai?.Resistances),
            "secondaires" => (R: feuille.Secondaires, A: essai?.Secondaires),
            _ => (R: feuille.Dommages, A: essai?.Dommages),
        };
        var vus = new List<LigneStatVue>();
        int k = 0;
        foreach (var l in lignes.R)
        {
            // A trial line must match on both Id and Nom to be compared.
            var a = lignes.A?.FirstOrDefault(x => x.Id == l.Id && x.Nom == l.Nom);
            var ecart = a == null ? new Ecart(0) : new Ecart(a.Valeur - l.Valeur);
            // A line counts as empty, and is drawn pale, only when both its value and its fixed
            // part are zero.
            var vide = l.Valeur == 0 && (l.Fixe ?? 0) == 0;
            vus.Add(new LigneStatVue
            {
                Image = Icones.Caracteristique(l.Cle),
                Nom = l.Nom,
                Valeur = l.Valeur.ToString("N0", Formats.Culture) + (string.IsNullOrEmpty(l.Unite) ? "" : NB + l.Unite),
                Extra = l.Fixe is { } fixe && fixe != 0 ? Loc.F("grimoire.feuille.fixe", fixe) : "",
                CouleurValeur = vide ? TeintesGrimoire.Pale : TeintesGrimoire.Fort,
                Ecart = ecart.Texte,
                EcartCouleur = ecart.Couleur,
                VisibiliteEcart = ecart.Visibilite,
                Fond = k++ % 2 == 0 ? FondPair : Brushes.Transparent,
            });
        }
        LignesFeuille.ItemsSource = vus;

        // The trial banner is shown only while a trial sheet is being compared.
        BandeauEssai.Visibility = essai == null ? Visibility.Collapsed : Visibility.Visible;
        if (essai != null)
            EssaiTexte.Text = Loc.F("grimoire.essai", nomEssai ?? "");
    }

    private static TuileVue Tuile(int valeur, int? essai, string libelle)
    {
        // Without a trial value the difference is zero.
        var ecart = new Ecart(essai is { } e ? e - valeur : 0);
        return new TuileVue
        {
            Valeur = valeur.ToString("N0", Formats.Culture),
            Libelle = libelle,
            Ecart = ecart.Texte,
            EcartCouleur = ecart.Couleur,
            VisibiliteEcart = ecart.Visibilite,
        };
    }

    private string TexteDuProbleme(ProblemeGrimoire probleme)
    {
        // Only LevelTooLow and CriteriaNotMet on a slot with a known label get localized text; all
        // other cases fall back to the problem's own text.
        var nom = probleme.Emplacement is { } n && _libelles.TryGetValue(n, out var l) ? l : null;
        return probleme.Type switch
        {
            "LevelTooLow" when nom != null => Loc.F("grimoire.probleme.niveau", nom),
            "CriteriaNotMet" when nom != null => Loc.F("grimoire.probleme.conditions", nom),
            _ => probleme.Texte,
        };
    }

    private void Feuille_Click(object sender, RoutedEventArgs e)
    {
        // Any sender other than the resistance or secondary toggles selects damages, and the three
        // toggles are reset so exactly one is checked.
        _onglet = sender == FeuilleResistances ? "resistances" : sender == FeuilleSecondaires ? "secondaires" : "dommages";
        FeuilleDommages.IsChecked = _onglet == "dommages";
        FeuilleResistances.IsChecked = _onglet == "resistances";
        FeuilleSecondaires.IsChecked = _onglet == "secondaires";
        // Redraws from the last sheet without trial comparison; nothing is drawn before the first
        // calculation.
        if (_feuille != null) PoserLaFeuille(_feuille, null, null);
    }

    /// <summary>
    /// Custom numbers take priority over the default table.
    /// </summary>
    private int Numero(string cle) => _numeros.TryGetValue(cle, out var n) ? n : NumerosParDefaut[cle];
}
