/*
 * Drives part of the launcher window: the friends panel sliding in and out with its unread badge,
 * toast notifications for friend messages, votes and finished downloads, the gifts menu with
 * per-server sending, and the shutdown sequence. Toasts use two slots: _voteToast is shared by
 * friend messages and votes, and _majToast holds download toasts. Each new toast closes the one in
 * its slot, and a closed toast clears the slot only if it is still the current occupant. The gifts
 * menu is rebuilt from _cadeaux and _discord, which RafraichirLesCadeauxAsync fills from
 * EarnService, while _envoiEnCours keeps a refresh from rebuilding rows during a send. OnClosed
 * stops timers, may install a prepared launcher, and gives network goodbyes a bounded wait before
 * releasing the tray, sound and HTTP client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using GameLauncher.Core;
using GameLauncher.Ui;
using Formats = GameLauncher.Ui.Formats;
using Microsoft.Web.WebView2.Wpf;

namespace GameLauncher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shop measurements. OnClosed calls them through a null check, so they may be absent.
    /// </summary>
    MesuresBoutique? _mesuresBoutique;
    readonly LauncherConfig _config;
    SupportPanel? _supportPanel;
    AmisService? _amis;
    VoletAmis? _voletAmis;
    bool _amisEnSession;
    readonly HttpClient _http;
    readonly LanceurDuJeu _game;
    readonly SelfUpdateService _selfUpdate;
    readonly LauncherSession _session;
    readonly EarnService _earnService;
    /// <summary>
    /// Starts as CadeauxState.Vide and is replaced only by a non-null fetch result, so a failed
    /// fetch keeps the last known gifts.
    /// </summary>
    CadeauxState? _cadeaux = CadeauxState.Vide;
    /// <summary>
    /// True when the last gift fetch returned null. This lets the menu say "unreachable" rather
    /// than "nothing pending".
    /// </summary>
    bool _cadeauxInjoignables;
    /// <summary>
    /// Starts as DiscordState.Inconnu and is overwritten only by a non-null answer from the server.
    /// </summary>
    DiscordState? _discord = DiscordState.Inconnu;
    /// <summary>
    /// Set while a gift send awaits the server. It is shared by every gift row, so only one send
    /// runs at a time, and it stops Cadeaux_Click from rebuilding the list mid-send.
    /// </summary>
    bool _envoiEnCours;
    /// <summary>
    /// Slot shared by friend-message and vote toasts: showing one closes the other.
    /// </summary>
    VoteToast? _voteToast;
    /// <summary>
    /// Separate slot for download toasts, so they never replace a vote or message toast.
    /// </summary>
    VoteToast? _majToast;
    string? _discordUrl;
    string? _websiteUrl;
    TrayIcon? _tray;
    // La vérification du launcher a tourné (sur cette application-là, ou bien la maquette : on ne
    // télécharge rien pour autant). À partir de là, « Jouer » sait quoi lancer et quoi contrôler.
    bool _deverrouille;
    // Le launcher qui attend d'être installé à la fermeture : téléchargé en douce, il sera là la
    // prochaine fois qu'on ouvre l'application.
    LauncherManifest? _launcherPrepare;
    /// <summary>
    /// While true, OnClosed does not install _launcherPrepare.
    /// </summary>
    bool _preparationEnCours;

    /// <summary>
    /// Slides the panel horizontally and fades it over 170 ms. The badge button is hidden while the
    /// panel is open.
    /// </summary>
    void AfficherLeVoletDesAmis(bool ouvrir)
    {
        // Visibility is the open/closed state, so a repeated request with the same value does
        // nothing.
        if (ouvrir == (HoteAmis.Visibility == Visibility.Visible))
        {
            return;   // déjà dans le bon état (double-clic, double notification)
        }

        // Any other transform is replaced, so the cast to TranslateTransform before starting the
        // slide always holds.
        if (HoteAmis.RenderTransform is not TranslateTransform)
        {
            HoteAmis.RenderTransform = new TranslateTransform();
        }
        // Opening starts 28 px to the right and eases out to 0. Closing runs the reverse with
        // ease-in.
        var glisse = new DoubleAnimation(ouvrir ? 28 : 0, ouvrir ? 0 : 28, TimeSpan.FromMilliseconds(170)) { EasingFunction = new CubicEase { EasingMode = ouvrir ? EasingMode.EaseOut : EasingMode.EaseIn } };
        var voile = new DoubleAnimation(ouvrir ? 0 : 1, ouvrir ? 1 : 0, TimeSpan.FromMilliseconds(170));

        AmisButton.Visibility = ouvrir ? Visibility.Collapsed : Visibility.Visible;
        if (ouvrir)
        {
            // Made visible before the fade starts so the fade-in can be seen.
            HoteAmis.Visibility = Visibility.Visible;
            _voletAmis.Reveiller();

        }
        else
        {
            // On closing, the panel stays Visible during the fade. The completion handler
            // collapses it only if opacity actually ended near zero.
            _voletAmis.Endormir();
            // On cache à la FIN du voile, pas au début : si un autre clic l'inverse pendant qu'il
            // finit, on ne le cache plus.
            voile.Completed += (_, _) => { if (HoteAmis.Opacity <= 0.01) HoteAmis.Visibility = Visibility.Collapsed;};
        }
        ((TranslateTransform)HoteAmis.RenderTransform).BeginAnimation(TranslateTransform.XProperty, glisse);
        // Both animations have explicit From values, so each call restarts the slide and fade from
        // those values rather than from wherever a running animation stood.
        HoteAmis.BeginAnimation(OpacityProperty, voile);
    }

    /// <summary>
    /// The badge text caps at "99+": 150 shows "99+" and 7 shows "7". Zero hides the badge and dims
    /// the icon to 0.55 with the muted stroke.
    /// </summary>
    void PoserLaPastilleDesAmis(int nonLus)
    {
        AmisPastilleTexte.Text = nonLus > 99 ? "99+" : nonLus.ToString();
        AmisPastille.Visibility = nonLus > 0 ? Visibility.Visible : Visibility.Collapsed;
        AmisIcone.Opacity = nonLus > 0 ? 1d : 0.55;
        AmisIcone.Stroke = (System.Windows.Media.Brush)FindResource(nonLus > 0 ? "TextStrong" : "TextMuted");
    }

    /// <summary>
    /// Un message d'ami arrive : notification, sauf si le volet des amis est déjà ouvert et la
    /// fenêtre active. Un clic ouvre la conversation.
    /// </summary>
    void AnnoncerUnMessage(MessageAmi message)
    {
        // Notification is skipped only when both conditions hold. An open panel in an inactive
        // window still gets a toast.
        if (HoteAmis.Visibility == Visibility.Visible && IsActive)
        {
            return;
        }

        // Closes whatever occupies the shared slot, whether it is a vote toast or an earlier
        // message.
        _voteToast?.FermerImmediatement();
        var toast = new VoteToast(Loc.F("amis.notification", message.Pseudo), message.Contenu);
        // A click always brings the window forward. The panel and the conversation open only once
        // _deverrouille is set.
        toast.OuvertureDemandee += async (_, _) =>
        {
            AfficherFenetre();
            if (!_deverrouille)
            {
                return;
            }
            AfficherLeVoletDesAmis(true);
            await _voletAmis.OuvrirConversationAsync(message.CompteId, message.Pseudo);
        };
        // Clears the slot only if this toast is still current. A toast closed because a newer one
        // replaced it leaves the newer one referenced.
        toast.Closed += (_, _) => { if (ReferenceEquals(_voteToast, toast)) _voteToast = null; };
        _voteToast = toast;
        toast.Show();
    }
    /// <summary>
    /// An empty list shows nothing. Example: votes A (1000) and B (500) use the plural title with
    /// 2, list "A, B", and show 1500 with group separators.
    /// </summary>
    void MontrerNotificationVote(IReadOnlyList<VoteListing> votes)
    {
        if (votes.Count == 0)
        {
            return;
        }

        _voteToast?.FermerImmediatement();
        var titre = votes.Count == 1 ? Loc.T("vote.notif.titre") : Loc.F("vote.notif.titre.plusieurs", votes.Count);
        var texte = Loc.F("vote.notif.texte", string.Join(", ", votes.Select(v => v.Nom)), votes.Sum(v => v.Ogrines).ToString("N0"));
        var toast = new VoteToast(titre, texte);
        toast.OuvertureDemandee += (_, _) =>
        {
            AfficherFenetre();
            // Without the unlock, the click only shows the window and no tab is switched.
            if (_deverrouille)
            {
                ActiverOnglet(Onglet.Vote);
            }
        };
        toast.Closed += (_, _) => { if (ReferenceEquals(_voteToast, toast)) _voteToast = null; };
        _voteToast = toast;
        toast.Show();
    }

    /// <summary>
    /// Une notification maison de fin de téléchargement, quand le launcher n'est pas au premier
    /// plan : elle sait ouvrir la fenêtre. Une seule à la fois.
    /// </summary>
    void NotifierTelechargementTermine(bool premiereInstallation, int fichiers)
    {
        // No toast when the user turned the setting off or the launcher is already in the
        // foreground.
        if (!_config.TelechargementNotification || LauncherAuPremierPlan())
        {
            return;
        }
        Log.Info("Telechargement termine (" + (premiereInstallation ? "premiere installation" : fichiers + " fichier(s) mis a jour") + ") : notification affichee.");
        // Uses its own slot, so a pending vote or message toast stays on screen.
        _majToast?.FermerImmediatement();
        // A first install uses the "ready" title and text. Otherwise it uses the "done" title and
        // a text carrying the number of updated files.
        var toast = new VoteToast(Loc.T(premiereInstallation ? "maj.notif.titre.pret" : "maj.notif.titre.faite"), premiereInstallation ? Loc.T("maj.notif.texte.pret") : Loc.F("maj.notif.texte.faite", fichiers));
        toast.OuvertureDemandee += (_, _) =>
        {
            AfficherFenetre();
        };
        toast.Closed += (_, _) => { if (ReferenceEquals(_majToast, toast)) _majToast = null; };
        _majToast = toast;
        toast.Show();
    }

    /// <summary>
    /// Teardown order matters: timers and toasts first, then the launcher update, then the bounded
    /// network waits, then disposal of shared resources.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        // Stopping the timers first keeps periodic checks and balance refreshes from running
        // during teardown.
        _backgroundCheck.Stop();
        _soldeTimer.Stop();
        _voteToast?.FermerImmediatement();
        _game.DetachAndStop();

        // Si un nouveau launcher attend, on l'installe maintenant.
        if (_launcherPrepare is { } preparee && !_preparationEnCours && !App.IsPreview && !App.IsTestSite)
        {
            // The prepared launcher is applied only when its download has finished, and never in
            // preview or test-site mode.
            _selfUpdate.AppliquerALaFermeture(preparee);
        }
        // On quitte la boutique et on envoie les relevés, une seconde au plus.
        var boutiqueQuittee = QuitterLaBoutiqueALaFermeture();
        // Both tasks share one one-second bound. WaitAll with a timeout returns without cancelling
        // them, and any task exception is swallowed so closing proceeds.
        try { Task.WaitAll(new[] { boutiqueQuittee, _mesuresBoutique?.EnvoyerAsync() ?? Task.CompletedTask }, TimeSpan.FromSeconds(1)); }
        catch { /* fermeture : on ne retient pas le launcher */ }
        Atelier.Oublier();
        _tray?.Dispose();
        _tray = null;
        _voletAmis.Arreter();
        // The goodbye is sent only if a friends session was opened. The token and the wait share
        // the same budget.
        if (_amisEnSession)
        {
            // Budget : la fermeture ne doit pas attendre le réseau.
            var adieu = new CancellationTokenSource(BudgetAdieuAmis);
            try
            {
                // Task.Run keeps the async call's continuations off the UI thread, which this Wait
                // blocks. A false return means the budget ran out, which is only logged.
                if (!Task.Run(() => _amis.AnnoncerFermetureAsync(adieu.Token)).Wait(BudgetAdieuAmis))
                {
                    Log.Info("Amis : fermeture non annoncee (budget epuise).");
                }
            }
            catch (Exception ex)
            {
                Log.Info("Amis : fermeture non annoncee (" + ex.GetType().Name + ").");
            }
        }
        // The HTTP client is disposed after every step that might still use the network.
        _sound.Dispose();
        _http.Dispose();
        Log.Info("--- Fermeture du launcher ---");
        base.OnClosed(e);
    }

    void Website_Click(object sender, RoutedEventArgs e) => OpenUrl(_websiteUrl);

    void Discord_Click(object sender, RoutedEventArgs e) => OpenUrl(_discordUrl);

    /// <summary>Nom du jeu : titre de la fenêtre, titre affiché, bulle de l'icône de notification.</summary>
    void PoserLaMarque()
    {
        // Preview builds add "maquette" to the window title so they are easy to tell apart.
        Title = App.IsPreview ? Marque.Actuelle.Nom + " — maquette" : Marque.Actuelle.Nom;
        // Uppercased with Formats.Culture rather than the thread culture.
        TitreMarque.Text = Marque.Actuelle.Nom.ToUpper(Formats.Culture);
        _tray?.DefinirInfobulle(Marque.Actuelle.Nom);
    }

    /// <summary>Caché tant qu'aucun lien Discord n'est connu.</summary>
    void PoserLeLienDiscord() => DiscordButton.Visibility = string.IsNullOrWhiteSpace(_discordUrl) ? Visibility.Collapsed : Visibility.Visible;


    /// <summary>Tire les cadeaux en attente et la liaison Discord. Jamais dans la maquette.</summary>
    async Task RafraichirLesCadeauxAsync(bool forcer = false)
    {
        // Nothing is fetched in preview mode or without a signed-in session, so both states keep
        // their current values.
        if (App.IsPreview || !_session.IsSignedIn)
        {
            return;
        }
        // Throttles repeated menu openings. The timestamp is set before the awaits, so calls made
        // while a fetch is running are throttled too.
        if (!forcer && DateTime.UtcNow - _cadeauxLe < FraicheurCadeaux)
        {
            return;   // pas de nouvelle requête à chaque ouverture du menu
        }
        _cadeauxLe = DateTime.UtcNow;

        var tires = await _earnService.GetCadeauxAsync();
        // Null from the service marks the server unreachable. An empty result is a real "no
        // gifts".
        _cadeauxInjoignables = tires is null;   // injoignable ≠ aucun cadeau (menu vide explicité)
        if (tires is not null)
        {
            _cadeaux = tires;
        }
        // La liaison Discord : l'onglet Support la suit aussi.
        var etatDiscord = await _earnService.GetDiscordAsync();
        // The Discord state is kept on failure, but the support panel still receives
        // etatDiscord?.Lie, which is null in that case.
        if (etatDiscord is not null)
        {
            _discord = etatDiscord;
        }
        _supportPanel?.PoserLaLiaisonDiscord(etatDiscord?.Lie);
        // Redrawn even if neither fetch changed anything, so the icon always matches the current
        // fields.
        AfficherLIconeDesCadeaux();
    }

    void AfficherLIconeDesCadeaux()
    {
        // Counts gifts, purchases and Discord gains. For example, 2 + 1 + 3 gives a badge of "6"
        // and a tooltip with 6.
        var total = (_cadeaux?.Cadeaux.Count ?? 0) + (_cadeaux?.Achats.Count ?? 0) + (_discord?.Gains.Count ?? 0);
        if (total == 0)
        {
            // With nothing pending, the icon is muted and dimmed, with no glow and no badge.
            CadeauxIcone.Stroke = (System.Windows.Media.Brush)FindResource("TextMuted");
            CadeauxIcone.Opacity = 0.55;
            CadeauxIcone.Effect = null;
            CadeauxPastille.Visibility = Visibility.Collapsed;
            CadeauxButton.ToolTip = Loc.T("cadeaux.bouton");
            return;
        }
        CadeauxIcone.Stroke = (System.Windows.Media.Brush)FindResource("AccentLight");
        CadeauxIcone.Opacity = 1d;
        // A glow in the accent color with zero depth, so it surrounds the icon evenly.
        CadeauxIcone.Effect = new DropShadowEffect { Color = (Color)FindResource("AccentColor"), BlurRadius = 10, ShadowDepth =0, Opacity = 0.9 };
        CadeauxNombre.Text = total.ToString();
        CadeauxPastille.Visibility = Visibility.Visible;
        CadeauxButton.ToolTip = Loc.F("cadeaux.bouton.attente", total);
    }

    /// <summary>
    /// Ouvre la liste, puis tire les cadeaux ET la liaison Discord en direct. Le menu se
    /// reconstruit en place quand un nouvel état arrive.
    /// </summary>
    async void Cadeaux_Click(object sender, RoutedEventArgs e)
    {
        // BasculerLeMenu returns false when this click closed the popup.
        if (!BasculerLeMenu(CadeauxPopup))
        {
            return;   // refermé par le même clic
        }
        // Filled from the cached state first, so the menu opens at once before the live fetch.
        RemplirLesCadeaux();

        if (App.IsPreview)
        {
            return;   // la maquette ne tire personne (cf. App.IsPreview)
        }
        // The reference is captured so the list is rebuilt only if the refresh replaced _cadeaux,
        // the popup is still open and no send is running. A change in _discord alone does not
        // trigger a rebuild.
        var avant = _cadeaux;
        await RafraichirLesCadeauxAsync(forcer: true);
        if (CadeauxPopup.IsOpen && !_envoiEnCours && !ReferenceEquals(avant, _cadeaux))
        {
            RemplirLesCadeaux();
        }
    }

    void RemplirLesCadeaux()
    {
        // The whole list is rebuilt from the fields on every call, so rows never carry over stale
        // state.
        CadeauxListe.Children.Clear();
        var cadeaux = _cadeaux;
        // A null Discord state counts as no gains.
        var gains = _discord?.Gains ?? new List<GainDeTirage>();

        // The empty-menu text appears only when there are no gifts, no purchases and no gains.
        // Gains alone fall through to the normal listing.
        if (cadeaux is null || cadeaux.Cadeaux.Count + cadeaux.Achats.Count == 0)
        {
            if (gains.Count == 0)
            {
                CadeauxAide.Visibility = Visibility.Collapsed;
                // "Unreachable" is shown only when there is no gift state at all and the last
                // fetch failed.
                if (cadeaux is null && _cadeauxInjoignables)
                {
                    // Le serveur ne répond pas : « rien » ou « injoignable », ça ne se dit pas pareil.
                    CadeauxListe.Children.Add(TexteDeCadeau(Loc.T("cadeaux.injoignable"), "TextMuted", 12, police: "FontBody"));
                    return;
                }
                CadeauxListe.Children.Add(TexteDeCadeau(Loc.T("cadeaux.vide"), "TextStrong", 13, FontWeights.SemiBold, police: "FontBody"));
                CadeauxListe.Children.Add(TexteDeCadeau(Loc.T("cadeaux.vide.aide"), "TextMuted", 12, marge: new Thickness(0, 4, 0, 0), police: "FontBody"));
                // The link invitation appears only when Discord answered that the account is not
                // linked. An unknown state shows nothing.
                if (_discord is { Lie: false })
                {
                    // Compte Discord pas encore lié : on propose la liaison.
                    CadeauxListe.Children.Add(BlocDeLiaisonDiscord());
                }
                return;
            }
        }

        // The help line explains gift rows, so it is shown only when at least one gift exists.
        CadeauxAide.Visibility = cadeaux is { Cadeaux.Count: > 0 } ? Visibility.Visible : Visibility.Collapsed;
        // Lignes d'achats d'abord, puis gains Discord, puis cadeaux :
        // les achats viennent juste d'être payés (confirmation en tête), les autres sont des bonus.
        if (cadeaux is not null)
        {
            // Purchases are listed in reverse of their received order.
            foreach (var achat in cadeaux.Achats.AsEnumerable().Reverse())
            {
                CadeauxListe.Children.Add(LigneDAchat(achat, cadeaux.Serveurs));
            }
        }
        foreach (var gain in gains)
        {
            // Gains use the server list carried by the Discord state, not the one from the gift
            // state.
            CadeauxListe.Children.Add(LigneDeGain(gain, _discord?.Serveurs ?? new List<ServeurCadeau>()));
        }
        // Placed after the gains and before the gifts.
        if (_discord is { Lie: false })
        {
            // Le lien Discord se place juste au-dessus des cadeaux.
            CadeauxListe.Children.Add(BlocDeLiaisonDiscord());
        }
        if (cadeaux is not null)
        {
            foreach (var cadeau in cadeaux.Cadeaux)
            {
                CadeauxListe.Children.Add(LigneDeCadeau(cadeau, cadeaux.Serveurs));
            }
        }
    }

    /// <summary>Le bloc « Discord » du menu des cadeaux : invite à lier son compte.</summary>
    Border BlocDeLiaisonDiscord()
    {
        // A bordered card with an uppercase title, a help line and a button. Only the button
        // reacts.
        var contenu = new StackPanel();
        var bloc = new Border
        {
            Background = (System.Windows.Media.Brush)FindResource("BgPanel"),
            BorderBrush = (System.Windows.Media.Brush)FindResource("Stroke"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 6),
            Margin = new Thickness(0, 12, 0, 8),
            Child = contenu
        };
        contenu.Children.Add(TexteDeCadeau(Loc.T("discord.titre").ToUpperInvariant(), "TextMuted", 10, FontWeights.SemiBold, police: "FontBody"));
        contenu.Children.Add(TexteDeCadeau(Loc.T("discord.lier.aide"), "TextMain", 12, marge: new Thickness(0, 4, 0, 4), police: "FontBody"));
        var ouvrir = new Button
        {
            Content = Loc.T("cadeaux.discord.ouvrir"),
            Style = (System.Windows.Style)FindResource("GhostButton"),
            Foreground = (System.Windows.Media.Brush)FindResource("AccentLight"),
            Height = 30,
            FontSize = 12.5,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(-12, 0, 0, 0)   // bord à bord avec le texte
        };
        // The button opens the account page, where the linking is done.
        ouvrir.Click += (_, _) => OuvrirMonCompte();
        contenu.Children.Add(ouvrir);
        return bloc;
    }

    /// <summary>
    /// Builds one gift card. The chosen server is local to this card and read by its send handler.
    /// </summary>
    Border LigneDeCadeau(CadeauEnAttente cadeau, List<ServeurCadeau> serveurs)
    {
        var pile = new StackPanel();
        var ligne = new Border
        {
            Background = (System.Windows.Media.Brush)FindResource("BgPanel"),
            BorderBrush = (System.Windows.Media.Brush)FindResource("Stroke"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 12),
            Margin = new Thickness(0, 0, 0, 8),
            Child = pile
        };
        // Only the genre "ornement" gets the ornament label; every other value is shown as a
        // title.
        var genre = Loc.T(cadeau.Genre == "ornement" ? "cadeaux.genre.ornement" : "cadeaux.genre.titre");
        pile.Children.Add(TexteDeCadeau(genre.ToUpperInvariant(), "TextMuted", 10, FontWeights.SemiBold, police: "FontBody"));
        pile.Children.Add(TexteDeCadeau(NomDuCadeau(cadeau), "TextStrong", 15, FontWeights.SemiBold, marge: new Thickness(0, 2, 0, 10), police: "FontDisplay"));

        // With no server, the card shows a message and has no send button.
        if (serveurs.Count == 0)
        {
            pile.Children.Add(TexteDeCadeau(Loc.T("cadeaux.aucunserveur"), "TextMuted", 12, police: "FontBody"));
            return ligne;
        }

        // The first server is preselected, so a send always has a target.
        ServeurCadeau choisi = serveurs[0];
        var pastilles = new List<(Border, ServeurCadeau)>();
        var rangee = new WrapPanel();
        // With one server, its name is shown inline. The pill row is still built but never added
        // to the card.
        if (serveurs.Count == 1)
        {
            var unique = TexteDeCadeau(Loc.T("cadeaux.serveur") + " ", "TextMuted", 12, marge: new Thickness(0, 0, 0, 8), police: "FontBody");
            unique.Inlines.Add(new System.Windows.Documents.Run(choisi.Nom) { Foreground = (System.Windows.Media.Brush)FindResource("TextStrong"), FontWeight = FontWeights.SemiBold });
            pile.Children.Add(unique);
        }
        else
        {
            pile.Children.Add(TexteDeCadeau(Loc.T("cadeaux.serveur"), "TextMuted", 11, marge: new Thickness(0, 0, 0, 6), police: "FontBody"));
            pile.Children.Add(rangee);
        }
        foreach (var serveur in serveurs)
        {
            var pastille = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14, 6, 14, 6),
                Margin = new Thickness(0, 0, 6, 6),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = new TextBlock { Text = serveur.Nom, FontFamily = (System.Windows.Media.FontFamily)FindResource("FontDisplay"), FontSize = 12.5 }
            };
            pastilles.Add((pastille, serveur));
            rangee.Children.Add(pastille);
        }
        // The local function reassigns the captured choisi, so the send handler reads whatever was
        // picked last.
        void choisir(ServeurCadeau serveur)
        {
            choisi = serveur;
            AppliquerLesPastillesServeur(pastilles, choisi);
        }
        foreach (var (pastille, serveur) in pastilles)
        {
            pastille.MouseLeftButtonUp += (_, _) => choisir(serveur);
        }
        // Applies the initial highlight to the preselected server.
        choisir(choisi);

        var envoyer = new Button { Content = Loc.T("cadeaux.envoyer"), Style = (System.Windows.Style)FindResource("PlayButton"), Height = 32, MinWidth = 104, FontSize = 13 };
        var erreur = TexteDeCadeau("", "Danger", 11, marge: new Thickness(0, 0, 10, 0), police: "FontBody");
        erreur.VerticalAlignment = VerticalAlignment.Center;
        var pied = new DockPanel { Margin = new Thickness(0, 4, 0, 0), LastChildFill = true };
        // Docked right before being added, so the error text, added last, fills the remaining
        // width.
        DockPanel.SetDock(envoyer, Dock.Right);
        pied.Children.Add(envoyer);
        pied.Children.Add(erreur);
        pile.Children.Add(pied);

        envoyer.Click += async (_, _) =>
        {
            // The flag is shared by all rows, so a click on another card while a send runs is
            // ignored.
            if (_envoiEnCours)
            {
                return;
            }
            _envoiEnCours = true;
            envoyer.IsEnabled = false;
            erreur.Text = "";

            var envoi = await EnvoyerLeCadeauAsync(cadeau, choisi);
            // The button is re-enabled before the outcome is shown, so a failed send can be
            // retried.
            _envoiEnCours = false;
            envoyer.IsEnabled = true;

            // Resultat is parsed by enum name. A null response or an unknown name falls to the
            // generic error.
            switch (Enum.TryParse(envoi?.Resultat, out OrigineDuCadeau code) ? code : (OrigineDuCadeau?)null)
            {
                case OrigineDuCadeau.Envoye:
                    // Je retire la ligne tout de suite : le serveur se met à jour dans la foulée.
                    _cadeaux?.Cadeaux.Remove(cadeau);
                    // The gift is removed locally, then the icon and list are redrawn, which
                    // discards this card.
                    AfficherLIconeDesCadeaux();
                    RemplirLesCadeaux();
                    break;
                case OrigineDuCadeau.DejaEnvoye:
                    erreur.Text = Loc.T("cadeaux.dejaenvoye");
                    break;
                case OrigineDuCadeau.HorsJeu:
                    erreur.Text = Loc.T("cadeaux.horsjeu");
                    break;
                case OrigineDuCadeau.Indisponible:
                    erreur.Text = Loc.T("cadeaux.indisponible");
                    break;
                case OrigineDuCadeau.Refuse:
                    // A successful parse means the response was non-null. The server's own message
                    // is preferred to the default refusal text.
                    erreur.Text = envoi!.Message ?? Loc.T("cadeaux.tirage.refuse");
                    break;
                default:
                    erreur.Text = Loc.T("cadeaux.erreur");
                    break;
            }
        };
        return ligne;
    }

    /// <summary>Les pastilles des serveurs d'un cadeau : celle du serveur choisi s'allume, les autres s'éteignent.</summary>
    void AppliquerLesPastillesServeur(List<(Border Pastille, ServeurCadeau Serveur)> pastilles, ServeurCadeau choisi)
    {
        // Compared by reference, so choisi must be one of the instances stored in the list, as
        // LigneDeCadeau passes it.
        foreach (var (pastille, serveur) in pastilles)
        {
            var actif = ReferenceEquals(serveur, choisi);
            // The active pill gets the glass fill, the accent border and strong semibold text.
            pastille.Background = (System.Windows.Media.Brush)FindResource(actif ? "GlassFill" : "BgPanelHover");
            pastille.BorderBrush = (System.Windows.Media.Brush)FindResource(actif ? "Accent" : "Stroke");
            // This cast holds because every pill's child is the TextBlock created in
            // LigneDeCadeau.
            var texte = (TextBlock)pastille.Child;
            texte.Foreground = (System.Windows.Media.Brush)FindResource(actif ? "TextStrong" : "TextMain");
            texte.FontWeight = actif ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }
}
