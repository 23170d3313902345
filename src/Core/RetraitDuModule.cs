using System;
using System.IO;
using System.Threading;

namespace GameLauncher.Core;

/// <summary>Retrait du programme annexe que l'ancienne version du launcheur installait pour le palier en ogrines.</summary>
public static class RetraitDuModule
{
    /// <summary>Le programme annexe, tel qu'il a été installé par l'ancienne version du launcheur.</summary>
    private static string DossierDuModule => Path.Combine(Paths.DataDir, "Contribution");

    /// <summary>Le cumul qu'il gardait de sa journée en cours.</summary>
    private static string FichierDuCumul => Path.Combine(Paths.DataDir, "contribution-total.json");

    /// <summary>
    /// Supprime le fichier du cumul et le dossier du module, après avoir fermé ses processus encore ouverts.
    /// </summary>
    public static void Nettoyer()
    {
        try
        {
            if (File.Exists(FichierDuCumul))
                File.Delete(FichierDuCumul);
            if (!Directory.Exists(DossierDuModule))
                return;
            Processus.FermerCeuxDe(new[] { DossierDuModule },
                ligne => Log.Info("Module de calcul : " + ligne));
            // Les processus peuvent ne pas avoir fini de libérer leurs fichiers : on insiste avant de conclure.
            for (var essai = 1; essai <= 5; essai++)
            {
                try
                {
                    Directory.Delete(DossierDuModule, recursive: true);
                    Log.Info("Module de calcul de l'ancien programme « Gagner des ogrines » supprimé.");
                    return;
                }
                catch (Exception ex) when (essai < 5)
                {
                    Log.Info($"Module de calcul : suppression, essai {essai} ({ex.Message}).");
                    Thread.Sleep(500);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Module de calcul non supprimé : " + ex.Message);
        }
    }
}
