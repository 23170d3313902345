using System.IO;

namespace GameLauncher.Core;

/// <summary>
/// Protège la config du client (config.xml, config.meta, config-lang-fr.xml) :
/// lève la lecture seule, sauvegarde les fichiers présents et recopie ceux
/// qui manquent.
/// </summary>
public static class ConfigGuard
{
    private static readonly string[] Names = ["config.xml", "config.meta", "config-lang-fr.xml"];

    /// <summary>
    /// Lève la lecture seule des configs du client, pour que le jeu puisse
    /// les réécrire.
    /// </summary>
    public static void Unprotect(string appDir)
    {
        foreach (var n in Names)
        {
            try
            {
                var p = Path.Combine(appDir, n);
                if (!File.Exists(p)) continue;
                var attrs = File.GetAttributes(p);
                if (attrs.HasFlag(FileAttributes.ReadOnly))
                    File.SetAttributes(p, attrs & ~FileAttributes.ReadOnly);
            }
            catch (Exception e) { Log.Warn($"Levee de la lecture seule impossible ({n}) : {e.Message}"); }
        }
    }

    /// <summary>Vrai si une des configs client manque.</summary>
    public static bool AnyMissing(string appDir)
    {
        foreach (var n in Names)
            if (!File.Exists(Path.Combine(appDir, n))) return true;
        return false;
    }

    /// <summary>Copie les configs du client dans la sauvegarde du launcher.</summary>
    public static void Backup(string appDir)
    {
        try
        {
            Directory.CreateDirectory(Paths.ConfigBackupDir);
            foreach (var n in Names)
            {
                var src = Path.Combine(appDir, n);
                if (!File.Exists(src)) continue;
                var dst = Path.Combine(Paths.ConfigBackupDir, n);
                if (!File.Exists(dst) || new FileInfo(src).Length != new FileInfo(dst).Length)
                    File.Copy(src, dst, overwrite: true);
            }
        }
        catch (Exception e) { Log.Warn("Sauvegarde des configs client impossible : " + e.Message); }
    }

    /// <summary>
    /// Recopie les configs manquantes depuis la sauvegarde. Retourne le nombre
    /// de fichiers restaurés.
    /// Ne fait rien si un fichier est seulement vide.
    /// </summary>
    public static int RestoreMissing(string appDir)
    {
        int restored = 0;
        try
        {
            foreach (var n in Names)
            {
                var dst = Path.Combine(appDir, n);
                if (File.Exists(dst)) continue;
                var src = Path.Combine(Paths.ConfigBackupDir, n);
                if (!File.Exists(src)) continue;
                Directory.CreateDirectory(appDir);
                File.Copy(src, dst, overwrite: false);
                restored++;
                Log.Diag("Config restauree depuis la sauvegarde locale : " + n);
            }
        }
        catch (Exception e) { Log.Warn("Restauration des configs client impossible : " + e.Message); }
        return restored;
    }
}
