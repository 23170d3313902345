using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using GameLauncher.Core;
using GameLauncher.Ui;

namespace GameLauncher;

public partial class MainWindow : Window
{
    /// <summary>
    ///     Un gain de tirage : son detail, le choix du serveur et le bouton Envoyer.
    /// </summary>
    private Border LigneDeGain(GainDeTirage gain, List<ServeurCadeau> serveurs)
    {
        StackPanel pile = new();
        Border ligne = new()
        {
            Background = (Brush)FindResource("BgPanel"),
            BorderBrush = (Brush)FindResource("Stroke"),
            BorderThickness = new(1),
            CornerRadius = new(8),
            Padding = new(12, 10, 12, 12),
            Margin = new(0, 0, 0, 8),
            Child = pile
        };

        pile.Children.Add(TexteDeCadeau(Loc.T("cadeaux.genre.tirage").ToUpperInvariant(), "TextMuted", 10, FontWeights.SemiBold));
        // Un gain peut compter plusieurs objets : on le titre alors d'apres son tirage, et c'est
        // AjouterLesObjetsDuLot qui les montre un par un.
        bool plusieurs = gain.Objets.Count > 1;
        // Example: one object with NomObjet "Potion" and Quantite 3 gives "3 × Potion". Several
        // objects, or an empty or null name, fall back to the draw's title.
        string nom = plusieurs
            ? gain.Tirage
            : gain.NomObjet is { Length: > 0 } singulier
                ? gain.Quantite > 1 ? $"{gain.Quantite} × {singulier}" : singulier
                : gain.Tirage;
        pile.Children.Add(TexteDeCadeau(nom, "TextStrong", 15, FontWeights.SemiBold, new(0, 2, 0, 2), "FontDisplay"));

        if (plusieurs)
            AjouterLesObjetsDuLot(pile, gain.Objets);
        else
            // Avec une seule recompense le nom affiche deja l'objet, on garde le detail du tirage.
            pile.Children.Add(TexteDeCadeau(gain.Tirage, "TextMuted", 11, null, new(0, 0, 0, 6), "FontBody"));

        if (gain.Ogrines > 0)
            pile.Children.Add(TexteDeCadeau(Loc.F("cadeaux.tirage.ogrines", gain.Ogrines), "Success", 12, null,
                new(0, 0, 0, 6)));

        pile.Children.Add(TexteDeCadeau(
            Loc.F("cadeaux.tirage.limite", HeureServeur.VersZone(gain.AReclamerAvant).ToString("dd/MM/yyyy HH:mm")),
            "TextMuted", 11, null, new(0, 0, 0, 10)));

        // Only a non-null `_discord` that is not linked stops here. When `_discord` is null the
        // row goes on to server selection.
        if (_discord is { Lie: false })
        {
            pile.Children.Add(TexteDeCadeau(Loc.T("cadeaux.tirage.liaison"), "TextMain", 12));
            return ligne;
        }

        if (serveurs.Count == 0)
        {
            pile.Children.Add(TexteDeCadeau(Loc.T("cadeaux.aucunserveur"), "TextMuted", 12));
            return ligne;
        }

        // Un seul serveur s'affiche en clair, plusieurs s'offrent en choix.
        ServeurCadeau choisi = serveurs[0];
        List<(Border Pastille, ServeurCadeau Serveur)> pastilles = [];
        WrapPanel choix = new();
        // With a single server the pills are still built into `choix`, but `choix` is never added
        // to the page, so `choisi` stays `serveurs[0]`.
        if (serveurs.Count == 1)
        {
            TextBlock ligneServeur = TexteDeCadeau(Loc.T("cadeaux.serveur") + " ", "TextMuted", 12, null, new(0, 0, 0, 8));
            ligneServeur.Inlines.Add(new Run(choisi.Nom) { Foreground = (Brush)FindResource("TextStrong"), FontWeight = FontWeights.SemiBold });
            pile.Children.Add(ligneServeur);
        }
        else
        {
            pile.Children.Add(TexteDeCadeau(Loc.T("cadeaux.serveur"), "TextMuted", 11, null, new(0, 0, 0, 6)));
            pile.Children.Add(choix);
        }

        foreach (ServeurCadeau serveur in serveurs)
        {
            Border pastille = new()
            {
                BorderThickness = new(1),
                CornerRadius = new(14),
                Padding = new(14, 6, 14, 6),
                Margin = new(0, 0, 6, 6),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = new TextBlock { Text = serveur.Nom, FontFamily = (FontFamily)FindResource("FontDisplay"), FontSize = 12.5 }
            };
            pastilles.Add((pastille, serveur));
            choix.Children.Add(pastille);
        }

        // Each click handler captures the same `choisi` variable as the send handler. A click
        // updates it and repaints every pill from the shared list.
        foreach ((Border pastille, ServeurCadeau serveur) in pastilles)
            pastille.MouseLeftButtonUp += (_, _) =>
            {
                choisi = serveur;
                AppliquerLesPastillesServeur(pastilles, choisi);
            };
        // Paints the initial state, with the first server selected.
        AppliquerLesPastillesServeur(pastilles, choisi);

        Button envoyer = new() { Content = Loc.T("cadeaux.envoyer"), Style = (Style)FindResource("PlayButton"), Height = 32, MinWidth = 104, FontSize = 13 };
        TextBlock erreur = TexteDeCadeau("", "Danger", 11, null, new(0, 0, 10, 0));
        erreur.VerticalAlignment = VerticalAlignment.Center;
        DockPanel barreDEnvoi = new() { Margin = new(0, 4, 0, 0), LastChildFill = true };
        DockPanel.SetDock(envoyer, Dock.Right);
        barreDEnvoi.Children.Add(envoyer);
        barreDEnvoi.Children.Add(erreur);
        pile.Children.Add(barreDEnvoi);

        // The send handler reads the captured `choisi` when clicked, so a server chosen on a pill
        // after the row is built is the one sent. The button stays disabled until a result or an
        // exception comes back, which blocks a second send of the same gain.
        envoyer.Click += async (_, _) =>
        {
            if (choisi is null)
                return;
            envoyer.IsEnabled = false;
            erreur.Text = "";
            string message;
            try
            {
                EnvoiCadeau? envoi = App.IsPreview
                    ? await SimulerLEnvoiAsync(choisi)
                    : await _earnService.EnvoyerGainAsync(gain.Id, choisi.Id);
                // A missing reply counts as an error. A refusal shows the server's own message, or
                // the localized refusal text when it is null. Any other result is shown as
                // delivered, naming the server from the reply or else the chosen one.
                message = envoi is null ? Loc.T("cadeaux.tirage.erreur")
                    : envoi.Resultat == OrigineDuCadeau.Refuse.Envoi() ? envoi.Message ?? Loc.T("cadeaux.tirage.refuse")
                    : OrigineDuCadeau.Remis.MessageDApres(envoi.Serveur ?? choisi.Nom);
            }
            catch
            {
                message = Loc.T("cadeaux.tirage.erreur");
            }

            // This block shows success as well as failure messages, despite its name.
            erreur.Text = message;
            envoyer.IsEnabled = true;
            // Not awaited, so the message and the re-enabled button appear without waiting for the
            // refresh.
            _ = ChargerLeParrainageAsync();
        };

        return ligne;
    }

    /// <summary>
    ///     Le detail d'un gain fait de plusieurs objets : cinq lignes au plus, le reste derriere une info-bulle.
    /// </summary>
    private void AjouterLesObjetsDuLot(StackPanel pile, List<ObjetDeTirage> objets)
    {
        static string Libelle(ObjetDeTirage o)
        {
            // An object without a name is shown by its item id, e.g. "#1234".
            string nom = o.Nom is { Length: > 0 } n ? n : $"#{o.ItemId}";
            return o.Quantite > 1 ? $"{o.Quantite} × {nom}" : nom;
        }

        StackPanel liste = new() { Margin = new(0, 4, 0, 8) };
        const int affiches = 5;
        // Five lines at most. With 5 objects all 5 are listed. With 6, 4 are listed and the fifth
        // line says 2 others, so the summary line takes the last slot instead of adding a sixth.
        int montres = objets.Count <= affiches ? objets.Count : affiches - 1;
        foreach (ObjetDeTirage objet in objets.Take(montres))
        {
            TextBlock ligne = TexteDeCadeau("• " + Libelle(objet), "TextMain", 12);
            // Long labels are trimmed on one line, and the tooltip keeps the full text.
            ligne.TextWrapping = TextWrapping.NoWrap;
            ligne.TextTrimming = TextTrimming.CharacterEllipsis;
            ligne.ToolTip = Libelle(objet);
            liste.Children.Add(ligne);
        }

        if (objets.Count > montres)
        {
            TextBlock autres = TexteDeCadeau(Loc.F("cadeaux.tirage.autres", objets.Count - montres), "TextMuted", 11);
            autres.TextWrapping = TextWrapping.NoWrap;
            // The hidden objects are listed one per line in the tooltip of the summary line.
            autres.ToolTip = string.Join(Environment.NewLine, objets.Skip(montres).Select(Libelle));
            liste.Children.Add(autres);
        }

        pile.Children.Add(liste);
    }

    private static async Task<EnvoiCadeau?> SimulerLEnvoiAsync(ServeurCadeau serveur)
    {
        await Task.Delay(700);
        return new EnvoiCadeau { Resultat = "Remis", Serveur = serveur.Nom };
    }

    private async Task<EnvoiCadeau?> EnvoyerLeCadeauAsync(CadeauEnAttente cadeau, ServeurCadeau serveur)
    {
        // En apercu, le bouton simule un envoi reussi sans parler au serveur.
        if (App.IsPreview)
        {
            await Task.Delay(700);
            return new EnvoiCadeau { Resultat = "Envoye", Serveur = serveur.Nom };
        }

        return await _earnService.EnvoyerCadeauAsync(cadeau.Palier, serveur.Id);
    }

    /// <summary>
    /// An unknown reward key is shown as it arrives, untranslated.
    /// </summary>
    private static string NomDuCadeau(CadeauEnAttente cadeau) => cadeau.Recompense switch
    {
        "TitreParrain" => Loc.T("cadeaux.nom.titreparrain"),
        "TitreLegende" => Loc.T("cadeaux.nom.titrelegende"),
        "Ornement" => Loc.T("cadeaux.nom.ornement"),
        _ => cadeau.Recompense
    };

    private TextBlock TexteDeCadeau(string texte, string pinceau, double taille,
        FontWeight? graisse = null, Thickness? marge = null, string police = "FontBody") => new()
    {
        Text = texte,
        Foreground = (Brush)FindResource(pinceau),
        FontFamily = (FontFamily)FindResource(police),
        FontSize = taille,
        FontWeight = graisse ?? FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap,
        LineHeight = taille + 5,
        Margin = marge ?? new Thickness(0)
    };

    /// <summary>
    /// Falls back to Paths.Root when GetDirectoryName returns null, as it does for a root path.
    /// </summary>
    private string AppDir() => Path.GetDirectoryName(Paths.Resolve(_config.GameExePath)) ?? Paths.Root;

    /// <summary>
    ///     Le menu Options regroupe tout ce qui n'est pas le jeu : demarrage automatique, reduction dans la zone de
    ///     notification, notification de fin de telechargement, masquage de l'espace streamer. Chaque case
    ///     s'applique aussitot, sans bouton Enregistrer.
    /// </summary>
    private void Options_Click(object sender, RoutedEventArgs e)
    {
        if (!BasculerLeMenu(OptionsPopup))
            return;
        // Les handlers restent muets pendant que les cases reprennent la config.
        _optionsReady = false;
        // Each assignment raises the box's Checked or Unchecked event. Without the flag, each one
        // would save the config again, and the startup box would rewrite the shortcut.
        StartupCheck.IsChecked = _config.StartWithWindows;
        TrayCheck.IsChecked = _config.CloseToTray;
        MajNotifCheck.IsChecked = _config.TelechargementNotification;
        StreamerMasqueCheck.IsChecked = _config.EspaceStreamerMasque;
        StartupHint.Text = TexteDemarrageAutomatique();
        _optionsReady = true;
    }

    /// <summary>
    ///     Quand une strategie d'entreprise l'interdit, le joueur voit pourquoi la
    ///     commande reste indisponible au lieu de chercher un bouton qui ne fait rien.
    /// </summary>
    private static string TexteDemarrageAutomatique() =>
        StartupShortcut.DesactiveParWindows() ? Loc.T("options.demarrage.desactiveparwindows") : Loc.T("options.demarrage.aide");

    private void Startup_Changed(object sender, RoutedEventArgs e)
    {
        if (!_optionsReady)
            return;

        bool voulu = StartupCheck.IsChecked == true;
        // The wish is saved before the shortcut is written, so it is kept even if Windows refuses.
        _config.StartWithWindows = voulu;
        _config.Save();

        // Si Windows refuse l'ecriture du raccourci, l'aide dit pourquoi rien ne change
        // et le journal garde la cause technique.
        bool fait = StartupShortcut.Appliquer(voulu, demandeExplicite: true);
        StartupHint.Text = TexteDemarrageAutomatique();
        // Only a failure to enable replaces the hint. When disabling, the status reports success
        // whatever Appliquer returned.
        if (voulu && !fait)
        {
            StartupHint.Text = Loc.F("options.demarrage.echec", Paths.LogFile);
            return;
        }

        SetStatus(Loc.T(voulu ? "statut.demarrage.active" : "statut.demarrage.desactive"));
    }

    private void Tray_Changed(object sender, RoutedEventArgs e)
    {
        if (!_optionsReady)
            return;

        _config.CloseToTray = TrayCheck.IsChecked == true;
        _config.Save();
        SetStatus(Loc.T(_config.CloseToTray ? "statut.tray.reduire" : "statut.tray.fermer"));
    }

    private void StreamerMasque_Changed(object sender, RoutedEventArgs e)
    {
        if (!_optionsReady)
            return;
        _config.EspaceStreamerMasque = StreamerMasqueCheck.IsChecked == true;
        _config.Save();
        AppliquerLEspaceStreamer();
        _parrainageLe = DateTime.MinValue; // l'onglet est remplace ou reapparait
        if (_onglet == Onglet.Parrainage)
            _ = ChargerLeParrainageAsync();
    }

    /// <summary>Vraie pour un streamer reel comme pour le compte d’essai, tant que l’espace n’est pas masque.</summary>
    private bool EspaceStreamerAffiche => (_espaceStreamer is not null || _ecranEssai) && !_config.EspaceStreamerMasque;

    /// <summary>
    ///     L’onglet parrainage cede sa place a l’espace streamer s’il est affiche. La case de masquage n’apparait
    ///     que pour qui a un espace streamer.
    /// </summary>
    private void AppliquerLEspaceStreamer()
    {
        bool affiche = EspaceStreamerAffiche;
        OngletParrainage.Content = Loc.T(affiche ? "onglet.streamer" : "onglet.parrainage");
        _espaceOnglets.Visibility = affiche ? Visibility.Visible : Visibility.Collapsed;
        _parrainagePanel.Visibility = affiche ? Visibility.Collapsed : Visibility.Visible;
        // Unlike the tab, this ignores EspaceStreamerMasque, so a player who hid the space can
        // still find the box and show it again.
        StreamerMasqueCheck.Visibility = _espaceStreamer is null && !_ecranEssai ? Visibility.Collapsed : Visibility.Visible;
    }

    private async Task DecouvrirLEspaceStreamerAsync()
    {
        if (App.IsPreview)
            return;

        // The streamer lookup is made only after the session is ready.
        await AttendreLaSessionAsync();
        EspaceStreamerReponse? reponse = await _earnService.GetEspaceStreamerAsync();
        // With no reply the current state and tabs are left unchanged.
        if (reponse is null)
            return;

        _espaceStreamer = reponse.Streamer;
        // A real streamer space takes precedence. The admin trial is tried only when the reply has
        // no streamer.
        if (_espaceStreamer is not null)
        {
            _streamerPanel.Simulation = false;
            _streamerPanel.Poser(_espaceStreamer);
            _espaceOnglets.ActiverLesRaccourcis(this);
        }
        else if (await _espaceOnglets.EssayerEnAdminAsync())
        {
            // Compte d’essai : l’admin voit l’espace streamer avec de fausses donnees, aucun compte reel n’est touche.
            _ecranEssai = true;
            _espaceSimule = EspaceDeMaquette();
            _streamerPanel.Simulation = true;
            _streamerPanel.Poser(_espaceSimule);
            _espaceOnglets.ActiverLesRaccourcis(this);
        }

        AppliquerLEspaceStreamer();
    }

    private static EspaceStreamerState EspaceDeMaquette()
    {
        // Every date is relative to now, so the mock always shows the same mix: current week
        // codes, codes ending in 20 or 28 days, and one already expired.
        DateTime maintenant = DateTime.UtcNow;
        return new EspaceStreamerState
        {
            Nom = "Kalvane",
            Chaine = "kalvane",
            LogoAValider = "/media/streamers/a-valider/kalvane.png?v=0000000000000000",
            CodeParrainage = "ESAI-7K2F",
            CodeStreamer = "KALVANE",
            Filleuls = 14,
            Amenes = 7,
            Monnaie = 2400,
            PourcentParrain = 20,
            Paliers =
            [
                new() { Seuil = 5, Quantite = 1, Coffre = "coffre-coiffes", Atteint = true },
                new() { Seuil = 10, Quantite = 1, Coffre = "coffre-capes", Prochain = true },
                new() { Seuil = 20, Quantite = 2, Coffre = "coffre-familiers" },
                new() { Seuil = 35, Quantite = 2, Coffre = "coffre-montiliers" },
                new() { Seuil = 50, Quantite = 3, Coffre = "coffre-boucliers" },
                new() { Seuil = 75, Quantite = 3, Coffre = "coffre-coiffes" }
            ],
            Codes =
            [
                new() { Id = 1, Code = "KALVANE-7KQ4-M2XD", Recompense = "monnaie", Monnaie = 250, Etat = "Disponible", FinLe = maintenant.AddDays(3), DeLaSemaine = true, Supprimable = true },
                new() { Id = 2, Code = "KALVANE-H3PZ-9QWE", Recompense = "monnaie", Monnaie = 250, Etat = "Donne", FinLe = maintenant.AddDays(3), DeLaSemaine = true, Supprimable = true },
                new() { Id = 4, Code = "KALVANE-K8MN-4CXF", Recompense = "monnaie", Monnaie = 500, Etat = "Utilise", FinLe = maintenant.AddDays(3), UtiliseLe = maintenant.AddDays(-1), Personnage = "Tenebrae", DeLaSemaine = true },
                new() { Id = 6, Code = "KALVANE-C0IF-FE5A", Recompense = "coffre-coiffes", Etat = "Disponible", FinLe = maintenant.AddDays(28) },
                new() { Id = 3, Code = "KALVANE-2RTY-UV8B", Recompense = "coffre-capes", Etat = "Donne", FinLe = maintenant.AddDays(20) },
                new() { Id = 7, Code = "KALVANE-FAM1-L4ER", Recompense = "coffre-familiers", Etat = "Disponible", FinLe = maintenant.AddDays(28) },
                new() { Id = 8, Code = "KALVANE-M0NT-1L3R", Recompense = "coffre-montiliers", Etat = "Disponible", FinLe = maintenant.AddDays(28) },
                new() { Id = 9, Code = "KALVANE-B0UC-L1ER", Recompense = "coffre-boucliers", Etat = "Disponible", FinLe = maintenant.AddDays(28) },
                new() { Id = 5, Code = "KALVANE-5GHJ-WE3R", Recompense = "monnaie", Monnaie = 1000, Etat = "Expire", FinLe = maintenant.AddDays(-3) }
            ],
            Semaine = new SemaineStreamer { FinLe = maintenant.AddDays(3), Budget = 1500, Reste = 500, Minimum = 100, Pas = 50 }
        };
    }

    private void MajNotif_Changed(object sender, RoutedEventArgs e)
    {
        if (!_optionsReady)
            return;
        _config.TelechargementNotification = MajNotifCheck.IsChecked == true;
        _config.Save();
        Log.Info("Notification de fin de telechargement " + (_config.TelechargementNotification ? "activee" : "desactivee") + " par le joueur.");
    }

    private static void OpenUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return;
        try
        {
            // UseShellExecute is required for a URL to open in the default browser under .NET
            // Core, where it defaults to false.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A failure is only logged, so callers never see an exception.
            Log.Warn("Ouverture de " + url + " impossible : " + ex.Message);
        }
    }

    /// <summary>
    ///     La langue est choisie au premier demarrage du launcher. Sans choix enregistre, on ne devine
    ///     donc pas : on demande.
    /// </summary>
    private void PreparerLaLangue()
    {
        // En apercu, la langue demandee passe avant celle de Windows.
        if (App.IsPreview && App.PreviewLangue is { } essai)
        {
            Loc.Changer(essai);
            // Preview returns before any config is read or written.
            RafraichirLaLangue(Loc.Code);
            return;
        }

        // Le joueur connait deja sa langue : on ne lui repose pas la question.
        bool deja = !string.IsNullOrWhiteSpace(_config.Language);
        // The null-forgiving operator holds because `deja` already rules out null and blank
        // values.
        string defaut = deja ? _config.Language! : ClientLanguage.LangueDuSysteme();

        Loc.Changer(defaut);
        RafraichirLaLangue(defaut);

        // Langue deja enregistree : appliquee sans l'ecran du premier demarrage ni passer par PoserLaLangue,
        // qui re-enregistre la config.
        if (deja)
            return;

        // Lancement cache ou depuis le banc : la langue du systeme est enregistree sans rien demander.
        if (App.StartHidden || App.BancJouer)
        {
            // PoserLaLangue saves the code, so the next start takes the `deja` path and asks
            // nothing.
            PoserLaLangue(defaut);
            return;
        }

        // Premier demarrage : le choix de la langue s'affiche par-dessus la fenetre.
        _languePanel.LangueChoisie += (_, code) => PoserLaLangue(code);
        _languePanel.Termine += (_, _) =>
        {
            PoserLaLangue(Loc.Code);
            LangueHost.Visibility = Visibility.Collapsed;
            DemarrerLaSequence();
        };
        LangueHost.Children.Add(_languePanel);
        _languePanel.Rafraichir(defaut);
        LangueHost.Visibility = Visibility.Visible;
    }

    /// <summary>
    ///     Applique la langue au launcher et l'enregistre dans la config et aupres du jeu.
    /// </summary>
    private void PoserLaLangue(string code)
    {
        // The requested code is resolved first, and from here only the resolved code is used for
        // the display, the config and the game, which may differ from `code`.
        LangueJeu langue = ClientLanguage.Resoudre(code);
        Loc.Changer(langue.Code);
        RafraichirLaLangue(langue.Code);

        // L'apercu ne doit pas modifier les reglages du joueur.
        if (App.IsPreview)
            return;

        // Saves only on an actual change, so repeated calls with the same language do not rewrite
        // the config.
        if (_config.Language != langue.Code)
        {
            _config.Language = langue.Code;
            _config.Save();
        }

        string appDir = AppDir();
        // The game's language is written only when its folder exists, so a missing install does
        // not fail here.
        if (Directory.Exists(appDir))
            ClientLanguage.Appliquer(appDir, langue.Code);
    }

    /// <summary>Affiche les actualites dans la langue du launcher.</summary>
    private void AfficherLesActualites(List<NewsItem> actualites)
    {
        _actualites = actualites;
        // Each item is tagged with the current language before being handed to Actualites.
        foreach (NewsItem news in actualites)
            news.Langue = Loc.Code;
        Actualites.Poser(actualites);
    }
}
