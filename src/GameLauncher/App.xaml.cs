/*
 * Startup for the WPF launcher. It reads the command line into static properties that the rest of
 * the app reads, isolates test-site data from the real install, hooks global exception handlers,
 * and then picks one path: uninstall, an installation-screen preview, copying itself to its
 * installed location and handing over, or a normal start. A normal start takes a named mutex so
 * only one instance runs; a second instance wakes the first and exits. During a self-update relay,
 * the new process polls for up to ten seconds for the old one to call LibererLeVerrouPourRelais.
 * Test-site parsing comes first because the data paths and the mutex name depend on TestSiteUrl.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using GameLauncher.Core;
using GameLauncher.Ui;

namespace GameLauncher;

public partial class App : Application
{
    /// <summary>
    /// Each argument that starts with this prefix, in any case, passes the rest of its text to the
    /// game: "--argument-du-jeu=-x" yields "-x". The prefix's length is cut off, so the value keeps
    /// its original case.
    /// </summary>
    private const string PrefixeArgumentDuJeu = "--argument-du-jeu=";

    /// Arguments transmis au jeu, pris des options --argument-du-jeu= avec un
    /// site de test.
    public static IReadOnlyList<string> ArgumentsDuJeu { get; private set; } = [];
    /// <summary>
    /// Set by --preview. It turns off the server identity cache, directory creation, uninstall,
    /// installation and the single-instance mutex, so a preview can run beside a real launcher.
    /// </summary>
    public static bool IsPreview { get; private set; }
    /// Site de bac à sable, vers lequel le launcher parle au lieu du site
    /// officiel : il a ses propres données, à part de celles de l'utilisateur.
    public static string? TestSiteUrl { get; private set; }
    /// <summary>
    /// Derived, never stored: true exactly when --test-site was followed by a valid absolute URI.
    /// </summary>
    public static bool IsTestSite => TestSiteUrl is not null;

    // Publication TS : adresse d'une build du client. Avec un site de test, le
    // client s'installe dans un dossier à part, sans rien toucher de la vraie
    // installation.
    public static bool ForcerClientTs { get; private set; }
    /// <summary>
    /// Set by --beta-ts. When it is true, a test-site publication no longer forces the TS client by
    /// itself.
    /// </summary>
    public static bool BetaClientTs { get; private set; }
    /// <summary>
    /// Set only inside the test-site branch, so it stays null without a valid --test-site. It
    /// always ends with exactly one '/'.
    /// </summary>
    public static string? PublicationTs { get; private set; }
    /// <summary>
    /// Set only inside the test-site branch, so it stays false without a valid --test-site.
    /// </summary>
    public static bool BancJouer { get; private set; }
    // Seulement avec --test-site.
    public static int? BancArticle { get; private set; }
    // Seulement avec --test-site.
    public static bool BancConfirmer { get; private set; }
    /// <summary>
    /// Each boolean preview flag is true when its exact option appears anywhere in the arguments,
    /// compared case-insensitively. None of them checks --preview itself.
    /// </summary>
    public static bool PreviewRankings { get; private set; }
    public static bool PreviewEncyclopedie { get; private set; }
    public static bool PreviewStreamer { get; private set; }
    public static bool PreviewStreams { get; private set; }
    public static bool PreviewEcran { get; private set; }
    public static bool PreviewEcrans { get; private set; }
    public static bool PreviewMaChaine { get; private set; }
    public static string? PreviewImageHorsLigne { get; private set; }
    public static bool PreviewRegie { get; private set; }
    public static bool PreviewAlertes { get; private set; }
    /// Les deux fenêtres de tirage : le tirage en cours, puis le gagnant.
    public static bool PreviewTirage { get; private set; }
    /// <summary>
    /// Set by --tirage-gagnant; it also switches on PreviewTirage.
    /// </summary>
    public static bool PreviewTirageGagnant { get; private set; }
    public static bool PreviewCompteurs { get; private set; }
    public static string? PreviewIconesCompteurs { get; private set; }
    public static bool PreviewLecteur { get; private set; }
    /// <summary>
    /// Set by --lecteur-non-relie; it also switches on PreviewLecteur.
    /// </summary>
    public static bool PreviewLecteurNonRelie { get; private set; }
    public static bool PreviewCodeCadeau { get; private set; }
    public static bool PreviewFiltres { get; private set; }
    public static bool PreviewWiki { get; private set; }
    /// <summary>
    /// A non-null value also switches on PreviewWiki without --wiki.
    /// </summary>
    public static string? PreviewWikiContenu { get; private set; }
    public static string? PreviewWikiPage { get; private set; }
    public static string? PreviewWikiRecherche { get; private set; }
    public static bool PreviewWikiBas { get; private set; }
    /// La fenêtre de moisson, ou sa fin avec [--moisson-finie].
    public static bool PreviewMoisson { get; private set; }
    /// <summary>
    /// Set by --moisson-finie; it also switches on PreviewMoisson.
    /// </summary>
    public static bool PreviewMoissonFinie { get; private set; }
    public static string? PreviewPortraits { get; private set; }
    public static string? PreviewDofus { get; private set; }
    public static string? PreviewIconesObjets { get; private set; }
    public static string? PreviewIconesHd { get; private set; }
    public static string? PreviewOngletFiche { get; private set; }
    /// <summary>
    /// Null when the option is absent, has no value, or its value is not an integer.
    /// </summary>
    public static int? PreviewFicheObjet { get; private set; }
    public static bool PreviewAtelier { get; private set; }
    public static bool PreviewGrimoire { get; private set; }
    /// <summary>
    /// A non-null value also switches on PreviewGrimoire.
    /// </summary>
    public static string? PreviewGrimoireEcran { get; private set; }
    public static string? PreviewGrimoireEchantillons { get; private set; }
    public static string? PreviewIconesSorts { get; private set; }
    public static string? PreviewIllustrations { get; private set; }
    public static bool PreviewMarche { get; private set; }
    /// <summary>
    /// A non-null value also switches on PreviewMarche.
    /// </summary>
    public static string? PreviewMarcheDonnees { get; private set; }
    public static int? PreviewMarcheObjet { get; private set; }
    public static string? PreviewMarcheEcran { get; private set; }
    /// <summary>
    /// A non-null value also switches on PreviewAtelier.
    /// </summary>
    public static string? PreviewAtelierFenetre { get; private set; }
    public static bool PreviewMultiServeur { get; private set; }
    public static bool PreviewAnimations { get; private set; }
    public static bool PreviewCadeaux { get; private set; }
    public static string? PreviewSprites { get; private set; }
    public static bool PreviewCompte { get; private set; }
    public static string? PreviewIcone { get; private set; }
    public static bool PreviewDiscordLie { get; private set; }
    /// La boutique sur l'onglet demandé — Jeu ou Ogrines.
    public static SousOngletBoutique? PreviewBoutique { get; private set; }
    public static bool PreviewConfirmation { get; private set; }
    public static bool PreviewAchat { get; private set; }
    public static bool PreviewCampagne { get; private set; }
    public static bool PreviewFlash { get; private set; }
    public static bool PreviewArrivee { get; private set; }
    public static bool PreviewCelebration { get; private set; }
    public static bool PreviewSon { get; private set; }

    /// <summary>
    /// Like every value read through ValeurDe, it is already lowercased.
    /// </summary>
    public static string? PreviewPaiement { get; private set; }
    public static bool PreviewPremierAchat { get; private set; }

    /// <summary>
    /// The extra ToLowerInvariant in OnStartup is on top of ValeurDe's own lowercasing, so the
    /// value is lowercase either way.
    /// </summary>
    public static string? PreviewMoyen { get; private set; }

    public static string? PreviewBon { get; private set; }
    /// <summary>
    /// Defaults to "maj", both here and in OnStartup when --pied has no usable value.
    /// </summary>
    public static string PreviewPied { get; private set; } = "maj";
    public static bool PreviewMenuBeta { get; private set; }
    public static bool PreviewRelance { get; private set; }
    public static bool PreviewPorte { get; private set; }
    public static bool PreviewEntree { get; private set; }
    public static bool PreviewEntreeConnexion { get; private set; }
    public static bool PreviewChoixPseudo { get; private set; }
    public static string? PreviewRappelDiscord { get; private set; }
    public static bool PreviewInstallation { get; private set; }
    public static string? PreviewLangue { get; private set; }
    public static string? PreviewPseudo { get; private set; }
    public static bool PreviewSurvol { get; private set; }
    public static string? PreviewVignettes { get; private set; }
    /// <summary>
    /// These four integers follow the same rule: null unless the option is followed by an integer.
    /// </summary>
    public static int? PreviewRubrique { get; private set; }
    public static int? PreviewDiapo { get; private set; }
    public static int? PreviewArticle { get; private set; }
    public static int? PreviewLot { get; private set; }
    /// <summary>
    /// Checked before StartReduit and overrides it: a hidden start never counts as a plain
    /// minimized start.
    /// </summary>
    public static bool StartHidden { get; private set; }
    public static bool StartReduit { get; private set; }
    /// <summary>
    /// Changes how PrendreLeVerrouDInstance reacts to a held mutex: it waits and retries instead of
    /// giving up.
    /// </summary>
    public static bool EstRelaisDeMiseAJour { get; private set; }
    /// Page à laquelle le lien qui a lancé le launcher a demandé d'ouvrir.
    public static PageDemandee PageAuDemarrage { get; private set; }
    /// Code porté par un lien vers le grimoire, seulement pour cette page.
    public static string? CodeAuDemarrage { get; private set; }

    /// Nom du verrou d'instance unique — un à part pour le site de test : le
    /// vrai launcher et le launcher de test peuvent tourner en même temps.
    private static string NomDuVerrou => IsTestSite
        ? @"Local\" + Marque.Actuelle.NomDeFichier + "Launcher-test"
        : @"Local\" + Marque.Actuelle.NomDeFichier + "Launcher";

    /// Nom du signal donné quand la fenêtre principale est affichée, attendu
    /// par l'ancien launcher d'un relais pour savoir si le nouveau a bien
    /// affiché sa fenêtre.
    public static string NomDuSignalDeFenetre => NomDuVerrou + "-fenetre";
    /// <summary>
    /// Holds the mutex this process created and owns. It stays referenced for the whole run until
    /// LibererLeVerrouPourRelais clears it. It stays null in a preview, or after starting without
    /// the mutex.
    /// </summary>
    private static Mutex? _instanceUnique;
    /// <summary>
    /// Upper bound for the relay wait. At the 100 ms poll interval, that is about a hundred
    /// attempts.
    /// </summary>
    private static readonly TimeSpan AttenteRelais = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Test-site options are parsed before everything else, because paths, the mutex name and later
    /// checks read TestSiteUrl. Exception handlers are hooked before any branch can return.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // Option site de test : le launcher parle à une autre racine, avec ses
        // propres données à part de la vraie installation.
        int testSiteIndex = Array.FindIndex(e.Args, a =>
            string.Equals(a, "--test-site", StringComparison.OrdinalIgnoreCase));
        // Needs a next argument that parses as an absolute URI. A trailing "--test-site" with
        // nothing after it, or a bad value, leaves test mode off, and then the publication,
        // --banc-jouer and game arguments are ignored too.
        if (testSiteIndex >= 0 && testSiteIndex + 1 < e.Args.Length &&
            Uri.TryCreate(e.Args[testSiteIndex + 1], UriKind.Absolute, out var site))
        {
            // Trailing slashes are trimmed, so the stored site never ends in '/'.
            TestSiteUrl = site.ToString().TrimEnd('/');
            Paths.SurchargerDataDir(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Marque.Actuelle.NomDeFichier + "-test"));
            // Publication TS : le client est installé dans son propre dossier,
            // à côté des données de test.
            int publicationIndex = Array.FindIndex(e.Args, a =>
                string.Equals(a, "--publication-ts", StringComparison.OrdinalIgnoreCase));
            // Same shape as --test-site: an absolute URI must follow, otherwise there is no
            // publication and the client root is left alone.
            if (publicationIndex >= 0 && publicationIndex + 1 < e.Args.Length &&
                Uri.TryCreate(e.Args[publicationIndex + 1], UriKind.Absolute, out var publication))
            {
                // Trimmed, then one '/' is appended, so the value ends in exactly one slash
                // however many the input had.
                PublicationTs = publication.ToString().TrimEnd('/') + "/";
                // Reads DataDir after the test override above, so the client root is that test
                // folder with "-client" appended.
                Paths.SurchargerRoot(Paths.DataDir + "-client");
            }
            BancJouer = e.Args.Any(a =>
                string.Equals(a, "--banc-jouer", StringComparison.OrdinalIgnoreCase));
            // The collection expression builds the list once at startup, so later reads do not
            // re-run the query over the arguments.
            ArgumentsDuJeu = [.. e.Args.Where(a =>
                a.StartsWith(PrefixeArgumentDuJeu, StringComparison.OrdinalIgnoreCase)).Select(a =>
                    a[PrefixeArgumentDuJeu.Length..])];
        }

        IsPreview = e.Args.Any(a => string.Equals(a, "--preview", StringComparison.OrdinalIgnoreCase));
        BetaClientTs = e.Args.Any(a => string.Equals(a, "--beta-ts", StringComparison.OrdinalIgnoreCase));
        // && binds tighter than ||, so this is (publication and not --beta-ts) or --client-ts. For
        // example, a publication with --beta-ts and no --client-ts gives false.
        ForcerClientTs = PublicationTs is not null && !BetaClientTs ||
            e.Args.Any(a => string.Equals(a, "--client-ts", StringComparison.OrdinalIgnoreCase));
        // L'identité du serveur est lue du cache avant toute fenêtre. Un
        // aperçu n'a pas de serveur : la marque de l'installation reste.
        if (!IsPreview)
            IdentiteDuServeur.AppliquerLeCache();
        PreviewRankings = e.Args.Any(a =>
            string.Equals(a, "--rankings", StringComparison.OrdinalIgnoreCase));
        PreviewEncyclopedie = e.Args.Any(a =>
            string.Equals(a, "--encyclopedie", StringComparison.OrdinalIgnoreCase));
        PreviewStreamer = e.Args.Any(a =>
            string.Equals(a, "--streamer", StringComparison.OrdinalIgnoreCase));
        PreviewStreams = e.Args.Any(a =>
            string.Equals(a, "--streams", StringComparison.OrdinalIgnoreCase));
        PreviewEcran = e.Args.Any(a =>
            string.Equals(a, "--ecran", StringComparison.OrdinalIgnoreCase));
        PreviewEcrans = e.Args.Any(a =>
            string.Equals(a, "--ecrans", StringComparison.OrdinalIgnoreCase));
        PreviewMaChaine = e.Args.Any(a =>
            string.Equals(a, "--machaine", StringComparison.OrdinalIgnoreCase));
        // ValeurDe lowercases the value, and returns null when the next token starts with "--".
        PreviewImageHorsLigne = ValeurDe(e.Args, "--image-hors-ligne");
        PreviewRegie = e.Args.Any(a =>
            string.Equals(a, "--regie", StringComparison.OrdinalIgnoreCase));
        PreviewAlertes = e.Args.Any(a =>
            string.Equals(a, "--alertes", StringComparison.OrdinalIgnoreCase));
        PreviewCompteurs = e.Args.Any(a =>
            string.Equals(a, "--compteurs", StringComparison.OrdinalIgnoreCase));
        PreviewTirageGagnant = e.Args.Any(a =>
            string.Equals(a, "--tirage-gagnant", StringComparison.OrdinalIgnoreCase));
        // --tirage-gagnant alone is enough to turn on both tirage flags.
        PreviewTirage = PreviewTirageGagnant || e.Args.Any(a =>
            string.Equals(a, "--tirage", StringComparison.OrdinalIgnoreCase));
        PreviewIconesCompteurs = ValeurDe(e.Args, "--icones-compteurs");
        PreviewLecteurNonRelie = e.Args.Any(a =>
            string.Equals(a, "--lecteur-non-relie", StringComparison.OrdinalIgnoreCase));
        PreviewLecteur = PreviewLecteurNonRelie || e.Args.Any(a =>
            string.Equals(a, "--lecteur", StringComparison.OrdinalIgnoreCase));
        PreviewCodeCadeau = e.Args.Any(a =>
            string.Equals(a, "--codecadeau", StringComparison.OrdinalIgnoreCase));
        PreviewFiltres = e.Args.Any(a =>
            string.Equals(a, "--filtres", StringComparison.OrdinalIgnoreCase));
        PreviewWikiContenu = ValeurDe(e.Args, "--wiki-contenu");
        PreviewWikiPage = ValeurDe(e.Args, "--wiki-page");
        PreviewWikiRecherche = ValeurDe(e.Args, "--wiki-recherche");
        PreviewWikiBas = e.Args.Any(a =>
            string.Equals(a, "--wiki-bas", StringComparison.OrdinalIgnoreCase));
        PreviewWiki = PreviewWikiContenu is not null || e.Args.Any(a =>
            string.Equals(a, "--wiki", StringComparison.OrdinalIgnoreCase));
        PreviewMoissonFinie = e.Args.Any(a =>
            string.Equals(a, "--moisson-finie", StringComparison.OrdinalIgnoreCase));
        PreviewMoisson = PreviewMoissonFinie || e.Args.Any(a =>
            string.Equals(a, "--moisson", StringComparison.OrdinalIgnoreCase));
        PreviewPortraits = ValeurDe(e.Args, "--portraits");
        PreviewDofus = ValeurDe(e.Args, "--dofus");
        PreviewIconesObjets = ValeurDe(e.Args, "--icones-objets");
        PreviewIconesHd = ValeurDe(e.Args, "--icones-hd");
        PreviewOngletFiche = ValeurDe(e.Args, "--onglet-fiche");
        // int.TryParse returns false for a null string, so a missing option ends as null, not as
        // zero.
        PreviewFicheObjet = int.TryParse(ValeurDe(e.Args, "--fiche-objet"), out var ficheObjet) ? ficheObjet : null;
        PreviewAtelierFenetre = ValeurDe(e.Args, "--atelier-fenetre");
        PreviewAtelier = PreviewAtelierFenetre is not null || e.Args.Any(a =>
            string.Equals(a, "--atelier", StringComparison.OrdinalIgnoreCase));
        PreviewGrimoireEcran = ValeurDe(e.Args, "--grimoire-ecran");
        PreviewGrimoireEchantillons = ValeurDe(e.Args, "--grimoire-echantillons");
        PreviewIconesSorts = ValeurDe(e.Args, "--icones-sorts");
        PreviewIllustrations = ValeurDe(e.Args, "--illustrations");
        PreviewGrimoire = PreviewGrimoireEcran is not null || e.Args.Any(a =>
            string.Equals(a, "--grimoire", StringComparison.OrdinalIgnoreCase));
        PreviewMarcheDonnees = ValeurDe(e.Args, "--marche-donnees");
        PreviewMarcheObjet = int.TryParse(ValeurDe(e.Args, "--marche-objet"), out var marcheObjet) ? marcheObjet : null;
        PreviewMarcheEcran = ValeurDe(e.Args, "--marche-ecran");
        PreviewMarche = PreviewMarcheDonnees is not null || e.Args.Any(a =>
            string.Equals(a, "--marche", StringComparison.OrdinalIgnoreCase));
        PreviewMultiServeur = e.Args.Any(a =>
            string.Equals(a, "--multi-serveur", StringComparison.OrdinalIgnoreCase));
        PreviewAnimations = e.Args.Any(a =>
            string.Equals(a, "--animations", StringComparison.OrdinalIgnoreCase));
        PreviewCadeaux = e.Args.Any(a =>
            string.Equals(a, "--cadeaux", StringComparison.OrdinalIgnoreCase));
        PreviewSprites = ValeurDe(e.Args, "--sprites");
        PreviewCompte = e.Args.Any(a =>
            string.Equals(a, "--compte", StringComparison.OrdinalIgnoreCase));
        PreviewDiscordLie = e.Args.Any(a =>
            string.Equals(a, "--discord-lie", StringComparison.OrdinalIgnoreCase));
        // --boutique-jeu is checked first, so it wins when both shop options are given.
        PreviewBoutique = e.Args.Any(a => string.Equals(a, "--boutique-jeu", StringComparison.OrdinalIgnoreCase))
            ? SousOngletBoutique.Jeu
            : e.Args.Any(a => string.Equals(a, "--boutique", StringComparison.OrdinalIgnoreCase))
                ? SousOngletBoutique.Ogrines
                : null;
        PreviewConfirmation = e.Args.Any(a => string.Equals(a, "--confirmation", StringComparison.OrdinalIgnoreCase));
        PreviewAchat = e.Args.Any(a =>
            string.Equals(a, "--achat", StringComparison.OrdinalIgnoreCase));
        PreviewPremierAchat = e.Args.Any(a =>
            string.Equals(a, "--premier-achat", StringComparison.OrdinalIgnoreCase));
        PreviewCampagne = e.Args.Any(a =>
            string.Equals(a, "--campagne", StringComparison.OrdinalIgnoreCase));
        PreviewFlash = e.Args.Any(a => string.Equals(a, "--flash", StringComparison.OrdinalIgnoreCase));
        PreviewArrivee = e.Args.Any(a => string.Equals(a, "--arrivee", StringComparison.OrdinalIgnoreCase));
        PreviewCelebration = e.Args.Any(a => string.Equals(a, "--celebration", StringComparison.OrdinalIgnoreCase));
        PreviewSon = e.Args.Any(a => string.Equals(a, "--son", StringComparison.OrdinalIgnoreCase));
        PreviewPaiement = ValeurDe(e.Args, "--paiement");
        PreviewMoyen = ValeurDe(e.Args, "--moyen")?.ToLowerInvariant();
        PreviewBon = ValeurDe(e.Args, "--bon")?.ToLowerInvariant();
        // A missing or value-less --pied restores the "maj" default.
        PreviewPied = ValeurDe(e.Args, "--pied") ?? "maj";
        PreviewMenuBeta = e.Args.Any(a =>
            string.Equals(a, "--menu-beta", StringComparison.OrdinalIgnoreCase));
        PreviewRelance = e.Args.Any(a =>
            string.Equals(a, "--relance", StringComparison.OrdinalIgnoreCase));
        PreviewPorte = e.Args.Any(a =>
            string.Equals(a, "--porte", StringComparison.OrdinalIgnoreCase));
        PreviewEntree = e.Args.Any(a =>
            string.Equals(a, "--entree", StringComparison.OrdinalIgnoreCase));
        PreviewEntreeConnexion = e.Args.Any(a =>
            string.Equals(a, "--entree-connexion", StringComparison.OrdinalIgnoreCase));
        PreviewChoixPseudo = e.Args.Any(a =>
            string.Equals(a, "--choix-pseudo", StringComparison.OrdinalIgnoreCase));
        PreviewRappelDiscord = ValeurDe(e.Args, "--rappel-discord")?.ToLowerInvariant();
        PreviewInstallation = e.Args.Any(a =>
            string.Equals(a, "--installation", StringComparison.OrdinalIgnoreCase));
        PreviewLangue = ValeurDe(e.Args, "--langue");
        PreviewPseudo = ValeurDe(e.Args, "--pseudo");
        PreviewIcone = ValeurDe(e.Args, "--icone");
        PreviewSurvol = e.Args.Any(a =>
            string.Equals(a, "--survol", StringComparison.OrdinalIgnoreCase));
        // La valeur doit suivre, comme pour --langue, sans avaler l'option d'après.
        PreviewVignettes = ValeurDe(e.Args, "--vignettes");
        PreviewRubrique = int.TryParse(ValeurDe(e.Args, "--rubrique"), out var rubrique) ? rubrique : null;
        PreviewDiapo = int.TryParse(ValeurDe(e.Args, "--diapo"), out var diapo) ? diapo : null;
        PreviewArticle = int.TryParse(ValeurDe(e.Args, "--article"), out var article) ? article : null;
        PreviewLot = int.TryParse(ValeurDe(e.Args, "--lot"), out var lot) ? lot : null;
        // && is evaluated before ?:, so outside test mode the value is never parsed and stays
        // null. The variable banc is read only when the parse succeeded.
        BancArticle = IsTestSite && int.TryParse(ValeurDe(e.Args, "--banc-article"), out var banc) ? banc : null;
        BancConfirmer = IsTestSite && e.Args.Any(a =>
            string.Equals(a, "--banc-confirmer", StringComparison.OrdinalIgnoreCase));
        PageAuDemarrage = ProtocoleLauncher.Lire(e.Args);
        // The code is read only for a Grimoire page. Every other page leaves it null.
        CodeAuDemarrage = PageAuDemarrage == PageDemandee.Grimoire ? ProtocoleLauncher.LireCode(e.Args) : null;
        StartHidden = e.Args.Any(a => string.Equals(a, StartupShortcut.ArgumentDemarrage, StringComparison.OrdinalIgnoreCase));
        // False whenever StartHidden is true, even if the minimized argument is also present.
        StartReduit = !StartHidden && e.Args.Any(a => string.Equals(a, SelfUpdateService.ArgumentReduit, StringComparison.OrdinalIgnoreCase));
        EstRelaisDeMiseAJour = e.Args.Any(a => string.Equals(a, SelfUpdateService.ArgumentRelais, StringComparison.OrdinalIgnoreCase));
        // Hooked before every branch below, so uninstall, installation and normal start all have
        // error logging.
        DispatcherUnhandledException += OnUnhandledException;
        // Only logs. At this level the runtime does not let the process continue.
        AppDomain.CurrentDomain.UnhandledException += (_, args) => Log.Error($"Exception fatale : {args.ExceptionObject}");
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log.Error("Tache de fond non observee", args.Exception);
            // Marking the exception observed stops the runtime from escalating it, so a failed
            // background task only leaves a log line.
            args.SetObserved();
        };

        // A preview never uninstalls, even when the uninstall argument is present.
        if (!IsPreview && e.Args.Any(a => string.Equals(a, Desinstallation.Argument, StringComparison.OrdinalIgnoreCase)))
        {
            // Désinstallation à la place du lancement. Avec un site de test,
            // les données visées sont celles de l'installation de test, jamais
            // la vraie.
            if (IsTestSite)
                Paths.SurchargerRoot(Paths.DataDir + "-client");
            // The silent flag comes from its own argument. The return skips the mutex, directory
            // creation and the main window entirely.
            Desinstallation.Demarrer(this, e.Args.Any(a =>
                string.Equals(a, Desinstallation.ArgumentSilencieux, StringComparison.OrdinalIgnoreCase)));
            return;
        }

        // Runs after the uninstall branch, so an uninstall never creates the folders it is about
        // to remove.
        if (!IsPreview) Paths.EnsureDirectories();

        // Needs both --preview and --installation. It shows only the waiting window: there is no
        // mutex and no main window.
        if (IsPreview && PreviewInstallation)
        {
            // The --langue value takes priority over the player's language for this preview.
            Loc.Changer(PreviewLangue ?? Desinstallation.LangueDuJoueur());
            // Aperçu de l'écran d'attente de l'installation, sans rien toucher.
            FenetreDAttente.Creer(Loc.T("installation.encours")).Show();
            return;
        }

        // Only a real run, with no preview and no test site, can copy itself. Test runs always
        // start in place.
        if (!IsPreview && !IsTestSite && Installer.DoitSInstaller())
        {
            // Not awaited: OnStartup returns while the copy runs. The method below keeps the
            // process alive with an explicit shutdown mode.
            _ = InstallerPuisPasserLaMainAsync(e);
            return;
        }

        Demarrer(e);
    }

    /// Installation de ce launcher vers sa place pérenne, puis passage de main
    /// au launcher installé : une fenêtre d'attente reste affichée jusqu'à ce
    /// que le launcher installé signale sa fenêtre. Si la copie ou la relance
    /// échoue, le démarrage normal continue ici.
    private async Task InstallerPuisPasserLaMainAsync(StartupEventArgs e)
    {
        // OnStartup retourne avant le premier affichage : sans ceci, le
        // processus se fermerait avant que la fenêtre d'attente ne s'affiche.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // The language is set before the window is created, so the waiting text is localized.
        Loc.Changer(Desinstallation.LangueDuJoueur());
        Window attente = FenetreDAttente.Creer(Loc.T("installation.encours"));
        attente.Show();
        using EventWaitHandle? signal = RelaisDeFenetre.Preparer(NomDuSignalDeFenetre);
        // Copier runs on the thread pool so the waiting window stays responsive. Relancer is tried
        // only if Copier returned true, because && short-circuits.
        if (await Task.Run(Installer.Copier) && Installer.Relancer(out var installe))
        {
            var chrono = Stopwatch.StartNew();
            // Success and timeout end the same way: this process closes. A timeout only adds a
            // warning, with seconds rounded to whole numbers instead of one decimal.
            if (await RelaisDeFenetre.AttendreAsync(signal, installe, RelaisDeFenetre.AttenteMaximale))
                Log.Info($"Installation : fenetre du launcher installe affichee apres {chrono.Elapsed.TotalSeconds:0.0} s.");
            else
                Log.Warn($"Installation : le launcher installe n'a rien signale en {chrono.Elapsed.TotalSeconds:0} s.");

            attente.Close();
            // Needed because the shutdown mode is explicit: closing the last window alone would
            // not end the process.
            Shutdown();
            return;
        }

        // Fallback when the copy or relaunch failed: a shortcut to this executable, then a normal
        // start in this process.
        Installer.RaccourciVersSoi();
        Demarrer(e);
        // The usual mode is restored only after Demarrer has shown the main window, so closing the
        // waiting window next does not end the app.
        ShutdownMode = ShutdownMode.OnLastWindowClose;
        attente.Close();
    }

    private void Demarrer(StartupEventArgs e)
    {
        // A preview skips the mutex, so it never blocks and is never blocked by a real launcher.
        if (!IsPreview && !PrendreLeVerrouDInstance())
        {
            Log.Info(PageAuDemarrage == PageDemandee.Aucune
                ? "Une instance du launcher tourne deja : elle est ramenee a l'ecran."
                : $"Une instance du launcher tourne deja : elle est ramenee sur {PageAuDemarrage}.");
            // The running instance receives the requested page and code. The window signal is then
            // given even though this process shows nothing, so a process waiting on it, such as
            // the installer handover, stops waiting.
            TrayIcon.ReveillerInstanceExistante(PageAuDemarrage, CodeAuDemarrage);
            RelaisDeFenetre.Signaler(NomDuSignalDeFenetre);
            Shutdown();
            return;
        }

        // Called only after the mutex is settled, so the base Startup event never fires in a
        // duplicate instance.
        base.OnStartup(e);

        Log.Info("--- Demarrage du launcher ---");

        if (!IsPreview && !IsTestSite)
        {
            // Le protocole et l'inscription pointent sur la copie installée
            // quand elle existe, sinon sur l'exécutable courant.
            var exePourLeProtocole = File.Exists(Installer.StableExePath)
                ? Installer.StableExePath
                : Environment.ProcessPath ?? "";
            // If the installed copy is missing and the process path is unknown, an empty string is
            // registered.
            ProtocoleLauncher.Enregistrer(exePourLeProtocole);
            InscriptionWindows.Enregistrer(exePourLeProtocole);
            PresenceDiscord.Demarrer();
            // Le nettoyage des extractions .NET précédentes attend deux minutes
            // après le démarrage.
            _ = Task.Run(async () =>
            {
                // Runs on the thread pool. Any exception here goes to the unobserved-task handler
                // above and is only logged.
                await Task.Delay(TimeSpan.FromMinutes(2));
                long libere = DossiersTemporaires.NettoyerExtractions(false);
                // Integer division gives whole mebibytes: 5,000,000 bytes shows as 4 Mo, and
                // anything under 1 MiB shows as 0.
                if (libere > 0)
                    Log.Info($"Extractions .NET des versions précédentes supprimées : {libere / 1024 / 1024} Mo libérés.");
            });
        }

        if (IsTestSite)
        {
            // Test mode always logs its paths, so a test run can be told apart from the real
            // installation in the log.
            Log.Info(PublicationTs is null
                ? $"BANC DE TEST : site {TestSiteUrl}, donnees dans {Paths.DataDir} — aucune mise a jour, vraie installation intacte."
                : $"BANC DE TEST : site {TestSiteUrl}, donnees dans {Paths.DataDir}, client TS de {PublicationTs} dans {Paths.Root} — vraie installation intacte.");
        }

        var main = new MainWindow();
        // Hidden means minimized and also out of the taskbar. Reduced means minimized only.
        if (StartHidden) { main.ShowInTaskbar = false; main.WindowState = WindowState.Minimized; }
        else if (StartReduit) main.WindowState = WindowState.Minimized;
        main.Show();
        // Fenêtre réduite ou cachée : le signal est donné ici pour l'ancien
        // launcher qui attend.
        if (StartHidden || StartReduit)
            RelaisDeFenetre.Signaler(NomDuSignalDeFenetre);
    }

    /// Valeur derrière une option sur la ligne de commande, si elle existe et qu'elle n'est pas une option.
    private static string? ValeurDe(string[] args, string nom)
    {
        // Only the first occurrence of the option counts. The name is compared case-insensitively.
        var index = Array.FindIndex(args, a => string.Equals(a, nom, StringComparison.OrdinalIgnoreCase));
        // With ["--langue","FR"] it returns "fr". With ["--langue","--wiki"], or with --langue as
        // the last argument, it returns null. A value like "-5" is accepted because only "--" is
        // rejected.
        return index >= 0 && index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal)
            ? args[index + 1].ToLowerInvariant()
            : null;
    }

    /// Vrai si on a pris le verrou (ou s'il est indisponible) et qu'on démarre
    /// le launcher normalement — faux si une autre instance tourne déjà.
    /// Avec --relais : attend jusqu'à AttenteRelais que l'ancienne instance
    /// libère le verrou plutôt que d'abandonner, puis démarre sans verrou.
    private static bool PrendreLeVerrouDInstance()
    {
        // The deadline is computed once, in UTC, so changes to the local clock do not stretch or
        // shorten the wait.
        var limite = DateTime.UtcNow + AttenteRelais;
        while (true)
        {
            try
            {
                // The mutex is requested as owned. Ownership is real only when this call created
                // it, which is what nouveau reports.
                var verrou = new Mutex(true, NomDuVerrou, out bool nouveau);
                if (nouveau)
                {
                    _instanceUnique = verrou;
                    return true;
                }
                // When the mutex already exists, this handle is closed at once, so this process
                // does not keep the mutex alive. That way it can vanish when the old instance
                // closes it, and a later attempt can create it.
                verrou.Dispose();
            }
            catch (Exception ex)
            {
                // Any failure to open the mutex lets the launcher start without it.
                // _instanceUnique then stays null.
                Log.Warn("Verrou d'instance unique indisponible : " + ex.Message);
                return true;
            }

            // Outside a relay, a mutex held by another process means this launcher must not start.
            if (!EstRelaisDeMiseAJour) return false;
            if (DateTime.UtcNow >= limite)
            {
                Log.Error("Auto-mise a jour : l'ancienne instance n'a pas rendu le verrou, demarrage sans verrou d'instance unique.");
                // After about ten seconds the relay starts anyway without the mutex, so the update
                // never leaves the user with no launcher.
                return true;
            }
            Thread.Sleep(100);
        }
    }

    /// Rend le verrou d'instance unique pour que le launcher relais puisse le prendre.
    public static void LibererLeVerrouPourRelais()
    {
        var verrou = _instanceUnique;
        // The field is cleared before releasing, so a second call finds null and does nothing.
        _instanceUnique = null;
        if (verrou is null) return;

        // ReleaseMutex only succeeds on the thread that owns the mutex. When it is refused,
        // disposing below still closes this process's handle.
        try { verrou.ReleaseMutex(); }
        catch (Exception ex) { Log.Info("Verrou d'instance : liberation refusee (" + ex.Message + "), le handle est ferme a la place."); }

        try { verrou.Dispose(); }
        catch (Exception ex) { Log.Warn("Verrou d'instance : handle non ferme (" + ex.Message + ")."); }
    }

    /// Journal + rapport + boîte d'erreur pour une exception attrapée par le
    /// gestionnaire global de WPF, qui sinon fermerait l'appli sans une ligne
    /// dans son journal.
    private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking the exception handled keeps the app running after every UI-thread exception,
        // repeated or not.
        e.Handled = true;

        // The returned identifier is put in the message box, so the user can match it with the log
        // entry.
        var identifiant = Log.Incident("Exception non geree", e.Exception);

        // Une panne qui se répète à chaque clic ne montre sa fenêtre qu'une fois.
        var signature = e.Exception.GetType().FullName + "|" + e.Exception.StackTrace?.Split('\n').FirstOrDefault()?.Trim();
        // Add returns false for a key already seen. The incident is still logged above, but the
        // box is not shown again.
        if (!PannesDejaMontrees.Add(signature)) return;

        var result = MessageBox.Show(
            Loc.F("app.erreur", identifiant),
            Marque.Actuelle.Nom,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Only Yes goes further, to open Explorer with the log file selected. Any other answer
        // ends here.
        if (result != MessageBoxResult.Yes) return;

        // "/select," with the quoted path makes Explorer highlight the log file. A failure is only
        // logged, so the error handler cannot throw.
        try { Process.Start(new ProcessStartInfo("explorer.exe") { Arguments = $"/select,\"{Paths.LogFile}\"", UseShellExecute = true }); }
        catch (Exception ex) { Log.Warn("Journal non ouvert depuis la fenetre d'erreur : " + ex.Message); }
    }
    /// <summary>
    /// A static set that lives for the whole process. It only grows, and it is only touched from
    /// the UI-thread error handler.
    /// </summary>
    private static readonly HashSet<string> PannesDejaMontrees = [];
}
