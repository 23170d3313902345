/*
 * Fills every panel of the window with fixed demonstration data and no network or patching, locks
 * and unlocks the window behind the sign-in panel, and handles the help and wiki shortcuts.
 * ShowPreview builds each state object by hand and hands it to its panel, then defers the gift
 * popup, the account page and a vote notification through the dispatcher and a one-shot timer.
 * SpriteDeMaquette and ImageDeMaquette find demo images in local folders taken from the
 * App.Preview* settings instead of downloading them. Verrouiller hides the tabs, body and footer,
 * clears the gift and Discord state and shows the sign-in host. Deverrouiller undoes this, starts
 * the account, gift, shop and almanax refreshes, and starts the startup sequence at most once,
 * guarded by _sequenceLancee.
 */
using GameLauncher.Core;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Shell;
using System.Windows.Threading;
using SysPath = System.IO.Path;

namespace GameLauncher;

public partial class MainWindow : Window
{
    // ═══════════════════════════════ MAQUETTE ═══════════════════════════════

    /// Monte l'interface sans réseau et sans patch : trois actualités,
    /// l'almanax, les streams, les portails, les classements et les gains,
    /// tous de démonstration.
    private void ShowPreview()
    {
        // The brand name is followed by a preview marker in the window title, so this window can't
        // be taken for a live session.
        Title = Marque.Actuelle.Nom + " — maquette";
        // The three news items are passed in the order written, newest first.
        AfficherLesActualites(new List<NewsItem>
        {
            new NewsItem
            {
                Date = "8 sept. 2026",
                Title = "Refonte du launcher",
                Body = "Nouvelle interface alignée sur le style du site.",
            },
            new NewsItem
            {
                Date = "2 sept. 2026",
                Title = "Kolizéum : la saison 3 est ouverte",
                Body = "Nouvelles récompenses, file d'attente revue et classement "
                     + "remis à zéro pour tout le monde.",
            },
            new NewsItem
            {
                Date = "27 août 2026",
                Title = "Donjon Hypogée",
                Body = "Mécaniques complètes.",
            },
        });
        // One complete almanax day is given. When no preview icon is set, the offering's icon is
        // an empty string.
        Almanax.PoserAsync(new AlmanaxDuJour(
            Disponible: true,
            CalendarId: 8,
            Jour: new AlmanaxJour(
                Numero: 23,
                Mois: "Fraouctor",
                Protecteur: "Septangel"),
            Meryde: "Foluk",
            BonusTitre: "Butin",
            Bonus: "Les chances d'obtenir du butin sont augmentées de 75 % sur les monstres des Plaines Herbeuses.",
            Offrande: new AlmanaxOffrande(
                ObjetId: 8756,
                Nom: "Duvet du Kilibriss",
                Quantite: 2,
                Icone: App.PreviewIcone ?? "")));
        // Two partners are live and one is offline, each with a different language, so both the
        // live and the offline look appear.
        _streamsPanel.Poser(new StreamsPublics(2, new[]
        {
            new StreamPartenaire(Nom: "Marlowin", Adresse: "https://kick.com/marlowin", EnDirect: true, Image: "", Langues: new[] { "fr" }),
            new StreamPartenaire(Nom: "Exemple Live", Adresse: "https://kick.com/exemple", EnDirect: true, Image: "", Langues: new[] { "es" }),
            new StreamPartenaire(Nom: "Autre Streamer", Adresse: "https://kick.com/autre", EnDirect: false, Image: "", Langues: new[] { "en" }),
        }));
        // Closing times are taken from UtcNow, so countdowns always look current. One portal
        // closes in 5 h 40 and one in 12 minutes. The closed portal has null zone, coordinates and
        // closing time. Sprites are null unless a --sprites folder is given.
        PortailsAccueil.Poser(new EtatDesPortails(true, 200,
        [
            new Portail(
                Dimension: 1,
                Nom: "Enutrosor",
                Ouvert: true,
                Zone: "Plaines de Cania",
                X: 4,
                Y: -19,
                FermeLe: DateTime.UtcNow.AddHours(5).AddMinutes(40),
                Sprite: SpriteDeMaquette(2720)),
            new Portail(
                Dimension: 2,
                Nom: "Xélorium",
                Ouvert: false,
                Zone: null,
                X: null,
                Y: null,
                FermeLe: null,
                Sprite: SpriteDeMaquette(3031)),
            new Portail(
                Dimension: 3,
                Nom: "Srambad",
                Ouvert: true,
                Zone: "Forêt des Abraknydes",
                X: -22,
                Y: 8,
                FermeLe: DateTime.UtcNow.AddMinutes(12),
                Sprite: SpriteDeMaquette(2893)),
        ]));
        // The harvest panel builds its own demo content from three preview settings.
        _moissonPanel.Poser(Ui.MoissonPanel.Maquette(App.PreviewMoissonFinie, App.PreviewPortraits, App.PreviewDofus));
        // No one signs in during preview, so the account block is made visible here directly.
        AccountBlock.Visibility = Visibility.Visible;
        // Two pending gifts. The server list has one entry, or two when the multi-server preview
        // setting is on.
        _cadeaux = new CadeauxState
        {
            Cadeaux =
            [
                new CadeauEnAttente { Palier = 1, Recompense = "TitreParrain", Genre = "titre", Id = 1002 },
                new CadeauEnAttente { Palier = 3, Recompense = "Ornement", Genre = "ornement", Id = 162 },
            ],
            Serveurs = App.PreviewMultiServeur
                // Le mois se joue sur tous les mondes : un compte qui y joue sur
                // plusieurs serveurs les voit tous dans la liste.
                ? new List<ServeurCadeau>
                {
                    new ServeurCadeau { Id = 200, Nom = Marque.Actuelle.Nom, Personnages = true },
                    new ServeurCadeau { Id = 2, Nom = "Rushu" },
                }
                : new List<ServeurCadeau>
                {
                    new ServeurCadeau { Id = 200, Nom = Marque.Actuelle.Nom, Personnages = true },
                },
        };
        // Serveurs gets the same list object as _cadeaux.Serveurs, so the gift and Discord views
        // show the same servers. NomDiscord stays null unless the preview says the account is
        // linked.
        _discord = new DiscordState
        {
            Lie = App.PreviewDiscordLie,
            NomDiscord = App.PreviewDiscordLie ? "orbelin" : null,
            Serveurs = _cadeaux.Serveurs,
            Gains =
            [
                new GainDeTirage
                {
                    // This first gain has no Objets list, while the second lists six objects, so
                    // both ways a gain can look are shown.
                    Id = 1,
                    Tirage = "Grand tirage de Noël",
                    Ogrines = 5000,
                    ItemId = 6832,
                    Quantite = 1,
                    NomObjet = "Dofus Émeraude",
                    AReclamerAvant = DateTime.UtcNow.AddDays(6),
                },
                new GainDeTirage
                {
                    Id = 2,
                    Tirage = "1000 membres sur le Discord",
                    Ogrines = 1000,
                    ItemId = 8854,
                    Quantite = 1,
                    AReclamerAvant = DateTime.UtcNow.AddDays(2),
                    Objets =
                    [
                        new ObjetDeTirage { ItemId = 8854, Quantite = 1, Nom = "Coiffe du Bouftou Royal" },
                        new ObjetDeTirage { ItemId = 548, Quantite = 10, Nom = "Potion de Rappel" },
                        new ObjetDeTirage { ItemId = 7910, Quantite = 1, Nom = "Parchemin de caractéristique : Sagesse supérieure" },
                        new ObjetDeTirage { ItemId = 2012, Quantite = 3, Nom = "Gelée Bleutée" },
                        new ObjetDeTirage { ItemId = 1728, Quantite = 1, Nom = "Cape Bouffante" },
                        new ObjetDeTirage { ItemId = 6894, Quantite = 2, Nom = "Pain aux céréales" },
                    ],
                },
            ],
        };
        // Refreshes the gift icon once the demo gift state is in place. Verrouiller makes the same
        // call after clearing that state.
        AfficherLIconeDesCadeaux();
        if (App.PreviewCadeaux)
        {
            // ApplicationIdle priority runs this only after the dispatcher has finished pending
            // layout and rendering work, so the window is on screen before the popup is filled and
            // opened.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                RemplirLesCadeaux();
                CadeauxPopup.IsOpen = true;
            }), DispatcherPriority.ApplicationIdle);
        }
        if (App.PreviewCompte)
        {
            // Deferred in the same way as the gift popup, so the account page opens over a window
            // that is already shown.
            Dispatcher.BeginInvoke(new Action(OuvrirMonCompte), DispatcherPriority.ApplicationIdle);
        }
        // Each emblem is attached to one row only: the top guild and the top alliance. Every other
        // row has no emblem.
        var emblemeApprouve = new RankingEmblem
        {
            BackgroundShape = 1, BackgroundColor = 0x2E5AAC, SymbolShape = 1, SymbolColor = 0xE0B44A,
        };
        var emblemeRefuse = new RankingEmblem
        {
            BackgroundShape = 2, BackgroundColor = 0x990000, SymbolShape = 2, SymbolColor = 0xFFFFFF,
        };
        // Stored in a field rather than handed to a panel here. There are four boards: level and
        // achievements show a podium of 3, guilds and alliances a podium of 1.
        _previewRankings = new Rankings
        {
            GeneratedAt = DateTime.UtcNow,
            Boards =
            [
                new RankingBoard
                {
                    // On the level board, Value holds the level and Xp holds the experience behind
                    // it. Only the three podium rows carry a Look string.
                    Key = "level",
                    Title = "Niveau",
                    Unit = "niveau",
                    Podium = 3,
                    Rows =
                    [
                        new RankingRow
                        {
                            Place = 1,
                            Id = 1,
                            Name = "Orbelin",
                            Value = 200,
                            Xp = 1_573_892_104,
                            Detail = "Les Gardiens du Krosmoz",
                            Look = "{1|80,2124,1430,287,197,44|1=16765564,2=16355883,3=16777185,4=2910064,5=14420423|140}",
                        },
                        new RankingRow
                        {
                            Place = 2,
                            Id = 2,
                            Name = "Ly",
                            Value = 199,
                            Xp = 1_402_118_330,
                            Detail = "Aube",
                            Look = "{1|81,2132,1250,461,462|1=16103775,2=15430419,3=16777185,4=14432786,5=14432786|140}",
                        },
                        new RankingRow
                        {
                            Place = 3,
                            Id = 3,
                            Name = "Perceneige-du-Nord",
                            Value = 197,
                            Xp = 1_288_740_512,
                            Look = "{1|90,2140,2550,3159,3160,63|1=16762983,2=14774542,3=5792768,4=5845776,5=16422159|140}",
                        },
                        new RankingRow { Place = 4, Id = 4, Name = "Tarma", Value = 194, Xp = 1_104_220_870, Detail = "Aube" },
                        new RankingRow { Place = 5, Id = 5, Name = "Kelio", Value = 191, Xp = 991_003_477, Detail = "Les Gardiens du Krosmoz" },
                        new RankingRow { Place = 6, Id = 6, Name = "Sardine", Value = 188, Xp = 902_551_038 },
                        new RankingRow { Place = 7, Id = 7, Name = "Ombrelune", Value = 185, Xp = 844_019_265, Detail = "Nocturne" },
                    ],
                },
                new RankingBoard
                {
                    Key = "achievements",
                    Title = "Succès",
                    Unit = "points",
                    Podium = 3,
                    Rows =
                    [
                        new RankingRow
                        {
                            // On the achievements board, Value is the points total and Detail
                            // carries the level as text.
                            Place = 1, Id = 8, Name = "Perceneige-du-Nord", Value = 4_820, Detail = "Niveau 197",
                            Look = "{1|90,2140,2550,3159,3160,63|1=16762983,2=14774542,3=5792768,4=5845776,5=16422159|140}",
                        },
                        new RankingRow
                        {
                            Place = 2, Id = 9, Name = "Orbelin", Value = 4_415, Detail = "Niveau 200",
                            Look = "{1|80,2124,1430,287,197,44|1=16765564,2=16355883,3=16777185,4=2910064,5=14420423|140}",
                        },
                        new RankingRow
                        {
                            Place = 3, Id = 10, Name = "Sardine", Value = 3_990, Detail = "Niveau 188",
                            Look = "{1|81,2132,1250,461,462|1=16103775,2=15430419,3=16777185,4=14432786,5=14432786|140}",
                        },
                        new RankingRow { Place = 4, Id = 11, Name = "Ly", Value = 3_120, Detail = "Niveau 199" },
                    ],
                },
                new RankingBoard
                {
                    Key = "guilds",
                    Title = "Guildes",
                    Unit = "xp",
                    Podium = 1,
                    Rows =
                    [
                        new RankingRow { Place = 1, Id = 12, Name = "Les Gardiens du Krosmoz", Value = 8_842_190_337, Detail = "42 membres", Emblem = emblemeApprouve },
                        new RankingRow { Place = 2, Id = 13, Name = "Aube", Value = 4_120_558_741, Detail = "17 membres" },
                        new RankingRow { Place = 3, Id = 14, Name = "Nocturne", Value = 1_877_204_013, Detail = "8 membres" },
                        new RankingRow { Place = 4, Id = 15, Name = "Solo", Value = 90_218_440, Detail = "1 membre" },
                    ],
                },
                new RankingBoard
                {
                    Key = "alliances",
                    Title = "Alliances",
                    Unit = "territoires",
                    Podium = 1,
                    Rows =
                    [
                        new RankingRow { Place = 1, Id = 12, Name = "Pacte du Krosmoz", Value = 12, Detail = "4 guildes · 87 membres", Extra = "[PACTE]", Emblem = emblemeRefuse },
                        new RankingRow { Place = 2, Id = 13, Name = "Aurore", Value = 5, Detail = "2 guildes · 31 membres", Extra = "[AUBE]" },
                        new RankingRow { Place = 3, Id = 14, Name = "Les Sans-Nom", Value = 1, Detail = "1 guilde · 8 membres", Extra = "[SSN]" },
                        new RankingRow { Place = 4, Id = 15, Name = "Crepuscule", Value = 0, Detail = "1 guilde · 3 membres", Extra = "[CREP]" },
                    ],
                },
            ],
        };
        // Avec plusieurs mondes, le panel des classements reçoit la liste des
        // serveurs.
        if (App.PreviewMultiServeur)
        {
            // Two servers for the multi-server preview. The active id set below is 1, which
            // matches the first entry.
            _serveurs =
            [
                new RankingServerInfo(1, "Jiva", true),
                new RankingServerInfo(2, "Rushu", false),
            ];
            _serveurActif = 1;
            // The rankings panel gets the server list and the active id only in multi-server mode.
            // In single-server mode _serveurs is left untouched.
            _rankingsPanel.PoserLesServeurs(_serveurs, _serveurActif);
        }
        // Three vote sites. Only the second has a waiting time, 5382 s, which is 1 h 29 min 42 s,
        // and only it opens in the system browser. The timer's filter later keeps the listings
        // with AttenteSecondes at most zero, so the second one is left out.
        var votesMaquette = new List<VoteListing>
        {
            new() { Cle = "maquette-1", Nom = "Serveur-Privé.net", Ogrines = 34, Double = true },
            new()
            {
                Cle = "maquette-2",
                Nom = "RPG-Paradize",
                Ogrines = 34,
                Double = true,
                AttenteSecondes = 5382, // 1 h 29
                NavigateurSysteme = true,
            },
            new() { Cle = "maquette-3", Nom = "Top-Serveurs", Ogrines = 34, Double = true },
        };
        // Les paliers : 34 points comptés, remise à zéro la veille du premier
        // du mois suivant à 22 h UTC.
        var maintenant = DateTime.UtcNow;
        // In month M this gives the 1st of M+1 at 22:00 UTC. AddMonths carries December over into
        // the next year. RemiseAZero then subtracts one day, which lands on the last day of M at
        // 22:00 UTC.
        var prochaineMensuelle = new DateTime(maintenant.Year, maintenant.Month, 1, 22, 0, 0, DateTimeKind.Utc)
            .AddMonths(1);
        // Compte is 34 and the thresholds go up as 0, 15, 40, 80, 150, so the count lies between
        // the entries at 15 and 40.
        _votePanel.MontrerMaquette(new EarnState
        {
            Vote = new VoteState
            {
                Disponible = true,
                Multiplicateur = 2,
                DernierJourOperation = 3,
                Listings = votesMaquette,
                Paliers = new PaliersState
                {
                    Compte = 34,
                    RemiseAZero = prochaineMensuelle.AddDays(-1),
                    Seuils =
                    [
                        new Palier { A = 0, Valeur = 15 },
                        new Palier { A = 15, Valeur = 17 },
                        new Palier { A = 40, Valeur = 20 },
                        new Palier { A = 80, Valeur = 22 },
                        new Palier { A = 150, Valeur = 25 },
                    ],
                },
            }
        });
        // Actifs is 3, which matches the three referred players marked Actif. The two inactive
        // ones show 4 and 11 votes against the rule of 20. Only the tiers at 1 and 3 are marked
        // reached, which fits three active players.
        _parrainagePanel.MontrerMaquette(new ParrainageState
        {
            Code = "ESAI-7K2F",
            Gains = 1250,
            Actifs = 3,
            RegleActif = new RegleActif { Votes = 20 },
            Filleuls =
            [
                new FilleulVu { Nom = "Nymeria", Niveau = 87, Actif = true },
                new FilleulVu { Nom = "Kraz", Niveau = 61, Actif = true },
                new FilleulVu { Nom = "Pouicpouic", Niveau = 52, Actif = true },
                new FilleulVu { Nom = "Elyndra", Niveau = 23, Votes = 4 },
                new FilleulVu { Nom = "Mistigri", Niveau = 12, Votes = 11 },
            ],
            Paliers =
            [
                new PalierParrainage { A = 1, Recompense = "TitreParrain", Atteint = true },
                new PalierParrainage { A = 3, Recompense = "Ornement", Atteint = true },
                new PalierParrainage { A = 5, Recompense = "Ogrines", Ogrines = 2000 },
                new PalierParrainage { A = 7, Recompense = "TitreLegende" },
                new PalierParrainage { A = 10, Recompense = "Dragodinde" },
            ],
        });
        // A 2-second timer is used only to show the vote notification after the window has
        // settled.
        var notificationMaquette = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2),
        };
        notificationMaquette.Tick += (_, _) =>
        {
            // The timer is stopped first thing in Tick, so it fires only once.
            notificationMaquette.Stop();
            // Only listings with no time left to wait are passed on, so the second site is not in
            // the notification.
            MontrerNotificationVote(votesMaquette.Where(v => v.AttenteSecondes <= 0).ToList());
        };
        // The timer is local to this method and only the Tick handler refers to it.
        notificationMaquette.Start();
    }

    /// <summary>Le sprite d'un portail de la maquette : « id.png » dans le dossier --sprites, s'il est donné.</summary>
    private static string? SpriteDeMaquette(int sprite) =>
        App.PreviewSprites is { } dossier ? SysPath.Combine(dossier, sprite + ".png") : null;

    /// <summary>
    /// Une image de la maquette, sans réseau : un fichier local tel quel ; sinon, d'après le nom de son fichier,
    /// une icône de compteur dans le dossier --icones-compteurs, toute autre image du site dans le dossier
    /// --vignettes. Sans fichier, la place reste vide.
    /// </summary>
    private static System.Windows.Media.ImageSource? ImageDeMaquette(string chemin)
    {
        // An empty or whitespace path gives null, and the image slot stays empty.
        if (string.IsNullOrWhiteSpace(chemin))
            return null;
        // Any query string is cut off before the file name is taken. For example,
        // ".../compteurs/icone/x?v=1" gives "x".
        var nom = SysPath.GetFileName(chemin.Split('?')[0]);
        // First choice is an existing local file used as given. Next, a path containing
        // "/compteurs/icone/" is looked up in the counter-icon folder with ".png" added. Any other
        // path is looked up by its bare file name in the thumbnails folder.
        var fichier = File.Exists(chemin) ? chemin
            : chemin.Contains("/compteurs/icone/") ? Dans(App.PreviewIconesCompteurs, nom + ".png")
            : Dans(App.PreviewVignettes, nom);
        // Null here means the folder is not set, the name is empty, or the file does not exist.
        if (fichier is null)
            return null;
        try
        {
            // The bitmap is set up between BeginInit and EndInit, because WPF applies those
            // settings only inside that pair.
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open after
            // loading.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // GetFullPath turns a relative path into an absolute one, because building a Uri from
            // a relative path fails.
            image.UriSource = new Uri(SysPath.GetFullPath(fichier));
            image.EndInit();
            // Freezing makes the bitmap read-only, so it can be used from any thread.
            image.Freeze();
            return image;
        }
        catch (Exception ex)
        {
            // A file that can't be decoded is logged as a warning and gives null instead of
            // throwing, so one bad file leaves only its own slot empty.
            Log.Warn("Maquette : image " + fichier + " illisible (" + ex.Message + ").");
            return null;
        }

        // The combined path is returned only when a folder is set, the name is not empty, and the
        // file exists there. Otherwise the result is null.
        static string? Dans(string? dossier, string nom) =>
            dossier is not null && nom.Length > 0 && File.Exists(SysPath.Combine(dossier, nom)) ? SysPath.Combine(dossier, nom) : null;
    }

    // ══════════════════════════════ lien de porte ══════════════════════════════

    /// La porte se ferme : la barre de titre rend la main au glisseur, l'encadré
    /// de connexion prend tout l'espace, et plus rien n'est commandable.
    /// "annonce" est transmise à l'encadré de connexion et journalisée.
    private void Verrouiller(string? annonce)
    {
        InterrompreLEntree();
        // Both flags are cleared, so the window counts as locked and no close is still pending.
        _deverrouille = false;
        _porteAFermer = false;
        // The sign-in panel receives the current session and the message, which may be null.
        _signInPanel.Prepare(_session, annonce);
        Onglets.Visibility = Visibility.Collapsed;
        AccountBlock.Visibility = Visibility.Collapsed;
        OptionsButton.Visibility = Visibility.Collapsed;
        // The language button stays available while locked, so the language can be changed before
        // signing in. Deverrouiller hides it again unless the door is kept open.
        LangueButton.Visibility = Visibility.Visible;
        // Every popup is closed, so none stays open over the sign-in panel.
        OptionsPopup.IsOpen = false;
        AccountPopup.IsOpen = false;
        LanguePopup.IsOpen = false;
        FermerMonCompte();
        OublierLaBoutique();
        CadeauxPopup.IsOpen = false;
        // Gift and Discord state are dropped, and _cadeauxLe goes back to the earliest date, so
        // nothing from this account carries over to the next sign-in.
        _cadeaux = null;
        _discord = null;
        _cadeauxLe = DateTime.MinValue;
        AfficherLIconeDesCadeaux();
        Corps.Visibility = Visibility.Collapsed;
        Pied.Visibility = Visibility.Collapsed;
        PortailsAccueil.Masquer();
        TitreMarque.Visibility = Visibility.Collapsed;
        // The title bar loses its border while locked. Deverrouiller puts back a 1-pixel bottom
        // border.
        BarreDeTitre.BorderThickness = new Thickness();
        SignInHost.Visibility = Visibility.Visible;
        // When the message is null, the log records that no session is saved on this computer.
        Log.Info("Porte fermee : " + (annonce ?? "aucune session enregistree sur ce poste") + ".");
    }

    /// La porte s'ouvre : l'onglet d'origine, les rafraîchissements du compte,
    /// des cadeaux, de la boutique et de l'almanax, puis les séquences de
    /// démarrage si elles n'ont pas encore été lancées.
    private void Deverrouiller(bool lancerLaSequence = true, bool garderLaPorte = false)
    {
        // With garderLaPorte set, the sign-in host and the language button stay visible while the
        // rest of the window opens.
        _deverrouille = true;
        if (!garderLaPorte)
        {
            SignInHost.Visibility = Visibility.Collapsed;
        }
        TitreMarque.Visibility = Visibility.Visible;
        BarreDeTitre.BorderThickness = new Thickness(0, 0, 0, 1);
        Onglets.Visibility = Visibility.Visible;
        OptionsButton.Visibility = Visibility.Visible;
        if (!garderLaPorte)
        {
            LangueButton.Visibility = Visibility.Collapsed;
        }
        LanguePopup.IsOpen = false;
        Corps.Visibility = Visibility.Visible;
        Pied.Visibility = Visibility.Visible;
        // The account bar is refreshed before the tab is activated.
        RefreshAccountBar();
        // Verrouiller does not change _onglet, so the tab open before locking comes back.
        ActiverOnglet(_onglet);
        // The streamer check and the gift, shop and almanax refreshes are started one after
        // another without waiting for each other. Gifts and the shop are asked to reload rather
        // than reuse what they hold.
        DecouvrirLEspaceStreamerAsync();
        RafraichirLesCadeauxAsync(forcer: true);
        RafraichirLaBoutiqueAsync(rafraichir: true);
        RafraichirLAlmanaxAsync();
        if (!lancerLaSequence || _sequenceLancee)
        {
            // Un mot de passe s'est ressaisi : le patch et le jeu continuent
            // de tourner, ils n'ont pas à repartir de zéro.
            return;
        }

        // The flag is set before the sequence starts, so a later unlock returns early instead of
        // starting it a second time.
        _sequenceLancee = true;
        StartupSequenceAsync();
    }

    /// La pastille s'éteint dès qu'il n'y a plus de courrier à lire.
    private void RafraichirLaPastilleDAide()
    {
        // The count of unread help messages drives both badges, the tab badge and the button
        // badge.
        var attente = _supportPanel.NonLues;
        OngletAideBadge.Visibility =
            attente > 0 ? Visibility.Visible : Visibility.Collapsed;
        BoutonAideBadge.Visibility = OngletAideBadge.Visibility;
        // Counts above 9 show as "9+". For example, 12 shows "9+", while 9 shows "9".
        OngletAideBadgeTexte.Text = attente > 9 ? "9+" : attente.ToString();
        BoutonAideBadgeTexte.Text = OngletAideBadgeTexte.Text;
        // The tooltip is localized again on each refresh, so it follows the current language.
        OngletAideBadge.ToolTip = Ui.Loc.T("aide.titre");
        BoutonAideBadge.ToolTip = OngletAideBadge.ToolTip;
    }

    /// "Assistance" ouvre l'onglet d'aide ; deuxième clic, il se ferme et
    /// rend l'onglet précédent.
    private void Aide_Click(object sender, RoutedEventArgs e)
    {
        if (_onglet == Onglet.Aide)
        {
            // If the remembered tab is the help tab itself, the home tab is shown instead. Without
            // this, the second click would leave help open.
            ActiverOnglet(_ongletAvantLAide == Onglet.Aide ? Onglet.Accueil : _ongletAvantLAide);
            return;
        }
        // The current tab is remembered before switching, so the next click can go back to it.
        _ongletAvantLAide = _onglet;
        ActiverOnglet(Onglet.Aide);
    }

    /// L'appel, ou clic sur Wiki : on entre par la porte des articles.
    private void AccrocheWiki_Click(object sender, RoutedEventArgs e)
    {
        // The encyclopedia tab is activated first, and then its panel is asked to open the wiki.
        ActiverOnglet(Onglet.Encyclopedie);
        _encyclopediePanel.OuvrirLeWiki();
    }
}
