using System.IO;
using GameLauncher.Ui;

namespace GameLauncher.Core;

/// <summary>
/// Raccourci de <b>démarrage automatique</b> du Hub avec Windows, dans le dossier
/// ``shell:startup`` (<c>%APPDATA%\Microsoft\Windows\Start Menu\Programs\Startup</c>).
///
/// ``.lnk`` plutôt que la clé ``Run`` du Registre pour deux raisons : le joueur voit l'entrée
/// (``shell:startup`` est ouvert dans l'Explorateur facilement), et elle est bornée à son
/// propre utilisateur — le Hub lance des jeux, rien qui demande les droits administrateur
/// volontiers. Le raccourci passe ``--tray`` pour que le démarrage se fasse silencieusement
/// en zone de notification au lieu d'ouvrir la fenêtre.
///
/// <b>Windows peut le désactiver à la place de l'application</b> : via l'onglet Démarrage du
/// Gestionnaire des tâches, Windows marque le raccourci « Désactivé par l'utilisateur » dans
/// ``StartupApproved``. <see cref="Appliquer(bool, bool)"/> lève cette désactivation quand le
/// joueur actionne lui-même l'interrupteur, et <see cref="DesactiveParWindows"/> permet à
/// l'interrupteur de la refléter.
/// </summary>
public static class StartupShortcut
{
    /// <summary>Argument de ligne de commande : démarrer réduit en zone de notification.</summary>
    public const string ArgumentDemarrage = "--tray";

    /// <summary>
    /// Trace que Windows laisse de ses décisions sur ce que lance le démarrage : une valeur
    /// binaire par raccourci, dont le premier octet pair vaut « actif », impair « désactivé par
    /// l'utilisateur ». Elle n'est pas une stratégie — l'onglet Démarrage du Gestionnaire des
    /// tâches la remplace sans préavis si le joueur bascule l'interrupteur.
    /// </summary>
    private const string CheminApprobation = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder";

    private static string NomRaccourci => Installer.ShortcutName;

    /// <summary>Chemin complet du raccourci.</summary>
    public static string Chemin => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Startup), NomRaccourci);

    /// <summary>Le raccourci est-il actuellement en place ?</summary>
    public static bool Present => File.Exists(Chemin);

    /// <summary>
    /// Pose ou retire le raccourci selon <paramref name="actif"/>. Le raccourci suit
    /// l'emplacement courant de l'exécutable installé, jamais l'inverse.
    /// </summary>
    /// <param name="actif">Le démarrage automatique est-il voulu ?</param>
    /// <param name="demandeExplicite">
    /// Vrai quand le joueur l'actionne lui-même. Seul cas où l'on <b>lève</b> une désactivation
    /// déjà faite à l'onglet Démarrage : le démarrage routinier, lui, ne défait pas le choix d'un tiers.
    /// </param>
    /// <returns>Ce qui est réellement en place à l'issue.</returns>
    public static bool Appliquer(bool actif, bool demandeExplicite = false)
    {
        if (App.IsTestSite) return false;
        try
        {
            if (!actif)
            {
                if (File.Exists(Chemin))
                {
                    File.Delete(Chemin);
                    Log.Info("Démarrage automatique désactivé : raccourci retiré du dossier Démarrage.");
                }
                return false;
            }

            if (demandeExplicite) LeverDesactivationWindows();
            Creer();
            return Present;
        }
        catch (Exception ex)
        {
            Log.Warn($"Démarrage automatique : réglage non appliqué ({ex.Message}).");
            return false;
        }
    }

    /// <summary>Retire le raccourci (désinstallation).</summary>
    public static void RetirerPourDesinstallation()
    {
        try { if (File.Exists(Chemin)) File.Delete(Chemin); } catch { }
        try
        {
            using var cle = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(CheminApprobation, writable: true);
            cle?.DeleteValue(NomRaccourci, throwOnMissingValue: false);
        }
        catch { }
    }

    /// <summary>
    /// Windows a-t-il désactivé le démarrage de ce raccourci à la place de l'application
    /// (onglet Démarrage du Gestionnaire des tâches, « Désactivé par l'utilisateur ») ?
    /// Lu avant affichage : si oui, l'interrupteur doit refléter l'interdit plutôt que ce que
    /// les préférences croient posé.
    /// </summary>
    public static bool DesactiveParWindows()
    {
        try
        {
            using var cle = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(CheminApprobation);
            // Valeur binaire dont le premier octet pair veut dire « actif », impair
            // « désactivé ». Pas d'entrée = jamais touché par Windows, donc actif.
            return cle?.GetValue(NomRaccourci) is byte[] { Length: > 0 } octets && (octets[0] & 1) != 0;
        }
        catch (Exception ex)
        {
            Log.Warn($"Démarrage automatique : état Windows illisible ({ex.Message}).");
            return false;
        }
    }

    /// <summary>
    /// Lève une désactivation décidée par le joueur à l'onglet Démarrage du Gestionnaire des
    /// tâches, sinon le raccourci qu'on pose juste derrière naîtrait lui-même sous pareil
    /// interdit.
    /// </summary>
    private static void LeverDesactivationWindows()
    {
        try
        {
            using var cle = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(CheminApprobation, writable: true);
            if (cle?.GetValue(NomRaccourci) == null) return;

            cle.DeleteValue(NomRaccourci, throwOnMissingValue: false);
            Log.Info("Démarrage automatique : la désactivation posée dans Windows a été levée à la demande du joueur.");
        }
        catch (Exception ex)
        {
            Log.Warn($"Démarrage automatique : désactivation Windows non levée ({ex.Message}).");
        }
    }

    /// <summary>
    /// Crée le raccourci via l'automation COM Windows Script Host (<c>WScript.Shell</c>), sans
    /// la dépendance <c>IWshRuntimeLibrary</c> pour un seul appel. Liaison dynamique faute de
    /// référence typée.
    /// </summary>
    private static void Creer()
    {
        var exe = Installer.StableExePath;
        if (!File.Exists(exe))
        {
            Log.Warn("Démarrage automatique : l'exécutable installé n'existe pas encore, raccourci reporté.");
            return;
        }

        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType is null)
        {
            Log.Warn("Démarrage automatique : WScript.Shell indisponible sur cette machine.");
            return;
        }

        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic raccourci = shell.CreateShortcut(Chemin);
        raccourci.TargetPath = exe;
        raccourci.Arguments = ArgumentDemarrage;
        raccourci.WorkingDirectory = Path.GetDirectoryName(exe)!;
        raccourci.IconLocation = exe + ",0";
        raccourci.Description = Loc.T("raccourci.description");
        raccourci.Save();
        Log.Info($"Démarrage automatique actif : {Chemin}");
    }
}
