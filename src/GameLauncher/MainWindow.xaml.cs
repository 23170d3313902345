/*
 * Builds a preview store from the App.Preview* settings and then, once the dispatcher is idle,
 * opens the part of the store the preview asks for. It also runs the sign-in entry for a kept
 * session or the gate. PreparerLEntree ends any earlier Entree and stores the new one in _entree,
 * and each async step compares _entree with the one it started with so it stops once replaced. The
 * footer half turns progress reports and the cached population into the status line, dot colour,
 * download speed and time left, using _octetsReleves, _instantReleve and _octetsParSeconde, which
 * TerminerProgression resets. A menu beside the play button launches the beta client for one
 * launch only.
 */
using GameLauncher.Ui;
using GameLauncher.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace GameLauncher;

public partial class MainWindow : Window
{
    // La boutique de démonstration : un état et un catalogue fabriqués sur place, selon les réglages de l'aperçu
    private void MontrerLaBoutiqueEnMaquette()
    {
        // PackDeMaquette reads App.PreviewPremierAchat on its own, so the pack figures and
        // etat.PremierAchat agree only because both read the same flag.
        var eligible = App.PreviewPremierAchat;
        var en = Loc.Code == "en";

        // campagne stays null when neither flag is set. PreviewArrivee is tested first, which
        // matches PackDeMaquette choosing 50 before 20.
        CampagneBoutique? campagne = null;
        if (App.PreviewArrivee)
        {
            // SecondesRestantes is computed apart from Fin: 1 day 23 h 41 min 12 s is 171,672
            // seconds, while Fin adds no seconds to now.
            campagne = new CampagneBoutique
            {
                Id = -48,
                Pourcent = 50,
                Titre = en
                    ? "Boosted " + Marque.Actuelle.MonnaiePluriel
                    : Marque.Actuelle.MonnaiePluriel + " " + Marque.Actuelle.Accord("boostés", "boostées"),
                Texte = en ? "On every pack, as many times as you like." : "Sur tous les packs, autant de fois que tu veux.",
                Debut = DateTime.UtcNow.AddMinutes(-18),
                Fin = DateTime.UtcNow.AddDays(1).AddHours(23).AddMinutes(41),
                SecondesRestantes = (long)new TimeSpan(1, 23, 41, 12).TotalSeconds,
            };
        }
        else if (App.PreviewCampagne)
        {
            // 2 days 14 h 6 min is 223,560 seconds, the same span that is added to now for Fin.
            campagne = new CampagneBoutique
            {
                Id = 12,
                Pourcent = 20,
                Titre = en ? Marque.Actuelle.MonnaiePluriel + " weekend" : "Week-end " + Marque.Actuelle.MonnaiePluriel,
                Texte = en
                    ? "20% more " + Marque.Actuelle.MonnaiePluriel + " on every pack"
                    : "20\u00A0% " + Marque.Actuelle.DeMonnaie + " en plus sur tous les packs",
                Debut = DateTime.UtcNow.AddHours(-20),
                Fin = DateTime.UtcNow.AddDays(2).AddHours(14).AddMinutes(6),
                SecondesRestantes = (long)new TimeSpan(2, 14, 6, 0).TotalSeconds,
            };
        }

        // Lightning appears in Moyens and BonAchat only when PreviewMoyen is "lightning", and
        // BonAchat exists only when PreviewBon is set. PlusChoisi 3 and MeilleureValeur 5 are pack
        // Ids. For loyalty, 6250 cents lies between the or threshold (5000) and diamant (10000),
        // so ManqueCents is 10000 − 6250 = 3750. Pourcent 7 matches the 7 % hard-coded in
        // PackDeMaquette.
        var etat = new EtatBoutique
        {
            Solde = _soldeMaquette,
            PaiementDisponible = true,
            Moyens = App.PreviewMoyen == "lightning"
                ? new List<string> { "monero", "bitcoin", "lightning" }
                : new List<string> { "monero", "bitcoin" },
            BonAchat = App.PreviewBon != null
                ? new BonsAchat
                {
                    OnChain = BonsDeMaquette(false),
                    Lightning = App.PreviewMoyen == "lightning" ? BonsDeMaquette(true) : null,
                }
                : null,
            PremierAchat = eligible
                ? new PremierAchat { Eligible = true, Pourcent = 30 }
                : new PremierAchat { Eligible = false, Raison = "desactive" },
            Campagne = campagne,
            Packs = new List<PackOgrines>
            {
                PackDeMaquette(2, en ? Marque.Actuelle.MonnaiePluriel + " Bag" : "Sac " + Marque.Actuelle.DeMonnaie, 9.99m, 10000, 1000, null, null),
                PackDeMaquette(3, en ? Marque.Actuelle.MonnaiePluriel + " Chest" : "Coffre " + Marque.Actuelle.DeMonnaie, 19.99m, 20000, 3000, null, null),
                PackDeMaquette(4, en ? Marque.Actuelle.MonnaiePluriel + " Treasure" : "Trésor " + Marque.Actuelle.DeMonnaie, 49.99m, 50000, 15000, "recommande", en ? "Recommended" : "Recommandé"),
                PackDeMaquette(5, en ? Marque.Actuelle.MonnaiePluriel + " Hoard" : "Réserve " + Marque.Actuelle.DeMonnaie, 99.99m, 100000, 40000, "meilleure_valeur", null),
            },
            PlusChoisi = 3,
            MeilleureValeur = 5,
            Fidelite = new FideliteCompte
            {
                Paliers = new List<PalierFidelite>
                {
                    new PalierFidelite { Palier = "bronze", Pourcent = 2, Teinte = "#CD7F32", SeuilCents = 1000 },
                    new PalierFidelite { Palier = "argent", Pourcent = 4, Teinte = "#C0C0C0", SeuilCents = 2500 },
                    new PalierFidelite { Palier = "or", Pourcent = 7, Teinte = "#FFD700", SeuilCents = 5000 },
                    new PalierFidelite { Palier = "diamant", Pourcent = 10, Teinte = "#7DE3FF", SeuilCents = 10000 },
                },
                Pourcent = 7,
                Palier = "or",
                Teinte = "#FFD700",
                CumulCents = 6250,
                Suivant = new PalierSuivant { Palier = "diamant", Pourcent = 10, Teinte = "#7DE3FF", SeuilCents = 10000, ManqueCents = 3750 },
            },
        };

        // The gifts are placed on etat before the panel receives it.
        var catalogue = BoutiqueMaquette.Catalogue(en);
        PoserLesCadeauxDeMaquette(etat, en);
        _boutiquePanel.MontrerMaquette(etat, catalogue);

        // The purchase is added only after the store is shown, and only when a gifts object
        // exists.
        if (_cadeaux != null && App.PreviewAchat)
        {
            _cadeaux.Achats.Add(new AchatLauncher
            {
                Id = 55,
                ArticleId = 71,
                Nom = "Fëanor",
                Quantite = 1,
                Prix = 3000,
                AcheteLe = DateTime.UtcNow,
                Nouveau = true,
            });
            // etat.Solde was read before this subtraction, so only later reads of _soldeMaquette
            // see the 3000 removed, such as the celebration figures.
            _soldeMaquette -= 3000;
            AfficherLIconeDesCadeaux();
        }

        // Deferred to ApplicationIdle, so it runs after this method returns and after
        // higher-priority dispatcher work has run.
        if (App.PreviewBoutique is { } partie)
            Dispatcher.BeginInvoke(new Action(() => OuvrirLaBoutiqueEnMaquette(partie)), DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// La boutique de la maquette s'ouvre sur sa partie, puis sur l'écran que l'aperçu demande : la confirmation
    /// d'un article (--article N), le paiement dans l'état voulu (--paiement X), la confirmation d'un pack
    /// (--confirmation) ou la célébration (--celebration).
    /// </summary>
    private async void OuvrirLaBoutiqueEnMaquette(SousOngletBoutique partie)
    {
        ActiverOnglet(Onglet.Boutique);
        _boutiquePanel.ChoisirSousOnglet(partie);
        // Etat is assumed set by the earlier MontrerMaquette call.
        var etat = _boutiquePanel.Etat!;
        // Prefers the pack whose Id is PlusChoisi and falls back to the first pack. An empty Packs
        // list would throw here.
        var pack = etat.Packs.FirstOrDefault(p => p.Id == etat.PlusChoisi) ?? etat.Packs[0];

        // An Id that is not in the catalogue falls through to the payment, confirmation and
        // celebration checks.
        if (App.PreviewArticle is int id && _boutiquePanel.Catalogue?.Articles.FirstOrDefault(a => a.Id == id) is { } article)
            OuvrirLaConfirmation(article);
        else if (App.PreviewPaiement is { } paiement)
        {
            // The payment screen is opened first, with monero as the default method.
            await OuvrirLePaiementAsync(pack, App.PreviewMoyen ?? "monero");
            // Only a positive second tuple value is used as a tutorial step; zero or less leaves
            // the tutorial closed.
            if (PaiementMaquette.Pour(paiement, pack.Id, pack.Id, App.PreviewMoyen ?? "monero").Item2 is > 0 and var etape)
                _ecranPaiement!.OuvrirLeTuto(etape);
        }
        else if (App.PreviewConfirmation)
            OuvrirLaConfirmationDuPack(pack);
        else if (App.PreviewCelebration)
            CelebrerLePaiement(pack, pack.OgrinesTotal, _soldeMaquette, _soldeMaquette + pack.OgrinesTotal);
    }

    /// <summary>
    /// Un pack de la maquette, compté comme le serveur le compte : la base et le bonus du pack, la remise du
    /// premier achat et de la campagne sur le tout, puis 7 % de fidélité sur ce total.
    /// </summary>
    private static PackOgrines PackDeMaquette(int id, string nom, decimal prix, long monnaie, long bonus, string? etiquette, string? badge)
    {
        // Worked example for pack 4 with the first purchase and the campaign both on: the base is
        // 50000 + 15000 = 65000, the promo is 65000 × 50 / 100 = 32500, loyalty is 97500 × 7 / 100
        // = 6825, and the total is 104325.
        var premierAchat = App.PreviewPremierAchat ? 30 : 0;
        // The arrival offer takes precedence over the campaign, in the same order as in
        // MontrerLaBoutiqueEnMaquette.
        var campagne = App.PreviewArrivee ? 50 : App.PreviewCampagne ? 20 : 0;
        var socle = monnaie + bonus;
        // The two percentages add rather than compound. Integer division truncates, so fractions
        // of a unit are dropped.
        var promo = socle * (premierAchat + campagne) / 100;
        // Loyalty applies to the base plus the promo. For pack 2 with no offer, (11000 + 0) × 7 /
        // 100 = 770.
        var fidelite = (socle + promo) * 7 / 100;
        return new PackOgrines
        {
            Id = id,
            Nom = nom,
            PrixEuros = prix,
            PrixMontant = prix,
            Devise = "EUR",
            Ogrines = socle,
            OgrinesBase = monnaie,
            BonusPackOgrines = bonus,
            BonusPourcent = premierAchat + campagne,
            BonusOgrines = promo,
            FideliteOgrines = fidelite,
            OgrinesTotal = socle + promo + fidelite,
            PourcentPremierAchat = premierAchat,
            PourcentCampagne = campagne,
            Etiquette = etiquette,
            Badge = badge,
        };
    }

    // La session gardée : on salue sans redemander la connexion, sauf si la fenêtre n'est pas là pour le montrer
    private void EntrerAvecLaSessionGardee()
    {
        // When the window is hidden or minimized, or the language chooser is showing, it unlocks
        // with the second argument false and no greeting starts.
        if (!IsVisible || WindowState == WindowState.Minimized || LangueHost.Visibility == Visibility.Visible)
        {
            Deverrouiller(true, false);
            return;
        }

        // The greeting is prepared before the new Entree replaces any older one.
        _signInPanel.PreparerLeSalut(_session);
        var entree = PreparerLEntree();
        Deverrouiller(true, true);
        // Fire-and-forget: the window unlocks without waiting for the greeting.
        _ = SaluerLaSessionGardeeAsync(entree);
    }

    private async Task SaluerLaSessionGardeeAsync(Entree entree)
    {
        // Started before the pause, so the Discord check runs alongside the 450 ms delay and the
        // session wait.
        var rappelDiscord = _signInPanel.FautIlRappelerDiscordAsync(_sessionTranchee.Task);
        await Task.Delay(450);
        // During each await another entry may have replaced _entree; a different reference means
        // this greeting is stale and stops.
        if (_entree != entree)
            return;

        var pseudo = _session.PseudoHorsLigne;
        if (pseudo == null)
        {
            // Waits at most 2.5 s for the session. If that times out, the session may still be
            // null and pseudo stays null.
            await Task.WhenAny(_sessionTranchee.Task, Task.Delay(TimeSpan.FromSeconds(2.5)));
            if (_entree != entree)
                return;

            var session = _session.Current;
            // An account without a nickname gets the nickname chooser instead of a launch.
            if (session != null && session.SansPseudo)
            {
                _signInPanel.MontrerLeChoixDuPseudo(false);
                return;
            }
            // A blank nickname becomes null. Reaching session.Nickname implies session is
            // non-null, because IsNullOrWhiteSpace is true for null.
            pseudo = string.IsNullOrWhiteSpace(session?.Nickname) ? null : session.Nickname;
        }

        // A pending Discord reminder takes precedence over launching.
        if (await rappelDiscord)
        {
            if (_entree != entree)
                return;
            _signInPanel.MontrerLeRappelDiscord(false, SignInPanel.EtatRappel.Rappel, null);
            return;
        }

        if (_entree != entree)
            return;
        // Lancer may receive a null nickname here.
        entree.Lancer(pseudo, false);
    }

    private void EntrerDepuisLaPorte()
    {
        // A blank nickname is turned into null before use.
        var pseudo = _session.Current?.Nickname;
        if (string.IsNullOrWhiteSpace(pseudo))
            pseudo = null;

        var enCours = _entree;
        // A running entry is relaunched with true. The early return also skips the three follow-up
        // calls at the end.
        if (enCours != null)
        {
            enCours.Lancer(pseudo, true);
            return;
        }

        // Same visibility test as EntrerAvecLaSessionGardee, but the language chooser is not
        // checked.
        if (IsVisible && WindowState != WindowState.Minimized)
        {
            var entree = PreparerLEntree();
            Deverrouiller(true, true);
            entree.Lancer(pseudo, true);
        }
        else
        {
            Deverrouiller(true, false);
        }

        RelancerLOngletOuvert();
        RegarderLesVotesTouteDeSuite();
        OuvrirLaPageEnAttente();
    }

    /// <summary>
    /// Ending the previous Entree first keeps a single live entry; the new reference is what stale
    /// async steps compare against.
    /// </summary>
    private Entree PreparerLEntree()
    {
        _entree?.Terminer();
        SignInHost.Visibility = Visibility.Visible;
        _entree = new Entree(this);
        return _entree;
    }

    /// <summary>
    /// Only calls Terminer and leaves _entree in place, so EntrerDepuisLaPorte can still find it
    /// and call Lancer on it.
    /// </summary>
    private void InterrompreLEntree()
    {
        _entree?.Terminer();
    }

    /// <summary>
    /// The nickname-choice preview and the Discord-reminder preview each return early, in that
    /// order, before any entry is prepared.
    /// </summary>
    private void MontrerLEntreeEnMaquette()
    {
        if (App.PreviewChoixPseudo)
        {
            Verrouiller(null);
            _signInPanel.MontrerLeChoixDuPseudo(false);
            return;
        }

        if (App.PreviewRappelDiscord is { } rappel)
        {
            Verrouiller(null);
            // Any value other than "attente" or "lie" shows the plain reminder.
            var etatRappel = rappel switch
            {
                "attente" => SignInPanel.EtatRappel.Attente,
                "lie" => SignInPanel.EtatRappel.Lie,
                _ => SignInPanel.EtatRappel.Rappel,
            };
            _signInPanel.MontrerLeRappelDiscord(false, etatRappel, "Gardienne-des-Neiges");
            return;
        }

        // With the sign-in panel shown, the launch waits 1200 ms instead of 600.
        var avecPanneau = App.PreviewEntreeConnexion;
        if (avecPanneau)
            _signInPanel.Prepare(_session, null);
        else
            _signInPanel.PreparerLeSalut(_session);

        var entree = PreparerLEntree();
        var depart = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(avecPanneau ? 1200 : 600) };
        depart.Tick += (_, _) =>
        {
            // The timer is stopped in its first Tick, so the entry launches only once.
            depart.Stop();
            entree.Lancer(App.PreviewPseudo ?? "Ashkore", avecPanneau);
        };
        depart.Start();
    }

    // Le nouveau client n'est proposé à part que tant que l'interrupteur ne l'a pas déjà choisi
    private bool BetaDuNouveauClient =>
        !_interrupteurTs && (App.BetaClientTs || (_session?.Current?.ClientTs?.Beta ?? false));

    /// <summary>
    /// Returns while the arrow button is not yet available.
    /// </summary>
    private void PoserLaFlecheDuNouveauClient()
    {
        if (PlayFlecheButton == null)
            return;

        // ??= assigns the placement callback only on the first call.
        NouveauClientPopup.CustomPopupPlacementCallback ??= new CustomPopupPlacementCallback(PlacerLeMenuDuNouveauClient);

        // The arrow shows only when the beta is offered, nothing is busy and the game is not
        // running. The play button's right padding then reserves LargeurDeLaFleche for it.
        var visible = BetaDuNouveauClient && !_busy && !_game.IsRunning;
        PlayFlecheButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        PlayButton.Padding = new Thickness(0, 0, visible ? LargeurDeLaFleche : 0, 0);
        if (!visible)
            NouveauClientPopup.IsOpen = false;
    }

    private void PlayFleche_Click(object sender, RoutedEventArgs e)
    {
        BasculerLeMenu(NouveauClientPopup);
    }

    // Le menu s'ouvre au-dessus du bouton, aligné sur son bord droit
    private CustomPopupPlacement[] PlacerLeMenuDuNouveauClient(Size menu, Size bouton, Point decalage)
    {
        // The 10 and 16 offsets are scaled by DPI. Example: a 300-wide button and a 200-wide menu
        // at scale 1.5 give x = 300 − 200 − 15 = 85 and y = −menu height − 24.
        var echelle = VisualTreeHelper.GetDpi(PlayButton).DpiScaleY;
        return
        [
            new CustomPopupPlacement(
                new Point(bouton.Width - menu.Width - 10 * echelle, -menu.Height - 16 * echelle),
                PopupPrimaryAxis.Horizontal),
        ];
    }

    private async void JouerNouveauClient_Click(object sender, RoutedEventArgs e)
    {
        NouveauClientPopup.IsOpen = false;
        // The same conditions are checked again because the state may have changed while the menu
        // was open.
        if (_busy || _game.IsRunning || !BetaDuNouveauClient)
            return;

        SetBusy(true);
        // The beta client is switched on only for this launch; the finally block puts back
        // _interrupteurTs.
        _config.ClientTsActif = true;
        Log.Info("Client du jeu : le nouveau client (bêta), pour ce lancement.");
        var lance = false;
        try
        {
            // Readiness is read before the update check, which may leave it false.
            _clientReady = IsClientInstalled();
            await CheckForUpdatesAsync(false);
            // Returning here still runs the finally block, which restores the setting and clears
            // busy.
            if (!_clientReady)
                return;

            lance = true;
            await LancerLeJeuAsync();
        }
        finally
        {
            _config.ClientTsActif = _interrupteurTs;
            // Re-read after the setting is restored, so readiness reflects the client chosen by
            // the switch.
            _clientReady = IsClientInstalled();
            Log.Info(_interrupteurTs ? "Client du jeu : le client TS (interrupteur allume)." : "Client du jeu : le client Flash.");
            // Busy is cleared when no launch was attempted, or when it is already false. After a
            // launch that leaves _busy true, it stays set.
            if (!lance || !_busy)
                SetBusy(false);
        }
    }

    private void Titre_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        AjusterLaBarreDeTitre();
    }

    // Le pseudo prend la place qui reste entre les deux côtés de la barre de titre
    private void AjusterLaBarreDeTitre()
    {
        // Does nothing while any of the named elements is null.
        if (TitreGrille == null || TitreGauche == null || TitreDroite == null || CarteCompte == null || AccountName == null)
            return;

        var droiteSansCarte = TitreDroite.ActualWidth - CarteCompte.ActualWidth;
        // Only the account card's width is subtracted out of the right side, so the card itself
        // does not reduce the nickname's room. After the margins, a remaining 314 is capped to 160
        // and 30 is raised to 48.
        var largeur = Math.Clamp(TitreGrille.ActualWidth - TitreGauche.ActualWidth - droiteSansCarte - 16 - AutourDuPseudo, 48, 160);
        // Ignores changes of half a pixel or less, so setting MaxWidth does not keep re-triggering
        // layout and SizeChanged for sub-pixel differences.
        if (Math.Abs(AccountName.MaxWidth - largeur) > 0.5)
            AccountName.MaxWidth = largeur;
    }

    private void PoserLigneDEtat()
    {
        if (StatusText == null)
            return;

        var titre = _statutTitre;
        var detail = _statutDetail;
        // Counts as in progress while the button shows progress, or while busy before the game
        // runs.
        var enCours = PlayButton.EnProgression || (_busy && !_game.IsRunning);
        var population = PopulationFraiche;
        // Ready, and each error key below, are recognised by comparing localized text with the
        // title.
        var pret = titre == Loc.T("statut.pret");
        // Maintenance requires a fresh population reporting offline. A null population (stale or
        // unknown) gives the unknown state instead.
        var maintenance = !enCours && _clientReady && population is { EnLigne: false } && pret;
        var inconnu = !enCours && _clientReady && pret && population == null;
        var erreur = ClesDErreur.Any(cle => Loc.T(cle) == titre);

        string? pinceau;
        // The first matching branch picks the colour. A running game shows success unless the
        // title is an error. Before the check has run, outside the preview, the dot is hidden.
        if (_game.IsRunning && !erreur)
            pinceau = "Success";
        else if (enCours)
            pinceau = "AccentLight";
        else if (erreur || (_verificationFaite && !_clientReady))
            pinceau = "Danger";
        else if (!_verificationFaite && !App.IsPreview)
            pinceau = null;
        else if (maintenance || inconnu || titre == Loc.T("statut.serveurinjoignable"))
            pinceau = "Ogrine";
        else
            pinceau = "Success";

        // Only the displayed title changes; _statutTitre keeps the ready text.
        if (maintenance)
            titre = Loc.T("pied.maintenance");
        else if (inconnu)
            titre = Loc.T("pied.etatinconnu");

        // The player count is added only when online and nothing is in progress: zero or fewer,
        // one, or the formatted count.
        if (!enCours && population is { EnLigne: true })
        {
            var joueurs = population.Joueurs;
            detail = Joindre(detail, joueurs switch
            {
                <= 0 => Loc.T("accueil.population.aucun"),
                1 => Loc.T("accueil.population.un"),
                _ => Loc.F("accueil.population", Formats.Nombre(joueurs)),
            });
        }

        StatusText.Text = titre;
        StatusText.ToolTip = titre;
        SubStatusText.Text = detail;
        SubStatusText.ToolTip = string.IsNullOrWhiteSpace(detail) ? null : detail;
        SubStatusText.Visibility = string.IsNullOrWhiteSpace(detail) ? Visibility.Collapsed : Visibility.Visible;
        PlayButton.Maintenance = maintenance;
        PoserPointDeStatut(pinceau);
    }

    private void PoserPointDeStatut(string? pinceau)
    {
        if (pinceau == null)
        {
            StatutPoint.Visibility = Visibility.Collapsed;
            return;
        }

        // FindResource throws if the key is not found. The same brush fills both the halo and the
        // core.
        var couleur = (Brush)FindResource(pinceau);
        StatutHalo.Fill = couleur;
        StatutCoeur.Fill = couleur;
        StatutPoint.Visibility = Visibility.Visible;
    }

    private static string Joindre(string? a, string? b)
    {
        // Blank parts are skipped: ("a", null) gives "a", ("a", "b") gives "a · b", and two blanks
        // give "".
        return string.Join(" · ", new[] { a, b }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    private void MontrerProgression(UpdateProgress p)
    {
        // Reports arriving when neither busy nor running are dropped.
        if (!_busy && !_game.IsRunning)
            return;

        PlayButton.EnProgression = true;
        PlayButton.Indetermine = p.Indeterminate;
        // Indeterminate reports show the checking label and the raw status with no detail.
        if (p.Indeterminate)
        {
            PlayButton.LibelleProgression = Loc.T("pied.bouton.verification");
            PlayButton.SousLibelle = "";
            _statutTitre = p.Status;
            _statutDetail = "";
            _statutRefabricable = null;
            PoserLigneDEtat();
            return;
        }

        PlayButton.Pourcent = p.Percent;
        // Floor keeps 99.7 showing as 99 rather than rounding up to 100 before the end.
        PlayButton.LibelleProgression = Loc.F("pied.pourcent", Math.Floor(p.Percent).ToString("0", Formats.Culture));
        PlayButton.SousLibelle = Loc.T(p.Telechargement ? "pied.bouton.maj" : "pied.bouton.verification");
        _statutRefabricable = null;

        // File, speed and time left are shown only when a file is named and the total size is
        // positive.
        if (p.Fichier is { } fichier && p.OctetsTotal > 0)
        {
            _statutTitre = Loc.T("pied.maj.titre");
            _statutDetail = DetailDuTelechargement(fichier, p.Octets, p.OctetsTotal);
        }
        else
        {
            _statutTitre = p.Status;
            _statutDetail = "";
        }
        PoserLigneDEtat();
    }

    // Le fichier en cours, puis la vitesse lissée et le temps restant dès qu'il y a de quoi les mesurer
    private string DetailDuTelechargement(string fichier, long octets, long total)
    {
        var maintenant = Environment.TickCount64;
        // A first sample (−1 sentinel) or a byte count that went down restarts the measurement
        // with zero speed and shows only the file.
        if (_octetsReleves < 0 || octets < _octetsReleves)
        {
            _octetsReleves = octets;
            _instantReleve = maintenant;
            _octetsParSeconde = 0;
            return fichier;
        }

        var secondes = (maintenant - _instantReleve) / 1000d;
        // Samples closer together than 0.2 s are not measured, which avoids noisy or near-zero
        // divisions.
        if (secondes >= 0.2)
        {
            var vitesse = (octets - _octetsReleves) / secondes;
            // Exponential smoothing: a speed of 2 MB/s and a new sample of 4 MB/s give 2 × 0.7 + 4
            // × 0.3 = 2.6 MB/s.
            _octetsParSeconde = _octetsParSeconde <= 0 ? vitesse : _octetsParSeconde * 0.7 + vitesse * 0.3;
            _octetsReleves = octets;
            _instantReleve = maintenant;
        }

        // Below 1 KiB/s the speed and time left are left out.
        if (_octetsParSeconde < 1024)
            return fichier;

        var debit = Loc.F("pied.maj.vitesse", (_octetsParSeconde / 1048576d).ToString("0.0", Formats.Culture));
        // The remaining bytes are clamped at zero, so an overshoot never gives a negative time.
        var reste = TimeSpan.FromSeconds(Math.Max(0L, total - octets) / _octetsParSeconde);
        return Joindre(Joindre(fichier, debit), Loc.F("pied.maj.reste", Formats.Duree(reste)));
    }

    private void TerminerProgression()
    {
        PlayButton.EnProgression = false;
        PlayButton.Indetermine = false;
        PlayButton.Pourcent = 0;
        // −1 makes the next download take the first-sample branch in DetailDuTelechargement.
        _octetsReleves = -1;
        _octetsParSeconde = 0;
        PoserLigneDEtat();
    }

    private void MontrerLePiedEnMaquette()
    {
        // Marks the check as done and the client as ready so PoserLigneDEtat picks real colours.
        _verificationFaite = true;
        _clientReady = true;
        if (App.PreviewSurvol)
            DiscordButton.Tag = "survol";

        switch (App.PreviewPied)
        {
            case "pret":
                _populationConnue = new PopulationPublique(true, 214);
                SetStatus(() => (Loc.T("statut.pret"), Loc.T("statut.ajour")));
                break;
            case "maintenance":
                _populationConnue = new PopulationPublique(false, 0);
                SetStatus(() => (Loc.T("statut.pret"), Loc.T("statut.ajour")));
                break;
            case "inconnu":
                _populationConnue = null;
                SetStatus(() => (Loc.T("statut.pret"), Loc.T("statut.ajour")));
                break;
            default:
                // Setting busy keeps MontrerProgression from dropping the report.
                _busy = true;
                _populationConnue = new PopulationPublique(true, 214);
                MontrerProgression(new UpdateProgress("", 64, false, "maps/dofus.d2p", 0, 180000000, true));
                // With the smoothed speed at zero, 115200000 − 102197658 = 13002342 bytes in one
                // second shows as 12.4, and the 64800000 bytes left take about 5 s.
                _octetsReleves = 102197658;
                _instantReleve = Environment.TickCount64 - 1000;
                _statutDetail = DetailDuTelechargement("maps/dofus.d2p", 115200000, 180000000);
                PoserLigneDEtat();
                RepairButton.IsEnabled = false;
                PlayButton.IsEnabled = false;
                // Returns early, so the download preview skips the arrow and the beta menu.
                return;
        }

        PlayButton.IsEnabled = true;
        RepairButton.IsEnabled = true;
        PoserLaFlecheDuNouveauClient();
        if (App.PreviewMenuBeta)
            Dispatcher.BeginInvoke(new Action(() => NouveauClientPopup.IsOpen = PlayFlecheButton.IsVisible), DispatcherPriority.ApplicationIdle);
    }

    // Passé PopulationPerimee, on ne dit plus « en ligne » ; l'aperçu garde toujours la sienne
    private PopulationPublique? PopulationFraiche =>
        App.IsPreview || (_populationLueLe is { } lueLe && DateTime.UtcNow - lueLe <= PopulationPerimee)
            ? _populationConnue
            : null;
}
