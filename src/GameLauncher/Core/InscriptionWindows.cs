using Microsoft.Win32;

namespace GameLauncher.Core;

/// <summary>
/// La fiche du launcher dans « Applications installées » de Windows (clé Uninstall de l'utilisateur,
/// sans droits administrateur). Désinstaller depuis Windows relance l'exécutable avec
/// <c>--desinstaller</c>, et <c>--silencieux</c> en plus pour la désinstallation sans question.
/// </summary>
public static class InscriptionWindows
{
    private static string Cle => @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Marque.Actuelle.NomDeFichier;

    /// <summary>Pose ou met à jour la fiche pour <paramref name="exe"/>.</summary>
    public static void Enregistrer(string exe)
    {
        if (string.IsNullOrWhiteSpace(exe)) return;

        var commande = "\"" + exe + "\" " + Desinstallation.Argument;
        try
        {
            using var cle = Registry.CurrentUser.CreateSubKey(Cle);
            if (cle == null) return;
            var nouvelle = cle.GetValue("UninstallString") as string != commande;
            cle.SetValue("DisplayName", Marque.Actuelle.Nom);
            cle.SetValue("DisplayIcon", "\"" + exe + "\",0");
            cle.SetValue("DisplayVersion", typeof(InscriptionWindows).Assembly.GetName().Version?.ToString(3) ?? "");
            cle.SetValue("Publisher", Marque.Actuelle.Nom);
            cle.SetValue("URLInfoAbout", Marque.Actuelle.UrlSite);
            cle.SetValue("InstallLocation", Paths.Root);
            cle.SetValue("UninstallString", commande);
            cle.SetValue("QuietUninstallString", commande + " " + Desinstallation.ArgumentSilencieux);
            cle.SetValue("NoModify", 1, RegistryValueKind.DWord);
            cle.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            if (nouvelle)
                Log.Info($"Fiche « Applications installées » inscrite sur {exe}.");
        }
        catch (Exception ex)
        {
            Log.Warn("Fiche « Applications installées » non inscrite : " + ex.Message);
        }
    }

    /// <summary>Retire la fiche (fin de la désinstallation).</summary>
    public static void Retirer()
    {
        try { Registry.CurrentUser.DeleteSubKeyTree(Cle, false); }
        catch (Exception ex) { Log.Warn("Fiche « Applications installées » non retirée : " + ex.Message); }
    }
}
