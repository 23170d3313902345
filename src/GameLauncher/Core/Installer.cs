using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace GameLauncher.Core;

/// <summary>
/// Première installation du launcher : l'exécutable téléchargé (un fichier unique, lancé d'où le joueur
/// l'a posé) se copie à sa place pérenne dans <see cref="Paths.Root"/>, pose son raccourci sur le
/// Bureau et passe la main à la copie installée. C'est elle que visent ensuite le raccourci de
/// démarrage, le protocole et la fiche de désinstallation.
/// </summary>
public static class Installer
{
    /// <summary>Nom du fichier des raccourcis du launcher (Bureau et dossier Démarrage).</summary>
    public static string ShortcutName => Marque.Actuelle.NomDeFichier + ".lnk";

    /// <summary>L'exécutable installé.</summary>
    public static string StableExePath => Path.Combine(Paths.Root, Marque.Actuelle.NomDeFichier + ".exe");

    private static string RaccourciBureau => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutName);

    private static string? ExeCourant => Environment.ProcessPath;

    /// <summary>
    /// Vrai quand ce launcher tourne ailleurs qu'à sa place pérenne. Seul un exécutable en un fichier
    /// s'installe : une version de développement, avec ses bibliothèques à côté, ne marcherait pas copiée seule.
    /// </summary>
    public static bool DoitSInstaller()
    {
        var exe = ExeCourant;
        var fichierUnique = string.IsNullOrEmpty(typeof(Installer).Assembly.Location);
        return fichierUnique && !string.IsNullOrEmpty(exe) &&
               !string.Equals(Path.GetFullPath(exe), Path.GetFullPath(StableExePath), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Copie l'exécutable courant à sa place pérenne et y pointe le raccourci du Bureau.</summary>
    public static bool Copier()
    {
        var exe = ExeCourant;
        if (string.IsNullOrEmpty(exe)) return false;
        var temporaire = StableExePath + ".tmp";
        try
        {
            Directory.CreateDirectory(Paths.Root);
            File.Copy(exe, temporaire, overwrite: true);
            File.Move(temporaire, StableExePath, overwrite: true);
            Log.Info($"Launcher installe : {exe} -> {StableExePath}.");
        }
        catch (Exception ex)
        {
            Log.Warn($"Installation du launcher impossible ({ex.Message}) : il tourne depuis {exe}.");
            try { File.Delete(temporaire); } catch { }
            return false;
        }
        PoserRaccourciBureau(StableExePath);
        return true;
    }

    /// <summary>Démarre la copie installée avec les arguments reçus (un lien du protocole suit).</summary>
    public static bool Relancer([NotNullWhen(true)] out Process? installe)
    {
        installe = null;
        try
        {
            var info = new ProcessStartInfo(StableExePath)
            {
                UseShellExecute = false,
                WorkingDirectory = Paths.Root,
            };
            foreach (var argument in Environment.GetCommandLineArgs().Skip(1))
                info.ArgumentList.Add(argument);
            installe = Process.Start(info);
            if (installe is not null)
                Log.Info($"Launcher installe demarre (pid {installe.Id}).");
            return installe is not null;
        }
        catch (Exception ex)
        {
            Log.Warn("Launcher installe non demarre : " + ex.Message);
            return false;
        }
    }

    /// <summary>L'installation n'a pas pu se faire : le raccourci du Bureau mène à cet exécutable-ci.</summary>
    public static void RaccourciVersSoi()
    {
        if (ExeCourant is { Length: > 0 } exe)
            PoserRaccourciBureau(exe);
    }

    public static void RetirerRaccourciBureau()
    {
        try { if (File.Exists(RaccourciBureau)) File.Delete(RaccourciBureau); }
        catch (Exception ex) { Log.Warn("Raccourci du Bureau non retire : " + ex.Message); }
    }

    /// <summary>Par l'automation COM de Windows Script Host, comme le raccourci de démarrage.</summary>
    private static void PoserRaccourciBureau(string cible)
    {
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null)
            {
                Log.Warn("Raccourci du Bureau : WScript.Shell indisponible sur cette machine.");
                return;
            }
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic raccourci = shell.CreateShortcut(RaccourciBureau);
            raccourci.TargetPath = cible;
            raccourci.WorkingDirectory = Path.GetDirectoryName(cible)!;
            raccourci.IconLocation = cible + ",0";
            raccourci.Description = Marque.Actuelle.Nom;
            raccourci.Save();
            Log.Info($"Raccourci du Bureau : {RaccourciBureau} -> {cible}.");
        }
        catch (Exception ex)
        {
            Log.Warn("Raccourci du Bureau non pose : " + ex.Message);
        }
    }
}
