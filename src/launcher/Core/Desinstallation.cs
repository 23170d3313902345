using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

using GameLauncher.Ui;

namespace GameLauncher.Core;

/// <summary>
/// Désinstallation du lanceur depuis Windows.
///
/// On ferme les processus du lanceur, on retire raccourcis et protocole, puis on supprime les données,
/// le dossier d'installation, la fiche de désinstallation et les extractions .NET.
///
/// Le dossier d'installation ne peut pas être effacé tant que l'exécutable du lanceur tourne : à la fin,
/// l'exécutable est déplacé dans le dossier temporaire et le dossier, devenu vide, est supprimé.
/// </summary>
public static class Desinstallation
{
    public const string Argument = "--desinstaller";

    /// <summary>Pas de boîte de dialogue (désinstallation depuis une interface).</summary>
    public const string ArgumentSilencieux = "--silencieux";

    private const int Essais = 10;

    [DllImport("kernel32.dll")]
    private static extern void ExitProcess(uint code);

    private static readonly StringBuilder Deroulement = new();

    public static void Demarrer(Application application, bool silencieux)
    {
        // La boîte de confirmation et l'attente sont deux fenêtres successives : la désinstallation
        // se termine à la fermeture de la dernière fenêtre, sauf à le désactiver ici.
        application.ShutdownMode = ShutdownMode.OnExplicitShutdown;

        if (silencieux)
        {
            Log.Info("--- Désinstallation silencieuse ---");
            Terminer(application, Executer());
            return;
        }

        // Hors session du lanceur, la langue réglée dans ses options peut différer de celle du PC.
        Loc.Changer(LangueDuJoueur());

        if (MessageBox.Show(Loc.T("desinstallation.confirmer"), Marque.Actuelle.Nom,
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
            != MessageBoxResult.Yes)
        {
            application.Shutdown();
            return;
        }

        Log.Info("--- Désinstallation demandée depuis Windows ---");
        Window attente = FenetreDAttente.Creer(Loc.T("desinstallation.encours"));
        attente.Show();

        Task.Run(Executer).ContinueWith(tache =>
        {
            application.Dispatcher.Invoke(() =>
            {
                attente.Close();
                string? reste = tache.IsCompletedSuccessfully ? tache.Result : Paths.Root;
                if (reste is null)
                {
                    MessageBox.Show(Loc.T("desinstallation.fin"), Marque.Actuelle.Nom,
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else if (MessageBox.Show(Loc.T("desinstallation.partielle"), Marque.Actuelle.Nom,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    OuvrirDossier(reste);
                }
                Terminer(application, reste);
            });
        });
    }

    private static void Noter(string ligne)
        => Deroulement.AppendLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {ligne}");

    /// <summary>Retourne le chemin du dossier qui reste à supprimer, et <c>null</c> si tout est parti.</summary>
    private static string? Executer()
    {
        // Le dossier de travail ne doit pas retenir un des dossiers à supprimer.
        string exe = Environment.ProcessPath ?? string.Empty;
        try
        {
            Environment.CurrentDirectory = Path.GetTempPath();
        }
        catch
        {
            // Un dossier de travail occupé n'est pas une raison pour empêcher de désinstaller.
        }

        Processus.FermerCeuxDe(new[] { Paths.Root, Paths.DataDir }, Noter);

        if (!App.IsTestSite)
        {
            Installer.RetirerRaccourciBureau();
            StartupShortcut.RetirerPourDesinstallation();
            ProtocoleLauncher.Retirer();
            Noter("Raccourcis et protocole retirés.");
        }

        bool donneesOk = Supprimer(Paths.DataDir, null);
        bool installationOk = Supprimer(Paths.Root, Processus.EstDans(exe, Paths.Root) ? exe : null);
        if (!donneesOk || !installationOk)
        {
            return installationOk ? Paths.DataDir : Paths.Root;
        }

        InscriptionWindows.Retirer();
        Noter("Fiche « Applications installées » retirée.");

        if (!App.IsTestSite)
        {
            long mo = DossiersTemporaires.NettoyerExtractions(toutes: true);
            Noter($"Extractions .NET supprimées : {mo / (1024 * 1024)} Mo.");
        }
        return null;
    }

    /// <summary>
    /// <paramref name="reste"/> : le dossier qui n'a pas pu être supprimé, ou <c>null</c> s'il a tout
    /// disparu — l'exécutable compris s'il a été retiré de son dossier.
    /// </summary>
    private static void Terminer(Application application, string? reste)
    {
        string exe = Environment.ProcessPath ?? string.Empty;
        if (reste is not null || !Processus.EstDans(exe, Paths.Root))
        {
            Noter(reste is null ? "Désinstallation terminée." : "Désinstallation incomplète.");
            EcrireTrace();
            application.Shutdown(reste is null ? 0 : 1);
            return;
        }

        // L'appel à la fonction du noyau est résolu d'avance, avant que l'exécutable ne quitte son dossier.
        Marshal.Prelink(typeof(Desinstallation).GetMethod(
            nameof(ExitProcess),
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!);

        try
        {
            // Un exécutable en cours d'exécution peut être déplacé, pas supprimé : une fois sorti,
            // le dossier peut se retrouver vide.
            string copie = Path.Combine(Path.GetTempPath(),
                $"{Marque.Actuelle.NomDeFichier}-desinstallation-{Guid.NewGuid():N}.exe");
            File.Move(exe, copie);
            Noter("Exécutable déplacé dans le dossier temporaire.");

            if (!Directory.EnumerateFileSystemEntries(Paths.Root).Any())
            {
                Directory.Delete(Paths.Root);
                Noter("Dossier d'installation supprimé.");
            }
        }
        catch (Exception ex)
        {
            Noter("Exécutable ou dossier vide laissé en place (" + ex.Message + ").");
        }

        Noter("Désinstallation terminée.");
        EcrireTrace();
        ExitProcess(0);
    }

    /// <summary>
    /// Supprime tout, y compris les sous-dossiers, sauf le fichier dont le chemin est passé en
    /// <paramref name="garder"/> (l'exécutable en cours d'exécution). Retourne <c>false</c> si tous les
    /// essais ont échoué.
    /// </summary>
    private static bool Supprimer(string dossier, string? garder)
    {
        for (int essai = 1; essai <= Essais; essai++)
        {
            if (!Directory.Exists(dossier))
            {
                return true;
            }

            try
            {
                if (garder is null)
                {
                    Directory.Delete(dossier, true);
                    Noter("Supprimé : " + dossier);
                    return true;
                }

                // Le dossier de l'exécutable en cours ne peut pas être supprimé : on vide tout, y compris ses sous-dossiers.
                foreach (string sousDossier in Directory.EnumerateDirectories(dossier))
                {
                    Directory.Delete(sousDossier, true);
                }
                foreach (string fichier in Directory.EnumerateFiles(dossier))
                {
                    if (!string.Equals(Path.GetFullPath(fichier), Path.GetFullPath(garder),
                        StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(fichier);
                    }
                }
                Noter("Vidé : " + dossier);
                return true;
            }
            catch (Exception ex)
            {
                Noter($"Suppression de {dossier}, essai {essai} : {ex.Message}");
                Thread.Sleep(500);
            }
        }
        return false;
    }

    /// <summary>
    /// La langue choisie dans les options du lanceur, à défaut celle de Windows.
    /// </summary>
    internal static string LangueDuJoueur()
    {
        try
        {
            string? choisie = LauncherConfig.Load().Language;
            if (!string.IsNullOrWhiteSpace(choisie))
            {
                return choisie;
            }
        }
        catch
        {
            // Configuration illisible ou absente : la langue de Windows fait foi.
        }
        return ClientLanguage.LangueDuSysteme();
    }

    private static void OuvrirDossier(string dossier)
    {
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe")
            {
                Arguments = "\"" + dossier + "\"",
                UseShellExecute = true,
            });
        }
        catch
        {
            // Ouvrir le dossier n'est qu'une aide : un échec ne change rien à la désinstallation.
        }
    }

    private static void EcrireTrace()
    {
        // Dans le dossier temporaire, utilisable jusqu'à la toute dernière milliseconde du processus.
        try
        {
            File.WriteAllText(Path.Combine(Path.GetTempPath(),
                Marque.Actuelle.NomDeFichier + "-desinstallation.log"), Deroulement.ToString());
        }
        catch
        {
            // Trace de dernière chance : elle ne doit jamais empêcher la fermeture.
        }
    }
}
