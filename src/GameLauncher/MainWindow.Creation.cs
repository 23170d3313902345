using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using GameLauncher.Core;
using GameLauncher.Ui;
using Microsoft.Win32;

namespace GameLauncher;

public partial class MainWindow : Window
{
    private readonly BoutiquePanel _boutiquePanel = new();
    private readonly ConfirmationAchat _confirmation = new();
    private readonly ConfirmationPack _confirmationPack = new();
    private DateTime _boutiqueLe = DateTime.MinValue;
    private long _soldeMaquette = 12_480;
    private readonly System.Windows.Threading.DispatcherTimer _presenceBoutique = new() { Interval = TimeSpan.FromSeconds(60) };

    // Pour ne pas secouer l'utilisateur pour rien sur un retour sans incident.
    private string _statutTitre = "";
    private string _statutDetail = "";
    private long _octetsReleves = -1;

    private readonly StreamsPanel _streamsPanel = new();
    private readonly System.Windows.Threading.DispatcherTimer _streamsTimer = new()
    {
        Interval = TimeSpan.FromSeconds(90),
    };
    private readonly EncyclopediePanel _encyclopediePanel = new();
    private readonly MoissonPanel _moissonPanel = new();

    private readonly RankingService _rankings;
    private readonly SoundProxy _sound = new();
    private readonly DispatcherTimer _backgroundCheck = new();
    private readonly DispatcherTimer _soldeTimer = new();
    private readonly DispatcherTimer _populationTimer = new();
    private DateTime _lastCheckUtc = DateTime.MinValue;
    private readonly VotePanel _votePanel = new();
    private readonly ParrainagePanel _parrainagePanel = new();
    private readonly StreamerPanel _streamerPanel = new();
    private readonly EspaceStreamerOnglets _espaceOnglets = new();
    private DateTime _votesLe = DateTime.MinValue;
    private DateTime _parrainageLe = DateTime.MinValue;
    private DateTime _cadeauxLe = DateTime.MinValue;
    private readonly SignInPanel _signInPanel = new();
    private readonly LanguagePanel _languePanel = new();
    private readonly ComptePanel _comptePanel = new();
    private IReadOnlyList<RankingServerInfo> _serveurs = Array.Empty<RankingServerInfo>();
    private readonly RankingsPanel _rankingsPanel = new();
    private readonly TaskCompletionSource _sessionTranchee =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private readonly Dictionary<System.Windows.Controls.Primitives.Popup, DateTime> _menuFermeA = new();
    private readonly List<System.Windows.Controls.Primitives.Popup> _menuSuivi = new();

    public MainWindow()
    {
        InitializeComponent();
        PoserLaMarque();
        // The change can be raised from any thread, so the repaint is queued on the dispatcher and
        // the window is only touched on the UI thread.
        Marque.Changee += _ => Dispatcher.BeginInvoke(PoserLaMarque);
        // This runs after InitializeComponent so that it clamps the Width and Height already set
        // by the markup.
        AjusterLaTailleAuBureau();

        // Everything below reads _config, so the settings are loaded before any service or panel
        // is built.
        _config = LauncherConfig.Load();

        // Un site de test choisi au lancement remplace l'adresse du site et celle des classements.
        if (App.TestSiteUrl is { } siteChoisi)
        {
            _config.WebsiteUrl = siteChoisi;
            // The rankings address is rebuilt from the test site, so both addresses always point
            // at the same host.
            _config.RankingsUrl = siteChoisi + "/api/launcher/rankings";
        }

        // Demande du site (formulaire du coin) : on garde la trace du démarrage, le temps de comprendre un souci chez quelqu'un.
        Log.Diagnostic = _config.DiagnosticLog;
        if (_config.DiagnosticLog)
        {
            Log.Diag($"=== Ouverture launcher — Root={Paths.Root} — app={AppDir()} ===");
            Log.DiagFiles("ouverture launcher", AppDir());
        }
        // One cookie jar is shared by the main client and the IPv4 client of the shield service,
        // so both carry the same session cookies.
        _cookies = new CookieContainer();
        _reprise = new RepriseDeSession(ConnexionRapide.Creer(_cookies));
        // The five-minute timeout covers the game file downloads that go through this client.
        _http = new HttpClient(_reprise) { Timeout = TimeSpan.FromMinutes(5) };
        _game = new LanceurDuJeu(_config);

        // Un test ponctuel (--testser) peut nous mettre sur le client TS du site, sans toucher au réglage du launcher.
        _config.ClientTsActif = App.ForcerClientTs;
        _interrupteurTs = App.ForcerClientTs;
        // These read _session only when they are called. _session is assigned further down, so
        // they must not be invoked before then.
        _config.JetonClientTs = () => _session.Current?.ClientTs?.Jeton;
        _config.JetonQuic = () => _session.Current?.ClientTs?.Quic;
        _config.PublicationTsDuBanc = App.PublicationTs;
        _updates = new UpdateService(_config, _http);
        _manifests = new ManifestService(_config, _http);
        _selfUpdate = new SelfUpdateService(_http);
        // Le nouveau launcher doit venir prendre la place d'un binaire encore en cours d'installation :
        // on lâche la zone de notification avant de le démarrer, sinon son passage en pro risque de refuser.
        _selfUpdate.AvantDeLaisserLaPlace += (_, relance) => LaisserLaPlace(relance);
        _rankings = new RankingService(_config, _http);
        _support = new SupportService(_config, _http);
        _supportPanel = new SupportPanel(_support);
        // Quand l'adhérence apparaît ou disparaît (rafraîchissement discret, liaison qui aboutit...), la pastille suit.
        _supportPanel.PastilleChangee += (_, _) => RafraichirLaPastilleDAide();
        _supportPanel.LiaisonDiscordDemandee += (_, _) => OuvrirMonCompte();
        PageAide.Children.Add(_supportPanel);
        _amis = new AmisService(_config, _http);
        _voletAmis = new VoletAmis();
        _voletAmis.FermetureDemandee += (_, _) => AfficherLeVoletDesAmis(false);
        _voletAmis.NonLusChanges += (_, nombre) => PoserLaPastilleDesAmis(nombre);
        _voletAmis.MessageRecu += (_, message) => AnnoncerUnMessage(message);
        HoteAmis.Content = _voletAmis;
        _population = new PopulationService(_config, _http);
        _streams = new StreamsService(_config, _http);
        _almanax = new AlmanaxService(_config, _http);
        _portails = new PortailsService(_config, _http);
        _moisson = new MoissonService(_config, _http);
        _session = new LauncherSession(_config, _http);
        // La connexion fraîche passe par le MÊME chemin que tout le reste : plus de doublon de code pour le jeton TeleServer.
        _reprise.Reprendre = _session.ReprendreApresPerteAsync;

        // Connecte reads the session on each call rather than capturing its state now.
        _sortiesDuJeu = new SortiesDuJeu(_config, _http) { Connecte = () => _session.IsSignedIn };
        _earnService = new EarnService(_config, _http);
        // This is a separate client restricted to IPv4, with an 8 s timeout. It still shares the
        // session cookies.
        _bouclierService = new BouclierService(_config, _http,
            new HttpClient(ConnexionRapide.CreerIPv4(_cookies)) { Timeout = TimeSpan.FromSeconds(8) });
        _encyclopedieService = new EncyclopedieService(_config, _http);
        _grimoireService = new GrimoireService(_config, _http);
        _marcheService = new MarcheService(_config, _http);
        // These are only starting values. The launcher manifest can replace both, which is why the
        // panels receive () => _websiteUrl and read the current value.
        _discordUrl = _config.DiscordUrl;
        _websiteUrl = _config.WebsiteUrl;
        PoserLeLienDiscord();
        Actualites.OuvrirLien = OpenUrl;
        _votePanel.Configurer(_config, _earnService);
        _votePanel.CloseRequested += (_, _) => ActiverOnglet(Onglet.Accueil);
        _votePanel.VoteActionnableChange += (_, _) => RefreshEarnNudge();
        _votePanel.BonusChange += (_, _) => RefreshEarnNudge();
        _votePanel.OgrinesCreditees += async (_, _) => await RafraichirSoldeAsync();
        _votePanel.VotesDevenusDisponibles += (_, votes) => NotifierVotesDisponibles(votes);
        PageVote.Children.Add(_votePanel);
        // Only a launcher started as the update relay, outside preview, picks up the votes already
        // announced by the one it replaced.
        if (App.EstRelaisDeMiseAJour && !App.IsPreview)
            _votePanel.ReprendreLaMemoireAuPremierEtat(() => MemoireDesVotes.Reprendre(Paths.VotesAnnonces, DateTime.UtcNow));

        // Le toast de fin de vote : on le coupe dès qu'on reprend le launcher en main.
        Activated += (_, _) => _voteToast?.Fermer();
        _parrainagePanel.Configurer(_earnService, () => _websiteUrl);
        _parrainagePanel.CloseRequested += (_, _) => ActiverOnglet(Onglet.Accueil);
        PageParrainage.Children.Add(_parrainagePanel);
        // En mode streamer, le panneau de la chaîne rejoint l'espace par onglets, caché tant qu'il ne sert pas.
        _streamerPanel.Configurer(_earnService, () => _websiteUrl);
        // The thumbnail lambdas dereference _boutique only when they run, so it must be set before
        // any of them is used.
        _espaceOnglets.Accueillir(_streamerPanel, new EcranStreamService(_config, _http),
            _earnService, () => _espaceStreamer ?? _espaceSimule, () => _ = ChargerLeParrainageAsync(),
            new CompteursStreamService(_config, _http), (chemin, ct) => _boutique!.VignetteAsync(chemin, ct),
            () => _websiteUrl);
        // The tab space stays hidden until a streamer space is applied.
        _espaceOnglets.Visibility = Visibility.Collapsed;
        PageParrainage.Children.Add(_espaceOnglets);
        // In preview, images come from ImageDeMaquette instead of the shop cache, so no request is
        // made.
        _encyclopediePanel.Configurer(_encyclopedieService, _config,
            (chemin, ct) => App.IsPreview ? Task.FromResult<ImageSource?>(ImageDeMaquette(chemin)) : _boutique!.VignetteAsync(chemin, ct),
            chemin => App.IsPreview ? ImageDeMaquette(chemin) : _boutique!.VignetteDuCache(chemin), _grimoireService, _marcheService, new WikiService(_config, _http));
        PageEncyclopedie.Children.Add(_encyclopediePanel);
        // Les portails du pied d'accueil suivent le serveur choisi.
        PortailsAccueil.Configurer(_portails, () => _serveurActif > 0 ? _serveurActif : null,
            (chemin, ct) => App.IsPreview ? Task.FromResult<ImageSource?>(ImageDeMaquette(chemin)) : _boutique!.VignetteAsync(chemin, ct),
            chemin => App.IsPreview ? ImageDeMaquette(chemin) : _boutique!.VignetteDuCache(chemin));
        _streamsPanel.Configurer(_streams, _earnService, OpenUrl, () => _websiteUrl);
        CodeCadeau.Configurer(_earnService, () => _serveurActif > 0 ? _serveurActif : null,
            (chemin, ct) => App.IsPreview ? Task.FromResult<ImageSource?>(ImageDeMaquette(chemin)) : _boutique!.VignetteAsync(chemin, ct));
        _streamsPanel.DirectsLus += PoserLesDirects;
        PageStreams.Children.Add(_streamsPanel);
        // Les directs se rafraîchissent tout seuls pendant qu'on regarde la page.
        _streamsTimer.Tick += async (_, _) => await RelireLesDirectsAsync();
        _streamsTimer.Start();
        IsVisibleChanged += (_, e) => { if (e.NewValue is true) _ = RelireLesDirectsAsync(); };
        _moissonPanel.Configurer(_moisson, () => _serveurActif > 0 ? _serveurActif : null,
            (chemin, ct) => App.IsPreview ? Task.FromResult<ImageSource?>(ImageDeMaquette(chemin)) : _boutique!.VignetteAsync(chemin, ct),
            chemin => App.IsPreview ? ImageDeMaquette(chemin) : _boutique!.VignetteDuCache(chemin));
        PageMoisson.Children.Add(_moissonPanel);
        Almanax.Configurer((chemin, ct) => App.IsPreview ? Task.FromResult<ImageSource?>(ImageDeMaquette(chemin)) : _boutique!.VignetteAsync(chemin, ct),
            chemin => App.IsPreview ? ImageDeMaquette(chemin) : _boutique!.VignetteDuCache(chemin));
        ConfigurerLaBoutique();
        // Invoke blocks the thread that raised the change until the account bar has been redrawn.
        // The refusal below is only queued.
        _session.Changed += (_, _) => Dispatcher.Invoke(() => { RefreshAccountBar(); PoserLaFlecheDuNouveauClient(); SuivreLaSession(); });
        _session.SessionRefusee += (_, _) => Dispatcher.InvokeAsync(FermerLaPorteApresRefus);
        _signInPanel.CloseRequested += (_, _) => EntrerDepuisLaPorte();
        // TrimEnd keeps the joined address free of a double slash when the site URL ends with '/'.
        _signInPanel.SiteDemande += (_, _) => OpenUrl(_websiteUrl.TrimEnd('/') + "/compte/creer");
        _signInPanel.MotDePasseOublieDemande += (_, _) => OpenUrl(_websiteUrl.TrimEnd('/') + "/compte/mot-de-passe-oublie");
        _signInPanel.ConfigurerDiscord(_earnService, OpenUrl);
        SignInHost.Children.Add(_signInPanel);
        _comptePanel.Configurer(_session, _earnService, _bouclierService, OpenUrl);
        _comptePanel.FermetureDemandee += (_, _) => FermerMonCompte();
        _comptePanel.DiscordChange += (_, etat) =>
        {
            _discord = etat;
            // L'adhérence du feuillet suit la liaison : elle n'apparaît que quand elle sert à quelque chose.
            _supportPanel?.PoserLaLiaisonDiscord(etat?.Lie);
            AfficherLIconeDesCadeaux();
        };
        _comptePanel.BouclierChange += (_, etat) => PoserLAlerteBouclier(etat);
        CompteHost.Children.Add(_comptePanel);
        _rankingsPanel.SiteBaseUrl = _config.WebsiteUrl;
        _rankingsPanel.Atelier = Atelier;
        _rankingsPanel.DemanderLeBlason = emblem => _rankings.BlasonAsync(emblem);
        // La rubrique change de serveur elle-même, à la volée, quand il y en a plusieurs.
        _rankingsPanel.ServeurChoisi += (_, serverId) => _ = ChangerDeServeurAsync(serverId);
        PageClassements.Children.Add(_rankingsPanel);
        // Le panneau n'est peuplé qu'une fois visible. Si les données arrivent avant que la fenêtre
        // soit visible, on rejoue l'affichage à ce moment-là.
        IsVisibleChanged += (_, e) => { if (e.NewValue is true && _classementsEnAttente.Montrer) MontrerLesClassements(_classementsEnAttente.Classements); };
        // With no rankings address the tab is hidden, and nothing else here reaches the rankings
        // service.
        if (string.IsNullOrWhiteSpace(_config.RankingsUrl)) OngletClassements.Visibility = Visibility.Collapsed;

        _game.GameExited += OnGameExited;
        _game.GameRestarting += (_, _) => Dispatcher.Invoke(() =>
        {
            SetStatus(Loc.T("statut.relance"), Loc.T("statut.relance.sous"));
        });
        _game.GameClosed += (_, _) => Dispatcher.Invoke(OnGameClosed);
        // Math.Max floors the interval at one minute, so 0 or a negative value never gives a zero
        // interval. In that case the timer is also never started; see DemarrerLaSequence.
        _backgroundCheck.Interval = TimeSpan.FromMinutes(Math.Max(1, _config.BackgroundCheckMinutes));
        _backgroundCheck.Tick += OnBackgroundCheck;
        _soldeTimer.Interval = TimeSpan.FromSeconds(30);
        // The steps are awaited in order, so a slow one delays the rest. DispatcherTimer does not
        // wait for this handler, so a new tick can begin while the previous one is still awaiting.
        _soldeTimer.Tick += async (_, _) =>
        {
            await RafraichirSoldeAsync();
            await RafraichirVoteBadgeAsync();
            await RafraichirLesCadeauxAsync();
            // Les nouveautés de la boutique arrivent sans qu'on redémarre : la pastille "New"
            // apparaît toute seule quand on est resté assez longtemps ouvert.
            await RafraichirLaBoutiqueAsync();
            // L'adhérence de l'aide change hors connexion d'un launcher (l'admin rattrape un oubli, un marché
            // commence, le ticket s'efface) : un rattrapage discret évite de rouvrir le panneau pour voir.
            await _supportPanel.RafraichirDiscretementAsync();
            // Après le changement de jour, l'almanax annoncé est relu pour être celui d'aujourd'hui
            // (l'heure du serveur, pas celle du PC).
            if (_deverrouille && (_almanaxDuJour is null || _almanaxDuJour != HeureServeur.Aujourdhui))
                await RafraichirLAlmanaxAsync();
        };
        _soldeTimer.Start();
        // Every 15 s, plus once on becoming visible. The read itself returns early while the
        // window is hidden or minimized.
        _populationTimer.Interval = TimeSpan.FromSeconds(15);
        _populationTimer.Tick += async (_, _) => await RafraichirLaPopulationAsync();
        _populationTimer.Start();
        IsVisibleChanged += (_, e) => { if (e.NewValue is true) _ = RafraichirLaPopulationAsync(); };

        PreparerLaLangue();
        // Loaded is hooked last, once every service, panel and timer above exists.
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded peut se rejouer : le démarrage n'a droit qu'à un passage.
        if (_demarrageFait) return;
        // The flag is set before the preview branch, so preview counts as the one pass too.
        _demarrageFait = true;
        if (App.IsPreview)
        {
            // L'écran est dans son état de maquette avant toute chose : la police, la page ou la travée de lecture qu'un
            // aperçu va photographier est celle du déverrouillage, jamais l'état intermédiaire du démarrage normal.
            _demarrageSequenceFaite = true;
            ShowPreview();
            // The unlocked state is laid down first. The door and entry previews below are then
            // drawn over it.
            Deverrouiller(lancerLaSequence: false, garderLaPorte: false);
            MontrerLaBoutiqueEnMaquette();
            MontrerLePiedEnMaquette();
            if (App.PreviewRelance) MontrerLaRelance("1.0.116");
            if (App.PreviewPorte) Verrouiller(null);
            if (App.PreviewEntree || App.PreviewEntreeConnexion || App.PreviewChoixPseudo || App.PreviewRappelDiscord is not null)
                MontrerLEntreeEnMaquette();
            if (App.PreviewRankings) ActiverOnglet(Onglet.Classements);
            if (App.PreviewMoisson) ActiverOnglet(Onglet.Moisson);
            if (App.PreviewStreams)
            {
                ActiverOnglet(Onglet.Streams);
                if (App.PreviewLecteur) _ = _streamsPanel.MontrerLeLecteurEnMaquetteAsync(connecte: !App.PreviewLecteurNonRelie);
            }
            if (App.PreviewCodeCadeau)
            {
                CodeCadeau.Ouvrir();
                _ = CodeCadeau.MontrerEnMaquetteAsync();
            }
            if (App.PreviewStreamer)
            {
                _espaceStreamer = EspaceDeMaquette();
                _streamerPanel.Poser(_espaceStreamer);
                AppliquerLEspaceStreamer();
                ActiverOnglet(Onglet.Parrainage);
            }
            // In the ternary below the first true flag wins: MaChaine, then Regie, Alertes,
            // Compteurs, Ecrans. Ecran is used when only PreviewEcran is set.
            if (App.PreviewEcran || App.PreviewEcrans || App.PreviewRegie || App.PreviewAlertes || App.PreviewCompteurs || App.PreviewMaChaine)
            {
                // Ouvre l'espace par onglets sur l'onglet demandé : chaque module est sa propre page.
                _espaceStreamer = EspaceDeMaquette();
                _streamerPanel.Poser(_espaceStreamer);
                AppliquerLEspaceStreamer();
                ActiverOnglet(Onglet.Parrainage);
                _espaceOnglets.MontrerEnMaquette(
                    App.PreviewMaChaine ? EspaceStreamerOnglets.SousOnglet.MaChaine :
                    App.PreviewRegie    ? EspaceStreamerOnglets.SousOnglet.Regie :
                    App.PreviewAlertes  ? EspaceStreamerOnglets.SousOnglet.Alertes :
                    App.PreviewCompteurs ? EspaceStreamerOnglets.SousOnglet.Compteurs :
                    App.PreviewEcrans   ? EspaceStreamerOnglets.SousOnglet.Ecrans :
                    EspaceStreamerOnglets.SousOnglet.Ecran);
            }
            if (App.PreviewEncyclopedie)
            {
                ActiverOnglet(Onglet.Encyclopedie);
                // Filtres ouverts, ou bien l'atelier, ou bien le grimoire : la rubrique est aussi
                // rejouable à ces étapes sans compte relié.
                if (App.PreviewFiltres)
                    Dispatcher.BeginInvoke(_encyclopediePanel.OuvrirLesFiltresEnMaquette, System.Windows.Threading.DispatcherPriority.Loaded);
                if (App.PreviewAtelier)
                    Dispatcher.BeginInvoke(_encyclopediePanel.OuvrirLAtelierEnMaquette, System.Windows.Threading.DispatcherPriority.Loaded);
                if (App.PreviewGrimoire)
                    Dispatcher.BeginInvoke(_encyclopediePanel.OuvrirLeGrimoireEnMaquette, System.Windows.Threading.DispatcherPriority.Loaded);
                if (App.PreviewMarche)
                    Dispatcher.BeginInvoke(_encyclopediePanel.OuvrirLeMarcheEnMaquette, System.Windows.Threading.DispatcherPriority.Loaded);
                if (App.PreviewWiki)
                    Dispatcher.BeginInvoke(_encyclopediePanel.OuvrirLeWiki, System.Windows.Threading.DispatcherPriority.Loaded);
            }
            return;
        }
        // Choix de la langue d'abord : l'accueil d'installation et tous les messages du démarrage
        // doivent s'afficher dans la langue de l'utilisateur, pas en français imposé d'avance.
        if (LangueHost.Visibility == Visibility.Visible) return;
        DemarrerLaSequence();
    }

    /// <summary>
    /// Démarrage du jeu et du launcher une fois la langue choisie (premier passage, ou retour des
    /// réglages où la langue vient de changer). Ne se joue qu'une fois.
    /// </summary>
    private void DemarrerLaSequence()
    {
        if (_demarrageSequenceFaite) return;
        // The flag guards against both callers: the Loaded handler and the return from settings
        // after a language change.
        _demarrageSequenceFaite = true;

        if (!App.IsPreview) Task.Run(RetraitDuModule.Nettoyer); // trace d'"activation Anniversaire" (v1.6.8-1.6.10)
        // Vrai pseudo du personnage choisi : on le prend chez le site (un personnage peut ne pas garder son
        // nom in-game). Ensuite l'écran d'accueil écrit le nom de CE personnage, pas celui du compte.
        if (!App.IsPreview) IdentiteDuServeur.RafraichirAsync(_http, _config.WebsiteUrl);

        // The tray is created before the tooltip call below, which skips when _tray is still null.
        InstallerZoneDeNotification();
        AnnoncerLesReglagesDeSession();
        // Le navigateur de l'atelier se prépare en fond : la première apparence ne l'attend pas.
        if (!App.IsPreview) WebViewEnvironment.PrechaufferSansAttendre();
        // Le lancement avec Windows repose sur le même fichier qu'updater ; s'il a été caché ou
        // supprimé depuis, on refait foi pour que le réglage garde ce qu'on lit dessus.
        StartupShortcut.Appliquer(_config.StartWithWindows, demandeExplicite: false);
        _tray?.DefinirInfobulle(Marque.Actuelle.Nom);
        // La bulle du compte se règle tout de suite, avant le déverrouillage : l'horloge
        // locale sert de repère tant que l'heure du serveur n'est pas revenue de TeleServer.
        RefreshEarnNudge();

        // Un appareil déjà enregistré sur ce poste entre avec sa session gardée ; le banc de jeu
        // déverrouille directement ; sinon la porte de connexion s'affiche.
        if (LauncherSession.AppareilEnregistre) EntrerAvecLaSessionGardee();
        else if (App.BancJouer) Deverrouiller(lancerLaSequence: true, garderLaPorte: false);
        else Verrouiller(null);

        // A value of 0 or less leaves background checks off for the whole session.
        if (_config.BackgroundCheckMinutes > 0)
            _backgroundCheck.Start();

        // This is not awaited, so the page opening below does not wait for the session to resume.
        _ = ReprendreLaSessionAsync();
        SelfUpdateService.CleanupPreviousVersion();
        OuvrirLaPageDemandee(App.PageAuDemarrage, App.CodeAuDemarrage);
    }
}
