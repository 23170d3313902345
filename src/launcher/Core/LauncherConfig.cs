using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameLauncher.Core;

/// <summary>
/// Configuration du launcher. Chargee depuis launcher.json, avec des valeurs
/// par defaut.
/// </summary>
public sealed class LauncherConfig
{
    // ------- Chemins -------------------------------------------------------

    /// <summary>Lancer le client TS supervise plutot que le client classique.</summary>
    [JsonIgnore]
    public bool ClientTsActif { get; set; }

    [JsonIgnore]
    public Func<string?>? JetonClientTs { get; set; }
    [JsonIgnore]
    public Func<string?>? JetonQuic { get; set; }
    [JsonIgnore]
    public RelaisDuJeu? RelaisDuJeu { get; set; }
    [JsonIgnore]
    public string ClientTsDossier => "jeu";
    /// <summary>Le jeu, le nom sous lequel il se connait lui meme.</summary>
    [JsonIgnore]
    public string ClientTsExePath => ClientTsDossier + "/" + Marque.Actuelle.NomDeFichier + ".exe";
    [JsonIgnore]
    public string ClientTsUrl => PublicationTsDuBanc ?? Marque.Actuelle.UrlPatch + "/client-ts/";
    /// <summary>Adresse de publication du client TS a utiliser a la place de celle par defaut.</summary>
    [JsonIgnore]
    public string? PublicationTsDuBanc { get; set; }

    /// <summary>Journal diagnostique detaille.</summary>
    public bool DiagnosticLog { get; set; }

    public bool EspaceStreamerMasque { get; set; }

    public int?   DerniereCampagneAnnoncee { get; set; }

    public int?    AtelierListe { get; set; }

    public int? GrimoireBuild { get; set; }

    /// <summary>Les reglages de session ont deja ete annonces au joueur.</summary>
    public bool SessionSettingsAnnounced { get; set; }

    [JsonIgnore]
    public static string ConfigPath => Path.Combine(Paths.DataDir, "launcher.json");

    /// <summary>
    /// Chargement prudent : un launcher.json vide, tronque ou invalide (coupure
    /// pendant l'ecriture, encodage abime) ne doit jamais empecher le launcher
    /// de demarrer. On repart alors des valeurs par defaut et on conserve le
    /// fichier defectueux sous un nom explicite pour diagnostic.
    /// </summary>
    public static LauncherConfig Load()
    {
        try
        {
            if (File.Exists(ConfigPath))
            {
                var cfg = JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(ConfigPath), JsonOpts);
                if (cfg is not null)
                {
                    cfg.Normalize();
                    Log.Info($"Configuration chargee depuis {ConfigPath} " +
                             $"(DemarrerAvecWindows={cfg.StartWithWindows}, FermerReduit={cfg.CloseToTray}, " +
                             $"ReglagesAnnonces={cfg.SessionSettingsAnnounced}).");
                    return cfg;
                }
            }
            else
            {
                Log.Warn("Configuration absente (" + ConfigPath +
                         ") : valeurs par defaut utilisees (demarrage avec Windows et fermeture reduite ACTIVES par defaut).");
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Configuration illisible, valeurs par defaut utilisees : " + ex.Message);
            TryBackupInvalidConfig();
        }

        var fresh = new LauncherConfig();
        fresh.Save();   // repart sur une base valide
        return fresh;
    }

    private static void TryBackupInvalidConfig()
    {
        try
        {
            if (!File.Exists(ConfigPath)) return;
            var backup = ConfigPath + ".invalide";
            File.Move(ConfigPath, backup, overwrite: true);
            Log.Warn("Ancienne configuration conservee dans " + backup + ".");
        }
        catch (Exception ex)
        {
            Log.Warn("Sauvegarde de la configuration invalide impossible : " + ex.Message);
        }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this, JsonOpts));
        }
        catch (Exception ex)
        {
            Log.Warn("Impossible d'ecrire la configuration : " + ex.Message);
        }
    }

    private void Normalize()
    {
        if (!string.IsNullOrWhiteSpace(UpdateBaseUrl) && !UpdateBaseUrl.EndsWith('/'))
            UpdateBaseUrl += "/";
    }

    [JsonIgnore] public string VersionUrl => UpdateBaseUrl + VersionFileName;
    [JsonIgnore] public string ManifestUrl => UpdateBaseUrl + ManifestFileName;

    public string GameExePath { get; set; } = "app/Dofus.exe";

    /// <summary>
    /// Moteur son. Le jeu s'y connecte via --reg-client-port.
    /// </summary>
    public string RegExePath { get; set; } = "app/reg/Reg.exe";

    public string UpdateBaseUrl { get; set; } = Marque.Actuelle.UrlPatch + "/patchfiles/";
    public string VersionFileName { get; set; } = "ver";
    public string ManifestFileName { get; set; } = "VerComp.dat";

    public string LauncherManifestUrl { get; set; } = Marque.Actuelle.UrlPatch + "/launcher/launcher.json";

    /// <summary>Classements joueurs (onglet Espace).</summary>
    public string RankingsUrl { get; set; } = Marque.Actuelle.UrlSite + "/api/launcher/rankings";

    public string WebsiteUrl { get; set; } = Marque.Actuelle.UrlSite;
    public string DiscordUrl { get; set; } = Marque.Actuelle.Discord;

    /// <summary>Code de sortie du client signifiant ("redemarrer le jeu").</summary>
    public int RestartExitCode { get; set; } = 42;

    /// <summary>Au lancement du jeu, le launcher se reduit.</summary>
    public bool MinimizeOnPlay { get; set; } = true;

    /// <summary>
    /// Age maximal (en secondes) des donnees serveur avant une nouvelle
    /// verification au lancement.
    /// </summary>
    public int PlayCheckMaxAgeSeconds { get; set; } = 120;

    /// <summary>Frequence du verificateur de version pendant que le jeu tourne.</summary>
    public int BackgroundCheckMinutes { get; set; } = 10;

    /// <summary>Application des MAJ + revalidation cdn seulement apres cette duree d'inactivite souris sur le launcher.</summary>
    public int BackgroundUpdateIdleMinutes { get; set; } = 5;

    /// <summary>
    /// Demarrage automatique a l'ouverture de la session Windows. Actif par defaut.
    /// </summary>
    public bool StartWithWindows { get; set; } = true;

    /// <summary>Fermer la fenetre reduit le launcher au lieu de le quitter.</summary>
    public bool CloseToTray { get; set; } = true;
    public bool VoteNotification { get; set; } = true;

    public bool TelechargementNotification { get; set; } = true;
    public int  TelechargementsSimultanes { get; set; } = 8;

    public string EncyclopedieAffichage { get; set; } = "tableau";

    public bool EncyclopedieDeduireStock { get; set; } = true;
    /// <summary>
    /// Langue de la session client. Vide = le client choisit lui-meme.
    /// </summary>
    public string Language { get; set; } = "";

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };
}
