using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GameLauncher.Core;
using GameLauncher.Ui;

namespace GameLauncher;

/// <summary>
/// Le démarrage et le jeu : la ligne d'état, la vérification des fichiers, le lancement, la mise à jour
/// du launcher lui-même, la zone de notification et la fenêtre.
/// </summary>
public partial class MainWindow
{
    /// <summary>Largeur de la flèche du nouveau client, posée sur le bord droit du bouton Jouer.</summary>
    private const double LargeurDeLaFleche = 40;
    /// <summary>Ce que la carte du compte prend autour du pseudo (marges du bouton).</summary>
    private const double AutourDuPseudo = 24;
    /// <summary>Passes d'une mise à jour qui laisse des fichiers en échec (« Tentative {0}/5 »).</summary>
    private const int TentativesDeMiseAJour = 5;

    private readonly CookieContainer _cookies;
    private readonly RepriseDeSession _reprise;
    private readonly UpdateService _updates;
    private readonly ManifestService _manifests;
    private readonly SortiesDuJeu _sortiesDuJeu;
    private readonly PopulationService _population;

    private bool _busy;
    private bool _clientReady;
    private bool _verificationFaite;
    private bool _interrupteurTs;
    private bool _demarrageFait;
    private bool _demarrageSequenceFaite;
    private bool _sequenceLancee;
    private bool _quitter;
    private bool _fenetreSignalee;
    private long _instantReleve;
    private double _octetsParSeconde;
    private Func<(string, string)>? _statutRefabricable;
    private DateTime _derniereActivite = DateTime.UtcNow;

    // ─────────────────────────────── ligne d'état ───────────────────────────────

    private void SetStatus(string titre, string? detail = null)
    {
        // A fixed text drops the factory, so a language change cannot bring back an older
        // rebuildable state over it.
        _statutRefabricable = null;
        _statutTitre = titre;
        _statutDetail = detail ?? "";
        PoserLigneDEtat();
    }

    /// <summary>Un état qui se refait dans la nouvelle langue quand elle change.</summary>
    private void SetStatus(Func<(string, string)> fabrique)
    {
        _statutRefabricable = fabrique;
        (_statutTitre, _statutDetail) = fabrique();
        PoserLigneDEtat();
    }

    private void RetraduireLeStatut()
    {
        // Without a factory the stored strings stay as they are. The line is still redrawn.
        if (_statutRefabricable is { } fabrique)
            (_statutTitre, _statutDetail) = fabrique();
        PoserLigneDEtat();
    }

    /// <summary>
    /// Occupé : Jouer et Réparer attendent. Le bouton dit « EN JEU » tant que le jeu tourne. Une porte
    /// restée à fermer (session refusée pendant la partie) se ferme dès que plus rien ne tourne.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        // IsRunning is read on every call, so the button switches to "EN JEU" whenever the game
        // runs, even if busy is false.
        var enJeu = _game.IsRunning;
        PlayButton.Content = Loc.T(enJeu ? "pied.enjeu" : "pied.jouer");
        PlayButton.IsEnabled = !busy && !enJeu;
        RepairButton.IsEnabled = !busy && !enJeu;
        PoserLaFlecheDuNouveauClient();
        PoserLigneDEtat();
        // A door left to close waits until nothing is busy and no game runs, so a refused session
        // never interrupts a game.
        if (!busy && !enJeu && _porteAFermer)
            Verrouiller(Loc.T("verrou.expire"));
    }

    /// <summary>L'état prêt : à jour, et le launcher préparé s'il attend la fermeture.</summary>
    private void PoserLEtatPret(string detail) =>
        SetStatus(() => (Loc.T("statut.pret"), Joindre(detail,
            _launcherPrepare is { } m ? Loc.F("statut.majdispo.launcher", m.LauncherVersion) : null)));

    // ─────────────────────────────── démarrage ───────────────────────────────

    /// <summary>
    /// Une fois la porte ouverte : le manifeste du launcher (actualités, liens, mise à jour du launcher),
    /// le relais du jeu, puis la vérification des fichiers du jeu.
    /// </summary>
    private async Task StartupSequenceAsync()
    {
        if (App.IsPreview)
            return;

        SetBusy(true);
        SetStatus(Loc.T("statut.demarrage"));
        try
        {
            await LireLeManifesteAsync();

            // Banc de test sans publication : rien ne se met à jour, la vraie installation reste intacte.
            if (App.IsTestSite && App.PublicationTs is null)
            {
                _verificationFaite = true;
                _clientReady = IsClientInstalled();
                SetStatus(() => (Loc.T(_clientReady ? "statut.pret" : "statut.noninstalle"), Loc.T("statut.banc")));
                return;
            }

            SetStatus(Loc.T("statut.verif"));
            // The relay is only requested once the session has settled, and only for a signed-in
            // player.
            await AttendreLaSessionAsync();
            if (_session.IsSignedIn)
                _config.RelaisDuJeu = await _earnService.GetRelaisDuJeuAsync();
            await CheckForUpdatesAsync(false);
        }
        catch (Exception ex)
        {
            Log.Error("Sequence de demarrage interrompue", ex);
            SetStatus(Loc.T("statut.echecverif"), ex.Message);
        }
        finally
        {
            // Busy is cleared first because the mandatory launcher refuses to apply while _busy is
            // true.
            SetBusy(false);
            await AppliquerLeLauncherObligatoireAsync();
        }
    }

    private async Task LireLeManifesteAsync()
    {
        var manifeste = await _manifests.GetAsync();
        if (manifeste is null)
            return;

        AfficherLesActualites(manifeste.News);
        if (!string.IsNullOrWhiteSpace(manifeste.Discord))
        {
            _discordUrl = manifeste.Discord;
            PoserLeLienDiscord();
        }
        // A test site keeps the address chosen at launch over the one in the manifest.
        if (manifeste.SiteValide is { } site && !App.IsTestSite)
            _websiteUrl = site;

        // L'interrupteur du serveur fait du client TS le client par défaut.
        if (manifeste.ClientTs && !_interrupteurTs)
        {
            _interrupteurTs = true;
            _config.ClientTsActif = true;
            Log.Info("Client du jeu : le client TS (interrupteur allume).");
            PoserLaFlecheDuNouveauClient();
        }

        if (!App.IsTestSite && SelfUpdateService.NeedsUpdate(manifeste))
            _ = PreparerLeLauncherAsync(manifeste);
    }

    /// <summary>
    /// Le nouveau launcher se télécharge en douce. Obligatoire, il s'installe et relance tout de suite si
    /// rien ne joue ; sinon il s'installe à la fermeture.
    /// </summary>
    private async Task PreparerLeLauncherAsync(LauncherManifest manifeste)
    {
        _preparationEnCours = true;
        try
        {
            await _selfUpdate.PreparerAsync(manifeste, () => 0);
            _launcherPrepare = manifeste;
            Log.Info($"Launcher {manifeste.LauncherVersion} prepare.");
        }
        catch (Exception ex)
        {
            Log.Warn($"Launcher {manifeste.LauncherVersion} non prepare : {ex.Message}");
            // On failure the status is left alone and nothing is applied. The finally block still
            // clears the flag.
            return;
        }
        finally
        {
            _preparationEnCours = false;
        }

        RetraduireLeStatut();
        await AppliquerLeLauncherObligatoireAsync();
    }

    /// <summary>Un launcher obligatoire déjà préparé s'installe et relance dès que rien n'occupe le launcher ni ne joue.</summary>
    private async Task AppliquerLeLauncherObligatoireAsync()
    {
        // Applying waits until the update is mandatory, nothing is busy and no game runs. Only a
        // false result from AppliquerPrepareAsync clears the prepared version and refreshes the
        // status.
        if (_launcherPrepare is not { Mandatory: true } manifeste || _busy || _game.IsRunning
            || await _selfUpdate.AppliquerPrepareAsync(manifeste, PlaceDeLaRelance))
            return;
        _launcherPrepare = null;
        RetraduireLeStatut();
    }

    /// <summary>
    /// Where the relaunched window should appear: in the tray when hidden, minimized when
    /// minimized, otherwise on screen.
    /// </summary>
    private PlaceALaRelance PlaceDeLaRelance() =>
        !IsVisible ? PlaceALaRelance.Zone
        : WindowState == WindowState.Minimized ? PlaceALaRelance.Reduite
        : PlaceALaRelance.Ecran;

    /// <summary>
    /// Fait correspondre les fichiers du jeu au serveur : jusqu'à cinq passes tant que des fichiers échouent,
    /// puis l'état qui dit où on en est.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool deep)
    {
        var installeAvant = IsClientInstalled();
        var progression = new Progress<UpdateProgress>(MontrerProgression);
        var echec = false;
        try
        {
            // The loop ends only on success, after the fifth pass, or as soon as a locked file is
            // found.
            for (var tentative = 1; ; tentative++)
            {
                // Only the first pass is deep. Retries only go after the files that still fail.
                var resultat = await _updates.RunAsync(progression, deep && tentative == 1);
                // This is stamped even after a failing pass, so Play does not start a new check
                // right after a retry loop.
                _lastCheckUtc = DateTime.UtcNow;
                if (!resultat.HasFailures)
                {
                    var detail = resultat.UpToDate && resultat.Updated == 0 && resultat.Deleted == 0
                        ? Loc.T("statut.ajour")
                        : Loc.F("statut.majfaite", resultat.Updated)
                          + (resultat.Deleted > 0 ? Loc.F("statut.majfaite.supprimes", resultat.Deleted) : "");
                    PoserLEtatPret(detail);
                    if (resultat.Updated > 0)
                        NotifierTelechargementTermine(!installeAvant, resultat.Updated);
                    // The configuration backup only concerns the Flash client.
                    if (!_config.ClientTsActif)
                        ConfigGuard.Backup(AppDir());
                    break;
                }

                var restants = resultat.Failed.Count;
                Log.Warn($"Mise a jour : {restants} fichier(s) en echec apres la passe {tentative}.");
                // Un fichier que le jeu (ou un autre programme) tient ouvert échouerait à chaque passe.
                var bloque = _config.ClientTsActif ? null : UpdateService.FindLockedFile(resultat.Failed.Select(f => new ManifestEntry(f, "", 0)));
                if (bloque is not null)
                    Log.Warn($"Mise a jour : {bloque} est verrouille par un autre programme.");
                // A locked file would fail on every pass, so it stops the loop at once instead of
                // using up the retries.
                if (tentative >= TentativesDeMiseAJour || bloque is not null)
                {
                    echec = true;
                    SetStatus(() => (Loc.F("statut.incomplet", restants), Loc.T("statut.incomplet.sous")));
                    break;
                }
                // The for variable is shared across iterations and the factory runs again on each
                // language change, so the next pass number is copied into a local.
                var suivante = tentative + 1;
                SetStatus(() => (Loc.F("statut.reprise", restants), Loc.F("statut.reprise.sous", suivante)));
                // The waits grow with the pass: 2, 4, 6 then 8 s. The fifth pass ends the loop
                // before any delay.
                await Task.Delay(TimeSpan.FromSeconds(2 * tentative));
            }
        }
        catch (Exception ex)
        {
            echec = true;
            Log.Error("Verification des fichiers du jeu impossible", ex);
            // A network failure reads differently depending on whether a client was installed
            // before the check began.
            if (ex is HttpRequestException or TaskCanceledException or ErreurDeMiseAJour { Raison: RaisonDEchec.Reseau })
                SetStatus(() => installeAvant
                    ? (Loc.T("statut.serveurinjoignable"), Loc.T("statut.serveurinjoignable.sous"))
                    : (Loc.T("statut.telechargementimpossible"), Loc.T("statut.telechargementimpossible.sous")));
            else
                SetStatus(Loc.T("statut.echecverif"), ex.Message);
        }
        finally
        {
            TerminerProgression();
            // These run even after an exception, so Play and the background check never see a
            // verification that is still pending.
            _verificationFaite = true;
            _clientReady = IsClientInstalled();
            ActualiserAvisLangue(Loc.Code);
        }

        // This only replaces the status when no failure has already explained why the client is
        // missing.
        if (!_clientReady && !echec)
            SetStatus(() => (Loc.T("statut.installincomplete"), Loc.T("statut.installincomplete.sous")));
    }

    /// <summary>Le client actif (Flash ou TS) est là.</summary>
    private bool IsClientInstalled() =>
        File.Exists(Paths.Resolve(_config.ClientTsActif ? _config.ClientTsExePath : _config.GameExePath));

    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _game.IsRunning || App.IsPreview)
            return;

        SetBusy(true);
        var lance = false;
        try
        {
            // Des données plus vieilles que PlayCheckMaxAgeSeconds se revérifient avant de jouer.
            if (!_clientReady || DateTime.UtcNow - _lastCheckUtc > TimeSpan.FromSeconds(_config.PlayCheckMaxAgeSeconds))
                await CheckForUpdatesAsync(false);
            if (!_clientReady)
                return;

            // Once launching starts, busy is left set while the game runs. The close handler is
            // what clears it.
            lance = true;
            await LancerLeJeuAsync();
        }
        finally
        {
            if (!lance || !_busy)
                SetBusy(false);
        }
    }

    private async void Repair_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _game.IsRunning || App.IsPreview)
            return;

        SetBusy(true);
        try
        {
            await CheckForUpdatesAsync(true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>Lance le jeu et reste là tant qu'il tourne ; un redémarrage demandé par le jeu revérifie les fichiers.</summary>
    private async Task LancerLeJeuAsync()
    {
        var sonPret = _sound.Start();
        if (!sonPret)
            Log.Warn("Moteur son indisponible : le jeu se lance sans.");
        SetStatus(() => (Loc.T("statut.lancement"), sonPret ? "" : Loc.T("statut.sonindispo")));
        try
        {
            // The game is started before SetBusy, so the button reads IsRunning as true and shows
            // "EN JEU". A restart requested by the game goes through a normal file check.
            var partie = _game.RunAsync(_sound, () => CheckForUpdatesAsync(false));
            SetBusy(true);
            if (_config.MinimizeOnPlay)
                WindowState = WindowState.Minimized;
            await partie;
        }
        catch (Exception ex)
        {
            Log.Error("Lancement du jeu impossible", ex);
            SetStatus(Loc.T("statut.lancementimpossible"), ex.Message);
            // Busy is cleared here because the failure means the close handler will not be the one
            // to clear it.
            SetBusy(false);
        }
    }

    private void OnGameExited(object? sender, GameExitedEventArgs e) => _sortiesDuJeu.Signaler(e.Execution);

    private void OnGameClosed()
    {
        _clientReady = IsClientInstalled();
        // MinValue marks a new version found in the background. The "update available" status is
        // then kept instead of "ready".
        if (_clientReady && _lastCheckUtc != DateTime.MinValue)
            PoserLEtatPret(Loc.T("statut.ajour"));
        SetBusy(false);
    }

    /// <summary>
    /// Le vérificateur de fond : une nouvelle version du jeu s'installe toute seule quand le launcher est
    /// resté sans souris assez longtemps et que rien ne joue ; sinon elle s'annonce pour le prochain JOUER.
    /// </summary>
    private async void OnBackgroundCheck(object? sender, EventArgs e)
    {
        // The check runs while a game is running so a new version can be announced. Any other busy
        // state skips it.
        if (App.IsPreview || (App.IsTestSite && App.PublicationTs is null) || (_busy && !_game.IsRunning) || !_verificationFaite)
            return;

        var distante = await _updates.TryFetchRemoteVersionAsync();
        // Busy is checked again because a click may have started something during the request.
        if (distante is null || distante == _updates.LireVersionLocale() || (_busy && !_game.IsRunning))
            return;

        Log.Info($"Nouvelle version du jeu publiee : {distante}.");
        // Resetting to MinValue forces the next Play to verify the files first.
        _lastCheckUtc = DateTime.MinValue;
        // Idle is measured from the last mouse move over this window.
        var inactif = DateTime.UtcNow - _derniereActivite >= TimeSpan.FromMinutes(_config.BackgroundUpdateIdleMinutes);
        if (!_game.IsRunning && inactif)
        {
            SetBusy(true);
            try { await CheckForUpdatesAsync(false); }
            finally { SetBusy(false); }
            return;
        }
        SetStatus(() => (Loc.T("statut.majdispo"), Loc.T("statut.majdispo.sous")));
    }

    private void Fenetre_PreviewMouseMove(object sender, MouseEventArgs e) => _derniereActivite = DateTime.UtcNow;

    /// <summary>
    /// Le nouveau launcher va prendre la place : l'icône de notification et le bouton de la barre des
    /// tâches s'en vont ; si sa fenêtre doit s'afficher, un bandeau le dit en attendant.
    /// </summary>
    private void LaisserLaPlace(RelanceImminente relance) => Dispatcher.Invoke(() =>
    {
        // Les votes déjà annoncés ne le seront pas une seconde fois par le launcher qui prend le relais.
        MemoireDesVotes.Enregistrer(Paths.VotesAnnonces, _votePanel.VotablesVus ?? [], DateTime.UtcNow);
        // The icon is released before the new launcher starts so that its own icon can take over.
        _tray?.Dispose();
        _tray = null;
        ShowInTaskbar = false;
        if (relance.ALEcran)
            MontrerLaRelance(relance.Version);
    });

    private void MontrerLaRelance(string version)
    {
        RelanceTexte.Text = Loc.F("maj.relance", version);
        RelanceVoile.Visibility = Visibility.Visible;
    }

    // ─────────────────────────────── fenêtre ───────────────────────────────

    /// <summary>Le premier rendu : le launcher qui nous a passé la main attend ce signal pour s'effacer.</summary>
    private void Fenetre_ContentRendered(object? sender, EventArgs e)
    {
        if (_fenetreSignalee)
            return;
        // The signal is sent once, on the first render only.
        _fenetreSignalee = true;
        RelaisDeFenetre.Signaler(App.NomDuSignalDeFenetre);
    }

    /// <summary>Une célébration de paiement gardée pour le retour du joueur se joue maintenant.</summary>
    private void Fenetre_Activated(object? sender, EventArgs e)
    {
        if (_celebrationEnAttente is not { } jouer)
            return;
        // The celebration is cleared before it is played, so an activation it triggers cannot play
        // it a second time.
        _celebrationEnAttente = null;
        jouer();
    }

    /// <summary>La croix réduit dans la zone de notification quand le réglage le veut ; sinon elle ferme.</summary>
    private void Fenetre_Closing(object? sender, CancelEventArgs e)
    {
        // The close is cancelled only when a tray icon exists to bring the window back.
        if (!_quitter && _tray is not null && _config.CloseToTray && !App.IsPreview)
        {
            e.Cancel = true;
            Hide();
            Log.Info("Fenetre fermee : le launcher reste dans la zone de notification.");
            return;
        }
        _quitter = true;
    }

    private void Quitter()
    {
        // _quitter is set before Close so that the Closing handler lets this close through.
        _quitter = true;
        Close();
        Application.Current?.Shutdown();
    }

    private void Fermer_Click(object sender, RoutedEventArgs e) => Close();

    private void Reduire_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void BarreDeTitre_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    /// <summary>La fenêtre revient devant : affichée, restaurée, active.</summary>
    private void AfficherFenetre()
    {
        if (!IsVisible)
            Show();
        ShowInTaskbar = true;
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    private bool LauncherAuPremierPlan() => IsVisible && IsActive && WindowState != WindowState.Minimized;

    /// <summary>Sur un petit écran, la fenêtre tient dans la zone de travail.</summary>
    private void AjusterLaTailleAuBureau()
    {
        var zone = SystemParameters.WorkArea;
        // The minimum is lowered too, so it never forces the window back over the work area.
        if (Width > zone.Width)
            Width = MinWidth = zone.Width;
        if (Height > zone.Height)
            Height = MinHeight = zone.Height;
    }

    /// <summary>
    /// L'icône de la zone de notification : Afficher, Quitter, et les demandes d'une deuxième instance (un
    /// lien cliqué) qui ramènent cette fenêtre sur la page voulue.
    /// </summary>
    private void InstallerZoneDeNotification()
    {
        // The icon is installed at most once and never in preview.
        if (App.IsPreview || _tray is not null)
            return;

        _tray = new TrayIcon();
        _tray.Reveil += (_, demande) =>
        {
            AfficherFenetre();
            OuvrirLaPageDemandee(demande.Page, demande.Code);
        };
        _tray.QuitterDemande += (_, _) => Quitter();
    }

    /// <summary>
    /// Une seule fois par installation : une notification dit ce que font le démarrage avec Windows et la
    /// croix, actifs d'office ; un clic ramène la fenêtre.
    /// </summary>
    private void AnnoncerLesReglagesDeSession()
    {
        if (App.IsPreview || _config.SessionSettingsAnnounced)
            return;

        var toast = new VoteToast(Loc.T(_config.StartWithWindows ? "statut.demarrage.active" : "statut.demarrage.desactive"),
            Loc.T(_config.CloseToTray ? "statut.tray.reduire" : "statut.tray.fermer"));
        toast.OuvertureDemandee += (_, _) => AfficherFenetre();
        toast.Show();
        // The flag is saved right after showing, so the notice appears once per installation.
        _config.SessionSettingsAnnounced = true;
        _config.Save();
        Log.Info("Reglages de session annonces au joueur.");
    }

    // ─────────────────────────────── population ───────────────────────────────

    private PopulationPublique? _populationConnue;
    private DateTime? _populationLueLe;

    /// <summary>Le compte des joueurs, lu toutes les 15 s tant que la fenêtre se voit.</summary>
    private async Task RafraichirLaPopulationAsync()
    {
        // No request is made while nobody can see the count.
        if (App.IsPreview || !IsVisible || WindowState == WindowState.Minimized)
            return;

        var population = await _population.LireAsync();
        // A failed read keeps the last known count and its time. The line is still redrawn.
        if (population is not null)
        {
            _populationConnue = population;
            _populationLueLe = DateTime.UtcNow;
        }
        AfficherLaPopulation();
    }

    /// <summary>La population s'affiche dans la ligne d'état du pied (en ligne, maintenance, inconnu).</summary>
    private void AfficherLaPopulation() => PoserLigneDEtat();
}
