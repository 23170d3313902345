using System.IO;

namespace GameLauncher.Core;

/// <summary>
/// Les dossiers du launcher : <see cref="Root"/> (l'installation : le jeu et l'exécutable stable)
/// et <see cref="DataDir"/> (réglages, journal, caches). Le banc de test les surcharge au démarrage.
/// </summary>
public static class Paths
{
    private static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>Le dossier d'installation : le jeu, et l'exécutable installé du launcher.</summary>
    public static string Root { get; private set; } = Path.Combine(LocalAppData, "Programs", Marque.Actuelle.NomDeFichier);

    /// <summary>Les données du launcher.</summary>
    public static string DataDir { get; private set; } = Path.Combine(LocalAppData, Marque.Actuelle.NomDeFichier);

    public static void SurchargerRoot(string dossier) => Root = dossier;

    public static void SurchargerDataDir(string dossier) => DataDir = dossier;

    /// <summary>Le manifeste des fichiers installés : il décrit Root, il reste avec lui.</summary>
    public static string LocalManifest => Path.Combine(Root, "VerComp.local");

    public static string LocalVersion => Path.Combine(Root, "ver.local");

    /// <summary>Le launcher préparé par l'auto-mise à jour et les caches téléchargés.</summary>
    public static string UpdateDir => Path.Combine(DataDir, "maj");

    public static string ConfigBackupDir => Path.Combine(DataDir, "config-client");

    public static string LogFile => Path.Combine(DataDir, "launcher.log");

    /// <summary>Les votes déjà annoncés, gardés à travers le redémarrage d'une mise à jour.</summary>
    public static string VotesAnnonces => Path.Combine(DataDir, "votes-annonces.json");

    public static void EnsureDirectories()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(UpdateDir);
    }

    /// <summary>Un chemin relatif se lit depuis Root ; un chemin absolu reste tel quel.</summary>
    public static string Resolve(string rel) => Path.IsPathRooted(rel) ? rel : Path.Combine(Root, rel);
}
