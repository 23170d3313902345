using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GameLauncher.Core;
using GameLauncher.Ui;

namespace GameLauncher;

/// <summary>
/// La session et la porte, les onglets et les pages demandées par un lien, la barre du compte et ses menus.
/// </summary>
public partial class MainWindow
{
    private readonly StreamsService _streams;
    private readonly AlmanaxService _almanax;
    private readonly PortailsService _portails;
    private readonly MoissonService _moisson;
    private readonly SupportService _support;
    private readonly BouclierService _bouclierService;
    private readonly EncyclopedieService _encyclopedieService;
    private readonly GrimoireService _grimoireService;
    private readonly MarcheService _marcheService;
    private BoutiqueService? _boutique;

    private bool _porteAFermer;
    private bool _optionsReady;
    private bool _ecranEssai;
    private Onglet _onglet = Onglet.Accueil;
    private Onglet _ongletAvantLAide = Onglet.Accueil;
    private (PageDemandee Page, string? Code)? _pageEnAttente;
    private ushort _serveurActif;
    private DateTime? _almanaxDuJour;
    private Entree? _entree;
    private List<NewsItem>? _actualites;
    private EspaceStreamerState? _espaceStreamer;
    private EspaceStreamerState? _espaceSimule;
    private EcranPaiement? _ecranPaiement;
    private EcranBon? _ecranBon;
    private EcranBonOnChain? _ecranBonOnChain;
    private Action? _celebrationEnAttente;
    private string? _avisPaiement;
    private (bool Montrer, Rankings? Classements) _classementsEnAttente;
    private Rankings? _previewRankings;
    private EtatDesServeurs _etatDesServeurs = EtatDesServeurs.Connus;
    private ControlTemplate? _gabaritSelecteur;

    // ─────────────────────────────── session et porte ───────────────────────────────

    /// <summary>La session gardée sur ce poste se rouvre ; quoi qu'il arrive, la session est ensuite tranchée.</summary>
    private async Task ReprendreLaSessionAsync()
    {
        try
        {
            if (!App.IsPreview && LauncherSession.AppareilEnregistre && !_session.IsSignedIn)
            {
                var reprise = await _session.ReprendreAsync();
                if (reprise != SessionResult.Ok)
                    Log.Info($"Session non reprise ({reprise}) : le launcher reste hors ligne.");
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Reprise de la session impossible : " + ex.Message);
        }
        finally
        {
            _sessionTranchee.TrySetResult();
        }
    }

    /// <summary>Ce qui demande une session l'attend, au plus AttenteSession.</summary>
    private async Task AttendreLaSessionAsync() =>
        await Task.WhenAny(_sessionTranchee.Task, Task.Delay(AttenteSession));

    /// <summary>
    /// Le site refuse la session : la porte se ferme, sauf pendant une partie ou une mise à jour, où l'état
    /// le dit et la porte attend que tout soit fini (SetBusy).
    /// </summary>
    private void FermerLaPorteApresRefus()
    {
        if (App.IsPreview || !_deverrouille)
            return;

        if (_busy || _game.IsRunning)
        {
            _porteAFermer = true;
            SetStatus(() => (Loc.T("statut.sessionexpiree"), Loc.T("statut.sessionexpiree.sous")));
            return;
        }
        Verrouiller(Loc.T("verrou.expire"));
    }

    /// <summary>
    /// La page qu'un lien demande : son onglet, le sous-onglet de la boutique, le build du grimoire, le
    /// compte ou l'aide. Porte fermée, elle attend l'entrée (OuvrirLaPageEnAttente).
    /// </summary>
    private void OuvrirLaPageDemandee(PageDemandee page, string? code)
    {
        if (page == PageDemandee.Aucune)
            return;
        if (!_deverrouille)
        {
            _pageEnAttente = (page, code);
            return;
        }

        switch (page)
        {
            case PageDemandee.Parrainage:
                ActiverOnglet(Onglet.Parrainage);
                break;
            case PageDemandee.Abonnement or PageDemandee.Boutique:
                if (ProtocoleLauncher.SousOngletDe(page) is { } sousOnglet)
                    _boutiquePanel.ChoisirSousOnglet(sousOnglet);
                ActiverOnglet(Onglet.Boutique);
                break;
            case PageDemandee.Encyclopedie:
                ActiverOnglet(Onglet.Encyclopedie);
                break;
            case PageDemandee.Grimoire:
                ActiverOnglet(Onglet.Encyclopedie);
                _ = code is null ? _encyclopediePanel.OuvrirLeGrimoireAsync() : _encyclopediePanel.OuvrirUnBuildPartageAsync(code);
                break;
            case PageDemandee.Compte:
                OuvrirMonCompte();
                break;
            case PageDemandee.Aide:
                if (_onglet != Onglet.Aide)
                {
                    _ongletAvantLAide = _onglet;
                    ActiverOnglet(Onglet.Aide);
                }
                break;
        }
    }

    private void OuvrirLaPageEnAttente()
    {
        if (_pageEnAttente is not { } attente)
            return;
        _pageEnAttente = null;
        OuvrirLaPageDemandee(attente.Page, attente.Code);
    }

    private async void Deconnexion_Click(object sender, RoutedEventArgs e)
    {
        AccountPopup.IsOpen = false;
        if (_game.IsRunning)
        {
            SetStatus(() => (Loc.T("statut.decoimpossible"), Loc.T("statut.decoimpossible.sous")));
            return;
        }
        await _session.SignOutAsync();
        Verrouiller(Loc.T("verrou.deconnecte"));
    }

    // ─────────────────────────────── onglets ───────────────────────────────

    private IEnumerable<(Onglet Onglet, Panel Page)> Pages() =>
    [
        (Onglet.Accueil, PageAccueil), (Onglet.Classements, PageClassements), (Onglet.Vote, PageVote),
        (Onglet.Parrainage, PageParrainage), (Onglet.Encyclopedie, PageEncyclopedie), (Onglet.Moisson, PageMoisson),
        (Onglet.Streams, PageStreams), (Onglet.Aide, PageAide), (Onglet.Boutique, PageBoutique),
    ];

    /// <summary>Montre la page de l'onglet, allume son bouton, et charge ce qu'elle montre.</summary>
    private void ActiverOnglet(Onglet onglet)
    {
        _onglet = onglet;
        foreach (var (cle, page) in Pages())
            page.Visibility = cle == onglet ? Visibility.Visible : Visibility.Collapsed;
        foreach (var bouton in Onglets.Children.OfType<ToggleButton>())
            bouton.IsChecked = bouton.Tag as string == onglet.ToString();
        if (onglet != Onglet.Accueil)
            PortailsAccueil.Masquer();

        if (App.IsPreview)
        {
            if (onglet == Onglet.Classements && _previewRankings is { } classements)
                MontrerLesClassements(classements);
            // L'encyclopédie pose elle-même sa maquette (--icones-objets, --onglet-fiche, --fiche-objet).
            else if (onglet == Onglet.Encyclopedie)
                _ = _encyclopediePanel.AfficherAsync();
            return;
        }
        if (!_deverrouille)
            return;

        switch (onglet)
        {
            case Onglet.Accueil:
                _ = PortailsAccueil.AfficherAsync();
                break;
            case Onglet.Vote when !_session.IsSignedIn:
                _votePanel.MontrerAttenteDeSession();
                break;
            case Onglet.Vote when DateTime.UtcNow - _votesLe > FraicheurDesPanneaux:
                _votesLe = DateTime.UtcNow;
                _ = _votePanel.ShowAsync();
                break;
            case Onglet.Classements:
                _ = ChargerLesClassementsAsync();
                break;
            case Onglet.Parrainage when DateTime.UtcNow - _parrainageLe > FraicheurDesPanneaux:
                _ = ChargerLeParrainageAsync();
                break;
            case Onglet.Encyclopedie:
                _ = _encyclopediePanel.AfficherAsync();
                break;
            case Onglet.Moisson:
                _ = _moissonPanel.AfficherAsync();
                break;
            case Onglet.Boutique:
                _mesuresBoutique?.Onglet();
                _ = RafraichirLaBoutiqueAsync();
                break;
        }
    }

    private void Onglet_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string nom } && Enum.TryParse(nom, out Onglet onglet))
            ActiverOnglet(onglet);
    }

    /// <summary>Après une connexion, l'onglet ouvert se relit avec la session.</summary>
    private void RelancerLOngletOuvert()
    {
        _votesLe = DateTime.MinValue;
        _parrainageLe = DateTime.MinValue;
        ActiverOnglet(_onglet);
    }

    /// <summary>Les votes se relisent sans attendre le prochain tour de la minuterie.</summary>
    private void RegarderLesVotesTouteDeSuite()
    {
        _votesLe = DateTime.MinValue;
        _ = RafraichirVoteBadgeAsync();
    }

    /// <summary>
    /// La session s'ouvre ou se ferme : le volet des amis suit. Ouverte derrière une porte déjà ouverte (session
    /// gardée), le bouclier s'arme et ce qui demandait la session se relit.
    /// </summary>
    private void SuivreLaSession()
    {
        if (App.IsPreview || _session.IsSignedIn == _amisEnSession)
            return;
        _amisEnSession = _session.IsSignedIn;
        _voletAmis!.Brancher(_amisEnSession ? _amis : null);
        if (!_amisEnSession)
        {
            // Un autre compte peut entrer : ses votes vus et ses votes en cours ne sont pas ceux-ci.
            _votePanel.ArreterVotes();
            _votePanel.OublierLesVotesVus();
            return;
        }
        _ = _bouclierService.ArmerAsync();
        if (!_deverrouille)
            return;
        RelancerLOngletOuvert();
        RegarderLesVotesTouteDeSuite();
        _ = RafraichirLesCadeauxAsync(forcer: true);
        _ = RafraichirLaBoutiqueAsync(rafraichir: true);
    }

    // ─────────────────────────────── votes, parrainage, classements, directs ───────────────────────────────

    /// <summary>Les votes se relisent (au plus toutes les FraicheurDesPanneaux) : l'onglet, ses pastilles et l'annonce des votes apparus suivent.</summary>
    private async Task RafraichirVoteBadgeAsync()
    {
        if (App.IsPreview || !_session.IsSignedIn || DateTime.UtcNow - _votesLe < FraicheurDesPanneaux)
            return;
        _votesLe = DateTime.UtcNow;
        _votePanel.ActualiserDepuis(await _earnService.LireEtatAsync());
    }

    /// <summary>Le coup de pouce de l'onglet Voter : combien de votes sont prêts, et l'opération en cours.</summary>
    private void RefreshEarnNudge()
    {
        var prets = _votePanel.VotesPrets;
        OngletVoteBadge.Visibility = prets > 0 ? Visibility.Visible : Visibility.Collapsed;
        OngletVoteBadgeTexte.Text = prets > 9 ? "9+" : prets.ToString();
        var texte = prets > 0 ? Loc.F(prets == 1 ? "vote.onglet.prets.un" : "vote.onglet.prets", prets) : null;
        var bulle = Joindre(texte, _votePanel.TexteOperation);
        OngletVote.ToolTip = bulle.Length > 0 ? bulle : null;
    }

    /// <summary>Des votes viennent de s'ouvrir : une notification, si le joueur la veut. Au premier relevé, la fenêtre au premier plan les montre déjà.</summary>
    private void NotifierVotesDisponibles(VotesApparus votes)
    {
        if (!_config.VoteNotification || (votes.PremiereLecture && LauncherAuPremierPlan()))
            return;
        MontrerNotificationVote(votes.Votes);
    }

    /// <summary>Le solde du compte, relu sur le site, passe à la session (la carte du compte suit).</summary>
    private async Task RafraichirSoldeAsync()
    {
        if (App.IsPreview)
        {
            RefreshAccountBar();
            return;
        }
        if (_session.IsSignedIn && await _earnService.GetCompteAsync() is { Solde: { } solde })
            _session.MettreAJourSolde(solde);
    }

    /// <summary>
    /// L'onglet Parrainage : l'espace streamer quand il s'affiche à sa place (jamais relu pour le compte
    /// d'essai, qui montre une maquette), sinon le parrainage.
    /// </summary>
    private async Task ChargerLeParrainageAsync()
    {
        if (App.IsPreview || !_deverrouille)
            return;
        _parrainageLe = DateTime.UtcNow;
        if (!EspaceStreamerAffiche)
        {
            await _parrainagePanel.ShowAsync();
            return;
        }
        if (_ecranEssai)
            return;
        if (await _earnService.GetEspaceStreamerAsync() is { Streamer: { } espace })
        {
            _espaceStreamer = espace;
            _streamerPanel.Poser(espace);
        }
    }

    /// <summary>Les classements de l'onglet : la liste des serveurs, puis ceux du serveur actif (à défaut, celui par défaut du site).</summary>
    private async Task ChargerLesClassementsAsync()
    {
        var serveurs = await _rankings.GetServeursAsync();
        _etatDesServeurs = serveurs is null ? EtatDesServeurs.SiteInjoignable
            : serveurs.Count == 0 ? EtatDesServeurs.AucunOuvert
            : EtatDesServeurs.Connus;
        if (serveurs is { Count: > 0 })
        {
            _serveurs = serveurs;
            if (serveurs.All(s => s.Id != _serveurActif))
                _serveurActif = (serveurs.FirstOrDefault(s => s.ParDefaut) ?? serveurs[0]).Id;
        }
        if (_etatDesServeurs == EtatDesServeurs.AucunOuvert)
        {
            _rankingsPanel.PoserLesServeurs(serveurs!, 0);
            MontrerLesClassements(null);
            return;
        }
        await ChangerDeServeurAsync(_serveurActif);
    }

    /// <summary>Un autre serveur : ses classements, et les portails de l'accueil qui le suivent.</summary>
    private async Task ChangerDeServeurAsync(ushort serveur)
    {
        _serveurActif = serveur;
        _rankingsPanel.PoserLesServeurs(_serveurs, serveur);
        // La maquette garde ses classements d'un serveur à l'autre, sans réseau.
        MontrerLesClassements(App.IsPreview ? _previewRankings : await _rankings.GetAsync(serveur));
        if (_onglet == Onglet.Accueil)
            _ = PortailsAccueil.AfficherAsync();
    }

    /// <summary>
    /// Le panneau ne se peuple que fenêtre visible : avant, les classements attendent (IsVisibleChanged les
    /// rejoue). Sans classements, le panneau dit qu'aucun serveur n'est ouvert, ou qu'ils sont indisponibles.
    /// </summary>
    private void MontrerLesClassements(Rankings? classements)
    {
        if (!IsVisible)
        {
            _classementsEnAttente = (true, classements);
            return;
        }
        _classementsEnAttente = (false, null);
        if (classements is null && _etatDesServeurs == EtatDesServeurs.AucunOuvert)
            _rankingsPanel.MontrerAucunServeurOuvert();
        else
            _rankingsPanel.Show(classements!);
    }

    /// <summary>Les directs se relisent (toutes les 90 s, et au retour de la fenêtre) ; la page et sa pastille suivent.</summary>
    private async Task RelireLesDirectsAsync()
    {
        if (App.IsPreview || !IsVisible)
            return;
        if (await _streams.GetAsync() is { } lus)
            _streamsPanel.Poser(lus);
    }

    /// <summary>Le nombre de streamers en direct, sur le bouton des streams de l'accueil.</summary>
    private void PoserLesDirects(int enDirect)
    {
        StreamsPastille.Visibility = enDirect > 0 ? Visibility.Visible : Visibility.Collapsed;
        StreamsPastilleTexte.Text = enDirect > 9 ? "9+" : enDirect.ToString();
    }

    private void Streams_Click(object sender, RoutedEventArgs e) => ActiverOnglet(Onglet.Streams);

    /// <summary>La carte de l'almanax de l'accueil ; une carte d'un autre jour se relira au prochain tour.</summary>
    private async Task RafraichirLAlmanaxAsync()
    {
        if (App.IsPreview)
            return;
        var carte = await _almanax.GetAsync();
        await Almanax.PoserAsync(carte);
        var aujourdhui = HeureServeur.Aujourdhui;
        _almanaxDuJour = carte is not null && AlmanaxService.EstDuJour(carte, aujourdhui) ? aujourdhui : null;
    }

    // ─────────────────────────────── compte ───────────────────────────────

    /// <summary>Le solde connu : celui de la session, ou celui de la maquette.</summary>
    private long? SoldeConnu => App.IsPreview ? _soldeMaquette : _session.Current?.Solde;

    /// <summary>La carte du compte : le pseudo (ou celui gardé hors ligne) et le solde.</summary>
    private void RefreshAccountBar()
    {
        var session = _session.Current;
        var pseudo = App.IsPreview ? App.PreviewPseudo ?? "Ashkore"
            : !string.IsNullOrWhiteSpace(session?.Nickname) ? session.Nickname : _session.PseudoHorsLigne;
        var horsLigne = !App.IsPreview && session is null;

        AccountName.Text = pseudo ?? "";
        AccountName.ToolTip = pseudo;
        AccountSolde.Text = horsLigne ? Loc.T("compte.horsligne")
            : SoldeConnu is { } solde ? Marque.Actuelle.Montant(solde, Formats.Culture) : "";
        AccountBlock.Visibility = _deverrouille && !string.IsNullOrEmpty(pseudo) ? Visibility.Visible : Visibility.Collapsed;
        AjusterLaBarreDeTitre();
    }

    /// <summary>Un bouclier éteint se signale d'un point sur la carte du compte.</summary>
    private void PoserLAlerteBouclier(BouclierState etat) =>
        BouclierAlerte.Visibility = etat.Actif ? Visibility.Collapsed : Visibility.Visible;

    private void OuvrirMonCompte()
    {
        AccountPopup.IsOpen = false;
        CadeauxPopup.IsOpen = false;
        CompteHost.Visibility = Visibility.Visible;
        _comptePanel.Ouvrir(AccountName.Text, _discord);
    }

    private void FermerMonCompte() => CompteHost.Visibility = Visibility.Collapsed;

    private void CarteCompte_Click(object sender, RoutedEventArgs e)
    {
        DeconnexionAide.Text = Loc.T(_game.IsRunning ? "compte.deconnexion.enjeu" : "compte.deconnexion.aide");
        BasculerLeMenu(AccountPopup);
    }

    private void MonCompte_Click(object sender, RoutedEventArgs e) => OuvrirMonCompte();

    private void CodeCadeau_Click(object sender, RoutedEventArgs e)
    {
        AccountPopup.IsOpen = false;
        CodeCadeau.Ouvrir();
    }

    private void Moisson_Click(object sender, RoutedEventArgs e)
    {
        AccountPopup.IsOpen = false;
        ActiverOnglet(Onglet.Moisson);
    }

    private void AcheterMonnaie_Click(object sender, RoutedEventArgs e)
    {
        AccountPopup.IsOpen = false;
        ActiverOnglet(Onglet.Boutique);
        _boutiquePanel.ChoisirSousOnglet(SousOngletBoutique.Ogrines);
    }

    private void Amis_Click(object sender, RoutedEventArgs e) => AfficherLeVoletDesAmis(true);

    /// <summary>
    /// Ouvre le menu, ou le ferme s'il l'était : le clic qui vient de le fermer (StaysOpen) ne le rouvre
    /// pas. Un menu qui s'ouvre ferme les autres. Vrai si le menu est maintenant ouvert.
    /// </summary>
    private bool BasculerLeMenu(Popup menu)
    {
        if (!_menuSuivi.Contains(menu))
        {
            _menuSuivi.Add(menu);
            menu.Closed += (_, _) => _menuFermeA[menu] = DateTime.UtcNow;
        }
        if (menu.IsOpen)
        {
            menu.IsOpen = false;
            return false;
        }
        if (_menuFermeA.TryGetValue(menu, out var fermeA) && DateTime.UtcNow - fermeA < TimeSpan.FromMilliseconds(250))
            return false;

        foreach (var autre in _menuSuivi)
            if (autre != menu)
                autre.IsOpen = false;
        menu.IsOpen = true;
        return true;
    }
}
