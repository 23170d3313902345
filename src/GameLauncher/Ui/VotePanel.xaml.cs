using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using GameLauncher.Core;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Path = System.Windows.Shapes.Path;

namespace GameLauncher.Ui;

/// Le vote, comme un annuaire : une tuile par site où voter, chacune avec son verdict,
/// son gain et, celle du dernier vote passé, le compte à rebours qui la rend de
/// nouveau prête. Juste sous la flotte, la ligne de promesse annonce les Ogrines que
/// le prochain vote fera tomber au palier suivant.
///
/// Ouvrir un site lance le décompte côté serveur puis montre la page du site ; le
/// vote est ensuite vérifié jusqu'à son crédit ou son abandon.
public partial class VotePanel : UserControl
{
    /// La largeur d'une tuile et l'écart qui la sépare de la suivante.
    private const double LargeurTuile = 280, EcartTuiles = 10;
    private GameLauncher.Core.LauncherConfig _config = null!;
    private EarnService _earn = null!;
    public int Multiplicateur { get; private set; } = 1;
    private EarnState? _etat;
    private RaisonLecture _raison = RaisonLecture.Injoignable;
    // Quand la dernière lecture a eu lieu : les compte-à-rebours se rafraîchissent
    // hors de nos lectures, par soustraction, sans rien réinterroger.
    private DateTime _etatRecuLe = DateTime.UtcNow;
    /// Les tuiles construites, par identifiant d'annuaire, et leur ordre affiché.
    private readonly Dictionary<string, TuileVote> _tuiles = [];
    private readonly List<TuileVote> _ordre = [];
    private readonly DispatcherTimer _horloge = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly HashSet<string> _voteEnCours = [];
    private readonly HashSet<string> _ouvertures = [];
    private bool _reglagePret;

    // Les votables déjà connus, pour n'annoncer que ceux qui viennent d'apparaître.
    // Null tant qu'aucune base n'a été posée ; à défaut de mémoire relue, la première
    // mesure devient la base.
    private HashSet<string>? _votablesVus;

    /// Une mémoire des votables déjà vus, relue au premier état reçu.
    private Func<HashSet<string>>? _memoireARelire;

    public event System.EventHandler? CloseRequested;

    /// La mémoire à relire au premier état reçu, pour ne pas annoncer de nouveau des
    /// votes déjà vus.
    public void ReprendreLaMemoireAuPremierEtat(Func<HashSet<string>> relire) => _memoireARelire = relire;

    /// Les votables déjà vus, ou null tant qu'aucune base n'est posée.
    public IReadOnlyCollection<string>? VotablesVus => _votablesVus;

    /// Oublie la base des votables vus et la mémoire à relire : le prochain état repart de zéro.
    public void OublierLesVotesVus()
    {
        _votablesVus = null;
        _memoireARelire = null;
    }

    /// <summary>
    /// Frozen brushes can be shared by every tile, and as statics across panels.
    /// </summary>
    private static readonly Brush FondTuilePrete = Gele(new LinearGradientBrush(
            Color.FromArgb(20, 0x34, 0xD3, 0x99), Color.FromArgb(5, 0x34, 0xD3, 0x99), 90)),
        BordTuilePrete = Gele(new SolidColorBrush(Color.FromArgb(0x59, 0x34, 0xD3, 0x99))),
        HaloVert = Gele(new SolidColorBrush(Color.FromArgb(0x29, 0x34, 0xD3, 0x99)));

    /// Le défilement animable du carrousel : un ScrollViewer ne s'anime pas directement,
    /// cette propriété relaie la valeur animée.
    private static readonly DependencyProperty DefilementProperty = DependencyProperty.Register(
        "Defilement", typeof(double), typeof(VotePanel),
        new PropertyMetadata(0.0, (d, e) => ((VotePanel)d).Carrousel.ScrollToHorizontalOffset((double)e.NewValue)));

    /// Les cadences de vérification d'un vote : rapide au début, plus lente ensuite,
    /// et les délais au-delà desquels elle s'arrête.
    private static readonly TimeSpan CadenceRapide = TimeSpan.FromSeconds(5),
        CadenceLente = TimeSpan.FromSeconds(15),
        DureeCadenceRapide = TimeSpan.FromMinutes(3),
        SuiteApresFermeture = TimeSpan.FromMinutes(2),
        SuiteNavigateur = TimeSpan.FromMinutes(10),
        DureeMax = TimeSpan.FromMinutes(20),
        DureeSucces = TimeSpan.FromSeconds(2.2);
    private readonly Dictionary<string, Verification> _verifications = [];
    private string? _statutDe;
    private VoteWindow? _voteWindow;
    /// <summary>
    /// The timer lasts as long as the success animation, so the seal is hidden once the fade has
    /// ended.
    /// </summary>
    private readonly DispatcherTimer _succesMinuteur = new() { Interval = DureeSucces };

    public VotePanel()
    {
        InitializeComponent();
        Focusable = true;
        _horloge.Tick += (_, _) => Battre();
    }

    /// La langue change : le panneau se redessine avec l'état déjà reçu.
    public void Retraduire()
    {
        if (_etat != null) Render();
    }

    public void Configurer(GameLauncher.Core.LauncherConfig config, EarnService earn)
    {
        _config = config;
        _earn = earn;

        // `_reglagePret` stays false while the box is set from code, so `Notification_Changed`
        // does not save that change back.
        _reglagePret = false;
        NotificationCheck.IsChecked = config.VoteNotification;
        _reglagePret = true;
    }

    public bool VoteActionnable => VotesPrets > 0;
    /// Combien d'annuaires sont prêts à recevoir un vote.
    public int VotesPrets { get; private set; }
    public event EventHandler? VoteActionnableChange;

    /// Des annuaires viennent d'ouvrir. Ceux déjà vus, en cours de vote ou en
    /// vérification ne sont pas signalés.
    public event EventHandler<VotesApparus>? VotesDevenusDisponibles;

    /// Le texte promotionnel d'un multiplicateur de gain sur les votes, ou rien.
    public string? TexteOperation { get; private set; }

    /// Le multiplicateur annoncé a changé.
    public event EventHandler? BonusChange;

    /// Les Ogrines d'un vote viennent d'être créditées : la fenêtre porte son propre
    /// solde, il ne doit pas attendre la prochaine lecture du panneau pour s'en rendre compte.
    public event EventHandler? OgrinesCreditees;

    public async Task<bool> ShowAsync()
    {
        // This returns false before `Configurer` has run, and true only when a state was actually
        // read.
        if (_earn == null) return false;
        var lecture = await _earn.LireEtatAsync();
        AccepterEtat(lecture);
        return lecture.Valeur != null;
    }

    public void ActualiserDepuis(LectureResultat<EarnState> lecture) => AccepterEtat(lecture);

    /// Sans session : tant qu'aucun état n'est reçu, le panneau invite à se connecter.
    public void MontrerAttenteDeSession()
    {
        // A state already received is kept, and the prompt to log in is not shown over it.
        if (_etat != null) return;
        _raison = RaisonLecture.PasConnecte;
        Render();
    }

    /// Un état de maquette, affiché tel quel sans serveur.
    public void MontrerMaquette(EarnState etat)
    {
        _etat = etat;
        _etatRecuLe = DateTime.UtcNow;
        Render();
    }

    private void AccepterEtat(LectureResultat<EarnState> lecture)
    {
        // A failed read keeps the last state and only records why. Tiles already shown therefore
        // stay on screen.
        if (lecture.Valeur is { } etat)
        {
            _etat = etat;
            _etatRecuLe = DateTime.UtcNow;
            DetecterVotesDevenusDisponibles(etat.Vote);
        }
        else _raison = lecture.Raison;
        Render();
    }

    /// Annonce les annuaires ouverts qui ne l'étaient pas à la mesure précédente, hors
    /// votes en cours ou en vérification. Les ouverts de cette mesure deviennent la base.
    private void DetecterVotesDevenusDisponibles(VoteState? vote)
    {
        // A listing counts as open only if its wait was zero or below at read time. A vote that is
        // unavailable yields no open listing at all.
        var ouverts = vote is { Disponible: true }
            ? vote.Listings.Where(x => x.AttenteSecondes <= 0).ToList()
            : [];
        // The stored memory is read once, on the first state received, then forgotten.
        if (_memoireARelire is { } relire)
        {
            _memoireARelire = null;
            _votablesVus = relire();
        }
        // A caller can tell a first base apart from genuinely new openings through this flag.
        // Without memory, every open listing is announced once with it set.
        var premierePose = _votablesVus == null;
        var nouveaux = ouverts
            .Where(x => _votablesVus?.Contains(x.Cle) != true && !_voteEnCours.Contains(x.Cle) && !_verifications.ContainsKey(x.Cle))
            .ToList();
        // The base is replaced, not merged, so a site that closes and later reopens is announced
        // again.
        _votablesVus = ouverts.Select(x => x.Cle).ToHashSet();
        if (nouveaux.Count > 0)
            VotesDevenusDisponibles?.Invoke(this, new VotesApparus(nouveaux, premierePose));
    }

    private void Notification_Changed(object sender, RoutedEventArgs e)
    {
        if (!_reglagePret || _config == null) return;
        _config.VoteNotification = NotificationCheck.IsChecked == true;
        // In preview the choice is kept in memory but never saved.
        if (App.IsPreview) return;
        _config.Save();
        Log.Info("Notification de vote " + (_config.VoteNotification ? "activee" : "desactivee") + " par le joueur.");
    }

    private void PoserVotesPrets(int prets)
    {
        if (prets == VotesPrets) return;
        VotesPrets = prets;
        VoteActionnableChange?.Invoke(this, EventArgs.Empty);
    }

    /// Le bandeau d'opération : rien sans multiplicateur, sinon la pastille et son
    /// texte, avec le dernier jour s'il est connu. Un multiplicateur changé est signalé.
    private void PoserMultiplicateur(int multiplicateur, int dernierJour)
    {
        // For example, ×2 with a last day of 5 gives the long banner. A multiplier of 1 or less
        // gives no text and hides the badge.
        TexteOperation = multiplicateur <= 1 ? null
            : dernierJour > 0 ? Loc.F("vote.bonus.bandeau", multiplicateur, dernierJour)
            : Loc.F("vote.bonus.bandeau.court", multiplicateur);
        OperationPastille.Visibility =
            TexteOperation == null ? Visibility.Collapsed : Visibility.Visible;
        OperationPastille.ToolTip = TexteOperation;
        OperationMultiplicateur.Text = $"×{multiplicateur}";
        OperationTexte.Text = Loc.T(
            multiplicateur == 2 ? "vote.operation.double" : "vote.operation.multiple");
        // `BonusChange` fires only when the value actually changes.
        if (multiplicateur == Multiplicateur) return;
        Multiplicateur = multiplicateur;
        BonusChange?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Escape first closes an open vote window, then asks to close the panel.
            FermerFenetreVote();
            CloseRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    private void Render()
    {
        var vote = _etat?.Vote;
        var votePresent = vote?.Disponible == true && vote.Listings.Count > 0;
        VoteCard.Visibility = votePresent ? Visibility.Visible : Visibility.Collapsed;
        // With no vote shown, the multiplier falls back to 1.
        PoserMultiplicateur(votePresent ? vote!.MultiplicateurAffiche : 1,
            vote?.DernierJourOperation ?? 0);

        if (votePresent)
            RenderVote(vote!);
        else
        {
            PoserVotesPrets(0);
            _horloge.Stop();
        }

        if (votePresent && vote!.Paliers is { Valide: true } paliers)
        {
            PiedCarte.Visibility = Visibility.Visible;
            PeindrePaliers(paliers);
        }
        else
            PiedCarte.Visibility = Visibility.Collapsed;

        var cadeau = votePresent ? vote!.CoupDePouce : 1;
        CoupDePouceVote.Visibility = cadeau > 1 ? Visibility.Visible : Visibility.Collapsed;
        CoupDePouceVoteTexte.Text = Loc.F("coupdepouce.pastille", cadeau);
        CoupDePouceVote.ToolTip = Loc.F("coupdepouce.vote", cadeau);

        EmptyText.Visibility = votePresent ? Visibility.Collapsed : Visibility.Visible;
        // With a state already received, an empty vote reads as "nothing to vote". Without one,
        // the last read's reason picks the message.
        EmptyText.Text = Loc.T(_etat is not null ? "vote.vide"
            : _raison == RaisonLecture.PasConnecte ? "vote.connexion" : "vote.injoignable");
    }

    /// Les tuiles du vote, posées depuis l'état reçu.
    private void RenderVote(VoteState vote) => PoserTuiles(vote);

    /// Les tuiles redessinées sans nouvel état : un vote ouvert ou refermé change leur
    /// affichage sans qu'aucune lecture n'ait eu lieu.
    private void RafraichirVote()
    {
        if (_etat?.Vote is { Disponible: true } vote && vote.Listings.Count > 0)
            RenderVote(vote);
    }

    /// La piste des paliers, le compte de votes et la promesse du palier suivant.
    private void PeindrePaliers(PaliersState paliers)
    {
        PisteVotes.Poser(paliers, GenrePalier.Votes);
        var atteint = paliers.ValeurAtteinte;
        PalierValeur.Text = atteint.ToString("N0");
        // A fractional count is shown rounded down, e.g. 12.6 reads 12.
        var votes = (long)Math.Floor(paliers.Compte);
        PoserTrou(PalierVotes, Loc.T(votes == 1 ? "vote.palier.compte.un" : "vote.palier.compte"),
            Morceau(votes.ToString("N0"), "TextStrong", FontWeights.SemiBold), r => new Run(r));
        // Le palier suivant et ce qu'il rapporte ; au maximum, il n'y en a plus.
        var suivant = paliers.Seuils.Where(s => s.A > paliers.Compte).MinBy(s => s.A);
        if (suivant == null)
        {
            PromesseEtiquette.Text = Loc.T("ogrines.palier.max");
            PoserMorceaux(PromesseDelai, Morceau(Loc.T("ogrines.palier.maximum"), "TextStrong"));
            PoserMorceaux(PromesseValeur, Morceau(atteint.ToString("N0"), "AccentLight"));
        }
        else
        {
            // Au moins un vote restant, arrondi à l'entier supérieur.
            var reste = Math.Max(1, (int)Math.Ceiling(suivant.A - paliers.Compte));
            PromesseEtiquette.Text = Loc.T("ogrines.palier.dans");
            PoserTrou(PromesseDelai, Loc.T(reste == 1 ? "vote.palier.reste.un" : "vote.palier.reste"),
                new Run(reste.ToString("N0")), t => Morceau(t, "TextMuted", FontWeights.Medium, 12.5));
            PoserMorceaux(PromesseValeur,
                Morceau(atteint.ToString("N0"), "TextMuted", FontWeights.Medium, 14),
                Morceau("  →  ", "TextFaint", FontWeights.Medium, 14),
                Morceau(suivant.Valeur.ToString("N0"), "AccentLight"));
        }
    }

    /// Un fragment de texte coloré par une ressource, qui suit donc le thème —
    /// jamais une couleur figée.
    private static Run Morceau(string texte, string pinceau,
        FontWeight? graisse = null, double? taille = null)
    {
        var r = new Run(texte);
        r.SetResourceReference(TextElement.ForegroundProperty, pinceau);
        if (graisse is { } g) r.FontWeight = g;
        if (taille is { } t) r.FontSize = t;
        return r;
    }

    /// Les fragments d'un bloc, posés un à un à la place des précédents.
    private static void PoserMorceaux(TextBlock cible, params Run[] morceaux)
    {
        cible.Inlines.Clear();
        cible.Inlines.AddRange(morceaux);
    }

    /// Un texte traduit dont une valeur prend une couleur à part : le trou du format, là
    /// où il tombe, laisse passer les mots tels qu'une autre langue les ordonne.
    private static void PoserTrou(TextBlock cible, string format, Run valeur,
        Func<string, Run> autour)
    {
        cible.Inlines.Clear();
        // Only the first `{0}` gets the value's style. For example, "{0} votes" gives the value,
        // then " votes" in the surrounding style. A format without `{0}` is shown whole.
        var trou = format.IndexOf("{0}", StringComparison.Ordinal);
        if (trou < 0) { cible.Inlines.Add(autour(format)); return; }
        if (trou > 0) cible.Inlines.Add(autour(format[..trou]));
        cible.Inlines.Add(valeur);
        // 3 is the length of `{0}`.
        if (trou + 3 < format.Length) cible.Inlines.Add(autour(format[(trou + 3)..]));
    }

    private static T Gele<T>(T objet) where T : Freezable { objet.Freeze(); return objet; }

    /// <summary>
    /// The server's waiting seconds minus the time elapsed since the read. A value at or below zero
    /// means ready. For example, 120 s read 30 s ago gives 90.
    /// </summary>
    private double Reste(VoteListing annuaire)
        => annuaire.AttenteSecondes - (DateTime.UtcNow - _etatRecuLe).TotalSeconds;

    /// Les tuiles, prêtes d'abord puis par attente croissante : une tuile existante n'est
    /// que repeinte, le carrousel ne se reconstruit que si l'ordre change.
    private void PoserTuiles(VoteState vote)
    {
        // Ready first, then by shortest wait, with ties kept in server order. A tile whose vote
        // window is open counts as ready.
        var rangs = vote.Listings
            .Select((annuaire, rang) => (annuaire, rang, reste: Reste(annuaire)))
            .Select(e => (e.annuaire, e.rang, e.reste, prete: e.reste <= 0 || _voteEnCours.Contains(e.annuaire.Cle)))
            .OrderBy(e => e.prete ? 0 : 1).ThenBy(e => e.prete ? 0 : e.reste).ThenBy(e => e.rang)
            .ToList();
        // If a key appears twice, the first one in sorted order wins.
        rangs = rangs.DistinctBy(e => e.annuaire.Cle).ToList();
        var cles = rangs.Select(e => e.annuaire.Cle).ToHashSet();
        foreach (var cle in _tuiles.Keys.Where(c => !cles.Contains(c)).ToList())
            _tuiles.Remove(cle);

        var taillees = rangs.Select(e =>
            _tuiles.TryGetValue(e.annuaire.Cle, out var tuile) ? tuile
            : _tuiles[e.annuaire.Cle] = ConstruireTuile(e.annuaire.Cle)).ToList();
        // Tiles are compared by reference, so the panel's children are rebuilt only when the order
        // or the set of keys changes. Otherwise tiles are only repainted in place.
        if (!taillees.SequenceEqual(_ordre))
        {
            _ordre.Clear();
            _ordre.AddRange(taillees);
            Tuiles.Children.Clear();
            for (var i = 0; i < taillees.Count; i++)
            {
                // Only the last tile has no right gap, which keeps the width at n × 280 + (n − 1)
                // × 10 for the scroll step.
                taillees[i].Cadre.Margin = new Thickness(0, 0, i + 1 < taillees.Count ? EcartTuiles : 0, 0);
                Tuiles.Children.Add(taillees[i].Cadre);
            }
        }

        var operation = vote.MultiplicateurAffiche > 1;
        var prets = 0;
        for (var i = 0; i < rangs.Count; i++)
        {
            var tuile = taillees[i];
            PeindreTuile(tuile, rangs[i].annuaire, rangs[i].prete, rangs[i].reste, operation);
            // Actionnable excludes tiles whose vote is in progress, so these are the tiles that
            // can be clicked now.
            if (tuile.Actionnable) prets++;
        }
        FlotteTitre.Text = Loc.F(prets <= 1 ? "vote.annuaires.titre.un" : "vote.annuaires.titre", prets, rangs.Count);
        PoserVotesPrets(prets);
        SynchroniserHorloge(rangs.Any(e => !e.prete));
        MajCarrousel();
    }

    private void PeindreTuile(TuileVote tuile, VoteListing annuaire, bool prete, double reste, bool operation)
    {
        tuile.Annuaire = annuaire;
        tuile.Prete = prete;
        tuile.Nom.Text = annuaire.Nom.Trim();
        tuile.IconeNavigateur.Visibility = annuaire.NavigateurSysteme ? Visibility.Visible : Visibility.Collapsed;
        tuile.Cadre.ToolTip = annuaire.NavigateurSysteme ? Loc.T("vote.tuile.navigateur") : null;
        if (prete)
        {
            // The ready brushes are fixed and frozen. The waiting look uses resource references
            // that follow the theme.
            tuile.Cadre.Background = FondTuilePrete;
            tuile.Cadre.BorderBrush = BordTuilePrete;
        }
        else
        {
            tuile.Cadre.SetResourceReference(Border.BackgroundProperty, "BgSubtle");
            tuile.Cadre.SetResourceReference(Border.BorderBrushProperty, "Stroke");
        }
        tuile.LignePrete.Visibility = prete ? Visibility.Visible : Visibility.Collapsed;
        tuile.Bouton.Visibility = prete ? Visibility.Visible : Visibility.Collapsed;
        tuile.LigneAttente.Visibility = prete ? Visibility.Collapsed : Visibility.Visible;
        tuile.Horloge.Visibility = prete ? Visibility.Collapsed : Visibility.Visible;
        tuile.Gain.Text = Loc.F("vote.tuile.gain", annuaire.Ogrines.ToString("N0"));
        // La couleur du bonus pendant une opération, comme la pastille de la flotte.
        tuile.Gain.SetResourceReference(TextBlock.ForegroundProperty, operation ? "Bonus" : "TextStrong");
        tuile.LigneAttente.Text = Loc.F("vote.tuile.attente", annuaire.Ogrines.ToString("N0"));
        tuile.HorlogeSous.Text = Loc.T("vote.tuile.revoter");
        tuile.HorlogeTexte.Text = TexteHorloge(reste);
        // Le bouton résiste aussi à la seconde d'entre-deux : sans ce garde, un nouveau
        // clic relancerait un décompte déjà démarré.
        var encours = _voteEnCours.Contains(annuaire.Cle);
        tuile.Actionnable = prete && !encours;
        tuile.Bouton.Content = Loc.T(encours ? "vote.encours" : "vote.voter");
        // The button also stays disabled while the opening of its site is still in flight.
        tuile.Bouton.IsEnabled = tuile.Actionnable && !_ouvertures.Contains(annuaire.Cle);
    }

    /// Le compte à rebours d'une tuile : m:ss, ou h:mm:ss au-delà d'une heure.
    private static string TexteHorloge(double reste)
    {
        // Rounded up and never negative. For example, 3725.2 s gives 3726 s, shown as 1:02:06, and
        // 65 s gives 1:05.
        var s = Math.Max(0, (int)Math.Ceiling(reste));
        var h = s / 3600;
        var m = s % 3600 / 60;
        return h > 0 ? $"{h}:{m:00}:{s % 60:00}" : $"{m}:{s % 60:00}";
    }

    /// Une tuile neuve : son contenu vit ensuite en place, le carrousel n'est redessiné
    /// que lorsque la liste des identifiants, elle, change.
    private TuileVote ConstruireTuile(string cle)
    {
        var nom = new TextBlock
        {
            FontSize = 13.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center
        };
        nom.SetResourceReference(TextBlock.FontFamilyProperty, "FontDisplay");
        nom.SetResourceReference(TextBlock.ForegroundProperty, "TextStrong");
        var icone = new TextBlock
        {
            Text = "\uE8A7", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 10,
            Margin = new Thickness(6, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };
        icone.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
        var entete = new Grid { HorizontalAlignment = HorizontalAlignment.Left };
        entete.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        entete.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        entete.Children.Add(nom);
        Grid.SetColumn(icone, 1);
        entete.Children.Add(icone);

        var halo = new Ellipse { Width = 13, Height = 13, Fill = HaloVert };
        var coeur = new Ellipse { Width = 7, Height = 7 };
        coeur.SetResourceReference(Shape.FillProperty, "Success");
        var voyant = new Grid
        {
            Width = 13, Height = 13, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center
        };
        voyant.Children.Add(halo);
        voyant.Children.Add(coeur);
        var gain = new TextBlock
        {
            FontSize = 13.5, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center, Typography = { NumeralAlignment = FontNumeralAlignment.Tabular }
        };
        gain.SetResourceReference(TextBlock.FontFamilyProperty, "FontDisplay");
        // Le voyant devant le gain : la ligne d'une tuile prête.
        var lignePrete = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        lignePrete.Children.Add(voyant);
        lignePrete.Children.Add(gain);
        var attente = new TextBlock
        {
            FontSize = 12.0, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Typography = { NumeralAlignment = FontNumeralAlignment.Tabular }
        };
        attente.SetResourceReference(TextBlock.ForegroundProperty, "TextFaint");
        // Les deux lignes d'une tuile sont toujours choisies l'une contre l'autre : dans la
        // même place, l'alignement qui s'y pose suffit.
        var lignesEtat = new Grid { Height = 18, Margin = new Thickness(0, 5, 0, 0) };
        lignesEtat.Children.Add(lignePrete);
        lignesEtat.Children.Add(attente);
        var colonneTexte = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        colonneTexte.Children.Add(entete);
        colonneTexte.Children.Add(lignesEtat);

        // The key travels in `Tag` to `Vote_Click`.
        var bouton = new Button { Tag = cle, Visibility = Visibility.Collapsed };
        bouton.SetResourceReference(FrameworkElement.StyleProperty, "BoutonTuile");
        bouton.Click += Vote_Click;
        var horlogeTexte = new TextBlock
        {
            FontSize = 17, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Right,
            TextWrapping = TextWrapping.Wrap, Typography = { NumeralAlignment = FontNumeralAlignment.Tabular }
        };
        horlogeTexte.SetResourceReference(TextBlock.FontFamilyProperty, "FontDisplay");
        horlogeTexte.SetResourceReference(TextBlock.ForegroundProperty, "TextStrong");
        var horlogeSous = new TextBlock { FontSize = 11.0, HorizontalAlignment = HorizontalAlignment.Right, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
        horlogeSous.SetResourceReference(TextBlock.ForegroundProperty, "TextFaint");
        var horloge = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        horloge.Children.Add(horlogeTexte);
        horloge.Children.Add(horlogeSous);
        var blocBouton = new Grid { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        blocBouton.Children.Add(bouton);
        blocBouton.Children.Add(horloge);

        var ligne = new Grid();
        ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ligne.Children.Add(colonneTexte);
        Grid.SetColumn(blocBouton, 1);
        ligne.Children.Add(blocBouton);

        var cadre = new Border
        {
            Width = LargeurTuile, Height = 76, CornerRadius = new CornerRadius(13),
            BorderThickness = new Thickness(1), Padding = new Thickness(16, 0, 12, 0),
            SnapsToDevicePixels = true, Child = ligne
        };
        ToolTipService.SetInitialShowDelay(cadre, 250);
        return new TuileVote
        {
            Cle = cle, Cadre = cadre, Nom = nom, IconeNavigateur = icone, LignePrete = lignePrete,
            Gain = gain, LigneAttente = attente, Bouton = bouton, Horloge = horloge,
            HorlogeTexte = horlogeTexte, HorlogeSous = horlogeSous
        };
    }

    /// Le chronomètre ne tourne que s'il reste des tuiles en attente : dès qu'aucun vote
    /// ne décompte, il s'éteint.
    private void SynchroniserHorloge(bool attente)
    {
        // The clock runs only while some tile is still counting down.
        if (attente && !_horloge.IsEnabled) _horloge.Start();
        else if (!attente) _horloge.Stop();
    }

    /// Chaque seconde : une attente finie redessine les tuiles, sinon seuls les comptes
    /// à rebours bougent, sans requête.
    private void Battre()
    {
        var vote = _etat?.Vote;
        if (vote is not { Disponible: true } || vote.Listings.Count == 0)
        {
            _horloge.Stop();
            return;
        }
        // A countdown reaching zero needs a full pass so the tile moves into the ready group.
        // Otherwise only the clock texts change.
        if (_ordre.Any(t => !t.Prete && Reste(t.Annuaire) <= 0))
        {
            RenderVote(vote);
            return;
        }
        foreach (var tuile in _ordre) if (!tuile.Prete) tuile.HorlogeTexte.Text = TexteHorloge(Reste(tuile.Annuaire));
    }

    private static bool AnimationsPermises => Animer.Autorise;
    /// <summary>
    /// Arrows move two tiles at a time, the wheel one.
    /// </summary>
    private void FlechePrecedente_Click(object sender, RoutedEventArgs e) => DefilerCarrousel(-2);
    private void FlecheSuivante_Click(object sender, RoutedEventArgs e) => DefilerCarrousel(2);

    /// Le carrousel défile d'un nombre de tuiles donné, la cible alignée sur une tuile.
    private void DefilerCarrousel(int tuiles)
    {
        const double tuile = LargeurTuile + EcartTuiles;
        // The target snaps to a tile boundary, then is clamped. For example, an offset of 300 with
        // a 290 step and +2 gives round(1.03 + 2) × 290 = 870.
        var cible = Math.Clamp(Math.Round(Carrousel.HorizontalOffset / tuile + tuiles) * tuile, 0, Carrousel.ScrollableWidth);
        if (!AnimationsPermises) { Carrousel.ScrollToHorizontalOffset(cible); return; }
        // The animation goes through `DefilementProperty`, whose callback scrolls the viewer on
        // every frame.
        BeginAnimation(DefilementProperty,
            new DoubleAnimation(Carrousel.HorizontalOffset, cible, TimeSpan.FromMilliseconds(380))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    private void Carrousel_ScrollChanged(object sender, ScrollChangedEventArgs e) => MajCarrousel();

    /// Les flèches n'apparaissent que s'il y a de quoi défiler, se grisent aux bouts, et
    /// des fondus disent les tuiles coupées.
    private void MajCarrousel()
    {
        // The 2-pixel tolerance keeps rounding from showing arrows or fades when there is nothing
        // to scroll.
        var defile = Carrousel.ExtentWidth > Carrousel.ViewportWidth + 2;
        var debut = Carrousel.HorizontalOffset <= 2;
        var fin = Carrousel.HorizontalOffset >= Carrousel.ScrollableWidth - 2;
        FlechePrecedente.Visibility = defile ? Visibility.Visible : Visibility.Collapsed;
        FlecheSuivante.Visibility = defile ? Visibility.Visible : Visibility.Collapsed;
        FlechePrecedente.IsEnabled = !debut;
        FlecheSuivante.IsEnabled = !fin;
        FonduGauche.Visibility = defile && !debut ? Visibility.Visible : Visibility.Collapsed;
        FonduDroite.Visibility = defile && !fin ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Carrousel_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // The wheel is always consumed here, even when nothing scrolls.
        e.Handled = true;
        if (Carrousel.ExtentWidth > Carrousel.ViewportWidth + 2)
            DefilerCarrousel(e.Delta < 0 ? 1 : -1);
    }

    /// L'ouverture d'un site amorce le décompte, montre la page, puis interroge le
    /// vote jusqu'au crédit ou à l'abandon.
    private async void Vote_Click(object sender, RoutedEventArgs e)
    {
        // In preview, the mockup state itself is changed: `Compte` goes up by one on each click.
        if (App.IsPreview)
        {
            // En aperçu, le vote est simulé sur l'état de maquette : le succès et le
            // compte suivant s'affichent sans serveur ni fenêtre.
            if (sender is Button { Tag: string cleMaquette }
                && _etat?.Vote?.Listings.FirstOrDefault(x => x.Cle == cleMaquette) is { } site)
                MontrerSucces(site.Ogrines);
            if (_etat?.Vote?.Paliers is { } paliers)
            {
                var avant = paliers.Compte;
                paliers.Compte += 1;
                Render();
                AnnoncerVotes(avant);
            }
            return;
        }
        if (_earn == null) return;
        if (sender is not Button { Tag: string cle } bouton) return;
        // `_ouvertures.Add` returns false while an opening for this key is already in flight, so a
        // double click starts only one countdown.
        if (_voteEnCours.Contains(cle) || !_ouvertures.Add(cle)) return;
        bouton.IsEnabled = false;
        try
        {
            var url = await _earn.StartVoteAsync(cle);
            // Content is changed here, but `finally` re-enables the button from the tile state.
            // The label lasts until the next repaint.
            if (string.IsNullOrWhiteSpace(url))
            {
                // Le serveur refuse l'ouverture : aucune page, l'état n'a pas bougé.
                bouton.Content = Loc.T("ogrines.indisponible");
                MontrerStatut(Loc.T("vote.indispo"));
                return;
            }
            var site = _etat?.Vote?.Listings.FirstOrDefault(x => x.Cle == cle);
            if (site?.NavigateurSysteme == true)
                VoterViaNavigateur(cle, url, "vote.tiers"); 
            else await OuvrirFenetreVoteAsync(cle, url);
        }
        catch (Exception ex)
        {
            // L'ouverture a échoué : dit au joueur comme au journal.
            Log.Warn($"Vote ({cle}) : ouverture impossible — {ex.Message}");
            MontrerStatut(Loc.T("vote.echec"));
        }
        finally
        {
            _ouvertures.Remove(cle);
            // The tile may have been rebuilt during the await. Only the same button is restored,
            // and to its tile's Actionnable state.
            if (_tuiles.TryGetValue(cle, out var tuile) && ReferenceEquals(tuile.Bouton, bouton))
                bouton.IsEnabled = tuile.Actionnable;
        }
    }

    /// Le site s'ouvre dans le navigateur du joueur ; la vérification dure alors plus
    /// longtemps, faute de fenêtre à surveiller.
    private void VoterViaNavigateur(string cle, string url, string cleTexte)
    {
        MasquerSucces();
        FermerFenetreVote();
        OuvrirUrl(url);
        // With no window to watch, checks go on for 10 minutes from now.
        DemarrerVerification(cle).Echeance = DateTime.UtcNow + SuiteNavigateur;
        MontrerStatut(Loc.T(cleTexte), cle);
    }

    private async Task OuvrirFenetreVoteAsync(string cle, string url)
    {
        MasquerSucces();
        MasquerStatut();
        FermerFenetreVote();
        var fenetre = new VoteWindow(url) { Owner = Window.GetWindow(this) };
        fenetre.Show();
        // If the window cannot be prepared, the vote falls back to the system browser with its own
        // message.
        if (!await fenetre.PreparerAsync())
        {
            try { fenetre.Close(); } catch { }
            VoterViaNavigateur(cle, url, "vote.navigateur");
            return;
        }
        _voteWindow = fenetre;
        // The key counts as being voted only once the window is ready. From then on its tile reads
        // "in progress" and cannot be clicked again.
        _voteEnCours.Add(cle);
        RafraichirVote();
        var verification = DemarrerVerification(cle);
        verification.Fenetre = fenetre;
        // Closing the window leaves 2 more minutes of checks from the close, because the credit
        // can arrive after the page is gone.
        fenetre.Closed += (_, _) =>
        {
            if (ReferenceEquals(_voteWindow, fenetre)) _voteWindow = null;
            verification.Fenetre = null;
            if (_voteEnCours.Remove(cle)) RafraichirVote();
            // Une vérification déjà remplacée ou terminée ne reprend pas la main ici.
            if (!EstEnCours(cle, verification)) return;
            verification.Echeance = DateTime.UtcNow + SuiteApresFermeture;
            MontrerStatut(Loc.T("vote.verification"), cle);
        };
    }

    /// Relancer le même vote annule la vérification précédente.
    private Verification DemarrerVerification(string cle)
    {
        // The previous loop is cancelled and dropped. `EstEnCours` then fails for it, so it can no
        // longer end or clear anything belonging to the new one.
        if (_verifications.Remove(cle, out var precedente)) precedente.Annulation.Cancel();
        var verification = new Verification();
        _verifications[cle] = verification;
        // This is started without awaiting it. The loop ends by itself on a verdict, a deadline or
        // cancellation.
        _ = VerifierVoteAsync(cle, verification);
        return verification;
    }

    private bool EstEnCours(string cle, Verification verification)
        => _verifications.TryGetValue(cle, out var tenu) && ReferenceEquals(tenu, verification);

    private void TerminerVerification(string cle, Verification verification)
    {
        if (!EstEnCours(cle, verification)) return;
        _verifications.Remove(cle);
        if (_statutDe == cle) MasquerStatut();
    }

    private async Task VerifierVoteAsync(string cle, Verification verification)
    {
        var ct = verification.Annulation.Token;
        VoteClaimResult? refus = null;
        try
        {
            while (true)
            {
                // The delay comes before each claim, so the first check runs 5 s after the start.
                // Checks run every 5 s for the first 3 minutes, then every 15 s.
                await Task.Delay(DateTime.UtcNow - verification.Debut < DureeCadenceRapide
                    ? CadenceRapide : CadenceLente, ct);
                if (_earn == null) return;
                var validation = await _earn.ClaimVoteAsync(cle, ct);
                // A verification cancelled during the call never acts on its late answer.
                ct.ThrowIfCancellationRequested();
                if (validation?.Resultat == "Credite")
                {
                    // The verification is ended before crediting, so its waiting status line is
                    // cleared and a later state no longer counts this key as under verification.
                    TerminerVerification(cle, verification);
                    await CrediterAsync(validation.Ogrines);
                    FermerFenetreDe(verification);
                    return;
                }
                var definitif = validation?.Resultat is "Invalide" or "DejaCredite" or "TropTot";
                if (definitif)
                {
                    // Le verdict est définitif : la vérification s'arrête ici.
                    TerminerVerification(cle, verification);
                    var statut = (refus = validation!).Resultat switch
                    {
                        "DejaCredite" => Loc.T("vote.statut.dejacredite"),
                        "TropTot" => Loc.T("vote.statut.troptot"),
                        _ => Loc.T("vote.statut.invalide"),
                    };
                    MontrerStatut(statut);
                    FermerFenetreDe(verification);
                    // Too early means the server's waiting time differs from the one shown.
                    // Re-reading the state resets the tile countdowns.
                    if (refus.Resultat == "TropTot")
                    {
                        AccepterEtat(await _earn.LireEtatAsync());
                    }
                    return;
                }
                var maintenant = DateTime.UtcNow;
                // A deadline exists only once the window has closed or the site went to the
                // browser. An open window relies on `DureeMax` alone.
                if (verification.Echeance is { } tenue && maintenant >= tenue)
                {
                    TerminerVerification(cle, verification);
                    return;
                }
                // Une fenêtre restée sans suite, ou un verdict qui ne tombe jamais, ne
                // bat pas indéfiniment.
                if (maintenant - verification.Debut >= DureeMax)
                {
                    var encoreVu = verification.Fenetre is not null;
                    TerminerVerification(cle, verification);
                    FermerFenetreDe(verification);
                    if (encoreVu) MontrerStatut(Loc.T("vote.statut.invalide"));
                    return;
                }
                refus = null;
            }
        }
        catch (OperationCanceledException) { }
    }

    /// Les Ogrines créditées : le succès s'affiche, puis l'état relu met les paliers à
    /// jour et annonce les votes gagnés.
    private async Task CrediterAsync(int ogrines)
    {
        OgrinesCreditees?.Invoke(this, EventArgs.Empty);
        MontrerSucces(ogrines);
        MasquerStatut();
        if (_earn != null)
        {
            // The count is taken before the read so the gain can be measured against the new
            // state.
            var avant = _etat?.Vote?.Paliers?.Compte;
            var lecture = await _earn.LireEtatAsync();
            AccepterEtat(lecture);
            AnnoncerVotes(avant);
        }
    }

    /// Les votes gagnés depuis le compte précédent s'annoncent sur la piste.
    private void AnnoncerVotes(decimal? avant)
    {
        // For example, a count going from 12 to 13 announces a gain of 1. Without a previous count
        // or a valid track, nothing is announced.
        if (avant is { } depart
            && _etat?.Vote?.Paliers is { Valide: true } maintenant
            && maintenant.Compte > depart)
            PisteVotes.AnnoncerGain((int)Math.Round(maintenant.Compte - depart));
    }

    /// Le sceau doré de confirmation : s'épanouit sur le panneau plutôt qu'une ligne
    /// de statut qui disparaît.
    private void MontrerSucces(int ogrines)
    {
        TimeSpan Ms(double ms) => TimeSpan.FromMilliseconds(ms);

        VoteSuccessText.Text = Loc.F("vote.valide", ogrines.ToString("N0"));
        VoteSuccess.Visibility = Visibility.Visible;
        _succesMinuteur.Stop();
        // Removing the handler before adding it keeps exactly one subscription, however often the
        // success is shown.
        _succesMinuteur.Tick -= SuccesEcoule;
        _succesMinuteur.Tick += SuccesEcoule;
        _succesMinuteur.Start();

        // The running animation is cleared first, because an animated value takes precedence over
        // a plain Opacity assignment.
        if (!AnimationsPermises) { VoteSuccess.BeginAnimation(OpacityProperty, null); VoteSuccess.Opacity = 1; return; }
        // Silhouette : apparition rapide, palier plein, puis retrait.
        VoteSuccess.BeginAnimation(OpacityProperty,
            new DoubleAnimationUsingKeyFrames
            {
                Duration = DureeSucces,
                KeyFrames =
                {
                    new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(Ms(0))),
                    new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(Ms(220)),
                        new CubicEase { EasingMode = EasingMode.EaseOut }),
                    new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(DureeSucces - Ms(300))),
                    new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(DureeSucces),
                        new QuadraticEase { EasingMode = EasingMode.EaseIn })
                }
            });
        VoteSuccessY.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(-8, 0, Ms(260)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    /// Le sceau minuté s'efface à son tour.
    private void SuccesEcoule(object? sender, EventArgs e) => MasquerSucces();

    private void MasquerSucces()
    {
        _succesMinuteur.Stop();
        // The animation is released before setting Opacity, for the same reason as in
        // `MontrerSucces`.
        VoteSuccess.BeginAnimation(OpacityProperty, null);
        VoteSuccess.Opacity = 0;
        VoteSuccess.Visibility = Visibility.Collapsed;
    }

    /// Une ligne de statut ; attenteDe nomme le vote dont la vérification l'efface en
    /// se terminant.
    private void MontrerStatut(string texte, string? attenteDe = null)
    {
        VoteStatus.Text = texte;
        VoteStatus.ToolTip = texte;
        _statutDe = attenteDe;
    }

    private void MasquerStatut()
    {
        VoteStatus.Text = string.Empty;
        VoteStatus.ToolTip = null;
        _statutDe = null;
    }

    private static void FermerFenetreDe(Verification verification)
    {
        try { verification.Fenetre?.Close(); }
        catch { }
    }

    public void FermerFenetreVote()
    {
        var fenetre = _voteWindow;
        // `_voteWindow` is cleared before Close, so the window's Closed handler finds it already
        // gone.
        _voteWindow = null;
        if (fenetre != null) { try { fenetre.Close(); } catch { } }
    }

    public void ArreterVotes()
    {
        // `_voteEnCours` is not cleared here. Closing the window removes its key through the
        // Closed handler.
        foreach (var verification in _verifications.Values)
            verification.Annulation.Cancel();
        _verifications.Clear();
        FermerFenetreVote();
        MasquerStatut();
        MasquerSucces();
    }

    private static void OuvrirUrl(string url)
    {
        try
        {
            // UseShellExecute lets the shell open the URL in the default browser.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warn("Ouverture impossible : " + ex.Message);
        }
    }

    /// Une tuile du carrousel : ses éléments, l'annuaire qu'elle montre et son état.
    private sealed class TuileVote
    {
        public required string Cle { get; init; }
        public required Border Cadre { get; init; }
        public required TextBlock Nom { get; init; }
        public required TextBlock IconeNavigateur { get; init; }
        public required StackPanel LignePrete { get; init; }
        public required TextBlock Gain { get; init; }
        public required TextBlock LigneAttente { get; init; }
        public required Button Bouton { get; init; }
        public required StackPanel Horloge { get; init; }
        public required TextBlock HorlogeTexte { get; init; }
        public required TextBlock HorlogeSous { get; init; }
        /// <summary>
        /// This is an empty listing until the first paint gives the real one.
        /// </summary>
        public VoteListing Annuaire { get; set; } = new();
        public bool Prete { get; set; }
        public bool Actionnable { get; set; }
    }

    /// Une vérification en cours : son début, sa fenêtre, son échéance et son annulation.
    private sealed class Verification
    {
        /// <summary>
        /// `Debut` is fixed at creation and drives both the cadence and the 20-minute limit.
        /// </summary>
        public readonly DateTime Debut = DateTime.UtcNow;
        public readonly CancellationTokenSource Annulation = new();
        public VoteWindow? Fenetre;
        public DateTime? Echeance;
    }
}
